/*
 * Tracks one in-progress weapon cast per actor from client signals. Observe checks a start or
 * cancel signal against the snapshot and a native weapon binding. It records each start with its
 * time, its native duration and the player's loadout and revive versions. TryFinish consumes that
 * record and succeeds only if the player is still eligible and the cast time has elapsed.
 * FinishTime reads the ready time without consuming the record, and Retire or Clear drop records.
 */
using System;
using System.Collections.Generic;
namespace HuntMod.Core{public sealed class HuntCastSignal{public Guid Session,Identity;public int AuthorityTerm,Run,Round,Stage;public int ViewId;public long Sequence,CastId;public HuntWeapon Weapon;public bool Cancel;public HuntCastSignal Clone(){return (HuntCastSignal)MemberwiseClone();}public bool InScope(HuntSnapshot s){return s!=null&&Session==s.Session&&AuthorityTerm==s.AuthorityTerm&&Run==s.Run&&Round==s.Round&&Stage==s.Stage;}}
public sealed class WeaponCastLedger{readonly Dictionary<int,Cast> casts=new Dictionary<int,Cast>();readonly Dictionary<int,long> lastSignals=new Dictionary<int,long>();
public void Clear(){casts.Clear();lastSignals.Clear();}
/// <summary>
/// Rejects NaN, infinite and negative clocks so the timing comparisons below stay meaningful.
/// </summary>
static bool Clock(double now){return !double.IsNaN(now)&&!double.IsInfinity(now)&&now>=0;}
/// <summary>
/// Any weapon other than knife or dart returns false. Each of the two needs the player's wish flag
/// set and its ready time reached.
/// </summary>
public static bool CanStart(HuntSnapshot state,int actor,HuntWeapon weapon,double now){if(!Clock(now)||state==null||state.FlowOnly||(state.Phase!=HuntPhase.Active&&state.Phase!=HuntPhase.HunterDelay))return false;HuntPlayer p=state.Find(actor);if(p==null||!p.Connected||!p.Loaded||p.PendingRevive||state.Locked(actor,now))return false;return weapon==HuntWeapon.Knife?p.WantsKnife&&now>=p.KnifeReadyAt:weapon==HuntWeapon.Dart&&p.WantsDart&&now>=p.DartReadyAt;}
/// <summary>
/// The native cast length must equal the rule length for the weapon within 0.001 seconds. Any
/// weapon that is not the knife is measured against the dart length.
/// </summary>
static bool Binding(HuntCastSignal signal,NativeWeaponBinding native){double duration=signal.Weapon==HuntWeapon.Knife?HuntRules.KnifeCastSeconds:HuntRules.DartCastSeconds;return native.Valid&&signal.Identity!=Guid.Empty&&signal.ViewId>0&&native.Identity==signal.Identity&&native.ViewId==signal.ViewId&&native.Weapon==signal.Weapon&&!double.IsNaN(native.CastSeconds)&&!double.IsInfinity(native.CastSeconds)&&Math.Abs(native.CastSeconds-duration)<.001;}
/// <summary>
/// The sequence is stored before the cancel or start checks, so a refused signal still uses up its
/// number. A new start is refused while an in-scope cast is within 5 seconds past its end; for
/// example, a start at 10 with length 1.5 blocks new starts until 16.5.
/// </summary>
public bool Observe(int authenticatedActor,HuntCastSignal signal,HuntSnapshot state,NativeWeaponBinding native,double now){if(signal==null||!Clock(now)||!signal.InScope(state)||signal.Session==Guid.Empty||signal.Sequence<=0||signal.CastId<=0||!Enum.IsDefined(typeof(HuntWeapon),signal.Weapon))return false;HuntPlayer p=state.Find(authenticatedActor);if(p==null||!p.Connected)return false;long last;if(lastSignals.TryGetValue(authenticatedActor,out last)&&signal.Sequence<=last)return false;lastSignals[authenticatedActor]=signal.Sequence;Cast existing;if(signal.Cancel){if(!casts.TryGetValue(authenticatedActor,out existing)||!existing.Signal.InScope(state)||signal.CastId!=existing.Signal.CastId||signal.Identity!=existing.Signal.Identity||signal.ViewId!=existing.Signal.ViewId||signal.Weapon!=existing.Signal.Weapon)return false;casts.Remove(authenticatedActor);return true;}if(signal.CastId!=signal.Sequence||!CanStart(state,authenticatedActor,signal.Weapon,now)||!Binding(signal,native))return false;if(casts.TryGetValue(authenticatedActor,out existing)&&existing.Signal.InScope(state)&&now<=existing.Started+existing.Duration+5)return false;casts[authenticatedActor]=new Cast{Signal=signal.Clone(),Started=now,Duration=native.CastSeconds,LoadoutVersion=p.LoadoutVersion,ReviveVersion=p.ReviveVersion};return true;}
/// <summary>
/// The record is removed before the checks run, so a failed finish cannot be retried. With a start
/// at 10 and length 1.5, a finish is accepted from 11.499 to 16.5.
/// </summary>
public bool TryFinish(int actor,long castId,HuntWeapon weapon,HuntSnapshot state,NativeWeaponBinding native,double now){Cast cast;if(!casts.TryGetValue(actor,out cast)||cast.Signal.CastId!=castId)return false;casts.Remove(actor);HuntPlayer p=state==null?null:state.Find(actor);return Clock(now)&&cast.Signal.InScope(state)&&cast.Signal.Weapon==weapon&&CanStart(state,actor,weapon,now)&&Binding(cast.Signal,native)&&p!=null&&p.LoadoutVersion==cast.LoadoutVersion&&p.ReviveVersion==cast.ReviveVersion&&now+.001>=cast.Started+cast.Duration&&now<=cast.Started+cast.Duration+5;}
public bool FinishTime(int actor,long castId,HuntWeapon weapon,HuntSnapshot state,out double readyAt){readyAt=0;Cast cast;if(!casts.TryGetValue(actor,out cast)||cast.Signal.CastId!=castId||cast.Signal.Weapon!=weapon||!cast.Signal.InScope(state))return false;HuntPlayer p=state.Find(actor);if(p==null||p.LoadoutVersion!=cast.LoadoutVersion||p.ReviveVersion!=cast.ReviveVersion)return false;readyAt=cast.Started+cast.Duration;return true;}
public void Retire(int actor,long castId){Cast cast;if(casts.TryGetValue(actor,out cast)&&cast.Signal.CastId==castId)casts.Remove(actor);}
sealed class Cast{internal HuntCastSignal Signal;internal double Started,Duration;internal int LoadoutVersion,ReviveVersion;}}
}
