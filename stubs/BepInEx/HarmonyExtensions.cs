// Stand-in for BepInEx's bundled HarmonyX extension UnpatchSelf (not the real BepInEx): Harmony.UnpatchSelf on Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Only this instance's patches: UnpatchAll(null) would remove every patch in the process.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
