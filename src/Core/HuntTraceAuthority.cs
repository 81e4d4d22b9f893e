/*
 * Once per trace interval, replaces the snapshot's traces with one for each hunter, giving the
 * nearest survivor's position as reported by the world. Each step first prunes expired or
 * unreceivable traces. All traces are dropped when the match stops playing or its scope changes.
 * Step returns true when the list changed or holds traces.
 */
using System; using System.Collections.Generic;
namespace HuntMod.Core {
internal sealed class HuntTraceAuthority {
 private Guid session;
 private int term,run,round,stage;
 private string stageKey="";
 private double nextSample;
 internal bool Step(HuntSnapshot state,IHuntTraceWorld world,double now){bool changed=HuntTraceRules.Prune(state,now);if(!CampfireRules.Playing(state)){session=Guid.Empty;nextSample=0;return changed;}
  // A new scope clears traces and zeroes the timer, so sampling happens on this same step.
  if(session!=state.Session||term!=state.AuthorityTerm||run!=state.Run||round!=state.Round||stage!=state.Stage||stageKey!=state.StageKey){changed=changed||state.Traces.Count>0;state.Traces.Clear();nextSample=0;session=state.Session;term=state.AuthorityTerm;run=state.Run;round=state.Round;stage=state.Stage;stageKey=state.StageKey;}
  if(now<nextSample)return changed;
  // With no world the list stays empty until the next interval.
  nextSample=now+HuntRules.TraceIntervalSeconds;changed=changed||state.Traces.Count>0;state.Traces.Clear();
  if(world==null)return changed;
  Dictionary<int,HuntPosition> positions=new Dictionary<int,HuntPosition>();
  foreach(HuntPlayer p in state.Players)
   if(p.Connected&&p.Loaded&&!p.PendingRevive&&p.Team!=HuntTeam.None&&world.TryGetTracePosition(p.Actor,out HuntPosition pos)&&pos.IsFinite)positions.Add(p.Actor,pos);
  foreach(HuntPlayer hunter in state.Players)
  {
   if(hunter.Team!=HuntTeam.Hunters||!positions.TryGetValue(hunter.Actor,out HuntPosition h))continue;
   // Squared distances are compared in double. Ties go to the lower actor number, and a hunter
   // with no positioned survivor gets no trace.
   double distance=double.PositiveInfinity;int target=int.MaxValue;HuntPosition best=default(HuntPosition);
   foreach(HuntPlayer survivor in state.Players)
   {
    if(survivor.Role!=HuntRole.Survivor||!positions.TryGetValue(survivor.Actor,out HuntPosition s))continue;
    double dx=(double)s.X-h.X,dy=(double)s.Y-h.Y,dz=(double)s.Z-h.Z,d=dx*dx+dy*dy+dz*dz;
    if(d<distance||(d==distance&&survivor.Actor<target)){distance=d;target=survivor.Actor;best=s;}
   }
   if(target==int.MaxValue)continue;
   // ExpiresAt equals now plus the interval, which is exactly what HuntTrace.Valid requires.
   state.Traces.Add(new HuntTrace{Session=state.Session,AuthorityTerm=state.AuthorityTerm,Run=state.Run,Round=state.Round,Stage=state.Stage,StageKey=state.StageKey,ViewerActor=hunter.Actor,ViewerLoadoutVersion=hunter.LoadoutVersion,ViewerReviveVersion=hunter.ReviveVersion,Position=best,SampledAt=now,ExpiresAt=nextSample});
  }
  return changed||state.Traces.Count>0;
 }
}
}
