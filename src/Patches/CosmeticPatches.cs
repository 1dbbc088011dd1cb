/*
 * Hooks the game's cosmetic world objects into LevelTracker: a postfix on Start registers each
 * one, and a prefix on Extract reports it as extracted while it is in extraction. Each hook
 * catches its own exceptions and hands them to Errors.Report, so a failure is logged instead of
 * reaching the game's method.
 */
using ItemStats.Tracking;
using HarmonyLib;

namespace ItemStats.Patches;

// Cosmetic world objects: registered when they start, counted when they are extracted.
[HarmonyPatch(typeof(CosmeticWorldObject))]
internal static class CosmeticPatches
{
    [HarmonyPostfix]
    [HarmonyPatch(nameof(CosmeticWorldObject.Start))]
    private static void StartPostfix(CosmeticWorldObject __instance)
    {
        try
        {
            LevelTracker.RegisterCosmetic(__instance);
        }
        catch (System.Exception e)
        {
            Errors.Report("CosmeticWorldObject.Start patch", e);
        }
    }

    // cosmetic counterpart of ExtractionPatches
    [HarmonyPrefix]
    [HarmonyPatch(nameof(CosmeticWorldObject.Extract))]
    private static void ExtractPrefix(CosmeticWorldObject __instance)
    {
        try
        {
            // Read before Extract runs, so the flag is seen as it was on entry; Extract calls made
            // while the object is not in extraction are not counted.
            if (__instance.inExtraction)
            {
                LevelTracker.OnCosmeticExtracted(__instance);
            }
        }
        catch (System.Exception e)
        {
            Errors.Report("CosmeticWorldObject.Extract patch", e);
        }
    }
}
