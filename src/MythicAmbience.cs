/*
 * Drives the Mythic Realm's ambient effects from one per-frame Tick that takes the realm palette
 * and fans out to plant glow, falling particles, night sky, dusk mist, a passing spirit creature
 * and night chimes, each inside its own try block. Night01 turns the environment's day fraction
 * into a night weight and caches that fraction for Dusk01, so it must run before Mist. Each effect
 * builds its GameObject lazily the first time it is wanted and keeps it in a static field that
 * survives scene loads. After that the effect only repositions it, retunes rates and colours, or
 * stops emission. Textures and audio clips are generated procedurally from functions, and the
 * Additive and Tint helpers are shared by every glowing material.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Selnovia
{
    /// <summary>
    /// Ambient layer of the Mythic Realm: falling leaves/petals/snow near
    /// trees, the night glow of painted plants, shooting stars, mist around
    /// sunrise and sunset, a spirit animal walking past now and then, and
    /// soft chimes heard at night.
    /// </summary>
    public static class MythicAmbience
    {
        /// <summary>
        /// State of the single spirit creature currently in the world, created by Spawn and
        /// advanced each frame by UpdateSpirit until it has faded out.
        /// </summary>
        private class Spirit
        {
            public GameObject Go;
            public Animator Anim;
            public Vector3 Dir;
            /// <summary>
            /// Born is the Time.time of spawning, Alpha the current fade from 0 to 1, and Speed the
            /// walking pace in units per second along Dir.
            /// </summary>
            public float Born, Alpha, Speed;
            /// <summary>
            /// Every additive material swapped onto the model, retinted together each frame.
            /// </summary>
            public List<Material> Mats;
            /// <summary>
            /// Looping hum parented to the model; null when sounds were switched off at spawn.
            /// </summary>
            public AudioSource Hum;
            /// <summary>
            /// Never cleared once set, so a spirit that starts leaving always fades out and is
            /// destroyed.
            /// </summary>
            public bool Leaving;
        }

        // --- glow -------------------------------------------------------

        private static readonly int s_emCol = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Last emission strength posted to the plant materials; -1 matches no real target and
        /// forces the next NightGlow call to post again.
        /// </summary>
        private static float s_lastGlow = -1f;
        /// <summary>
        /// Ensures the glow summary is logged only once.
        /// </summary>
        private static bool s_glowLogged;
        /// <summary>
        /// Time.time after which NightGlow forgets s_lastGlow and posts again.
        /// </summary>
        private static float s_glowRefresh;

        // --- falling ----------------------------------------------------

        private static ParticleSystem s_fall;
        /// <summary>
        /// Season the falling material was last chosen for; when Season() returns something
        /// different, the material is swapped.
        /// </summary>
        private static string s_fallSeason = "";
        /// <summary>
        /// s_trees counts tree colliders near the camera, capped at 12, and is recounted once
        /// Time.time passes s_nextTreeCheck.
        /// </summary>
        private static float s_nextTreeCheck;
        private static int s_trees;
        private static Texture2D s_glowTex;

        // --- night -------------------------------------------------------

        private static GameObject s_sky;
        private static ParticleSystem s_stars;
        /// <summary>
        /// Day fraction cached by Night01 and read by Dusk01.
        /// </summary>
        private static float s_dayFrac;

        // --- spirits -----------------------------------------------------

        private static Spirit s_spirit;
        /// <summary>
        /// Time.time before which no spirit may appear; the first one can come no earlier than 60
        /// seconds in.
        /// </summary>
        private static float s_nextSpirit = 60f;

        /// <summary>
        /// Effect names already warned about, used by Warn.
        /// </summary>
        private static readonly HashSet<string> s_warned = new HashSet<string>();

        /// <summary>0 by day, 1 at night — a smooth ramp around sunset and
        /// sunrise so glows don't pop on a fixed clock time.</summary>
        private static float Night01()
        {
            // Without an environment manager the fraction defaults to 0.5, which yields full day
            // (0).
            float d = EnvMan.instance ? EnvMan.instance.GetDayFraction() : 0.5f;
            s_dayFrac = d;
            // ~0.25 is sunrise; ~0.75 is sunset. Ramp across a short arc.
            float t = Mathf.Sin((d - 0.25f) * Mathf.PI * 2f);
            // The sine is 0 at 0.25 and 0.75, +1 at noon and -1 at midnight. Scaled by 1.6 and
            // offset by 0.5, it clamps to 0 once the sine exceeds 0.3125 and to 1 below -0.3125.
            // Example: d = 0 gives 0.5 + 1.6 = 2.1 → 1; d = 0.5 gives -1.1 → 0; d = 0.25 gives
            // 0.5. The ramp spans about 0.05 of a day on each side of sunrise and sunset.
            return Mathf.Clamp01(0.5f - t * 1.6f);
        }

        /// <summary>Pearlescent mist around sunrise and sunset: 1 at each,
        /// fading out over 0.05 of a day either side.</summary>
        private static float Dusk01()
        {
            // Uses the fraction Night01 cached, so it is only current when Night01 ran earlier in
            // the same Tick.
            float d = s_dayFrac;
            float dist = Mathf.Min(Mathf.Abs(d - 0.255f), Mathf.Abs(d - 0.745f));
            // Linear fall-off from the closer of the two peaks at 0.255 and 0.745. For example, d
            // = 0.28 is 0.025 away, giving 1 - 0.025 / 0.05 = 0.5. Anything 0.05 or more away
            // gives 0.
            return Mathf.Clamp01(1f - dist / 0.05f);
        }

        /// <summary>The current season from the Seasonality mod when it is
        /// installed; "Summer" otherwise.</summary>
        private static string Season()
        {
            try
            {
                // Looks up a SeasonTime type in an assembly named Seasonality by reflection, so
                // there is no compile-time dependency. A missing type or method, or a null result,
                // falls through to "Summer".
                return Type.GetType("Seasonality.SeasonTime, Seasonality")
                           ?.GetMethod("GetCurrentSeason")
                           ?.Invoke(null, null)
                           ?.ToString() ?? "Summer";
            }
            catch
            {
                // An exception from reflection or from the invoked method is treated the same as
                // the type being absent.
                return "Summer";
            }
        }

        /// <summary>
        /// Resolved on the first Additive call and reused for every later material.
        /// </summary>
        private static Shader s_addShader;

        /// <summary>An additive-blend ("light on dark" — the only blend that
        /// ever looks like light rather than mud) material.</summary>
        internal static Material Additive(Texture tex, string name)
        {
            // Tries the shaders in order until one is found. The later entries may not be
            // additive, and Tint handles that case.
            if (!s_addShader)
                s_addShader = Shader.Find("Legacy Shaders/Particles/Additive")
                              ?? Shader.Find("Particles/Additive")
                              ?? Shader.Find("Particles/Standard Unlit")
                              ?? Shader.Find("Sprites/Default");
            var m = new Material(s_addShader) { name = name, mainTexture = tex };
            // Where the shader exposes blend factors, sets source to SrcAlpha and destination to
            // One (Unity BlendMode values 5 and 1), so each texel's light is added to what lies
            // behind it.
            if (m.HasProperty("_SrcBlend")) { m.SetFloat("_SrcBlend", 5f); m.SetFloat("_DstBlend", 1f); }
            // Turns depth writing off so overlapping glows do not hide each other.
            if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
            if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 4f);
            // 3100 comes after the default Transparent queue of 3000, so these draw on top of
            // ordinary transparent geometry.
            m.renderQueue = 3100;
            if (!s_addLogged)
            {
                s_addLogged = true;
                // Records which shader in the fallback chain was found, once.
                Plugin.Log.LogInfo("mythic: glow shader '" + s_addShader.name + "'");
            }
            // Starts the material at white so it is visible until a caller retints it.
            Tint(m, new Color(1, 1, 1, 1));
            return m;
        }
        private static bool s_addLogged;

        /// <summary>Set an additive glow tint. On a shader that isn't
        /// additive, the colour is normalised and its brightness carried in
        /// the alpha instead.</summary>
        internal static void Tint(Material m, Color c)
        {
            // Null materials are ignored, so callers need not check.
            if (m == null) return;
            // A shader counts as additive if its name contains "Additive" or it has a _SrcBlend
            // property.
            if (!(m.shader != null && (m.shader.name.Contains("Additive") || m.HasProperty("_SrcBlend"))))
            {
                float h = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                // On a non-additive shader, the hue is scaled up to full brightness and the
                // brightness is doubled, clamped and carried in alpha. Example: (0.4, 0.2, 0.1)
                // has peak 0.4 and becomes (1, 0.5, 0.25, 0.8). Near-black becomes fully
                // transparent.
                c = h > 0.0001f ? new Color(c.r / h, c.g / h, c.b / h, Mathf.Clamp01(h * 2f)) : new Color(0, 0, 0, 0);
            }
            // Writes every tint property name the shader has, so the same call works on each
            // fallback shader.
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        }

        /// <summary>A texture from a pure function of (u, v).</summary>
        private static Texture2D Tex(int w, int h, Func<float, float, Color> f, string name)
        {
            // RGBA32 with mipmaps, clamped so edge pixels do not wrap onto the opposite side.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = name, wrapMode = TextureWrapMode.Clamp };
            var px = new Color[w * h];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                px[y * w + x] = f((x + 0.5f) / w, (y + 0.5f) / h);
            // Apply(true) uploads the pixels and regenerates the mip chain.
            t.SetPixels(px); t.Apply(true);
            return t;
        }

        /// <summary>Brings the emission of painted plant materials up with
        /// the night; re-applied every few seconds so materials created
        /// since pick it up too.</summary>
        private static void NightGlow(float night)
        {
            // The glow target is night × 0.22 × strength, with strength remapped from 0–1 onto
            // 0.4–1. With strength 0.5 at full night that is 0.22 × 0.7 = 0.154. A missing
            // strength entry counts as 1, and a disabled option or realm drives the target to 0.
            float want = Opt(Plugin.MythicNightGlow)
                ? night * 0.22f * Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(Plugin.MythicStrength?.Value ?? 1f))
                : 0f;
            if (Time.time > s_glowRefresh)
            {
                // Every 5 seconds the cache is forgotten, so the check below lets the next post
                // through.
                s_glowRefresh = Time.time + 5f;
                s_lastGlow = -1f; // re-posts onto renderers created since
            }
            // Skips walking the materials while the target differs by less than 0.004 from what
            // was last posted.
            if (Mathf.Abs(want - s_lastGlow) < 0.004f)
                return;
            s_lastGlow = want;
            int glowing = 0, without = 0;
            // Walks the painted plant materials MythicFoliage reports, each paired with its hue in
            // degrees.
            foreach (var (m, hue) in MythicFoliage.Painted())
            {
                if (m == null) continue;
                // Materials without an emission colour are counted and left alone.
                if (!m.HasProperty(s_emCol)) { without++; continue; }
                glowing++;
                // hues under 60° get no glow
                Color c = hue < 60f ? Color.black : Color.HSVToRGB(hue / 360f, 0.7f, 1f) * want;
                // At want = 0 this writes black, which turns the glow off without disabling the
                // keyword.
                m.SetColor(s_emCol, c);
                // The emission keyword is only enabled while there is some glow to show.
                if (want > 0f) m.EnableKeyword("_EMISSION");
            }
            // Logs the counts once, and only when the glow is clearly visible (above 0.05).
            if (want > 0.05f && !s_glowLogged)
            {
                s_glowLogged = true;
                Plugin.Log.LogInfo("mythic glow: " + glowing + " plant material(s) glowing, "
                                   + without + " without a glow setting");
            }
        }

        /// <summary>Each effect's knob, ANDed with the whole realm being on —
        /// flipping the master off shuts them all without disabling the
        /// effects that were chosen.</summary>
        private static bool Opt(BepInEx.Configuration.ConfigEntry<bool> e)
            => MythicRealm.On && (e == null || e.Value);

        // --- falling ------------------------------------------------------
        //
        // Near trees. Which kind (leaves / petals / snow / seeds) is decided
        // by the current season each moment, so it already tracks change.

        /// <summary>A leaf: a tall narrow ellipse with a darker midrib.</summary>
        private static Texture2D LeafTex() => Tex(32, 32, (u, v) =>
        {
            // Maps u and v onto -1..1 around the centre.
            float cx = u * 2f - 1f, cy = v * 2f - 1f;
            float r = cx * cx / 0.25f + cy * cy / 0.9f; // tall narrow ellipse
            // A thin stripe down the middle is darkened to 0.75 so it reads as a midrib.
            float band = Mathf.Abs(cx) < 0.05f ? 0.75f : 1f;
            // Alpha rises from 0 at the ellipse boundary to 1 a quarter of the way inside, giving
            // a soft edge. Outside the ellipse, r > 1 clamps alpha to 0.
            return new Color(band, band, band, Mathf.Clamp01((1f - r) * 4f));
        }, "cb_mythic_leaf");

        /// <summary>
        /// Keeps a leaf, petal, snow or seed emitter above the camera, running only while shown and
        /// while trees are nearby. The at parameter is the camera position.
        /// </summary>
        private static void Falling(Vector3 at, bool show, MythicRealm.Palette pal)
        {
            if (!s_fall)
            {
                // Nothing is built until the effect is first wanted.
                if (!show) return;
                var go = new GameObject("CB_MythicFalling");
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_fall = go.AddComponent<ParticleSystem>();
                // Stops the new system so it starts empty and plays only when Play is called
                // below.
                s_fall.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var m = s_fall.main;
                m.loop = true; m.playOnAwake = false;
                // World simulation leaves particles where they fell when the emitter follows the
                // camera.
                m.simulationSpace = ParticleSystemSimulationSpace.World;
                m.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                m.maxParticles = 300;
                // No start speed; all motion comes from the per-season velocity set below, plus
                // noise.
                m.startSpeed = 0f; m.startLifetime = new ParticleSystem.MinMaxCurve(7f, 11f);
                m.startRotation3D = false;
                m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                var shape = s_fall.shape;
                shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Circle;
                // A horizontal ring of radius 16 with thickness 0.55 emits from about 7.2 to 16
                // units out, so particles spawn around the viewer rather than on top of them.
                shape.radius = 16f; shape.radiusThickness = 0.55f;
                shape.rotation = new Vector3(90f, 0f, 0f);
                var noise = s_fall.noise;
                noise.enabled = true; noise.frequency = 0.5f;
                noise.strength = 0.6f; noise.scrollSpeed = 0.3f;
                var rot = s_fall.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-2f, 2f);
                var col = s_fall.colorOverLifetime;
                col.enabled = true;
                var g = new Gradient();
                // Fades each particle in over its first 10% of life and out over its last 20%.
                g.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f) });
                col.color = g;
                var r = go.GetComponent<ParticleSystemRenderer>();
                r.renderMode = ParticleSystemRenderMode.Billboard;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Caps particle size at 0.015 of the viewport so particles close to the camera do
                // not fill the view.
                r.maxParticleSize = 0.015f;
                // Initial leaf material; it is replaced on the first pass through the season check
                // below.
                r.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { mainTexture = LeafTex(), name = "cb_mythic_leaf" };
            }

            if (Time.time > s_nextTreeCheck)
            {
                // Trees are recounted at most every 4 seconds rather than every frame.
                s_nextTreeCheck = Time.time + 4f;
                s_trees = 0;
                // Only colliders on the Default and static_solid layers within 22 units are
                // checked.
                var hits = UnityEngine.Physics.OverlapSphere(at, 22f, LayerMask.GetMask("Default", "static_solid"));
                foreach (var col in hits)
                {
                    // Any collider with a TreeBase parent counts, so one tree with several
                    // colliders can count more than once; counting stops at 12.
                    if (col.GetComponentInParent<TreeBase>())
                        if (++s_trees >= 12) break;
                }
            }
            // With the effect off or no trees around, emission stops but live particles finish
            // falling.
            if (!show || s_trees <= 0) { if (s_fall.isEmitting) s_fall.Stop(true, ParticleSystemStopBehavior.StopEmitting); return; }
            // The emitter hangs 9 units above the camera.
            s_fall.transform.position = at + Vector3.up * 9f;
            MythicLights.Wrap(s_fall, at, 17f, 17f, false);
            string season = Season();
            var main = s_fall.main;
            var vel = s_fall.velocityOverLifetime;
            vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World;
            var em = s_fall.emission;
            var rend = s_fall.GetComponent<ParticleSystemRenderer>();
            // The emission rate runs from 2 to 9 per second with tree count. With 6 trees it is
            // 5.5; Fall then multiplies it to 6.6 and Summer to 3.3.
            float rate = Mathf.Lerp(2f, 9f, s_trees / 12f);
            // The material is rebuilt only when the season changes, not every frame.
            if (season != s_fallSeason)
            {
                s_fallSeason = season;
                // Summer motes and winter snow use the additive glow dot, while spring and fall
                // use the alpha-blended leaf.
                bool glowy = season == "Summer" || season == "Winter";
                Texture glow = glowy ? GlowTex() : LeafTex();
                rend.sharedMaterial = glowy
                    ? Additive(glow, "cb_mythic_seed")
                    : new Material(Shader.Find("Sprites/Default")) { mainTexture = glow, name = "cb_mythic_leaf" };
            }

            switch (season)
            {
                case "Spring":
                    main.startColor = new ParticleSystem.MinMaxGradient(
                        new Color(0.95f, 0.75f, 1.0f), new Color(1f, 0.6f, 0.85f));
                    main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
                    vel.y = new ParticleSystem.MinMaxCurve(-0.8f, -0.5f);
                    break;
                case "Fall":
                    main.startColor = Leaves();
                    main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.18f);
                    vel.y = new ParticleSystem.MinMaxCurve(-1.1f, -0.7f); rate *= 1.2f;
                    break;
                case "Winter":
                    // Channels above 1 make the additive snow over-bright.
                    main.startColor = new ParticleSystem.MinMaxGradient(
                        new Color(1.2f, 1.3f, 1.6f), new Color(1f, 0.9f, 1.5f));
                    main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
                    vel.y = new ParticleSystem.MinMaxCurve(-0.4f, -0.2f);
                    break;
                // Any season name not matched above, Summer included, takes the palette's mote
                // colours.
                default: // Summer
                    main.startColor = new ParticleSystem.MinMaxGradient(pal.MoteA, pal.MoteB);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.1f);
                    vel.y = new ParticleSystem.MinMaxCurve(-0.25f, -0.1f); rate *= 0.6f;
                    break;
            }
            // Small horizontal drift in either direction, the same in every season.
            vel.x = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
            em.rateOverTime = rate;
            // Restarts the system after an earlier Stop.
            if (!s_fall.isPlaying) s_fall.Play();
        }

        /// <summary>
        /// A random pick from a fixed-mode gradient gives one of the four key colours unblended,
        /// never a mix between them. Each colour is chosen in proportion to the span of gradient
        /// time it covers.
        /// </summary>
        private static ParticleSystem.MinMaxGradient Leaves()
        {
            var g = new Gradient { mode = GradientMode.Fixed };
            g.SetKeys(
                new[] { new GradientColorKey(new Color(1, 0.55f, 0.15f), 0.35f),
                        new GradientColorKey(new Color(0.85f, 0.22f, 0.12f), 0.65f),
                        new GradientColorKey(new Color(1, 0.75f, 0.25f), 0.88f),
                        new GradientColorKey(new Color(0.7f, 0.35f, 0.9f), 1f) },
                new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) });
            return new ParticleSystem.MinMaxGradient(g) { mode = ParticleSystemGradientMode.RandomColor };
        }

        /// <summary>A soft round glow, built once and shared.</summary>
        private static Texture2D GlowTex()
            => s_glowTex ??= Tex(32, 32, (u, v) =>
            {
                // soft round glow — a hot core and a faint halo
                float cx = u * 2f - 1f, cy = v * 2f - 1f;
                // r2 is the squared distance from the centre; it equals 1 on the inscribed circle.
                float r2 = cx * cx + cy * cy;
                // A sharp core: by r2 = 0.1 it has already fallen to e^-3 ≈ 0.05.
                float core = Mathf.Exp(-r2 * 30f);
                // A wider, faint halo, 0.3 at the centre.
                float halo = 0.3f * Mathf.Exp(-r2 * 5f);
                // At the centre, core + halo = 1.3 clamps to 1. The last factor ramps alpha down
                // between r2 = 2/3 and r2 = 1 and holds it at 0 beyond, so the corners are empty.
                return new Color(1, 1, 1, Mathf.Clamp01(core + halo) * Mathf.Clamp01((1 - r2) * 3f));
            }, "cb_mythic_glow2");

        // --- night sky ----------------------------------------------------

        private static readonly List<(Transform Tr, Material Mat, float Phase)> s_ribbons
            = new List<(Transform, Material, float)>();

        /// <summary>Soft vertical curtains: noise-varied bands fading out
        /// towards the top, bottom and sides.</summary>
        private static Texture2D AuroraTex() => Tex(256, 128, (u, v) =>
        {
            // Alternate bright/fainter vertical ribbons, varied by noise.
            float bands = 0.78f + 0.14f * Mathf.Sin(u * 71f + Mathf.Sin(u * 13f) * 3f)
                          + 0.08f * Mathf.Sin(u * 197f + 1.3f);
            // Bands are scaled by 0.6–1 from low-frequency Perlin noise across u.
            bands = Mathf.Clamp01(bands) * (0.6f + 0.4f * Mathf.PerlinNoise(u * 5f, 0.5f));
            // Fades in over the bottom fifth of the texture.
            float fadeIn = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(v * 5f));
            // Fades out towards the top, with an extra smooth step over the top quarter.
            float fadeOut = Mathf.Pow(1f - v, 1.8f) * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - v) * 4f));
            float ed = Mathf.Min(u, 1f - u);
            // Side fade reaches full strength 1/3.2 of the width in from each edge.
            float edge = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(ed * 3.2f));
            return new Color(1, 1, 1, Mathf.Clamp01(bands * fadeIn * fadeOut * edge));
        }, "cb_mythic_aurora");

        /// <summary>
        /// Builds the night-sky root holding the shooting stars and shows or hides it each frame.
        /// It is placed relative to cam, so the sky travels with the camera.
        /// </summary>
        private static void Sky(Vector3 cam, bool show, float night, MythicRealm.Palette pal)
        {
            if (!s_sky)
            {
                if (!show) return;
                s_sky = new GameObject("CB_MythicSky");
                UnityEngine.Object.DontDestroyOnLoad(s_sky);

                const int n = 0; // vertical curtains (none at present)
                var auroraTex = n > 0 ? AuroraTex() : null;
                for (int i = 0; i < n; i++)
                {
                    var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    UnityEngine.Object.Destroy(q.GetComponent<Collider>());
                    q.name = "Aurora" + i;
                    q.transform.SetParent(s_sky.transform, false);
                    var rn = q.GetComponent<MeshRenderer>();
                    rn.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    rn.receiveShadows = false;
                    var m = Additive(auroraTex, "cb_mythic_aurora");
                    rn.sharedMaterial = m;
                    // Each ribbon stores a phase 1.7 apart so the ribbons move out of step.
                    s_ribbons.Add((q.transform, m, i * 1.7f));
                }

                var go = new GameObject("ShootingStars");
                go.transform.SetParent(s_sky.transform, false);
                s_stars = go.AddComponent<ParticleSystem>();
                s_stars.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = s_stars.main;
                main.loop = true; main.playOnAwake = false;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
                main.startSpeed = 0f; // immediately visible; motion is from velocity
                main.startSize = new ParticleSystem.MinMaxCurve(1.5f, 2.5f);
                // At most four stars are alive at once.
                main.maxParticles = 4;
                // A fixed broad patch above; stars drift down across it.
                var shape = s_stars.shape;
                shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Box;
                // A 600 by 600 box placed 320 units above the camera (below) spawns each star
                // somewhere across the sky.
                shape.scale = new Vector3(600f, 1f, 600f);
                var vel = s_stars.velocityOverLifetime;
                vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World;
                // Horizontal speeds up to 160 in any direction, against a downward 15–35, give
                // long shallow streaks.
                vel.x = new ParticleSystem.MinMaxCurve(-160f, 160f);
                vel.z = new ParticleSystem.MinMaxCurve(-160f, 160f);
                vel.y = new ParticleSystem.MinMaxCurve(-35f, -15f); // down across the sky
                // Trail off each head makes them read as bright falling stars.
                var trails = s_stars.trails;
                // Every particle trails for 0.25 s, tapering from full width at the head to zero.
                trails.enabled = true; trails.ratio = 1f;
                trails.lifetime = new ParticleSystem.MinMaxCurve(0.25f);
                trails.dieWithParticles = true;
                trails.widthOverTrail = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 1f), new Keyframe(1f, 0f)));
                var rend = go.GetComponent<ParticleSystemRenderer>();
                rend.sharedMaterial = Additive(GlowTex(), "cb_mythic_star");
                // The trail reuses the head's additive glow material.
                rend.trailMaterial = rend.sharedMaterial;
            }
            // The sky needs the sky option and night above 0.05, which is just inside the dusk
            // ramp.
            bool visible = show && Opt(Plugin.MythicSky) && night > 0.05f;
            // Deactivating the root hides the stars and any ribbons together, including stars
            // already in flight.
            s_sky.SetActive(visible);
            if (!visible)
                return;
            float t = Time.time;
            for (int i = 0; i < s_ribbons.Count; i++)
            {
                var (tr, mat, ph) = s_ribbons[i];
                // Ribbons sit 60° apart starting at 25°, swaying ±8° slowly.
                float angle = 25f + i * 60f + Mathf.Sin(t * 0.02f + ph) * 8f;
                Vector3 d = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                // Each ribbon is held 380 units out and 300–360 units up from the camera.
                tr.position = cam + d * 380f + Vector3.up * (330f + 30f * Mathf.Sin(t * 0.05f + ph));
                tr.rotation = Quaternion.LookRotation(d, Vector3.up)
                              * Quaternion.Euler(-28f + 6f * Mathf.Sin(t * 0.07f + ph), 0f, 5f * Mathf.Sin(t * 0.09f + ph));
                tr.localScale = new Vector3(520f, 190f + 40f * Mathf.Sin(t * 0.11f + ph), 1f);
                Color.RGBToHSV(i % 2 == 0 ? pal.MoteA : pal.MoteB, out float a, out _, out _);
                Color.RGBToHSV(new Color(0.2f, 1f, 0.55f), out float g, out _, out _);
                // The hue is the palette mote hue pulled 30–50% of the way towards a green along
                // the shorter arc. Brightness is 0.1 × night with a 0.75–1 flicker.
                var col = Color.HSVToRGB(Mathf.Repeat(Mathf.LerpAngle(a * 360f, g * 360f, 0.3f + 0.2f * Mathf.Sin(t * 0.13f + ph)) / 360f, 1f),
                    0.6f, 1f) * (0.1f * night * (0.75f + 0.25f * Mathf.Sin(t * 0.2f + ph * 2f)));
                col.a = 0.5f;
                Tint(mat, col);
                mat.mainTextureOffset = new Vector2(0.03f * Mathf.Sin(t * 0.05f + ph), 0f);
            }
            s_stars.transform.position = cam + Vector3.up * 320f;
            var em = s_stars.emission;
            // At full night, 0.09 per second is roughly one star every 11 seconds.
            em.rateOverTime = 0.09f * night;
            var sm = s_stars.main;
            // Stars pick between an over-bright white, with channels above 1, and the palette's
            // second mote colour.
            sm.startColor = new ParticleSystem.MinMaxGradient(new Color(1.4f, 1.3f, 1.6f), pal.MoteB);
            if (!s_stars.isPlaying) s_stars.Play();
        }

        // --- mist -----------------------------------------------------------
        //
        // A broad, low, pearlescent *additive* mist (not a dark grey smoke
        // screen) pinned around the player, thickening around sunrise and
        // sunset along the Dusk01() curve.
        private static ParticleSystem s_mist;

        /// <summary>
        /// Keeps a low additive mist box centred on the player's feet, emitting only near sunrise
        /// and sunset.
        /// </summary>
        private static void Mist(Vector3 feet, bool show, MythicRealm.Palette pal)
        {
            float dusk = Dusk01();
            // Mist needs Dusk01 above 0.02, which means within 0.049 of a day of either peak.
            bool on = show && Opt(Plugin.MythicMist) && dusk > 0.02f;
            if (!s_mist)
            {
                if (!on) return;
                var go = new GameObject("CB_MythicMist");
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_mist = go.AddComponent<ParticleSystem>();
                s_mist.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var m = s_mist.main;
                m.loop = true; m.playOnAwake = false;
                m.simulationSpace = ParticleSystemSimulationSpace.World;
                m.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                // Particles live 10–16 s; at the peak rate of 4 per second, about 52 are alive at
                // once, within the 120 cap.
                m.maxParticles = 120;
                m.startSpeed = 0f; m.startLifetime = new ParticleSystem.MinMaxCurve(10f, 16f);
                m.startSize = new ParticleSystem.MinMaxCurve(6f, 11f);
                var s = s_mist.shape;
                // bounded around the player, and moved with them below.
                s.enabled = true; s.shapeType = ParticleSystemShapeType.Box;
                // Spawns in a box 60 by 60 and 1.2 high.
                s.scale = new Vector3(60f, 1.2f, 60f);
                var noise = s_mist.noise;
                noise.enabled = true; noise.frequency = 0.08f; noise.strength = 0.4f;
                var col = s_mist.colorOverLifetime;
                col.enabled = true;
                var g = new Gradient();
                g.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.06f, 0.3f), new GradientAlphaKey(0.06f, 0.7f), new GradientAlphaKey(0f, 1f) });
                col.color = g;
                var r = go.GetComponent<ParticleSystemRenderer>();
                r.sharedMaterial = Additive(GlowTex(), "cb_mythic_mist");
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Lets puffs grow to twice the viewport size so those near the camera are not
                // shrunk.
                r.maxParticleSize = 2f;
            }
            if (!on)
            {
                // Stops emitting but lets live puffs fade out on their own.
                if (s_mist.isEmitting) s_mist.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                return;
            }
            float gy = feet.y;
            // Keeps the feet height when the ground height cannot be read.
            if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(feet, out var h)) gy = h;
            Transform t = s_mist.transform;
            t.position = new Vector3(feet.x, gy + 0.4f, feet.z); // ground pocket, centred on the player
            MythicLights.Wrap(s_mist, feet, 30f, 30f, false);
            var em = s_mist.emission;
            // The rate follows the dusk curve, peaking at 4 per second.
            em.rateOverTime = 4f * dusk;
            var main = s_mist.main;
            // Colours are the palette motes pulled 60% towards white and then halved.
            main.startColor = new ParticleSystem.MinMaxGradient(
                Color.Lerp(pal.MoteA, Color.white, 0.6f) * 0.5f,
                Color.Lerp(pal.MoteB, Color.white, 0.6f) * 0.5f);
            if (!s_mist.isPlaying) s_mist.Play();
        }

        // --- the night's creatures ---------------------------------------
        //
        // A spirit that harms nothing and doesn't notice you: the visual
        // model of a deer (or a wolf, always in the mountains) with every
        // script switched off, its colliders and particles removed, and
        // its materials swapped for additive glow. One at a time, it walks
        // across your view at a distance and fades out again.

        private static void Spirits(Vector3 feet, bool show, float night, MythicRealm.Palette pal)
        {
            // While a spirit exists it is only updated, so no second one can spawn.
            if (s_spirit != null)
            {
                UpdateSpirit(feet, show);
                return;
            }
            // Spawning needs the option on, the timer elapsed and night of at least 0.35.
            if (!show || !Opt(Plugin.MythicSpirits) || Time.time < s_nextSpirit || night < 0.35f)
                return;
            // The next attempt is scheduled before the biome and spawn checks, so a rejected or
            // failed attempt still waits 150–330 s.
            s_nextSpirit = Time.time + UnityEngine.Random.Range(150f, 330f);
            // Without a world generator the biome is taken to be Meadows.
            Heightmap.Biome biome = WorldGenerator.instance != null
                ? WorldGenerator.instance.GetBiome(feet)
                : Heightmap.Biome.Meadows;
            const Heightmap.Biome allowed = Heightmap.Biome.Meadows | Heightmap.Biome.Mountain
                | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands;
            // Biome is a flag enum; any bit shared with the allowed set lets a spirit appear.
            if ((biome & allowed) == 0) return;
            // Mountains always give a wolf; elsewhere there is a 30% chance of a wolf and
            // otherwise a deer.
            string prefab = biome == Heightmap.Biome.Mountain || UnityEngine.Random.value < 0.3f ? "Wolf" : "Deer";
            try
            {
                Spawn(prefab, feet, pal);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("mythic spirit: " + e.Message);
                // Drops any spirit reference left after a failure.
                s_spirit = null;
            }
        }

        private static void Spawn(string prefab, Vector3 feet, MythicRealm.Palette pal)
        {
            GameObject source = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character ch = source ? source.GetComponent<Character>() : null;
            // The prefab must have a Character with a visual object, or nothing spawns and the
            // timer simply runs again.
            if (!ch || !ch.m_visual) return;

            // ahead of the camera and off to one side, walking across the view
            Vector3 fwd = Camera.main ? Camera.main.transform.forward : Vector3.forward;
            // The camera's forward direction is flattened onto the ground plane.
            fwd.y = 0f;
            fwd.Normalize();
            // Up × forward gives the camera's right on the ground plane.
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            // Starts 35–50 units ahead and 25 units to the left, facing right, so the spirit walks
            // across the view from left to right.
            Vector3 pos = feet + fwd * UnityEngine.Random.Range(35f, 50f) - side * 25f;
            // No spawn happens where the ground height cannot be read.
            if (!ZoneSystem.instance || !ZoneSystem.instance.GetGroundHeight(pos, out float gy)) return;
            pos.y = gy;

            // Only the visual object is copied, not the creature itself.
            var go = UnityEngine.Object.Instantiate(ch.m_visual, pos, Quaternion.LookRotation(side));
            go.name = "CB_Spirit" + prefab;
            // All scripts, inactive ones included, are disabled so the copy does nothing but
            // render.
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                mb.enabled = false;
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(c);
            // Particle effects on the model are hidden.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                ps.gameObject.SetActive(false);

            var mats = new List<Material>();
            Color tint = Color.Lerp(pal.MoteA, pal.MoteB, 0.5f);
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                Material[] shared = r.sharedMaterials;
                for (int i = 0; i < shared.Length; i++)
                {
                    // Each material slot gets a fresh additive material that keeps the original
                    // main texture where there is one.
                    var m = Additive(shared[i] != null && shared[i].HasProperty("_MainTex") ? shared[i].mainTexture : null, "cb_spirit");
                    Tint(m, tint * 0f); // starts unseen; UpdateSpirit fades it in
                    shared[i] = m;
                    mats.Add(m);
                }
                // The sharedMaterials getter returns a copy, so the edited array must be assigned
                // back.
                r.sharedMaterials = shared;
            }

            var anim = go.GetComponentInChildren<Animator>();
            if (anim)
            {
                // Enabled and set to animate even off screen, so the walk plays at a distance.
                anim.enabled = true;
                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            s_spirit = new Spirit
            {
                Go = go, Anim = anim, Dir = side, Born = Time.time, Mats = mats,
                Speed = prefab == "Wolf" ? 2.2f : 1.6f, Alpha = 0f
            };
            // Null when sounds are off.
            s_spirit.Hum = Sounds.Hum(go.transform);
            Plugin.Log.LogInfo("mythic spirit: a spirit " + prefab.ToLowerInvariant() + " walks past");
        }

        private static void UpdateSpirit(Vector3 feet, bool show)
        {
            Spirit s = s_spirit;
            // If the model was destroyed elsewhere, the state is dropped.
            if (!s.Go)
            {
                s_spirit = null;
                return;
            }
            float age = Time.time - s.Born;
            float dist = Vector3.Distance(s.Go.transform.position, feet);
            // The spirit starts leaving when effects are hidden, after 45 s, or when the player is
            // closer than 14 or farther than 90 units.
            if (!show || age > 45f || dist < 14f || dist > 90f)
                s.Leaving = true;
            // Fades in at 0.4 per second (2.5 s to full) and out twice as fast (1.25 s).
            s.Alpha = Mathf.MoveTowards(s.Alpha, s.Leaving ? 0f : 1f, Time.deltaTime * (s.Leaving ? 0.8f : 0.4f));
            if (s.Leaving && s.Alpha <= 0f)
            {
                UnityEngine.Object.Destroy(s.Go);
                s_spirit = null;
                return;
            }
            // Moves along Dir at Speed; a wolf at 2.2 covers 99 units in its 45 s.
            Vector3 pos = s.Go.transform.position + s.Dir * s.Speed * Time.deltaTime;
            if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(pos, out float gy))
                pos.y = Mathf.Lerp(pos.y, gy, 0.2f);
            s.Go.transform.position = pos;
            if (s.Anim)
            {
                // Feeds forward_speed to the animator so the walk cycle plays while the transform
                // is moved by hand.
                s.Anim.SetFloat("forward_speed", s.Speed);
                s.Anim.SetFloat("sideway_speed", 0f);
            }
            float pulse = 0.85f + 0.15f * Mathf.Sin(Time.time * 2.3f);
            // The colour is GlowOf scaled by 0.32 × alpha × pulse, where pulse swings between 0.7
            // and 1.0 about every 2.7 s.
            Color c = (s.Mats.Count > 0 ? GlowOf() : Color.white) * (0.32f * s.Alpha * pulse);
            foreach (var m in s.Mats)
                Tint(m, c);
            if (s.Hum)
                s.Hum.volume = 0.25f * s.Alpha * Sounds.Volume;
        }

        /// <summary>
        /// Channels above 1 make the spirit over-bright on the additive material.
        /// </summary>
        private static Color GlowOf() => new Color(0.7f, 0.9f, 1.2f);

        // --- driver ---------------------------------------------------------

        internal static void Tick(MythicRealm.Palette pal)
        {
            // Runs every effect once per call. A null palette turns the glow off and skips
            // everything else.
            Player player = Player.m_localPlayer;
            // Effects show only with the realm on, a local player who is outdoors, and a palette.
            bool show = MythicRealm.On && player != null && !player.InInterior() && pal != null;
            // Night01 runs first because it caches the day fraction that Mist's Dusk01 reads.
            float night = Night01();
            // Glow is driven with 0 when effects are hidden, so plants lose their glow indoors or
            // with the realm off.
            try { NightGlow(show ? night : 0f); }
            catch (Exception e) { Warn("glow", e); }
            // Without a palette nothing below runs, and any emitters already built keep their last
            // state.
            if (pal == null) return;

            Camera camera = Utils.GetMainCamera();
            // Falls back from the camera to the player, then to the origin.
            Vector3 cam = camera ? camera.transform.position
                : player ? player.transform.position : Vector3.zero;
            Vector3 feet = player ? player.transform.position : cam;

            // Each effect has its own try block so one throwing does not stop the rest.
            try { Falling(cam, show && Opt(Plugin.MythicFalling), pal); }
            catch (Exception e) { Warn("falling", e); }
            try { Sky(cam, show, night, pal); }
            catch (Exception e) { Warn("sky", e); }
            try { Mist(feet, show, pal); }
            catch (Exception e) { Warn("mist", e); }
            try { Spirits(feet, show, night, pal); }
            catch (Exception e) { Warn("spirit", e); }
            try { Sounds.Tick(feet, show, night); }
            catch (Exception e) { Warn("sound", e); }
        }

        /// <summary>Logs each effect's failure once.</summary>
        private static void Warn(string what, Exception e)
        {
            // HashSet.Add returns false for a repeat, so each effect name warns only once.
            if (s_warned.Add(what))
                Plugin.Log.LogWarning("mythic " + what + ": " + e.Message);
        }

        // --- sound ------------------------------------------------------------
        //
        // Synthesised at runtime: a few bell-like chimes heard at night some
        // way off, and a soft hum that follows a spirit.
        private static class Sounds
        {
            /// <summary>
            /// Sample rate shared by every generated clip.
            /// </summary>
            private const int Rate = 44100;

            private static AudioClip[] s_chimes;
            private static AudioClip s_hum;
            /// <summary>
            /// Earliest Time.time for the first chime group.
            /// </summary>
            private static float s_next = 20f;

            public static float Volume
                => Plugin.MythicSoundVolume == null ? 0.5f : Mathf.Clamp01(Plugin.MythicSoundVolume.Value);

            private static AudioClip Make(string name, float seconds, Func<float, float> f)
            {
                // Sample count; 3.2 s gives 141120 samples.
                int n = (int)(seconds * Rate);
                var data = new float[n];
                for (int i = 0; i < n; i++)
                    data[i] = f(i / (float)Rate);
                var clip = AudioClip.Create(name, n, 1, Rate, false);
                // SetData is called through reflection, using the (float[], int) overload and
                // writing from offset 0.
                typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) })
                    .Invoke(clip, new object[] { data, 0 });
                return clip;
            }

            private static void Build()
            {
                // Built lazily once; the chime array guards the hum as well.
                if (s_chimes != null) return;
                float[] notes = { 659.3f, 784f, 880f, 1046.5f, 1174.7f };
                s_chimes = new AudioClip[notes.Length];
                for (int i = 0; i < notes.Length; i++)
                {
                    float f0 = notes[i];
                    // Each chime is 3.2 s of a sine at the note frequency in Hz, plus two
                    // faster-decaying partials at 2.76 and 5.4 times that frequency.
                    s_chimes[i] = Make("cb_chime" + i, 3.2f, t =>
                    {
                        // The attack reaches full in 1/60 s, and the decay leaves about e^-5.1 ≈
                        // 0.006 at the end of the clip.
                        float env = Mathf.Min(1f, t * 60f) * Mathf.Exp(-t * 1.6f);
                        float w = Mathf.Sin(Mathf.PI * 2f * f0 * t)
                                  + 0.45f * Mathf.Sin(Mathf.PI * 2f * f0 * 2.76f * t) * Mathf.Exp(-t * 2.5f)
                                  + 0.25f * Mathf.Sin(Mathf.PI * 2f * f0 * 5.4f * t) * Mathf.Exp(-t * 4f);
                        // The worst-case peak is 0.22 × 1.7 ≈ 0.37, keeping samples well inside
                        // -1..1.
                        return 0.22f * env * w;
                    });
                }
                // The hum is a 4 s loop of three sines. Its amplitude wave sin(πt/2) completes
                // exactly one cycle in 4 s, so the loop joins without a jump in level.
                s_hum = Make("cb_spirit_hum", 4f, t =>
                {
                    // The lowest sine's frequency wobbles by 0.3% over a 2 s period.
                    float wobble = 1f + 0.003f * Mathf.Sin(Mathf.PI * t);
                    float w = Mathf.Sin(691.1504f * wobble * t) * 0.6f
                              + Mathf.Sin(1036.7256f * t) * 0.3f
                              + Mathf.Sin(1385.4424f * t) * 0.15f;
                    return 0.18f * w * (0.75f + 0.25f * Mathf.Sin(Mathf.PI * 0.5f * t));
                });
            }

            /// <summary>
            /// Creates a fully 3D source. With no parent, it is a root object that survives scene
            /// loads.
            /// </summary>
            private static AudioSource Source(Transform parent, Vector3 pos)
            {
                var go = new GameObject("CB_MythicSound");
                if (parent != null) go.transform.SetParent(parent, false);
                else UnityEngine.Object.DontDestroyOnLoad(go);
                go.transform.position = pos;
                var src = go.AddComponent<AudioSource>();
                src.spatialBlend = 1f;
                // Linear fall-off from full volume at 4 units to silence at 40.
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 4f;
                src.maxDistance = 40f;
                // Routed through the game's ambient mixer when an audio manager exists.
                if (AudioMan.instance)
                    src.outputAudioMixerGroup = AudioMan.instance.m_ambientMixer;
                return src;
            }

            public static void Tick(Vector3 at, bool show, float night)
            {
                // Chimes need the sounds option, night of at least 0.4, and the timer elapsed.
                if (!show || !Opt(Plugin.MythicSounds) || night < 0.4f || Time.time < s_next)
                    return;
                // The next chime group comes in 14–34 s.
                s_next = Time.time + UnityEngine.Random.Range(14f, 34f);
                Build();
                // Placed 8–20 units away in a random horizontal direction, 3 units up.
                Vector3 pos = at
                              + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(8f, 20f)
                              + Vector3.up * 3f;
                // The integer Range excludes its upper bound, so this gives two or three chimes.
                int count = UnityEngine.Random.Range(2, 4);
                int start = UnityEngine.Random.Range(0, s_chimes.Length);
                AudioSource src = Source(null, pos);
                // Played over time by a coroutine running on the plugin instance.
                Plugin.Instance.StartCoroutine(Play(src, start, count));
            }

            /// <summary>
            /// Plays count chimes, stepping two notes each time and wrapping around the five. For
            /// example, start 3 and count 3 play notes 3, 0 and 2, spaced 0.35–0.7 s apart.
            /// </summary>
            private static IEnumerator Play(AudioSource src, int start, int count)
            {
                for (int i = 0; i < count; i++)
                {
                    src.PlayOneShot(s_chimes[(start + i * 2) % s_chimes.Length], 0.6f * Volume);
                    yield return new WaitForSeconds(UnityEngine.Random.Range(0.35f, 0.7f));
                }
                // Waits out the ring of the last chime before removing its source.
                yield return new WaitForSeconds(3.5f);
                // Checked in case the source was destroyed in the meantime.
                if (src)
                    UnityEngine.Object.Destroy(src.gameObject);
            }

            public static AudioSource Hum(Transform parent)
            {
                // Returns null when sounds are off; UpdateSpirit checks for that.
                if (!Opt(Plugin.MythicSounds)) return null;
                Build();
                // Parented to the spirit, 1 unit up, so it moves with the spirit and is destroyed
                // with it.
                AudioSource src = Source(parent, parent.position + Vector3.up);
                src.clip = s_hum;
                src.loop = true;
                // Starts silent; UpdateSpirit raises the volume as the spirit fades in.
                src.volume = 0f;
                src.maxDistance = 30f;
                src.Play();
                return src;
            }
        }
    }
}
