namespace Selnovia;

using HarmonyLib;
using UnityEngine;

/// <summary>Hue-recolored core materials and icons: 31 slots (0 = soulfire, 1-10 aspects, 11-20 shiny
/// aspects, 21 knocked-out grey, 22-29 tiers, 30 out) built from the
/// Surtling Core's own materials and icon.
/// GetPixels works only on uncompressed readable textures, so sources are blitted
/// to a RenderTexture, read back and hue-shifted while preserving pixel brightness.</summary>
public static class CoreSkins
{
    public const int Count = 31;
    public const int Out = 30;      // core whose creature is out: pale grey
    public const int Empty = 0;     // soulfire / fallback
    public const int KnockedOut = 21; // knocked-out core: grey, dull glow
    public const int TierBase = 22; // slots 22-29: tier colours

    public static Material[][] Materials = new Material[Count][];
    public static Sprite[] Icons = new Sprite[Count];
    public static Color[] Glow = new Color[Count];

    public static readonly Color Soulfire = new Color(0.30f, 0.70f, 1.00f); // slot-0 body/glow tint

    static readonly Color Gold = new Color(1.00f, 0.82f, 0.20f);
    static readonly Color Grey = new Color(0.55f, 0.57f, 0.62f);

    // probe every candidate property name
    static readonly string[] TexProps = { "_MainTex", "_EmissionMap", "_EmissiveTex", "_EmissionTex" };
    static readonly string[] EmissionColorProps = { "_EmissionColor", "_EmissiveColor" };

    public static Color ColorOf(Aspect a)
    {
        if (a == Aspect.None || !Aspects.Color.ContainsKey(a)) return Soulfire;
        ColorUtility.TryParseHtmlString(Aspects.Color[a], out var c);
        return c;
    }

    public static int IndexFor(ItemDrop.ItemData item)
    {
        if (item == null) return Empty;
        var tier = CoreTiers.Of(item);
        if (tier != null) return tier.Skin;
        return IndexFor(item.m_customData);
    }

    public static int IndexFor(System.Collections.Generic.Dictionary<string, string> data)
    {
        if (data == null || !data.ContainsKey("cb.prefab")) return Empty;
        if (data.GetValueSafe("cb.ko") == "1") return KnockedOut;
        if (data.ContainsKey("cb.out")) return Out;
        int.TryParse(data.GetValueSafe("cb.aspect"), out int a);
        if (a < 1 || a > 10) return Empty;
        return data.GetValueSafe("cb.shiny") == "1" ? 10 + a : a;
    }

    public static void Build(GameObject surtlingCore) // call when the item prefab is registered
    {
        var smr = surtlingCore.GetComponentInChildren<MeshRenderer>(true);
        var src = smr != null ? smr.sharedMaterials : new Material[0];
        foreach (var m in src) LogMaterial(m);

        var baseIcon = surtlingCore.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0];
        for (int i = 0; i < Count; i++)
        {
            bool ko = i == KnockedOut;
            bool shiny = i >= 11 && i <= 20;
            Color tint;
            float forceSat;
            if (i == Out)
            {
                // pale grey, nearly desaturated, dimmed glow
                tint = Color.Lerp(Grey, Color.white, 0.35f);
                Glow[i] = tint * 0.6f;
                var outMats = new Material[src.Length];
                for (int m = 0; m < src.Length; m++) outMats[m] = Recolor(src[m], tint, 0.05f, 0.7f, null, i);
                Materials[i] = outMats; Icons[i] = RecolorSprite(baseIcon, tint, 0.05f, 0.85f, false);
                continue;
            }
            if (i == Empty) tint = Soulfire;
            else if (ko) tint = Grey;
            else if (i >= TierBase) tint = CoreTiers.All[i - TierBase].Color; // tier colour
            else tint = ColorOf((Aspect)(shiny ? i - 10 : i));
            forceSat = ko ? 0.05f : -1f;                    // all but knocked-out keep their source chroma
            Glow[i] = ko
                ? Grey * 0.4f                                // dull glow
                : shiny ? Color.Lerp(tint, Gold, 0.45f) : tint;
            var mats = new Material[src.Length];
            for (int m = 0; m < src.Length; m++)
                mats[m] = Recolor(src[m], tint, forceSat, ko ? 0.35f : 1f, shiny ? Gold : (Color?)null, i);
            Materials[i] = mats;
            Icons[i] = RecolorSprite(baseIcon, tint, forceSat, ko ? 0.6f : 1f, shiny);
        }
        Plugin.Log.LogInfo($"Core skins built ({Count}) from {src.Length} material(s)");
    }

    /// <summary>Clone of a source core material with every populated texture property hue-shifted
    /// (all but _MainTex read as linear) and the emission colour set to the tint, or to the tint blended
    /// toward the shimmer colour, at the source brightness.</summary>
    static Material Recolor(Material src, Color tint, float forceSat, float glowMul, Color? shimmer, int idx)
    {
        if (src == null) return null;
        var m = new Material(src) { name = src.name + "_cbskin" + idx };
        foreach (var prop in TexProps)
        {
            if (!m.HasProperty(prop)) continue;
            var tex = m.GetTexture(prop);
            if (tex == null) continue;
            var shifted = HueShift(tex, new RectInt(0, 0, tex.width, tex.height), tint, forceSat, 1f, prop != "_MainTex");
            if (shifted != null) m.SetTexture(prop, shifted);
        }
        foreach (var prop in EmissionColorProps)
        {
            if (!m.HasProperty(prop)) continue;
            var c = m.GetColor(prop);
            float lum = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            if (lum <= 0.001f) lum = 1f; // source emits black: use full brightness
            var glow = shimmer.HasValue ? Color.Lerp(tint, shimmer.Value, 0.45f) : tint;
            m.SetColor(prop, glow * lum * glowMul);
        }
        return m;
    }

    /// <summary>Icon recoloured to the skin tint, rimmed in gold for shiny cores.</summary>
    static Sprite RecolorSprite(Sprite s, Color tint, float forceSat, float valueMul, bool goldRim)
    {
        if (s == null) return null;
        var r = s.textureRect;
        var region = new RectInt((int)r.x, (int)r.y, (int)r.width, (int)r.height);
        var tex = HueShift(s.texture, region, tint, forceSat, valueMul, false);
        if (tex == null) return s;
        if (goldRim) AddRim(tex, Gold);
        return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), s.pixelsPerUnit);
    }

    /// <summary>Hue-shift a texture's region onto tint's hue; CPU-readable result of the region's size.
    /// forceSat &lt; 0 blends the source pixel's saturation with the tint's;
    /// valueMul scales brightness; the tint's value (at least 0.6) darkens the result slightly.</summary>
    static Texture2D HueShift(Texture src, RectInt region, Color tint, float forceSat, float valueMul, bool linear)
    {
        var rt = RenderTexture.GetTemporary(src.width, src.height, 0,
            RenderTextureFormat.ARGB32, linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
        var prev = RenderTexture.active;
        try
        {
            Graphics.Blit(src, rt); // decompress into a readable surface
            RenderTexture.active = rt;
            var tex = new Texture2D(region.width, region.height, TextureFormat.RGBA32, true, linear);
            tex.ReadPixels(new Rect(region.x, region.y, region.width, region.height), 0, 0);
            Color.RGBToHSV(tint, out float th, out float ts, out float tv);
            var px = tex.GetPixels();
            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i];
                Color.RGBToHSV(c, out float h, out float s, out float v);
                if (s > 0.28f && v > 0.18f && h is < 0.17f or > 0.93f) // recolor warm chromatic pixels only
                {
                    float sat = forceSat >= 0f ? forceSat : Mathf.Lerp(s, ts, 0.5f);
                    float val = v * valueMul * Mathf.Lerp(1f, Mathf.Max(tv, 0.6f), 0.3f);
                    var n = Color.HSVToRGB(th, sat, Mathf.Clamp01(val));
                    n.a = c.a; // keep source alpha
                    px[i] = n;
                }
            }
            tex.SetPixels(px);
            tex.Apply(true);
            tex.name = src.name + "_cb";
            return tex;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"hue shift of {src.name} failed: {e.Message}");
            return null;
        }
        finally
        {
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
        }
    }

    /// <summary>Paint a 2px outline on transparent texels next to opaque ones.</summary>
    static void AddRim(Texture2D tex, Color rim)
    {
        int w = tex.width, h = tex.height;
        var px = tex.GetPixels();
        var outPx = (Color[])px.Clone();
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
        {
            if (px[y * w + x].a > 0.4f) continue;
            bool edge = false;
            for (int dy = -2; dy <= 2 && !edge; dy++) for (int dx = -2; dx <= 2; dx++)
            {
                int nx = x + dx, ny = y + dy;
                if (nx >= 0 && ny >= 0 && nx < w && ny < h && px[ny * w + nx].a > 0.6f) { edge = true; break; }
            }
            if (edge) outPx[y * w + x] = rim;
        }
        tex.SetPixels(outPx);
        tex.Apply(true);
    }

    static void LogMaterial(Material m)
    {
        if (m == null) return;
        string props = "";
        foreach (var p in TexProps)
            if (m.HasProperty(p)) props += $" {p}={(m.GetTexture(p) ? m.GetTexture(p).name : "none")}";
        foreach (var p in EmissionColorProps)
            if (m.HasProperty(p)) props += $" {p}={m.GetColor(p)}";
        Plugin.Log.LogInfo($"core material '{m.name}' shader '{m.shader.name}':{props}");
    }
}
