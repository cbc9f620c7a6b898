// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Globalization;

namespace UnityEngine
{
    public partial struct Color : IEquatable<Color>
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }

        public static Color red => new Color(1f, 0f, 0f, 1f);
        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color blue => new Color(0f, 0f, 1f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color yellow => new Color(1f, 0.92156863f, 0.015686275f, 1f);
        public static Color cyan => new Color(0f, 1f, 1f, 1f);
        public static Color magenta => new Color(1f, 0f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color grey => new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b;

        public static Color Lerp(Color x, Color y, float t) => LerpUnclamped(x, y, Mathf.Clamp01(t));
        public static Color LerpUnclamped(Color x, Color y, float t) => new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);

        public static void RGBToHSV(Color c, out float H, out float S, out float V)
        {
            float max = Math.Max(c.r, Math.Max(c.g, c.b));
            float min = Math.Min(c.r, Math.Min(c.g, c.b));
            float d = max - min;
            V = max;
            S = max > 0f ? d / max : 0f;
            if (d <= 0f) { H = 0f; return; }
            float h;
            if (max == c.r) h = (c.g - c.b) / d;
            else if (max == c.g) h = 2f + (c.b - c.r) / d;
            else h = 4f + (c.r - c.g) / d;
            h /= 6f;
            if (h < 0f) h += 1f;
            H = h;
        }

        public static Color HSVToRGB(float H, float S, float V) => HSVToRGB(H, S, V, true);
        public static Color HSVToRGB(float H, float S, float V, bool hdr)
        {
            // When S is zero this returns (V, V, V) straight away, so hdr false never clamps it.
            // HSVToRGB(0, 0, 2, false) gives (2, 2, 2) in this stub, while Unity clamps that case
            // too and gives (1, 1, 1).
            if (S <= 0f) return new Color(V, V, V, 1f);
            float h = (H - (float)Math.Floor(H)) * 6f;
            int i = (int)Math.Floor(h);
            float f = h - i;
            float p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
            Color c;
            switch (i % 6)
            {
                case 0: c = new Color(V, t, p); break;
                case 1: c = new Color(q, V, p); break;
                case 2: c = new Color(p, V, t); break;
                case 3: c = new Color(p, q, V); break;
                case 4: c = new Color(t, p, V); break;
                default: c = new Color(V, p, q); break;
            }
            if (!hdr) { c.r = Mathf.Clamp01(c.r); c.g = Mathf.Clamp01(c.g); c.b = Mathf.Clamp01(c.b); }
            return c;
        }

        public static Color operator +(Color x, Color y) => new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public static Color operator *(Color x, float f) => new Color(x.r * f, x.g * f, x.b * f, x.a * f);
        public static Color operator /(Color x, float f) => new Color(x.r / f, x.g / f, x.b / f, x.a / f);
        public static bool operator ==(Color x, Color y) => (new Vector4(x.r - y.r, x.g - y.g, x.b - y.b, x.a - y.a)).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Color x, Color y) => !(x == y);

        /// <summary>
        /// Compares each component with ==, so a color holding NaN is not equal to itself here.
        /// Unity compares each component with float.Equals, under which NaN equals NaN.
        /// </summary>
        public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public partial struct Color32 : IEquatable<Color32>
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        static byte ToByte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);

        public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        public static Color32 Lerp(Color32 x, Color32 y, float t) => LerpUnclamped(x, y, Mathf.Clamp01(t));
        public static Color32 LerpUnclamped(Color32 x, Color32 y, float t) => new Color32(
            (byte)(x.r + (y.r - x.r) * t), (byte)(x.g + (y.g - x.g) * t), (byte)(x.b + (y.b - x.b) * t), (byte)(x.a + (y.a - x.a) * t));

        public bool Equals(Color32 o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color32 c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")";
    }

    public static partial class ColorUtility
    {
        static string Hex(float f) => ((byte)Math.Round(Mathf.Clamp01(f) * 255f)).ToString("X2");

        public static string ToHtmlStringRGB(Color c) => Hex(c.r) + Hex(c.g) + Hex(c.b);

        static readonly System.Collections.Generic.Dictionary<string, Color> s_named = new System.Collections.Generic.Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            { "red", Color.red }, { "cyan", Color.cyan }, { "blue", Color.blue }, { "darkblue", new Color(0f, 0f, 160f / 255f) },
            { "lightblue", new Color(173f / 255f, 216f / 255f, 230f / 255f) }, { "purple", new Color(128f / 255f, 0f, 128f / 255f) },
            { "yellow", new Color(1f, 1f, 0f) }, { "lime", new Color(0f, 1f, 0f) }, { "fuchsia", Color.magenta }, { "magenta", Color.magenta },
            { "white", Color.white }, { "silver", new Color(192f / 255f, 192f / 255f, 192f / 255f) }, { "grey", new Color(128f / 255f, 128f / 255f, 128f / 255f) },
            { "gray", new Color(128f / 255f, 128f / 255f, 128f / 255f) }, { "black", Color.black }, { "orange", new Color(1f, 165f / 255f, 0f) },
            { "brown", new Color(165f / 255f, 42f / 255f, 42f / 255f) }, { "maroon", new Color(128f / 255f, 0f, 0f) }, { "green", new Color(0f, 128f / 255f, 0f) },
            { "olive", new Color(128f / 255f, 128f / 255f, 0f) }, { "navy", new Color(0f, 0f, 128f / 255f) }, { "teal", new Color(0f, 128f / 255f, 128f / 255f) },
            { "aqua", Color.cyan },
        };

        public static bool TryParseHtmlString(string s, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(s)) return false;
            if (s[0] != '#') return s_named.TryGetValue(s, out color);
            string h = s.Substring(1);
            if (h.Length == 3 || h.Length == 4)
            {
                var sb = new System.Text.StringBuilder();
                foreach (char c in h) sb.Append(c).Append(c);
                h = sb.ToString();
            }
            if (h.Length != 6 && h.Length != 8) return false;
            if (!uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (h.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }

    public enum GradientMode { Fixed = 1 }

    public partial struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public partial class Gradient
    {
        public GradientColorKey[] m_colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] m_alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys { get { return (GradientColorKey[])m_colorKeys.Clone(); } set { m_colorKeys = (GradientColorKey[])value.Clone(); } }
        public GradientAlphaKey[] alphaKeys { get { return (GradientAlphaKey[])m_alphaKeys.Clone(); } set { m_alphaKeys = (GradientAlphaKey[])value.Clone(); } }
        public GradientMode mode { get; set; }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_colorKeys = (GradientColorKey[])colorKeys.Clone();
            m_alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }

        public Color Evaluate(float time)
        {
            Color c = EvalColor(time);
            c.a = EvalAlpha(time);
            return c;
        }

        Color EvalColor(float t)
        {
            var k = m_colorKeys;
            if (k == null || k.Length == 0) return Color.white;
            if (t <= k[0].time) return k[0].color;
            for (int i = 1; i < k.Length; i++)
            {
                if (t <= k[i].time)
                {
                    if (mode == GradientMode.Fixed) return k[i].color;
                    float f = (t - k[i - 1].time) / Math.Max(1e-6f, k[i].time - k[i - 1].time);
                    return Color.LerpUnclamped(k[i - 1].color, k[i].color, f);
                }
            }
            return k[k.Length - 1].color;
        }

        float EvalAlpha(float t)
        {
            var k = m_alphaKeys;
            if (k == null || k.Length == 0) return 1f;
            if (t <= k[0].time) return k[0].alpha;
            for (int i = 1; i < k.Length; i++)
            {
                if (t <= k[i].time)
                {
                    if (mode == GradientMode.Fixed) return k[i].alpha;
                    float f = (t - k[i - 1].time) / Math.Max(1e-6f, k[i].time - k[i - 1].time);
                    return k[i - 1].alpha + (k[i].alpha - k[i - 1].alpha) * f;
                }
            }
            return k[k.Length - 1].alpha;
        }
    }

    public partial struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public partial class AnimationCurve
    {
        public Keyframe[] m_keys;

        public AnimationCurve() { m_keys = new Keyframe[0]; }
        public AnimationCurve(params Keyframe[] keys) { m_keys = keys == null ? new Keyframe[0] : (Keyframe[])keys.Clone(); }

        public Keyframe[] keys { get { return (Keyframe[])m_keys.Clone(); } set { m_keys = (Keyframe[])value.Clone(); } }

        /// <summary>Cubic Hermite between keys (tangents as stored).</summary>
        public float Evaluate(float t)
        {
            var k = m_keys;
            if (k.Length == 0) return 0f;
            if (t <= k[0].time) return k[0].value;
            if (t >= k[k.Length - 1].time) return k[k.Length - 1].value;
            for (int i = 1; i < k.Length; i++)
            {
                if (t <= k[i].time)
                {
                    Keyframe a = k[i - 1], b = k[i];
                    float dt = b.time - a.time;
                    if (dt <= 0f) return b.value;
                    float s = (t - a.time) / dt;
                    float s2 = s * s, s3 = s2 * s;
                    return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * a.outTangent * dt
                        + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * b.inTangent * dt;
                }
            }
            return k[k.Length - 1].value;
        }

        /// <summary>
        /// When timeStart equals timeEnd, this stub still builds two keys with zero tangents at
        /// that one time. Evaluate then gives valueStart up to that time and valueEnd after it.
        /// Unity instead returns a curve with the single key (timeStart, valueStart), which gives
        /// valueStart at every time.
        /// </summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float tan = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tan), new Keyframe(timeEnd, valueEnd, tan, 0f));
        }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
    }
}
