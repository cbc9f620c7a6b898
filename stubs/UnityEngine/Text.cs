// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    public sealed partial class Font : Object
    {
        static readonly Dictionary<string, Font> s_builtin = new Dictionary<string, Font>();

        public Font() { }
        public Font(string name) { this.name = name; }

        public Material material { get; set; }
        public int fontSize { get; set; } = 14;
        public int lineHeight => (int)(fontSize * 1.15f);
        public bool dynamic => true;
        public string[] fontNames { get; set; } = new string[0];
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames.Length > 0 ? fontnames[0] : "") { fontSize = size };
        public static string[] GetOSInstalledFontNames() => new[] { "Arial" };
        public bool HasCharacter(char c) => true;
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }

        internal static Font Builtin(string path)
        {
            if (path != "Arial.ttf" && path != "LegacyRuntime.ttf") return null;
            if (!s_builtin.TryGetValue(path, out var f) || IsNull(f))
            {
                f = new Font(path.Replace(".ttf", "")) { material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" } };
                s_builtin[path] = f;
            }
            return f;
        }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public partial class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1f;
        public float lineSpacing { get; set; } = 1f;
        public float offsetZ { get; set; }
        public float tabSize { get; set; } = 4f;
        public bool richText { get; set; } = true;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }
}
