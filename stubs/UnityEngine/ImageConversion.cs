// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>PNG encoding (RGBA, 8 bits) and decoding (8/16-bit, grey/RGB/palette/alpha, interlaced or not).</summary>
    public static partial class ImageConversion
    {
        static readonly uint[] s_crc = BuildCrc();

        static uint[] BuildCrc()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        static uint Crc(byte[] type, byte[] data)
        {
            uint c = 0xFFFFFFFFu;
            foreach (byte b in type) c = s_crc[(c ^ b) & 0xFF] ^ (c >> 8);
            foreach (byte b in data) c = s_crc[(c ^ b) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        static void WriteBE(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] t = System.Text.Encoding.ASCII.GetBytes(type);
            WriteBE(s, (uint)data.Length);
            s.Write(t, 0, 4);
            s.Write(data, 0, data.Length);
            WriteBE(s, Crc(t, data));
        }

        /// <summary>
        /// The texture's isReadable flag is not checked in this stub, unlike Unity, which fails to
        /// encode a texture that is not readable.
        /// </summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            Color[] px = tex.m_pixels;
            var raw = new byte[(w * 4 + 1) * h];
            int o = 0;
            for (int y = h - 1; y >= 0; y--)
            {
                raw[o++] = 0;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[y * w + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; raw[o++] = c.a;
                }
            }
            byte[] z;
            using (var ms = new MemoryStream())
            {
                using (var zs = new ZLibStream(ms, CompressionLevel.Optimal, true)) zs.Write(raw, 0, raw.Length);
                z = ms.ToArray();
            }
            var outp = new MemoryStream();
            outp.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new MemoryStream();
            WriteBE(ihdr, (uint)w); WriteBE(ihdr, (uint)h);
            ihdr.WriteByte(8); ihdr.WriteByte(6); ihdr.WriteByte(0); ihdr.WriteByte(0); ihdr.WriteByte(0);
            Chunk(outp, "IHDR", ihdr.ToArray());
            Chunk(outp, "IDAT", z);
            Chunk(outp, "IEND", new byte[0]);
            return outp.ToArray();
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>Replaces size and pixels with the decoded PNG; false if the data isn't a PNG this can read.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            try
            {
                // Only PNG data is decoded here, so JPG data, which Unity's LoadImage also reads,
                // returns false.
                if (!DecodePng(data, out int w, out int h, out Color32[] px)) return false;
                tex.Reinitialize(w, h, tex.format == TextureFormat.RGB24 ? TextureFormat.RGB24 : TextureFormat.RGBA32, tex.mipmapCount > 1);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        tex.m_pixels[(h - 1 - y) * w + x] = px[y * w + x];
                tex.isReadable = !markNonReadable;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        static uint ReadBE(byte[] d, int i) => (uint)(d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3]);

        /// <summary>Rows top to bottom.</summary>
        internal static bool DecodePng(byte[] d, out int w, out int h, out Color32[] px)
        {
            w = h = 0;
            px = null;
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (d == null || d.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (d[i] != sig[i]) return false;
            int depth = 0, ctype = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            int p = 8;
            while (p + 8 <= d.Length)
            {
                int len = (int)ReadBE(d, p);
                string type = System.Text.Encoding.ASCII.GetString(d, p + 4, 4);
                int start = p + 8;
                if (start + len > d.Length) return false;
                switch (type)
                {
                    case "IHDR":
                        w = (int)ReadBE(d, start); h = (int)ReadBE(d, start + 4);
                        depth = d[start + 8]; ctype = d[start + 9]; interlace = d[start + 12];
                        break;
                    case "PLTE":
                        palette = new byte[len]; Array.Copy(d, start, palette, 0, len);
                        break;
                    case "tRNS":
                        trns = new byte[len]; Array.Copy(d, start, trns, 0, len);
                        break;
                    case "IDAT":
                        idat.Write(d, start, len);
                        break;
                }
                p = start + len + 4;
                if (type == "IEND") break;
            }
            if (w <= 0 || h <= 0) return false;
            int channels = ctype == 0 ? 1 : ctype == 2 ? 3 : ctype == 3 ? 1 : ctype == 4 ? 2 : ctype == 6 ? 4 : 0;
            if (channels == 0) return false;
            byte[] raw;
            idat.Position = 0;
            using (var zs = new ZLibStream(idat, CompressionMode.Decompress))
            using (var ms = new MemoryStream())
            {
                zs.CopyTo(ms);
                raw = ms.ToArray();
            }
            int bitsPP = channels * depth;
            int bpp = Math.Max(1, bitsPP / 8);
            var outPx = new Color32[w * h];
            int pos = 0;
            int[][] passes = interlace == 1
                ? new[] { new[] { 0, 0, 8, 8 }, new[] { 4, 0, 8, 8 }, new[] { 0, 4, 4, 8 }, new[] { 2, 0, 4, 4 }, new[] { 0, 2, 2, 4 }, new[] { 1, 0, 2, 2 }, new[] { 0, 1, 1, 2 } }
                : new[] { new[] { 0, 0, 1, 1 } };
            foreach (var ps in passes)
            {
                int pw = (w - ps[0] + ps[2] - 1) / ps[2], ph = (h - ps[1] + ps[3] - 1) / ps[3];
                if (pw <= 0 || ph <= 0) continue;
                int stride = (pw * bitsPP + 7) / 8;
                var prev = new byte[stride];
                var cur = new byte[stride];
                for (int row = 0; row < ph; row++)
                {
                    int filter = raw[pos++];
                    Array.Copy(raw, pos, cur, 0, stride);
                    pos += stride;
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                        int v = cur[i];
                        switch (filter)
                        {
                            case 1: v += a; break;
                            case 2: v += b; break;
                            case 3: v += (a + b) >> 1; break;
                            case 4:
                                int pp = a + b - c, pa = Math.Abs(pp - a), pb = Math.Abs(pp - b), pc = Math.Abs(pp - c);
                                v += pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                                break;
                        }
                        cur[i] = (byte)v;
                    }
                    int y = ps[1] + row * ps[3];
                    for (int col = 0; col < pw; col++)
                    {
                        int x = ps[0] + col * ps[2];
                        outPx[y * w + x] = Pixel(cur, col, depth, ctype, channels, palette, trns);
                    }
                    var t = prev; prev = cur; cur = t;
                }
            }
            h = h < 0 ? 0 : h;
            px = outPx;
            return true;
        }

        static int Sample(byte[] row, int index, int depth)
        {
            switch (depth)
            {
                case 8: return row[index];
                case 16: return row[index * 2];
                default:
                    int bit = index * depth;
                    int v = (row[bit >> 3] >> (8 - depth - (bit & 7))) & ((1 << depth) - 1);
                    return v;
            }
        }

        static Color32 Pixel(byte[] row, int col, int depth, int ctype, int channels, byte[] palette, byte[] trns)
        {
            int baseIdx = col * channels;
            if (ctype == 3)
            {
                int i = Sample(row, col, depth);
                byte a = trns != null && i < trns.Length ? trns[i] : (byte)255;
                return palette != null && i * 3 + 2 < palette.Length ? new Color32(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2], a) : new Color32(0, 0, 0, a);
            }
            int Scale(int v) => depth >= 8 ? v : v * 255 / ((1 << depth) - 1);
            switch (ctype)
            {
                case 0: { byte g = (byte)Scale(Sample(row, baseIdx, depth)); return new Color32(g, g, g, 255); }
                case 4: { byte g = (byte)Sample(row, baseIdx, depth); return new Color32(g, g, g, (byte)Sample(row, baseIdx + 1, depth)); }
                case 2: return new Color32((byte)Sample(row, baseIdx, depth), (byte)Sample(row, baseIdx + 1, depth), (byte)Sample(row, baseIdx + 2, depth), 255);
                default: return new Color32((byte)Sample(row, baseIdx, depth), (byte)Sample(row, baseIdx + 1, depth), (byte)Sample(row, baseIdx + 2, depth), (byte)Sample(row, baseIdx + 3, depth));
            }
        }
    }
}
