namespace HuntMod.Core{public sealed class HuntPacket{public PacketKind Kind;public string Message="";public bool Ready,FlowReady,Loaded;public HuntCommand Command;public HuntSnapshot State;public HuntEffectReceipt Effects;public HuntCastSignal Cast;public HuntPetrifyReport Petrify;public HuntFlareSignal Flare;public HuntPropSignal Prop;public HuntSpecialSignal Special;}
}
