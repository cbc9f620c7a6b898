/*
 * Builds a layered status aura of particle emitters and a point light under a fighter's transform,
 * chosen by its Aspect. Build turns the fighter's radius, height and scale into a size factor k,
 * then adds a container whose scale cancels the parent's average scale. A switch then calls
 * emitter helpers plus Glow for the aspect. Each helper starts from New, which makes a stopped,
 * looping, prewarmed ParticleSystem, then sets the helper's modules and plays it. Materials are
 * cached lazily in static fields and built from procedural 32x32 textures. Glow's light is
 * animated every frame by AuraLight, and shiny fighters get an extra gold twinkle.
 */
using UnityEngine;

namespace Selnovia
{
    // Visible status aura around fighters under a Core — every element reads distinctly at a glance.
    public static class AuraFx
    {
        /// <summary>
        /// Static caches shared by every aura. Each is filled on first successful access and reused
        /// afterwards.
        /// </summary>
        private static Material s_dot, s_leaf, s_shard, s_rune;

        /// <summary>
        /// Returns the cached material if one exists. Otherwise it builds one on the
        /// Sprites/Default shader and stores it through the ref. If the shader cannot be found it
        /// returns null and leaves the cache empty, so a later access tries again.
        /// </summary>
        private static Material Mat(ref Material m, Texture2D tex, string name)
        {
            if (m != null) return m;
            Shader sh = Shader.Find("Sprites/Default");
            if (sh == null) return null;
            m = new Material(sh) { mainTexture = tex, name = name };
            return m;
        }
        /// <summary>
        /// Uses its own cache first, then adopts CoreEffects.DotMaterial into s_dot, and only then
        /// builds one from DotTex. Once s_dot is set, a later change to CoreEffects.DotMaterial is
        /// not picked up.
        /// </summary>
        private static Material Dot   { get { return s_dot   != null ? s_dot   : CoreEffects.DotMaterial != null ? (s_dot = CoreEffects.DotMaterial) : Mat(ref s_dot, DotTex(), "cb_aura_dot"); } }
        private static Material Leaf  { get { return Mat(ref s_leaf,  LeafTex(),  "cb_aura_leaf"); } }
        private static Material Shard { get { return Mat(ref s_shard, ShardTex(), "cb_aura_shard"); } }
        private static Material Rune  { get { return Mat(ref s_rune,  RuneTex(),  "cb_aura_rune"); } }

        /// <summary>
        /// Parses an HTML-style colour string such as "#ffd27a". A below swaps only the alpha,
        /// which the ground mists use to make a colour semi-transparent.
        /// </summary>
        private static Color Hex(string h) { Color c; ColorUtility.TryParseHtmlString(h, out c); return c; }
        private static Color A(Color c, float a) { c.a = a; return c; }

        /// <summary>
        /// Clamps the fighter's radius to 0.3–4 and height to 0.5–10 before building. It also
        /// passes the fighter's own world scale and a minimum size factor of 0.6.
        /// </summary>
        public static void Build(Transform root, Character c, Aspect a, bool shiny)
        {
            Build(root, Mathf.Clamp(c.GetRadius(), 0.3f, 4f), Mathf.Clamp(c.GetHeight(), 0.5f, 10f),
                c.transform.lossyScale, a, shiny, 0.6f);
        }

        /// <summary>
        /// kMin is the lower bound for the particle size factor k. The other overload passes 0.6.
        /// </summary>
        public static void Build(Transform root, float r, float h, Vector3 ls, Aspect a, bool shiny,
            float kMin)
        {
            // Nothing is created when no dot material is available or the aspect has no registered
            // colour. The Dot getter runs first, so the material is also created or adopted here
            // on first use.
            if (Dot == null || !Aspects.Color.ContainsKey(a)) return;
            // k scales particle sizes relative to a 0.5 radius. For example r = 1 gives k = 2, and
            // r = 0.2 gives 0.4, which is raised to kMin (0.6 from the Character overload). k is
            // capped at 4.
            float k = Mathf.Clamp(r / 0.5f, kMin, 4f);
            GameObject layers = new GameObject("cb_aura_layers");
            layers.transform.SetParent(root, false);
            // The container's scale is the inverse of the average lossy scale, so effects keep
            // roughly the same world size on scaled fighters. For example ls = (2,2,2) gives s = 2
            // and a local scale of 0.5. The 0.01 floor keeps a zero or negative scale from
            // dividing by zero. Non-uniform scales are only averaged, not fully cancelled.
            float s = Mathf.Max(0.01f, (ls.x + ls.y + ls.z) / 3f);
            layers.transform.localScale = Vector3.one / s;
            Transform t = layers.transform;

            // The aspect's base colour. Most glows use it, but Dark, Stone and Beast pass their
            // own colours instead.
            Color c = Hex(Aspects.Color[a]);
            // An aspect with a colour entry but no case here only gets the empty container, plus
            // the twinkle if shiny.
            switch (a)
            {
                case Aspect.Fire:
                    // Embers licking up around the body over a warm, flickering glow.
                    Rising(t, "embers", Dot, h * 0.5f, r * 0.9f, 14f, new Vector2(0.8f, 1.6f), new Vector2(0.6f, 1.6f), new Vector2(0.04f, 0.09f) * k, Hex("#ffd27a"), Hex("#ff3a10"), 0.6f, true);
                    // Fire has the strongest steady glow: intensity 1.4 varying about ±35% at
                    // speed 6.
                    Glow(t, c, h, r, 1.4f, 0.35f, 6f, false);
                    break;
                case Aspect.Frost:
                    // Drifting snow and a ground fog — icier, heavier presence.
                    Falling(t, "snow", Dot, h * 1.05f, r * 1.4f, 10f, new Vector2(1.6f, 2.6f), new Vector2(0.03f, 0.06f) * k, Hex("#ffffff"), Hex("#bfeaff"));
                    // The ground helpers take sizes scaled by k but spawn radius in raw r. This
                    // keeps mist patches proportional to particle size while the spread follows
                    // the body.
                    Ground(t, "frostmist", Dot, r * 1.2f, 4f, new Vector2(2f, 3f), new Vector2(0.6f, 1.1f) * k, A(Hex("#d8f4ff"), 0.22f), 0.15f);
                    Glow(t, c, h, r, 0.9f, 0.1f, 0.5f, false);
                    break;
                case Aspect.Water:
                    // Droplets orbiting in a sparkling ring, foaming underfoot.
                    Orbit(t, "droplets", Dot, h * 0.5f, r * 1.25f, 10f, 2.6f, new Vector2(1.2f, 1.8f), new Vector2(0.05f, 0.08f) * k, Hex("#e6f6ff"), Hex("#3d8bff"), 12f, false);
                    Ground(t, "spray", Dot, r, 3f, new Vector2(1.5f, 2.2f), new Vector2(0.5f, 0.9f) * k, A(Hex("#bfe0ff"), 0.18f), 0.25f);
                    Glow(t, c, h, r, 0.9f, 0.15f, 0.8f, false);
                    break;
                case Aspect.Electric:
                    // Angry electrical discharges lash over the body around a close light.
                    Crackle(t, h * 0.55f, r * 0.8f, k, Hex("#fffbe0"), c);
                    // Only the electric glow uses stutter, so its light rests low and flares at
                    // random instead of breathing.
                    Glow(t, c, h, r, 1.3f, 0.9f, 14f, true);
                    break;
                case Aspect.Poison:
                    // Toxic bubbles drifting up around a sickly choking haze on the ground.
                    Rising(t, "bubbles", Dot, 0.1f, r * 1.1f, 9f, new Vector2(1.2f, 2f), new Vector2(0.3f, 0.8f), new Vector2(0.05f, 0.13f) * k, Hex("#c8ff6a"), Hex("#4f8f1f"), 0.15f, true, true);
                    Ground(t, "haze", Dot, r * 1.3f, 4f, new Vector2(2f, 3f), new Vector2(0.7f, 1.2f) * k, A(Hex("#6fae2c"), 0.25f), 0.15f);
                    Glow(t, c, h, r, 0.8f, 0.2f, 1.0f, false);
                    break;
                case Aspect.Dark:
                    // Violet motes streaming into the creature with a dense shadow pool at its feet.
                    Converge(t, h * 0.55f, r * 2.2f, k, Hex("#d9b8ff"), Hex("#3a0f66"));
                    // The shadow size is given as r * 2.4 to r * 3 instead of a k-scaled range, so
                    // it tracks the body width directly. With r = 1 the patches are 2.4–3 units
                    // across.
                    Ground(t, "shadow", Dot, r * 0.8f, 2f, new Vector2(2.5f, 3.5f), new Vector2(r * 2.4f, r * 3f), A(Hex("#1a0630"), 0.40f), 0.05f);
                    Glow(t, Hex("#9b4dff"), h, r, 1.0f, 0.25f, 0.7f, false);
                    break;
                case Aspect.Nature:
                    // A gentle lift of leaves and pollen — alive and connected.
                    Leaves(t, h, r, k);
                    Rising(t, "pollen", Dot, h * 0.4f, r * 1.3f, 8f, new Vector2(2f, 3f), new Vector2(0.15f, 0.35f), new Vector2(0.03f, 0.06f) * k, Hex("#f4ff9a"), Hex("#8fe36a"), 0.4f, true);
                    Glow(t, c, h, r, 0.8f, 0.1f, 0.4f, false);
                    break;
                case Aspect.Stone:
                    // Chunky shards orbiting steadily with a dust cloud — weighty and grounded.
                    Orbit(t, "pebbles", Shard, h * 0.45f, r * 1.35f, 3f, 1.1f, new Vector2(3f, 4f), new Vector2(0.09f, 0.16f) * k, Hex("#cbbba3"), Hex("#8a7a64"), 8f, true, true);
                    Ground(t, "dust", Dot, r * 1.1f, 4f, new Vector2(1.2f, 1.8f), new Vector2(0.4f, 0.8f) * k, A(Hex("#a8977c"), 0.28f), 0.3f);
                    Glow(t, Hex("#ffcf8a"), h, r, 0.6f, 0.05f, 0.3f, false);
                    break;
                case Aspect.Beast:
                    // Untamed bestial fury: dark feral mist drawn up around it with violent sparks.
                    Rising(t, "rage", Dot, h * 0.75f, r * 0.7f, 6f, new Vector2(0.9f, 1.4f), new Vector2(0.4f, 0.9f), new Vector2(0.15f, 0.3f) * k, A(Hex("#ff5a3a"), 0.45f), A(Hex("#5a0a00"), 0.1f), 0.5f, true);
                    Rising(t, "sparks", Dot, h * 0.6f, r, 5f, new Vector2(0.5f, 0.9f), new Vector2(0.8f, 1.5f), new Vector2(0.03f, 0.05f) * k, Hex("#ffd0a0"), Hex("#ff3010"), 0.4f, true);
                    Glow(t, Hex("#ff6a3a"), h, r, 0.8f, 0.3f, 1.6f, false);
                    break;
                case Aspect.Arcane:
                    // Glowing hieroglyph signs counter-rotating in a luminous halo.
                    Orbit(t, "runesA", Rune, h * 0.55f, r * 1.45f, 3f, 1.6f, new Vector2(2.5f, 3f), new Vector2(0.14f, 0.18f) * k, Hex("#ffd6ff"), c, 20f);
                    Orbit(t, "runesB", Rune, h * 0.55f, r * 1.2f, 3f, -1.9f, new Vector2(2.5f, 3f), new Vector2(0.12f, 0.15f) * k, Hex("#ffd6ff"), c, -25f);
                    Twinkle(t, h * 0.55f, r * 1.5f, k, Hex("#ffffff"), c, 8f);
                    Glow(t, c, h, r, 1.1f, 0.25f, 1.2f, false);
                    break;
            }

            // The shiny twinkle is added after the aspect layers, so it appears on top of any
            // aspect, including one with no case.
            if (shiny) Twinkle(t, h * 0.55f, r * 1.3f, k, Hex("#fff6c0"), Hex("#ffd700"), 6f);
        }

        /// <summary>
        /// Every emitter starts here, as a child GameObject at height y under the aura container.
        /// Adding a ParticleSystem also adds its ParticleSystemRenderer, which the code fetches
        /// below.
        /// </summary>
        private static ParticleSystem New(Transform root, string name, Material mat, float y, bool world)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(root, false);
            g.transform.localPosition = Vector3.up * y;
            ParticleSystem ps = g.AddComponent<ParticleSystem>();
            // Stops and clears the fresh system so the helpers can reconfigure it, for example
            // Crackle's duration, which Unity accepts only on a stopped system. The helpers then
            // restart it with Start.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            m.loop = true;
            m.playOnAwake = true;
            m.prewarm = true;
            // A default cap of 40 live particles. Ground and Orbit lower it to 12 and 16.
            m.maxParticles = 40;
            // Hierarchy scaling lets the container's inverse scale and the parent's scale both
            // apply to the particles.
            m.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // World simulation leaves particles behind as the fighter moves. Local simulation
            // keeps them attached, which rings and halos need.
            m.simulationSpace = world ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            // With zero start speed all motion comes from the velocity modules. Crackle is the
            // only helper that sets its own start speed.
            m.startSpeed = 0f;
            ParticleSystemRenderer rend = g.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            return ps;
        }

        /// <summary>
        /// The colour blends from a to b over the lifetime. Alpha rises from 0 to a's alpha at inT,
        /// passes the midpoint of a's and b's alpha at outT, and ends at 0. For Beast rage (alphas
        /// 0.45 and 0.1) that is 0 → 0.45 at 0.2 → 0.275 at 0.7 → 0.
        /// </summary>
        private static Gradient Fade(Color a, Color b, float inT = 0.2f, float outT = 0.7f)
        {
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(a.a, inT), new GradientAlphaKey(Mathf.Lerp(a.a, b.a, 0.5f), outT), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        /// <summary>
        /// Turns a (min, max) pair into a random-between-two-constants curve.
        /// </summary>
        private static ParticleSystem.MinMaxCurve Range(Vector2 v) { return new ParticleSystem.MinMaxCurve(v.x, v.y); }

        /// <summary>
        /// Play(true) also plays any child systems.
        /// </summary>
        private static void Start(ParticleSystem ps) { ps.Play(true); }

        // Rising motes from around the body.
        private static void Rising(Transform root, string name, Material mat, float y, float radius, float rate,
            Vector2 life, Vector2 up, Vector2 size, Color a, Color b, float noise, bool world, bool flat = false)
        {
            // All Rising users pass world = true except when a caller chooses otherwise, so the
            // motes trail behind as the fighter moves.
            ParticleSystem ps = New(root, name, mat, y, world);
            ParticleSystem.MainModule m = ps.main;
            m.startLifetime = Range(life);
            m.startSize = Range(size);
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = rate;
            ParticleSystem.ShapeModule sh = ps.shape;
            // A Circle shape lies in its local XY plane, and the 90-degree X rotation lays it flat
            // on the ground plane. The sphere branch spawns through the whole body volume instead.
            if (flat)
            {
                sh.shapeType = ParticleSystemShapeType.Circle;
                sh.radius = radius;
                sh.rotation = new Vector3(90f, 0f, 0f);
            }
            else
            {
                sh.shapeType = ParticleSystemShapeType.Sphere;
                sh.radius = radius;
            }
            ParticleSystem.VelocityOverLifetimeModule v = ps.velocityOverLifetime;
            v.enabled = true;
            // World space makes "up" mean world up even if the fighter is tilted.
            v.space = ParticleSystemSimulationSpace.World;
            // Unity requires x, y and z velocity curves to share one mode. The zero x and z are
            // two-constant curves to match the random-range y.
            v.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            v.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            v.y = Range(up);
            // A noise strength of zero or less leaves the noise module off entirely.
            if (noise > 0f)
            {
                ParticleSystem.NoiseModule n = ps.noise;
                n.enabled = true;
                n.strength = noise;
                n.frequency = 0.6f;
                n.scrollSpeed = 0.4f;
            }
            ParticleSystem.ColorOverLifetimeModule c = ps.colorOverLifetime;
            c.enabled = true;
            c.color = Fade(a, b);
            Start(ps);
        }

        // Snow/ash falling down through the scene above the target.
        private static void Falling(Transform root, string name, Material mat, float y, float radius, float rate,
            Vector2 life, Vector2 size, Color a, Color b)
        {
            // Falling always simulates in world space, so flakes drift down independently of the
            // fighter's movement.
            ParticleSystem ps = New(root, name, mat, y, true);
            ParticleSystem.MainModule m = ps.main;
            m.startLifetime = Range(life);
            m.startSize = Range(size);
            // A slight gravity adds a slow acceleration on top of the constant 0.2–0.35 units/s
            // downward drift set below.
            m.gravityModifier = 0.03f;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = rate;
            ParticleSystem.ShapeModule sh = ps.shape;
            // The snow spawns on a flat disc placed at the caller's height, which is just above
            // head height for Frost.
            sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = radius;
            sh.rotation = new Vector3(90f, 0f, 0f);
            ParticleSystem.VelocityOverLifetimeModule v = ps.velocityOverLifetime;
            v.enabled = true;
            v.space = ParticleSystemSimulationSpace.World;
            v.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            v.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            v.y = new ParticleSystem.MinMaxCurve(-0.35f, -0.2f);
            ParticleSystem.NoiseModule n = ps.noise;
            n.enabled = true;
            n.strength = 0.3f;
            n.frequency = 0.5f;
            ParticleSystem.ColorOverLifetimeModule c = ps.colorOverLifetime;
            c.enabled = true;
            // The quicker fade-in (0.1) and later fade-out (0.8) keep flakes visible for most of
            // their fall.
            c.color = Fade(a, b, 0.1f, 0.8f);
            Start(ps);
        }

        // A low creeping mist of soft gaseous patches that billow and fade near the ground.
        private static void Ground(Transform root, string name, Material mat, float radius, float rate,
            Vector2 life, Vector2 size, Color c, float rise)
        {
            // Ground layers always sit 0.08 above the root and simulate in world space, so the
            // mist stays on the floor where it formed.
            ParticleSystem ps = New(root, name, mat, 0.08f, true);
            ParticleSystem.MainModule m = ps.main;
            m.startLifetime = Range(life);
            m.startSize = Range(size);
            // Random start rotation keeps identical soft puffs from looking stamped.
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
            // The cap of 12 matches the busiest setting: rate 4 with a lifetime up to 3 seconds
            // keeps about 12 alive.
            m.maxParticles = 12;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = rate;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = radius;
            sh.rotation = new Vector3(90f, 0f, 0f);
            ParticleSystem.VelocityOverLifetimeModule v = ps.velocityOverLifetime;
            v.enabled = true;
            v.space = ParticleSystemSimulationSpace.World;
            v.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            v.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            // The patches rise between half and the full rise value. Frost's 0.15 gives 0.075–0.15
            // units/s.
            v.y = new ParticleSystem.MinMaxCurve(rise * 0.5f, rise);
            ParticleSystem.SizeOverLifetimeModule sz = ps.sizeOverLifetime;
            sz.enabled = true;
            // Each patch swells from 0.7 to 1.3 times its start size, which gives the billowing
            // look.
            sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.3f));
            ParticleSystem.ColorOverLifetimeModule colors = ps.colorOverLifetime;
            colors.enabled = true;
            // Using the same colour at both ends leaves only alpha changing: it fades in to c's
            // alpha by 0.3, holds to 0.6, then fades out.
            colors.color = Fade(c, c, 0.3f, 0.6f);
            ps.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.Billboard;
            Start(ps);
        }

        // Particles circling the body in a flat ring. `spin` tumbles tilted coins/pebbles.
        private static void Orbit(Transform root, string name, Material mat, float y, float radius, float rate,
            float speed, Vector2 life, Vector2 size, Color a, Color b, float tilt, bool spin = false, bool alphaBlend = false)
        {
            // Local simulation keeps the ring centred on the fighter as it moves.
            ParticleSystem ps = New(root, name, mat, y, false);
            // Tilts the ring on X by tilt and on Z by half of it. For example tilt 20 gives
            // Euler(20, 0, 10), and a negative tilt leans the other way.
            ps.transform.localRotation = Quaternion.Euler(tilt, 0, tilt * 0.5f);
            ParticleSystem.MainModule m = ps.main;
            m.startLifetime = Range(life);
            m.startSize = Range(size);
            if (spin)
            {
                // A random start angle for each sprite, used only when spin is set.
                m.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
            }
            m.maxParticles = 16;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = rate;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Circle;   // born on a flat ring...
            sh.radius = radius;
            // A radius thickness of 0 spawns particles only on the circle's edge, so the ring has
            // a crisp radius.
            sh.radiusThickness = 0f;
            sh.rotation = new Vector3(90f, 0f, 0f);
            ParticleSystem.VelocityOverLifetimeModule v = ps.velocityOverLifetime; // ...then orbit around
            v.enabled = true;                                  // the local up axis, barely drifting
            v.space = ParticleSystemSimulationSpace.Local;     // up or down.
            // A negative speed reverses the orbit direction. The Arcane runesB ring uses this.
            v.orbitalY = new ParticleSystem.MinMaxCurve(speed);
            v.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            v.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            v.y = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
            if (spin)
            {
                ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
                rot.enabled = true;
                // Tumbling pebbles turn at a random rate between -1.5 and 1.5 radians per second.
                rot.z = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f);
            }
            ParticleSystem.ColorOverLifetimeModule c = ps.colorOverLifetime;
            c.enabled = true;
            c.color = Fade(a, b, 0.15f, 0.8f);
            Start(ps);
        }

        // Erratic lightning flashes — irregular bursts of streak bolts with stuttering brightness.
        private static void Crackle(Transform root, float y, float radius, float k, Color a, Color b)
        {
            // Crackle uses local simulation so the bolts stay on the body.
            ParticleSystem ps = New(root, "crackle", Dot, y, false);
            ParticleSystem.MainModule m = ps.main;
            // Very short lifetimes of 0.08–0.18 seconds make each streak read as a flash, not a
            // moving particle.
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.08f, 0.18f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(3f, 6f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.03f * k, 0.05f * k);
            // A 0.35-second loop sets the rhythm: the burst below fires at the start of each
            // cycle.
            m.duration = 0.35f;
            ParticleSystem.EmissionModule em = ps.emission;
            // A steady 4 per second keeps a few sparks between bursts.
            em.rateOverTime = 4f;
            // Each cycle may fire one burst of 5–9 bolts. With probability 0.55 about half of the
            // cycles skip it, which produces the irregular bursts.
            ParticleSystem.Burst burst = new ParticleSystem.Burst(0f, (short)5, (short)9, 1, 0.1f);
            burst.probability = 0.55f;
            em.SetBursts(new[] { burst });
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = radius;
            ParticleSystem.ColorOverLifetimeModule c = ps.colorOverLifetime;
            c.enabled = true;
            c.color = Fade(a, b, 0.01f, 0.5f);
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            // Stretch render draws each particle along its velocity, so the 3–6 units/s start
            // speed turns dots into streaks.
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.06f;
            r.lengthScale = 2.5f;
            Start(ps);
        }

        // Motes streaming inward and swirling around — being drawn into the creature.
        private static void Converge(Transform root, float y, float radius, float k, Color a, Color b)
        {
            // Local space keeps the drain centred on the fighter while motes converge.
            ParticleSystem ps = New(root, "drain", Dot, y, false);
            ParticleSystem.MainModule m = ps.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 1.5f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.04f * k, 0.09f * k);
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 14f;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = radius;
            // A thickness of 0.1 spawns motes only in the outer 10% of the sphere, so they start
            // at the edge.
            sh.radiusThickness = 0.1f;
            ParticleSystem.VelocityOverLifetimeModule v = ps.velocityOverLifetime;
            v.enabled = true;
            v.space = ParticleSystemSimulationSpace.Local;
            // The radial pull scales with the spawn radius, so every fighter size takes about the
            // same time to drain in. For Dark with r = 1 the radius is 2.2 and the pull 1.43
            // units/s. Over a 1.1–1.5 second lifetime that covers most of the distance to the
            // centre.
            v.radial = new ParticleSystem.MinMaxCurve(-radius * 0.65f);   // pull toward the centre
            v.orbitalY = new ParticleSystem.MinMaxCurve(1.2f);             // swirl as they come in
            ParticleSystem.ColorOverLifetimeModule cl = ps.colorOverLifetime;
            cl.enabled = true;
            cl.color = Fade(a, b, 0.3f, 0.85f);
            ParticleSystem.SizeOverLifetimeModule sz = ps.sizeOverLifetime;
            sz.enabled = true;
            // Motes shrink to 30% as they arrive, so they seem to be absorbed.
            sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));
            Start(ps);
        }

        // Leaves and petals fluttering downward with a gentle spin — alive, natural motion.
        private static void Leaves(Transform root, float h, float r, float k)
        {
            // The spawn ring sits near the top of the body (0.95 of h) and simulates in world
            // space, so leaves drift down past the fighter.
            ParticleSystem ps = New(root, "leaves", Leaf, h * 0.95f, true);
            ParticleSystem.MainModule m = ps.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 3.5f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.09f * k, 0.15f * k);
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
            // Each leaf gets a random green between the two colours. The leaf texture is white, so
            // this sets the final colour.
            m.startColor = new ParticleSystem.MinMaxGradient(Hex("#6fd64f"), Hex("#c6e04a"));
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 4f;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = r * 1.3f;
            sh.rotation = new Vector3(90f, 0f, 0f);
            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            // Over 2.5–3.5 seconds of life, a fall of 0.25–0.4 units/s drops each leaf about
            // 0.6–1.4 units.
            vel.y = new ParticleSystem.MinMaxCurve(-0.4f, -0.25f);   // gentle flutter down
            ParticleSystem.NoiseModule n = ps.noise;
            n.enabled = true;
            n.strength = 0.6f;
            n.frequency = 0.8f;
            ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-2.5f, 2.5f);
            ParticleSystem.ColorOverLifetimeModule c = ps.colorOverLifetime;
            c.enabled = true;
            // Colour over lifetime multiplies the start colour, so white keeps each leaf's green
            // and only fades its alpha.
            c.color = Fade(Color.white, Color.white, 0.1f, 0.8f);
            Start(ps);
        }

        // A constant sparse sparkle all around — quiet golden/luminous specks swelling & vanishing.
        private static void Twinkle(Transform root, float y, float radius, float k, Color a, Color b, float rate)
        {
            // Twinkle has no colour-over-lifetime module. Colour comes only from the random start
            // colour, and visibility from the size curve.
            ParticleSystem ps = New(root, "twinkle", Dot, y, false);
            ParticleSystem.MainModule m = ps.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.8f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.05f * k, 0.1f * k);
            m.startColor = new ParticleSystem.MinMaxGradient(a, b);
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = rate;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = radius;
            ParticleSystem.SizeOverLifetimeModule sz = ps.sizeOverLifetime;
            sz.enabled = true;
            // Size goes 0 → full at 30% of the lifetime → 0, so each speck swells and vanishes
            // within 0.4–0.8 seconds.
            sz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0f)));
            Start(ps);
        }

        // The aspect's light makes it LOOK — a visible glow, gently flickering or stuttering per element.
        private static void Glow(Transform root, Color c, float h, float r, float intensity, float flicker, float speed, bool stutter = false)
        {
            // The light is a sibling of the emitters under the aura container. It sits at 60% of
            // the body height.
            GameObject go = new GameObject("cb_aura_light");
            go.transform.SetParent(root, false);
            go.transform.localPosition = Vector3.up * h * 0.6f;
            Light l = go.AddComponent<Light>();
            l.color = c;
            // For example r = 0.3 gives 1.5, raised to 2.5; r = 1 gives 5; and r = 2 gives 10,
            // capped at 8.
            l.range = Mathf.Clamp(r * 5f, 2.5f, 8f);       // very close — just the fighters, never the room
            // This is only the starting value. AuraLight overwrites the intensity every frame from
            // Base.
            l.intensity = intensity;
            l.shadows = LightShadows.None;
            AuraLight al = go.AddComponent<AuraLight>();
            // The fields are set right after AddComponent. Awake has already run by then but reads
            // none of them, so the order is fine.
            al.Base = intensity; al.Amount = flicker; al.Speed = speed; al.Stutter = stutter;
        }

        // Stutter: a short sharp flare-up triggered at random moments (electric only).
        // Otherwise a per-aspect noise flicker with a session-random phase, so side-by-side auras
        // never breathe in unison.
        public class AuraLight : MonoBehaviour
        {
            /// <summary>
            /// Base is the resting intensity. Amount is the relative swing, or the flash height
            /// when Stutter is set. Speed scales time for the noise.
            /// </summary>
            public float Base = 1f, Amount = 0.2f, Speed = 1f;
            public bool Stutter;
            private Light m_light;
            private float m_seed, m_flash;

            private void Awake()
            {
                m_light = GetComponent<Light>();
                // A random offset from 0 to 100 shifts the noise time and serves as the second
                // Perlin coordinate. This separates lights created together.
                m_seed = UnityEngine.Random.value * 100f;
            }

            private void Update()
            {
                // Does nothing if the GameObject has no Light.
                if (m_light == null) return;
                float t = Time.time * Speed + m_seed;
                if (Stutter)
                {
                    // The chance per frame scales with frame time, so flashes start about 2.5
                    // times per second whatever the frame rate.
                    if (UnityEngine.Random.value < Time.deltaTime * 2.5f) m_flash = 1f;
                    // The flash decays at 8 per second, so a full flash fades in about 0.125
                    // seconds.
                    m_flash = Mathf.Max(0f, m_flash - Time.deltaTime * 8f);
                    // The rest level is 70% of Base. For Electric (Base 1.3, Amount 0.9) it rests
                    // at 0.91 and peaks at 1.3 × (0.7 + 1.44) ≈ 2.78.
                    m_light.intensity = Base * (0.7f + Amount * 1.6f * m_flash);
                }
                else
                {
                    // Perlin output of about 0–1 is mapped to -1..1, so intensity swings around
                    // Base by ±Amount. For Fire (1.4, 0.35) that is roughly 0.91–1.89.
                    m_light.intensity = Base * (1f + Amount * (Mathf.PerlinNoise(t, m_seed) * 2f - 1f));
                }
            }
        }

        // ---------- soft procedural puff textures ----------
        private static Texture2D NewTex(int n)
        {
            // These are uncompressed RGBA textures without mipmaps.
            Texture2D t = new Texture2D(n, n, TextureFormat.ARGB32, false);
            // Clamp keeps bilinear filtering from pulling opposite-edge pixels into the soft
            // borders.
            t.wrapMode = TextureWrapMode.Clamp;
            return t;
        }

        // Smooth radial falloff — the soft orb/dot everything defaults to.
        private static Texture2D DotTex()
        {
            Texture2D t = NewTex(32);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // The distance from the texture centre is measured at each pixel's centre and
                    // normalised by the 16-pixel radius. Corners exceed 1 and end up transparent.
                    float d = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(16f, 16f)) / 16f;
                    float a = Mathf.Clamp01(1f - d);
                    // A smoothstep of the linear falloff. For example a = 0.5 stays 0.5, while a =
                    // 0.9 becomes 0.972, which softens both the core and the edge.
                    a = a * a * (3f - 2f * a);
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            t.Apply();
            return t;
        }

        // A pointed leaf shape with a bright centre vein and lighter shading towards the middle.
        private static Texture2D LeafTex()
        {
            Texture2D t = NewTex(32);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float u = (x + .5f) / 32f, v = (y + .5f) / 32f;
                    float dx = Mathf.Abs(u - .5f) * 2f;            // 0 centre .. 1 left/right edge
                    float env = Mathf.Sin(v * Mathf.PI) * .8f;     // vertical taper (pointed at top/bottom)
                    // The leaf is opaque wherever its half-width envelope exceeds the distance
                    // from the centre line by 0.125 or more. Multiplying by 8 gives a short soft
                    // edge. At mid-height the envelope is 0.8, so the leaf spans 80% of the width.
                    float a = Mathf.Clamp01((env - dx) * 8f);      // leaf alpha
                    // Pixels within 0.08 of the centre line get the vein value. Elsewhere shading
                    // falls from about 1 near the vein to 0.85 at the edge.
                    float hi = dx < 0.08f ? 1.25f : (0.85f + 0.15f * (1f - dx)); // bright centre vein + body shading
                    t.SetPixel(x, y, new Color(hi, hi, hi, a));
                }
            t.Apply();
            return t;
        }

        // Convex pentagon shard: a pixel is inside when it lies on the inner side of every edge.
        private static Texture2D ShardTex()
        {
            Texture2D t = NewTex(32);
            // The pentagon corners are in texture UV space and listed clockwise from the top.
            Vector2[] c = { new Vector2(.5f, .95f), new Vector2(.9f, .62f), new Vector2(.78f, .12f), new Vector2(.25f, .08f), new Vector2(.08f, .55f) };
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    Vector2 p = new Vector2((x + .5f) / 32f, (y + .5f) / 32f);
                    bool inp = true;
                    for (int i = 0; i < c.Length; i++)
                    {
                        Vector2 a = c[i], b = c[(i + 1) % c.Length];
                        // For clockwise corners, a positive cross product puts the point to the
                        // left of an edge, which is outside. One such edge ends the test.
                        if ((b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x) > 0f) { inp = false; break; }
                    }
                    // Brightness rises with height and falls slightly to the right, from about
                    // 0.66 at the bottom to about 1.03 near the top point.
                    float s = .65f + .45f * p.y - .1f * p.x;        // lit towards the top
                    // Alpha is strictly 0 or 1, which gives the shard hard edges unlike the soft
                    // dot.
                    t.SetPixel(x, y, new Color(s, s, s, inp ? 1f : 0f));
                }
            t.Apply();
            return t;
        }

        // Four strokes of a hieroglyph: a vertical spine, two raised arms and one lower limb.
        private static Texture2D RuneTex()
        {
            Texture2D t = NewTex(32);
            (Vector2, Vector2)[] s =
            {
                (new Vector2(.5f, .1f), new Vector2(.5f, .9f)),
                (new Vector2(.5f, .62f), new Vector2(.8f, .85f)),
                (new Vector2(.5f, .62f), new Vector2(.2f, .85f)),
                (new Vector2(.5f, .35f), new Vector2(.78f, .18f)),
            };
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    Vector2 p = new Vector2((x + .5f) / 32f, (y + .5f) / 32f);
                    // Starts at 1 as an upper bound. The real distance to the nearest stroke is
                    // always smaller inside the texture.
                    float dist = 1f;
                    for (int i = 0; i < s.Length; i++)
                    {
                        Vector2 a = s[i].Item1, b = s[i].Item2, ab = b - a;
                        // Projects the pixel onto the stroke's line and clamps q to 0..1, so the
                        // nearest point stays between the stroke's ends.
                        float q = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
                        dist = Mathf.Min(dist, Vector2.Distance(p, a + ab * q));
                    }
                    float core = Mathf.Clamp01(1f - dist / .05f);    // bright stroke
                    float glow = Mathf.Clamp01(1f - dist / .16f) * .45f; // faint halo
                    // The brighter of core and halo wins. At distance 0.025 the core is 0.5 and
                    // the halo about 0.38, giving 0.5. At 0.1 only the halo remains, about 0.17.
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Max(core, glow)));
                }
            t.Apply();
            return t;
        }
    }
}
