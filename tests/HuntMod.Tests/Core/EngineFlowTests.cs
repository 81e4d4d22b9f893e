/*
 * Drives HuntEngine through its whole match flow and checks both outcomes and refusal codes:
 * enabling, beginning an expedition, voting and role assignment, hunter release and knife hits,
 * safe camps and summits, stage advances, flare finishes, handover to a new host, and the
 * FlowLifecycle decision table. FakeWorld accepts every combat check, so results depend only on
 * the engine's rules and clock. The Match helpers create engines at fixed times, so later expected
 * times follow from them: Playing closes its vote at t=3, which puts the hunter release at 33.
 * Each test builds a fresh engine and then changes it step by step, so the order of assertions
 * within a test matters.
 */
using System;
using System.Linq;
using HuntMod.Core;
using Xunit;
using static HuntMod.Tests.Core.Match;
using F = HuntMod.Core.FlowTransition;
using K = HuntMod.Core.CommandKind;
using P = HuntMod.Core.HuntPhase;

namespace HuntMod.Tests.Core;

// Accepts every attack, hits the reported target, places actor n at (n, 0, 0).
sealed class FakeWorld : ICombatWorld
{
    public bool ValidateAttack(int attacker, int target, HuntWeapon weapon, out string reason) { reason = null; return true; }
    public bool ValidateDartShot(int attacker, int reported, out int actual, out string reason) { actual = reported; reason = null; return true; }
    public bool TryGetPosition(int actor, out HuntPosition p) { p = new HuntPosition(actor, 0, 0); return true; }
}

// Drives HuntEngine as host actor 1, the way HuntPlugin and HuntApi do.
static class Match
{
    public const int H = 1;

    // Enabled lobby with players 1..count, connected and loaded.
    public static HuntEngine Lobby(int count)
    {
        var e = new HuntEngine(H, new HuntRules(), new FakeWorld(), 7);
        // The host is also player 1, so Lobby(n) holds n players including the host.
        for (int a = 1; a <= count; a++) Assert.True(e.UpsertPlayer(H, a, "p" + a, true, true, 0).Accepted);
        Assert.True(e.SetEnabled(H, true, 0).Accepted);
        return e;
    }

    /// <summary>
    /// Copies session, term, run, round, stage and vote id from the snapshot at call time, so the
    /// command passes the freshness checks; a command built before a stage advance or host change
    /// goes stale, which the later tests rely on.
    /// </summary>
    public static HuntCommand Cmd(HuntEngine e, K kind, long seq, bool agree = false, int target = 0)
    {
        var s = e.Snapshot;
        return new HuntCommand { Session = s.Session, AuthorityTerm = s.AuthorityTerm, Run = s.Run, Round = s.Round, Stage = s.Stage,
            VoteId = s.VoteId, Sequence = seq, Kind = kind, Agree = agree, TargetActor = target };
    }

    // Stage "r:0"; at t=3 every player votes, only volunteers agree; hunters are released at 33.
    public static HuntEngine Playing(int count, params int[] volunteers)
    {
        var e = Lobby(count);
        Assert.True(e.BeginExpedition(H, "r:0", 1).Accepted);
        Assert.True(e.OpenVote(H, 2).Accepted);
        // Every eligible voter votes at t=3, so the vote closes without a Tick and the phase is
        // already HunterDelay; the release time is then 3 + 30 = 33.
        for (int a = 1; a <= count; a++) Assert.True(e.Execute(a, Cmd(e, K.Vote, 1, volunteers.Contains(a)), 3).Accepted);
        Assert.Equal(P.HunterDelay, e.Phase);
        return e;
    }

    /// <summary>
    /// Takes a fresh snapshot on every call, so the value read reflects the engine's state at that
    /// moment.
    /// </summary>
    public static HuntPlayer Of(this HuntEngine e, int actor) => e.Snapshot.Find(actor);
}

public class EngineFlowTests
{
    [Fact]
    public void Enable_and_begin_refusals()
    {
        var e = new HuntEngine(H, new HuntRules(), new FakeWorld(), 1);
        Assert.Equal("wrong-phase", e.BeginExpedition(H, "r:0", 0).Code);
        Assert.Equal("host-only", e.SetEnabled(2, true, 0).Code);
        Assert.True(e.SetEnabled(H, true, 0).Accepted);
        Assert.Equal(P.Lobby, e.Phase);
        Assert.Equal("unchanged", e.SetEnabled(H, true, 0).Code);
        // Refused calls must leave Revision unchanged.
        long revision = e.Revision;
        // The keys are whitespace only, one containing a line break, and one of 65 characters.
        foreach (var bad in new[] { " ", "r\n0", new string('k', 65) })
            Assert.Equal("stage-key-required-or-too-long", e.BeginExpedition(H, bad, 0).Code);
        Assert.Equal(revision, e.Revision);
        Assert.True(e.BeginExpedition(H, "r:0", 0).Accepted);
        var s = e.Snapshot;
        // A begin starts run, round and stage at 1.
        Assert.Equal((P.AwaitingVote, 1, 1, 1, "r:0"), (s.Phase, s.Run, s.Round, s.Stage, s.StageKey));
        Assert.Equal("wrong-phase", e.BeginExpedition(H, "r:0", 0).Code);
        Assert.Throws<ArgumentOutOfRangeException>(() => e.Tick(double.NaN));
    }

    [Fact]
    public void Open_vote_needs_host_phase_and_loaded_peers()
    {
        var e = Lobby(3);
        Assert.Equal("wrong-phase", e.OpenVote(H, 0).Code);
        e.BeginExpedition(H, "r:0", 0);
        // A connected player who is not loaded blocks the vote.
        e.UpsertPlayer(H, 3, "p3", true, false, 0);
        Assert.Equal("waiting-for-loaded-peers", e.OpenVote(H, 0).Code);
        // Once player 3 is disconnected it no longer blocks the vote, and it drops out of the
        // eligible voters.
        e.UpsertPlayer(H, 3, "p3", false, false, 0);
        Assert.Equal("host-only", e.Execute(2, Cmd(e, K.OpenVote, 1), 0).Code);
        Assert.True(e.Execute(H, Cmd(e, K.OpenVote, 1), 5).Accepted);
        var s = e.Snapshot;
        Assert.Equal(P.Voting, s.Phase);
        Assert.Equal(new[] { 1, 2 }, s.EligibleVoters);
        // A vote opened at 5 closes at 25, a 20-second window.
        Assert.Equal(25, s.VoteClosesAt);
    }

    [Fact]
    public void Command_refusals()
    {
        var e = Lobby(2);
        e.BeginExpedition(H, "r:0", 0);
        e.OpenVote(H, 0);
        // A round mismatch makes the command stale even though every other field is current.
        var stale = Cmd(e, K.Vote, 1); stale.Round = 2;
        var oldVote = Cmd(e, K.Vote, 1); oldVote.VoteId--;
        // The checks below run in this order: null, freshness, known peer, positive sequence, and
        // then the vote id.
        Assert.Equal("empty-command", e.Execute(H, null, 1).Code);
        Assert.Equal("stale-session-or-stage", e.Execute(H, stale, 1).Code);
        // Actor 9 was never added by UpsertPlayer.
        Assert.Equal("unknown-or-unready-peer", e.Execute(9, Cmd(e, K.Vote, 1), 1).Code);
        Assert.Equal("bad-sequence", e.Execute(H, Cmd(e, K.Vote, 0), 1).Code);
        Assert.Equal("vote-closed-or-ineligible", e.Execute(H, oldVote, 1).Code);
        // The refused command still used up sequence 1.
        var replay = e.Execute(H, Cmd(e, K.Vote, 1, true), 1);
        Assert.Equal(("already-processed", true), (replay.Code, replay.Duplicate));
        // Sequence 2 is refused because the match is not playing yet, so the next vote uses
        // sequence 3.
        Assert.Equal("not-playing", e.Execute(H, Cmd(e, K.KnifeHit, 2, target: 2), 1).Code);
        Assert.True(e.Execute(H, Cmd(e, K.Vote, 3, true), 1).Accepted);
        // Player 2 has not voted, so the vote stays open.
        Assert.Equal(P.Voting, e.Phase);
        // The vote opened at 0 and its 20-second window has run out at t=20, even though Tick was
        // never called.
        Assert.Equal("vote-closed-or-ineligible", e.Execute(2, Cmd(e, K.Vote, 1), 20).Code);
    }

    [Fact]
    public void Six_voters_give_two_hunters_from_volunteers()
    {
        var e = Playing(6, 2, 5);
        var s = e.Snapshot;
        // With six voters, exactly two hunters are drawn, and both are the volunteers (players 2
        // and 5).
        Assert.Equal(new[] { HuntRole.Survivor, HuntRole.Hunter, HuntRole.Survivor, HuntRole.Survivor, HuntRole.Hunter, HuntRole.Survivor },
            s.Players.Select(p => p.Role));
        Assert.Equal((33d, s.VoteId), (s.HuntersReleaseAt, s.BackpackVoteId));
        // A player who joins after roles are assigned becomes a spectator.
        Assert.True(e.UpsertPlayer(H, 7, "late", true, true, 4).Accepted);
        Assert.Equal(HuntRole.Spectator, e.Of(7).Role);
    }

    [Fact]
    public void Vote_timeout_takes_a_dissenter_and_unready_voter_watches()
    {
        var e = Lobby(5);
        e.BeginExpedition(H, "r:0", 0);
        e.OpenVote(H, 0);
        for (int a = 1; a <= 3; a++) e.Execute(a, Cmd(e, K.Vote, 1), 1);
        // Player 5 is unloaded after the vote opened and is shown below to end as a spectator.
        e.UpsertPlayer(H, 5, "p5", true, false, 2);
        e.Tick(19.9);
        Assert.Equal(P.Voting, e.Phase);
        e.Tick(20);
        var roles = e.Snapshot.Players.Select(p => p.Role).ToList();
        Assert.Equal(P.HunterDelay, e.Phase);
        // Nobody agreed, so the single hunter comes from the dissenters; player 4, who never
        // voted, still gets a role.
        Assert.Equal(1, roles.Take(4).Count(r => r == HuntRole.Hunter));
        Assert.Equal(3, roles.Take(4).Count(r => r == HuntRole.Survivor));
        Assert.Equal(HuntRole.Spectator, roles[4]);
    }

    [Fact]
    public void Hunters_locked_until_release_then_knife_with_cooldown()
    {
        var e = Playing(2, 2);
        // A hunter cannot knife during HunterDelay.
        Assert.Equal("attacker-locked-or-wrong-team", e.Execute(2, Cmd(e, K.KnifeHit, 2, target: 1), 10).Code);
        e.Tick(32.9);
        Assert.Equal(P.HunterDelay, e.Phase);
        e.Tick(33);
        Assert.Equal(P.Active, e.Phase);
        // A survivor cannot knife at all.
        Assert.Equal("attacker-locked-or-wrong-team", e.Execute(1, Cmd(e, K.KnifeHit, 2, target: 2), 33).Code);
        Assert.True(e.Execute(2, Cmd(e, K.KnifeHit, 3, target: 1), 33).Accepted);
        // The hit adds 40 petrify and schedules a burst one second later, at 34.
        Assert.Equal((40f, 34d), (e.Of(1).Petrify, e.Of(1).PendingBurstAt));
        // 9.9 seconds after the hit, the knife is still cooling down.
        Assert.Equal("no-knife-or-cooldown", e.Execute(2, Cmd(e, K.KnifeHit, 4, target: 1), 42.9).Code);
    }

    [Fact]
    public void Safe_camp_once_per_stage_near_unlit_exit()
    {
        var e = Playing(2, 2);
        var camp = new HuntPosition(100, 0, 0);
        var exit = new CampfireObservation { Available = true, Current = true, Active = true, ViewId = 8, AdvanceToSegment = 1, Position = camp };
        // The offset (4, 0, 3) is sqrt(16 + 9) = 5 from the campfire, which is the distance
        // reported.
        Assert.True(CampfireRules.TryProtection(e.Snapshot, "r", 0, exit, 1, new HuntPosition(104, 0, 3), out double d));
        Assert.Equal(5, d);
        var lit = exit; lit.Lit = true;
        Assert.False(CampfireRules.TryProtection(e.Snapshot, "r", 0, lit, 1, camp, out _));
        // Calls EnterSafeCamp with the camp position at t=4 and returns only the result code.
        string Enter(double distance, bool lit, string stage = "r:0") => e.EnterSafeCamp(H, 1, distance, lit, stage, camp, 4).Code;
        Assert.Equal("wrong-stage", Enter(5, false, "r:9"));
        Assert.Equal("not-safe-camp", Enter(5, true));
        // 10.5 is too far from the camp, while 5 is accepted.
        Assert.Equal("not-safe-camp", Enter(10.5, false));
        Assert.Equal("ok", Enter(5, false));
        // A second entry in the same stage is refused, and TryProtection then reports no
        // protection.
        Assert.Equal("not-safe-camp", Enter(5, false));
        Assert.False(CampfireRules.TryProtection(e.Snapshot, "r", 0, exit, 1, camp, out _));
        // The offset (18, 0, 24) is exactly 30 away, which still counts as inside; 31 away is
        // outside.
        Assert.Equal("inside-camp-protection", e.LeaveSafeCamp(H, 1, new HuntPosition(118, 0, 24), "r:0", 5).Code);
        Assert.True(e.LeaveSafeCamp(H, 1, new HuntPosition(131, 0, 0), "r:0", 5).Accepted);
        Assert.False(e.Of(1).CampProtected);
    }

    [Fact]
    public void Stage_advance_with_survivors()
    {
        var e = Playing(2, 2);
        e.Tick(33);
        e.EnterSafeCamp(H, 1, 5, false, "r:0", new HuntPosition(1, 0, 0), 34);
        // Built before the advance, so it is stale afterwards.
        var old = Cmd(e, K.KnifeHit, 2, target: 1);
        // The from-key must match the current stage, and the to-key must differ from it.
        Assert.Equal("stale-stage-event", e.AdvanceStage(H, "r:9", "r:1", 40).Code);
        Assert.Equal("stale-stage-event", e.AdvanceStage(H, "r:0", "r:0", 40).Code);
        Assert.True(e.AdvanceStage(H, "r:0", "r:1", 40).Accepted);
        var s = e.Snapshot;
        // Player 1 survived, so survivors score; the stage becomes 2, and the next release is 40 +
        // 30 = 70.
        Assert.Equal((P.HunterDelay, 1, 2, "r:1", 1, 0, 70d), (s.Phase, s.Round, s.Stage, s.StageKey, s.SurvivorScore, s.HunterScore, s.HuntersReleaseAt));
        // "r:0" is no longer the current stage.
        Assert.Equal("stage-already-completed", e.AdvanceStage(H, "r:1", "r:0", 41).Code);
        Assert.Equal("stale-session-or-stage", e.Execute(2, old, 41).Code);
        // Camp protection outlasts the advance and ends at the next hunter release.
        Assert.True(e.Of(1).CampProtected);
        e.Tick(70);
        Assert.False(e.Of(1).CampProtected);
    }

    [Fact]
    public void Stage_advance_without_survivors_starts_new_round()
    {
        var e = Playing(2, 2);
        e.Tick(33);
        // Petrifying the only survivor to 100 leaves no survivors.
        Assert.True(e.NativePetrify(H, 1, 100, 34).Accepted);
        Assert.True(e.AdvanceStage(H, "r:0", "r:1", 35).Accepted);
        var s = e.Snapshot;
        // With no survivor at the advance, hunters score, the round goes to 2, the stage resets to
        // 1 and roles are cleared.
        Assert.Equal((P.AwaitingVote, 2, 2, 1, 0), (s.Phase, s.Round, s.Stage, s.HunterScore, s.SurvivorScore));
        Assert.All(s.Players, p => Assert.Equal(HuntRole.None, p.Role));
        Assert.True(s.Find(1).PendingRevive);
        // A pending revive blocks the vote until ConfirmRevive is called with the current run and
        // ReviveVersion.
        Assert.Equal("waiting-for-loaded-peers", e.OpenVote(H, 36).Code);
        Assert.True(e.ConfirmRevive(H, 1, s.Run, s.Find(1).ReviveVersion, 36).Accepted);
        Assert.True(e.OpenVote(H, 36).Accepted);
    }

    [Fact]
    public void Summit_protects_survivor_once()
    {
        var e = Playing(2, 2);
        // Refused for a hunter, for a false flag and for the wrong stage key; a survivor is
        // accepted only once.
        Assert.Equal("not-summit-survivor", e.EnterSummit(H, 2, true, "r:0", 4).Code);
        Assert.Equal("not-summit-survivor", e.EnterSummit(H, 1, false, "r:0", 4).Code);
        Assert.Equal("not-summit-survivor", e.EnterSummit(H, 1, true, "r:1", 4).Code);
        Assert.True(e.EnterSummit(H, 1, true, "r:0", 4).Accepted);
        Assert.Equal("not-summit-survivor", e.EnterSummit(H, 1, true, "r:0", 5).Code);
        e.Tick(33);
        Assert.True(e.Execute(2, Cmd(e, K.KnifeHit, 2, target: 1), 33).Accepted);
        // A survivor at the summit takes no petrify from the knife.
        Assert.Equal(0f, e.Of(1).Petrify);
    }

    [Fact]
    public void Flare_through_ledger_finishes_in_a_draw()
    {
        var e = Playing(3, 3);
        e.Tick(33);
        // The advance gives survivors their point, and the Tick at 64 releases hunters (34 + 30).
        e.AdvanceStage(H, "r:0", "r:1", 34);
        e.Tick(64);
        var s = e.Snapshot;
        var id = Guid.NewGuid();
        // Builds a flare signal tied to this snapshot's session, term, run, round and stage.
        HuntFlareSignal Sig(FlareSignalKind kind, long seq) => new HuntFlareSignal { Session = s.Session, AuthorityTerm = s.AuthorityTerm,
            Run = s.Run, Round = s.Round, Stage = s.Stage, ViewId = 50, Identity = id, Sequence = seq, RequestId = 1, Kind = kind };
        var flare = new NativeFlareBinding { Valid = true, Identity = id, ViewId = 50, HolderActor = 3, OwnerActor = 3 };
        var ledger = new FlareIgnitionLedger();
        // The ledger needs Authorize, then Complete, then ObserveLit before Find returns an
        // ignition; the holder, player 3, is a hunter, so the ignition is credited to hunters.
        Assert.True(ledger.Authorize(3, Sig(FlareSignalKind.Request, 1), s, flare, 65));
        Assert.True(ledger.Complete(3, Sig(FlareSignalKind.Completed, 2), s, 66));
        Assert.True(ledger.ObserveLit(s, id, true, 66));
        var ignition = ledger.Find(s, id);
        Assert.Equal(HuntTeam.Hunters, ignition.Team);

        // With the numbers 70 and 71 the finish is refused, while 70 and 68 is accepted.
        Assert.Equal("invalid-native-summon-time", e.FinishByFlare(H, ignition, "r:1", 70, 71).Code);
        Assert.Equal("stale-finale", e.FinishByFlare(H, ignition, "r:0", 70, 68).Code);
        Assert.Equal("unknown-flare-owner", e.FinishByFlare(H, null, "r:1", 70, 68).Code);
        Assert.True(e.FinishByFlare(H, ignition, "r:1", 70, 68).Accepted);
        s = e.Snapshot;
        // The hunters' flare point ties the survivors' point from the advance, so there is no
        // winner; the result closes at 98, which is 68 + 30.
        Assert.Equal((P.Finished, 1, 1, HuntTeam.None, 98d), (s.Phase, s.HunterScore, s.SurvivorScore, s.Winner, s.ResultClosesAt));
        // A finished match refuses another finale.
        Assert.Equal("stale-finale", e.FinishByFlare(H, ignition, "r:1", 71, 71).Code);
    }

    [Fact]
    public void Flare_without_survivors_hunters_win_then_rematch()
    {
        var e = Playing(2, 2);
        e.Tick(33);
        // Built directly for the survivors' team, bypassing the ledger.
        var ignition = new FlareIgnition(e.Snapshot, Guid.NewGuid(), 1, HuntTeam.Survivors);
        e.NativePetrify(H, 1, 100, 34);
        // With no survivor left, hunters win even though the flare was a survivors' flare.
        Assert.True(e.FinishByFlare(H, ignition, "r:0", 35).Accepted);
        Assert.Equal((1, HuntTeam.Hunters), (e.Snapshot.HunterScore, e.Snapshot.Winner));
        // A new expedition from Finished starts run 2, resets the scores and clears pending
        // revives.
        Assert.True(e.BeginExpedition(H, "q:0", 36).Accepted);
        var s = e.Snapshot;
        Assert.Equal((P.AwaitingVote, 2, 0, HuntTeam.None), (s.Phase, s.Run, s.HunterScore, s.Winner));
        Assert.False(s.Find(1).PendingRevive);
    }

    [Fact]
    public void New_host_resumes_suspended_with_newer_term_and_returns_to_lobby()
    {
        var e = Playing(2, 2);
        var prior = e.Snapshot;
        var old = Cmd(e, K.KnifeHit, 2, target: 1);
        // A new host 2 rebuilds from the prior snapshot with the term raised by one, which makes
        // commands from the old term stale.
        var m = HuntEngine.SuspendForNewHost(prior, 2, new HuntRules(), new FakeWorld(), 3);
        Assert.Equal((P.Suspended, 2, prior.AuthorityTerm + 1), (m.Phase, m.HostActor, m.Snapshot.AuthorityTerm));
        // The old host no longer counts as host.
        Assert.Equal("host-only-or-disabled", m.ReturnToLobby(H, 4).Code);
        Assert.Equal("stale-session-or-stage", m.Execute(2, old, 4).Code);
        Assert.True(m.ReturnToLobby(2, 4).Accepted);
        var s = m.Snapshot;
        // Returning to the lobby clears the stage key, the release time and all roles.
        Assert.Equal((P.Lobby, "", 0d), (s.Phase, s.StageKey, s.HuntersReleaseAt));
        Assert.All(s.Players, p => Assert.Equal(HuntRole.None, p.Role));
        var idle = new HuntEngine(H, new HuntRules(), new FakeWorld(), 1);
        // A disabled engine refuses both suspending and returning to the lobby, and a handover
        // keeps it disabled.
        Assert.Equal("host-only-or-disabled", idle.Suspend(H, 0).Code);
        Assert.Equal("host-only-or-disabled", idle.ReturnToLobby(H, 0).Code);
        Assert.Equal(P.Disabled, HuntEngine.SuspendForNewHost(idle.Snapshot, 2, new HuntRules(), new FakeWorld(), 1).Phase);
        // Host actor 0 is rejected with an exception rather than a refusal code.
        Assert.Throws<ArgumentException>(() => HuntEngine.SuspendForNewHost(prior, 0, new HuntRules(), new FakeWorld(), 1));
    }

    [Fact]
    public void Flow_lifecycle_transitions()
    {
        // Arguments are the snapshot, airport, ready, run and stage key.
        static F D(HuntSnapshot s, bool airport, bool ready, string run, string key) => FlowLifecycle.Decide(s, airport, ready, run, key);
        var lobby = Lobby(1).Snapshot;
        // From the lobby, a ready client outside the airport begins; the airport or not ready
        // gives None.
        Assert.Equal(F.BeginExpedition, D(lobby, false, true, "r", "r:0"));
        Assert.Equal(F.None, D(lobby, true, true, "r", "r:0"));
        Assert.Equal(F.None, D(lobby, false, false, "r", "r:0"));
        var e = Playing(2, 2);
        var s = e.Snapshot;
        // In play, the airport returns the match to the lobby.
        Assert.Equal(F.ReturnToLobby, D(s, true, false, null, null));
        // A different run restarts, a new key in the same run advances, and the same key does
        // nothing.
        Assert.Equal(F.RestartExpedition, D(s, false, true, "q", "q:0"));
        Assert.Equal(F.AdvanceStage, D(s, false, true, "r", "r:1"));
        Assert.Equal(F.None, D(s, false, true, "r", "r:0"));
        e.Suspend(H, 4);
        // A suspended engine never asks for a transition.
        Assert.Equal(F.None, D(e.Snapshot, true, true, "r", "r:1"));
    }
}
