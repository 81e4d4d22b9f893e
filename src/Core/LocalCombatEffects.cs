/*
 * Player is the single gate: it yields a participant only in the Active, HunterDelay or Finished
 * phase, for a finite non-negative time, for a connected player on a team, and after the finish
 * only for a summit-protected player. Each query calls it and then chooses a result by phase, so
 * after the finish the multipliers fall back to 1 while stone protection follows the summit flag.
 */
using System;
namespace HuntMod.Core {
    // Recomputes local-player-only combat outputs from the hunt phase, stone
    // state and request times at every call. Persisted modifier fields are
    // never overwritten here: without a live player every multiplier query
    // returns the native baseline 1.
    public static class LocalCombatEffects {
        public static HuntPlayer Player(HuntSnapshot s, int actor, double now) {
            if (s == null || s.FlowOnly || (s.Phase != HuntPhase.Active && s.Phase != HuntPhase.HunterDelay && s.Phase != HuntPhase.Finished) ||
                double.IsNaN(now) || double.IsInfinity(now) || now < 0) return null;
            HuntPlayer p = s.Find(actor);
            // Once the match has finished, only summit-protected players still count as live here.
            if (p == null || !p.Connected || p.Team == HuntTeam.None || (s.Phase == HuntPhase.Finished && !p.SummitProtected)) return null;
            return p;
        }
        public static bool BurstProtected(HuntSnapshot s, int actor, double now) {
            HuntPlayer p = Player(s, actor, now);
            // Burst protection ends at the finish even if BurstUntil is still ahead.
            return p != null && s.Phase != HuntPhase.Finished && now < p.BurstUntil;
        }
        public static bool StoneProtected(HuntSnapshot s, int actor, double now) {
            HuntPlayer p = Player(s, actor, now);
            // During play protection comes from the snapshot's Protected check; after the finish
            // from SummitProtected alone.
            return p != null && (s.Phase != HuntPhase.Finished ? s.Protected(actor, now) : p.SummitProtected);
        }
        public static bool DamageProtected(HuntSnapshot s, int actor, double now) {
            return StoneProtected(s, actor, now);
        }
        public static float ProtectionVisualSeconds(HuntSnapshot s, int actor, double now) {
            HuntPlayer p = Player(s, actor, now);
            if (p == null || p.PendingRevive || !CampfireRules.Playing(s)) return 0f;
            // Camp protection has no end time here, so it is shown as a fixed 2 seconds.
            double remaining = p.CampProtected ? 2 : 0;
            if (p.Role == HuntRole.Survivor) remaining = Math.Max(remaining, p.BurstUntil - now);
            // Takes the longest remaining source, e.g. a hunter in the delay phase with release 7
            // s away shows 7 even without camp protection.
            if (p.Team == HuntTeam.Hunters && s.Phase == HuntPhase.HunterDelay) remaining = Math.Max(remaining, s.HuntersReleaseAt - now);
            // Times already in the past would be negative and are clamped to 0.
            return (float)Math.Max(0, remaining);
        }
        public static float Walking(HuntSnapshot s, int actor, double now) {
            HuntPlayer p = Player(s, actor, now);
            // The multiplier applies only while the match is running; after the finish or without
            // a live player walking uses the baseline 1.
            return p != null && s.Phase != HuntPhase.Finished ? p.MoveMultiplier(now) : 1f;
        }
        public static float ClimbingCost(HuntSnapshot s, int actor, double now) {
            HuntPlayer p = Player(s, actor, now);
            return p != null && s.Phase != HuntPhase.Finished ? p.ClimbMultiplier(now) : 1f;
        }
        public static float ClimbingSpeed(HuntSnapshot s, int actor, double now) {
            HuntPlayer p = Player(s, actor, now);
            return p != null && s.Phase != HuntPhase.Finished ? p.ClimbSpeedMultiplier(now) : 1f;
        }
        public static float StaminaRegen(HuntSnapshot s, int actor, double now) {
            HuntPlayer p = Player(s, actor, now);
            return p != null && s.Phase != HuntPhase.Finished ? p.StaminaRegenMultiplier(now) : 1f;
        }
        public static bool IdleClimbInput(float input) {
            // Input counts as idle only when its magnitude is under 0.01; NaN or infinite input is
            // never idle.
            return !float.IsNaN(input) && !float.IsInfinity(input) && Math.Abs(input) < 0.01f;
        }
        public static float IdleClimbingCost(HuntSnapshot s, int actor, double now) {
            HuntPlayer p = Player(s, actor, now);
            // Only a survivor who is not awaiting revival gets the idle climbing multiplier;
            // everyone else pays the baseline 1.
            return p == null || s.Phase == HuntPhase.Finished || p.PendingRevive || p.Role != HuntRole.Survivor ? 1f : HuntRules.SurvivorIdleClimbCostMultiplier;
        }
    }
}
