using ItemStats.Tracking;
using HarmonyLib;

namespace ItemStats.Patches;

// Cube of Knowledge: FinalBurstApply can rewrite the item's original and current value.
// The values before the call are compared with the values after it, and any change is
// recorded as a value reset.
[HarmonyPatch(typeof(ValuableCubeOfKnowledge), "FinalBurstApply")]
internal static class CubeOfKnowledgePatch
{
    private static void Prefix(ValuableCubeOfKnowledge __instance, out ValueSnapshot __state)
    {
        // Valid stays false unless the snapshot completes, so the postfix skips when the prefix
        // returned early or threw.
        __state = default;
        try
        {
            var valuable = __instance.valuableObject;
            if (valuable == null)
            {
                return;
            }

            __state.Original = valuable.dollarValueOriginal;
            __state.Current = valuable.dollarValueCurrent;
            __state.Valid = true;
        }
        catch (System.Exception e)
        {
            Errors.Report("ValuableCubeOfKnowledge.FinalBurstApply prefix", e);
        }
    }

    private static void Postfix(ValuableCubeOfKnowledge __instance, ValueSnapshot __state)
    {
        try
        {
            if (!__state.Valid)
            {
                return;
            }

            var valuable = __instance.valuableObject;
            // Exact float comparison: any change to either value, however small, is recorded.
            if (valuable == null || (valuable.dollarValueOriginal == __state.Original
                                     && valuable.dollarValueCurrent == __state.Current))
            {
                return;   // no change at all
            }

            // restartRunning is true here and false on the DollarValueSetRPC path. That difference
            // is the only thing telling the two reset sources apart.
            LevelTracker.OnValueReset(valuable, __state.Original, __state.Current, restartRunning: true);
        }
        catch (System.Exception e)
        {
            Errors.Report("ValuableCubeOfKnowledge.FinalBurstApply patch", e);
        }
    }
}
