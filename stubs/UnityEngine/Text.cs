// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity's FontStyle also defines Normal (0), Italic (2) and BoldAndItalic (3), but this stub
    /// keeps only Bold.
    /// </summary>
    public enum FontStyle { Bold = 1 }
    /// <summary>
    /// Unity's TextAnchor also has MiddleRight (5), which this stub leaves out.
    /// </summary>
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum TextAlignment { Center = 1 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    public sealed partial class Font : Object
    {
        static readonly Dictionary<string, Font> s_builtin = new Dictionary<string, Font>();

        public Font() { }
        public Font(string name) { this.name = name; }

        public Material material { get; set; }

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
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }
}
