// Stand-in for the game's level table (the baked list of level scenes and their biomes) and its
// map bundle service (levels are shipped in bundles of a few levels each).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class BiomeResult
{
    public List<Biome.BiomeType> biomeTypes = new List<Biome.BiomeType>();
    public List<string> variantNames = new List<string>();
}

public class MapBaker : Object
{
    // One id per level: slot 0 Shore, slot 1 Tropics/Roots, slot 2 Alpine/Mesa, slot 3 Volcano/Swamp.
    private static readonly string[] Table =
    {
        "STAV", "SRMS", "STMV", "SRAS", "STAS", "SRMV",
        "STMS", "SRAV", "STAV", "SRMS", "STMV", "SRAS"
    };

    private static MapBaker _instance;

    public static MapBaker Instance
    {
        get
        {
            if (_instance == null) _instance = new MapBaker { name = "MapBaker" };
            return _instance;
        }
    }

    public string[] ScenePaths;
    public List<string> BiomeIDs;
    public List<BiomeResult> selectedBiomes;

    public MapBaker()
    {
        ScenePaths = Enumerable.Range(0, Table.Length).Select(i => "Assets/Scenes/Level_" + i + ".unity").ToArray();
        BiomeIDs = Table.ToList();
        selectedBiomes = Table.Select((id, i) => new BiomeResult
        {
            biomeTypes = id.Select((c, slot) => TypeOf(c, slot)).ToList(),
            variantNames = new List<string> { "Default", "Default", i % 3 == 0 ? "Windy" : "Default", "Default" }
        }).ToList();
    }

    public static Biome.BiomeType TypeOf(char letter, int slot)
    {
        switch (letter)
        {
            case 'T': return Biome.BiomeType.Tropics;
            case 'R': return Biome.BiomeType.Roots;
            case 'A': return Biome.BiomeType.Alpine;
            case 'M': return Biome.BiomeType.Mesa;
            case 'V': return Biome.BiomeType.Volcano;
            default: return slot == 0 ? Biome.BiomeType.Shore : Biome.BiomeType.Swamp;
        }
    }

    public string GetBiomeID(int level) => level >= 0 && level < BiomeIDs.Count ? BiomeIDs[level] : null;

    public string GetLevel(int level) => "Level_" + level;
}

public class MapBundleService
{
    private const int LevelsPerBundle = 4;
    private const float LoadSeconds = 3f;

    private class MapBundle
    {
        private int m_minLevelIndex;
        private int m_maxLevelIndex;
        private bool m_loaded;
        private bool m_loading;

        public MapBundle(int min, int max)
        {
            m_minLevelIndex = min;
            m_maxLevelIndex = max;
        }

        public bool Has(int level) => level >= m_minLevelIndex && level <= m_maxLevelIndex;
        public bool Loaded => m_loaded;
        public bool Loading => m_loading;
        public string Range => m_minLevelIndex + "-" + m_maxLevelIndex;

        public void LoadNow() => m_loaded = true;

        public IEnumerator LoadOverTime()
        {
            if (m_loaded || m_loading) yield break;
            m_loading = true;
            yield return new WaitForSeconds(LoadSeconds);
            m_loading = false;
            if (m_loaded) yield break;
            m_loaded = true;
            Debug.Log($"Map bundle {Range} loaded.");
        }
    }

    private List<MapBundle> m_bundles = new List<MapBundle>();

    public MapBundleService()
    {
        int n = MapBaker.Instance.ScenePaths.Length;
        for (int min = 0; min < n; min += LevelsPerBundle)
            m_bundles.Add(new MapBundle(min, Mathf.Min(min + LevelsPerBundle, n) - 1));
    }

    private MapBundle Of(int level) => m_bundles.FirstOrDefault(b => b.Has(level));

    public bool IsLoading(int level) => Of(level)?.Loading ?? false;

    public void LoadBundlesNearestIndex(int level, bool unloadOthers)
    {
        var b = Of(level);
        if (b != null) LoadingScreenHandler.Instance.StartCoroutine(b.LoadOverTime());
    }

    // The level being played is loaded by the loading screen.
    internal void MarkPlayed(int level) => Of(level)?.LoadNow();

    internal string Describe()
    {
        var busy = m_bundles.Where(b => b.Loaded || b.Loading).Select(b => b.Range + (b.Loaded ? " loaded" : " loading"));
        return busy.Any() ? string.Join(", ", busy) : "none loaded";
    }
}
