// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258,
        Center = 514,
    }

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
        public bool richText { get; set; } = true;
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();
        public new Transform transform => base.transform;

        static readonly Regex s_tags = new Regex("<[^>]*>");
        string Plain => richText ? s_tags.Replace(m_text, "") : m_text;

        public void ForceMeshUpdate() => ForceMeshUpdate(false, false);
        /// <summary>
        /// Only recounts characters, lines and words of textInfo from the tag-stripped text, and
        /// both arguments are ignored. TextMesh Pro also lays out the text and rebuilds its mesh
        /// and per-character data.
        /// </summary>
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
}
