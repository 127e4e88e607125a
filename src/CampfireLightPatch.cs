using HarmonyLib;

//
// Route mode lives on the campfire. Campfire.Light_Rpc lights a fire; the
// patch asks RouteController what the route does with it, and when the route
// moves the players itself the fire does not update the segment.
//
namespace PeakAtlas
{
    [HarmonyPatch(typeof(Campfire), "Light_Rpc")]
    internal static class CampfireLightPatch
    {
        /// <summary>
        /// Writable reference to Campfire's private skipMoraleBoost field.
        /// </summary>
        private static readonly AccessTools.FieldRef<Campfire, bool> SkipMoraleBoost =
            AccessTools.FieldRefAccess<Campfire, bool>("skipMoraleBoost");

        /// <summary>
        /// Harmony hands __state from this Prefix to the Postfix of the same call.
        /// </summary>
        private static void Prefix(
            Campfire __instance,
            ref bool updateSegment,
            out RouteController.CampfireAction __state)
        {
            __state = RouteController.CampfireAction.Vanilla;
            // RouteController is never asked about a fire that does not update the segment.
            if (!updateSegment) return;     // a clear that moves nobody

            __state = RouteController.OnCampfireLit(__instance);

            // For these actions the original Light_Rpc still runs, but with updateSegment false,
            // so the game does not advance the segment itself.
            if (__state == RouteController.CampfireAction.Hop
                || __state == RouteController.CampfireAction.Jump
                || __state == RouteController.CampfireAction.Finish
                || __state == RouteController.CampfireAction.Seamless
                || __state == RouteController.CampfireAction.Ignore)
                updateSegment = false;
        }

        private static void Postfix(Campfire __instance, RouteController.CampfireAction __state)
        {
            // Vanilla means the route took no part, so AfterCampfire is not called.
            if (__state == RouteController.CampfireAction.Vanilla) return;

            // A route transition resets the fire's skipMoraleBoost flag.
            if (__state == RouteController.CampfireAction.Hop
                || __state == RouteController.CampfireAction.Jump
                || __state == RouteController.CampfireAction.Seamless)
                SkipMoraleBoost(__instance) = false;

            RouteController.Instance?.AfterCampfire(__state);
        }
    }
}
