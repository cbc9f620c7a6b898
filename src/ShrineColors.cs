/*
 * Colours a Town Shrine by the biome that worldgen reports at its position. For picks the palette
 * colour, with ShrineLook.Gold for biomes outside the palette, and Apply swaps materials on named
 * children for tinted copies. The stone, the ward and the dais rune get the colour itself, while
 * the brazier's particles, particle materials and lights are hue-shifted so they keep their own
 * brightness. Each copy is cached per source material and colour in s_mats, so shrines of the same
 * colour share materials. Mountain and Deep North stones also get a snow moss texture built once
 * into s_snow.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Selnovia;

/// <summary>
/// A Town Shrine's glow follows the biome it stands in: the rune stone, the ward, the dais rune, the town light and the brazier all take the
/// biome's colour.
/// </summary>
public static class ShrineColors
{
    /// <summary>
    /// The snow moss texture, built once from the first stone that needs it and then shared by
    /// every snowy copy.
    /// </summary>
    private static Texture2D s_snow;
    /// <summary>
    /// Turns the #RRGGBB strings of Palette into Colors.
    /// </summary>
    private static Color Hex(string h)
    {
        ColorUtility.TryParseHtmlString(h, out Color c);
        return c;
    }

    /// <summary>
    /// Keyed by single biome values; any other biome falls back to ShrineLook.Gold in For.
    /// </summary>
    public static readonly Dictionary<Heightmap.Biome, Color> Palette = new()
    {
        { Heightmap.Biome.Meadows, Hex("#FFB733") },
        { Heightmap.Biome.BlackForest, Hex("#38E07B") },
        { Heightmap.Biome.Swamp, Hex("#A6E22E") },
        { Heightmap.Biome.Mountain, Hex("#7FD8FF") },
        { Heightmap.Biome.Plains, Hex("#FF8A1F") },
        { Heightmap.Biome.Mistlands, Hex("#B07CFF") },
        { Heightmap.Biome.AshLands, Hex("#FF4A1C") },
        { Heightmap.Biome.DeepNorth, Hex("#CFF6FF") },
        { Heightmap.Biome.Ocean, Hex("#2FD6C8") }
    };

    /// <summary>Worldgen's answer, not the zone's: placing a shrine on the seam between two biomes must not change the light when its zone streams in.</summary>
    public static Heightmap.Biome BiomeAt(Vector3 p)
    {
        // Heightmap.FindBiome is used only when no WorldGenerator instance exists.
        return WorldGenerator.instance == null ? Heightmap.FindBiome(p) : WorldGenerator.instance.GetBiome(p);
    }

    public static Color For(Vector3 p)
    {
        if (!Palette.TryGetValue(BiomeAt(p), out Color c))
        {
            c = ShrineLook.Gold;
        }
        return c;
    }

    /// <summary>
    /// Tinted copies keyed by source material and colour; every branch of Apply looks here first,
    /// so each pair is copied once and reused by later shrines.
    /// </summary>
    private static readonly Dictionary<(Material, Color), Material> s_mats = new();

    public static void Apply(GameObject shrine, Color c)
    {
        Heightmap.Biome biome = BiomeAt(shrine.transform.position);
        // Snow goes only on stones in the Mountain or Deep North.
        bool snow = biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth;
        // the stone: its emission takes the colour, and in the cold biomes it gets snow
        Transform stone = shrine.transform.Find("cb_runestone");
        if (stone != null)
        {
            foreach (Renderer r in stone.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials hands back an array copy, so it is edited and assigned back to
                // the renderer.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material src = mats[i];
                    // Only materials with an emission colour are replaced; the rest keep their
                    // slot.
                    if (src == null || !src.HasProperty("_EmissionColor"))
                    {
                        continue;
                    }
                    if (!s_mats.TryGetValue((src, c), out Material m))
                    {
                        m = new Material(src) { name = src.name + "_" + ColorUtility.ToHtmlStringRGB(c) };
                        // Deep lifts pale colours before the 1.5 factor, which lets the emission
                        // go above 1.
                        m.SetColor("_EmissionColor", Deep(c) * 1.5f);
                        if (snow)
                        {
                            Snow(m);
                        }
                        s_mats[(src, c)] = m;
                    }
                    mats[i] = m;
                }
                r.sharedMaterials = mats;
            }
        }
        // the ward: its glow materials take the colour
        foreach (Transform child in shrine.transform)
        {
            // Every direct child named cb_ward is handled, not just the first one found.
            if (child.name != "cb_ward")
            {
                continue;
            }
            foreach (Renderer r in child.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material src = mats[i];
                    // Only materials whose name contains Glow are replaced.
                    if (src == null || !src.name.Contains("Glow"))
                    {
                        continue;
                    }
                    if (!s_mats.TryGetValue((src, c), out Material m))
                    {
                        m = new Material(src) { name = src.name + "_" + ColorUtility.ToHtmlStringRGB(c) };
                        if (m.HasProperty("_Color"))
                        {
                            // The base colour sits 30% of the way to white; the _EMISSION keyword
                            // is enabled so the new emission colour shows.
                            m.SetColor("_Color", Color.Lerp(c, Color.white, 0.3f));
                        }
                        if (m.HasProperty("_EmissionColor"))
                        {
                            m.SetColor("_EmissionColor", Deep(c) * 1.6f);
                            m.EnableKeyword("_EMISSION");
                        }
                        s_mats[(src, c)] = m;
                    }
                    mats[i] = m;
                }
                r.sharedMaterials = mats;
            }
        }
        // the dais rune: a lighter tint of the colour
        foreach (Transform child in shrine.transform)
        {
            if (child.name != "cb_dais_rune")
            {
                continue;
            }
            // Only the child's own MeshRenderer and its first shared material are tinted, 25% of
            // the way to white.
            MeshRenderer mr = child.GetComponent<MeshRenderer>();
            Material src = mr != null ? mr.sharedMaterial : null;
            if (src == null)
            {
                continue;
            }
            if (!s_mats.TryGetValue((src, c), out Material m))
            {
                m = new Material(src) { name = src.name + "_" + ColorUtility.ToHtmlStringRGB(c), color = Color.Lerp(c, Color.white, 0.25f) };
                s_mats[(src, c)] = m;
            }
            mr.sharedMaterial = m;
        }
        // Town lights are matched by name anywhere under the shrine, inactive ones included, and
        // take the colour unchanged.
        foreach (Light l in shrine.GetComponentsInChildren<Light>(true))
        {
            if (l.name == "cb_town_light")
            {
                l.color = c;
            }
        }
        // the brazier: its particles, their materials and its lights are moved to the colour's hue
        Color.RGBToHSV(c, out float hue, out float sat, out _);
        foreach (Transform child in shrine.transform)
        {
            if (child.name != "cb_brazier")
            {
                continue;
            }
            foreach (ParticleSystem ps in child.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The module structs write straight through to the particle system, so setting
                // their colours needs no assignment back.
                ParticleSystem.MainModule main = ps.main;
                main.startColor = Shift(main.startColor, hue, sat);
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                // Colour over lifetime is shifted only when that module is on.
                if (col.enabled)
                {
                    col.color = Shift(col.color, hue, sat);
                }
                ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
                if (r != null)
                {
                    Material[] mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        Material src = mats[i];
                        if (src == null)
                        {
                            continue;
                        }
                        if (!s_mats.TryGetValue((src, c), out Material m))
                        {
                            m = new Material(src) { name = src.name + "_" + ColorUtility.ToHtmlStringRGB(c) };
                            // Each of these colour properties the shader has is shifted from its
                            // own current value.
                            foreach (string p in new[] { "_TintColor", "_Color", "_EmissionColor" })
                            {
                                if (m.HasProperty(p))
                                {
                                    m.SetColor(p, ShiftColor(m.GetColor(p), hue, sat));
                                }
                            }
                            s_mats[(src, c)] = m;
                        }
                        mats[i] = m;
                    }
                    r.sharedMaterials = mats;
                }
            }
            foreach (Light l in child.GetComponentsInChildren<Light>(true))
            {
                l.color = ShiftColor(l.color, hue, sat);
            }
        }
    }

    /// <summary>Snow over the stone: its moss texture is replaced by a pale copy of itself, and the moss colour by white.</summary>
    private static void Snow(Material m)
    {
        if (!m.HasProperty("_MossTex"))
        {
            return;
        }
        // Later stones reuse this texture whatever their own moss texture is.
        if (s_snow == null)
        {
            Texture moss = m.GetTexture("_MossTex");
            // When the copy comes back null, Unity's plain white texture is used instead.
            Texture2D copy = moss != null ? Evolution.Copy(moss, 256) : null;
            if (copy != null)
            {
                Color[] px = copy.GetPixels();
                for (int i = 0; i < px.Length; i++)
                {
                    float g = px[i].grayscale;
                    // Every pixel becomes a near-white with a slight blue cast: grey 0.5 gives v =
                    // 0.91 and colour (0.874, 0.892, 0.91), grey 0 gives 0.82 and grey 1 gives
                    // 1.0, alpha kept.
                    float v = 0.82f + 0.18f * g;
                    px[i] = new Color(v * 0.96f, v * 0.98f, v, px[i].a);
                }
                copy.SetPixels(px);
                // Uploads the pixels and rebuilds the mipmaps.
                copy.Apply(true);
                copy.name = "cb_snow";
                s_snow = copy;
            }
            else
            {
                s_snow = Texture2D.whiteTexture;
            }
        }
        m.SetTexture("_MossTex", s_snow);
        if (m.HasProperty("_MossColor"))
        {
            m.SetColor("_MossColor", Color.white);
        }
    }

    /// <summary>
    /// Keeps hue and value and raises saturation to at least 0.55: Deep North's #CFF6FF, at about
    /// 0.19, is pushed to 0.55 so its glow reads as tinted.
    /// </summary>
    private static Color Deep(Color c)
    {
        Color.RGBToHSV(c, out float h, out float s, out float v);
        return Color.HSVToRGB(h, Mathf.Max(s, 0.55f), v);
    }

    /// <summary>Gives a colour the shrine's hue and a saturation halfway to the shrine's, keeping its brightness and alpha.</summary>
    private static Color ShiftColor(Color c, float hue, float sat)
    {
        Color.RGBToHSV(c, out float _, out float cs, out float cv);
        // Example: own saturation 0.2 and shrine 0.8 give 0.5 + 0.1 = 0.6, clamped to 0..1; the
        // HDR flag keeps a value above 1 unclamped.
        Color o = Color.HSVToRGB(hue, Mathf.Clamp01(Mathf.Lerp(cs, sat, 0.5f) + 0.1f), cv, true);
        o.a = c.a;
        return o;
    }

    /// <summary>
    /// Returns a new Gradient with shifted colour keys, the same alpha keys and mode; null stays
    /// null.
    /// </summary>
    private static Gradient Shift(Gradient g, float hue, float sat)
    {
        if (g == null)
        {
            return null;
        }
        GradientColorKey[] keys = g.colorKeys;
        for (int i = 0; i < keys.Length; i++)
        {
            keys[i].color = ShiftColor(keys[i].color, hue, sat);
        }
        Gradient o = new() { mode = g.mode };
        o.SetKeys(keys, g.alphaKeys);
        return o;
    }

    /// <summary>
    /// Rebuilds the gradient for each colour mode; any other mode, such as a random colour, is
    /// returned unchanged.
    /// </summary>
    private static ParticleSystem.MinMaxGradient Shift(ParticleSystem.MinMaxGradient g, float hue, float sat)
    {
        return g.mode switch
        {
            ParticleSystemGradientMode.Color => new ParticleSystem.MinMaxGradient(ShiftColor(g.color, hue, sat)),
            ParticleSystemGradientMode.TwoColors => new ParticleSystem.MinMaxGradient(ShiftColor(g.colorMin, hue, sat), ShiftColor(g.colorMax, hue, sat)),
            ParticleSystemGradientMode.Gradient => new ParticleSystem.MinMaxGradient(Shift(g.gradient, hue, sat)),
            ParticleSystemGradientMode.TwoGradients => new ParticleSystem.MinMaxGradient(Shift(g.gradientMin, hue, sat), Shift(g.gradientMax, hue, sat)),
            _ => g
        };
    }
}
