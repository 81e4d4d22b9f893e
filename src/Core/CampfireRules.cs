/*
 * Decides campfire facts about a hunt snapshot: whether a player has left camp protection, whether
 * an observed campfire is the current stage's exit, and whether a player is close enough to claim
 * protection. CampfireEvidence records the snapshot scope when an unlit exit campfire is seen. It
 * later confirms that the same campfire was lit in that scope, and checks that a following
 * snapshot is the next stage. CampMapTransition holds that evidence and reports whether the game
 * has reached the next segment.
 */
namespace HuntMod.Core;
using System;
public static class CampfireRules {
    public static bool OutsideProtection(HuntPlayer player, HuntPosition position) {
        // Missing, disconnected, reviving or unprotected players, and non-finite positions, give
        // false, so bad data never ends protection.
        if (player == null || !player.Connected || player.PendingRevive || !player.CampProtected || !position.IsFinite || !player.CampProtectionPosition.IsFinite) return false;
        var dx = position.X - player.CampProtectionPosition.X; var dy = position.Y - player.CampProtectionPosition.Y; var dz = position.Z - player.CampProtectionPosition.Z;
        // Compares squared distances to avoid a square root; a player exactly at the exit distance
        // still counts as inside.
        return dx * dx + dy * dy + dz * dz > HuntRules.SafeCampExitDistance * HuntRules.SafeCampExitDistance;
    }
    public static bool Playing(HuntSnapshot state) { return state != null && !state.FlowOnly && (state.Phase == HuntPhase.Active || state.Phase == HuntPhase.HunterDelay); }
    public static bool CurrentExit(HuntSnapshot state, string nativeRun, int segment, CampfireObservation camp) {
        // The stage key must be nativeRun:segment, and the camp must advance to segment+1. For
        // example, run "r" at segment 2 needs key "r:2" and AdvanceToSegment 3. Only segments 0 to
        // 4 pass.
        return Playing(state) && !string.IsNullOrEmpty(nativeRun) && segment >= 0 && segment < 5 && state.StageKey == nativeRun + ":" + segment && camp.Available && camp.Current && camp.Active && camp.ViewId > 0 && camp.Position.IsFinite && camp.AdvanceToSegment == segment + 1;
    }
    public static bool TryProtection(HuntSnapshot state, string nativeRun, int segment, CampfireObservation camp, int actor, HuntPosition position, out double distance) {
        distance = double.PositiveInfinity;
        if (!CurrentExit(state, nativeRun, segment, camp) || camp.Lit || !position.IsFinite) return false;
        var player = state.Find(actor);
        // A player already protected for this stage or a later one cannot claim again.
        if (player == null || !player.Connected || player.PendingRevive || player.Team == HuntTeam.None || player.CampProtected && player.CampProtectionStage >= state.Stage) return false;
        var dx = position.X - camp.Position.X; var dy = position.Y - camp.Position.Y; var dz = position.Z - camp.Position.Z;
        distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        return distance <= HuntRules.SafeCampDistance;
    }
}
public sealed class CampfireEvidence {
    readonly Guid session; readonly int term, run, round, stage;
    public readonly string NativeRun, StageKey, NextStageKey; public readonly int SourceSegment, NextSegment, ViewId;
    CampfireEvidence(HuntSnapshot state, string nativeRun, int segment, CampfireObservation camp) {
        session = state.Session; term = state.AuthorityTerm; run = state.Run; round = state.Round; stage = state.Stage;
        NativeRun = nativeRun; SourceSegment = segment; NextSegment = camp.AdvanceToSegment; ViewId = camp.ViewId; StageKey = state.StageKey; NextStageKey = nativeRun + ":" + NextSegment;
    }
    public static CampfireEvidence Capture(HuntSnapshot state, string nativeRun, int segment, CampfireObservation camp, bool advancesSegment) {
        return advancesSegment && !camp.Lit && CampfireRules.CurrentExit(state, nativeRun, segment, camp) ? new CampfireEvidence(state, nativeRun, segment, camp) : null;
    }
    public bool Complete(HuntSnapshot state, string nativeRun, int nativeSegment, CampfireObservation camp) {
        // Passes only in the captured session, term, run, round, stage and key, with the same
        // campfire view now lit. The game may still report the source segment or may already
        // report the next one.
        return CampfireRules.Playing(state) && state.Session == session && state.AuthorityTerm == term && state.Run == run && state.Round == round && state.Stage == stage && state.StageKey == StageKey && nativeRun == NativeRun
            && (nativeSegment == SourceSegment || nativeSegment == NextSegment) && camp.Available && camp.Active && camp.Lit && camp.ViewId == ViewId && camp.AdvanceToSegment == NextSegment;
    }
    /// <summary>
    /// The result must be the stage right after the captured one, under the next stage key, in the
    /// same session, term and run; the round is not compared.
    /// </summary>
    internal bool ResultScope(HuntSnapshot state) { return state != null && state.Enabled && !state.FlowOnly && state.Phase != HuntPhase.Suspended && state.Session == session && state.AuthorityTerm == term && state.Run == run && state.Stage == stage + 1 && state.StageKey == NextStageKey; }
}
public sealed class CampMapTransition {
    CampfireEvidence pending;
    public bool Expect(CampfireEvidence proof, HuntSnapshot result) { if (proof == null || !proof.ResultScope(result)) return false; pending = proof; return true; }
    public void Clear() { pending = null; }
    public CampMapProgress Observe(HuntSnapshot state, string nativeRun, int nativeSegment, bool revealed) {
        // A snapshot outside the expected result scope, or a different native run, drops the
        // pending transition.
        if (pending == null) return CampMapProgress.None; if (!pending.ResultScope(state) || nativeRun != pending.NativeRun) { Clear(); return CampMapProgress.None; }
        // Still on the source segment, or on the next segment before it is revealed, counts as
        // loading in progress.
        if (nativeSegment == pending.SourceSegment || nativeSegment == pending.NextSegment && !revealed) return CampMapProgress.Waiting;
        if (nativeSegment != pending.NextSegment) return CampMapProgress.Unexpected;
        Clear(); return CampMapProgress.Arrived;
    }
}
