/*
 * Makes thrown balls, medicine, pitons and a regression item follow hunt rules while a round is
 * live. Harmony prefixes switch off the game's own piton timer and break-on-collision for objects
 * carrying hunt components, and send ball collisions into HuntBallFlight instead. Outgoing signals
 * are stamped with the current snapshot's session, term, run, round and stage, encoded as prop
 * packets and sent over Photon RPCs. Receivers keep a signal only if Decode passes it through
 * PropSignalChecks against their own snapshot. Piton messages that fail only that check are held
 * and retried every frame.
 */
using System;
using System.Collections;
using HarmonyLib;
using HuntMod.Core;
using Photon.Pun;
using UnityEngine;
namespace HuntMod.Runtime;
/// <summary>
/// Returning false skips the original Update, so the native timer runs only for pitons with no
/// HuntPitonLife above them; the others are driven by HuntPitonLife's budget.
/// </summary>
[HarmonyPatch(typeof(ShittyPiton), "Update")] internal static class HuntPitonNativeTimerGate { private static bool Prefix(ShittyPiton __instance) => __instance.GetComponentInParent<HuntPitonLife>()==null; }
public sealed class HuntPropMarker:MonoBehaviour{public HuntPropKind Kind;}
internal static class HuntPropRuntime{
 internal static HuntSnapshot State=>HuntApi.Plugin==null?null:HuntApi.Plugin.CurrentView;
 /// <summary>
 /// Every prop behaviour is gated on this; leaving the room, missing bindings, or a disabled, stale
 /// or not-ready plugin turns it false, and so does a snapshot that CampfireRules.Playing rejects.
 /// </summary>
 internal static bool Running=>PhotonNetwork.InRoom&&NativePropBindings.Ready&&HuntApi.Plugin!=null&&HuntApi.Plugin.isActiveAndEnabled&&HuntApi.Plugin.Fresh&&HuntApi.Plugin.AdapterReady&&CampfireRules.Playing(State);
 /// <summary>
 /// An item counts only if it has a marker and its itemID equals the prefab defined for that
 /// marker's kind. On failure kind is left as PoisonBall, so callers must check the return value.
 /// </summary>
 internal static bool Is(Item item,out HuntPropKind kind){kind=HuntPropKind.PoisonBall;if(item==null)return false;var marker=item.GetComponent<HuntPropMarker>();if(marker==null)return false;var prefab=HuntPropDefinitions.Prefab(marker.Kind);if(prefab==null||item.itemID!=prefab.itemID)return false;kind=marker.Kind;return true;}
 /// <summary>
 /// Stamps the snapshot's identity fields and PhotonNetwork.Time so receivers can reject signals
 /// from another session, term, run, round or stage; it reads State without a null check.
 /// </summary>
 internal static HuntPropSignal Signal(PropSignalKind kind,int view,Guid item){var s=State;return new HuntPropSignal {Session=s.Session,AuthorityTerm=s.AuthorityTerm,Run=s.Run,Round=s.Round,Stage=s.Stage,StageKey=s.StageKey,Kind=kind,ViewId=view,ItemIdentity=item,At=PhotonNetwork.Time};}
 internal static byte[]Encode(HuntPropSignal signal)=>WireCodec.Encode(new HuntPacket{Kind=PacketKind.Prop,Prop=signal});
 /// <summary>
 /// Returns null for a missing or inactive plugin, no sender, undecodable bytes, a non-prop packet,
 /// or rejection by PropSignalChecks for this sender, kind, view and time. Callers cannot tell
 /// these causes apart.
 /// </summary>
 internal static HuntPropSignal Decode(byte[]bytes,PhotonMessageInfo info,PropSignalKind kind,int view){var state=State;var plugin=HuntApi.Plugin;if(plugin==null||!plugin.isActiveAndEnabled||!plugin.Fresh||!plugin.AdapterReady||info.Sender==null||!WireCodec.TryDecode(bytes,out var packet)||packet.Kind!=PacketKind.Prop)return null;var signal=packet.Prop;return PropSignalChecks.Accept(state,signal,info.Sender.ActorNumber,kind,view,PhotonNetwork.Time)?signal:null;}
}
internal sealed class HuntBallFlight:MonoBehaviour{
 /// <summary>
 /// spent stops re-arming and further impacts once this client has handled a hit; received makes
 /// the impact RPC apply once. One effects instance is shared by all balls.
 /// </summary>
 public Item Item;public HuntPropKind Kind;public float Radius,BreakScale=1f;bool spent,received;static readonly NativeBallEffects effects=new NativeBallEffects();
 void FixedUpdate(){if(!spent)NativeBallCollision.Arm(Item);}
 internal void Collision(Collision collision){var breakable=Item==null?null:Item.GetComponentInChildren<Breakable>(true);if(!spent&&NativeBallCollision.TryImpact(Item,breakable,collision,out var speed))Impact(collision.collider,speed);}
 /// <summary>
 /// Breaking needs speed strictly above minBreakVelocity. A ball counts as thrown if its throw time
 /// lies between 0 and 30 seconds ago. A hit on the thrower within 0.3 s is ignored: thrown at
 /// t=10, contact at 10.2 returns, contact at 10.4 goes on.
 /// </summary>
 void Impact(Collider collider,float speed){if(spent||!NativeBallCollision.Physical(Item))return;var breakable=Item.GetComponentInChildren<Breakable>(true);if(breakable==null||speed<=breakable.minBreakVelocity)return;var thrower=NativePropBindings.Thrower(Item);var target=collider.GetComponentInParent<Character>();var thrown=thrower!=null&&thrower.photonView!=null&&NativePropBindings.ThrowAmount(Item)>0&&Time.time>=NativePropBindings.ThrowTime(Item)&&Time.time-NativePropBindings.ThrowTime(Item)<=30;if(thrown&&target==thrower&&Time.time-NativePropBindings.ThrowTime(Item)<.3f)return;
  // Dead, warping or viewless targets become actor 0, so the ball still breaks but hits nobody.
  // Affect needs an accepted host result for a thrown ball, a thrower not pending revive, and a
  // target not protected at the current network time.
  if(target!=null&&(target.data==null||target.data.dead||target.warping||target.photonView==null))target=null;var state=HuntPropRuntime.State;var actor=target==null?0:target.photonView.OwnerActorNr;var result=thrown?HuntApi.HostBallImpact(thrower.photonView.OwnerActorNr,actor,Kind,Item.data.guid,state.StageKey):null;var signal=HuntPropRuntime.Signal(PropSignalKind.BallImpact,Item.photonView.ViewID,Item.data.guid);var targetState=actor==0?null:HuntPropRuntime.State.Find(actor);var throwerState=thrown?HuntPropRuntime.State.Find(thrower.photonView.OwnerActorNr):null;if(target!=null&&targetState!=null){signal.TargetActor=actor;signal.TargetView=target.photonView.ViewID;signal.TargetReviveVersion=targetState.ReviveVersion;signal.Affect=result!=null&&result.Accepted&&throwerState!=null&&!throwerState.PendingRevive&&!HuntPropRuntime.State.Protected(actor,PhotonNetwork.Time);}
  // spent is set before sending so later collisions here send nothing more; RpcTarget.All also
  // delivers the impact back to this client.
  spent=true;Item.photonView.RPC("HuntBallImpact",RpcTarget.All,HuntPropRuntime.Encode(signal));if(HuntApi.Plugin!=null)HuntApi.Plugin.Note("[hunt-ball] host impact source=native-collision kind="+Kind+" item="+Item.data.guid+" target="+actor+" speed="+speed.ToString("0.0")+" threshold="+breakable.minBreakVelocity.ToString("0.0"));
 }
 /// <summary>
 /// Both flags are set, so later collisions and duplicate RPCs on this client do nothing. Damage
 /// protection is false when no flow adapter or status exists.
 /// </summary>
 [PunRPC] void HuntBallImpact(byte[]bytes,PhotonMessageInfo info){if(received||Item==null||Item.photonView==null||Item.data==null)return;var signal=HuntPropRuntime.Decode(bytes,info,PropSignalKind.BallImpact,Item.photonView.ViewID);if(signal==null||signal.ItemIdentity!=Item.data.guid)return;received=spent=true;var local=Character.localCharacter;var status=NativeFlowAdapter.Active==null?null:NativeFlowAdapter.Active.Status;effects.Apply(HuntPropRuntime.State,signal,Kind,local,status!=null&&status.DamageProtected(local),PhotonNetwork.Time);
  var breakable=Item.GetComponentInChildren<Breakable>(true);
  // Break sounds and debris are visual only; debris is scaled by BreakScale, has its colliders off
  // and is destroyed after 5 seconds.
  if(breakable!=null){foreach(var sfx in breakable.breakSFX)if(sfx!=null)sfx.Play(transform.position);foreach(var prefab in breakable.instantiateNonItemOnBreak)if(prefab!=null){var debris=UnityEngine.Object.Instantiate(prefab,transform.position,transform.rotation);debris.transform.localScale*=BreakScale;foreach(var collider in debris.GetComponentsInChildren<Collider>(true))collider.enabled=false;UnityEngine.Object.Destroy(debris,5);}}
  // Every client hides the ball and turns off its colliders, but only the owner destroys the
  // networked object.
  foreach(var renderer in Item.GetComponentsInChildren<Renderer>(true))renderer.enabled=false;foreach(var collider in Item.GetComponentsInChildren<Collider>(true))collider.enabled=false;if(Item.photonView.IsMine)StartCoroutine(DestroySpent());
 }
 /// <summary>
 /// Ownership and existence are checked again after the 0.15 s realtime wait, since either may
 /// change meanwhile.
 /// </summary>
 IEnumerator DestroySpent(){yield return new WaitForSecondsRealtime(.15f);if(Item!=null&&Item.photonView!=null&&Item.photonView.IsMine)PhotonNetwork.Destroy(Item.gameObject);}
}
/// <summary>
/// Returning false skips the game's break handling, but only for breakables under a HuntBallFlight
/// while Running holds; otherwise the original runs.
/// </summary>
[HarmonyPatch(typeof(Breakable),"OnCollisionEnter")]internal static class HuntBallNativeBreakGate{private static bool Prefix(Breakable __instance,Collision collision){var flight=__instance.GetComponentInParent<HuntBallFlight>();if(flight==null||!HuntPropRuntime.Running)return true;flight.Collision(collision);return false;}}
/// <summary>
/// Applies only for a local, living, non-warping character with afflictions holding a verified
/// prop; the note is logged only when effects.Apply returns true.
/// </summary>
public sealed class Action_HuntMedicine:ItemAction{static readonly NativeMedicineEffects effects=new NativeMedicineEffects();public override void RunAction(){var character=base.character;var state=HuntPropRuntime.State;if(!HuntPropRuntime.Running||character==null||!character.IsLocal||character.data==null||character.data.dead||character.warping||character.refs==null||character.refs.afflictions==null||!HuntPropRuntime.Is(item,out var kind)||item.data==null||!effects.Apply(state,item.data.guid,kind,character))return;if(HuntApi.Plugin!=null)HuntApi.Plugin.Note("[hunt-medicine] native consumed kind="+kind+" item="+item.data.guid);}}
/// <summary>
/// The master counts hang time in the budget, sends a buffered crack RPC when little time remains
/// and a buffered break RPC when it runs out; buffering lets later joiners replay both.
/// </summary>
internal sealed class HuntPitonLife:MonoBehaviour{
 /// <summary>
 /// crackRequested and sent keep the master from sending each RPC more than once; pending bytes
 /// hold a message that Decode did not yet accept.
 /// </summary>
 public ClimbHandle Handle;public ShittyPiton NativePiton;PhotonView view;readonly PitonHangBudget budget=new PitonHangBudget();bool sent,broken,cracking,crackRequested;byte[]pendingBreak,pendingCrack;PhotonMessageInfo pendingBreakInfo,pendingCrackInfo;
 void Start(){view=GetComponent<PhotonView>();if(Handle==null)Handle=GetComponentInChildren<ClimbHandle>(true);if(NativePiton==null)NativePiton=GetComponentInChildren<ShittyPiton>(true);if(Handle!=null){Handle.onHangStart+=OnHang;Handle.onHangStop+=OnStop;}}
 /// <summary>
 /// Only the master counts hanging, and only while Running; OnStop stops the hang regardless of
 /// Running.
 /// </summary>
 void OnHang(Character character){if(PhotonNetwork.IsMasterClient&&HuntPropRuntime.Running)budget.SetHanging(character!=null,PhotonNetwork.Time);}
 void OnStop(){if(PhotonNetwork.IsMasterClient)budget.SetHanging(false,PhotonNetwork.Time);}
 void Update(){
  // Crack and break both use PropSignalKind.PitonBreak and differ only by RPC name; a held message
  // is applied once Decode accepts it.
  if(pendingCrack!=null&&!cracking&&HuntPropRuntime.Decode(pendingCrack,pendingCrackInfo,PropSignalKind.PitonBreak,view==null?0:view.ViewID)!=null){pendingCrack=null;ApplyCrack();}
  if(pendingBreak!=null&&!broken&&HuntPropRuntime.Decode(pendingBreak,pendingBreakInfo,PropSignalKind.PitonBreak,view==null?0:view.ViewID)!=null){pendingBreak=null;ApplyBreak();}
  // A native piton that is already cracking is adopted, so its crack keeps growing each frame
  // until broken.
  if(NativePropBindings.PitonCracking(NativePiton))cracking=true;
  if(cracking&&!broken)NativePropBindings.GrowPitonCrack(NativePiton);
  if(broken||sent||view==null||Handle==null)return;
  // On non-master clients, or when not Running, the budget is paused so no hang time accrues.
  if(!PhotonNetwork.IsMasterClient||!HuntPropRuntime.Running){budget.Pause(PhotonNetwork.Time);return;}
  // The hanger is polled every frame as well as tracked through the hang events.
  budget.SetHanging(Handle.hanger!=null,PhotonNetwork.Time);
  // Fires once when 1.5 or fewer units remain, ahead of the break.
  if(!crackRequested&&budget.Remaining<=1.5){crackRequested=true;view.RPC("HuntPitonCrack",RpcTarget.AllBuffered,HuntPropRuntime.Encode(HuntPropRuntime.Signal(PropSignalKind.PitonBreak,view.ViewID,Guid.Empty)));}
  if(budget.Broken){sent=true;view.RPC("HuntPitonBreak",RpcTarget.AllBuffered,HuntPropRuntime.Encode(HuntPropRuntime.Signal(PropSignalKind.PitonBreak,view.ViewID,Guid.Empty)));}
 }
 [PunRPC] void HuntPitonCrack(byte[]bytes,PhotonMessageInfo info){
  if(cracking)return;
  if(view==null)view=GetComponent<PhotonView>();
  // Messages not from the master, undecodable, of another kind or for another view are dropped for
  // good.
  if(view==null||info.Sender==null||!info.Sender.IsMasterClient||!WireCodec.TryDecode(bytes,out var packet)||packet.Kind!=PacketKind.Prop||packet.Prop.Kind!=PropSignalKind.PitonBreak||packet.Prop.ViewId!=view.ViewID)return;
  // Messages that fail only the snapshot check are held; a newer one replaces the one held.
  if(HuntPropRuntime.Decode(bytes,info,PropSignalKind.PitonBreak,view.ViewID)==null){pendingCrack=bytes;pendingCrackInfo=info;return;}
  ApplyCrack();
 }
 void ApplyCrack(){if(NativePiton==null)NativePiton=GetComponentInChildren<ShittyPiton>(true);cracking=true;NativePropBindings.StartPitonCrack(NativePiton);}
 [PunRPC] void HuntPitonBreak(byte[]bytes,PhotonMessageInfo info){
  if(broken)return;if(view==null)view=GetComponent<PhotonView>();
  if(Handle==null)Handle=GetComponentInChildren<ClimbHandle>(true);
  if(view==null||info.Sender==null||!info.Sender.IsMasterClient||!WireCodec.TryDecode(bytes,out var packet)||packet.Kind!=PacketKind.Prop||packet.Prop.Kind!=PropSignalKind.PitonBreak||packet.Prop.ViewId!=view.ViewID)return;
  if(HuntPropRuntime.Decode(bytes,info,PropSignalKind.PitonBreak,view.ViewID)==null){
   pendingBreak=bytes;pendingBreakInfo=info;return;
  }
  ApplyBreak();
 }
 void ApplyBreak(){
  // Setting sent stops the master's budget logic. Every collider and renderer under the piton is
  // switched off.
  broken=sent=true;if(NativePiton==null)NativePiton=GetComponentInChildren<ShittyPiton>(true);NativePropBindings.BreakPiton(NativePiton,Handle);
  foreach(var collider in GetComponentsInChildren<Collider>(true))collider.enabled=false;foreach(var renderer in GetComponentsInChildren<Renderer>(true))renderer.enabled=false;
 }
 void OnDestroy(){if(Handle!=null){Handle.onHangStart-=OnHang;Handle.onHangStop-=OnStop;}}
}
/// <summary>
/// Only the local holder of a verified Regression item can send; the request goes to the snapshot's
/// host actor, and nothing is sent if SpecialNative.Signal returns null.
/// </summary>
public sealed class Action_HuntRegression:ItemAction{public override void RunAction(){var character=base.character;if(!HuntPropRuntime.Running||character==null||!character.IsLocal||character.photonView==null||item==null||item.photonView==null||item.data==null||!HuntSpecialDefinitions.Is(item,HuntSpecialKind.Regression)||item.holderCharacter!=character)return;var signal=SpecialNative.Signal(SpecialSignalKind.RegressionRequest,item.photonView.ViewID,item.data.guid,character);if(signal!=null)HuntApi.Plugin.SendSpecial(signal,HuntPropRuntime.State.HostActor);}}
