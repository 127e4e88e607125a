using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

//
// What PEAK's level index means, read from the game itself.
//
// The names below are PEAK's own. They come from MapBaker: the biome id saved
// for each level, or else the biome types in MapBaker.selectedBiomes. Adding a
// biome or a level to the game needs no change here.
//
namespace PeakAtlas
{
    /// <summary>
    /// Static index of PEAK levels, read lazily from MapBaker. Every member that reads the arrays
    /// calls EnsureLoaded first, except SceneName and the private helpers, which callers reach only
    /// after loading.
    /// </summary>
    public static class LevelCatalog
    {
        /// <summary>
        /// One uppercase biome id per level, indexed by level number. It stays empty until MapBaker
        /// has scene paths.
        /// </summary>
        private static string[] _ids = Array.Empty<string>();

        // Level indices by biome, in level order.
        private static readonly Dictionary<RouteBiome, List<int>> _byBiome =
            new Dictionary<RouteBiome, List<int>>();

        public static int LevelCount { get { EnsureLoaded(); return _ids.Length; } }

        /// <summary>
        /// Set only after a complete read, so an early return leaves it false and the next call
        /// tries again.
        /// </summary>
        private static bool _loaded;

        private static bool _haveBiomeData;

        // false when no level has a full biome id.
        public static bool HaveBiomeData { get { EnsureLoaded(); return _haveBiomeData; } }

        // ===== reading the game =====
        //
        // EnsureLoaded reads the game's arrays once; while MapBaker is not
        // available it tries again on the next call. Without biome data every
        // level counts as having every biome, rather than guessing.

        public static void EnsureLoaded()
        {
            if (_loaded) return;

            MapBaker mb = null;
            try
            {
                mb = MapBaker.Instance;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("MapBaker unavailable: " + e.Message);
                return;
            }

            // No scene paths yet: return without marking loaded, so the next call retries.
            if (mb == null || mb.ScenePaths == null || mb.ScenePaths.Length == 0) return;

            var n = mb.ScenePaths.Length;
            _ids = new string[n];
            // Allocated with _ids so both arrays share length n. Variant indexes this one by
            // level.
            _variants = new string[n][];

            for (int i = 0; i < n; i++)
            {
                // Prefer the biome id MapBaker saved for the level; fall back
                // to the first letters of the selected biome types.
                var id = "";
                if (mb.BiomeIDs != null && mb.BiomeIDs.Count > 0)
                    id = mb.GetBiomeID(i) ?? "";

                var selected = (mb.selectedBiomes != null && i < mb.selectedBiomes.Count)
                    ? mb.selectedBiomes[i] : null;
                // Fallback id: the first letter of each biome type's name, uppercased, one letter
                // per slot.
                if (id.Length == 0 && selected?.biomeTypes != null)
                    id = new string(
                        selected.biomeTypes.Select(b => char.ToUpperInvariant(b.ToString()[0]))
                        .ToArray());

                // Uppercased so Slot's comparisons with capital letters hold whichever source
                // produced the id.
                _ids[i] = id.ToUpperInvariant();
                _variants[i] = (selected != null ? selected.variantNames?.ToArray() : null)
                               ?? Array.Empty<string>();
            }

            // Biome data is there when some level has all four slots.
            _haveBiomeData = _ids.Any(s => s.Length >= 4);

            _byBiome.Clear();
            // Range walks levels in ascending order, so every list is sorted. HasBiome and Step
            // rely on that for BinarySearch.
            foreach (RouteBiome b in Enum.GetValues(typeof(RouteBiome)))
                _byBiome[b] = Enumerable.Range(0, n)
                    .Where(l => ComputeHas(l, b)).ToList();

            // Set last, after the lists are built.
            _loaded = true;

            Plugin.Log.LogInfo(string.Format(
                "Level catalog: {0} levels, biome data {1}. {2}",
                n, _haveBiomeData ? "found" : "missing",
                string.Join(" ", _byBiome.Select(
                    kv => kv.Key + "=" + kv.Value.Count))));
        }

        // The letter a level has in a slot ('V', 'R', and so on), or '?' when
        // its id is shorter.
        private static char Slot(int level, int slot)
        {
            var id = _ids[level];
            return slot < id.Length ? id[slot] : '?';
        }

        /// <summary>
        /// Slot 1 is T or R, slot 2 is A or M, slot 3 is V or S. Caldera and Kiln share 'V', and
        /// Gloom and Citadel share 'S'. Any other RouteBiome value, or a run without biome data,
        /// matches every level.
        /// </summary>
        private static bool ComputeHas(int level, RouteBiome b)
        {
            if (!_haveBiomeData) return true;

            switch (b)
            {
                case RouteBiome.Tropics: return Slot(level, 1) == 'T';
                case RouteBiome.Roots:   return Slot(level, 1) == 'R';
                case RouteBiome.Alpine:  return Slot(level, 2) == 'A';
                case RouteBiome.Mesa:    return Slot(level, 2) == 'M';
                case RouteBiome.Caldera:
                case RouteBiome.Kiln:    return Slot(level, 3) == 'V';
                case RouteBiome.Gloom:
                case RouteBiome.Citadel: return Slot(level, 3) == 'S';
                default:                 return true;
            }
        }

        public static bool HasBiome(int level, RouteBiome b)
        {
            EnsureLoaded();
            // Out-of-range levels are false even when biome data is missing.
            if (level < 0 || level >= _ids.Length) return false;

            List<int> set;
            if (!_byBiome.TryGetValue(b, out set)) return true;
            return set.BinarySearch(level) >= 0;
        }

        // Every level of a biome, in index order.
        public static List<int> LevelsWith(RouteBiome b)
        {
            EnsureLoaded();
            List<int> list;
            if (!_byBiome.TryGetValue(b, out list)) return new List<int>();
            // A copy, so callers cannot change the cached list.
            return new List<int>(list);
        }

        // The next level with a biome from here: dir +1 for levels ahead,
        // -1 for ones already behind, -1 when there is none. With no current
        // level, the first (dir +1) or the last one.
        public static int Step(RouteBiome b, int current, int dir)
        {
            var list = LevelsWith(b);
            if (list.Count == 0) return -1;

            if (current < 0)
                return dir > 0 ? list[0] : list[list.Count - 1];

            // With list [2, 5, 9] and current 5 (found at 1), dir +1 gives 9 and dir -1 gives 2.
            // The current level itself is never returned.
            int at = list.BinarySearch(current);
            // Not found gives the insertion point. For current 6 it is 2: dir +1 uses at 1 and
            // returns 9, dir -1 uses at 2 and returns 5. For current 10 it is 3: dir +1 returns
            // -1, dir -1 returns 9. The step taken is dir itself, so dir 2 skips a level.
            if (at < 0)
                at = ~at - (dir > 0 ? 1 : 0);

            int next = at + dir;
            if (next < 0 || next >= list.Count) return -1;
            return list[next];
        }

        // ===== scene names =====

        // The level's scene name in PEAK.
        public static string SceneName(int level)
        {
            // Needs MapBaker.Instance present, and does not check the level against the catalog.
            return MapBaker.Instance.GetLevel(level);
        }

        /// <summary>
        /// "Level_12" gives 12. A name with no underscore, or one ending in anything but an
        /// integer, gives -1. NumberStyles.Integer accepts a sign, so "Level_-3" gives -3, and
        /// callers still need a range check.
        /// </summary>
        public static int LevelFromScene(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName)) return -1;
            // The level number is everything after the last underscore.
            int i = sceneName.LastIndexOf('_');
            int level;
            if (i < 0 || !int.TryParse(
                    sceneName.Substring(i + 1), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out level))
                return -1;
            return level;
        }

        // A slot's variant name, or "" for the default (null, "Default",
        // "None" or "NoVariant").

        private static string[][] _variants = Array.Empty<string[]>();

        /// <summary>
        /// Expects a loaded catalog and a level in range. Describe checks both before calling.
        /// </summary>
        private static string Variant(int level, int slot)
        {
            var names = _variants[level];
            if (slot >= names.Length) return "";
            // Trims, strips leading dashes, then trims again, so " - Default" compares as
            // "Default".
            var n = (names[slot] ?? "").Trim().TrimStart('-').Trim();
            if (n == "Default" || n == "None" || n == "NoVariant") return "";
            return n;
        }

        // A human description of the level's route: "Shore > Tropics > Alpine
        // > Caldera > Kiln > Peak", with Roots, Mesa, Gloom and Citadel where the
        // level has them and a slot's variant in brackets.
        public static string Describe(int level)
        {
            // Without biome data this only gives "Level N". A slot 1 letter other than 'R',
            // including '?', reads as Tropics, and the same rule applies to slot 2 and Alpine.
            EnsureLoaded();
            if (level < 0 || level >= _ids.Length) return "";
            if (!_haveBiomeData) return "Level " + level;

            var parts = new List<string>();
            void add(string name, int slot, string extra = null)
            {
                var v = Variant(level, slot);
                var extras = new List<string>();
                if (v.Length > 0) extras.Add(v);
                if (!string.IsNullOrEmpty(extra)) extras.Add(extra);
                parts.Add(extras.Count > 0
                    ? name + " (" + string.Join(", ", extras) + ")"
                    : name);
            }

            add("Shore", 0);
            add(Slot(level, 1) == 'R' ? "Roots" : "Tropics", 1);
            add(Slot(level, 2) == 'M' ? "Mesa" : "Alpine", 2);
            // Citadel, Kiln and Peak are added without a slot, so they never show a variant.
            // Letters ?,R,M,S give "Shore > Roots > Mesa > Gloom > Citadel > Peak".
            if (Slot(level, 3) == 'S')
            {
                add("Gloom", 3);
                parts.Add("Citadel");
            }
            else
            {
                add("Caldera", 3);
                parts.Add("Kiln");
            }
            parts.Add("Peak");

            return string.Join(" > ", parts);
        }
    }
}
