/*
 * Exercises the plug-in's pause-menu route actions and its room messaging on Photon event 187. The
 * constructor sets a five-stage custom route that Plan encodes. Tests drive the Host harness with
 * commands for the kiosk, campfires, rooms and received events, and Confirm arms and confirms a
 * pause-menu button, returning only the log printed in the meantime. Asserts read the menu dump,
 * the state report and the logged sends, and one test feeds OnEvent malformed events directly.
 */
using System;
using System.Linq;
using ExitGames.Client.Photon;
using PeakAtlas;
using Xunit;

namespace RoutePlannerTests
{
    public class RoomAndPauseTests
    {
        // Shore, Tropics on level 2; Alpine on level 5 (a hop); Mesa and Peak on level 6.
        private const string Plan = "0,2,0;1,2,1;3,5,2;4,6,2;9,6,5";

        /// <summary>
        /// Each test gets a fresh host with a route matching Plan, and with the skip button and
        /// banner switched on.
        /// </summary>
        public RoomAndPauseTests()
        {
            Host.Fresh();
            Plugin.CustomRoute.Value = "Shore:2;Tropics:2;Alpine:5;Mesa:6;Peak:6";
            Plugin.ShowSkipButton.Value = true;
            Plugin.ShowBiomeBanner.Value = true;
        }

        private static string Menu() => Host.Play("pause", "ui");

        /// <summary>Clicks twice, waits, and returns what was printed meanwhile.</summary>
        private static string Confirm(string label, float wait)
        {
            // Only log text added after this point is returned, so output from earlier actions
            // cannot satisfy a check.
            int from = Host.Log.Length;
            Host.Play("pause", "click " + label, "click CLICK AGAIN TO CONFIRM", "wait " + wait);
            return Host.Log.Substring(from);
        }

        /// <summary>
        /// Then must start after the first occurrence of first; a missing first or a missing later
        /// then gives false.
        /// </summary>
        private static bool Before(string text, string first, string then)
        {
            int a = text.IndexOf(first, StringComparison.Ordinal);
            return a >= 0 && text.IndexOf(then, a, StringComparison.Ordinal) > a;
        }

        [Fact]
        public void PauseMenuRunsTheRouteFromTheIsland()
        {
            Assert.DoesNotContain("RESTART", Menu()); // off the island
            Plugin.Mode.Value = RouteMode.Custom;
            // Custom mode starts the route from the kiosk, and the campfire moves it to stage 2,
            // Tropics on level 2.
            Host.Play("resume", "kiosk", "wait 4", "campfire", "wait 1");
            // The menu is opened and closed once before the checked opening, so the single RESTART
            // ROUTE below shows that reopening does not duplicate buttons.
            Menu();
            Host.Do("resume");
            var ui = Menu();
            var lines = ui.Split('\n').Select(l => l.Trim()).ToList();
            // A missing label gives -1, so a non-negative first index and an ascending list
            // together mean every label is present and in this order.
            var order = new[] { "[SETTINGS]", "[RESTART ROUTE]", "[BACK TO AIRPORT]", "[SKIP TO NEXT BIOME]", "[QUIT]" }
                .Select(l => lines.IndexOf(l)).ToList();
            Assert.True(order[0] >= 0 && order.SequenceEqual(order.OrderBy(i => i)), ui);
            Assert.Equal(1, Host.Count(ui, "[RESTART ROUTE]"));
            Assert.Contains("text \"ROUTE 2/5  TROPICS  SEED 2\"", ui);

            Host.Do("resume");
            // Skipping from Tropics hops to Alpine on level 5, and the load must start only after
            // the menu has closed.
            Assert.True(Before(Confirm("SKIP TO NEXT BIOME", 8), "Pause menu closed.", "Loading Level_5"));
            Assert.Contains("ROUTE 3/5  ALPINE  SEED 5", Menu());
            Host.Do("resume");
            Assert.True(Before(Confirm("RESTART ROUTE", 5), "Pause menu closed.", "Scene Level_2 loaded."));
            Assert.Contains("ROUTE 1/5  SHORE  SEED 2", Menu());
            Host.Do("resume");
            Confirm("BACK TO AIRPORT", 6);
            Assert.Contains("scene: Airport", Host.Do("state"));
        }

        [Fact]
        public void SkipOnTheLastPeakStageEndsTheRun()
        {
            Plugin.Mode.Value = RouteMode.Custom;
            Plugin.CustomRoute.Value = "Shore:2;Peak:2";
            Host.Play("kiosk", "wait 4");
            // Shore and Peak share level 2, so the first skip warps to Peak's segment instead of
            // loading a level; a skip on this last Peak stage then opens the end screen.
            Confirm("SKIP TO NEXT BIOME", 2);
            Assert.Contains("Warping ahead to segment 5 (Peak)", Host.Log);
            Confirm("SKIP TO NEXT BIOME", 3);
            Assert.Contains("end screen: open", Host.Do("state"));
        }

        [Fact]
        public void InANormalRunSkipMovesTheMapAndRestartReloadsTheLevelForTheRoom()
        {
            // Without custom mode this is a normal run, so the menu offers RESTART RUN and a skip
            // only moves the map segment.
            Host.Play("room host 2", "kiosk", "wait 3");
            Assert.Contains("[RESTART RUN]", Menu());
            Host.Do("resume");
            Confirm("SKIP TO NEXT BIOME", 1);
            Assert.Contains("map: segment 1", Host.Do("state"));
            Confirm("RESTART RUN", 4);
            // A restart sends message 7 with Level_2 to the other players and puts the map back on
            // segment 0.
            Assert.Contains("Event 187 to Others: (byte)7, \"Level_2\"", Host.Log);
            Assert.Contains("map: segment 0", Host.Do("state"));
        }

        [Fact]
        public void TheHostSendsEveryRouteMessageAndBringsALateJoinerUpToDate()
        {
            Plugin.Mode.Value = RouteMode.Custom;
            Host.Play("room host 3", "kiosk", "wait 4", "campfire", "join");
            Confirm("SKIP TO NEXT BIOME", 8);
            Confirm("RESTART ROUTE", 5);
            Confirm("BACK TO AIRPORT", 6);
            // In command order: the kiosk sends the plan at stage 0, the campfire stage 1, and the
            // join a copy for actor 4 only; skip then sends codes 3 and 4, restart code 5 with the
            // plan, and the airport return code 6.
            foreach (var sent in new[]
                     {
                         $"to Others: (byte)1, \"{Plan}\", 0, true, false", "to Others: (byte)2, 1",
                         $"to actors 4: (byte)1, \"{Plan}\", 1, false, false", "to Others: (byte)3, 2",
                         "to Others: (byte)4, 2", $"to Others: (byte)5, \"{Plan}\"", "to Others: (byte)6",
                     })
                Assert.Contains("[Photon] Event 187 " + sent, Host.Log);
        }

        [Fact]
        public void AClientFollowsTheMasterOnly()
        {
            Host.Play("room client", $"recv 1 (byte)1, \"{Plan}\", 0, true, false", "kiosk", "wait 4");
            Assert.DoesNotContain("Starting route", Host.Log); // the game's own kiosk flow
            // The stage message from sender 3 is ignored, and only the copy from sender 1 moves
            // the client to stage 2.
            Host.Play("recv 3 (byte)2, 1", "recv 1 (byte)2, 1");
            var ui = Menu();
            Assert.Contains("ROUTE 2/5  TROPICS", ui);
            Assert.Contains("[RESTART ROUTE (HOST)] (disabled)", ui);
            Assert.Contains("[BACK TO AIRPORT (HOST)] (disabled)", ui);
            Assert.Contains("[SKIP TO NEXT BIOME] (disabled)", ui);

            // After the scout dies, hop message 3 leaves it alive; message 4 then restores the
            // dead state from before travelling.
            Host.Play("resume", "die", "recv 1 (byte)3, 2", "wait 4");
            Assert.DoesNotContain("Warping level", Host.Log); // the spawn gate stays open
            Assert.Contains("scout: alive", Host.Do("state"));
            Host.Play("recv 1 (byte)4, 2", "wait 1");
            Assert.Contains("Scout restored after travelling.", Host.Log);
            Assert.Contains("scout: dead", Host.Do("state"));
            // Message 5 reloads the route's first level, and message 6 returns to the airport.
            Host.Play($"recv 1 (byte)5, \"{Plan}\"", "wait 4");
            Assert.Contains("scene: Level_2", Host.Do("state"));
            Host.Play("recv 1 (byte)6", "wait 6");
            Assert.Contains("scene: Airport", Host.Do("state"));
        }

        [Fact]
        public void ConfirmArmsOneButtonAndRevertsAfterFourSecondsOrOnReopening()
        {
            Plugin.Mode.Value = RouteMode.Custom;
            // Clicking BACK TO AIRPORT while RESTART ROUTE is armed moves the arming, so RESTART
            // ROUTE shows its label again and only one button asks for confirmation.
            Host.Play("kiosk", "wait 4", "pause", "click RESTART ROUTE", "click BACK TO AIRPORT");
            var ui = Host.Do("ui");
            Assert.Contains("[RESTART ROUTE]", ui);
            Assert.Equal(1, Host.Count(ui, "[CLICK AGAIN TO CONFIRM]"));
            // At 4.2 seconds, past the four-second limit, the armed button reverts to its label.
            Host.Do("wait 4.2");
            Assert.Contains("[BACK TO AIRPORT]", Host.Do("ui"));
            // Arming a button and then closing and reopening the menu also clears the arming.
            Host.Play("click BACK TO AIRPORT", "resume", "pause");
            Assert.DoesNotContain("CLICK AGAIN", Host.Do("ui"));
            // At 3.9 seconds the button is still under the limit, so the confirm goes through and
            // the route restarts.
            Host.Play("click RESTART ROUTE", "wait 3.9", "click CLICK AGAIN TO CONFIRM", "wait 4");
            Assert.Contains("RESTARTING ROUTE", Host.Log);
        }

        [Fact]
        public void OnEventDropsOtherCodesSendersAndPayloads()
        {
            var rc = RouteController.Instance;
            // A well-formed plan payload; each call below breaks one condition, so none of them
            // may start the route.
            object[] plan = { (byte)1, Plan, 2, false, false };
            rc.OnEvent(new EventData { Code = 187, Sender = 1, CustomData = plan }); // solo: no master
            Host.Do("room client");
            // A wrong event code, a sender other than the master, a bare string and an empty array
            // each leave the route inactive.
            rc.OnEvent(new EventData { Code = 186, Sender = 1, CustomData = plan });
            rc.OnEvent(new EventData { Code = 187, Sender = 2, CustomData = plan });
            rc.OnEvent(new EventData { Code = 187, Sender = 1, CustomData = Plan });
            rc.OnEvent(new EventData { Code = 187, Sender = 1, CustomData = new object[0] });
            Assert.False(RouteController.Active);
            // A string where a stage number is expected is caught and logged as a failed route
            // message.
            Host.Do("recv 1 (byte)2, \"x\"");
            Assert.Contains("Route message failed", Host.Log);
            Host.Do($"recv 1 (byte)1, \"{Plan}\", 2, false, false");
            Assert.True(RouteController.Active);
        }

        [Fact]
        public void HandleFollowsEachMessage()
        {
            Host.Play("room client", "recv 1 (byte)3, 1", "wait 1");
            Assert.DoesNotContain("Loading", Host.Log); // a hop without a route
            // This plan payload has only four fields and is still accepted: it places the client
            // at stage 3, and with the fourth field false, Seamless stays off.
            Host.Play("kiosk", $"recv 1 (byte)1, \"{Plan}\", 3, false", "wait 1");
            Assert.Equal(3, RouteController.StageIndex);
            Assert.False(RouteController.Seamless);
            Assert.DoesNotContain("Loading", Host.Log); // a late joiner: no arrival
            Assert.Equal(-1, RouteController.ArrivalSegment);
            // Message 2 with stage 4 jumps to the last stage, Peak on level 6.
            Host.Do("recv 1 (byte)2, 4");
            Assert.Contains("ROUTE 5/5  PEAK  SEED 6", Menu());
            // Message 7 with a scene name ends the route and loads that scene.
            Host.Play("resume", "recv 1 (byte)7, \"Level_4\"", "wait 4");
            Assert.False(RouteController.Active);
            Assert.Contains("scene: Level_4", Host.Do("state"));
        }
    }
}
