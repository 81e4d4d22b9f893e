/*
 * Checks host-sent prop and special signals against the current snapshot scope and holds small
 * client trackers: item-use deduplication per session and run, a piton hanging budget, survivor
 * bond stamina grant deltas, and the revival handshake. RevivalIntent captures one pending revive
 * (scope, version, position) and is the common token: RevivalHost moves it through journal begin,
 * confirm and retry using receipt checks, while RevivalOwner steps it through prepared, entered
 * and returned. Signal acceptance is decided only from the snapshot, the decoded signal and the
 * caller's native observations.
 */
using System;
using System.Collections.Generic;
namespace HuntMod.Core {
    public sealed class HuntPropSignal {
        public Guid Session, ItemIdentity;
        public int AuthorityTerm, Run, Round, Stage, ViewId, TargetActor, TargetView, TargetReviveVersion;
        public string StageKey = "";
        public PropSignalKind Kind;
        public bool Affect;
        public double At;
        /// <summary>
        /// A piton break needs no item identity while a ball impact must have one; an affecting
        /// signal must name a positive target actor and view, otherwise zero targets are allowed.
        /// </summary>
        public bool Valid { get { return Session != Guid.Empty && AuthorityTerm>0 && Run>0 && Round>0 && Stage>0 && ViewId>0 && !string.IsNullOrEmpty(StageKey) && !double.IsNaN(At) && !double.IsInfinity(At) && At>=0 && (Kind==PropSignalKind.PitonBreak || (Kind==PropSignalKind.BallImpact && ItemIdentity!=Guid.Empty)) && TargetActor>=0 && TargetView>=0 && TargetReviveVersion>=0 && (!Affect || (TargetActor>0 && TargetView>0)); } }
        /// <summary>
        /// The stage key is compared as well as the numeric scope.
        /// </summary>
        public bool InScope(HuntSnapshot s) { return s!=null && Session==s.Session && AuthorityTerm==s.AuthorityTerm && Run==s.Run && Round==s.Round && Stage==s.Stage && StageKey==s.StageKey; }
    }
    public static class PropRules {
        public const double SoilSeconds = 10, PitonHangSeconds = 6;
        public static bool Ball(HuntPropKind kind) { return kind==HuntPropKind.PoisonBall || kind==HuntPropKind.SoilBall || kind==HuntPropKind.IceBall; }
        /// <summary>
        /// Kinds not listed return an empty name.
        /// </summary>
        public static string Name(HuntPropKind kind) { switch (kind) { case HuntPropKind.PoisonBall: return "毒球"; case HuntPropKind.SoilBall: return "土球"; case HuntPropKind.IceBall: return "冰球"; case HuntPropKind.RecoveryPill: return "恢复药丸"; case HuntPropKind.StonePill: return "化石药丸"; case HuntPropKind.BrittlePiton: return "易碎岩钉"; default: return ""; } }
    }
    // Every acceptance predicate is a pure function over already decoded data:
    // a prop outcome is accepted only after the session/sender/item
    // cross-checks below.
    public static class PropSignalChecks {
        public static bool Accept(HuntSnapshot state, HuntPropSignal signal, int actualSender, PropSignalKind expectedKind, int expectedView, double now) {
            // The sender must be the snapshot's host, and At may be at most 0.25 s ahead of local
            // now.
            if (state==null || !state.Enabled || state.FlowOnly || signal==null || !signal.Valid || actualSender<=0 || actualSender!=state.HostActor || signal.Kind!=expectedKind || signal.ViewId!=expectedView || double.IsNaN(now) || double.IsInfinity(now) || now<0 || signal.At>now+0.25d) return false;
            // A piton break is checked only against session, authority term and run, with no stage
            // match, playing check or age limit.
            if (expectedKind==PropSignalKind.PitonBreak) return signal.Session==state.Session && signal.AuthorityTerm==state.AuthorityTerm && signal.Run==state.Run;
            // A ball impact needs a playing match, a full scope match and must be no older than 5
            // seconds.
            return CampfireRules.Playing(state) && signal.InScope(state) && now <= signal.At+5d;
        }
        public static bool AffectOwner(HuntSnapshot state, HuntPropSignal signal, int actor, int nativeView, bool nativeAlive, double now) {
            var player = state==null ? null : state.Find(actor);
            // Applies only to the local body still alive under the same view and revive version as
            // the signal, and never to a stone-protected player.
            return nativeAlive && signal!=null && signal.Affect && signal.TargetActor==actor && signal.TargetView==nativeView && player!=null && player.Connected && !player.PendingRevive && player.Team!=HuntTeam.None && player.ReviveVersion==signal.TargetReviveVersion && !state.Protected(actor, now);
        }
    }
    public sealed class PropUseJournal {
        Guid session; int run;
        readonly HashSet<Guid> used = new HashSet<Guid>();
        public bool Take(HuntSnapshot state, Guid item) {
            if (state==null || !state.Enabled || state.FlowOnly || state.Run<=0 || item==Guid.Empty) return false;
            // A new session or run clears every recorded item.
            if (session!=state.Session || run!=state.Run) { session=state.Session; run=state.Run; used.Clear(); }
            // Returns false for a repeated item, and for any new item once 4096 are recorded.
            return used.Count<4096 && used.Add(item);
        }
    }
    public sealed class PitonHangBudget {
        /// <summary>
        /// spent grows only while hanging and is capped at PitonHangSeconds, after which Broken is
        /// true.
        /// </summary>
        bool hanging; bool initialized; double lastAt, spent;
        public double Remaining { get { return Math.Max(0,PropRules.PitonHangSeconds-spent); } }
        public bool Broken { get { return spent>=PropRules.PitonHangSeconds; } }
        /// <summary>
        /// Step runs first, so time up to now is billed under the old hanging state.
        /// </summary>
        public void SetHanging(bool value, double now) { Step(now); hanging=value; }
        /// <summary>
        /// Pause moves the clock forward without billing the elapsed time and stops hanging.
        /// </summary>
        public void Pause(double now) { if (!Valid(now)) return; lastAt=Math.Max(lastAt,now); initialized=true; hanging=false; }
        public void Step(double now) {
            if (!Valid(now)) return;
            // e.g. hanging from 2.0 to 3.5 adds 1.5 s; a time at or before lastAt adds nothing.
            if (initialized && now>lastAt && hanging) spent=Math.Min(PropRules.PitonHangSeconds, spent+now-lastAt);
            // lastAt never moves backward, so an out-of-order time cannot be billed twice.
            lastAt=Math.Max(lastAt,now); initialized=true;
        }
        static bool Valid(double now) { return !double.IsNaN(now) && !double.IsInfinity(now) && now>=0; }
    }
    public sealed class SurvivorBondStaminaGrantTracker {
        int actor, run=-1, stage=-1, grants; Guid session;
        public float Claim(HuntSnapshot state, int owner) {
            var survivor=state==null?null:state.Find(owner);
            if (state==null || survivor==null) return 0;
            // A change of session, owner, run or stage resets the seen count to 0, so the first
            // claim in a new scope returns every grant counted so far, e.g. 3 grants give 3 pulses
            // of stamina.
            if (session!=state.Session || actor!=owner || run!=state.Run || stage!=state.Stage) { session=state.Session; actor=owner; run=state.Run; stage=state.Stage; grants=0; }
            // If the snapshot count drops, the base follows it down instead of yielding a negative
            // delta.
            if (survivor.SurvivorBondStaminaGrants<grants) grants=survivor.SurvivorBondStaminaGrants;
            int delta=survivor.SurvivorBondStaminaGrants-grants; grants=survivor.SurvivorBondStaminaGrants;
            // The grants are consumed even when nothing is paid out for a non-survivor or a player
            // awaiting revival.
            return survivor.Role==HuntRole.Survivor && !survivor.PendingRevive ? delta*HuntRules.SurvivorBondExtraStaminaPerPulse : 0;
        }
    }
    public struct RevivalObservation {
        public bool Available, Dead, Warping;
        public int Petrify;
        public HuntPosition Position;
        /// <summary>
        /// Settled means alive, not warping, fully unpetrified and within 4.5 units of the
        /// destination, compared as squared distance.
        /// </summary>
        public bool Settled(HuntPosition destination) { if (!Available || Dead || Warping || Petrify!=0 || !Position.IsFinite || !destination.IsFinite) return false; double dx=Position.X-destination.X, dy=Position.Y-destination.Y, dz=Position.Z-destination.Z; return dx*dx+dy*dy+dz*dz<=4.5*4.5; }
    }
    public sealed class RevivalIntent {
        public readonly Guid Session;
        public readonly int AuthorityTerm, Run, Actor, Version;
        public readonly HuntPosition Position;
        RevivalIntent(HuntSnapshot state, HuntPlayer player) { Session=state.Session; AuthorityTerm=state.AuthorityTerm; Run=state.Run; Actor=player.Actor; Version=player.ReviveVersion; Position=player.RevivePosition; }
        /// <summary>
        /// AwaitingVote still counts as active for revival; Finished does not.
        /// </summary>
        static bool Active(HuntSnapshot state) { return state!=null && !state.FlowOnly && state.Session!=Guid.Empty && state.AuthorityTerm>0 && state.Run>0 && state.Round>0 && state.Stage>0 && (state.Phase==HuntPhase.Active || state.Phase==HuntPhase.HunterDelay || state.Phase==HuntPhase.AwaitingVote); }
        public static RevivalIntent Capture(HuntSnapshot state, int actor) {
            if (!Active(state)) return null;
            HuntPlayer player=state.Find(actor);
            // Only a connected player who is pending revival at a finite position yields an
            // intent.
            return player!=null && player.Connected && player.PendingRevive && player.RevivePosition.IsFinite ? new RevivalIntent(state,player) : null;
        }
        public bool Matches(HuntSnapshot state, int actor) {
            // Round and stage are not compared, so an intent survives a stage change within the
            // same run.
            if (!Active(state) || actor!=Actor || state.Session!=Session || state.AuthorityTerm!=AuthorityTerm || state.Run!=Run) return false;
            HuntPlayer player=state.Find(actor);
            return player!=null && player.Connected && player.PendingRevive && player.ReviveVersion==Version && SamePosition(player.RevivePosition);
        }
        /// <summary>
        /// Positions must match exactly, coordinate by coordinate.
        /// </summary>
        public bool SamePosition(HuntPosition p) { return p.IsFinite && p.X==Position.X && p.Y==Position.Y && p.Z==Position.Z; }
        /// <summary>
        /// The key combines actor, authority term, run and revive version, so each revive version
        /// gets its own journal entry.
        /// </summary>
        public string JournalKey(EffectJournal journal) { return journal.Key(Actor,"revive-"+AuthorityTerm+"-"+Run,Version); }
    }
    public sealed class RevivalHost {
        readonly Dictionary<int,RevivalIntent> issued=new Dictionary<int,RevivalIntent>();
        public void Clear() { issued.Clear(); }
        public RevivalIntent TryBegin(HuntSnapshot state, int actor, EffectReceiptInbox receipts, EffectJournal journal, RevivalObservation native) {
            RevivalIntent intent=RevivalIntent.Capture(state,actor);
            // Begins only while the native body is dead and not warping and the receipts report
            // the revive prepared.
            if (intent==null || receipts==null || journal==null || !native.Available || !native.Dead || native.Warping || !receipts.RevivePrepared(actor,state)) return null;
            // The journal session is set before the key is begun.
            journal.SetSession(state.Session);
            if (!journal.TryBegin(intent.JournalKey(journal))) return null;
            // A newer intent for the same actor replaces the stored one.
            issued[actor]=intent; return intent;
        }
        /// <summary>
        /// Confirmation needs the same intent, a ready receipt and the body settled at the intent's
        /// position.
        /// </summary>
        public bool CanConfirm(HuntSnapshot state, int actor, EffectReceiptInbox receipts, RevivalObservation native) { RevivalIntent i; return issued.TryGetValue(actor,out i) && i.Matches(state,actor) && receipts!=null && receipts.ReviveReady(actor,state) && native.Settled(i.Position); }
        public bool Confirm(HuntSnapshot state, int actor, EffectReceiptInbox receipts, EffectJournal journal, RevivalObservation native) { return CanConfirm(state,actor,receipts,native) && journal.Confirm(issued[actor].JournalKey(journal)); }
        /// <summary>
        /// A restart is allowed when the receipts report failure and the body is still dead and not
        /// warping.
        /// </summary>
        public bool CanRestart(HuntSnapshot state, int actor, EffectReceiptInbox receipts, RevivalObservation native) { RevivalIntent i; return issued.TryGetValue(actor,out i) && i.Matches(state,actor) && receipts!=null && receipts.ReviveFailed(actor,state) && native.Available && native.Dead && !native.Warping; }
        /// <summary>
        /// The journal entry is released for retry and the stored intent dropped, so TryBegin can
        /// issue again.
        /// </summary>
        public void RetireFailed(int actor, EffectJournal journal) { RevivalIntent i; if (!issued.TryGetValue(actor,out i)) return; journal.RetryAfterFailure(i.JournalKey(journal)); issued.Remove(actor); }
    }
    // Tracks the prepared, entered and returned phases of a local revival.
    public sealed class RevivalOwner {
        /// <summary>
        /// The expected order is Prepare, EnterNative, ReturnNative, then CompletedVersion or
        /// FailedVersion; each flag only latches on.
        /// </summary>
        RevivalIntent current; bool prepared,entered,returned;
        public void Clear() {current=null;prepared=entered=returned=false;}
        public int Prepare(HuntSnapshot state,int actor,RevivalObservation native) {
            // A missing or no longer matching intent clears every flag before capturing a new one.
            if (current==null || !current.Matches(state,actor)) {Clear();current=RevivalIntent.Capture(state,actor);}
            if (current==null) return -1;
            // prepared latches once the body is seen dead, and stays set on later calls.
            if (native.Available && native.Dead && !native.Warping) prepared=true;
            return prepared ? current.Version : -1;
        }
        public RevivalIntent EnterNative(HuntSnapshot state,int actor,HuntPosition destination,bool penalties,int segment,RevivalObservation native) {
            // Entry happens once per intent, without penalties, with segment -1 and a destination
            // equal to the revive position.
            if (current==null || !current.Matches(state,actor) || !prepared || entered || !native.Available || !native.Dead || native.Warping || penalties || segment!=-1 || !current.SamePosition(destination)) return null;
            entered=true; return current;
        }
        /// <summary>
        /// Only the exact token returned by EnterNative can mark the return, and only if the body
        /// is alive.
        /// </summary>
        public void ReturnNative(RevivalIntent token,bool nativeAlive) { if (token!=null && ReferenceEquals(token,current) && entered && nativeAlive) returned=true; }
        public int CompletedVersion(HuntSnapshot state,int actor,RevivalObservation native) { return current!=null && current.Matches(state,actor) && returned && native.Settled(current.Position) ? current.Version : -1; }
        /// <summary>
        /// After the return the outcome is either completed, when the body settles at the revive
        /// position, or failed, when it is dead again.
        /// </summary>
        public int FailedVersion(HuntSnapshot state,int actor,RevivalObservation native) { return current!=null && current.Matches(state,actor) && returned && native.Available && native.Dead && !native.Warping ? current.Version : -1; }
    }
    public sealed class HuntSpecialSignal {
        public Guid Session, Operation, ItemIdentity;
        public int AuthorityTerm, Run, Round, Stage, ViewId, Actor, BodyView, ReviveVersion;
        public SpecialSignalKind Kind;
        public double At, Due;
        public HuntPosition Point;
        public string StageKey="";
        public HuntSpecialSignal Clone() { return (HuntSpecialSignal)MemberwiseClone(); }
        /// <summary>
        /// Cannon requests and shots need no item identity; Due must not precede At or lie more
        /// than 30 s after it.
        /// </summary>
        public bool Valid { get { return Session!=Guid.Empty && Operation!=Guid.Empty && AuthorityTerm>0 && Run>0 && Round>0 && Stage>0 && ViewId>0 && Actor>0 && BodyView>0 && ReviveVersion>=0 && !string.IsNullOrEmpty(StageKey) && StageKey.Length<=256 && Enum.IsDefined(typeof(SpecialSignalKind),Kind) && Point.IsFinite && SpecialChecks.Time(At) && SpecialChecks.Time(Due) && Due>=At && Due-At<=30d && (Kind==SpecialSignalKind.CannonRequest || Kind==SpecialSignalKind.CannonShot || ItemIdentity!=Guid.Empty); } }
        public bool InScope(HuntSnapshot s) { return s!=null && Session==s.Session && AuthorityTerm==s.AuthorityTerm && Run==s.Run && Round==s.Round && Stage==s.Stage && StageKey==s.StageKey; }
    }
    public static class SpecialChecks {
        public static bool Time(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && value>=0; }
        /// <summary>
        /// At may be at most 0.25 s ahead of now.
        /// </summary>
        public static bool Live(HuntSnapshot s, HuntSpecialSignal signal, double now) { return CampfireRules.Playing(s) && signal!=null && signal.Valid && signal.InScope(s) && Time(now) && signal.At <= now+0.25d; }
        public static bool Request(HuntSnapshot s, HuntSpecialSignal signal, int actualSender, SpecialSignalKind kind, bool physicalProof, double now) {
            // The caller's physical proof must hold, the sender must be the signal's actor and the
            // request must be no older than 5 s.
            if (!physicalProof || !Live(s,signal,now) || signal.Kind!=kind || signal.Actor!=actualSender || now>signal.At+5d) return false;
            HuntPlayer player=s.Find(actualSender);
            if (player==null || !player.Connected || !player.Loaded || player.PendingRevive || player.ReviveVersion!=signal.ReviveVersion || s.Locked(actualSender,now)) return false;
            // Cannon requests are accepted only from the Hunters team and regression requests only
            // from survivors; any other kind is refused.
            return kind==SpecialSignalKind.CannonRequest ? player.Team==HuntTeam.Hunters : kind==SpecialSignalKind.RegressionRequest && player.Role==HuntRole.Survivor;
        }
        public static bool Target(HuntSnapshot s, HuntSpecialSignal signal, int actor, int bodyView, bool nativeAlive, double now) {
            HuntPlayer player=s==null?null:s.Find(actor);
            // Only a live, loaded false hunter matching the signal's body view and revive version
            // can be targeted, and only until Due.
            return nativeAlive && Live(s,signal,now) && signal.Actor==actor && signal.BodyView==bodyView && player!=null && player.Connected && player.Loaded && !player.PendingRevive && player.Role==HuntRole.FalseHunter && player.ReviveVersion==signal.ReviveVersion && now<=signal.Due;
        }
    }
}
