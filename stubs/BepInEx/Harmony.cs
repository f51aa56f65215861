// Stand-in for the one HarmonyX call NorriDor makes, not HarmonyX: BepInEx ships HarmonyX, and this
// project uses the real Lib.Harmony package, which names the call UnpatchAll(id).
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch this Harmony instance made (and no other instance's).</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
