using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakAtlas
{
    /// <summary>
    /// Runs a multi-stage "route" through The Peak's mountain segments.
    ///
    /// A normal run is the 5 biomes in fixed order on one island. A route picks its own
    /// biomes and order (e.g. Alpine -> Mesa -> Gloom). Stages are chained by walking
    /// through each island's campfire: on the same level that is a natural continue or a warp
    /// ahead; on another level the scene is changed and the scout is restored.
    ///
    /// Everything here is host-driven. The host holds the plan and sends it, and each
    /// stage change, to the other scouts.
    /// </summary>
    public class RouteController : MonoBehaviourPunCallbacks, IOnEventCallback
    {
        /// <summary>
        /// Every route message travels under this one event code; OnEvent drops events with any
        /// other code.
        /// </summary>
        private const byte EventCode = 187;

        public static RouteController Instance { get; private set; }
        public static List<ResolvedStage> Stages { get; private set; } = new List<ResolvedStage>();
        public static bool Active { get; private set; }
        public static int StageIndex { get; private set; }

        public static bool Seamless { get; private set; }

        /// <summary>Set while the final checkpoint is being completed.</summary>
        public static bool Finishing { get; private set; }
        /// <summary>
        /// Clamped so an out-of-range index reads the first or last stage. Stages must not be
        /// empty, so callers check Stages.Count first.
        /// </summary>
        public static ResolvedStage Current => Stages[Mathf.Clamp(StageIndex, 0, Stages.Count - 1)];
        /// <summary>
        /// Outside a room (solo or offline) this client counts as the host.
        /// </summary>
        public static bool IsHost => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

        // ---------------------------------------------------------------- arrival state
        private enum Arrival { None, Fresh, Hop }
        private static Arrival _arrival = Arrival.None;
        private static bool _sceneLoadedSinceRequest;
        private static bool _restoreRequested;
        private static Coroutine _arriveRoutine;
        private static bool _hopInProgress;
        // Bumped by every plan and restart, so a hop or jump still waiting from an older one is dropped.
        private static int _planVersion;
        private static bool _earlyJumped;
        private static float _sceneLoadedAt;

        /// <summary>True while on the island.</summary>
        public static bool InRun => GameHandler.IsOnIsland;

        // carried across a level change so the scout does not lose stamina / items
        private static bool _hasSnapshot;
        /// <summary>
        /// Carried from the Hop message to the first Update after Arrived, then cleared. Each
        /// snapshot is applied at most once.
        /// </summary>
        private static ReconnectData _snapshot;
        private static byte[] _achievementSnapshot;

        // and the one thing the game does that reads as a restart: it re-rolls the run id and
        // the time since it started. Stash both and put them back after the hop.
        private static bool _hasRunSnapshot;
        private static Guid _runId;
        private static float _runTime;
        private static int _day;
        private static float _timeOfDay;

        /// <summary>
        /// Looked up by name, so these can be null. Both call sites check for null before invoking.
        /// </summary>
        private static System.Reflection.MethodInfo _applyReconnect;
        private static System.Reflection.MethodInfo _endGame;

        /// <summary>
        /// Payload layout is [byte Msg, args...]. Plan carries plan string, stage index,
        /// fresh-arrival flag and seamless flag, in that order.
        /// </summary>
        private enum Msg : byte
        {
            Plan = 1,
            Stage = 2,
            Hop = 3,
            Arrived = 4,
            Restart = 5,
            Airport = 6,
            ReloadVanilla = 7,
            SeamlessIds = 8
        }

        void Awake()
        {
            Instance = this;
            SceneManager.sceneLoaded += OnSceneLoaded;
            _applyReconnect = AccessTools.Method(typeof(CharacterSpawner), "ApplyAndPushReconnectData");
            _endGame = AccessTools.Method(typeof(Character), "EndGame");
        }

        // ---------------------------------------------------------------- host-side api

        /// <summary>Called from the kiosk's start coroutine (host only). Sends the route plan,
        /// then starts the island load on the first stage's level.</summary>
        public static bool TryStartRoute(AirportCheckInKiosk kiosk, int ascent, byte[] settings)
        {
            // Returning false lets the kiosk start a normal run.
            if (Plugin.Mode.Value == RouteMode.Vanilla) return false;

            var specs = RouteSpec.CurrentSpecs();
            if (specs.Count == 0) return false;

            var wantSeamless = Plugin.Seamless.Value && RouteSpec.SeamlessSupported(specs);
            if (Plugin.Seamless.Value && !wantSeamless)
                Plugin.Log.LogWarning("Seamless mode does not support this route yet "
                                      + "(Kiln, Citadel, Peak, or Shore after the start) - using level changes.");

            var resolved = wantSeamless
                ? RouteSpec.ResolveSeamless(specs, new System.Random())
                : RouteSpec.Resolve(specs, new System.Random());
            // An empty resolution means no stage could be mapped to a level.
            if (resolved.Count == 0)
            {
                Plugin.Log.LogWarning("Route could not be resolved (no level data?) - starting a normal run.");
                return false;
            }

            Plugin.Log.LogInfo((wantSeamless ? "Starting seamless route: " : "Starting route: ")
                               + string.Join(" -> ", resolved.Select(s => s.ToString())));
            // Sent before the load RPC. Send handles it locally at once, so the host has its plan
            // and a Fresh arrival pending before its own scene load starts.
            Instance.Send(Msg.Plan, RouteSpec.Serialize(resolved), 0, true, wantSeamless);

            // Seamless routes always load the single seamless island, whatever the first stage's
            // level is.
            var scene = wantSeamless ? SeamlessScene : LevelCatalog.SceneName(resolved[0].Level);
            if (!string.IsNullOrWhiteSpace(Plugin.DebugSceneOverride.Value))
                scene = Plugin.DebugSceneOverride.Value.Trim();
            kiosk.photonView.RPC("BeginIslandLoadRPC", RpcTarget.All, scene, ascent, settings);
            return true;
        }

        /// <summary>
        /// Decides what a lit campfire means for the route: natural continue, a warp ahead on
        /// the same level, a hop to another level, or the end of the route.
        /// </summary>
        public enum CampfireAction { Vanilla, Natural, Jump, Hop, Finish, Seamless, Ignore }

        /// <summary>
        /// Returns what should happen to this campfire. Natural also advances StageIndex here,
        /// before AfterCampfire broadcasts it.
        /// </summary>
        public static CampfireAction OnCampfireLit(Campfire fire)
        {
            if (!Active || Stages.Count == 0) return CampfireAction.Vanilla;

            if (Seamless && SeamlessCatalog.Ready)
            {
                // Campfires of stages that are not live are ignored rather than handled by the
                // game.
                if (!SeamlessDirector.IsLiveCampfire(fire)) return CampfireAction.Ignore;
                if (StageIndex >= Stages.Count - 1)
                {
                    Banner.Show("ROUTE COMPLETE!", 6f);
                    Finishing = true;
                    return CampfireAction.Finish;
                }
                SeamlessDirector.Instance?.RequestAdvance();
                return CampfireAction.Seamless; // host-side expand; no scene change
            }

            // For the fire that ends stage segment 1 this is 2. Any other value means the fire is
            // not this stage's exit.
            var segment = (int)fire.advanceToSegment;
            var stage = Current;

            if (segment != stage.Segment + 1)
            {
                // a campfire that does not belong to the current route level; the game's own
                // handling stands
                Plugin.Log.LogWarning($"Campfire leads to segment {segment} but stage {StageIndex + 1} is "
                    + $"segment {stage.Segment}; leaving it to the game.");
                return CampfireAction.Vanilla;
            }

            if (StageIndex >= Stages.Count - 1)
            {
                // Peak: leave the campfire alone and let the game's own ending run.
                // Anywhere else, finish the route instead of looping back.
                if (stage.Biome == RouteBiome.Peak) return CampfireAction.Vanilla;
                Banner.Show("ROUTE COMPLETE!", 6f);
                Finishing = true;
                return CampfireAction.Finish;
            }

            var next = Stages[StageIndex + 1];
            // The next stage is exactly the segment this fire opens on the same level, so the
            // game's own continue gets there.
            if (next.Level == stage.Level && next.Segment == segment)
            {
                StageIndex++;
                ShowStageBanner();
                return CampfireAction.Natural;
            }
            // The next stage is further up the same level: warp instead of reloading the scene.
            if (next.Level == stage.Level && next.Segment > segment)
            {
                Banner.Show($"NEXT: {RouteSpec.Display(next.Biome)}  -  SEED {next.Level}",
                    Plugin.HopDelaySeconds.Value + 2f);
                return CampfireAction.Jump;
            }

            // Another level, or an earlier segment on the same one, which cannot be reached by
            // walking: change the scene.
            Banner.Show($"NEXT: {RouteSpec.Display(next.Biome)}  -  SEED {next.Level}",
                Plugin.HopDelaySeconds.Value + 2f);
            return CampfireAction.Hop;
        }

        /// <summary>
        /// Drives the route after the campfire has been handed the event (host only).
        /// </summary>
        public void AfterCampfire(CampfireAction action)
        {
            if (!IsHost) return;

            switch (action)
            {
                case CampfireAction.Natural:
                    Send(Msg.Stage, StageIndex);
                    PreloadUpcoming();
                    break;
                case CampfireAction.Jump:
                    // -1 means use the configured hop delay.
                    StartCoroutine(JumpRoutine(StageIndex + 1, -1f));
                    break;
                case CampfireAction.Hop:
                    StartCoroutine(HopRoutine(StageIndex + 1));
                    break;
                case CampfireAction.Finish:
                    // nothing to hand over to: award the actual end-of-run achievements, then
                    // close the run out the way the game normally would
                    StartCoroutine(FinishRoutine());
                    break;
            }
        }

        /// <summary>
        /// _hopInProgress blocks a second hop or jump from starting. On this path it is cleared
        /// only by the host's ArriveRoutine, by ClearRoute, or below if the route ended or was
        /// replanned during the delay.
        /// </summary>
        private IEnumerator HopRoutine(int nextIndex, float delay = -1f)
        {
            if (_hopInProgress) yield break;
            _hopInProgress = true;
            int plan = _planVersion;

            // A negative configured delay is treated as 0.
            yield return new WaitForSecondsRealtime(delay >= 0f ? delay : Mathf.Max(0f, Plugin.HopDelaySeconds.Value));
            if (!Active || plan != _planVersion)
            {
                _hopInProgress = false;
                yield break;
            }

            // The host stashes the run clock before any client starts loading. Each client
            // snapshots its own scout when the Hop message arrives.
            SnapshotRunClock();
            Send(Msg.Hop, nextIndex);
        }

        /// <summary>
        /// Skip the pointless scene reload for consecutive stages on the same level:
        /// warps ahead in place and moves on to the next stage.
        /// </summary>
        private IEnumerator JumpRoutine(int nextIndex, float delay)
        {
            if (_hopInProgress) yield break;
            _hopInProgress = true;
            int plan = _planVersion;

            yield return new WaitForSecondsRealtime(delay >= 0f ? delay : Mathf.Max(0f, Plugin.HopDelaySeconds.Value));
            // Cleared straight after the delay, because a jump loads no scene and so never reaches
            // ArriveRoutine.
            _hopInProgress = false;
            // The route may have been cleared or replaced while waiting.
            if (!Active || plan != _planVersion || nextIndex >= Stages.Count) yield break;

            Plugin.Log.LogInfo($"Warping ahead to segment {Stages[nextIndex].Segment} ({Stages[nextIndex].Biome}) on the same level.");
            MapHandler.JumpToSegment((Segment)Stages[nextIndex].Segment);
            Send(Msg.Stage, nextIndex);
            ShowStageBanner();
            PreloadUpcoming();
        }

        private IEnumerator FinishRoutine()
        {
            // let the campfire's own lighting animation play out before the run ends
            yield return new WaitForSecondsRealtime(1.5f);

            var character = Character.localCharacter;
            // Skips the ending when the end screen is already open, so the run is not closed
            // twice.
            bool alreadyOver = GUIManager.instance != null
                               && GUIManager.instance.endScreen != null
                               && GUIManager.instance.endScreen.isOpen;
            if (character != null && _endGame != null && !alreadyOver)
            {
                Plugin.Log.LogInfo("Route complete - ending the run.");
                _endGame.Invoke(character, null); // awards the real end-of-run achievements
            }
        }

        /// <summary>Restarts the route, or reloads the level of a vanilla run.</summary>
        public void RequestRestart()
        {
            // Ignored during a load so a restart cannot start on top of a scene change.
            if (!IsHost || LoadingScreenHandler.loading) return;
            // vanilla run in progress: reload it.
            if (!Active && GameHandler.IsOnIsland)
            {
                // Clients reload by the host's scene name, so everyone lands on the same level.
                Send(Msg.ReloadVanilla, SceneManager.GetActiveScene().name);
                return;
            }
            if (!Active) return;
            // Resends the whole plan so every client restarts from stage 0 with the same stages.
            Send(Msg.Restart, RouteSpec.Serialize(Stages));
        }

        public void RequestAirport()
        {
            if (!IsHost || LoadingScreenHandler.loading) return;
            Send(Msg.Airport);
        }

        /// <summary>
        /// Debug: host triggers the next route leg without standing by the campfire.
        /// In seamless mode, lights the live stage's campfire.
        /// </summary>
        public void RequestSkip()
        {
            if (!IsHost || LoadingScreenHandler.loading || !MapHandler.ExistsAndInitialized) return;
            if (!Active)
            {
                // vanilla run: advance to the game's own next segment
                MapHandler.JumpToNextSegment();
                return;
            }

            if (Seamless && SeamlessCatalog.Ready)
            {
                var campfire = SeamlessDirector.Live?.Campfires().FirstOrDefault();
                var view = campfire != null
                    ? AccessTools.Field(typeof(Campfire), "view").GetValue(campfire) as PhotonView
                    : null;
                if (view != null)
                    view.RPC("Light_Rpc", RpcTarget.All, true, 0f);
                else
                    Plugin.Log.LogWarning("[Seamless] Skip: the live stage has no networked campfire yet.");
                return;
            }

            if (StageIndex >= Stages.Count - 1)
            {
                // last stage: light the campfire so the route finishes through it;
                // on Peak, or without a campfire, end the run directly.
                var fire = MapHandler.CurrentCampfire;
                var view = fire != null
                    ? AccessTools.Field(typeof(Campfire), "view").GetValue(fire) as PhotonView
                    : null;
                // On Peak, lighting the fire would return Vanilla and finish nothing, so the run
                // is ended directly.
                if (view != null && Current.Biome != RouteBiome.Peak)
                {
                    view.RPC("Light_Rpc", RpcTarget.All, true, 0f);
                }
                else
                {
                    Finishing = true;
                    StartCoroutine(FinishRoutine());
                }
                return;
            }

            var stage = Current;
            var next = Stages[StageIndex + 1];
            // Same-level advance: warp with no delay. Otherwise hop after half a second.
            if (next.Level == stage.Level && next.Segment > stage.Segment)
            {
                StartCoroutine(JumpRoutine(StageIndex + 1, 0f));
                return;
            }

            Banner.Show($"NEXT: {RouteSpec.Display(next.Biome)}  -  SEED {next.Level}", 3f);
            StartCoroutine(HopRoutine(StageIndex + 1, 0.5f));
        }

        /// <summary>
        /// Raised to the other clients only; the sender applies the same data directly. Offline,
        /// only the local handling runs.
        /// </summary>
        private void Send(Msg msg, params object[] args)
        {
            var data = new object[args.Length + 1];
            data[0] = (byte)msg;
            Array.Copy(args, 0, data, 1, args.Length);

            if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
                PhotonNetwork.RaiseEvent(EventCode, data,
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                    SendOptions.SendReliable);

            Handle(data); // the event never comes back to its sender
        }

        // ---------------------------------------------------------------- receiving

        public void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code != EventCode) return;
            // route messages only ever come from the host
            var master = PhotonNetwork.MasterClient;
            // Only the current master's events are obeyed. The host never receives its own events
            // here.
            if (master == null || photonEvent.Sender != master.ActorNumber) return;
            // Payloads that are not a non-empty object array are dropped.
            if (!(photonEvent.CustomData is object[] p) || p.Length == 0) return;
            try { Handle(p); }
            catch (Exception e) { Plugin.Log.LogError("Route message failed: " + e); }
        }

        public override void OnPlayerEnteredRoom(Player newPlayer)
        {
            // a late joiner gets the current plan and stage
            if (!Active || !PhotonNetwork.IsMasterClient) return;
            // Same layout as a Plan message but with fresh arrival false and the live StageIndex,
            // so the joiner learns the route without starting a stage arrival.
            PhotonNetwork.RaiseEvent(EventCode,
                new object[] { (byte)Msg.Plan, RouteSpec.Serialize(Stages), StageIndex, false, Seamless },
                new RaiseEventOptions { TargetActors = new[] { newPlayer.ActorNumber } },
                SendOptions.SendReliable);
        }

        private void Handle(object[] p)
        {
            // The casts below throw on a malformed payload. Only the OnEvent path catches that.
            var msg = (Msg)(byte)p[0];
            switch (msg)
            {
                case Msg.Plan:
                    SetPlan((string)p[1], (int)p[2]);
                    // Older payloads without the fifth element, or with a non-bool there, mean not
                    // seamless.
                    Seamless = p.Length > 4 && p[4] is bool b && b;
                    if ((bool)p[3]) BeginArrival(Arrival.Fresh, true);
                    PreloadUpcoming();
                    break;

                case Msg.Stage:
                    StageIndex = (int)p[1];
                    break;

                case Msg.Hop:
                {
                    // A Hop received with no active route is ignored.
                    if (!Active) return;
                    // Taken before StageIndex changes and before the current scene unloads.
                    SnapshotLocalScout();
                    StageIndex = (int)p[1];
                    // false keeps the run-clock snapshot the host took in HopRoutine.
                    BeginArrival(Arrival.Hop, false);
                    LoadScene(SceneFor(Current), networked: true, LoadingScreen.LoadingScreenType.Plane, extraWait: 0f);
                    break;
                }

                case Msg.Arrived:
                    StageIndex = (int)p[1];
                    // Update applies the scout snapshot once the local character is initialized.
                    _restoreRequested = true;
                    break;

                case Msg.Restart:
                    // Restart always begins at stage 0 and drops any carried scout or clock.
                    SetPlan((string)p[1], 0);
                    BeginArrival(Arrival.Fresh, true);
                    Banner.Show("RESTARTING ROUTE", 3f);
                    LoadScene(SceneFor(Current), networked: true, LoadingScreen.LoadingScreenType.Plane, extraWait: 0f);
                    break;

                case Msg.SeamlessIds:
                    // The host is the sender of these ids and skips its own copy.
                    if (!IsHost)
                        SeamlessDirector.OnIds((int)p[1], (int[])p[2]);
                    break;

                case Msg.ReloadVanilla:
                    ClearRoute();
                    LoadScene((string)p[1], networked: true, LoadingScreen.LoadingScreenType.Plane, extraWait: 0f);
                    break;

                case Msg.Airport:
                    ClearRoute();
                    // Each client loads the airport locally, not through a networked load.
                    LoadScene("Airport", networked: false, LoadingScreen.LoadingScreenType.Basic, extraWait: 3f);
                    break;
            }
        }

        /// <summary>
        /// Example: index 7 with 3 stages gives 2. An empty plan gives index 0 and an inactive
        /// route.
        /// </summary>
        private static void SetPlan(string plan, int index)
        {
            Stages = RouteSpec.Deserialize(plan);
            _planVersion++;
            StageIndex = Mathf.Clamp(index, 0, Math.Max(0, Stages.Count - 1));
            Active = Stages.Count > 0;
        }

        // ---------------------------------------------------------------- seamless

        public const string SeamlessScene = "WilIsland";

        /// <summary>
        /// Not clamped; the caller keeps i inside Stages.
        /// </summary>
        internal static void SetStageIndex(int i) => StageIndex = i;

        private static string SceneFor(ResolvedStage stage)
            => Seamless ? SeamlessScene : LevelCatalog.SceneName(stage.Level);

        /// <summary>
        /// Unlike Send, this is not handled locally.
        /// </summary>
        public void SendSeamlessIds(int stage, int[] ids)
        {
            if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
                PhotonNetwork.RaiseEvent(EventCode, new object[] { (byte)Msg.SeamlessIds, stage, ids },
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                    SendOptions.SendReliable);
        }

        /// <summary>
        /// Returns every piece of route and arrival state to "no route".
        /// </summary>
        private static void ClearRoute()
        {
            Active = false;
            Seamless = false;
            Finishing = false;
            SeamlessDirector.ResetAll();
            Stages = new List<ResolvedStage>();
            StageIndex = 0;
            _arrival = Arrival.None;
            _restoreRequested = false;
            _hasSnapshot = false;
            _hasRunSnapshot = false;
            _hopInProgress = false;
        }

        /// <summary>
        /// Resets the per-arrival flags so that only a scene loaded after this call counts as the
        /// arrival.
        /// </summary>
        private static void BeginArrival(Arrival kind, bool clearSnapshot)
        {
            _arrival = kind;
            _earlyJumped = false;
            _sceneLoadedSinceRequest = false;
            _restoreRequested = false;
            if (clearSnapshot)
            {
                _hasSnapshot = false;
                _hasRunSnapshot = false;
            }
        }

        private static void LoadScene(string scene, bool networked, LoadingScreen.LoadingScreenType screen, float extraWait)
        {
            // An empty scene name loads nothing.
            if (string.IsNullOrEmpty(scene)) return;

            Plugin.Log.LogInfo($"Loading {scene}");
            MenuWindow.CloseAllWindows();
            GameHandler.AddStatus<SceneSwitchingStatus>(new SceneSwitchingStatus());

            var loading = Zorro.Core.RetrievableResourceSingleton<LoadingScreenHandler>.Instance;
            loading.Load(screen, null, new[] { loading.LoadSceneProcess(scene, networked, true, extraWait) });
        }

        // ---------------------------------------------------------------- joining mid-level

        /// <summary>
        /// The segment the arriving level should be warped to, or -1 if no jump is wanted.
        /// </summary>
        public static int ArrivalSegment
        {
            get
            {
                // Stays -1 until a scene has loaded after the arrival request.
                if (!Active || _arrival == Arrival.None || !_sceneLoadedSinceRequest) return -1;
                if (Stages.Count == 0) return -1;
                if (Seamless)
                    return SeamlessDirector.InitialJumpIndex;
                var s = Current.Segment;
                // Segment 0 is where a level starts anyway, so no warp is asked for.
                return s > 0 ? s : -1;
            }
        }

        public static bool ArrivalIsHop => _arrival == Arrival.Hop;

        /// <summary>
        /// Decides whether the spawn coroutine may run. When a jump is wanted and the level is
        /// not yet ready, spawning is held back; once it can warp, it warps and lets it go.
        /// </summary>
        public static bool HostSpawnGate()
        {
            // Only the host gates spawning; clients always pass.
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return true;

            // Seamless: spawning is held until the director's first stage is ready, for up to 90 s
            // of real time after the scene loaded.
            if (Seamless && Active && _arrival != Arrival.None && _sceneLoadedSinceRequest && GameHandler.IsOnIsland
                && !SeamlessDirector.InitialReady
                && Time.realtimeSinceStartup - _sceneLoadedAt < 90f)
                return false;

            int segment = ArrivalSegment;
            // Once the warp has been done or given up on, the gate stays open.
            if (segment <= 0 || _earlyJumped || !GameHandler.IsOnIsland) return true;

            // Zorro.Stopwatch measures Unity time, which leaps forward on asset loads, so it
            // is no good as a local CPU timeout. Use real time instead.
            if (Time.realtimeSinceStartup - _sceneLoadedAt > 30f)
            {
                Plugin.Log.LogWarning("Level was not ready in time; spawning normally and warping afterwards.");
                _earlyJumped = true;
                return true;
            }

            // Returning false holds the spawn coroutine until the map exists.
            if (!MapHandler.ExistsAndInitialized) return false;

            // Set before warping so a warp that throws is not retried on every call.
            _earlyJumped = true;
            if ((int)MapHandler.CurrentSegmentNumber != segment)
            {
                Plugin.Log.LogInfo($"Warping level to segment {segment} ({Current.Biome}) before spawning scouts.");
                try { MapHandler.JumpToSegment((Segment)segment); }
                catch (Exception e) { Plugin.Log.LogError("Early warp failed: " + e); }
            }
            return true;
        }

        /// <summary>
        /// Scouts spawn at the previous campfire, the start of the target segment, but only once
        /// the map is already on that segment. Null leaves the default spawn.
        /// </summary>
        public static Transform ArrivalSpawnPoint()
        {
            var segment = ArrivalSegment;
            if (segment <= 0 || !MapHandler.ExistsAndInitialized) return null;
            if ((int)MapHandler.CurrentSegmentNumber != segment) return null;
            var fire = MapHandler.PreviousCampfire;
            return fire != null ? fire.transform : null;
        }

        // ---------------------------------------------------------------- scene handling

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Leaving to a menu or the airport ends any route.
            if (scene.name == "Airport" || scene.name == "Title" || scene.name == "MainMenu")
            {
                ClearRoute();
                LevelCatalog.EnsureLoaded();
                if (scene.name == "Airport" && Plugin.AutoStartFromAirport.Value)
                    StartCoroutine(AutoStart());
                return;
            }

            if ((Plugin.DumpLevelLayout.Value && scene.name.StartsWith("Level_"))
                || (Plugin.DumpLevelLayout.Value && scene.name == SeamlessScene))
                StartCoroutine(LevelProbe.Run(scene.name));

            // Scenes loaded with no arrival pending are not part of a route change.
            if (_arrival == Arrival.None) return;
            _sceneLoadedSinceRequest = true;
            _sceneLoadedAt = Time.realtimeSinceStartup;
            if (Seamless && scene.name == SeamlessScene)
                SeamlessDirector.Instance?.BeginOnIsland();
            // A second load during one arrival restarts the arrival routine instead of running
            // two.
            if (_arriveRoutine != null) StopCoroutine(_arriveRoutine);
            _arriveRoutine = StartCoroutine(ArriveRoutine());
        }

        private IEnumerator AutoStart()
        {
            yield return new WaitForSecondsRealtime(6f);
            if (!IsHost) yield break; // the host's StartGame is what brings the clients along
            var kiosk = UnityEngine.Object.FindAnyObjectByType<AirportCheckInKiosk>();
            if (kiosk == null) { Plugin.Log.LogWarning("AutoStart: no kiosk found."); yield break; }
            Plugin.Log.LogInfo("AutoStart: starting the run from the airport.");
            // Argument 0 is passed to the game's StartGame as is.
            kiosk.StartGame(0);
        }

        private IEnumerator ArriveRoutine()
        {
            float start = Time.realtimeSinceStartup;
            // Waits up to 180 s of real time for the map and local character.
            while (!MapHandler.ExistsAndInitialized || Character.localCharacter == null)
            {
                if (Time.realtimeSinceStartup - start > 180f)
                {
                    Plugin.Log.LogWarning("Timed out waiting for the level to start.");
                    yield break;
                }
                yield return null;
            }

            if (!Active) yield break;
            // Read now, because a new arrival request during the waits below can replace _arrival.
            var arrival = _arrival;

            if (IsHost && !Seamless) // seamless: spawning and the band are handled by SeamlessDirector
            {
                int segment = Current.Segment;
                if (segment > 0 && (int)MapHandler.CurrentSegmentNumber != segment)
                {
                    // let the spawn gate release first so this is a no-op replan, not a double spawn
                    yield return null;
                    Plugin.Log.LogInfo($"Warping to segment {segment} ({Current.Biome}).");
                    MapHandler.JumpToSegment((Segment)segment);
                }

                // Gives the spawns and warp time to settle before the clock and scouts are
                // restored.
                yield return new WaitForSecondsRealtime(2.5f);

                if (arrival == Arrival.Hop)
                {
                    // The host puts the run clock back first. Arrived then makes every scout, the
                    // host included, restore itself.
                    RestoreRunClock();
                    Send(Msg.Arrived, StageIndex);
                }

                _hopInProgress = false;
            }

            // Clearing _arrival makes ArrivalSegment return -1 from here on.
            _arrival = Arrival.None;
            ShowStageBanner();
            PreloadUpcoming();
        }

        void Update()
        {
            // The restore needs both the Arrived message and a scene loaded after the request.
            if (!_restoreRequested || !_sceneLoadedSinceRequest) return;
            var c = Character.localCharacter;
            if (c == null || !c.IsInitialized) return;
            // Cleared first so each Arrived restores only once.
            _restoreRequested = false;
            RestoreLocalScout(c);
        }

        // ---------------------------------------------------------------- scout carry-over

        private static void SnapshotLocalScout()
        {
            // Any older snapshot is dropped even when there is no local character to take a new
            // one.
            _hasSnapshot = false;
            _achievementSnapshot = null;

            var c = Character.localCharacter;
            if (c == null) return;

            try
            {
                _snapshot = ReconnectData.CreateFromCharacter(c);
                _hasSnapshot = true;
            }
            catch (Exception e) { Plugin.Log.LogError("Could not snapshot scout: " + e); }

            try
            {
                var am = Zorro.Core.Singleton<AchievementManager>.Instance;
                if (am != null)
                    _achievementSnapshot = CustomTypeRPCSerialization.SerializeAchievementProgress(am.runBasedValueData);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not snapshot run achievements: " + e.Message); }
        }

        private static void RestoreLocalScout(Character c)
        {
            if (_hasSnapshot && _applyReconnect != null)
            {
                var d = _snapshot;
                // revive a dead scout on the new level when configured
                if (d.dead && Plugin.ReviveDeadOnNewLevel.Value)
                {
                    d.dead = false;
                    d.isSkeleton = false;
                    d.deathTimer = 0f;
                    d.fullyPassedOut = false;
                }

                // The saved position and segment belong to the old level, so they are replaced
                // with the new spawn point and the current stage's segment.
                d.position = c.Center;
                d.mapSegment = (Segment)Current.Segment;
                d.isValid = true;
                try
                {
                    _applyReconnect.Invoke(null, new object[] { c, d, false });
                    Plugin.Log.LogInfo("Scout restored after travelling.");
                }
                catch (Exception e) { Plugin.Log.LogError("Could not restore scout: " + e); }
            }

            if (_achievementSnapshot != null)
            {
                try
                {
                    var values = (SerializableRunBasedValues)
                        CustomTypeRPCSerialization.DeserializeAchievementProgress(_achievementSnapshot);
                    Zorro.Core.Singleton<AchievementManager>.Instance?.InitRunBasedValues(values);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Could not restore run achievements: " + e.Message); }
            }

            // A snapshot is applied only once.
            _hasSnapshot = false;
            _achievementSnapshot = null;
        }

        private static void SnapshotRunClock()
        {
            // Runs only on the host, through HopRoutine.
            _hasRunSnapshot = false;
            try
            {
                var rm = RunManager.Instance;
                if (rm == null) return;
                _runId = rm.RunId;
                _runTime = rm.TimeSinceRunStarted;
                if (DayNightManager.instance != null)
                {
                    _day = DayNightManager.instance.dayCount;
                    _timeOfDay = DayNightManager.instance.timeOfDay;
                }
                _hasRunSnapshot = true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not snapshot run clock: " + e.Message); }
        }

        private static void RestoreRunClock()
        {
            if (!_hasRunSnapshot) return;
            try
            {
                // the save-restore path the game itself uses: same run id, same elapsed time
                RunManager.SetUpFromQuicksave(_runId, _runTime);
                if (DayNightManager.instance != null)
                {
                    DayNightManager.instance.dayCount = _day;
                    DayNightManager.instance.timeOfDay = _timeOfDay;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not restore run clock: " + e.Message); }
            // Dropped even if restoring failed.
            _hasRunSnapshot = false;
        }

        // ---------------------------------------------------------------- helpers

        private static void PreloadUpcoming()
        {
            // Example: on level 4 with later stages on levels 4, 4, 7, 7, 2, 9, this preloads 7
            // and 2.
            if (!Active || Seamless || !Plugin.PreloadUpcomingLevels.Value) return;
            // warm the next two distinct levels ahead
            int warmed = 0;
            int lastLevel = Current.Level;
            for (int i = StageIndex + 1; i < Stages.Count && warmed < 2; i++)
            {
                if (Stages[i].Level == lastLevel) continue;
                lastLevel = Stages[i].Level;
                BundleHelper.Preload(lastLevel);
                warmed++;
            }
        }

        private static void ShowStageBanner()
        {
            if (!Active || Stages.Count == 0) return;
            // Stage numbers are shown 1-based.
            Banner.Show($"STAGE {StageIndex + 1}/{Stages.Count}:  {RouteSpec.Display(Current.Biome)}  -  SEED {Current.Level}", 5f);
        }

        public static string StatusLine()
        {
            // Returns an empty string when there is nothing to show or the banner is turned off.
            if (!Active || Stages.Count == 0 || !Plugin.ShowBiomeBanner.Value) return "";
            return $"ROUTE {StageIndex + 1}/{Stages.Count}  {RouteSpec.Display(Current.Biome)}  SEED {Current.Level}";
        }
    }
}
