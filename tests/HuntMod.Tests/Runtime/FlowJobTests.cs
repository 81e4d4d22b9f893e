/*
 * Plays the mode's flow: the airport toggle, the F8 menu, expedition start, the role vote, locks,
 * spawns, the HuntApi surface, config, peer membership, host changes and adapter failures. Tests
 * drive input with Press and Click, remote peers with StandInWorld.Peer calls, and time with Run
 * or Play. They read results from World.State, World.Player, World.Screen and HuntApi.LastMessage.
 * Steps inside a test depend on the phase the previous step reached, so their order matters; for
 * example, the expedition must begin before Y can open a vote.
 */
using System;
using System.Linq;
using HuntMod.Core;
using HuntMod.Runtime;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace HuntMod.Tests.Runtime;

/// <summary>The mode's flow jobs, each played from its start through HuntPlugin in the stand-in world.</summary>
public class FlowJobTests
{
    /// <summary>
    /// Finds the toggle by its object name.
    /// </summary>
    static Toggle AirportToggle => UnityEngine.Object.FindObjectsOfType<Toggle>().First(t => t.name == "AirportFlowToggle");
    /// <summary>
    /// Needs both isOn and an active Box/Check child, so a toggle whose value and visual disagree
    /// counts as unticked.
    /// </summary>
    static bool Ticked => AirportToggle.isOn && AirportToggle.transform.Find("Box/Check").gameObject.activeSelf;
    static Character Me => Character.localCharacter;

    [Fact]
    public void Airport_toggle_enables_for_the_host_and_flips_back_for_a_client()
    {
        using World world = new World(1);
        StandInWorld.OpenBoardingPass(); world.Run(0.5f);
        world.Click("AirportFlowToggle");
        // The host's click switches the flow on while the phase stays Lobby. The confirmation text
        // appears only after the boarding pass closes.
        Assert.Equal(HuntPhase.Lobby, World.State.Phase);
        Assert.True(Ticked);
        StandInWorld.CloseBoardingPass(); world.Run(0.2f);
        Assert.Contains("完整玩法测试已开启，进入海滩后开始", World.Screen);
        // Once actor 2 is master, actor 1's click is refused as host-only. Ticked is still true
        // afterwards, so the client's toggle went back to the current setting.
        StandInWorld.SetMaster(2); StandInWorld.OpenBoardingPass(); world.Run(0.5f);
        world.Click("AirportFlowToggle");
        Assert.Equal("host-only", HuntApi.LastMessage);
        Assert.True(Ticked);
    }

    [Fact]
    public void Development_menu_stop_disables_hides_the_hunt_ui_and_releases_the_lock()
    {
        using World world = new World();
        world.BeginExpedition(); world.Run(0.5f);
        // Beginning the expedition locks the local character, so CheckMovement is false until Stop
        // releases it.
        Assert.False(Me.CheckMovement());
        world.Press(KeyCode.F8); world.Run(0.2f);
        world.Click("Stop"); world.Run(0.2f);
        Assert.Equal(HuntPhase.Disabled, World.State.Phase);
        Assert.DoesNotContain("猎人", World.Screen);
        Assert.True(Me.CheckMovement());
        // Both calls return true: the mode is turned on and then off, leaving the phase Disabled.
        Assert.True(HuntApi.SetEnabled(true)); Assert.True(HuntApi.SetEnabled(false));
        Assert.Equal(HuntPhase.Disabled, World.State.Phase);
    }

    [Fact]
    public void Flow_test_begins_on_the_beach_and_advances_on_a_segment_change_without_combat()
    {
        using World world = new World();
        Assert.True(HuntApi.StartFlowTest());
        world.Run(0.2f);
        Assert.True(World.State.FlowOnly); Assert.Equal(HuntPhase.Lobby, World.State.Phase);
        Assert.Contains("流程测试", World.Screen);
        // A second StartFlowTest while one is already set up is refused with the combined message.
        Assert.False(HuntApi.StartFlowTest());
        Assert.Equal("flow-test-not-ready-or-host-only", HuntApi.LastMessage);
        // StartRun moves into AwaitingVote. The knife API is then refused because the flow test
        // has no combat.
        StandInWorld.StartRun(); world.Run(1);
        Assert.Equal(HuntPhase.AwaitingVote, World.State.Phase);
        world.Press(KeyCode.Y); world.Run(0.2f); world.Click("Yes");
        HuntApi.KnifeHit(1);
        Assert.Equal("flow-test-no-combat", HuntApi.LastMessage);
        // Segment 1 advances Stage to 2, and StageKey ends in ":1", the segment index. No items
        // are handed out in the flow test.
        StandInWorld.GoToSegment(1); world.Run(1);
        Assert.Equal(2, World.State.Stage);
        Assert.EndsWith(":1", World.State.StageKey);
        Assert.All(Me.player.itemSlots, slot => Assert.True(slot.IsEmpty()));
    }

    [Fact]
    public void Run_start_begins_the_expedition_and_locks_every_player()
    {
        using World world = new World(2);
        world.BeginExpedition(); world.Run(0.5f);
        HuntSnapshot s = World.State;
        // StageKey is the RunId in "N" format, 32 hex digits without hyphens, followed by ":0" for
        // the first segment. Every player is locked at the current ServerTime.
        Assert.Equal((1, RunManager.Instance.RunId.ToString("N") + ":0"), (s.Run, s.StageKey));
        Assert.All(s.Players, p => Assert.True(s.Locked(p.Actor, s.ServerTime)));
        // Only the host has reported loaded, so the screen shows 1 of 3.
        Assert.Contains("已加载 1 / 3   房主按 Y 开始投票", World.Screen);
    }

    [Fact]
    public void Y_waits_for_loaded_peers_then_opens_a_vote_that_closes_after_vote_seconds()
    {
        using World world = new World(1);
        world.BeginExpedition(); world.Press(KeyCode.Y);
        // Y pressed before the peers report loaded is refused, and the phase stays AwaitingVote.
        Assert.Equal("waiting-for-loaded-peers", HuntApi.LastMessage);
        Assert.Equal(HuntPhase.AwaitingVote, World.State.Phase);
        // The 0.6 s run after PeerReady lets the ready report land before the second Y opens the
        // vote.
        StandInWorld.PeerReady(2); world.Run(0.6f); world.Press(KeyCode.Y); world.Run(0.2f);
        Assert.Contains("是否愿意成为猎人？", World.Screen);
        // The vote closes 19.5 to 20 s after PhotonNetwork.Time, and after 20 s the phase is no
        // longer Voting.
        Assert.InRange(World.State.VoteClosesAt - PhotonNetwork.Time, 19.5, 20);
        world.Run(20);
        Assert.NotEqual(HuntPhase.Voting, World.State.Phase);
    }

    [Fact]
    public void Votes_from_buttons_and_peers_split_the_roles_and_replays_and_late_votes_are_refused()
    {
        using World world = new World(2);
        world.OpenVote(); world.Run(0.2f);
        world.Click("Yes"); world.Run(0.2f);
        Assert.Contains("已投票 1 / 3 · 剩余", World.Screen); Assert.Contains("已选择：愿意", World.Screen);
        StandInWorld.PeerVote(2, false);
        // Replaying peer 2's vote returns already-processed, so a duplicate is not counted twice.
        Assert.Equal("already-processed", StandInWorld.PeerReplay(2));
        StandInWorld.PeerVote(3, false); world.Run(0.2f);
        // Once all three have voted, the host, the only yes, becomes the hunter, and the others
        // become survivors.
        Assert.Equal(HuntPhase.HunterDelay, World.State.Phase);
        Assert.Equal(new[] { HuntRole.Hunter, HuntRole.Survivor, HuntRole.Survivor }, World.State.Players.Select(p => p.Role));
        Assert.Contains("你是猎人 · 猎人将在 30 秒后解禁", World.Screen);
        HuntApi.Vote(true);
        // A vote after the roles are split is refused.
        Assert.Equal("vote-closed-or-ineligible", HuntApi.LastMessage);
    }

    [Fact]
    public void Locks_zero_input_and_pin_the_body_until_release_and_drop_when_state_goes_stale()
    {
        using World world = World.Roles(1, true);
        world.Run(0.5f);
        // The anchor is read after the lock has taken hold. Held input and a push both leave zero
        // input, no movement and the body at the anchor.
        Vector3 anchor = Me.Center;
        StandInWorld.HoldMove(0, 1); StandInWorld.Push(3, 0); world.Run(0.1f);
        Assert.Equal((Vector2.zero, false, anchor), (Me.input.movementInput, Me.CheckMovement(), Me.Center));
        // After the 30 s delay, the same held input passes through.
        world.Run(30);
        StandInWorld.HoldMove(0, 1); world.Run(0.1f);
        Assert.Equal((new Vector2(0, 1), true), (Me.input.movementInput, Me.CheckMovement()));
        Assert.Contains("你是猎人 · 已开始", World.Screen);
        // A takeover by peer 2 locks the body again. After 5 s the lock is dropped locally and the
        // screen shows the fallback notice.
        StandInWorld.PeerTakeOver(2); world.Run(0.5f);
        Assert.False(Me.CheckMovement());
        world.Run(5);
        Assert.True(Me.CheckMovement());
        Assert.Contains("同步或原生接入异常，已解除本机禁锢", World.Screen);
    }

    [Fact]
    public void Hunter_gets_a_fannypack_in_front_after_release()
    {
        using World world = World.Roles(1, true);
        // 31 s passes the release. Exactly one Fannypack is spawned, 0.7 to 1 m from the hunter's
        // center.
        world.Run(31);
        (string name, GameObject pack) = Assert.Single(PhotonStandIn.Spawned, s => s.prefabName.EndsWith("Fannypack"));
        Assert.InRange(Vector3.Distance(pack.transform.position, Me.Center), 0.7f, 1f);
    }

    [Fact]
    public void Development_menu_spawns_every_test_item_in_front_of_the_host_and_is_locked_for_a_client()
    {
        using World world = World.Roles(1, true);
        // Button names come from the first six HuntPropKind values plus the cannon and regression
        // buttons, eight in all.
        string[] buttons = Enumerable.Range(0, 6).Select(i => "Spawn" + (HuntPropKind)i).Append("SpawnCannon").Append("SpawnRegression").ToArray();
        foreach (string button in buttons)
        {
            // Counting Spawned before each click isolates the single object that this click adds.
            int before = PhotonStandIn.Spawned.Count;
            world.Press(KeyCode.F8); world.Run(0.2f); world.Click(button); world.Run(0.2f);
            GameObject item = Assert.Single(PhotonStandIn.Spawned.Skip(before)).spawned;
            // The spawn point, lowered by 0.4 m, lies 1.4 m from the host's center.
            Assert.Equal(1.4f, Vector3.Distance(item.transform.position - Vector3.up * .4f, Me.Center), 2);
        }
        StandInWorld.SetMaster(2); world.Press(KeyCode.F8); world.Run(0.2f);
        // With actor 2 as master, every spawn button in the reopened menu is not interactable.
        Assert.All(buttons, b => Assert.False(UnityEngine.Object.FindObjectsOfType<Button>().First(x => x.name == b).interactable));
    }

    [Fact]
    public void Api_reports_state_hands_out_clones_guards_the_adapter_and_host_calls()
    {
        using World world = new World(1);
        // The listener writes Finished into the snapshot it receives. The real phase stays
        // AwaitingVote, so the events hand out copies.
        HuntSnapshot seen = null; Action<HuntSnapshot> listen = s => { seen = s; s.Phase = HuntPhase.Finished; };
        HuntApi.StateChanged += listen;
        // The finally removes the listener even if BeginExpedition throws, so the listener cannot
        // leak into later tests.
        try { world.BeginExpedition(); } finally { HuntApi.StateChanged -= listen; }
        Assert.Equal(HuntPhase.AwaitingVote, HuntApi.Current.Phase);
        Assert.NotSame(HuntApi.State, HuntApi.State); Assert.NotNull(seen);
        Assert.True(HuntApi.Ready);
        // An adapter made by reflection from the plugin assembly is refused while the mode is on.
        Assert.False(HuntApi.AttachAdapter((IHuntGameAdapter)Activator.CreateInstance(typeof(HuntPlugin).Assembly.GetType("HuntMod.Runtime.PendingGameAdapter"))));
        Assert.Equal("disable-mode-before-changing-adapter", HuntApi.LastMessage);
        Assert.Equal("ok", HuntApi.HostReturnToLobby().Code);
        Assert.Equal(HuntPhase.Lobby, World.State.Phase);
        StandInWorld.SetMaster(2); world.Run(0.2f);
        // Once actor 2 is master, HostBeginExpedition is refused.
        Assert.Equal("host-only-or-not-ready", HuntApi.HostBeginExpedition("x:0").Code);
    }

    [Fact]
    public void Config_vote_seconds_is_clamped_and_enabled_off_stops_the_mode_next_frame()
    {
        using World world = new World(1);
        // Binding the same section and key returns the plugin's own entry, so writing Value
        // changes the setting the plugin reads.
        BepInEx.Configuration.ConfigEntry<float> seconds = world.Plugin.Config.Bind("Mode", "VoteSeconds", 20f, "");
        // Each pair is the value set and the window expected: 0.5 s is clamped up to 1 s, and 300
        // s is clamped down to 120 s.
        foreach ((float set, double used) in new[] { (0.5f, 1.0), (300f, 120.0) })
        {
            seconds.Value = set;
            // Master moves to 2 and back to 1 with a frame run after each, and the mode is reset
            // before the vote opens.
            StandInWorld.SetMaster(2); world.Run(0.1f); StandInWorld.SetMaster(1); world.Run(0.1f);
            Assert.True(HuntApi.SetEnabled(false)); world.OpenVote();
            Assert.Equal(used, World.State.VoteClosesAt - World.State.ServerTime, 1);
        }
        world.Plugin.Config.Bind("Mode", "Enabled", false, "").Value = false;
        // A single frame step is enough for Enabled false to disable the mode.
        StandInFrames.Step();
        Assert.Equal(HuntPhase.Disabled, World.State.Phase);
    }

    [Fact]
    public void Peers_hello_join_leave_and_the_master_moving_back_resumes_suspended()
    {
        using World world = new World(2);
        world.BeginExpedition(); StandInWorld.PeerHello(2);
        // A hello from peer 2 is answered with a State packet addressed to that peer.
        Assert.Equal(PacketKind.State, World.SentTo(2).Last().Kind);
        StandInWorld.PeerReady(2); world.Run(0.6f);
        Assert.True(World.Player(2).Loaded);
        StandInWorld.PeerReady(3); world.Run(0.6f); world.Press(KeyCode.Y); world.Run(0.2f); world.Click("Yes");
        StandInWorld.PeerVote(2, false); StandInWorld.PeerVote(3, false);
        int late = StandInWorld.PeerJoin(); world.Run(0.6f);
        // A peer that joins after the vote is a Spectator. After it leaves, it stays in the list
        // with Connected false.
        Assert.Equal(HuntRole.Spectator, World.Player(late).Role);
        StandInWorld.PeerLeave(late); world.Run(0.6f);
        Assert.False(World.Player(late).Connected);
        long term = World.State.AuthorityTerm;
        StandInWorld.PeerTakeOver(2); world.Run(0.2f);
        // Peer 2's takeover makes it host and raises AuthorityTerm by one.
        Assert.Equal((2, term + 1), (World.State.HostActor, World.State.AuthorityTerm));
        HuntSnapshot forged = World.State; forged.HostActor = 3; forged.Phase = HuntPhase.Finished; forged.Revision += 9;
        world.Send(3, new HuntPacket { Kind = PacketKind.State, State = forged });
        // A State from peer 3 that claims host 3, Finished and a higher revision is not applied,
        // and the phase is Suspended.
        Assert.Equal(HuntPhase.Suspended, World.State.Phase);
        StandInWorld.SetMaster(1); world.Run(0.2f);
        // Master moving back to actor 1 raises the term again, to term + 2. The mode stays
        // Suspended and shows the notice about closing it with F8.
        Assert.Equal((HuntPhase.Suspended, term + 2), (World.State.Phase, World.State.AuthorityTerm));
        Assert.Contains("房主变更或流程异常，模式已暂停；房主可按 F8 关闭", World.Screen);
    }

    [Fact]
    public void Native_adapter_exception_suspends_the_match()
    {
        using World world = new World();
        world.BeginExpedition();
        // A failure in the native map segment suspends the match with native-adapter-failed.
        StandInWorld.BreakMapSegment(); world.Run(0.5f);
        Assert.Equal(HuntPhase.Suspended, World.State.Phase);
        Assert.Equal("native-adapter-failed", HuntApi.LastMessage);
    }
}
