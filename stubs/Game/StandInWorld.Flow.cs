// Stand-in only (no counterpart in the host game): world actions for the mode's flow — remote peers
// that greet, report their loaded state, vote, join, leave or take over as host (each a hunt packet
// built with the mod's WireCodec and delivered as that actor's Photon event), the local player
// holding movement keys or being pushed, and a native object breaking under the adapter.
using System;
using System.Collections.Generic;
using System.Linq;
using HuntMod.Core;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public static partial class StandInWorld
{
    const byte HuntEvent = 198;
    static readonly Dictionary<int, byte[]> lastCommand = new Dictionary<int, byte[]>();
    static long peerSequence;

    /// <summary>Delivers that actor's packet; returns the message of the host's direct reply to it, if any.</summary>
    static string Deliver(int actor, HuntPacket packet) { byte[] bytes = WireCodec.Encode(packet); if (packet.Kind == PacketKind.Command) lastCommand[actor] = bytes; return Reply(actor, bytes); }
    static string Reply(int actor, byte[] bytes)
    {
        int sent = PhotonStandIn.SentEvents.Count; PhotonStandIn.DeliverEvent(actor, HuntEvent, bytes);
        for (int i = sent; i < PhotonStandIn.SentEvents.Count; i++)
            if (PhotonStandIn.SentEvents[i].TargetActors != null && WireCodec.TryDecode(PhotonStandIn.SentEvents[i].Content as byte[], out HuntPacket p) && p.Kind == PacketKind.State && p.Message != "") return p.Message;
        return null;
    }

    /// <summary>The last hunt state that reached that actor, as its client holds it; null before any.</summary>
    public static HuntSnapshot PeerView(int actor)
    {
        for (int i = PhotonStandIn.SentEvents.Count - 1; i >= 0; i--)
        {
            PhotonStandIn.SentEvent e = PhotonStandIn.SentEvents[i];
            if (e.Code == HuntEvent && e.Reaches(actor) && WireCodec.TryDecode(e.Content as byte[], out HuntPacket p) && p.Kind == PacketKind.State) return p.State;
        }
        return null;
    }

    /// <summary>A remote client's periodic hello: its mode is ready and its body loaded.</summary>
    public static void PeerHello(int actor) => Deliver(actor, new HuntPacket { Kind = PacketKind.Hello, Ready = true, FlowReady = true, Loaded = true });

    /// <summary>A remote client in a full run settles at once: its hello and petrification baseline, then its receipt for the state that answers them.</summary>
    public static void PeerReady(int actor) { PeerStep(actor); PeerStep(actor); }

    /// <summary>A remote player clicks a vote button: a Vote command against the state it holds; returns the host's reply code.</summary>
    public static string PeerVote(int actor, bool agree)
    {
        HuntSnapshot s = PeerView(actor);
        return Deliver(actor, new HuntPacket { Kind = PacketKind.Command, Command = new HuntCommand { Session = s.Session, AuthorityTerm = s.AuthorityTerm, Run = s.Run, Round = s.Round, Stage = s.Stage,
            VoteId = s.VoteId, Sequence = Math.Max(++peerSequence, s.Find(actor).LastCommandSequence + 1), Kind = CommandKind.Vote, Agree = agree } });
    }

    /// <summary>The network delivers that actor's last command once more.</summary>
    public static string PeerReplay(int actor) => Reply(actor, lastCommand[actor]);

    /// <summary>Photon hands the master client role to that actor.</summary>
    public static void SetMaster(int actor) => PhotonStandIn.SetMaster(actor);

    /// <summary>A remote player becomes master and, as its new host engine does, sends the match it inherited from the state it held.</summary>
    public static void PeerTakeOver(int actor)
    {
        HuntSnapshot held = PeerView(actor);
        PhotonStandIn.SetMaster(actor); StandInFrames.Step();
        HuntSnapshot state = HuntEngine.SuspendForNewHost(held, actor, new HuntRules(), new NoCombat(), 0).Snapshot;
        Deliver(actor, new HuntPacket { Kind = PacketKind.State, State = state });
    }
    sealed class NoCombat : ICombatWorld
    {
        public bool ValidateAttack(int attacker, int target, HuntWeapon weapon, out string reason) { reason = "remote"; return false; }
        public bool ValidateDartShot(int attacker, int reportedTarget, out int actualTarget, out string reason) { actualTarget = 0; reason = "remote"; return false; }
        public bool TryGetPosition(int actor, out HuntPosition position) { position = default; return false; }
    }

    /// <summary>A player joins the room and their character spawns; returns the new actor number.</summary>
    public static int PeerJoin() { int actor = PhotonStandIn.AddPlayer().ActorNumber; AddCharacter(actor); return actor; }

    /// <summary>A remote player leaves: their character goes and Photon drops them from the room.</summary>
    public static void PeerLeave(int actor) { UnityEngine.Object.Destroy(Body(actor).gameObject); PhotonStandIn.RemovePlayer(actor); }

    /// <summary>The local player holds the movement and jump keys: the input the game samples each frame.</summary>
    public static void HoldMove(float x, float y) { CharacterInput input = Character.localCharacter.input; input.movementInput = new Vector2(x, y); input.jumpIsPressed = x != 0 || y != 0; }

    /// <summary>Something shoves the local body by that offset.</summary>
    public static void Push(float x, float z) { Character.localCharacter.GetComponent<Rigidbody>().position += new Vector3(x, 0f, z); }

    /// <summary>What the local body does now: its sampled input, whether it may move, where it stands, its statuses that are not zero and whether it hangs on a climb handle.</summary>
    public static string LocalBody()
    {
        Character ch = Character.localCharacter; CharacterAfflictions afflictions = ch.refs.afflictions;
        string statuses = string.Join(" ", Enum.GetValues<CharacterAfflictions.STATUSTYPE>().Where(t => afflictions.GetCurrentStatus(t) != 0f).Select(t => t + "=" + afflictions.GetCurrentStatus(t).ToString("0.##")));
        return "input=" + ch.input.movementInput + " canMove=" + ch.CheckMovement() + " at=" + ch.Center + " hanging=" + UnityEngine.Object.FindObjectsOfType<ClimbHandle>().Any(h => h.hanger == ch) + (statuses.Length > 0 ? " " + statuses : "");
    }

    /// <summary>What lies within that many metres of the local body: each item's name and distance.</summary>
    public static string ItemsNear(float meters)
    {
        List<string> seen = new List<string>();
        foreach (Item item in UnityEngine.Object.FindObjectsOfType<Item>()) { float d = Vector3.Distance(item.transform.position, Character.localCharacter.Center); if (d <= meters) seen.Add(item.name + " " + d.ToString("0.00")); }
        return string.Join(", ", seen);
    }

    /// <summary>The user edits a loaded plugin's setting (as a config manager does), e.g. Mode VoteSeconds 0.5.</summary>
    public static void EditConfig(string section, string key, string value)
    {
        foreach (BepInEx.BaseUnityPlugin plugin in UnityEngine.Object.FindObjectsOfType<BepInEx.BaseUnityPlugin>())
            foreach (BepInEx.Configuration.ConfigEntryBase entry in plugin.Config.Entries)
                if (entry.Definition.Section == section && entry.Definition.Key == key) entry.BoxedValue = Convert.ChangeType(value, entry.SettingType, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The map loses the data of the segment it is on: a broken native object under the adapter.</summary>
    public static void BreakMapSegment() { MapHandler map = Singleton<MapHandler>.Instance; map.segments[(int)map.GetCurrentSegment()] = null; }
}
