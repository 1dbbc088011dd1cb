using ItemStats.Tracking;
using HarmonyLib;

namespace ItemStats.Patches;

// Trap/attack collider hits on physical objects that carry a break impact. The hit is
// attributed to a void staff field owner, a monster, the player causing the hurt, or a trap.
[HarmonyPatch(typeof(HurtCollider), nameof(HurtCollider.PhysObjectHurt))]
internal static class HurtColliderPatch
{
    private static void Prefix(HurtCollider __instance, PhysGrabObject physGrabObject,
        HurtCollider.BreakImpact impact)
    {
        try
        {
            // Only Light, Medium and Heavy break impacts are attributed. Any other impact value is
            // ignored.
            if (impact != HurtCollider.BreakImpact.Light
                && impact != HurtCollider.BreakImpact.Medium
                && impact != HurtCollider.BreakImpact.Heavy)
            {
                return;
            }

            // Untracked valuables are not filtered here, unlike the CanHit patch.
            if (physGrabObject == null || !LevelTracker.Active)
            {
                return;
            }

            var valuable = physGrabObject.GetComponent<ValuableObject>();
            if (valuable == null)
            {
                return;
            }

            var cause = CauseOf(__instance, out var via);
            LevelTracker.OnHurtColliderHit(valuable, cause);
            if (LevelTracker.EventsOn)
            {
                LevelTracker.LogEvent(valuable,
                    "HurtCollider hit " + __instance.name + " on " + __instance.transform.root.name
                    + " (" + impact + ", enemyHost: " + (__instance.enemyHost != null)
                    + ") -> " + LevelTracker.Describe(cause) + " [" + via + "]");
            }
        }
        catch (System.Exception e)
        {
            Errors.Report("HurtCollider patch", e);
        }
    }

    /// <summary>
    /// The order sets precedence: field owner, then monster, then playerCausingHurt, then trap. A
    /// collider with both an enemy host and a playerCausingHurt counts as a monster.
    /// </summary>
    internal static DamageCause CauseOf(HurtCollider hurtCollider, out string via)
    {
        // a void staff field carries its caster
        var fieldOwner = VoidStaffState.FieldOwner(hurtCollider);
        // Checked first so a player's void staff field is attributed to its caster before the
        // monster test runs.
        if (fieldOwner != null)
        {
            via = "void staff field";
            return new DamageCause(CauseKind.Player, LevelTracker.PlayerId(fieldOwner));
        }

        // an enemy host, or a collider under an EnemyParent, is a monster
        if (hurtCollider.enemyHost != null
            || hurtCollider.GetComponentInParent<EnemyParent>() != null)
        {
            via = "monster";
            return DamageCause.Monster;
        }

        if (hurtCollider.playerCausingHurt != null)
        {
            via = "playerCausingHurt";
            return new DamageCause(CauseKind.Player, LevelTracker.PlayerId(hurtCollider.playerCausingHurt));
        }

        via = "no owner";
        // This is reached only when no field owner, enemy host, EnemyParent or playerCausingHurt
        // exists.
        return DamageCause.Trap;   // trap or unowned collider
    }
}
