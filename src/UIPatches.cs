/*
 * Harmony postfixes run after the game's boarding pass and pause menu methods, adding the mod's
 * controls, refreshing them whenever the pass or menu opens, closing the route window when the
 * pass closes, and, when enabled, dumping UI layouts.
 */
using HarmonyLib;

//
// The mod's controls on the boarding pass and the pause menu.
//
namespace PeakAtlas
{
    [HarmonyPatch(typeof(BoardingPass), "Initialize")]
    internal static class BoardingPassInitPatch
    {
        private static void Postfix(BoardingPass __instance)
        {
            AirportUI.Inject(__instance);
        }
    }

    [HarmonyPatch(typeof(BoardingPass), "OnOpen")]
    internal static class BoardingPassOpenPatch
    {
        private static void Postfix(BoardingPass __instance)
        {
            // Inject runs again on each open as well as at Initialize, before Refresh updates the
            // controls.
            AirportUI.Inject(__instance);
            AirportUI.Refresh();

            // The UI dumps share the DumpLevelLayout switch.
            if (Plugin.DumpLevelLayout.Value)
            {
                LevelProbe.DumpUI(__instance.transform, "BoardingPass");
                if (__instance.customOptionsWindow != null)
                    LevelProbe.DumpUI(__instance.customOptionsWindow.transform, "CustomOptionsWindow");
            }
        }
    }

    [HarmonyPatch(typeof(BoardingPass), "OnClose")]
    internal static class BoardingPassClosePatch
    {
        private static void Postfix()
        {
            RouteWindow.Close();
        }
    }

    [HarmonyPatch(typeof(PauseMenuMainPage), "Start")]
    internal static class PauseMenuStartPatch
    {
        private static void Postfix(PauseMenuMainPage __instance)
        {
            PauseMenuUI.Inject(__instance);
        }
    }

    [HarmonyPatch(typeof(PauseMenuMainPage), "OnEnable")]
    internal static class PauseMenuEnablePatch
    {
        /// <summary>
        /// Runs on every enable, so the pause menu shows the current route state each time it
        /// opens.
        /// </summary>
        private static void Postfix(PauseMenuMainPage __instance)
        {
            PauseMenuUI.Refresh(__instance);
        }
    }
}
