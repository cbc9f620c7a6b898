// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
    }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum TextureMappingOptions { Character = 0, Line = 1, Paragraph = 2, MatchAspect = 3 }
    public enum VertexSortingOrder { Normal = 0, Reverse = 1 }

    public partial class TMP_Asset : ScriptableObject { }

    public partial class TMP_FontAsset : TMP_Asset
    {
        public Material material { get; set; }
        public Texture2D atlasTexture { get; set; }
        public static TMP_FontAsset CreateFontAsset(Font font) => new TMP_FontAsset { name = font != null ? font.name : "", material = font?.material };
    }

    public partial class TMP_SpriteAsset : TMP_Asset { }

    public partial class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        public int wordCount;
    }

    /// <summary>Text label data; bounds are estimated from the characters (half the font size wide each).</summary>
    public abstract partial class TMP_Text : MaskableGraphic
    {
        public string m_text = "";
        public float m_fontSize = 36f;
        public TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;

        public virtual string text { get { return m_text; } set { m_text = value ?? ""; } }
        public float fontSize { get { return m_fontSize; } set { m_fontSize = value; } }
        public TextAlignmentOptions alignment { get { return m_textAlignment; } set { m_textAlignment = value; } }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public Material fontMaterial { get; set; }
        public FontStyles fontStyle { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool isTextObjectScaleStatic { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public Vector4 margin { get; set; }
        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);
        public Color outlineColor { get; set; } = Color.black;
        public float outlineWidth { get; set; }
        public bool autoSizeTextContainer { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public int pageToDisplay { get; set; } = 1;
        public bool havePropertiesChanged { get; set; }
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();
        public new Transform transform => base.transform;

        static readonly Regex s_tags = new Regex("<[^>]*>");
        string Plain => richText ? s_tags.Replace(m_text, "") : m_text;

        public void SetText(string sourceText) { text = sourceText; }
        public void SetText(string sourceText, bool syncTextInputBox) { text = sourceText; }
        public string GetParsedText() => Plain;

        public void ForceMeshUpdate() => ForceMeshUpdate(false, false);
        public void ForceMeshUpdate(bool ignoreActiveState) => ForceMeshUpdate(ignoreActiveState, false);
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing)
        {
            string p = Plain;
            string[] lines = p.Split('\n');
            textInfo.characterCount = p.Replace("\n", "").Length;
            textInfo.lineCount = p.Length == 0 ? 0 : lines.Length;
            textInfo.wordCount = p.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        public Vector2 GetPreferredValues() => GetPreferredValues(m_text);
        public Vector2 GetPreferredValues(string t)
        {
            string p = richText ? s_tags.Replace(t ?? "", "") : t ?? "";
            float w = 0f;
            string[] lines = p.Split('\n');
            foreach (var l in lines) w = Math.Max(w, l.Length * m_fontSize * 0.5f);
            return new Vector2(w, p.Length == 0 ? 0f : lines.Length * m_fontSize * 1.2f);
        }
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
        public Vector2 GetRenderedValues() => GetPreferredValues();
        public Vector2 GetRenderedValues(bool onlyVisibleCharacters) => GetPreferredValues();

        /// <summary>Box of the text in the label's local space, placed by the alignment inside its rect.</summary>
        public Bounds textBounds
        {
            get
            {
                Vector2 size = GetPreferredValues();
                if (size.x <= 0f) return new Bounds(Vector3.zero, Vector3.zero);
                RectTransform rt = rectTransform;
                Rect r = rt != null ? rt.rect : new Rect(0f, 0f, 0f, 0f);
                int a = (int)m_textAlignment;
                float x = (a & 0x4) != 0 ? r.xMax - size.x / 2f : (a & 0x2) != 0 ? r.center.x : r.xMin + size.x / 2f;
                float y = (a & 0x100) != 0 ? r.yMax - size.y / 2f : (a & 0x400) != 0 ? r.yMin + size.y / 2f : r.center.y;
                return new Bounds(new Vector3(x, y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }
        public Bounds bounds => textBounds;
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    public partial class TextMeshPro : TMP_Text
    {
        public int sortingOrder { get; set; }
        public Renderer renderer => GetComponent<Renderer>();
    }

    public partial class TMP_InputField : Selectable
    {
        [Serializable] public partial class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }
        [Serializable] public partial class SubmitEvent : UnityEngine.Events.UnityEvent<string> { }

        public string m_Text = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public bool isFocused { get; private set; }
        public bool readOnly { get; set; }
        public string text
        {
            get { return m_Text; }
            set
            {
                string v = value ?? "";
                if (v == m_Text) return;
                m_Text = v;
                if (textComponent != null) textComponent.text = v;
                onValueChanged.Invoke(v);
            }
        }
        public void SetTextWithoutNotify(string input) { m_Text = input ?? ""; }
        public void ActivateInputField() { isFocused = true; }
        public void DeactivateInputField() { isFocused = false; }
    }
}
