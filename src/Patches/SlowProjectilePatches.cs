/*
 * Feeds VoidStaffState with void projectile hits from two prefixes: DestroyLogic passes the
 * projectile's current position and ExplosionRPC the position the RPC carries. VoidStaffState
 * decides whether the caster is staged.
 */
using HarmonyLib;

namespace ItemStats.Patches;

// Void projectile identity (SlowProjectile = Void Ball)
[HarmonyPatch(typeof(SlowProjectile))]
internal static class SlowProjectilePatches
{
    // stage the caster at the projectile's position
    [HarmonyPrefix]
    [HarmonyPatch(nameof(SlowProjectile.DestroyLogic))]
    private static void DestroyLogicPrefix(SlowProjectile __instance)
    {
        try
        {
            VoidStaffState.OnProjectileHit(__instance, __instance.transform.position);
        }
        catch (System.Exception e)
        {
            Errors.Report("SlowProjectile DestroyLogic patch", e);
        }
    }

    // the explosion RPC carries the landing position
    [HarmonyPrefix]
    [HarmonyPatch(nameof(SlowProjectile.ExplosionRPC))]
    private static void ExplosionRpcPrefix(SlowProjectile __instance,
        UnityEngine.Vector3 _position)
    {
        try
        {
            // If both hooks fire for one projectile, each adds its own staged entry; a starting
            // field consumes only the nearest one.
            VoidStaffState.OnProjectileHit(__instance, _position);
        }
        catch (System.Exception e)
        {
            Errors.Report("SlowProjectile ExplosionRPC patch", e);
        }
    }
}
