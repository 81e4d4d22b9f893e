/*
 * Records which hunters have confirmed during the first ten seconds after hunters are released,
 * while the backpack vote matches the current vote. Both queries check the window first, then
 * rebind scope. Rebinding empties the record whenever session, term, run, round, stage, stage key
 * or release time differs.
 */
using System; using System.Collections.Generic;
namespace HuntMod.Core {
public sealed class HunterStartBackpackLedger {
    public const double SpawnWindowSeconds=10;
    private readonly HashSet<int> completed=new HashSet<int>();
    private bool hasScope; private Guid session; private int authorityTerm, run, round, stage; private string stageKey=""; private double releaseAt;
    /// <summary>
    /// Lists eligible hunters not yet confirmed; the list is empty outside the window.
    /// </summary>
    public IList<int> PendingActors(HuntSnapshot state,double now){var r=new List<int>();if(!InWindow(state,now))return r;Scope(state);foreach(var p in state.Players)if(Eligible(p)&&!completed.Contains(p.Actor))r.Add(p.Actor);return r;}
    /// <summary>
    /// HashSet.Add makes this true only the first time an actor confirms within a scope.
    /// </summary>
    public bool Confirm(HuntSnapshot state,int actor,double now){if(!InWindow(state,now))return false;Scope(state);var p=state.Find(actor);return Eligible(p)&&completed.Add(actor);}
    public void Clear(){completed.Clear();hasScope=false;session=Guid.Empty;authorityTerm=run=round=stage=0;stageKey="";releaseAt=0;}
    private static bool Eligible(HuntPlayer player){return player!=null&&player.Actor>0&&player.Connected&&player.Loaded&&!player.PendingRevive&&player.Team==HuntTeam.Hunters;}
    /// <summary>
    /// The window is inclusive at both ends, from HuntersReleaseAt to ten seconds after it.
    /// </summary>
    private static bool InWindow(HuntSnapshot state,double now){return state!=null&&state.Enabled&&!state.FlowOnly&&state.Phase==HuntPhase.Active&&state.Session!=Guid.Empty&&state.AuthorityTerm>0&&state.Run>0&&state.Round>0&&state.Stage>0&&!string.IsNullOrEmpty(state.StageKey)&&state.BackpackVoteId>0&&state.BackpackVoteId==state.VoteId&&SpecialChecks.Time(now)&&SpecialChecks.Time(state.HuntersReleaseAt)&&now>=state.HuntersReleaseAt&&now-state.HuntersReleaseAt<=SpawnWindowSeconds;}
    private void Scope(HuntSnapshot state){if(hasScope&&session==state.Session&&authorityTerm==state.AuthorityTerm&&run==state.Run&&round==state.Round&&stage==state.Stage&&stageKey==state.StageKey&&releaseAt.Equals(state.HuntersReleaseAt))return;hasScope=true;session=state.Session;authorityTerm=state.AuthorityTerm;run=state.Run;round=state.Round;stage=state.Stage;stageKey=state.StageKey;releaseAt=state.HuntersReleaseAt;completed.Clear();}
}
}
