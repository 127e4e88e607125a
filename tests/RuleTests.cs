/*
 * Tests for the route rules and the level catalog they rest on. RouteSpecRules covers parsing and
 * formatting route strings, cutting what follows a Peak, the fixed all-biomes list, which specs
 * each mode yields, resolving seeds to levels and segments, counting loads, and serializing
 * resolved plans. LevelCatalogRules checks biome lookup against the baked biome ids, stepping
 * through a biome's levels, and level descriptions. Both classes reset the host in their
 * constructors, so config values set in one fact never reach the next. Random draws are made
 * repeatable by passing seeded System.Random instances into Resolve.
 */
using System;
using System.Linq;
using PeakAtlas;
using Xunit;
using static PeakAtlas.RouteSpec;

namespace RoutePlannerTests
{
    public class RouteSpecRules
    {
        /// <summary>
        /// xUnit builds a new instance for every fact, so this reset runs before each test and
        /// clears config and log left by the last one.
        /// </summary>
        public RouteSpecRules() => Host.Fresh();

        [Fact]
        public void ParseSkipsUnknownBiomesAndReadsBadSeedsAsRandom()
        {
            // Traced entry by entry: names are trimmed and matched without case, the empty entry
            // is skipped, Bogus is dropped with a log line, a negative or non-numeric seed becomes
            // R, a field after the seed is ignored, and a bare name is random. Parse itself keeps
            // entries after Peak.
            var specs = Parse(" shore:R;Alpine: 3 ;;Bogus:1;Peak:-2;mesa:x;Roots:4:9;Gloom");
            Assert.Equal("Shore:R;Alpine:3;Peak:R;Mesa:R;Roots:4;Gloom:R", Format(specs));
            Assert.Contains("Unknown biome 'Bogus'", Host.Log);
            // Whitespace alone parses to an empty list rather than to one bad entry.
            Assert.Empty(Parse("  "));
        }

        [Fact]
        public void SanitizeKeepsPeakAndDropsOnlyWhatFollowsIt()
        {
            // Everything before the first Peak stays, and that Peak keeps its fixed seed 2. The
            // Alpine and the second Peak that follow it are both removed.
            Assert.Equal("Shore:R;Peak:2", Format(Sanitize(Parse("Shore:R;Peak:2;Alpine:1;Peak:R"))));
            // A Peak parsed without a seed survives sanitizing and formats as R.
            Assert.Equal("Shore:R;Peak:R", Format(Sanitize(Parse("Shore;Peak"))));
        }

        [Fact]
        public void AllBiomesStagesKeepTheFixedOrderAndTheFirstSavedSeed()
        {
            // Input order is ignored. For a repeated biome the first seed wins (7, not 9), unknown
            // names drop out, and unlisted biomes get -1, which is how the list marks random.
            var list = AllBiomesStages("Peak:4;Shore:7;Shore:9;Nope:1");
            Assert.Equal(AllBiomesOrder, list.Select(s => s.Biome));
            Assert.Equal(7, list[0].Seed);
            // Index 9 is the Peak, the last of the ten biomes in AllBiomesOrder.
            Assert.Equal(4, list[9].Seed);
            Assert.All(list.Skip(1).Take(8), s => Assert.Equal(-1, s.Seed));
        }

        [Fact]
        public void CurrentSpecsFollowTheMode()
        {
            Plugin.CustomRoute.Value = "Tropics:1;Peak:R;Mesa:2";
            // With the mode left at its reset value, the custom route is not read at all.
            Assert.Empty(CurrentSpecs());
            Plugin.Mode.Value = RouteMode.Custom;
            // Custom mode parses and sanitizes the route, so Mesa after the Peak is gone.
            Assert.Equal("Tropics:1;Peak:R", Format(CurrentSpecs()));
            Plugin.Mode.Value = RouteMode.AllBiomes;
            // AllBiomes mode yields its ten stages no matter what the custom route holds.
            Assert.Equal(10, CurrentSpecs().Count);
        }

        [Fact]
        public void ResolveWrapsFixedSeedsAndWarnsWhenTheLevelLacksTheBiome()
        {
            int n = LevelCatalog.LevelCount;
            int noRoots = LevelCatalog.LevelsWith(RouteBiome.Tropics)[0];
            // The fixed seed n + noRoots is past the last level and wraps back to noRoots. That
            // level lacks Roots, yet the stage still uses it; only a warning is logged.
            var stage = Resolve(Parse($"Roots:{n + noRoots}"), new Random(1)).Single();
            Assert.Equal(noRoots, stage.Level);
            Assert.Equal(1, stage.Segment);
            Assert.Contains($"Seed {noRoots} does not contain Roots", Host.Log);
        }

        [Fact]
        public void ResolveContinuesOnThePreviousLevelOnlyWithFewestLoadsAndARisingSegment()
        {
            // This picks a level that has both Tropics and Alpine, so an Alpine stage can continue
            // on it without a new load.
            int level = LevelCatalog.LevelsWith(RouteBiome.Tropics).First(l => LevelCatalog.HasBiome(l, RouteBiome.Alpine));
            Plugin.PreferLoadedBundles.Value = false;
            // With bundle preference off, the random Alpine stage resolves to the Tropics stage's
            // level, because its segment rises after Tropics.
            Assert.Equal(level, Resolve(Parse($"Tropics:{level};Alpine:R"), new Random(3))[1].Level);
            for (int seed = 0; seed < 20; seed++)
            {
                // Same segment: drawn anew, and never the level just played.
                var sameSegment = Resolve(Parse($"Tropics:{level};Roots:R"), new Random(seed))[1];
                Assert.NotEqual(level, sameSegment.Level);
                Assert.True(LevelCatalog.HasBiome(sameSegment.Level, RouteBiome.Roots));
            }
            // Once MinimizeLoads is off, continuing on the same level is no longer chosen, for any
            // of the twenty seeds.
            Plugin.MinimizeLoads.Value = false;
            for (int seed = 0; seed < 20; seed++)
                Assert.NotEqual(level, Resolve(Parse($"Tropics:{level};Alpine:R"), new Random(seed))[1].Level);
        }

        [Fact]
        public void EstimateLoadsCountsEveryLevelChange()
        {
            // Random stages with rising segments all share the first level, so the whole route
            // costs one load.
            Assert.Equal(1, EstimateLoads(Parse("Shore;Tropics;Alpine;Caldera")));
            // The first level counts as a load; Tropics stays on level 2 and Alpine moving to 3
            // adds the second.
            Assert.Equal(2, EstimateLoads(Parse("Shore:2;Tropics:2;Alpine:3")));
            // Tropics after Alpine does not rise in segment, so it needs a second level.
            Assert.Equal(2, EstimateLoads(Parse("Alpine;Tropics")));
            Plugin.MinimizeLoads.Value = false;
            // Without MinimizeLoads every stage is counted as its own level change.
            Assert.Equal(3, EstimateLoads(Parse("Shore;Tropics;Alpine")));
        }

        [Fact]
        public void SerializedPlansReadBackAndMalformedPartsAreSkippedOrThrow()
        {
            var plan = Resolve(Parse("Shore:1;Mesa:2;Peak:3"), new Random(5));
            // A resolved plan survives a round trip through its text form unchanged.
            Assert.Equal(plan, Deserialize(Serialize(plan)));
            // Each stage is three comma-separated numbers. The two-field part and the trailing
            // empty part are skipped, not rejected.
            Assert.Equal("4,7,2", Serialize(Deserialize("4,7,2;1,2;")));
            // A non-numeric field is not skipped; it throws FormatException.
            Assert.Throws<FormatException>(() => Deserialize("x,1,2"));
        }
    }

    public class LevelCatalogRules
    {
        public LevelCatalogRules() => Host.Fresh();

        [Fact]
        public void BiomesFollowTheLevelsSlotLetters()
        {
            // Each level's biome id string is checked character by character: position 1 decides
            // Roots, 2 decides Mesa, and 3 decides Kiln or Gloom. Every level has a Peak.
            for (int level = 0; level < LevelCatalog.LevelCount; level++)
            {
                string id = MapBaker.Instance.GetBiomeID(level);
                Assert.Equal(id[1] == 'R', LevelCatalog.HasBiome(level, RouteBiome.Roots));
                Assert.Equal(id[2] == 'M', LevelCatalog.HasBiome(level, RouteBiome.Mesa));
                Assert.Equal(id[3] == 'V', LevelCatalog.HasBiome(level, RouteBiome.Kiln));
                Assert.Equal(id[3] == 'S', LevelCatalog.HasBiome(level, RouteBiome.Gloom));
                Assert.True(LevelCatalog.HasBiome(level, RouteBiome.Peak));
            }
            // Levels outside 0 to LevelCount - 1 report no biome at all instead of throwing.
            Assert.False(LevelCatalog.HasBiome(-1, RouteBiome.Shore));
            Assert.False(LevelCatalog.HasBiome(LevelCatalog.LevelCount, RouteBiome.Shore));
            // Clearing the returned list leaves the catalog intact, as the next call shows.
            LevelCatalog.LevelsWith(RouteBiome.Mesa).Clear();
            Assert.NotEmpty(LevelCatalog.LevelsWith(RouteBiome.Mesa));
        }

        [Fact]
        public void StepMovesThroughTheBiomesLevelsAndStopsAtTheEnds()
        {
            var mesa = LevelCatalog.LevelsWith(RouteBiome.Mesa);
            // -1 as the start means from outside the list: forward gives the first level, backward
            // the last.
            Assert.Equal(mesa[0], LevelCatalog.Step(RouteBiome.Mesa, -1, +1));
            Assert.Equal(mesa[^1], LevelCatalog.Step(RouteBiome.Mesa, -1, -1));
            Assert.Equal(mesa[2], LevelCatalog.Step(RouteBiome.Mesa, mesa[1], +1));
            Assert.Equal(mesa[0], LevelCatalog.Step(RouteBiome.Mesa, mesa[1], -1));
            // Stepping past either end returns -1, not a wrapped level.
            Assert.Equal(-1, LevelCatalog.Step(RouteBiome.Mesa, mesa[^1], +1));
            Assert.Equal(-1, LevelCatalog.Step(RouteBiome.Mesa, mesa[0], -1));
            // A level without the biome steps to its neighbours on either side.
            int gap = Enumerable.Range(0, mesa.Count - 1).First(k => mesa[k + 1] - mesa[k] > 1);
            // gap is the first index where two Mesa levels are not adjacent, so mesa[gap] + 1
            // lacks Mesa and has Mesa levels on both sides.
            Assert.Equal(mesa[gap + 1], LevelCatalog.Step(RouteBiome.Mesa, mesa[gap] + 1, +1));
            Assert.Equal(mesa[gap], LevelCatalog.Step(RouteBiome.Mesa, mesa[gap] + 1, -1));
        }

        [Fact]
        public void DescribeNamesTheLevelsBiomesAndVariants()
        {
            // Descriptions list the level's biomes from bottom to top and name a variant in
            // parentheses when one applies.
            Assert.Equal("Shore > Tropics > Alpine (Windy) > Caldera > Kiln > Peak", LevelCatalog.Describe(0));
            Assert.Equal("Shore > Roots > Mesa > Gloom > Citadel > Peak", LevelCatalog.Describe(1));
            // An out-of-range level describes as the empty string.
            Assert.Equal("", LevelCatalog.Describe(LevelCatalog.LevelCount));
            // Only scene names of the form Level_ plus a number map to a level; any other scene
            // gives -1.
            Assert.Equal(12, LevelCatalog.LevelFromScene("Level_12"));
            Assert.Equal(-1, LevelCatalog.LevelFromScene("Airport"));
        }
    }
}
