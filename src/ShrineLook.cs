using System.Collections.Generic;
using UnityEngine;

namespace Selnovia
{
    /// <summary>
    /// The Core Shrine's look: the shrine's materials are recoloured into luminous
    /// carvings on dark stone, and a rune ring floats round the core.
    /// </summary>
    public static class ShrineLook
    {
        /// <summary>The default glow colour, also used by the rune ring.</summary>
        public static readonly Color Blue = new Color(0.25f, 0.62f, 1f);

        /// <summary>The gold glow colour.</summary>
        public static readonly Color Gold = new Color(1f, 0.72f, 0.25f);

        /// <summary>Restyled copies, shared by every piece wearing the same (glow) material.</summary>
        private static readonly Dictionary<(Material, Color), Material> s_done = new Dictionary<(Material, Color), Material>();

        /// <summary>The glow colour the active retint applies.</summary>
        private static Color s_glow = Blue;

        /// <summary>The shrine restyled in <see cref="Blue"/>.</summary>
        public static void Restyle(GameObject shrine) => Restyle(shrine, Blue);

        /// <summary>
        /// <paramref name="shrine"/> restyled with <paramref name="glow"/>: emission and the
        /// recoloured textures glow in it, particles and lights take it.
        /// </summary>
        public static void Restyle(GameObject shrine, Color glow)
        {
            // The material cache and GlowHue both read this static, so it must be set before any
            // material is restyled.
            s_glow = glow;
            foreach (var r in shrine.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers get a start colour instead of a material copy; the continue
                // keeps them out of the material pass.
                if (r is ParticleSystemRenderer)
                {
                    var ps = r.GetComponent<ParticleSystem>();
                    if (ps != null)
                    {
                        var m = ps.main;
                        // Particles pick a start colour between the glow and a colour halfway to
                        // white.
                        m.startColor = new ParticleSystem.MinMaxGradient(glow, Color.Lerp(glow, Color.white, 0.5f));
                    }
                    continue;
                }
                // The sharedMaterials getter hands back a copy of the array, so the edited array
                // has to be assigned back below.
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i] != null) mats[i] = Restyle(mats[i]);
                r.sharedMaterials = mats;
            }
            foreach (var l in shrine.GetComponentsInChildren<Light>(true)) l.color = glow;
        }

        /// <summary>
        /// A recoloured copy of a shrine material: its maps retinted, emission recoloured
        /// in the active <see cref="Restyle(GameObject,Color)"/>'s glow.
        /// </summary>
        private static Material Restyle(Material m)
        {
            // The key includes the glow, so one source material restyled in Blue and in Gold gives
            // two copies. Renderers that share a material share one copy, and its textures are
            // recoloured once.
            if (s_done.TryGetValue((m, s_glow), out var done)) return done;
            // The copy leaves the game's material, and any other prefab using it, unchanged.
            var copy = new Material(m) { name = m.name + "_cb_shrine" };
            string notes = "";
            if (copy.HasProperty("_MainTex") && copy.GetTexture("_MainTex") != null)
            {
                // Materials named for glow have their main map recoloured as a glow map.
                bool onGlow = m.name.ToLowerInvariant().Contains("glow");
                var dst = Recolor(copy.GetTexture("_MainTex"), onGlow);
                if (dst != null) copy.SetTexture("_MainTex", dst);
                notes += " main";
            }
            if (copy.HasProperty("_EmissionMap") && copy.GetTexture("_EmissionMap") != null)
            {
                var dst = Recolor(copy.GetTexture("_EmissionMap"), true);
                if (dst != null) copy.SetTexture("_EmissionMap", dst);
                notes += " emission-map";
            }
            if (copy.HasProperty("_EmissionColor"))
            {
                var e = copy.GetColor("_EmissionColor");
                // The brightest channel sets the new emission strength: (0.5, 0.2, 0.1) gives l =
                // 0.5 and an emission of glow × 0.6. Emission at or below 0.01 stays dark.
                float l = Mathf.Max(e.r, e.g, e.b);
                if (l > 0.01f)
                {
                    copy.SetColor("_EmissionColor", s_glow * l * 1.2f);
                    notes += " emission-color";
                }
            }
            Plugin.Log.LogInfo($"Soul Shrine material {m.name} ({m.shader.name}) restyled:{notes}");
            return s_done[(m, s_glow)] = copy;
        }

        /// <summary>The active glow's hue, which the recolours preserve.</summary>
        private static float GlowHue
        {
            get { Color.RGBToHSV(s_glow, out float h, out _, out _); return h; }
        }

        /// <summary>
        /// A recoloured copy of <paramref name="src"/>: glow maps take the glow's hue wherever
        /// they carry light; in other maps bright gold highlights take the glow's hue and
        /// everything else is cooled and darkened.
        /// </summary>
        private static Texture2D Recolor(Texture src, bool isGlowMap)
        {
            var tex = Evolution.Copy(src, 1024);
            // When the texture can't be copied, the caller keeps the original map.
            if (tex == null) return null;
            var px = tex.GetPixels();
            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i];
                Color.RGBToHSV(c, out float h, out float s, out float v);
                // Hue 0.09–0.18 is about 32°–65°: only saturated, near-full-brightness yellows to
                // oranges count as gold.
                bool goldHighlight = !isGlowMap && h > 0.09f && h < 0.18f && s > 0.55f && v > 0.85f;
                if (isGlowMap)
                {
                    // Pixels with value 0.05 or less stay as they are, so dark parts of a glow map
                    // stay unlit. Saturation is raised to at least 0.7.
                    if (v > 0.05f)
                        c = Color.HSVToRGB(GlowHue, Mathf.Max(s, 0.7f), v);
                }
                else if (goldHighlight)
                {
                    // Bright, saturated gold highlights take the glow's hue.
                    c = Color.HSVToRGB(GlowHue, 0.75f, v * 0.9f);
                }
                else
                {
                    float g = c.grayscale;
                    var cold = new Color(g * 0.95f, g * 0.97f, g * 1.06f);
                    // Grey 0.5 gives cold (0.475, 0.485, 0.53). The pixel moves 30% toward that,
                    // then everything, alpha included, is scaled by 0.6.
                    c = Color.Lerp(c, cold, 0.3f) * 0.6f;
                }
                // Alpha is restored because the scaling above also changed it.
                c.a = px[i].a;
                px[i] = c;
            }
            tex.SetPixels(px);
            // Apply(true) rebuilds the mip chain from the new pixels.
            tex.Apply(true);
            tex.name = src.name + "_cb_shrine";
            return tex;
        }

        /// <summary>One white glyph sprite per device (graph points, 0..1, y up), drawn as segments.</summary>
        private static Sprite[] s_runes;
        /// <summary>
        /// Each run of four floats is one segment (x1, y1, x2, y2). A trailing group shorter than
        /// four is ignored.
        /// </summary>
        private static readonly float[][] Glyphs =
        {
            new[] {.35f,.05f, .35f,.95f, .35f,.6f, .7f,.85f, .35f,.4f, .7f,.65f},
            new[] {.5f,.05f, .5f,.95f, .5f,.55f, .2f,.85f, .5f,.55f, .8f,.85f},
            new[] {.5f,.05f, .5f,.95f, .2f,.75f, .5f,.95f, .8f,.75f, .5f,.95f},
            new[] {.2f,.95f, .8f,.05f, .2f,.05f, .8f,.95f, .2f,.95f, .2f,.05f, .8f,.95f, .8f,.05f},
            new[] {.5f,.95f, .2f,.6f, .5f,.95f, .8f,.6f, .2f,.6f, .65f,.05f, .8f,.6f, .35f,.05f},
            new[] {.35f,.05f, .35f,.95f, .35f,.95f, .7f,.75f, .7f,.75f, .35f,.5f, .35f,.5f, .7f,.25f, .7f,.25f, .35f,.05f},
            new[] {.3f,.05f, .3f,.95f, .7f,.05f, .7f,.95f, .3f,.95f, .7f,.6f, .7f,.95f, .3f,.6f},
            new[] {.3f,.95f, .65f,.7f, .65f,.7f, .3f,.45f, .3f,.45f, .65f,.2f, .65f,.2f, .4f,.05f},
        };

        private static Sprite[] Runes()
        {
            // Built once and shared by every ring.
            if (s_runes != null) return s_runes;
            s_runes = new Sprite[Glyphs.Length];
            for (int g = 0; g < Glyphs.Length; g++)
            {
                var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var px = new Color[64 * 64];
                var seg = Glyphs[g];
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        var p = new Vector2((x + 0.5f) / 64f, (y + 0.5f) / 64f);
                        // 9 is larger than any distance in the unit square (at most √2), so the
                        // first segment always replaces it.
                        float d = 9f;
                        for (int s = 0; s + 3 < seg.Length; s += 4)
                            d = Mathf.Min(d, DistToSegment(p, new Vector2(seg[s], seg[s + 1]), new Vector2(seg[s + 2], seg[s + 3])));
                        // A bright line with a soft halo.
                        float core = Mathf.Clamp01(1f - (d - 0.035f) / 0.02f);
                        // Full alpha lies within 0.035 of a stroke and fades to 0 by 0.055. The
                        // halo reaches to 0.16 and is squared, so it peaks at 0.45² ≈ 0.2.
                        float halo = Mathf.Clamp01(1f - d / 0.16f) * 0.45f;
                        float a = Mathf.Max(core, halo * halo);
                        px[y * 64 + x] = new Color(1f, 1f, 1f, a);
                    }
                }
                tex.SetPixels(px);
                tex.Apply();
                // 64 pixels per unit makes each sprite one unit wide before the 0.32 scale below.
                s_runes[g] = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
            }
            return s_runes;
        }

        private static float DistToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // The 1e-6 floor keeps a zero-length segment from dividing by zero; the point is then
            // measured against a.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            return Vector2.Distance(p, a + ab * t);
        }

        /// <summary>A slowly turning ring of the device's runes above the core.</summary>
        public static RuneRing AddRuneRing(Transform shrine) => AddRuneRing(shrine, Blue, 1f);

        public static RuneRing AddRuneRing(Transform shrine, Color color, float size)
        {
            var host = new GameObject("cb_shrine_runes");
            host.transform.SetParent(shrine, false);
            host.transform.localPosition = Vector3.up * 1.1f * size;
            var ring = host.AddComponent<RuneRing>();
            ring.Color = color;

            var runes = Runes();
            for (int i = 0; i < 8; i++)
            {
                // Eight runes 45° apart, at radius 1.05 × size, 1.1 × size above the shrine.
                float a = i * Mathf.PI * 2f / 8f;
                var go = new GameObject("rune" + i);
                go.transform.SetParent(host.transform, false);
                go.transform.localPosition = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 1.05f * size;
                // Each rune faces along its radius.
                go.transform.localRotation = Quaternion.LookRotation(go.transform.localPosition.normalized);
                go.transform.localScale = Vector3.one * 0.32f;
                var sr = go.AddComponent<SpriteRenderer>();
                // With eight glyphs, each rune gets its own; the modulo wraps if the ring
                // outnumbers them.
                sr.sprite = runes[i % runes.Length];
                sr.color = color;
                ring.Runes.Add(sr);
            }
            return ring;
        }
    }

    /// <summary>A ring of runes, always turning; faster and brighter with its activity.</summary>
    public class RuneRing : MonoBehaviour
    {
        public float Activity;
        public readonly List<SpriteRenderer> Runes = new List<SpriteRenderer>();
        public Color Color = ShrineLook.Blue;

        private float m_t;

        private void Update()
        {
            m_t += Time.deltaTime;
            // Always turning; faster as the activity rises.
            transform.localRotation *= Quaternion.Euler(0f, Time.deltaTime * (8f + 30f * Activity), 0f);
            for (int i = 0; i < Runes.Count; i++)
            {
                var rune = Runes[i];
                if (rune == null) continue;
                // The pulse phase shifts 0.8 rad per rune, so a wave runs round the ring.
                float pulse = 0.5f + 0.5f * Mathf.Sin(m_t * 1.6f + i * 0.8f);
                var tint = Color.Lerp(Color, Color.Lerp(Color, Color.white, 0.6f), Activity * 0.6f);
                // Alpha pulses between 0.25 and 0.55, plus 0.4 × Activity, so at Activity 1 it
                // peaks at 0.95.
                tint.a = Mathf.Lerp(0.25f, 0.55f, pulse) + 0.4f * Activity;
                rune.color = tint;
                var p = rune.transform.localPosition;
                // The height is set, not added, so the ±0.06 bob can't drift over time.
                rune.transform.localPosition = new Vector3(p.x, Mathf.Sin(m_t * 1.2f + i) * 0.06f, p.z);
            }
        }
    }

    /// <summary>
    /// Activates and starts every particle system below this object when it starts.
    /// </summary>
    public class PlayParticles : MonoBehaviour
    {
        private void Start()
        {
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                ps.gameObject.SetActive(true);
                // Play(true) also starts the system's children.
                ps.Play(true);
            }
        }
    }
}
