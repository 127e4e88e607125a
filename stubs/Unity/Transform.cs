// Stand-in for Unity's Transform and RectTransform: the hierarchy, sibling order, paths and
// positions (world position = parent's position + local position; no rotation or scale).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> children = new();

        public Vector3 localPosition { get; set; }
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }
        /// <summary>
        /// Rotation always reads as identity and writes are dropped in this stub, unlike Unity,
        /// where rotation is stored and turns children's world positions and directions.
        /// </summary>
        public Quaternion rotation { get => Quaternion.identity; set { } }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            bool was = gameObject.activeInHierarchy;
            var world = position;
            SetParentRaw(parent);
            if (worldPositionStays) position = world;
            if (parent == null && gameObject.sceneName != SceneManagement.SceneManager.DontDestroyScene)
                gameObject.sceneName = SceneManagement.SceneManager.current;
            if (was != gameObject.activeInHierarchy) gameObject.Propagate(!was);
        }

        internal void SetParentRaw(Transform parent)
        {
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
        }

        internal void ReplaceIn(Transform old)
        {
            _parent = old._parent;
            if (_parent != null) _parent.children[_parent.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (var c in children) c._parent = this;
        }

        internal virtual void CopyTo(Transform copy) { copy.localPosition = localPosition; copy.localScale = localScale; }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public int GetSiblingIndex() => _parent == null ? 0 : _parent.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.children.Remove(this);
            _parent.children.Insert(Mathf.Clamp(index, 0, _parent.children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == parent) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => new List<Transform>(children).GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        /// <summary>The size in the parent's space; a root (a canvas) is a 1920x1080 screen.</summary>
        public Rect rect
        {
            get
            {
                var p = parent as RectTransform;
                float pw = p != null ? p.rect.width : 1920f, ph = p != null ? p.rect.height : 1080f;
                if (p == null && parent == null && anchorMin == anchorMax && GetComponent<Canvas>() != null) return new Rect(0, 0, pw, ph);
                float w = pw * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = ph * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        internal override void CopyTo(Transform copy)
        {
            base.CopyTo(copy);
            if (copy is RectTransform rt)
            {
                rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.pivot = pivot;
                rt.sizeDelta = sizeDelta; rt.anchoredPosition = anchoredPosition;
            }
        }
    }
}
