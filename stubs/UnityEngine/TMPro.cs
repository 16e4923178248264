// Stand-in for TextMeshPro: TMP_Text and TextMeshProUGUI with a plain size estimate, fonts, settings and the input field.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Center = 514, BottomRight = 1028, MidlineLeft = 4097 }
    public enum TextOverflowModes { Ellipsis = 1 }
    [Flags] public enum FontStyles { Normal = 0 }
    public class TMP_FontAsset : ScriptableObject { }
    public class TMP_Settings : ScriptableObject
    {
        static TMP_FontAsset font;
        /// <summary>
        /// This stub creates a blank font asset on first use, unlike TextMeshPro, which reads it
        /// from its settings asset.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset { get => font ??= CreateInstance<TMP_FontAsset>(); set => font = value; }
    }
    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        public float minHeight => 0; public int layoutPriority => 0;
        [SerializeField] protected string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font; public float fontSize = 36; public FontStyles fontStyle;
        public bool enableAutoSizing, enableWordWrapping = true; public float fontSizeMin = 18, fontSizeMax = 72;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft; public TextOverflowModes overflowMode;
        /// <summary>
        /// This stub estimates the size from character counts (half the font size per character,
        /// 1.2 times it per line) and ignores tags, unlike TextMeshPro, which measures actual
        /// glyphs.
        /// </summary>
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
        public SubmitEvent onSubmit = new SubmitEvent();
        public string text { get => m_Text; set => m_Text = value ?? ""; }
    }
}
