/*
 * Builds and caches the HUD's sprites and one liquid texture. Two sprites are decoded from PNGs
 * embedded in the assembly, and the rest are drawn pixel by pixel the first time their property is
 * read. Each procedural result is kept in its own static field, so later reads return the same
 * object. Flat shapes go through Make, which calls a colour function at each texel centre in 0..1
 * UV space. Shaded pieces go through Lit, which takes a height function, an albedo function and an
 * alpha function in texel coordinates and lights the heightfield from the upper left. The private
 * helpers are shape and noise primitives shared by those functions, and RavenHeight and WingHeight
 * combine them into whole silhouettes.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Selnovia
{
    /// <summary>
    /// Procedurally drawn HUD art: heightfields become a fake normal per pixel and
    /// everything gets lit from one upper-left source.
    /// </summary>
    internal static class HudArt
    {
        /// <summary>
        /// Decoded embedded sprites keyed by file name. A failed load is stored as null, so the
        /// resource is not read again and every later call returns null.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Sprite> s_embedded =
            new System.Collections.Generic.Dictionary<string, Sprite>();

        /// <summary>
        /// The pivot is at the bottom centre, so this sprite is placed by its base; FigureArt below
        /// is pivoted at its centre.
        /// </summary>
        public static Sprite RavenArt => Embedded("hud_raven.png", new Vector2(0.5f, 0f));
        public static Sprite FigureArt => Embedded("char_figure.png", new Vector2(0.5f, 0.5f));

        /// <summary>
        /// Returns the cached entry if one exists. Otherwise it reads the manifest resource
        /// "Selnovia." plus the name, decodes it and wraps the whole texture in a sprite at 100
        /// pixels per unit; a missing resource, a failed decode or an exception only logs a warning
        /// and yields null.
        /// </summary>
        private static Sprite Embedded(string name, Vector2 pivot)
        {
            if (s_embedded.TryGetValue(name, out var cached)) return cached;
            Sprite sprite = null;
            try
            {
                using (var stream = typeof(HudArt).Assembly.GetManifestResourceStream("Selnovia." + name))
                {
                    if (stream == null) { Plugin.Log.LogWarning("art: " + name + " missing from the mod"); }
                    else
                    {
                        var ms = new System.IO.MemoryStream();
                        stream.CopyTo(ms);
                        // LoadImage resizes the texture to the decoded image, so the initial 2x2
                        // size does not carry over.
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "cb_" + name };
                        // Finds ImageConversion.LoadImage(Texture2D, byte[]) by reflection; if the
                        // lookup returns null, the branch below logs the decode warning instead of
                        // throwing.
                        var load = typeof(UnityEngine.ImageConversion).GetMethod("LoadImage",
                            new Type[] { typeof(Texture2D), typeof(byte[]) });
                        if (load != null && (bool)load.Invoke(null, new object[] { tex, ms.ToArray() }))
                        {
                            tex.wrapMode = TextureWrapMode.Clamp;
                            tex.filterMode = FilterMode.Trilinear;
                            tex.anisoLevel = 4;
                            tex.mipMapBias = -0.3f;
                            // The rect is read after decoding, so it covers the image's real width
                            // and height.
                            sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot, 100f);
                        }
                        else Plugin.Log.LogWarning("art: couldn't decode " + name);
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("art: " + name + ": " + ex.Message); }
            s_embedded[name] = sprite;
            return sprite;
        }

        /// <summary>
        /// Each of these stays null until its property is first read.
        /// </summary>
        private static Sprite s_inset, s_figure, s_blob, s_dish, s_white, s_disc, s_ring, s_vignette,
            s_gloss, s_halo, s_slot, s_slotBack, s_tab, s_plate, s_ticks, s_raven, s_wing, s_barFrame;
        private static Texture2D s_liquid;

        /// <summary>
        /// A 4x4 opaque white sprite; the ignored parameters are the UV coordinates.
        /// </summary>
        public static Sprite White => s_white ?? (s_white = Make(4, 4, (_, __) => Color.white));

        /// <summary>
        /// Edge gets the signed distance inside the rim in R units. At 128 its ramp is one texel
        /// wide: alpha is 0.5 on the rim and reaches 1 half a texel inside.
        /// </summary>
        public static Sprite Disc => s_disc ?? (s_disc = Make(128, 128, (u, v) =>
            new Color(1f, 1f, 1f, Edge(1f - R(u, v), 128f))));

        public static Sprite Vignette => s_vignette ?? (s_vignette = Make(160, 160, (u, v) =>
        {
            // R is 0 at the centre and 1 at the middle of each side, so the corners (up to √2)
            // fall outside the Edge mask.
            float r = R(u, v);
            // Radial darkening from r 0.35 outward peaks at 0.85, with extra weight below v 0.4
            // and above v 0.8. At the bottom centre (r ≈ 0.99, v ≈ 0) that gives about 0.845 +
            // 0.139 ≈ 0.98 before the edge mask.
            float dark = Mathf.SmoothStep(0.35f, 1.02f, r) * 0.85f
                        + Mathf.Clamp01(0.4f - v) * 0.35f + Mathf.Clamp01(v - 0.8f) * 0.25f;
            return new Color(0, 0, 0, Mathf.Clamp01(dark) * Edge(1f - r, 160f));
        }));

        public static Sprite Gloss => s_gloss ?? (s_gloss = Make(160, 160, (u, v) =>
        {
            float r = R(u, v);
            // The broad highlight is an ellipse centred at (0.38, 0.72), 0.20 wide and 0.11 tall
            // in UV, placed upper left like Lit's light. The 2.2 power gives it a soft falloff
            // from 0.32 at its centre.
            float cx = (u - 0.38f) / 0.20f, cy = (v - 0.72f) / 0.11f;
            float p = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Sqrt(cx * cx + cy * cy)), 2.2f) * 0.32f;   // the broad highlight
            // A small sharp spot at (0.31, 0.76) inside the broad one adds up to 0.5, with a
            // linear falloff.
            float dx = (u - 0.31f) / 0.035f, dy = (v - 0.76f) / 0.025f;
            p += Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy)) * 0.5f;
            // A thin rim reflection lies within 0.05 of r 0.9. It is weighted by a term that grows
            // toward the lower right and clamps to 0 toward the upper left, and it adds at most
            // 0.16.
            p += Mathf.Clamp01(1f - Mathf.Abs(r - 0.9f) / 0.05f)
                 * Mathf.Clamp01((0.45f - v) * 2f + (u - 0.55f)) * 0.16f;
            return new Color(1, 1, 1, Mathf.Clamp01(p) * Edge(1f - r, 160f));
        }));

        /// <summary>
        /// Alpha is (1 - r)²: 1 at the centre, 0.25 at r 0.5 and 0 from r 1 outward.
        /// </summary>
        public static Sprite Blob => s_blob ?? (s_blob = Make(96, 96, (u, v) =>
            new Color(1, 1, 1, Mathf.Pow(Mathf.Clamp01(1f - R(u, v)), 2f))));

        /// <summary>
        /// A ring that peaks at r 0.78 and fades linearly to 0 at r 0.56 and at r 1.0.
        /// </summary>
        public static Sprite Halo => s_halo ?? (s_halo = Make(128, 128, (u, v) =>
            new Color(1, 1, 1, Mathf.Clamp01(1f - Mathf.Abs(R(u, v) - 0.78f) / 0.22f))));

        public static Sprite SlotBack => s_slotBack ?? (s_slotBack = Make(64, 64, (u, v) =>
        {
            // Chebyshev distance scaled to 0 in the middle and 1 on the border. Brightness is
            // about 0.11 at the centre and 0.05 at the edge, plus up to 0.03 noise, and green and
            // blue are scaled down slightly.
            float edge = Mathf.Max(Mathf.Abs(u - 0.5f), Mathf.Abs(v - 0.5f)) * 2f;
            float l = 0.05f + 0.06f * (1f - edge) + 0.03f * Noise(u * 9f, v * 9f);
            return new Color(l, l * 0.95f, l * 0.92f, 0.94f);
        }));

        // A tiling grey heightmap for the liquid fill: a wavy surface line near the top,
        // layered noise and veins below it, and a bright lip just under the surface.
        public static Texture2D Liquid
        {
            get
            {
                if (s_liquid != null) return s_liquid;
                // Repeat wrap together with TileNoise lets the image tile horizontally without a
                // visible seam.
                var tex = new Texture2D(160, 160, TextureFormat.RGBA32, true)
                {
                    wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Trilinear,
                    name = "cb_hud_liquid"
                };
                var px = new Color[160 * 160];
                for (int y = 0; y < 160; y++)
                    for (int x = 0; x < 160; x++)
                    {
                        // Here v is the horizontal coordinate and u the vertical one. v is taken
                        // at the column's left edge (x/160), while u samples the row centre.
                        float v = x / 160f, u = (y + 0.5f) / 160f;
                        // The surface line sits near u 0.955, with two ripples of combined
                        // amplitude at most 0.024. Both sines complete whole periods over v 0..1
                        // (2 and 5), so the line's height matches across the seam.
                        float wave = 0.955f + 0.016f * Mathf.Sin(v * Mathf.PI * 4f) + 0.008f * Mathf.Sin(v * Mathf.PI * 10f + 1f);
                        // Alpha is 1 below the surface line and 0 above it, with a one-texel ramp,
                        // because ×160 turns the UV gap into texels. For example, half a texel
                        // below the line gives 0.5 + 0.5 = 1.
                        float sub = Mathf.Clamp01((wave - u) * 160f + 0.5f);
                        float m = TileNoise(v, u, 3f) * 0.55f + TileNoise(v, u, 7f) * 0.30f + TileNoise(v, u, 17f) * 0.15f;
                        // 1 - 2|n - 0.5| peaks only where the noise crosses 0.5. The sixth power
                        // applied next keeps just those narrow ridges, which are subtracted as
                        // grooves.
                        float r = 1f - Mathf.Abs(TileNoise(v, u * 1.3f, 5f) - 0.5f) * 2f;            // vein network
                        // The base height rises from about 0.5 at the bottom to 0.78 at the top,
                        // plus a noise swing of ±0.225 and vein grooves up to 0.22 deep.
                        float h = 0.5f + 0.28f * u + 0.45f * (m - 0.5f) - 0.22f * Mathf.Pow(r, 6f);
                        float bubble = TileNoise(v, u, 41f);
                        // Only high-frequency peaks above 0.78 add bumps, of about 0.48 at most.
                        if (bubble > 0.78f) h += (bubble - 0.78f) * 2.2f;
                        // Within 0.035 (about 5.6 texels) under the line, the height blends toward
                        // 1.25 and reaches it at the line. Above the line Mathf.Lerp clamps its
                        // factor, but those texels have alpha 0. Values over 1 saturate in the
                        // 8-bit texture.
                        if (wave - u < 0.035f) h = Mathf.Lerp(h, 1.25f, 1f - (wave - u) / 0.035f);
                        px[y * 160 + x] = new Color(h, h, h, sub);
                    }
                tex.SetPixels(px);
                // Uploads the pixels and rebuilds the mip chain; without Apply the SetPixels data
                // never reaches the GPU.
                tex.Apply(true);
                return s_liquid = tex;
            }
        }

        public static Sprite Dish => s_dish ?? (s_dish = Lit(96, 96, (px, py) =>
        {
            float r = R(px / 96f, py / 96f);
            // -1 marks texels outside the disc; Lit treats negatives as height 0 for slopes.
            // Inside, height climbs from 2 at the centre to 8 at the rim, giving a bowl; for
            // example, r 0.5 gives 3.5.
            return r > 1f ? -1f : 2f + r * r * 6f;
        }, (px, py, h) =>
        {
            float u = px / 96f, v = py / 96f;
            // A darker reinforcing ring between r 0.5 and 0.6, at 75% brightness.
            float band = Mathf.Abs(R(u, v) - 0.55f) < 0.05f ? 0.75f : 1f;        // reinforcing band
            var c = new Color(0.14f, 0.13f, 0.13f) * band * (0.90f + 0.20f * Noise(u * 8f, v * 8f));
            // In Lit, the albedo alpha is the specular strength, not the opacity; opacity comes
            // from the third function.
            c.a = 0.15f;
            return c;
        }, (px, py) => Edge(1f - R(px / 96f, py / 96f), 96f)));

        public static Sprite Ticks => s_ticks ?? (s_ticks = Make(560, 11, (u, v) =>
        {
            float x = u * 560f;
            // With Make's texel-centre sampling, each tick is about one column wide and starts at
            // a multiple of 35. The bounds drop the tick at column 0.
            bool peg = Mathf.Repeat(x, 35f) < 1.5f && x > 2f && x < 558f;   // a tick every 35px
            // The strip above v 0.62 gets a white highlight, the strip below 0.25 a black shadow,
            // and the middle stays transparent (shade 0 gives clear black).
            float shade = v > 0.62f ? 0.22f : (v < 0.25f ? -0.20f : 0f);
            if (peg) return new Color(0, 0, 0, 0.8f);
            return shade > 0 ? new Color(1, 1, 1, shade) : new Color(0, 0, 0, -shade);
        }));

        /// <summary>
        /// The ring: a taper across the band, two interleaved cords winding around it and
        /// four raised bosses, minus a little surface noise.
        /// </summary>
        public static Sprite Ring => s_ring ?? (s_ring = Lit(320, 320, (px, py) =>
        {
            // Lit passes texel coordinates, so they are converted to UV first.
            float u = px / 320f, v = py / 320f;
            float dx = u * 2 - 1, dy = v * 2 - 1;
            // t maps the band from r 0.76 to 1 onto 0..1; for example, r 0.88 gives 0.5. Texels
            // outside the band return -1.
            float t = (Mathf.Sqrt(dx * dx + dy * dy) - 0.76f) / (1f - 0.76f);       // 0 = inner edge, 1 = outer edge
            if (t < 0f || t > 1f) return -1f;
            float th = Mathf.Atan2(dy, dx);

            float taper = Mathf.Sin(t * Mathf.PI) * 7f;      // fullest at the middle, pointed at the ends
            const float pitch = 0.1f;                        // cord half-width in units of t
            // The two cord spines mirror each other about the middle of the band, swinging ±0.24
            // in t with 14 periods around the ring. They cross wherever sin(14θ) is 0, every π/14
            // radians.
            float spos = 0.5f + 0.24f * Mathf.Sin(th * 14f);
            float upos = 0.5f - 0.24f * Mathf.Sin(th * 14f);
            // The floor's parity changes at each crossing, so the raised cord swaps every time,
            // giving the over-under weave. Adding 100, an even number, leaves the parity
            // unchanged.
            bool under = (Mathf.FloorToInt(th * 14f / Mathf.PI + 100f) & 1) == 0;   // which cord sits on top
            float s = Cord(t, spos, pitch) * (under ? 4.5f : 3.2f);
            float u2 = Cord(t, upos, pitch) * (under ? 3.2f : 4.5f);

            // Taper (up to 7), the higher cord (up to 4.5) and bosses (up to 7), minus up to 0.9
            // of noise.
            return taper + Mathf.Max(s, u2) + Boss(th, t, 4) * 7f - Noise(u * 40f, v * 40f) * .9f;
        }, (px, py, h) =>
        {
            float u = px / 320f, v = py / 320f, dx = u * 2 - 1, dy = v * 2 - 1;
            float t = (Mathf.Sqrt(dx * dx + dy * dy) - 0.76f) / 0.24f;
            float th = Mathf.Atan2(dy, dx);
            float grain = Noise(u * 12f, v * 12f);
            // The test is on the boss profile, not on the height. Bosses get a specular strength
            // of 0.9, far shinier than the cords' 0.12.
            if (Boss(th, t, 4) > 0.05f) return new Color(0.66f, 0.50f, 0.30f, 0.9f);   // the bosses stay warm
            var c = new Color(0.47f, 0.44f, 0.4f) * (0.80f + 0.35f * grain);
            // Low heights, mostly the tapered band edges and the gaps between cords, are darkened
            // to 70%.
            if (h < 3f) c *= 0.7f;
            c.a = 0.12f;
            return c;
        }, (px, py) =>
        {
            float u = px / 320f, v = py / 320f;
            float r = R(u, v);
            // Alpha fades in from whichever band edge is nearer. With 160 on this 320-texel
            // texture, the Edge ramp spans two texels centred on the edge.
            return Edge(Mathf.Min(r - 0.76f, 1f - r), 160f);
        }));

        /// <summary>
        /// The texture is 1440x174 at 1.5 texels per unit, i.e. 960x116 units, with x centred to
        /// run -480..480. This sprite passes ambient 0.32 to Lit instead of the default 0.28.
        /// </summary>
        public static Sprite Plate => s_plate ?? (s_plate = Lit(1440, 174, (px, py) =>
        {
            float x = px / 1.5f - 480f;
            float y = py / 1.5f;
            float fromTop = 116f - y;
            float fromBot = y;
            float edge = Mathf.Min(fromTop, fromBot);
            float edgeDist = Mathf.Min(x + 480f, 480f - x);

            // The face rises from 0 at the top and bottom edges to 8 at 7 units in, then stays
            // flat.
            float h = Mathf.Min(edge, 7f) / 7f * 8f;                     // the panel's face
            // The bottom band is shifted 20 units in x, so its weave is out of phase with the top
            // one.
            h += Band(x, fromTop, 9f) + Band(x + 20f, fromBot, 9f);      // woven bands along both edges
            float yy = y - 85f;
            for (int k = 0; k < 8; k++)                                  // eight square recessed panels
            {
                // Squares are centred at x = -245 + 70k (-245..245) and y 85, with a Chebyshev
                // half-size of 33. Inside them the height drops by 6, and a 2-unit lip ramps from
                // 6 to 0; for example, seam 1 gives 3.
                float seam = Mathf.Max(Mathf.Abs(x - (-245f + k * 70f)), Mathf.Abs(yy)) - 33f;
                if (seam < 2f) h -= seam < 0f ? 6f : (2f - seam) * 3f;
            }
            // Recesses at x -415, -360 and -305 with radius 25, plus one at x 360 with radius 33,
            // all at y 85.
            for (int k = 0; k < 3; k++) h -= Socket(x - (-415f + k * 55f), yy, 25f);   // three round sockets
            h -= Socket(x - 360f, yy, 33f);                                            // and a larger one
            h -= Noise(x * 0.05f, y * 0.05f) * .8f + Crack(x, y) * 1.5f;               // surface noise and a crack
            // For example, 5 units from an end keeps half the height.
            if (edgeDist < 10f) h *= edgeDist / 10f;     // flatten the last 10px at the ends
            return h;
        }, (px, py, h) =>
        {
            float x = px / 1.5f, y = py / 1.5f;
            float grain = Noise(x * 0.03f, y * 0.03f) * 0.7f + Noise(x * 0.12f, y * 0.12f) * 0.3f;
            float fromTop = 116f - y, fromBot = y;
            // Texels within 6.5 units of either band line are bronze with specular strength 0.7,
            // close to Band's ±7 reach.
            if (Mathf.Abs(fromTop - 9f) < 6.5f || Mathf.Abs(fromBot - 9f) < 6.5f)
                return new Color(0.50f, 0.38f, 0.22f, 0.7f);
            var c = new Color(0.24f, 0.23f, 0.22f) * (0.85f + 0.25f * grain);
            return WithAlpha(h < 0f ? c * 0.6f : c, 0.1f);
        }, (px, py) =>
        {
            float x = px / 1.5f - 480f, y = py / 1.5f;
            // Distance to the nearest side in units times 1.5 is that distance in texels, so alpha
            // ramps from 0 at the border to 1 one texel in.
            return Mathf.Clamp01(Mathf.Min(480f - Mathf.Abs(x), Mathf.Min(y, 116f - y)) * 1.5f);
        }, 0.32f));

        public static Sprite SlotFrame => s_slot ?? (s_slot = Lit(100, 100, (px, py) =>
        {
            // Distances to the nearest vertical and horizontal side; e is the nearer of the two.
            // Only the outer 12 texels form the frame.
            float x = Mathf.Min(px, 100f - px), y = Mathf.Min(py, 100f - py);
            float e = Mathf.Min(x, y);
            if (e > 12f) return -1f;
            // The outer rim is a rounded hump over e 0..9 that peaks at 5 at e 4.5. From 9 to 12,
            // an inner lip bulges from 2.5 to 4 and back.
            float rim = Mathf.Sin(Mathf.Clamp01(e / 9f) * Mathf.PI) * 5f;
            if (e > 9f) rim = 2.5f + Mathf.Sin((e - 9f) / 3f * Mathf.PI) * 1.5f;
            // Because the distances are folded with Min, (5, 5) names a spot five texels in from
            // each corner, giving four nail heads.
            float dx = Mathf.Min(px, 100f - px), dy = Mathf.Min(py, 100f - py);
            float dd = Mathf.Sqrt((dx - 5f) * (dx - 5f) + (dy - 5f) * (dy - 5f));
            if (dd < 4f) rim += Mathf.Sqrt(1f - dd * dd / 16f) * 4f;            // raised nail head
            return rim - Noise(px * .4f, py * .4f) * .6f;
        }, (px, py, h) =>
        {
            float e = Mathf.Min(Mathf.Min(px, 100f - px), Mathf.Min(py, 100f - py));
            float dx = Mathf.Min(px, 100f - px), dy = Mathf.Min(py, 100f - py);
            // Nail heads and the inner lip are bronze with specular strength 0.85.
            if ((dx - 5f) * (dx - 5f) + (dy - 5f) * (dy - 5f) < 16f || e > 9f)
                return new Color(0.62f, 0.47f, 0.28f, 0.85f);
            var c = new Color(0.45f, 0.42f, 0.38f) * (0.8f + 0.35f * Noise(px * .15f, py * .15f));
            return WithAlpha(c, 0.1f);
        }, (px, py) =>
        {
            float e = Mathf.Min(Mathf.Min(px, 100f - px), Mathf.Min(py, 100f - py));
            // The frame opening is transparent. The outermost texel (e 0.5) gets 0.95, and
            // everything from e ≈ 0.53 inward is opaque.
            return e > 12f ? 0f : Mathf.Clamp01(e * 1.5f + 0.2f);
        }));

        public static Sprite Tab => s_tab ?? (s_tab = Lit(44, 32, (px, py) =>
        {
            // Distance outside an inner rectangle centred at (22, 16) with half-sizes 14 and 8.
            // Subtracting it from 8 gives a rounded rectangle of corner radius 8 that fills the
            // 44x32 texture, with d as the depth inside its outline.
            float dx = Mathf.Max(0f, Mathf.Abs(px - 22f) - 14f), dy = Mathf.Max(0f, Mathf.Abs(py - 16f) - 8f);
            float d = 8f - Mathf.Sqrt(dx * dx + dy * dy);
            // The bevel rises 1.2 per texel over the first 4 texels, then stays flat at 4.8.
            return d < 0 ? -1f : Mathf.Min(d, 4f) * 1.2f;
        }, (px, py, h) => new Color(0.50f, 0.46f, 0.40f, 0.1f),
        (px, py) => {
            float dx = Mathf.Max(0f, Mathf.Abs(px - 22f) - 14f), dy = Mathf.Max(0f, Mathf.Abs(py - 16f) - 8f);
            return Mathf.Clamp01((8f - Mathf.Sqrt(dx * dx + dy * dy)) * 1.5f);
        }));

        public static Sprite BarFrame => s_barFrame ?? (s_barFrame = Lit(588, 30, (px, py) =>
        {
            float e = Mathf.Min(Mathf.Min(px, 588f - px), Mathf.Min(py, 30f - py));
            // A 6-texel border with a rounded profile that peaks at 3 three texels in; the
            // interior is -1 and fully transparent.
            return e > 6f ? -1f : Mathf.Sin(e / 6f * Mathf.PI) * 3f;
        }, (px, py, h) => new Color(0.60f, 0.46f, 0.28f, 0.8f),
        (px, py) => Mathf.Min(Mathf.Min(px, 588f - px), Mathf.Min(py, 30f - py)) > 6f ? 0f : 1f));

        /// <summary>
        /// This sprite passes ambient 0.30 and shine 26 to Lit.
        /// </summary>
        public static Sprite Raven => s_raven ?? (s_raven = Lit(256, 256, (px, py) =>
        {
            float u = px / 256f, v = py / 256f;
            float h = RavenHeight(u, v, out _);
            return h <= 0 ? -1f : h;
        }, (px, py, h) =>
        {
            float u = px / 256f, v = py / 256f;
            RavenHeight(u, v, out int part);
            // A negative alpha makes Lit write this colour unlit; red and green above 1 saturate
            // in the 8-bit texture.
            if (part == 9) return new Color(1.6f, 1.05f, 0.35f, -1f);   // the eye stays glowing
            float plume = Noise(u * 18f, v * 18f);                      // plumage variation
            var plate = new Color(0.20f, 0.20f, 0.23f);
            var oil = new Color(0.22f, 0.27f, 0.25f);
            // The greenish sheen starts where the noise passes about 0.36 and is full near 1.07.
            // Brightness varies from 0.85 to 1.15.
            var c = Color.Lerp(plate, oil, Mathf.Clamp01(plume * 1.4f - 0.5f)) * (0.85f + 0.30f * plume);
            if (part == 5) c = new Color(0.26f, 0.25f, 0.26f);                      // beak
            return WithAlpha(c, 0.55f);
        }, (px, py) =>
        {
            float u = px / 256f, v = py / 256f;
            float n = 0f;
            // 2x2 supersampling at ±a quarter texel (1/1024 against a 1/256 texel) gives coverage
            // 0, 0.25, 0.5, 0.75 or 1.
            for (int sy = 0; sy < 2; sy++) for (int sx = 0; sx < 2; sx++)
                    if (RavenHeight(u + (sx - 0.5f) / 512f, v + (sy - 0.5f) / 512f, out _) > 0) n += 0.25f;
            return n;
        }, 0.30f, 26f));

        /// <summary>
        /// This sprite passes ambient 0.30 and shine 22 to Lit.
        /// </summary>
        public static Sprite Wing => s_wing ?? (s_wing = Lit(320, 320, (px, py) =>
        {
            float u = px / 320f, v = py / 320f;
            return WingHeight(u, v);
        }, (px, py, h) =>
        {
            float u = px / 320f, v = py / 320f;
            float plume = Noise(u * 20f, v * 20f);
            var c = Color.Lerp(new Color(0.17f, 0.17f, 0.20f), new Color(0.21f, 0.25f, 0.24f),
                               Mathf.Clamp01(plume * 1.4f - 0.5f)) * (0.85f + 0.30f * plume);
            return WithAlpha(c, 0.45f);
        }, (px, py) =>
        {
            float u = px / 320f, v = py / 320f;
            float n = 0f;
            for (int sy = 0; sy < 2; sy++) for (int sx = 0; sx < 2; sx++)
                    if (WingHeight(u + (sx - 0.5f) / 640f, v + (sy - 0.5f) / 640f) > 0) n += 0.25f;
            float dx = u * 2f - 1f;
            float deg = Mathf.Atan2(v * 2f - 1f, dx) * Mathf.Rad2Deg;
            if (deg < 0f) deg += 360f;
            // Coverage fades in over the fan's first 18 degrees; for example, 109° gives half.
            return n * Mathf.Clamp01((deg - 100f) / 18f);
        }, 0.30f, 22f));

        // A standing figure built from capsules, mirrored around the center line x = 100.
        public static Sprite Figure => s_figure ?? (s_figure = Make(200, 280, (u, v) =>
        {
            // x and y are in texels (0..200, 0..280). d starts at MaxValue, so the first capsule
            // sets it.
            var e = new FigureSample { x = u * 200f, y = v * 280f, d = float.MaxValue };
            // A one-texel segment, so the head is nearly a circle of radius 17.
            Capsule(100, 247, 100, 248, 17f, ref e);     // head
            Capsule(100, 226, 100, 216, 8f, ref e);      // neck
            Capsule(76, 203, 124, 203, 13f, ref e);      // shoulders
            // Torso, arm and leg chains; Capsule mirrors each one onto the other side.
            Capsule(90, 197, 92, 162, 23f, ref e); Capsule(93, 162, 93, 134, 18f, ref e); Capsule(93, 134, 93, 126, 20f, ref e);
            Capsule(60, 198, 47, 148, 9f, ref e); Capsule(47, 148, 40, 104, 7.5f, ref e); Capsule(40, 100, 39, 94, 8.5f, ref e);
            Capsule(87, 124, 85, 66, 12f, ref e); Capsule(85, 66, 84, 16, 8.5f, ref e); Capsule(84, 12, 74, 10, 7f, ref e);
            // d is a signed distance, negative inside. Alpha is 0.5 on the outline, 1 half a texel
            // inside and 0 half a texel outside.
            return new Color(1, 1, 1, Mathf.Clamp01(0.5f - e.d));
        }));

        // A recessed square: shadow along the top and left edges, a warm light along the bottom and right.
        public static Sprite Inset => s_inset ?? (s_inset = Make(64, 64, (u, v) =>
        {
            float x = u * 64f, y = v * 64f;
            // With v upward, 64 - y is the distance from the top edge. The shadow reaches 3 texels
            // from the top and left edges at up to 0.6; for example, x 0.5 gives (1 - 0.5/3) × 0.6
            // = 0.5.
            float shadow = Mathf.Clamp01(1f - Mathf.Min(64f - y, x) / 3f) * 0.6f;
            float light = Mathf.Clamp01(1f - Mathf.Min(y, 64f - x) / 2f) * 0.25f;
            // Where both overlap (the top-right and bottom-left corners), the shadow wins.
            if (shadow > 0.01f) return new Color(0, 0, 0, shadow);
            return new Color(1f, 0.9f, 0.75f, light);
        }));

        // ---- helpers --------------------------------------------------------------------------

        private static float R(float u, float v) => Mathf.Sqrt((u * 2 - 1) * (u * 2 - 1) + (v * 2 - 1) * (v * 2 - 1));
        /// <summary>
        /// Maps a signed distance d in R units to alpha. Passing the texture width as px makes the
        /// ramp one texel wide, centred on d = 0.
        /// </summary>
        private static float Edge(float d, float px) => Mathf.Clamp01(d * px * 0.5f + 0.5f);

        /// <summary>
        /// The fixed offsets move the sampling origin, and every caller shares them, so all pieces
        /// read one noise field.
        /// </summary>
        private static float Noise(float x, float y) => Mathf.PerlinNoise(x + 17.3f, y + 41.9f);

        // Blends two PerlinNoise samples across u so the seam column matches exactly.
        private static float TileNoise(float u, float v, float f) =>
            Mathf.Lerp(Mathf.PerlinNoise(u * f + 3.1f, v * f + 7.7f),
                       Mathf.PerlinNoise((u - 1f) * f + 3.1f, v * f + 7.7f), u);

        // Point inside a circle.
        private static bool Circle(float u, float v, float cx, float cy, float r) =>
            (u - cx) * (u - cx) + (v - cy) * (v - cy) <= r * r;

        /// <summary>
        /// Edge-sign test: the point is inside or on the boundary unless the three cross products
        /// have both signs. It works for either vertex order.
        /// </summary>
        private static bool Tri(float px, float py, float ax, float ay, float bx, float by, float cx, float cy)
        {
            float d1 = (px - bx) * (ay - by) - (ax - bx) * (py - by);
            float d2 = (px - cx) * (by - cy) - (bx - cx) * (py - cy);
            float d3 = (px - ax) * (cy - ay) - (cx - ax) * (py - ay);
            bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(neg && pos);
        }

        // Rotated ellipse in UV space: 1 at the center, 0 at the rim.
        private static float Dome(float u, float v, float cx, float cy, float a, float b, float deg)
        {
            // The offset is rotated by -deg, so axis a lies deg degrees counter-clockwise. The
            // result is a hemisphere profile; for example, half of a along that axis gives √0.75 ≈
            // 0.87.
            float c = Mathf.Cos(deg * Mathf.Deg2Rad), s = Mathf.Sin(deg * Mathf.Deg2Rad);
            float dx = u - cx, dy = v - cy;
            float rx = dx * c + dy * s, ry = -dx * s + dy * c;
            float e = rx * rx / (a * a) + ry * ry / (b * b);
            return e >= 1f ? 0f : Mathf.Sqrt(1f - e);
        }

        // Distance from the sample to a capsule, and to its mirror image about x = 100.
        private static void Capsule(float ax, float ay, float bx, float by, float r, ref FigureSample e)
        {
            foreach (float flip in new[] { 1f, -1f })
            {
                // flip -1 reflects the sample's x about 100, so each capsule also covers its
                // mirror image.
                float x = 100f + (e.x - 100f) * flip;
                float vx = bx - ax, vy = by - ay;
                // Projects the point onto the segment, clamped to its endpoints. The 1e-4 keeps
                // the division finite for a zero-length segment.
                float t = Mathf.Clamp01(((x - ax) * vx + (e.y - ay) * vy) / (vx * vx + vy * vy + 1e-4f));
                float dx = x - (ax + vx * t), dy = e.y - (ay + vy * t);
                // Subtracting r gives a signed distance, and taking the minimum merges the shapes
                // into one union.
                e.d = Mathf.Min(e.d, Mathf.Sqrt(dx * dx + dy * dy) - r);
            }
        }

        /// <summary>
        /// The sample position in texels and the running minimum signed distance.
        /// </summary>
        private struct FigureSample { public float x, y, d; }

        // A round cord profile: 1 on its spine, falling to 0 at width away from it.
        private static float Cord(float t, float spine, float width)
        {
            // Falls off like a semicircle; for example, halfway to width gives about 0.87.
            float d = Mathf.Abs(t - spine) / width;
            return d >= 1f ? 0f : Mathf.Sqrt(1f - d * d);
        }

        // Raised rounded bosses, count of them spaced evenly around the ring, centered across its width.
        private static float Boss(float th, float t, int count)
        {
            // The angular offset from the nearest boss centre, as a fraction of their spacing in
            // -0.5..0.5. Centres sit at θ = 0, 2π/count and so on; for 4 that is 0, ±π/2 and π.
            float u = Mathf.Repeat(th / (Mathf.PI * 2f) * count + 0.5f, 1f) - 0.5f;
            float w = u * 6.2f;
            // A boss covers |u| < 1/6.2 (about 16% of the spacing) and |t - 0.5| < 1/2.4 (about
            // 0.42) across the band.
            float d = w * w + (t - 0.5f) * (t - 0.5f) * (2.4f * 2.4f);
            return d >= 1f ? 0f : Mathf.Sqrt(1f - d);
        }

        // Two interleaved cords running along x, centered at distance at from the edge, with a
        // shallow groove along the band's borders. dist is the point's distance from that edge.
        private static float Band(float x, float dist, float at)
        {
            float q = dist - at;
            if (Mathf.Abs(q) > 7f) return 0f;
            // The weave repeats every 26 units along x.
            float u = x / 26f * Mathf.PI * 2f;
            float spine = 4f * Mathf.Sin(u);
            float seam = -4f * Mathf.Sin(u);
            // Parity flips every 13 units, where the two spines cross; 1000 is even, so the offset
            // does not change it.
            bool under = (Mathf.FloorToInt(u / Mathf.PI + 1000f) & 1) == 0;
            float a = Cord(q, spine, 2.2f) * (under ? 3.2f : 2.2f);
            float b = Cord(q, seam, 2.2f) * (under ? 2.2f : 3.2f);
            // The outer 5.6..7 units on either side form a groove 1.2 deep.
            float gap = Mathf.Abs(q) > 5.6f ? -1.2f : 0f;
            return Mathf.Max(a, b) + gap;
        }

        // Depth of a round recess of radius r, with a sloped 2px lip around it.
        private static float Socket(float dx, float dy, float r)
        {
            // The return value is a depth to subtract: 6 inside, then a lip falling from 6 at the
            // rim to 0 two units out. For example, d 1 gives 3.
            float d = Mathf.Sqrt(dx * dx + dy * dy) - r;
            if (d >= 0f) return d < 2f ? (2f - d) * 3f : 0f;
            return 6f;
        }

        // A thin crack line where the stretched noise crosses its midpoint.
        private static float Crack(float x, float y)
        {
            // The x frequency is lower than the y frequency, so the noise is stretched along x.
            // The result is 1 on the 0.5 isoline and 0 from 0.012 away.
            float v = Mathf.Abs(Mathf.PerlinNoise(x * 0.025f + 5f, y * 0.06f + 9f) - 0.5f);
            return v < 0.012f ? 1f - v / 0.012f : 0f;
        }

        /// <summary>
        /// Color is a struct, so only the parameter copy changes.
        /// </summary>
        private static Color WithAlpha(Color c, float a) { c.a = a; return c; }

        // Height of the raven at (u, v), and which part of it is on top there.
        private static float RavenHeight(float u, float v, out int part)
        {
            part = 0;
            int pt = 0;
            float best = 0f;
            // Take keeps the tallest height seen and its part id, so overlapping pieces resolve to
            // the taller one.
            void Take(float h, int p) { if (h > best) { best = h; pt = p; } }

            // Parts: 1 body, 2 wing, 3 head, 4 neck, 5 beak, 6 tail, 7 legs and perch, 9 eye, 0 nothing.
            if (Circle(u, v, 0.695f, 0.675f, 0.015f)) { part = 9; return 30f; }
            // Body: an ellipse tilted 30° and up to 20 high.
            Take(Dome(u, v, 0.47f, 0.47f, 0.24f, 0.14f, 30f) * 20f, 1);
            Take(Dome(u, v, 0.615f, 0.585f, 0.105f, 0.09f, 50f) * 17f, 4);      // neck
            Take(Dome(u, v, 0.68f, 0.66f, 0.088f, 0.088f, 0f) * 19f, 3);
            float wing = Dome(u, v, 0.43f, 0.49f, 0.21f, 0.10f, 27f);
            // The wing is kept only above a line rising 0.3 per unit of u, so the lower part of
            // its ellipse is cut off.
            if (wing > 0 && v > 0.41f + (u - 0.43f) * 0.3f)
            {
                float raw = (u - 0.25f) * 0.87f + (v - 0.3f) * 0.5f;   // chord
                float spine = u < 0.5f ? Mathf.Repeat(raw * 22f, 1f) : 0.5f; // banding stops toward the shoulder
                // A base of 20 plus up to 6 from the dome; a quarter of each band is cut 2.5 lower
                // as a groove.
                Take(20f + wing * 6f - (spine < 0.25f ? 2.5f : 0f), 2);     // feather bands with grooves between them
            }
            // Beak: two triangles off the head.
            if (Tri(u, v, 0.73f, 0.72f, 0.725f, 0.60f, 0.90f, 0.645f) ||
                Tri(u, v, 0.86f, 0.66f, 0.90f, 0.645f, 0.885f, 0.62f))
                Take(12f - Mathf.Abs(v - 0.655f) * 60f, 5);
            if (Tri(u, v, 0.64f, 0.60f, 0.72f, 0.60f, 0.66f, 0.53f)) Take(13f, 4);  // throat
            // Tail: fanned feathers with notches between them.
            if (Tri(u, v, 0.31f, 0.41f, 0.07f, 0.20f, 0.12f, 0.15f) ||
                Tri(u, v, 0.31f, 0.41f, 0.12f, 0.15f, 0.35f, 0.33f))
            {
                // Diagonal strips, 40 per unit of the projection, with the first fifth of each
                // strip 1.5 lower as a notch.
                float ch = Mathf.Repeat(((u - 0.2f) * 0.6f - (v - 0.28f) * 0.8f) * 40f, 1f);
                Take(8f + (ch < 0.2f ? -1.5f : 0f), 6);
            }
            // Two leg bars at height 5 and a perch bar at 4, all tagged as part 7.
            if ((u > 0.485f && u < 0.51f && v > 0.20f && v < 0.37f) ||
                (u > 0.55f && u < 0.575f && v > 0.20f && v < 0.36f)) Take(5f, 7);
            if (v > 0.19f && v < 0.215f && u > 0.45f && u < 0.62f) Take(4f, 7);
            // part is fixed before the notches, so the notches lower best without changing which
            // part is reported.
            part = pt;

            // Feather rows on the body and neck: small notches in staggered rows.
            if (part == 1 || part == 4)
            {
                float col = Mathf.Repeat(u * 34f, 1f);
                // 34 rows and columns per unit, with odd columns shifted half a row. A quarter of
                // each row, excluding the outer 5% of each column, is 1.2 lower.
                if (Mathf.Repeat(v * 34f + Mathf.Floor(u * 34f) % 2f * 0.5f, 1f) < 0.25f && Mathf.Abs(col - 0.5f) < 0.45f)
                    best -= 1.2f;
            }
            return best;
        }

        // The wing fan: feathers every 11 degrees between 100 and 262 degrees, each tip rounded
        // off, with a lower row of coverts every 6.05 degrees.
        private static float WingHeight(float u, float v)
        {
            float dx = u * 2f - 1f, dy = v * 2f - 1f;
            float r = Mathf.Sqrt(dx * dx + dy * dy);
            float deg = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
            if (deg < 0) deg += 360f;
            // Outside the 100..262° arc or inside r 0.6 the height is 0. Lit treats that as the
            // background level, and the alpha test treats it as empty.
            if (deg < 100f || deg > 262f || r < 0.6f) return 0f;

            float best = 0f;
            // Feathers are 11° wide, with g 0 at each feather's middle; for example, 105.5° gives
            // g 0.
            float k = (deg - 100f) / 11f, g = k - Mathf.Floor(k) - 0.5f;   // position across the feather, -0.5..0.5
            // Tips reach farther toward the middle of the fan (up to about 0.95) and are pulled in
            // by up to 0.1 at each feather's sides, which rounds them.
            float tip = 0.84f + 0.11f * Mathf.Sin(Mathf.Clamp01((deg - 100f) / 162f) * Mathf.PI * 0.9f) - 0.1f * g * g * 4f;
            if (r < tip)
                best = 5f + (1f - 4f * g * g) * 5f + (Mathf.Abs(g) < 0.05f ? 1.6f : 0f) - (r - 0.6f) * 4f;
            // The +0.5 puts h = 0 at 100 + 6.05n degrees, the centre of each covert.
            float gg = (deg - 100f) / 6.05f + 0.5f, h = gg - Mathf.Floor(gg) - 0.5f;
            float ct = 0.75f - 0.06f * h * h * 4f;                      // coverts end short of the tips
            // Coverts are 9 to 12 high, and Max lets them cover the feathers inside ct.
            if (r < ct) best = Mathf.Max(best, 9f + (1f - 4f * h * h) * 3f);
            return best;
        }

        /// <summary>
        /// Calls f at each texel centre in UV, with v upward because SetPixels row 0 is the bottom.
        /// The result is a mipmapped texture in a sprite with a centred pivot at 100 pixels per
        /// unit.
        /// </summary>
        private static Sprite Make(int w, int h, Func<float, float, Color> f)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,     // mipmapped, so scaled-down UI art stays crisp
                mipMapBias = -0.3f,
                anisoLevel = 4
            };
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = f((x + 0.5f) / w, (y + 0.5f) / h);
            tex.SetPixels(px);
            tex.Apply(true);
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// A surface from a heightfield, lit: fake per-pixel normal from the height gradient,
        /// one directional light and a specular highlight. An albedo with negative alpha
        /// marks an emissive pixel that skips the lighting.
        /// </summary>
        private static Sprite Lit(int w, int h, Func<float, float, float> height,
            Func<float, float, float, Color> albedo, Func<float, float, float> alpha,
            float ambient = 0.28f, float shine = 18f)
        {
            // Heights per texel, filled before any shading so At can read neighbours.
            float[] H = new float[w * h];
            float At(int x, int y)
            {
                // Out-of-range neighbours repeat the border texel, so slopes at the texture edge
                // come out as one-sided differences.
                x = Mathf.Clamp(x, 0, w - 1);
                y = Mathf.Clamp(y, 0, h - 1);
                float v = H[y * w + x]; return v < 0 ? 0f : v;   // outside the shape is level with the edge
            }
            // Height functions receive texel-centre coordinates, not UV.
            for (int yy = 0; yy < h; yy++)
                for (int xx = 0; xx < w; xx++)
                    H[yy * w + xx] = height(xx + 0.5f, yy + 0.5f);

            // Upper-left key light; the highlight is its reflection about the normal, seen head-on.
            var sun = new Vector3(-0.5f, 0.62f, 0.6f).normalized;

            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Alpha is evaluated first, so fully transparent texels never call albedo.
                    float a = alpha(x + 0.5f, y + 0.5f);
                    if (a <= 0f) { px[y * w + x] = Color.clear; continue; }

                    // Clamps the -1 background marker to 0 before albedo sees it.
                    float hh = H[y * w + x] < 0 ? 0f : H[y * w + x];
                    var tone = albedo(x + 0.5f, y + 0.5f, hh);
                    if (tone.a < 0f) { tone.a = a; px[y * w + x] = tone; continue; }  // emissive detail

                    // Central differences, in height units per texel.
                    float gx = (At(x + 1, y) - At(x - 1, y)) * 0.5f;
                    float gy = (At(x, y + 1) - At(x, y - 1)) * 0.5f;
                    // The normal tilts against the slope; a flat texel gives (0, 0, 1).
                    var n = new Vector3(-gx, -gy, 1f).normalized;       // in the UV plane: up = up on screen
                    float diff = Mathf.Max(0f, Vector3.Dot(n, sun));
                    float ndl = Vector3.Dot(n, sun);
                    // Reflects the light about the normal and takes z, its alignment with a viewer
                    // looking straight down. The result is raised to shine and scaled by the
                    // albedo alpha.
                    float refl = Mathf.Pow(Mathf.Max(0f, (2f * ndl * n - sun).z), shine) * tone.a;
                    // Example for a flat texel: the light is ≈ (-0.50, 0.62, 0.60), so diffuse is
                    // 0.60, the tone is scaled by 0.28 + 0.57 = 0.85, and the highlight is 0.60^18
                    // ≈ 0.0001. Highlights appear only on faces tilted halfway toward the upper
                    // left.
                    var lit = tone * (ambient + 0.95f * diff) + new Color(refl, refl * 0.95f, refl * 0.85f);
                    lit.a = a;
                    px[y * w + x] = lit;
                }

            // Same sampling settings as Make.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                mipMapBias = -0.3f,
                anisoLevel = 4
            };
            tex.SetPixels(px);
            tex.Apply(true);
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
