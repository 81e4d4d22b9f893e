/*
 * On the master, places each player's planned bound weapons into their item slots and sends the
 * resulting inventory to the other clients. Reconcile sets player and currentActor for a single
 * call and lets WeaponLoadout.TryApply drive IsEmpty, Matches and TrySet against that player. It
 * syncs when a slot was written or a sync is still owed. Progress is journaled per actor and
 * LoadoutVersion, and a failure marks the key for retry. The serializer is resolved by reflection
 * once; if it is missing, DefinitionsReady is false and nothing is placed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using HuntMod.Core;
using Peak;
using Photon.Pun;
using UnityEngine;

namespace HuntMod.Runtime
{
    internal sealed class NativeWeaponInventory : IBoundWeaponSlots
    {
        /// <summary>
        /// The generic ToManagedArray closed over InventorySyncData, or null when the interface or
        /// method is not found.
        /// </summary>
        private static readonly MethodInfo Serialize = FindSerializer();
        /// <summary>
        /// Set only for the span of a Reconcile call; outside it, Slot returns null and the
        /// interface methods report nothing usable.
        /// </summary>
        private Player player;
        private bool dirty;
        private int currentActor;
        /// <summary>
        /// Actors whose slots were written but whose sync has not yet gone out. It outlives a
        /// single call, so a sync that threw is sent again next time.
        /// </summary>
        private readonly HashSet<int> needsSync = new HashSet<int>();

        /// <summary>
        /// Gives ushort.MaxValue when the weapon has no prefab, which no real slot item id is
        /// compared against successfully.
        /// </summary>
        internal static ushort ItemId(HuntWeapon weapon)
        {
            Item item = HuntWeaponDefinitions.Prefab(weapon);
            return item == null ? ushort.MaxValue : item.itemID;
        }

        private static MethodInfo FindSerializer()
        {
            Type contract = typeof(Zorro.Core.Serizalization.BinarySerializer)
                .Assembly.GetType(
                    "Zorro.Core.Serizalization.IBinarySerializable",
                    false);
            MethodInfo method = contract == null
                ? null
                : contract.GetMethod(
                    "ToManagedArray",
                    BindingFlags.Static | BindingFlags.Public);
            return method == null
                ? null
                : method.MakeGenericMethod(typeof(InventorySyncData));
        }

        /// <summary>
        /// Besides the serializer, checks that the knife carries RitualDaggerFeedBehavior and that
        /// the dart has Action_RaycastDart, including on inactive children.
        /// </summary>
        internal static bool DefinitionsReady()
        {
            Item knife;
            Item dart;
            return Serialize != null && HuntWeaponDefinitions.Ready
                && ItemDatabase.TryGetItem(ItemId(HuntWeapon.Knife), out knife)
                && knife != null
                && knife.GetComponent<RitualDaggerFeedBehavior>() != null
                && ItemDatabase.TryGetItem(ItemId(HuntWeapon.Dart), out dart)
                && dart != null
                && dart.GetComponentInChildren<Action_RaycastDart>(true) != null;
        }

        internal bool Reconcile(
            HuntSnapshot state,
            int actor,
            EffectJournal journal)
        {
            if (!PhotonNetwork.IsMasterClient || state == null || !state.Enabled
                || state.FlowOnly || journal == null) return false;
            HuntPlayer hunt = state.Find(actor);
            Character ch = NativeFlowAdapter.Find(actor);
            if (hunt == null || !hunt.Connected || ch == null
                || ch.player == null || !DefinitionsReady()) return false;
            player = ch.player;
            dirty = false;
            currentActor = actor;
            // Players with fewer than two slots are cleared and reported as not ready.
            if (player.itemSlots == null || player.itemSlots.Length < 2)
            {
                player = null;
                return false;
            }
            List<BoundWeaponSlot> plan = WeaponLoadout.Plan(state, actor);
            // An empty plan counts as done without touching the journal.
            if (plan.Count == 0)
            {
                player = null;
                return true;
            }
            journal.SetSession(state.Session);
            string key = journal.Key(
                actor,
                "weapon-loadout",
                hunt.LoadoutVersion);
            // A completed key still lets slots be reapplied, but such a key is neither begun again
            // nor marked for retry.
            bool alreadyComplete = journal.IsComplete(key);
            if (!alreadyComplete) journal.TryBegin(key);
            try
            {
                bool ready = WeaponLoadout.TryApply(plan, this);
                if (dirty || needsSync.Contains(actor))
                {
                    Sync();
                    needsSync.Remove(actor);
                }
                // A loadout that is not fully in place is reopened for a later attempt.
                if (!alreadyComplete && !ready) journal.RetryAfterFailure(key);
                return ready;
            }
            catch
            {
                if (!alreadyComplete) journal.RetryAfterFailure(key);
                throw;
            }
            finally
            {
                // Per-call state is reset even when an exception propagates.
                player = null;
                dirty = false;
                currentActor = 0;
            }
        }

        /// <summary>
        /// Out-of-range indexes and a missing player give null.
        /// </summary>
        private ItemSlot Slot(byte slot)
        {
            return player != null && player.itemSlots != null
                && slot < player.itemSlots.Length
                ? player.itemSlots[slot]
                : null;
        }

        private static bool Holds(ItemSlot slot, Guid identity)
        {
            return slot != null && !slot.IsEmpty() && slot.data != null
                && slot.data.guid == identity;
        }

        /// <summary>
        /// Scans every character's slots, temporary slot and backpack contents, then every world
        /// item, so one identity is never placed twice.
        /// </summary>
        private static bool IdentityExists(Guid identity)
        {
            if (Character.AllCharacters != null)
            {
                foreach (Character ch in Character.AllCharacters)
                {
                    if (ch == null || ch.player == null) continue;
                    Player owner = ch.player;
                    if (owner.itemSlots != null)
                    {
                        foreach (ItemSlot slot in owner.itemSlots)
                        {
                            if (Holds(slot, identity)) return true;
                        }
                    }
                    if (Holds(owner.tempFullSlot, identity)) return true;
                    BackpackSlot backpackSlot = owner.GetBackpackSlot();
                    BackpackData backpack;
                    if (backpackSlot != null && !backpackSlot.IsEmpty()
                        && backpackSlot.data != null
                        && backpackSlot.data.TryGetDataEntry(
                            DataEntryKey.Backpack,
                            out backpack)
                        && backpack != null && backpack.itemSlots != null)
                    {
                        foreach (ItemSlot slot in backpack.itemSlots)
                        {
                            if (Holds(slot, identity)) return true;
                        }
                    }
                }
            }
            if (Item.ALL_ITEMS != null)
            {
                foreach (Item item in Item.ALL_ITEMS)
                {
                    if (item != null && item.data != null
                        && item.data.guid == identity)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private void Sync()
        {
            SyncNative(player);
        }

        /// <summary>
        /// Throws unless this client is master and the serializer exists. It serializes the slots,
        /// backpack and item slot 250, then sends them to the other clients only.
        /// </summary>
        internal static void SyncNative(Player owner)
        {
            if (!PhotonNetwork.IsMasterClient || owner == null
                || Serialize == null)
            {
                throw new InvalidOperationException(
                    "Inventory sync requires native authority");
            }
            InventorySyncData data = new InventorySyncData(
                owner.itemSlots,
                owner.GetBackpackSlot(),
                owner.GetItemSlot(250));
            byte[] bytes = (byte[])Serialize.Invoke(null, new object[] { data });
            owner.photonView.RPC(
                "SyncInventoryRPC",
                RpcTarget.Others,
                bytes,
                false);
        }

        /// <summary>
        /// A missing slot reads as not empty, so TrySet refuses it.
        /// </summary>
        public bool IsEmpty(byte slot)
        {
            ItemSlot itemSlot = Slot(slot);
            return itemSlot != null && itemSlot.IsEmpty();
        }

        /// <summary>
        /// Requires both the weapon's item id and the bound identity, so a same-type item with
        /// another guid does not match.
        /// </summary>
        public bool Matches(BoundWeaponSlot expected)
        {
            ItemSlot slot = Slot(expected.Slot);
            return slot != null && !slot.IsEmpty() && slot.prefab != null
                && slot.prefab.itemID == ItemId(expected.Weapon)
                && slot.data != null
                && slot.data.guid == expected.Identity;
        }

        /// <summary>
        /// For example, if slot 1 is empty and the identity is found nowhere, the prefab is placed
        /// with that guid's instance data and the result is checked with Matches. If the identity
        /// already exists elsewhere, it returns false and writes nothing to the slot.
        /// </summary>
        public bool TrySet(BoundWeaponSlot expected)
        {
            if (!PhotonNetwork.IsMasterClient || !IsEmpty(expected.Slot))
                return false;
            Item prefab;
            if (!ItemDatabase.TryGetItem(
                    ItemId(expected.Weapon),
                    out prefab)
                || prefab == null)
                return false;
            ItemInstanceData data;
            if (!ItemInstanceDataHandler.TryGetInstanceData(
                    expected.Identity,
                    out data))
            {
                data = new ItemInstanceData(expected.Identity);
                // Instance data is registered before the duplicate check, so it stays registered
                // even when placement is refused.
                ItemInstanceDataHandler.AddInstanceData(data);
            }
            if (IdentityExists(expected.Identity)) return false;
            // Marked dirty and owed a sync before SetItem, so the write is broadcast even if the
            // later Matches check fails.
            dirty = true;
            needsSync.Add(currentActor);
            Slot(expected.Slot).SetItem(prefab, data);
            return Matches(expected);
        }
    }
}
