/*
 * Ties void staff fields to their caster. After SlowWalkerAttack.Start the field is matched
 * through VoidStaffState to a staged projectile hit, and after each StandaloneSuckInUpdate every
 * valuable in the field's physGrabObjects is reported to LevelTracker as pulled by that owner.
 * Fields without a recorded owner report nothing.
 */
using ItemStats.Tracking;
using HarmonyLib;

namespace ItemStats.Patches;

// Void staff field identity (SlowWalkerAttack): owner assignment at start, and valuables
// pulled by an owned field.
[HarmonyPatch(typeof(SlowWalkerAttack))]
internal static class SlowWalkerAttackPatches
{
    [HarmonyPostfix]
    [HarmonyPatch(nameof(SlowWalkerAttack.Start))]
    private static void StartPostfix(SlowWalkerAttack __instance)
    {
        try
        {
            if (LevelTracker.Active)
            {
                // Start is the only point where ownership is assigned, so a field that starts
                // while the tracker is inactive never gets an owner.
                VoidStaffState.OnFieldStart(__instance);
            }
        }
        catch (System.Exception e)
        {
            Errors.Report("SlowWalkerAttack Start patch", e);
        }
    }

    // every valuable the field pulls is attributed to the field's owner
    [HarmonyPostfix]
    [HarmonyPatch(nameof(SlowWalkerAttack.StandaloneSuckInUpdate))]
    private static void StandaloneSuckInUpdatePostfix(SlowWalkerAttack __instance)
    {
        try
        {
            if (!LevelTracker.Active)
            {
                return;
            }

            var owner = VoidStaffState.FieldOwner(__instance);
            if (owner == null)
            {
                return;
            }

            // One cause is built per update and shared by all valuables pulled in it.
            var cause = new DamageCause(CauseKind.Player, LevelTracker.PlayerId(owner));
            foreach (var physObj in __instance.physGrabObjects)
            {
                if (physObj == null)
                {
                    continue;
                }

                var valuable = physObj.GetComponent<ValuableObject>();
                if (valuable != null)
                {
                    LevelTracker.OnPulled(valuable, cause);
                }
            }
        }
        catch (System.Exception e)
        {
            Errors.Report("SlowWalkerAttack suck-in patch", e);
        }
    }
}
