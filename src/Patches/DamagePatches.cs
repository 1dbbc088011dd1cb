/*
 * Follows the value of tracked valuables through the impact detector. BreakRPC gets three hooks: a
 * prefix that records the value and resolved cause, a postfix that reports the difference as lost
 * value, and a finalizer. While BreakRPC runs, the cause is also published in
 * LevelTracker.CurrentBreakCause, so a DestroyObject call made in that time reuses it instead of
 * resolving its own. DestroyObject reports final destruction of valuables and cosmetics,
 * OnCollisionStay reports enemy contact with unheld valuables, and HealLogic is bracketed to
 * report the value change.
 */
using System;
using ItemStats.Tracking;
using HarmonyLib;
using UnityEngine;

namespace ItemStats.Patches;

// Value damage and destruction on the impact detector: value lost in BreakRPC, total
// destruction, enemy contact with unheld items, and passive heals.
[HarmonyPatch(typeof(PhysGrabObjectImpactDetector))]
internal static class DamagePatches
{
    // state carried from the BreakRPC prefix to its postfix
    internal struct BreakState
    {
        /// <summary>
        /// Set only once the prefix passes all its checks; when false the postfix does nothing
        /// beyond clearing the shared cause.
        /// </summary>
        public bool Track;
        /// <summary>
        /// dollarValueCurrent as read before BreakRPC changes it.
        /// </summary>
        public float Before;
        public DamageCause Cause;
        /// <summary>
        /// Filled through ResolveCause's out parameter and used only in the event log line.
        /// </summary>
        public string Source;
    }

    // value before the break, and the cause, which stays set while BreakRPC runs
    [HarmonyPrefix]
    [HarmonyPatch(nameof(PhysGrabObjectImpactDetector.BreakRPC))]
    private static void BreakRpcPrefix(PhysGrabObjectImpactDetector __instance, bool _loseValue,
        out BreakState __state)
    {
        // Harmony requires the out state to be assigned on every path, including the early return
        // and the catch.
        __state = default;
        try
        {
            var valuable = __instance.valuableObject;
            // Only breaks that lose value on a valuable LevelTracker already tracks are followed;
            // anything else leaves Track false.
            if (!_loseValue || valuable == null || !LevelTracker.IsTracked(valuable))
            {
                return;
            }

            __state.Before = valuable.dollarValueCurrent;
            __state.Cause = LevelTracker.ResolveCause(valuable, __instance.physGrabObject, out __state.Source);
            // Published for DestroyObjectPrefix: if it is called before BreakRPC returns, it takes
            // this cause rather than resolving one itself.
            LevelTracker.CurrentBreakCause = __state.Cause;
            __state.Track = true;
        }
        catch (Exception e)
        {
            Errors.Report("BreakRPC prefix", e);
        }
    }

    // the value lost is the difference to the (non-negative) value after the break
    [HarmonyPostfix]
    [HarmonyPatch(nameof(PhysGrabObjectImpactDetector.BreakRPC))]
    private static void BreakRpcPostfix(PhysGrabObjectImpactDetector __instance, BreakState __state)
    {
        // Cleared before the Track check, so the cause never outlives this BreakRPC even when
        // nothing was tracked.
        LevelTracker.CurrentBreakCause = null;
        if (!__state.Track)
        {
            return;
        }

        try
        {
            var valuable = __instance.valuableObject;
            // Clamping at zero keeps the loss within the value before: Before 100 and a current
            // value of -20 count as a loss of 100, not 120.
            var after = Mathf.Max(valuable.dollarValueCurrent, 0f);
            LevelTracker.OnValueLost(valuable, __state.Before - after, __state.Cause);
            if (LevelTracker.EventsOn)
            {
                LevelTracker.LogEvent(valuable,
                    $"-${__state.Before - after:N0} ({__state.Before:N0} -> {after:N0}), "
                    + "cause: " + LevelTracker.Describe(__state.Cause)
                    + " [" + __state.Source + "]");
            }
        }
        catch (Exception e)
        {
            Errors.Report("BreakRPC postfix", e);
        }
    }

    // clears the cause even when BreakRPC throws
    [HarmonyFinalizer]
    [HarmonyPatch(nameof(PhysGrabObjectImpactDetector.BreakRPC))]
    private static void BreakRpcFinalizer()
    {
        // The postfix is skipped when BreakRPC throws, so without this reset a stale cause would
        // be picked up by a later DestroyObject call.
        LevelTracker.CurrentBreakCause = null;
    }

    // total destruction: the object is about to be destroyed -> final state
    [HarmonyPrefix]
    [HarmonyPatch(nameof(PhysGrabObjectImpactDetector.DestroyObject))]
    private static void DestroyObjectPrefix(PhysGrabObjectImpactDetector __instance, bool forced)
    {
        try
        {
            // A forced destroy goes ahead even when destroyDisable is set.
            if (__instance.destroyDisable && !forced)
            {
                return;   // destruction disabled: not a real destruction
            }

            if (__instance.physGrabObject == null || __instance.physGrabObject.dead)
            {
                return;   // already dead
            }

            var valuable = __instance.valuableObject;
            if (valuable == null)
            {
                // An object without a ValuableObject may be a cosmetic, which gets its own
                // destruction event and nothing else here.
                var cosmetic = __instance.GetComponent<CosmeticWorldObject>();
                if (cosmetic != null)
                {
                    LevelTracker.OnCosmeticDestroyed(cosmetic);
                }

                return;
            }

            if (!LevelTracker.IsTracked(valuable))
            {
                return;
            }

            // the cause of a BreakRPC running on this item, else whatever the tracker resolves
            var source = "BreakRPC";
            // source stays "BreakRPC" when the shared cause is used, because ResolveCause, which
            // would overwrite it, is only evaluated when that cause is null.
            var cause = LevelTracker.CurrentBreakCause ?? LevelTracker.ResolveCause(valuable, __instance.physGrabObject, out source);
            // Only destruction outside a BreakRPC is logged here, with the object's height rounded
            // to whole units.
            if (LevelTracker.CurrentBreakCause == null && LevelTracker.EventsOn)
            {
                LevelTracker.LogEvent(valuable,
                    "destroyed without damage (fall/attack) ["
                    + source + "], y=" + __instance.transform.position.y.ToString("F0"));
            }

            LevelTracker.OnDestroyed(valuable, cause);
        }
        catch (Exception e)
        {
            Errors.Report("DestroyObject prefix", e);
        }
    }

    // an enemy touching a valuable nobody holds or last held
    [HarmonyPrefix]
    [HarmonyPatch(nameof(PhysGrabObjectImpactDetector.OnCollisionStay))]
    private static void OnCollisionStayPrefix(PhysGrabObjectImpactDetector __instance,
        Collision collision)
    {
        try
        {
            // Only valuables, and only collisions whose transform carries the Enemy tag, go
            // further.
            if (!__instance.isValuable || collision == null
                || !collision.transform.CompareTag("Enemy"))
            {
                return;
            }

            var grab = __instance.physGrabObject;
            // An item counts as unheld only if nobody grabs it now and no player is recorded as
            // the last to grab it.
            if (grab == null || grab.playerGrabbing.Count > 0 || grab.lastPlayerGrabbing != null)
            {
                return;
            }

            LevelTracker.OnEnemyContact(__instance.valuableObject);
        }
        catch (Exception e)
        {
            Errors.Report("OnCollisionStay prefix", e);
        }
    }

    // passive heals: the value change across HealLogic
    [HarmonyPrefix]
    [HarmonyPatch(nameof(PhysGrabObjectImpactDetector.HealLogic))]
    private static void HealLogicPrefix(PhysGrabObjectImpactDetector __instance, out float? __state)
    {
        // Null means no valuable at entry, which makes the postfix skip.
        __state = null;
        try
        {
            if (__instance.valuableObject != null)
            {
                __state = __instance.valuableObject.dollarValueCurrent;
            }
        }
        catch (Exception e)
        {
            Errors.Report("HealLogic prefix", e);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(PhysGrabObjectImpactDetector.HealLogic))]
    private static void HealLogicPostfix(PhysGrabObjectImpactDetector __instance, float? __state)
    {
        if (__state == null)
        {
            return;
        }

        try
        {
            var valuable = __instance.valuableObject;
            if (valuable != null)
            {
                // The difference is passed on as is, zero or negative included; 80 before and 95
                // after reports 15.
                LevelTracker.OnHealed(valuable, valuable.dollarValueCurrent - __state.Value);
            }
        }
        catch (Exception e)
        {
            Errors.Report("HealLogic postfix", e);
        }
    }
}
