/*
 * Plays combat through World and StandInWorld, then checks hunt state, item slots, screen text,
 * sounds and sent RPCs. Each test builds a match with World.Roles. It then equips, faces, kills or
 * petrifies bodies and advances time with Play or Run before asserting. The helpers Slots,
 * Hunting, Hunted and Curse hold the shared setup and readback. Every test ends by asserting
 * StandInFrames.Errors is empty, so an error logged in any frame fails the test even when the
 * gameplay checks pass.
 */
using System.Linq;
using HuntMod.Core;
using HuntMod.Runtime;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace HuntMod.Tests.Runtime;

public class CombatJobTests
{
    /// <summary>
    /// Joins the three item slots of an actor's body into one comma list, with "-" for an empty
    /// slot, so a whole loadout is compared in one assertion. A body holding items only in the
    /// first two slots yields two names and a trailing "-".
    /// </summary>
    static string Slots(int actor) => string.Join(",", StandInWorld.Body(actor).player.itemSlots.Select(s => s.IsEmpty() ? "-" : s.prefab.UIData.itemName));

    [Fact]
    public void Loadout_gives_the_hunter_bound_knife_and_blowgun_and_counts_its_receipt()
    {
        using World w = World.Roles(2, false, false, 2);
        w.Play(2);
        // Only actor 2, the actor passed as hunter to World.Roles, gets the two items, and its
        // third slot stays empty. The other two actors get nothing.
        Assert.Equal("猎刀,猎人吹箭筒,-", Slots(2));
        Assert.Equal("-,-,-", Slots(1)); Assert.Equal("-,-,-", Slots(3));
        Assert.True(World.Player(2).Loaded);
        // Drops slot 0 and runs half a second. The slots read the same afterwards, so the bound
        // knife does not stay dropped.
        StandInWorld.Body(2).refs.items.DropItemRpc(0f, 0); w.Run(.5f);
        Assert.Equal("猎刀,猎人吹箭筒,-", Slots(2));
        Assert.Empty(StandInFrames.Errors);
    }

    /// <summary>Roles with the local player as hunter, past the 30 s hunter delay, knife in hand facing peer 2.</summary>
    static World Hunting(int peers)
    {
        // Equip(1, 0) puts slot 0 in hand, and Face(1, 1, 0, 0) turns actor 1 along +x.
        World w = World.Roles(peers, true, true);
        StandInWorld.Equip(1, 0); StandInWorld.Face(1, 1, 0, 0);
        return w;
    }

    [Fact]
    public void Knife_secondary_petrifies_the_survivor_the_host_ray_picks_then_cools_down()
    {
        using World w = Hunting(1);
        // UseHeld returns true when the secondary use is accepted. Play(1) lets the cast finish so
        // that the petrify of 40 and the 10 s cooldown text appear.
        Assert.True(StandInWorld.UseHeld(1, false));
        w.Play(1);
        Assert.Equal(40f, World.Player(2).Petrify);
        Assert.Contains("10s", World.Screen);
        Assert.Equal("Hunt_hunter_knife", Assert.Single(w.Plugin.GetComponent<AudioSource>().Played).name);
        // Right after the hit, a second use is refused. A direct HuntApi.KnifeHit is also refused
        // with the cooldown message and petrify stays at 40, so the cooldown gates both the item
        // and the API path.
        Assert.False(StandInWorld.UseHeld(1, false));
        HuntApi.KnifeHit(2); w.Run(.1f);
        Assert.Equal("no-knife-or-cooldown", HuntApi.LastMessage);
        Assert.Equal(40f, World.Player(2).Petrify);
        // After the 10 s cooldown, both bodies are moved to the same spot near (0, 100, 42). Actor
        // 2 is CampProtected there, and the next knife use leaves its petrify at 40.
        w.Play(10); StandInWorld.MoveCharacter(2, 0, 100, 42); StandInWorld.MoveCharacter(1, -2, 100, 42); w.Run(.5f);
        Assert.True(World.Player(2).CampProtected);
        Assert.True(StandInWorld.UseHeld(1, false)); w.Play(1);
        Assert.Equal(40f, World.Player(2).Petrify);
        Assert.Empty(StandInFrames.Errors);
    }

    [Fact]
    public void Knife_of_a_false_hunter_beside_two_hunters_petrifies_50()
    {
        using World w = World.Roles(5, false, true, 2, 3);
        // Actor 1 dies and, after three seconds, is a false hunter with no revive pending.
        // Together with hunters 2 and 3, the knife then deals 50 instead of 40.
        StandInWorld.Die(1); w.Play(3);
        Assert.Equal((HuntRole.FalseHunter, false), (World.Player(1).Role, World.Player(1).PendingRevive));
        // Actor 4 sits 2 m along -x from actor 1, which is why the Face call below uses -1.
        StandInWorld.MoveCharacter(1, 0, 1, 0); StandInWorld.MoveCharacter(4, -2, 1, 0); w.Play(3.5f);
        StandInWorld.Equip(1, 0); StandInWorld.Face(1, -1, 0, 0);
        Assert.True(StandInWorld.UseHeld(1, false)); w.Play(1);
        Assert.Equal(50f, World.Player(4).Petrify);
        Assert.Empty(StandInFrames.Errors);
    }

    [Fact]
    public void Dart_from_a_remote_hunter_petrifies_and_slows_the_local_survivor_and_reaches_every_client()
    {
        using World w = World.Roles(1, false, true, 2);
        // Slot 1 is the blowgun here. Peer 2 casts and hits remotely, and the 1.5 s Play covers
        // the dart cast.
        StandInWorld.Equip(2, 1); StandInWorld.Face(2, -1, 0, 0); w.Run(.1f);
        StandInWorld.PeerCast(2, true); w.Play(1.5f);
        StandInWorld.PeerHit(2, true, 1); w.Run(.5f);
        Assert.Equal(10f, World.Player(1).Petrify);
        // The impact goes out as RPC_DartImpact to RpcTarget.All with a first argument of 1000, so
        // every client applies it, not only the victim.
        Assert.Contains(PhotonStandIn.SentRpcs, r => r.Method == "RPC_DartImpact" && r.Target == RpcTarget.All && (int)r.Args[0] == 1000);
        Assert.Contains("被减速", World.Screen); Assert.Contains("攀爬消耗增加", World.Screen);
        CharacterMovement move = StandInWorld.Body(1).GetComponent<CharacterMovement>(); float slowed = move.GetMovementForce();
        // The hunter's next dart is more than 55 s away, measured against the snapshot's
        // ServerTime.
        Assert.True(World.Player(2).DartReadyAt - World.State.ServerTime > 55);
        w.Run(5);
        // After 5 s the slow is gone: the force is exactly twice the slowed value, so the slow had
        // halved it. The slow text is also gone.
        Assert.Equal(2 * slowed, move.GetMovementForce(), 3);
        Assert.DoesNotContain("被减速", World.Screen);
        Assert.Empty(StandInFrames.Errors);
    }

    /// <summary>Peer 2 is the hunter, past the delay, knife in hand facing the local survivor.</summary>
    static World Hunted()
    {
        World w = World.Roles(1, false, true, 2);
        StandInWorld.Equip(2, 0); StandInWorld.Face(2, -1, 0, 0); w.Run(.1f);
        return w;
    }

    /// <summary>
    /// Reads the local body's Curse status by indexing currentStatuses with the enum's integer
    /// value.
    /// </summary>
    static float Curse => StandInWorld.Body(1).refs.afflictions.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Curse];

    [Fact]
    public void Burst_follows_a_knife_gain_of_40_with_immunity_infinite_stamina_and_speed()
    {
        using World w = Hunted();
        // walk is sampled before the hit, so the burst speed can be checked as a multiple of it.
        Character me = StandInWorld.Body(1); float walk = me.GetComponent<CharacterMovement>().GetMovementForce();
        StandInWorld.PeerCast(2, false); w.Play(1); StandInWorld.PeerHit(2, false, 1); w.Run(.2f);
        Assert.Equal(40, me.data.petrifyAmount);
        // The burst is delayed: stamina is not infinite 0.2 s after the hit but is after 1.2 s
        // more. Speed is then 1.8 times walk.
        Assert.False(me.infiniteStam);
        w.Run(1.2f);
        Assert.True(me.infiniteStam);
        Assert.Equal(1.8f * walk, me.GetComponent<CharacterMovement>().GetMovementForce(), 3);
        // AddStatus returning false shows immunity during the burst. After 5 s more, infinite
        // stamina has ended.
        Assert.False(me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, .2f));
        w.Run(5);
        Assert.False(me.infiniteStam);
        Assert.Empty(StandInFrames.Errors);
    }

    [Fact]
    public void Burst_starts_at_once_on_a_knife_hit_that_native_invincibility_blocks()
    {
        using World w = Hunted();
        Character me = StandInWorld.Body(1); StandInWorld.SetInvincible(1, true);
        StandInWorld.PeerCast(2, false); w.Play(1); StandInWorld.PeerHit(2, false, 1); w.Run(.2f);
        // With native invincibility the hit adds no petrify, yet infinite stamina is already on at
        // 0.2 s, unlike the delayed start above.
        Assert.Equal((0, true), (me.data.petrifyAmount, me.infiniteStam));
        Assert.Empty(StandInFrames.Errors);
    }

    [Fact]
    public void Petrify_sync_writes_the_host_balance_and_applies_native_changes_but_not_stale_reports()
    {
        using World w = Hunted();
        // A native change on the local body reaches the hunt state as 25 within a second. A remote
        // peer's native change to 30 is applied the same way.
        StandInWorld.SetPetrify(1, 25); w.Run(1);
        Assert.Equal(25f, World.Player(1).Petrify);
        StandInWorld.SetPetrify(2, 30); w.Play(1);
        Assert.Equal(30f, World.Player(2).Petrify);
        HuntSnapshot s = World.State; HuntPlayer p = World.Player(2);
        StandInWorld.SetPetrify(2, 90);
        // The report copies the live session fields but uses a BaseVersion one below
        // PetrifyVersion, making it stale. Although the body now reads 90, the host keeps 30.
        w.Send(2, new HuntPacket { Kind = PacketKind.Petrify, Petrify = new HuntPetrifyReport { Session = s.Session, AuthorityTerm = s.AuthorityTerm, Run = s.Run, Round = s.Round, Stage = s.Stage,
            Epoch = p.PetrifyEpoch, BaseVersion = p.PetrifyVersion - 1, ViewId = 2000, Before = 0, After = 90, LargestGain = 90, Sequence = p.PetrifyNativeAck } });
        w.Run(1);
        Assert.Equal(30f, World.Player(2).Petrify);
        Assert.Empty(StandInFrames.Errors);
    }

    [Fact]
    public void Native_death_makes_a_false_hunter_revived_2m_above_with_a_knife_and_a_second_death_curses()
    {
        using World w = Hunted();
        Character me = StandInWorld.Body(1);
        // The first native death turns actor 1 into a false hunter within 0.5 s, and the revive
        // has ended by 3 s later.
        StandInWorld.Die(1); w.Run(.5f);
        Assert.Equal(HuntRole.FalseHunter, World.Player(1).Role);
        w.Run(3);
        Assert.False(World.Player(1).PendingRevive);
        Assert.False(me.data.dead);
        // The revive lands at (0, 3, 0), and the revived body holds only the knife with no curse.
        Assert.Equal(new Vector3(0, 3, 0), me.Center);
        Assert.Equal("猎刀,-,-", Slots(1));
        Assert.Equal(0f, Curse);
        StandInWorld.Die(1); w.Run(3);
        // A second death adds 10 to DeathCurseTotal, which shows as a Curse status of 0.1, the
        // total divided by 100.
        Assert.Equal(10f, World.Player(1).DeathCurseTotal);
        Assert.Equal(.1f, Curse, 3);
        // Turning the mode off clears the curse status back to 0 within a second.
        Assert.True(HuntApi.SetEnabled(false)); w.Run(1);
        Assert.Equal(0f, Curse);
        Assert.Empty(StandInFrames.Errors);
    }

    [Fact]
    public void Dying_again_during_the_revive_restarts_it_with_10_curse()
    {
        using World w = Hunted();
        Character me = StandInWorld.Body(1);
        // The loop below steps single frames only until the body is alive again, so the second Die
        // lands while PendingRevive is still true.
        StandInWorld.Die(1); w.Run(.5f);
        while (me.data.dead) StandInFrames.Step();
        Assert.True(World.Player(1).PendingRevive);
        StandInWorld.Die(1); w.Run(3);
        // Two ReviveAtPosition RPCs show the revive was restarted. It still ends alive, with a
        // curse total of 10.
        Assert.Equal(2, PhotonStandIn.SentRpcs.Count(r => r.Method == "RPCA_ReviveAtPosition"));
        Assert.Equal((false, false, 10f), (World.Player(1).PendingRevive, me.data.dead, World.Player(1).DeathCurseTotal));
        Assert.Empty(StandInFrames.Errors);
    }

    [Fact]
    public void Petrify_reaching_100_turns_the_survivor_into_a_false_hunter()
    {
        using World w = Hunted();
        // A petrify of exactly 100 is enough for the conversion.
        StandInWorld.SetPetrify(1, 100); w.Run(1);
        Assert.Equal(HuntRole.FalseHunter, World.Player(1).Role);
        Assert.Empty(StandInFrames.Errors);
    }

    [Fact]
    public void Protection_of_the_hunter_in_its_delay_blocks_native_status_damage_and_shows_the_shield()
    {
        using World w = World.Roles(1, true);
        // Roles(1, true) leaves the hunter inside its 30 s delay, so Injury is refused, stays 0
        // and the shield shows. After Play(31), Injury is accepted and the shield hides.
        Assert.False(StandInWorld.Body(1).refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, .2f));
        Assert.Equal(0f, StandInWorld.Body(1).refs.afflictions.currentStatuses[0]);
        Assert.True(GUIManager.instance.bar.shield.activeSelf);
        w.Play(31);
        Assert.True(StandInWorld.Body(1).refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, .2f));
        Assert.False(GUIManager.instance.bar.shield.activeSelf);
        Assert.Empty(StandInFrames.Errors);
    }
}
