using System;
using System.Collections.Generic;
using System.Reflection;
using ItemStats.Tracking;
using HarmonyLib;
using UnityEngine;

namespace ItemStats.Patches;

// Intentional level endings end the session: a failed level, a completed level and the
// money step in between. Only the master client (or single player) finishes, and only while
// a real level is running.
[HarmonyPatch(typeof(RunManager))]
internal static class LevelPatches
{
    /// <summary>
    /// Prefix, so Finish runs before ChangeLevel does any of its own work. A restart or a
    /// non-master client records nothing.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(RunManager.ChangeLevel))]
    private static void ChangeLevelPrefix(RunManager __instance, bool _completedLevel, bool _levelFailed)
    {
        try
        {
            if (__instance.restarting || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel())
            {
                return;   // not an intentional end of a level
            }

            // A failed level takes precedence: both flags true gives LevelFailed, and neither flag
            // gives MoneyStep.
            LevelTracker.Finish(_levelFailed
                ? EndReason.LevelFailed
                : (_completedLevel ? EndReason.LevelCompleted : EndReason.MoneyStep));
        }
        catch (Exception e)
        {
            // Exceptions are swallowed here so a tracker fault never stops the level change
            // itself.
            Errors.Report("ChangeLevel patch", e);
        }
    }
}

// Extraction: the extraction point clears its haul list through one of two methods. The
// haul list is snapshotted before the call and compared after it; every physical valuable
// that is gone from the list (or destroyed) counts as extracted with its value at that moment.
[HarmonyPatch]
internal static class ExtractionPatches
{
    /// <summary>
    /// Both methods get the same prefix and postfix, so either path of clearing the haul list is
    /// measured the same way.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ExtractionPoint), nameof(ExtractionPoint.DestroyTheFirstPhysObjectsInHaulList));
        yield return AccessTools.Method(typeof(ExtractionPoint), nameof(ExtractionPoint.DestroyAllPhysObjectsInHaulList));
    }

    /// <summary>
    /// A null state makes the postfix do nothing, which covers an inactive level, a missing round
    /// director, and a prefix that threw.
    /// </summary>
    private static void Prefix(out List<(int Id, GameObject Object, float Value)>? __state)
    {
        __state = null;
        try
        {
            if (!LevelTracker.Active || RoundDirector.instance == null)
            {
                return;
            }

            // snapshot only physical valuables in the haul list
            __state = new List<(int, GameObject, float)>();
            foreach (var haulEntry in RoundDirector.instance.dollarHaulList)
            {
                if (haulEntry == null || haulEntry.GetComponent<PhysGrabObject>() == null)
                {
                    continue;
                }

                var valuable = haulEntry.GetComponent<ValuableObject>();
                if (valuable == null)
                {
                    continue;
                }

                // The instance ID and value are captured now because the object may be destroyed
                // by the time the postfix runs. The recorded value is the one just before
                // extraction.
                __state.Add((valuable.GetInstanceID(), haulEntry, valuable.dollarValueCurrent));
            }
        }
        catch (Exception e)
        {
            Errors.Report("Extraction prefix", e);
        }
    }

    private static void Postfix(List<(int Id, GameObject Object, float Value)>? __state)
    {
        if (__state == null)
        {
            return;
        }

        try
        {
            var haulList = RoundDirector.instance.dollarHaulList;
            foreach (var (id, go, value) in __state)
            {
                // destroyed or removed from the haul list: it left through the extraction point
                if (go == null || !haulList.Contains(go))
                {
                    LevelTracker.OnExtracted(id, value);
                }
            }
        }
        catch (Exception e)
        {
            Errors.Report("Extraction postfix", e);
        }
    }
}
