/*
 * Holds the cannon's tuning values as compile-time constants plus a fixed line colour;
 * CannonAudio.PlayAt reads the three audio values for volume and distance falloff.
 */
using UnityEngine;

namespace HuntMod.Runtime;

// 大炮特效的调参集中放这里。
internal static class CannonTuning
{
    internal const float MuzzleSpeed = 50f;
    internal const float BlastRadius = 10f;
    internal const float BlastKnockback = 650f;
    internal const float FuseSeconds = 0.5f;
    internal const float MarkerRadius = 3f;

    // 模拟参数。
    internal const float SimStep = 0.03f;
    /// <summary>
    /// 600 steps of 0.03 s cap a simulated flight at 18 seconds.
    /// </summary>
    internal const int SimMaxSteps = 600;
    internal const float SimMaxRange = 400f;

    // 虚线参数。
    internal const float DashLength = 0.12f;
    internal const float DashGap = 0.10f;
    internal const float DashThickness = 0.02f;
    internal const float DashAlpha = 0.95f;

    internal const float MarkerAlpha = 0.35f;

    internal const float FallSeconds = 1.0f;

    // 爆炸音频参数（见 CannonAudio.PlayAt）。
    internal const float AudioVolume = 0.35f;
    internal const float AudioMinDistance = 2f;
    internal const float AudioMaxDistance = 200f;

    internal static Color LineColor
    {
        // Returns a new opaque colour struct on every read.
        get { return new Color(0.58f, 1f, 0.1f); }
    }
}
