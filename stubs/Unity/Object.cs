// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour and
// MonoBehaviour, with the life cycle the plug-in relies on (Awake, OnEnable, Start, Update,
// OnDisable, OnDestroy), destroyed objects reading as null, and Instantiate copying a hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().Name})";

        // As in Unity, Destroy takes effect at the end of the frame; DestroyImmediate at once.
        public static void Destroy(Object obj) { if (obj != null) Engine.EndOfFrame.Add(obj); }
        public static void DestroyImmediate(Object obj)
        {
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Transform t) t.gameObject.DestroyTree();
            else if (obj is Component c && c) c.gameObject.RemoveComponent(c);
            else if (obj != null) obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object obj)
        {
            var go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go == null) return;
            // This marks the root of the hierarchy, so passing a child carries its whole root
            // along, unlike Unity, which accepts only root GameObjects and warns otherwise.
            go.transform.root.gameObject.sceneName = SceneManagement.SceneManager.DontDestroyScene;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // This stub ignores the rotation argument, while Unity applies it to the copy.
            var copy = Instantiate(original, null, true);
            ((copy as GameObject)?.transform ?? (copy as Component)?.transform).position = position;
            return copy;
        }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            var copy = GameObject.CloneTree(srcGo, map);
            copy.name = srcGo.name + "(Clone)";
            copy.sceneName = SceneManagement.SceneManager.current;
            var cloner = new Cloner(map);
            foreach (var pair in map.ToList())
                if (pair.Value is Component c && !(c is Transform)) cloner.RemapFields(c);
            if (parent != null)
            {
                if (worldPositionStays) { var world = srcGo.transform.position; copy.transform.SetParentRaw(parent); copy.transform.position = world; }
                else copy.transform.SetParentRaw(parent);
            }
            else copy.transform.position = srcGo.transform.position;
            if (copy.activeInHierarchy) copy.Propagate(true);
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }

        /// <summary>
        /// The sort mode is ignored here, so results come in the order the GameObjects were
        /// created, not by instance ID as Unity gives for FindObjectsSortMode.InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
            => GameObject.All.ToArray()
                .Where(g => !g.destroyed && (inactive == FindObjectsInactive.Include || g.activeInHierarchy))
                .SelectMany(g => g.components.OfType<T>()).Where(c => c).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);
        public static T FindAnyObjectByType<T>() where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindAnyObjectByType<T>();

        internal Object ShallowCopy() => (Object)MemberwiseClone();
    }

    /// <summary>Deep-copies serializable values into an instantiated hierarchy, pointing references
    /// to objects inside the copied hierarchy at their copies.</summary>
    internal class Cloner
    {
        private static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private readonly Dictionary<Object, Object> _map;
        private readonly Dictionary<object, object> _plain = new(ReferenceEqualityComparer.Instance);
        public Cloner(Dictionary<Object, Object> map) { _map = map; }

        public void RemapFields(object target)
        {
            for (var t = target.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                if (t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)) continue;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsValueType || f.FieldType.IsArray) f.SetValue(target, Remap(f.GetValue(target)));
            }
        }

        private object Remap(object v)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return _map.TryGetValue(o, out var m) ? m : o;
                case string or Delegate or Type: return v;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(arr.GetValue(i)), i);
                    return arr;
            }
            var type = v.GetType();
            bool list = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
            if (!list && !type.IsDefined(typeof(SerializableAttribute), false)) return v;
            if (_plain.TryGetValue(v, out var done)) return done;
            if (list)
            {
                var copy = (IList)Activator.CreateInstance(type);
                _plain[v] = copy;
                foreach (var item in (IList)v) copy.Add(Remap(item));
                return copy;
            }
            var clone = Clone.Invoke(v, null);
            _plain[v] = clone;
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsValueType) f.SetValue(clone, Remap(f.GetValue(clone)));
            return clone;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();
        internal string sceneName;
        private bool _active = true;

        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)))
        {
            foreach (var t in components)
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }
        private GameObject(string name, bool rect)
        {
            this.name = name;
            sceneName = SceneManagement.SceneManager.current;
            transform = rect ? new RectTransform() : new Transform();
            transform.go = this;
            components.Add(transform);
            All.Add(this);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => !destroyed && _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene => new SceneManagement.Scene(transform.root.gameObject.sceneName);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) Propagate(!was);
        }

        /// <summary>Runs Awake/OnEnable (or OnDisable) on this subtree after its active state in the
        /// hierarchy changed.</summary>
        internal void Propagate(bool nowActive, bool root = true)
        {
            if (!root && !_active) return;
            foreach (var b in components.OfType<MonoBehaviour>().ToList())
            {
                if (b.destroyed) continue;
                if (nowActive)
                {
                    if (!b.awoken) { b.awoken = true; Engine.Call(b, "Awake"); }
                    if (b.enabled && !b.destroyed && activeInHierarchy) Engine.Call(b, "OnEnable");
                }
                else if (b.enabled && b.awoken) Engine.Call(b, "OnDisable");
            }
            foreach (var child in transform.children.ToList()) child.gameObject.Propagate(nowActive, false);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            if (c is EventSystems.UIBehaviour || c is Canvas) EnsureRect();
            c.go = this;
            components.Add(c);
            Attach(c);
            return c;
        }

        private void Attach(Component c)
        {
            if (c is MonoBehaviour b)
            {
                Engine.Behaviours.Add(b);
                if (activeInHierarchy)
                {
                    b.awoken = true;
                    Engine.Call(b, "Awake");
                    if (b.enabled && !b.destroyed && activeInHierarchy) Engine.Call(b, "OnEnable");
                }
            }
        }

        private void EnsureRect()
        {
            if (transform is RectTransform) return;
            var old = transform;
            var rt = new RectTransform { go = this };
            rt.localPosition = old.localPosition;
            rt.ReplaceIn(old);
            components[components.IndexOf(old)] = rt;
            transform = rt;
            old.destroyed = true;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.GetComponents<T>());
            foreach (var child in go.transform.children.ToList()) Collect(child.gameObject, includeInactive, list);
        }
        /// <summary>
        /// This walks up without checking whether each GameObject is active, unlike Unity, whose
        /// GetComponentInParent skips inactive GameObjects unless includeInactive is passed.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour b && b.awoken)
            {
                if (b.enabled && activeInHierarchy) Engine.Call(b, "OnDisable");
                Engine.Call(b, "OnDestroy");
            }
            c.destroyed = true;
            components.Remove(c);
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyTree();
            foreach (var c in components.Where(c => !(c is Transform)).ToList()) RemoveComponent(c);
            transform.SetParentRaw(null);
            transform.destroyed = true;
            destroyed = true;
            All.Remove(this);
        }

        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform) { _active = src._active, hideFlags = src.hideFlags };
            map[src] = go;
            src.transform.CopyTo(go.transform);
            map[src.transform] = go.transform;
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                // The copy keeps every field of the source, including private and non-serialized
                // ones, and runs no constructor or field initializer, unlike Unity, which copies
                // only serialized fields into a newly constructed component.
                var copy = (Component)c.ShallowCopy();
                copy.go = go;
                if (copy is MonoBehaviour b) { b.awoken = false; b.started = false; Engine.Behaviours.Add(b); }
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform.children)
                CloneTree(child.gameObject, map).transform.SetParentRaw(go.transform);
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour b && b.awoken && go.activeInHierarchy) Engine.Call(b, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // On an inactive GameObject the coroutine is created and simply ends at its first
            // step, unlike Unity, which logs an error and returns null.
            var co = new Coroutine(this, routine);
            Engine.Coroutines.Add(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines() { foreach (var co in Engine.Coroutines.Where(c => c.owner == this)) co.done = true; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> _stack = new();
        private object _waiting;
        private float _until;
        internal bool done;
        internal readonly int startFrame = Time.frameCount;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; _stack.Push(routine); }

        internal void Step()
        {
            if (done) return;
            if (!owner || !owner.gameObject.activeInHierarchy) { done = true; return; }
            switch (_waiting)
            {
                case WaitForSeconds: if (Time.time < _until) return; break;
                case WaitForSecondsRealtime: if (Time.realtimeSinceStartup < _until) return; break;
                case Coroutine c: if (!c.done) return; break;
                case Awaitable a: if (!a.IsCompleted) return; break;
            }
            _waiting = null;
            while (true)
            {
                var top = _stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!moved)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) { done = true; return; }
                    continue;
                }
                var cur = top.Current;
                if (cur is IEnumerator nested) { _stack.Push(nested); continue; }
                _waiting = cur;
                if (cur is WaitForSeconds ws) _until = Time.time + ws.seconds;
                else if (cur is WaitForSecondsRealtime wr) _until = Time.realtimeSinceStartup + wr.seconds;
                return;
            }
        }
    }
}
