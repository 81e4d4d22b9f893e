using System.Linq;
using HuntMod.Core;
using HuntMod.Runtime;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace HuntMod.Tests.Runtime;

public class ItemJobTests
{
    static long receipts;
    static int peerCount;

    /// <summary>A full match running with peers; the host volunteers when hostHunts, peers listed in hunters volunteer.</summary>
    static World Match(int peers, bool hostHunts, float delay = 33, params int[] hunters)
    {
        World w = new World(peers); peerCount = peers;
        w.BeginExpedition();
        Live(w, 4); w.Press(KeyCode.Y); Live(w, 0.5f);
        HuntApi.Vote(hostHunts);
        for (int a = 2; a <= peers + 1; a++) w.Command(a, CommandKind.Vote, hunters.Contains(a));
        Live(w, delay);
        Assert.Equal(delay > 30 ? HuntPhase.Active : HuntPhase.HunterDelay, World.State.Phase);
        return w;
    }

    /// <summary>Runs seconds while each peer says hello and reports the host's inventory, loadout and petrify as applied, as a live client does.</summary>
    static void Live(World w, float seconds)
    {
        for (float t = 0; t < seconds; t += 0.5f)
        {
            for (int a = 2; a <= peerCount + 1; a++)
            {
                HuntSnapshot s = World.State; HuntPlayer p = s.Find(a);
                if (p != null && s.Run > 0)
                {
                    w.Send(a, new HuntPacket { Kind = PacketKind.Effects, Effects = new HuntEffectReceipt { Session = s.Session, AuthorityTerm = s.AuthorityTerm, Run = s.Run, Round = s.Round, Stage = s.Stage, Sequence = ++receipts,
                        InventoryVersion = p.InventoryResetVersion, LoadoutVersion = p.LoadoutVersion, PetrifyVersion = p.PetrifyVersion, PetrifyEpoch = p.PetrifyEpoch, PetrifyAmount = PetrifyAuthority.NativeAmount(p.Petrify) } });
                    if (!p.PetrifyInitialized) w.Send(a, new HuntPacket { Kind = PacketKind.Petrify, Petrify = new HuntPetrifyReport { Session = s.Session, AuthorityTerm = s.AuthorityTerm, Run = s.Run, Round = s.Round, Stage = s.Stage,
                        Epoch = p.PetrifyEpoch, BaseVersion = p.PetrifyVersion, ViewId = a * 1000, Sequence = ++receipts, Baseline = true } });
                }
                w.Hello(a);
            }
            w.Run(0.5f);
        }
    }

    static float Status(int actor, CharacterAfflictions.STATUSTYPE type) => StandInWorld.Body(actor).refs.afflictions.GetCurrentStatus(type);
    /// <summary>The host spawns a mod item from the F8 menu (button name), 1.4 m in front of them.</summary>
    static void Spawn(World w, string button) { w.Press(KeyCode.F8); w.Run(0.5f); w.Click(button); w.Run(0.2f); }

    [Fact]
    public void Balls_hit_the_host_once_each_poison_ice_soil_and_not_while_protected()
    {
        using World w = Match(1, true, 2);
        Spawn(w, "SpawnPoisonBall"); StandInWorld.ThrowAt("PoisonBall", 2, 1, 20); w.Run(0.5f);
        Assert.Equal(0f, Status(1, CharacterAfflictions.STATUSTYPE.Poison));
        Live(w, 31);
        Spawn(w, "SpawnPoisonBall");
        StandInWorld.Hold(1, "PoisonBall"); w.Run(0.3f);
        Assert.True(GameObject.Find("HuntMod_BallTrajectory")?.activeInHierarchy);
        StandInWorld.ThrowAt("PoisonBall", 2, 1, 20); StandInWorld.ThrowAt("PoisonBall", 2, 1, 20); w.Run(0.5f);
        Assert.Equal(0.25f, Status(1, CharacterAfflictions.STATUSTYPE.Poison), 3);
        Spawn(w, "SpawnIceBall"); StandInWorld.ThrowAt("IceBall", 2, 1, 20); w.Run(0.5f);
        Assert.Equal(0.5f, Status(1, CharacterAfflictions.STATUSTYPE.Cold), 3);
        Spawn(w, "SpawnSoilBall"); StandInWorld.ThrowAt("SoilBall", 2, 1, 20); w.Run(0.5f);
        Assert.InRange(World.Player(1).SoilUntil - PhotonNetwork.Time, 9, 10);
        Assert.Empty(StandInFrames.Errors);
    }

    [Fact]
    public void Pills_eaten_lower_petrify_or_statuses_once()
    {
        using World w = Match(1, true);
        Character host = StandInWorld.Body(1); CharacterAfflictions a = host.refs.afflictions;
        host.data.SetPetrify(45); Live(w, 2);
        Spawn(w, "SpawnStonePill"); Item stone = StandInWorld.FindItem("StonePill");
        StandInWorld.Use(1, "StonePill", false); Live(w, 1.5f);
        Assert.Equal(25, host.data.petrifyAmount);
        stone.Consume(host.photonView.ViewID); w.Run(0.2f);
        Assert.Equal(25, host.data.petrifyAmount);
        float[] before = { 0.5f, 0.4f, 0.4f, 0.2f, 0.5f, 0.4f };
        var types = new[] { CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Hunger, CharacterAfflictions.STATUSTYPE.Poison, CharacterAfflictions.STATUSTYPE.Spores, CharacterAfflictions.STATUSTYPE.Cold, CharacterAfflictions.STATUSTYPE.Hot };
        for (int i = 0; i < 6; i++) a.SetStatus(types[i], before[i], false);
        Spawn(w, "SpawnRecoveryPill"); StandInWorld.Use(1, "RecoveryPill", false); w.Run(1.5f);
        Assert.Equal(new[] { 0.2f, 0.1f, 0.05f, 0f, 0.15f, 0.05f }, types.Select(t => (float)System.Math.Round(a.GetCurrentStatus(t), 3)));
        Assert.Equal(0.3f, host.data.extraStamina, 3);
        Assert.Empty(StandInFrames.Errors);
    }

    [Fact]
    public void Brittle_piton_holds_six_seconds_of_hanging_cracks_then_drops_the_climber()
    {
        using World w = Match(1, true);
        Spawn(w, "SpawnBrittlePiton"); StandInWorld.PlaceSpike(1, "BrittlePiton"); w.Run(0.2f);
        ShittyPiton piton = Object.FindObjectsOfType<ShittyPiton>().Last(); ClimbHandle handle = piton.GetComponentInChildren<ClimbHandle>();
        GameObject crack = piton.transform.Find("Crack").gameObject;
        StandInWorld.Hang(2); w.Run(3); StandInWorld.LetGo(); w.Run(5);
        Assert.False(crack.activeSelf);
        StandInWorld.Hang(2); w.Run(1.4f);
        Assert.False(crack.activeSelf);
        w.Run(0.3f);
        Assert.True(crack.activeSelf); Assert.Same(StandInWorld.Body(2), handle.hanger);
        w.Run(1.6f);
        Assert.True(handle.broken); Assert.Null(handle.hanger);
        Assert.Empty(StandInFrames.Errors);
    }
}
