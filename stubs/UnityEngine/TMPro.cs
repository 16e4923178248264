// Stand-in for TextMeshPro: TMP_Text and TextMeshProUGUI with a plain size estimate, fonts, settings and the input field.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196
    }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public class TMP_FontAsset : ScriptableObject { }
    public class TMP_Settings : ScriptableObject
    {
        static TMP_FontAsset font;
        public static TMP_FontAsset defaultFontAsset { get => font ??= CreateInstance<TMP_FontAsset>(); set => font = value; }
    }
    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        public float minWidth => 0; public float minHeight => 0; public float flexibleWidth => -1; public float flexibleHeight => -1; public int layoutPriority => 0;
        [SerializeField] protected string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font; public float fontSize = 36; public FontStyles fontStyle;
        public bool enableAutoSizing, enableWordWrapping = true; public float fontSizeMin = 18, fontSizeMax = 72;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft; public TextOverflowModes overflowMode;
        public float preferredWidth => GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity).x;
        public float preferredHeight => GetPreferredValues(m_text, rectTransform ? rectTransform.rect.width : float.PositiveInfinity, float.PositiveInfinity).y;
        public Vector2 GetPreferredValues() => GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var size = enableAutoSizing ? fontSizeMax : fontSize; float cw = size * 0.5f, lh = size * 1.2f;
            var plain = Regex.Replace(text ?? "", "<[^>]*>", "");
            if (plain.Length == 0) return Vector2.zero;
            int perLine = enableWordWrapping && width > cw && !float.IsInfinity(width) ? (int)(width / cw) : int.MaxValue;
            var lines = plain.Split('\n'); int count = lines.Sum(l => Math.Max(1, (l.Length + perLine - 1) / perLine));
            return new Vector2(Math.Min(lines.Max(l => l.Length), perLine) * cw, count * lh);
        }
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TMP_InputField : Selectable
    {
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [SerializeField] string m_Text = "";
        public SubmitEvent onSubmit = new SubmitEvent(), onEndEdit = new SubmitEvent();
        public string text { get => m_Text; set => m_Text = value ?? ""; }
    }
}
