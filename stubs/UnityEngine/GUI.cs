// Plain stand-in of the Unity engine (written from the mod's callers).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Empty in this stub, unlike Unity, whose TextClipping has an Overflow and a Clip member, so
    /// only the default zero value exists here.
    /// </summary>
    public enum TextClipping { }

    public partial class GUIContent
    {
        public string text { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        /// <summary>
        /// Each read builds a new empty GUIContent in this stub, whereas Unity's none is a single
        /// shared static instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");
    }

    [Serializable]
    public partial class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    [Serializable]
    public partial class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            hover = new GUIStyleState { background = other.hover.background, textColor = other.hover.textColor };
            active = new GUIStyleState { background = other.active.background, textColor = other.active.textColor };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
        }

        /// <summary>
        /// Each read returns a new default GUIStyle here, whereas Unity hands back one cached
        /// shared style.
        /// </summary>
        public static GUIStyle none => new GUIStyle();
        public string name { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
    }

    [Serializable]
    public sealed partial class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter, normal = new GUIStyleState { textColor = new Color(0.8f, 0.8f, 0.8f) } };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true, normal = new GUIStyleState { textColor = new Color(0.8f, 0.8f, 0.8f) } };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
    }

    /// <summary>Immediate-mode drawing: nothing is drawn; controls return their inputs.</summary>
    public static partial class GUI
    {
        static GUISkin s_skin;
        public static GUISkin skin { get { return s_skin ??= ScriptableObject.CreateInstance<GUISkin>(); } set { s_skin = value; } }
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, Texture image) { }
        public static void Label(Rect position, GUIContent content) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { }
    }
}
