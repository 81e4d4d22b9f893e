/*
 * Computes deterministic weapon identities per session, run, round, actor and weapon. It also
 * plans which bound slots a player should hold, with the knife in slot 0 and the dart in slot 1,
 * and applies a plan to an inventory through IBoundWeaponSlots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
namespace HuntMod.Core{public sealed class BoundWeaponSlot{public readonly byte Slot;public readonly HuntWeapon Weapon;public readonly Guid Identity;internal BoundWeaponSlot(byte slot,HuntWeapon weapon,Guid identity){Slot=slot;Weapon=weapon;Identity=identity;}}
/// <summary>
/// The identity is the first 16 bytes of a SHA-256 hash over invariant-culture text, so equal
/// inputs give the same Guid on every machine. An invalid scope throws ArgumentException.
/// </summary>
public static class WeaponLoadout{public static Guid Identity(Guid session,int run,int round,int actor,HuntWeapon weapon){if(session==Guid.Empty||run<1||round<1||actor<1||!Enum.IsDefined(typeof(HuntWeapon),weapon))throw new ArgumentException("Invalid weapon bond scope");string text=string.Format(CultureInfo.InvariantCulture,"hunt-weapon-v1|{0}|{1}|{2}|{3}|{4}",session.ToString("N"),run,round,actor,(int)weapon);using(SHA256 sha=SHA256.Create()){byte[] hash=sha.ComputeHash(Encoding.UTF8.GetBytes(text));byte[] id=new byte[16];Array.Copy(hash,id,16);return new Guid(id);}}
public static List<BoundWeaponSlot> Plan(HuntSnapshot state,int actor){var result=new List<BoundWeaponSlot>();if(state==null||!state.Enabled||state.FlowOnly||state.Run<1||state.Round<1)return result;HuntPlayer p=state.Find(actor);if(p==null||!p.Connected)return result;if(p.WantsKnife)result.Add(new BoundWeaponSlot(0,HuntWeapon.Knife,Identity(state.Session,state.Run,state.Round,actor,HuntWeapon.Knife)));if(p.WantsDart)result.Add(new BoundWeaponSlot(1,HuntWeapon.Dart,Identity(state.Session,state.Run,state.Round,actor,HuntWeapon.Dart)));return result;}
/// <summary>
/// The first pass refuses the plan if any unmatched slot is occupied, so nothing is overwritten.
/// The last pass confirms that every slot matches after setting.
/// </summary>
public static bool TryApply(List<BoundWeaponSlot> plan,IBoundWeaponSlots inventory){if(plan==null||inventory==null)return false;foreach(BoundWeaponSlot slot in plan)if(!inventory.Matches(slot)&&!inventory.IsEmpty(slot.Slot))return false;foreach(BoundWeaponSlot slot in plan)if(!inventory.Matches(slot)&&!inventory.TrySet(slot))return false;foreach(BoundWeaponSlot slot in plan)if(!inventory.Matches(slot))return false;return true;}
}
}
