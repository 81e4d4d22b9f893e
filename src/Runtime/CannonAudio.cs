/*
 * Decodes an embedded WAV resource into a Unity AudioClip and plays it as a one-shot 3D sound at
 * an explosion point. Load caches the decoded clip in _clip. After a failed attempt it refuses to
 * retry for 10 seconds of unscaled time. Preload and PlayAt both go through Load, so whichever
 * runs first pays the decode cost. ParseWav walks the RIFF chunks, converts PCM or 32-bit float
 * samples to floats, peak-normalizes them and passes them to SetSamples, which calls
 * AudioClip.SetData through reflection. CandidatePaths builds on-disk path guesses from the
 * assembly directory and the BepInEx plugin directory.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace HuntMod.Runtime;

// 大炮爆炸音效：读取程序集内嵌的 wav，在爆炸点做 3D 定点播放。
internal static class CannonAudio
{
    /// <summary>
    /// Appears in CandidatePaths and in the missing-sound warning text.
    /// </summary>
    internal const string FileName = "cannon_boom.wav";

    /// <summary>
    /// The decoded clip; once it is set, Load returns it immediately and never reads the resource
    /// again.
    /// </summary>
    private static AudioClip _clip;
    private static string _clipResource;
    private static string _lastError;
    /// <summary>
    /// Unscaled time before which Load returns null without retrying; it starts at 0, so the first
    /// call always attempts a decode.
    /// </summary>
    private static float _nextLoadTry;
    /// <summary>
    /// Ensures the missing-sound warning is logged once per process, while per-resource decode
    /// warnings repeat on every retry.
    /// </summary>
    private static bool _loggedMissing;
    /// <summary>
    /// Cached reflection handle for AudioClip.SetData(float[], int), looked up on first use.
    /// </summary>
    private static MethodInfo _setData;

    // 插件目录下的候选音频路径。
    // 插件程序集可能已反射加载，Location 为空时退回到已知插件路径。
    internal static string[] CandidatePaths()
    {
        string dir = null;
        try
        {
            string loc = typeof(CannonAudio).Assembly.Location;
            if (!string.IsNullOrEmpty(loc))
            {
                dir = Path.GetDirectoryName(loc);
            }
        }
        catch
        {
            // 动态程序集会在这里抛，沿用下面的兜底。
        }

        // When the mod's own assembly reports no location, the directory of the HuntPlugin
        // assembly is tried instead.
        if (string.IsNullOrEmpty(dir))
        {
            try
            {
                dir = Path.GetDirectoryName(typeof(HuntPlugin).Assembly.Location);
            }
            catch
            {
                // 什么都拿不到时只剩 Plugins 根目录这一条可猜的路。
            }
        }

        string plugins = null;
        try
        {
            plugins = BepInEx.Paths.PluginPath;
        }
        catch
        {
            // 沙箱/反射环境里路径可能不可用，相对候选仍然能试。
        }

        // Four entries in search order: <dir>/audio, <dir>, then HuntMod/audio and HuntMod under
        // the BepInEx plugin folder. An entry is null when its base directory could not be found,
        // so callers must skip nulls.
        return new[]
        {
            dir == null ? null : Path.Combine(dir, "audio", FileName),
            dir == null ? null : Path.Combine(dir, FileName),
            plugins == null ? null : Path.Combine(plugins, "HuntMod", "audio", FileName),
            plugins == null ? null : Path.Combine(plugins, "HuntMod", FileName)
        };
    }

    // 预载：把解码错误提前在日志里暴露，也免得爆炸那一刻才读取。
    internal static void Preload()
    {
        try
        {
            // A failure here also starts the 10-second cooldown, so an explosion inside that
            // window plays no sound.
            AudioClip clip = Load();
            if (clip != null)
            {
                HuntItemLog.Info("[hunt-item][audio] 已预载爆炸音 " + _clipResource
                    + "（" + clip.length.ToString("0.00") + " 秒）");
            }
        }
        catch (Exception ex)
        {
            HuntItemLog.Warn("[hunt-item][audio] 预载失败: " + ex.Message);
        }
    }

    private static AudioClip Load()
    {
        if (_clip != null) return _clip;
        // Example: an attempt that fails at t=3 s blocks retries until t=13 s. Unscaled time keeps
        // the cooldown running while the game is paused or slowed.
        if (Time.unscaledTime < _nextLoadTry) return null;
        _nextLoadTry = Time.unscaledTime + 10f;

        // Each name is decoded in turn, and the first one that succeeds becomes the cached clip
        // and resource name.
        string[] candidates = { "HuntMod.CannonBoom.wav" };
        for (int i = 0; i < candidates.Length; i++)
        {
            string resourceName = candidates[i];
            if (string.IsNullOrEmpty(resourceName)) continue;
            AudioClip loaded = ParseWav(resourceName, out string error);
            if (loaded == null)
            {
                _lastError = error;
                HuntItemLog.Warn("[hunt-item][audio] " + resourceName + " 无法解码: " + error);
                continue;
            }

            _clip = loaded;
            _clipResource = resourceName;
            _lastError = null;
            return loaded;
        }

        // Reports the last decode error together with the names that were tried.
        if (!_loggedMissing)
        {
            _loggedMissing = true;
            HuntItemLog.Warn("[hunt-item][audio] 找不到可用爆炸音 " + FileName + "；期望路径: "
                + DescribeCandidates(candidates)
                + "。特效与击退仍会生效，音效留空等待文件。"
                + (_lastError == null ? "" : " 上次解码错误: " + _lastError));
        }
        return null;
    }

    private static string DescribeCandidates(string[] candidates)
    {
        // Joins the non-empty names with " | " and falls back to a placeholder when nothing usable
        // remains.
        var joined = "";
        for (int i = 0; i < candidates.Length; i++)
        {
            if (string.IsNullOrEmpty(candidates[i])) continue;
            if (joined.Length > 0) joined += " | ";
            joined += candidates[i];
        }
        return joined.Length == 0 ? "(未知插件目录)" : joined;
    }

    // 定点播放，不挂在飞弹上。spatialBlend=1 让玩家朝着爆炸点转头就能听出方向。
    internal static void PlayAt(Vector3 position)
    {
        try
        {
            AudioClip clip = Load();
            if (clip == null) return;

            // Each call spawns its own temporary object, so overlapping explosions play
            // independently and none of them depends on the projectile still existing.
            var go = new GameObject("HuntMod_CannonBoomAudio");
            go.transform.position = position;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = CannonTuning.AudioVolume;
            src.spatialBlend = 1f;
            // Linear rolloff between AudioMinDistance and AudioMaxDistance, with doppler disabled,
            // so the pitch never shifts with source or listener motion.
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = CannonTuning.AudioMinDistance;
            src.maxDistance = CannonTuning.AudioMaxDistance;
            src.dopplerLevel = 0f;

            src.playOnAwake = false;
            src.Play();

            // Destruction is delayed until the clip ends plus a 0.2 s margin; for example, a 1.8 s
            // clip is removed after 2.0 s.
            UnityEngine.Object.Destroy(go, clip.length + 0.2f);
            HuntItemLog.Info("[hunt-item][audio] 3D 定点播放爆炸音 @ " + position.ToString("0.0")
                + "（就近 " + CannonTuning.AudioMinDistance.ToString("0") + " 米满音量，"
                + CannonTuning.AudioMaxDistance.ToString("0") + " 米外听不到；所有客户端各自播一次）");
        }
        catch (Exception ex)
        {
            HuntItemLog.Warn("[hunt-item][audio] 播放失败: " + ex.Message);
        }
    }

    // 解析内嵌的 PCM/float wav，峰值归一化到 0.95 后写入新建的 AudioClip。
    private static AudioClip ParseWav(string resourceName, out string error)
    {
        error = null;
        byte[] data;
        try
        {
            // A missing resource yields a null stream. That is turned into an exception so it
            // lands in the same read-failure path as I/O errors.
            using var stream = typeof(CannonAudio).Assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                throw new FileNotFoundException("Embedded approved cannon sound missing");
            }
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            data = ms.ToArray();
        }
        catch (Exception ex)
        {
            error = "读取失败: " + ex.Message;
            return null;
        }

        // 44 bytes is the smallest canonical WAV header: 12 for RIFF/WAVE, 24 for fmt and 8 for
        // the data chunk header.
        if (data.Length < 44) { error = "文件太短"; return null; }
        // RIFF + WAVE 文件头。
        if (!Tag(data, 0, "RIFF") || !Tag(data, 8, "WAVE"))
        {
            error = "不是 RIFF/WAVE";
            return null;
        }

        int format = 0, channelCount = 0, sampleRate = 0, bits = 0;
        int dataOffset = -1, dataBytes = 0;

        string id;
        int size, body, frames, bytesPerSample, bytesPerFrame;
        // Chunk walking starts after the RIFF id, the RIFF size and the WAVE tag.
        int i = 12;
        while (i + 8 <= data.Length)
        {
            // 块 id 文本（4 字节 ASCII → 字符串）。
            id = TagText(data, i);
            size = BitConverter.ToInt32(data, i + 4);
            body = i + 8;
            // Reads the audio format at offset 0, channels at 2, sample rate at 4 and bits per
            // sample at 14 of the fmt body. The walk then continues to find data.
            if (id == "fmt " && body + 16 <= data.Length)
            {
                format = BitConverter.ToInt16(data, body);
                channelCount = BitConverter.ToInt16(data, body + 2);
                sampleRate = BitConverter.ToInt32(data, body + 4);
                bits = BitConverter.ToInt16(data, body + 14);
            }
            else if (id == "data")
            {
                // The walk stops at the first data chunk, so any chunks after it are ignored.
                dataOffset = body;
                dataBytes = size;
                // 某些工具生成的 wav 会把 data 大小虚报，此时夹到文件余量。
                if (dataOffset + dataBytes > data.Length) dataBytes = data.Length - dataOffset;
                break;
            }
            // RIFF 块大小可能是负数。
            if (size < 0) { error = "块长度非法"; return null; }
            // 块尺寸为奇数时有 1 字节 pad，不跳过的话会错位。
            i = body + size + (size & 1);
        }

        // format remains 0 when no fmt chunk was seen, so all four fields must have been filled.
        if (format == 0 || channelCount <= 0 || sampleRate <= 0 || bits <= 0)
        {
            error = "缺少 fmt 块";
            return null;
        }
        if (dataOffset < 0 || dataBytes <= 0)
        {
            error = "缺少 data 块";
            return null;
        }
        if (channelCount > 2) { error = "声道数 " + channelCount + " 不支持（只支持 1~2）"; return null; }

        // Integer division: 16-bit stereo gives 2 bytes per sample and 4 per frame, so 1000 data
        // bytes make 250 frames and 500 samples. Trailing bytes of a partial frame are dropped.
        bytesPerSample = bits / 8;
        if (bytesPerSample <= 0) { error = "位深非法 " + bits; return null; }
        bytesPerFrame = bytesPerSample * channelCount;
        frames = dataBytes / bytesPerFrame;
        if (frames <= 0) { error = "样本数为 0"; return null; }

        if (format != 1 && format != 3)
        {
            error = "压缩格式 " + format + " 不支持（需要 PCM/float wav）";
            return null;
        }
        if (format == 1 && bits != 8 && bits != 16 && bits != 24 && bits != 32)
        {
            error = "PCM 位深 " + bits + " 不支持";
            return null;
        }
        if (format == 3 && bits != 32)
        {
            error = "float 位深 " + bits + " 不支持";
            return null;
        }

        // Samples stay interleaved by channel in the same order as the data chunk, which is the
        // layout SetData takes.
        var samples = new float[frames * channelCount];
        int off = dataOffset;
        for (int s = 0; s < samples.Length; s++)
        {
            float v;
            if (format == 3)
            {
                v = BitConverter.ToSingle(data, off);
                off += 4;
            }
            else if (bits == 8)
            {
                // 8 位 wav 是无符号，减 128 成有符号。
                v = (data[off] - 128) / 128f;
                off += 1;
            }
            else if (bits == 16)
            {
                v = BitConverter.ToInt16(data, off) / 32768f;
                off += 2;
            }
            else if (bits == 24)
            {
                // Little-endian 24-bit value. Example: bytes FF FF FF form 0xFFFFFF, and sign
                // extension turns it into -1.
                int iv = (data[off] | (data[off + 1] << 8) | (data[off + 2] << 16));
                if ((iv & 0x800000) != 0) iv |= unchecked((int)0xFF000000); // 符号扩展
                v = iv / 8388608f;
                off += 3;
            }
            else
            {
                // Divides by 2^31, mapping the full int range onto [-1, 1).
                v = BitConverter.ToInt32(data, off) / 2147483648f;
                off += 4;
            }

            // A NaN float sample passes these comparisons unchanged; the peak scan below zeroes
            // it.
            if (v > 1f) v = 1f;
            if (v < -1f) v = -1f;
            samples[s] = v;
        }

        float peak = 0f;
        for (int s = 0; s < samples.Length; s++)
        {
            float v = samples[s];
            if (float.IsNaN(v) || float.IsInfinity(v))
            {
                samples[s] = 0f;
                continue;
            }
            if (v < 0f) v = -v;
            if (v > peak) peak = v;
        }
        // A near-silent clip is left unscaled so the gain cannot blow up. Example: peak 0.5 gives
        // gain 1.9, so a 0.5 sample becomes 0.95.
        if (peak > 0.000001f)
        {
            float gain = 0.95f / peak;
            for (int s = 0; s < samples.Length; s++)
            {
                samples[s] = Mathf.Clamp(samples[s] * gain, -1f, 1f);
            }
        }

        // Length is given in frames per channel. The clip name is the resource name without its
        // extension.
        AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(resourceName), frames, channelCount, sampleRate, false);
        if (clip == null)
        {
            error = "AudioClip.Create 返回空";
            return null;
        }
        if (!SetSamples(clip, samples))
        {
            error = "AudioClip.SetData 失败";
            return null;
        }

        error = null;
        HuntItemLog.Info("[hunt-item][audio] 解码 " + resourceName
            + "：format=" + format + " channels=" + channelCount + " rate=" + sampleRate
            + " bits=" + bits + " frames=" + frames + " peak=" + peak.ToString("0.0000") + " normalized=true");
        return clip;
    }

    private static bool SetSamples(AudioClip clip, float[] samples)
    {
        try
        {
            if (_setData == null)
            {
                _setData = typeof(AudioClip).GetMethod(
                    "SetData",
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new[] { typeof(float[]), typeof(int) },
                    null);
            }
            if (_setData == null)
            {
                return false;
            }

            object result = _setData.Invoke(clip, new object[] { samples, 0 });
            // A void-returning SetData makes Invoke return null, which counts as success; a bool
            // result is passed through.
            return result is bool ? (bool)result : true;
        }
        catch (Exception ex)
        {
            HuntItemLog.Warn("[hunt-item][audio] SetData 反射调用失败: " + ex.Message);
            return false;
        }
    }

    private static bool Tag(byte[] data, int offset, string tag)
    {
        // Compares raw bytes with chars, so tags must be ASCII. A range past the end returns
        // false.
        if (data == null || offset + 4 > data.Length) return false;
        return data[offset] == tag[0] && data[offset + 1] == tag[1]
            && data[offset + 2] == tag[2] && data[offset + 3] == tag[3];
    }

    private static string TagText(byte[] data, int offset)
    {
        // An empty result can never equal a chunk id, so the parser treats it as an unknown chunk.
        if (data == null || offset + 4 > data.Length) return "";
        return new string(new[]
        {
            (char)data[offset],
            (char)data[offset + 1],
            (char)data[offset + 2],
            (char)data[offset + 3]
        });
    }
}
