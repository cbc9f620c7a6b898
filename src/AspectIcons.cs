/*
 * Builds and caches one 64-pixel sprite per Aspect, drawing it in code rather than loading an
 * image. Get looks up the cache, asks Shape for an inside-test function, reads the aspect's hex
 * colour from Aspects.Color, and passes both to Draw. Shape combines the Circle, Ring, Seg and
 * Poly tests into a figure laid out on a square from -1 to 1 with y pointing up. Draw samples that
 * figure on a fine grid, grows it into an outline, and averages each 4x4 block into one RGBA
 * pixel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Selnovia;

/* Icons are drawn from a shape test at Super times the size, then
 * averaged down; a dilated copy of the shape gives the dark rim. */
public static class AspectIcons
{
    /// <summary>
    /// Draw hard-codes 16 samples per pixel and 63 as the top row, so it assumes Size is 64 and
    /// Super is 4.
    /// </summary>
    private const int Size = 64;
    private const int Super = 4;

    /// <summary>
    /// Stores sprites by aspect for the life of the program, so each icon is drawn at most once
    /// unless its sprite has been destroyed.
    /// </summary>
    private static readonly Dictionary<Aspect, Sprite> s_icons = new();

    public static Sprite Get(Aspect aspect)
    {
        if (aspect == Aspect.None)
        {
            return null;
        }
        // Unity's overloaded null check is true for a destroyed sprite, so a destroyed entry falls
        // through and is rebuilt.
        if (s_icons.TryGetValue(aspect, out Sprite sprite) && sprite != null)
        {
            return sprite;
        }
        Func<float, float, bool> shape = Shape(aspect);
        // Returns null for any aspect that has no case in Shape, and nothing is cached for it.
        if (shape == null)
        {
            return null;
        }
        // An aspect with no colour entry falls back to white.
        ColorUtility.TryParseHtmlString(Aspects.Color.TryGetValue(aspect, out string hex) ? hex : "#ffffff", out Color col);
        Texture2D tex = Draw(shape, col);
        tex.name = "cb_icon_" + aspect;
        // The pivot sits at the centre, and at 100 pixels per unit the sprite is 0.64 units wide.
        sprite = Sprite.Create(tex, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = tex.name;
        s_icons[aspect] = sprite;
        return sprite;
    }

    /// <summary>
    /// The test includes the edge, because it compares squared distance to r squared with &lt;=.
    /// </summary>
    internal static bool Circle(float x, float y, float cx, float cy, float r)
    {
        return (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r;
    }

    /// <summary>
    /// Tests for a filled annulus and includes both edges. With r0 = 0 it behaves like Circle.
    /// </summary>
    internal static bool Ring(float x, float y, float cx, float cy, float r0, float r1)
    {
        float d2 = (x - cx) * (x - cx) + (y - cy) * (y - cy);
        return d2 <= r1 * r1 && d2 >= r0 * r0;
    }

    /// <summary>
    /// Tests for a capsule: points within r of the segment from (ax, ay) to (bx, by).
    /// </summary>
    internal static bool Seg(float x, float y, float ax, float ay, float bx, float by, float r)
    {
        float dx = bx - ax;
        float dy = by - ay;
        float px = x - ax;
        float py = y - ay;
        // t is the projection of the point onto the segment, clamped to 0..1 so the ends measure
        // distance to the nearest endpoint.
        float t = Mathf.Clamp01((px * dx + py * dy) / (dx * dx + dy * dy));
        float ex = px - dx * t;
        float ey = py - dy * t;
        return ex * ex + ey * ey <= r * r;
    }

    /// <summary>
    /// p holds flat x,y pairs. The test uses even-odd ray casting, so overlapping parts of the
    /// outline cancel each other.
    /// </summary>
    internal static bool Poly(float x, float y, params float[] p)
    {
        bool inside = false;
        // j starts at the last pair, so the first edge closes the polygon from the last vertex
        // back to the first.
        for (int i = 0, j = p.Length - 2; i < p.Length; j = i, i += 2)
        {
            float xi = p[i];
            float yi = p[i + 1];
            float xj = p[j];
            float yj = p[j + 1];
            // Flips inside for each edge that crosses the point's height to the right of the
            // point.
            if (yi > y != yj > y && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>
    /// Every figure fits roughly inside -1..1. The top of the icon is +y, because Draw's row 0
    /// becomes the bottom row of the texture.
    /// </summary>
    internal static Func<float, float, bool> Shape(Aspect aspect)
    {
        switch (aspect)
        {
            case Aspect.Fire:
                return (x, y) => Circle(x, y, 0f, -0.32f, 0.5f)
                    || Poly(x, y, new[] { -0.48f, -0.25f, -0.1f, 0.88f, 0.48f, -0.25f })
                    || Poly(x, y, new[] { 0.15f, -0.1f, 0.62f, 0.45f, 0.5f, -0.35f });
            case Aspect.Frost:
                return (x, y) =>
                {
                    // Draws three diameters at 0, 60 and 120 degrees. Each half has a pair of
                    // branches starting halfway out.
                    for (int i = 0; i < 3; i++)
                    {
                        float angle = i * Mathf.PI / 3f;
                        float cos = Mathf.Cos(angle);
                        float sin = Mathf.Sin(angle);
                        if (Seg(x, y, -cos * 0.85f, -sin * 0.85f, cos * 0.85f, sin * 0.85f, 0.1f))
                        {
                            return true;
                        }
                        foreach (float side in new[] { 1f, -1f })
                        {
                            float bx = cos * 0.5f * side;
                            float by = sin * 0.5f * side;
                            for (int k = -1; k <= 1; k += 2)
                            {
                                // On the negative half the arm points the other way, so pi is
                                // added. k then opens the branches about 0.8 radians to either
                                // side.
                                float branch = angle + (side > 0f ? 0f : Mathf.PI) + k * 0.8f;
                                if (Seg(x, y, bx, by, bx + Mathf.Cos(branch) * 0.3f, by + Mathf.Sin(branch) * 0.3f, 0.075f))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    return Circle(x, y, 0f, 0f, 0.16f);
                };
            case Aspect.Water:
                return (x, y) => Circle(x, y, 0f, -0.28f, 0.55f)
                    || Poly(x, y, new[] { -0.5f, -0.06f, 0f, 0.9f, 0.5f, -0.06f });
            case Aspect.Electric:
                return (x, y) => Poly(x, y, new[] { 0.22f, 0.92f, -0.5f, -0.02f, -0.05f, -0.02f, -0.25f, -0.92f, 0.52f, 0.12f, 0.06f, 0.12f });
            case Aspect.Poison:
                return (x, y) => Ring(x, y, -0.3f, -0.35f, 0.18f, 0.48f)
                    || Ring(x, y, 0.38f, 0.05f, 0.12f, 0.34f)
                    || Ring(x, y, -0.05f, 0.62f, 0.06f, 0.24f);
            case Aspect.Dark:
                // Subtracting an offset circle leaves a crescent.
                return (x, y) => Circle(x, y, 0f, 0f, 0.82f) && !Circle(x, y, 0.38f, 0.22f, 0.68f);
            case Aspect.Nature:
                return (x, y) =>
                {
                    // Rotates the point by about -45 degrees so the leaf can be tested as an
                    // upright lens.
                    float cos = Mathf.Cos(-0.785f);
                    float sin = Mathf.Sin(-0.785f);
                    float rx = x * cos - y * sin;
                    float ry = x * sin + y * cos;
                    bool leaf = Circle(rx, ry, 0f, -0.55f, 0.95f) && Circle(rx, ry, 0f, 0.55f, 0.95f) && Mathf.Abs(rx) < 0.9f;
                    bool vein = Mathf.Abs(ry) < 0.045f && rx > -0.7f && rx < 0.75f;
                    // The stem is tested in unrotated coordinates, on the diagonal toward the
                    // bottom-left.
                    return leaf && !vein || Seg(x, y, -0.62f, -0.62f, -0.88f, -0.88f, 0.07f);
                };
            case Aspect.Stone:
                return (x, y) => Poly(x, y, new[] { -0.85f, -0.62f, -0.62f, 0.15f, -0.18f, 0.7f, 0.42f, 0.55f, 0.85f, -0.05f, 0.68f, -0.62f })
                    && !Seg(x, y, -0.12f, 0.62f, 0.05f, 0.1f, 0.05f)
                    && !Seg(x, y, 0.05f, 0.1f, -0.15f, -0.25f, 0.05f);
            case Aspect.Beast:
                return (x, y) => Circle(x, y, 0f, -0.38f, 0.4f)
                    || Circle(x, y, -0.62f, 0.12f, 0.19f)
                    || Circle(x, y, -0.25f, 0.5f, 0.2f)
                    || Circle(x, y, 0.25f, 0.5f, 0.2f)
                    || Circle(x, y, 0.62f, 0.12f, 0.19f);
            case Aspect.Arcane:
                return (x, y) =>
                {
                    float[] star = { 0f, 0.92f, 0.2f, 0.2f, 0.92f, 0f, 0.2f, -0.2f, 0f, -0.92f, -0.2f, -0.2f, -0.92f, 0f, -0.2f, 0.2f };
                    // Only the parts of the ring outside the star are added. The star itself is
                    // always drawn because of the first test.
                    return Poly(x, y, star) || Ring(x, y, 0f, 0f, 0.6f, 0.7f) && !Poly(x, y, star);
                };
            default:
                return null;
        }
    }

    private static Texture2D Draw(Func<float, float, bool> shape, Color col)
    {
        int n = Size * Super;
        bool[,] fill = new bool[n, n];
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                // The pixel centre is mapped to -1..1 and then divided by 0.84, which leaves a
                // margin for the rim. For example, sample 0 of 256 maps to about -1.186.
                fill[x, y] = shape(((x + 0.5f) / n * 2f - 1f) / 0.84f, ((y + 0.5f) / n * 2f - 1f) / 0.84f);
            }
        }

        // Grows the shape by up to 12 samples, which is 3 output pixels, first along rows and then
        // along columns. Together the two passes form a 25x25 square neighbourhood.
        int rim = 12;
        bool[,] wide = new bool[n, n];
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                bool hit = false;
                for (int i = Math.Max(0, x - rim); i <= Math.Min(n - 1, x + rim) && !hit; i++)
                {
                    hit = fill[i, y];
                }
                wide[x, y] = hit;
            }
        }
        bool[,] halo = new bool[n, n];
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                bool hit = false;
                for (int i = Math.Max(0, y - rim); i <= Math.Min(n - 1, y + rim) && !hit; i++)
                {
                    hit = wide[x, i];
                }
                halo[x, y] = hit;
            }
        }

        // Colours run as a vertical gradient from a darkened tone at the bottom to a lightened
        // tone at the top.
        Color light = Color.Lerp(col, Color.white, 0.45f);
        Color dark = Color.Lerp(col, Color.black, 0.2f);
        Color outline = new Color(0.08f, 0.06f, 0.05f, 1f);
        Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        Color[] pixels = new Color[Size * Size];
        for (int py = 0; py < Size; py++)
        {
            for (int px = 0; px < Size; px++)
            {
                int ink = 0;
                int edge = 0;
                for (int sy = 0; sy < Super; sy++)
                {
                    for (int sx = 0; sx < Super; sx++)
                    {
                        if (fill[px * Super + sx, py * Super + sy])
                        {
                            ink++;
                        }
                        if (halo[px * Super + sx, py * Super + sy])
                        {
                            edge++;
                        }
                    }
                }
                float inkCover = ink / 16f;
                float edgeCover = edge / 16f;
                Color tint = Color.Lerp(dark, light, py / 63f);
                // fill lies inside halo, so ink never exceeds edge and the ratio stays between 0
                // and 1. A pixel with 8 halo samples, 4 of them ink, gets alpha 0.5 and a colour
                // halfway between outline and tint.
                Color c = Color.Lerp(outline, tint, edgeCover > 0f ? inkCover / edgeCover : 0f);
                // Alpha comes from the grown shape, so rim-only pixels show the outline colour.
                c.a = edgeCover;
                pixels[py * Size + px] = c;
            }
        }
        tex.SetPixels(pixels);
        // Uploads the pixels without computing mipmaps, which matches a texture created without
        // them.
        tex.Apply(false);
        return tex;
    }
}
