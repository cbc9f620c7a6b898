/*
 * Builds a set of named, self-destroying effect prefabs and registers them with Jotunn's
 * PrefabManager: one capture effect per core tier, one release effect per aspect index 0 to 10,
 * and one break effect. Register first makes two procedural textures and their materials, which
 * every particle helper reads from static fields, so they must exist before any Build call. Build
 * makes an emptied prefab with a non-persistent network view and a 3 s timed destruction. A
 * callback then adds child particle systems and a light that LightPulse fades. CaptureName and
 * ReleaseName give the lookup names that match the registered prefabs.
 */
namespace Selnovia;

using UnityEngine;

/// <summary>Prefab-local effect building blocks. Vanilla burst/hit/stop and piece_place effects are not used;
/// only plain Unity ParticleSystems, lights and destructors on CB-made prefabs.</summary>
public static class CoreEffects
{
    public const string Capture = "cb_fx_capture";
    public const string Release = "cb_fx_release";   // no aspect chosen
    public const string Break = "cb_fx_break";

    /// <summary>
    /// Must match the names Register builds from tier.Level; tier 3 gives "cb_fx_capture_t3".
    /// </summary>
    public static string CaptureName(int tier) => "cb_fx_capture_t" + tier;
    /// <summary>
    /// Aspect.None maps to the plain Release name; any other aspect appends its enum member name.
    /// </summary>
    public static string ReleaseName(Aspect a) => a == Aspect.None ? Release : "cb_fx_release_" + a;

    static readonly Color Gold = new Color(1f, 0.85f, 0.35f);
    /// <summary>
    /// Ember and Red colour only the break effect.
    /// </summary>
    static readonly Color Ember = new Color(1f, 0.45f, 0.08f);
    static readonly Color Red = new Color(1f, 0.2f, 0.1f);

    /// <summary>Particle-shaped white dot, shared by every CB effect material.</summary>
    static Material s_dot;
    /// <summary>
    /// Ring falls back to the dot material when this is null.
    /// </summary>
    static Material s_ring;
    /// <summary>
    /// Null until Register runs, and stays null if no particle shader is found.
    /// </summary>
    public static Material DotMaterial => s_dot;

    public static void Register()
    {
        // Both materials come from the same shader lookup, so they are either both null or both
        // set.
        s_dot = MakeMaterial(MakeDotTexture());
        s_ring = MakeMaterial(MakeRingTexture());
        // Returning here registers no effect prefabs at all, so lookups by these names then find
        // nothing.
        if (s_dot == null) { Plugin.Log.LogWarning("CoreEffects: no particle shader, using vanilla effects only"); return; }

        foreach (var tier in CoreTiers.All)
        {
            var col = tier.Color;
            Color pale = Color.Lerp(tier.Color, Color.white, 0.55f);
            // col and pale are declared inside the loop, so each lambda captures its own tier's
            // colours.
            Build(CaptureName(tier.Level), root =>
            {
                Converge(root, col, pale);        // motes rake inward: the draw toward the core
                // The 0.35 s flare and 0.25 s ring delays fire them after the converge motes have
                // mostly arrived; the converge lasts at most 0.7 + 0.55 = 1.25 s.
                Flare(root, pale, 0.5f, 1.6f, 0.9f, 0.35f);
                Ring(root, col, 0.2f, 3.2f, 0.7f, 0.25f);
                PulseLight(root, col, 7f, 1.2f, 6f);
            });
        }
        // Each integer 0 to 10 is cast to Aspect; ColorOf returns Soulfire for Aspect.None or for
        // any aspect without a colour entry.
        for (int i = 0; i <= 10; i++)
        {
            Color col = CoreSkins.ColorOf((Aspect)i);
            Color pale = Color.Lerp(col, Color.white, 0.5f);
            Build(ReleaseName((Aspect)i), root =>
            {
                Pillar(root, pale, col);          // motes burst straight up
                Sparks(root, pale, col, 70, 3f, 7f);
                Ring(root, col, 0.3f, 4.5f, 0.6f, 0f);
                Flare(root, Color.white, 1.2f, 2.6f, 0.45f, 0f);
                PulseLight(root, col, 10f, 0.8f, 9f);
            });
        }
        Build(Break, root =>
        {
            Sparks(root, Red, Ember, 45, 4f, 8f);
            Ring(root, Red, 0.2f, 2.2f, 0.4f, 0f);
            Flare(root, Red, 0.6f, 1.4f, 0.3f, 0f);
            PulseLight(root, Red, 6f, 0.5f, 5f);
        });
        Plugin.Log.LogInfo("Selnovia effects registered");
    }

    /// <summary>Empty named prefab that destroys itself after 3s, no collider/renderer. Children carry the particles.</summary>
    static void Build(string name, System.Action<GameObject> fill)
    {
        // The removal loops below strip any collider and mesh components on the created prefab, so
        // only the child effects render.
        var go = Jotunn.Managers.PrefabManager.Instance.CreateEmptyPrefab(name, true);
        foreach (var c in go.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
        foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true)) Object.DestroyImmediate(mr);
        foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true)) Object.DestroyImmediate(mf);
        var zn = go.GetComponent<ZNetView>();
        if (zn != null)
        {
            // Not persistent, so spawned instances are not kept in saved world data; the synced
            // initial scale lets a scaled spawn show the same size on every client.
            zn.m_persistent = false;
            zn.m_syncInitialScale = true;
        }

        // The 3 s timeout outlasts the longest effect here, the capture flare at 0.35 + 0.9 = 1.25
        // s.
        var td = go.AddComponent<TimedDestruction>();
        td.m_timeout = 3f;
        td.m_triggerOnAwake = true;
        // Children are added before AddPrefab, so they are part of the registered prefab.
        fill(go);
        Jotunn.Managers.PrefabManager.Instance.AddPrefab(go);
    }

    static ParticleSystem NewSystem(GameObject root, string name, Material mat)
    {
        var child = new GameObject(name);
        child.transform.SetParent(root.transform, false);
        var ps = child.AddComponent<ParticleSystem>();
        // AddComponent can start the system playing, and Unity rejects changing main.duration on a
        // playing system, so it is stopped and cleared first.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.playOnAwake = true;
        main.loop = false;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;   // prefab scale (100 = huge core) scales everything
        // Local space keeps the particles attached to the prefab if it moves.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        var renderer = child.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = mat;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return ps;
    }

    /// <summary>
    /// The colour runs from a to b while alpha rises from 0 to 1 at inTime and falls back to 0 at
    /// the end; with the default 0.15, particles are fully opaque at 15% of their life.
    /// </summary>
    static Gradient Fade(Color a, Color b, float inTime = 0.15f)
    {
        var g = new Gradient();
        g.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, inTime), new GradientAlphaKey(0f, 1f) });
        return g;
    }

    /// <summary>Particles spawned in the outer shell of a wide sphere with an inward-radial velocity and a swirl,
    /// so they converge on the core.</summary>
    static void Converge(GameObject root, Color a, Color b)
    {
        var ps = NewSystem(root, "converge", s_dot);
        var main = ps.main;
        // At 220 per second over 0.7 s, about 154 motes spawn in the outer 15% of a 1.6-radius
        // sphere; moving inward at 3.2 for 0.55 s carries each about 1.76 units, roughly to the
        // centre.
        main.duration = 0.7f;
        main.startLifetime = 0.55f;
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.16f);
        var emission = ps.emission;
        emission.rateOverTime = 220f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 1.6f;
        shape.radiusThickness = 0.15f;
        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.radial = new ParticleSystem.MinMaxCurve(-3.2f);         // toward the core
        vel.orbitalY = new ParticleSystem.MinMaxCurve(2.5f);        // swirl as they go
        var col = ps.colorOverLifetime;
        col.enabled = true;
        col.color = Fade(a, b);
    }

    /// <summary>One burst particle that swells fast and fades: impact flash / lingering haze.</summary>
    static void Flare(GameObject root, Color c, float from, float to, float life, float delay)
    {
        var ps = NewSystem(root, "flare", s_dot);
        var main = ps.main;
        main.duration = 0.1f;
        main.startDelay = delay;
        main.startLifetime = life;
        main.startSpeed = 0f;
        // With startSize 1 and a curve multiplier of 1, the particle size equals the curve; the
        // capture flare goes 0.5, then 1.6 at 35% of its life, then 0.32 at the end.
        main.startSize = 1f;
        main.startColor = c;
        var emission = ps.emission;
        emission.rateOverTime = 0f;
        // A single particle comes from the burst alone, since the rate over time is zero.
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
        var shape = ps.shape;
        // With the shape disabled, the particle spawns at the system origin.
        shape.enabled = false;
        var size = ps.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, from), new Keyframe(0.35f, to), new Keyframe(1f, to * 0.2f)));
        var col = ps.colorOverLifetime;
        col.enabled = true;
        col.color = Fade(c, c, 0.05f);
    }

    /// <summary>Expanding flat ring drawn as a horizontal billboard: the shockwave.</summary>
    static void Ring(GameObject root, Color c, float from, float to, float life, float delay)
    {
        var ps = NewSystem(root, "ring", s_ring ?? s_dot);
        // The ring sits 0.6 units below the root, the same offset the pillar uses.
        ps.transform.localPosition = Vector3.up * -0.6f;
        var main = ps.main;
        main.duration = 0.1f;
        main.startDelay = delay;
        main.startLifetime = life;
        main.startSpeed = 0f;
        main.startSize = 1f;
        main.startColor = c;
        var emission = ps.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
        var shape = ps.shape;
        shape.enabled = false;
        var size = ps.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, from), new Keyframe(1f, to)));
        var col = ps.colorOverLifetime;
        col.enabled = true;
        col.color = Fade(c, c, 0.05f);
        // A horizontal billboard lies flat, so the ring texture reads as a ground shockwave.
        ps.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
    }

    /// <summary>Stretched upward motes: release channel rising out of the core.</summary>
    static void Pillar(GameObject root, Color a, Color b)
    {
        var ps = NewSystem(root, "pillar", s_dot);
        ps.transform.localPosition = Vector3.up * -0.6f;
        // Rotating -90 about X turns the cone's emission axis from +Z to +Y.
        ps.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f); // emit straight up
        var main = ps.main;
        main.duration = 0.25f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.7f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(6f, 11f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.22f);
        var emission = ps.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 45) });
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 6f;
        shape.radius = 0.45f;
        var col = ps.colorOverLifetime;
        col.enabled = true;
        col.color = Fade(a, b, 0.05f);
        var r = ps.GetComponent<ParticleSystemRenderer>();
        r.renderMode = ParticleSystemRenderMode.Stretch;
        // Stretch rendering lengthens each mote along its velocity, scaled by velocityScale and
        // lengthScale.
        r.velocityScale = 0.12f;
        r.lengthScale = 2f;
    }

    /// <summary>Gravity-pulled motes: release spill, break scatter.</summary>
    static void Sparks(GameObject root, Color a, Color b, int count, float minSpeed, float maxSpeed)
    {
        var ps = NewSystem(root, "sparks", s_dot);
        var main = ps.main;
        main.duration = 0.2f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(minSpeed, maxSpeed);
        main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.11f);
        main.gravityModifier = 1.2f;
        var emission = ps.emission;
        emission.rateOverTime = 0f;
        // Burst takes a short count; the callers pass 70 and 45.
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.3f;
        var col = ps.colorOverLifetime;
        col.enabled = true;
        col.color = Fade(a, b, 0.02f);
        var r = ps.GetComponent<ParticleSystemRenderer>();
        r.renderMode = ParticleSystemRenderMode.Stretch;
        r.velocityScale = 0.05f;
        r.lengthScale = 1.5f;
    }

    /// <summary>Short light pulse peaking at 15% of its duration.</summary>
    public class LightPulse : MonoBehaviour
    {
        public float Peak = 6f;
        public float Duration = 1f;
        float m_t;
        Light m_light;
        void Awake() => m_light = GetComponent<Light>();
        void Update()
        {
            m_t += Time.deltaTime;
            float f = Mathf.Clamp01(m_t / Duration);
            // Intensity rises linearly to Peak at 15% of Duration, then falls linearly to zero at
            // the end and stays there. With Duration 1.2, at t = 0.09 f is 0.075, giving half of
            // Peak.
            m_light.intensity = Peak * (f < 0.15f ? f / 0.15f : (1f - (f - 0.15f) / 0.85f));
        }
    }

    static void PulseLight(GameObject root, Color c, float peak, float duration, float range)
    {
        var child = new GameObject("light");
        child.transform.SetParent(root.transform, false);
        var l = child.AddComponent<Light>();
        l.color = c;
        l.range = range;
        // Starting at zero avoids a full-bright frame before the first Update sets the intensity.
        l.intensity = 0f;
        l.shadows = LightShadows.None;
        var p = child.AddComponent<LightPulse>();
        p.Peak = peak;
        p.Duration = duration;
    }

    /// <summary>Unlit sprite shader on particle planes; legacy additive particle shader as fallback.</summary>
    static Material MakeMaterial(Texture2D tex)
    {
        var sh = Shader.Find("Sprites/Default");
        if (sh == null) sh = Shader.Find("Legacy Shaders/Particles/Additive");
        // A null here makes Register skip building every effect.
        if (sh == null) return null;
        return new Material(sh) { mainTexture = tex, name = "cb_particle" };
    }
    static Texture2D MakeDotTexture()
    {
        var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
        {
            // d is the distance from the centre in radii, and alpha is a smoothstep of 1 - d; at d
            // = 0.5 alpha is 0.5, and it is 0 from the edge outward.
            float d = Vector2.Distance(new Vector2(x, y), new Vector2(32f, 32f)) / 32f;
            float a = Mathf.Clamp01(1f - d);
            a = a * a * (3f - 2f * a); // smoothstep
            tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
        }
        // Apply uploads the SetPixel changes to the GPU; without it the material would sample the
        // unset texture.
        tex.Apply();
        return tex;
    }

    /// <summary>Bright ring at radius 0.85 of a 128px disc: the expanding-shockwave stamp.</summary>
    static Texture2D MakeRingTexture()
    {
        var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
        {
            float d = Vector2.Distance(new Vector2(x, y), new Vector2(64f, 64f)) / 64f;
            // Alpha peaks at d = 0.85 and reaches 0 at 0.73 and 0.97; at d = 0.91 it is 0.5 before
            // squaring and 0.25 after.
            float a = Mathf.Clamp01(1f - Mathf.Abs(d - 0.85f) / 0.12f);
            tex.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
        }
        tex.Apply();
        return tex;
    }
}
