using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Selnovia;

// Hull dyeing. The colour is stored as item custom data and applied as a recoloured copy of
// the piece's texture and material.
public static class Dye
{
    public const string Key = "cb_dye"; // custom data: "main,trim,emblem"

    // The worn kit's dye also rides the player's ZDO so remote clients see it:
    // "main,trim,emblem" per slot (helmet, chest, legs, cape, shield), joined by ';' and
    // written by DyeShare only on change.
    public static readonly int ZWorn = "cb_dye_worn".GetStableHashCode();
    public static readonly string[] SlotNames = { "Helmet", "Chest", "Legs", "Cape", "Shield" };

    /// <summary>
    /// Valid colour indices run from 0 to Colours - 1; 0 means no colour.
    /// </summary>
    public static int Colours => GuildHulls.ColourNames.Length;

    // (0,0,false) = undyed.
    public static (int main, int trim, bool emblem) Of(ItemDrop.ItemData it)
    {
        if (it == null || it.m_customData == null || !it.m_customData.TryGetValue(Key, out string v))
            return (0, 0, false);
        string[] p = v.Split(',');
        int a = 0, b = 0, e = 0;
        // A part that fails to parse stays 0: "3,x" reads as (3, 0, false).
        if (p.Length > 0) int.TryParse(p[0], out a);
        if (p.Length > 1) int.TryParse(p[1], out b);
        if (p.Length > 2) int.TryParse(p[2], out e);
        // Clamped so a stored index out of range cannot reach past the colour table; the emblem is
        // on only for exactly 1.
        return (Mathf.Clamp(a, 0, Colours - 1), Mathf.Clamp(b, 0, Colours - 1), e == 1);
    }

    public static void Set(ItemDrop.ItemData it, int main, int trim, bool emblem)
    {
        if (it == null) return;
        // Removing the key keeps undyed items free of dye data, matching the default that Of
        // returns.
        if (main == 0 && trim == 0 && !emblem) it.m_customData.Remove(Key); // back to undyed
        else it.m_customData[Key] = main + "," + trim + "," + (emblem ? 1 : 0);
    }

    // Worn slot by index (helmet, chest, legs, cape, shield).
    public static ItemDrop.ItemData Worn(Player p, int slot)
    {
        Traverse t = Traverse.Create(p);
        // Any index above 3 reads the left-hand item.
        ItemDrop.ItemData w = slot switch
        {
            0 => t.Field("m_helmetItem").GetValue<ItemDrop.ItemData>(),
            1 => t.Field("m_chestItem").GetValue<ItemDrop.ItemData>(),
            2 => t.Field("m_legItem").GetValue<ItemDrop.ItemData>(),
            3 => t.Field("m_shoulderItem").GetValue<ItemDrop.ItemData>(),
            _ => t.Field("m_leftItem").GetValue<ItemDrop.ItemData>(),
        };
        // Only a shield counts in slot 4; any other left-hand item reads as empty.
        if (slot == 4 && w != null && w.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return null;
        return w;
    }

    // "main,trim,emblem" per slot - the whole hull's colour state in one sync string.
    public static string WornString(Player p)
    {
        string[] parts = new string[5];
        for (int i = 0; i < 5; i++)
        {
            (int m, int t, bool e) = Of(Worn(p, i));
            // Undyed slots still write "0,0,0", so the string always has five parts.
            parts[i] = m + "," + t + "," + (e ? 1 : 0);
        }
        return string.Join(";", parts);
    }

    // Cache of dyed textures per (source texture instance, dye, emblem, area).
    static readonly Dictionary<string, Texture2D> s_cache = new Dictionary<string, Texture2D>();
    internal static readonly HashSet<Texture> Ours = new HashSet<Texture>();

    // area: the UV rect the emblem stamp covers - default = the centre of the texture.
    public static Texture Dyed(Texture src, int main, int trim, string emblem = null, Rect area = default)
    {
        if (src == null || (main == 0 && trim == 0 && emblem == null)) return src; // undyed: the source as is
        // A default Rect has zero width, so the centre 40% square is used.
        if (area.width <= 0f) area = new Rect(0.30f, 0.30f, 0.40f, 0.40f);
        string key = src.GetInstanceID() + "|" + main + "|" + trim + "|" + emblem + "|" + area;
        // The null check also catches a cached texture that Unity has destroyed, which is then
        // rebuilt.
        if (s_cache.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
        // Sizes are clamped to 32..1024; Blit rescales the source to fit.
        int w = Mathf.Clamp(src.width, 32, 1024), h = Mathf.Clamp(src.height, 32, 1024);
        RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
        // Copying through a render texture lets ReadPixels work even when the source is not
        // CPU-readable; the previous active target is restored afterwards.
        Graphics.Blit(src, rt);
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = src.name + "_dye" };
        tex.wrapMode = src.wrapMode;
        tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        Color mainColour = GuildHulls.ColourOf(main), trimColour = GuildHulls.ColourOf(trim);
        Color[] px = tex.GetPixels();
        for (int i = 0; i < px.Length; i++)
        {
            Color c = px[i];
            Color.RGBToHSV(c, out _, out float sa, out float va);
            bool pale = sa < 0.16f && va > 0.32f; // pale, bright pixels take the trim colour
            if ((pale ? trim : main) == 0) continue;  // 0 = none: left as authored
            Color t = pale ? trimColour : mainColour;
            // Luminance 0 maps to 0.35 and 1 to 1.20, and the pixel moves 85% toward the tinted
            // colour.
            float lum = Mathf.Lerp(0.35f, 1.20f, c.grayscale); // the piece's structure still reads
            px[i] = new Color(Mathf.Lerp(c.r, t.r * lum, 0.85f), Mathf.Lerp(c.g, t.g * lum, 0.85f),
                              Mathf.Lerp(c.b, t.b * lum, 0.85f), c.a);
        }
        if (emblem != null)
        {
            Texture2D e = GuildBanner.TextureOf(emblem, false);
            if (e != null)
            {
                // A square stamp centred on the area, alpha-blended over the dyed surface.
                int s = Mathf.Max(8, Mathf.RoundToInt(Mathf.Min(area.width * w, area.height * h)));
                int ox = Mathf.Clamp(Mathf.RoundToInt(area.center.x * w) - s / 2, 0, w - s);
                int oy = Mathf.Clamp(Mathf.RoundToInt(area.center.y * h) - s / 2, 0, h - s);
                for (int y = 0; y < s; y++)
                    for (int x = 0; x < s; x++)
                    {
                        Color ec = e.GetPixelBilinear((x + 0.5f) / s, (y + 0.5f) / s);
                        if (ec.a <= 0.01f) continue;
                        int pi = (oy + y) * w + ox + x;
                        float lum = Mathf.Lerp(0.75f, 1.05f, px[pi].grayscale);
                        px[pi] = Color.Lerp(px[pi], new Color(ec.r * lum, ec.g * lum, ec.b * lum, px[pi].a), ec.a * 0.9f);
                    }
            }
        }
        tex.SetPixels(px);
        // Rebuilds mipmaps, since the texture was created with them.
        tex.Apply(true);
        s_cache[key] = tex;
        Ours.Add(tex);
        return tex;
    }

    static readonly Dictionary<(Material, string), Material> s_mats = new Dictionary<(Material, string), Material>();

    // A separate material per (base material, dye, emblem, area), so the base material stays untouched.
    public static Material DyedMat(Material m, int main, int trim, string emblem, Rect area = default)
    {
        if (m == null || !m.HasProperty("_MainTex") || m.mainTexture == null) return m;
        string dkey = main + "|" + trim + "|" + emblem + "|" + area;
        if (s_mats.TryGetValue((m, dkey), out Material cached) && cached != null) return cached;
        // The copy takes the base material's settings; only its main texture is swapped.
        Material d = new Material(m) { name = m.name + "_dye" };
        d.mainTexture = Dyed(m.mainTexture, main, trim, emblem, area);
        s_mats[(m, dkey)] = d;
        return d;
    }
}
