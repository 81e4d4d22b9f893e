/*
 * Decodes a RIFF/WAVE byte array holding 16-bit PCM into interleaved float samples. It walks the
 * chunks after the header, takes the channel count, rate and block alignment from "fmt " and the
 * raw bytes from "data", and rejects anything but mono or stereo 16-bit PCM between 8 and 192 kHz.
 */
using System;
using System.IO;
using System.Text;
namespace HuntMod.Core {
    public sealed class Pcm16Wave {
        public int Channels, SampleRate;
        public float[] Samples;
        /// <summary>
        /// Frames counts samples per channel, e.g. 1000 stereo samples make 500 frames.
        /// </summary>
        public int Frames { get { return Samples.Length / Channels; } }
        public static Pcm16Wave Decode(byte[] bytes) {
            // 44 bytes is the size of the smallest header with a fmt and a data chunk.
            if (bytes == null || bytes.Length < 44) throw new InvalidDataException("WAV is truncated");
            using (var reader = new BinaryReader(new MemoryStream(bytes))) {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF") throw new InvalidDataException("WAV RIFF missing");
                // The RIFF size is read and ignored; the chunk walk is bounded by the array length
                // instead.
                reader.ReadUInt32();
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE") throw new InvalidDataException("WAVE header missing");
                int channels = 0, rate = 0, blockAlign = 0;
                byte[] data = null;
                // The loop stops when fewer than 8 bytes remain for a chunk header.
                while (reader.BaseStream.Position + 8 <= bytes.Length) {
                    string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    uint size = reader.ReadUInt32();
                    long start = reader.BaseStream.Position;
                    if (size > int.MaxValue || start + size > bytes.Length) throw new InvalidDataException("WAV chunk is truncated");
                    if (id == "fmt ") {
                        // A format tag of 1 means integer PCM; any other encoding is rejected.
                        if (size < 16 || reader.ReadUInt16() != 1) throw new InvalidDataException("Only the supplied PCM16 WAV is supported");
                        // The four bytes after the rate (byte rate) are skipped.
                        channels = reader.ReadUInt16(); rate = reader.ReadInt32(); reader.ReadUInt32(); blockAlign = reader.ReadUInt16();
                        int bits = reader.ReadUInt16();
                        if ((channels != 1 && channels != 2) || rate < 8000 || rate > 192000 || bits != 16 || blockAlign != channels * 2) throw new InvalidDataException("Invalid PCM16 format");
                    } else if (id == "data") data = reader.ReadBytes((int)size);
                    // Chunks are padded to even length, e.g. a 3-byte chunk is followed by the
                    // next one at start + 4.
                    reader.BaseStream.Position = start + size + (size & 1);
                }
                // The data must hold whole frames, e.g. 6 bytes of stereo data (blockAlign 4) are
                // rejected.
                if (data == null || data.Length == 0 || blockAlign == 0 || data.Length % blockAlign != 0) throw new InvalidDataException("WAV sample frames missing");
                var samples = new float[data.Length / 2];
                // Dividing by 32768 maps -32768 to -1 and 32767 to just under 1.
                for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(data, i * 2) / 32768f;
                return new Pcm16Wave { Channels = channels, SampleRate = rate, Samples = samples };
            }
        }
    }
}
