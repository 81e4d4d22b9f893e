/*
 * Provides the mod's static command surface and the game-side hooks that feed it. HuntApi forwards
 * each call to the loaded plugin, or fails softly when no plugin is set; every Host* command
 * becomes a delegate that runs against the engine with the host actor and a timestamp.
 * NativeBallCollision and NativeBallEffects filter ball impacts on the master and apply their
 * statuses on the hit player's own client. NativeBurstVisuals shares static state with two
 * GUIManager prefixes so that its own sugar-rush bar calls and the game's calls do not cancel each
 * other. NativeCamp and the Light_Rpc patch grant and remove camp protection, turn a lit advancing
 * campfire into a stage advance, and throw when the map and the hunt state disagree.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using HuntMod.Core;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace HuntMod.Runtime
{
    public static partial class HuntApi
    {
        /// <summary>
        /// Set from outside this file; while it is null, queries return null, "plugin-not-loaded"
        /// or false, and commands do nothing.
        /// </summary>
        internal static HuntPlugin Plugin;

        /// <summary>
        /// Null when no plugin is loaded, otherwise whatever snapshot the plugin currently exposes.
        /// </summary>
        public static HuntSnapshot State
        {
            get { return Plugin == null ? null : Plugin.Current; }
        }

        public static string LastMessage
        {
            get { return Plugin == null ? "plugin-not-loaded" : Plugin.LastMessage; }
        }

        /// <summary>
        /// True only when a plugin is loaded and it reports its adapter as ready.
        /// </summary>
        public static bool Ready
        {
            get { return Plugin != null && Plugin.AdapterReady; }
        }

        public static event Action<HuntSnapshot> StateChanged;

        /// <summary>
        /// Copies the delegate to a local first, so a listener that unsubscribes between the null
        /// check and the call cannot cause a null invocation. Clone runs once, so every listener in
        /// the chain gets the same copy and never the caller's instance. A null state throws when
        /// listeners are subscribed.
        /// </summary>
        internal static void Publish(HuntSnapshot state)
        {
            Action<HuntSnapshot> listeners = StateChanged;
            if (listeners != null) listeners(state.Clone());
        }

        public static bool AttachAdapter(IHuntGameAdapter adapter)
        {
            return Plugin != null && Plugin.Attach(adapter);
        }

        public static bool SetEnabled(bool enabled)
        {
            return Plugin != null && Plugin.SetMode(enabled);
        }

        public static bool StartFlowTest()
        {
            return Plugin != null && Plugin.StartFlowTest();
        }

        /// <summary>
        /// Votes carry no target, so 0 is passed and the choice travels in the flag.
        /// </summary>
        public static void Vote(bool agree)
        {
            if (Plugin != null) Plugin.Submit(CommandKind.Vote, 0, agree);
        }

        public static void KnifeHit(int target)
        {
            if (Plugin != null) Plugin.Submit(CommandKind.KnifeHit, target, false);
        }

        /// <summary>
        /// The reported target is passed through unchanged; Submit decides what to do with it.
        /// </summary>
        public static void DartShot(int reportedTarget)
        {
            if (Plugin != null) Plugin.Submit(
                CommandKind.DartShot, reportedTarget, false);
        }

        /// <summary>
        /// Every Host* command below follows one pattern: it builds a delegate that calls one
        /// engine method with e.HostActor as the issuing actor and the now value that Plugin.Native
        /// supplies.
        /// </summary>
        public static CommandResult HostBeginExpedition(string stage)
        {
            return Native(delegate(HuntEngine e, double now)
            { return e.BeginExpedition(e.HostActor, stage, now); });
        }

        public static CommandResult HostAdvanceStage(
            string current, string next)
        {
            return Native(delegate(HuntEngine e, double now)
            { return e.AdvanceStage(e.HostActor, current, next, now); });
        }

        public static CommandResult HostEnterSafeCamp(
            int actor, double distance, bool lit, string stage)
        {
            return Native(delegate(HuntEngine e, double now)
            { return e.EnterSafeCamp(
                e.HostActor, actor, distance, lit, stage, now); });
        }

        public static CommandResult HostEnterSafeCamp(
            int actor, double distance, bool lit, string stage,
            HuntPosition origin)
        {
            return Native(delegate(HuntEngine e, double now)
            { return e.EnterSafeCamp(
                e.HostActor, actor, distance, lit, stage, origin, now); });
        }

        public static CommandResult HostLeaveSafeCamp(
            int actor, HuntPosition position, string stage)
        {
            return Native(delegate(HuntEngine e, double now)
            { return e.LeaveSafeCamp(e.HostActor, actor, position, stage, now); });
        }

        public static CommandResult HostNativePetrify(int actor, float points)
        {
            return Native(delegate(HuntEngine e, double now)
            { return e.NativePetrify(e.HostActor, actor, points, now); });
        }

        public static CommandResult HostConfirmRevive(
            int actor, int run, int token)
        {
            return Native(delegate(HuntEngine e, double now)
            { return e.ConfirmRevive(e.HostActor, actor, run, token, now); });
        }

        public static CommandResult HostNativeDeath(int actor)
        {
            return Native(delegate(HuntEngine e, double now)
            { return e.NativeDeath(e.HostActor, actor, now); });
        }

        public static CommandResult HostConvertFalseHunter(int actor)
        {
            return Native(delegate(HuntEngine e, double now)
            { return e.ConvertFalseHunter(e.HostActor, actor, now); });
        }

        public static CommandResult HostReturnToLobby()
        {
            return Native(delegate(HuntEngine e, double now)
            { return e.ReturnToLobby(e.HostActor, now); });
        }

        /// <summary>
        /// The third argument to EnterSummit is always true from this entry point.
        /// </summary>
        public static CommandResult HostEnterSummit(int actor, string stage)
        {
            return Native(delegate(HuntEngine e, double now)
            { return e.EnterSummit(e.HostActor, actor, true, stage, now); });
        }

        internal static CommandResult HostRefreshProximityAuras(
            IList<HuntAuraObservation> observations)
        {
            return Native(delegate(HuntEngine e, double now)
            { return e.RefreshProximityAuras(
                e.HostActor, observations, now); });
        }

        public static CommandResult HostFinalFlare(
            FlareIgnition ignition, string stage, double summonedAt)
        {
            return Native(delegate(HuntEngine e, double now)
            { return e.FinishByFlare(
                e.HostActor, ignition, stage, now, summonedAt); });
        }

        internal static CommandResult HostBallImpact(
            int thrower, int target, HuntPropKind kind, Guid identity,
            string stage)
        {
            return Native(delegate(HuntEngine e, double now)
            { return e.BallImpact(e.HostActor, thrower, target, kind, identity,
                stage, now); });
        }

        /// <summary>
        /// Central gate for host commands; with no plugin it returns a rejected result with the
        /// "plugin-not-loaded" message instead of throwing.
        /// </summary>
        private static CommandResult Native(Func<HuntEngine, double,
            CommandResult> action)
        {
            if (Plugin == null) return new CommandResult(
                false, "plugin-not-loaded", 0, false);
            return Plugin.Native(action);
        }
    }

    // Master-only collision checks for balls lying on the ground.
    internal static class NativeBallCollision
    {
        internal const float BreakVelocity = 15f;

        /// <summary>
        /// True only for a ball that this master client owns, that lies on the ground with no
        /// holder, whose item data has a non-empty guid, and whose rigidbody is non-kinematic,
        /// while prop runtime is running. Arm and TryImpact both depend on this check.
        /// </summary>
        internal static bool Physical(Item item)
        {
            return HuntPropRuntime.Running
                && PhotonNetwork.IsMasterClient
                && item != null && item.photonView != null
                && item.photonView.IsMine
                && item.data != null && item.data.guid != Guid.Empty
                && item.itemState == ItemState.Ground
                && item.holderCharacter == null
                && item.rig != null && !item.rig.isKinematic;
        }

        /// <summary>
        /// Raises Discrete or Continuous detection to ContinuousDynamic, so a fast ball is less
        /// likely to pass through a collider between physics steps. Any other mode is left as it
        /// is.
        /// </summary>
        internal static void Arm(Item item)
        {
            if (!Physical(item)) return;
            var mode = item.rig.collisionDetectionMode;
            if (mode == CollisionDetectionMode.Discrete ||
                mode == CollisionDetectionMode.Continuous)
                item.rig.collisionDetectionMode =
                    CollisionDetectionMode.ContinuousDynamic;
        }

        /// <summary>
        /// speed is always assigned, and stays 0 when a guard fails. A NaN or infinite relative
        /// velocity is rejected, and the comparison is strict: a speed equal to minBreakVelocity
        /// does not count as an impact.
        /// </summary>
        internal static bool TryImpact(
            Item item, Breakable native, Collision collision, out float speed)
        {
            speed = 0f;
            if (!Physical(item) || native == null ||
                !native.breakOnCollision || collision == null ||
                collision.collider == null) return false;
    
            speed = collision.relativeVelocity.magnitude;
            return !Single.IsNaN(speed) && !Single.IsInfinity(speed) &&
                speed > native.minBreakVelocity;
        }
    }

    internal sealed class NativeBallEffects
    {
        /// <summary>
        /// Remembers which item identities have already applied an effect, so one thrown ball
        /// affects the local player at most once.
        /// </summary>
        private readonly PropUseJournal used = new PropUseJournal();

        /// <summary>
        /// Runs on the client that owns the hit character. It accepts only a valid BallImpact
        /// signal from the host for the local, living, non-warping character, during play, when the
        /// target is not natively protected. used.Take comes last, so an identity reaches the
        /// journal only after every other check has passed.
        /// </summary>
        internal bool Apply(
            HuntSnapshot state, HuntPropSignal signal, HuntPropKind kind,
            Character target, bool nativeProtected, double now)
        {
            if (nativeProtected || !PropRules.Ball(kind) ||
                !CampfireRules.Playing(state) || signal == null ||
                !signal.Valid || signal.Kind != PropSignalKind.BallImpact ||
                !signal.InScope(state) || !PropSignalChecks.Accept(
                state, signal, state.HostActor, PropSignalKind.BallImpact,
                signal.ViewId, now) || target == null ||
                target != Character.localCharacter || !target.IsLocal ||
                target.photonView == null || target.data == null ||
                target.refs == null || target.refs.afflictions == null ||
                !PropSignalChecks.AffectOwner(state, signal,
                target.photonView.OwnerActorNr, target.photonView.ViewID,
                !target.data.dead && !target.warping, now) ||
                !used.Take(state, signal.ItemIdentity)) return false;
    
            // The poison ball adds 0.25 poison and the ice ball 0.5 cold. Any other kind only gets the
            // status push below.
            if (kind == HuntPropKind.PoisonBall)
                target.refs.afflictions.AddStatus(
                    CharacterAfflictions.STATUSTYPE.Poison, 0.25f, false);
            if (kind == HuntPropKind.IceBall)
                target.refs.afflictions.AddStatus(
                    CharacterAfflictions.STATUSTYPE.Cold, 0.5f, false);
            // Runs for every ball kind that gets this far, including poison and ice, after their
            // extra status.
            target.refs.afflictions.ForcePushStatus(1f);
            return true;
        }
    }

    internal sealed class NativeBurstVisuals
    {
        /// <summary>
        /// These fields are static, so all instances and both Harmony prefixes share them. heldGui
        /// is the GUIManager whose sugar-rush bar this class started, and internalSugar is true
        /// only while this class is itself calling StartSugarRush or EndSugarRush.
        /// </summary>
        private static GUIManager heldGui;
        private static GUIManager externalGui;
        private static bool internalSugar;
        private static bool externalSugar;

        /// <summary>
        /// Records a start that came from the game. Calls made by this class are skipped because
        /// internalSugar is set around them.
        /// </summary>
        internal static void SugarStarted(GUIManager gui)
        {
            if (!internalSugar)
            {
                externalGui = gui;
                externalSugar = true;
            }
        }

        /// <summary>
        /// The return value tells Harmony whether to run the game's EndSugarRush. It is false only
        /// when an outside call tries to end the bar on heldGui, so the burst visual stays up. For
        /// example, the game starts a rush on G, Step holds G, and the game then ends it:
        /// externalSugar becomes false and the end is suppressed until ReleaseSugar ends the bar
        /// itself.
        /// </summary>
        internal static bool SugarEnding(GUIManager gui)
        {
            if (!internalSugar)
            {
                externalGui = gui;
                externalSugar = false;
            }
            return internalSugar || heldGui == null || gui != heldGui;
        }

        internal void Step(HuntSnapshot state, int actor, Character owner,
            double now)
        {
            // The bar is held only while the local living owner is burst-protected for this actor
            // at now.
            bool held = owner != null && owner.IsLocal && owner.data != null &&
                !owner.data.dead && !owner.warping &&
                LocalCombatEffects.BurstProtected(state, actor, now);
            GUIManager gui = GUIManager.instance;

            // Releases first when protection has ended or GUIManager.instance has been replaced,
            // so a new GUI can be held on this same call.
            if (heldGui != null && (!held || gui != heldGui))
                ReleaseSugar(owner);
            if (held && heldGui == null && gui != null && gui.bar != null)
            {
                heldGui = gui;
                internalSugar = true;
                // The finally clears internalSugar even when StartSugarRush throws; otherwise
                // every later game call would be treated as internal.
                try { gui.StartSugarRush(); }
                finally { internalSugar = false; }
            }
        }

        private static void ReleaseSugar(Character owner)
        {
            GUIManager gui = heldGui;
            // heldGui is cleared before any check, so a stale or destroyed GUI is dropped even
            // when no end call is made.
            heldGui = null;
            if (gui == null || gui.bar == null || gui != GUIManager.instance)
                return;
            bool sugar = owner != null && owner.refs != null &&
                owner.refs.afflictions != null && owner.refs.afflictions
                .HasAfflictionType(Affliction.AfflictionType.InfiniteStamina, out _);
            // The bar is left running when the owner has its own InfiniteStamina affliction or the
            // game has an unended rush of its own on the same GUI. Ending it in those cases would
            // cut off a real sugar rush.
            if (sugar || (gui == externalGui && externalSugar)) return;
            internalSugar = true;
            try { gui.EndSugarRush(); }
            finally { internalSugar = false; }
        }

        internal void Restore(Character owner)
        {
            ReleaseSugar(owner);
        }
    }

    [HarmonyPatch(typeof(GUIManager), "StartSugarRush")]
    internal static class HuntSugarRushStarted
    {
        /// <summary>
        /// Prefix with no return value, so the game's StartSugarRush always runs afterwards.
        /// </summary>
        private static void Prefix(GUIManager __instance)
        {
            NativeBurstVisuals.SugarStarted(__instance);
        }
    }

    [HarmonyPatch(typeof(GUIManager), "EndSugarRush")]
    internal static class HuntSugarRushEnding
    {
        /// <summary>
        /// A Harmony prefix returning false skips the original method; see SugarEnding for when
        /// that happens.
        /// </summary>
        private static bool Prefix(GUIManager __instance)
        {
            return NativeBurstVisuals.SugarEnding(__instance);
        }
    }

    internal sealed class NativeCamp
    {
        /// <summary>
        /// Throttle deadline for the exit-campfire check in Step.
        /// </summary>
        private double nextProximity;
        /// <summary>
        /// Time of the last accepted stage advance. Step uses it to time out a transition that
        /// never reveals its destination.
        /// </summary>
        private double lightedAt;
        /// <summary>
        /// loggedView and loggedStage only stop the "selected" note from repeating for the same
        /// campfire and stage.
        /// </summary>
        private int loggedView;
        private string loggedStage = "";
        private readonly CampMapTransition transition = new CampMapTransition();

        /// <summary>
        /// Camp logic runs only on the master client with a plugin that is active, reports Fresh
        /// and has a ready adapter.
        /// </summary>
        private static bool HostReady
        {
            get
            {
                return PhotonNetwork.IsMasterClient && HuntApi.Plugin != null &&
                    HuntApi.Plugin.isActiveAndEnabled &&
                    HuntApi.Plugin.Fresh && HuntApi.Plugin.AdapterReady;
            }
        }

        /// <summary>
        /// A segment counts as revealed when its index is in range and its segmentParent is active
        /// in the hierarchy.
        /// </summary>
        internal static bool Revealed(int segment)
        {
            MapHandler handler = Singleton<MapHandler>.Instance;
            if (handler == null || handler.segments == null ||
                segment < 0 || segment >= handler.segments.Length) return false;
            GameObject segmentParent = handler.segments[segment].segmentParent;
            return segmentParent != null && segmentParent.activeInHierarchy;
        }

        /// <summary>
        /// Returns the single active campfire under the segment's campfire root that advances to
        /// the next segment, for example advanceToSegment 3 for segment 2. It returns null when
        /// there is no such campfire or more than one, so an ambiguous map is never treated as
        /// having an exit.
        /// </summary>
        private static Campfire CurrentExit(int segment)
        {
            MapHandler handler = Singleton<MapHandler>.Instance;
            if (handler == null || handler.segments == null ||
                segment < 0 || segment >= handler.segments.Length) return null;
            GameObject root = MapHandler.GetCampfireRoot(segment);
            if (root == null || !root.activeInHierarchy) return null;

            Campfire result = null;
            foreach (Campfire camp in root.GetComponentsInChildren<Campfire>(false))
            {
                if (camp == null || !camp.isActiveAndEnabled ||
                    !camp.gameObject.activeInHierarchy ||
                    (int)camp.advanceToSegment != segment + 1) continue;
                if (result != null) return null;
                result = camp;
            }
            return result;
        }

        /// <summary>
        /// A missing campfire or one without a positive PhotonView id gives a default observation,
        /// which leaves Available unset.
        /// </summary>
        private static CampfireObservation Observe(Campfire camp, bool current)
        {
            if (camp == null) return new CampfireObservation();
            PhotonView view = camp.GetComponent<PhotonView>();
            if (view == null || view.ViewID <= 0) return new CampfireObservation();
            Vector3 c = camp.Center();
            return new CampfireObservation
            {
                Available = true,
                Current = current,
                Active = camp.isActiveAndEnabled && camp.gameObject
                .activeInHierarchy,
                Lit = camp.Lit,
                ViewId = view.ViewID,
                AdvanceToSegment = (int)camp.advanceToSegment,
                Position = new HuntPosition(c.x, c.y, c.z)
            };
        }

        internal void Reset()
        {
            transition.Clear();
            // lightedAt goes back to 0, so a later Waiting result measures its 60-second limit
            // from time 0.
            nextProximity = lightedAt = 0;
            loggedView = 0;
            loggedStage = "";
        }

        internal void Step(HuntSnapshot state, string nativeRun, int segment,
            double now)
        {
            // Does nothing on clients, in flow-only snapshots or when the hunt is disabled.
            if (!HostReady || state == null || state.FlowOnly ||
                !state.Enabled) return;

            // Camp protection is removed once a protected player moves
            // outside the protected area.
            foreach (HuntPlayer player in state.Players)
            {
                if (!player.CampProtected || !player.Connected ||
                    player.PendingRevive) continue;
                Character character = NativeFlowAdapter.Find(player.Actor);
                if (character == null || character.data == null ||
                    character.data.dead || character.warping ||
                    NativeFlowAdapter.Active == null ||
                    !NativeFlowAdapter.Active.IsLoaded(player.Actor)) continue;
                Vector3 center = character.Center;
                HuntPosition p = new HuntPosition(
                    center.x, center.y, center.z);
                // Only loaded, living, non-warping characters of connected protected players are
                // tested; CampfireRules decides what counts as outside.
                if (!CampfireRules.OutsideProtection(player, p)) continue;
                CommandResult cleared = HuntApi.HostLeaveSafeCamp(
                    player.Actor, p, state.StageKey);
                if (cleared.Accepted)
                    HuntApi.Plugin.Note("[hunt-camp] protection removed beyond30m actor=" +
                        player.Actor);
            }

            // The transition check comes after protection removal, so players who left the camp
            // lose protection even while the map is still changing.
            CampMapProgress progress = transition.Observe(
                state, nativeRun, segment, Revealed(segment));
            // Unexpected and a Waiting that lasts more than 60 seconds after the last advance both
            // throw; callers see the map and the hunt state disagreeing as a failure, not a silent
            // desync.
            if (progress == CampMapProgress.Unexpected)
                throw new InvalidOperationException(
                    "Native map departed from verified camp destination");
            if (progress == CampMapProgress.Waiting)
            {
                if (now - lightedAt > 60)
                    throw new InvalidOperationException(
                        "Native camp transition did not reveal destination within 60 seconds");
                return;
            }
            if (progress == CampMapProgress.Arrived)
                HuntApi.Plugin.Note("[hunt-camp] native segment revealed " +
                    state.StageKey);

            if (!CampfireRules.Playing(state)) return;
            // The stage key must be the native run id and segment joined by a colon, for example
            // run "abc" on segment 2 gives "abc:2". Any other key means the segment changed
            // without a verified camp advance.
            if (state.StageKey != nativeRun + ":" + segment)
                throw new InvalidOperationException(
                    "Native segment changed without verified advancing camp light");

            // Limits the exit lookup and the protection pass to once every 0.2 units of now.
            if (now < nextProximity) return;
            nextProximity = now + 0.2;
            Campfire native = CurrentExit(segment);
            CampfireObservation current = Observe(native, true);
            if (!CampfireRules.CurrentExit(
                state, nativeRun, segment, current)) return;
            if (loggedView != current.ViewId ||
                loggedStage != state.StageKey)
            {
                loggedView = current.ViewId;
                loggedStage = state.StageKey;
                HuntApi.Plugin.Note(
                    "[hunt-camp] selected stage=" + state.StageKey +
                    " root=" + MapHandler.GetCampfireRoot(segment).name +
                    " object=" + native.name + " view=" + current.ViewId +
                    " next=" + current.AdvanceToSegment);
            }
            // A lit exit grants no new protection; only unlit exits protect players who reach
            // them.
            if (current.Lit) return;

            foreach (HuntPlayer player in state.Players)
            {
                // && binds tighter than ||. Players already protected for this stage or a later
                // one are skipped, along with teamless, disconnected and pending-revive players.
                if (player.Team == HuntTeam.None ||
                    player.CampProtected &&
                    player.CampProtectionStage >= state.Stage ||
                    player.PendingRevive || !player.Connected) continue;
                Character character = NativeFlowAdapter.Find(player.Actor);
                if (character == null || character.data == null ||
                    character.data.dead || character.warping ||
                    NativeFlowAdapter.Active == null ||
                    !NativeFlowAdapter.Active.IsLoaded(player.Actor)) continue;
                Vector3 center = character.Center;
                double distance;
                if (!CampfireRules.TryProtection(state, nativeRun, segment,
                    current, player.Actor,
                    new HuntPosition(center.x, center.y, center.z),
                    out distance)) continue;
                // Passes the exit's position as the protection origin, which HostLeaveSafeCamp
                // later measures against.
                CommandResult result = HuntApi.HostEnterSafeCamp(
                    player.Actor, distance, false, state.StageKey,
                    current.Position);
                if (result.Accepted)
                    HuntApi.Plugin.Note("[hunt-camp] protected actor=" +
                        player.Actor + " stage=" + state.Stage +
                        " distance=" + distance.ToString("0.00"));
            }
        }

        /// <summary>
        /// Called before Light_Rpc runs, so the observation shows the campfire in its pre-light
        /// state. It returns null for non-advancing lights, on clients and in mini runs, which
        /// leaves the postfix with nothing to complete.
        /// </summary>
        internal CampfireEvidence Capture(Campfire camp, bool advances)
        {
            if (!HostReady || camp == null || !advances ||
                RunManager.Instance == null || Singleton<MapHandler>.Instance == null ||
                RunSettings.isMiniRun) return null;
            string nativeRun = RunManager.Instance.RunId.ToString("N");
            // The current segment is read here and again in Complete; proof.Complete decides
            // whether the two still match.
            int segment = (int)Singleton<MapHandler>.Instance.GetCurrentSegment();
            return CampfireEvidence.Capture(
                HuntApi.Plugin.CurrentView, nativeRun, segment,
                Observe(camp, CurrentExit(segment) == camp), advances);
        }

        internal void Complete(Campfire camp, CampfireEvidence proof)
        {
            if (!HostReady || camp == null || proof == null ||
                RunManager.Instance == null ||
                Singleton<MapHandler>.Instance == null) return;
            HuntSnapshot state = HuntApi.Plugin.CurrentView;
            string nativeRun = RunManager.Instance.RunId.ToString("N");
            int segment = (int)Singleton<MapHandler>.Instance.GetCurrentSegment();
            // The proof is checked against the state and campfire after the light, this time with
            // Current false.
            if (!proof.Complete(state, nativeRun, segment,
                Observe(camp, false))) return;
            CommandResult advanced = HuntApi.HostAdvanceStage(
                proof.StageKey, proof.NextStageKey);
            if (!advanced.Accepted) return;
            // Expect reads CurrentView again after the advance. When the new state does not match
            // the proof it throws, and the Light_Rpc patch reports the exception.
            if (!transition.Expect(proof, HuntApi.Plugin.CurrentView))
                throw new InvalidOperationException(
                    "Verified camp transition has no matching core result");
            // nextProximity is reset so the next Step checks the new exit at once, and lightedAt
            // starts the 60-second reveal limit.
            lightedAt = PhotonNetwork.Time;
            nextProximity = 0;
            HuntApi.Plugin.Note("[hunt-camp] advanced source=" + proof.StageKey +
                " destination=" + proof.NextStageKey + " view=" + proof.ViewId +
                " object=" + camp.name);
        }
    }

    [HarmonyPatch(typeof(Campfire), "Light_Rpc")]
    internal static class HuntCampLightProof
    {
        /// <summary>
        /// __0 is Light_Rpc's first argument and is passed to Capture as the "advances" flag.
        /// Harmony carries __state from this prefix to the postfix of the same call.
        /// </summary>
        private static void Prefix(Campfire __instance, bool __0,
            out CampfireEvidence __state)
        {
            __state = null;
            var backend = NativeFlowAdapter.Active;
            if (backend == null) return;
            // Exceptions are reported through NativeFailure rather than thrown out of the game's
            // RPC handler; __state stays null, so the postfix then does nothing.
            try { __state = backend.Camps.Capture(__instance, __0); }
            catch (Exception error) { if (HuntApi.Plugin != null)
                    HuntApi.Plugin.NativeFailure(error); }
        }

        private static void Postfix(Campfire __instance,
            CampfireEvidence __state)
        {
            var backend = NativeFlowAdapter.Active;
            if (backend == null || __state == null) return;
            // Runs after the game's light logic, which covers the stage advance and the throws
            // from Complete.
            try { backend.Camps.Complete(__instance, __state); }
            catch (Exception error) { if (HuntApi.Plugin != null)
                    HuntApi.Plugin.NativeFailure(error); }
        }
    }
}
