/*
 * Reads the game's map bundle service by reflection to learn which level-index range each bundle
 * covers and whether it is loaded, and uses that to answer level lookups and to request loads.
 * Ranges rebuilds its list on every call, so IsBundleLoaded, SameBundle and Preload each see the
 * service's current state, while the reflected field handles are cached across calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

//
// Reads MapBundleService's bundle list so the mod can tell whether a level's
// map bundle is already in memory, and asks the game to load one ahead of time.
//
namespace PeakAtlas
{
    public static class BundleHelper
    {
        /// <summary>
        /// Null when the service lookup throws; every caller treats that as having no bundle data.
        /// </summary>
        private static MapBundleService Service
        {
            get
            {
                try { return GameHandler.GetService<MapBundleService>(); }
                catch { return null; }
            }
        }

        private struct Range { public int Min; public int Max; public object Data; }

        private static FieldInfo _bundlesField;
        private static FieldInfo _minField;
        private static FieldInfo _maxField;
        private static FieldInfo _loadedField;

        private static List<Range> Ranges()
        {
            var list = new List<Range>();
            var svc = Service;
            if (svc == null) return list;

            // Only field reads.
            try
            {
                _bundlesField = _bundlesField ?? AccessTools.Field(typeof(MapBundleService), "m_bundles");
                var bundles = _bundlesField?.GetValue(svc) as IEnumerable;
                if (bundles == null) return list;

                foreach (var b in bundles)
                {
                    var t = b.GetType();
                    // These handles are resolved from the first bundle object seen and reused for
                    // every later bundle, so all bundles are read with that one type's fields.
                    _minField = _minField ?? AccessTools.Field(t, "m_minLevelIndex");
                    _maxField = _maxField ?? AccessTools.Field(t, "m_maxLevelIndex");
                    _loadedField = _loadedField ?? AccessTools.Field(t, "m_loaded");

                    list.Add(new Range
                    {
                        Min = (int)_minField.GetValue(b),
                        Max = (int)_maxField.GetValue(b),
                        Data = b
                    });
                }
            }
            catch (Exception e)
            {
                // On failure the ranges gathered before the error are still returned.
                Plugin.Log.LogDebug("Bundle reflection failed: " + e.Message);
            }
            return list;
        }

        public static bool IsBundleLoaded(int level)
        {
            foreach (var r in Ranges())
            {
                // The first range holding the level decides; a level in no range, or with no
                // resolved loaded field, reads as not loaded.
                if (level >= r.Min && level <= r.Max)
                    return _loadedField != null && (bool)_loadedField.GetValue(r.Data);
            }
            return false;
        }

        // true when both levels fall in the same map bundle.
        public static bool SameBundle(int a, int b)
        {
            var ranges = Ranges();
            // With no bundle list, levels are grouped in blocks of 32 by integer division: 31 and
            // 32 differ, while 32 and 63 match.
            if (ranges.Count == 0) return a / 32 == b / 32;
            foreach (var r in ranges)
            {
                bool ha = a >= r.Min && a <= r.Max, hb = b >= r.Min && b <= r.Max;
                // The first range holding either level decides, so with ranges 0-9 and 10-19,
                // levels 3 and 12 give false; two levels in no range also give false.
                if (ha || hb) return ha && hb;
            }
            return false;
        }

        // Ask the game to load a level's bundle, unless it is already loaded
        // or loading.
        public static void Preload(int level)
        {
            var svc = Service;
            if (svc == null || level < 0) return;
            try
            {
                // Skipped when already loaded or when the service reports a load in progress for
                // this level, so repeated calls do not request the same load again.
                if (IsBundleLoaded(level) || svc.IsLoading(level)) return;
                Plugin.Log.LogInfo("Preloading map bundle for seed " + level + ".");
                svc.LoadBundlesNearestIndex(level, false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Bundle preload failed: " + e.Message);
            }
        }
    }
}
