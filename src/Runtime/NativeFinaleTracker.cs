/*
 * Coordinates the flare finale between clients and the Photon master client. An intercepted local
 * lighting becomes a Request signal; the master checks it against a FlareIgnitionLedger and
 * answers Permit or Rejected, after which the client lights the flare itself and reports Completed
 * for the master to confirm by finding the lit item. Reaching the last progress point sends a
 * Summit signal that can grant summit protection. A captured helicopter summon waits in Tick for a
 * confirmed ignition to report as the final flare, or throws after ten seconds. Reset clears all
 * shared state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;
using HuntMod.Core;

namespace HuntMod.Runtime
{
    internal sealed class NativeFinaleTracker
    {
        /// <summary>
        /// This client's pending request, with the flare, character, team and revive version
        /// captured when it was sent so Permit can refuse an answer if any changed; Until is the
        /// Photon time at which it expires.
        /// </summary>
        sealed class LocalLight
        {
            internal HuntFlareSignal Signal; internal Flare Flare; internal Character Character;
            internal HuntTeam Team; internal int ReviveVersion; internal double Until;
        }

        /// <summary>
        /// Proof carried from CaptureSummon to CompleteSummon: a cloned snapshot fixing the scope,
        /// and the guid of the lit flare held at the peak.
        /// </summary>
        internal sealed class Summon
        {
            internal HuntSnapshot Scope; internal Guid Identity;
        }

        readonly FlareIgnitionLedger ledger = new FlareIgnitionLedger();
        /// <summary>
        /// local is this client's single outstanding request; executing marks the flare Permit is
        /// lighting so InterceptLight lets that call through; sequence numbers the signals this
        /// instance sends and restarts at zero on Reset.
        /// </summary>
        LocalLight local; Flare executing; long sequence;
        /// <summary>
        /// Master side: highest accepted Summit sequence per sender actor, used to drop replayed or
        /// stale Summit signals.
        /// </summary>
        readonly Dictionary<int, long> summitSequences = new Dictionary<int, long>();
        Summon summoned; double summonedAt;

        /// <summary>
        /// Most entry points bail out unless the plugin exists, is active and enabled, and reports
        /// both Fresh and AdapterReady.
        /// </summary>
        static bool Running { get { return HuntApi.Plugin != null && HuntApi.Plugin.isActiveAndEnabled && HuntApi.Plugin.Fresh && HuntApi.Plugin.AdapterReady; } }
        static HuntSnapshot State { get { return HuntApi.Plugin == null ? null : HuntApi.Plugin.CurrentView; } }
        /// <summary>
        /// Me and Master fall back to actor 0 when Photon has no local player or master client.
        /// </summary>
        static int Me { get { return PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0; } }
        static int Master { get { return PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : 0; } }

        /// <summary>
        /// Two snapshots share a scope only when both are non-null and agree on session, authority
        /// term, run, round, stage and stage key.
        /// </summary>
        static bool SameScope(HuntSnapshot a, HuntSnapshot b) { return a != null && b != null && a.Session == b.Session && a.AuthorityTerm == b.AuthorityTerm && a.Run == b.Run && a.Round == b.Round && a.Stage == b.Stage && a.StageKey == b.StageKey; }

        internal static bool CurrentMap(HuntSnapshot s) { return RunManager.Instance != null && Singleton<MapHandler>.Instance != null && !RunSettings.isMiniRun && SummitRules.SameMap(s, RunManager.Instance.RunId.ToString("N"), (int)Singleton<MapHandler>.Instance.GetCurrentSegment()) && NativeCamp.Revealed(4); }

        /// <summary>
        /// Requires a segment from 0 to 4 and a stage key of run id, colon, segment; for segment 2
        /// the key must end in ":2" and NativeCamp.Revealed(2) must hold.
        /// </summary>
        static bool CurrentStage(HuntSnapshot s) { if (s == null || RunManager.Instance == null || Singleton<MapHandler>.Instance == null || RunSettings.isMiniRun) return false; int segment = (int)Singleton<MapHandler>.Instance.GetCurrentSegment(); return segment >= 0 && segment <= 4 && s.StageKey == RunManager.Instance.RunId.ToString("N") + ":" + segment && NativeCamp.Revealed(segment); }
        /// <summary>
        /// Used by the death guards: only the live, non-warping local character whose owner is a
        /// connected, summit-protected Survivor on the summit map, during play or after the hunt
        /// finished, is shielded.
        /// </summary>
        internal static bool SummitLocal(Character ch) { var s = State; return Running && ch != null && ch == Character.localCharacter && ch.IsLocal && ch.photonView != null && ch.data != null && !ch.data.dead && !ch.warping && CurrentMap(s) && s.Find(ch.photonView.OwnerActorNr) is HuntPlayer p && p.Connected && p.Role == HuntRole.Survivor && p.SummitProtected && (CampfireRules.Playing(s) || s.Phase == HuntPhase.Finished); }

        /// <summary>
        /// A missing entry under key 3 reads as unlit, as does a false value.
        /// </summary>
        static bool Lit(Item item) { return item != null && item.data != null && item.data.TryGetDataEntry((DataEntryKey)3, out BoolItemData b) && b.Value; }
        /// <summary>
        /// Describes a flare item only while a live, non-warping character is both its holder and
        /// true holder with it as current item, and it has a guid, positive view id and a Flare
        /// child; otherwise the default binding, with Valid false, is returned.
        /// </summary>
        static NativeFlareBinding Binding(Item item)
        {
            var holder = item == null ? null : item.trueHolderCharacter;
            if (item == null || item.data == null || item.data.guid == Guid.Empty || item.photonView == null || item.photonView.ViewID <= 0 || item.GetComponentInChildren<Flare>(true) == null || holder == null || holder.data == null || holder.data.dead || holder.warping || holder.photonView == null || holder.data.currentItem != item || item.holderCharacter != holder) return default(NativeFlareBinding);
            return new NativeFlareBinding { Valid = true, Active = Lit(item), Identity = item.data.guid, ViewId = item.photonView.ViewID, HolderActor = holder.photonView.OwnerActorNr, OwnerActor = item.photonView.OwnerActorNr };
        }

        /// <summary>
        /// Sequence and RequestId take the same new number; the master's Summit handling drops any
        /// signal where they differ.
        /// </summary>
        HuntFlareSignal Signal(HuntSnapshot s, FlareSignalKind kind, Guid identity, int view) { long n = ++sequence; return new HuntFlareSignal { Session = s.Session, AuthorityTerm = s.AuthorityTerm, Run = s.Run, Round = s.Round, Stage = s.Stage, Sequence = n, RequestId = n, Kind = kind, Identity = identity, ViewId = view }; }

        internal void Reset() { ledger.Clear(); summitSequences.Clear(); local = null; executing = null; summoned = null; summonedAt = 0; sequence = 0; }

        /// <summary>
        /// Returns whether the native LightFlare may run. Outside an active hunt (no snapshot,
        /// flow-only, disabled, lobby or finished) the game proceeds; during play the native call
        /// is suppressed and at most a request is sent.
        /// </summary>
        internal bool InterceptLight(Flare flare)
        {
            // Permit sets executing before calling LightFlare, so that re-entrant call reaches the
            // original.
            if (executing == flare) return true;
            var s = State; if (s == null || s.FlowOnly || !s.Enabled || s.Phase == HuntPhase.Lobby || s.Phase == HuntPhase.Finished) return true;
            if (!Running || !CampfireRules.Playing(s) || !CurrentStage(s)) return false;
            var item = flare == null ? null : flare.GetComponentInParent<Item>();
            var binding = Binding(item);
            var ch = Character.localCharacter;
            // Only an unlit flare held and owned by this actor, in the local character's hands,
            // while the actor is not locked at the current Photon time, can be requested.
            if (!binding.Valid || binding.Active || binding.HolderActor != Me || binding.OwnerActor != Me || ch == null || !ch.IsLocal || ch != item.trueHolderCharacter || s.Locked(Me, PhotonNetwork.Time)) return false;
            // While a same-scope request is still within its window, further lightings are ignored
            // rather than sent again.
            if (local != null && local.Signal.InScope(s) && PhotonNetwork.Time <= local.Until) return false;
            var p = s.Find(Me); if (p == null) return false;
            var signal = Signal(s, FlareSignalKind.Request, binding.Identity, binding.ViewId);
            // The request stays open for 10 seconds of Photon time.
            local = new LocalLight { Signal = signal, Flare = flare, Character = ch, Team = p.Team, ReviveVersion = p.ReviveVersion, Until = PhotonNetwork.Time + 10 };
            HuntApi.Plugin.SendFlare(signal, Master);
            return false;
        }

        /// <summary>
        /// Permit or Rejected is honoured only from the current master; other kinds are handled
        /// only when this client is master. Invalid or out-of-scope signals are dropped.
        /// </summary>
        internal void Receive(int sender, HuntFlareSignal signal)
        {
            var s = State; var now = PhotonNetwork.Time; if (!Running || signal == null || !signal.Valid || !signal.InScope(s)) return;
            if (sender == Master && (signal.Kind == FlareSignalKind.Permit || signal.Kind == FlareSignalKind.Rejected)) { Permit(signal, s, now); return; }
            if (!PhotonNetwork.IsMasterClient) return;
            if (signal.Kind == FlareSignalKind.Summit)
            {
                if (signal.RequestId != signal.Sequence) return;
                long previousSummitSequence;
                // Each sender's Summit sequence must strictly increase: after 7, a repeated 7 or a
                // 5 is ignored.
                if (summitSequences.TryGetValue(sender, out previousSummitSequence) && signal.Sequence <= previousSummitSequence) return;
                summitSequences[sender] = signal.Sequence;
                var actor = NativeFlowAdapter.Find(sender);
                // Protection is tried only if the sender's character view matches the one named in
                // the signal.
                if (actor != null && actor.photonView != null && actor.photonView.ViewID == signal.ViewId) Protect(sender, s);
                return;
            }
            if (signal.Kind == FlareSignalKind.Request)
            {
                var actor = NativeFlowAdapter.Find(sender); var item = actor == null || actor.data == null ? null : actor.data.currentItem;
                // The master rebuilds the binding from the sender's current item instead of
                // trusting the request, and the ledger decides whether that identity may be lit.
                bool auth = CurrentStage(s) && ledger.Authorize(sender, signal, s, Binding(item), now);
                // A reply goes back either way, cloned from the request so the requester can match
                // it.
                var result = signal.Clone(); result.Kind = auth ? FlareSignalKind.Permit : FlareSignalKind.Rejected; HuntApi.Plugin.SendFlare(result, sender);
                if (auth) HuntApi.Plugin.Note("[hunt-flare] authorized actor=" + sender + " identity=" + signal.Identity + " view=" + signal.ViewId);
            }
            else if (signal.Kind == FlareSignalKind.Completed && ledger.Complete(sender, signal, s, now)) VerifyLit(s, now);
        }

        /// <summary>
        /// Any matching answer clears the pending request; lighting follows only for a timely
        /// Permit whose identity, view, holder, owner, team and revive version still match.
        /// </summary>
        void Permit(HuntFlareSignal permit, HuntSnapshot s, double now)
        {
            var req = local; if (req == null || !req.Signal.SameRequest(permit)) return; local = null;
            if (permit.Kind != FlareSignalKind.Permit || !CurrentStage(s) || now > req.Until || req.Flare == null || req.Character != Character.localCharacter) return;
            var item = req.Flare.GetComponentInParent<Item>();
            var binding = Binding(item); var p = s.Find(Me);
            if (!binding.Valid || binding.Active || binding.Identity != permit.Identity || binding.ViewId != permit.ViewId || binding.HolderActor != Me || binding.OwnerActor != Me || p == null || p.PendingRevive || p.Team != req.Team || p.ReviveVersion != req.ReviveVersion || s.Locked(Me, now)) return;
            // executing is cleared in finally so an exception from LightFlare cannot leave later
            // intercepts bypassed.
            executing = req.Flare; try { req.Flare.LightFlare(); } finally { executing = null; }
            // Completed is reported only if the item really became lit; it keeps the request's
            // identity but takes a fresh sequence.
            if (!Lit(item)) return;
            var done = req.Signal.Clone(); done.Kind = FlareSignalKind.Completed; done.Sequence = ++sequence; HuntApi.Plugin.SendFlare(done, Master);
        }

        static bool FindLit(Guid identity)
        {
            if (Item.ALL_ITEMS != null) foreach (Item it in Item.ALL_ITEMS) if (it != null && it.data != null && it.data.guid == identity && it.GetComponentInChildren<Flare>(true) != null && Lit(it)) return true;
            return false;
        }

        /// <summary>
        /// For each identity the ledger still awaits, reports whether a lit item with that guid
        /// exists now and logs each confirmation.
        /// </summary>
        void VerifyLit(HuntSnapshot s, double now)
        {
            foreach (var id in ledger.PendingIdentities)
                if (ledger.ObserveLit(s, id, FindLit(id), now))
                { var r = ledger.Find(s, id); HuntApi.Plugin.Note("[hunt-flare] confirmed actor=" + r.Actor + " team-at-ignition=" + r.Team + " identity=" + id); }
        }

        /// <summary>
        /// Client side: when the last progress point is displayed after the first 2 seconds of
        /// Time.time, on the summit map, with a live local character allowed in by SummitRules,
        /// asks the master for summit protection.
        /// </summary>
        internal void SummitTitle(MountainProgressHandler handler, MountainProgressHandler.ProgressPoint point, bool display)
        {
            var s = State; var ch = Character.localCharacter;
            if (!Running || !display || Time.time <= 2f || !CurrentMap(s) || handler == null || handler.progressPoints == null || handler.progressPoints.Length == 0 || !ReferenceEquals(point, handler.progressPoints[handler.progressPoints.Length - 1]) || ch == null || ch.data == null || ch.data.dead || ch.warping || ch.photonView == null) return;
            if (!SummitRules.CanEnter(s, Me, true)) return;
            HuntApi.Plugin.SendFlare(Signal(s, FlareSignalKind.Summit, Guid.Empty, ch.photonView.ViewID), Master);
        }

        /// <summary>
        /// Master only: enters the actor into the summit through the host API when SummitRules
        /// allows, passing whether the character's center is at the peak.
        /// </summary>
        static void Protect(int actor, HuntSnapshot s)
        {
            if (!Running || !PhotonNetwork.IsMasterClient || !CurrentMap(s) || Singleton<MountainProgressHandler>.Instance == null) return;
            var ch = NativeFlowAdapter.Find(actor);
            if (ch == null || ch.data == null || ch.data.dead || ch.warping || !SummitRules.CanEnter(s, actor, Singleton<MountainProgressHandler>.Instance.IsAtPeak(ch.Center))) return;
            var r = HuntApi.HostEnterSummit(actor, s.StageKey); if (r.Accepted) HuntApi.Plugin.Note("[hunt-summit] protected actor=" + actor + " stage=" + s.StageKey);
        }

        internal void RefreshSummits(HuntSnapshot s) { if (!Running || !PhotonNetwork.IsMasterClient || !CurrentMap(s) || !CampfireRules.Playing(s)) return; foreach (var p in s.Players) Protect(p.Actor, State); }

        /// <summary>
        /// Runs on the master before the trigger, only while no helicopter is summoned: the lit
        /// flare must be held at the peak by a connected player on a team with no revive pending.
        /// Summit protection is refreshed before State is cloned.
        /// </summary>
        internal Summon CaptureSummon(Flare flare)
        {
            var s = State; if (!Running || !PhotonNetwork.IsMasterClient || !CurrentMap(s) || !CampfireRules.Playing(s) || Singleton<PeakHandler>.Instance == null || Singleton<PeakHandler>.Instance.summonedHelicopter || Singleton<MountainProgressHandler>.Instance == null) return null;
            var item = flare == null ? null : flare.GetComponentInParent<Item>();
            var binding = Binding(item);
            var holder = binding.Valid ? s.Find(binding.HolderActor) : null;
            if (!binding.Valid || !binding.Active || holder == null || !holder.Connected || holder.PendingRevive || holder.Team == HuntTeam.None || !Singleton<MountainProgressHandler>.Instance.IsAtPeak(item.trueHolderCharacter.Center)) return null;
            RefreshSummits(s); return new Summon { Scope = State.Clone(), Identity = binding.Identity };
        }

        /// <summary>
        /// Keeps the proof only if the helicopter is now summoned and the scope is unchanged; an
        /// earlier held summon is not replaced. Tick runs at once.
        /// </summary>
        internal void CompleteSummon(Summon proof)
        {
            if (proof == null || !Running || !PhotonNetwork.IsMasterClient || Singleton<PeakHandler>.Instance == null || !Singleton<PeakHandler>.Instance.summonedHelicopter || !SameScope(proof.Scope, State)) return;
            if (summoned == null) { summoned = proof; summonedAt = PhotonNetwork.Time; } Tick(State, PhotonNetwork.Time);
        }

        /// <summary>
        /// Any client drops an expired or out-of-scope local request; the master then refreshes
        /// summit protection, confirms pending ignitions and tries to settle a held summon.
        /// </summary>
        internal void Tick(HuntSnapshot s, double now)
        {
            ledger.Scope(s, now);
            if (local != null && (!local.Signal.InScope(s) || now > local.Until || local.Character != Character.localCharacter)) local = null;
            if (!Running || !PhotonNetwork.IsMasterClient) return;
            RefreshSummits(s);
            VerifyLit(s, now);
            if (summoned == null) return;
            // A held summon is dropped without error if play ended, the map changed or the scope
            // moved.
            if (!CampfireRules.Playing(s) || !CurrentMap(s) || !SameScope(summoned.Scope, s)) { summoned = null; return; }
            var ignition = ledger.Find(s, summoned.Identity);
            if (ignition != null)
            {
                var evidence = FinaleEvidence.Capture(s, ignition, false);
                int claimed;
                if (evidence != null && Singleton<PeakHandler>.Instance != null && evidence.Complete(s, Singleton<PeakHandler>.Instance.summonedHelicopter, out claimed))
                {
                    var result = HuntApi.HostFinalFlare(ignition, s.StageKey, summonedAt);
                    // Clearing the summon before checking the result means a rejection throws
                    // once, not on every tick.
                    summoned = null;
                    if (!result.Accepted) throw new InvalidOperationException("Verified native finale rejected: " + result.Code);
                    HuntApi.Plugin.Note("[hunt-result] native summon verified; winner=" + State.Winner + " scores=" + State.HunterScore + ":" + State.SurvivorScore + " closes=" + State.ResultClosesAt);
                }
            }
            // If no verified ignition settles the summon within 10 seconds, it is cleared and this
            // throws.
            if (summoned != null && now - summonedAt > 10) { summoned = null; throw new InvalidOperationException("Native helicopter summoned without valid confirmed original flare igniter"); }
        }
    }
}
