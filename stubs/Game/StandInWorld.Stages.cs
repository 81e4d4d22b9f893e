// Stand-in only (no counterpart in the host game): the world actions of camps and stages, the
// summit, the flare finale, a remote host's state broadcast and the end cutscene — each through the game method the plugin patches.
using UnityEngine;
using Zorro.Core;

public static partial class StandInWorld
{
    /// <summary>A player lights the campfire of that segment (advance: whether it moves the map on): every client runs Light_Rpc.</summary>
    public static void LightCampfire(int segment, bool advance) { MapHandler.GetCampfireRoot(segment).GetComponent<Campfire>().Light_Rpc(advance); }

    /// <summary>The map moves on to that segment.</summary>
    public static void GoToSegment(int segment) { Singleton<MapHandler>.Instance.GoToSegment((Segment)segment); }

    /// <summary>The local player's character reaches that progress point and its title shows.</summary>
    public static void ReachProgressPoint(int index) { MountainProgressHandler handler = Singleton<MountainProgressHandler>.Instance; handler.TriggerReached(handler.progressPoints[index], true); }

    /// <summary>The actor takes a flare in hand: the game's flare item (its template made once) in the third slot, equipped.</summary>
    public static void HoldFlare(int actor)
    {
        if (!ItemDatabase.TryGetItem(FlareId, out Item flare)) flare = Template("Flare", FlareId, "Flare", typeof(Flare));
        Body(actor).player.itemSlots[2].SetItem(flare, new ItemInstanceData(System.Guid.NewGuid())); Equip(actor, 2);
    }
    public const ushort FlareId = 32;

    static Flare HeldFlare(int actor) => Body(actor).data.currentItem.GetComponentInChildren<Flare>(true);

    /// <summary>The actor lights the flare in hand.</summary>
    public static void LightFlare(int actor) { HeldFlare(actor).LightFlare(); }

    /// <summary>A remote peer's own game lights the flare in its hand (no hunt client asks the host): its Lit data syncs.</summary>
    public static void PeerFlareLit(int actor) { Body(actor).data.currentItem.GetData<BoolItemData>(DataEntryKey.Lit).Value = true; }

    /// <summary>The lit flare in the actor's hand calls the helicopter.</summary>
    public static void SummonHelicopter(int actor) { HeldFlare(actor).TriggerHelicopter(); }

    static HuntMod.Core.HuntSnapshot peerHost;
    /// <summary>The remote host that took over (see PeerTakeOver) broadcasts its match in that phase, at its next revision.</summary>
    public static void PeerHostBroadcast(int actor, HuntMod.Core.HuntPhase phase)
    {
        HuntMod.Core.HuntSnapshot held = PeerView(actor);
        if (peerHost == null || peerHost.HostActor != actor || peerHost.Session != held.Session) peerHost = HuntMod.Core.HuntEngine.SuspendForNewHost(held, actor, new HuntMod.Core.HuntRules(), new NoCombat(), 0).Snapshot;
        peerHost.Phase = phase; peerHost.Revision++;
        Deliver(actor, new HuntMod.Core.HuntPacket { Kind = HuntMod.Core.PacketKind.State, State = peerHost });
    }

    /// <summary>The game prepares its closing cinematic.</summary>
    public static void EndCutscene() { Singleton<PeakHandler>.Instance.PrepareEndCutscene(); }
}
