// Stands in for the host game's Item (global namespace) with its UI data, actions and components:
// Item, Item.ItemUIData, ItemState, ItemTags, IInteractible, ItemActionBase, ItemAction,
// Action_Consume, Action_ReduceUses, Action_RaycastDart, Action_ConstructableScoutCannonScroll,
// ItemComponent, ItemCooking, AdditionalCookingBehavior, Flare, Constructable,
// ConstructablePreview, ClimbingSpikeComponent, RitualDaggerFeedBehavior, Breakable, Snowball,
// CollisionModifier, ItemScaleSyncer, LootData, Backpack and SFX_Instance.
// Written from the callers in src/Runtime only; no rendering, audio or physics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;

public enum ItemState
{
    Ground,
    Held,
    InBackpack,
}

[Flags]
public enum ItemTags
{
    None = 0,
}

/// <summary>Something a character can interact with.</summary>
public interface IInteractible
{
    bool IsInteractible(Character interactor);
}

public class Item : MonoBehaviourPunCallbacks, IInteractible
{
    /// <summary>What the HUD shows for the item.</summary>
    [System.Serializable]
    public class ItemUIData
    {
        public string itemName = "";
        public Texture2D icon;
        public bool hasMainInteract = true;
        public bool hasSecondInteract;
        public string mainInteractPrompt = "";
        public string secondaryInteractPrompt = "";
        public bool canDrop = true;
        public bool canPocket = true;
        public bool canBackpack = true;
        public bool canThrow = true;
    }

    /// <summary>Every live item (added in Awake, removed in OnDestroy).</summary>
    public static List<Item> ALL_ITEMS = new List<Item>();

    public ushort itemID;
    public ItemUIData UIData = new ItemUIData();
    public ItemInstanceData data;
    public ItemState itemState = ItemState.Ground;
    public ItemTags itemTags;
    public Character holderCharacter;
    public Character trueHolderCharacter;
    public Rigidbody rig;
    public int totalUses = 1;
    public float usingTimePrimary = 1f;
    public float totalSecondaryUsingTime = 1f;
    public bool showUseProgress;
    public bool canUseOnFriend;
    public bool mustUseOnFriend;
    public bool overrideFeedAngle;
    public Vector2 overrideFeedAngleMinMax;
    public float throwForceMultiplier = 1f;
    public bool isUsingPrimary;
    public bool isUsingSecondary;
    /// <summary>0..1 progress of the running cast.</summary>
    public float castProgress;

    private Character lastThrownCharacter;
    private float lastThrownTime;
    private float lastThrownAmount;
    private ItemActionBase[] itemActions = new ItemActionBase[0];
    private ItemComponent[] itemComponents = new ItemComponent[0];

    protected virtual void Awake()
    {
        if (!ALL_ITEMS.Contains(this)) ALL_ITEMS.Add(this);
        if (rig == null) rig = GetComponent<Rigidbody>();
        data = new ItemInstanceData(Guid.NewGuid());
        ItemInstanceDataHandler.AddInstanceData(data);
        RefreshCaches();
    }

    protected virtual void OnDestroy()
    {
        ALL_ITEMS.Remove(this);
    }

    protected virtual void Update()
    {
        if (isUsingPrimary) Advance(usingTimePrimary, true);
        else if (isUsingSecondary) Advance(totalSecondaryUsingTime, false);
    }

    private void Advance(float seconds, bool primary)
    {
        castProgress = seconds <= 0f ? 1f : castProgress + Time.deltaTime / seconds;
        if (castProgress < 1f) return;
        if (primary) FinishCastPrimary(); else FinishCastSecondary();
    }

    /// <summary>Stand-in only: re-reads the action and component lists from the children.</summary>
    public void RefreshCaches()
    {
        itemActions = GetComponentsInChildren<ItemActionBase>(true);
        itemComponents = GetComponentsInChildren<ItemComponent>(true);
    }

    /// <summary>Stand-in only: records who threw the item, when, and how hard.</summary>
    public void SetThrown(Character thrower, float time, float amount)
    {
        lastThrownCharacter = thrower;
        lastThrownTime = time;
        lastThrownAmount = amount;
    }

    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        if (data == null) data = new ItemInstanceData(Guid.NewGuid());
        return data.GetOrAdd<T>(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInteractible(Character interactor)
    {
        return itemState == ItemState.Ground && holderCharacter == null && gameObject.activeInHierarchy;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUsePrimary()
    {
        return holderCharacter != null && holderCharacter.data != null && !holderCharacter.data.dead;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUseSecondary()
    {
        return holderCharacter != null && holderCharacter.data != null && !holderCharacter.data.dead;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartUsePrimary()
    {
        if (isUsingPrimary || isUsingSecondary || !CanUsePrimary()) return;
        isUsingPrimary = true;
        castProgress = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartUseSecondary()
    {
        if (isUsingPrimary || isUsingSecondary || !CanUseSecondary()) return;
        isUsingSecondary = true;
        castProgress = 0f;
    }

    /// <summary>The primary cast completes: the cast-finished actions run.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishCastPrimary()
    {
        isUsingPrimary = false;
        castProgress = 0f;
        RunActions(a => a.OnCastFinished && !a.OnSecondaryCastFinished);
    }

    /// <summary>The secondary cast completes: the secondary cast-finished actions run.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishCastSecondary()
    {
        isUsingSecondary = false;
        castProgress = 0f;
        RunActions(a => a.OnSecondaryCastFinished);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CancelUsePrimary()
    {
        isUsingPrimary = false;
        castProgress = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CancelUseSecondary()
    {
        isUsingSecondary = false;
        castProgress = 0f;
    }

    /// <summary>
    /// Uses the item up: the consumed actions run, the holder lets go of it, its slot is emptied
    /// and the item is deactivated.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Consume(int consumerID)
    {
        RunActions(a => a.OnConsumed);
        Character holder = holderCharacter;
        if (holder != null)
        {
            if (holder.player != null && data != null) holder.player.EmptySlotHolding(data.guid);
            if (holder.data != null && holder.data.currentItem == this) holder.data.currentItem = null;
        }
        holderCharacter = null;
        trueHolderCharacter = null;
        gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator ConsumeDelayed(int consumerID)
    {
        yield return null;
        Consume(consumerID);
    }

    /// <summary>The item goes into a backpack.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PutInBackpackRPC(byte slotID)
    {
        itemState = ItemState.InBackpack;
        holderCharacter = null;
        trueHolderCharacter = null;
    }

    private void RunActions(Predicate<ItemActionBase> which)
    {
        if (itemActions == null) return;
        foreach (ItemActionBase action in itemActions)
            if (action != null && which(action)) action.RunAction();
    }
}

/// <summary>The base of every item action.</summary>
public class ItemActionBase : MonoBehaviourPun
{
    public Item item;
    public bool OnPressed;
    public bool OnCastFinished;
    public bool OnSecondaryCastFinished;
    public bool OnConsumed;

    /// <summary>The character holding the item.</summary>
    public Character character => Item() == null ? null : item.holderCharacter;

    protected virtual void Awake() { Item(); }

    private Item Item()
    {
        if (item == null) item = GetComponentInParent<Item>();
        return item;
    }

    public virtual void RunAction() { }
}

public class ItemAction : ItemActionBase
{
}

/// <summary>Consumes the item for its holder.</summary>
public class Action_Consume : ItemAction
{
    public override void RunAction()
    {
        if (item == null) return;
        Character ch = character;
        item.Consume(ch == null || ch.photonView == null ? -1 : ch.photonView.ViewID);
    }
}

/// <summary>Takes one use off the item.</summary>
public class Action_ReduceUses : ItemAction
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RunAction()
    {
        if (item == null) return;
        OptionableIntItemData uses = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        if (!uses.HasData) { uses.HasData = true; uses.Value = item.totalUses; }
        if (uses.Value > 0) uses.Value--;
    }
}

/// <summary>Fires a dart along the holder's look; the impact applies afflictionsOnHit.</summary>
public class Action_RaycastDart : ItemAction
{
    public Affliction[] afflictionsOnHit = new Affliction[0];
    public float dartCollisionSize = 0.1f;
    public float maxDistance = 30f;
    public SFX_Instance shotSFX;
    public Transform spawnTransform;
    /// <summary>Stand-in only: the view id the next FireDart reports as hit (-1: none).</summary>
    public int nextHitViewID = -1;

    public override void RunAction() { FireDart(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireDart()
    {
        Character ch = character;
        Vector3 origin = spawnTransform != null ? spawnTransform.position : transform.position;
        Vector3 direction = ch != null && ch.data != null ? ch.data.lookDirection : new Vector3(0f, 0f, 1f);
        Vector3 end = origin + direction * maxDistance;
        if (photonView != null) photonView.RPC("RPC_DartImpact", RpcTarget.All, nextHitViewID, origin, end);
        else RPC_DartImpact(nextHitViewID, origin, end);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_DartImpact(int characterID, Vector3 origin, Vector3 endpoint)
    {
        if (shotSFX != null) shotSFX.Play(endpoint);
        PhotonView view = characterID < 0 ? null : PhotonView.Find(characterID);
        Character target = view == null ? null : view.GetComponent<Character>();
        if (target == null || target.refs == null || target.refs.afflictions == null || afflictionsOnHit == null) return;
        foreach (Affliction affliction in afflictionsOnHit) target.refs.afflictions.AddAffliction(affliction);
    }
}

/// <summary>The scroll that places a scout cannon: its aim limits.</summary>
public class Action_ConstructableScoutCannonScroll : ItemAction
{
    public float angleAmount;
    public float maxAngle = 45f;
}

/// <summary>The base of item behaviours other than actions.</summary>
public class ItemComponent : MonoBehaviourPunCallbacks
{
    public Item item;

    protected virtual void Awake() { if (item == null) item = GetComponentInParent<Item>(); }
}

public class AdditionalCookingBehavior
{
}

public class ItemCooking : ItemComponent
{
    public bool ignoreDefaultCookBehavior;
    public bool ignoreDefaultPoisonBehavior;
    public AdditionalCookingBehavior[] additionalCookingBehaviors = new AdditionalCookingBehavior[0];
    private bool disableCooking;

    /// <summary>Stand-in only: whether cooking has been switched off.</summary>
    public bool CookingDisabled => disableCooking;
}

/// <summary>A flare: lighting marks the item lit; triggering calls the helicopter.</summary>
public class Flare : ItemComponent
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LightFlare()
    {
        if (item == null) item = GetComponentInParent<Item>();
        if (item == null) return;
        item.GetData<BoolItemData>(DataEntryKey.Lit).Value = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerHelicopter()
    {
        if (PeakHandler.Instance != null) PeakHandler.Instance.summonedHelicopter = true;
    }
}

public class ConstructablePreview : MonoBehaviour
{
}

/// <summary>
/// An item that places something. Both TryUpdatePreview and Update read the camera position as
/// MainCamera.instance.transform.position (twice and once): src/Runtime rewrites those reads.
/// </summary>
public class Constructable : ItemComponent
{
    public GameObject constructedPrefab;
    public ConstructablePreview currentPreview;
    public float angleOffset;
    public float maxPreviewDistance = 10f;
    /// <summary>Stand-in bookkeeping: where the preview aims from and where it stands.</summary>
    public Vector3 lastAimOrigin;
    public Vector3 lastPreviewPosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryUpdatePreview()
    {
        if (MainCamera.instance == null || currentPreview == null) return false;
        Vector3 origin = MainCamera.instance.transform.position;
        Character holder = item == null ? null : item.holderCharacter;
        Vector3 forward = holder != null && holder.data != null ? holder.data.lookDirection : new Vector3(0f, 0f, 1f);
        lastAimOrigin = origin;
        Vector3 target = MainCamera.instance.transform.position + forward * maxPreviewDistance;
        lastPreviewPosition = target;
        currentPreview.transform.position = target;
        return true;
    }

    /// <summary>The placed object's outline while held: a copy of its name and its first-level parts (no behaviours).</summary>
    private ConstructablePreview Preview()
    {
        ConstructablePreview preview = new GameObject("ConstructablePreview").AddComponent<ConstructablePreview>();
        GameObject shape = new GameObject(constructedPrefab.name); shape.transform.SetParent(preview.transform, false);
        foreach (Transform part in constructedPrefab.transform) { GameObject copy = new GameObject(part.name); copy.transform.SetParent(shape.transform, false); copy.transform.localPosition = part.localPosition; }
        return preview;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (MainCamera.instance == null || item == null || item.holderCharacter == null) return;
        if (currentPreview == null && constructedPrefab != null) currentPreview = Preview();
        lastAimOrigin = MainCamera.instance.transform.position;
        if (currentPreview != null) TryUpdatePreview();
    }
}

public class ClimbingSpikeComponent : ItemComponent
{
    public GameObject hammeredVersionPrefab;
}

/// <summary>The dagger's reward for feeding.</summary>
public class RitualDaggerFeedBehavior : MonoBehaviour
{
    /// <summary>Stand-in bookkeeping: how many times the feeder was rewarded.</summary>
    public int feederRewards;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FeederAction()
    {
        feederRewards++;
    }
}

/// <summary>Breaks on a hard enough collision, spawning its break objects.</summary>
public class Breakable : MonoBehaviour
{
    public bool breakOnCollision = true;
    public float minBreakVelocity = 5f;
    public List<SFX_Instance> breakSFX = new List<SFX_Instance>();
    public List<GameObject> instantiateNonItemOnBreak = new List<GameObject>();
    public bool broken;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision collision)
    {
        if (broken || !breakOnCollision || collision == null) return;
        if (collision.relativeVelocity.magnitude <= minBreakVelocity) return;
        Break();
    }

    /// <summary>Plays the sounds, spawns the break objects here and destroys the item.</summary>
    public void Break()
    {
        if (broken) return;
        broken = true;
        Vector3 at = transform.position;
        if (breakSFX != null) foreach (SFX_Instance sfx in breakSFX) if (sfx != null) sfx.Play(at);
        if (instantiateNonItemOnBreak != null)
            foreach (GameObject prefab in instantiateNonItemOnBreak)
            {
                if (prefab == null) continue;
                GameObject spawned = UnityEngine.Object.Instantiate(prefab);
                spawned.transform.position = at;
            }
        Item owner = GetComponentInParent<Item>();
        UnityEngine.Object.Destroy(owner != null ? owner.gameObject : gameObject);
    }
}

public class Snowball : MonoBehaviour
{
}

public class CollisionModifier : MonoBehaviour
{
}

public class ItemScaleSyncer : MonoBehaviour
{
}

public class LootData : MonoBehaviour
{
}

/// <summary>A backpack item (the small one is named "Fannypack").</summary>
public class Backpack : Item
{
}

/// <summary>A sound effect; playing it only counts (no audio).</summary>
public class SFX_Instance
{
    public int playCount;
    public Vector3 lastPosition;

    public void Play(Vector3 pos)
    {
        playCount++;
        lastPosition = pos;
    }
}
