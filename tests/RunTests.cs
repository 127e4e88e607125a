/*
 * Play-through tests on the simulated game. Host commands such as scene, kiosk, wait, campfire and
 * die drive it, and the tests then read the active scene, the map segment, RouteController and the
 * log. RunJobs follows a route from the airport kiosk through arrival, campfire hops and the
 * finish, and also checks the start options and layout dumps. RunRules isolates the branches those
 * runs depend on: choosing levels by loaded bundle, preloading each bundle range once, and the
 * spawn gate that holds the host until the map exists. Every wait below is sized against the
 * one-second hop delay set in the RunJobs constructor.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using PeakAtlas;
using UnityEngine;
using Xunit;

namespace RoutePlannerTests
{
    /// <summary>Route runs on the game's levels: the kiosk, the arrival, the campfires, the finish.</summary>
    public class RunJobs
    {
        public RunJobs()
        {
            Host.Fresh();
            // The hop delay is pinned to one second so the waits in these tests cross it by a
            // known margin, for example wait 1.5 in the campfire test.
            Plugin.HopDelaySeconds.Value = 1f;
        }

        /// <summary>
        /// Stores the plan as the custom route and starts it from the airport kiosk. Config is read
        /// when the kiosk is used, so both values must be set first.
        /// </summary>
        private static void Route(string plan)
        {
            Plugin.Mode.Value = RouteMode.Custom;
            Plugin.CustomRoute.Value = plan;
            Host.Play("scene Airport", "kiosk");
        }

        private static string Scene => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        private static int MapSegment => (int)MapHandler.CurrentSegmentNumber;

        [Fact]
        public void KioskStartsTheNormalRunOrTheResolvedRoute()
        {
            // With no route mode set, the kiosk starts the normal run on Level_2 and the route
            // controller stays inactive.
            Host.Do("kiosk");
            Assert.Equal("Level_2", Scene);
            Assert.False(RouteController.Active);
            // Roots:13 resolves to Level_1, and the random Mesa stage continues on that same
            // level.
            Route("Roots:13;Mesa:R");
            Assert.Equal("Level_1", Scene);
            Assert.Equal(2, RouteController.Stages.Count);
            Assert.Equal(1, RouteController.Stages[1].Level);
            Plugin.Mode.Value = RouteMode.AllBiomes;
            Host.Play("scene Airport", "kiosk");
            Assert.Equal(10, RouteController.Stages.Count);
            Host.Do("scene Airport");
            // A route with only empty entries resolves to no stages, so the kiosk falls back to
            // the normal run.
            Route(";;");
            Assert.Equal("Level_2", Scene);
            Assert.False(RouteController.Active);
        }

        [Fact]
        public void SceneOverrideAndAutoStartChangeHowTheRouteStarts()
        {
            // The override is trimmed and replaces the level that Tropics:0 would load.
            Plugin.DebugSceneOverride.Value = " Level_5 ";
            Route("Tropics:0");
            Assert.Equal("Level_5", Scene);
            Plugin.AutoStartFromAirport.Value = true;
            // Five seconds at the airport are not yet enough for auto start; by seven the start is
            // logged, and by twelve Level_5 is loaded.
            Host.Play("scene Airport", "wait 5");
            Assert.Equal("Airport", Scene);
            Host.Do("wait 2");
            Assert.Contains("AutoStart: starting the run from the airport.", Host.Log);
            Host.Do("wait 5");
            Assert.Equal("Level_5", Scene);
        }

        [Fact]
        public void ArrivalWarpsToTheStageAndSpawnsAtItsCampfire()
        {
            Plugin.ShowBiomeBanner.Value = true;
            Route("Alpine:0;Caldera:8;Peak:R");
            // Arrival warps straight to Alpine's segment and puts the scout at the height of the
            // campfire before it.
            Assert.Equal(2, MapSegment);
            Assert.Equal(MapHandler.PreviousCampfire.transform.position.y, Character.localCharacter.Center.y);
            // While the first stage is still being played, the next stage's bundle, seed 8, is
            // already being loaded.
            Assert.Contains("Preloading map bundle for seed 8.", Host.Log);
            // The banner is up three seconds after arrival and gone by nine.
            Assert.Contains("STAGE 1/3:  ALPINE  -  SEED 0", Host.Play("wait 3", "ui"));
            Host.Do("wait 6");
            Assert.DoesNotContain("STAGE 1/3", Host.Do("ui"));
            // Seed 8 loads the whole bundle range 8 to 11, not just one level.
            Assert.Contains("8-11 loaded", Host.Do("state"));
        }

        [Fact]
        public void CampfiresContinueJumpOrLeaveTheStageToTheGame()
        {
            Route("Tropics:0;Alpine:0;Peak:0");
            Host.Do("campfire");
            // Alpine follows Tropics on the same level, so the first campfire advances the route
            // at once and the map is already at segment 2.
            Assert.Equal(1, RouteController.StageIndex);
            Assert.Equal(2, MapSegment);
            Host.Do("campfire");
            // Peak is a jump from segment 2 to segment 5. It waits for the hop delay, so the map
            // is still at 2 right after the campfire and at 5 after 1.5 seconds.
            Assert.Equal(2, MapSegment);
            Host.Do("wait 1.5");
            Assert.Equal(5, MapSegment);
            Assert.Equal(2, RouteController.StageIndex);
            Assert.Equal("Level_0", Scene);
            // A campfire that does not end the current stage is left to the game, so the stage
            // index stays where it was.
            Host.Do("campfire Beach");
            Assert.Contains("leaving it to the game", Host.Log);
            Assert.Equal(1, MapSegment);
            Assert.Equal(2, RouteController.StageIndex);
        }

        [Fact]
        public void HopCarriesTheScoutTheRunAndItsValuesToTheNextLevel()
        {
            Route("Tropics:0;Gloom:1");
            var run = RunManager.Instance.RunId;
            // The scout dies before the hop so the test can check that death carries over to the
            // next level.
            Host.Play("wait 3", "die");
            float time = RunManager.Instance.TimeSinceRunStarted;
            Host.Play("campfire", "wait 6");
            // Gloom seed 1 needs Level_1, so this hop loads a new scene. It keeps the same run id
            // and run clock and counts one death.
            Assert.Equal("Level_1", Scene);
            Assert.Equal(3, MapSegment);
            Assert.Equal(run, RunManager.Instance.RunId);
            Assert.True(RunManager.Instance.TimeSinceRunStarted > time);
            Assert.True(Character.localCharacter.dead);
            Assert.Equal(1, AchievementManager.Instance.runBasedValueData.deaths);
            Host.Do("scene Airport");
            // With ReviveDeadOnNewLevel on, the same hop brings the dead scout back to life.
            Plugin.ReviveDeadOnNewLevel.Value = true;
            Route("Tropics:0;Gloom:1");
            Host.Play("die", "campfire", "wait 6");
            Assert.Equal("Level_1", Scene);
            Assert.False(Character.localCharacter.dead);
        }

        [Fact]
        public void TheLastCampfireFinishesTheRouteAsAMiniRun()
        {
            Route("Tropics:0;Alpine:0");
            // Two campfires finish both stages. The finish is recorded as the end of a mini run
            // and opens the end screen.
            Host.Play("campfire", "campfire", "wait 2");
            Assert.Contains("ROUTE COMPLETE!", Host.Log);
            Assert.Contains("End of the run (mini run: True).", Host.Log);
            Assert.Contains("end screen: open", Host.Do("state"));
        }

        [Fact]
        public void DumpLevelLayoutWritesProbeFiles()
        {
            Plugin.DumpLevelLayout.Value = true;
            // The boarding pass and options window are opened before the route starts, so their
            // dumps appear next to the level's.
            Host.Play("pass", "close");
            Route("Mesa:1");
            Host.Do("wait 5");
            var files = Directory.GetFiles(Path.Combine(Host.Dir, "BepInEx")).Select(Path.GetFileName).ToList();
            Assert.Contains(files, f => f.Contains("Level_1"));
            Assert.Contains(files, f => f.Contains("BoardingPass"));
            Assert.Contains(files, f => f.Contains("CustomOptionsWindow"));
        }
    }

    /// <summary>The branches the runs rest on.</summary>
    public class RunRules
    {
        public RunRules() => Host.Fresh();

        /// <summary>
        /// Loads the bundle nearest each given level, then waits four seconds so the loads finish
        /// before the test reads them.
        /// </summary>
        private static void SetBundles(params int[] loaded)
        {
            foreach (var level in loaded) GameHandler.GetService<MapBundleService>().LoadBundlesNearestIndex(level, false);
            Host.Do("wait 4");
        }

        [Fact]
        public void RandomLevelsPreferLoadedBundles()
        {
            // Loading level 8's bundle also covers 9, but not 2.
            SetBundles(8);
            Assert.True(BundleHelper.IsBundleLoaded(9));
            Assert.False(BundleHelper.IsBundleLoaded(2));
            for (int seed = 0; seed < 10; seed++)
                Assert.InRange(RouteSpec.Resolve(RouteSpec.Parse("Tropics:R"), new System.Random(seed))[0].Level, 8, 11);
            Plugin.PreferLoadedBundles.Value = false;
            // Without the preference, at least one of twenty seeds picks a level below 8.
            Assert.Contains(Enumerable.Range(0, 20), s => RouteSpec.Resolve(RouteSpec.Parse("Tropics:R"), new System.Random(s))[0].Level < 8);
        }

        [Fact]
        public void BundlesAreComparedByRangeAndPreloadedOnce()
        {
            SetBundles();
            // Levels 4 and 7 fall in one bundle and 3 and 4 do not, so ranges are blocks of four
            // starting at a multiple of four.
            Assert.True(BundleHelper.SameBundle(4, 7));
            Assert.False(BundleHelper.SameBundle(3, 4));
            BundleHelper.Preload(5);
            // Level 6 is in the same range as 5, so the second preload logs nothing.
            BundleHelper.Preload(6);
            Assert.Single(Host.Log.Split('\n'), l => l.Contains("Preloading map bundle"));
            Host.Do("wait 4");
            Assert.True(BundleHelper.IsBundleLoaded(6));
            // A bundle that is already loaded is not preloaded again.
            BundleHelper.Preload(6);
            Assert.Single(Host.Log.Split('\n'), l => l.Contains("Preloading map bundle"));
        }

        [Fact]
        public void SpawnGateHoldsUntilTheMapExistsThenWarpsOnce()
        {
            Plugin.Mode.Value = RouteMode.Custom;
            Plugin.CustomRoute.Value = "Mesa:1";
            // The run is started directly through the kiosk component so the test can stop at
            // frames that Host commands would skip.
            Object.FindAnyObjectByType<AirportCheckInKiosk>().StartGame(0);
            Assert.True(Engine.RunUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Level_1", 10f));
            Assert.False(MapHandler.ExistsAndInitialized);
            // After the scene loads but before the map is initialized, the gate holds the spawn
            // and no spawn point is given.
            Assert.False(RouteController.HostSpawnGate());
            Assert.Null(RouteController.ArrivalSpawnPoint());
            Assert.True(Engine.RunUntil(() => MapHandler.ExistsAndInitialized, 10f));
            // Once the map exists, the gate opens, the map is warped to Mesa's segment 2, and the
            // spawn point is the campfire before it.
            Assert.True(RouteController.HostSpawnGate());
            Assert.Equal(2, (int)MapHandler.CurrentSegmentNumber);
            Assert.Equal(MapHandler.PreviousCampfire.transform, RouteController.ArrivalSpawnPoint());
            // After the map moves on to another segment, the gate stays open but no arrival point
            // is given any more, so the warp happens only once.
            MapHandler.JumpToSegment(Segment.Tropics);
            Assert.True(RouteController.HostSpawnGate());
            Assert.Null(RouteController.ArrivalSpawnPoint());
        }
    }
}
