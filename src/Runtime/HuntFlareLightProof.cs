/*
 * Gates Flare.LightFlare: with no active adapter the original runs; otherwise the finale tracker
 * decides, and any exception is reported and suppresses the lighting.
 */
using HarmonyLib;
using UnityEngine;

namespace HuntMod.Runtime
{
    [HarmonyPatch(typeof(Flare), "LightFlare")]
    internal static class HuntFlareLightProof
    {
        static bool Prefix(Flare __instance)
        {
            var adapter = NativeFlowAdapter.Active;
            if (adapter == null) return true; try { return adapter.Finale.InterceptLight(__instance); } catch (System.Exception ex) { if (HuntApi.Plugin != null) HuntApi.Plugin.NativeFailure(ex); return false; }
        }
    }
}
