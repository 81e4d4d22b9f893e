// Stand-in for TextMeshPro's UI text (TMPro: TMP_Text, TextMeshProUGUI, TMP_FontAsset and their enums): a plain
// Graphic holding text and style values. Sizes are estimated from the character count and font size, simply
// (0.5 em per character, 1.2 em per line); nothing is rendered. Not TextMeshPro.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        string content = "";
        public virtual string text { get => content; set => content = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableAutoSizing { get; set; }
        public float characterSpacing { get; set; }
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
        public Vector2 GetPreferredValues(string text)
        {
            string[] lines = (text ?? "").Split('\n');
            int longest = 0; foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * fontSize * 0.5f + Math.Max(0, longest - 1) * characterSpacing * fontSize * 0.01f, lines.Length * fontSize * 1.2f);
        }
        public Vector2 GetPreferredValues() => GetPreferredValues(content);
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
        /// <summary>The estimated text block, centred in the rect (local space).</summary>
        public Bounds textBounds { get { Vector2 s = GetPreferredValues(); Rect r = rectTransform != null ? rectTransform.rect : new Rect(0, 0, 0, 0); return new Bounds(new Vector3(r.center.x, r.center.y, 0), new Vector3(s.x, s.y, 0)); } }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
