// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12,
        RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, BC6H = 24,
    }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum SpriteMeshType { Tight = 1 }

    /// <summary>Base of textures: size, sampling settings, and texel access for Blit/CopyTexture.</summary>
    public partial class Texture : Object
    {
        internal int m_width;
        internal int m_height;

        public virtual int width { get { return m_width; } set { m_width = value; } }
        public virtual int height { get { return m_height; } set { m_height = value; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get { return wrapModeU; } set { wrapModeU = wrapModeV = wrapModeW = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual int mipmapCount { get; internal set; } = 1;
        public virtual bool isReadable { get; set; } = true;
        public Rendering.TextureDimension dimension { get; internal set; } = Rendering.TextureDimension.Tex2D;
        public uint updateCount { get; internal set; }

        /// <summary>Texel storage of a layer (row-major, y = 0 at the bottom), or null.</summary>
        internal virtual Color[] Layer(int layer) => null;

        internal static int MipCount(int w, int h)
        {
            int n = 1;
            while (w > 1 || h > 1) { w = Math.Max(1, w / 2); h = Math.Max(1, h / 2); n++; }
            return n;
        }

        internal static bool Is8Bit(TextureFormat f) =>
            f != TextureFormat.RHalf && f != TextureFormat.RGHalf && f != TextureFormat.RGBAHalf && f != TextureFormat.RFloat &&
            f != TextureFormat.RGFloat && f != TextureFormat.RGBAFloat && f != TextureFormat.BC6H;

        internal static Color Quantize(Color c) => (Color)(Color32)c;

        /// <summary>Bilinear (or point) sample of a layer at uv, clamped or repeated.</summary>
        internal Color Sample(float u, float v, int layer, bool bilinear)
        {
            Color[] px = Layer(layer);
            int w = width, h = height;
            if (px == null || w <= 0 || h <= 0) return Color.clear;
            // Only wrapModeU decides wrapping on both axes here. Unity wraps each axis by its own
            // mode, so a texture that repeats in U and clamps in V samples differently there.
            bool repeat = wrapModeU == TextureWrapMode.Repeat;
            if (!bilinear)
            {
                int xi = Wrap((int)Math.Floor(u * w), w, repeat), yi = Wrap((int)Math.Floor(v * h), h, repeat);
                return px[yi * w + xi];
            }
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            int xa = Wrap(x0, w, repeat), xb = Wrap(x0 + 1, w, repeat), ya = Wrap(y0, h, repeat), yb = Wrap(y0 + 1, h, repeat);
            Color c00 = px[ya * w + xa], c10 = px[ya * w + xb], c01 = px[yb * w + xa], c11 = px[yb * w + xb];
            return Color.LerpUnclamped(Color.LerpUnclamped(c00, c10, fx), Color.LerpUnclamped(c01, c11, fx), fy);
        }

        static int Wrap(int i, int n, bool repeat)
        {
            if (repeat) { i %= n; return i < 0 ? i + n : i; }
            return i < 0 ? 0 : i >= n ? n - 1 : i;
        }

        internal void CheckReadable()
        {
            if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }
    }

    public partial class Texture2D : Texture
    {
        internal Color[] m_pixels;
        public TextureFormat m_format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Init(width, height, textureFormat, mipChain);
            this.linear = linear;
        }

        void Init(int w, int h, TextureFormat f, bool mips)
        {
            m_width = Math.Max(1, w);
            m_height = Math.Max(1, h);
            m_format = f;
            mipmapCount = mips ? MipCount(m_width, m_height) : 1;
            m_pixels = new Color[m_width * m_height];
        }

        public bool linear { get; internal set; }
        public TextureFormat format => m_format;

        internal override Color[] Layer(int layer) => m_pixels;

        static Texture2D s_white;
        static Texture2D Solid(ref Texture2D t, string n, Color c)
        {
            if (t == null || t.m_destroyed)
            {
                t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n };
                for (int i = 0; i < t.m_pixels.Length; i++) t.m_pixels[i] = c;
            }
            return t;
        }
        public static Texture2D whiteTexture => Solid(ref s_white, "UnityWhite", Color.white);

        Color Store(Color c) => Is8Bit(m_format) ? Quantize(c) : c;

        /// <summary>Mip level data, box-filtered from level 0 on demand.</summary>
        Color[] Mip(int mip)
        {
            if (mip <= 0) return m_pixels;
            Color[] cur = m_pixels;
            int w = m_width, h = m_height;
            for (int m = 0; m < mip; m++)
            {
                int nw = Math.Max(1, w / 2), nh = Math.Max(1, h / 2);
                var next = new Color[nw * nh];
                for (int y = 0; y < nh; y++)
                {
                    for (int x = 0; x < nw; x++)
                    {
                        int x0 = Math.Min(w - 1, x * 2), x1 = Math.Min(w - 1, x * 2 + 1), y0 = Math.Min(h - 1, y * 2), y1 = Math.Min(h - 1, y * 2 + 1);
                        next[y * nw + x] = (cur[y0 * w + x0] + cur[y0 * w + x1] + cur[y1 * w + x0] + cur[y1 * w + x1]) * 0.25f;
                    }
                }
                cur = next; w = nw; h = nh;
            }
            return cur;
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            x = wrapModeU == TextureWrapMode.Repeat ? ((x % m_width) + m_width) % m_width : Mathf.Clamp(x, 0, m_width - 1);
            y = wrapModeV == TextureWrapMode.Repeat ? ((y % m_height) + m_height) % m_height : Mathf.Clamp(y, 0, m_height - 1);
            return m_pixels[y * m_width + x];
        }
        public Color GetPixelBilinear(float u, float v) { CheckReadable(); return Sample(u, v, 0, true); }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return;
            m_pixels[y * m_width + x] = Store(color);
        }

        public Color[] GetPixels() => GetPixels(0);
        public Color[] GetPixels(int miplevel)
        {
            CheckReadable();
            return (Color[])Mip(miplevel).Clone();
        }

        public void SetPixels(Color[] colors) => SetPixels(colors, 0);
        public void SetPixels(Color[] colors, int miplevel)
        {
            // Writes to any mip level other than 0 are dropped, because this stub derives every
            // level from level 0 when it is read. Unity stores each mip level and writes the one
            // given.
            if (miplevel != 0) return;
            SetPixels(0, 0, m_width, m_height, colors, 0);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel)
        {
            CheckReadable();
            if (miplevel != 0) return;
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++)
            {
                int ty = y + j;
                if (ty < 0 || ty >= m_height) continue;
                for (int i = 0; i < blockWidth; i++)
                {
                    int tx = x + i;
                    if (tx < 0 || tx >= m_width) continue;
                    m_pixels[ty * m_width + tx] = Store(colors[j * blockWidth + i]);
                }
            }
        }

        public Color32[] GetPixels32() => GetPixels32(0);
        public Color32[] GetPixels32(int miplevel)
        {
            CheckReadable();
            Color[] src = Mip(miplevel);
            var r = new Color32[src.Length];
            for (int i = 0; i < src.Length; i++) r[i] = src[i];
            return r;
        }
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            CheckReadable();
            if (miplevel != 0) return;
            if (colors == null || colors.Length < m_pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = colors[i];
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Only counts the update and can make the texture unreadable. updateMipmaps has no effect
        /// here because mip levels are always rebuilt from level 0 on read, whereas in Unity
        /// passing false leaves the old mip data in place.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            updateCount++;
            if (makeNoLongerReadable) isReadable = false;
        }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            Init(width, height, format, hasMipMap);
            return true;
        }

        public void Compress(bool highQuality)
        {
            // Only the format changes, and highQuality is ignored. Texels keep their values apart
            // from the 8-bit rounding that Store applies, whereas Unity's block compression alters
            // them.
            m_format = m_format == TextureFormat.RGB24 ? TextureFormat.DXT1 : TextureFormat.DXT5;
        }

        /// <summary>Copies from RenderTexture.active (y = 0 at the bottom, like the engine).</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            if (rt == null) throw new UnityException("ReadPixels was called to read pixels from system frame buffer, while not inside drawing frame.");
            rt.EnsureStorage();
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
            {
                int ry = sy + j, ty = destY + j;
                if (ry < 0 || ry >= rt.height || ty < 0 || ty >= m_height) continue;
                for (int i = 0; i < w; i++)
                {
                    int rx = sx + i, tx = destX + i;
                    if (rx < 0 || rx >= rt.width || tx < 0 || tx >= m_width) continue;
                    m_pixels[ty * m_width + tx] = Store(rt.m_pixels[ry * rt.width + rx]);
                }
            }
        }
    }

    public partial class Texture2DArray : Texture
    {
        internal Color[][] m_layers;
        public TextureFormat m_format;

        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain) : this(width, height, depth, textureFormat, mipChain, false) { }
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_width = Math.Max(1, width);
            m_height = Math.Max(1, height);
            m_format = textureFormat;
            mipmapCount = mipChain ? MipCount(m_width, m_height) : 1;
            m_layers = new Color[Math.Max(1, depth)][];
            for (int i = 0; i < m_layers.Length; i++) m_layers[i] = new Color[m_width * m_height];
            dimension = Rendering.TextureDimension.Tex2DArray;
        }

        public int depth => m_layers.Length;
        public TextureFormat format => m_format;
        internal override Color[] Layer(int layer) => layer >= 0 && layer < m_layers.Length ? m_layers[layer] : null;

        public void SetPixels32(Color32[] colors, int arrayElement, int miplevel)
        {
            CheckReadable();
            if (miplevel != 0) return;
            var dst = m_layers[arrayElement];
            for (int i = 0; i < dst.Length && i < colors.Length; i++) dst[i] = colors[i];
        }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            updateCount++;
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    /// <summary>Holds its texels so Blit can draw into it and ReadPixels read it back.</summary>
    public partial class RenderTexture : Texture
    {
        internal Color[] m_pixels;
        static readonly List<RenderTexture> s_temporary = new List<RenderTexture>();

        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            m_width = Math.Max(1, width);
            m_height = Math.Max(1, height);
            this.depth = depth;
            this.format = format;
            sRGB = readWrite == RenderTextureReadWrite.sRGB;
            isReadable = false;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool sRGB { get; internal set; }
        public int antiAliasing { get; set; } = 1;
        public override int width { get { return m_width; } set { m_width = value; m_pixels = null; } }
        public override int height { get { return m_height; } set { m_height = value; m_pixels = null; } }

        internal void EnsureStorage()
        {
            if (m_pixels == null || m_pixels.Length != m_width * m_height) m_pixels = new Color[m_width * m_height];
        }
        internal override Color[] Layer(int layer) { EnsureStorage(); return m_pixels; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => GetTemporary(width, height, depthBuffer, format, readWrite, 1);
        /// <summary>
        /// Each call builds a new texture. Unity instead reuses a released temporary texture of
        /// matching size and format from its pool when one is free.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer", antiAliasing = antiAliasing };
            rt.EnsureStorage();
            s_temporary.Add(rt);
            return rt;
        }
        /// <summary>
        /// The texture is marked destroyed at once here. Unity hands it back to its pool of
        /// temporary textures, so a later GetTemporary call can return it again.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (ReferenceEquals(temp, null)) return;
            s_temporary.Remove(temp);
            temp.m_pixels = null;
            temp.m_destroyed = true;
        }
    }

    public static partial class Graphics
    {
        /// <summary>Draws src over the whole of dest, scaled (bilinear unless src filters by point).</summary>
        public static void Blit(Texture source, RenderTexture dest) => BlitLayer(source, dest, 0, Vector2.one, Vector2.zero);
        /// <summary>
        /// destDepthSlice is ignored and the whole of dest is drawn. Unity writes into the given
        /// slice of dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, int sourceDepthSlice, int destDepthSlice) => BlitLayer(source, dest, sourceDepthSlice, Vector2.one, Vector2.zero);

        /// <summary>
        /// RenderTexture.active is left unchanged here. Unity's Blit makes dest the active render
        /// target, so a following ReadPixels reads dest.
        /// </summary>
        static void BlitLayer(Texture source, RenderTexture dest, int layer, Vector2 scale, Vector2 offset)
        {
            if (Object.IsNull(source) || Object.IsNull(dest)) return;
            dest.EnsureStorage();
            int w = dest.width, h = dest.height;
            bool bilinear = source.filterMode != FilterMode.Point;
            bool same = source.width == w && source.height == h && scale == Vector2.one && offset == Vector2.zero;
            Color[] src = source.Layer(layer);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (same && src != null) { dest.m_pixels[y * w + x] = src[y * w + x]; continue; }
                    float u = ((x + 0.5f) / w) * scale.x + offset.x, v = ((y + 0.5f) / h) * scale.y + offset.y;
                    dest.m_pixels[y * w + x] = source.Sample(u, v, layer, bilinear);
                }
            }
        }

        public static void CopyTexture(Texture src, Texture dst) => CopyTexture(src, 0, 0, dst, 0, 0);
        public static void CopyTexture(Texture src, int srcElement, Texture dst, int dstElement) => CopyTexture(src, srcElement, 0, dst, dstElement, 0);
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            // Copies that involve any mip level other than 0 do nothing here. Unity copies the
            // given mip levels.
            if (srcMip != 0 || dstMip != 0) return;
            Color[] a = src.Layer(srcElement), b = dst.Layer(dstElement);
            if (a == null || b == null) return;
            if (src.width != dst.width || src.height != dst.height) throw new ArgumentException("Graphics.CopyTexture called with mismatching texture sizes");
            Array.Copy(a, b, Math.Min(a.Length, b.Length));
        }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D m_texture;
        public Rect m_rect;
        public Vector2 m_pivot;
        public float m_pixelsPerUnit = 100f;
        public Vector4 m_border;

        public Texture2D texture => m_texture;
        public Rect rect => m_rect;
        public Rect textureRect => m_rect;
        public Vector2 pivot => m_pivot;
        public float pixelsPerUnit => m_pixelsPerUnit;
        public Bounds bounds => new Bounds(new Vector3((m_rect.width / 2f - m_pivot.x) / m_pixelsPerUnit, (m_rect.height / 2f - m_pivot.y) / m_pixelsPerUnit, 0f), new Vector3(m_rect.width / m_pixelsPerUnit, m_rect.height / m_pixelsPerUnit, 0.2f));

        /// <summary>pivot is given relative to the rect (0..1), as in the engine; stored in pixels.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0u, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0u, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            if (Object.IsNull(texture)) return null;
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError("Could not create sprite: rect is outside the texture.");
                return null;
            }
            return new Sprite
            {
                m_texture = texture,
                m_rect = rect,
                m_pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                m_pixelsPerUnit = pixelsPerUnit,
                m_border = border,
                name = texture.name,
            };
        }
    }
}
