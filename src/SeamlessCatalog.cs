using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Zorro.Core;

namespace PeakAtlas;

/// <summary>
/// One dormant template per biome: a copy of its biome root with every network view id
/// cleared, parented under an inactive holder, plus the paths to its segment, campfire
/// area and anchor.
/// </summary>
internal class BiomeTemplate
{
    /// <summary>
    /// Paths below are relative to the biome root, so they resolve the same way inside Template.
    /// </summary>
    public RouteBiome Biome;
    public Biome.BiomeType Type;
    public int Slot;
    public GameObject Template;
    public string SegmentPath, CampfirePath, AnchorPath;
    /// <summary>Where the climb for this segment is measured from: the campfire itself when it
    /// has one, the anchor transform otherwise.</summary>
    public Vector3 NaturalExit;
    /// <summary>Whether the template really has a campfire in it.</summary>
    public bool HasRealFire;
    public DayNightProfile Profile;
    public string[] DisablePaths = Array.Empty<string>();
}

/// <summary>
/// Slot-indexed arrays hold six entries; capture fills only the ids that exist.
/// </summary>
internal static class SeamlessCatalog
{
    public static readonly Dictionary<RouteBiome, BiomeTemplate> Templates = new();
    /// <summary>Where to land for each slot.</summary>
    public static readonly Vector3[] SlotEntry = new Vector3[6];
    /// <summary>Shared boundary walls stay with whichever building owns the slot, so the same
    /// wall despawns no matter which biome happens to be standing there.</summary>
    public static readonly GameObject[] SlotWallNext = new GameObject[6];
    public static readonly GameObject[] SlotWallPrev = new GameObject[6];
    /// <summary>The group of fog orbs bound to each slot, as found in the fog handler's origins.</summary>
    public static readonly FogSphereOrigin[] SlotFog = new FogSphereOrigin[6];
    public static GameObject Holder;
    /// <summary>
    /// Shallow copy: the array is new, but the segments are shared with the map.
    /// </summary>
    public static MapHandler.MapSegment[] OriginalSegments;
    /// <summary>
    /// True only when at least one template was captured.
    /// </summary>
    public static bool Ready;

    /// <summary>
    /// Private PhotonView field; clearing it beside sceneViewId leaves no ID on the copy.
    /// </summary>
    static readonly FieldInfo ViewIdField = HarmonyLib.AccessTools.Field(typeof(Photon.Pun.PhotonView), "viewIdField");

    /// <summary>
    /// Names are tried in order and the first found wins; biomes without an entry are never
    /// captured.
    /// </summary>
    static readonly Dictionary<RouteBiome, string[]> SegmentNames = new()
    {
        { RouteBiome.Shore, new[] { "Beach_Segment" } },
        { RouteBiome.Tropics, new[] { "Jungle_Segment" } },
        { RouteBiome.Roots, new[] { "Roots Segment", "Roots_Segment" } },
        { RouteBiome.Alpine, new[] { "Snow_Segment", "Alpine_Segment" } },
        { RouteBiome.Mesa, new[] { "Desert_Segment" } },
        { RouteBiome.Caldera, new[] { "Caldera_Segment" } },
        { RouteBiome.Gloom, new[] { "Swamp_Segment" } },
    };

    /// <summary>
    /// Anything not listed maps to Peak.
    /// </summary>
    public static Biome.BiomeType TypeOf(RouteBiome b) => b switch
    {
        RouteBiome.Shore => Biome.BiomeType.Shore,
        RouteBiome.Tropics => Biome.BiomeType.Tropics,
        RouteBiome.Roots => Biome.BiomeType.Roots,
        RouteBiome.Alpine => Biome.BiomeType.Alpine,
        RouteBiome.Mesa => Biome.BiomeType.Mesa,
        RouteBiome.Caldera => Biome.BiomeType.Volcano,
        RouteBiome.Gloom => Biome.BiomeType.Swamp,
        _ => Biome.BiomeType.Peak,
    };

    /// <summary>Shore is only supported as the first stage; the other biomes anywhere.</summary>
    public static bool Supports(RouteBiome b, bool first) => b switch
    {
        RouteBiome.Shore => first,
        RouteBiome.Tropics => true,
        RouteBiome.Roots or RouteBiome.Alpine or RouteBiome.Mesa or RouteBiome.Caldera or RouteBiome.Gloom => true,
        _ => false,
    };

    public static void Reset()
    {
        Templates.Clear();
        Array.Clear(SlotEntry, 0, SlotEntry.Length);
        Array.Clear(SlotWallNext, 0, SlotWallNext.Length);
        Array.Clear(SlotWallPrev, 0, SlotWallPrev.Length);
        Array.Clear(SlotFog, 0, SlotFog.Length);
        Holder = null;
        OriginalSegments = null;
        Ready = false;
    }

    /// <summary>
    /// The root's own name is left out, e.g. root/A/B gives "A/B"; t == root gives "".
    /// </summary>
    static string RelPath(Transform root, Transform t)
    {
        var parts = new List<string>();
        for (var c = t; c != null && c != root; c = c.parent) parts.Add(c.name);
        parts.Reverse();
        return string.Join("/", parts);
    }

    /// <summary>
    /// Returns the first match in hierarchy order, inactive objects and root included.
    /// </summary>
    static Transform FindDeep(Transform root, string name)
    {
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
            if (t.name == name) return t;
        return null;
    }

    /// <summary>
    /// Snapshot the authored biome segments from the map as it currently stands.
    /// </summary>
    public static bool Capture()
    {
        // Cleared first, so an early return leaves Ready false and no stale templates.
        Reset();
        var map = Singleton<MapHandler>.Instance;
        if (map == null) return false;
        OriginalSegments = (MapHandler.MapSegment[])map.segments.Clone();
        Holder = new GameObject("Atlas_Dormant");
        // Templates are parented here while it is inactive, so they stay dormant.
        Holder.SetActive(false);
        var biomes = UnityEngine.Object.FindObjectsByType<Biome>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (RouteBiome rb in Enum.GetValues(typeof(RouteBiome)))
        {
            if (!SegmentNames.TryGetValue(rb, out var names)) continue;
            var type = TypeOf(rb);
            var biome = biomes.FirstOrDefault(b => b.biomeType == type);
            if (biome == null) { Plugin.Log.LogWarning($"[Seamless] No {rb} biome on this island."); continue; }
            var root = biome.transform;
            var seg = names.Select(n => FindDeep(root, n)).FirstOrDefault(t => t != null);
            if (seg == null) { Plugin.Log.LogWarning($"[Seamless] {rb}: segment not found."); continue; }
            Transform campArea = null;
            // The campfire area is a sibling of the segment, matched by its name, a Campfire
            // component below it, or a direct child's name, in that order.
            foreach (Transform child in seg.parent)
            {
                if (child == seg) continue;
                var nm = child.name;
                if (nm.IndexOf("Campfire", StringComparison.OrdinalIgnoreCase) >= 0) { campArea = child; break; }
                if (child.GetComponentInChildren<Campfire>(true)) { campArea = child; break; }
                if (child.Cast<Transform>().Any(c => c.name.IndexOf("Campfire", StringComparison.OrdinalIgnoreCase) >= 0)) { campArea = child; break; }
            }
            if (campArea == null) { Plugin.Log.LogWarning($"[Seamless] {rb}: campfire area not found."); continue; }
            var tpl = new BiomeTemplate
            {
                Biome = rb,
                Type = type,
                Slot = RouteSpec.SegmentOf(rb),
                SegmentPath = RelPath(root, seg),
                CampfirePath = RelPath(root, campArea),
            };
            var anchor = FindAnchor(campArea);
            tpl.AnchorPath = RelPath(root, anchor);
            var fire = campArea.GetComponentInChildren<Campfire>(true);
            // Read from the live map before cloning; world positions hold because the clone keeps
            // world position.
            tpl.NaturalExit = fire ? fire.transform.position : anchor.position;
            tpl.HasRealFire = fire != null;
            // The Caldera template keeps its volcano segment listed for disabling.
            if (rb == RouteBiome.Caldera)
            {
                var volc = FindDeep(root, "Volcano_Segment");
                if (volc != null) tpl.DisablePaths = new[] { RelPath(root, volc) };
            }
            tpl.Profile = FindProfile(map, seg.gameObject, type);
            tpl.Template = UnityEngine.Object.Instantiate(root.gameObject, Holder.transform, true);
            tpl.Template.name = rb + "_Template";
            // Clears every view ID so later copies do not claim IDs still held by the live map.
            foreach (var pv in tpl.Template.GetComponentsInChildren<Photon.Pun.PhotonView>(true))
            {
                pv.sceneViewId = 0;
                ViewIdField.SetValue(pv, 0);
            }
            Templates[rb] = tpl;
        }
        // Entries: each slot's natural exit, falling back to another template if a biome is missing.
        SetEntry(1, RouteBiome.Shore);
        SetEntry(2, RouteBiome.Tropics, RouteBiome.Roots);
        SetEntry(3, RouteBiome.Mesa, RouteBiome.Alpine);
        // Keep the boundary walls with their homes, no matter which biome currently stands there.
        for (int id = 0; id < OriginalSegments.Length && id < 6; id++)
        {
            SlotWallNext[id] = OriginalSegments[id]?.wallNext;
            SlotWallPrev[id] = OriginalSegments[id]?.wallPrevious;
        }
        // Each slot's own fog group.
        var fogh = Singleton<OrbFogHandler>.Instance;
        if (fogh != null)
        {
            var origins = HarmonyLib.AccessTools.Field(typeof(OrbFogHandler), "origins").GetValue(fogh) as FogSphereOrigin[];
            if (origins != null)
                for (int id = 0; id < origins.Length && id < 6; id++)
                    SlotFog[id] = origins[id];
        }
        Ready = Templates.Count > 0;
        Plugin.Log.LogInfo($"[Seamless] Captured {Templates.Count} biome templates: " +
            string.Join(", ", Templates.Values.Select(t => $"{t.Biome}(slot {t.Slot}, exit {t.NaturalExit})")));
        return Ready;
    }

    /// <summary>
    /// A transform named "Campfire" wins over a Campfire component; with neither, the area itself.
    /// </summary>
    static Transform FindAnchor(Transform area)
    {
        foreach (var t in area.GetComponentsInChildren<Transform>(true))
            if (t.name == "Campfire") return t;
        var fire = area.GetComponentInChildren<Campfire>(true);
        return fire ? fire.transform : area;
    }

    /// <summary>
    /// Two passes: a listed biome with a real fire first, then any listed template. With none, the
    /// slot keeps its previous value.
    /// </summary>
    static void SetEntry(int slot, params RouteBiome[] below)
    {
        // Prefer a biome whose template has a campfire; otherwise the first template found.
        foreach (var b in below)
            if (Templates.TryGetValue(b, out var t) && t.HasRealFire) { SlotEntry[slot] = t.NaturalExit; return; }
        foreach (var b in below)
            if (Templates.TryGetValue(b, out var t)) { SlotEntry[slot] = t.NaturalExit; return; }
    }

    /// <summary>
    /// An exact segment match across main and variant segments wins over a match by biome type;
    /// null when neither has a profile.
    /// </summary>
    static DayNightProfile FindProfile(MapHandler map, GameObject segment, Biome.BiomeType type)
    {
        var segs = map.segments.Concat(map.variantSegments ?? Array.Empty<MapHandler.MapSegment>());
        foreach (var s in segs)
            if (s != null && s.segmentParent == segment && s.dayNightProfile) return s.dayNightProfile;
        foreach (var s in segs)
            if (s != null && s.biome == type && s.dayNightProfile) return s.dayNightProfile;
        return null;
    }
}
