/*
 * These tests start the plugin in a new World. They check that it loads with no frame errors,
 * stays Disabled, shows its toggle only on the boarding pass, and refuses a vote when no vote is
 * open.
 */
using HuntMod.Core;
using HuntMod.Runtime;
using Xunit;

namespace HuntMod.Tests.Runtime;

public class StartTests
{
    [Fact]
    public void Plugin_loads_ready_with_every_patch_and_shows_the_airport_toggle()
    {
        using World world = new World();
        Assert.Empty(UnityEngine.StandInFrames.Errors);
        Assert.True(HuntApi.Ready);
        Assert.Equal(HuntPhase.Disabled, World.State.Phase);
        Assert.DoesNotContain("猎人模式", World.Screen);
        StandInWorld.OpenBoardingPass(); world.Run(1);
        Assert.Contains("猎人模式", World.Screen);
    }

    [Fact]
    public void Vote_with_none_open_is_refused_with_its_code()
    {
        using World world = new World();
        // The expedition starts but no vote is open, so the phase stays AwaitingVote.
        world.BeginExpedition();
        HuntApi.Vote(true);
        Assert.Equal("vote-closed-or-ineligible", HuntApi.LastMessage);
        Assert.Equal(HuntPhase.AwaitingVote, World.State.Phase);
    }
}
