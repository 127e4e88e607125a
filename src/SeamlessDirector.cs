using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace PeakAtlas
{
    // The seamless-route director. It builds the island and the route's biomes ahead of time,
    // shares their network ids, and moves the players on when a stage is cleared.
    internal class SeamlessDirector : MonoBehaviour
    {
        public static SeamlessDirector Instance { get; private set; }
        public static readonly List<SeamlessStage> Stages = new List<SeamlessStage>();

        public static int LiveIndex { get; private set; } = -1;
        private static bool _advancing;
        private static readonly Dictionary<int, int[]> EarlyIds = new Dictionary<int, int[]>(); // ids that arrived early
        private static readonly FieldInfo CurrentSegmentField = AccessTools.Field(typeof(MapHandler), "currentSegment");
        private static readonly FieldInfo OriginsField = AccessTools.Field(typeof(OrbFogHandler), "origins");
        private static Coroutine _prepare;

        public static bool InitialReady { get; private set; }

        private void Awake() { Instance = this; }

        // ---- Entry points ----

        public static int InitialJumpIndex
        {
            get
            {
                // -1 for an empty route or a route starting on the Shore; otherwise the first
                // stage sits in slot 1.
                if (RouteController.Stages.Count <= 0 || RouteController.Stages[0].Biome == RouteBiome.Shore) return -1;
                return 1;
            }
        }

        public static SeamlessStage Live
        {
            get
            {
                int i = RouteController.StageIndex;
                // Null when the route index lies outside the built stages.
                return (i < 0 || i >= Stages.Count) ? null : Stages[i];
            }
        }

        public static void ResetAll()
        {
            // Each Destroy is wrapped so that one failing stage does not stop the rest of the
            // reset.
            foreach (SeamlessStage s in Stages) { try { s?.Destroy(); } catch { } }
            Stages.Clear();
            EarlyIds.Clear();
            InitialReady = false;
            LiveIndex = -1;
            _advancing = false;
            SeamlessCatalog.Reset();
            SeamlessStage.ResetIdCounter();
            // Stops an earlier preparation, so two never run against the same lists.
            if (Instance != null && _prepare != null) Instance.StopCoroutine(_prepare);
            _prepare = null;
        }

        public void BeginOnIsland()
        {
            ResetAll();
            _prepare = StartCoroutine(PrepareRoutine());
        }

        // ---- Island preparation ----

        private IEnumerator PrepareRoutine()
        {
            // 120 s: on the weakest machine the island's scene load takes long.
            float t0 = Time.realtimeSinceStartup;
            while (!MapHandler.ExistsAndInitialized)
            {
                if (Time.realtimeSinceStartup - t0 > 120f) { Fail("the island never finished loading"); yield break; }
                yield return null;
            }

            bool captured = false;
            // Capture runs first; if it returns false, PrepareIsland is skipped and the island is
            // left untouched.
            try { captured = SeamlessCatalog.Capture() && PrepareIsland(); }
            catch (System.Exception e) { Plugin.Log.LogError("[Seamless] Preparing the island failed: " + e); }
            if (!captured) { Fail("biome templates could not be prepared"); yield break; }

            // Stages[0] exists here, because PrepareIsland returns true only after adding stage 0.
            SeamlessStage first = Stages[0];
            yield return first.Generate(true);
            if (RouteController.IsHost) ShareIds(first);
            else if (EarlyIds.TryGetValue(0, out int[] early)) { EarlyIds.Remove(0); first.ReceiveIds(early); }
            InstallFirst(first);
            // Set only after installation; this is what releases the client gate.
            InitialReady = true;

            Plugin.Log.LogInfo($"[Seamless] Ready: {RouteController.Stages.Count} stages, live slot {LiveIndex}.");
            // Building the next stage starts as soon as the first one is live.
            BuildNext(0);
        }

        private static void Fail(string why)
        {
            Plugin.Log.LogError("[Seamless] " + why + " - the route will play as normal levels from here.");
            // Failing still sets InitialReady, so held joiners are let through rather than waiting
            // out the gate.
            InitialReady = true; // release the hold
        }

        // Tear down everything the start of the level built that the seamless route intended
        // to generate itself, and record whether the stage-1 level is the island we keep.
        private static bool PrepareIsland()
        {
            List<ResolvedStage> route = RouteController.Stages;
            if (route.Count == 0) return false;

            MapHandler mh = Singleton<MapHandler>.Instance;

            // The biome the island is allowed to keep: the beach, plus the biome the route's first
            // stage is taken from. Every other Biome the level generator instantiated goes.
            RouteBiome firstBiome = route[0].Biome;
            if (!SeamlessCatalog.Templates.TryGetValue(firstBiome, out BiomeTemplate firstTpl)) return false;
            int firstSlot = firstTpl.Slot;

            HashSet<Biome.BiomeType> keep = new HashSet<Biome.BiomeType> { Biome.BiomeType.Shore };
            Biome.BiomeType? riderType = null;
            // The guard protects the firstSlot - 1 lookup when the first slot is 0 or lies beyond
            // the captured segments.
            if (firstSlot >= 1 && SeamlessCatalog.OriginalSegments.Length > firstSlot - 1)
            {
                riderType = SeamlessCatalog.OriginalSegments[firstSlot - 1].biome;
                keep.Add(riderType.Value);
            }

            // Taken out of the parent BEFORE it goes, so a spawn point filed under a destroyed
            // holder does not go with it.
            foreach (SpawnPoint sp in Object.FindObjectsByType<SpawnPoint>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                sp.transform.SetParent(null);

            int beforeCull = CountRegisteredViews();

            Biome[] biomes = Object.FindObjectsByType<Biome>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (Biome b in biomes)
            {
                if (b == null || b.transform.IsChildOf(SeamlessCatalog.Holder.transform)) continue;
                // Skips a biome only if its type is kept and it is active; inactive copies of kept
                // types are destroyed too.
                if (keep.Contains(b.biomeType) && b.gameObject.activeSelf) continue;
                // DestroyImmediate makes the removal visible right away, so the count below
                // already reflects it.
                Object.DestroyImmediate(b.gameObject);
            }

            void RemoveSegment(int oldIndex)
            {
                MapHandler.MapSegment oldSeg = SeamlessCatalog.OriginalSegments[oldIndex];
                if (oldSeg?.segmentParent != null) Object.DestroyImmediate(oldSeg.segmentParent);
            }

            Transform voidHolder = mh.transform.Find("VOID");
            if (voidHolder != null) Object.DestroyImmediate(voidHolder.gameObject);
            if (riderType.HasValue && riderType.Value != Biome.BiomeType.Shore)
                RemoveSegment(firstSlot - 1);

            int registered = CountRegisteredViews();
            Plugin.Log.LogInfo($"[Seamless] Island trimmed: {beforeCull} -> {registered} network objects in use.");

            MapHandler.MapSegment[] subs = (MapHandler.MapSegment[])SeamlessCatalog.OriginalSegments.Clone();
            // Only slots 0 and 1 are ever used; slots 2 and up become disabled empty placeholders.
            for (int i = 2; i < subs.Length; i++) subs[i] = Placeholder(i);

            if (firstBiome == RouteBiome.Shore)
            {
                // Slot 0: the existing level itself is wrapped as stage 0.
                Stages.Add(SeamlessStage.WrapExisting(0, firstTpl, route[0].Level, subs[0], SeamlessCatalog.SlotFog[0]));
                subs[1] = Placeholder(1); // the plateau does not repeat
            }
            else
            {
                // The rider's original biome holder goes - it was built for the jump template.
                MapHandler.MapSegment rider = SeamlessCatalog.OriginalSegments[0];
                if (rider?.segmentParent != null) Object.DestroyImmediate(rider.segmentParent);
                // When the rider itself is slot 0, its campfire is kept as part of the reused
                // segment.
                if (rider?.segmentCampfire != null && firstSlot - 1 != 0) Object.DestroyImmediate(rider.segmentCampfire);
                subs[0] = SeamlessCatalog.OriginalSegments[firstSlot - 1];
                // Both branches make sure slot 0 has a non-null parent.
                if (firstSlot - 1 == 0) subs[0] = WithPlaceholderParent(subs[0]);
                else if (subs[0].segmentParent == null) subs[0] = WithPlaceholderParent(subs[0]);

                SeamlessStage plateau = SeamlessStage.Create(0, firstTpl, route[0].Level, Vector3.zero, false);
                Stages.Add(plateau);
                subs[1] = Placeholder(1);
            }

            // Assigned last, after every destroy above has happened.
            mh.segments = subs;
            return true;
        }

        // ViewID zero is a client's own object, 1000+ a player's.
        private static int CountRegisteredViews()
            => Object.FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Count(v => v.ViewID > 0 && v.ViewID < 1000);

        private static MapHandler.MapSegment WithPlaceholderParent(MapHandler.MapSegment seg)
        {
            if (seg.segmentParent != null) return seg;
            GameObject ph = new GameObject("Atlas_EmptyClimb"); ph.SetActive(false);
            AccessTools.Field(typeof(MapHandler.MapSegment), "_segmentParent").SetValue(seg, ph);
            return seg;
        }

        private static MapHandler.MapSegment Placeholder(int i)
        {
            MapHandler.MapSegment seg = new MapHandler.MapSegment();
            GameObject ph = new GameObject("Atlas_EmptySegment" + i); ph.SetActive(false);
            AccessTools.Field(typeof(MapHandler.MapSegment), "_segmentParent").SetValue(seg, ph);
            AccessTools.Field(typeof(MapHandler.MapSegment), "_biome").SetValue(seg, Biome.BiomeType.Peak);
            return seg;
        }

        // ---- Installing the sequence ----

        private static void InstallFirst(SeamlessStage first)
        {
            MapHandler mh = Singleton<MapHandler>.Instance;
            // The Shore is the existing level, so nothing is installed and it stays in slot 0.
            if (first.Tpl.Biome == RouteBiome.Shore)
            {
                first.Installed = true;
                LiveIndex = 0;
                return;
            }

            first.Install();
            mh.segments[1] = first.MapSegment;
            // Slot 0 keeps the fog of the biome before the first stage; slot 1 uses the first
            // stage's own fog.
            SetOrigin(0, SeamlessCatalog.SlotFog[first.Tpl.Slot - 1]);
            SetOrigin(1, first.Fog);
            LiveIndex = 1;
        }

        private static void SetOrigin(int index, FogSphereOrigin origin)
        {
            OrbFogHandler ofh = Singleton<OrbFogHandler>.Instance;
            if (ofh == null || origin == null) return;
            if (!(OriginsField.GetValue(ofh) is FogSphereOrigin[] arr)) return;
            // An index beyond the origins array is ignored.
            if (index < arr.Length) arr[index] = origin;
        }

        // ---- Building ahead ----

        // Build the stage after `current`, placed so that its entry meets the current stage's exit.
        private void BuildNext(int current)
        {
            int nextIndex = current + 1;
            List<ResolvedStage> route = RouteController.Stages;
            // Returns when the route has no further stage or the stage is already built, so
            // repeated calls for the same index build it only once.
            if (nextIndex >= route.Count || nextIndex < Stages.Count) return;

            SeamlessStage cur = Stages[current];
            if (!SeamlessCatalog.Templates.TryGetValue(route[nextIndex].Biome, out BiomeTemplate tpl))
            { Plugin.Log.LogError($"[Seamless] No template for {route[nextIndex].Biome}."); return; }

            Vector3 entry = SeamlessCatalog.SlotEntry[tpl.Slot];
            // Shift that lands the template's entry on the current exit. For example, exit (10,
            // 200, 900) and entry (0, 150, 400) give a delta of (10, 50, 500).
            Vector3 delta = cur.Exit - entry;
            SeamlessStage next = SeamlessStage.Create(nextIndex, tpl, route[nextIndex].Level, delta, true);
            Stages.Add(next);
            StartCoroutine(GenerateAndShare(next));
        }

        private IEnumerator GenerateAndShare(SeamlessStage stage)
        {
            yield return stage.Generate(false);
            if (RouteController.IsHost) ShareIds(stage);
            else if (EarlyIds.TryGetValue(stage.Index, out int[] early))
            { EarlyIds.Remove(stage.Index); stage.ReceiveIds(early); }
        }

        private static void ShareIds(SeamlessStage stage)
        {
            // The host applies its own ids before sending them, so its views are numbered even if
            // no client is listening.
            int[] ids = stage.AllocateIds();
            stage.ReceiveIds(ids);
            RouteController.Instance?.SendSeamlessIds(stage.Index, ids);
        }

        // A client may receive the host's ids before it has built the stage, so they are kept
        // until the stage is generated.
        public static void OnIds(int index, int[] ids)
        {
            // Ids for a stage not yet generated are kept in EarlyIds and, if the stage object
            // exists, also in PendingIds. A second message for the same index overwrites the
            // first.
            SeamlessStage stage = index < Stages.Count ? Stages[index] : null;
            if (stage != null && stage.Generated) stage.ReceiveIds(ids);
            else EarlyIds[index] = ids;
            if (stage != null && !stage.Generated) stage.PendingIds = ids;
        }

        // ---- Advancing: retire k, activate k + 1 ----

        public void RequestAdvance()
        {
            if (_advancing) return; // one transition at a time
            StartCoroutine(AdvanceRoutine(RouteController.StageIndex));
        }

        private IEnumerator AdvanceRoutine(int k)
        {
            _advancing = true;

            // Never advance onto a biome still building - give it as long as it needs.
            float waitStart = Time.realtimeSinceStartup;
            float lastNote = 0f;
            // No timeout: the loop waits until stage k + 1 both exists and reports Ready, and logs
            // at most once every 10 s while waiting.
            while (k + 1 >= Stages.Count || !Stages[k + 1].Ready)
            {
                if (Time.realtimeSinceStartup - lastNote > 10f)
                {
                    lastNote = Time.realtimeSinceStartup;
                    Plugin.Log.LogInfo($"[Seamless] Waiting for the next biome to finish forming ({Time.realtimeSinceStartup - waitStart:0}s)...");
                }
                yield return null;
            }

            SeamlessStage cur = Stages[k], next = Stages[k + 1];
            MapHandler mh = Singleton<MapHandler>.Instance;

            next.Install();
            // Lighting a campfire in the new stage again targets Tropics, so every advance goes
            // through the same two-slot rotation.
            foreach (Campfire c in next.Campfires()) c.advanceToSegment = Segment.Tropics;

            SeamlessStage retired = null;
            // LiveIndex 0 means the Shore level is stage 0 in slot 0, so only slot 1 is
            // replaced. Otherwise both slots rotate: the cleared stage moves to slot 0, the next
            // one to slot 1, and currentSegment is reset to 0 so the move to Tropics below lands
            // on slot 1.
            if (LiveIndex == 0)
            {
                mh.segments[1] = next.MapSegment;
                SetOrigin(1, next.Fog);
            }
            else
            {
                // Stage k - 1 held slot 0 until now; it is destroyed only at the end, after the
                // slots no longer point at it.
                retired = k >= 1 ? Stages[k - 1] : null;
                mh.segments[0] = cur.MapSegment;
                mh.segments[1] = next.MapSegment;
                SetOrigin(0, cur.Fog);
                SetOrigin(1, next.Fog);
                CurrentSegmentField.SetValue(mh, 0);
            }

            LiveIndex = 1;
            // The stage index moves before GoToSegment, so Live and IsLiveCampfire already report
            // the new stage during the move.
            RouteController.SetStageIndex(k + 1);
            Plugin.Log.LogInfo($"[Seamless] Advancing to stage {k + 1}: {next.Tpl.Biome} (seed {next.Seed}).");
            mh.GoToSegment(Segment.Tropics);
            // Cleared before the waits below, so another advance can start while this stage is
            // still being retired.
            _advancing = false;
            BuildNext(k + 1);

            // Wait on the activation itself, not a timer.
            float t0 = Time.realtimeSinceStartup;
            while (next.Segment != null && !next.Segment.activeInHierarchy && Time.realtimeSinceStartup - t0 < 180f) yield return null;
            Plugin.Log.LogInfo($"[Seamless] Stage {k + 1} is live after {Time.realtimeSinceStartup - t0:0.0}s.");
            // The old stage is retired 5 s after the new one is active.
            yield return new WaitForSecondsRealtime(5f);
            if (cur.Tpl.Biome != RouteBiome.Shore)
                cur.RetireSegment();
            else if (cur.Segment != null)
                cur.Segment.SetActive(false);

            // The retired segment gets a fresh, disabled, empty parent, so the map handler never
            // holds a null parent for it.
            if (cur.MapSegment != null && cur.Tpl.Biome != RouteBiome.Shore)
            {
                GameObject ph = new GameObject("Atlas_EmptyClimb"); ph.SetActive(false);
                AccessTools.Field(typeof(MapHandler.MapSegment), "_segmentParent").SetValue(cur.MapSegment, ph);
            }
            if (retired != null && retired.Tpl.Biome != RouteBiome.Shore) retired.Destroy();
        }

        // ---- Campfire decisions ----

        // True only for a campfire owned by the live stage.
        public static bool IsLiveCampfire(Campfire c) => Live != null && Live.Owns(c);
    }

    // A joiner must not put its player on the island before the route exists. The gate replays
    // the warp once the route is installed, and releases instantly on the host and in any
    // unseamless run.
    internal static class SeamlessClientGate
    {
        public static bool ShouldHold => RouteController.Seamless && RouteController.Active
            && !RouteController.IsHost && !SeamlessDirector.InitialReady && GameHandler.IsOnIsland;

        public static IEnumerator Replay(System.Action action)
        {
            float t0 = Time.realtimeSinceStartup;
            while (!SeamlessDirector.InitialReady && Time.realtimeSinceStartup - t0 < 90f) yield return null;
            action();
        }
    }

    [HarmonyPatch(typeof(GameUtils), "RPC_WarpToSegment")]
    internal static class SeamlessHoldWarpPatch
    {
        private static bool Prefix(GameUtils __instance, int segment)
        {
            if (!SeamlessClientGate.ShouldHold) return true;
            var m = AccessTools.Method(typeof(GameUtils), "RPC_WarpToSegment");
            // The replayed call passes through this prefix again and goes ahead only once
            // ShouldHold is false.
            SeamlessDirector.Instance.StartCoroutine(SeamlessClientGate.Replay(() => m.Invoke(__instance, new object[] { segment })));
            return false;
        }
    }

    [HarmonyPatch(typeof(CharacterSpawner), nameof(CharacterSpawner.RPC_NewPlayerSpawn))]
    internal static class SeamlessHoldSpawnPatch
    {
        private static bool Prefix(CharacterSpawner __instance, Segment currentMapStage, bool canRevive, int lastReviveSegment, PhotonMessageInfo info)
        {
            if (!SeamlessClientGate.ShouldHold) return true;
            SeamlessDirector.Instance.StartCoroutine(SeamlessClientGate.Replay(() =>
                __instance.RPC_NewPlayerSpawn(currentMapStage, canRevive, lastReviveSegment, info)));
            return false;
        }
    }
}
