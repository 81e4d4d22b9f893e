/*
 * Wraps Flare.TriggerHelicopter so the finale tracker can capture a summon before the call and
 * settle it after. The prefix's Summon, possibly null, reaches the postfix through Harmony's
 * __state, and failures are reported without stopping the original method.
 */
using HarmonyLib;
using UnityEngine;

namespace HuntMod.Runtime
{
    [HarmonyPatch(typeof(Flare), "TriggerHelicopter")]
    internal static class HuntFlareSummonProof
    {
        static void Prefix(Flare __instance, out NativeFinaleTracker.Summon __state)
        {
            __state = null; var adapter = NativeFlowAdapter.Active; if (adapter == null) return;
            try { __state = adapter.Finale.CaptureSummon(__instance); } catch (System.Exception ex) { if (HuntApi.Plugin != null) HuntApi.Plugin.NativeFailure(ex); }
        }
        static void Postfix(NativeFinaleTracker.Summon __state)
        {
            var adapter = NativeFlowAdapter.Active; if (adapter == null) return;
            try { adapter.Finale.CompleteSummon(__state); } catch (System.Exception ex) { if (HuntApi.Plugin != null) HuntApi.Plugin.NativeFailure(ex); }
        }
    }
}
