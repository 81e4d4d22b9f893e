// Stands in for the host game's world objects (global namespace): Campfire, Luggage,
// RespawnChest, Spawner, ScoutCannon, ShittyPiton, ClimbHandle, AOE, MapHandler (+ MapSegment,
// Segment), MountainProgressHandler (+ ProgressPoint), PeakHandler, RunManager, RunSettings,
// HelperFunctions, GlobalEvents, Interaction, MainCamera, MainCameraMovement and
// AirportCheckInKiosk. Written from the callers in src/Runtime only; nothing is rendered or
// simulated, methods act plainly on the values held.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

/// <summary>The map segments in order; 4 is the summit. The names are the stand-in's own.</summary>
public enum Segment
{
    First = 0,
    Second = 1,
    Third = 2,
    Fourth = 3,
    Summit = 4,
    After = 5,
}

/// <summary>A campfire; lighting it marks it lit.</summary>
public class Campfire : MonoBehaviour
{
    public Segment advanceToSegment;
    public bool Lit;

    public Vector3 Center() => transform.position;

    /// <summary>Lights the campfire. updateSegment says whether lighting advances the map (the stand-in does not move the map).</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Light_Rpc(bool updateSegment)
    {
        Lit = true;
    }
}

/// <summary>Spawns item prefabs (through the Photon prefab registry as "0_Items/" + name) at its spots.</summary>
public class Spawner : MonoBehaviour
{
    public const string ItemFolder = "0_Items/";
    public List<GameObject> possibleItems = new List<GameObject>();
    public List<Transform> spawnSpots = new List<Transform>();

    /// <summary>The prefabs to spawn: possibleItems in order, repeated to fill count.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetObjectsToSpawn(int spawnCount)
    {
        List<GameObject> result = new List<GameObject>();
        if (possibleItems == null || possibleItems.Count == 0) return result;
        for (int i = 0; i < spawnCount; i++) result.Add(possibleItems[i % possibleItems.Count]);
        return result;
    }

    /// <summary>On the master client, spawns one object per spot and returns their views.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        if (!PhotonNetwork.IsMasterClient || spawnSpots == null) return new List<PhotonView>();
        return SpawnAt(GetObjectsToSpawn(spawnSpots.Count), spawnSpots);
    }

    protected List<PhotonView> SpawnAt(List<GameObject> objects, List<Transform> spots)
    {
        List<PhotonView> views = new List<PhotonView>();
        if (objects == null || spots == null) return views;
        for (int i = 0; i < objects.Count && i < spots.Count; i++)
        {
            if (objects[i] == null) continue;
            Transform spot = spots[i];
            Vector3 at = spot != null ? spot.position : transform.position;
            GameObject spawned = PhotonNetwork.Instantiate(ItemFolder + objects[i].name, at, Quaternion.identity);
            PhotonView view = spawned == null ? null : spawned.GetComponent<PhotonView>();
            if (view != null) views.Add(view);
        }
        return views;
    }
}

/// <summary>A box opened by a timed interaction; opening spawns its items.</summary>
public class Luggage : Spawner, IInteractible
{
    public float interactTime = 1f;
    public bool IsOpen;
    /// <summary>Who is opening the box right now (null when nobody).</summary>
    public Character castingCharacter;

    public Vector3 Center() => transform.position;

    public float GetInteractTime(Character interactor) => interactTime;

    public bool IsInteractible(Character interactor) => !IsOpen;

    /// <summary>The interactor starts opening the box.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Interact(Character interactor)
    {
        if (!IsOpen) castingCharacter = interactor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CancelCast(Character interactor)
    {
        if (castingCharacter == interactor) castingCharacter = null;
    }

    /// <summary>The opening cast completes: the box opens for everyone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Interact_CastFinished(Character interactor)
    {
        OpenForAll();
    }

    protected void OpenForAll()
    {
        castingCharacter = null;
        if (IsOpen) return;
        PhotonView view = GetComponent<PhotonView>();
        if (view != null) view.RPC("OpenLuggageRPC", RpcTarget.All, true);
        else OpenLuggageRPC(true);
    }

    /// <summary>Marks the box open; with spawnItems the master client spawns its items.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenLuggageRPC(bool spawnItems)
    {
        if (IsOpen) return;
        IsOpen = true;
        if (spawnItems && PhotonNetwork.IsMasterClient) SpawnItems(spawnSpots);
    }
}

/// <summary>A statue-like chest; it declares its own interaction and spawning.</summary>
public class RespawnChest : Luggage
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact(Character interactor)
    {
        if (!IsOpen) castingCharacter = interactor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact_CastFinished(Character interactor)
    {
        OpenForAll();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        if (!PhotonNetwork.IsMasterClient || spawnSpots == null) return new List<PhotonView>();
        return SpawnAt(GetObjectsToSpawn(spawnSpots.Count), spawnSpots);
    }
}

/// <summary>A placed cannon: lighting starts a fuse of fireTime seconds, then it launches what is near.</summary>
public class ScoutCannon : MonoBehaviour
{
    private float fireTime = 3f;
    private float fallFor = 2f;
    private bool lit;
    public float launchForce = 50f;
    public float targetRange = 2f;
    /// <summary>Stand-in bookkeeping: what the last shot launched.</summary>
    public List<int> launchedCharacters = new List<int>();
    public List<int> launchedItems = new List<int>();

    /// <summary>Stand-in only: whether the fuse is burning.</summary>
    public bool IsLit => lit;

    /// <summary>Someone lights the cannon: everyone runs RPCA_Light.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Light()
    {
        PhotonView view = GetComponent<PhotonView>();
        if (view != null) view.RPC("RPCA_Light", RpcTarget.All);
        else RPCA_Light();
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPCA_Light()
    {
        if (lit) return;
        lit = true;
        StartCoroutine(Fuse(fireTime));
    }

    private IEnumerator Fuse(float seconds)
    {
        yield return new WaitForSeconds(seconds);
        FireTargets();
        lit = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireTargets()
    {
        LaunchPlayers();
        LaunchItems();
    }

    private bool InRange(Vector3 position) => Vector3.Distance(position, transform.position) <= targetRange;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LaunchPlayers()
    {
        foreach (Character ch in new List<Character>(Character.AllCharacters))
            if (ch != null && ch.photonView != null && ch.data != null && !ch.data.dead && InRange(ch.Center))
                RPCA_LaunchTarget(ch.photonView.ViewID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LaunchItems()
    {
        foreach (Item item in new List<Item>(Item.ALL_ITEMS))
            if (item != null && item.photonView != null && item.itemState == ItemState.Ground && InRange(item.transform.position))
                RPCA_LaunchItem(item.photonView.ViewID);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPCA_LaunchTarget(int targetViewID)
    {
        PhotonView view = PhotonView.Find(targetViewID);
        Character ch = view == null ? null : view.GetComponent<Character>();
        if (ch == null) return;
        launchedCharacters.Add(targetViewID);
        ch.AddForce(transform.forward * launchForce, 1f, 1f);
        ch.Fall(fallFor, 0f);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPCA_LaunchItem(int itemViewID)
    {
        launchedItems.Add(itemViewID);
    }
}

/// <summary>A handle a character can hang on.</summary>
public class ClimbHandle : MonoBehaviour
{
    public Character hanger;
    public Action<Character> onHangStart;
    public Action onHangStop;
    public bool broken;

    /// <summary>Stand-in only: the character starts hanging here.</summary>
    public void Hang(Character character)
    {
        if (broken) return;
        hanger = character;
        onHangStart?.Invoke(character);
    }

    /// <summary>Stand-in only: the hanging character lets go.</summary>
    public void LetGo()
    {
        if (hanger == null) return;
        hanger = null;
        onHangStop?.Invoke();
    }

    /// <summary>The handle breaks; whoever hangs on it lets go.</summary>
    public void Break()
    {
        broken = true;
        LetGo();
    }
}

/// <summary>A weak piton: hung on long enough, it cracks and then breaks its handle.</summary>
public class ShittyPiton : MonoBehaviour
{
    private GameObject crack;
    private float crackScale = 1f;
    private ClimbHandle handle;
    private bool isBreaking;
    public float timeToStartBreaking = 3f;
    public float timeToBreak = 3f;
    private float hangTime;
    private float breakingTime;

    /// <summary>Stand-in only: how big the crack grows.</summary>
    public float CrackScale => crackScale;

    /// <summary>Stand-in only: sets the crack object and the handle.</summary>
    public void Setup(GameObject crackObject, ClimbHandle climbHandle)
    {
        crack = crackObject;
        handle = climbHandle;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (handle == null) handle = GetComponentInChildren<ClimbHandle>(true);
        if (handle == null || handle.broken) return;
        if (isBreaking)
        {
            breakingTime += Time.deltaTime;
            if (breakingTime >= timeToBreak) RPCA_Break();
            return;
        }
        if (handle.hanger == null) return;
        hangTime += Time.deltaTime;
        if (hangTime >= timeToStartBreaking) RPCA_StartBreaking();
    }

    [PunRPC]
    private void RPCA_StartBreaking()
    {
        isBreaking = true;
        if (crack != null) crack.SetActive(true);
    }

    [PunRPC]
    private void RPCA_Break()
    {
        isBreaking = false;
        if (handle == null) handle = GetComponentInChildren<ClimbHandle>(true);
        if (handle != null) handle.Break();
    }
}

/// <summary>An area effect: on Start it adds statusAmount of statusType to every character within range.</summary>
public class AOE : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float statusAmount;
    public float range = 3f;
    public bool exploded;

    private void Start() { Explode(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode()
    {
        exploded = true;
        foreach (Character ch in new List<Character>(Character.AllCharacters))
        {
            if (ch == null || ch.refs == null || ch.refs.afflictions == null) continue;
            if (Vector3.Distance(ch.Center, transform.position) <= range && statusAmount != 0f)
                ch.refs.afflictions.AddStatus(statusType, statusAmount);
        }
    }
}

/// <summary>One map segment: its parent object and its campfire root.</summary>
public class MapSegment
{
    public GameObject segmentParent;
    public GameObject campfireRoot;
}

/// <summary>The map: its segments and the current one.</summary>
public class MapHandler : Singleton<MapHandler>
{
    public MapSegment[] segments = new MapSegment[0];
    public Segment currentSegment;
    public bool hasFinishedStartRoutine;

    private void Start() { hasFinishedStartRoutine = true; }

    public Segment GetCurrentSegment() => currentSegment;

    /// <summary>Stand-in only: moves the map to the segment.</summary>
    public void GoToSegment(Segment segment) { currentSegment = segment; }

    public static GameObject GetCampfireRoot(int segment)
    {
        MapHandler map = Instance;
        if (map == null || map.segments == null || segment < 0 || segment >= map.segments.Length || map.segments[segment] == null) return null;
        return map.segments[segment].campfireRoot;
    }
}

/// <summary>Tracks the climb's progress points and the peak.</summary>
public class MountainProgressHandler : Singleton<MountainProgressHandler>
{
    public class ProgressPoint
    {
        public string title = "";
        public float height;
    }

    public ProgressPoint[] progressPoints = new ProgressPoint[0];
    /// <summary>Heights at or above this count as the peak.</summary>
    public float peakHeight = 1000f;
    /// <summary>Stand-in bookkeeping: the last point reached.</summary>
    public ProgressPoint lastReached;

    public bool IsAtPeak(Vector3 pos) => pos.y >= peakHeight;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerReached(ProgressPoint progressPoint, bool display)
    {
        lastReached = progressPoint;
    }
}

/// <summary>The end of the climb: helicopter and closing cinematic.</summary>
public class PeakHandler : Singleton<PeakHandler>
{
    public bool summonedHelicopter;
    public bool isPlayingCinematic;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareEndCutscene()
    {
        isPlayingCinematic = true;
    }
}

/// <summary>The current run.</summary>
public class RunManager : MonoBehaviour
{
    public static RunManager Instance;

    public Guid RunId = Guid.NewGuid();
    public bool runStarted;

    private void Awake() { Instance = this; }

    private void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }

    /// <summary>Stand-in only: starts a new run.</summary>
    public void StartRun()
    {
        RunId = Guid.NewGuid();
        runStarted = true;
    }
}

public class RunSettings
{
    public static bool isMiniRun;
}

public static class HelperFunctions
{
    public enum LayerType
    {
        AllPhysical,
        TerrainMap,
    }

    public static int terrainMapMask => LayerMask.GetMask("Terrain", "Map");

    public static int GetMask(LayerType layerType)
    {
        return layerType == LayerType.AllPhysical
            ? LayerMask.GetMask("Default", "Terrain", "Map", "Character")
            : terrainMapMask;
    }
}

/// <summary>Game-wide events.</summary>
public static class GlobalEvents
{
    public static event Action<Luggage, Character> OnLuggageOpened;
    public static event Action<RespawnChest, Character> OnRespawnChestOpened;

    public static void TriggerLuggageOpened(Luggage luggage, Character character) => OnLuggageOpened?.Invoke(luggage, character);

    public static void TriggerRespawnChestOpened(RespawnChest chest, Character character) => OnRespawnChestOpened?.Invoke(chest, character);

    /// <summary>Stand-in only: drops every subscriber (test reset).</summary>
    public static void Clear()
    {
        OnLuggageOpened = null;
        OnRespawnChestOpened = null;
    }
}

/// <summary>The local player's interaction reach.</summary>
public class Interaction : MonoBehaviour
{
    public static Interaction instance;

    public float distance = 2f;
    public float area = 0.5f;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
}

/// <summary>The main camera object.</summary>
public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
}

/// <summary>Moves the camera with the observed character.</summary>
public class MainCameraMovement : MonoBehaviour
{
    public float fov = 70f;

    private float GetFov() => fov;

    private void LateUpdate() { CharacterCam(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CharacterCam()
    {
        Character ch = Character.observedCharacter != null ? Character.observedCharacter : Character.localCharacter;
        if (ch != null) transform.position = ch.GetCameraPos(0f);
    }
}

public class AirportCheckInKiosk : MonoBehaviour
{
}
