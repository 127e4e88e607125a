using System;
using HarmonyLib;

namespace PeakAtlas
{
    // The airport kiosk starts a run with an ascent and a run settings blob.
    // On the host a route run takes over from here; clients, and runs that
    // are not route runs, fall straight through to the kiosk's own flow.
    [HarmonyPatch(typeof(AirportCheckInKiosk), "LoadIslandMaster")]
    internal static class KioskPatch
    {
        /// <summary>
        /// Returning false skips the kiosk's LoadIslandMaster. Any exception returns true, so a
        /// broken route still lets a normal run start.
        /// </summary>
        private static bool Prefix(AirportCheckInKiosk __instance, int ascent,
                                   byte[] serializedRunSettings)
        {
            if (!RouteController.IsHost) return true;      // clients: vanilla flow

            try
            {
                if (RouteController.TryStartRoute(__instance, ascent, serializedRunSettings))
                    return false;                          // the route started the run
                return true;                               // not a route run: vanilla flow
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not start route, falling back to a normal run: " + e);
                return true;
            }
        }
    }
}
