/*
 * Defines the shared state of a hunt match and the rules read from it. It holds fixed tuning
 * numbers, per-player state with time-based queries, a snapshot of the whole match with protection
 * and lock checks, and command and result messages. Timed effects are stored as absolute deadlines
 * and compared with a now the caller passes in, so the same snapshot answers differently as time
 * passes. Two ledgers keep a native curse or petrify value in step with the wanted or
 * authoritative value while counting only the part they added themselves.
 */
using System;
using System.Collections.Generic;

namespace HuntMod.Core {
/// <summary>
/// IsFinite also rejects any coordinate of magnitude 1,000,000 or more, so huge but finite values
/// count as invalid positions.
/// </summary>
public struct HuntPosition { public float X,Y,Z; public HuntPosition(float x,float y,float z){X=x;Y=y;Z=z;} public HuntPosition Above(float meters){return new HuntPosition(X,Y+meters,Z);} public bool IsFinite{get{return Finite(X)&&Finite(Y)&&Finite(Z);}} static bool Finite(float x){return !float.IsNaN(x)&&!float.IsInfinity(x)&&Math.Abs(x)<1000000f;}}
public struct HuntAuraObservation { public int Actor; public HuntPosition Position; public HuntAuraObservation(int actor,HuntPosition position){Actor=actor;Position=position;} }

public sealed class HuntRules {
 public const int Protocol = 22;
 public const float KnifePetrify=40, DartPetrify=10, PetrifyMaximum=100, BurstPetrifyThreshold=35, BurstMovementMultiplier=1.8f, HunterAllianceMovementMultiplier=1.2f, SurvivorBondClimbSpeedMultiplier=0.8f, SurvivorBondRegenMultiplier=1.3f, SurvivorBondExtraStaminaPerPulse=0.005f;
 public const double ProximityAuraIntervalSeconds=3, ProximityAuraDurationSeconds=4, HunterAllianceRadius=15, SurvivorBondRadius=10;
 public readonly double VoteSeconds;
 public const double ProtectionSeconds=5, BurstDelaySeconds=1, KnifeCooldownSeconds=10, DartCooldownSeconds=60, HunterDelaySeconds=30;
 public const float DartDistance=50, SafeCampDistance=10, SafeCampExitDistance=30, ReviveHeight=2, SlowedMovementMultiplier=0.5f, ClimbCostMultiplier=1.5f, SurvivorIdleClimbCostMultiplier=5f, FalseHunterDeathCurse=10;
 public const double KnifeCastSeconds=0.7, DartCastSeconds=1, ResultDisplaySeconds=30, TraceIntervalSeconds=10;
 /// <summary>
 /// Vote length must be a finite number of seconds from 1 to 120 inclusive; anything else, NaN
 /// included, throws before the field is set.
 /// </summary>
 public HuntRules(double voteSeconds){if(double.IsNaN(voteSeconds)||double.IsInfinity(voteSeconds)||voteSeconds<1||voteSeconds>120)throw new ArgumentOutOfRangeException("voteSeconds");VoteSeconds=voteSeconds;}
 public HuntRules():this(20){}
}

public sealed class HuntPlayer {
 /// <summary>
 /// Fields ending in Until or At are absolute deadlines compared with the caller's now. Loadout,
 /// revive and petrify versions and epochs are compared elsewhere in this code to tell stale data
 /// from current.
 /// </summary>
 public int Actor; public bool Connected,Loaded,PendingRevive,CampProtected,SummitProtected; public int CampProtectionStage; public HuntPosition CampProtectionPosition; public HuntRole Role; public float Petrify; public int PetrifyVersion,PetrifyEpoch; public float DeathCurseTotal; public bool PetrifyInitialized; public double BurstUntil,PendingBurstAt,DebuffUntil,KnifeReadyAt,DartReadyAt,SoilUntil,HunterAllianceUntil,SurvivorBondUntil; public int HunterAllianceLayers,SurvivorBondLayers,SurvivorBondStaminaGrants,LoadoutVersion,ReviveVersion,InventoryResetVersion; public long PetrifyNativeAck,LastCommandSequence; public HuntPosition RevivePosition; public int EvolutionEpoch,EvolutionBoxes,EvolutionCards; public float EvolutionStone; public List<EvolutionOffer> EvolutionOffers=new List<EvolutionOffer>(); public List<HuntSoundCue> SoundCues=new List<HuntSoundCue>(); public long SoundSequence; public string Name="";
 public HuntTeam Team { get { return Role==HuntRole.Survivor?HuntTeam.Survivors:(Role==HuntRole.Hunter||Role==HuntRole.FalseHunter?HuntTeam.Hunters:HuntTeam.None); } }
 public bool WantsKnife { get { return Role==HuntRole.Hunter||Role==HuntRole.FalseHunter; } }
 public bool WantsDart { get { return Role==HuntRole.Hunter; } }
 /// <summary>
 /// Camp protection counts only for a player on a team, while summit protection and an active burst
 /// protect anyone.
 /// </summary>
 public bool Protected(double now){return SummitProtected||(Team!=HuntTeam.None&&CampProtected)||now<BurstUntil;}
 public bool InfiniteStamina(double now){return now<BurstUntil;}
 public int ActiveHunterAllianceLayers(double now){return now<HunterAllianceUntil?HunterAllianceLayers:0;}
 public int ActiveSurvivorBondLayers(double now){return now<SurvivorBondUntil?SurvivorBondLayers:0;}
 /// <summary>
 /// Debuff and soil give the same 0.5 and do not stack. A survivor's burst boost wins over the
 /// hunter alliance boost. Example: a debuffed survivor in burst moves at 0.5 × 1.8 = 0.9.
 /// </summary>
 public float MoveMultiplier(double now){float slowed=now<DebuffUntil?HuntRules.SlowedMovementMultiplier:(now<SoilUntil?HuntRules.SlowedMovementMultiplier:1),boost=Role==HuntRole.Survivor&&!PendingRevive&&now<BurstUntil?HuntRules.BurstMovementMultiplier:(Team==HuntTeam.Hunters&&ActiveHunterAllianceLayers(now)>0?HuntRules.HunterAllianceMovementMultiplier:1);return slowed*boost;}
 public float ClimbMultiplier(double now){return now<DebuffUntil||now<SoilUntil?HuntRules.ClimbCostMultiplier:1;}
 /// <summary>
 /// Climb speed needs at least two active bond layers, while stamina regen below needs one; hunters
 /// and players awaiting revive get neither.
 /// </summary>
 public float ClimbSpeedMultiplier(double now){return Role==HuntRole.Survivor&&!PendingRevive&&ActiveSurvivorBondLayers(now)>=2?HuntRules.SurvivorBondClimbSpeedMultiplier:1;}
 public float StaminaRegenMultiplier(double now){return Role==HuntRole.Survivor&&!PendingRevive&&ActiveSurvivorBondLayers(now)>=1?HuntRules.SurvivorBondRegenMultiplier:1;}
 /// <summary>
 /// MemberwiseClone would share the offer and cue lists, so both lists are rebuilt from each item's
 /// own Clone.
 /// </summary>
 public HuntPlayer Clone(){HuntPlayer c=(HuntPlayer)MemberwiseClone();c.EvolutionOffers=new List<EvolutionOffer>();foreach(EvolutionOffer offer in EvolutionOffers)c.EvolutionOffers.Add(offer.Clone());c.SoundCues=new List<HuntSoundCue>();foreach(HuntSoundCue cue in SoundCues)c.SoundCues.Add(cue.Clone());return c;}
}

public sealed class HuntSnapshot {
 public Guid Session; public int HostActor,AuthorityTerm,Run,Round,Stage,VoteId,BackpackVoteId; public long Revision; public HuntPhase Phase; public bool FlowOnly; public string StageKey=""; public double ServerTime,VoteClosesAt,HuntersReleaseAt,ResultClosesAt; public int HunterScore,SurvivorScore; public HuntTeam Winner; public readonly List<HuntPlayer> Players=new List<HuntPlayer>(); public long EvolutionNextId; public int SurvivorTeamBoxes,EvolutionCampStage; public readonly List<string> EvolutionOpened=new List<string>(); public readonly List<HuntTrace> Traces=new List<HuntTrace>();
 public readonly Dictionary<int,bool> Votes=new Dictionary<int,bool>(); public readonly List<int> EligibleVoters=new List<int>();
 /// <summary>
 /// Hunter-delay protection holds only in the HunterDelay phase of a match that isn't flow-only,
 /// for a finite non-negative now before HuntersReleaseAt, and for a connected hunter-team player
 /// not awaiting revive.
 /// </summary>
 public bool Enabled{get{return Phase!=HuntPhase.Disabled;}} public HuntPlayer Find(int actor){return Players.Find(p=>p.Actor==actor);} public bool HunterDelayProtected(int actor,double now){HuntPlayer player=Find(actor);return Enabled&&!FlowOnly&&Phase==HuntPhase.HunterDelay&&!double.IsNaN(now)&&!double.IsInfinity(now)&&now>=0&&now<HuntersReleaseAt&&player!=null&&player.Connected&&!player.PendingRevive&&player.Team==HuntTeam.Hunters;}
 /// <summary>
 /// Locked has three tiers: never locked outside a running match or for an unknown or disconnected
 /// player; always locked in the voting and suspended phases; otherwise locked while not loaded,
 /// awaiting revive, without a playing role, or a hunter before release.
 /// </summary>
 public bool Protected(int actor,double now){HuntPlayer player=Find(actor);return player!=null&&(player.Protected(now)||HunterDelayProtected(actor,now));} public int SurvivorCount { get { return Players.FindAll(p=>p.Connected&&p.Role==HuntRole.Survivor&&!p.PendingRevive).Count; } } public bool Locked(int actor,double now) { HuntPlayer player=Find(actor); if(!Enabled||Phase==HuntPhase.Lobby||Phase==HuntPhase.Finished||player==null||!player.Connected)return false; if(Phase==HuntPhase.AwaitingVote||Phase==HuntPhase.Voting||Phase==HuntPhase.Suspended)return true; return !player.Loaded||player.PendingRevive||player.Role==HuntRole.Spectator||player.Role==HuntRole.None||(player.Team==HuntTeam.Hunters&&now<HuntersReleaseAt); }
 /// <summary>
 /// Players and traces are cloned one by one, and the vote map and lists are refilled, so changing
 /// the copy leaves this snapshot's collections untouched.
 /// </summary>
 public HuntSnapshot Clone(){HuntSnapshot c=new HuntSnapshot{Session=Session,HostActor=HostActor,AuthorityTerm=AuthorityTerm,Run=Run,Round=Round,Stage=Stage,VoteId=VoteId,BackpackVoteId=BackpackVoteId,Revision=Revision,Phase=Phase,FlowOnly=FlowOnly,StageKey=StageKey,ServerTime=ServerTime,VoteClosesAt=VoteClosesAt,HuntersReleaseAt=HuntersReleaseAt,ResultClosesAt=ResultClosesAt,HunterScore=HunterScore,SurvivorScore=SurvivorScore,Winner=Winner}; foreach(HuntPlayer p in Players)c.Players.Add(p.Clone()); c.EvolutionNextId=EvolutionNextId;c.SurvivorTeamBoxes=SurvivorTeamBoxes;c.EvolutionCampStage=EvolutionCampStage;c.EvolutionOpened.AddRange(EvolutionOpened); foreach(HuntTrace trace in Traces)c.Traces.Add(trace.Clone()); foreach(KeyValuePair<int,bool> e in Votes)c.Votes.Add(e.Key,e.Value); c.EligibleVoters.AddRange(EligibleVoters); return c;}
}

public sealed class HuntCommand { public Guid Session; public int AuthorityTerm,Run,Round,Stage,VoteId,TargetActor; public long Sequence,CastId; public CommandKind Kind; public bool Agree; }

public sealed class CommandResult { public readonly bool Accepted,Duplicate; public readonly string Code; public readonly long Revision; public CommandResult(bool accepted,string code,long revision,bool duplicate){Accepted=accepted;Code=code;Revision=revision;Duplicate=duplicate;} }

/// <summary>
/// Separates what it has asked for so far (requested) from what it actually added (owned), so it
/// can move a native value toward a desired total without removing curse it didn't add.
/// </summary>
public sealed class OwnedCurseLedger {
 public float Contribution{get{return owned;}}
 /// <summary>
 /// A fall in the native value since the last reading comes out of owned first. The step is desired
 /// minus requested. A decrease may remove no more than is owned or present, and the target is
 /// clamped to 0..100. Example: a first Plan(10, 0) has requested 0, so it returns 10.
 /// </summary>
 public float Plan(float desired,float current){Validate(desired,false);Validate(current,true);if(initialized&&current<observed)owned=Math.Max(0,owned-(observed-current));initialized=true;observed=current;wanted=desired;before=current;float change=desired-requested;if(change<0)change=-Math.Min(-change,Math.Min(owned,current));target=Math.Max(0,Math.Min(HuntRules.PetrifyMaximum,current+change));pending=true;return target;}
 /// <summary>
 /// Only the part of the planned step that really happened is credited; the shortfall stays out of
 /// requested so the next Plan asks again. Example: a planned 0→10 that lands at 6 adds 6 to owned
 /// and sets requested to wanted − 4, so the next step is +4.
 /// </summary>
 public void Confirm(float actual){Validate(actual,true);if(!pending)throw new InvalidOperationException("No curse adjustment planned");float change=target-before,effect=actual-before;if(change>0){effect=Math.Max(0,Math.Min(change,effect));owned+=effect;requested=wanted-(change-effect);}
 else if(change<0){effect=Math.Min(0,Math.Max(change,effect));owned=Math.Max(0,owned+effect);requested=wanted+Math.Max(0,-change+effect);}
 else requested=wanted;observed=actual;pending=false;}
 static void Validate(float value,bool native){if(float.IsNaN(value)||float.IsInfinity(value)||value<0||(native&&value>HuntRules.PetrifyMaximum))throw new ArgumentOutOfRangeException("value");}
 float observed,requested,owned,before,target,wanted;bool initialized,pending;
}

/// <summary>
/// Keeps the owner's native integer petrify value in step with the snapshot's Petrify. Native
/// changes go up as reports, authority values come down as write targets, and owned counts what
/// this sync wrote itself.
/// </summary>
public sealed class OwnerPetrifySync {
 public int Contribution{get{return owned;}}
 static bool Active(HuntSnapshot s){return s!=null&&!s.FlowOnly&&s.Run>0&&s.Phase!=HuntPhase.Disabled&&s.Phase!=HuntPhase.Lobby&&s.Phase!=HuntPhase.Suspended&&s.Phase!=HuntPhase.Finished;}
 /// <summary>
 /// Raises the local sequence to at least the authority's acknowledgement, so new reports number
 /// past it. A change of session, term, run, epoch or owner drops the pending report and the
 /// applied and revive markers, but keeps owned and observed.
 /// </summary>
 HuntPlayer Ensure(HuntSnapshot s,int owner,int current){HuntPlayer p=Active(s)?s.Find(owner):null;if(p==null||!p.Connected)return null;sequence=Math.Max(sequence,p.PetrifyNativeAck);if(session!=s.Session||term!=s.AuthorityTerm||run!=s.Run||epoch!=p.PetrifyEpoch||actor!=owner){session=s.Session;term=s.AuthorityTerm;run=s.Run;epoch=p.PetrifyEpoch;actor=owner;pending=null;appliedVersion=-1;clearedRevive=-1;}if(!observedOnce){observedOnce=true;observed=current;}return p;}
 void Observe(int current){if(current<0||current>HuntRules.PetrifyMaximum)throw new ArgumentOutOfRangeException("current");if(observedOnce&&current<observed)owned=Math.Max(0,owned-(observed-current));observed=current;observedOnce=true;}
 /// <summary>
 /// BaseVersion is the last version applied in this scope, or the player's current version if none
 /// was applied.
 /// </summary>
 void MakeReport(HuntPlayer p,int before,int after,bool baseline){pending=new HuntPetrifyReport{Session=session,AuthorityTerm=term,Run=run,Epoch=epoch,BaseVersion=appliedVersion<0?p.PetrifyVersion:appliedVersion,Before=before,After=after,Baseline=baseline,Sequence=++sequence};}
 /// <summary>
 /// Before initialization a baseline report carries only the new value. Afterwards, a pending
 /// non-baseline report absorbs further changes by moving After and taking a new sequence, while
 /// LargestGain keeps the biggest single rise.
 /// </summary>
 public void NativeChanged(HuntSnapshot s,int owner,int before,int after){HuntPlayer p=Ensure(s,owner,before);Observe(before);Observe(after);if(p==null||p.PendingRevive||before==after)return;if(!p.PetrifyInitialized)MakeReport(p,after,after,true);else{if(pending==null||pending.Baseline)MakeReport(p,before,after,false);else{pending.After=after;pending.Sequence=++sequence;}pending.LargestGain=Math.Max(pending.LargestGain,Math.Max(0,after-before));}}
 /// <summary>
 /// Returns the value to write natively, or null. While the player awaits revive, 100 is asked for
 /// once per revive version if alive, not warping and at the maximum. Once a baseline is accepted,
 /// any gap to the canonical amount is reported rather than overwritten. A pending report blocks
 /// writes until the acknowledgement reaches its sequence.
 /// </summary>
 public int? Plan(HuntSnapshot s,int owner,int current,bool dead,bool warping){HuntPlayer p=Ensure(s,owner,current);if(p==null){Observe(current);return null;}if(current!=observed)NativeChanged(s,owner,observed,current);else Observe(current);if(p.PendingRevive){pending=null;return !dead&&!warping&&p.Petrify>=HuntRules.PetrifyMaximum&&clearedRevive!=p.ReviveVersion&&current!=100?100:(int?)null;}if(dead||warping)return null;if(!p.PetrifyInitialized){if(pending==null||!pending.Baseline||pending.After!=current||pending.BaseVersion!=p.PetrifyVersion)MakeReport(p,current,current,true);return null;}if(pending!=null&&pending.Baseline){pending=null;appliedVersion=p.PetrifyVersion;int canonical=PetrifyAuthority.NativeAmount(p.Petrify);if(current!=canonical){MakeReport(p,canonical,current,false);return null;}}if(pending!=null){if(p.PetrifyNativeAck<pending.Sequence)return null;pending=null;}int target=PetrifyAuthority.NativeAmount(p.Petrify);if(current==target){appliedVersion=p.PetrifyVersion;return null;}return target;}
 /// <summary>
 /// Owned can't exceed the value present, and a rise adds only the part that was asked for.
 /// Example: before 20, wanted 30, actual 35 adds 10 to owned.
 /// </summary>
 public void ConfirmWrite(HuntSnapshot s,int owner,int before,int wanted,int actual){HuntPlayer p=Ensure(s,owner,before);Observe(before);if(actual<0||actual>HuntRules.PetrifyMaximum)throw new ArgumentOutOfRangeException("actual");owned=Math.Min(owned,actual);observed=actual;observedOnce=true;if(actual>before)owned=Math.Min(actual,owned+Math.Min(actual-before,Math.Max(0,wanted-before)));if(p!=null&&actual==wanted)appliedVersion=p.PetrifyVersion;}
 /// <summary>
 /// Returns a copy stamped with round, stage and view id, so the caller can't alter the stored
 /// report.
 /// </summary>
 public HuntPetrifyReport Report(HuntSnapshot s,int owner,int viewId){HuntPlayer p=Active(s)?s.Find(owner):null;if(pending==null||p==null||session!=s.Session||term!=s.AuthorityTerm||run!=s.Run||actor!=owner||epoch!=p.PetrifyEpoch||p.PendingRevive)return null;HuntPetrifyReport report=pending.Clone();report.Round=s.Round;report.Stage=s.Stage;report.ViewId=viewId;return report;}
 public bool Applied(HuntSnapshot s,int owner,int current){HuntPlayer p=Active(s)?s.Find(owner):null;return p!=null&&p.PetrifyInitialized&&!p.PendingRevive&&pending==null&&session==s.Session&&term==s.AuthorityTerm&&run==s.Run&&epoch==p.PetrifyEpoch&&appliedVersion==p.PetrifyVersion&&current==PetrifyAuthority.NativeAmount(p.Petrify);}
 /// <summary>
 /// Marks this revive version as handled, so Plan stops asking for 100 for it.
 /// </summary>
 public void ReviveStarted(int reviveVersion){clearedRevive=reviveVersion;pending=null;}
 /// <summary>
 /// Example: current 60 with 25 owned gives 35.
 /// </summary>
 public int CleanupTarget(int current){Observe(current);return Math.Max(0,current-owned);}
 /// <summary>
 /// Sequence is kept, so reports after a reset still number upward.
 /// </summary>
 public void ResetOwner(){session=Guid.Empty;epoch=-1;pending=null;appliedVersion=clearedRevive=-1;owned=0;observedOnce=false;}
 Guid session;int term,run,epoch=-1,actor,observed,owned,appliedVersion=-1,clearedRevive=-1;long sequence;bool observedOnce;HuntPetrifyReport pending;
}
}
