// Stand-in only (no counterpart in the host game): builds the plain scene the plugin runs in — a
// Photon room, the GUI, the run and map, one character per player and the game items the plugin's
// registrations look for — and plays the world actions the game itself performs, each through the
// game method the plugin patches.
using System;
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Zorro.Core;

public static partial class StandInWorld
{
    /// <summary>The item ids the plugin asks the database for by number.</summary>
    public const ushort DaggerId = 173, BlowgunId = 70;
    static GameObject prefabs;
    static GameObject kiosk;

    /// <summary>Starts a fresh world at the airport: the local player (actor 1, master) and remotePlayers others.</summary>
    public static void Create(int remotePlayers)
    {
        StandInFrames.Reset(); GameStandIn.Reset();
        PhotonStandIn.CreateRoom("Local");
        for (int i = 0; i < remotePlayers; i++) PhotonStandIn.AddPlayer("Peer" + (i + 1));
        LayerMask.NameToLayer("Character"); LayerMask.NameToLayer("Terrain"); LayerMask.NameToLayer("Map");
        BuildGui();
        new GameObject("RunManager", typeof(RunManager));
        MapHandler map = new GameObject("MapHandler").AddComponent<MapHandler>();
        map.segments = new MapSegment[6];
        for (int i = 0; i < 6; i++)
        {
            GameObject segment = new GameObject("Segment" + i), root = new GameObject("Campfire" + i);
            root.transform.SetParent(segment.transform, false); root.transform.position = new Vector3(0f, 100f * (i + 1), 50f);
            Campfire fire = root.AddComponent<Campfire>(); fire.advanceToSegment = (Segment)Math.Min(i + 1, 5);
            PhotonView view = root.AddComponent<PhotonView>(); view.ViewID = 900 + i;
            map.segments[i] = new MapSegment { segmentParent = segment, campfireRoot = root };
        }
        MountainProgressHandler progress = new GameObject("MountainProgressHandler").AddComponent<MountainProgressHandler>(); progress.peakHeight = 450f;
        progress.progressPoints = new MountainProgressHandler.ProgressPoint[5];
        for (int i = 0; i < 5; i++) progress.progressPoints[i] = new MountainProgressHandler.ProgressPoint { title = i == 4 ? "Peak" : "Point" + (i + 1), height = i == 4 ? 450f : 100f * (i + 1) };
        new GameObject("PeakHandler", typeof(PeakHandler));
        new GameObject("Interaction", typeof(Interaction));
        GameObject camera = new GameObject("MainCamera", typeof(Camera), typeof(MainCamera), typeof(MainCameraMovement)) { tag = "MainCamera" };
        camera.transform.position = new Vector3(0f, 1.6f, -3f);
        kiosk = new GameObject("AirportCheckInKiosk", typeof(AirportCheckInKiosk));
        foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList) AddCharacter(player.ActorNumber);
        BuildItems();
    }

    static void BuildGui()
    {
        GUIManager gui = new GameObject("GUIManager").AddComponent<GUIManager>();
        GameObject prompt = new GameObject("InteractPrompt", typeof(RectTransform));
        prompt.transform.SetParent(gui.transform, false);
        gui.interactPromptText = prompt.AddComponent<TextMeshProUGUI>();
        gui.interactPromptText.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        gui.hudCanvas = gui.gameObject.AddComponent<Canvas>(); gui.hudCanvasGroup = gui.gameObject.AddComponent<CanvasGroup>();
        GameObject bar = new GameObject("StaminaBar"); bar.transform.SetParent(gui.transform, false);
        gui.bar = bar.AddComponent<StaminaBar>(); gui.bar.shield = new GameObject("Shield"); gui.bar.shield.transform.SetParent(bar.transform, false); gui.bar.shield.SetActive(false);
        GameObject pass = new GameObject("BoardingPass", typeof(RectTransform)); pass.transform.SetParent(gui.transform, false);
        gui.boardingPass = pass.AddComponent<BoardingPass>();
        GameObject panel = new GameObject("Panel", typeof(RectTransform)); panel.transform.SetParent(pass.transform, false);
        GameObject desc = new GameObject("AscentDesc", typeof(RectTransform)); desc.transform.SetParent(panel.transform, false);
        gui.boardingPass.ascentDesc = desc.AddComponent<TextMeshProUGUI>();
        gui.endgame = new GameObject("EndgameCounter").AddComponent<EndgameCounter>(); gui.endScreen = new GameObject("EndScreen").AddComponent<EndScreen>();
    }

    /// <summary>A character for that actor: data, afflictions, input, movement, climbing, items, a view it owns and its Player.</summary>
    public static Character AddCharacter(int actor)
    {
        GameObject go = new GameObject("Character" + actor) { layer = LayerMask.NameToLayer("Character") };
        go.transform.position = new Vector3(2f * (actor - 1), 1f, 0f);
        PhotonView view = go.AddComponent<PhotonView>(); view.OwnerActorNr = actor; view.ViewID = actor * 1000;
        go.AddComponent<Rigidbody>(); go.AddComponent<CapsuleCollider>();
        go.AddComponent<CharacterData>(); go.AddComponent<CharacterAfflictions>(); go.AddComponent<CharacterInput>();
        go.AddComponent<CharacterMovement>(); go.AddComponent<CharacterClimbing>(); go.AddComponent<CharacterRopeHandling>(); go.AddComponent<CharacterVineClimbing>();
        go.AddComponent<CharacterItems>(); go.AddComponent<CharacterCustomization>(); go.AddComponent<CharacterInteractible>();
        GameObject mesh = new GameObject("Mesh"); mesh.transform.SetParent(go.transform, false); SkinnedMeshRenderer skin = mesh.AddComponent<SkinnedMeshRenderer>(); skin.sharedMaterial = new Material((Shader)null);
        go.GetComponent<CharacterCustomization>().refs.PlayerRenderers = new Renderer[] { skin };
        GameObject owner = new GameObject("Player" + actor); owner.transform.SetParent(go.transform, false);
        PhotonView playerView = owner.AddComponent<PhotonView>(); playerView.OwnerActorNr = actor; playerView.ViewID = actor * 1000 + 1;
        owner.AddComponent<Player>();
        Character ch = go.AddComponent<Character>();
        ch.GetComponent<CharacterInteractible>().character = ch; ch.LastLivingPosition = ch.Center;
        return ch;
    }

    /// <summary>The character the actor plays, or null.</summary>
    public static Character Body(int actor) { foreach (Character ch in Character.AllCharacters) if (ch != null && ch.photonView.OwnerActorNr == actor) return ch; return null; }

    static Item Template(string name, ushort id, string display, params Type[] parts)
    {
        GameObject go = new GameObject(name, typeof(PhotonView), typeof(Rigidbody), typeof(SphereCollider));
        go.transform.SetParent(prefabs.transform, false);
        foreach (Type part in parts) { GameObject child = new GameObject(part.Name); child.transform.SetParent(go.transform, false); child.AddComponent(part); }
        go.AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, Vector3.one * 0.3f);
        Item item = go.AddComponent<Item>(); item.itemID = id; item.UIData.itemName = display; item.RefreshCaches();
        // Registers the template under the same folder-prefixed name that Spawner passes to
        // PhotonNetwork.Instantiate, so spawning finds it. PUN's own PhotonNetwork has no such
        // registration call; by default it finds Instantiate prefabs through Resources.
        ItemDatabase.Add(item); PhotonNetwork.RegisterPrefab(Spawner.ItemFolder + name, go);
        return item;
    }

    /// <summary>The game's own item templates, inactive as prefabs are, each in the item database under its id.</summary>
    static void BuildItems()
    {
        // The templates are scene objects under this inactive parent, so Unity runs none of their
        // Awake, Start or Update. Real prefabs, by contrast, are assets that sit outside the
        // scene.
        prefabs = new GameObject("GamePrefabs"); prefabs.SetActive(false);
        Template("Snowball", 1, "Snowball", typeof(Snowball), typeof(Breakable));
        Template("Berry_Green", 2, "Green Crisp-Berry", typeof(Action_Consume));
        Template("MagicBean", 3, "Magic Bean", typeof(Action_Consume));
        GameObject hammered = new GameObject("ClimbingSpikeHammered"); hammered.transform.SetParent(prefabs.transform, false);
        GameObject handle = new GameObject("Handle"); handle.transform.SetParent(hammered.transform, false); handle.AddComponent<ClimbHandle>();
        Template("ClimbingSpike", 4, "Piton", typeof(ClimbingSpikeComponent)).GetComponentInChildren<ClimbingSpikeComponent>(true).hammeredVersionPrefab = hammered;
        GameObject shitty = new GameObject("ClimbingSpikeHammered_Shitty", typeof(PhotonView)); shitty.transform.SetParent(prefabs.transform, false);
        GameObject crack = new GameObject("Crack"); crack.transform.SetParent(shitty.transform, false); crack.SetActive(false);
        GameObject shittyGrip = new GameObject("Handle"); shittyGrip.transform.SetParent(shitty.transform, false); ClimbHandle shittyHandle = shittyGrip.AddComponent<ClimbHandle>();
        shitty.AddComponent<ShittyPiton>().Setup(crack, shittyHandle);
        GameObject placed = new GameObject("ScoutCannon_Placed", typeof(PhotonView)); placed.transform.SetParent(prefabs.transform, false);
        GameObject barrel = new GameObject("Cannon"); barrel.transform.SetParent(placed.transform, false);
        new GameObject("Entry").transform.SetParent(barrel.transform, false);
        placed.AddComponent<ScoutCannon>(); placed.AddComponent<BoxCollider>();
        GameObject muzzle = new GameObject("MuzzleBlast"); muzzle.transform.SetParent(placed.transform, false); muzzle.SetActive(false);
        AOE blast = muzzle.AddComponent<AOE>(); blast.statusType = CharacterAfflictions.STATUSTYPE.Injury; blast.statusAmount = 0.1f;
        Template("ScoutCannonItem", 5, "Scout Cannon", typeof(Action_ConstructableScoutCannonScroll), typeof(Constructable)).GetComponentInChildren<Constructable>(true).constructedPrefab = placed;
        Template("ScoutEffigy", 6, "Scout Effigy", typeof(Action_Consume));
        Item dagger = Template("RitualDagger", DaggerId, "Ritual Dagger"); dagger.gameObject.AddComponent<RitualDaggerFeedBehavior>(); dagger.totalSecondaryUsingTime = 0.7f;
        Item gun = Template("Blowgun", BlowgunId, "Blowgun"); Action_RaycastDart blowgun = gun.gameObject.AddComponent<Action_RaycastDart>(); blowgun.spawnTransform = gun.transform; blowgun.OnCastFinished = true; gun.RefreshCaches();
        GameObject pack = new GameObject("Fannypack", typeof(PhotonView)); pack.transform.SetParent(prefabs.transform, false);
        Backpack backpack = pack.AddComponent<Backpack>(); backpack.itemID = 7; ItemDatabase.Add(backpack);
        PhotonNetwork.RegisterPrefab("Fannypack", pack); PhotonNetwork.RegisterPrefab(Spawner.ItemFolder + "Fannypack", pack);
    }

    /// <summary>The player opens the boarding pass at the airport.</summary>
    public static void OpenBoardingPass() { GUIManager.instance.boardingPass.isOpen = true; }
    public static void CloseBoardingPass() { GUIManager.instance.boardingPass.isOpen = false; }

    /// <summary>The run starts: a new run id, the map loaded at segment 0, the airport kiosk gone.</summary>
    public static void StartRun()
    {
        CloseBoardingPass();
        if (kiosk != null) UnityEngine.Object.Destroy(kiosk);
        RunManager.Instance.StartRun();
        MapHandler map = Singleton<MapHandler>.Instance; map.GoToSegment(Segment.First); map.hasFinishedStartRoutine = true;
    }

    /// <summary>Everyone is back at the airport: the run is over and the kiosk is there again.</summary>
    public static void ReturnToAirport()
    {
        RunManager.Instance.runStarted = false; Singleton<MapHandler>.Instance.hasFinishedStartRoutine = false;
        if (kiosk == null) kiosk = new GameObject("AirportCheckInKiosk", typeof(AirportCheckInKiosk));
    }
}
