/*
 * These tests drive one hunt match through its stages by calling StandInWorld to move, light, die
 * or summon, and then advancing the World with Run or Play. Afterwards they check World.State,
 * HuntApi.LastMessage, the text in World.Screen, and the packets sent to peers. Summit and Finale
 * chain together: Finale calls Summit and then plays 30 s so that the summit stage reaches Active.
 * Most tests end by asserting that StandInFrames.Errors stayed empty, which means no frame threw
 * during the sequence.
 */
using System.Linq;
using HuntMod.Core;
using HuntMod.Runtime;
using UnityEngine;
using Xunit;

namespace HuntMod.Tests.Runtime;

public class StageJobTests
{
    /// <summary>Every exit campfire lit and the map moved on, up to the summit stage (segment 4).</summary>
    static void Summit(World w)
    {
        // Each pass lights exit campfire i, moves the map to segment i + 1, and plays one second
        // so the host can act on it. After four passes the stage is 5, which the next line checks.
        for (int i = 0; i < 4; i++) { StandInWorld.LightCampfire(i, true); StandInWorld.GoToSegment(i + 1); w.Play(1); }
        Assert.Equal((5, HuntPhase.HunterDelay), (World.State.Stage, World.State.Phase));
    }

    /// <summary>
    /// The colour is read from the status colour property of the shared material on the first
    /// player renderer, so the assertions see exactly what the body is drawn with.
    /// </summary>
    static Color Glow(int actor) => StandInWorld.Body(actor).refs.customization.refs.PlayerRenderers[0].sharedMaterial.GetColor(CharacterCustomization.StatusColor);

    [Fact]
    public void Camp_protection_near_the_unlit_exit_ends_beyond_30_m_and_a_lit_camp_grants_none()
    {
        using World w = World.Roles(2, true, true);
        // The test expects z = 42 to fall inside the unlit exit's protected radius and z = 11 to
        // fall outside it. Each move gets half a second of Run so the flag can update.
        StandInWorld.MoveCharacter(2, 0, 100, 42); w.Run(0.5f);
        Assert.True(World.Player(2).CampProtected);
        Assert.Equal(new Color(0.9f, 0.59f, 0.035f), Glow(2));
        StandInWorld.MoveCharacter(2, 0, 100, 11); w.Run(0.5f);
        Assert.False(World.Player(2).CampProtected);
        // Passing false lights the campfire without moving the match on, since the phase stays
        // Active. Actor 3, standing next to it, still gets no protection.
        StandInWorld.LightCampfire(0, false); StandInWorld.MoveCharacter(3, 0, 100, 45); w.Run(0.5f);
        Assert.False(World.Player(3).CampProtected);
        Assert.Equal(HuntPhase.Active, World.State.Phase);
        Assert.Empty(StandInFrames.Errors);
    }

    [Fact]
    public void Lighting_the_exit_advances_the_stage_and_an_unverified_segment_change_suspends()
    {
        using World w = World.Roles(2, true, true);
        // StageKey has the form "run:stage". The run prefix is kept so the test can check that
        // lighting the exit changes only the part after the colon, giving run + ":1".
        string run = World.State.StageKey.Split(':')[0];
        StandInWorld.LightCampfire(0, true); w.Run(0.5f);
        // Lighting the exit scores one point for the survivors, so the score is 1 to 0. It also
        // moves the match to stage 2 and back into HunterDelay.
        Assert.Equal((2, run + ":1", HuntPhase.HunterDelay, 1, 0), (World.State.Stage, World.State.StageKey, World.State.Phase, World.State.SurvivorScore, World.State.HunterScore));
        Assert.Contains("猎人 0 ：1 求生", World.Screen);
        // Going to segment 1 matches the new stage, so 30 s of play carry HunterDelay into Active
        // without errors. Jumping to segment 2 before that exit is lit is rejected and suspends
        // the match.
        StandInWorld.GoToSegment(1); w.Play(30);
        Assert.Equal(HuntPhase.Active, World.State.Phase);
        Assert.Empty(StandInFrames.Errors);
        StandInWorld.GoToSegment(2); w.Run(0.5f);
        Assert.Equal((HuntPhase.Suspended, "native-adapter-failed"), (World.State.Phase, HuntApi.LastMessage));
    }

    [Fact]
    public void Clearing_a_stage_with_no_survivor_starts_round_2_with_empty_inventories_and_reset_statuses()
    {
        using World w = World.Roles(0, true, true);
        Character me = StandInWorld.Body(1);
        // Poison is set to 0.4 beforehand to prove that the round change clears statuses.
        me.refs.afflictions.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Poison] = 0.4f;
        StandInWorld.LightCampfire(0, true); StandInWorld.GoToSegment(1); w.Run(1);
        // With no survivor in play, clearing the stage gives the hunters the point and starts
        // round 2 on stage 2. That round waits in AwaitingVote.
        Assert.Equal((2, 2, HuntPhase.AwaitingVote, 1), (World.State.Round, World.State.Stage, World.State.Phase, World.State.HunterScore));
        Assert.All(me.player.itemSlots, slot => Assert.True(slot.IsEmpty()));
        Assert.Equal(0f, me.refs.afflictions.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Poison]);
        // Poison is set again after the reset and a second passes, and the value is still 0.2.
        // This shows the reset runs once at round start, not every frame.
        me.refs.afflictions.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Poison] = 0.2f; w.Run(1);
        Assert.Equal(0.2f, me.refs.afflictions.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Poison]);
        Assert.Empty(StandInFrames.Errors);
    }

    [Fact]
    public void The_summit_title_protects_a_survivor_at_the_peak_from_death_and_refuses_a_hunter()
    {
        using World w = World.Roles(2, false, true, 2);
        Summit(w);
        StandInWorld.MoveCharacter(1, 0, 460, 0); StandInWorld.ReachProgressPoint(4); w.Run(0.5f);
        Assert.True(World.Player(1).SummitProtected);
        // A survivor with summit protection survives a Die call, and its body stays alive.
        StandInWorld.Die(1); w.Run(0.5f);
        Assert.False(StandInWorld.Body(1).data.dead);
        // HostEnterSummit is called directly for hunter 2 standing at the peak. It is refused
        // because only survivors may take the summit title.
        StandInWorld.MoveCharacter(2, 0, 460, 2); HuntApi.HostEnterSummit(2, World.State.StageKey);
        Assert.Equal("not-summit-survivor", HuntApi.LastMessage);
        Assert.Empty(StandInFrames.Errors);
    }

    /// <summary>On the summit stage in Active, the local hunter lights a flare at the peak and calls the helicopter; returns the summon time.</summary>
    static double Finale(World w)
    {
        Summit(w); w.Play(30);
        StandInWorld.MoveCharacter(1, 0, 460, 0); StandInWorld.HoldFlare(1); StandInWorld.LightFlare(1); w.Run(0.5f);
        // The network time is read before the helicopter call, so ResultClosesAt can be checked
        // against summon + 30.
        double summon = Photon.Pun.PhotonNetwork.Time; StandInWorld.SummonHelicopter(1); w.Run(0.5f);
        return summon;
    }

    [Fact]
    public void The_summit_flare_and_helicopter_finish_the_match_for_the_higher_total_and_T_closes_the_result()
    {
        using World w = World.Roles(2, true, true);
        double summon = Finale(w);
        // The survivors' 4 comes from the four exits lit in Summit, one point each. The survivors
        // have the higher total, so they are the winner.
        Assert.Equal((HuntPhase.Finished, 1, 4, HuntTeam.Survivors), (World.State.Phase, World.State.HunterScore, World.State.SurvivorScore, World.State.Winner));
        // The last argument is the number of decimal places used in the comparison, which allows
        // small frame-timing drift.
        Assert.Equal(summon + 30, World.State.ResultClosesAt, 1);
        Assert.Contains("求生获胜", World.Screen);
        // Pressing T hides the result before its 30 s timeout.
        w.Press(KeyCode.T); w.Run(0.2f);
        Assert.DoesNotContain("求生获胜", World.Screen);
        Assert.Empty(StandInFrames.Errors);
    }

    [Fact]
    public void The_result_banner_shows_winner_scores_and_countdown_until_the_end_cutscene()
    {
        using World w = World.Roles(2, true, true);
        // Five seconds after the summon, the countdown reads 25 s, since 30 − 5 = 25.
        Finale(w); w.Run(5);
        string screen = World.Screen;
        Assert.Contains("猎人模式 · 最终结果", screen); Assert.Contains("求生获胜", screen); Assert.Contains("1   ：   4", screen); Assert.Contains("按T继续（25s后自动关闭）", screen);
        // The end cutscene removes the banner even though its countdown has not run out.
        StandInWorld.EndCutscene(); w.Run(0.2f);
        Assert.DoesNotContain("猎人模式 · 最终结果", World.Screen);
    }

    [Fact]
    public void A_helicopter_called_by_a_flare_the_host_never_permitted_suspends_the_match()
    {
        using World w = World.Roles(2, true, true);
        Summit(w);
        // The flare is lit on the peer's side without the host's permission. The helicopter
        // summoned from it leads to suspension within the 11 s that are run.
        StandInWorld.MoveCharacter(2, 0, 460, 0); StandInWorld.HoldFlare(2); StandInWorld.PeerFlareLit(2);
        StandInWorld.SummonHelicopter(2); w.Run(11);
        Assert.Equal((HuntPhase.Suspended, "native-adapter-failed"), (World.State.Phase, HuntApi.LastMessage));
    }

    [Fact]
    public void A_clients_second_flare_press_within_10_s_is_swallowed()
    {
        using World w = World.Roles(2, true, true);
        // Actor 2 takes over as host, which leaves local actor 1 as a client. Host keeps sending
        // Active broadcasts every half second so the client stays in sync while time passes.
        StandInWorld.PeerTakeOver(2); w.Run(0.2f);
        void Host(float seconds) { for (float t = 0; t < seconds; t += .5f) { StandInWorld.PeerHostBroadcast(2, HuntPhase.Active); w.Run(.5f); } }
        int Requests() => World.SentTo(2).Count(p => p.Kind == PacketKind.Flare);
        Host(0.5f); StandInWorld.HoldFlare(1); StandInWorld.LightFlare(1); Host(0.5f);
        Assert.Equal((1, HuntPhase.Active), (Requests(), World.State.Phase));
        // The second press comes at t = 1.0, after the first at t = 0.5, so it sends nothing.
        // Host(9.5) then moves time to 10.5, which is 10 s after the first request, so the third
        // press goes out.
        StandInWorld.LightFlare(1); Host(9.5f);
        Assert.Equal(1, Requests());
        StandInWorld.LightFlare(1); w.Run(0.2f);
        Assert.Equal(2, Requests());
    }

    [Fact]
    public void Back_at_the_airport_the_host_returns_to_lobby_and_a_new_run_restarts_the_expedition()
    {
        using World w = World.Roles(0, true, true);
        // Returning to the airport puts the match in Lobby but keeps the run count at 1.
        StandInWorld.ReturnToAirport(); w.Run(1);
        Assert.Equal((HuntPhase.Lobby, 1), (World.State.Phase, World.State.Run));
        // Each StartRun raises Run by one and resets round and stage to 1, waiting for a vote.
        StandInWorld.StartRun(); w.Run(1);
        Assert.Equal((HuntPhase.AwaitingVote, 2, 1, 1), (World.State.Phase, World.State.Run, World.State.Round, World.State.Stage));
        StandInWorld.StartRun(); w.Run(1);
        Assert.Equal((HuntPhase.AwaitingVote, 3), (World.State.Phase, World.State.Run));
        // Once the mode is disabled, even the host's lobby return is refused.
        Assert.True(HuntApi.SetEnabled(false)); w.Run(0.5f);
        HuntApi.HostReturnToLobby();
        Assert.Equal("host-only-or-disabled", HuntApi.LastMessage);
        Assert.Empty(StandInFrames.Errors);
    }

    /// <summary>The trace marker as the local hunter sees it, or null while hidden.</summary>
    static RectTransform Marker() => Object.FindObjectsOfType<RectTransform>().FirstOrDefault(r => r.name == "Marker" && r.parent.name == "HuntMod_TraceHud" && r.gameObject.activeInHierarchy);

    [Fact]
    public void Every_10_s_the_hunter_alone_gets_the_nearest_survivors_trace_and_its_marker()
    {
        using World w = World.Roles(2, true, true);
        // Survivor 2 stands 20 m along z and actor 3 much farther away. After 10 s the hunter gets
        // exactly one trace, at the nearer position.
        StandInWorld.MoveCharacter(2, 0, 1, 20); StandInWorld.MoveCharacter(3, 60, 1, 60); w.Play(10);
        HuntTrace trace = Assert.Single(World.State.Traces);
        Assert.Equal((1, 0d, 20d), (trace.ViewerActor, trace.Position.X, trace.Position.Z));
        // The state packet sent to survivor 2 carries no traces, so only the hunter sees them.
        Assert.Empty(World.SentTo(2).Last(p => p.Kind == PacketKind.State).State.Traces);
        Assert.Equal(new Vector2(24, 24), Marker().sizeDelta);
        // Moving the survivor to z = −20 updates the trace on the next 10 s tick, and the marker
        // changes size from 24×24 to 12×34.
        StandInWorld.MoveCharacter(2, 0, 1, -20); w.Play(10);
        Assert.Equal(-20d, World.State.Traces[0].Position.Z);
        Assert.Equal(new Vector2(12, 34), Marker().sizeDelta);
    }

    [Fact]
    public void In_Active_hunters_within_15_m_and_survivors_within_10_m_get_their_aura_layers_and_the_hud_ring()
    {
        using World w = World.Roles(5, true, true, 2);
        Assert.Equal(HuntRole.Hunter, World.Player(2).Role);
        // Hunter 2 is 14 m away, inside the 15 m hunter range, while actor 6 is placed 100 m away,
        // out of every range.
        StandInWorld.MoveCharacter(2, 0, 1, 14); StandInWorld.MoveCharacter(6, 100, 1, 0); w.Play(6);
        Assert.Equal((1, 1, 2, 2, 2, 0), (World.Player(1).HunterAllianceLayers, World.Player(2).HunterAllianceLayers, World.Player(3).SurvivorBondLayers, World.Player(4).SurvivorBondLayers, World.Player(5).SurvivorBondLayers, World.Player(6).SurvivorBondLayers));
        Assert.Contains("联合\n狩猎", World.Screen);
        // Exactly one partly filled ring image under HunterAlliance is active, and it is half full
        // after 6 s.
        Assert.Equal(0.5f, Object.FindObjectsOfType<UnityEngine.UI.Image>().Where(i => i.gameObject.activeInHierarchy && i.fillAmount < 1f && i.transform.parent.name == "HunterAlliance").Select(i => i.fillAmount).Single());
    }
}
