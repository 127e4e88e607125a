/*
 * Turns a route description into stages and then into concrete level picks. Config text is parsed
 * into StageSpec entries, each a biome plus a fixed seed or random. A Custom route is trimmed so
 * Peak comes last, and Resolve then maps each stage to a LevelCatalog level index, reusing the
 * previous level or preferring loaded bundles as Plugin settings allow. The seamless path checks
 * SeamlessCatalog and draws plain random numbers instead. Resolved stages round-trip through a
 * compact string for persistence, and settings are read on each call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;

namespace PeakAtlas
{
    public static class RouteSpec
    {
        /// <summary>
        /// Lists every biome of AllBiomesOrder, in the same order, with a random seed, in the
        /// format Parse reads.
        /// </summary>
        public const string DefaultAllBiomes =
            "Shore:R;Tropics:R;Roots:R;Alpine:R;Mesa:R;Caldera:R;Kiln:R;Gloom:R;Citadel:R;Peak:R";

        /// <summary>
        /// Fixes the stage order for AllBiomesStages, whatever order the saved seed string uses.
        /// </summary>
        public static readonly RouteBiome[] AllBiomesOrder = new[]
        {
            RouteBiome.Shore, RouteBiome.Tropics, RouteBiome.Roots, RouteBiome.Alpine, RouteBiome.Mesa,
            RouteBiome.Caldera, RouteBiome.Kiln, RouteBiome.Gloom, RouteBiome.Citadel, RouteBiome.Peak,
        };

        /// <summary>
        /// Biomes that share a number are alternatives for the same part of a climb. Resolve and
        /// EstimateLoads compare these numbers to tell whether a stage moves forward, and Peak and
        /// any unlisted biome fall to 5.
        /// </summary>
        public static int SegmentOf(RouteBiome b) => b switch
        {
            RouteBiome.Shore => 0,
            RouteBiome.Tropics or RouteBiome.Roots => 1,
            RouteBiome.Alpine or RouteBiome.Mesa => 2,
            RouteBiome.Caldera or RouteBiome.Gloom => 3,
            RouteBiome.Kiln or RouteBiome.Citadel => 4,
            _ => 5,
        };

        /// <summary>
        /// Only Kiln and Citadel get a prefix; every other biome shows its enum name in capitals.
        /// </summary>
        public static string Display(RouteBiome b) => b switch
        {
            RouteBiome.Kiln => "THE KILN",
            RouteBiome.Citadel => "THE CITADEL",
            _ => b.ToString().ToUpperInvariant(),
        };

        /// <summary>
        /// Both alternatives of a segment lead to the same next biome, for example Tropics and
        /// Roots both lead to Alpine. Kiln, Citadel, Peak and any unlisted biome lead to Peak.
        /// </summary>
        public static RouteBiome NaturalNext(RouteBiome b) => b switch
        {
            RouteBiome.Shore => RouteBiome.Tropics,
            RouteBiome.Tropics or RouteBiome.Roots => RouteBiome.Alpine,
            RouteBiome.Alpine or RouteBiome.Mesa => RouteBiome.Caldera,
            RouteBiome.Caldera => RouteBiome.Kiln,
            RouteBiome.Gloom => RouteBiome.Citadel,
            _ => RouteBiome.Peak,
        };

        // "Biome" or "Biome:Seed" (R or any non-number = random), ';'-separated; blanks skipped
        public static List<StageSpec> Parse(string text)
        {
            var list = new List<StageSpec>();
            if (string.IsNullOrWhiteSpace(text)) return list;

            foreach (string raw in text.Split(';'))
            {
                string t = raw.Trim();
                if (t.Length == 0) continue;

                string[] parts = t.Split(':');
                // Matching ignores case. Enum.TryParse also accepts a numeric string such as "3"
                // as the enum value with that number; a number with no biome is skipped.
                if (!Enum.TryParse(parts[0].Trim(), true, out RouteBiome biome) || !Enum.IsDefined(typeof(RouteBiome), biome))
                {
                    Plugin.Log?.LogWarning($"Unknown biome '{parts[0]}' in route, skipped.");
                    continue;
                }

                int seed = StageSpec.Random;
                if (parts.Length > 1)
                {
                    string s = parts[1].Trim();
                    // "Alpine:42" gives seed 42, while "Alpine:-3", "Alpine:x" and "Alpine:R" stay
                    // random. Any third field, as in "Alpine:1:2", is ignored.
                    if (!s.Equals("R", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) && v >= 0)
                        seed = v;
                }
                list.Add(new StageSpec(biome, seed));
            }
            return list;
        }

        /// <summary>
        /// Writes what Parse reads back: the enum name, then the seed, or R for a negative seed.
        /// </summary>
        public static string Format(IEnumerable<StageSpec> stages) => string.Join(";",
            stages.Select(s => s.Biome + ":" + (s.Seed < 0 ? "R" : s.Seed.ToString(CultureInfo.InvariantCulture))));

        /// <summary>
        /// Seeds are looked up by biome, so saved order does not matter and the first saved entry
        /// for a biome wins. For example "Mesa:7;Mesa:9" gives Mesa seed 7 and leaves every other
        /// biome random.
        /// </summary>
        public static List<StageSpec> AllBiomesStages(string savedSeeds)
        {
            List<StageSpec> saved = Parse(savedSeeds);
            var list = new List<StageSpec>();
            foreach (RouteBiome b in AllBiomesOrder)
            {
                StageSpec match = saved.FirstOrDefault(s => s.Biome == b);
                list.Add(new StageSpec(b, match != null ? match.Seed : StageSpec.Random));
            }
            return list;
        }

        /// <summary>
        /// Only Custom routes are sanitized, since AllBiomesOrder already ends with Peak. Any other
        /// mode yields an empty route.
        /// </summary>
        public static List<StageSpec> CurrentSpecs()
        {
            switch (Plugin.Mode.Value)
            {
                case RouteMode.Custom:
                    return Sanitize(Parse(Plugin.CustomRoute.Value));
                case RouteMode.AllBiomes:
                    return AllBiomesStages(Plugin.AllBiomesSeeds.Value);
                default:
                    return new List<StageSpec>();
            }
        }

        // Peak ends a climb, so only the last stage may be Peak; anything after it is dropped
        public static List<StageSpec> Sanitize(List<StageSpec> specs)
        {
            // FindIndex returns the first Peak. For example [Shore, Peak, Alpine] gives p = 1,
            // which is below 2, so Take(2) keeps [Shore, Peak].
            int p = specs.FindIndex(s => s.Biome == RouteBiome.Peak);
            if (p >= 0 && p < specs.Count - 1)
            {
                Plugin.Log?.LogWarning("Peak can only be the final stage; stages after it were dropped.");
                specs = specs.Take(p + 1).ToList();
            }
            return specs;
        }

        public static List<ResolvedStage> Resolve(List<StageSpec> specs, Random rng)
        {
            var list = new List<ResolvedStage>();
            int total = LevelCatalog.LevelCount;
            // With no known levels there is nothing to map to, so the result is empty.
            if (total <= 0) return list;

            int prevLevel = -1;
            int prevSeg = -1;
            foreach (StageSpec spec in specs)
            {
                int seg = SegmentOf(spec.Biome);
                int level;

                if (spec.Seed >= 0)
                {
                    // The modulo wraps a fixed seed into range: with 8 levels, seed 19 becomes
                    // level 3. It is kept even when the warning fires.
                    level = spec.Seed % total;
                    if (!LevelCatalog.HasBiome(level, spec.Biome))
                        Plugin.Log.LogWarning($"Seed {level} does not contain {spec.Biome}; that segment will show the level's own biome.");
                }
                else if (Plugin.MinimizeLoads.Value && prevLevel >= 0 && seg > prevSeg && LevelCatalog.HasBiome(prevLevel, spec.Biome))
                {
                    // The previous level is reused only when moving to a higher segment and that
                    // level contains the biome. Two alternatives of one segment, such as Tropics
                    // then Roots, therefore always take the random or seeded path.
                    level = prevLevel;
                }
                else
                {
                    level = PickRandomLevel(spec.Biome, prevLevel, rng);
                }

                list.Add(new ResolvedStage { Biome = spec.Biome, Level = level, Segment = seg });
                // Fixed-seed stages also update prevLevel, so the next stage can reuse their
                // level.
                prevLevel = level;
                prevSeg = seg;
            }
            return list;
        }

        static int PickRandomLevel(RouteBiome biome, int prevLevel, Random rng)
        {
            List<int> levels = LevelCatalog.LevelsWith(biome);
            // If the catalog lists no level for the biome, any level is a candidate.
            if (levels.Count == 0)
                levels = Enumerable.Range(0, LevelCatalog.LevelCount).ToList();
            // The previous level is removed only when another candidate remains, so a single
            // candidate can repeat.
            if (levels.Count > 1) levels.Remove(prevLevel);

            // Prefer bundles that are already in memory to avoid extra loads
            if (Plugin.PreferLoadedBundles.Value)
            {
                List<int> warm = levels
                    .Where(l => BundleHelper.IsBundleLoaded(l) || (prevLevel >= 0 && BundleHelper.SameBundle(l, prevLevel)))
                    .ToList();
                // The warm subset replaces the list only if it is non-empty; otherwise the full
                // list stays.
                if (warm.Count > 0) levels = warm;
            }
            return levels[rng.Next(levels.Count)];
        }

        /// <summary>
        /// Returns true only for a non-empty route whose every stage is supported. The flag passed
        /// as i == 0 marks the first stage.
        /// </summary>
        public static bool SeamlessSupported(List<StageSpec> specs) =>
            specs.Count > 0 && specs.Select((s, i) => SeamlessCatalog.Supports(s.Biome, i == 0)).All(ok => ok);

        /// <summary>
        /// Here Level holds the seed itself or a random number from 0 to 99999, not a catalog
        /// index, and it is not wrapped by the level count.
        /// </summary>
        public static List<ResolvedStage> ResolveSeamless(List<StageSpec> specs, Random rng) =>
            specs.Select(s => new ResolvedStage
            {
                Biome = s.Biome,
                Level = s.Seed >= 0 ? s.Seed : rng.Next(0, 100000),
                Segment = SegmentOf(s.Biome),
            }).ToList();

        // Estimated number of level loads for the route
        public static int EstimateLoads(List<StageSpec> specs)
        {
            int loads = 0;
            for (int i = 0; i < specs.Count; i++)
            {
                if (i == 0) { loads++; continue; }
                StageSpec prev = specs[i - 1], cur = specs[i];
                // With MinimizeLoads on, [Shore:R, Tropics:R] counts 1 load. Fixed seeds save a
                // load only for the same seed in a higher segment. Unlike Resolve, the previous
                // level's biomes are not checked, so this is an estimate.
                bool newSegment = SegmentOf(cur.Biome) > SegmentOf(prev.Biome);
                bool reuse;
                if (cur.Seed >= 0) reuse = newSegment && prev.Seed == cur.Seed;
                else reuse = newSegment && Plugin.MinimizeLoads.Value;
                if (!reuse) loads++;
            }
            return loads;
        }

        // ---------- persistence: "biome,level,segment;..." ----------

        public static string Serialize(List<ResolvedStage> stages)
        {
            var sb = new StringBuilder();
            foreach (ResolvedStage s in stages)
            {
                if (sb.Length > 0) sb.Append(';');
                // The biome is written as its numeric enum value, not its name, which is what
                // Deserialize casts back.
                sb.Append((int)s.Biome).Append(',').Append(s.Level).Append(',').Append(s.Segment);
            }
            return sb.ToString();
        }

        public static List<ResolvedStage> Deserialize(string text)
        {
            var list = new List<ResolvedStage>();
            if (string.IsNullOrEmpty(text)) return list;
            foreach (string part in text.Split(';'))
            {
                string[] f = part.Split(',');
                // Parts with fewer than three fields are skipped and extra fields are ignored. A
                // non-numeric field makes int.Parse throw a FormatException.
                if (f.Length < 3) continue;
                list.Add(new ResolvedStage
                {
                    Biome = (RouteBiome)int.Parse(f[0], CultureInfo.InvariantCulture),
                    Level = int.Parse(f[1], CultureInfo.InvariantCulture),
                    Segment = int.Parse(f[2], CultureInfo.InvariantCulture),
                });
            }
            return list;
        }
    }
}
