using HarmonyLib;
using Jotunn.Managers;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Selnovia
{
    /// <summary>
    /// Your ship says who you are at sea. A ship built by a guild member
    /// flies that guild's banner on its sails; we paint a duplicated
    /// texture on forked materials, never the shared sail material or
    /// texture, and unpainting simply puts the shared materials back.
    /// </summary>
    [HarmonyPatch(typeof(Ship), nameof(Ship.Awake))]
    public static class GuildSails
    {
        private static Texture s_previewBase;

        /// <summary>Every ship gets a GuildSailLook that polls for the
        /// banner it should show.</summary>
        private static void Postfix(Ship __instance)
        {
            // The check keeps a ship from getting a second GuildSailLook if it already has one.
            if (__instance.GetComponent<GuildSailLook>() == null)
                __instance.gameObject.AddComponent<GuildSailLook>();
        }

        /// <summary>
        /// u and v are texture coordinates in 0..1, and d picks the motif. 0 or any unknown value
        /// means no motif. For stripes, u = 0.2 gives floor(1.6) = 1, which is odd, so that pixel
        /// takes the charge colour.
        /// </summary>
        internal static bool SailMotif(int d, float u, float v)
        {
            switch (d)
            {
                case 1: return Mathf.FloorToInt(u * 8f) % 2 == 1;                 // stripes
                case 2: return Mathf.FloorToInt(u * 4f) % 2 == 1;                 // vertical stripes
                case 3: return (Mathf.FloorToInt(u * 6f) + Mathf.FloorToInt(v * 6f)) % 2 == 1; // chequer
                case 4: return u < 0.08f || u > 0.92f || v < 0.08f || v > 0.92f;  // border
                case 5: return Mathf.FloorToInt((u + v) * 5f) % 2 == 1;           // bend
                case 6:                                                            // chevron
                    float cu = Mathf.Abs(u - 0.5f);
                    // The pattern repeats every 0.33 along v + |u - 0.5|, and the first third of
                    // each period is charged.
                    return Mathf.Repeat(v + cu, 0.33f) < 0.11f;
                case 7: return u > 0.5f;                                           // per pale
                case 8: return Mathf.Abs(u - 0.5f) < 0.07f || Mathf.Abs(v - 0.5f) < 0.07f; // cross
                case 9:                                                            // diamonds
                    float du = Mathf.Repeat(u * 4f, 1f) - 0.5f, dv = Mathf.Repeat(v * 4f, 1f) - 0.5f;
                    float m = Mathf.Abs(du) + Mathf.Abs(dv);
                    // Each of the 4x4 tiles gets a diamond ring between distances 0.25 and 0.45
                    // from its centre.
                    return m < 0.45f && m > 0.25f;
                default: return false;
            }
        }

        internal static Texture PreviewBase()
        {
            // Once found or generated, the same base texture is returned for the rest of the
            // session.
            if (s_previewBase != null) return s_previewBase;
            // Prefer a real sail texture from the Karve or the longship; fall
            // back to a generated canvas.
            foreach (string prefab in new[] { "Karve", "VikingShip" })
            {
                // Without a ZNetScene no prefab is searched and the generated canvas is used.
                GameObject po = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                if (po == null) continue;
                foreach (Renderer r in po.GetComponentsInChildren<Renderer>(true))
                    foreach (Material m in r.sharedMaterials)
                    {
                        Texture t = m != null && m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                        if (t == null) continue;
                        if (m.name.ToLowerInvariant().Contains("sail") || t.name.ToLowerInvariant().Contains("sail")
                            || r.name.ToLowerInvariant().Contains("sail"))
                            return s_previewBase = t;
                    }
            }
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "cb_sail_canvas" };
            Color[] cols = new Color[64 * 64];
            for (int i = 0; i < cols.Length; i++)
            {
                // Greys run 0.86..0.94 with Perlin noise, where i % 64 is the column and i / 64
                // the row. Green and blue are scaled down for a warm cloth tone.
                float grey = 0.86f + 0.08f * Mathf.PerlinNoise((i % 64) * 0.3f, (i / 64) * 0.3f);
                cols[i] = new Color(grey, grey * 0.97f, grey * 0.9f, 1f);
            }
            tex.SetPixels(cols); tex.Apply();
            return s_previewBase = tex;
        }

        internal static Texture2D Painted(Texture sail, string banner)
        {
            string key = sail.name + "|" + banner;
            // Entries are keyed by texture name plus banner string, so sails sharing a texture
            // name reuse one painted copy. The null test also rejects a cached texture that Unity
            // has already destroyed.
            if (s_cache.TryGetValue(key, out Texture2D got) && got != null) return got;

            // Each side is held to 64..1024: a 2048x512 sail is copied at 1024x512, and a 32x32
            // one is stretched to 64x64.
            int w = Mathf.Clamp(sail.width, 64, 1024);
            int h = Mathf.Clamp(sail.height, 64, 1024);

            // Read the base through a temporary render texture, so that sail
            // textures that are not readable can still be copied.
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(sail, rt);
            // ReadPixels reads from the active render texture, so the previous one is put back
            // straight after the read.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D dup = new Texture2D(w, h, TextureFormat.RGBA32, true)
                { name = sail.name + "_guild", wrapMode = sail.wrapMode };
            dup.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);

            Texture2D emblem = GuildBanner.TextureOf(banner, false);
            int[] spec = GuildBanner.Parse(banner);
            Color[] px = dup.GetPixels();
            // spec[8] of 0 means no ground colour and the cloth keeps its own colour. Otherwise it
            // is a palette index plus one, so 3 picks Colour(2).
            bool hasGround = spec[8] > 0;
            Color field = hasGround ? GuildBanner.Colour(spec[8] - 1) : Color.white;
            Color charge = GuildBanner.Colour(spec[10]);

            // Field colour and motif from the banner, shaded by the cloth's
            // own brightness.
            for (int yy = 0; yy < h; yy++)
                for (int xx = 0; xx < w; xx++)
                {
                    int idx = yy * w + xx;
                    Color b = px[idx];
                    // Shading runs from 0.6 on black cloth to 1.1 on white, so mid grey (0.5) gets
                    // 0.85. Alpha always comes from the cloth.
                    float keep = Mathf.Lerp(0.6f, 1.1f, b.grayscale);
                    Color f = hasGround
                        ? new Color(field.r * keep, field.g * keep, field.b * keep, b.a)
                        : b;
                    if (SailMotif(spec[9], (xx + 0.5f) / w, (yy + 0.5f) / h))
                        f = new Color(charge.r * keep, charge.g * keep, charge.b * keep, b.a);
                    px[idx] = f;
                }
            dup.SetPixels(px);

            // The emblem on the centre of the sail: half its short side, its
            // own transparency showing through.
            if (emblem != null)
            {
                Color[] pxView = dup.GetPixels();
                // A 1024x512 sail gets a 256-pixel emblem at offset (384, 128).
                int e = Mathf.RoundToInt(Mathf.Min(w, h) * 0.5f);
                int ox = (w - e) / 2, oy = (h - e) / 2;
                for (int yy = 0; yy < e; yy++)
                    for (int xx = 0; xx < e; xx++)
                    {
                        Color em = emblem.GetPixelBilinear((xx + 0.5f) / e, (yy + 0.5f) / e);
                        if (em.a <= 0.01f) continue;
                        int idx = (oy + yy) * w + (ox + xx);
                        Color bb = pxView[idx];
                        float keep = Mathf.Lerp(0.75f, 1.05f, bb.grayscale);
                        Color mixed = new Color(em.r * keep, em.g * keep, em.b * keep, bb.a);
                        // At most 92% emblem, so the cloth always shows through a little.
                        pxView[idx] = Color.Lerp(bb, mixed, em.a * 0.92f);
                    }
                dup.SetPixels(pxView);
            }
            // The copy was created with mipmaps, so they are rebuilt here along with the pixels.
            dup.Apply(true);
            // Nothing is ever removed from the cache, so painted textures stay for the rest of the
            // session.
            s_cache[key] = dup;
            return dup;
        }

        private static readonly Dictionary<string, Texture2D> s_cache = new Dictionary<string, Texture2D>();
    }

    /// <summary>
    /// Keeps a ship's sails and hull dressed in the banner of the guild of
    /// the ship's creator, or of an enemy crew, and restores the original
    /// materials when there is none.
    /// </summary>
    public class GuildSailLook : MonoBehaviour
    {
        private Piece m_piece;
        private string m_shown;
        private float m_next;

        /// <summary>What hull painting added, replaced or hid, so that it
        /// can be undone.</summary>
        private readonly List<GameObject> m_added = new List<GameObject>();
        private readonly List<(Renderer r, Mesh shared, Material[] shared_mats)> m_undo = new List<(Renderer, Mesh, Material[])>();
        private readonly List<Renderer> m_hidden = new List<Renderer>();

        /// <summary>Paint the hull to the wanted banner (null = strip). Removes
        /// any previous paint first. Failure is logged and leaves the hull
        /// unpainted.</summary>
        private void Hull(string want)
        {
            foreach (GameObject o in m_added) if (o != null) Destroy(o);
            m_added.Clear();
            // Entries are undone newest first, so a renderer recorded twice ends on its earliest
            // saved state.
            for (int i = m_undo.Count - 1; i >= 0; i--)
            {
                var t = m_undo[i];
                if (t.r == null) continue;
                MeshFilter mf = t.r.GetComponent<MeshFilter>();
                if (mf != null) mf.sharedMesh = t.shared;
                t.r.sharedMaterials = t.shared_mats;
            }
            m_undo.Clear();
            foreach (Renderer h in m_hidden) if (h != null) h.enabled = true;
            m_hidden.Clear();
            if (want == null) return;
            Ship ship = GetComponent<Ship>();
            if (ship == null) return;
            try
            {
                // Whatever Paint records before throwing is still in the lists, so the next call
                // undoes it.
                string report = GuildHulls.Paint(ship, want, m_added, m_undo, m_hidden);
                // The counter is shared by all ships, so only the first three painted hulls are
                // logged.
                if (s_hullLogged++ < 3) Plugin.Log.LogInfo("guild hulls: " + Utils.GetPrefabName(gameObject) + ": " + report);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("guild hulls: " + e.Message); }
        }
        private static int s_hullLogged;

        private void Awake()
        {
            m_piece = GetComponent<Piece>();
            // The original shared materials are captured once, before any painting, and every
            // restore returns to them. Particle renderers are never treated as sails.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                bool sail = r.name.ToLowerInvariant().Contains("sail");
                foreach (Material m in r.sharedMaterials)
                    if (m != null && (m.name.ToLowerInvariant().Contains("sail")
                        || (m.HasProperty("_MainTex") && m.GetTexture("_MainTex") != null
                            && m.GetTexture("_MainTex").name.ToLowerInvariant().Contains("sail"))))
                        sail = true;
                if (sail) m_sails.Add((r, r.sharedMaterials));
            }
        }

        private void Update()
        {
            // Polling every 3 to 4 seconds at random spreads ships across frames. Placement ghosts
            // are never painted.
            if (Time.time < m_next || Player.IsPlacementGhost(gameObject)) return;
            m_next = Time.time + 3f + Random.value;
            // The ship wears the guild of its creator, not of whoever steers it.
            Guilds.Guild g = m_piece != null ? Guilds.Of(m_piece.GetCreator()) : null;
            string want = g != null ? g.Banner : null;
            // An enemy ship flies its own side's banner.
            Ship myShip = GetComponent<Ship>();
            // An enemy banner overrides the creator's guild.
            if (EnemyShips.IsEnemy(myShip)) want = EnemyShips.Banner(myShip);
            // An unchanged banner does nothing, so materials are forked only when the banner
            // changes.
            if (want == m_shown) return;
            m_shown = want;

            Hull(want);

            // Log the first few painted ships: which renderers, materials and
            // textures got the banner.
            StringBuilder log = new StringBuilder();
            foreach (var (r, orig) in m_sails)
            {
                if (r == null) continue;
                if (want == null) { r.sharedMaterials = orig; continue; }
                Material[] mats = new Material[orig.Length];
                for (int i = 0; i < orig.Length; i++)
                {
                    Material m = orig[i];
                    Texture tex = m != null && m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                    // Materials without a main texture stay shared.
                    if (tex == null) { mats[i] = m; continue; }
                    Material nm = new Material(m) { name = m.name + "_guild" };   // fork: never touch .mat
                    nm.SetTexture("_MainTex", GuildSails.Painted(tex, want));
                    mats[i] = nm;
                    log.Append(string.Format(" {0}/{1}/{2}({3}x{4});", r.name, m.name, tex.name, tex.width, tex.height));
                }
                r.sharedMaterials = mats;
            }
            if (want != null && s_logged++ < 3)
                Plugin.Log.LogInfo(string.Format("guild sails: [{0}] emblem on {1}:{2}", g != null ? g.Tag : "skeleton", Utils.GetPrefabName(gameObject), log));
        }
        private static int s_logged;

        private readonly List<(Renderer r, Material[] orig)> m_sails = new List<(Renderer, Material[])>();
    }
}
