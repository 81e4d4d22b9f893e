/*
 * Runs the host and owner sides of the Regression special item, draws the local aim previews for
 * balls and the scout cannon, and spawns pending hunter Fannypacks. On the master client, a
 * Regression request (sent by the holder) or a witnessed Consume (from the Harmony hook) goes into
 * RegressionConsumption; when either returns true, Resolve picks a random live false hunter and
 * sends it a warp signal. The targeted client warps its own body and sends an ack back. Each
 * Update, the host checks the body's position and then converts the player through HuntApi. Scope
 * wipes all per-stage state whenever the room or hunt snapshot identity changes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using HuntMod.Core;
using Photon.Pun;
using UnityEngine;

namespace HuntMod.Runtime
{
    /// <summary>
    /// Per-scene component; Awake publishes it as Active so the static Harmony hook can reach it.
    /// </summary>
    internal sealed class HuntSpecialRuntime : MonoBehaviour
    {
        /// <summary>
        /// Null after this instance is destroyed, which makes the consume hook skip recording.
        /// </summary>
        internal static HuntSpecialRuntime Active;
        private const string FannypackPrefabName = "Fannypack";
        /// <summary>
        /// Not readonly because Clear swaps in a fresh instance rather than resetting it.
        /// </summary>
        private RegressionConsumption consumption = new RegressionConsumption();
        private readonly HunterStartBackpackLedger backpackRewards = new HunterStartBackpackLedger();
        /// <summary>
        /// Per-actor earliest retry time after a failed Fannypack spawn, one second after the
        /// failure.
        /// </summary>
        private readonly Dictionary<int, double> nextBackpackAttempt = new Dictionary<int, double>();
        /// <summary>
        /// Host-side warps in flight, keyed by the operation Guid that the owner echoes in its ack.
        /// </summary>
        private readonly Dictionary<Guid, RegressionTransfer> transfers = new Dictionary<Guid, RegressionTransfer>();
        /// <summary>
        /// observedArrival holds host operations whose body was seen near the target;
        /// ownerOperations holds warp operations this client has already started, so a repeated
        /// signal does not warp twice.
        /// </summary>
        private readonly HashSet<Guid> observedArrival = new HashSet<Guid>(), ownerOperations = new HashSet<Guid>();
        /// <summary>
        /// The single warp this client is running for its own body, with localBody and onCompleted
        /// holding the event subscription; ReleaseOwner resets all three together.
        /// </summary>
        private HuntSpecialSignal localWarp;
        private Character localBody;
        private Action<Character> onCompleted;
        private Guid session;
        /// <summary>
        /// Snapshot identity captured by Scope; any difference from the current snapshot counts as
        /// a new scope.
        /// </summary>
        private int run, term, stage, round;
        private string stageKey;
        private object room;
        private double nextBackpackTemplateCheck, nextBackpackWarning;
        /// <summary>
        /// Static cache found by scanning loaded Backpack objects; it only gates spawning, since
        /// the instantiate call uses the prefab name.
        /// </summary>
        private static Backpack fannypackTemplate;

        private void Awake() { Active = this; }

        /// <summary>
        /// Must run before any handler reads shared state, so data from an earlier room, run, stage
        /// or authority term is never acted on.
        /// </summary>
        private void Scope()
        {
            HuntSnapshot s = HuntPropRuntime.State;
            if (s != null && ReferenceEquals(room, PhotonNetwork.CurrentRoom) && session == s.Session &&
                run == s.Run && term == s.AuthorityTerm && stage == s.Stage && round == s.Round && stageKey == s.StageKey) return;
            // A null snapshot also clears everything and keeps the old identity fields, so the
            // next non-null snapshot clears again.
            Clear(); room = PhotonNetwork.CurrentRoom;
            if (s != null) { session = s.Session; run = s.Run; term = s.AuthorityTerm; stage = s.Stage; round = s.Round; stageKey = s.StageKey; }
        }

        /// <summary>
        /// Entry point for special signals from other actors; sender is the Photon actor number of
        /// the source.
        /// </summary>
        internal void Receive(int sender, HuntSpecialSignal signal)
        {
            Scope();
            HuntSnapshot state = HuntPropRuntime.State; double now = PhotonNetwork.Time;
            if (!HuntPropRuntime.Running || signal == null || !SpecialChecks.Live(state, signal, now)) return;
            if (signal.Kind == SpecialSignalKind.RegressionWarp)
            {
                // Warp orders count only when they come from the current host actor; other clients
                // handle them without being master.
                if (sender == state.HostActor) BeginOwnerWarp(signal);
                return;
            }
            // Requests and acks are processed only by the master client.
            if (!PhotonNetwork.IsMasterClient) return;
            if (signal.Kind == SpecialSignalKind.RegressionRequest)
            {
                PhotonView view = PhotonView.Find(signal.ViewId);
                Item item = view == null ? null : view.GetComponent<Item>();
                Character consumer = SpecialNative.Alive(sender);
                // The view must resolve to an item whose guid matches the signal and which is a
                // Regression item; otherwise the request is dropped silently.
                if (item == null || item.data == null || item.data.guid != signal.ItemIdentity ||
                    !HuntSpecialDefinitions.Is(item, HuntSpecialKind.Regression)) return;
                // Holder is true only if the sender's live body matches the claimed body view and
                // is currently holding this exact item. It is passed to Request rather than used
                // to reject.
                bool holder = consumer != null && consumer.photonView.ViewID == signal.BodyView &&
                    item.holderCharacter == consumer && consumer.data.currentItem == item;
                if (consumption.Request(state, signal, sender, holder, now)) Resolve(signal.ItemIdentity);
            }
            else if (signal.Kind == SpecialSignalKind.RegressionAck)
            {
                // Unknown operations are ignored; RegressionTransfer.Ack decides whether the ack
                // counts.
                RegressionTransfer t; if (transfers.TryGetValue(signal.Operation, out t)) t.Ack(state, signal, sender, now);
            }
        }

        /// <summary>
        /// Called from the Consume postfix with the request captured before Consume ran; the true
        /// argument marks it as seen consuming on the host.
        /// </summary>
        internal void Consumed(HuntSpecialSignal witness)
        {
            Scope();
            if (witness == null || !PhotonNetwork.IsMasterClient || !HuntPropRuntime.Running) return;
            if (consumption.Witness(HuntPropRuntime.State, witness, true, PhotonNetwork.Time)) Resolve(witness.ItemIdentity);
        }

        /// <summary>
        /// Takes the stored request for the item and turns it into one warp order. If Take returns
        /// null (not ready or already taken), nothing happens.
        /// </summary>
        private void Resolve(Guid itemIdentity)
        {
            HuntSnapshot state = HuntPropRuntime.State; double now = PhotonNetwork.Time;
            HuntSpecialSignal request = consumption.Take(state, itemIdentity, now);
            if (request == null) return;
            List<Character> candidates = new List<Character>();
            foreach (HuntPlayer p in state.Players)
            {
                // Only connected, loaded false hunters with no pending revive qualify; a player
                // with a transfer already in flight is also skipped.
                if (!p.Connected || !p.Loaded || p.PendingRevive || p.Role != HuntRole.FalseHunter) continue;
                bool transferred = false; foreach (RegressionTransfer t in transfers.Values) if (t.Warp.Actor == p.Actor) transferred = true;
                Character body = SpecialNative.Alive(p.Actor);
                if (!transferred && body != null) candidates.Add(body);
            }
            if (candidates.Count == 0) { HuntItemLog.Info("[hunt-regression] consumed=" + itemIdentity + "; no live loaded false hunter"); return; }
            // Random.Range with int arguments excludes the max, so with 3 candidates the index is
            // 0, 1 or 2.
            Character target = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            HuntPlayer player = state.Find(target.photonView.OwnerActorNr);
            HuntSpecialSignal warp = request.Clone();
            // The fresh operation Guid ties the owner's ack and the host transfer together; the
            // owner gets 15 seconds (Due) to finish.
            warp.Kind = SpecialSignalKind.RegressionWarp; warp.Operation = Guid.NewGuid(); warp.Actor = player.Actor;
            warp.BodyView = target.photonView.ViewID; warp.ReviveVersion = player.ReviveVersion; warp.At = now; warp.Due = now + 15d;
            transfers.Add(warp.Operation, new RegressionTransfer(warp));
            HuntApi.Plugin.SendSpecial(warp, warp.Actor);
            HuntItemLog.Info("[hunt-regression] consumed=" + itemIdentity + "; waiting owner warp actor=" + warp.Actor + " operation=" + warp.Operation);
        }

        /// <summary>
        /// Owner side: warps the local body to warp.Point and waits for the game's WarpCompleted
        /// event.
        /// </summary>
        private void BeginOwnerWarp(HuntSpecialSignal warp)
        {
            Character body = Character.localCharacter;
            // Rejects when a warp is already running, when 4096 operations have been recorded, or
            // when the target check fails. The Add comes last, so only an accepted warp records
            // its operation.
            if (body == null || body.photonView == null || !body.IsLocal || localWarp != null || ownerOperations.Count >= 4096 ||
                !SpecialChecks.Target(HuntPropRuntime.State, warp, body.photonView.OwnerActorNr, body.photonView.ViewID, SpecialNative.Alive(warp.Actor) == body, PhotonNetwork.Time) ||
                !ownerOperations.Add(warp.Operation)) return;
            // Subscribing before invoking lets a synchronous completion still reach
            // OwnerCompleted.
            localWarp = warp.Clone(); localBody = body; onCompleted = OwnerCompleted; body.WarpCompleted += onCompleted;
            // The native warp is called by reflection; if it throws, the subscription is released
            // right away so a later warp can start.
            try { SpecialNative.Warp.Invoke(body, new object[] { SpecialNative.Position(warp.Point), true }); }
            catch (Exception e) { HuntItemLog.Warn("[hunt-regression] owner warp failed: " + e.Message); ReleaseOwner(); }
        }

        /// <summary>
        /// Handles WarpCompleted for the watched body and acks only if the body really ended up at
        /// the target.
        /// </summary>
        private void OwnerCompleted(Character body)
        {
            HuntSpecialSignal warp = localWarp;
            // Any mismatch abandons the warp without an ack, e.g. another body, a warp still
            // running, or landing more than 0.8 units from the point.
            if (warp == null || body != localBody || body.warping || body.photonView == null || !HuntPropRuntime.Running ||
                !SpecialChecks.Target(HuntPropRuntime.State, warp, body.photonView.OwnerActorNr, body.photonView.ViewID, SpecialNative.Alive(warp.Actor) == body, PhotonNetwork.Time) ||
                Vector3.Distance(body.Center, SpecialNative.Position(warp.Point)) > .8f) { ReleaseOwner(); return; }
            // The ack is cloned before ReleaseOwner clears localWarp.
            HuntSpecialSignal ack = warp.Clone(); ack.Kind = SpecialSignalKind.RegressionAck; ReleaseOwner();
            HuntApi.Plugin.SendSpecial(ack, HuntPropRuntime.State.HostActor);
        }

        /// <summary>
        /// Runs on every client; everything after the master check is host work.
        /// </summary>
        private void Update()
        {
            Scope(); Preview();
            // When the hunt stops, local warps, host transfers and previews are all dropped.
            if (!HuntPropRuntime.Running) { ReleaseOwner(); transfers.Clear(); observedArrival.Clear(); ScoutCannonTrajectory.HideAll(); HuntBallTrajectory.HideAll(); return; }
            double now = PhotonNetwork.Time;
            HuntSnapshot state = HuntPropRuntime.State;
            // A warp is abandoned on timeout, scope change or local death; with Due = At + 15, a
            // warp still pending at 15.1 s is released.
            if (localWarp != null && (now > localWarp.Due || !localWarp.InScope(state) || localBody == null || localBody.data == null || localBody.data.dead)) ReleaseOwner();
            if (!PhotonNetwork.IsMasterClient) return;
            SpawnHunterBackpacks(state, now);
            // Iterating a copy of the keys allows transfers to be removed inside the loop.
            List<Guid> keys = new List<Guid>(transfers.Keys);
            foreach (Guid key in keys)
            {
                RegressionTransfer transfer = transfers[key]; HuntSpecialSignal warp = transfer.Warp;
                Character body = SpecialNative.Alive(warp.Actor); bool bodyLive = body != null && body.photonView.ViewID == warp.BodyView;
                // Arrival is sticky: once the host sees the body within 1.5 units, later movement
                // does not undo it.
                if (bodyLive && Vector3.Distance(body.Center, SpecialNative.Position(warp.Point)) <= 1.5f) observedArrival.Add(key);
                // A missing or replaced body is reported as view 0 with no arrival; Confirm
                // combines this with the owner ack.
                if (transfer.Confirm(state, bodyLive ? body.photonView.ViewID : 0, bodyLive && observedArrival.Contains(key), now))
                {
                    CommandResult result = HuntApi.HostConvertFalseHunter(warp.Actor);
                    HuntItemLog.Info("[hunt-regression] owner and host arrival confirmed; actor=" + warp.Actor + " converted=" + result.Accepted + " operation=" + key);
                    transfers.Remove(key); observedArrival.Remove(key);
                }
                else if (transfer.Expired(state, now)) { transfers.Remove(key); observedArrival.Remove(key); HuntItemLog.Warn("[hunt-regression] retired without conversion operation=" + key); }
            }
        }

        /// <summary>
        /// Host only: spawns a Fannypack in front of each actor the ledger lists as owed one, then
        /// confirms it with the ledger.
        /// </summary>
        private void SpawnHunterBackpacks(HuntSnapshot state, double now)
        {
            IList<int> actors = backpackRewards.PendingActors(state, now);
            if (actors.Count == 0) return;
            // The costly scan of loaded Backpacks runs at most once per second of unscaled time
            // until the template is found.
            if (fannypackTemplate == null && Time.unscaledTime >= nextBackpackTemplateCheck)
            {
                nextBackpackTemplateCheck = Time.unscaledTime + 1f;
                foreach (Backpack candidate in Resources.FindObjectsOfTypeAll<Backpack>())
                    if (candidate != null && candidate.gameObject.name == FannypackPrefabName && candidate.GetComponent<PhotonView>() != null) { fannypackTemplate = candidate; break; }
            }
            // With no template, the missing-prefab warning is logged at most every three seconds.
            if (fannypackTemplate == null)
            {
                if (Time.unscaledTime >= nextBackpackWarning) { nextBackpackWarning = Time.unscaledTime + 3f; HuntItemLog.Warn("[hunt-backpack] native Fannypack prefab or PhotonView unavailable"); }
                return;
            }
            foreach (int actor in actors)
            {
                // An actor whose last spawn failed is skipped until its retry time passes.
                double retryAt; if (nextBackpackAttempt.TryGetValue(actor, out retryAt) && now < retryAt) continue;
                Character body = NativeFlowAdapter.Find(actor);
                if (body == null || body.photonView == null || body.photonView.OwnerActorNr != actor || body.data == null || body.data.dead || body.warping) continue;
                // Horizontal facing comes from the camera for the local player, else the body
                // transform, then lookDirection, then world forward; each fallback applies when
                // the flattened vector is near zero.
                Vector3 look = body.IsLocal && Camera.main != null ? Camera.main.transform.forward : body.transform.forward;
                look.y = 0f;
                if (look.sqrMagnitude < .01f) { look = body.data.lookDirection; look.y = 0f; }
                if (look.sqrMagnitude < .01f) look = Vector3.forward;
                // For example, facing +X from center (0,1,0) gives a spawn at (0.75,1.4,0).
                Vector3 spawnPosition = body.Center + look.normalized * .75f + Vector3.up * .4f;
                try
                {
                    GameObject spawned = PhotonNetwork.InstantiateItemRoom(FannypackPrefabName, spawnPosition, Quaternion.identity, false);
                    if (spawned == null) throw new InvalidOperationException("InstantiateItemRoom returned null");
                    // The retry entry is cleared only when the ledger accepts the confirmation.
                    if (backpackRewards.Confirm(state, actor, now)) { nextBackpackAttempt.Remove(actor); HuntItemLog.Info("[hunt-backpack] spawned Fannypack actor=" + actor + " position=" + spawnPosition.ToString("0.0")); }
                }
                catch (Exception e) { nextBackpackAttempt[actor] = now + 1.0d; HuntItemLog.Warn("[hunt-backpack] Fannypack spawn failed actor=" + actor + ": " + e.Message); }
            }
        }

        /// <summary>
        /// Local aim preview: a ball trajectory while holding a ball prop, a scout cannon arc while
        /// placing a cannon, otherwise both hidden.
        /// </summary>
        private static void Preview()
        {
            Character body = Character.localCharacter;
            Item item = body == null || body.data == null ? null : body.data.currentItem;
            if (body == null || !body.IsLocal || body.data.dead || body.warping || GUIManager.InPauseMenu || HuntFlowUi.CapturingInput) { ScoutCannonTrajectory.HideAll(); HuntBallTrajectory.HideAll(); return; }
            HuntPropKind ball;
            // Ball props take priority; the cannon preview is hidden so only one preview shows.
            if (HuntPropRuntime.Is(item, out ball) && PropRules.Ball(ball)) { ScoutCannonTrajectory.HideAll(); HuntBallTrajectory.Tick(body, item, ball); return; }
            HuntBallTrajectory.HideAll();
            if (!HuntSpecialDefinitions.Is(item, HuntSpecialKind.Cannon)) { ScoutCannonTrajectory.HideAll(); return; }
            Constructable constructable = item.GetComponentInChildren<Constructable>(true);
            Action_ConstructableScoutCannonScroll scroll = item.GetComponentInChildren<Action_ConstructableScoutCannonScroll>(true);
            // The cannon arc needs an active construction preview and the scroll action that tunes
            // the shot.
            if (constructable == null || constructable.currentPreview == null || scroll == null) { ScoutCannonTrajectory.HideAll(); return; }
            ScoutCannonTrajectory.Tick(constructable, scroll);
        }

        /// <summary>
        /// Unsubscribes from WarpCompleted and forgets the local warp; safe to call repeatedly.
        /// </summary>
        private void ReleaseOwner()
        {
            if (localBody != null && onCompleted != null) localBody.WarpCompleted -= onCompleted;
            localBody = null; onCompleted = null; localWarp = null;
        }
        /// <summary>
        /// Resets all per-scope state, including the static template, so it is looked up again next
        /// time.
        /// </summary>
        private void Clear()
        {
            ReleaseOwner(); transfers.Clear(); observedArrival.Clear(); ownerOperations.Clear(); consumption = new RegressionConsumption();
            backpackRewards.Clear(); nextBackpackAttempt.Clear(); nextBackpackTemplateCheck = nextBackpackWarning = 0d; fannypackTemplate = null;
        }
        private void OnDisable() { Clear(); ScoutCannonTrajectory.HideAll(); HuntBallTrajectory.HideAll(); }
        /// <summary>
        /// Clears Active only if it still points here, so a newer instance is not unset.
        /// </summary>
        private void OnDestroy() { OnDisable(); if (Active == this) Active = null; }
    }

    /// <summary>
    /// Harmony hook on Item.Consume that lets the host see a Regression item being used up
    /// directly.
    /// </summary>
    [HarmonyPatch(typeof(Item), "Consume")]
    internal static class HuntRegressionConsumptionHook
    {
        /// <summary>
        /// Prefix captures the request before Consume can disable the item; Harmony passes __state
        /// on to Postfix.
        /// </summary>
        private static void Prefix(Item __instance, int consumerID, out HuntSpecialSignal __state)
        {
            __state = null;
            if (!PhotonNetwork.IsMasterClient || !HuntPropRuntime.Running || HuntSpecialRuntime.Active == null || __instance.photonView == null || __instance.data == null ||
                !HuntSpecialDefinitions.Is(__instance, HuntSpecialKind.Regression)) return;
            Character owner = __instance.holderCharacter;
            // Only a consume by the live holder whose view ID equals consumerID, with this item in
            // hand, is recorded.
            if (owner == null || owner.photonView == null || owner.photonView.ViewID != consumerID || SpecialNative.Alive(owner.photonView.OwnerActorNr) != owner ||
                owner.data.currentItem != __instance) return;
            __state = SpecialNative.Signal(SpecialSignalKind.RegressionRequest, __instance.photonView.ViewID, __instance.data.guid, owner);
            // The warp target is set two units above the consumer's center.
            if (__state != null) __state.Point = SpecialNative.Position(owner.Center + Vector3.up * 2f);
        }
        /// <summary>
        /// An item whose GameObject is inactive after Consume counts as consumed; a still-active
        /// item sends no witness.
        /// </summary>
        private static void Postfix(Item __instance, HuntSpecialSignal __state)
        {
            if (__state != null && __instance != null && !__instance.gameObject.activeSelf && HuntSpecialRuntime.Active != null) HuntSpecialRuntime.Active.Consumed(__state);
        }
    }
}
