/*
 * Turns a comma-separated banner state into textures, sprites and a buildable piece. Parse reads
 * up to sixteen integers, fills gaps for shorter strings and wraps every field into the range of
 * its lookup table. Join writes the normalised array back, so equal looks share one cache key.
 * TextureOf supersamples shape, heraldic pattern and symbol tests into a 128×128 emblem, ClothOf
 * lays that emblem over a taller framed cloth with a motif, and SpriteOf wraps the emblem as a
 * sprite. Results are kept in static dictionaries keyed by the normalised string plus a suffix,
 * and Register adds the piece with its look component.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Selnovia
{
    /// <summary>
    /// Buildable banner with a procedurally drawn emblem. The look is kept as a
    /// comma-separated state string: shape, field colour, pattern, pattern colour,
    /// symbol, symbol colour, cloth motif, cloth border colour, then sail and hull fields.
    /// </summary>
    public static class GuildBanner
    {
        /// <summary>
        /// Six fields, used whenever Parse gets null or empty input. The missing cloth and sail
        /// fields are then filled in by Parse's short-string rules, so this gives shape 0, field 7,
        /// pattern 1, pattern colour 3, symbol 11, symbol colour 4, cloth 0, border 3 and sail 0,
        /// 0, 2.
        /// </summary>
        public const string Default = "0,7,1,3,11,4";
        /// <summary>
        /// Length of every parsed state array: Parse ignores comma-separated entries past index 15,
        /// and Join writes exactly this many.
        /// </summary>
        public const int Fields = 16;

        // Banner fields, then sail colour, sail pattern and its colour, then hull
        // colour, head colour, hull design, shield device and shield colour. Older
        // short strings get the plain natural sail.
        public const string Prefab = "CB_GuildBanner";
        /// <summary>
        /// Never throws on malformed text. Entries that fail int.TryParse become 0, and indices
        /// past the end of the split stay 0 until the defaults below.
        /// </summary>
        public static int[] Parse(string s)
        {
            var v = new int[Fields];
            // Null and empty both fall back to Default. A string like "3" splits to one entry and
            // relies on the short-string rules.
            string[] p = (string.IsNullOrEmpty(s) ? Default : s).Split(',');
            for (int i = 0; i < Fields; i++)
            {
                if (i < p.Length)
                {
                    // TryParse writes 0 into the slot on failure, so "x" or an empty entry between
                    // commas reads as 0.
                    int.TryParse(p[i], out v[i]);
                }
            }
            // Old saves: no cloth motif or border colour, and no sail fields.
            if (p.Length < 8)
            {
                v[6] = 0;
                // The border colour copies the pattern colour before either is wrapped. Both are
                // wrapped by the same palette length below, so they stay equal.
                v[7] = v[3];
            }
            if (p.Length < 11)
            {
                v[8] = 0;
                v[9] = 0;
                // Strings with 8 to 10 entries also get natural canvas, a plain sail and palette
                // colour 2 for the sail pattern. Hull fields 11–15 have no defaults and stay 0
                // when absent.
                v[10] = 2;
            }
            // From here each field is folded into its table with Mod, so out-of-range or negative
            // numbers pick a valid entry instead of throwing. For example, symbol 35 with 34 names
            // becomes 1.
            v[11] = Mod(v[11], GuildHulls.ColourNames.Length);
            v[12] = Mod(v[12], GuildHulls.ColourNames.Length);
            v[13] = Mod(v[13], GuildHulls.DesignNames.Length);
            v[14] = Mod(v[14], GuildHulls.ShieldNames.Length);
            v[15] = Mod(v[15], GuildHulls.ColourNames.Length);
            v[8] = Mod(v[8], SailColourNames.Length);
            v[9] = Mod(v[9], SailNames.Length);
            v[10] = Mod(v[10], Palette.Length);
            v[0] = Mod(v[0], ShapeNames.Length);
            v[2] = Mod(v[2], PatternNames.Length);
            v[4] = Mod(v[4], SymbolNames.Length);
            v[1] = Mod(v[1], Palette.Length);
            v[3] = Mod(v[3], Palette.Length);
            v[5] = Mod(v[5], Palette.Length);
            v[6] = Mod(v[6], ClothNames.Length);
            v[7] = Mod(v[7], Palette.Length);
            return v;
        }
        /// <summary>
        /// Inverse of Parse for the arrays it produces. TextureOf, ClothOf and SpriteOf all key
        /// their caches on Join(Parse(s)), so equivalent strings such as "" and Default map to one
        /// entry.
        /// </summary>
        public static string Join(int[] v)
        {
            return string.Join(",", v);
        }

        private static int Mod(int a, int n)
        {
            // Non-negative remainder. C# % keeps the sign of a, so Mod(-1, 12) computes (-1 + 12)
            // % 12 = 11 rather than -1.
            return ((a % n) + n) % n;
        }

        public static Color Colour(int i)
        {
            return Col(i);
        }

        private static Color Col(int i)
        {
            Color c;
            // The index is wrapped first, so any int picks a palette entry: Col(14) gives
            // Palette[2].
            ColorUtility.TryParseHtmlString(Palette[Mod(i, Palette.Length)], out c);
            return c;
        }
        #region shapes

        public static readonly string[] ShapeNames = {
            "Shield", "Round", "Square", "Diamond", "Hexagon", "Pennant", "Kite", "Banner"
        };

        public static readonly string[] PatternNames =
        {
            "Plain", "Band", "Pale", "Bend", "Cross",
            "Quartered", "Chevron", "Bordure", "Saltire", "Halves"
        };

        // 1-10 are the aspect icons; the rest are drawn here.
        public static readonly string[] SymbolNames =
        {
            "None", "Flame", "Snowflake", "Drop", "Bolt", "Bubbles",
            "Moon", "Leaf", "Rock", "Paw", "Star",
            "Crown", "Axe", "Sun", "Tree", "Raven",
            "Valknut", "Mjolnir", "Longship", "Helm",
            "Crossed axes", "Spear", "Sword", "Round shield",
            "Triquetra", "Algiz rune", "Tiwaz rune",
            "Antlers", "World serpent", "Odin's eye", "Skull", "Mountains",
            "Helm of Awe", "Sun wheel"
        };

        public static readonly string[] ClothNames =
        {
            "Plain", "Knotwork", "Rune band", "Chevrons", "Dragon teeth",
            "Side stripes", "Lozenges", "Fringe"
        };

        // Palette shared by background and emblem.
        public static readonly string[] Palette =
        {
            "#1d1a17", "#e8e2d4", "#b8241c", "#e8a92b", "#ffd84a", "#3d8a3a",
            "#2a7fa6", "#2b3f8f", "#6b2fa6", "#c25ba8", "#7a5230", "#8a8f99"
        };

        // Sail colours; 0 is natural canvas.
        public static readonly string[] SailColourNames =
        {
            "Natural canvas", "Black", "White", "Red", "Amber", "Yellow",
            "Green", "Teal", "Blue", "Purple", "Pink", "Brown", "Grey"
        };

        /// <summary>Sail layer patterns.</summary>
        public static readonly string[] SailNames =
        {
            "Plain", "Stripes", "Wide stripes", "Checks",
            "Bordered", "Diagonal", "Chevron", "Halves",
            "Cross", "Lozenges"
        };

        // x,y in -1..1 over the emblem.
        private static bool InShape(int s, float x, float y)
        {
            // Each case tests a point in the -1..1 square. Callers shrink a shape by scaling the
            // point instead, as in InShape(s, u * 1.08f, v * 1.08f).
            switch (s)
            {
                case 0: // heater shield
                    if (y <= -0.15f)
                    {
                        // Below y = -0.15 the outline is an ellipse centred at y = -0.15 with
                        // semi-axes of about 0.82 and 0.85. Its half-width at the join equals the
                        // 0.82 of the straight sides above.
                        return x * x / 0.67f + (y + 0.15f) * (y + 0.15f) / 0.72f < 1f;
                    }
                    return Mathf.Abs(x) < 0.82f && y < 0.88f;
                case 1: // round
                    // The radius is √0.82, about 0.91.
                    return x * x + y * y < 0.82f;
                case 2: // square
                    return Mathf.Abs(x) < 0.8f && Mathf.Abs(y) < 0.8f;
                case 3: // diamond
                    return Mathf.Abs(x) + Mathf.Abs(y) < 0.95f;
                case 4: // hexagon, pointed top
                    return AspectIcons.Poly(x, y, Hex);
                case 5: // pennant, fly right
                    // Half-height tapers from 0.85 at x = -0.8 to about 0.29 at x = 0.85. Past x =
                    // 0.45, points with |y| below (x - 0.45) * 0.8 are cut out, notching the fly
                    // end.
                    return x > -0.8f && x < 0.85f && Mathf.Abs(y) < 0.75f * (1f - (x + 0.8f) / 1.65f * 0.75f) + 0.1f
                        && (x <= 0.45f || Mathf.Abs(y) >= (x - 0.45f) * 0.8f);
                case 6: // kite
                    // Vertices are x,y pairs: a flat top at y = 0.8, shoulders at y = -0.1 and the
                    // point at (0, -0.92).
                    return AspectIcons.Poly(x, y, -0.7f, 0.8f, 0.7f, 0.8f, 0.7f, -0.1f, 0f, -0.92f, -0.7f, -0.1f);
                default: // banner with swallow-tail fly
                    // Below y = -0.55 a wedge is removed whose half-width is (y + 0.92) * 1.9. At
                    // y = -0.6 it clears |x| up to about 0.61, and it narrows to nothing at y =
                    // -0.92.
                    return Mathf.Abs(x) < 0.7f && y < 0.88f && (y > -0.55f || Mathf.Abs(x) > (y + 0.92f) * 1.9f);
            }
        }

        /// <summary>
        /// Built once at type initialisation for the hexagon case of InShape.
        /// </summary>
        private static readonly float[] Hex = BuildHex();
        private static float[] BuildHex()
        {
            var p = new float[12];
            for (int i = 0; i < 6; i++)
            {
                // Vertices sit at 30°, 90° … 330° on radius 0.92, so one corner points straight up
                // at (0, 0.92).
                float a = Mathf.PI / 6f + i * Mathf.PI / 3f;
                p[i * 2] = Mathf.Cos(a) * 0.92f;
                p[i * 2 + 1] = Mathf.Sin(a) * 0.92f;
            }
            return p;
        }

        // x,y in -1..1; (0,0) is the emblem centre
        private static bool InPattern(int p, float x, float y)
        {
            // Index 0 (plain) falls to default and paints nothing. TextureOf handles 7 itself, so
            // the true returned for 7 is not used there.
            switch (p)
            {
                case 1: return Mathf.Abs(y - 0.05f) < 0.2f; // band
                case 2: return Mathf.Abs(x) < 0.22f; // pale
                case 3: return Mathf.Abs(x + y) < 0.28f; // bend
                case 4: return Mathf.Abs(x) < 0.16f || Mathf.Abs(y - 0.05f) < 0.16f; // cross
                // True in the quarter with x < 0 and y > 0.05 and in the one with x >= 0 and y <=
                // 0.05, which gives diagonally opposite quarters. The horizontal split sits 0.05
                // above centre, like the band and the cross.
                case 5: return (x < 0f) == (y > 0.05f); // quartered
                case 6: return y < 0.25f - Mathf.Abs(x) * 0.9f && y > -0.15f - Mathf.Abs(x) * 0.9f; // chevron
                case 7: return true; // bordure, drawn by the caller
                case 8: return Mathf.Abs(x - y) < 0.2f || Mathf.Abs(x + y) < 0.2f; // saltire
                case 9: return x > 0f; // per pale
                default: return false;
            }
        }

        // device on a (-1..1) canvas centred slightly above shield mid
        private static Func<float, float, bool> Symbol(int s)
        {
            // Symbols 1..10 reuse the aspect icons by casting the index to Aspect. Symbol 0
            // reaches the default and gets null, which TextureOf treats as no device.
            if (s >= 1 && s <= 10) return AspectIcons.Shape((Aspect)s);
            switch (s)
            {
                case 11: // crown
                    return (x, y) => AspectIcons.Poly(x, y, -0.75f, -0.55f, 0.75f, -0.55f, 0.85f, 0.5f, 0.42f, 0.05f, 0f, 0.75f, -0.42f, 0.05f, -0.85f, 0.5f)
                        || AspectIcons.Circle(x, y, 0f, 0.82f, 0.12f) || AspectIcons.Circle(x, y, 0.85f, 0.58f, 0.1f) || AspectIcons.Circle(x, y, -0.85f, 0.58f, 0.1f);
                case 12: // axe
                    return (x, y) => AspectIcons.Seg(x, y, -0.45f, -0.85f, 0.25f, 0.75f, 0.08f) || AspectIcons.Poly(x, y, 0.05f, 0.35f, 0.75f, 0.85f, 0.85f, 0.15f, 0.35f, -0.05f);
                case 13: // sun
                    return (x, y) =>
                    {
                        if (AspectIcons.Circle(x, y, 0f, 0f, 0.38f))
                        {
                            return true;
                        }
                        float r = Mathf.Sqrt(x * x + y * y);
                        float t = Mathf.Atan2(y, x);
                        // Eight rays, one every 45°. Repeat folds the angle into one π/4 period,
                        // and the 0.2 offset centres the test on multiples of π/4. Ray half-width
                        // in radians tapers from about 0.17 at r = 0.48 to about 0.04 at r = 0.9.
                        return r < 0.9f && r > 0.48f && Mathf.Abs(Mathf.Repeat(t + 0.2f, Mathf.PI / 4f) - 0.2f) < 0.13f * (0.95f - r) / 0.45f + 0.03f;
                    };
                case 14: // tree
                    return (x, y) => AspectIcons.Seg(x, y, 0f, -0.85f, 0f, 0.2f, 0.11f) || AspectIcons.Circle(x, y, 0f, 0.35f, 0.42f) || AspectIcons.Circle(x, y, -0.35f, 0.15f, 0.3f) || AspectIcons.Circle(x, y, 0.35f, 0.15f, 0.3f);
                case 15: // raven
                    return (x, y) => AspectIcons.Poly(x, y, -0.85f, 0.1f, -0.2f, 0.25f, 0.05f, 0.6f, 0.35f, 0.55f, 0.25f, 0.3f, 0.9f, -0.2f, 0.2f, -0.15f, -0.1f, -0.75f, -0.25f, -0.15f)
                        || AspectIcons.Seg(x, y, -0.1f, -0.75f, -0.3f, -0.9f, 0.05f); // beak
                case 16: // valknut: three interlocking triangles
                    return (x, y) =>
                    {
                        for (int k = 0; k < 3; k++)
                        {
                            // Triangle centres lie on radius 0.3 at 90°, 210° and 330°, shifted
                            // down by 0.05.
                            float a = k * Mathf.PI * 2f / 3 + Mathf.PI / 2;
                            float cx = Mathf.Cos(a) * 0.3f;
                            float cy = Mathf.Sin(a) * 0.3f - 0.05f;
                            var outer = new float[6];
                            for (int i = 0; i < 3; i++)
                            {
                                float b = i * Mathf.PI * 2f / 3 + Mathf.PI / 2;
                                outer[i * 2] = cx + Mathf.Cos(b) * 0.78f;
                                outer[i * 2 + 1] = cy + Mathf.Sin(b) * 0.78f;
                            }
                            var inner = new float[6];
                            for (int i = 0; i < 3; i++)
                            {
                                float b = i * Mathf.PI * 2f / 3 + Mathf.PI / 2;
                                inner[i * 2] = cx + Mathf.Cos(b) * 0.5f;
                                inner[i * 2 + 1] = cy + Mathf.Sin(b) * 0.5f;
                            }
                            // Each triangle is drawn as an outline: inside the radius-0.78
                            // triangle but outside the radius-0.5 one with the same centre and
                            // orientation.
                            if (AspectIcons.Poly(x, y, outer) && !AspectIcons.Poly(x, y, inner))
                            {
                                return true;
                            }
                        }
                        return false;
                    };
                default:
                    // Symbols from 17 up go to Norse with 17 subtracted, so symbol 17 is Norse
                    // case 0. Parse's wrap keeps s within the 34 names, matching Norse cases
                    // 0..16.
                    if (s >= 17)
                    {
                        return Norse(s - 17);
                    }
                    return null;
            }
        }

        /// <summary>
        /// Short aliases for the AspectIcons tests used by the Norse icons: circle, ring between
        /// two radii, thick segment and polygon.
        /// </summary>
        private static bool C(float x, float y, float cx, float cy, float r) { return AspectIcons.Circle(x, y, cx, cy, r); }
        private static bool R(float x, float y, float cx, float cy, float r0, float r1) { return AspectIcons.Ring(x, y, cx, cy, r0, r1); }
        private static bool S(float x, float y, float ax, float ay, float bx, float by, float r) { return AspectIcons.Seg(x, y, ax, ay, bx, by, r); }
        private static bool P(float x, float y, params float[] p) { return AspectIcons.Poly(x, y, p); }

        // Norse icons, symbols 17 onwards.
        private static Func<float, float, bool> Norse(int i)
        {
            // i is the symbol number minus 17. Each case returns a point test on the same -1..1
            // canvas that Symbol uses.
            switch (i)
            {
                case 0: // Mjolnir
                    return (x, y) => P(x, y, -0.72f, 0.22f, 0.72f, 0.22f, 0.62f, 0.78f, -0.62f, 0.78f) // head
                        || S(x, y, 0f, 0.22f, 0f, -0.66f, 0.1f) || C(x, y, 0f, -0.78f, 0.13f); // handle, pommel
                case 1: // longship
                    // Draws a hull polygon, then a curled prow and stern from two segments each,
                    // then the mast. The sail is a polygon that leaves out points within 0.05 of y
                    // = 0.55 and y = 0.3, which draws two horizontal stripes across it.
                    return (x, y) => P(x, y, -0.8f, -0.05f, -0.55f, -0.4f, 0.55f, -0.4f, 0.8f, -0.05f, 0.55f, -0.18f, -0.55f, -0.18f)
                        || S(x, y, -0.8f, -0.05f, -0.92f, 0.3f, 0.07f) || S(x, y, -0.92f, 0.3f, -0.78f, 0.42f, 0.07f)
                        || S(x, y, 0.8f, -0.05f, 0.92f, 0.3f, 0.07f) || S(x, y, 0.92f, 0.3f, 0.78f, 0.42f, 0.07f)
                        || S(x, y, 0f, -0.18f, 0f, 0.9f, 0.05f)
                        || (P(x, y, -0.5f, 0.82f, 0.5f, 0.82f, 0.42f, 0.02f, -0.42f, 0.02f) && (Mathf.Abs(x) >= 0.5f || (Mathf.Abs(y - 0.55f) >= 0.05f && Mathf.Abs(y - 0.3f) >= 0.05f)));
                case 2: // helm
                    return (x, y) =>
                    {
                        // The dome is the part of a circle above y = 0.02. The hub term removes a
                        // 0.06-wide vertical slit through it.
                        bool arc = C(x, y, 0f, 0.12f, 0.62f) && y > 0.02f;
                        bool bar = Mathf.Abs(x) < 0.66f && y > -0.12f && y < 0.06f;
                        bool tail = P(x, y, -0.58f, -0.12f, 0.58f, -0.12f, 0.5f, -0.5f, 0.12f, -0.72f, -0.12f, -0.72f, -0.5f, -0.5f);
                        bool dots = C(x, y, -0.25f, -0.32f, 0.13f) || C(x, y, 0.25f, -0.32f, 0.13f);
                        bool hub = Mathf.Abs(x) < 0.03f && y > 0.06f;
                        // Eye holes are cut only from the lower guard, not from the bar.
                        return (arc && !hub) || bar || (tail && !dots);
                    };
                case 3: // crossed axes
                    return (x, y) => S(x, y, -0.7f, -0.85f, 0.55f, 0.62f, 0.06f) || S(x, y, 0.7f, -0.85f, -0.55f, 0.62f, 0.06f)
                        || P(x, y, 0.28f, 0.42f, 0.55f, 0.62f, 0.95f, 0.5f, 0.82f, 0.08f) || P(x, y, -0.28f, 0.42f, -0.55f, 0.62f, -0.95f, 0.5f, -0.82f, 0.08f);
                case 4: // spear
                    return (x, y) => S(x, y, 0f, -0.92f, 0f, 0.38f, 0.06f)
                        || P(x, y, 0f, 0.96f, 0.19f, 0.52f, 0f, 0.32f, -0.19f, 0.52f) || S(x, y, -0.2f, 0.34f, 0.2f, 0.34f, 0.04f);
                case 5: // sword
                    return (x, y) => P(x, y, -0.1f, -0.22f, 0.1f, -0.22f, 0.1f, 0.72f, 0f, 0.93f, -0.1f, 0.72f)
                        || S(x, y, -0.42f, -0.28f, 0.42f, -0.28f, 0.07f) || S(x, y, 0f, -0.28f, 0f, -0.7f, 0.07f) || C(x, y, 0f, -0.82f, 0.13f);
                case 6: // round shield
                    return (x, y) =>
                    {
                        // Boss of radius 0.24, and a rim between radii 0.7 and 0.88.
                        if (C(x, y, 0f, 0f, 0.24f) || R(x, y, 0f, 0f, 0.7f, 0.88f))
                        {
                            return true;
                        }
                        if (C(x, y, 0f, 0f, 0.7f))
                        {
                            for (int k = 0; k < 4; k++)
                            {
                                // Four spokes at 45°, 135°, 225° and 315°, tested only inside the
                                // rim.
                                float a = k * Mathf.PI / 2f + Mathf.PI / 4f;
                                if (S(x, y, 0f, 0f, Mathf.Cos(a) * 0.7f, Mathf.Sin(a) * 0.7f, 0.05f))
                                {
                                    return true;
                                }
                            }
                        }
                        return false;
                    };
                case 7: // triquetra
                    return (x, y) =>
                    {
                        for (int k = 0; k < 3; k++)
                        {
                            float a = k * Mathf.PI * 2f / 3f + Mathf.PI / 2f;
                            // Three rings centred 0.3 from the middle at 90°, 210° and 330°
                            // overlap to form the knot. The outer ring returned below encloses
                            // them.
                            if (R(x, y, Mathf.Cos(a) * 0.3f, Mathf.Sin(a) * 0.3f - 0.03f, 0.36f, 0.47f))
                            {
                                return true;
                            }
                        }
                        return R(x, y, 0f, 0f, 0.82f, 0.9f);
                    };
                case 8: // Algiz rune
                    return (x, y) => S(x, y, 0f, -0.88f, 0f, 0.88f, 0.09f) || S(x, y, 0f, 0.05f, -0.62f, 0.8f, 0.09f) || S(x, y, 0f, 0.05f, 0.62f, 0.8f, 0.09f);
                case 9: // Tiwaz rune
                    return (x, y) => S(x, y, 0f, -0.88f, 0f, 0.88f, 0.09f) || S(x, y, 0f, 0.88f, -0.55f, 0.32f, 0.09f) || S(x, y, 0f, 0.88f, 0.55f, 0.32f, 0.09f);
                case 10: // antlers
                    return (x, y) =>
                    {
                        // Mirroring on |x| lets one set of segments draw both antlers.
                        float ax = Mathf.Abs(x);
                        return C(x, y, 0f, -0.72f, 0.2f)
                            || S(ax, y, 0.12f, -0.6f, 0.55f, 0.8f, 0.07f)
                            || S(ax, y, 0.27f, -0.1f, 0.8f, 0.05f, 0.06f)
                            || S(ax, y, 0.4f, 0.32f, 0.88f, 0.48f, 0.06f)
                            || S(ax, y, 0.36f, 0.2f, 0.18f, 0.62f, 0.06f);
                    };
                case 11: // world serpent
                    return (x, y) =>
                    {
                        float r = Mathf.Sqrt(x * x + y * y);
                        float deg = Mathf.Atan2(y, x) * Mathf.Rad2Deg;
                        // Atan2 in degrees runs from -180 to 180. The ring is open between 20° and
                        // 62°, where the head circle sits (its centre is at about 48°), and a
                        // small eye is cut out of the head.
                        return (r >= 0.52f && r <= 0.74f && (deg <= 20f || deg >= 62f))
                            || (C(x, y, 0.47f, 0.52f, 0.19f) && !C(x, y, 0.5f, 0.6f, 0.05f));
                    };
                case 12: // Odin's eye
                    // Two circles of radius 0.95 centred 0.6 above and below meet in a lens
                    // reaching 0.35 from centre. The ring between radii 0.26 and 0.4 is
                    // subtracted, leaving a pupil.
                    return (x, y) => C(x, y, 0f, -0.6f, 0.95f) && C(x, y, 0f, 0.6f, 0.95f) && Mathf.Abs(x) < 0.92f && !R(x, y, 0f, 0f, 0.26f, 0.4f);
                case 13: // skull
                    return (x, y) =>
                    {
                        // The head is a cranium circle plus a jaw rectangle. Eye holes, the nose
                        // and three 0.04-wide tooth gaps are then subtracted from it.
                        bool head = C(x, y, 0f, 0.18f, 0.62f) || (Mathf.Abs(x) < 0.38f && y > -0.62f && y < 0f);
                        bool holes = C(x, y, -0.24f, 0.12f, 0.16f) || C(x, y, 0.24f, 0.12f, 0.16f);
                        bool nose = P(x, y, 0f, -0.06f, -0.08f, -0.22f, 0.08f, -0.22f);
                        bool teeth = y > -0.62f && y < -0.34f && (Mathf.Abs(x) < 0.02f || Mathf.Abs(x - 0.17f) < 0.02f || Mathf.Abs(x + 0.17f) < 0.02f);
                        return head && !holes && !nose && !teeth;
                    };
                case 14: // mountains
                    return (x, y) => P(x, y, -0.92f, -0.6f, -0.32f, 0.5f, -0.08f, 0.16f, 0.3f, 0.78f, 0.92f, -0.6f);
                case 15: // helm of awe
                    return (x, y) =>
                    {
                        // The hub ring is tested first, then eight arms, one every 45°.
                        if (R(x, y, 0f, 0f, 0.12f, 0.22f))
                        {
                            return true;
                        }
                        for (int k = 0; k < 8; k++)
                        {
                            float a = k * Mathf.PI / 4f;
                            // (nx, ny) is the arm direction turned 90°, used to lay each bar
                            // across its arm.
                            float dx = Mathf.Cos(a); float dy = Mathf.Sin(a); float nx = -dy; float ny = dx;
                            if (S(x, y, dx * 0.22f, dy * 0.22f, dx * 0.88f, dy * 0.88f, 0.045f))
                            {
                                return true; // arm
                            }
                            // The tip bar is 0.34 long and centred 0.8 out. The cross bar below is
                            // 0.2 long and sits at 0.55.
                            if (S(x, y, dx * 0.8f - nx * 0.17f, dy * 0.8f - ny * 0.17f, dx * 0.8f + nx * 0.17f, dy * 0.8f + ny * 0.17f, 0.04f))
                            {
                                return true; // tip bar
                            }
                            if (S(x, y, dx * 0.55f - nx * 0.1f, dy * 0.55f - ny * 0.1f, dx * 0.55f + nx * 0.1f, dy * 0.55f + ny * 0.1f, 0.035f))
                            {
                                return true; // cross bar
                            }
                        }
                        return false;
                    };
                case 16: // sun wheel
                    // Combines a ring, a cross clipped to radius 0.7, and a hub.
                    return (x, y) => R(x, y, 0f, 0f, 0.66f, 0.84f) || (C(x, y, 0f, 0f, 0.7f) && (Mathf.Abs(x) < 0.08f || Mathf.Abs(y) < 0.08f)) || C(x, y, 0f, 0f, 0.16f);
                default: return null;
            }
        }
        #endregion

        /// <summary>
        /// Shared cache for emblem and cloth textures. Keys are told apart by suffix: none,
        /// "|cloth", or "|tall" plus a height. Entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> s_tex = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Sprites are keyed by the normalised state string alone.
        /// </summary>
        private static readonly Dictionary<string, Sprite> s_spr = new Dictionary<string, Sprite>();

        public static Sprite SpriteOf(string banner)
        {
            string key = Join(Parse(banner));
            // The null check also catches destroyed Unity objects, because Unity's == reports them
            // as null. Such entries are rebuilt and overwritten.
            if (s_spr.TryGetValue(key, out var cached) && cached != null)
            {
                return cached;
            }
            var t = TextureOf(key);
            // Uses the full 128×128 texture, a centred pivot and 100 pixels per unit.
            var sp = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
            s_spr[key] = sp;
            return sp;
        }

        #region cloth

        /// <summary>Cached hanging-banner cloth sized to the cloth's aspect.</summary>
        public static Texture2D ClothOf(string banner, float aspect)
        {
            int[] v = Parse(banner);
            const int W = 128;
            // Height follows the aspect but stays within 128..512. Aspect 2 gives 256, aspect 0.5
            // gives 64, which is raised to 128, and aspect 5 gives 640, which is cut to 512.
            int H = Mathf.Clamp(Mathf.RoundToInt(W * aspect), W, 512);
            // Height is part of the key because the same banner can be requested at several
            // aspects.
            string key = Join(v) + "|tall" + H;
            if (s_tex.TryGetValue(key, out var cached) && cached != null)
            {
                return cached;
            }

            // Reuses or builds the transparent emblem. Its alpha decides where the cloth shows
            // through.
            Texture2D emblem = TextureOf(banner);
            // The cloth is the field colour darkened 35% toward black. The frame and motif use the
            // border colour lightened 10%.
            Color back = Color.Lerp(Col(v[1]), Color.black, 0.35f);
            Color border = Color.Lerp(Col(v[7]), Color.white, 0.1f);
            var px = new Color[W * H];

            // The emblem square is 110 px wide with a 9 px margin on each side, and oy places it
            // 15 px below the top row. For example, H = 256 gives rows 131..240. Rows count upward
            // from the bottom, as SetPixels lays them out.
            int inner = (int)(W * 0.86f);
            int ox = (W - inner) / 2;
            int oy = H - inner - (int)(W * 0.12f);

            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // Paints a 5 px frame on every side, then the motif. oy is passed in so the
                    // chevrons can sit under the emblem.
                    Color c = (x < 5 || x >= W - 5 || y < 5 || y >= H - 5 || Motif(v[6], x, y, W, oy)) ? border : back;
                    int ex = x - ox, ey = y - oy;
                    if (ex >= 0 && ex < inner && ey >= 0 && ey < inner)
                    {
                        // Samples at pixel centres so the 110 px area reads the 128 px emblem
                        // evenly.
                        Color e = emblem.GetPixelBilinear((ex + 0.5f) / inner, (ey + 0.5f) / inner);
                        // Blends by emblem alpha, so transparent corners keep the cloth and
                        // antialiased edges mix smoothly.
                        c = Color.Lerp(c, new Color(e.r, e.g, e.b, 1f), e.a);
                    }
                    // The cloth stays opaque whatever the emblem's alpha.
                    c.a = 1f;
                    px[y * W + x] = c;
                }
            }
            var t = new Texture2D(W, H, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp,
                name = "cb_guild_banner_cloth"
            };
            t.SetPixels(px);
            t.Apply(true);
            s_tex[key] = t;
            return t;
        }

        private static float SegD(float px, float py, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            var p = new Vector2(px, py);
            // Projects the point onto segment a–b and clamps t to 0..1, so a point beyond either
            // end measures its distance to that endpoint.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }

        /// <summary>
        /// d is the cloth motif index and ey is the emblem's bottom row. x and y are pixel
        /// coordinates, with y counted from the bottom.
        /// </summary>
        private static bool Motif(int d, int x, int y, int W, int ey)
        {
            bool Braid(float u, float v)
            {
                // Two sine ribbons with a 22 px period and opposite phase wander 0.32 of the band
                // either side of its middle, each 0.26 thick. They run between edge lines at v <
                // 0.08 and v > 0.92.
                return Mathf.Abs(v - 0.5f - 0.32f * Mathf.Sin(u * Mathf.PI * 2 / 22f)) < 0.13f
                    || Mathf.Abs(v - 0.5f - 0.32f * Mathf.Sin(u * Mathf.PI * 2 / 22f + Mathf.PI)) < 0.13f
                    || v < 0.08f || v > 0.92f;
            }
            // Distance in pixels to the nearer of the left and right sides.
            int edge = Mathf.Min(x, W - 1 - x);
            switch (d)
            {
                case 1: // knotwork: two sine ribbons out of phase
                    // Vertical braids fill a 14 px band starting 7 px in from each side. The
                    // horizontal braid along rows 7..20 runs between them, and the side bands win
                    // at the corners.
                    if (edge >= 7 && edge < 21)
                    {
                        return Braid(y, (edge - 7) / 14f);
                    }
                    if (y >= 7 && y < 21 && edge >= 7)
                    {
                        return Braid(x, (y - 7) / 14f);
                    }
                    return false;
                case 2: // runes
                    // Two ruled lines at rows 8..10 and 47..49, with the glyphs in rows 14..43
                    // between them.
                    if ((y >= 8 && y < 11) || (y >= 47 && y < 50))
                    {
                        return x >= 10 && x < W - 10;
                    }
                    if (y < 14 || y >= 44 || x < 12 || x >= W - 12)
                    {
                        return false;
                    }
                    // Splits the 104 px strip into four cells of 26 px. cu and cv are cell-local
                    // 0..1 values, so each 26×30 cell is stretched to a unit square and glyph
                    // strokes are 0.07 of it.
                    float cw = (W - 24) / 4f;
                    int cell = (int)((x - 12) / cw);
                    float cu = (x - 12 - cell * cw) / cw;
                    float cv = (y - 14) / 30f;
                    // With W = 128, cell runs 0..3 and picks glyphs in order.
                    var segs = Glyphs[cell % Glyphs.Length];
                    for (int k = 0; k < segs.Length; k += 2)
                    {
                        if (SegD(cu, cv, segs[k], segs[k + 1]) < 0.07f)
                        {
                            return true;
                        }
                    }
                    return false;
                case 3: // chevrons below the emblem
                    // Only rows at least 6 below the emblem are painted. With H = 128 the emblem
                    // starts at row 3, so nothing is drawn.
                    if (y >= ey - 6)
                    {
                        return false;
                    }
                    // Each chevron is 9 rows thick, and its lower edge drops 0.55 px for every
                    // pixel away from the centre column, so it peaks in the middle.
                    float dip = Mathf.Abs(x - W / 2f) * 0.55f;
                    // Up to three chevrons, 30 rows apart. For H = 256 they start at rows 109, 79
                    // and 49, and any starting below row 14 is skipped.
                    foreach (int yy in new[] { ey - 22, ey - 52, ey - 82 })
                    {
                        if (yy < 14)
                        {
                            continue;
                        }
                        float above = y - (yy - dip);
                        if (above >= 0 && above < 9)
                        {
                            return true;
                        }
                    }
                    return false;
                case 4: // dragon teeth
                    if (edge >= 6 && edge < 22)
                    {
                        // A triangle wave with an 18 px period: tooth depth is 0 at f = 0 and 14
                        // px at f = 0.5. So at y = 9 a tooth reaches 14 px inward from edge 6.
                        float f = (y % 18) / 18f;
                        return edge - 6 < 14 * (1f - Mathf.Abs(f - 0.5f) * 2f);
                    }
                    // The same teeth run along rows 6..21 across the width, pointing up.
                    if (y >= 6 && y < 22)
                    {
                        float f = (x % 18) / 18f;
                        return y - 6 < 14 * (1f - Mathf.Abs(f - 0.5f) * 2f);
                    }
                    return false;
                case 5: // side stripes
                    // A 5 px stripe at 9..13 and a 3 px stripe at 18..20, measured from each side.
                    return edge >= 9 && edge < 14 || edge >= 18 && edge < 21;
                case 6: // lozenges: a row of diamonds and more down the sides
                    if (y >= 10 && y < 40 && x >= 8 && x < W - 8)
                    {
                        // Five hollow diamonds across rows 10..39, with a period of 22.4 px. hu
                        // spans -0.5..0.5 across one period and vv spans -1..1 over the 30 rows,
                        // and only the ring 0.45 <= rr < 0.95 is painted.
                        float period = (W - 16) / 5f;
                        float hu = ((x - 8) % period) / period - 0.5f;
                        float vv = (y - 25) / 15f;
                        float rr = Mathf.Abs(hu) * 2f + Mathf.Abs(vv);
                        return rr < 0.95f && rr >= 0.45f;
                    }
                    // Above row 46, solid diamonds every 16 rows, centred 14 px in from each side.
                    if (edge >= 8 && edge < 20 && y > 46)
                    {
                        float fv = ((y - 46) % 16) / 16f - 0.5f;
                        return Mathf.Abs((edge - 14) / 6f) + Mathf.Abs(fv) * 2f < 0.9f;
                    }
                    return false;
                case 7: // fringe strands and two lines above them
                    // Rows 0..23 carry 2 px strands every 6 px, and rows 26..28 and 32..33 are
                    // solid lines.
                    return y < 24 ? x % 6 < 2 && x > 6 && x < W - 6
                        : ((y >= 26 && y < 29) || (y >= 32 && y < 34)) && x >= 6 && x < W - 6;
                default:
                    return false;
            }
        }
        #endregion

        #region render

        /// <summary>
        /// Rune-like glyphs stored as segment endpoints in cell-local 0..1 coordinates, which Motif
        /// reads two at a time.
        /// </summary>
        private static readonly Vector2[][] Glyphs =
        {
            new[] { new Vector2(.5f,.1f),new Vector2(.5f,.9f), new Vector2(.5f,.9f),new Vector2(.8f,.7f), new Vector2(.5f,.7f),new Vector2(.8f,.5f) },
            new[] { new Vector2(.5f,.1f),new Vector2(.5f,.9f), new Vector2(.5f,.6f),new Vector2(.2f,.85f), new Vector2(.5f,.6f),new Vector2(.8f,.85f) },
            new[] { new Vector2(.5f,.1f),new Vector2(.5f,.9f), new Vector2(.5f,.9f),new Vector2(.2f,.7f), new Vector2(.5f,.9f),new Vector2(.8f,.7f) },
            new[] { new Vector2(.3f,.1f),new Vector2(.3f,.9f), new Vector2(.3f,.9f),new Vector2(.75f,.6f), new Vector2(.75f,.6f),new Vector2(.3f,.45f) },
            new[] { new Vector2(.25f,.1f),new Vector2(.25f,.9f), new Vector2(.75f,.1f),new Vector2(.75f,.9f), new Vector2(.25f,.9f),new Vector2(.75f,.1f) }
        };

        /// <summary>
        /// Emblem texture size. ClothOf and Motif use their own W.
        /// </summary>
        private const int W = 128;

        /// <summary>Procedural emblem cached per distinct banner; alpha masks the shape.</summary>
        public static Texture2D TextureOf(string banner, bool cloth = false)
        {
            int[] v = Parse(banner);
            // The cloth variant fills the outside with a dark field colour instead of
            // transparency, so it needs its own key.
            string key = Join(v) + (cloth ? "|cloth" : "");
            if (s_tex.TryGetValue(key, out var cached) && cached != null)
            {
                return cached;
            }

            Color field = Col(v[1]);
            Color pat = Col(v[3]);
            Color sym = Col(v[5]);
            // Near-black, used for the shape rim and the symbol outlines.
            Color edge = new Color(0.06f, 0.05f, 0.04f, 1f);
            // Null for symbol 0, which skips all the symbol work below.
            Func<float, float, bool> sym_fn = Symbol(v[4]);

            var px = new Color[W * W];
            // 384 / 128 = 3, so each output pixel averages a 3×3 block of samples. S must stay a
            // multiple of W for the pixel mapping below to work.
            const int S = 384; // sample grid: solid-looking but no full-res cost
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    // Maps sample centres to -1..1. y grows upward because output rows run bottom
                    // to top.
                    float u = ((x + 0.5f) / S) * 2f - 1f;
                    float vv = ((y + 0.5f) / S) * 2f - 1f;
                    bool inside = InShape(v[0], u, vv);
                    // A point is on the rim if scaling it by 1.08 leaves the shape. That marks the
                    // outermost band, about 7% of the distance from the centre (1/1.08 ≈ 0.93).
                    bool rim = inside && !InShape(v[0], u * 1.08f, vv * 1.08f);
                    Color c;
                    if (!inside)
                    {
                        // Outside the shape, the non-cloth emblem is fully transparent, so the
                        // averaged alpha gives a soft edge.
                        c = cloth ? Color.Lerp(Col(v[1]), Color.black, 0.55f) : new Color(0, 0, 0, 0);
                    }
                    else if (rim)
                    {
                        c = edge;
                    }
                    else
                    {
                        c = field;
                        // Bordure: the band just inside the rim.
                        if (v[2] == 7)
                        {
                            // Bordure band: points that leave the shape when scaled by 1.28,
                            // roughly the outer 22%. The rim test above has already taken the
                            // outermost part.
                            if (!InShape(v[0], u * 1.28f, vv * 1.28f))
                            {
                                c = pat;
                            }
                        }
                        else if (InPattern(v[2], u, vv))
                        {
                            c = pat;
                        }
                        if (sym_fn != null)
                        {
                            // device centred just above shield mid so point stays clear
                            float fu = u / 0.62f;
                            // The symbol canvas is scaled so its -1..1 range fills ±0.62 of the
                            // emblem, and it is raised by 0.02.
                            float fv = (vv - 0.02f) / 0.62f;
                            if (sym_fn(fu, fv))
                            {
                                c = sym;
                            }
                            else if (sym_fn(fu * 1.1f, fv * 1.1f) || sym_fn(fu * 0.93f, fv * 0.93f))
                            {
                                // Outline pass: points inside the device scaled about the canvas
                                // centre by 1/1.1 or 1/0.93, but not in the device itself, turn
                                // dark. This gives a line on both the inner and the outer edges.
                                c = edge;
                            }
                        }
                        // gentle even shading top to bottom
                        float shade = 0.88f + 0.18f * ((vv + 1f) * 0.5f);
                        // The shade factor runs from 0.88 at the bottom to 1.06 at the top. Alpha
                        // is reset to 1 everywhere inside the shape.
                        c = new Color(c.r * shade, c.g * shade, c.b * shade, 1f);
                    }
                    // Integer division maps sample (x, y) to pixel (x / 3, y / 3).
                    int ox = x / (S / W), oy = y / (S / W);
                    int i = oy * W + ox;
                    // px starts as all-zero colours and each of the nine samples adds one ninth.
                    // So each pixel ends up as the box-filtered mean, alpha included.
                    px[i] += c / ((S / W) * (S / W));
                }
            }
            var t = new Texture2D(W, W, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp,
                name = "cb_guild_banner"
            };
            t.SetPixels(px);
            // Uploads the pixels and regenerates the mipmaps.
            t.Apply(true);
            s_tex[key] = t;
            return t;
        }
        #endregion

        #region register

        public static void Register()
        {
            // Clones piece_banner01 when the prefab manager finds it, otherwise piece_banner02.
            string basePrefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("piece_banner01") != null ? "piece_banner01" : "piece_banner02";
            // Adds a Hammer piece under Furniture that needs a workbench. Each requirement is 2
            // items, with recovery flagged on.
            var piece = new CustomPiece(Prefab, basePrefab, new PieceConfig
            {
                Name = "Guild Banner",
                Description = "Flies your guild's emblem.",
                PieceTable = "Hammer",
                Category = "Furniture",
                CraftingStation = "piece_workbench",
                Requirements = new[] { new RequirementConfig("FineWood", 2, 0, true), new RequirementConfig("LeatherScraps", 2, 0, true) }
            });
            // The look component is added to the prefab before AddPiece, so every placed banner
            // carries it.
            piece.PiecePrefab.AddComponent<GuildBannerLook>();
            PieceManager.Instance.AddPiece(piece);
            Plugin.Log.LogInfo("Guild Banner registered");
        }
        #endregion
    }
}
