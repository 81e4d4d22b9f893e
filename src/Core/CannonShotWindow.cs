/*
 * Gates two host-driven special actions against the current hunt snapshot. CannonShotWindow holds
 * at most one accepted cannon shot per scope and releases it once through Poll when its due time
 * arrives. RegressionConsumption pairs one regression request with one witness proof per item
 * identity, in either order, and Take hands out the witness once both agree. The cannon window
 * resets on any change of session, term, run, round, stage or stage key; the regression entries
 * reset on a session or run change.
 */
using System;
namespace HuntMod.Core{public sealed class CannonShotWindow{HuntSpecialSignal pending;Guid session;int term,run,round,stage;string key;readonly System.Collections.Generic.HashSet<Guid> seen=new System.Collections.Generic.HashSet<Guid>();public HuntSpecialSignal Pending{get{return pending==null?null:pending.Clone();}}
/// <summary>
/// A null snapshot drops the pending shot but keeps the recorded scope. Any scope field change also
/// forgets the seen operations, so an operation id can be accepted again in a new stage.
/// </summary>
void Scope(HuntSnapshot s){if(s==null){pending=null;return;}if(session!=s.Session||term!=s.AuthorityTerm||run!=s.Run||round!=s.Round||stage!=s.Stage||key!=s.StageKey){session=s.Session;term=s.AuthorityTerm;run=s.Run;round=s.Round;stage=s.Stage;key=s.StageKey;pending=null;seen.Clear();}}
/// <summary>
/// Operation ids are recorded only after every other check passes, so a shot refused while another
/// is pending is not marked seen. Once 4096 ids are recorded in one scope, every further shot is
/// refused.
/// </summary>
public bool Accept(HuntSnapshot s,HuntSpecialSignal shot,int actualSender,int expectedView,double now){Scope(s);if(!SpecialChecks.Live(s,shot,now)||actualSender!=s.HostActor||shot.Kind!=SpecialSignalKind.CannonShot||shot.ViewId!=expectedView||now>shot.Due+.5||pending!=null||seen.Count>=4096||!seen.Add(shot.Operation))return false;pending=shot.Clone();return true;}
/// <summary>
/// Example with Due 10: at 9.8 the shot stays pending, at 10.2 it is returned and cleared, and at
/// 10.6 it is dropped.
/// </summary>
public HuntSpecialSignal Poll(HuntSnapshot s,double now){Scope(s);if(pending==null)return null;if(!SpecialChecks.Live(s,pending,now)||now>pending.Due+.5){pending=null;return null;}if(now<pending.Due)return null;HuntSpecialSignal v=pending;pending=null;return v;}
public void Discard(){pending=null;}}
public sealed class RegressionConsumption{Guid session;int run;readonly System.Collections.Generic.Dictionary<Guid,Entry> entries=new System.Collections.Generic.Dictionary<Guid,Entry>();
Entry Get(HuntSnapshot state,Guid identity){if(state==null||identity==Guid.Empty)return null;if(session!=state.Session||run!=state.Run){entries.Clear();session=state.Session;run=state.Run;}Entry e;if(entries.TryGetValue(identity,out e))return e;if(entries.Count>=4096)return null;e=new Entry();entries.Add(identity,e);return e;}
/// <summary>
/// A stored witness lets a request pass without nativeHeld only if its body fields match and it is
/// at most 5 seconds old.
/// </summary>
public bool Request(HuntSnapshot state,HuntSpecialSignal request,int actualSender,bool nativeHeld,double now){if(request==null||!SpecialChecks.Live(state,request,now)||request.Kind!=SpecialSignalKind.RegressionRequest||actualSender!=request.Actor)return false;Entry e=Get(state,request.ItemIdentity);if(e==null||e.Taken||e.Request!=null)return false;bool witness=e.Witness!=null&&SameBody(request,e.Witness)&&e.Witness.InScope(state)&&now<=e.Witness.At+5;if(!SpecialChecks.Request(state,request,actualSender,SpecialSignalKind.RegressionRequest,nativeHeld||witness,now))return false;e.Request=request.Clone();return true;}
public bool Witness(HuntSnapshot state,HuntSpecialSignal proof,bool nativeHeld,double now){if(proof==null||!SpecialChecks.Request(state,proof,proof.Actor,SpecialSignalKind.RegressionRequest,nativeHeld,now))return false;Entry e=Get(state,proof.ItemIdentity);if(e==null||e.Taken||e.Witness!=null)return false;e.Witness=proof.Clone();return true;}
/// <summary>
/// Both halves are checked again here. Success marks the entry taken, so the item cannot be
/// consumed again until the session or run changes.
/// </summary>
public HuntSpecialSignal Take(HuntSnapshot state,Guid identity,double now){Entry e=Get(state,identity);if(e==null||e.Taken||e.Request==null||e.Witness==null||!SameBody(e.Request,e.Witness)||!SpecialChecks.Request(state,e.Request,e.Request.Actor,SpecialSignalKind.RegressionRequest,true,now)||!e.Witness.InScope(state)||now>e.Witness.At+5)return null;e.Taken=true;return e.Witness.Clone(); }
static bool SameBody(HuntSpecialSignal a,HuntSpecialSignal b){return a.ItemIdentity==b.ItemIdentity&&a.ViewId==b.ViewId&&a.Actor==b.Actor&&a.BodyView==b.BodyView&&a.ReviveVersion==b.ReviveVersion&&a.Session==b.Session&&a.AuthorityTerm==b.AuthorityTerm&&a.Run==b.Run&&a.Round==b.Round&&a.Stage==b.Stage&&a.StageKey==b.StageKey;}
sealed class Entry{public HuntSpecialSignal Request,Witness;public bool Taken;}}
}
