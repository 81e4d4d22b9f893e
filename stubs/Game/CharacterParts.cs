// Stands in for the host game's character parts (global namespace): CharacterData,
// CharacterAfflictions (+ STATUSTYPE), CharacterInput, CharacterMovement, CharacterClimbing,
// CharacterRopeHandling, CharacterVineClimbing, CharacterItems, CharacterCustomization and
// CharacterInteractible. Written from the callers in src/Runtime only; values are held, methods
// act plainly, nothing is simulated.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class CharacterData : MonoBehaviour
{
    public Item currentItem;
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public bool isGrounded = true;
    public bool isRopeClimbing;
    public bool isVineClimbing;
    public bool isClimbing;
    public Vector3 lookDirection = new Vector3(0f, 0f, 1f);
    public int petrifyAmount;
    public Vector3 worldMovementInput;
    public Vector3 worldMovementInput_Grounded;
    public Vector3 worldMovementInput_Lerp;
    public float currentStamina = 1f;
    public float extraStamina;
    public bool isInvincible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPetrify(int amount)
    {
        petrifyAmount = Math.Max(0, amount);
    }
}

public class CharacterAfflictions : MonoBehaviour
{
    /// <summary>
    /// Status kinds. The values are the stand-in's own choice; src/Runtime needs the named ones,
    /// numbers 5 and 13 to exist, and at least 15 entries.
    /// </summary>
    public enum STATUSTYPE
    {
        Injury = 0,
        Hunger = 1,
        Cold = 2,
        Poison = 3,
        Curse = 4,
        Status5 = 5,
        Hot = 6,
        Status7 = 7,
        Status8 = 8,
        Spores = 9,
        Bleeding = 10,
        Web = 11,
        Thorns = 12,
        Status13 = 13,
        Status14 = 14,
    }

    public static readonly int StatusCount = Enum.GetValues(typeof(STATUSTYPE)).Length;

    public float[] currentStatuses = new float[StatusCount];
    public List<Affliction> afflictionList = new List<Affliction>();
    /// <summary>Stand-in bookkeeping: how many times the statuses were pushed, and the last value.</summary>
    public int pushCount;
    public float lastPush;

    private CharacterData Data()
    {
        Character ch = GetComponentInParent<Character>();
        return ch != null && ch.data != null ? ch.data : GetComponentInParent<CharacterData>();
    }

    public float GetCurrentStatus(STATUSTYPE statusType)
    {
        int i = (int)statusType;
        return currentStatuses != null && i >= 0 && i < currentStatuses.Length ? currentStatuses[i] : 0f;
    }

    public void SetStatus(STATUSTYPE statusType, float amount, bool pushStatus = true)
    {
        int i = (int)statusType;
        if (currentStatuses == null || i < 0 || i >= currentStatuses.Length) return;
        currentStatuses[i] = Mathf.Clamp01(amount);
        if (pushStatus) ForcePushStatus(1f);
    }

    /// <summary>Adds to a status; an invincible character takes no positive amount unless ignoreInvincibility.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool playEffects = true, bool ignoreInvincibility = false)
    {
        CharacterData data = Data();
        if (amount > 0f && !ignoreInvincibility && data != null && data.isInvincible) return false;
        SetStatus(statusType, GetCurrentStatus(statusType) + amount, false);
        return true;
    }

    public void SubtractStatus(STATUSTYPE statusType, float amount, bool fromRPC = false)
    {
        SetStatus(statusType, GetCurrentStatus(statusType) - amount, false);
    }

    /// <summary>Sends the statuses to the others (recorded only).</summary>
    public void ForcePushStatus(float delay)
    {
        pushCount++;
        lastPush = delay;
    }

    /// <summary>Sets every status to zero; the curse stays when keepCurse.</summary>
    public void ClearAllStatus(bool keepCurse, bool pushStatus)
    {
        if (currentStatuses == null) return;
        for (int i = 0; i < currentStatuses.Length; i++)
            if (!keepCurse || i != (int)STATUSTYPE.Curse) currentStatuses[i] = 0f;
        if (pushStatus) ForcePushStatus(1f);
    }

    public void AddAffliction(Affliction affliction)
    {
        if (affliction != null) afflictionList.Add(affliction);
    }

    public bool HasAfflictionType(Affliction.AfflictionType type, out Affliction affliction)
    {
        foreach (Affliction a in afflictionList)
            if (a != null && a.GetAfflictionType() == type) { affliction = a; return true; }
        affliction = null;
        return false;
    }

    public void RemoveAffliction(Affliction affliction, bool fromRPC, bool pushStatus)
    {
        afflictionList.Remove(affliction);
        if (pushStatus) ForcePushStatus(1f);
    }

    public void RemoveAllThorns()
    {
        afflictionList.RemoveAll(a => a != null && a.GetAfflictionType() == Affliction.AfflictionType.Thorns);
        SetStatus(STATUSTYPE.Thorns, 0f, false);
    }
}

public class CharacterInput : MonoBehaviour
{
    public Vector2 movementInput;
    public float scrollInput;
    public bool jumpWasPressed, jumpIsPressed;
    public bool sprintWasPressed, sprintIsPressed, sprintToggleWasPressed, sprintToggleIsPressed;
    public bool usePrimaryWasPressed, usePrimaryIsPressed, usePrimaryWasReleased;
    public bool useSecondaryWasPressed, useSecondaryIsPressed, useSecondaryWasReleased;
    public bool interactWasPressed, interactIsPressed, interactWasReleased;
    public bool dropWasPressed, dropIsPressed, dropWasReleased;
    public bool crouchWasPressed, crouchIsPressed, crouchToggleWasPressed;
    public bool scrollBackwardWasPressed, scrollBackwardIsPressed, scrollForwardWasPressed, scrollForwardIsPressed;
    public bool selectSlotForwardWasPressed, selectSlotBackwardWasPressed;
    public bool selectBackpackWasPressed, unselectSlotWasPressed;

    private void Update() { Sample(); }

    /// <summary>Reads the input devices each frame. The stand-in has none: the values stay as set.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sample() { }
}

public class CharacterMovement : MonoBehaviour
{
    public float movementForce = 1f;
    /// <summary>Stand-in bookkeeping: the force the last FixedUpdate used.</summary>
    public float lastMovementForce;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMovementForce() => movementForce;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        Character ch = GetComponentInParent<Character>();
        lastMovementForce = ch != null && ch.CheckMovement() ? GetMovementForce() : 0f;
    }
}

public class CharacterClimbing : MonoBehaviour
{
    public float climbSpeedMod = 1f;
    public float minStaminaUsage = 0.05f;
    public float maxStaminaUsage = 0.15f;
    public float climbJumpStamina = 0.2f;
    public float startClimbStamina = 0.05f;
    /// <summary>Stand-in bookkeeping: the speed the last FixedUpdate used.</summary>
    public float lastClimbSpeed;

    private Character Body() => GetComponentInParent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Character ch = Body();
        if (ch != null && ch.data != null && ch.data.isClimbing)
            ch.UseStamina(Mathf.Lerp(minStaminaUsage, maxStaminaUsage, 0.5f) * Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        Character ch = Body();
        lastClimbSpeed = ch != null && ch.data != null && ch.data.isClimbing ? climbSpeedMod : 0f;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_ClimbJump()
    {
        Character ch = Body();
        if (ch != null) ch.UseStamina(climbJumpStamina);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartClimbRpc()
    {
        Character ch = Body();
        if (ch == null || ch.data == null) return;
        ch.data.isClimbing = true;
        ch.UseStamina(startClimbStamina);
    }
}

public class CharacterRopeHandling : MonoBehaviour
{
    public float climbSpeedMod = 1f;
    public float staminaUsage = 0.05f;
    public float staminaUsageGrab = 0.05f;
    public float staminaUsageUp = 0.1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Character ch = GetComponentInParent<Character>();
        if (ch != null && ch.data != null && ch.data.isRopeClimbing)
            ch.UseStamina(staminaUsage * Time.deltaTime);
    }
}

public class CharacterVineClimbing : MonoBehaviour
{
    public float climbSpeedMod = 1f;
    public float staminaUsage = 0.05f;
    public float grabStamina = 0.05f;
    public bool sliding;
    /// <summary>Stand-in bookkeeping: the speed the last FixedUpdate used.</summary>
    public float lastClimbSpeed;

    private Character Body() => GetComponentInParent<Character>();

    public bool Sliding() => sliding;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Character ch = Body();
        if (ch != null && ch.data != null && ch.data.isVineClimbing)
            ch.UseStamina(staminaUsage * Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        Character ch = Body();
        lastClimbSpeed = ch != null && ch.data != null && ch.data.isVineClimbing ? climbSpeedMod : 0f;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabVineRpc()
    {
        Character ch = Body();
        if (ch == null || ch.data == null) return;
        ch.data.isVineClimbing = true;
        ch.UseStamina(grabStamina);
    }
}

public class CharacterItems : MonoBehaviour
{
    public float minThrowForce = 5f;
    public float maxThrowForce = 25f;
    public float throwChargeLevel;
    /// <summary>The selected hotbar slot, None when nothing is held.</summary>
    public Optionable<byte> currentSelectedSlot;

    private Character Body() => GetComponentInParent<Character>();

    /// <summary>Selects a slot (None puts the held item away).</summary>
    public void EquipSlot(Optionable<byte> slotID)
    {
        currentSelectedSlot = slotID;
        Character ch = Body();
        if (ch == null || ch.data == null) return;
        if (ch.data.currentItem != null) { PhotonNetwork.Destroy(ch.data.currentItem.gameObject); ch.data.currentItem = null; }
        // The slot's item is spawned in hand, owned by the character's player, carrying the slot's data.
        ItemSlot slot = slotID.IsSome && ch.player != null ? ch.player.GetItemSlot(slotID.Value) : null;
        if (slot == null || slot.IsEmpty() || slot.prefab == null) return;
        GameObject spawned = PhotonStandIn.Spawn(Spawner.ItemFolder + slot.prefab.name, ch.Head, Quaternion.identity, ch.photonView.OwnerActorNr);
        Item held = spawned == null ? null : spawned.GetComponent<Item>();
        if (held == null) return;
        held.data = slot.data; held.itemState = ItemState.Held; held.holderCharacter = held.trueHolderCharacter = ch; ch.data.currentItem = held;
    }

    /// <summary>Destroys the held item and empties its slot.</summary>
    [PunRPC]
    public void DestroyHeldItemRpc()
    {
        Character ch = Body();
        Item held = ch == null || ch.data == null ? null : ch.data.currentItem;
        if (held == null) return;
        ch.data.currentItem = null;
        if (ch.player != null && currentSelectedSlot.IsSome)
        {
            ItemSlot slot = ch.player.GetItemSlot(currentSelectedSlot.Value);
            if (slot != null) slot.EmptyOut();
        }
        UnityEngine.Object.Destroy(held.gameObject);
    }

    /// <summary>Drops the item in the slot: the slot is emptied and a held item is let go.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItemRpc(float throwCharge, byte slotID)
    {
        DropFromSlot(slotID);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItemFromSlotRPC(byte slotID, Vector3 spawnPosition)
    {
        DropFromSlot(slotID);
    }

    private void DropFromSlot(byte slotID)
    {
        Character ch = Body();
        ItemSlot slot = ch == null || ch.player == null ? null : ch.player.GetItemSlot(slotID);
        if (slot == null || slot.IsEmpty()) return;
        Item held = ch.data == null ? null : ch.data.currentItem;
        if (held != null && held.data != null && slot.data != null && held.data.guid == slot.data.guid)
        {
            held.holderCharacter = null;
            held.trueHolderCharacter = null;
            held.itemState = ItemState.Ground;
            ch.data.currentItem = null;
        }
        slot.EmptyOut();
    }
}

public class CharacterCustomization : MonoBehaviour
{
    public class CustomizationRefs
    {
        public Renderer[] PlayerRenderers = new Renderer[0];
    }

    /// <summary>Shader property ids (fixed numbers in the stand-in).</summary>
    public static readonly int StatusGlow = 7001;
    public static readonly int StatusColor = 7002;

    public CustomizationRefs refs = new CustomizationRefs();
    /// <summary>Stand-in bookkeeping: the last pulse.</summary>
    public Color lastPulseColor;
    public float lastPulseAmount;
    public int pulseCount;

    public void PulseStatus(Color c, float amount)
    {
        lastPulseColor = c;
        lastPulseAmount = amount;
        pulseCount++;
    }
}

public class CharacterInteractible : MonoBehaviour, IInteractible
{
    public Character character;

    private void Awake() { if (character == null) character = GetComponentInParent<Character>(); }

    public bool IsInteractible(Character interactor) => character != null && interactor != null && interactor != character;
}
