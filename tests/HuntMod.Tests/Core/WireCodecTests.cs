/*
 * Checks WireCodec for each packet kind: encoding, decoding and re-encoding must give the same
 * bytes. It also checks that truncated, padded, oversized or corrupted input fails to decode, and
 * that the encoder throws InvalidDataException with a limit code instead of producing an overlong
 * packet. Live() builds a state with roles, votes, petrify, sound cues, camp protection, a score
 * and non-ASCII names, so the state encoding is checked on non-empty data.
 */
using System;
using System.IO;
using System.Linq;
using HuntMod.Core;
using Xunit;
using static HuntMod.Tests.Core.Match;

namespace HuntMod.Tests.Core;

public class WireCodecTests
{
    /// <summary>
    /// Shared by every test in the class, so the command and signal packets all carry the same ids.
    /// </summary>
    static readonly Guid S = Guid.NewGuid(), I = Guid.NewGuid();

    // A live state: roles, votes, voters, petrify, sound cues, camp protection, a score.
    static HuntSnapshot Live()
    {
        var e = Playing(3, 3);
        e.UpsertPlayer(H, 2, "Åsa ☃", true, true, 3);
        e.Tick(33);
        e.Execute(3, Cmd(e, CommandKind.KnifeHit, 2, target: 1), 33);
        e.EnterSafeCamp(H, 2, 4, false, "r:0", new HuntPosition(2, 0, 0), 33);
        e.AdvanceStage(H, "r:0", "r:1", 33);
        return e.Snapshot;
    }

    /// <summary>
    /// Every field is non-zero, so a field that is dropped or swapped shows up in the round trip;
    /// the sequence argument lets a test encode an invalid 0.
    /// </summary>
    static HuntCommand Command(long sequence = 4) => new HuntCommand { Session = S, AuthorityTerm = 2, Run = 1, Round = 1, Stage = 3,
        VoteId = 5, TargetActor = 6, Sequence = sequence, CastId = 7, Kind = CommandKind.DartShot, Agree = true };

    static byte[] Encode(HuntPacket packet) => WireCodec.Encode(packet);
    static bool Decodes(byte[] bytes) => WireCodec.TryDecode(bytes, out _);

    [Fact]
    public void Round_trip_every_kind()
    {
        var packets = new[]
        {
            new HuntPacket { Kind = PacketKind.Hello, Ready = true, Loaded = true },
            new HuntPacket { Kind = PacketKind.Command, Command = Command() },
            new HuntPacket { Kind = PacketKind.State, State = Live(), Message = "ok ✓" },
            new HuntPacket { Kind = PacketKind.Petrify, Petrify = new HuntPetrifyReport { Session = S, AuthorityTerm = 1, Run = 1, Round = 1, Stage = 1,
                Epoch = 2, BaseVersion = 3, ViewId = 4, Before = 10, After = 50, Sequence = 9, LargestGain = 40 } },
            new HuntPacket { Kind = PacketKind.Flare, Flare = new HuntFlareSignal { Session = S, Identity = I, AuthorityTerm = 1, Run = 1, Round = 1,
                Stage = 5, ViewId = 6, Sequence = 7, RequestId = 7, Kind = FlareSignalKind.Completed } },
            new HuntPacket { Kind = PacketKind.Cast, Cast = new HuntCastSignal { Session = S, Identity = I, AuthorityTerm = 1, Run = 1, Round = 1,
                Stage = 1, ViewId = 3, Sequence = 4, CastId = 5, Weapon = HuntWeapon.Dart, Cancel = true } },
            new HuntPacket { Kind = PacketKind.Effects, Effects = new HuntEffectReceipt { Session = S, AuthorityTerm = 1, Sequence = 2,
                LoadoutVersion = 3, PetrifyVersion = 4, PetrifyEpoch = 0, PetrifyAmount = 40 } },
        };
        foreach (var packet in packets)
        {
            var bytes = Encode(packet);
            Assert.True(WireCodec.TryDecode(bytes, out var back), packet.Kind.ToString());
            Assert.Equal(packet.Kind, back.Kind);
            // Byte equality after re-encoding covers every field without comparing them one by
            // one.
            Assert.Equal(bytes, Encode(back));
        }
        Assert.True(WireCodec.TryDecode(Encode(packets[2]), out var state));
        var s = state.State;
        // Spot checks: non-ASCII text, the knife's 40 petrify and one sound cue, player 3's
        // agreeing vote, the survivors' point and stage 2.
        Assert.Equal(("ok ✓", "Åsa ☃", 40f, true, 1, 1, 2), (state.Message, s.Find(2).Name, s.Find(1).Petrify, s.Votes[3], s.Find(1).SoundCues.Count, s.SurvivorScore, s.Stage));
    }

    [Fact]
    public void Rejects_malformed_and_oversized()
    {
        var good = Encode(new HuntPacket { Kind = PacketKind.Command, Command = Command() });
        Assert.True(Decodes(good));
        byte[] With(int index, byte value) { var copy = (byte[])good.Clone(); copy[index] = value; return copy; }
        Assert.False(Decodes(null));
        // Too short, one byte short, one byte too many, and one byte over MaxBytes must all fail.
        Assert.False(Decodes(good.Take(6).ToArray()));
        Assert.False(Decodes(good.Take(good.Length - 1).ToArray()));
        Assert.False(Decodes(good.Append((byte)0).ToArray()));
        Assert.False(Decodes(new byte[WireCodec.MaxBytes + 1]));
        // These offsets and values fit the exact encoding of Command(); changing its fields or the
        // layout can move them.
        Assert.False(Decodes(With(0, (byte)(good[0] ^ 1))));
        Assert.False(Decodes(With(4, 21)));
        Assert.False(Decodes(With(5, 99)));
        Assert.False(Decodes(With(62, 200)));
        // Sequence 0 still encodes, but decoding refuses it.
        Assert.False(Decodes(Encode(new HuntPacket { Kind = PacketKind.Command, Command = Command(0) })));

        var state = Encode(new HuntPacket { Kind = PacketKind.State, State = Live(), Message = "ab" });
        Assert.True(Decodes(state));
        Assert.False(Decodes(state.Take(state.Length - 1).ToArray()));
        // 0xFF can never appear in UTF-8 text.
        var badText = (byte[])state.Clone(); badText[^1] = 0xFF;
        Assert.False(Decodes(badText));
        var badPhase = (byte[])state.Clone(); badPhase[58] = 99;
        Assert.False(Decodes(badPhase));
    }

    [Fact]
    public void Encode_refuses_over_limits()
    {
        var s = Lobby(1).Snapshot;
        // A 513-character message exceeds the string limit.
        Assert.Equal("string-limit", Assert.Throws<InvalidDataException>(() => Encode(new HuntPacket { Kind = PacketKind.State, State = s, Message = new string('x', 513) })).Message);
        var crowd = new HuntSnapshot { Session = S, HostActor = 1, AuthorityTerm = 1 };
        // 257 players exceed the count limit.
        for (int a = 1; a <= 257; a++) crowd.Players.Add(new HuntPlayer { Actor = a });
        Assert.Equal("count-limit", Assert.Throws<InvalidDataException>(() => Encode(new HuntPacket { Kind = PacketKind.State, State = crowd })).Message);
        // 256 players fit the count, but 256-character names push the whole packet over its size
        // limit.
        crowd.Players.RemoveAt(256);
        foreach (var p in crowd.Players) p.Name = new string('n', 256);
        Assert.Equal("packet-limit", Assert.Throws<InvalidDataException>(() => Encode(new HuntPacket { Kind = PacketKind.State, State = crowd })).Message);
    }
}
