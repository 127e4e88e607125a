using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakAtlas;

/// <summary>
/// Builds the plug-in's uGUI controls in a paper boarding-pass look. Adopt borrows the game's font
/// and sprites from the boarding pass; each is left null when the pass has none, and the callers
/// fall back to plain shapes.
/// </summary>
internal static class UiKit
{
    public static readonly Color Dim = new Color(0f, 0f, 0f, 0.6f);
    public static readonly Color Paper = new Color(0.96f, 0.93f, 0.86f, 1f);
    public static readonly Color PaperDark = new Color(0.89f, 0.85f, 0.76f, 1f);
    public static readonly Color HeaderBlue = new Color(0.20f, 0.38f, 0.64f, 1f);
    // White, so the close sprite keeps its own colours; the drawn X fallback sits on the blue band.
    public static readonly Color CloseTint = new Color(1f, 1f, 1f, 0.9f);
    public static readonly Color Navy = new Color(0.11f, 0.17f, 0.33f, 1f);
    public static readonly Color Ink = new Color(0.15f, 0.15f, 0.19f, 1f);
    public static readonly Color InkSoft = new Color(0.15f, 0.15f, 0.19f, 0.65f);
    public static readonly Color BorderNavy = new Color(0.11f, 0.17f, 0.33f, 1f);
    public static readonly Color Danger = new Color(0.78f, 0.20f, 0.20f, 1f);

    // The game's look, taken from the boarding pass by Adopt; null when the pass lacks it.
    public static TMP_FontAsset Font;
    public static Sprite CloseSprite;
    public static Sprite PanelSprite;
    public static Sprite BorderSprite;

    // Label alpha of a button that cannot be clicked.
    private const float DisabledAlpha = 0.4f;

    /// <summary>A button built or cloned by the kit, with its label and background.</summary>
    public sealed class PButton
    {
        public readonly UnityEngine.UI.Button Button;
        public readonly TextMeshProUGUI Label;
        public readonly UnityEngine.UI.Image Image;
        private bool _primary;

        public PButton(UnityEngine.UI.Button button, TextMeshProUGUI label, UnityEngine.UI.Image image)
        {
            Button = button;
            Label = label;
            Image = image;
        }

        public void SetLabel(string text) => Label.text = text;

        public void SetActive(bool active) => Button.gameObject.SetActive(active);

        /// <summary>Primary is filled navy with white text; otherwise paper with navy text.</summary>
        public void SetPrimary(bool primary)
        {
            _primary = primary;
            Paint();
        }

        public void SetInteractable(bool interactable)
        {
            Button.interactable = interactable;
            Paint();
        }

        // Colours come from both states, so SetPrimary and SetInteractable work in either order.
        private void Paint()
        {
            Image.color = _primary ? Navy : Paper;
            Color text = _primary ? Color.white : Navy;
            if (!Button.interactable) text.a = DisabledAlpha;
            Label.color = text;
        }
    }

    /// <summary>
    /// Takes the font and the close, panel and border sprites from the boarding pass. Only reads
    /// the pass; nothing is added to it.
    /// </summary>
    public static void Adopt(BoardingPass pass)
    {
        if (pass == null) return;

        Font = null;
        foreach (TMP_Text text in pass.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text.font != null) { Font = text.font; break; }
        }

        PanelSprite = null;
        Transform panel = pass.transform.Find("BoardingPass/Panel");
        UnityEngine.UI.Image panelImage = panel != null ? panel.GetComponent<UnityEngine.UI.Image>() : null;
        if (panelImage != null) PanelSprite = panelImage.sprite;

        CloseSprite = null;
        BorderSprite = null;
        foreach (UnityEngine.UI.Image image in pass.GetComponentsInChildren<UnityEngine.UI.Image>(true))
        {
            if (image.sprite == null) continue;
            if (BorderSprite == null && NameHas(image, "Border")) BorderSprite = image.sprite;
            if (CloseSprite == null && NameHas(image, "Close")) CloseSprite = image.sprite;
        }
    }

    private static bool NameHas(Component c, string part) =>
        c.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

    // ------------------------------------------------------------------ building blocks

    /// <summary>An empty UI object under the parent.</summary>
    public static RectTransform Rect(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        return rt;
    }

    /// <summary>Fills the parent, less the inset on every side.</summary>
    public static void Stretch(RectTransform rt, float inset = 0f)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(inset, inset);
        rt.offsetMax = new Vector2(-inset, -inset);
    }

    public static UnityEngine.UI.Image Panel(Transform parent, Color color, string name)
    {
        var image = Rect(name, parent).gameObject.AddComponent<UnityEngine.UI.Image>();
        image.color = color;
        return image;
    }

    /// <summary>A panel drawn with the game's sliced panel sprite when there is one.</summary>
    public static UnityEngine.UI.Image RoundedPanel(Transform parent, Color color, float pixelsPerUnitMultiplier, string name, bool raycastTarget = true)
    {
        var image = Panel(parent, color, name);
        image.raycastTarget = raycastTarget;
        if (PanelSprite != null)
        {
            image.sprite = PanelSprite;
            image.type = UnityEngine.UI.Image.Type.Sliced;
            // Higher multipliers make the sliced corners smaller.
            image.pixelsPerUnitMultiplier = pixelsPerUnitMultiplier;
        }
        return image;
    }

    public static TextMeshProUGUI Text(Transform parent, string text, float size, Color color, TextAlignmentOptions align, string name = "Text")
    {
        var label = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        if (Font != null) label.font = Font;
        label.text = text;
        label.fontSize = size;
        label.color = color;
        label.alignment = align;
        // Text never takes clicks meant for the control it sits on.
        label.raycastTarget = false;
        return label;
    }

    /// <summary>
    /// Sets the size a layout group gives the target. Negative values are left unset; the
    /// LayoutElement is added once and reused.
    /// </summary>
    public static LayoutElement Size(Component target, float width, float height, float flexibleWidth = -1f)
    {
        var element = target.GetComponent<LayoutElement>();
        if (element == null) element = target.gameObject.AddComponent<LayoutElement>();
        if (width >= 0f) element.minWidth = element.preferredWidth = width;
        if (height >= 0f) element.minHeight = element.preferredHeight = height;
        if (flexibleWidth >= 0f) element.flexibleWidth = flexibleWidth;
        return element;
    }

    /// <summary>Stacks the parent's children top to bottom, each as wide as the parent.</summary>
    public static VerticalLayoutGroup Column(Transform parent, float spacing = 10f, int padding = 0)
    {
        var column = parent.gameObject.AddComponent<VerticalLayoutGroup>();
        column.spacing = spacing;
        column.padding = new RectOffset(padding, padding, padding, padding);
        column.childControlWidth = true;
        column.childControlHeight = true;
        column.childForceExpandWidth = true;
        column.childForceExpandHeight = false;
        return column;
    }

    /// <summary>A new row object of the given height whose children sit side by side.</summary>
    public static HorizontalLayoutGroup Row(Transform parent, float height, float spacing, string name)
    {
        var rt = Rect(name, parent);
        Size(rt, -1f, height);
        var row = rt.gameObject.AddComponent<HorizontalLayoutGroup>();
        row.spacing = spacing;
        row.childAlignment = TextAnchor.MiddleLeft;
        row.childControlWidth = true;
        row.childControlHeight = true;
        row.childForceExpandWidth = false;
        row.childForceExpandHeight = false;
        return row;
    }

    /// <summary>Empty room in a row that takes the given share of the spare width.</summary>
    public static void Spacer(Transform parent, float flexible)
    {
        Size(Rect("Spacer", parent), -1f, -1f, flexible);
    }

    /// <summary>
    /// A vertical scroll area. The ScrollRect's object carries the background Image; a masked
    /// viewport holds the returned content, which stacks its children from the top.
    /// </summary>
    public static RectTransform ScrollList(Transform parent, out ScrollRect scroll)
    {
        var background = Panel(parent, Color.white, "Scroll");
        scroll = background.gameObject.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.vertical = true;

        var viewport = Panel(background.transform, Color.white, "Viewport");
        Stretch(viewport.rectTransform, 6f);
        viewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;

        var content = Rect("Content", viewport.transform);
        // Pinned to the top edge and as wide as the viewport; the fitter makes it as tall as its rows.
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = Vector2.one;
        content.pivot = new Vector2(0.5f, 1f);
        content.sizeDelta = Vector2.zero;
        content.anchoredPosition = Vector2.zero;
        Column(content, 6f, 4);
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        scroll.viewport = viewport.rectTransform;
        scroll.content = content;
        return content;
    }

    /// <summary>Destroys every child of the parent.</summary>
    public static void Clear(Transform parent)
    {
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            GameObject child = parent.GetChild(i).gameObject;
            // Hidden first: Unity destroys at the end of the frame, and an inactive child is
            // already left out of the layout rebuilt before then.
            child.SetActive(false);
            UnityEngine.Object.Destroy(child);
        }
    }

    // ------------------------------------------------------------------ controls

    public static PButton Button(Transform parent, string label, float width, float height, Action onClick, bool primary = false, float fontSize = 22f)
    {
        var image = Panel(parent, Paper, "Button_" + label);
        if (PanelSprite != null)
        {
            image.sprite = PanelSprite;
            image.type = UnityEngine.UI.Image.Type.Sliced;
            image.pixelsPerUnitMultiplier = 6f;
        }
        // The size is set both ways: sizeDelta for free placement, the LayoutElement inside rows.
        image.rectTransform.sizeDelta = new Vector2(width, height);
        Size(image, width, height);

        var button = image.gameObject.AddComponent<UnityEngine.UI.Button>();
        button.targetGraphic = image;
        button.onClick.AddListener(() => onClick());

        var text = Text(image.transform, label, fontSize, Navy, TextAlignmentOptions.Center, "Label");
        Stretch(text.rectTransform, 4f);
        text.textWrappingMode = TextWrappingModes.NoWrap;

        var result = new PButton(button, text, image);
        result.SetPrimary(primary);
        return result;
    }

    /// <summary>
    /// Copies one of the game's own buttons under the parent, named "Atlas_" + label, with only
    /// the given click action and the label text replaced. Null when the template is missing or
    /// has no TextMeshPro label.
    /// </summary>
    public static PButton CloneButton(UnityEngine.UI.Button template, Transform parent, string label, Action onClick)
    {
        if (template == null || template.GetComponentInChildren<TextMeshProUGUI>(true) == null) return null;

        var button = UnityEngine.Object.Instantiate(template, parent, false);
        button.name = "Atlas_" + label;
        // A fresh event drops the listeners copied from the template, so only ours runs.
        button.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
        button.onClick.AddListener(() => onClick());

        var text = button.GetComponentInChildren<TextMeshProUGUI>(true);
        text.text = label;
        var image = button.targetGraphic as UnityEngine.UI.Image;
        if (image == null) image = button.GetComponent<UnityEngine.UI.Image>();
        return new PButton(button, text, image);
    }

    /// <summary>
    /// A box for a whole number, showing the placeholder while empty. onEdit gets the text when
    /// editing ends.
    /// </summary>
    public static TMP_InputField NumberField(Transform parent, float width, float height, string placeholder, Action<string> onEdit)
    {
        var background = Panel(parent, Color.white, "NumberField");
        background.rectTransform.sizeDelta = new Vector2(width, height);
        Size(background, width, height);

        var area = Rect("Text Area", background.transform);
        Stretch(area, 4f);
        var hint = Text(area, placeholder, 16f, InkSoft, TextAlignmentOptions.Center, "Placeholder");
        Stretch(hint.rectTransform);
        var text = Text(area, "", 20f, Ink, TextAlignmentOptions.Center, "Text");
        Stretch(text.rectTransform);

        // Added after its parts, so the field starts with them in place.
        var field = background.gameObject.AddComponent<TMP_InputField>();
        field.targetGraphic = background;
        field.textViewport = area;
        field.textComponent = text;
        field.placeholder = hint;
        field.contentType = TMP_InputField.ContentType.IntegerNumber;
        field.onEndEdit.AddListener(s => onEdit(s));
        return field;
    }
}
