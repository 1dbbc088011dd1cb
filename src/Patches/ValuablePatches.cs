/*
 * Two sets of hooks on ValuableObject. A postfix on DollarValueSetLogic registers a valuable with
 * LevelTracker once dollarValueSet is true. A prefix and postfix on DollarValueSetRPC snapshot the
 * original and current value and report any change as a value reset, with restartRunning false.
 */
using ItemStats.Tracking;
using HarmonyLib;

namespace ItemStats.Patches;

// Valuables are registered once their value has been set.
[HarmonyPatch(typeof(ValuableObject))]
internal static class ValuablePatches
{
    [HarmonyPostfix]
    [HarmonyPatch(nameof(ValuableObject.DollarValueSetLogic))]
    private static void DollarValueSetLogicPostfix(ValuableObject __instance)
    {
        try
        {
            // Calls that leave the flag false do nothing, and Register is reached again each time
            // the method runs after the value is set.
            if (__instance.dollarValueSet)
            {
                LevelTracker.Register(__instance);
            }
        }
        catch (System.Exception e)
        {
            Errors.Report("DollarValueSetLogic patch", e);
        }
    }
}

// Direct networked writes to a value: any change of the original or current value across
// the RPC is recorded as a value reset.
[HarmonyPatch(typeof(ValuableObject), nameof(ValuableObject.DollarValueSetRPC))]
internal static class DollarValueSetRpcPatch
{
    private static void Prefix(ValuableObject __instance, out ValueSnapshot __state)
    {
        // Valid stays false if reading the values throws, and the postfix then skips the
        // comparison.
        __state = default;
        try
        {
            __state.Original = __instance.dollarValueOriginal;
            __state.Current = __instance.dollarValueCurrent;
            __state.Valid = true;
        }
        catch (System.Exception e)
        {
            Errors.Report("ValuableObject.DollarValueSetRPC prefix", e);
        }
    }

    private static void Postfix(ValuableObject __instance, ValueSnapshot __state)
    {
        try
        {
            // Exact float comparison, so any change in either value counts: original 500 unchanged
            // and current 480 becoming 450 is reported with the old pair 500 and 480.
            if (!__state.Valid || (__instance.dollarValueOriginal == __state.Original
                                   && __instance.dollarValueCurrent == __state.Current))
            {
                return;
            }

            LevelTracker.OnValueReset(__instance, __state.Original, __state.Current, restartRunning: false);
        }
        catch (System.Exception e)
        {
            Errors.Report("ValuableObject.DollarValueSetRPC patch", e);
        }
    }
}
