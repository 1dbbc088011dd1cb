/*
 * Counts monster hits on players: one shared check runs before both PlayerHealth.Hurt and
 * PlayerHealth.HurtOther and passes the hurt player's avatar to LevelTracker.
 */
using ItemStats.Tracking;
using HarmonyLib;

namespace ItemStats.Patches;

// Players hurt by a monster (enemyIndex >= 0), once per hit.
[HarmonyPatch(typeof(PlayerHealth))]
internal static class PlayerHurtPatches
{
    [HarmonyPrefix]
    [HarmonyPatch(nameof(PlayerHealth.Hurt))]
    private static void HurtPrefix(PlayerHealth __instance, int damage, int enemyIndex)
    {
        Record(__instance, damage, enemyIndex);
    }

    // the other-player hurt path: same tally
    [HarmonyPrefix]
    [HarmonyPatch(nameof(PlayerHealth.HurtOther))]
    private static void HurtOtherPrefix(PlayerHealth __instance, int damage, int enemyIndex)
    {
        Record(__instance, damage, enemyIndex);
    }

    private static void Record(PlayerHealth health, int damage, int enemyIndex)
    {
        try
        {
            // Besides hits without an enemy index, zero or negative damage, an inactive tracker
            // and a null health component record nothing.
            if (enemyIndex < 0 || damage <= 0 || !LevelTracker.Active
                || health == null)
            {
                return;
            }

            LevelTracker.OnPlayerHurtByMonster(health.playerAvatar);
        }
        catch (System.Exception e)
        {
            Errors.Report("PlayerHealth.Hurt patch", e);
        }
    }
}
