/*
 * Tests for seamless routes, where every stage is built as a generated copy of a captured biome
 * template on the single WilIsland scene, stacked by offset, instead of loading a level per stage.
 * They cover the host's full run, generating stages on separate random streams, falling back to
 * level changes for routes that cannot be built, clients that wait for the host's network ids, the
 * lab keys, and which biomes may appear where. They also cover allocating, pairing and queuing the
 * reserved PhotonView ids. SeamlessDirector.Stages and the id counter are static, so some tests
 * reset them both before and after use.
 */
using System.Linq;
using System.Text.RegularExpressions;
using GameSide;
using Photon.Pun;
using PeakAtlas;
using UnityEngine;
using Xunit;
using static PeakAtlas.RouteSpec;

namespace RoutePlannerTests
{
    public class SeamlessRoutes
    {
        public SeamlessRoutes() => Host.Fresh();

        private static void Route(string route)
        {
            Plugin.Mode.Value = RouteMode.Custom;
            Plugin.CustomRoute.Value = route;
            // Turning on Seamless is all that selects the island build; mode and route stay the
            // same as for level changes.
            Plugin.Seamless.Value = true;
        }

        /// <summary>
        /// Collects only ids at or above 900000, the reserved range that stage copies receive, and
        /// includes inactive children, which a copy may still hold.
        /// </summary>
        private static int[] Ids(SeamlessStage s)
            => s.Root.GetComponentsInChildren<PhotonView>(true).Select(v => v.ViewID).Where(id => id >= 900000).ToArray();

        /// <summary>
        /// Reads the word after layout in the log line for the named stage, so two stages can be
        /// compared by their generated layout.
        /// </summary>
        private static string Layout(string stage) => Regex.Match(Host.Log, stage + @": .* layout (\w+)\.").Groups[1].Value;

        private static Vector3 Scout => Character.localCharacter.Center;

        /// <summary>
        /// The default tolerance is 0.01; the spawn checks pass 3 because the scout settles near
        /// the campfire rather than exactly on it.
        /// </summary>
        private static void Near(Vector3 want, Vector3 got, float within = 0.01f)
            => Assert.True(Vector3.Distance(want, got) < within, $"{got} is not near {want}");

        [Fact]
        public void ASeamlessRouteBuildsEveryStageOnOneIslandAndAdvancesAtTheLiveCampfire()
        {
            Route("Tropics:7;Mesa:5;Roots:9;Mesa:5");
            Host.Play("room host 2", "kiosk");
            var log = Host.Log;
            // Templates are captured and the copies are ready before the map is warped to Tropics'
            // segment.
            Assert.Contains("Captured 7 biome templates", log);
            Assert.True(log.IndexOf("[Seamless] Ready") < log.IndexOf("Warping level to segment 1 (Tropics)"));
            // The host sends stage 0's three allocated ids to the other players, and its own copy
            // carries the same ids.
            Assert.Contains("Event 187 to Others: (byte)8, 0, [900001,900002,900003]", log);
            Assert.Equal(new[] { 900001, 900002, 900003 }, Ids(SeamlessDirector.Stages[0]));
            // The scout starts at the shore's campfire, where the Tropics copy begins.
            Near(new Vector3(5f, 280f, 260f), Scout, 3f);

            Host.Play("wait 1", "campfire");
            Assert.Equal(1, RouteController.StageIndex);
            // After the first campfire the live map's segment 1 now shows Mesa.
            Assert.Equal(Biome.BiomeType.Mesa, MapHandler.Instance.segments[1].biome);
            // Stage 2 now generates in the background on its own stream: the game's stays put.
            var next = SeamlessDirector.Stages[2];
            var game = UnityEngine.Random.state;
            Host.Do("wait 1");
            Assert.True(next.Generated);
            // Stage 2 finishes generating within a second while UnityEngine.Random.state is
            // unchanged, so the game's own random draws are untouched.
            Assert.Equal(game, UnityEngine.Random.state);
            Near(new Vector3(-25f, 570f, 520f), next.Offset);

            // The campfire of segment 0 is not the live one, so the stage stays at 1.
            Host.Play("campfire 0", "wait 6");
            Assert.Equal(1, RouteController.StageIndex);
            Host.Play("campfire", "wait 6");
            Assert.Equal(2, RouteController.StageIndex);
            // Two stages on, stage 0's root and stage 1's segment have been destroyed, so only the
            // stages near the current one stay built.
            Assert.Null(SeamlessDirector.Stages[0].Root);
            Assert.Null(SeamlessDirector.Stages[1].Segment);

            Host.Play("campfire", "wait 6", "campfire", "wait 3");
            Assert.Contains("ROUTE COMPLETE!", Host.Log);
            Assert.True(GUIManager.instance.endScreen.isOpen);
            // Mesa seed 5 gives the same layout at stage 1 and stage 3, while Roots seed 9
            // differs. The whole route loads WilIsland only once.
            Assert.Equal(Layout("Atlas_Stage1_Mesa_5"), Layout("Atlas_Stage3_Mesa_5"));
            Assert.NotEqual(Layout("Atlas_Stage1_Mesa_5"), Layout("Atlas_Stage2_Roots_9"));
            Assert.Equal(1, Host.Count(Host.Log, "[Game] Scene WilIsland loaded."));
        }

        [Fact]
        public void StagesGeneratingAtOnceEachDrawFromTheirOwnStream()
        {
            Route("Tropics:7;Mesa:5;Roots:9");
            Host.Play("kiosk", "wait 1");
            var offset = SeamlessDirector.Stages[1].Offset;
            // Two extra stages are built at one offset and generated at the same time, so their
            // random draws interleave frame by frame.
            var mesa = SeamlessStage.Create(8, SeamlessCatalog.Templates[RouteBiome.Mesa], 5, offset, true);
            var roots = SeamlessStage.Create(9, SeamlessCatalog.Templates[RouteBiome.Roots], 9, offset, true);
            SeamlessDirector.Instance.StartCoroutine(mesa.Generate(false));
            SeamlessDirector.Instance.StartCoroutine(roots.Generate(false));
            Host.Do("wait 1");
            Assert.True(mesa.Generated && roots.Generated);
            // Even when run side by side with Roots, Mesa seed 5 reproduces stage 1's layout,
            // because each stage draws from its own stream.
            Assert.Equal(Layout("Atlas_Stage1_Mesa_5"), Layout("Atlas_Stage8_Mesa_5"));
        }

        [Fact]
        public void RoutesSeamlessCannotBuildFallBackToLevelChanges()
        {
            // Kiln cannot be built on the island, so the route is run with ordinary level loads
            // and Seamless stays off.
            Route("Tropics:7;Kiln:2");
            Host.Do("kiosk");
            Assert.Contains("Seamless mode does not support this route yet", Host.Log);
            Assert.False(RouteController.Seamless);
            Assert.StartsWith("Level_", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void AClientHoldsItsWarpAndSpawnAndTakesTheHostsIdsEarlyOrLate()
        {
            // The client takes the plan, the island scene and the warp, and receives stage 0's ids
            // before its copies exist.
            Host.Play("room client", "recv 1 (byte)1, \"1,7,1;3,2,2\", 0, true, true", "scene WilIsland", "warp 1",
                "recv 1 (byte)8, 0, [900001,900002,900003]");
            // No scout is spawned yet: the client holds both warp and spawn until its stages are
            // ready.
            Assert.True(Character.localCharacter == null);
            Host.Do("wait 2");
            var log = Host.Log;
            int ready = log.IndexOf("[Seamless] Ready");
            // Ready is logged before the warp and before the spawn, and the early ids land on
            // stage 0 once it is built.
            Assert.True(ready > 0 && ready < log.IndexOf("Warp to segment 1.") && ready < log.IndexOf("Scout spawned"));
            Near(new Vector3(5f, 280f, 260f), Scout, 3f);
            Assert.Equal(new[] { 900001, 900002, 900003 }, Ids(SeamlessDirector.Stages[0]));

            Assert.True(SeamlessDirector.Stages[1].Generated);
            // Stage 1 is already generated, so ids that arrive late are applied at once.
            Host.Do("recv 1 (byte)8, 1, [900004,900005,900006,900007]");
            Assert.Equal(new[] { 900004, 900005, 900006, 900007 }, Ids(SeamlessDirector.Stages[1]));
        }

        [Fact]
        public void TheLabKeysSpawnMesaCopiesAndWarp()
        {
            Plugin.SeamlessLab.Value = true;
            // F9 replaces the test island's Mesa with a copy built from seed 1001 and moves the
            // scout to it.
            Host.Play("scene TestIsland", "wait 2", "key F9");
            Assert.Contains("[Lab] Mesa seed 1001 in place", Host.Log);
            // The original's views are gone before the first copy wakes, so none clash.
            Assert.Contains("Views 4, clashes 0.", Host.Log);
            Near(new Vector3(-16f, 853f, 780f), Scout);
            Host.Do("key F10");
            // F10 stacks a second copy, seed 1002, at the logged offset, and F11 moves the scout
            // to it.
            Assert.Contains("[Lab] Mesa seed 1002 stacked offset (-5.30, 284.70, 258.50)", Host.Log);
            Host.Do("key F11");
            Near(new Vector3(-20f, 853f, 780f), Scout);

            Host.Do("scene Airport");
            Route("Tropics:7;Alpine:2");
            // In a live seamless route, F12 and F8 move the scout to points on the stages, and F7
            // logs each stage's seed, whether it is generated, whether its ids were applied, and
            // whether it was instantiated.
            Host.Play("kiosk", "wait 1", "key F12");
            Near(new Vector3(5f, 283f, 260f), Scout);
            Host.Do("key F8");
            Near(new Vector3(-10.7f, 568.3f, 521.5f), Scout);
            Host.Do("key F7");
            Assert.Contains("stage0 Tropics seed=7 gen=True ids=True inst=True", Host.Log);
        }

        [Fact]
        public void OnlyShoreFirstAndTheClimbingBiomesAreSupported()
        {
            // Shore is accepted only as the first stage.
            Assert.True(SeamlessCatalog.Supports(RouteBiome.Shore, true));
            Assert.False(SeamlessCatalog.Supports(RouteBiome.Shore, false));
            foreach (var b in new[] { RouteBiome.Kiln, RouteBiome.Citadel, RouteBiome.Peak })
                Assert.False(SeamlessCatalog.Supports(b, true));
            Assert.True(SeamlessCatalog.Supports(RouteBiome.Gloom, false));
            // A route qualifies only if it is not empty, every stage is supported, and Shore
            // appears only at the start.
            Assert.True(SeamlessSupported(Parse("Shore;Roots;Mesa;Gloom;Tropics")));
            Assert.False(SeamlessSupported(Parse("Tropics;Shore")));
            Assert.False(SeamlessSupported(Parse("Mesa;Peak")));
            Assert.False(SeamlessSupported(Parse("")));
        }

        /// <summary>
        /// Builds a bare stage with the given number of PhotonView children and a Mesa template,
        /// without generating anything.
        /// </summary>
        private static SeamlessStage Stage(int index, int views)
        {
            var root = new GameObject("Stage" + index);
            for (int i = 0; i < views; i++) new GameObject("View" + i, typeof(PhotonView)).transform.SetParent(root.transform);
            return new SeamlessStage { Index = index, Root = root, Tpl = new BiomeTemplate { Biome = RouteBiome.Mesa } };
        }

        /// <summary>
        /// Creates a live view that already holds the id, so allocation and pairing must treat it
        /// as taken.
        /// </summary>
        private static void Held(int id) => new GameObject("Held", typeof(PhotonView)).GetComponent<PhotonView>().ViewID = id;

        [Fact]
        public void AllocatedIdsSkipLiveOnesAndEveryThousand()
        {
            SeamlessStage.ResetIdCounter();
            Held(900002);
            // Allocation starts at 900001 after the reset and skips 900002, which is still held by
            // a live view.
            Assert.Equal(new[] { 900001, 900003, 900004 }, Stage(1, 3).AllocateIds());
            // Sets the private counter by reflection to test the thousand boundary without
            // allocating a thousand ids first.
            typeof(SeamlessStage).GetField("_nextReservedId", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                .SetValue(null, 900998);
            // 901000 is a multiple of a thousand and is skipped, so the third id is 901001.
            Assert.Equal(new[] { 900998, 900999, 901001 }, Stage(1, 3).AllocateIds());
        }

        [Fact]
        public void IdsPairByIndexSkippingZerosAndIdsInUse()
        {
            Held(900010);
            var st = Stage(7, 3);
            st.Generated = true;
            // Ids pair with views by position: 900009 is applied, 900010 is already in use, and 0
            // is left alone. Both of those views keep 0, and the fourth host id has no view to go
            // to.
            st.ReceiveIds(new[] { 900009, 900010, 0, 900011 });
            Assert.Equal(new[] { 900009, 0, 0 }, st.Root.GetComponentsInChildren<PhotonView>().Select(v => v.ViewID));
            Assert.True(st.IdsApplied);
            Assert.Contains("host has 4 network objects, we have 3", Host.Log);
            Assert.Contains("Stage 7: 1 network IDs applied.", Host.Log);
        }

        [Fact]
        public void IdsWaitForTheirStageToBeGeneratedOrApplyAtOnce()
        {
            // Stages is static, so it is cleared here and again at the end to keep other tests out
            // of this list.
            SeamlessDirector.ResetAll();
            var early = Stage(0, 2);
            SeamlessDirector.Stages.Add(early);
            // The stage is not generated yet, so the ids are held instead of applied.
            SeamlessDirector.OnIds(0, new[] { 900101, 900102 });
            Assert.Empty(Ids(early));
            var gen = early.Generate(true);
            // The generation iterator is stepped to the end by hand, with no frames in between;
            // the held ids are applied when it completes.
            while (gen.MoveNext()) { }
            Assert.Equal(new[] { 900101, 900102 }, Ids(early));

            var late = Stage(1, 1);
            late.Generated = true;
            SeamlessDirector.Stages.Add(late);
            SeamlessDirector.OnIds(1, new[] { 900103 });
            Assert.Equal(new[] { 900103 }, Ids(late));
            SeamlessDirector.ResetAll();
        }

        [Fact]
        public void TheIslandKeepsTheShoreForAShoreStartAndTheRiderBeforeALaterOne()
        {
            Route("Shore:3;Tropics:7");
            Host.Play("kiosk", "wait 1");
            var map = MapHandler.Instance;
            // A Shore start reuses the island's real beach segment, puts an empty placeholder in
            // segment 1, skips the warp, and leaves the scout near the origin. The island has no
            // child named VOID.
            Assert.True(SeamlessDirector.Stages[0].Existing);
            Assert.Equal("Beach_Segment", map.segments[0].segmentParent.name);
            Assert.Equal("Atlas_EmptySegment1", map.segments[1].segmentParent.name);
            Assert.DoesNotContain("Warping level", Host.Log);
            Near(new Vector3(0f, 2f, 0f), Scout);
            Assert.Null(map.transform.Find("VOID"));

            Host.Fresh();
            Route("Gloom:3;Mesa:1");
            Host.Play("kiosk", "wait 1");
            map = MapHandler.Instance;
            // Counts the real biomes left on the island, leaving out the template holder and
            // anything named Atlas_.
            var live = Object.FindObjectsByType<Biome>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                
                .Where(b => !b.transform.IsChildOf(SeamlessCatalog.Holder.transform) && !b.name.StartsWith("Atlas_")).Select(b => b.biomeType).OrderBy(t => t);
            // For a route that starts higher up, only Shore and Alpine stay live. Segment 0
            // becomes an empty climb that keeps the snow campfire, and segment 1 holds the first
            // stage.
            Assert.Equal(new[] { Biome.BiomeType.Shore, Biome.BiomeType.Alpine }, live);
            Assert.Equal("Atlas_EmptyClimb", map.segments[0].segmentParent.name);
            Assert.Equal("Snow_Campfire", map.segments[0].segmentCampfire.name);
            Assert.Equal(Biome.BiomeType.Swamp, map.segments[1].biome);
            Assert.False(SeamlessDirector.Stages[0].Staged);
            Near(new Vector3(-20f, 850f, 780f), Scout, 3f);
        }
    }
}
