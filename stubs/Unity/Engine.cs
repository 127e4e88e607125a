// Stand-in for the Unity player loop and its services: a simulated clock that moves only when the
// game is ticked (Engine.Frame), scene loading, UnityEngine.Random, Debug and Awaitable.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>The stand-in's player loop (not part of Unity's API).</summary>
    public static class Engine
    {
        public const float FrameSeconds = 0.05f;
        internal static readonly List<MonoBehaviour> Behaviours = new();
        internal static readonly List<Coroutine> Coroutines = new();
        internal static readonly List<Action> NextFrame = new();
        internal static readonly List<Object> EndOfFrame = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        public static void Frame()
        {
            Time.Advance(FrameSeconds);
            foreach (var b in Behaviours.ToArray())
                if (b.awoken && !b.started && b.isActiveAndEnabled && !b.destroyed) { b.started = true; Call(b, "Start"); }
            foreach (var b in Behaviours.ToArray())
                if (b.started && b.isActiveAndEnabled && !b.destroyed) Call(b, "Update");
            foreach (var co in Coroutines.ToArray())
                if (co.startFrame != Time.frameCount) co.Step();
            var continuations = NextFrame.ToArray();
            NextFrame.Clear();
            foreach (var c in continuations) c();
            var doomed = EndOfFrame.ToArray();
            EndOfFrame.Clear();
            foreach (var o in doomed) Object.DestroyImmediate(o);
            Coroutines.RemoveAll(c => c.done);
            Behaviours.RemoveAll(b => b.destroyed);
        }

        public static void Run(float seconds)
        {
            float end = Time.time + seconds - FrameSeconds / 2f;
            while (Time.time < end) Frame();
        }

        public static bool RunUntil(Func<bool> done, float maxSeconds)
        {
            float end = Time.time + maxSeconds;
            while (!done())
            {
                if (Time.time >= end) return false;
                Frame();
            }
            return true;
        }

        /// <summary>Calls a Unity message (any visibility, declared on the type or a base) and logs,
        /// rather than throws, what it throws.</summary>
        internal static void Call(MonoBehaviour b, string message)
        {
            // A Start that returns IEnumerator is only invoked here, so none of its body runs,
            // unlike Unity, which runs such a Start as a coroutine.
            var type = b.GetType();
            if (!Messages.TryGetValue((type, message), out var m))
            {
                for (var t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        /// <summary>
        /// This is the simulated clock, not wall-clock time as in Unity, so WaitForSecondsRealtime
        /// also waits on ticked frames.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; private set; }
        /// <summary>
        /// This stub stores timeScale but never reads it, unlike Unity, where it scales time,
        /// deltaTime and WaitForSeconds; here every frame advances by FrameSeconds.
        /// </summary>
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt;
            time += dt;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Game] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Game:Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Game:Error] " + message);
        public static void LogException(Exception e) => Console.WriteLine("[Game:Exception] " + e);
    }

    public static class Random
    {
        [Serializable]
        public struct State { internal uint s0, s1, s2, s3; }

        private static State _state = Seeded(Environment.TickCount);
        public static State state { get => _state; set => _state = value; }

        public static void InitState(int seed) => _state = Seeded(seed);

        private static State Seeded(int seed)
        {
            var s = new State { s0 = (uint)seed };
            s.s1 = s.s0 * 1812433253u + 1u;
            s.s2 = s.s1 * 1812433253u + 1u;
            s.s3 = s.s2 * 1812433253u + 1u;
            return s;
        }

        private static uint Next()
        {
            uint t = _state.s0 ^ (_state.s0 << 11);
            _state.s0 = _state.s1; _state.s1 = _state.s2; _state.s2 = _state.s3;
            _state.s3 = _state.s3 ^ (_state.s3 >> 19) ^ t ^ (t >> 8);
            return _state.s3;
        }

        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive)
            => maxExclusive <= minInclusive ? minInclusive : minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive));
    }

    public static class Physics
    {
        /// <summary>
        /// The body is empty in this stub, while Unity applies pending transform changes to the
        /// physics engine.
        /// </summary>
        public static void SyncTransforms() { }
    }

    /// <summary>A task-like awaitable whose continuations run on the next frame.</summary>
    [AsyncMethodBuilder(typeof(AwaitableMethodBuilder))]
    public class Awaitable
    {
        private Action _continuation;
        internal IAsyncStateMachine machine;
        public bool IsCompleted { get; private set; }

        public static Awaitable NextFrameAsync()
        {
            var a = new Awaitable();
            Engine.NextFrame.Add(a.Complete);
            return a;
        }

        internal void Complete()
        {
            IsCompleted = true;
            var c = _continuation;
            _continuation = null;
            c?.Invoke();
        }

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : INotifyCompletion
        {
            private readonly Awaitable _a;
            public Awaiter(Awaitable a) { _a = a; }
            public bool IsCompleted => _a.IsCompleted;
            public void OnCompleted(Action continuation)
            {
                if (_a.IsCompleted) continuation();
                else _a._continuation += continuation;
            }
            public void GetResult() { }
        }
    }

    public struct AwaitableMethodBuilder
    {
        private Awaitable _task;
        public static AwaitableMethodBuilder Create() => new AwaitableMethodBuilder { _task = new Awaitable() };
        public Awaitable Task => _task;
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult() => _task.Complete();
        /// <summary>
        /// The exception is logged and the awaitable completes normally, so awaiting it never
        /// throws, unlike Unity's Awaitable, which rethrows the exception at the await.
        /// </summary>
        public void SetException(Exception exception) { Debug.LogException(exception); _task.Complete(); }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            _task.machine ??= stateMachine;
            awaiter.OnCompleted(_task.machine.MoveNext);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => AwaitOnCompleted(ref awaiter, ref stateMachine);
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; }
        public Scene(string name) { this.name = name; }
        public bool IsValid() => !string.IsNullOrEmpty(name);
        public bool isLoaded => name == SceneManager.current;
        public GameObject[] GetRootGameObjects()
        {
            var n = name;
            return GameObject.All.Where(g => g.transform.parent == null && g.sceneName == n).ToArray();
        }
    }

    public static class SceneManager
    {
        internal const string DontDestroyScene = "DontDestroyOnLoad";
        internal static string current = "";
        private static readonly List<Func<string, Action>> Builders = new();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Stand-in only: a resolver that returns the builder of the scenes it knows, or null.</summary>
        public static void AddBuilder(Func<string, Action> resolve) => Builders.Add(resolve);

        public static Scene GetActiveScene() => new Scene(current);

        public static void LoadScene(string sceneName)
        {
            // Loading is synchronous here: the old roots are destroyed, the scene is built and
            // sceneLoaded is raised before LoadScene returns, unlike Unity, where a Single load
            // completes in the next frame. An unknown name throws here, while Unity logs an error.
            var build = Builders.Select(b => b(sceneName)).FirstOrDefault(b => b != null)
                        ?? throw new ArgumentException($"Scene '{sceneName}' couldn't be loaded.");
            foreach (var go in GameObject.All.Where(g => g.transform.parent == null && g.sceneName != DontDestroyScene).ToList())
                Object.DestroyImmediate(go);
            current = sceneName;
            build();
            Debug.Log($"Scene {sceneName} loaded.");
            sceneLoaded?.Invoke(new Scene(sceneName), LoadSceneMode.Single);
        }
    }
}
