/*
 * Reports grabs of physical objects to LevelTracker from two entry points, the networked
 * GrabPlayerAddRPC and the local GrabStarted. Both check that the grabber really is in
 * playerGrabbing and then share OnGrab, which tells valuables from cosmetics.
 */
using ItemStats.Tracking;
using HarmonyLib;
using Photon.Pun;

namespace ItemStats.Patches;

// Grabs: the networked add of a grabbing player, resolved through its photon view.
[HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabPlayerAddRPC))]
internal static class GrabPatch
{
    private static void Postfix(PhysGrabObject __instance, int photonViewID)
    {
        try
        {
            if (!LevelTracker.Active)
            {
                return;
            }

            // The RPC carries only a view id; a view that is not found or has no PhysGrabber ends
            // the hook without effect.
            var view = PhotonView.Find(photonViewID);
            var grabber = view != null ? view.GetComponent<PhysGrabber>() : null;
            // Checked after the original has run, so only grabbers it actually added are reported.
            if (grabber == null || !__instance.playerGrabbing.Contains(grabber))
            {
                return;
            }

            GrabStartedPatch.OnGrab(__instance, grabber);
        }
        catch (System.Exception e)
        {
            Errors.Report("GrabPlayerAddRPC patch", e);
        }
    }
}

// Grabs: the local grab start.
[HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabStarted))]
internal static class GrabStartedPatch
{
    private static void Postfix(PhysGrabObject __instance, PhysGrabber player)
    {
        try
        {
            if (!LevelTracker.Active || player == null || !__instance.playerGrabbing.Contains(player))
            {
                return;
            }

            OnGrab(__instance, player);
        }
        catch (System.Exception e)
        {
            Errors.Report("GrabStarted patch", e);
        }
    }

    // valuables record the grabbing player; cosmetics only the grab
    internal static void OnGrab(PhysGrabObject grabObject, PhysGrabber player)
    {
        // The valuable check comes first: an object carrying both components is reported only as a
        // valuable.
        var valuable = grabObject.GetComponent<ValuableObject>();
        if (valuable != null)
        {
            LevelTracker.OnGrab(valuable, player.playerAvatar);
            return;
        }

        var cosmetic = grabObject.GetComponent<CosmeticWorldObject>();
        if (cosmetic != null)
        {
            LevelTracker.OnCosmeticGrab(cosmetic);
        }
    }
}
