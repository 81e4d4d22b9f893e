/*
 * Handles evolution offers in a hunt. Players earn queued offers from opening boxes, chests and
 * statues, from reaching a campfire first, or from dealing petrify damage, and answer them oldest
 * first. Open records each object's view id so reopening grants nothing until a new run resets the
 * list. Offer ids come from a counter on the snapshot. EvolutionChoiceVisibility hides the choice
 * whenever the observed offer changes, until Open is called.
 */
namespace HuntMod.Core;
using System;
using System.Globalization;
public sealed class EvolutionOffer { public long Id; public HuntTeam Team; public EvolutionSource Source; public int Choices; public EvolutionOffer Clone() { return (EvolutionOffer)MemberwiseClone(); } }
public static class EvolutionRules {
    public const int MaxPending = 128, MaxObjects = 1024;
    public static bool Playing(HuntSnapshot s) { return s != null && !s.FlowOnly && s.Run > 0 && CampfireRules.Playing(s); }
    public static string SourceName(EvolutionSource source) {
        switch (source) { case EvolutionSource.AncientChest: return "古老宝箱"; case EvolutionSource.ScoutStatue: return "童军雕像"; case EvolutionSource.FirstCamp: return "首个到达篝火"; case EvolutionSource.FiveBoxes: return "个人累计开启5个箱子"; case EvolutionSource.TenTeamBoxes: return "求生合计开启10个箱子"; default: return "累计造成80点石化"; }
    }
    /// <summary>
    /// The epoch changes on every clear, even when there were no offers.
    /// </summary>
    public static void ClearCards(HuntPlayer p) { p.EvolutionEpoch++; p.EvolutionCards = 0; p.EvolutionOffers.Clear(); }
    public static void Reset(HuntSnapshot s, bool newRun) {
        s.SurvivorTeamBoxes = 0; s.EvolutionCampStage = 0;
        // Offer ids and opened objects survive a reset within the same run; only a new run
        // restarts them.
        if (newRun) { s.EvolutionNextId = 0; s.EvolutionOpened.Clear(); }
        foreach (var p in s.Players) { ClearCards(p); p.EvolutionBoxes = 0; p.EvolutionStone = 0; }
    }
    public static bool Grant(HuntSnapshot s, HuntPlayer p, EvolutionSource source, bool random) {
        if (p == null || !p.Connected || p.Team == HuntTeam.None || p.EvolutionOffers.Count >= MaxPending) return false;
        // Random offers have one choice; otherwise survivors get two and everyone else gets three.
        p.EvolutionOffers.Add(new EvolutionOffer { Id = ++s.EvolutionNextId, Team = p.Team, Source = source, Choices = random ? 1 : p.Role == HuntRole.Survivor ? 2 : 3 });
        return true;
    }
    public static bool Open(HuntSnapshot s, int actor, int view, EvolutionSource? special) {
        var p = s.Find(actor);
        if (!Playing(s) || view <= 0 || p == null || !p.Connected || !p.Loaded || p.PendingRevive || p.Team == HuntTeam.None || special.HasValue && special.Value != EvolutionSource.ScoutStatue && special.Value != EvolutionSource.AncientChest) return false;
        var id = view.ToString(CultureInfo.InvariantCulture);
        // Returns false once MaxObjects ids are stored, and for an id that was already opened.
        if (s.EvolutionOpened.Count >= MaxObjects || s.EvolutionOpened.Contains(id)) return false;
        s.EvolutionOpened.Add(id);
        if (special.HasValue) Grant(s, p, special.Value, false);
        else if (p.Role == HuntRole.Survivor) {
            p.EvolutionBoxes++; s.SurvivorTeamBoxes++;
            // Every fifth box a survivor opens grants that survivor a one-choice offer. Every
            // tenth box across all survivors grants each connected hunter one.
            if (p.EvolutionBoxes % 5 == 0) Grant(s, p, EvolutionSource.FiveBoxes, true);
            if (s.SurvivorTeamBoxes % 10 == 0) foreach (var h in s.Players) if (h.Team == HuntTeam.Hunters) Grant(s, h, EvolutionSource.TenTeamBoxes, true);
        }
        return true;
    }
    /// <summary>
    /// Only the first survivor to reach a campfire in a stage gets the offer, because
    /// EvolutionCampStage then blocks the rest.
    /// </summary>
    public static void Camp(HuntSnapshot s, HuntPlayer p) { if (Playing(s) && p.Role == HuntRole.Survivor && s.EvolutionCampStage != s.Stage) { s.EvolutionCampStage = s.Stage; Grant(s, p, EvolutionSource.FirstCamp, false); } }
    public static void Damage(HuntSnapshot s, HuntPlayer attacker, float actual) {
        if (!Playing(s) || attacker == null || attacker.Team != HuntTeam.Hunters || actual <= 0 || float.IsNaN(actual) || float.IsInfinity(actual)) return;
        // Damage carries over between calls: 170 stone grants two offers and leaves 10.
        attacker.EvolutionStone += actual; while (attacker.EvolutionStone >= 80) { attacker.EvolutionStone -= 80; Grant(s, attacker, EvolutionSource.EightyStone, false); }
    }
    public static bool Choose(HuntSnapshot s, HuntPlayer p, long id, int option, bool skip) {
        if (!Playing(s) || p == null || p.PendingRevive || p.Team == HuntTeam.None || p.EvolutionOffers.Count == 0) return false;
        // Only the oldest offer can be answered. A skip removes it without adding a card;
        // otherwise the option must be below Choices.
        var offer = p.EvolutionOffers[0]; if (offer.Id != id || offer.Team != p.Team || !skip && (option < 0 || option >= offer.Choices)) return false;
        p.EvolutionOffers.RemoveAt(0); if (!skip) p.EvolutionCards++; return true;
    }
}
public sealed class EvolutionChoiceVisibility {
    Guid session; int run, epoch; long offer;
    public bool Visible { get; private set; }
    public bool Observe(Guid nextSession, int nextRun, int nextEpoch, long nextOffer) {
        // Returns true and hides the choice only when any of the four values changed.
        if (session == nextSession && run == nextRun && epoch == nextEpoch && offer == nextOffer) return false;
        session = nextSession; run = nextRun; epoch = nextEpoch; offer = nextOffer; Visible = false; return true;
    }
    /// <summary>
    /// An offer id of 0 or below never becomes visible.
    /// </summary>
    public void Open() { if (offer > 0) Visible = true; }
    public void Defer() { Visible = false; }
}
