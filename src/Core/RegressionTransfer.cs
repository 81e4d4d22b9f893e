/*
 * Tracks one regression warp through two steps. First comes an Ack from the warped actor, with
 * fields identical to the warp and sent before its due time. Then Confirm checks the destination
 * through SpecialChecks.Target. Expired also reports true once the transfer has completed.
 */
namespace HuntMod.Core{public sealed class RegressionTransfer{readonly HuntSpecialSignal warp;bool acknowledged,completed;public RegressionTransfer(HuntSpecialSignal value){warp=value.Clone();}public HuntSpecialSignal Warp{get{return warp.Clone();}}
/// <summary>
/// Confirm fails until this sets acknowledged. A repeated matching ack still returns true.
/// </summary>
public bool Ack(HuntSnapshot s,HuntSpecialSignal ack,int actualSender,double now){if(completed||ack==null||ack.Kind!=SpecialSignalKind.RegressionAck||actualSender!=warp.Actor||!SpecialChecks.Live(s,ack,now)||!warp.InScope(s)||now>warp.Due||ack.Operation!=warp.Operation||ack.ItemIdentity!=warp.ItemIdentity||ack.ViewId!=warp.ViewId||ack.Actor!=warp.Actor||ack.BodyView!=warp.BodyView||ack.ReviveVersion!=warp.ReviveVersion||ack.At!=warp.At||ack.Due!=warp.Due)return false;acknowledged=true;return true;}
public bool Confirm(HuntSnapshot s,int bodyView,bool aliveAtDestination,double now){if(completed||!acknowledged||!SpecialChecks.Target(s,warp,warp.Actor,bodyView,aliveAtDestination,now))return false;completed=true;return true;}
public bool Expired(HuntSnapshot s,double now){return completed||!SpecialChecks.Live(s,warp,now)||now>warp.Due;}}
}
