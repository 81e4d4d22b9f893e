/*
 * Turns HuntPacket values into a compact little-endian binary frame and back, for exchange between
 * game peers. Encode writes a fixed header (a four-byte magic number, the protocol byte from
 * HuntRules.Protocol and a kind byte), then a body chosen by the packet kind. TryDecode reads the
 * same layout in the same order and rebuilds the packet. Each WriteX and ReadX pair must stay in
 * step field for field, because only strings and lists carry a length of their own. Reading
 * validates as it goes and throws InvalidDataException on a bad value, and TryDecode turns that
 * and the usual end-of-data and format exceptions into a false result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace HuntMod.Core
{
    /// <summary>
    /// Holds no mutable state of its own: every member is static, and the only shared data are the
    /// constants and the strict UTF-8 encoder below.
    /// </summary>
    public static class WireCodec
    {
        /// <summary>
        /// Upper bound, in bytes, on a whole encoded packet. Encode throws when its output grows
        /// past it and TryDecode returns false for a larger input, so both directions agree on the
        /// limit.
        /// </summary>
        public const int MaxBytes = 65536;
        /// <summary>
        /// Besides the player list, this caps every list written or read through Count: offers,
        /// sound cues, votes, electors and traces. Some of those get a further limit from their own
        /// rules after Count returns.
        /// </summary>
        public const int MaxPlayers = 256;
        /// <summary>
        /// Fixed leading four bytes of every frame. TryDecode rejects any buffer whose first UInt32
        /// differs before it looks at anything else.
        /// </summary>
        const uint Magic = 0x48554E54;
        /// <summary>
        /// No byte-order mark is emitted. The second argument makes decoding throw on malformed
        /// byte sequences instead of substituting replacement characters. That exception derives
        /// from ArgumentException, which TryDecode maps to false.
        /// </summary>
        static readonly Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Writes a string as a UInt16 byte count followed by its UTF-8 bytes. A null string is
        /// written as empty, so it reads back as an empty string rather than null. The limit counts
        /// encoded bytes, not characters: 200 three-byte characters take 600 bytes and fail a 256
        /// limit. Every limit used here is at most 512, so the ushort cast cannot truncate.
        /// </summary>
        static void Text(BinaryWriter w, string value, int limit)
        {
            var bytes = Utf8.GetBytes(value ?? "");
            if (bytes.Length > limit) throw new InvalidDataException("string-limit");
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }
        /// <summary>
        /// Mirrors the writer. The length is checked against both the caller's limit and the bytes
        /// still left in the stream, so a forged length fails at once instead of yielding a short
        /// ReadBytes result. For example, a prefix of 300 with a limit of 256 is rejected before
        /// any bytes are read.
        /// </summary>
        static string Text(BinaryReader r, int limit)
        {
            var length = r.ReadUInt16();
            if (length > limit || length > (r.BaseStream.Length - r.BaseStream.Position))
                throw new InvalidDataException("string-limit");
            return Utf8.GetString(r.ReadBytes(length));
        }
        /// <summary>
        /// The count goes on the wire as a UInt16. The range check keeps it within 0..MaxPlayers,
        /// the same cap the reading side applies.
        /// </summary>
        static void Count(BinaryWriter w, int count)
        {
            if (count < 0 || count > MaxPlayers) throw new InvalidDataException("count-limit");
            w.Write((ushort)count);
        }
        /// <summary>
        /// Returns a list length no greater than MaxPlayers. Callers still read each element, and
        /// running off the end of the buffer surfaces as an end-of-stream IOException.
        /// </summary>
        static int Count(BinaryReader r)
        {
            var count = r.ReadUInt16();
            if (count > MaxPlayers) throw new InvalidDataException("count-limit");
            return count;
        }
        /// <summary>
        /// Reads a timestamp and rejects NaN, either infinity and any negative value. Zero is
        /// allowed.
        /// </summary>
        static double Time(BinaryReader r)
        {
            var value = r.ReadDouble();
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0) throw new InvalidDataException("invalid-time");
            return value;
        }
        /// <summary>
        /// Reads three singles in X, Y, Z order, the same order every writer uses for positions,
        /// and rejects the point when HuntPosition.IsFinite is false.
        /// </summary>
        static HuntPosition Position(BinaryReader r)
        {
            var point = new HuntPosition(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (!point.IsFinite) throw new InvalidDataException("invalid-position");
            return point;
        }

        /// <summary>
        /// Builds the whole frame in memory and only then checks its size, so an oversized packet
        /// is rejected after every field has been written. The caller must supply the sub-object
        /// for the chosen kind; only WriteSpecial tests it for null and throws InvalidDataException
        /// itself. Returns a fresh array from ToArray.
        /// </summary>
        public static byte[] Encode(HuntPacket packet)
        {
            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream, Utf8))
            {
                // Header order must match TryDecode: magic, protocol byte, kind byte, with the
                // protocol and kind each narrowed to one byte.
                w.Write(Magic);
                w.Write((byte)HuntRules.Protocol);
                w.Write((byte)packet.Kind);
                // Hello carries only three flags, so its frame is 9 bytes: 6 header bytes plus one
                // byte per Boolean.
                if (packet.Kind == PacketKind.Hello)
                {
                    w.Write(packet.Ready);
                    w.Write(packet.FlowReady);
                    w.Write(packet.Loaded);
                }
                else if (packet.Kind == PacketKind.Command)
                {
                    WriteCommand(w, packet.Command);
                }
                else if (packet.Kind == PacketKind.State)
                {
                    WriteState(w, packet.State);
                    Text(w, packet.Message, 512);
                }
                else if (packet.Kind == PacketKind.Effects)
                {
                    WriteEffects(w, packet.Effects);
                }
                else if (packet.Kind == PacketKind.Cast)
                {
                    WriteCast(w, packet.Cast);
                }
                else if (packet.Kind == PacketKind.Petrify)
                {
                    WritePetrify(w, packet.Petrify);
                }
                else if (packet.Kind == PacketKind.Flare)
                {
                    WriteFlare(w, packet.Flare);
                }
                else if (packet.Kind == PacketKind.Prop)
                {
                    WriteProp(w, packet.Prop);
                }
                else if (packet.Kind == PacketKind.Special)
                {
                    WriteSpecial(w, packet.Special);
                }
                else
                {
                    // Any kind not handled above is refused rather than sent as a header with no
                    // body.
                    throw new InvalidDataException("unknown-kind");
                }
                // Flush pushes buffered writer output into the stream, so the Length check below
                // sees the full frame.
                w.Flush();
                if (stream.Length > MaxBytes) throw new InvalidDataException("packet-limit");
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Returns true with a packet only when the buffer holds exactly one well-formed frame of
        /// the current protocol; otherwise packet stays null and the result is false. Expected
        /// malformed-input failures never escape, but an exception of any other type is rethrown.
        /// </summary>
        public static bool TryDecode(byte[] bytes, out HuntPacket packet)
        {
            packet = null;
            // The header alone is 6 bytes (4 magic, 1 version, 1 kind), so anything under 7 cannot
            // carry a body. The size cap mirrors Encode.
            if (bytes == null || bytes.Length < 7 || bytes.Length > MaxBytes) return false;
            try
            {
                // Opening the stream with writable false keeps the reader from altering the
                // caller's buffer.
                using (var stream = new MemoryStream(bytes, false))
                using (var r = new BinaryReader(stream, Utf8))
                {
                    // The version byte is read only when the magic matches. It must equal
                    // HuntRules.Protocol, the value written in Encode.
                    if (r.ReadUInt32() != Magic || r.ReadByte() != HuntRules.Protocol) return false;
                    // The kind byte is cast without a range check. An undefined value matches none
                    // of the branches and reaches the final else.
                    var result = new HuntPacket { Kind = (PacketKind)r.ReadByte() };
                    if (result.Kind == PacketKind.Hello)
                    {
                        // ReadBoolean treats any nonzero byte as true, so the Hello flags are only
                        // required to be present.
                        result.Ready = r.ReadBoolean();
                        result.FlowReady = r.ReadBoolean();
                        result.Loaded = r.ReadBoolean();
                    }
                    else if (result.Kind == PacketKind.Command)
                    {
                        result.Command = ReadCommand(r);
                    }
                    else if (result.Kind == PacketKind.State)
                    {
                        result.State = ReadState(r);
                        // The state body ends with a message string of up to 512 bytes after the
                        // snapshot, matching Encode's order.
                        result.Message = Text(r, 512);
                    }
                    else if (result.Kind == PacketKind.Effects)
                    {
                        result.Effects = ReadEffects(r);
                    }
                    else if (result.Kind == PacketKind.Cast)
                    {
                        result.Cast = ReadCast(r);
                    }
                    else if (result.Kind == PacketKind.Petrify)
                    {
                        result.Petrify = ReadPetrify(r);
                    }
                    else if (result.Kind == PacketKind.Flare)
                    {
                        result.Flare = ReadFlare(r);
                    }
                    else if (result.Kind == PacketKind.Prop)
                    {
                        result.Prop = ReadProp(r);
                    }
                    else if (result.Kind == PacketKind.Special)
                    {
                        result.Special = ReadSpecial(r);
                    }
                    else
                    {
                        return false;
                    }
                    // Every body has a fixed shape, so leftover bytes mean the frame is not what
                    // its kind says. A frame with trailing data is rejected even when everything
                    // before it parsed.
                    if (stream.Position != stream.Length) return false;
                    packet = result;
                    return true;
                }
            }
            catch (Exception exception)
            {
                // Short reads raise EndOfStreamException, which is an IOException. A Guid built
                // from fewer than 16 bytes and a bad UTF-8 sequence raise ArgumentException
                // subtypes, and validation raises InvalidDataException. These become false, while
                // any other exception propagates.
                if (exception is IOException || exception is InvalidDataException ||
                    exception is ArgumentException || exception is OverflowException) return false;
                throw;
            }
        }

        /// <summary>
        /// Throws before writing anything if the signal is null or not Valid; ReadSpecial runs the
        /// same Valid check on the receiving side. The field order here defines the layout
        /// ReadSpecial follows.
        /// </summary>
        static void WriteSpecial(BinaryWriter w, HuntSpecialSignal s)
        {
            if (s == null || !s.Valid) throw new InvalidDataException("invalid-special-signal");
            // Guids go out as their 16-byte ToByteArray form, which the reader turns back with new
            // Guid(byte[]).
            w.Write(s.Session.ToByteArray()); w.Write(s.Operation.ToByteArray());
            w.Write(s.ItemIdentity.ToByteArray()); w.Write(s.AuthorityTerm);
            w.Write(s.Run); w.Write(s.Round); w.Write(s.Stage);
            Text(w, s.StageKey, 256); w.Write((byte)s.Kind); w.Write(s.ViewId);
            w.Write(s.Actor); w.Write(s.BodyView); w.Write(s.ReviveVersion); w.Write(s.At); w.Write(s.Due);
            w.Write(s.Point.X); w.Write(s.Point.Y); w.Write(s.Point.Z);
        }
        /// <summary>
        /// C# evaluates the fields of an object initializer left to right, so this sequence must
        /// follow WriteSpecial exactly. Kind is cast from its byte without a check of its own here.
        /// </summary>
        static HuntSpecialSignal ReadSpecial(BinaryReader r)
        {
            var s = new HuntSpecialSignal {
                Session = new Guid(r.ReadBytes(16)), Operation = new Guid(r.ReadBytes(16)),
                ItemIdentity = new Guid(r.ReadBytes(16)), AuthorityTerm = r.ReadInt32(),
                Run = r.ReadInt32(), Round = r.ReadInt32(), Stage = r.ReadInt32(),
                StageKey = Text(r, 256), Kind = (SpecialSignalKind)r.ReadByte(), ViewId = r.ReadInt32(),
                Actor = r.ReadInt32(), BodyView = r.ReadInt32(), ReviveVersion = r.ReadInt32(),
                At = Time(r), Due = Time(r), Point = Position(r) };
            if (!s.Valid) throw new InvalidDataException("invalid-special-signal");
            return s;
        }

        /// <summary>
        /// Writes the flare signal without validating it; ReadFlare checks Valid on arrival.
        /// Sequence and RequestId are eight-byte values, Kind is one byte, and the other scalars
        /// are four bytes.
        /// </summary>
        static void WriteFlare(BinaryWriter w, HuntFlareSignal f)
        {
            w.Write(f.Session.ToByteArray()); w.Write(f.AuthorityTerm); w.Write(f.Run);
            w.Write(f.Round); w.Write(f.Stage); w.Write(f.Sequence); w.Write(f.RequestId);
            w.Write(f.Identity.ToByteArray()); w.Write(f.ViewId); w.Write((byte)f.Kind);
        }
        /// <summary>
        /// Layout: session and item Guids, four Int32 context values, the stage key (up to 256
        /// bytes), the kind byte, the view and target Int32 values, the Affect flag, then the time.
        /// ReadProp consumes it in that order.
        /// </summary>
        static void WriteProp(BinaryWriter w, HuntPropSignal p)
        {
            w.Write(p.Session.ToByteArray()); w.Write(p.ItemIdentity.ToByteArray());
            w.Write(p.AuthorityTerm); w.Write(p.Run); w.Write(p.Round); w.Write(p.Stage);
            Text(w, p.StageKey, 256); w.Write((byte)p.Kind); w.Write(p.ViewId);
            w.Write(p.TargetActor); w.Write(p.TargetView); w.Write(p.TargetReviveVersion);
            w.Write(p.Affect); w.Write(p.At);
        }
        /// <summary>
        /// At passes through Time, so a negative or non-finite timestamp fails before Valid is
        /// consulted.
        /// </summary>
        static HuntPropSignal ReadProp(BinaryReader r)
        {
            var p = new HuntPropSignal { Session = new Guid(r.ReadBytes(16)),
                ItemIdentity = new Guid(r.ReadBytes(16)), AuthorityTerm = r.ReadInt32(),
                Run = r.ReadInt32(), Round = r.ReadInt32(), Stage = r.ReadInt32(),
                StageKey = Text(r, 256), Kind = (PropSignalKind)r.ReadByte(), ViewId = r.ReadInt32(),
                TargetActor = r.ReadInt32(), TargetView = r.ReadInt32(),
                TargetReviveVersion = r.ReadInt32(), Affect = r.ReadBoolean(), At = Time(r) };
            if (!p.Valid) throw new InvalidDataException("invalid-prop-signal");
            return p;
        }
        /// <summary>
        /// Reads Sequence and RequestId as Int64 between the stage and the identity Guid, matching
        /// WriteFlare. The signal is accepted only if its Valid property holds.
        /// </summary>
        static HuntFlareSignal ReadFlare(BinaryReader r)
        {
            var f = new HuntFlareSignal { Session = new Guid(r.ReadBytes(16)), AuthorityTerm = r.ReadInt32(),
                Run = r.ReadInt32(), Round = r.ReadInt32(), Stage = r.ReadInt32(),
                Sequence = r.ReadInt64(), RequestId = r.ReadInt64(), Identity = new Guid(r.ReadBytes(16)),
                ViewId = r.ReadInt32(), Kind = (FlareSignalKind)r.ReadByte() };
            if (!f.Valid) throw new InvalidDataException("invalid-flare-signal");
            return f;
        }

        /// <summary>
        /// The body is a session Guid, nine Int32 values, the Int64 Sequence, the Baseline flag and
        /// LargestGain: 16 + 36 + 8 + 1 + 4 = 65 bytes after the header.
        /// </summary>
        static void WritePetrify(BinaryWriter w, HuntPetrifyReport p)
        {
            w.Write(p.Session.ToByteArray()); w.Write(p.AuthorityTerm); w.Write(p.Run); w.Write(p.Round); w.Write(p.Stage);
            w.Write(p.Epoch); w.Write(p.BaseVersion); w.Write(p.ViewId); w.Write(p.Before); w.Write(p.After);
            w.Write(p.Sequence); w.Write(p.Baseline); w.Write(p.LargestGain);
        }
        /// <summary>
        /// Apart from the Guid's length and end-of-data, all checking is left to
        /// HuntPetrifyReport.Valid, and a failure carries the text invalid-native-petrify.
        /// </summary>
        static HuntPetrifyReport ReadPetrify(BinaryReader r)
        {
            var p = new HuntPetrifyReport { Session = new Guid(r.ReadBytes(16)), AuthorityTerm = r.ReadInt32(), Run = r.ReadInt32(),
                Round = r.ReadInt32(), Stage = r.ReadInt32(), Epoch = r.ReadInt32(), BaseVersion = r.ReadInt32(),
                ViewId = r.ReadInt32(), Before = r.ReadInt32(), After = r.ReadInt32(), Sequence = r.ReadInt64(),
                Baseline = r.ReadBoolean(), LargestGain = r.ReadInt32() };
            if (!p.Valid) throw new InvalidDataException("invalid-native-petrify");
            return p;
        }

        /// <summary>
        /// Two Int64 fields, Sequence and CastId, sit between the stage and the identity Guid.
        /// Weapon is narrowed to a byte and Cancel ends the body.
        /// </summary>
        static void WriteCast(BinaryWriter w, HuntCastSignal c)
        {
            w.Write(c.Session.ToByteArray()); w.Write(c.AuthorityTerm); w.Write(c.Run);
            w.Write(c.Round); w.Write(c.Stage); w.Write(c.Sequence); w.Write(c.CastId);
            w.Write(c.Identity.ToByteArray()); w.Write(c.ViewId); w.Write((byte)c.Weapon); w.Write(c.Cancel);
        }
        static HuntCastSignal ReadCast(BinaryReader r)
        {
            var c = new HuntCastSignal { Session = new Guid(r.ReadBytes(16)), AuthorityTerm = r.ReadInt32(),
                Run = r.ReadInt32(), Round = r.ReadInt32(), Stage = r.ReadInt32(), Sequence = r.ReadInt64(),
                CastId = r.ReadInt64(), Identity = new Guid(r.ReadBytes(16)), ViewId = r.ReadInt32(),
                Weapon = (HuntWeapon)r.ReadByte(), Cancel = r.ReadBoolean() };
            // Cast validation is written out here rather than through a Valid property. Every id
            // and counter must be strictly positive, both Guids non-empty and Weapon a defined
            // HuntWeapon value. Cancel is the only field left unchecked, and a cast for run 0 is
            // refused even though ReadCommand accepts run 0.
            if (c.Session == Guid.Empty || c.AuthorityTerm <= 0 || c.Run <= 0 || c.Round <= 0 || c.Stage <= 0 ||
                c.Sequence <= 0 || c.CastId <= 0 || c.Identity == Guid.Empty || c.ViewId <= 0 ||
                !Enum.IsDefined(typeof(HuntWeapon), c.Weapon)) throw new InvalidDataException("invalid-cast-signal");
            return c;
        }

        /// <summary>
        /// Writes the receipt as it stands. ReadEffects decides which values and combinations of
        /// the optional version fields may appear, with -1 as the lowest it allows.
        /// </summary>
        static void WriteEffects(BinaryWriter w, HuntEffectReceipt r)
        {
            w.Write(r.Session.ToByteArray()); w.Write(r.AuthorityTerm); w.Write(r.Run);
            w.Write(r.Round); w.Write(r.Stage); w.Write(r.Sequence); w.Write(r.InventoryVersion);
            w.Write(r.LoadoutVersion); w.Write(r.ReviveVersion); w.Write(r.RevivePreparedVersion);
            w.Write(r.ReviveFailedVersion); w.Write(r.PetrifyVersion); w.Write(r.PetrifyEpoch); w.Write(r.PetrifyAmount);
        }
        static HuntEffectReceipt ReadEffects(BinaryReader r)
        {
            var result = new HuntEffectReceipt {
                Session = new Guid(r.ReadBytes(16)), AuthorityTerm = r.ReadInt32(), Run = r.ReadInt32(),
                Round = r.ReadInt32(), Stage = r.ReadInt32(), Sequence = r.ReadInt64(),
                InventoryVersion = r.ReadInt32(), LoadoutVersion = r.ReadInt32(), ReviveVersion = r.ReadInt32(),
                RevivePreparedVersion = r.ReadInt32(), ReviveFailedVersion = r.ReadInt32(),
                PetrifyVersion = r.ReadInt32(), PetrifyEpoch = r.ReadInt32(), PetrifyAmount = r.ReadInt32()
            };
            // Session must be set, AuthorityTerm and Sequence strictly positive, Run, Round and
            // Stage zero or more, and each version field -1 or higher. A receipt may not carry
            // both a revive version and a revive-failed version: ReviveVersion 4 with
            // ReviveFailedVersion 2 is rejected, while 4 with -1 passes.
            if (result.Session == Guid.Empty || result.AuthorityTerm <= 0 || result.Run < 0 || result.Round < 0 ||
                result.Stage < 0 || result.Sequence <= 0 || result.InventoryVersion < -1 || result.LoadoutVersion < -1 ||
                result.ReviveVersion < -1 || result.RevivePreparedVersion < -1 || result.ReviveFailedVersion < -1 ||
                (result.ReviveVersion >= 0 && result.ReviveFailedVersion >= 0))
                throw new InvalidDataException("invalid-effect-receipt");
            // The three petrify fields go together: either all are -1, or all are non-negative,
            // and the amount is at most 100. For example, (-1, -1, -1) and (3, 1, 40) pass. (3, 1,
            // -1) fails because some fields are set and one is not, and (3, 1, 101) fails the cap.
            if (result.PetrifyVersion < -1 || result.PetrifyEpoch < -1 || result.PetrifyAmount < -1 ||
                result.PetrifyAmount > 100 || ((result.PetrifyVersion >= 0 || result.PetrifyEpoch >= 0 || result.PetrifyAmount >= 0)
                    && (result.PetrifyVersion < 0 || result.PetrifyEpoch < 0 || result.PetrifyAmount < 0)))
                throw new InvalidDataException("invalid-petrify-receipt");
            return result;
        }

        /// <summary>
        /// Layout: session Guid, four Int32 context values, VoteId and TargetActor, Sequence and
        /// CastId as Int64, then the kind byte and the Agree flag.
        /// </summary>
        static void WriteCommand(BinaryWriter w, HuntCommand c)
        {
            w.Write(c.Session.ToByteArray()); w.Write(c.AuthorityTerm); w.Write(c.Run);
            w.Write(c.Round); w.Write(c.Stage); w.Write(c.VoteId); w.Write(c.TargetActor);
            w.Write(c.Sequence); w.Write(c.CastId); w.Write((byte)c.Kind); w.Write(c.Agree);
        }
        static HuntCommand ReadCommand(BinaryReader r)
        {
            var result = new HuntCommand {
                Session = new Guid(r.ReadBytes(16)), AuthorityTerm = r.ReadInt32(),
                Run = r.ReadInt32(), Round = r.ReadInt32(), Stage = r.ReadInt32(),
                VoteId = r.ReadInt32(), TargetActor = r.ReadInt32(), Sequence = r.ReadInt64(),
                CastId = r.ReadInt64(), Kind = (CommandKind)r.ReadByte(), Agree = r.ReadBoolean() };
            // Commands are looser than casts: CastId 0 and Run, Round or Stage 0 are accepted.
            // Kind must be a defined CommandKind, and Sequence and AuthorityTerm must be positive.
            if (!Enum.IsDefined(typeof(CommandKind), result.Kind) || result.Sequence <= 0 || result.CastId < 0 ||
                result.AuthorityTerm <= 0 || result.Run < 0 || result.Round < 0 || result.Stage < 0)
                throw new InvalidDataException("invalid-command");
            return result;
        }

        /// <summary>
        /// Writes the snapshot in three parts: header scalars, the player list with each player's
        /// offers and sound cues, then votes, electors, traces and the evolution ledger. ReadState
        /// depends on this exact order. The writer checks only list sizes and string lengths; value
        /// rules are enforced when the snapshot is read.
        /// </summary>
        static void WriteState(BinaryWriter w, HuntSnapshot s)
        {
            w.Write(s.Session.ToByteArray()); w.Write(s.HostActor); w.Write(s.AuthorityTerm);
            w.Write(s.Run); w.Write(s.Round); w.Write(s.Stage); w.Write(s.VoteId); w.Write(s.BackpackVoteId);
            w.Write(s.Revision); w.Write((byte)s.Phase); w.Write(s.FlowOnly);
            Text(w, s.StageKey, 256); w.Write(s.ServerTime); w.Write(s.VoteClosesAt);
            w.Write(s.HuntersReleaseAt); w.Write(s.ResultClosesAt);
            w.Write(s.HunterScore); w.Write(s.SurvivorScore); w.Write((byte)s.Winner);
            // Each Count call throws if its list exceeds MaxPlayers, so a single oversized offer
            // or cue list aborts the whole encode.
            Count(w, s.Players.Count);
            foreach (var player in s.Players)
            {
                w.Write(player.Actor); Text(w, player.Name, 256); w.Write(player.Connected);
                w.Write(player.Loaded); w.Write((byte)player.Role);
                w.Write(player.PendingRevive); w.Write(player.CampProtected);
                w.Write(player.Petrify); w.Write(player.DeathCurseTotal);
                w.Write(player.PetrifyVersion); w.Write(player.PetrifyEpoch); w.Write(player.PetrifyInitialized);
                w.Write(player.PetrifyNativeAck); w.Write(player.CampProtectionStage); w.Write(player.SummitProtected);
                w.Write(player.CampProtectionPosition.X); w.Write(player.CampProtectionPosition.Y); w.Write(player.CampProtectionPosition.Z);
                w.Write(player.BurstUntil); w.Write(player.PendingBurstAt);
                w.Write(player.DebuffUntil); w.Write(player.KnifeReadyAt);
                w.Write(player.DartReadyAt); w.Write(player.SoilUntil);
                w.Write(player.HunterAllianceLayers); w.Write(player.HunterAllianceUntil);
                w.Write(player.SurvivorBondLayers); w.Write(player.SurvivorBondUntil); w.Write(player.SurvivorBondStaminaGrants);
                w.Write(player.LoadoutVersion); w.Write(player.ReviveVersion); w.Write(player.InventoryResetVersion);
                w.Write(player.LastCommandSequence);
                w.Write(player.RevivePosition.X); w.Write(player.RevivePosition.Y); w.Write(player.RevivePosition.Z);
                w.Write(player.EvolutionEpoch); w.Write(player.EvolutionBoxes);
                w.Write(player.EvolutionCards); w.Write(player.EvolutionStone);
                Count(w, player.EvolutionOffers.Count);
                foreach (var offer in player.EvolutionOffers)
                {
                    // Choices is narrowed to one byte. The reader requires 1, 2 or 3 depending on
                    // the source and the team.
                    w.Write(offer.Id); w.Write((byte)offer.Team); w.Write((byte)offer.Source);
                    w.Write((byte)offer.Choices);
                }
                w.Write(player.SoundSequence);
                Count(w, player.SoundCues.Count);
                foreach (var cue in player.SoundCues)
                {
                    w.Write(cue.Sequence); w.Write(cue.Stage); w.Write(cue.ReviveVersion); w.Write(cue.At); w.Write((byte)cue.Kind);
                }
            }
            Count(w, s.Votes.Count);
            foreach (var vote in s.Votes)
            {
                // Each vote is an actor id followed by that actor's agree flag.
                w.Write(vote.Key); w.Write(vote.Value);
            }
            Count(w, s.EligibleVoters.Count);
            foreach (var voter in s.EligibleVoters) w.Write(voter);
            Count(w, s.Traces.Count);
            foreach (var trace in s.Traces)
            {
                w.Write(trace.Session.ToByteArray()); w.Write(trace.AuthorityTerm); w.Write(trace.Run);
                w.Write(trace.Round); w.Write(trace.Stage); Text(w, trace.StageKey, 256);
                w.Write(trace.ViewerActor); w.Write(trace.ViewerLoadoutVersion); w.Write(trace.ViewerReviveVersion);
                w.Write(trace.Position.X); w.Write(trace.Position.Y); w.Write(trace.Position.Z);
                w.Write(trace.SampledAt); w.Write(trace.ExpiresAt);
            }
            // The opened-object list uses EvolutionRules.MaxObjects instead of Count's cap, so its
            // count is written as a raw UInt16 after its own check.
            w.Write(s.EvolutionNextId); w.Write(s.SurvivorTeamBoxes); w.Write(s.EvolutionCampStage);
            if (s.EvolutionOpened.Count > EvolutionRules.MaxObjects) throw new InvalidDataException("evolution-object-limit");
            w.Write((ushort)s.EvolutionOpened.Count);
            // Each key may take up to 384 UTF-8 bytes, more than the 256 allowed for the other
            // strings here.
            foreach (var key in s.EvolutionOpened) Text(w, key, 384);
        }

        /// <summary>
        /// Reads and checks in one pass, so the first bad value stops decoding with its own error
        /// text and nothing after it is read. Several checks compare against values read earlier,
        /// such as Stage, ServerTime and the player set, which is why the header is validated
        /// before any list.
        /// </summary>
        static HuntSnapshot ReadState(BinaryReader r)
        {
            var s = new HuntSnapshot
            {
                Session = new Guid(r.ReadBytes(16)), HostActor = r.ReadInt32(), AuthorityTerm = r.ReadInt32(),
                Run = r.ReadInt32(), Round = r.ReadInt32(), Stage = r.ReadInt32(), VoteId = r.ReadInt32(),
                BackpackVoteId = r.ReadInt32(), Revision = r.ReadInt64(), Phase = (HuntPhase)r.ReadByte(), FlowOnly = r.ReadBoolean()
            };
            s.StageKey = Text(r, 256);
            s.ServerTime = Time(r); s.VoteClosesAt = Time(r); s.HuntersReleaseAt = Time(r); s.ResultClosesAt = Time(r);
            s.HunterScore = r.ReadInt32(); s.SurvivorScore = r.ReadInt32(); s.Winner = (HuntTeam)r.ReadByte();
            // Session must be non-empty, HostActor and AuthorityTerm positive, and counters,
            // Revision and scores non-negative. Phase and Winner must be defined enum values.
            // BackpackVoteId must lie within 0..VoteId, which also forces VoteId to be
            // non-negative: VoteId 5 allows 0 through 5, and VoteId 0 allows only 0.
            if (s.Session == Guid.Empty || s.HostActor <= 0 || s.AuthorityTerm <= 0 || s.Run < 0 || s.Round < 0 ||
                s.Stage < 0 || s.BackpackVoteId < 0 || s.BackpackVoteId > s.VoteId || s.Revision < 0 ||
                s.HunterScore < 0 || s.SurvivorScore < 0 ||
                !Enum.IsDefined(typeof(HuntPhase), s.Phase) || !Enum.IsDefined(typeof(HuntTeam), s.Winner))
                throw new InvalidDataException("invalid-state");
            var playerCount = Count(r);
            // Collects every actor id seen so far. It enforces unique players and later lets votes
            // and electors name only listed players.
            var actors = new HashSet<int>();
            for (var i = 0; i < playerCount; i++)
            {
                var player = new HuntPlayer { Actor = r.ReadInt32(), Name = Text(r, 256), Connected = r.ReadBoolean(),
                    Loaded = r.ReadBoolean(), Role = (HuntRole)r.ReadByte(), PendingRevive = r.ReadBoolean(),
                    CampProtected = r.ReadBoolean(), Petrify = r.ReadSingle(), DeathCurseTotal = r.ReadSingle(),
                    PetrifyVersion = r.ReadInt32(), PetrifyEpoch = r.ReadInt32(), PetrifyInitialized = r.ReadBoolean(),
                    PetrifyNativeAck = r.ReadInt64(), CampProtectionStage = r.ReadInt32(), SummitProtected = r.ReadBoolean(),
                    CampProtectionPosition = Position(r), BurstUntil = Time(r), PendingBurstAt = Time(r),
                    DebuffUntil = Time(r), KnifeReadyAt = Time(r), DartReadyAt = Time(r), SoilUntil = Time(r),
                    HunterAllianceLayers = r.ReadInt32(), HunterAllianceUntil = Time(r), SurvivorBondLayers = r.ReadInt32(),
                    SurvivorBondUntil = Time(r), SurvivorBondStaminaGrants = r.ReadInt32(), LoadoutVersion = r.ReadInt32(), ReviveVersion = r.ReadInt32(), InventoryResetVersion = r.ReadInt32(), LastCommandSequence = r.ReadInt64(),
                    RevivePosition = Position(r) };
                // The player's first block is read in one initializer and checked right after. The
                // actor id must be positive and unique, the role defined, petrify finite and
                // within 0..HuntRules.PetrifyMaximum, and the sequence and version counters
                // non-negative. The eight time fields and two positions were already checked by
                // Time and Position.
                if (player.Actor <= 0 || !actors.Add(player.Actor) || !Enum.IsDefined(typeof(HuntRole), player.Role) ||
                    float.IsNaN(player.Petrify) || float.IsInfinity(player.Petrify) || player.Petrify < 0 || player.Petrify > HuntRules.PetrifyMaximum ||
                    player.LastCommandSequence < 0 || player.LoadoutVersion < 0 || player.ReviveVersion < 0 || player.InventoryResetVersion < 0)
                    throw new InvalidDataException("invalid-player");
                // The death curse total must be finite and non-negative; no upper bound is
                // applied.
                if (float.IsNaN(player.DeathCurseTotal) || float.IsInfinity(player.DeathCurseTotal) || player.DeathCurseTotal < 0)
                    throw new InvalidDataException("invalid-death-curse");
                if (player.PetrifyVersion < 0 || player.PetrifyEpoch < 0 || player.PetrifyNativeAck < 0)
                    throw new InvalidDataException("invalid-petrify-version");
                // Camp protection can only name a stage up to the snapshot's current Stage.
                // Alliance layers range over 0..2 and bond layers over 0..3.
                if (player.CampProtectionStage < 0 || player.CampProtectionStage > s.Stage || player.HunterAllianceLayers < 0 || player.HunterAllianceLayers > 2 ||
                    player.SurvivorBondLayers < 0 || player.SurvivorBondLayers > 3 || player.SurvivorBondStaminaGrants < 0)
                    throw new InvalidDataException("invalid-player-effect-state");
                // Evolution progress is read only after the first block passes. The stone value
                // must lie in [0, 80): 79.9 passes and 80 fails.
                player.EvolutionEpoch = r.ReadInt32(); player.EvolutionBoxes = r.ReadInt32(); player.EvolutionCards = r.ReadInt32(); player.EvolutionStone = r.ReadSingle();
                if (player.EvolutionEpoch < 0 || player.EvolutionBoxes < 0 || player.EvolutionCards < 0 || float.IsNaN(player.EvolutionStone) ||
                    float.IsInfinity(player.EvolutionStone) || player.EvolutionStone < 0 || player.EvolutionStone >= 80f)
                    throw new InvalidDataException("invalid-evolution-progress");
                var offerCount = Count(r);
                // Two caps apply: Count's MaxPlayers bound, then EvolutionRules.MaxPending.
                if (offerCount > EvolutionRules.MaxPending) throw new InvalidDataException("evolution-offer-limit");
                // Starting at 0 means the first offer id must be at least 1, and each later id
                // must exceed the one before, so a player's offers arrive in strictly increasing
                // id order.
                var lastOffer = 0L;
                for (var offer = 0; offer < offerCount; offer++)
                {
                    var item = new EvolutionOffer { Id = r.ReadInt64(), Team = (HuntTeam)r.ReadByte(), Source = (EvolutionSource)r.ReadByte(), Choices = r.ReadByte() };
                    // Batch sources are FiveBoxes and TenTeamBoxes. Choices must be 1 for a batch
                    // offer; otherwise it is 2 for a Survivors offer and 3 for any other team, so
                    // a non-batch Survivors offer carries 2. The offer's team must also be set and
                    // equal the player's Team as HuntPlayer reports it once the fields above are
                    // filled.
                    var batch = item.Source == EvolutionSource.FiveBoxes || item.Source == EvolutionSource.TenTeamBoxes;
                    if (item.Id <= lastOffer || item.Team == HuntTeam.None || item.Team != player.Team ||
                        !Enum.IsDefined(typeof(EvolutionSource), item.Source) ||
                        item.Choices != (batch ? 1 : item.Team == HuntTeam.Survivors ? 2 : 3))
                        throw new InvalidDataException("invalid-evolution-offer");
                    lastOffer = item.Id;
                    player.EvolutionOffers.Add(item);
                }
                player.SoundSequence = r.ReadInt64();
                var soundCount = Count(r);
                var lastSound = 0L;
                // The ledger's SoundSequence must be non-negative and the cue count no greater
                // than CombatSoundRules.MaxCues. Both are checked before any cue is read.
                if (player.SoundSequence < 0 || soundCount > CombatSoundRules.MaxCues) throw new InvalidDataException("invalid-sound-ledger");
                for (var soundIndex = 0; soundIndex < soundCount; soundIndex++)
                {
                    var cue = new HuntSoundCue { Sequence = r.ReadInt64(), Stage = r.ReadInt32(), ReviveVersion = r.ReadInt32(), At = Time(r), Kind = (HuntSoundKind)r.ReadByte() };
                    // Cue sequences must rise strictly and stay at or below the player's
                    // SoundSequence. Each cue also needs a stage in 1..Stage, a revive version in
                    // 0..the player's ReviveVersion and a time no later than ServerTime. With
                    // SoundSequence 5, cues 3 then 5 pass, while 3 then 3, or a cue 6, fail.
                    if (cue.Sequence <= lastSound || cue.Sequence > player.SoundSequence || cue.Stage < 1 || cue.Stage > s.Stage ||
                        cue.ReviveVersion < 0 || cue.ReviveVersion > player.ReviveVersion || cue.At > s.ServerTime || !Enum.IsDefined(typeof(HuntSoundKind), cue.Kind))
                        throw new InvalidDataException("invalid-combat-sound");
                    lastSound = cue.Sequence;
                    player.SoundCues.Add(cue);
                }
                s.Players.Add(player);
            }
            var voteCount = Count(r);
            for (var i = 0; i < voteCount; i++)
            {
                var actor = r.ReadInt32(); var agree = r.ReadBoolean();
                // Votes may only come from listed players, once each; a repeated actor is rejected
                // rather than overwriting the earlier vote.
                if (!actors.Contains(actor) || s.Votes.ContainsKey(actor)) throw new InvalidDataException("invalid-vote");
                s.Votes.Add(actor, agree);
            }
            // Each elector must be a listed player and appear once.
            var electorCount = Count(r);
            var eligible = new HashSet<int>();
            for (var i = 0; i < electorCount; i++)
            {
                var actor = r.ReadInt32();
                if (!actors.Contains(actor) || !eligible.Add(actor)) throw new InvalidDataException("invalid-elector");
                s.EligibleVoters.Add(actor);
            }
            var traceCount = Count(r);
            var traceViewers = new HashSet<int>();
            for (var i = 0; i < traceCount; i++)
            {
                var trace = new HuntTrace { Session = new Guid(r.ReadBytes(16)), AuthorityTerm = r.ReadInt32(),
                    Run = r.ReadInt32(), Round = r.ReadInt32(), Stage = r.ReadInt32(), StageKey = Text(r, 256),
                    ViewerActor = r.ReadInt32(), ViewerLoadoutVersion = r.ReadInt32(), ViewerReviveVersion = r.ReadInt32(),
                    Position = Position(r), SampledAt = Time(r), ExpiresAt = Time(r) };
                // At most one trace is allowed per viewer actor, and its sample time must not be
                // after ServerTime. HuntTraceRules.CanReceive gets the snapshot as built so far:
                // players, votes and electors are filled in, but the evolution ledger below is
                // still unread.
                if (!traceViewers.Add(trace.ViewerActor) || trace.SampledAt > s.ServerTime || !HuntTraceRules.CanReceive(s, trace)) throw new InvalidDataException("invalid-trace");
                s.Traces.Add(trace);
            }
            s.EvolutionNextId = r.ReadInt64(); s.SurvivorTeamBoxes = r.ReadInt32(); s.EvolutionCampStage = r.ReadInt32();
            // EvolutionCampStage is bounded by Stage, like CampProtectionStage. The next id and
            // the team box count must be non-negative.
            if (s.EvolutionNextId < 0 || s.SurvivorTeamBoxes < 0 || s.EvolutionCampStage < 0 || s.EvolutionCampStage > s.Stage) throw new InvalidDataException("invalid-evolution-ledger");
            // The object count is a raw UInt16 limited by EvolutionRules.MaxObjects, mirroring the
            // writer.
            var objectCount = r.ReadUInt16();
            if (objectCount > EvolutionRules.MaxObjects) throw new InvalidDataException("evolution-object-limit");
            var keys = new HashSet<string>();
            for (var i = 0; i < objectCount; i++)
            {
                var key = Text(r, 384);
                // Keys must be non-empty and distinct, and a duplicate key fails the whole
                // snapshot.
                if (string.IsNullOrEmpty(key) || !keys.Add(key)) throw new InvalidDataException("invalid-evolution-object");
                s.EvolutionOpened.Add(key);
            }
            // A final pass across players. Offer ids were checked only for increasing order within
            // each player, so this makes them unique across all players and no greater than
            // EvolutionNextId. Two players each holding offer 7 are rejected here, and so is an
            // offer 9 when EvolutionNextId is 8.
            var offerIds = new HashSet<long>();
            foreach (var actorState in s.Players) foreach (var item in actorState.EvolutionOffers)
            {
                if (item.Id > s.EvolutionNextId || !offerIds.Add(item.Id)) throw new InvalidDataException("invalid-evolution-id");
            }
            return s;
        }
    }
}
