/*
 * Models one biome copy in a chain of stages and carries it from copy to installation. Create
 * clones a template at an offset, optionally pushed 6000 units along X while staged, picks
 * variants from the seed and shifts absolute spawn heights. WrapExisting instead describes the
 * stock segment. Generate runs the stage's PropGrouper; ReceiveIds supplies network IDs, and
 * TryApplyIds assigns them once generation is also done, making the stage Ready. Install then
 * moves it out of staging and builds its walls, fog and map segment. RandomIsolation and
 * RunAllRandomPatch give each generating grouper its own Unity random stream around every step of
 * RunAll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakAtlas;

/// <summary>
/// One biome in the loaded chain. Sits off to the side until the scene is generated and
/// network IDs are known, then becomes <see cref="Ready"/>.
/// </summary>
internal class SeamlessStage
{
    public int Index;
    public BiomeTemplate Tpl;
    public int Seed;
    /// <summary>
    /// World shift from the template's position; Staged means the root also carries the extra
    /// StagingX shift.
    /// </summary>
    public Vector3 Offset;
    public bool Staged;

    public GameObject Root, Segment, CampfireArea, WallNext, WallPrev;
    public FogSphereOrigin Fog;
    public MapHandler.MapSegment MapSegment;

    public bool   Generated;
    public bool   IdsApplied;
    public bool   Installed;
    public bool   Existing;       // the seed segment, already part of stock Peak
    /// <summary>
    /// IDs that arrive before generation finishes wait here until TryApplyIds can use them.
    /// </summary>
    public int[]  PendingIds;

    /// <summary>
    /// Range from which AllocateIds hands out network IDs.
    /// </summary>
    public const int ReservedIdStart = 900001;
    public const int ReservedIdEnd = 999999;

    public bool Ready => Generated && IdsApplied;

    /// <summary>Where you appear on arrival: the exit campfire if there is one, else this node's anchor.</summary>
    public Vector3 Exit
    {
        // Tries the area's campfire first, then the template's anchor path under Root, then the
        // area itself, then the origin. The staging shift is removed, so a campfire at (6100, 50,
        // 200) on a staged stage reports (100, 50, 200), its position after Install.
        get
        {
            Campfire cf = CampfireArea != null ? CampfireArea.GetComponentInChildren<Campfire>(true) : null;
            Transform anchor = Root != null && !string.IsNullOrEmpty(Tpl.AnchorPath)
                ? Root.transform.Find(Tpl.AnchorPath) : null;
            Vector3 world = cf != null ? cf.transform.position
                          : anchor != null ? anchor.position
                          : CampfireArea != null ? CampfireArea.transform.position
                          : Vector3.zero;
            return world - (Staged ? StagingX : Vector3.zero);
        }
    }

    /// <summary>Where a freshly copied stage sits while its scene is still being generated.</summary>
    public const float StagingShiftX = 6000f;
    private static Vector3 StagingX => new Vector3(StagingShiftX, 0f, 0f);

    /// <summary>
    /// Describes a stage that already exists in the scene. Its Segment is the real one from the map;
    /// its Root is derived from that.
    /// </summary>
    public static SeamlessStage WrapExisting(int index, BiomeTemplate tpl, int seed,
                                             MapHandler.MapSegment seg, FogSphereOrigin fog)
    {
        // Marked Existing and Installed, so Generate leaves its parent alone and Install returns
        // at once. Root is the parent of the map's segment object.
        SeamlessStage st = new SeamlessStage
        {
            Index = index, Tpl = tpl, Seed = seed,
            Existing = true, Installed = true,
            MapSegment = seg, Fog = fog,
            Segment = seg.segmentParent,
            CampfireArea = seg.segmentCampfire,
            Root = seg.segmentParent != null && seg.segmentParent.transform.parent != null
                 ? seg.segmentParent.transform.parent.gameObject : null
        };
        if (st.Root != null) ChooseVariants(st.Root, seed);
        return st;
    }

    /// <summary>
    /// Private MapSegment fields that Install writes through reflection.
    /// </summary>
    private static readonly FieldInfo BiomeField  = AccessTools.Field(typeof(MapHandler.MapSegment), "_biome");
    private static readonly FieldInfo ParentField = AccessTools.Field(typeof(MapHandler.MapSegment), "_segmentParent");
    private static readonly FieldInfo CampfireField = AccessTools.Field(typeof(MapHandler.MapSegment), "_segmentCampfire");
    private static readonly FieldInfo ProfileField = AccessTools.Field(typeof(MapHandler.MapSegment), "_dayNightProfile");

    public static SeamlessStage Create(int index, BiomeTemplate tpl, int seed, Vector3 offset, bool staged)
    {
        SeamlessStage st = new SeamlessStage
        {
            Index = index, Tpl = tpl, Seed = seed, Offset = offset, Staged = staged
        };
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
        // Cloned under the catalog holder, keeping world position; the position is then set to
        // template position plus offset, plus the staging shift when staged.
        st.Root = UnityEngine.Object.Instantiate(tpl.Template, SeamlessCatalog.Holder.transform, worldPositionStays: true);
        st.Root.name = $"Atlas_Stage{index}_{tpl.Biome}_{seed}";
        st.Root.SetActive(true);
        st.Root.transform.position = tpl.Template.transform.position + offset
            + (staged ? StagingX : Vector3.zero);

        // A path not found in the copy leaves the reference null.
        st.Segment      = st.Root.transform.Find(tpl.SegmentPath)?.gameObject;
        st.CampfireArea = st.Root.transform.Find(tpl.CampfirePath)?.gameObject;

        foreach (string p in tpl.DisablePaths)
            st.Root.transform.Find(p)?.gameObject.SetActive(false);

        // Active while generating; Generate() turns them off again until installed.
        if (st.Segment != null) st.Segment.SetActive(true);
        if (st.CampfireArea != null) st.CampfireArea.SetActive(true);

        ChooseVariants(st.Root, seed);
        // Spawn rules that use absolute world heights must move with the copy.
        ShiftAbsoluteRules(st.Root, offset);

        foreach (var tracker in st.Root.GetComponentsInChildren<Peak.SpawnedItemTracker>(true))
        {
            // A failing tracker is logged and skipped so the others still initialise.
            try { tracker.Init(); }
            catch (Exception e) { Plugin.Log.LogDebug("Tracker init: " + e.Message); }
        }
        Plugin.Log.LogInfo($"[Seamless] Stage {index}: {tpl.Biome} seed {seed} offset {offset} " +
                           $"copied in {sw.ElapsedMilliseconds} ms.");
        return st;
    }

    private static void ChooseVariants(GameObject root, int seed)
    {
        // One variant per parent stays active, picked from the seed in hierarchy order.
        System.Random rng = new System.Random(seed);
        // Variants are grouped by parent, with groups ordered by the parent's sibling index and
        // each group by the variants' own sibling index. The same seed and hierarchy therefore
        // give the same picks; for example, Next(3) keeps exactly one of three siblings active.
        IEnumerable<IGrouping<Transform, BiomeVariant>> groups = root.GetComponentsInChildren<BiomeVariant>(true)
            .GroupBy(v => v.transform.parent).OrderBy(g => g.Key != null ? g.Key.GetSiblingIndex() : 0);
        foreach (IGrouping<Transform, BiomeVariant> g in groups)
        {
            List<BiomeVariant> kids = g.OrderBy(v => v.transform.GetSiblingIndex()).ToList();
            int keep = rng.Next(kids.Count);
            for (int i = 0; i < kids.Count; i++) kids[i].gameObject.SetActive(i == keep);
        }
    }

    private static void ShiftAbsoluteRules(GameObject root, Vector3 offset)
    {
        // An unshifted copy needs no changes.
        if (offset == Vector3.zero) return;
        int props = 0, pools = 0;
        foreach (PropSpawner ps in root.GetComponentsInChildren<PropSpawner>(true))
        {
            if (ps.constraints == null) continue;
            foreach (PropSpawnerConstraint c in ps.constraints)
            {
                if (c is PSC_Height h)
                {
                    if (!float.IsInfinity(h.minHeight)) h.minHeight += offset.y;
                    if (!float.IsInfinity(h.maxHeight)) h.maxHeight += offset.y;
                    props++;
                }
            }
        }
        foreach (Spawner sp in root.GetComponentsInChildren<Spawner>(true))
        {
            if (sp.heightBasedSpawnPools == null) continue;
            foreach (Spawner.HeightBasedSpawnListEntry e in sp.heightBasedSpawnPools)
            {
                if (e == null) continue;
                // Minimum height follows the Y shift and minimum Z the Z shift; with an offset of
                // (0, 1200, 800), a minimumHeight of 100 becomes 1300.
                e.minimumHeight += offset.y;
                e.minimumZ      += offset.z;
                pools++;
            }
        }
        Plugin.Log.LogDebug($"[Seamless] Shifted {props} height limits and {pools} loot tables by {offset}.");
    }

    /// <summary>Generate everything; the host allocates network IDs as it finishes.</summary>
    public IEnumerator Generate(bool sync)
    {
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
        // With no root, the stage counts as both generated and ID-complete, so Ready is true at
        // once.
        if (Root == null) { Generated = IdsApplied = true; yield break; }

        // Copies leave the holder, keeping world position; the stock segment stays where it is.
        if (!Existing) Root.transform.SetParent(null, worldPositionStays: true);
        PropGrouper grouper = Root.GetComponent<PropGrouper>() ?? Root.AddComponent<PropGrouper>();
        // The stream must exist before RunAll's first step, which the patch wraps.
        RandomIsolation.Begin(grouper, Seed);
        Awaitable run = null;
        // If starting throws, run stays null, the wait is skipped and the stage is still marked
        // generated.
        try { run = grouper.RunAll(false, sync); }
        catch (Exception e) { Plugin.Log.LogError("[Seamless] Generation failed to start: " + e); }
        while (run != null && !run.IsCompleted) yield return null;
        // Removes this grouper's stream.
        RandomIsolation.End(grouper);

        if (!Installed)
        {
            // Ours stay off until installed.
            if (Segment != null) Segment.SetActive(false);
            if (CampfireArea != null) CampfireArea.SetActive(false);
        }
        Generated = true;
        Plugin.Log.LogInfo($"[Seamless] Stage {Index} ({Tpl.Biome}, seed {Seed}) generated in " +
                           $"{sw.ElapsedMilliseconds} ms ({(sync ? "sync" : "background")}), " +
                           $"{Views().Count} new network objects.");
        // Applies IDs now if they arrived while generating.
        TryApplyIds();
    }

    public List<PhotonView> Views()
        => Root != null ? Root.GetComponentsInChildren<PhotonView>(true).Where(v => v.ViewID == 0).ToList()
                        : new List<PhotonView>();

    /// <summary>
    /// Shared by all stages, so IDs are not reused across stages until ResetIdCounter restarts at
    /// 900001.
    /// </summary>
    private static int _nextReservedId = ReservedIdStart;
    public static void ResetIdCounter() => _nextReservedId = ReservedIdStart;

    /// <summary>Allocate IDs for this stage's objects (host only) without colliding with live ones.</summary>
    public int[] AllocateIds()
    {
        List<PhotonView> pending = Views();
        int[] ids = new int[pending.Count];
        int made = 0;
        while (made < pending.Count)
        {
            // Skips IDs already held by live views, so a reserved ID never collides. Multiples of
            // 1000 are never handed out either. For example, 900999 is followed by 901001.
            while (_nextReservedId <= ReservedIdEnd
                   && (PhotonNetwork.GetPhotonView(_nextReservedId) != null || _nextReservedId % 1000 == 0)) _nextReservedId++;
            if (_nextReservedId > ReservedIdEnd)
            {
                // Remaining entries stay 0, and TryApplyIds skips IDs of 0 or below.
                Plugin.Log.LogError($"[Seamless] Out of network IDs after {made}/{pending.Count}.");
                break;
            }
            ids[made++] = _nextReservedId++;
        }
        return ids;
    }

    public void ReceiveIds(int[] ids)
    {
        PendingIds = ids;
        TryApplyIds();
    }

    /// <summary>
    /// Runs once, only when both generation and IDs are present, whichever arrives second.
    /// </summary>
    private void TryApplyIds()
    {
        if (IdsApplied || !Generated || PendingIds == null) return;
        List<PhotonView> views = Views();
        if (views.Count != PendingIds.Length)
            Plugin.Log.LogWarning($"[Seamless] Stage {Index}: host has {PendingIds.Length} network objects, we have {views.Count}. " +
                                  "Layouts differ between players.");
        int applied = 0;
        for (int i = 0; i < views.Count && i < PendingIds.Length; i++)
        {
            // Skips views that already hold an ID, non-positive IDs and IDs a live view already
            // uses.
            if (views[i] == null || views[i].ViewID != 0 || PendingIds[i] <= 0) continue;
            if (PhotonNetwork.GetPhotonView(PendingIds[i]) != null) continue;
            views[i].ViewID = PendingIds[i];
            applied++;
        }
        // Set even if some IDs were skipped, so this never runs again for the stage.
        IdsApplied = true;
        Plugin.Log.LogInfo($"[Seamless] Stage {Index}: {applied} network IDs applied.");
    }

    /// <summary>Move it into place and hand it to the map.</summary>
    public void Install()
    {
        if (Installed) return;
        if (Staged)
        {
            // Physics.SyncTransforms makes colliders see the new position right away rather than
            // at the next physics update.
            Root.transform.position -= StagingX;
            Staged = false;
            Physics.SyncTransforms();
        }

        // The slot indexes the catalog's per-slot walls, fog and entry point.
        int slot = Tpl.Slot;
        WallNext = CloneAt(SeamlessCatalog.SlotWallNext[slot], "WallNext");
        WallPrev = CloneAt(SeamlessCatalog.SlotWallPrev[slot], "WallPrev");

        FogSphereOrigin tplFog = SeamlessCatalog.SlotFog[slot];
        if (tplFog != null)
        {
            GameObject fogGo = CloneAt(tplFog.gameObject, "Fog");
            Fog = fogGo != null ? fogGo.GetComponent<FogSphereOrigin>() : null;
            if (Fog != null)
            {
                // Fog trigger thresholds shift by the offset, like the spawn rules.
                Fog.moveOnHeight  = tplFog.moveOnHeight  + Offset.y;
                Fog.moveOnForward = tplFog.moveOnForward + Offset.z;
                fogGo.SetActive(true);                  // CloneAt leaves it inactive
            }
        }

        MapSegment = new MapHandler.MapSegment();
        BiomeField.SetValue(MapSegment, Tpl.Type);
        ParentField.SetValue(MapSegment, Segment);
        CampfireField.SetValue(MapSegment, CampfireArea);
        ProfileField.SetValue(MapSegment, Tpl.Profile);
        MapSegment.wallNext = WallNext;
        MapSegment.wallPrevious = WallPrev;

        GameObject entry = new GameObject($"Atlas_Stage{Index}_Entry");
        // Placed at the slot's entry point plus the offset; parenting it to Root means Destroy
        // removes it too.
        entry.transform.position = SeamlessCatalog.SlotEntry[slot] + Offset;
        entry.transform.SetParent(Root.transform, worldPositionStays: true);
        MapSegment.reconnectSpawnPos = entry.transform;

        Installed = true;
    }

    /// <summary>
    /// Returns a copy at the template's position plus Offset, left inactive; a null template gives
    /// null, so walls or fog may be missing.
    /// </summary>
    private GameObject CloneAt(GameObject template, string label)
    {
        if (template == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(template, template.transform.position + Offset,
                                               template.transform.rotation);
        go.name = $"Atlas_Stage{Index}_{label}";
        go.SetActive(false);
        return go;
    }

    public IEnumerable<Campfire> Campfires()
        => CampfireArea != null ? CampfireArea.GetComponentsInChildren<Campfire>(true) : Enumerable.Empty<Campfire>();

    /// <summary>True if <paramref name="c"/> sits in this stage's own Campfire Area.</summary>
    public bool Owns(Campfire c)
        => c != null && CampfireArea != null && c.transform.IsChildOf(CampfireArea.transform);

    /// <summary>Destroy this stage's segment.</summary>
    public void RetireSegment()
    {
        if (Segment != null) UnityEngine.Object.Destroy(Segment);
        Segment = null;
    }

    public void Destroy()
    {
        // Walls and fog are not under Root, so they are destroyed one by one.
        if (Root != null) UnityEngine.Object.Destroy(Root);
        if (WallNext != null) UnityEngine.Object.Destroy(WallNext);
        if (WallPrev != null) UnityEngine.Object.Destroy(WallPrev);
        if (Fog != null) UnityEngine.Object.Destroy(Fog.gameObject);
        Root = Segment = CampfireArea = null;
    }
}

/// <summary>
/// Gives each stage's generation a random stream of its own for the whole of RunAll(),
/// so the game's own stream stays deterministic.
/// </summary>
internal static class RandomIsolation
{
    // One stream per generating grouper, so stages generating at once never share one.
    private static readonly Dictionary<PropGrouper, UnityEngine.Random.State> Streams = new Dictionary<PropGrouper, UnityEngine.Random.State>();

    /// <summary>
    /// Seeds a stream for g, then restores the game's random state so Begin itself draws nothing
    /// from it.
    /// </summary>
    public static void Begin(PropGrouper g, int seed)
    {
        UnityEngine.Random.State was = UnityEngine.Random.state;
        UnityEngine.Random.InitState(seed);
        Streams[g] = UnityEngine.Random.state;
        UnityEngine.Random.state = was;
    }

    /// <summary>
    /// Drops only g's stream, so the others keep theirs.
    /// </summary>
    public static void End(PropGrouper g) => Streams.Remove(g);

    /// <summary>False for a grouper with no stream, such as a stock one, which keeps the game's.</summary>
    public static bool TryEnter(PropGrouper g, out UnityEngine.Random.State gameState)
    {
        gameState = default;
        // A grouper with no stream keeps the game's state.
        if (!Streams.TryGetValue(g, out UnityEngine.Random.State stream)) return false;
        gameState = UnityEngine.Random.state;
        UnityEngine.Random.state = stream;
        return true;
    }

    public static void Exit(PropGrouper g, UnityEngine.Random.State gameState)
    {
        // Keeps the advanced stream so the next step continues from it, then puts back the game's
        // state.
        Streams[g] = UnityEngine.Random.state;
        UnityEngine.Random.state = gameState;
    }
}

/// <summary>Swaps in the stage's random stream around each step of PropGrouper.RunAll.</summary>
[HarmonyPatch]
internal static class RunAllRandomPatch
{
    internal class Scope { public PropGrouper Grouper; public UnityEngine.Random.State GameState; }

    /// <summary>
    /// The nested type that runs RunAll's steps; each MoveNext call is one step.
    /// </summary>
    private static readonly Type StateMachine = AccessTools.Inner(typeof(PropGrouper), "<RunAll>d__13");
    // The state machine's field for the grouper that RunAll was called on.
    private static readonly FieldInfo GrouperField = AccessTools.Field(StateMachine, "<>4__this");

    /// <summary>
    /// Patching MoveNext wraps every resumption of RunAll, not only its first call.
    /// </summary>
    private static MethodBase TargetMethod() => AccessTools.Method(StateMachine, "MoveNext");

    private static void Prefix(object __instance, out Scope __state)
    {
        PropGrouper g = (PropGrouper)GrouperField.GetValue(__instance);
        // A null scope means no swap happened, so the finalizer leaves the game's state untouched.
        __state = RandomIsolation.TryEnter(g, out UnityEngine.Random.State gameState)
            ? new Scope { Grouper = g, GameState = gameState } : null;
    }

    /// <summary>
    /// A Harmony finalizer also runs when MoveNext throws, so the swapped state is restored either
    /// way.
    /// </summary>
    private static void Finalizer(Scope __state)
    {
        if (__state != null) RandomIsolation.Exit(__state.Grouper, __state.GameState);
    }
}
