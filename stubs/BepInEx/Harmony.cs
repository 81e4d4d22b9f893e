// Stand-in for the one HarmonyX-only call src/Runtime makes (BepInEx 5 ships HarmonyX; the build uses Lib.Harmony):
// Harmony.UnpatchSelf() hands on to UnpatchAll(Id). Not HarmonyX.
namespace HarmonyLib
{
    public static class HarmonyStandInExtensions
    {
        public static void UnpatchSelf(this Harmony h) => h.UnpatchAll(h.Id);
    }
}
