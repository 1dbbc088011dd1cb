using ItemStats.Tracking;
using HarmonyLib;

namespace ItemStats.Patches;

// Value boxes (ItemValuableBox): valuables absorbed into a box, the box being extracted,
// and the box exploding.
[HarmonyPatch(typeof(ItemValuableBox))]
internal static class ValuableBoxPatches
{
    // a valuable is being absorbed into the box
    [HarmonyPrefix]
    [HarmonyPatch(nameof(ItemValuableBox.StartAbsorbLocal))]
    private static void StartAbsorbPrefix(ItemValuableBox __instance, PhysGrabObject target)
    {
        // Only targets carrying a ValuableObject are recorded, and only while a level is tracked.
        try
        {
            if (!LevelTracker.Active || target == null)
            {
                return;
            }

            var valuable = target.GetComponent<ValuableObject>();
            if (valuable != null)
            {
                // Prefix, so the valuable is tied to the box before the absorb starts.
                LevelTracker.OnAbsorbed(valuable, __instance);
            }
        }
        catch (System.Exception e)
        {
            Errors.Report("ItemValuableBox.StartAbsorbLocal patch", e);
        }
    }

    // the box leaves through the extraction point with its contents
    [HarmonyPrefix]
    [HarmonyPatch(nameof(ItemValuableBox.OnExtracted))]
    private static void OnExtractedPrefix(ItemValuableBox __instance)
    {
        try
        {
            // Prefix, so the box's contents are reported before OnExtracted does its own work.
            LevelTracker.OnBoxExtracted(__instance);
        }
        catch (System.Exception e)
        {
            Errors.Report("ItemValuableBox.OnExtracted patch", e);
        }
    }

    // the box explodes with its contents
    [HarmonyPrefix]
    [HarmonyPatch(nameof(ItemValuableBox.ExplodeValuableBox))]
    private static void ExplodePrefix(ItemValuableBox __instance)
    {
        try
        {
            // Prefix, so the contents are reported while the box still holds them.
            LevelTracker.OnBoxExploded(__instance);
        }
        catch (System.Exception e)
        {
            Errors.Report("ItemValuableBox.ExplodeValuableBox patch", e);
        }
    }
}
