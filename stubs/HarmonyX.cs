// HarmonyX (BepInEx's Harmony) has UnpatchSelf; the real Lib.Harmony package lacks it, so this one
// extension adds it on top of Lib.Harmony.
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
