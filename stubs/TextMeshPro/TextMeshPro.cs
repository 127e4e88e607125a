// Stand-in for TextMeshPro: text components and the input field keep their settings as plain state;
// nothing is laid out or drawn.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, UpperCase = 8 }

    public enum TextAlignmentOptions
    {
        /// <summary>
        /// Values here count up from 0, whereas TextMeshPro builds each one from horizontal and
        /// vertical flags, so numeric casts differ.
        /// </summary>
        TopLeft, Top, TopRight,
        Left, Center, Right,
        MidlineLeft, Midline, MidlineRight,
        BottomLeft, Bottom, BottomRight,
    }

    public enum TextWrappingModes { NoWrap, Normal }

    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public class TMP_FontAsset : Object
    {
    }

    public abstract class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, IntegerNumber, DecimalNumber }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string _text = "";

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }

        /// <summary>Setting a different text raises onValueChanged.</summary>
        public string text
        {
            get => _text;
            set
            {
                if ((value ?? "") == _text) return;
                SetTextWithoutNotify(value);
                onValueChanged.Invoke(_text);
            }
        }

        public void SetTextWithoutNotify(string value)
        {
            _text = value ?? "";
            if (textComponent != null) textComponent.text = _text;
        }
    }
}
