/*
 * Clears harmful afflictions, status meters, thorns and petrify from the local character once per
 * inventory reset version, in round 2 or later, during voting, hunter delay or active play. The
 * journal key combines the actor, a fixed tag and InventoryResetVersion. A confirmed key blocks
 * repeats, and a new reset version produces a new key.
 */
using HarmonyLib;
using HuntMod.Core;
using Peak.Afflictions;
using UnityEngine;

namespace HuntMod.Runtime
{
    internal static class NativeRoundStatusReset
    {
        internal static void Apply(
            HuntSnapshot state,
            int actor,
            Character ch,
            EffectJournal journal)
        {
            // Any failed precondition returns before the journal is touched, so the reset is tried
            // again on a later call.
            if (state == null || !state.Enabled || state.FlowOnly
                || state.Round < 2 || state.Run < 1 || journal == null
                || (state.Phase != HuntPhase.AwaitingVote
                    && state.Phase != HuntPhase.Voting
                    && state.Phase != HuntPhase.HunterDelay
                    && state.Phase != HuntPhase.Active)
                || ch == null || !ReferenceEquals(ch, Character.localCharacter)
                || !ch.IsLocal || ch.photonView == null
                || ch.photonView.OwnerActorNr != actor || ch.data == null
                || ch.data.dead || ch.warping || ch.refs == null
                || ch.refs.afflictions == null
                || GUIManager.instance == null
                || GUIManager.instance.bar == null) return;
            HuntPlayer player = state.Find(actor);
            if (player == null || !player.Connected || !player.Loaded
                || player.PendingRevive
                || player.InventoryResetVersion < 1) return;
            string key = journal.Key(
                actor,
                "revote-native-status",
                player.InventoryResetVersion);
            if (journal.IsComplete(key)) return;
            CharacterAfflictions afflictions = ch.refs.afflictions;
            // Checked before TryBegin, so a short status array leaves the key unbegun.
            if (afflictions.currentStatuses == null
                || afflictions.currentStatuses.Length <= 14)
                return;
            journal.TryBegin(key);
            if (afflictions.afflictionList != null)
            {
                // Walks backwards so removing an entry does not shift the indexes still to be
                // visited.
                for (int i = afflictions.afflictionList.Count - 1; i >= 0; --i)
                {
                    Affliction effect = afflictions.afflictionList[i];
                    if (Negative(effect))
                    {
                        afflictions.RemoveAffliction(effect, false, true);
                    }
                }
            }
            afflictions.RemoveAllThorns();
            afflictions.ClearAllStatus(false, true);
            ch.data.SetPetrify(0);
            afflictions.SetStatus(
                CharacterAfflictions.STATUSTYPE.Bleeding,
                0f,
                false);
            afflictions.SetStatus(
                CharacterAfflictions.STATUSTYPE.Web,
                0f,
                false);
            afflictions.SetStatus(
                CharacterAfflictions.STATUSTYPE.Spores,
                0f,
                false);
            afflictions.SetStatus(
                CharacterAfflictions.STATUSTYPE.Thorns,
                0f,
                false);
            afflictions.ForcePushStatus(0f);
            // Confirmed only after every clear has run; if something throws, the key stays begun
            // but unconfirmed.
            journal.Confirm(key);
        }

        /// <summary>
        /// The first matching type decides. Poison at 0.5 per second counts as harmful, while a
        /// cold effect at -0.2 does not. Any other type falls back to its affliction kind.
        /// </summary>
        private static bool Negative(Affliction effect)
        {
            if (effect == null) return false;
            Affliction_PoisonOverTime poison = effect as Affliction_PoisonOverTime;
            if (poison != null) return poison.statusPerSecond > 0f;
            Affliction_ZombieBite zombie = effect as Affliction_ZombieBite;
            if (zombie != null) return zombie.statusPerSecond > 0f;
            Affliction_AdjustColdOverTime cold = effect as Affliction_AdjustColdOverTime;
            if (cold != null) return cold.statusPerSecond > 0f;
            Affliction_AdjustDrowsyOverTime drowsy = effect as Affliction_AdjustDrowsyOverTime;
            if (drowsy != null) return drowsy.statusPerSecond > 0f;
            Affliction_AdjustStatusOverTime overTime = effect as Affliction_AdjustStatusOverTime;
            if (overTime != null) return overTime.statusPerSecond > 0f;
            Affliction_AdjustStatus status = effect as Affliction_AdjustStatus;
            if (status != null) return status.statusAmount > 0f;
            Affliction_Exhaustion exhaustion = effect as Affliction_Exhaustion;
            if (exhaustion != null) return exhaustion.drainAmount > 0f;
            Affliction.AfflictionType kind = effect.GetAfflictionType();
            return kind == Affliction.AfflictionType.Bleeding
                || kind == Affliction.AfflictionType.CatchingAFlight
                || kind == Affliction.AfflictionType.Thorns;
        }
    }
}
