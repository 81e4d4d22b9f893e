using System;
using System.Linq;
using HuntMod.Core;
using HuntMod.Runtime;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace HuntMod.Tests.Runtime;

public class CombatJobTests
{
    readonly ITestOutputHelper log;
    public CombatJobTests(ITestOutputHelper log) { this.log = log; }

    /// <summary>Runs the world while every remote peer's client answers each half second.</summary>
    static void Play(World w, float seconds, int peers)
    {
        for (float t = 0; t < seconds; t += .5f) { for (int a = 2; a <= peers + 1; a++) StandInWorld.PeerStep(a); w.Run(.5f); }
    }

    /// <summary>Roles set by the vote: the local player is the hunter when localHunter, else peer 2 (the only volunteer).</summary>
    static World Roles(int peers, bool localHunter)
    {
        World w = new World(peers);
        w.BeginExpedition(); Play(w, 2, peers);
        w.Press(KeyCode.Y); Assert.Equal(HuntPhase.Voting, World.State.Phase);
        HuntApi.Vote(localHunter); for (int a = 2; a <= peers + 1; a++) w.Command(a, CommandKind.Vote, !localHunter && a == 2);
        Play(w, 2, peers);
        Assert.Equal(HuntPhase.HunterDelay, World.State.Phase);
        return w;
    }

    void Dump()
    {
        log.WriteLine(World.State.Phase + " " + HuntApi.LastMessage);
        foreach (var p in World.State.Players) log.WriteLine($"{p.Actor} {p.Role} loaded={p.Loaded} inv={p.InventoryResetVersion} lo={p.LoadoutVersion} pet={p.Petrify} init={p.PetrifyInitialized}");
        foreach (var e in StandInFrames.Errors) log.WriteLine("ERR " + e);
    }

    static string Slots(int actor) => string.Join(",", StandInWorld.Body(actor).player.itemSlots.Select(s => s.IsEmpty() ? "-" : s.prefab.UIData.itemName));

    [Fact]
    public void Loadout_gives_the_hunter_bound_knife_and_blowgun_and_counts_its_receipt()
    {
        using World w = Roles(2, false);
        Play(w, 2, 2);
        Assert.Equal("猎刀,猎人吹箭筒,-", Slots(2));
        Assert.Equal("-,-,-", Slots(1)); Assert.Equal("-,-,-", Slots(3));
        Assert.True(World.Player(2).Loaded);
        StandInWorld.Body(2).refs.items.DropItemRpc(0f, 0); w.Run(.5f);
        Assert.Equal("猎刀,猎人吹箭筒,-", Slots(2));
        Assert.Empty(StandInFrames.Errors);
    }

    /// <summary>Roles with the local player as hunter, past the 30 s hunter delay, knife in hand facing peer 2.</summary>
    static World Hunting(int peers)
    {
        World w = Roles(peers, true); Play(w, 30, peers);
        Assert.Equal(HuntPhase.Active, World.State.Phase);
        StandInWorld.Equip(1, 0); StandInWorld.Face(1, 1, 0, 0);
        return w;
    }

    [Fact]
    public void Knife_secondary_petrifies_the_survivor_the_host_ray_picks_then_cools_down()
    {
        using World w = Hunting(1);
        Assert.True(StandInWorld.UseHeld(1, false));
        Play(w, 1, 1);
        Assert.Equal(40f, World.Player(2).Petrify);
        Assert.Contains("10s", World.Screen);
        Assert.Equal("Hunt_hunter_knife", Assert.Single(w.Plugin.GetComponent<AudioSource>().Played).name);
        Assert.False(StandInWorld.UseHeld(1, false));
        HuntApi.KnifeHit(2); w.Run(.1f);
        Assert.Equal("no-knife-or-cooldown", HuntApi.LastMessage);
        Assert.Equal(40f, World.Player(2).Petrify);
        Assert.Empty(StandInFrames.Errors);
    }

    [Fact]
    public void Dart_from_a_remote_hunter_petrifies_and_slows_the_local_survivor_and_reaches_every_client()
    {
        using World w = Roles(1, false); Play(w, 31, 1);
        StandInWorld.Equip(2, 1); StandInWorld.Face(2, -1, 0, 0); w.Run(.1f);
        StandInWorld.PeerCast(2, true); Play(w, 1.5f, 1);
        StandInWorld.PeerHit(2, true, 1); w.Run(.5f);
        Assert.Equal(10f, World.Player(1).Petrify);
        Assert.Contains(PhotonStandIn.SentRpcs, r => r.Method == "RPC_DartImpact" && r.Target == RpcTarget.All && (int)r.Args[0] == 1000);
        Assert.Contains("被减速", World.Screen); Assert.Contains("攀爬消耗增加", World.Screen);
        CharacterMovement move = StandInWorld.Body(1).GetComponent<CharacterMovement>(); float slowed = move.GetMovementForce();
        Assert.True(World.Player(2).DartReadyAt - World.State.ServerTime > 55);
        w.Run(5);
        Assert.Equal(2 * slowed, move.GetMovementForce(), 3);
        Assert.DoesNotContain("被减速", World.Screen);
        Assert.Empty(StandInFrames.Errors);
    }
}
