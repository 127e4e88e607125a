/*
 * Adds a mode-labelled button to the boarding pass that opens the route window, and shows a fading
 * one-line message strip. Inject finds the pass's panel, creates the button once, places it and
 * calls Refresh so the label matches Plugin.Mode. Refresh reads the mode again each time it is
 * called. Banner keeps a static instance set in Awake and builds its overlay canvas on the first
 * Show. Its Update then fades the strip in or out against the deadline that Show sets.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace PeakAtlas;

/// <summary>Adds a ROUTE button to the boarding pass.</summary>
internal static class AirportUI
{
    /// <summary>
    /// Also the button's GameObject name, so a second Inject on the same panel finds it and returns
    /// without adding a duplicate.
    /// </summary>
    private const string ButtonName = "Atlas_RouteButton";
    /// <summary>
    /// Only the most recently created button; Refresh updates this one alone.
    /// </summary>
    private static UiKit.PButton _button;

    public static void Inject(BoardingPass pass)
    {
        if (pass == null) return;
        UiKit.Adopt(pass);
        Transform panel = pass.transform.Find("BoardingPass/Panel");
        if (panel == null) { Plugin.Log.LogWarning("Boarding pass layout not recognised; ROUTE button not added."); return; }
        // The button already exists on this panel.
        if (panel.Find(ButtonName) != null) return;

        _button = UiKit.Button(panel, "ROUTE", 270f, 56f, () => RouteWindow.Open(pass), true, 24f);
        RectTransform rt = _button.Button.transform as RectTransform;
        rt.name = ButtonName;
        // Anchors and pivot all sit at the panel's centre, so the anchored position of (60, 188)
        // is an offset from that centre.
        rt.anchorMax = rt.anchorMin = rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(270f, 56f);
        rt.anchoredPosition = new Vector2(60f, 188f);
        Refresh();
    }

    public static void Refresh()
    {
        // Does nothing before the first Inject, or once the button's object has been destroyed.
        if (_button == null || _button.Button == null) return;
        switch (Plugin.Mode.Value)
        {
            case RouteMode.Custom:    _button.SetLabel("ROUTE: CUSTOM"); break;
            case RouteMode.AllBiomes: _button.SetLabel("ROUTE: EVERY BIOME"); break;
            // Any mode other than the two above is labelled NORMAL.
            default:                  _button.SetLabel("ROUTE: NORMAL"); break;
        }
    }
}

/// <summary>A one-line message strip near the top of the screen that fades out after a while.</summary>
internal class Banner : MonoBehaviour
{
    /// <summary>
    /// Set by the most recent Awake; Show does nothing while it is null.
    /// </summary>
    private static Banner _instance;
    private TextMeshProUGUI _text;
    private CanvasGroup _group;
    private float _hideAt;

    private void Awake() => _instance = this;

    /// <summary>
    /// Builds the canvas once; a non-null _text marks it as built. The canvas survives scene loads
    /// and, with sorting order 900, draws above overlay canvases with a lower order.
    /// </summary>
    private void EnsureBuilt()
    {
        if (_text != null) return;
        GameObject canvasGo = new GameObject("PeakAtlas_Banner", typeof(RectTransform));
        DontDestroyOnLoad(canvasGo);
        Canvas canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 900;
        CanvasScaler scaler = canvasGo.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // Scales halfway between matching the 1920x1080 reference width and matching its height.
        scaler.matchWidthOrHeight = 0.5f;
        _group = canvasGo.AddComponent<CanvasGroup>();
        // Starts invisible and lets clicks pass through to the UI beneath.
        _group.alpha = 0f;
        _group.blocksRaycasts = false;
        _group.interactable = false;

        Image strip = UiKit.Panel(canvasGo.transform, new Color(0f, 0f, 0f, 0.45f), "Strip");
        RectTransform rt = strip.rectTransform;
        // Spans the middle 60% of the screen width, hangs 110 units below the top edge and is 64
        // units tall.
        rt.anchorMin = new Vector2(0.2f, 1f);
        rt.anchorMax = new Vector2(0.8f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0f, -110f);
        rt.sizeDelta = new Vector2(0f, 64f);
        strip.raycastTarget = false;

        _text = UiKit.Text(strip.transform, "", 34f, Color.white,
            TextAlignmentOptions.Center, "Text");
        UiKit.Stretch(_text.rectTransform, 6f);
        // A long message stays on one line; auto-sizing shrinks it from 34 down to 18 to fit.
        _text.textWrappingMode = TextWrappingModes.NoWrap;
        _text.enableAutoSizing = true;
        _text.fontSizeMin = 18f;
        _text.fontSizeMax = 34f;
    }

    public static void Show(string message, float seconds)
    {
        // Logged even when the banner is off or has no instance.
        Plugin.Log.LogInfo("[Banner] " + message);
        if (_instance == null || !Plugin.ShowBiomeBanner.Value) return;
        _instance.EnsureBuilt();
        // Prefers the kit font, then falls back to the game's hero text font if one is available.
        if (UiKit.Font != null) _instance._text.font = UiKit.Font;
        else if (GUIManager.instance != null && GUIManager.instance.heroText != null)
            _instance._text.font = GUIManager.instance.heroText.font;
        _instance._text.text = message;
        // Unscaled time, so a paused or slowed time scale does not stretch the display time.
        _instance._hideAt = Time.unscaledTime + seconds;
    }

    private void Update()
    {
        if (_group == null) return;
        // Alpha moves toward its target at 3 per second, so a full fade takes about a third of a
        // second. For example, Show(msg, 4) is fully visible after about 0.33 s and starts fading
        // at 4 s.
        float a = Time.unscaledTime < _hideAt ? 1f : 0f;
        _group.alpha = Mathf.MoveTowards(_group.alpha, a, Time.unscaledDeltaTime * 3f);
    }
}
