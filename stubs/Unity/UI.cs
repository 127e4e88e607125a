// Stand-in for Unity's UI (uGUI) components, UnityEvents, sprites and renderers, and the Input
// System keyboard. Components keep their own state; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        /// <summary>
        /// Does nothing here, unlike Unity, where it brings every canvas's layout and geometry up
        /// to date before the call returns.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }

    public class Sprite : Object
    {
        public Vector4 border { get; set; }
        public static Sprite Create(string name, Vector4 border = default) => new Sprite { name = name, border = border };
    }

    public class Renderer : Component
    {
        /// <summary>
        /// Centred on the transform's world position with the stub-only size, unlike Unity, where
        /// bounds come from the mesh and the full world transform.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, size);
        public Vector3 size { get; set; } = Vector3.one;
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public class Graphic : EventSystems.UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class Selectable : EventSystems.UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : EventSystems.UIBehaviour { }

    public class Mask : EventSystems.UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public abstract class LayoutGroup : EventSystems.UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    /// <summary>
    /// These settings are only stored and children are never arranged, unlike Unity, where layout
    /// groups set their children's sizes and positions.
    /// </summary>
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class LayoutElement : EventSystems.UIBehaviour
    {
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public class ContentSizeFitter : EventSystems.UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class ScrollRect : EventSystems.UIBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        /// <summary>
        /// A plain stored value here; in Unity it is derived from the content and viewport rects,
        /// and setting it scrolls the content.
        /// </summary>
        public float verticalNormalizedPosition { get; set; } = 1f;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public class UnityEvent
    {
        private List<UnityAction> _calls = new();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void RemoveListener(UnityAction call) => _calls.Remove(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
    }

    [Serializable]
    public class UnityEvent<T0>
    {
        private List<UnityAction<T0>> _calls = new();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _calls.Remove(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke(T0 arg0) { foreach (var c in _calls.ToArray()) c(arg0); }
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        /// <summary>
        /// Always the same instance here, unlike the Input System, where current is null when no
        /// keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        private readonly Dictionary<string, Controls.KeyControl> _keys = new(StringComparer.OrdinalIgnoreCase);

        private Controls.KeyControl Key(string name)
        {
            if (!_keys.TryGetValue(name, out var k)) _keys[name] = k = new Controls.KeyControl();
            return k;
        }
        public Controls.KeyControl f7Key => Key("F7");
        public Controls.KeyControl f8Key => Key("F8");
        public Controls.KeyControl f9Key => Key("F9");
        public Controls.KeyControl f10Key => Key("F10");
        public Controls.KeyControl f11Key => Key("F11");
        public Controls.KeyControl f12Key => Key("F12");

        /// <summary>Stand-in only: the key reads as pressed during the next frame.</summary>
        public void Press(string keyName) => Key(keyName).pressedFrame = Time.frameCount + 1;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        internal int pressedFrame = -1;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }
}
