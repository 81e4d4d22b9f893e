/*
 * Harmony guards that stop the game from dropping, moving, bagging, consuming or using up items
 * that NativeEquipment knows as bound, keep other players from picking them up, and send knife
 * feeding to the mod's combat code. Bond lookups go through the active adapter's Equipment, so
 * without an adapter nothing counts as bound and the game methods run unchanged. While
 * NativeEquipment.Cleaning is above zero, the drop, move, backpack and consume guards let the game
 * proceed. A prefix that returns false skips the game method.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using HuntMod.Core;
using Peak;
using Photon.Pun;
using UnityEngine;

namespace HuntMod.Runtime
{
    internal static class NativeWeaponGuards
    {
        internal static NativeEquipment Equipment
        {
            get
            {
                return NativeFlowAdapter.Active != null
                    ? NativeFlowAdapter.Active.Equipment
                    : null;
            }
        }

        internal static bool Bound(Item item)
        {
            NativeEquipment.Bond bond;
            return Equipment != null && Equipment.Known(item, out bond);
        }

        internal static bool Knife(Item item)
        {
            NativeEquipment.Bond bond;
            return Equipment != null
                && Equipment.Known(item, out bond)
                && bond.Weapon == HuntWeapon.Knife;
        }

        /// <summary>
        /// Finds the owning Character above the CharacterItems and looks up whatever item sits in
        /// that player's slot.
        /// </summary>
        internal static bool Bound(CharacterItems items, byte slot)
        {
            Character ch = items == null
                ? null
                : items.GetComponentInParent<Character>();
            NativeEquipment.Bond bond;
            return ch != null && ch.player != null && Equipment != null
                && Equipment.Known(ch.player.GetItemSlot(slot), out bond);
        }

        /// <summary>
        /// A coroutine that ends at once, returned in place of the game's delayed consume.
        /// </summary>
        internal static IEnumerator Empty()
        {
            yield break;
        }
    }

    [HarmonyPatch(typeof(CharacterItems), "DropItemRpc")]
    internal static class HuntBoundNoDrop
    {
        private static bool Prefix(CharacterItems __instance, byte slotID)
        {
            return NativeEquipment.Cleaning > 0
                || !NativeWeaponGuards.Bound(__instance, slotID);
        }
    }

    [HarmonyPatch(typeof(CharacterItems), "DropItemFromSlotRPC")]
    internal static class HuntBoundNoMove
    {
        private static bool Prefix(CharacterItems __instance, byte slotID)
        {
            return NativeEquipment.Cleaning > 0
                || !NativeWeaponGuards.Bound(__instance, slotID);
        }
    }

    [HarmonyPatch(typeof(Item), "PutInBackpackRPC")]
    internal static class HuntBoundNoBackpack
    {
        private static bool Prefix(Item __instance)
        {
            return NativeEquipment.Cleaning > 0
                || !NativeWeaponGuards.Bound(__instance);
        }
    }

    [HarmonyPatch(typeof(Item), "Consume")]
    internal static class HuntBoundNoConsume
    {
        private static bool Prefix(Item __instance)
        {
            return NativeEquipment.Cleaning > 0
                || !NativeWeaponGuards.Bound(__instance);
        }
    }

    [HarmonyPatch(typeof(Item), "ConsumeDelayed")]
    internal static class HuntBoundNoConsumeDelayed
    {
        /// <summary>
        /// When skipping, __result must be set so that a caller starting the coroutine still gets a
        /// valid enumerator.
        /// </summary>
        private static bool Prefix(Item __instance, ref IEnumerator __result)
        {
            if (NativeEquipment.Cleaning > 0 || !NativeWeaponGuards.Bound(__instance))
            {
                return true;
            }
            __result = NativeWeaponGuards.Empty();
            return false;
        }
    }

    [HarmonyPatch(typeof(Action_ReduceUses), "RunAction")]
    internal static class HuntBoundNoReduceUses
    {
        /// <summary>
        /// Unlike the other guards, this one has no Cleaning bypass.
        /// </summary>
        private static bool Prefix(Action_ReduceUses __instance)
        {
            return !NativeWeaponGuards.Bound(
                __instance.GetComponentInParent<Item>());
        }
    }

    [HarmonyPatch(typeof(Character), "FeedItem")]
    internal static class HuntNoOriginalKnifeTarget
    {
        /// <summary>
        /// Knives never reach the game's feeding code; they go to RequestKnife when combat hooks
        /// exist and are otherwise simply dropped.
        /// </summary>
        private static bool Prefix(Character __instance, Item item)
        {
            if (!NativeWeaponGuards.Knife(item)) return true;
            if (NativeCombatHooks.Combat != null)
            {
                NativeCombatHooks.Combat.RequestKnife(item, __instance);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "GetFedItemRPC")]
    internal static class HuntNoOriginalKnifeFeedRpc
    {
        /// <summary>
        /// The first argument is a view id; if no view resolves, the game method runs.
        /// </summary>
        private static bool Prefix(int __0)
        {
            PhotonView view = PhotonView.Find(__0);
            return view == null
                || !NativeWeaponGuards.Knife(view.GetComponent<Item>());
        }
    }

    [HarmonyPatch(typeof(Item), "IsInteractible")]
    internal static class HuntBoundNoForeignPickup
    {
        /// <summary>
        /// Can only turn true into false. For example, a knife bound to actor 3 becomes
        /// non-interactible for a character owned by actor 5.
        /// </summary>
        private static void Postfix(
            Item __instance,
            Character interactor,
            ref bool __result)
        {
            if (!__result || interactor == null
                || interactor.photonView == null
                || NativeWeaponGuards.Equipment == null) return;
            NativeEquipment.Bond bond;
            if (NativeWeaponGuards.Equipment.Known(__instance, out bond)
                && bond.Actor != interactor.photonView.OwnerActorNr)
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(RitualDaggerFeedBehavior), "FeederAction")]
    internal static class HuntNoOriginalKnifeReward
    {
        /// <summary>
        /// Suppresses the dagger feeder's own action for bound knives.
        /// </summary>
        private static bool Prefix(RitualDaggerFeedBehavior __instance)
        {
            return !NativeWeaponGuards.Knife(
                __instance.GetComponentInParent<Item>());
        }
    }
}
