/*
 * Runs the host-authoritative state of a hunt match. All of it lives in one HuntSnapshot: players,
 * phase, run, round, stage, scores and a Revision counter. Most public methods first advance a
 * clock that never goes backwards. They then check the host as issuer, or, in Execute, check that
 * the command matches the current session, term, run, round and stage, and change the snapshot.
 * Success goes through Yes, which prunes traces and bumps Revision, while No returns the current
 * revision unchanged. Tick must be called regularly to drive the timed steps: closing votes,
 * releasing hunters and firing queued survivor bursts. Petrification that reaches the maximum
 * turns a player into a false hunter awaiting revive.
 */
using System;
using System.Collections.Generic;

namespace HuntMod.Core
{
    /// <summary>
    /// Host-authoritative state machine of the match.  Time is supplied by the caller
    /// and never moves backwards.
    /// </summary>
    public sealed class HuntEngine
    {
        /// <summary>
        /// The single mutable match state. Readers only get clones through Snapshot, so every
        /// change must go through this engine.
        /// </summary>
        private readonly HuntSnapshot state;
        /// <summary>
        /// Only VoteSeconds is read from this instance; the other timings and amounts used below
        /// are static members of HuntRules.
        /// </summary>
        private readonly HuntRules rules;
        /// <summary>
        /// Not readonly because SetCombatWorld may swap it, which is allowed only while the match
        /// is disabled.
        /// </summary>
        private ICombatWorld world;
        /// <summary>
        /// Seeded once per engine and used only by Shuffle. The same seed with the same vote inputs
        /// gives the same hunter picks.
        /// </summary>
        private readonly Random random;
        /// <summary>
        /// Keys of the form run:stage:stageKey that have already been scored. These sets live
        /// outside the snapshot, so an engine built by SuspendForNewHost starts with them empty.
        /// </summary>
        private readonly HashSet<string> completedStages = new HashSet<string>();
        /// <summary>
        /// Stage keys entered during the current expedition. AdvanceStage refuses any key already
        /// in this set, so a stage cannot be entered twice in one run.
        /// </summary>
        private readonly HashSet<string> visitedStages = new HashSet<string>();
        /// <summary>
        /// Checks native petrify reports against what it remembered from SetPetrifyBalance and
        /// ResetPetrify.
        /// </summary>
        private readonly PetrifyAuthority petrification = new PetrifyAuthority();
        private readonly HuntTraceAuthority traces = new HuntTraceAuthority();
        /// <summary>
        /// Records ball identities as spent, so BallImpact can reject a second impact for the same
        /// identity.
        /// </summary>
        private readonly PropUseJournal props = new PropUseJournal();
        /// <summary>
        /// Earliest server time at which RefreshProximityAuras will sample again. It starts at
        /// zero, so the first sample is always allowed.
        /// </summary>
        private double nextAuraSampleAt;

        public HuntEngine(int hostActor, HuntRules rules, ICombatWorld world, int seed)
        {
            // Actor ids must be positive. Host also rejects non-positive ids, and BallImpact uses
            // target 0 to mean that no player was hit.
            if (hostActor <= 0 || rules == null || world == null)
                throw new ArgumentException("Invalid host or dependency");
            this.rules = rules;
            this.world = world;
            random = new Random(seed);
            // A fresh session Guid and authority term 1. Execute rejects any command not carrying
            // both values, so commands from another engine instance fail.
            state = new HuntSnapshot { Session = Guid.NewGuid(), HostActor = hostActor, AuthorityTerm = 1, Phase = HuntPhase.Disabled };
        }

        private HuntEngine(HuntSnapshot prior, int newHost, HuntRules rules, ICombatWorld world, int seed)
        {
            this.rules = rules;
            this.world = world;
            random = new Random(seed);
            // Works on a clone of the prior snapshot, so the previous engine's state is not
            // changed by the migration.
            state = prior.Clone();
            state.HostActor = newHost;
            // Raising the term makes every command stamped under the old host fail Execute's stale
            // check. Raising the revision marks the handover as a change.
            state.AuthorityTerm++;
            state.Revision++;
            // Movement traces are not inherited from the previous host.
            state.Traces.Clear();
            // An enabled match resumes Suspended and stops accepting combat, camp and stage events
            // until the host moves it on. A disabled match keeps its phase.
            if (state.Enabled)
                state.Phase = HuntPhase.Suspended;
        }

        /// <summary>
        /// Continues from a prior snapshot under a new host with a newer authority term;
        /// an enabled match resumes suspended.
        /// </summary>
        public static HuntEngine SuspendForNewHost(HuntSnapshot prior, int newHost, HuntRules rules, ICombatWorld world, int seed)
        {
            // Checks the same preconditions as the public constructor, plus a non-null prior
            // snapshot.
            if (prior == null || newHost <= 0 || rules == null || world == null)
                throw new ArgumentException("Invalid migration");
            return new HuntEngine(prior, newHost, rules, world, seed);
        }

        /// <summary>Returns a copy of the state.  External callers cannot mutate internal state through it.</summary>
        public HuntSnapshot Snapshot { get { return state.Clone(); } }
        public HuntPhase Phase { get { return state.Phase; } }
        public long Revision { get { return state.Revision; } }
        public bool Enabled { get { return state.Enabled; } }
        public int HostActor { get { return state.HostActor; } }

        /// <summary>
        /// Host only, and only while disabled. Revision is not touched because the world is not
        /// part of the snapshot.
        /// </summary>
        public bool SetCombatWorld(int issuer, ICombatWorld value)
        {
            if (!Host(issuer) || state.Enabled || value == null) return false;
            world = value;
            return true;
        }

        /// <summary>
        /// Flow-only mode can be toggled only while disabled. Once set, combat, camp protection and
        /// the flare finale are rejected.
        /// </summary>
        public bool SetFlowOnly(int issuer, bool value)
        {
            if (!Host(issuer) || state.Enabled) return false;
            state.FlowOnly = value;
            state.Revision++;
            return true;
        }

        /// <summary>
        /// Host only, and rejected while disabled. Suspended falls outside the Active and
        /// HunterDelay checks, so combat and stage commands fail until the phase changes again.
        /// </summary>
        public CommandResult Suspend(int issuer, double now)
        {
            Clock(now);
            if (!Host(issuer) || !state.Enabled) return No("host-only-or-disabled");
            state.Phase = HuntPhase.Suspended;
            return Yes();
        }

        /// <summary>
        /// Throws for NaN, infinite or negative times instead of returning a CommandResult. An
        /// earlier valid time is clamped: with ServerTime 100, a call with 95 returns 100. Callers
        /// that reassign now work with this clamped value.
        /// </summary>
        private double Clock(double now)
        {
            if (double.IsNaN(now) || double.IsInfinity(now) || now < 0)
                throw new ArgumentOutOfRangeException("now");
            if (now > state.ServerTime)
                state.ServerTime = now;
            return state.ServerTime;
        }

        private CommandResult No(string code)
        {
            // Never changes Revision. Only the duplicate-sequence path in Execute builds a result
            // with the last flag set to true.
            return new CommandResult(false, code, state.Revision, false);
        }

        private CommandResult Yes()
        {
            // Every success prunes traces at server time and then adds exactly one to Revision, so
            // the returned revision already includes this change.
            HuntTraceRules.Prune(state, state.ServerTime);
            state.Revision++;
            return new CommandResult(true, "ok", state.Revision, false);
        }

        /// <summary>
        /// The actor must be positive and equal to the current host. Non-positive ids fail even if
        /// HostActor held one.
        /// </summary>
        private bool Host(int actor) { return actor == state.HostActor && actor > 0; }

        /// <summary>
        /// Adds or updates a roster entry. Only the host may do this, and actor ids must be
        /// positive.
        /// </summary>
        public CommandResult UpsertPlayer(int issuer, int actor, string name, bool connected, bool loaded, double now)
        {
            Clock(now);
            if (!Host(issuer) || actor <= 0) return No("host-only");
            HuntPlayer p = state.Find(actor);
            if (p == null)
            {
                // The cap counts only new actors; updating one of 256 existing players is still
                // allowed.
                if (state.Players.Count >= 256) return No("player-limit");
                p = new HuntPlayer { Actor = actor, Name = SafeName(name) };
                // Players who join after the vote stage (Voting, HunterDelay, Active, Suspended or
                // Finished) start as spectators and get a role only from a later vote.
                if (state.Phase != HuntPhase.Disabled && state.Phase != HuntPhase.Lobby && state.Phase != HuntPhase.AwaitingVote)
                    p.Role = HuntRole.Spectator;
                state.Players.Add(p);
                // Players stay sorted by Actor, so every loop over the roster runs in ascending
                // actor order.
                state.Players.Sort(delegate(HuntPlayer a, HuntPlayer b) { return a.Actor.CompareTo(b.Actor); });
            }
            else if (p.Connected == connected && p.Loaded == loaded && p.Name == SafeName(name))
            {
                // The comparison uses the truncated name, so sending a name longer than 40
                // characters with the same first 40 counts as no change.
                return No("unchanged");
            }
            // An existing player's role is left unchanged; only name, connection and load flags
            // are updated.
            p.Name = SafeName(name);
            p.Connected = connected;
            p.Loaded = loaded;
            return Yes();
        }

        /// <summary>
        /// Null becomes an empty string, and names over 40 characters keep their first 40; a
        /// 50-character name loses its last 10.
        /// </summary>
        private static string SafeName(string name) { name = name ?? ""; return name.Length <= 40 ? name : name.Substring(0, 40); }

        /// <summary>
        /// Turns the mode on (to Lobby) or off (to Disabled). Both directions clear votes and
        /// timers, reset every player and reset evolution state.
        /// </summary>
        public CommandResult SetEnabled(int issuer, bool enabled, double now)
        {
            Clock(now);
            if (!Host(issuer)) return No("host-only");
            if (enabled == state.Enabled) return No("unchanged");
            state.Phase = enabled ? HuntPhase.Lobby : HuntPhase.Disabled;
            state.Votes.Clear();
            state.EligibleVoters.Clear();
            state.HuntersReleaseAt = state.VoteClosesAt = state.ResultClosesAt = 0d;
            state.BackpackVoteId = 0;
            // Passing both flags also clears inventories and cancels pending native revives.
            foreach (HuntPlayer p in state.Players) ResetPlayer(p, true, true);
            EvolutionRules.Reset(state, true);
            return Yes();
        }

        /// <summary>
        /// Allowed only from Lobby or Finished. Incrementing Run makes commands and revive tokens
        /// from the previous run stale.
        /// </summary>
        public CommandResult BeginExpedition(int issuer, string firstStage, double now)
        {
            Clock(now);
            if (!Host(issuer)) return No("host-only");
            if (state.Phase != HuntPhase.Lobby && state.Phase != HuntPhase.Finished) return No("wrong-phase");
            if (!ValidStage(firstStage)) return No("stage-key-required-or-too-long");
            state.Run++;
            state.Round = 1;
            state.Stage = 1;
            state.StageKey = firstStage;
            state.Winner = HuntTeam.None;
            state.BackpackVoteId = 0;
            state.HunterScore = state.SurvivorScore = 0;
            state.ResultClosesAt = 0d;
            state.Phase = HuntPhase.AwaitingVote;
            state.Votes.Clear();
            state.EligibleVoters.Clear();
            // Clearing completedStages lets stage keys from the previous run score again.
            completedStages.Clear();
            visitedStages.Clear();
            // The first stage is marked visited so AdvanceStage can never lead back to it.
            visitedStages.Add(firstStage);
            foreach (HuntPlayer p in state.Players) ResetPlayer(p, true, true);
            EvolutionRules.Reset(state, true);
            return Yes();
        }

        /// <summary>
        /// Returns a player to a neutral state: no role, empty petrify balance with a new epoch, no
        /// protection, timers at zero and no auras. It bumps LoadoutVersion, and when asked,
        /// ReviveVersion and InventoryResetVersion, so the reset can be seen through the snapshot.
        /// </summary>
        private void ResetPlayer(HuntPlayer p, bool clearInventory, bool cancelNative = false)
        {
            p.SoundCues.Clear();
            p.SoundSequence = 0;
            p.Role = HuntRole.None;
            ResetPetrify(p, 0f, false);
            p.DeathCurseTotal = 0f;
            p.CampProtected = p.SummitProtected = false;
            p.CampProtectionStage = 0;
            p.BurstUntil = p.PendingBurstAt = p.DebuffUntil = p.KnifeReadyAt = p.DartReadyAt = p.SoilUntil = 0d;
            ResetAura(p, true);
            p.LoadoutVersion++;
            // Bumping ReviveVersion voids any revive token already handed out, so a later
            // ConfirmRevive or NativeReviveDeath with the old token is rejected as stale.
            if (cancelNative)
            {
                p.PendingRevive = false;
                p.ReviveVersion++;
            }
            if (clearInventory) p.InventoryResetVersion++;
        }

        /// <summary>
        /// Pass staminaGrants as false to keep accumulated survivor-bond stamina grants.
        /// RefreshProximityAuras does this for players without a usable position.
        /// </summary>
        private static void ResetAura(HuntPlayer p, bool staminaGrants)
        {
            p.HunterAllianceLayers = p.SurvivorBondLayers = 0;
            p.HunterAllianceUntil = p.SurvivorBondUntil = 0d;
            if (staminaGrants) p.SurvivorBondStaminaGrants = 0;
        }

        /// <summary>
        /// A stage key must be non-blank, at most 64 characters, and free of carriage return, line
        /// feed and NUL.
        /// </summary>
        private static bool ValidStage(string value) { return !string.IsNullOrWhiteSpace(value) && value.Length <= 64 && value.IndexOfAny(new char[] { '\r', '\n', '\0' }) < 0; }

        public CommandResult OpenVote(int issuer, double now)
        {
            now = Clock(now);
            if (!Host(issuer)) return No("host-only");
            if (state.Phase != HuntPhase.AwaitingVote) return No("wrong-phase");
            // Only connected players can vote; disconnected roster entries are left out entirely.
            List<HuntPlayer> eligible = state.Players.FindAll(delegate(HuntPlayer p) { return p.Connected; });
            if (eligible.Count < 1) return No("need-one-player");
            // Every connected peer must be loaded and not awaiting a revive before the vote opens.
            if (eligible.Exists(delegate(HuntPlayer p) { return !p.Loaded || p.PendingRevive; }))
                return No("waiting-for-loaded-peers");
            // A new VoteId makes Vote commands carrying an older id fail the check in Execute.
            state.VoteId++;
            state.Votes.Clear();
            state.EligibleVoters.Clear();
            foreach (HuntPlayer p in eligible)
            {
                state.EligibleVoters.Add(p.Actor);
                // Roles are cleared only for eligible voters; everyone else keeps their current
                // role until FinishVote.
                p.Role = HuntRole.None;
            }
            // Tick closes the vote once this deadline passes, even if some players never voted.
            state.VoteClosesAt = now + rules.VoteSeconds;
            state.Phase = HuntPhase.Voting;
            return Yes();
        }

        /// <summary>Processes a command whose sender is already session-authenticated by the adapter.</summary>
        public CommandResult Execute(int authenticatedActor, HuntCommand command, double now)
        {
            // The clock moves even for commands that are rejected next.
            now = Clock(now);
            if (command == null) return No("empty-command");
            // All five fields must match exactly. A command built before a migration, a new run, a
            // new round or a stage change is rejected as stale.
            if (command.Session != state.Session || command.AuthorityTerm != state.AuthorityTerm ||
                command.Run != state.Run || command.Round != state.Round || command.Stage != state.Stage)
                return No("stale-session-or-stage");
            // The host's own actor is also required to be a registered ready peer.
            HuntPlayer sender = state.Find(authenticatedActor);
            if (sender == null || !sender.Connected || !sender.Loaded) return No("unknown-or-unready-peer");
            if (command.Sequence <= 0) return No("bad-sequence");
            // Sequence numbers must rise strictly per sender. A repeat or older number returns
            // already-processed with the last flag set and no revision change.
            if (command.Sequence <= sender.LastCommandSequence) return new CommandResult(false, "already-processed", state.Revision, true);
            // The sequence is consumed before dispatch, so a command rejected below cannot be
            // retried with the same number.
            sender.LastCommandSequence = command.Sequence;
            // Revision advances for every newly sequenced command, even one rejected below,
            // because the stored sequence changed.
            state.Revision++;
            if (command.Kind == CommandKind.OpenVote)
                return OpenVote(authenticatedActor, now);
            if (command.Kind == CommandKind.EvolutionPick || command.Kind == CommandKind.EvolutionSkip)
            {
                // Pick and skip share one call; the skip flag tells them apart, and false means
                // the offer no longer applies.
                if (!EvolutionRules.Choose(state, sender, command.CastId, command.TargetActor,
                    command.Kind == CommandKind.EvolutionSkip))
                    return No("evolution-offer-expired");
                return Yes();
            }
            if (command.Kind == CommandKind.EvolutionBegin || command.Kind == CommandKind.EvolutionOpen || command.Kind == CommandKind.EvolutionCancel)
            {
                // These three kinds are only checked here: evolution must be in play, the sender
                // unlocked and on a team, and the target positive. Success then returns Yes.
                if (!EvolutionRules.Playing(state) || state.Locked(authenticatedActor, now) ||
                    sender.Team == HuntTeam.None || command.TargetActor <= 0)
                    return No("evolution-interaction-unavailable");
                return Yes();
            }
            if (command.Kind == CommandKind.Vote)
            {
                // A vote needs the Voting phase, the current VoteId, a time before the deadline
                // and an eligible sender. Voting again overwrites the earlier choice.
                if (state.Phase != HuntPhase.Voting || command.VoteId != state.VoteId || now >= state.VoteClosesAt || !state.EligibleVoters.Contains(authenticatedActor))
                    return No("vote-closed-or-ineligible");
                state.Votes[authenticatedActor] = command.Agree;
                // The vote closes at once when every connected eligible voter has voted.
                if (AllVoted()) FinishVote(now);
                return Yes();
            }
            if (command.Kind != CommandKind.KnifeHit && command.Kind != CommandKind.DartShot)
                return No("unknown-command");
            // Only knife and dart commands reach this point.
            if (state.FlowOnly) return No("flow-test-no-combat");
            if (state.Phase != HuntPhase.Active && state.Phase != HuntPhase.HunterDelay) return No("not-playing");
            // Only unlocked members of the hunter team may attack.
            if (state.Locked(authenticatedActor, now) || sender.Team != HuntTeam.Hunters) return No("attacker-locked-or-wrong-team");
            return command.Kind == CommandKind.DartShot
                ? FireDart(sender, command.TargetActor, now)
                : SwingKnife(sender, command.TargetActor, now);
        }

        /// <summary>
        /// Applies only when the world also implements the native protection interface. An
        /// invincible target is not petrified; instead its burst window starts, with its sound.
        /// </summary>
        private bool NativeBlocks(HuntPlayer target, double now)
        {
            INativeCombatProtectionWorld native = world as INativeCombatProtectionWorld;
            if (native == null || !native.NativeInvincible(target.Actor)) return false;
            StartBurst(target, now);
            return true;
        }

        /// <summary>
        /// Needs a knife and an elapsed cooldown. A world that validates knife swings itself
        /// chooses the hit actor; otherwise the reported target is checked.
        /// </summary>
        private CommandResult SwingKnife(HuntPlayer sender, int reportedTarget, double now)
        {
            if (!sender.WantsKnife || now < sender.KnifeReadyAt)
                return No("no-knife-or-cooldown");
            int validated = reportedTarget;
            string reason;
            bool accepted = world is IKnifeCombatWorld knifeWorld
                ? knifeWorld.ValidateKnifeSwing(sender.Actor, out validated, out reason)
                : world.ValidateAttack(sender.Actor, reportedTarget, HuntWeapon.Knife, out reason);
            if (!accepted) return No("native-validation:" + (reason ?? "denied"));
            // The cooldown starts once the world accepts the swing, even if the hit then lands on
            // nobody valid.
            sender.KnifeReadyAt = now + HuntRules.KnifeCooldownSeconds;
            HuntPlayer target = state.Find(validated);
            // A swing that reaches no valid survivor still counts as a success, so the cooldown
            // stands.
            if (target == null || !target.Connected || !target.Loaded || target.Role != HuntRole.Survivor || target.PendingRevive || target.Actor == sender.Actor)
                return Yes();
            if (NativeBlocks(target, now) || state.Protected(target.Actor, now)) return Yes();
            HuntPosition position;
            if (!world.TryGetPosition(target.Actor, out position) || !position.IsFinite) return Yes();
            float before = target.Petrify;
            // A hunter with two or more active alliance layers deals 50 points instead of the
            // normal knife amount.
            ApplyPetrify(target, sender.ActiveHunterAllianceLayers(now) >= 2 ? 50f : HuntRules.KnifePetrify, position, now, true);
            // Credits only the amount actually gained after clamping. If the target was 10 below
            // the maximum, a 50-point hit credits 10.
            EvolutionRules.Damage(state, sender, target.Petrify - before);
            // Sounds are emitted only when the balance really rose.
            if (target.Petrify > before)
            {
                CombatSoundRules.Emit(state, target, HuntSoundKind.SurvivorKnife, now);
                CombatSoundRules.Emit(state, sender, HuntSoundKind.HunterKnife, now);
            }
            return Yes();
        }

        private CommandResult FireDart(HuntPlayer sender, int reportedTarget, double now)
        {
            // Needs a dart and an elapsed dart cooldown.
            if (!sender.WantsDart || now < sender.DartReadyAt)
                return No("no-dart-or-cooldown");
            int actualTarget;
            string reason;
            if (!world.ValidateDartShot(sender.Actor, reportedTarget, out actualTarget, out reason))
                return No("native-shot-validation:" + (reason ?? "denied"));
            // The cooldown starts once the world accepts the shot, whatever it hits.
            sender.DartReadyAt = now + HuntRules.DartCooldownSeconds;
            // Unlike the knife, the dart hits the actor the world returned, not the reported
            // target.
            HuntPlayer target = state.Find(actualTarget);
            if (target == null || target.Actor == sender.Actor || !target.Connected || !target.Loaded || target.Role != HuntRole.Survivor || target.PendingRevive)
                return Yes();
            if (NativeBlocks(target, now) || state.Protected(target.Actor, now)) return Yes();
            HuntPosition position;
            if (!world.TryGetPosition(target.Actor, out position) || !position.IsFinite) return Yes();
            float before = target.Petrify;
            ApplyPetrify(target, HuntRules.DartPetrify, position, now, true);
            EvolutionRules.Damage(state, sender, target.Petrify - before);
            // The five-second debuff is set after the petrify, whether or not the balance rose.
            target.DebuffUntil = now + 5d;
            if (target.Petrify > before)
                CombatSoundRules.Emit(state, target, HuntSoundKind.SurvivorDart, now);
            return Yes();
        }

        /// <summary>
        /// Ignores eligible voters who disconnected or left the roster. If none of them is
        /// connected, this returns true.
        /// </summary>
        private bool AllVoted()
        {
            foreach (int actor in state.EligibleVoters)
            {
                HuntPlayer p = state.Find(actor);
                if (p != null && p.Connected && !state.Votes.ContainsKey(actor)) return false;
            }
            return true;
        }

        private void FinishVote(double now)
        {
            state.BackpackVoteId = 0;
            // Only eligible voters who are still connected and loaded get a team.
            List<int> ready = state.EligibleVoters.FindAll(delegate(int actor)
            {
                HuntPlayer p = state.Find(actor);
                return p != null && p.Connected && p.Loaded;
            });
            // With nobody ready, the vote is dropped and the match waits for a new OpenVote.
            if (ready.Count < 1)
            {
                state.Phase = HuntPhase.AwaitingVote;
                state.Votes.Clear();
                return;
            }
            List<int> agreed = new List<int>();
            List<int> disagreed = new List<int>();
            // A missing vote counts as a refusal.
            foreach (int actor in ready) { bool agree; if (state.Votes.TryGetValue(actor, out agree) && agree) agreed.Add(actor); else disagreed.Add(actor); }
            Shuffle(agreed); Shuffle(disagreed);
            // Fewer than six ready players give one hunter, and six or more give two. A single
            // ready player becomes the only hunter, with no survivors.
            int hunterCount = ready.Count >= 6 ? 2 : 1;
            List<int> hunters = new List<int>();
            // Players who agreed fill hunter seats first, in shuffled order. With 7 ready and one
            // agreeing, that player hunts alongside one randomly chosen refuser.
            foreach (int actor in agreed) if (hunters.Count < hunterCount) hunters.Add(actor);
            foreach (int actor in disagreed) if (hunters.Count < hunterCount) hunters.Add(actor);

            foreach (HuntPlayer p in state.Players)
            {
                // Connected players who were not ready watch as spectators; disconnected players
                // keep their previous role.
                if (!ready.Contains(p.Actor)) { if (p.Connected) p.Role = HuntRole.Spectator; continue; }
                p.Role = hunters.Contains(p.Actor) ? HuntRole.Hunter : HuntRole.Survivor;
                p.CampProtected = p.SummitProtected = false;
                p.CampProtectionStage = 0;
                p.BurstUntil = p.PendingBurstAt = p.DebuffUntil = p.KnifeReadyAt = p.DartReadyAt = p.SoilUntil = 0d;
                p.LoadoutVersion++;
                ResetAura(p, true);
            }

            // Links this vote's id to the backpack handout; AdvanceStage and new votes clear it
            // again.
            state.BackpackVoteId = state.VoteId;
            state.Phase = HuntPhase.HunterDelay;
            // Survivors get a head start; Tick moves to Active once this time passes.
            state.HuntersReleaseAt = now + HuntRules.HunterDelaySeconds;
        }

        /// <summary>
        /// Fisher–Yates shuffle in place using the seeded generator.
        /// </summary>
        private void Shuffle(List<int> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                int tmp = list[i]; list[i] = list[j]; list[j] = tmp;
            }
        }

        public void Tick(double now)
        {
            now = Clock(now);
            // Also closes a vote whose remaining voters all disconnected, because AllVoted skips
            // them.
            if (state.Phase == HuntPhase.Voting && (now >= state.VoteClosesAt || AllVoted()))
            {
                FinishVote(now);
                // FinishVote does not bump Revision itself, so it is bumped here.
                state.Revision++;
            }
            if (state.Phase == HuntPhase.HunterDelay && now >= state.HuntersReleaseAt)
            {
                state.Phase = HuntPhase.Active;
                foreach (HuntPlayer p in state.Players)
                    if (p.CampProtectionStage < state.Stage) { p.CampProtected = false; p.CampProtectionStage = 0; }
                state.Revision++;
            }
            foreach (HuntPlayer p in state.Players)
            {
                // Players with no queued burst are skipped.
                if (p.PendingBurstAt <= 0) continue;
                // A queued burst is dropped if play stopped or the player is gone, awaiting revive
                // or no longer a survivor.
                if (!CampfireRules.Playing(state) || !p.Connected || p.PendingRevive || p.Role != HuntRole.Survivor)
                {
                    p.PendingBurstAt = 0;
                    state.Revision++;
                }
                else if (now >= p.PendingBurstAt)
                {
                    // The burst starts from its scheduled time, not from now. Queued for 10 and
                    // ticked at 10.4, it protects until 10 plus ProtectionSeconds.
                    StartBurst(p, p.PendingBurstAt);
                    state.Revision++;
                }
            }
        }

        /// <summary>Steps the trace authority and advances the revision when traces changed.</summary>
        public bool RefreshTraces(int issuer, IHuntTraceWorld observations, double now)
        {
            // The host check comes before Clock, so a call from anyone else leaves the server time
            // unchanged.
            if (!Host(issuer)) return false;
            now = Clock(now);
            bool changed = traces.Step(state, observations, now);
            // Only a real trace change bumps Revision, and no CommandResult is built.
            if (changed) state.Revision++;
            return changed;
        }

        public CommandResult RefreshProximityAuras(int issuer, IList<HuntAuraObservation> observations, double now)
        {
            now = Clock(now);
            // Unlike RefreshTraces, the clock has already moved when a non-host call is rejected.
            if (!Host(issuer)) return No("host-only");
            if (state.Phase != HuntPhase.Active || state.FlowOnly) return No("not-active");
            // A rejected early call does not push the next sample time back.
            if (now < nextAuraSampleAt) return No("aura-sample-too-soon");
            // Auras are sampled at most once every three seconds.
            nextAuraSampleAt = now + HuntRules.ProximityAuraIntervalSeconds;

            Dictionary<int, HuntPosition> positions = new Dictionary<int, HuntPosition>();
            // A null list is treated as empty, so every player's aura is cleared.
            if (observations != null)
                foreach (HuntAuraObservation observation in observations)
                {
                    HuntPlayer p = state.Find(observation.Actor);
                    // Only the first finite position per actor is kept, and only for connected,
                    // loaded team members not awaiting revive.
                    if (p != null && p.Connected && p.Loaded && !p.PendingRevive && p.Team != HuntTeam.None && observation.Position.IsFinite && !positions.ContainsKey(observation.Actor))
                        positions.Add(observation.Actor, observation.Position);
                }

            foreach (HuntPlayer p in state.Players)
            {
                // Layers that expired are cleared before the recount, so a player out of range
                // keeps nothing past the deadline.
                if (p.HunterAllianceUntil <= now) { p.HunterAllianceLayers = 0; p.HunterAllianceUntil = 0; }
                if (p.SurvivorBondUntil <= now) { p.SurvivorBondLayers = 0; p.SurvivorBondUntil = 0; }
                HuntPosition pos;
                // Players without a usable position lose their layers but keep their stamina
                // grants.
                if (!p.Connected || !p.Loaded || p.PendingRevive || p.Team == HuntTeam.None || !positions.TryGetValue(p.Actor, out pos))
                {
                    ResetAura(p, false);
                    continue;
                }
                int sameHunters = 0, sameSurvivors = 0;
                foreach (KeyValuePair<int, HuntPosition> other in positions)
                {
                    if (other.Key == p.Actor) continue;
                    HuntPlayer o = state.Find(other.Key);
                    if (o == null) continue;
                    double dx = pos.X - other.Value.X, dy = pos.Y - other.Value.Y, dz = pos.Z - other.Value.Z;
                    // Distances are compared squared against the alliance and bond radii.
                    double d = dx*dx+dy*dy+dz*dz;
                    // Hunters count nearby members of the hunter team; survivors count nearby
                    // players whose role is survivor.
                    if (p.Team == HuntTeam.Hunters && o.Team == HuntTeam.Hunters && d <= HuntRules.HunterAllianceRadius * HuntRules.HunterAllianceRadius) sameHunters++;
                    else if (p.Role == HuntRole.Survivor && o.Role == HuntRole.Survivor && d <= HuntRules.SurvivorBondRadius * HuntRules.SurvivorBondRadius) sameSurvivors++;
                }
                if (p.Team == HuntTeam.Hunters)
                {
                    // Hunter alliance layers are capped at 2, and the duration restarts on every
                    // sample with company.
                    if (sameHunters > 0) { p.HunterAllianceLayers = Math.Min(2, sameHunters); p.HunterAllianceUntil = now + HuntRules.ProximityAuraDurationSeconds; }
                }
                else if (p.Role == HuntRole.Survivor)
                {
                    // Bond layers are capped at 3, so four nearby survivors still give 3.
                    if (sameSurvivors > 0) { p.SurvivorBondLayers = Math.Min(3, sameSurvivors); p.SurvivorBondUntil = now + HuntRules.ProximityAuraDurationSeconds; }
                    // Each sample with three or more nearby survivors adds one grant, stopping at
                    // int.MaxValue instead of overflowing.
                    if (sameSurvivors >= 3 && p.SurvivorBondStaminaGrants < int.MaxValue) p.SurvivorBondStaminaGrants++;
                }
            }
            return Yes();
        }

        /// <summary>
        /// Settles a thrown ball for the host. The stage key given must match the current one, so
        /// impacts from a previous stage are refused.
        /// </summary>
        public CommandResult BallImpact(int issuer, int thrower, int target, HuntPropKind kind, Guid identity, string expectedStage, double now)
        {
            now = Clock(now);
            if (!Host(issuer)) return No("host-only");
            if (!CampfireRules.Playing(state) || expectedStage != state.StageKey || !PropRules.Ball(kind)) return No("stale-ball-impact");
            HuntPlayer throwerPlayer = state.Find(thrower), targetPlayer = state.Find(target);
            // The thrower only needs to be connected and on a team; it may have been converted since the throw.
            if (throwerPlayer == null || !throwerPlayer.Connected || throwerPlayer.Team == HuntTeam.None) return No("ball-source-unavailable");
            // A target of zero means the ball hit no player.
            if (target != 0 && (targetPlayer == null || !targetPlayer.Connected || targetPlayer.PendingRevive || targetPlayer.Team == HuntTeam.None)) return No("ball-target-unavailable");
            // Each ball identity is spent once; duplicates are rejected.
            if (!props.Take(state, identity)) return No("ball-already-spent-or-invalid");
            // Only a soil ball hitting a player changes them, and only if the thrower is not
            // awaiting revive and the target is unprotected. Other impacts just spend the
            // identity.
            if (targetPlayer != null && !throwerPlayer.PendingRevive && !state.Protected(targetPlayer.Actor, now) && kind == HuntPropKind.SoilBall) targetPlayer.SoilUntil = now + PropRules.SoilSeconds;
            return Yes();
        }

        /// <summary>
        /// Clamps to between zero and the maximum, so a negative sum stores 0. The version bump and
        /// the authority's record follow every change.
        /// </summary>
        private void SetPetrifyBalance(HuntPlayer p, float amount)
        {
            p.Petrify = Math.Max(0f, Math.Min(HuntRules.PetrifyMaximum, amount));
            p.PetrifyVersion++;
            petrification.Remember(p);
        }

        /// <summary>
        /// A new epoch separates one petrify lifetime from the next, and the authority forgets what
        /// it remembered.
        /// </summary>
        private void ResetPetrify(HuntPlayer p, float amount, bool initialized)
        {
            p.PetrifyEpoch++;
            p.PetrifyVersion++;
            p.Petrify = amount;
            p.PetrifyInitialized = initialized;
            petrification.Reset(p);
        }

        /// <summary>
        /// Adds petrify points and handles the two outcomes, a burst and conversion at the maximum.
        /// </summary>
        private void ApplyPetrify(HuntPlayer target, float amount, HuntPosition position, double now, bool singleGain = true)
        {
            float previous = target.Petrify;
            SetPetrifyBalance(target, target.Petrify + amount);
            // Only a single gain at or above the burst threshold queues a burst. Native
            // observations pass false and queue from their own decision.
            if (singleGain && target.Role == HuntRole.Survivor && target.Petrify - previous >= HuntRules.BurstPetrifyThreshold)
                QueueBurst(target, now);
            // Reaching the maximum turns the player into a false hunter awaiting revive. A player
            // who was already a false hunter also adds to the death curse.
            if (target.Petrify >= HuntRules.PetrifyMaximum)
            {
                if (target.Role == HuntRole.FalseHunter) target.DeathCurseTotal += HuntRules.FalseHunterDeathCurse;
                target.CampProtected = target.SummitProtected = false;
                target.CampProtectionStage = 0;
                EvolutionRules.ClearCards(target);
                target.Role = HuntRole.FalseHunter;
                target.PendingRevive = true;
                target.ReviveVersion++;
                target.PendingBurstAt = target.BurstUntil = 0d;
                // The player is revived above where they were petrified, offset by ReviveHeight.
                target.RevivePosition = position.Above(HuntRules.ReviveHeight);
                target.LoadoutVersion++;
            }
        }

        /// <summary>
        /// Never reschedules: a burst already queued, or still active, blocks a new one.
        /// </summary>
        private static void QueueBurst(HuntPlayer target, double now)
        {
            if (!target.PendingRevive && target.Role == HuntRole.Survivor && now >= target.BurstUntil && target.PendingBurstAt == 0)
                target.PendingBurstAt = now + HuntRules.BurstDelaySeconds;
        }

        /// <summary>
        /// Clears the queue and protects the player for ProtectionSeconds from the given time.
        /// </summary>
        private void StartBurst(HuntPlayer target, double now)
        {
            target.PendingBurstAt = 0;
            target.BurstUntil = now + HuntRules.ProtectionSeconds;
            CombatSoundRules.Emit(state, target, HuntSoundKind.SurvivorBurst, now);
        }

        /// <summary>Applies native petrification points to a survivor.</summary>
        public CommandResult NativePetrify(int issuer, int targetActor, float points, double now)
        {
            // Host only. Rejected in flow-only mode and outside the Active and HunterDelay phases.
            now = Clock(now);
            if (!Host(issuer)) return No("host-only");
            if (state.FlowOnly) return No("flow-test-no-combat");
            if (state.Phase != HuntPhase.Active && state.Phase != HuntPhase.HunterDelay) return No("not-playing");
            HuntPlayer target = state.Find(targetActor);
            if (target == null || !target.Connected || !target.Loaded || target.Role != HuntRole.Survivor || target.PendingRevive || state.Protected(target.Actor, now) ||
                points <= 0f || float.IsNaN(points) || float.IsInfinity(points)) return No("status-rejected");
            HuntPosition position;
            if (!world.TryGetPosition(targetActor, out position) || !position.IsFinite) return No("position-unavailable");
            ApplyPetrify(target, points, position, now, true);
            return Yes();
        }

        /// <summary>
        /// Completes a pending revive for the host. Run and token must match the current run and
        /// the player's ReviveVersion.
        /// </summary>
        public CommandResult ConfirmRevive(int issuer, int actor, int run, int token, double now)
        {
            Clock(now);
            if (!Host(issuer)) return No("host-only");
            HuntPlayer p = state.Find(actor);
            // A token from a cancelled revive or an earlier run fails here.
            if (run != state.Run || p == null || !p.PendingRevive || p.ReviveVersion != token) return No("stale-revive");
            p.PendingRevive = false;
            // The player remains a false hunter, with a fresh, initialized petrify balance.
            ResetPetrify(p, 0f, true);
            return Yes();
        }

        /// <summary>
        /// Handles a native death. It turns any active participant into a false hunter awaiting
        /// revive, the same way a full petrify does.
        /// </summary>
        public CommandResult NativeDeath(int issuer, int actor, double now)
        {
            Clock(now);
            if (!Host(issuer)) return No("host-only");
            if (state.FlowOnly) return No("flow-test-no-combat");
            if (state.Phase != HuntPhase.Active && state.Phase != HuntPhase.HunterDelay) return No("not-playing");
            HuntPlayer p = state.Find(actor);
            if (p == null || !p.Connected || ((p.Role != HuntRole.Survivor && p.Role != HuntRole.Hunter && p.Role != HuntRole.FalseHunter) || p.PendingRevive)) return No("not-participant-or-already-converting");
            HuntPosition position;
            // Both the death position and the revive point above it must be finite.
            if (!world.TryGetPosition(actor, out position) || !position.IsFinite || !position.Above(HuntRules.ReviveHeight).IsFinite) return No("position-unavailable");
            if (p.Role == HuntRole.FalseHunter) p.DeathCurseTotal += HuntRules.FalseHunterDeathCurse;
            p.CampProtected = p.SummitProtected = false;
            p.CampProtectionStage = 0;
            EvolutionRules.ClearCards(p);
            p.Role = HuntRole.FalseHunter;
            p.PendingRevive = true;
            p.PendingBurstAt = p.BurstUntil = 0;
            p.ReviveVersion++;
            p.RevivePosition = position.Above(HuntRules.ReviveHeight);
            p.LoadoutVersion++;
            return Yes();
        }

        /// <summary>
        /// Handles a death while still waiting for a revive. It is also accepted in AwaitingVote,
        /// where revives may still be pending after a stage cleared.
        /// </summary>
        public CommandResult NativeReviveDeath(int issuer, int actor, int run, int token, double now)
        {
            Clock(now);
            if (!Host(issuer)) return No("host-only");
            if (state.FlowOnly) return No("flow-test-no-combat");
            if (state.Phase != HuntPhase.Active && state.Phase != HuntPhase.HunterDelay && state.Phase != HuntPhase.AwaitingVote) return No("not-playing");
            HuntPlayer p = state.Find(actor);
            if (run != state.Run || p == null || !p.Connected || !p.PendingRevive || p.ReviveVersion != token) return No("stale-revive");
            HuntPosition position;
            if (!world.TryGetPosition(actor, out position) || !position.IsFinite || !position.Above(HuntRules.ReviveHeight).IsFinite) return No("position-unavailable");
            // The curse is added here every time, whatever the role.
            p.DeathCurseTotal += HuntRules.FalseHunterDeathCurse;
            ResetPetrify(p, 0f, true);
            // The used token stops matching, so the next confirmation needs the new ReviveVersion.
            p.ReviveVersion++;
            p.RevivePosition = position.Above(HuntRules.ReviveHeight);
            p.LoadoutVersion++;
            return Yes();
        }

        /// <summary>Turns a false hunter back into a survivor.</summary>
        public CommandResult ConvertFalseHunter(int issuer, int actor, double now)
        {
            // Host only, and only for an enabled match outside flow-only mode.
            now = Clock(now);
            if (!Host(issuer)) return No("host-only");
            if (!state.Enabled || state.FlowOnly) return No("full-mode-only");
            if (state.Phase != HuntPhase.Active && state.Phase != HuntPhase.HunterDelay) return No("not-playing");
            HuntPlayer p = state.Find(actor);
            // The player must be a connected, loaded false hunter not awaiting revive.
            if (p == null || !p.Connected || !p.Loaded || p.PendingRevive || p.Role != HuntRole.FalseHunter) return No("not-false-hunter");
            EvolutionRules.ClearCards(p);
            p.Role = HuntRole.Survivor;
            ResetPetrify(p, 0f, true);
            p.PendingRevive = false;
            p.LoadoutVersion++;
            state.Revision++;
            return Yes();
        }

        /// <summary>Applies a native petrification report for an authenticated player.</summary>
        public CommandResult ObserveNativePetrify(int issuer, int authenticatedActor, HuntPetrifyReport report, double now)
        {
            // Accepts native status reports only while a match is under way in full mode.
            now = Clock(now);
            if (!Host(issuer)) return No("host-only");
            if (state.FlowOnly || !state.Enabled || state.Phase == HuntPhase.Lobby ||
                state.Phase == HuntPhase.Suspended || state.Phase == HuntPhase.Finished)
                return No("native-status-inactive");
            HuntPlayer p = state.Find(authenticatedActor);
            // Reports that are null or outside the current scope are refused before any position
            // lookup.
            if (p == null || !p.Connected || report == null || !report.InScope(state)) return No("stale-native-status");
            HuntPosition position = default(HuntPosition);
            // Baseline reports carry no hit, so they need no position.
            if (!report.Baseline)
            {
                if (!world.TryGetPosition(authenticatedActor, out position) || !position.IsFinite) return No("position-unavailable");
            }
            // A null decision means the authority refused the report; protected players are
            // checked there too.
            PetrifyDecision decision = petrification.Observe(p, report, state.Protected(p.Actor, now));
            if (decision == null) return No("native-status-proof-rejected");
            // Acknowledges the report sequence only after the authority has accepted it.
            p.PetrifyNativeAck = report.Sequence;
            // A baseline takes the reported balance as is and restarts the authority from it, with
            // no burst or conversion.
            if (decision.Baseline)
            {
                p.PetrifyInitialized = true;
                SetPetrifyBalance(p, report.After);
                petrification.Reset(p);
            }
            else if (decision.Delta > 0 && p.Team != HuntTeam.None)
            {
                // A burst flagged by the decision is queued before the gain, which itself does not
                // queue one.
                if (decision.Burst && p.Role == HuntRole.Survivor) QueueBurst(p, now);
                ApplyPetrify(p, decision.Delta, position, now, false);
            }
            else if (decision.Delta != 0)
            {
                // Decreases, or any change for a player with no team, only adjust the balance and
                // never convert.
                SetPetrifyBalance(p, p.Petrify + decision.Delta);
            }
            return Yes();
        }

        /// <summary>
        /// Host only, and only while enabled; from any phase it returns to Lobby.
        /// </summary>
        public CommandResult ReturnToLobby(int issuer, double now)
        {
            Clock(now);
            if (!Host(issuer) || !state.Enabled) return No("host-only-or-disabled");
            state.Phase = HuntPhase.Lobby;
            // Clearing the stage key makes stage-checked events fail until BeginExpedition sets a
            // new one.
            state.StageKey = "";
            state.Votes.Clear(); state.EligibleVoters.Clear();
            state.HuntersReleaseAt = state.VoteClosesAt = state.ResultClosesAt = 0;
            foreach (HuntPlayer p in state.Players) ResetPlayer(p, true, true);
            EvolutionRules.Reset(state, true);
            return Yes();
        }

        public CommandResult EnterSafeCamp(int issuer, int actor, double distance, bool isLit, string stageKey, double now)
        {
            // Forwards with a default camp position.
            return EnterSafeCamp(issuer, actor, distance, isLit, stageKey, default(HuntPosition), now);
        }

        public CommandResult EnterSafeCamp(int issuer, int actor, double distance, bool isLit, string stageKey, HuntPosition campPosition, double now)
        {
            Clock(now);
            if (!Host(issuer)) return No("host-only");
            if (state.FlowOnly) return No("flow-test-no-camp-protection");
            if ((state.Phase != HuntPhase.Active && state.Phase != HuntPhase.HunterDelay) || stageKey != state.StageKey) return No("wrong-stage");
            HuntPlayer p = state.Find(actor);
            // Refused if protection is already held for this stage, if the camp is lit, or if the
            // distance is not between 0 and SafeCampDistance.
            if (p == null || !p.Connected || p.PendingRevive || p.Team == HuntTeam.None || (p.CampProtected && p.CampProtectionStage >= state.Stage) ||
                isLit || !campPosition.IsFinite || double.IsNaN(distance) || distance < 0.0 || distance > HuntRules.SafeCampDistance) return No("not-safe-camp");
            p.CampProtected = true;
            // Protection is tied to the stage. Tick's hunter release clears protection from
            // earlier stages.
            p.CampProtectionStage = state.Stage;
            p.CampProtectionPosition = campPosition;
            EvolutionRules.Camp(state, p);
            return Yes();
        }

        public CommandResult LeaveSafeCamp(int issuer, int actor, HuntPosition position, string stageKey, double now)
        {
            Clock(now);
            if (!Host(issuer)) return No("host-only");
            // The stage key must match and play must be under way; the position test is left to
            // CampfireRules.
            if (!CampfireRules.Playing(state) || stageKey != state.StageKey) return No("wrong-stage");
            HuntPlayer p = state.Find(actor);
            if (!CampfireRules.OutsideProtection(p, position)) return No("inside-camp-protection");
            p.CampProtected = false;
            p.CampProtectionStage = 0;
            return Yes();
        }

        public CommandResult EvolutionOpened(int issuer, int actor, int view, EvolutionSource? special, string expectedStage, double now)
        {
            Clock(now);
            // Each evolution object can be opened once per stage, because AdvanceStage clears the
            // opened set.
            if (!Host(issuer) || expectedStage != state.StageKey) return No("host-only-or-stale-evolution");
            if (!EvolutionRules.Open(state, actor, view, special)) return No("evolution-object-already-used");
            return Yes();
        }

        // Each stage identity is scored at most once, so a late duplicate request cannot add another point.
        private void ScoreCurrentStage()
        {
            // The stage point goes to survivors while any survivor remains, and otherwise to
            // hunters.
            ScoreCurrentStage(state.SurvivorCount > 0 ? HuntTeam.Survivors : HuntTeam.Hunters);
        }

        private void ScoreCurrentStage(HuntTeam pointWinner)
        {
            // The key joins run, stage number and key; run 2, stage 3, key B gives 2:3:B.
            string key = state.Run + ":" + state.Stage + ":" + state.StageKey;
            if (!completedStages.Add(key)) return;
            if (pointWinner == HuntTeam.Survivors) state.SurvivorScore++; else state.HunterScore++;
        }

        public CommandResult EnterSummit(int issuer, int actor, bool nativeAtPeak, string expectedStage, double now)
        {
            Clock(now);
            if (!Host(issuer)) return No("host-only");
            // The stage key must match, and SummitRules decides who may enter.
            if (expectedStage != state.StageKey || !SummitRules.CanEnter(state, actor, nativeAtPeak)) return No("not-summit-survivor");
            state.Find(actor).SummitProtected = true;
            return Yes();
        }

        public CommandResult AdvanceStage(int issuer, string expectedCurrent, string nextStage, double now)
        {
            now = Clock(now);
            if (!Host(issuer)) return No("host-only");
            // Only during play, only from the expected current stage, and only to a different,
            // valid key.
            if ((state.Phase != HuntPhase.Active && state.Phase != HuntPhase.HunterDelay) || expectedCurrent != state.StageKey || !ValidStage(nextStage) || nextStage == state.StageKey)
                return No("stale-stage-event");
            if (visitedStages.Contains(nextStage)) return No("stage-already-completed");
            visitedStages.Add(nextStage);
            state.EvolutionOpened.Clear();
            foreach (HuntPlayer p in state.Players)
            {
                p.SummitProtected = false;
                ResetAura(p, true);
            }
            // Read before scoring, so the stage point and the choice of branch below agree.
            bool huntersCleared = state.SurvivorCount == 0;
            ScoreCurrentStage();
            state.Stage++;
            state.StageKey = nextStage;
            state.BackpackVoteId = 0;
            // Queued bursts do not carry over into the next stage.
            foreach (HuntPlayer p in state.Players) p.PendingBurstAt = 0;
            if (huntersCleared)
            {
                EvolutionRules.Reset(state, false);
                // No survivor is left: a new round starts with a fresh vote.
                state.Round++;
                state.Phase = HuntPhase.AwaitingVote;
                state.Votes.Clear();
                state.EligibleVoters.Clear();
                // Pending revives are not cancelled here, and OpenVote waits for them, so players
                // still converting hold up the next vote.
                foreach (HuntPlayer p in state.Players) ResetPlayer(p, true, false);
            }
            else
            {
                // Survivors remain, so play continues with a new head start for them.
                state.Phase = HuntPhase.HunterDelay;
                state.HuntersReleaseAt = now + HuntRules.HunterDelaySeconds;
            }
            return Yes();
        }

        /// <summary>Scores the final stage for the flare's team and finishes the match; the result shows for 30 seconds.</summary>
        public CommandResult FinishByFlare(int issuer, FlareIgnition ignition, string expectedStage, double now)
        {
            // Times the result screen from now.
            return FinishByFlare(issuer, ignition, expectedStage, now, now);
        }

        /// <summary>Like the shorter overload, but times the result screen from the native summon time.</summary>
        public CommandResult FinishByFlare(int issuer, FlareIgnition ignition, string expectedStage, double now, double summonedAt)
        {
            Clock(now);
            if (!Host(issuer)) return No("host-only");
            if (state.FlowOnly) return No("flow-test-no-finale");
            // The summon time must be finite and lie between 0 and now.
            if (double.IsNaN(summonedAt) || double.IsInfinity(summonedAt) || summonedAt < 0.0 || summonedAt > now) return No("invalid-native-summon-time");
            if ((state.Phase != HuntPhase.Active && state.Phase != HuntPhase.HunterDelay) || expectedStage != state.StageKey) return No("stale-finale");
            HuntPlayer igniter = ignition == null ? null : state.Find(ignition.Actor);
            // The flare must belong to this round, its igniter must be connected, and its team
            // must be hunters or survivors.
            if (ignition == null || !ignition.InRound(state) || igniter == null || !igniter.Connected || (ignition.Team != HuntTeam.Hunters && ignition.Team != HuntTeam.Survivors)) return No("unknown-flare-owner");
            // With no survivor left the hunters take the point; otherwise the igniter's team does.
            HuntTeam stagePoint = state.SurvivorCount == 0 ? HuntTeam.Hunters : ignition.Team;
            ScoreCurrentStage(stagePoint);
            // The higher score wins, and a tie leaves Winner as None; hunters 2 against survivors
            // 2 gives None.
            state.Winner = state.HunterScore == state.SurvivorScore ? HuntTeam.None : (state.HunterScore > state.SurvivorScore ? HuntTeam.Hunters : HuntTeam.Survivors);
            // A summon at 100 closes the result at 100 plus ResultDisplaySeconds.
            state.ResultClosesAt = summonedAt + HuntRules.ResultDisplaySeconds;
            state.Phase = HuntPhase.Finished;
            return Yes();
        }
    }
}
