/*
 * Forwards the mountain's progress triggers to the finale tracker's summit handling, and blocks
 * three local death methods for characters the tracker reports as summit-protected.
 */
using HarmonyLib;
using Zorro.Core;

namespace HuntMod.Runtime
{
    [HarmonyPatch(typeof(MountainProgressHandler), "TriggerReached")]
    internal static class HuntSummitTitleProof
    {
        static void Prefix(MountainProgressHandler.ProgressPoint __0, bool __1)
        {
            var adapter = NativeFlowAdapter.Active;
            if (adapter == null) return;
            try { adapter.Finale.SummitTitle(Singleton<MountainProgressHandler>.Instance, __0, __1); } catch (System.Exception ex) { if (HuntApi.Plugin != null) HuntApi.Plugin.NativeFailure(ex); }
        }
    }

    [HarmonyPatch(typeof(Character), "Die")]
    internal static class HuntSummitDeathGuard
    {
        /// <summary>
        /// Returning false skips the original Die, so a protected local survivor cannot die; the
        /// two guards below apply the same test to the instant variants.
        /// </summary>
        static bool Prefix(Character __instance) { return !NativeFinaleTracker.SummitLocal(__instance); }
    }

    [HarmonyPatch(typeof(Character), "DieInstantly")]
    internal static class HuntSummitInstantDeathGuard
    {
        static bool Prefix(Character __instance) { return !NativeFinaleTracker.SummitLocal(__instance); }
    }

    [HarmonyPatch(typeof(Character), "DieInstantlyLocal")]
    internal static class HuntSummitLocalDeathGuard
    {
        static bool Prefix(Character __instance) { return !NativeFinaleTracker.SummitLocal(__instance); }
    }
}
