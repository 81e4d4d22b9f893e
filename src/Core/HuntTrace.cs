/*
 * Defines position traces shown to hunters and the checks that decide whether a hunter may still
 * see one. A trace is bound to a match scope, its viewer's loadout and revive versions, and a time
 * window.
 */
using System; using System.Collections.Generic;
namespace HuntMod.Core {
/// <summary>
/// Valid demands an expiry exactly one trace interval after sampling, finite non-negative times and
/// positive scope ids.
/// </summary>
public sealed class HuntTrace { public Guid Session; public int AuthorityTerm, Run, Round, Stage, ViewerActor, ViewerLoadoutVersion, ViewerReviveVersion; public string StageKey=""; public HuntPosition Position; public double SampledAt,ExpiresAt; public bool Valid { get { return Session!=Guid.Empty&&AuthorityTerm>0&&Run>0&&Round>0&&Stage>0&&ViewerActor>0&&ViewerLoadoutVersion>=0&&ViewerReviveVersion>=0&&!string.IsNullOrEmpty(StageKey)&&Position.IsFinite&&!double.IsNaN(SampledAt)&&!double.IsInfinity(SampledAt)&&SampledAt>=0&&!double.IsNaN(ExpiresAt)&&!double.IsInfinity(ExpiresAt)&&ExpiresAt>SampledAt&&ExpiresAt==SampledAt+HuntRules.TraceIntervalSeconds; } } public bool InScope(HuntSnapshot s) { return s!=null&&Session==s.Session&&AuthorityTerm==s.AuthorityTerm&&Run==s.Run&&Round==s.Round&&Stage==s.Stage&&StageKey==s.StageKey; } public HuntTrace Clone() { return (HuntTrace)MemberwiseClone(); } }

public static class HuntTraceRules {
 /// <summary>
 /// The viewer's loadout and revive versions must still equal those in the trace, so a trace made
 /// before either changed is refused.
 /// </summary>
 public static bool CanReceive(HuntSnapshot s,HuntTrace trace){HuntPlayer v=s==null||trace==null?null:s.Find(trace.ViewerActor);return CampfireRules.Playing(s)&&trace!=null&&trace.Valid&&trace.InScope(s)&&v!=null&&v.Connected&&!v.PendingRevive&&v.Team==HuntTeam.Hunters&&v.LoadoutVersion==trace.ViewerLoadoutVersion&&v.ReviveVersion==trace.ViewerReviveVersion;}
 public static HuntTrace Read(HuntSnapshot s,int viewer,double now){if(s==null||double.IsNaN(now)||double.IsInfinity(now)||now<0)return null;foreach(HuntTrace t in s.Traces)if(t.ViewerActor==viewer&&CanReceive(s,t)&&now>=t.SampledAt&&now<t.ExpiresAt)return t;return null;}
 public static bool Prune(HuntSnapshot s,double now){int before=s.Traces.Count;s.Traces.RemoveAll(t=>!CanReceive(s,t)||now>=t.ExpiresAt);return s.Traces.Count!=before;}
 /// <summary>
 /// Filters against the copy's own ServerTime, leaving only this viewer's receivable and unexpired
 /// traces.
 /// </summary>
 public static HuntSnapshot ForViewer(HuntSnapshot s,int viewer){HuntSnapshot copy=s.Clone();copy.Traces.RemoveAll(t=>t.ViewerActor!=viewer||!CanReceive(copy,t)||copy.ServerTime>=t.ExpiresAt);return copy;}
}
}
