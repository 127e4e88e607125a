/*
 * Waits for the level's map handler to finish initializing, then writes a plain-text report of the
 * generated level to a file under the BepInEx root. The report covers each main and variant
 * segment (parent, renderer bounds, campfire, walls, network views), then generator objects, biome
 * selectors and components, fog origins and cutouts, and a depth-limited scene hierarchy. Run must
 * be started as a coroutine by the caller and hands off to Write, which builds the whole report in
 * one StringBuilder and writes it once. DumpUI is a separate entry point that recursively writes a
 * UI subtree's layout and key components to its own file.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx;
using Photon.Pun;

namespace PeakAtlas;

// DEV-ONLY: snapshot of the generated level (segments, campfires, biome components,
// fog origins, scene object names/positions) after MapHandler exists. Use it to learn
// what the stock game contains per biome/segment before re-making visuals, instead of
// guessing.
static class LevelProbe
{
    /// <summary>
    /// Write still runs after the 120-second timeout even if the map never initialized. Any
    /// exception it throws is logged here instead of escaping the coroutine.
    /// </summary>
    public static IEnumerator Run(string sceneName)
    {
        float t0 = Time.realtimeSinceStartup;
        // Uses unscaled real time, so a zero time scale cannot stall the timeout. The loop yields
        // once per frame.
        while (!MapHandler.ExistsAndInitialized && Time.realtimeSinceStartup - t0 < 120f)
            yield return null;
        yield return new WaitForSecondsRealtime(3f);
        try { Write(sceneName); }
        catch (Exception e) { Plugin.Log.LogError("Level probe failed: " + e); }
    }

    static string PathOf(Transform t)
    {
        if (t == null) return "<null>";
        string s = t.name;
        // Prepends each ancestor's name in turn. For example, "Fire" under "Camp" under "Seg1"
        // yields "Seg1/Camp/Fire".
        for (var p = t.parent; p != null; p = p.parent) s = p.name + "/" + s;
        return s;
    }
    /// <summary>
    /// Rounds each axis to one decimal place, e.g. (1.26, 0, -3) becomes "(1.3,0.0,-3.0)".
    /// </summary>
    static string V(Vector3 v) => $"({v.x:0.0},{v.y:0.0},{v.z:0.0})";
    static string BoundsOf(GameObject go)
    {
        if (go == null) return "-";
        // Passing true includes renderers on inactive children, so hidden segments still report
        // their extent.
        var rs = go.GetComponentsInChildren<Renderer>(true);
        if (rs.Length == 0) return "no renderers";
        // Seeds the bounds from the first renderer rather than a default Bounds. A default Bounds
        // sits at the origin, so encapsulating into it would stretch every result to include
        // (0,0,0).
        var b = rs[0].bounds;
        foreach (var r in rs) b.Encapsulate(r.bounds);
        return $"min{V(b.min)} max{V(b.max)} renderers={rs.Length}";
    }

    static void Write(string sceneName)
    {
        var sb = new StringBuilder();
        // Local helper that captures sb. It appends one multi-line block per segment, or a single
        // line when the entry is null.
        void Seg(string label, MapHandler.MapSegment s, int i)
        {
            if (s == null) { sb.AppendLine($"  {label}[{i}] null"); return; }
            var go = s.segmentParent;
            sb.AppendLine($"  {label}[{i}] biome={s.biome} variant={s.isVariant} hasVariant={s.hasVariant} variantIdx={s.variantBiomeIndex}");
            // The ternary tests use UnityEngine.Object's implicit bool conversion, which is false
            // for both null and destroyed objects.
            sb.AppendLine($"     parent {PathOf(go?.transform)} active={go?.activeSelf} pos={(go ? V(go.transform.position) : "-")}");
            sb.AppendLine($"     bounds {BoundsOf(go)}");
            var cf = s.segmentCampfire;
            var fire = cf ? cf.GetComponentInChildren<Campfire>(true) : null;
            sb.AppendLine($"     campfire {PathOf(cf?.transform)} pos={(cf ? V(cf.transform.position) : "-")} firePos={(fire ? V(fire.transform.position) : "-")} advanceTo={(fire ? fire.advanceToSegment.ToString() : "-")}");
            sb.AppendLine($"     wallNext {PathOf(s.wallNext?.transform)} {(s.wallNext ? V(s.wallNext.transform.position) : "")}  wallPrev {PathOf(s.wallPrevious?.transform)} {(s.wallPrevious ? V(s.wallPrevious.transform.position) : "")}");
            sb.AppendLine($"     reconnect {(s.reconnectSpawnPos ? V(s.reconnectSpawnPos.position) : "-")} dayNight={(s.dayNightProfile ? s.dayNightProfile.name : "-")}");
            if (go)
            {
                var vs = go.GetComponentsInChildren<PhotonView>(true);
                // The length check guards Min and Max, which throw on an empty sequence. View IDs
                // 5, 9 and 7 print as "5..9".
                sb.AppendLine($"     photonViews={vs.Length} ids={(vs.Length > 0 ? vs.Min(v => v.ViewID) + ".." + vs.Max(v => v.ViewID) : "-")}");
                var steps = go.GetComponentsInChildren<LevelGenStep>(true);
                // Groups steps by concrete type, printing entries such as "SomeStepx3".
                sb.AppendLine($"     genSteps={steps.Length} " + string.Join(" ", steps.GroupBy(x => x.GetType().Name).Select(g => g.Key + "x" + g.Count())));
            }
        }

        sb.AppendLine("Scene: " + sceneName + "   time " + DateTime.Now);
        var m = Zorro.Core.Singleton<MapHandler>.Instance;
        sb.AppendLine($"MapHandler: {PathOf(m.transform)}  currentSegment={(int)MapHandler.CurrentSegmentNumber}");
        sb.AppendLine("Biomes detected: " + string.Join(",", m.biomes));

        sb.AppendLine("Segments:");
        // Each segment is printed under its array index, labelled "seg".
        for (int i = 0; i < m.segments.Length; i++) Seg("seg", m.segments[i], i);
        sb.AppendLine("Variant segments:");
        // When the variant array is null, the header is printed with no entries under it.
        if (m.variantSegments != null)
            for (int i = 0; i < m.variantSegments.Length; i++) Seg("var", m.variantSegments[i], i);

        sb.AppendLine("Generator:");
        // All FindObjectsByType calls include inactive objects, and their order is unspecified, so
        // the order of lines may differ between runs.
        foreach (var gen in UnityEngine.Object.FindObjectsByType<LevelGeneration>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            sb.AppendLine($"  LevelGeneration {PathOf(gen.transform)} seed={gen.seed} enabled={gen.enabled} active={gen.gameObject.activeInHierarchy}");
        foreach (var pg in UnityEngine.Object.FindObjectsByType<PropGrouper>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            sb.AppendLine($"  PropGrouper {PathOf(pg.transform)} timing={pg.timing}");
        var allSteps = UnityEngine.Object.FindObjectsByType<LevelGenStep>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        sb.AppendLine($"  LevelGenSteps total={allSteps.Length}: " + string.Join(" ", allSteps.GroupBy(x => x.GetType().Name).Select(g => g.Key + "x" + g.Count())));

        sb.AppendLine("BiomeSelectors:");
        foreach (var bs in UnityEngine.Object.FindObjectsByType<BiomeSelector>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            sb.AppendLine($"  {PathOf(bs.transform)}");
            // A null biomeParent prints "<null>", "-" and false rather than throwing.
            if (bs.Biomes != null) foreach (var o in bs.Biomes) sb.AppendLine($"     option {(o.biomeParent ? PathOf(o.biomeParent.transform) : "<null>")} type={(o.biomeParent ? o.biomeParent.biomeType.ToString() : "-")} active={(o.biomeParent ? o.biomeParent.gameObject.activeSelf : false)} weight={o.Weight}");
        }
        sb.AppendLine("Biome components:");
        foreach (var b in UnityEngine.Object.FindObjectsByType<Biome>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            sb.AppendLine($"  {b.biomeType} {PathOf(b.transform)} activeSelf={b.gameObject.activeSelf} inHierarchy={b.gameObject.activeInHierarchy} pos={V(b.transform.position)} {BoundsOf(b.gameObject)}");
        sb.AppendLine("BiomeVariants:");
        foreach (var bv in UnityEngine.Object.FindObjectsByType<BiomeVariant>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            sb.AppendLine($"  {PathOf(bv.transform)} activeSelf={bv.gameObject.activeSelf}");

        sb.AppendLine("Fog origins:");
        var oh = Zorro.Core.Singleton<OrbFogHandler>.Instance;
        // Reads the non-public "origins" field by reflection. If the handler is absent or the
        // value is not a FogSphereOrigin array, origins is null and no origin lines follow.
        var origins = oh != null ? HarmonyLib.AccessTools.Field(typeof(OrbFogHandler), "origins").GetValue(oh) as FogSphereOrigin[] : null;
        if (origins != null)
            for (int i = 0; i < origins.Length; i++)
                sb.AppendLine($"  [{i}] {PathOf(origins[i]?.transform)} pos={(origins[i] ? V(origins[i].transform.position) : "-")} size={origins[i]?.size} moveOnHeight={origins[i]?.moveOnHeight} moveOnForward={origins[i]?.moveOnForward} disable={origins[i]?.disableFog}");
        foreach (var cz in UnityEngine.Object.FindObjectsByType<FogCutoutZone>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            sb.AppendLine($"  cutout {PathOf(cz.transform)} pos={V(cz.transform.position)}");

        var pvs = UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        // Counts only views whose ID lies between 1 and 999 inclusive.
        sb.AppendLine($"Scene PhotonViews total={pvs.Length} sceneIds<1000={pvs.Count(v => v.ViewID > 0 && v.ViewID < 1000)}");
        sb.AppendLine("Hierarchy (depth 4):");
        // Only the active scene's roots are walked, each to four levels below the root.
        foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
            Dump(sb, root.transform, 0, 4);

        // The scene name is part of the file name, so each run overwrites the previous report for
        // that scene.
        string file = Path.Combine(Paths.BepInExRootPath, "PeakAtlas_probe_" + sceneName + ".txt");
        File.WriteAllText(file, sb.ToString());
        Plugin.Log.LogInfo("Level probe written: " + file);
    }

    /// <summary>
    /// The whole dump is wrapped in try/catch, so a failure is logged and never propagates to the
    /// caller.
    /// </summary>
    public static void DumpUI(Transform root, string name)
    {
        try
        {
            var sb = new StringBuilder();
            DumpUINode(sb, root, 0);
            string file = Path.Combine(Paths.BepInExRootPath, "PeakAtlas_ui_" + name + ".txt");
            File.WriteAllText(file, sb.ToString());
            Plugin.Log.LogInfo("UI probe written: " + file);
        }
        catch (Exception e) { Plugin.Log.LogError("UI probe failed: " + e); }
    }

    static void DumpUINode(StringBuilder sb, Transform t, int depth)
    {
        // The root is at depth 0, so at most ten levels are printed.
        if (depth > 9) return;
        var comps = new List<string>();
        var rt = t as RectTransform;
        // Only RectTransforms get size, anchor and position details. A plain Transform adds
        // nothing here and is skipped below.
        if (rt != null) comps.Add($"size={rt.rect.width:0}x{rt.rect.height:0} anchor={rt.anchorMin}-{rt.anchorMax} pos={rt.anchoredPosition}");
        foreach (var c in t.GetComponents<Component>())
        {
            // A null component is skipped, as is the Transform already described above.
            if (c == null || c is Transform) continue;
            if (c is UnityEngine.UI.Image img) comps.Add($"Image(sprite={(img.sprite ? img.sprite.name : "none")} border={(img.sprite ? img.sprite.border.ToString() : "-")} type={img.type} color={img.color} ppu={img.pixelsPerUnitMultiplier})");
            else if (c is TMPro.TMP_Text tmp) { var s = (tmp.text ?? "").Replace('\n', ' '); comps.Add($"TMP(\"{s}\" font={(tmp.font ? tmp.font.name : "-")} size={tmp.fontSize} color={tmp.color} style={tmp.fontStyle} align={tmp.alignment})"); }
            else if (c is UnityEngine.UI.LayoutGroup lg) comps.Add($"{lg.GetType().Name}(pad={lg.padding} spacing={(lg is UnityEngine.UI.HorizontalOrVerticalLayoutGroup hv ? hv.spacing : 0f)})");
            else comps.Add(c.GetType().Name);
        }
        sb.AppendLine(new string(' ', depth * 2) + t.name + " [" + (t.gameObject.activeSelf ? "on" : "off") + "] " + string.Join(" | ", comps));
        // Visits at most the first 30 children of each node.
        for (int i = 0; i < t.childCount && i < 30; i++) DumpUINode(sb, t.GetChild(i), depth + 1);
    }

    static void Dump(StringBuilder sb, Transform t, int depth, int max)
    {
        // Lists at most six component type names, skipping null entries and the Transform itself.
        var comps = t.GetComponents<Component>().Where(c => c != null && !(c is Transform)).Select(c => c.GetType().Name).Take(6);
        sb.AppendLine(new string(' ', depth * 2) + $"{t.name} [{(t.gameObject.activeSelf ? "on" : "off")}] children={t.childCount} pos={V(t.position)} {string.Join(",", comps)}");
        // The node is printed before this check. With max 4, nodes at depth 4 appear but their
        // children do not.
        if (depth >= max) return;
        // Visits at most the first 40 children of each node.
        for (int i = 0; i < t.childCount && i < 40; i++) Dump(sb, t.GetChild(i), depth + 1, max);
    }
}
