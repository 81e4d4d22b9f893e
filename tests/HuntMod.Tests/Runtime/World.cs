using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HuntMod.Core;
using HuntMod.Runtime;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace HuntMod.Tests.Runtime;

/// <summary>
/// The stand-in world with HuntPlugin loaded as examples/Host loads it. Remote peers are played
/// through the Photon stand-in: their packets are built with WireCodec and delivered as events.
/// </summary>
sealed class World : IDisposable
{
    public const byte EventCode = 198;
    public readonly HuntPlugin Plugin;
    public readonly int Peers;
    long sequence;

    public World(int peers = 0)
    {
        Peers = peers;
        // The plugin's registrations run once per game session; a fresh world is a fresh session.
        foreach (Type type in typeof(HuntPlugin).Assembly.GetTypes())
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                if (field.Name == "registering") field.SetValue(null, false);
                else if (field.FieldType.IsArray && typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType.GetElementType())) Array.Clear((Array)field.GetValue(null));
        StandInWorld.Create(peers);
        Plugin = new GameObject("BepInEx_Manager").AddComponent<HuntPlugin>();
        Run(3);
    }

    public void Dispose() { StandInFrames.Reset(); GameStandIn.Reset(); }

    public static HuntSnapshot State => HuntApi.State;
    public static HuntPlayer Player(int actor) => State?.Find(actor);
    public void Run(float seconds) => StandInFrames.Run(seconds);
    /// <summary>Runs the world while every remote peer's client answers each half second.</summary>
    public void Play(float seconds) { for (float t = 0; t < seconds; t += .5f) { for (int a = 2; a <= Peers + 1; a++) StandInWorld.PeerStep(a); Run(.5f); } }
    public void Press(KeyCode key) { StandInFrames.Press(key); StandInFrames.Step(); }

    /// <summary>Clicks the active Button or Toggle of that name, as a player does.</summary>
    public void Click(string name)
    {
        Selectable control = UnityEngine.Object.FindObjectsOfType<Selectable>().First(s => s.gameObject.activeInHierarchy && s.name == name);
        if (control is Button button) button.onClick.Invoke(); else ((Toggle)control).isOn = !((Toggle)control).isOn;
        StandInFrames.Step();
    }

    /// <summary>Every active UI text, as a player sees it.</summary>
    public static string Screen => string.Join("\n", UnityEngine.Object.FindObjectsOfType<TMP_Text>().Where(t => t.gameObject.activeInHierarchy).Select(t => t.text));

    /// <summary>A remote peer's packet, delivered from that actor.</summary>
    public void Send(int actor, HuntPacket packet) { PhotonStandIn.DeliverEvent(actor, EventCode, WireCodec.Encode(packet)); StandInFrames.Step(); }
    public void Hello(int actor) => Send(actor, new HuntPacket { Kind = PacketKind.Hello, Ready = true, FlowReady = true, Loaded = true });

    /// <summary>A remote peer's command against the state it last saw.</summary>
    public void Command(int actor, CommandKind kind, bool agree = false, int target = 0, long castId = 0)
    {
        HuntSnapshot s = State;
        Send(actor, new HuntPacket { Kind = PacketKind.Command, Command = new HuntCommand { Session = s.Session, AuthorityTerm = s.AuthorityTerm, Run = s.Run, Round = s.Round,
            Stage = s.Stage, VoteId = s.VoteId, Sequence = ++sequence, CastId = castId, Kind = kind, TargetActor = target, Agree = agree } });
    }

    /// <summary>The hunt packets the local client sent that reach that actor, oldest first.</summary>
    public static List<HuntPacket> SentTo(int actor) => PhotonStandIn.SentEvents.Where(e => e.Code == EventCode && e.Reaches(actor))
        .Select(e => WireCodec.TryDecode(e.Content as byte[], out HuntPacket p) ? p : null).Where(p => p != null).ToList();

    /// <summary>The host turns full mode on in the lobby and the run starts: the expedition begins by itself.</summary>
    public void BeginExpedition()
    {
        Assert.True(HuntApi.SetEnabled(true), HuntApi.LastMessage);
        StandInWorld.StartRun(); Run(1);
        Assert.Equal(HuntPhase.AwaitingVote, State.Phase);
    }

    /// <summary>The expedition begins, every peer settles and the host opens the vote with Y.</summary>
    public void OpenVote()
    {
        BeginExpedition(); Play(2);
        Press(KeyCode.Y); Assert.Equal(HuntPhase.Voting, State.Phase);
    }

    /// <summary>Roles set by the vote: the host volunteers when hostHunts, the peers listed in volunteers do too; run on to Active past the 30 s hunter delay when active.</summary>
    public static World Roles(int peers, bool hostHunts, bool active = false, params int[] volunteers)
    {
        World w = new World(peers); w.OpenVote();
        HuntApi.Vote(hostHunts); for (int a = 2; a <= peers + 1; a++) w.Command(a, CommandKind.Vote, volunteers.Contains(a));
        w.Play(2); Assert.Equal(HuntPhase.HunterDelay, State.Phase);
        if (active) { w.Play(31); Assert.Equal(HuntPhase.Active, State.Phase); }
        return w;
    }
}
