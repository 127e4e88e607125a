/*
 * A debug lab for respawning biome copies, active only while the SeamlessLab setting is on. The
 * first spawn clones the island's Mesa biome into an inactive holder and destroys the original.
 * Each later spawn instantiates a new copy from that template and picks one variant per parent
 * with a seeded generator. It then wakes the copy by unparenting it and runs prop generation under
 * the same seed. The fields _current and _currentOffset link each spawn to later F10 and F11
 * presses. The other keys read SeamlessDirector state to warp or to log.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

namespace PeakAtlas;

/// <summary>
/// F9 spawns a freshly seeded Mesa copy in place, F10 spawns one offset to the current
/// copy's campfire, F11 warps to the current copy's entry, F12 to the live segment's
/// reconnect spawn, F7 logs the state, F8 warps to the live stage's campfire.
/// </summary>
internal class SeamlessLab : MonoBehaviour
{
    /// <summary>
    /// The dormant Mesa clone that every spawn copies; it is created once and stays under _holder.
    /// </summary>
    GameObject _template;
    GameObject _holder;
    GameObject _current;
    Vector3 _currentOffset;
    int _seed = 1000;
    /// <summary>
    /// A fixed world point used as the Mesa copy's entry; stacked offsets are measured from it, and
    /// F11 lands on it shifted by the current offset.
    /// </summary>
    Vector3 _entryNatural = new(-14.7f, 565.3f, 521.5f);

    void Update()
    {
        // The setting is read every frame, so the lab can be switched on and off at runtime.
        if (!Plugin.SeamlessLab.Value) return;
        var kb = Keyboard.current;
        if (kb == null) return;
        try
        {
            // The else-if chain handles at most one key per frame, checked in order F9, F10, F11,
            // F12, F7, F8.
            if (kb.f9Key.wasPressedThisFrame) Spawn(false);
            else if (kb.f10Key.wasPressedThisFrame) Spawn(true);
            else if (kb.f11Key.wasPressedThisFrame && _current != null)
            {
                Warp(_entryNatural + _currentOffset + Vector3.up * 3f);
            }
            else if (kb.f12Key.wasPressedThisFrame && SeamlessDirector.Live?.MapSegment?.reconnectSpawnPos != null)
            {
                // Up to the reconnect spawn point of the current segment.
                Warp(SeamlessDirector.Live.MapSegment.reconnectSpawnPos.position + Vector3.up * 3f);
            }
            else if (kb.f7Key.wasPressedThisFrame) DumpState();
            else if (kb.f8Key.wasPressedThisFrame)
            {
                // The null-conditional yields null when no stage is live, and the Unity truth test
                // then skips the warp.
                var fire = SeamlessDirector.Live?.Campfires().FirstOrDefault();
                if (fire) Warp(fire.transform.position + new Vector3(4f, 3f, 0f));
            }
        }
        catch (Exception e) { Plugin.Log.LogError("[Lab] " + e); }
    }

    GameObject FindRoot(Biome.BiomeType type)
    {
        // Excludes biomes under the lab holder once that holder exists.
        var biome = UnityEngine.Object.FindObjectsByType<Biome>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .FirstOrDefault(b => b.biomeType == type && !b.transform.IsChildOf(_holder ? _holder.transform : b.transform.root.parent ?? b.transform));
        return biome?.gameObject;
    }

    void EnsureTemplate()
    {
        if (_template) return;
        // Clone the original into an inactive holder so the copy stays dormant, then destroy the original.
        // First() throws when the island has no Mesa; Update catches and logs it.
        var src = UnityEngine.Object.FindObjectsByType<Biome>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                  .First(b => b.biomeType == Biome.BiomeType.Mesa).gameObject;
        // The holder is inactive, so anything parented under it stays asleep; DontDestroyOnLoad
        // keeps it across scene loads.
        _holder = new GameObject("Atlas_LabHolder");
        _holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(_holder);
        var sw = Stopwatch.StartNew();
        // Passing true for worldPositionStays keeps the clone at the original's world position.
        _template = UnityEngine.Object.Instantiate(src, _holder.transform, true);
        _template.name = "Mesa_Template";
        Plugin.Log.LogInfo($"[Lab] Template copied in {sw.ElapsedMilliseconds} ms. Destroying the original so its network IDs are free.");
        // Destroyed at once, so its views are gone before a copy made in this frame wakes.
        UnityEngine.Object.DestroyImmediate(src);
    }

    void Spawn(bool stacked)
    {
        EnsureTemplate();
        var sw = Stopwatch.StartNew();
        // The counter is pre-incremented, so the first spawn uses seed 1001.
        var seed = ++_seed;
        var offset = Vector3.zero;
        // The new copy is shifted so that its entry lands on the current copy's campfire. For
        // example, a fire at (10, 600, 700) gives an offset of (24.7, 34.7, 178.5). Because that
        // fire already includes the earlier offset, repeated F10 presses chain copies upward.
        if (stacked && _current)
            offset = _current.GetComponentInChildren<Campfire>(true).transform.position - _entryNatural;
        // The offset must be computed before this line, since it reads _current's campfire.
        if (_current != null) UnityEngine.Object.DestroyImmediate(_current);
        var phase = Stopwatch.StartNew();
        // The copy is instantiated under the inactive holder, so nothing in it wakes while
        // variants are chosen.
        var instance = UnityEngine.Object.Instantiate(_template, _holder.transform);
        instance.name = "Mesa_Seed" + seed;
        instance.transform.position = _template.transform.position + offset;
        var cloneMs = phase.ElapsedMilliseconds;
        var rng = new System.Random(seed);
        // Keeps exactly one BiomeVariant per parent: with three siblings, rng.Next(3) picks index
        // 0, 1 or 2 and deactivates the other two.
        foreach (var group in instance.GetComponentsInChildren<BiomeVariant>(true).GroupBy(v => v.transform.parent))
        {
            var list = group.ToList();
            var keep = rng.Next(list.Count);
            for (int i = 0; i < list.Count; i++) list[i].gameObject.SetActive(i == keep);
        }
        // Direct children are switched on here but stay inactive in the hierarchy until the copy
        // leaves the holder.
        foreach (Transform child in instance.transform) child.gameObject.SetActive(true);
        phase.Restart();
        // Unparenting from the inactive holder is what wakes the copy, so this step is timed as
        // the wake.
        instance.transform.SetParent(null);
        var wakeMs = phase.ElapsedMilliseconds;
        phase.Restart();
        // Seeding Unity's global random makes the prop generation below repeat for the same seed.
        UnityEngine.Random.InitState(seed);
        (instance.GetComponent<PropGrouper>() ?? instance.AddComponent<PropGrouper>()).RunAll(false, true);
        var generateMs = phase.ElapsedMilliseconds;
        _current = instance;
        _currentOffset = offset;
        var views = instance.GetComponentsInChildren<Photon.Pun.PhotonView>(true);
        // Counts views whose positive ID resolves to a different view in Photon's registry.
        var dupes = views.Count(v => v.ViewID > 0 && Photon.Pun.PhotonNetwork.GetPhotonView(v.ViewID) != v);
        Plugin.Log.LogInfo($"[Lab] Mesa seed {seed} {(stacked ? "stacked" : "in place")} offset {offset}: clone {cloneMs} ms, wake {wakeMs} ms, " +
            $"generate {generateMs} ms, total {sw.ElapsedMilliseconds} ms. Views {views.Length}, clashes {dupes}. " +
            $"Variants: {string.Join(",", instance.GetComponentsInChildren<BiomeVariant>(false).Select(v => v.name))}");
        // Stand by this copy's campfire.
        var fire = instance.GetComponentInChildren<Campfire>(true);
        // Lands 4 units to the side of the campfire and 3 units above it.
        if (fire) Warp(fire.transform.position + new Vector3(4f, 3f, 0f));
    }

    /// <summary>
    /// Logs the player, route, fog, stage and map slot state (F7).
    /// </summary>
    static void DumpState()
    {
        // Builds a single log entry; each stage and slot is added on its own line.
        var sb = new StringBuilder("[Lab] State:");
        var p = Character.localCharacter;
        sb.Append($" player={(p != null ? p.Center.ToString() : "-")}");
        sb.Append($" segment={(int)MapHandler.CurrentSegmentNumber} stageIndex={RouteController.StageIndex} liveSlot={SeamlessDirector.LiveIndex}");
        var fogh = Singleton<OrbFogHandler>.Instance;
        if (fogh != null)
        {
            var origins = HarmonyLib.AccessTools.Field(typeof(OrbFogHandler), "origins").GetValue(fogh) as FogSphereOrigin[];
            sb.Append($" fogID={fogh.currentID} size={fogh.currentSize:0} moving={fogh.isMoving} arrived={fogh.hasArrived} " +
                $"startH={fogh.currentStartHeight:0} startF={fogh.currentStartForward:0}");
            if (origins != null)
                for (int i = 0; i < Mathf.Min(origins.Length, 3); i++)
                    sb.Append($" origin{i}={(origins[i] ? origins[i].name + origins[i].transform.position : "-")}");
        }
        for (int i = 0; i < SeamlessDirector.Stages.Count; i++)
        {
            var s = SeamlessDirector.Stages[i];
            var fire = s.Campfires().FirstOrDefault();
            sb.Append($"\n  stage{i} {s.Tpl.Biome} seed={s.Seed} gen={s.Generated} ids={s.IdsApplied} inst={s.Installed} staged={s.Staged} " +
                $"seg={(s.Segment ? s.Segment.activeInHierarchy.ToString() : "gone")} camp={(s.CampfireArea ? s.CampfireArea.activeInHierarchy.ToString() : "gone")} " +
                $"fire={(fire ? fire.transform.position.ToString() : "-")} exit={s.Exit}");
        }
        var map = Singleton<MapHandler>.Instance;
        if (map != null)
            for (int i = 0; i < 2 && i < map.segments.Length; i++)
            {
                var s = map.segments[i];
                sb.Append($"\n  slot{i}: biome={s?.biome} parent={(s?.segmentParent ? s.segmentParent.name + "/" + s.segmentParent.activeInHierarchy : "-")} " +
                    $"camp={(s?.segmentCampfire ? s.segmentCampfire.name + "/" + s.segmentCampfire.activeInHierarchy : "-")}");
            }
        Plugin.Log.LogInfo(sb.ToString());
    }

    static void Warp(Vector3 pos)
    {
        var c = Character.localCharacter;
        if (c == null) return;
        // The warp is sent as an RPC to all clients instead of moving the character locally.
        c.photonView.RPC("WarpPlayerRPC", Photon.Pun.RpcTarget.All, pos, true);
    }
}
