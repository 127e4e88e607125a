/*
 * Drives the route planner through the shared Host harness: each test starts from a fresh host,
 * then runs text commands that open the boarding pass, click labelled buttons and type into
 * numbered fields. Host.Play takes several commands and Host.Do takes one, and both return printed
 * text that the asserts search. Tests check that text, the config text and live TMP_Text
 * components. The last test instead runs a separate example program twice in one folder to check
 * that saved settings survive a restart.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using PeakAtlas;
using TMPro;
using Xunit;

namespace RoutePlannerTests
{
    /// <summary>The plug-in's load, the ROUTE button and the route planner window.</summary>
    public class PlannerJobs
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the host is reset before each one and no
        /// setting or window carries over between tests.
        /// </summary>
        public PlannerJobs() => Host.Fresh();

        [Fact]
        public void PluginLoadsWithEverySettingPatchAndComponent()
        {
            Assert.Contains(Plugin.Name + " 1.1.0 loaded.", Host.BootLog);
            Assert.DoesNotContain("failed", Host.BootLog);
            Assert.Contains("Level catalog: 12 levels, biome data found.", Host.BootLog);
            foreach (var line in new[] { "Mode = Vanilla", "CustomRoute = Shore:R;Tropics:R;Alpine:R;Caldera:R;Kiln:R;Peak:R",
                         "AllBiomesSeeds = ", "MinimizeLoads = true", "PreferLoadedBundles = true", "PreloadUpcomingLevels = true",
                         "ReviveDeadOnNewLevel = false", "HopDelaySeconds = 4", "ShowSkipButton = false", "Seamless = false",
                         "ShowBiomeBanner = false", "SceneOverride = ", "DumpLevelLayout = false", "AutoStartFromAirport = false",
                         "SeamlessLab = false" })
                Assert.Contains(line, Host.Config);
            // Counts every patched method whose owners include the plug-in's Harmony id, so adding
            // or removing a patch means changing the 14 below.
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
            Assert.Equal(14, patched.Count());
            var host = RouteController.Instance.gameObject;
            // Each component goes through Unity's implicit bool conversion, so all three must be
            // present on the controller's GameObject.
            Assert.True(host.GetComponent<Banner>() && host.GetComponent<SeamlessLab>() && host.GetComponent<SeamlessDirector>());
        }

        [Fact]
        public void RouteButtonIsAddedOnceAndNamesTheMode()
        {
            // The pass is opened, closed and opened again before the dump, so a count of one shows
            // that reopening does not add a second button.
            var ui = Host.Play("pass", "close", "pass", "ui");
            Assert.Equal(1, Host.Count(ui, "[ROUTE: NORMAL]"));
            Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<BoardingPass>().transform.Find("BoardingPass/Panel/Atlas_RouteButton"));
            Plugin.Mode.Value = RouteMode.AllBiomes;
            Assert.Contains("[ROUTE: EVERY BIOME]", Host.Play("close", "pass", "ui"));
            Plugin.Mode.Value = RouteMode.Custom;
            Assert.Contains("[ROUTE: CUSTOM]", Host.Play("close", "pass", "ui"));
        }

        [Fact]
        public void StageRowsEditTheCustomRoute()
        {
            Host.Play("pass", "click ROUTE: NORMAL", "click CUSTOM ROUTE", "click CLEAR");
            Assert.Contains("No biomes yet.", Host.Do("ui"));
            // Three adds followed by > 4 leave Shore, Roots and Alpine, each still on a random
            // seed (R).
            Host.Play("click + ADD BIOME", "click + ADD BIOME", "click + ADD BIOME", "click > 4");
            Assert.Contains("CustomRoute = Shore:R;Roots:R;Alpine:R", Host.Config);
            // Index 1 picks the second level that holds Alpine, so the stored seed differs from
            // the first candidate used later.
            int alpine = LevelCatalog.LevelsWith(RouteBiome.Alpine)[1];
            Host.Do($"type 3 {alpine}");
            Assert.Contains($"Alpine:{alpine}", Host.Config);
            // A negative number and non-numeric text are both rejected, which leaves the seed
            // typed before in place.
            Host.Play("type 3 -4", "type 3 abc");
            Assert.Contains($"Alpine:{alpine}", Host.Config);
            Host.Play("type 3 ", "click > 7");
            Assert.Contains($"Alpine:{LevelCatalog.LevelsWith(RouteBiome.Alpine)[0]}", Host.Config);
            // Trace: RND 3 puts Alpine back to R, ^ 3 moves it above Roots to give
            // Shore;Alpine;Roots, and X 1 removes Shore.
            Host.Play("click RND 3", "click ^ 3", "click X 1");
            Assert.Contains("CustomRoute = Alpine:R;Roots:R", Host.Config);
            // After these four clicks the first row reads Peak, so Peak is no longer last and the
            // warning checked below must appear.
            Host.Play("click < 2", "click < 2", "click < 2", "click < 2");
            Assert.Contains("CustomRoute = Peak:R;Roots:R", Host.Config);
            Assert.Equal(UiKit.Danger, HelpText("PEAK MUST BE THE LAST BIOME").color);
            Assert.NotEqual(UiKit.Danger, HelpText("Random - 6 seeds have Roots.").color);
            Host.Do("click FILL EVERY BIOME");
            Assert.Contains("CustomRoute = " + RouteSpec.DefaultAllBiomes, Host.Config);
        }

        [Fact]
        public void EveryBiomeSeedsOptionsAndSummaryLandInTheConfig()
        {
            Host.Play("pass", "click ROUTE: NORMAL", "click EVERY BIOME");
            Assert.Contains("Mode = AllBiomes", Host.Config);
            Assert.DoesNotContain("[+ ADD BIOME]", Host.Do("ui"));
            Host.Do("type 2 5");
            Assert.Contains("AllBiomesSeeds = Shore:R;Tropics:5;Roots:R", Host.Config);
            Assert.Contains("10 BIOMES", Summary());
            // Only two labels are clicked, yet four different settings change, as the asserts
            // below show.
            Host.Play("click ON 1", "click ON 1", "click OFF 4", "click OFF 4");
            Assert.Contains("MinimizeLoads = false", Host.Config);
            Assert.Contains("PreloadUpcomingLevels = false", Host.Config);
            Assert.Contains("ReviveDeadOnNewLevel = true", Host.Config);
            Assert.Contains("ShowBiomeBanner = true", Host.Config);
            // With MinimizeLoads now false, the summary reports 10 loads, which matches the 10
            // biomes counted above.
            Assert.Contains("About 10 level loads.", Summary());
            Host.Do("click OFF 1");
            Assert.Contains("Seamless = true", Host.Config);
            Assert.Contains("SEAMLESS: biomes are built on one island", Host.Do("ui"));
            Assert.Equal(2, Host.Count(Host.Do("ui"), "[OFF] (disabled)"));
            Host.Play("click NORMAL RUN");
            Assert.Contains("Normal run on today's map.", Summary());
        }

        [Fact]
        public void ResetCustomOptionsAndDoneCloseOrRestoreTheRoute()
        {
            // Non-default values are set first so that RESET ROUTE can be seen restoring both
            // settings to their defaults.
            Plugin.CustomRoute.Value = "Mesa:3";
            Plugin.AllBiomesSeeds.Value = "Shore:1";
            Host.Play("pass", "click ROUTE: NORMAL", "click CUSTOM ROUTE", "click RESET ROUTE");
            Assert.Contains("CustomRoute = Shore:R;Tropics:R;Alpine:R;Caldera:R;Kiln:R;Peak:R", Host.Config);
            Assert.Contains("AllBiomesSeeds = " + RouteSpec.DefaultAllBiomes, Host.Config);
            var ui = Host.Play("click CUSTOM OPTIONS", "ui");
            Assert.DoesNotContain("ROUTE PLANNER", ui);
            Assert.Contains("[CUSTOM RUN: OFF]", ui);
            Host.Play("click CUSTOM RUN: OFF", "click BACK", "click ROUTE: CUSTOM");
            Assert.Contains("Custom options are ON.", Summary());
            Assert.DoesNotContain("ROUTE PLANNER", Host.Play("click DONE", "ui"));
            Assert.DoesNotContain("ROUTE PLANNER", Host.Play("click ROUTE: CUSTOM", "click CloseButton 2", "ui"));
        }

        [Fact]
        public void SettingsAreThereAfterARestartOfTheExample()
        {
            // Both example runs use this folder as their working directory, so the second run
            // reads what the first one saved.
            string dir = Path.Combine(Host.Dir, "restart");
            Directory.CreateDirectory(dir);
            Example(dir, "pass", "click ROUTE: NORMAL", "click EVERY BIOME", "type 4 2", "quit");
            var second = Example(dir, "pass", "click ROUTE: EVERY BIOME", "ui", "quit");
            Assert.Contains("field 4: \"2\"", second);
        }

        /// <summary>
        /// Single throws unless exactly one text starts with the prefix, so a missing or duplicated
        /// help line also fails the test.
        /// </summary>
        private static TMP_Text HelpText(string start)
            => UnityEngine.Object.FindObjectsByType<TMP_Text>(UnityEngine.FindObjectsSortMode.None).Single(t => t.text.StartsWith(start));

        private static string Summary() =>
            UnityEngine.Object.FindObjectsByType<TMP_Text>(UnityEngine.FindObjectsSortMode.None).Single(t => t.name == "Summary").text;

        private static string Example(string dir, params string[] commands)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll"))
            {
                WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            using var p = Process.Start(start);
            // The commands go in as newline-separated lines, and input is then closed so that the
            // program sees end of input instead of waiting.
            p.StandardInput.Write(string.Join("\n", commands) + "\n");
            p.StandardInput.Close();
            // Output is read to the end before waiting for exit, so a full output pipe cannot
            // stall the child while the test waits.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }
}
