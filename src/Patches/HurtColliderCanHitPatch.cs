/*
 * After CanHit grants a hit on a physical object, attributes it to a tracked valuable through
 * HurtColliderPatch.CauseOf and reports it to LevelTracker, logging the collider, its root object
 * and the resolved cause when event logging is on.
 */
using ItemStats.Tracking;
using HarmonyLib;
using UnityEngine;

namespace ItemStats.Patches;

// Destroying colliders (physDestroy, not death pits): a granted hit on a tracked valuable
// is attributed the same way as a PhysObjectHurt hit.
[HarmonyPatch(typeof(HurtCollider), nameof(HurtCollider.CanHit))]
internal static class HurtColliderCanHitPatch
{
    private static void Postfix(HurtCollider __instance, GameObject hitObject,
        HurtCollider.HitType hitType, bool __result)
    {
        try
        {
            // __result is the original's answer; denied hits, non-PhysObject hit types, colliders
            // without physDestroy and death pits are all ignored.
            if (!__result || hitType != HurtCollider.HitType.PhysObject || !__instance.physDestroy
                || __instance.deathPit)
            {
                return;
            }

            if (hitObject == null || !LevelTracker.Active)
            {
                return;
            }

            var valuable = hitObject.GetComponent<ValuableObject>();
            // Unlike the PhysObjectHurt prefix, untracked valuables are skipped here.
            if (valuable == null || !LevelTracker.IsTracked(valuable))
            {
                return;
            }

            var cause = HurtColliderPatch.CauseOf(__instance, out var causeVia);
            LevelTracker.OnHurtColliderHit(valuable, cause);
            if (LevelTracker.EventsOn)
            {
                LevelTracker.LogEvent(valuable,
                    "HurtCollider destroy hit " + __instance.name + " on "
                    + __instance.transform.root.name + " -> " + LevelTracker.Describe(cause)
                    + " [" + causeVia + "]");
            }
        }
        catch (System.Exception e)
        {
            Errors.Report("HurtCollider CanHit patch", e);
        }
    }
}
