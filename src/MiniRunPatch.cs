using HarmonyLib;

//
// While a route is active the run counts as a mini run only when the route
// is finishing.
//
namespace PeakAtlas
{
    [HarmonyPatch(typeof(RunSettings), "isMiniRun", MethodType.Getter)]
    internal static class MiniRunPatch
    {
        /// <summary>
        /// Leaves the game's value untouched unless a route is active.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (RouteController.Active)
                __result = RouteController.Finishing;
        }
    }
}
