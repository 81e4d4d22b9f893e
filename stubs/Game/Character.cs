// Stands in for the host game's Character (global namespace): the player body with its static
// registry (localCharacter, observedCharacter, AllCharacters), its parts (refs), stamina, death,
// warp and revive. Written from the callers in src/Runtime only; no rendering or physics.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;

public class Character : MonoBehaviourPunCallbacks
{
    /// <summary>The parts a character carries; filled from its children by InitRefs.</summary>
    public class CharacterRefs
    {
        public CharacterAfflictions afflictions;
        public CharacterCustomization customization;
        public CharacterItems items;
        public CharacterMovement movement;
        public CharacterClimbing climbing;
        public CharacterRopeHandling ropeHandling;
        public CharacterVineClimbing vineClimbing;
        public CharacterInteractible interactible;
    }

    public static Character localCharacter;
    public static Character observedCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public CharacterRefs refs = new CharacterRefs();
    public CharacterData data;
    public CharacterInput input;
    public Player player;
    public bool isBot;
    private bool _refsInitialized;

    public bool warping { get; private set; }
    public event Action<Character> WarpCompleted;

    public Vector3 LastLivingPosition;
    /// <summary>Stand-in bookkeeping for Fall and AddForce (no physics here).</summary>
    public float fallSeconds;
    public Vector3 accumulatedForce;

    public bool IsLocal => photonView != null && photonView.IsMine;
    public Vector3 Center => transform.position;
    public Vector3 Head => transform.position + new Vector3(0f, 0.6f, 0f);

    public bool infiniteStam
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return refs != null && refs.afflictions != null && refs.afflictions.HasAfflictionType(Affliction.AfflictionType.InfiniteStamina, out _); }
    }

    private void Awake()
    {
        if (!AllCharacters.Contains(this)) AllCharacters.Add(this);
        InitRefs();
    }

    private void Start()
    {
        InitRefs();
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (ReferenceEquals(localCharacter, this)) localCharacter = null;
        if (ReferenceEquals(observedCharacter, this)) observedCharacter = null;
    }

    /// <summary>Fills missing parts from the character's children and marks the refs ready.</summary>
    public void InitRefs()
    {
        if (refs == null) refs = new CharacterRefs();
        if (data == null) data = GetComponentInChildren<CharacterData>(true);
        if (input == null) input = GetComponentInChildren<CharacterInput>(true);
        if (player == null) player = GetComponentInChildren<Player>(true);
        if (refs.afflictions == null) refs.afflictions = GetComponentInChildren<CharacterAfflictions>(true);
        if (refs.customization == null) refs.customization = GetComponentInChildren<CharacterCustomization>(true);
        if (refs.items == null) refs.items = GetComponentInChildren<CharacterItems>(true);
        if (refs.movement == null) refs.movement = GetComponentInChildren<CharacterMovement>(true);
        if (refs.climbing == null) refs.climbing = GetComponentInChildren<CharacterClimbing>(true);
        if (refs.ropeHandling == null) refs.ropeHandling = GetComponentInChildren<CharacterRopeHandling>(true);
        if (refs.vineClimbing == null) refs.vineClimbing = GetComponentInChildren<CharacterVineClimbing>(true);
        if (refs.interactible == null) refs.interactible = GetComponentInChildren<CharacterInteractible>(true);
        _refsInitialized = data != null;
        if (localCharacter == null && IsLocal) localCharacter = this;
        if (observedCharacter == null && IsLocal) observedCharacter = this;
    }

    /// <summary>True when the local character is dead or passed out.</summary>
    public static bool PlayerIsDeadOrDown()
    {
        Character ch = localCharacter;
        return ch != null && ch.data != null && (ch.data.dead || ch.data.passedOut || ch.data.fullyPassedOut);
    }

    public void AddExtraStamina(float add)
    {
        if (data == null) return;
        data.extraStamina = Mathf.Clamp01(data.extraStamina + add);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStamina(float add)
    {
        if (data == null) return;
        data.currentStamina = Mathf.Clamp01(data.currentStamina + add);
    }

    /// <summary>Spends extra stamina first, then normal stamina; false when there was not enough.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseStamina(float usage)
    {
        if (data == null) return false;
        if (infiniteStam || usage <= 0f) return true;
        float fromExtra = Math.Min(data.extraStamina, usage);
        data.extraStamina -= fromExtra;
        float rest = usage - fromExtra;
        bool enough = data.currentStamina >= rest;
        data.currentStamina = Math.Max(0f, data.currentStamina - rest);
        return enough;
    }

    /// <summary>Whether the body may move this frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckMovement()
    {
        return data != null && !data.dead && !data.passedOut && !data.fullyPassedOut && !warping;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die()
    {
        MarkDead();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DieInstantly()
    {
        MarkDead();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DieInstantlyLocal()
    {
        MarkDead();
    }

    private void MarkDead()
    {
        if (data == null || data.dead) return;
        LastLivingPosition = Center;
        data.dead = true;
        data.currentItem = null;
    }

    /// <summary>This character feeds the given item to itself.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FeedItem(Item item)
    {
        if (item == null || item.photonView == null) return;
        GetFedItemRPC(item.photonView.ViewID);
    }

    /// <summary>The item with that view id is consumed by this character: it takes the item, then uses it up.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetFedItemRPC(int itemViewID)
    {
        PhotonView view = PhotonView.Find(itemViewID);
        Item item = view == null ? null : view.GetComponent<Item>();
        if (item == null) return;
        item.holderCharacter = this; item.Consume(photonView == null ? -1 : photonView.ViewID);
    }

    /// <summary>Revives the character at the position.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_ReviveAtPosition(Vector3 position, bool applyStatusPenalties, int segment)
    {
        if (data != null)
        {
            data.dead = false;
            data.passedOut = false;
            data.fullyPassedOut = false;
        }
        transform.position = position;
        LastLivingPosition = position;
    }

    /// <summary>Moves the character to the position at once, then raises WarpCompleted.</summary>
    public void WarpPlayer(Vector3 position, bool poof)
    {
        warping = true;
        try { transform.position = position; }
        finally { warping = false; }
        WarpCompleted?.Invoke(this);
    }

    /// <summary>The eye position, pushed along the look direction by forwardOffset.</summary>
    public Vector3 GetCameraPos(float forwardOffset)
    {
        Vector3 look = data == null ? Vector3.zero : data.lookDirection;
        return Head + look * forwardOffset;
    }

    /// <summary>Knocks the character down for the given seconds (recorded, no ragdoll).</summary>
    public void Fall(float seconds, float screenShake)
    {
        fallSeconds = Math.Max(fallSeconds, seconds);
    }

    /// <summary>Pushes the character (recorded, no physics).</summary>
    public void AddForce(Vector3 force, float minRandomMultiplier, float maxRandomMultiplier)
    {
        accumulatedForce += force;
    }
}
