using System.Linq;
using HuntMod.Core;
using HuntMod.Runtime;
using UnityEngine;
using Xunit;

namespace HuntMod.Tests.Runtime;

public class StageJobTests
{
    /// <summary>A full match in Active: the expedition, everyone ready, the vote passed and the 30 s hunter delay over.</summary>
    static World Match(int peers = 2)
    {
        World w = new World(peers); w.BeginExpedition();
        Settle(w, peers);
        w.Press(KeyCode.Y); w.Run(0.5f);
        HuntApi.Vote(true);
        for (int a = 2; a <= peers + 1; a++) w.Command(a, CommandKind.Vote, false);
        Settle(w, peers);
        Assert.True(World.State.Phase == HuntPhase.HunterDelay, World.State.Phase + " " + HuntApi.LastMessage);
        Settle(w, peers, 31);
        Assert.Equal(HuntPhase.Active, World.State.Phase);
        return w;
    }

    /// <summary>Runs the world while every remote peer's client answers each half second.</summary>
    static void Settle(World w, int peers, float seconds = 2) { for (float t = 0; t < seconds; t += .5f) { for (int a = 2; a <= peers + 1; a++) StandInWorld.PeerStep(a); w.Run(.5f); } }

    static Color Glow(int actor) => StandInWorld.Body(actor).refs.customization.refs.PlayerRenderers[0].sharedMaterial.GetColor(CharacterCustomization.StatusColor);

    [Fact]
    public void Camp_protection_near_the_unlit_exit_ends_beyond_30_m_and_a_lit_camp_grants_none()
    {
        using World w = Match();
        StandInWorld.MoveCharacter(2, 0, 100, 42); w.Run(0.5f);
        Assert.True(World.Player(2).CampProtected);
        Assert.Equal(new Color(0.9f, 0.59f, 0.035f), Glow(2));
        StandInWorld.MoveCharacter(2, 0, 100, 11); w.Run(0.5f);
        Assert.False(World.Player(2).CampProtected);
        StandInWorld.LightCampfire(0, false); StandInWorld.MoveCharacter(3, 0, 100, 45); w.Run(0.5f);
        Assert.False(World.Player(3).CampProtected);
        Assert.Equal(HuntPhase.Active, World.State.Phase);
        Assert.Empty(StandInFrames.Errors);
    }

    [Fact]
    public void Lighting_the_exit_advances_the_stage_and_an_unverified_segment_change_suspends()
    {
        using World w = Match();
        string run = World.State.StageKey.Split(':')[0];
        StandInWorld.LightCampfire(0, true); w.Run(0.5f);
        Assert.Equal((2, run + ":1", HuntPhase.HunterDelay, 1, 0), (World.State.Stage, World.State.StageKey, World.State.Phase, World.State.SurvivorScore, World.State.HunterScore));
        Assert.Contains("猎人 0 ：1 求生", World.Screen);
        StandInWorld.GoToSegment(1); Settle(w, 2, 30);
        Assert.Equal(HuntPhase.Active, World.State.Phase);
        Assert.Empty(StandInFrames.Errors);
        StandInWorld.GoToSegment(2); w.Run(0.5f);
        Assert.Equal((HuntPhase.Suspended, "native-adapter-failed"), (World.State.Phase, HuntApi.LastMessage));
    }

    [Fact]
    public void Clearing_a_stage_with_no_survivor_starts_round_2_with_empty_inventories_and_reset_statuses()
    {
        using World w = Match(0);
        Character me = StandInWorld.Body(1);
        me.refs.afflictions.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Poison] = 0.4f;
        StandInWorld.LightCampfire(0, true); StandInWorld.GoToSegment(1); w.Run(1);
        Assert.Equal((2, 2, HuntPhase.AwaitingVote, 1), (World.State.Round, World.State.Stage, World.State.Phase, World.State.HunterScore));
        Assert.All(me.player.itemSlots, slot => Assert.True(slot.IsEmpty()));
        Assert.Equal(0f, me.refs.afflictions.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Poison]);
        me.refs.afflictions.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Poison] = 0.2f; w.Run(1);
        Assert.Equal(0.2f, me.refs.afflictions.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Poison]);
        Assert.Empty(StandInFrames.Errors);
    }
}
