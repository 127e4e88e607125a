/*
 * Entry point: it records itself and its logger, binds every setting to the BepInEx config file,
 * applies each Harmony patch class in the assembly, then builds one hidden object that outlives
 * scene changes and carries the route, banner and seamless components. Binding runs before any
 * patch is applied or component created, so code that reads a setting through its Value finds it
 * already bound.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

//
// PEAK Atlas
//
// Runs a PEAK session as a route: a sequence of biome stages, each taken from
// a level, reached by lighting a campfire.
//
// Route modes:
//   Vanilla   normal PEAK.
//   Custom    the host's route in CustomRoute.
//   AllBiomes every biome in order in one run.
//
namespace PeakAtlas
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves both as the BepInEx plugin id and as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid    = "com.peakatlas.routebuilder";
        public const string Name    = "PEAK Atlas";
        /// <summary>
        /// Also shown in the load message at the end of Awake.
        /// </summary>
        public const string Version = "1.1.0";

        /// <summary>
        /// Set first in Awake, before any patch is applied or component created, so those can log
        /// from their first call.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;

        // ----- route configuration -----
        internal static ConfigEntry<RouteMode>   Mode;
        internal static ConfigEntry<string>      CustomRoute;
        internal static ConfigEntry<string>      AllBiomesSeeds;

        // ----- loading -----
        internal static ConfigEntry<bool> MinimizeLoads;
        internal static ConfigEntry<bool> PreferLoadedBundles;
        internal static ConfigEntry<bool> PreloadUpcomingLevels;

        // ----- gameplay -----
        internal static ConfigEntry<bool> ReviveDeadOnNewLevel;
        internal static ConfigEntry<float> HopDelaySeconds;
        internal static ConfigEntry<bool> ShowSkipButton;

        // ----- display -----
        internal static ConfigEntry<bool> ShowBiomeBanner;

        internal static ConfigEntry<bool> Seamless;

        // ----- debug -----
        internal static ConfigEntry<string> DebugSceneOverride;
        internal static ConfigEntry<bool> DumpLevelLayout;
        internal static ConfigEntry<bool> AutoStartFromAirport;
        internal static ConfigEntry<bool> SeamlessLab;

        private void Awake()
        {
            Instance = this;
            Log      = base.Logger;

            // Config.Bind returns the value already saved in the config file when the key exists
            // and writes the default otherwise, so these defaults only take effect in a fresh
            // file.
            Mode = Config.Bind(
                "Route", "Mode", RouteMode.Vanilla,
                "Vanilla = normal PEAK. Custom = use CustomRoute. " +
                "AllBiomes = every biome in order in one run.");

            // The default sets every stage of the standard climb to R, a random seed.
            CustomRoute = Config.Bind(
                "Route", "CustomRoute",
                "Shore:R;Tropics:R;Alpine:R;Caldera:R;Kiln:R;Peak:R",
                "Semicolon separated stages, Biome:Seed. Seed is a level index (0-based) or R for random. " +
                "Biomes: Shore, Tropics, Roots, Alpine, Mesa, Caldera, Kiln, Gloom, Citadel, Peak. " +
                "Peak can only be the last stage.");

            // Shares CustomRoute's format; its default comes from RouteSpec.DefaultAllBiomes
            // rather than a literal here.
            AllBiomesSeeds = Config.Bind(
                "Route", "AllBiomesSeeds",
                RouteSpec.DefaultAllBiomes,
                "Seeds for the All Biomes mode, same format as CustomRoute. The biome order is fixed.");

            MinimizeLoads = Config.Bind(
                "Loading", "MinimizeLoads", true,
                "When a stage uses a random seed, reuse the level you are already on " +
                "if it contains that biome next, so no load is needed.");

            PreferLoadedBundles = Config.Bind(
                "Loading", "PreferLoadedBundles", true,
                "When picking a random level, prefer levels whose map bundle is already in memory.");

            PreloadUpcomingLevels = Config.Bind(
                "Loading", "PreloadUpcomingLevels", true,
                "Load the map bundle for the next level in the background while you climb.");

            ReviveDeadOnNewLevel = Config.Bind(
                "Gameplay", "ReviveDeadOnNewLevel", false,
                "Dead scouts come back alive when the route moves to a new level.");

            // A float in seconds; with the default of 4, a campfire lit now starts the move four
            // seconds later.
            HopDelaySeconds = Config.Bind(
                "Gameplay", "HopDelaySeconds", 4f,
                "Seconds between lighting a campfire and travelling to the next level.");

            ShowSkipButton = Config.Bind(
                "Gameplay", "ShowSkipButton", false,
                "Adds a host-only SKIP TO NEXT BIOME button to the pause menu " +
                "(for practice and testing routes).");

            // Stored under the Route section in the config file, not Display.
            Seamless = Config.Bind(
                "Route", "Seamless", false,
                "Experimental: build the route on one island, generating each biome from its seed " +
                "behind the fog, so biomes flow into each other with no loading. " +
                "Seeds are then your own numbers, not level numbers.");

            ShowBiomeBanner = Config.Bind(
                "Display", "ShowBiomeBanner", false,
                "Show route messages on screen while playing (for example " +
                "\"STAGE 2/5: GLOOM\") and the route line in the pause menu.");

            DebugSceneOverride = Config.Bind(
                "Debug", "SceneOverride", "",
                "Developer: load this scene name for the first stage instead of the planned level " +
                "(for example TestIsland).");
            DumpLevelLayout = Config.Bind(
                "Debug", "DumpLevelLayout", false,
                "Developer: write a description of each loaded level's layout to " +
                "BepInEx/PeakAtlas_probe_<level>.txt.");
            AutoStartFromAirport = Config.Bind(
                "Debug", "AutoStartFromAirport", false,
                "Developer: start the run automatically a few seconds after reaching the airport (host).");
            SeamlessLab = Config.Bind(
                "Debug", "SeamlessLab", false,
                "Developer: F9/F10/F11 biome cloning lab on TestIsland.");

            // One Harmony instance keyed by the plugin Guid applies every patch class found below.
            var harmony = new Harmony(Guid);
            var mine = typeof(Plugin).Assembly;
            foreach (var type in AccessTools.GetTypesFromAssembly(mine))
            {
                // Only our patch classes: this assembly may carry helpers.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                // Each class is patched on its own, so a patch whose target cannot be found logs
                // an error and the remaining classes are still applied.
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (System.Exception e)
                {
                    // GetBaseException reaches past wrapper exceptions to the innermost cause,
                    // whose message names what went wrong.
                    Log.LogError("Patch " + type.Name + " failed: " + e.GetBaseException().Message);
                }
            }

            // DontDestroyOnLoad keeps this object, and with it the route state on its components,
            // alive across every scene load.
            var go = new GameObject("PeakAtlas");
            Object.DontDestroyOnLoad(go);
            // HideAndDontSave keeps the object out of the hierarchy view and out of saved scenes.
            go.hideFlags = HideFlags.HideAndDontSave;
            // On an active object AddComponent runs each component's Awake at once, so they wake
            // in this order, RouteController first.
            go.AddComponent<RouteController>();
            go.AddComponent<Banner>();
            go.AddComponent<SeamlessLab>();
            go.AddComponent<SeamlessDirector>();

            // Logged only after all patches and components are in place.
            Log.LogInfo("PEAK Atlas " + Version + " loaded.");
        }
    }
}
