/*
 * Dresses a hostile ship with ghostly effects. Start runs once per ship: it checks for an enemy
 * ship with a float collider that is not a placement preview, then builds two child lanterns, each
 * a light with a small glowing sphere, and one mist emitter sized from the float collider's box.
 * Scheme 1 ships get wider lights and denser, more opaque mist. Update then flickers each lantern
 * from Perlin noise and stops the mist once the ship is reported sinking. Both materials are
 * static, made on first need and shared by every ghost ship.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Selnovia;

// The look of a hostile ship: a pair of flickering green lanterns above the hull and a low green mist around it. The mist stops once
// the ship is sinking.
public class EnemyShipGhost : MonoBehaviour
{
    /// <summary>
    /// Filled in Start and read by Update, which skips entries that have been destroyed.
    /// </summary>
    private readonly List<Light> m_lights = new List<Light>();
    private ParticleSystem m_mist;
    private Ship m_ship;
    /// <summary>
    /// A random offset of 0 to 10 s into the noise, so ships near each other do not flicker in
    /// step.
    /// </summary>
    private float m_seed;
    private static Material s_spark, s_mistMat;

    private void Start()
    {
        m_ship = GetComponent<Ship>();
        // Removing the component, rather than just returning, means Update never runs on other
        // ships or on previews.
        if (m_ship == null || !EnemyShips.IsEnemy(m_ship) || m_ship.m_floatCollider == null || Player.IsPlacementGhost(gameObject))
        { Destroy(this); return; }
        m_seed = UnityEngine.Random.value * 10f;
        bool big = EnemyShips.Scheme(m_ship) == 1;
        var c = m_ship.m_floatCollider;
        // The collider's centre is moved into the ship's own space, so the children placed below
        // sit relative to the hull whatever the collider's own offset.
        var centre = transform.InverseTransformPoint(c.transform.TransformPoint(c.center));
        // This is the size in world units: a collider 4 long on a child scaled 1.5 gives 6 m, so
        // the lanterns sit 2.52 m fore and aft of centre.
        var size = Vector3.Scale(c.size, c.transform.lossyScale);
        if (s_spark == null) s_spark = new Material(Shader.Find("Sprites/Default")) { color = new Color(0.6f, 1f, 0.7f), name = "cb_ghost_spark" };
        foreach (float side in new[] { 0.42f, -0.42f })   // a pair of lanterns, fore and aft of the hull's centre
        {
            var lantern = new GameObject("cb_ghost_lantern");
            lantern.transform.SetParent(transform, false);
            lantern.transform.localPosition = new Vector3(0f, centre.y + 2.2f, centre.z + size.z * side);
            var l = lantern.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(0.45f, 1f, 0.6f);
            l.range = big ? 11f : 8f;
            l.intensity = 1.2f;
            l.shadows = LightShadows.None;
            m_lights.Add(l);
            var spark = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The sphere is only for looks, and its collider would otherwise touch players and the
            // hull.
            Destroy(spark.GetComponent<Collider>());
            spark.transform.SetParent(lantern.transform, false);
            spark.transform.localScale = Vector3.one * 0.18f;
            var sr = spark.GetComponent<Renderer>();
            sr.sharedMaterial = s_spark;
            sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        // one mist emitter around the hull, a little above its centre
        var emitter = new GameObject("cb_ghost_mist");
        emitter.SetActive(false);             // configure it before it wakes up
        emitter.transform.SetParent(transform, false);
        emitter.transform.localPosition = new Vector3(centre.x, centre.y + 0.4f, centre.z);
        m_mist = emitter.AddComponent<ParticleSystem>();
        var main = m_mist.main;
        main.loop = true;
        main.playOnAwake = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.3f);
        main.startSize = new ParticleSystem.MinMaxCurve(2.5f, 5f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.4f, 1f, 0.6f, big ? 0.16f : 0.09f), new Color(0.6f, 0.9f, 0.8f, big ? 0.1f : 0.05f));
        // World space leaves mist behind as the ship moves, trailing it rather than carrying it
        // fixed to the hull.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = big ? 60 : 30;
        // The mist keeps running off screen, so it is already spread out when the ship comes into
        // view.
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        var emission = m_mist.emission;
        emission.rateOverTime = big ? 10f : 5f;
        var shape = m_mist.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(size.x * 1.1f, 0.6f, size.z * 1.05f);
        var col = m_mist.colorOverLifetime;
        col.enabled = true;
        var fade = new Gradient();         // fade in, then out again
        fade.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(0f, 1f) });
        col.color = fade;
        if (s_mistMat == null) s_mistMat = new Material(Shader.Find("Sprites/Default")) { mainTexture = MythicLights.GlowTex(), name = "cb_ghost_mist" };
        var mistRenderer = emitter.GetComponent<ParticleSystemRenderer>();
        mistRenderer.sharedMaterial = s_mistMat;
        mistRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        emitter.SetActive(true);
        Plugin.Log.LogInfo("navy: " + Utils.GetPrefabName(gameObject) + " sails as the " + EnemyShips.SchemeNames[EnemyShips.Scheme(m_ship)]);
    }

    private void Update()
    {
        float t = Time.time + m_seed;
        for (int i = 0; i < m_lights.Count; i++)   // warm flicker on the lanterns
            if (m_lights[i] != null) m_lights[i].intensity = 0.85f + 0.5f * Mathf.PerlinNoise(t * 2.3f, i * 7.1f);
        // The isEmitting check makes Stop run only once, and particles already out fade over their
        // lifetimes.
        if (m_mist != null && m_mist.isEmitting && ShipSinkingCheck.Sinking(m_ship))
            m_mist.Stop();
    }
}
