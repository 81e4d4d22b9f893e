// Stand-in only (no counterpart in the host game): the world actions of the hunt's combat jobs — a
// character moves, turns, equips a hotbar slot, uses its held item, dies or has its petrification
// changed, each through the game method the plugin patches — and a remote peer's own hunt client,
// which the stand-in world has none of: PeerStep sends what that client's plugin would (hello,
// petrify baseline and reports, effect receipt) as hunt packets through PhotonStandIn.DeliverEvent.
using System;
using System.Collections.Generic;
using HuntMod.Core;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public static partial class StandInWorld
{
    /// <summary>The character stands at the point (its held item moves with it).</summary>
    public static void MoveCharacter(int actor, float x, float y, float z)
    {
        Character ch = Body(actor); Vector3 shift = new Vector3(x, y, z) - ch.transform.position;
        ch.transform.position += shift; if (ch.data.currentItem != null) ch.data.currentItem.transform.position += shift;
    }

    /// <summary>The character looks along the direction.</summary>
    public static void Face(int actor, float x, float y, float z) { Body(actor).data.lookDirection = new Vector3(x, y, z).normalized; }

    /// <summary>The character takes the item of a hotbar slot in hand.</summary>
    public static void Equip(int actor, int slot) { Body(actor).refs.items.EquipSlot(Optionable<byte>.Some((byte)slot)); }

    /// <summary>The character starts its held item's primary (true) or secondary (false) use.</summary>
    public static bool UseHeld(int actor, bool primary)
    {
        Item item = Body(actor).data.currentItem; if (item == null) return false;
        if (primary) item.StartUsePrimary(); else item.StartUseSecondary();
        return primary ? item.isUsingPrimary : item.isUsingSecondary;
    }

    public static void Die(int actor) { Body(actor).Die(); }

    /// <summary>The game makes the character natively invincible (or not).</summary>
    public static void SetInvincible(int actor, bool on) { Body(actor).data.isInvincible = on; }

    /// <summary>The game changes the character's native petrification.</summary>
    public static void SetPetrify(int actor, int amount) { Body(actor).data.SetPetrify(amount); }

    sealed class PeerClient { internal long Sequence, Receipt, Signal, Command, Cast; internal int Written = -1, WrittenVersion = -1, ProvedReset = -1; internal Guid Session; }
    static readonly Dictionary<int, PeerClient> peers = new Dictionary<int, PeerClient>();

    /// <summary>
    /// One step of the remote peer's hunt client on the last state it got: a hello; its native
    /// petrification set to the host's balance when that changes, or a game-side change reported
    /// against it (a baseline first); and an effect receipt for the inventory reset and loadout it
    /// holds and the petrify balance it shows.
    /// </summary>
    public static void PeerStep(int actor)
    {
        Deliver(actor, new HuntPacket { Kind = PacketKind.Hello, Ready = true, FlowReady = true, Loaded = true });
        HuntSnapshot s = PeerView(actor); HuntPlayer me = s == null ? null : s.Find(actor); Character ch = Body(actor);
        if (me == null || !s.Enabled || s.FlowOnly || s.Run < 1 || ch == null) return;
        PeerClient c = Client(actor, s);
        int native = ch.data.petrifyAmount, balance = Math.Max(0, Math.Min(100, (int)Math.Round(me.Petrify, MidpointRounding.AwayFromZero)));
        HuntPetrifyReport report = new HuntPetrifyReport { Session = s.Session, AuthorityTerm = s.AuthorityTerm, Run = s.Run, Round = s.Round, Stage = s.Stage, Epoch = me.PetrifyEpoch,
            BaseVersion = me.PetrifyVersion, ViewId = ch.photonView.ViewID, Before = native, After = native, Baseline = true };
        if (!me.PetrifyInitialized) { if (!me.PendingRevive && !ch.data.dead) { report.Sequence = ++c.Sequence; Deliver(actor, new HuntPacket { Kind = PacketKind.Petrify, Petrify = report }); } }
        else if (c.WrittenVersion != me.PetrifyVersion) { ch.data.SetPetrify(balance); c.Written = balance; c.WrittenVersion = me.PetrifyVersion; }
        else if (native != c.Written)
        {
            report.Baseline = false; report.Before = c.Written; report.LargestGain = Math.Max(0, native - c.Written); report.Sequence = ++c.Sequence;
            Deliver(actor, new HuntPacket { Kind = PacketKind.Petrify, Petrify = report });
        }
        bool empty = true; foreach (ItemSlot slot in ch.player.itemSlots) if (!slot.IsEmpty()) empty = false;
        if (empty) c.ProvedReset = me.InventoryResetVersion;
        bool proved = c.ProvedReset == me.InventoryResetVersion, shown = me.PetrifyInitialized && ch.data.petrifyAmount == balance && c.WrittenVersion == me.PetrifyVersion;
        Deliver(actor, new HuntPacket { Kind = PacketKind.Effects, Effects = new HuntEffectReceipt { Session = s.Session, AuthorityTerm = s.AuthorityTerm, Run = s.Run, Round = s.Round, Stage = s.Stage,
            Sequence = ++c.Receipt, InventoryVersion = proved ? me.InventoryResetVersion : -1, LoadoutVersion = proved ? me.LoadoutVersion : -1,
            PetrifyVersion = shown ? me.PetrifyVersion : -1, PetrifyEpoch = shown ? me.PetrifyEpoch : -1, PetrifyAmount = shown ? balance : -1 } });
    }

    static PeerClient Client(int actor, HuntSnapshot s)
    {
        if (!peers.TryGetValue(actor, out PeerClient c) || c.Session != s.Session) peers[actor] = c = new PeerClient { Session = s.Session };
        return c;
    }

    /// <summary>The remote peer starts its held weapon's use (primary: blowgun, secondary: knife) and its client tells the host the cast began.</summary>
    public static void PeerCast(int actor, bool primary)
    {
        HuntSnapshot s = PeerView(actor); PeerClient c = Client(actor, s); Item item = Body(actor).data.currentItem;
        UseHeld(actor, primary); c.Cast = ++c.Signal;
        Deliver(actor, new HuntPacket { Kind = PacketKind.Cast, Cast = new HuntCastSignal { Session = s.Session, AuthorityTerm = s.AuthorityTerm, Run = s.Run, Round = s.Round, Stage = s.Stage,
            Sequence = c.Cast, CastId = c.Cast, Weapon = primary ? HuntWeapon.Dart : HuntWeapon.Knife, Identity = item.data.guid, ViewId = item.photonView.ViewID } });
    }

    /// <summary>The remote peer's finished cast: its client asks the host for the dart shot (primary) or knife hit on the target.</summary>
    public static void PeerHit(int actor, bool primary, int target)
    {
        HuntSnapshot s = PeerView(actor); PeerClient c = Client(actor, s); c.Command = Math.Max(c.Command, s.Find(actor).LastCommandSequence);
        Deliver(actor, new HuntPacket { Kind = PacketKind.Command, Command = new HuntCommand { Session = s.Session, AuthorityTerm = s.AuthorityTerm, Run = s.Run, Round = s.Round, Stage = s.Stage,
            VoteId = s.VoteId, Sequence = ++c.Command, CastId = c.Cast, Kind = primary ? CommandKind.DartShot : CommandKind.KnifeHit, TargetActor = target } });
    }
}
