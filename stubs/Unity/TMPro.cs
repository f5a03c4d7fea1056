// Stand-in for TextMeshPro (TMP_Text, TextMeshProUGUI, TMP_InputField, font assets), written for this project; it draws nothing.
using System;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum FontWeight { Thin = 100, ExtraLight = 200, Light = 300, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700, Heavy = 800, Black = 900 }
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032,
        MidlineLeft = 8193, Midline = 8194, MidlineRight = 8196
    }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;
        public VertexGradient(Color color) { topLeft = topRight = bottomLeft = bottomRight = color; }
        public VertexGradient(Color color0, Color color1, Color color2, Color color3) { topLeft = color0; topRight = color1; bottomLeft = color2; bottomRight = color3; }
    }

    public class TMP_ColorGradient : UnityEngine.Object { }

    public class TMP_FontAsset : UnityEngine.Object
    {
        /// <summary>
        /// This only makes an empty asset named after the font with " SDF" appended, whereas
        /// TextMeshPro also sets up a glyph atlas for the font.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(Font font) => new TMP_FontAsset { name = (font?.name ?? "Font") + " SDF" };
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; } = new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public abstract class TMP_Text : Graphic
    {
        static readonly Regex Tags = new Regex("<[^<>]*>", RegexOptions.Compiled);
        public string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public VertexGradient colorGradient { get; set; } = new VertexGradient(Color.white);
        public TMP_ColorGradient colorGradientPreset { get; set; }
        public bool enableVertexGradient { get; set; }

        /// <summary>
        /// The size is estimated without font metrics or wrapping, after stripping tags when
        /// richText is on. Width is the longest line's character count times 0.55 × fontSize, and
        /// height is 1.2 × fontSize per line. For example, "ab\ncde" at size 36 gives 59.4 by 86.4.
        /// TextMeshPro measures the real glyphs instead.
        /// </summary>
        public Vector2 GetPreferredValues(string text)
        {
            string plain = richText ? Tags.Replace(text ?? string.Empty, string.Empty) : text ?? string.Empty;
            string[] lines = plain.Split('\n');
            int longest = 0;
            foreach (var line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * fontSize * 0.55f, fontSize * 1.2f * lines.Length);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }
        public class OnChangeEvent : UnityEvent<string> { }

        string value = string.Empty;
        int limit;
        ContentType content;
        TMP_Text label;
        Graphic hint;
        public TMP_Text textComponent { get => label; set { label = value; UpdateLabel(); } }
        public Graphic placeholder { get => hint; set { hint = value; UpdateLabel(); } }
        public CharacterValidation characterValidation { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        public bool isFocused { get; private set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public ContentType contentType
        {
            get => content;
            set
            {
                content = value;
                (characterValidation, keyboardType) = value switch
                {
                    ContentType.IntegerNumber => (CharacterValidation.Integer, TouchScreenKeyboardType.NumberPad),
                    ContentType.Pin => (CharacterValidation.Digit, TouchScreenKeyboardType.NumberPad),
                    ContentType.Standard or ContentType.Password => (CharacterValidation.None, TouchScreenKeyboardType.Default),
                    _ => (characterValidation, keyboardType)
                };
                UpdateLabel();
            }
        }

        public int characterLimit
        {
            get => limit;
            set { limit = Math.Max(0, value); if (limit > 0 && this.value.Length > limit) text = this.value.Substring(0, limit); }
        }

        public string text
        {
            get => value;
            set
            {
                var sb = new StringBuilder();
                foreach (char c in value ?? string.Empty)
                {
                    if (limit > 0 && sb.Length >= limit) break;
                    bool digit = c >= '0' && c <= '9';
                    bool ok = characterValidation switch
                    {
                        CharacterValidation.Digit => digit,
                        CharacterValidation.Integer => digit || c == '-' && sb.Length == 0,
                        _ => c != '\n' && c != '\r'
                    };
                    if (ok) sb.Append(c);
                }
                string next = sb.ToString();
                if (next == this.value) return;
                this.value = next;
                UpdateLabel();
                onValueChanged.Invoke(next);
            }
        }

        void UpdateLabel()
        {
            if (label != null) label.text = content == ContentType.Password || content == ContentType.Pin ? new string('*', value.Length) : value;
            if (hint != null) hint.enabled = value.Length == 0;
        }

        public void ActivateInputField() => isFocused = true;
    }
}
