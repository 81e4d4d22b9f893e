/*
 * Keeps each player's bound knife and dart in line with the loadout plan, both on the host and on
 * the local client. Remember turns each snapshot into a table that maps weapon identities to their
 * owners, and Known and Expected test items or slots against that table and the plan. On the
 * master client, HostStep wipes each gameplay player's inventory once per reset version and strips
 * stray bound weapons. It then lets the inventory reconciler rebuild the loadout and confirms
 * journal keys only when the player's receipts agree. On the local client, LocalStep drops
 * unwanted bound weapons, configures a held one, and returns a receipt of the versions it has
 * proven.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using HuntMod.Core;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;

namespace HuntMod.Runtime;

/// <summary>
/// Tracks the knife and dart identities issued to each player. On the host it keeps inventories
/// matching the loadout plan; on the local client it configures the held weapon and reports
/// progress in receipts.
/// </summary>
internal sealed class NativeEquipment
{
    /// <summary>
    /// Raised around this class's item-destroying passes and lowered in finally blocks, so an
    /// exception cannot leave it raised.
    /// </summary>
    internal static int Cleaning;
    /// <summary>
    /// Shared empty array given to darts, so their hits apply no afflictions.
    /// </summary>
    private static readonly Affliction[] NoAfflictions = new Affliction[0];
    /// <summary>
    /// Reflection handle to object.MemberwiseClone, used to give a configured item its own shallow
    /// copy of UI data instead of editing one that may be shared.
    /// </summary>
    private static readonly System.Reflection.MethodInfo CloneUi =
        typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    /// <summary>
    /// Maps each identity to its owner and weapon; entries build up across rounds and sessions
    /// until Reset clears them.
    /// </summary>
    private readonly Dictionary<Guid, Bond> known = new Dictionary<Guid, Bond>();
    /// <summary>
    /// Actors already expanded into identities for the session, run and round stored below;
    /// Remember clears this set when that key changes.
    /// </summary>
    private readonly HashSet<int> registered = new HashSet<int>();
    private Guid registeredSession;
    private int registeredRun;
    private int registeredRound;
    /// <summary>
    /// Earliest time, per journal reset key, at which HostStep may resend the native inventory
    /// sync.
    /// </summary>
    private readonly Dictionary<string, double> syncAfter = new Dictionary<string, double>();
    private readonly NativeWeaponInventory inventory = new NativeWeaponInventory();
    /// <summary>
    /// Items whose UIData was swapped for a clone, mapped to the original so Reset can put it back.
    /// </summary>
    private readonly Dictionary<Item, Item.ItemUIData> originalUi = new Dictionary<Item, Item.ItemUIData>();
    private Guid localSession;
    private int localRun;
    private int localRound;
    /// <summary>
    /// seenReset is the reset version for which the held item was dropped; provedReset is the
    /// version for which the local inventory was seen empty; -1 means none yet this round.
    /// </summary>
    private int seenReset = -1;
    private int provedReset = -1;
    internal sealed class Bond { internal int Actor; internal HuntWeapon Weapon; }
    internal bool HasBindings { get { return known.Count > 0; } }

    /// <summary>
    /// Example: the first snapshot of a round with two players adds four identities, and a later
    /// snapshot of the same round adds nothing.
    /// </summary>
    internal void Remember(HuntSnapshot state)
    {
        // Flow-only snapshots and run or round numbers below 1 carry no loadout, so nothing is
        // registered.
        if (state == null || state.FlowOnly || state.Run < 1 || state.Round < 1) return;
        if (registeredSession != state.Session || registeredRun != state.Run || registeredRound != state.Round)
        { registered.Clear(); registeredSession = state.Session; registeredRun = state.Run; registeredRound = state.Round; }
        foreach (HuntPlayer p in state.Players)
        {
            // HashSet.Add returns false for an actor already handled, so each actor's identities
            // are computed once per round.
            if (!registered.Add(p.Actor)) continue;
            foreach (HuntWeapon weapon in new[] { HuntWeapon.Knife, HuntWeapon.Dart })
            {
                Guid id = WeaponLoadout.Identity(state.Session, state.Run, state.Round, p.Actor, weapon);
                // A key that is already present keeps its first binding.
                if (!known.ContainsKey(id)) known.Add(id, new Bond { Actor = p.Actor, Weapon = weapon });
            }
        }
    }

    /// <summary>
    /// Matching the guid alone is not enough: the item ID must also be the bound weapon's. On that
    /// mismatch bond is still filled, so callers must go by the return value.
    /// </summary>
    internal bool Known(Item item, out Bond bond)
    {
        bond = null;
        return item != null && item.data != null && known.TryGetValue(item.data.guid, out bond) && item.itemID == NativeWeaponInventory.ItemId(bond.Weapon);
    }

    /// <summary>
    /// Slot form of the same test: the guid comes from the slot data and the ID from the slot
    /// prefab, and an empty slot never matches.
    /// </summary>
    internal bool Known(ItemSlot slot, out Bond bond)
    {
        bond = null;
        return slot != null && !slot.IsEmpty() && slot.prefab != null && slot.data != null && known.TryGetValue(slot.data.guid, out bond) && slot.prefab.itemID == NativeWeaponInventory.ItemId(bond.Weapon);
    }

    /// <summary>
    /// True when the slot holds one of the planned identities with that entry's weapon item ID.
    /// </summary>
    private static bool Expected(List<BoundWeaponSlot> plan, ItemSlot slot)
    {
        if (slot == null || slot.IsEmpty() || slot.prefab == null || slot.data == null) return false;
        foreach (BoundWeaponSlot planned in plan) if (planned.Identity == slot.data.guid && NativeWeaponInventory.ItemId(planned.Weapon) == slot.prefab.itemID) return true;
        return false;
    }

    /// <summary>
    /// Gathers hand slots, the temporary full slot and, when a worn backpack has readable backpack
    /// data, the slots inside it; a null owner yields an empty list.
    /// </summary>
    private static List<ItemSlot> Slots(Player owner)
    {
        List<ItemSlot> slots = new List<ItemSlot>();
        if (owner == null) return slots;
        if (owner.itemSlots != null) slots.AddRange(owner.itemSlots);
        if (owner.tempFullSlot != null) slots.Add(owner.tempFullSlot);
        BackpackSlot back = owner.GetBackpackSlot();
        if (back != null && !back.IsEmpty() && back.data != null && back.data.TryGetDataEntry(DataEntryKey.Backpack, out BackpackData data) && data != null && data.itemSlots != null)
            slots.AddRange(data.itemSlots);
        return slots;
    }

    /// <summary>
    /// Passes only when each planned weapon sits at its planned hand-slot index and no bound weapon
    /// appears outside the plan anywhere in Slots. A planned index past the hand array fails.
    /// </summary>
    internal bool Matches(HuntSnapshot state, int actor)
    {
        Character ch = NativeFlowAdapter.Find(actor);
        Player owner = ch == null ? null : ch.player;
        if (owner == null || owner.itemSlots == null) return false;
        List<BoundWeaponSlot> plan = WeaponLoadout.Plan(state, actor);
        foreach (BoundWeaponSlot bound in plan)
        {
            if (bound.Slot >= owner.itemSlots.Length) return false;
            ItemSlot slot = owner.itemSlots[bound.Slot];
            // Wrapping the single entry checks both the identity and its slot position, not just
            // its presence somewhere.
            if (!Expected(new List<BoundWeaponSlot> { bound }, slot)) return false;
        }
        foreach (ItemSlot slot in Slots(owner))
            if (Known(slot, out Bond _) && !Expected(plan, slot)) return false;
        return true;
    }

    /// <summary>
    /// A missing owner or slot array returns false, so an unloaded player never counts as empty.
    /// Backpack contents are not inspected; only the backpack slot itself is checked.
    /// </summary>
    private static bool Empty(Player owner)
    {
        if (owner == null || owner.itemSlots == null) return false;
        foreach (ItemSlot slot in owner.itemSlots) if (slot != null && !slot.IsEmpty()) return false;
        if (owner.tempFullSlot != null && !owner.tempFullSlot.IsEmpty()) return false;
        BackpackSlot back = owner.GetBackpackSlot();
        return back == null || back.IsEmpty();
    }

    /// <summary>
    /// The inner backpack slots are collected through the worn backpack first, then the backpack
    /// slot itself is emptied.
    /// </summary>
    private static void EmptyAll(Player owner)
    {
        foreach (ItemSlot slot in Slots(owner))
            if (slot != null && !slot.IsEmpty()) slot.EmptyOut();
        BackpackSlot backpack = owner.GetBackpackSlot();
        if (backpack != null && !backpack.IsEmpty()) backpack.EmptyOut();
    }

    /// <summary>
    /// An empty plan strips every bound weapon; the return value lets callers sync only when
    /// something was removed.
    /// </summary>
    private bool RemoveUnwanted(Player owner, List<BoundWeaponSlot> plan)
    {
        bool changed = false;
        foreach (ItemSlot slot in Slots(owner))
            if (Known(slot, out Bond _) && !Expected(plan, slot))
            { slot.EmptyOut(); changed = true; }
        return changed;
    }

    internal void HostStep(HuntSnapshot state, EffectReceiptInbox receipts, EffectJournal journal, double now, Func<int, bool> baseLoaded)
    {
        // Only the master client manages other players' inventories.
        if (!PhotonNetwork.IsMasterClient || state == null) return;
        Remember(state);
        journal.SetSession(state.Session);
        // In an enabled Lobby or Suspended phase nothing is swept. When the mode is disabled or
        // flow-only, the pass goes on with gameplay false and strips all bound weapons.
        if (state.Enabled && !state.FlowOnly && (state.Phase == HuntPhase.Lobby || state.Phase == HuntPhase.Suspended)) return;
        bool gameplay = state.Enabled && !state.FlowOnly;
        SweepHostVisuals(state, gameplay);
        foreach (HuntPlayer player in state.Players)
        {
            Character ch = NativeFlowAdapter.Find(player.Actor);
            if (ch == null || ch.player == null) continue;
            Player owner = ch.player;
            if (!gameplay)
            {
                if (RemoveUnwanted(owner, new List<BoundWeaponSlot>()))
                    NativeWeaponInventory.SyncNative(owner);
                continue;
            }
            // Disconnected players and those whose base game has not loaded are retried on a later
            // pass.
            if (!player.Connected || !baseLoaded(player.Actor)) continue;
            // Because the key includes InventoryResetVersion, each new version forces one full
            // wipe. It is confirmed only when the host sees the inventory empty and the player's
            // receipt agrees. Otherwise the sync is resent at most once per second unless TryBegin
            // returned true. Example: sent at 10, due 11; at 10.5 skipped; at 11 resent.
            string resetKey = journal.Key(player.Actor, "inventory-reset", player.InventoryResetVersion);
            if (!journal.IsComplete(resetKey))
            {
                bool started = journal.TryBegin(resetKey);
                if (!Empty(owner)) EmptyAll(owner);
                if (Empty(owner) && receipts.InventoryReady(player.Actor, state)) journal.Confirm(resetKey);
                else
                {
                    if (!started && syncAfter.TryGetValue(resetKey, out double due) && now < due) continue;
                    NativeWeaponInventory.SyncNative(owner); syncAfter[resetKey] = now + 1.0; continue;
                }
            }
            // The loadout is reached only after this player's reset key is confirmed.
            var plan = WeaponLoadout.Plan(state, player.Actor);
            if (RemoveUnwanted(owner, plan))
                NativeWeaponInventory.SyncNative(owner);
            // A player awaiting revive only has strays removed; the loadout is not rebuilt or
            // confirmed until the revive clears.
            if (player.PendingRevive) continue;
            // Confirmation needs three agreements: the reconciler reports synced, the host sees
            // the exact layout, and the player's receipt reports the loadout ready.
            bool synced = inventory.Reconcile(state, player.Actor, journal);
            if (synced && Matches(state, player.Actor) && receipts.LoadoutReady(player.Actor, state))
                journal.Confirm(journal.Key(player.Actor, "weapon-loadout", player.LoadoutVersion));
        }
    }

    /// <summary>
    /// Destroys networked bound weapons this client owns that the plan no longer holds; outside
    /// gameplay none are wanted. ALL_ITEMS is copied so that destroying items does not disturb the
    /// loop.
    /// </summary>
    private void SweepHostVisuals(HuntSnapshot state, bool gameplay)
    {
        if (known.Count == 0 || Item.ALL_ITEMS == null) return;
        Cleaning++;
        try
        {
            foreach (Item item in new List<Item>(Item.ALL_ITEMS))
            {
                if (!Known(item, out Bond bond)) continue;
                bool wanted = false;
                if (gameplay)
                    foreach (BoundWeaponSlot slot in WeaponLoadout.Plan(state, bond.Actor))
                        if (slot.Identity == item.data.guid) wanted = true;
                // A ViewID of 0 has no network object, and only views owned here are passed to
                // PhotonNetwork.Destroy.
                if (!wanted && item.photonView != null && item.photonView.ViewID != 0 && item.photonView.IsMine)
                    PhotonNetwork.Destroy(item.gameObject);
            }
        }
        finally { Cleaning--; }
    }

    internal HuntEffectReceipt LocalStep(HuntSnapshot state, int actor, bool baseLoaded)
    {
        if (state == null) return null;
        Remember(state);
        Character ch = Character.localCharacter;
        if (ch == null || !ch.IsLocal || ch.player == null) return null;
        // Outside gameplay the plan is empty, so CleanupVisuals removes all of this actor's bound
        // weapons.
        List<BoundWeaponSlot> plan = state.Enabled && !state.FlowOnly ? WeaponLoadout.Plan(state, actor) : new List<BoundWeaponSlot>();
        CleanupVisuals(ch, actor, plan);
        // Cleanup runs before this gate, so stale weapons are dropped even when no receipt is
        // returned.
        if (!state.Enabled || state.FlowOnly || state.Run < 1 || !baseLoaded) return null;
        HuntPlayer player = state.Find(actor);
        if (player == null || !player.Connected) return null;
        // A new session, run or round forgets both proven versions.
        if (localSession != state.Session || localRun != state.Run || localRound != state.Round)
        { localSession = state.Session; localRun = state.Run; localRound = state.Round; seenReset = provedReset = -1; }
        // Once per reset version, the held item is destroyed and the hands unequipped, so nothing
        // held survives the host's wipe.
        if (seenReset != player.InventoryResetVersion)
        {
            Cleaning++;
            try
            {
                if (ch.data.currentItem != null) { ch.refs.items.DestroyHeldItemRpc(); ch.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.None); }
                seenReset = player.InventoryResetVersion;
            }
            finally { Cleaning--; }
        }
        // Proof needs an empty local inventory; once set, it holds for that version while the
        // loadout refills.
        if (provedReset != player.InventoryResetVersion && Empty(ch.player)) provedReset = player.InventoryResetVersion;
        Item held = ch.data.currentItem;
        if (Known(held, out Bond bond)) Configure(held, bond);
        // The receipt echoes the snapshot's scope, and -1 marks anything unproven. The loadout
        // version is reported only once the reset is proven and the local slots match the plan.
        // ReviveVersion is always -1 from here.
        return new HuntEffectReceipt { Session = state.Session, AuthorityTerm = state.AuthorityTerm, Run = state.Run, Round = state.Round, Stage = state.Stage,
            InventoryVersion = provedReset == player.InventoryResetVersion ? provedReset : -1,
            LoadoutVersion = provedReset == player.InventoryResetVersion && Matches(state, actor) ? player.LoadoutVersion : -1,
            ReviveVersion = -1 };
    }

    /// <summary>
    /// The first call per item clones its UI data, so the flag changes below touch this item alone
    /// and Reset can restore the original.
    /// </summary>
    private void Configure(Item item, Bond bond)
    {
        if (!originalUi.ContainsKey(item))
        {
            originalUi.Add(item, item.UIData);
            item.UIData = (Item.ItemUIData)CloneUi.Invoke(item.UIData, null);
        }
        item.UIData.canDrop = false;
        item.UIData.canThrow = false;
        item.UIData.canBackpack = false;
        item.UIData.canPocket = true;
        item.totalUses = -1;
        var fuel = item.GetData<OptionableIntItemData>(DataEntryKey.Fuel);
        fuel.HasData = true;
        fuel.Value = -1;
        item.usingTimePrimary = 1f;
        if (bond.Weapon == HuntWeapon.Knife)
        {
            item.overrideFeedAngle = true;
            item.overrideFeedAngleMinMax = new Vector2(0f, 180f);
            // Knives return here, so the dart settings below apply only to darts.
            return;
        }
        // The true argument also searches inactive children.
        Action_RaycastDart dart = item.GetComponentInChildren<Action_RaycastDart>(true);
        if (dart != null) { dart.maxDistance = HuntRules.DartDistance; dart.afflictionsOnHit = NoAfflictions; }
    }

    /// <summary>
    /// Handles only this actor's bound items that are not planned. A held one is destroyed through
    /// the held-item RPC and the hands unequipped; any other is destroyed only if this client owns
    /// its view.
    /// </summary>
    private void CleanupVisuals(Character character, int actor, List<BoundWeaponSlot> plan)
    {
        if (known.Count == 0) return;
        List<Item> items = Item.ALL_ITEMS == null ? new List<Item>() : new List<Item>(Item.ALL_ITEMS);
        Cleaning++;
        try
        {
            foreach (Item item in items)
            {
                if (!Known(item, out Bond bond) || bond.Actor != actor) continue;
                bool wanted = false;
                foreach (BoundWeaponSlot slot in plan) if (slot.Identity == item.data.guid) wanted = true;
                if (wanted) continue;
                if (character.data != null && character.data.currentItem == item)
                { character.refs.items.DestroyHeldItemRpc(); character.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.None); }
                else if (item != null && item.photonView != null && item.photonView.IsMine) PhotonNetwork.Destroy(item.gameObject);
            }
        }
        finally { Cleaning--; }
    }

    /// <summary>
    /// Restores each swapped UI data before forgetting items, then clears every table and local
    /// proof so the next step starts fresh.
    /// </summary>
    internal void Reset()
    {
        foreach (KeyValuePair<Item, Item.ItemUIData> pair in originalUi)
            if (pair.Key != null) pair.Key.UIData = pair.Value;
        originalUi.Clear();
        known.Clear(); registered.Clear(); registeredSession = Guid.Empty; syncAfter.Clear();
        localSession = Guid.Empty; seenReset = provedReset = -1;
    }
}
