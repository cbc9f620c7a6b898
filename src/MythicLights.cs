using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace Selnovia
{
    /// <summary>
    /// The mythic realm's floating lights: slow motes, a few bright coloured wisps
    /// with short trails and point lights, and fireflies at night. All three
    /// emitters follow the camera and keep their particles inside a box around it.
    /// </summary>
    public static class MythicLights
    {
        static ParticleSystem s_motes, s_wisps, s_flies;
        static float s_nextReport;
        static float s_nextLandCheck;
        static float s_land = 1f;
        static Material s_glow;
        static Texture2D s_tex;
        static Material s_day;
        static Material s_wispMat;

        /// <summary>
        /// Share of land around the camera: centre, 25 and 50 out on eight rays.
        /// Cached for a second, and eased towards the new value.
        /// </summary>
        static float LandAround(Vector3 at)
        {
            // s_nextLandCheck starts at 0, so the first call samples; s_land starts at 1 and eases
            // down from there.
            if (Time.time < s_nextLandCheck) return s_land;
            s_nextLandCheck = Time.time + 1f;
            float target = 1f;
            if (WorldGenerator.instance != null && ZoneSystem.instance != null)
            {
                float water = ZoneSystem.instance.m_waterLevel;
                int on = 0, n = 0;
                // Seventeen samples: the centre once (only on the first ray, where dist is 0),
                // then 25 and 50 out on each of the eight 45° rays.
                for (int ray = 0; ray < 360; ray += 45) foreach (float dist in new[] { 0f, 25f, 50f }) if (dist != 0f || ray <= 0)
                {
                    var p = at + Quaternion.Euler(0f, ray, 0f) * Vector3.forward * dist;
                    n++;
                    // Anything higher than two below the water level counts as land, so shallow
                    // shore water still counts.
                    if (WorldGenerator.instance.GetHeight(p.x, p.z) > water - 2f) on++;
                }
                // Scaled by 2.5, so about 40% land already counts as full. 7 of 17 gives 1.03,
                // clamped to 1; 4 of 17 gives 0.59.
                target = Mathf.Clamp01((float)on / n * 2.5f);
            }
            // Moves at most 0.25 per one-second check, so a swing from all sea to all land takes
            // four seconds.
            s_land = Mathf.MoveTowards(s_land, target, 0.25f);
            return s_land;
        }

        /// <summary>One soft white disc with a faint halo.</summary>
        internal static Texture2D GlowTex()
        {
            if (s_tex != null) return s_tex;

            var t = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "cb_mythic_glow", wrapMode = TextureWrapMode.Clamp };
            var px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Pixel centres are mapped to -1..1, so r2 is the squared distance from the
                    // middle.
                    float dx = (x + 0.5f) / 64f * 2f - 1f, dy = (y + 0.5f) / 64f * 2f - 1f;
                    float r2 = dx * dx + dy * dy;
                    float a = Mathf.Exp(-r2 * 30f) + 0.12f * Mathf.Exp(-r2 * 8f);
                    // Fades the disc to nothing at the unit circle (r2 = 1) and is full from r2 =
                    // 2/3 inwards; the corners come out fully transparent.
                    a *= Mathf.Clamp01((1f - r2) * 3f);
                    px[y * 64 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(a));
                }
            t.SetPixels(px);
            // The texture was created with mipmaps; Apply(true) rebuilds them from the new pixels.
            t.Apply(true);
            return s_tex = t;
        }

        static Material Day()
        {
            // Alpha blended: stays visible against bright daylight land.
            if (s_day != null) return s_day;
            s_day = new Material(UnityEngine.Shader.Find("Sprites/Default")) { name = "cb_mythic_day", mainTexture = GlowTex() };
            return s_day;
        }

        /// <summary>
        /// The wisps' own additive material: a tighter core with a wider halo than
        /// the motes' disc, used for the wisps and their trails.
        /// </summary>
        static Material WispGlow()
        {
            if (s_wispMat != null) return s_wispMat;

            var t = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "cb_mythic_wisp", wrapMode = TextureWrapMode.Clamp };
            var px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x + 0.5f) / 64f * 2f - 1f, dy = (y + 0.5f) / 64f * 2f - 1f;
                    float r2 = dx * dx + dy * dy;
                    float a = (Mathf.Exp(-r2 * 38f) + 0.32f * Mathf.Exp(-r2 * 5.5f)) * Mathf.Clamp01((1f - r2) * 3f);
                    px[y * 64 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(a));
                }
            t.SetPixels(px);
            t.Apply(true);
            // Falls back through the shader names until one is found, ending at Sprites/Default.
            var s = (UnityEngine.Shader.Find("Legacy Shaders/Particles/Additive")
                  ?? UnityEngine.Shader.Find("Particles/Additive") ?? UnityEngine.Shader.Find("Sprites/Default"));
            s_wispMat = new Material(s) { name = "cb_mythic_wisp", mainTexture = t };
            // Set only where the shader has the property; 0.5 grey is the neutral tint for the
            // legacy particle shaders.
            if (s_wispMat.HasProperty("_TintColor")) s_wispMat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            return s_wispMat;
        }

        /// <summary>
        /// The additive night material over the shared glow disc.
        /// </summary>
        static Material Glow()
        {
            if (s_glow != null) return s_glow;

            var s = UnityEngine.Shader.Find("Legacy Shaders/Particles/Additive")
                 ?? UnityEngine.Shader.Find("Particles/Additive") ?? UnityEngine.Shader.Find("Sprites/Default");
            s_glow = new Material(s) { name = "cb_mythic_glow", mainTexture = GlowTex() };
            if (s_glow.HasProperty("_TintColor")) s_glow.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            return s_glow;
        }

        static ParticleSystem.Particle[] s_buf = new ParticleSystem.Particle[512];

        /// <summary>
        /// Keeps an emitter's particles inside a box around the centre: whatever has
        /// left it is moved across to the opposite side, or dropped when
        /// <paramref name="drop"/> is set.
        /// </summary>
        internal static void Wrap(ParticleSystem ps, Vector3 centre, float halfX, float halfZ, bool drop = false)
        {
            if (ps == null) return;
            int n = ps.particleCount;
            if (n == 0) return;
            // The shared buffer only ever grows, to the next power of two: 600 particles give
            // 1024.
            if (s_buf.Length < n)
                s_buf = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(n)];
            // Use the count actually copied, which may be lower than particleCount.
            n = ps.GetParticles(s_buf, n);
            bool dirty = false;
            for (int i = 0; i < n; i++)
            {
                var p = s_buf[i].position;
                float dx = p.x - centre.x, dz = p.z - centre.z;
                if (Mathf.Abs(dx) <= halfX && Mathf.Abs(dz) <= halfZ) continue;
                dirty = true;
                // Zero remaining lifetime makes the system remove it on its next update.
                if (drop) { s_buf[i].remainingLifetime = 0f; continue; }
                // Shifted by the whole box width: at halfX 17, a particle at dx 17.5 lands at dx
                // -16.5. Only X and Z are checked; height is left alone. A particle more than a
                // box width out is still outside after one shift and is moved again on later
                // ticks.
                if (dx > halfX) p.x -= 2f * halfX; else if (dx < -halfX) p.x += 2f * halfX;
                if (dz > halfZ) p.z -= 2f * halfZ; else if (dz < -halfZ) p.z += 2f * halfZ;
                s_buf[i].position = p;
            }
            // Written back only when something changed, so quiet frames skip the copy.
            if (dirty) ps.SetParticles(s_buf, n);
        }

        static ParticleSystem Make(string name, Vector3 box, int max)
        {
            var go = new GameObject(name);
            // Survives scene loads, so the statics keep pointing at live objects.
            UnityEngine.Object.DontDestroyOnLoad(go);
            var ps = go.AddComponent<ParticleSystem>();
            // A fresh system is stopped and cleared before it is configured; Tick starts it with
            // Play once its rates and colours are set.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            // World space: particles stay where they were emitted while the
            // emitter follows the camera.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Keep simulating off screen, so the patch around the player stays filled.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            main.maxParticles = max;
            main.startSpeed = 0f;
            main.gravityModifier = 0f;

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = box;

            var noise = ps.noise;
            noise.enabled = true;
            noise.quality = ParticleSystemNoiseQuality.Medium;

            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = Glow();
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            // Caps a particle at 3% of the viewport; the wisps raise this to 20%.
            rend.maxParticleSize = 0.03f;
            return ps;
        }

        /// <summary>HDR colours to 0..1: additive over a grey biome turns 2,2,2.5 into ivory sparks.</summary>
        static Color Hue(Color c)
        {
            float m = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            return m <= 1f ? c : new Color(c.r / m, c.g / m, c.b / m, 1f);
        }

        /// <summary>Candy colours for a wisp (a white moth reads as snow): per biome, the first colour dominant and the second singing besides.</summary>
        static Color WispColor(bool first)
        {
            // The local player's biome; Meadows without a world generator.
            var at = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            var b = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at) : Heightmap.Biome.Meadows;
            switch (b)
            {
                case Heightmap.Biome.Meadows: return first ? new Color(1f, 0.8f, 0.25f) : new Color(0.8f, 0.4f, 1f);
                case Heightmap.Biome.BlackForest: return first ? new Color(0.25f, 0.95f, 1f) : new Color(0.3f, 1f, 0.65f);
                case Heightmap.Biome.Swamp: return first ? new Color(0.55f, 1f, 0.3f) : new Color(0.3f, 1f, 0.55f);
                case Heightmap.Biome.Mountain: return first ? new Color(0.75f, 0.9f, 1f) : new Color(0.55f, 0.75f, 1f);
                case Heightmap.Biome.Plains: return first ? new Color(1f, 0.75f, 0.3f) : new Color(1f, 0.55f, 0.45f);
                case Heightmap.Biome.Mistlands: return first ? new Color(0.7f, 0.35f, 1f) : new Color(0.45f, 0.5f, 1f);
                case Heightmap.Biome.AshLands: return first ? new Color(1f, 0.45f, 0.2f) : new Color(1f, 0.3f, 0.75f);
                case Heightmap.Biome.DeepNorth: return first ? new Color(0.6f, 1f, 1f) : new Color(0.85f, 0.95f, 1f);
                case Heightmap.Biome.Ocean: return first ? new Color(0.3f, 0.75f, 1f) : new Color(0.3f, 1f, 0.9f);
                // Unlisted biomes take the Meadows pair.
                default: return first ? new Color(1f, 0.8f, 0.25f) : new Color(0.8f, 0.4f, 1f);
            }
        }

        static Gradient Fade(params (float, float)[] alpha)
        {
            var g = new Gradient();
            var ak = new GradientAlphaKey[alpha.Length];
            // The tuples are (time, alpha), while GradientAlphaKey takes alpha first.
            for (int i = 0; i < alpha.Length; i++) ak[i] = new GradientAlphaKey(alpha[i].Item2, alpha[i].Item1);
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, ak);
            return g;
        }

        static void Build()
        {
            // Motes: the body of the round - steady, small, drifting slowly with
            // a gentle flicker.
            s_motes = Make("CB_MythicMotes", new Vector3(34f, 9f, 34f), 450);
            var m1 = s_motes.main;
            m1.startLifetime = new ParticleSystem.MinMaxCurve(5f, 10f);
            var mn = s_motes.noise;
            mn.frequency = 0.3f; mn.scrollSpeed = 0.25f;
            var cl1 = s_motes.colorOverLifetime; cl1.enabled = true;
            cl1.color = Fade((0f, 0f), (0.15f, 1f), (0.3f, 0.45f), (0.45f, 1f), (0.6f, 0.5f), (0.75f, 1f), (1f, 0f));
            var zl1 = s_motes.sizeOverLifetime; zl1.enabled = true;
            zl1.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.3f), new Keyframe(0.25f, 1f), new Keyframe(0.5f, 0.7f), new Keyframe(0.75f, 1f), new Keyframe(1f, 0.4f)));

            // Wisps: a few bigger, brighter lights drifting through a wide box.
            s_wisps = Make("CB_MythicWisps", new Vector3(40f, 7f, 40f), 50);
            var m2 = s_wisps.main;
            m2.startLifetime = new ParticleSystem.MinMaxCurve(9f, 15f);
            var wn = s_wisps.noise;
            wn.frequency = 0.12f; wn.scrollSpeed = 0.08f; wn.strength = 1.1f;
            var cl2 = s_wisps.colorOverLifetime; cl2.enabled = true;
            cl2.color = Fade((0f, 0f), (0.12f, 1f), (0.85f, 1f), (1f, 0f));
            var zl2 = s_wisps.sizeOverLifetime; zl2.enabled = true;
            zl2.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(0.3f, 1f), new Keyframe(0.55f, 0.85f), new Keyframe(0.8f, 1f), new Keyframe(1f, 0.5f)));

            // Each wisp leaves a short trail that fades with it: 0.9s at a 0.08m
            // vertex distance.
            var tr = s_wisps.trails;
            // One trail per particle (ratio 1), removed with its particle and tinted with its
            // colour.
            tr.enabled = true; tr.mode = ParticleSystemTrailMode.PerParticle; tr.ratio = 1f;
            tr.lifetime = new ParticleSystem.MinMaxCurve(0.9f);
            tr.minVertexDistance = 0.08f; tr.dieWithParticles = true; tr.inheritParticleColor = true;
            tr.sizeAffectsWidth = true;
            tr.widthOverTrail = new ParticleSystem.MinMaxCurve(0.45f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f)));
            tr.colorOverTrail = new ParticleSystem.MinMaxGradient(Fade((0f, 0.7f), (1f, 0f)));

            // Same textured material as the wisp itself: a plain quad trail would be
            // a solid rectangle.
            var wr = s_wisps.GetComponent<ParticleSystemRenderer>();
            wr.sharedMaterial = WispGlow();
            wr.trailMaterial = WispGlow();
            wr.maxParticleSize = 0.2f;

            // A point light on some of the wisps, from one shared template light.
            var lt = s_wisps.lights;
            // About 35% of wisps get a light, never more than three at once.
            lt.enabled = true; lt.ratio = 0.35f; lt.maxLights = 3; lt.useParticleColor = true;
            lt.rangeMultiplier = 4.5f; lt.intensityMultiplier = 0.9f; lt.sizeAffectsRange = false;
            var lgo = new GameObject("CB_MythicWispLight");
            lgo.transform.SetParent(s_wisps.transform, false);
            // Kept inactive: it only serves as the template the lights module copies for each lit
            // wisp, and must not shine itself.
            lgo.SetActive(false);
            var lgt = lgo.AddComponent<Light>();
            lgt.type = LightType.Point; lgt.shadows = LightShadows.None; lgt.range = 4f; lgt.intensity = 1f;
            lt.light = lgt;

            // Fireflies: tiny, frantic, night only.
            s_flies = Make("CB_MythicFireflies", new Vector3(30f, 2.5f, 30f), 160);
            var m3 = s_flies.main;
            m3.startLifetime = new ParticleSystem.MinMaxCurve(4f, 7f);
            var fn = s_flies.noise;
            fn.frequency = 0.8f; fn.scrollSpeed = 0.6f; fn.strength = 0.6f;
            var cl3 = s_flies.colorOverLifetime; cl3.enabled = true;
            // Three blinks per life. These are eight alpha keys, the most a Unity Gradient takes,
            // so no further key fits here.
            cl3.color = Fade((0f, 0f), (0.08f, 1f), (0.18f, 0f), (0.38f, 0f), (0.46f, 1f), (0.56f, 0f), (0.8f, 1f), (0.9f, 0f));
        }

        /// <summary>
        /// Drive the three emitters off the current state. Called every generated
        /// frame with the decided palette, target and strength.
        /// </summary>
        public static void Tick(bool show, MythicRealm.Palette pal, float strength, bool night)
        {
            // s_motes doubles as the built flag: nothing is created until the lights are first
            // shown.
            if (s_motes == null)
            {
                if (!show) return;
                Build();
            }
            // Emission stops but live particles are kept, so they fade out over their remaining
            // lifetime.
            if (!show)
            {
                foreach (var ps in new[] { s_motes, s_wisps, s_flies })
                    if (ps != null && ps.isEmitting) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                return;
            }

            var cam = Utils.GetMainCamera();
            // Camera first, then the local player, then the world origin.
            var around = cam != null ? cam.transform.position
                       : Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            // Strength 0 gives 0.4 and strength 1 gives 1. This scales every rate below and the
            // wisp lights.
            float life = Mathf.Lerp(0.4f, 1f, strength);
            float land = LandAround(around);

            // The palette's colours, for the motes and fireflies below.
            var ca = pal.MoteA;
            var cb = pal.MoteB;

            s_motes.transform.position = around + Vector3.up;
            // Additive at night; alpha blended by day, where additive would vanish against bright
            // ground.
            var mat = night ? Glow() : Day();
            foreach (var ps in new[] { s_motes })
            {
                var r = ps.GetComponent<ParticleSystemRenderer>();
                // Reassigned only when day and night swap, not every frame.
                if (r.sharedMaterial != mat)
                {
                    r.sharedMaterial = mat;
                    if (ps == s_wisps) r.trailMaterial = mat;
                }
            }

            var em1 = s_motes.emission;
            // Over open sea (land 0) the motes fall to 15% of the palette rate. The wisps below
            // keep 40%, and the fireflies stop entirely.
            em1.rateOverTime = (night ? pal.RateNight * 0.75f : pal.RateDay * 1.3f) * life * Mathf.Lerp(0.15f, 1f, land);
            var mm = s_motes.main;
            mm.startColor = new ParticleSystem.MinMaxGradient(ca, cb);
            mm.startSize = new ParticleSystem.MinMaxCurve(pal.Size.x * 1.8f, pal.Size.y * 1.8f);
            var vo = s_motes.velocityOverLifetime;
            vo.enabled = true; vo.space = ParticleSystemSimulationSpace.World;
            vo.x = new ParticleSystem.MinMaxCurve(-0.08f, 0.08f);
            vo.z = new ParticleSystem.MinMaxCurve(-0.08f, 0.08f);
            vo.y = new ParticleSystem.MinMaxCurve(pal.Rise - 0.04f, pal.Rise + 0.04f);
            var mnn = s_motes.noise;
            mnn.strength = pal.Wander;

            s_wisps.transform.position = around + Vector3.up * 2f;
            var em2 = s_wisps.emission;
            em2.rateOverTime = (night ? 2.4f : 1.1f) * life * Mathf.Lerp(0.4f, 1f, land);
            var mw = s_wisps.main;
            // ~20% over the unit colours, so they read as magic, not as snow.
            mw.startColor = new ParticleSystem.MinMaxGradient(WispColor(true) * 1.2f, WispColor(false) * 1.2f);
            mw.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
            var ls = s_wisps.lights;
            ls.enabled = night; ls.intensityMultiplier = 0.9f * life;

            s_flies.transform.position = around + Vector3.up * 0.2f;
            var em3 = s_flies.emission;
            // Zero by day, and zero with no land around.
            em3.rateOverTime = night ? 10f * life * land : 0f;
            var mfl = s_flies.main;
            // Halfway towards an HDR warm yellow: with a white ca the bright end is (1.4, 1.3,
            // 0.8).
            mfl.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(ca, new Color(1.8f, 1.6f, 0.6f), 0.5f), ca);
            mfl.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.13f);

            foreach (var ps in new[] { s_motes, s_wisps, s_flies })
                if (!ps.isPlaying) ps.Play();

            // No stray particles: motes and fireflies that leave their box are moved
            // across it, wisps that leave theirs are dropped.
            Wrap(s_motes, around, 17f, 17f);
            // The wisp box is 40 wide, so 22 leaves two metres past the emitter's edge before a
            // wisp is dropped. Motes (34) and fireflies (30) wrap right at their emitter's edge.
            Wrap(s_wisps, around, 22f, 22f, true);
            Wrap(s_flies, around, 15f, 15f);

            // s_nextReport starts at 0, so the first shown frame logs, then once a minute.
            if (Time.time > s_nextReport)
            {
                s_nextReport = Time.time + 60f;
                Plugin.Log.LogInfo($"mythic lights: {(night ? "night" : "day")} at {around:F0}: motes {s_motes.particleCount} (playing {s_motes.isPlaying}), wisps {s_wisps.particleCount}, fireflies {s_flies.particleCount}; material '{s_motes.GetComponent<ParticleSystemRenderer>().sharedMaterial?.shader?.name}'");
            }
        }
    }

    /// <summary>
    /// One-shot diagnosis: logs the materials painting the player's surroundings -
    /// the terrain, the biome's clutter prefabs and the trees nearby - with their
    /// shaders and colour, texture and glow properties.
    /// </summary>
    public static class MythicProbe
    {
        public static void Run()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            var at = p.transform.position;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"mythic probe at {at} in {WorldGenerator.instance?.GetBiome(at)}");

            // What is painting us right now: the ground, and whatever grows on it.
            var hm = Heightmap.FindHeightmap(at);
            if (hm != null)
            {
                var m = hm.m_materialInstance != null ? hm.m_materialInstance : hm.m_material;
                Describe(sb, "terrain", m);
            }
            // Shared by clutter and trees, so each material is described once. The terrain
            // material is not added to it.
            var seen = new HashSet<Material>();
            var biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at) : Heightmap.Biome.Meadows;

            // What vanilla plants in this biome: the clutter prefabs themselves,
            // filtered by biome and enabled flag.
            if (ClutterSystem.instance != null)
                foreach (var c in ClutterSystem.instance.m_clutter)
                {
                    if (c == null || !c.m_enabled || c.m_prefab == null) continue;
                    // m_biome is a flag set; any overlap with the current biome keeps the prefab.
                    if ((c.m_biome & biome) == 0) continue;
                    foreach (var r in c.m_prefab.GetComponentsInChildren<Renderer>(true))
                        foreach (var m in r.sharedMaterials)
                            if (m != null && seen.Add(m)) Describe(sb, "grass " + c.m_prefab.name, m);
                }

            // What is on the trees nearby: up to six trees found by their root's name.
            int trees = 0;
            foreach (var c in UnityEngine.Physics.OverlapSphere(at, 30f))
            {
                // Stops after six contributing trees. A tree with several colliders counts once,
                // because after its first collider its materials are already in seen.
                if (trees >= 6) break;
                var root = c.transform.root; var rn = root.name.ToLowerInvariant();
                if (!(rn.Contains("beech") || rn.Contains("birch") || rn.Contains("oak") || rn.Contains("pine")
                   || rn.Contains("fir") || rn.Contains("tree") || rn.Contains("yggashoot") || rn.Contains("swamptree"))) continue;
                // a tree counts only if it brought a material not logged yet
                bool wrote = false;
                foreach (var r in root.GetComponentsInChildren<Renderer>())
                {
                    foreach (var m in r.sharedMaterials)
                        if (m != null && seen.Add(m))
                        {
                            Describe(sb, "tree " + root.name + "/" + r.name, m);
                            wrote = true;
                        }
                }
                if (wrote) trees++;
            }

            Plugin.Log.LogInfo(sb.ToString());
            // The log is always written; the console note appears only while the console is open.
            if (Console.instance != null && Console.IsVisible()) Console.instance.Print("Mythic probe written to the log.");
        }

        /// <summary>One line per material: its shader, and the colour/emission properties painted onto it.</summary>
        static void Describe(System.Text.StringBuilder sb, string what, Material m)
        {
            var shader = m.shader;
            // Null when the shader has no _MainTex.
            var tex = m.HasProperty("_MainTex") ? m.mainTexture : null;
            sb.Append("  " + what + ": material '" + m.name + "' shader '" + (shader != null ? shader.name : "") + "' repainted=" + (MythicFoliage.IsOurs(tex) ? "yes" : "NO"));
            if (shader == null) { sb.AppendLine(); return; }
            var props = new List<string>();
            int count = shader.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                string name = shader.GetPropertyName(i);
                var type = shader.GetPropertyType(i);
                if (type == UnityEngine.Rendering.ShaderPropertyType.Color) props.Add(name + "=" + m.GetColor(name));
                if (type == UnityEngine.Rendering.ShaderPropertyType.Texture)
                {
                    var t = m.GetTexture(name);
                    if (t != null) props.Add(name + ":" + t.name);
                }
                // Floats are listed only when their name mentions emission, glow or tint, in any
                // case.
                if ((type == UnityEngine.Rendering.ShaderPropertyType.Float || type == UnityEngine.Rendering.ShaderPropertyType.Range)
                    && (name.ToLowerInvariant().Contains("emiss") || name.ToLowerInvariant().Contains("glow") || name.ToLowerInvariant().Contains("tint")))
                    props.Add(name + "=" + m.GetFloat(name).ToString("0.##"));
            }
            sb.AppendLine(" | " + string.Join(", ", props));
        }
    }
}
