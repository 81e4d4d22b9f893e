/*
 * Builds one player's HUD state from a hunt snapshot. Read fills a HuntHudView with weapon,
 * cooldown, aura and debuff values for a given time, and Identity returns a bracketed role label.
 * Both return an empty result unless a match is playing and the player is connected, not pending
 * revive and on a team.
 */
using System;

namespace HuntMod.Core;

public struct HuntHudView
{
    public bool Knife, Dart, Slowed, ClimbCost, HunterAura, SurvivorAura;
    public double CooldownRemaining, KnifeCooldownRemaining;
    public float CooldownFraction, KnifeCooldownFraction, HunterAuraProgress, SurvivorAuraProgress;
    /// <summary>
    /// Progress fills as the cooldown drains, e.g. a fraction of 0.25 gives 0.75.
    /// </summary>
    public float KnifeProgress { get { return 1f - KnifeCooldownFraction; } }
    public string KnifeText
    {
        // The negated test also treats NaN as ready and shows the label. Otherwise it shows whole
        // seconds rounded up, e.g. 2.1 shows "3s".
        get { return !(KnifeCooldownRemaining > 0d)
            ? "猎刀"
            : Math.Ceiling(KnifeCooldownRemaining) + "s"; }
    }
    public float DartProgress { get { return 1f - CooldownFraction; } }
    public string DartText
    {
        get { return !(CooldownRemaining > 0d)
            ? "吹箭"
            : Math.Ceiling(CooldownRemaining) + "s"; }
    }
}

public static class HuntHudPresentation
{
    public static HuntHudView Read(HuntSnapshot s, int actor, double now, bool nativeOwnerAvailable)
    {
        var view = new HuntHudView();
        if (!nativeOwnerAvailable || !CampfireRules.Playing(s) || double.IsNaN(now) || double.IsInfinity(now) || now < 0d)
        {
            return view;
        }
        var player = s.Find(actor);
        if (player == null || !player.Connected || player.PendingRevive || player.Team == HuntTeam.None)
        {
            return view;
        }
        view.Dart = player.WantsDart;
        view.Knife = player.WantsKnife;
        if (view.Knife)
        {
            // Remaining time is clamped between zero and the full cooldown, so the fraction
            // normally lies in 0..1.
            view.KnifeCooldownRemaining = Math.Max(0d, Math.Min(HuntRules.KnifeCooldownSeconds, player.KnifeReadyAt - now));
            view.KnifeCooldownFraction = (float)(view.KnifeCooldownRemaining / HuntRules.KnifeCooldownSeconds);
        }
        view.HunterAura = player.Team == HuntTeam.Hunters;
        view.SurvivorAura = player.Role == HuntRole.Survivor;
        // Layer counts are divided by 2 and 3, e.g. one active hunter layer gives 0.5.
        view.HunterAuraProgress = player.ActiveHunterAllianceLayers(now) / 2f;
        view.SurvivorAuraProgress = player.ActiveSurvivorBondLayers(now) / 3f;
        if (view.Dart)
        {
            double remaining = player.DartReadyAt - now;
            // A non-finite difference leaves the remaining time at zero, so the dart shows as
            // ready.
            if (!double.IsNaN(remaining) && !double.IsInfinity(remaining))
            {
                view.CooldownRemaining = Math.Max(0d, Math.Min(HuntRules.DartCooldownSeconds, remaining));
            }
            view.CooldownFraction = (float)(view.CooldownRemaining / HuntRules.DartCooldownSeconds);
        }
        // Both effects are multipliers: walking below 1 means slowed, and a climbing cost above 1
        // means a climb penalty.
        view.Slowed = LocalCombatEffects.Walking(s, actor, now) < 1f;
        view.ClimbCost = LocalCombatEffects.ClimbingCost(s, actor, now) > 1f;
        return view;
    }

    public static string Identity(HuntSnapshot s, int actor)
    {
        var player = s == null ? null : s.Find(actor);
        if (!CampfireRules.Playing(s) || player == null || !player.Connected ||
            player.PendingRevive ||
            player.Team == HuntTeam.None)
        {
            // An empty string hides the role label outside a match and for players with no
            // team.
            return "";
        }
        return "【" + HuntText.Role(player.Role) + "】";
    }
}
