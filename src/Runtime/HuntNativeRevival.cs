/*
 * Connects the game's revive RPC to the mod's revival bookkeeping, with RevivalHost on the master
 * side and RevivalOwner on the reviving player's side. On the master, HostStep asks the host for
 * an intent for each pending player and broadcasts RPCA_ReviveAtPosition. On every client, the
 * Harmony patch wraps that RPC so the local owner's character records entering and leaving the
 * game's revive through EnterNative and ReturnNative. LocalStep then writes prepared, completed
 * and failed versions into the local receipt. The master reads those receipts through CanRestart,
 * CanConfirm, Confirm and RetireFailed, each time with a fresh observation of the character.
 */
using System;
using Photon.Pun;
using HarmonyLib;
using HuntMod.Core;
using UnityEngine;

namespace HuntMod.Runtime
{
    internal sealed class NativeRevival
    {
        /// <summary>
        /// Master-side state; owner holds the local character's side.
        /// </summary>
        private readonly RevivalHost host = new RevivalHost();
        private readonly RevivalOwner owner = new RevivalOwner();
        /// <summary>
        /// The character that owner's state belongs to. When Character.localCharacter becomes a
        /// different object, the owner state is cleared.
        /// </summary>
        private Character local;

        private static HuntPosition Position(Vector3 p)
        {
            return new HuntPosition(p.x, p.y, p.z);
        }

        /// <summary>
        /// A character without data, refs or a registered view gives the default observation, where
        /// Available is false, so callers never dereference missing parts.
        /// </summary>
        private static RevivalObservation Observe(Character ch)
        {
            if (ch == null || ch.data == null || ch.refs == null
                || ch.photonView == null || ch.photonView.ViewID == 0)
            {
                return default(RevivalObservation);
            }
            return new RevivalObservation
            {
                Available = true,
                Dead = ch.data.dead,
                Warping = ch.warping,
                Petrify = ch.data.petrifyAmount,
                Position = Position(ch.Center)
            };
        }

        /// <summary>
        /// True while the plugin exists and is enabled, fresh and adapter-ready.
        /// </summary>
        private static bool Running
        {
            get
            {
                return HuntApi.Plugin != null
                    && HuntApi.Plugin.isActiveAndEnabled
                    && HuntApi.Plugin.Fresh
                    && HuntApi.Plugin.AdapterReady;
            }
        }

        internal void Clear()
        {
            host.Clear();
            owner.Clear();
            local = null;
        }

        /// <summary>
        /// Master only; FlowOnly snapshots are skipped. The caller supplies loaded, which decides
        /// per actor whether the player has finished loading.
        /// </summary>
        internal void HostStep(
            HuntSnapshot state,
            EffectReceiptInbox receipts,
            EffectJournal journal,
            Func<int, bool> loaded)
        {
            if (!PhotonNetwork.IsMasterClient || !Running
                || state == null || state.FlowOnly) return;
            foreach (HuntPlayer player in state.Players)
            {
                if (!player.PendingRevive || !player.Connected
                    || !loaded(player.Actor)) continue;
                Character ch = NativeFlowAdapter.Find(player.Actor);
                // The host decides from the snapshot, receipts, journal and observation whether to
                // begin; null means nothing is dispatched this step.
                RevivalIntent intent = host.TryBegin(
                    state,
                    player.Actor,
                    receipts,
                    journal,
                    Observe(ch));
                if (intent == null) continue;
                HuntApi.Plugin.Note(
                    "[hunt-revive] dispatch actor=" + player.Actor
                    + " run=" + intent.Run + " version=" + intent.Version);
                // The trailing false and -1 arrive in the patch's prefix as penalties and segment.
                ch.photonView.RPC(
                    "RPCA_ReviveAtPosition",
                    RpcTarget.All,
                    new Vector3(
                        intent.Position.X,
                        intent.Position.Y,
                        intent.Position.Z),
                    false,
                    -1);
            }
        }

        internal void LocalStep(
            HuntSnapshot state,
            int actor,
            HuntEffectReceipt receipt)
        {
            Character current = Character.localCharacter;
            // Prevents versions recorded for an earlier Character object from being reported for a
            // new one.
            if (current != local)
            {
                owner.Clear();
                local = current;
            }
            // Leaves the receipt untouched unless the local character belongs to this actor and
            // the plugin is running.
            if (current == null || !current.IsLocal
                || current.photonView == null
                || current.photonView.OwnerActorNr != actor
                || !Running) return;
            RevivalObservation observed = Observe(current);
            // All three versions are computed from the same observation, so they describe one
            // consistent moment.
            receipt.RevivePreparedVersion = owner.Prepare(
                state,
                actor,
                observed);
            receipt.ReviveVersion = owner.CompletedVersion(
                state,
                actor,
                observed);
            receipt.ReviveFailedVersion = owner.FailedVersion(
                state,
                actor,
                observed);
        }

        /// <summary>
        /// Called from the RPC prefix on every client. It acts only for the tracked local
        /// character, so remote copies get null and their postfix does nothing.
        /// </summary>
        internal RevivalIntent EnterNative(
            Character ch,
            Vector3 destination,
            bool penalties,
            int segment)
        {
            if (!Running || ch == null || !ReferenceEquals(ch, local)
                || !ch.IsLocal || ch.photonView == null) return null;
            RevivalIntent intent = owner.EnterNative(
                HuntApi.Plugin.CurrentView,
                ch.photonView.OwnerActorNr,
                Position(destination),
                penalties,
                segment,
                Observe(ch));
            if (intent != null)
            {
                // Status is cleared for the revive under the intent's version before the game's
                // revive code runs.
                NativeFlowAdapter.Active.Status.ClearForRevive(
                    ch,
                    intent.Version);
                HuntApi.Plugin.Note(
                    "[hunt-revive] native begin actor=" + intent.Actor
                    + " version=" + intent.Version);
            }
            return intent;
        }

        /// <summary>
        /// After the game's revive method returns, the owner learns whether the character is alive.
        /// </summary>
        internal void ReturnNative(RevivalIntent token, Character ch)
        {
            owner.ReturnNative(
                token,
                ch != null && ch.data != null && !ch.data.dead);
        }

        /// <summary>
        /// Non-master clients get false without asking the host.
        /// </summary>
        internal bool CanRestart(
            HuntSnapshot state,
            int actor,
            EffectReceiptInbox receipts)
        {
            return PhotonNetwork.IsMasterClient && host.CanRestart(
                state,
                actor,
                receipts,
                Observe(NativeFlowAdapter.Find(actor)));
        }

        internal void RetireFailed(int actor, EffectJournal journal)
        {
            host.RetireFailed(actor, journal);
            HuntApi.Plugin.Note("[hunt-revive] died again before confirmation actor=" + actor);
        }

        internal bool CanConfirm(
            HuntSnapshot state,
            int actor,
            EffectReceiptInbox receipts)
        {
            return PhotonNetwork.IsMasterClient && host.CanConfirm(
                state,
                actor,
                receipts,
                Observe(NativeFlowAdapter.Find(actor)));
        }

        /// <summary>
        /// The log line reads the player's ReviveVersion from the snapshot after the host has
        /// accepted.
        /// </summary>
        internal bool Confirm(
            HuntSnapshot state,
            int actor,
            EffectReceiptInbox receipts,
            EffectJournal journal)
        {
            bool accepted = host.Confirm(
                state,
                actor,
                receipts,
                journal,
                Observe(NativeFlowAdapter.Find(actor)));
            if (accepted)
            {
                HuntApi.Plugin.Note(
                    "[hunt-revive] confirmed actor=" + actor
                    + " run=" + state.Run
                    + " version=" + state.Find(actor).ReviveVersion);
            }
            return accepted;
        }
    }

    /// <summary>
    /// Arguments are bound by position: destination, penalties flag and segment. __state carries
    /// the intent from the prefix to the postfix of the same call.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPCA_ReviveAtPosition")]
    internal static class HuntNativeReviveProof
    {
        private static void Prefix(
            Character __instance,
            Vector3 __0,
            bool __1,
            int __2,
            out RevivalIntent __state)
        {
            NativeFlowAdapter adapter = NativeFlowAdapter.Active;
            __state = adapter != null
                ? adapter.Revival.EnterNative(__instance, __0, __1, __2)
                : null;
        }

        private static void Postfix(Character __instance, RevivalIntent __state)
        {
            NativeFlowAdapter adapter = NativeFlowAdapter.Active;
            if (adapter != null && __state != null)
            {
                adapter.Revival.ReturnNative(__state, __instance);
            }
        }
    }
}
