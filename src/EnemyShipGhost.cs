using System.Collections.Generic;
using UnityEngine;

namespace Selnovia;

// The look of a hostile ship: a pair of flickering green lanterns above the hull and a low green mist around it. The mist stops once
// the ship is sinking.
public class EnemyShipGhost : MonoBehaviour
{
    private readonly List<Light> m_lights = new List<Light>();
    private ParticleSystem m_mist;
    private Ship m_ship;
    private float m_seed;
    private static Material s_spark, s_mistMat;

    private void Start()
    {
        m_ship = GetComponent<Ship>();
        if (m_ship == null || !EnemyShips.IsEnemy(m_ship) || m_ship.m_floatCollider == null || Player.IsPlacementGhost(gameObject))
        { Destroy(this); return; }
        m_seed = UnityEngine.Random.value * 10f;
        bool big = EnemyShips.Scheme(m_ship) == 1;
        var c = m_ship.m_floatCollider;
        var ci = transform.InverseTransformPoint(c.transform.TransformPoint(c.center));
        var ss = Vector3.Scale(c.size, c.transform.lossyScale);
        if (s_spark == null) s_spark = new Material(Shader.Find("Sprites/Default")) { color = new Color(0.6f, 1f, 0.7f), name = "cb_ghost_spark" };
        foreach (float side in new[] { 0.42f, -0.42f })   // a pair of lanterns, fore and aft of the hull's centre
        {
            var lo = new GameObject("cb_ghost_lantern");
            lo.transform.SetParent(transform, false);
            lo.transform.localPosition = new Vector3(0f, ci.y + 2.2f, ci.z + ss.z * side);
            var l = lo.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(0.45f, 1f, 0.6f);
            l.range = big ? 11f : 8f;
            l.intensity = 1.2f;
            l.shadows = LightShadows.None;
            m_lights.Add(l);
            var spark = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(spark.GetComponent<Collider>());
            spark.transform.SetParent(lo.transform, false);
            spark.transform.localScale = Vector3.one * 0.18f;
            var sr = spark.GetComponent<Renderer>();
            sr.sharedMaterial = s_spark;
            sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        // one mist emitter around the hull, a little above its centre
        var em = new GameObject("cb_ghost_mist");
        em.SetActive(false);             // configure it before it wakes up
        em.transform.SetParent(transform, false);
        em.transform.localPosition = new Vector3(ci.x, ci.y + 0.4f, ci.z);
        m_mist = em.AddComponent<ParticleSystem>();
        var mpf = m_mist.main;
        mpf.loop = true;
        mpf.playOnAwake = true;
        mpf.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
        mpf.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.3f);
        mpf.startSize = new ParticleSystem.MinMaxCurve(2.5f, 5f);
        mpf.startColor = new ParticleSystem.MinMaxGradient(new Color(0.4f, 1f, 0.6f, big ? 0.16f : 0.09f), new Color(0.6f, 0.9f, 0.8f, big ? 0.1f : 0.05f));
        mpf.simulationSpace = ParticleSystemSimulationSpace.World;
        mpf.maxParticles = big ? 60 : 30;
        mpf.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        var ems = m_mist.emission;
        ems.rateOverTime = big ? 10f : 5f;
        var shp = m_mist.shape;
        shp.shapeType = ParticleSystemShapeType.Box;
        shp.scale = new Vector3(ss.x * 1.1f, 0.6f, ss.z * 1.05f);
        var col = m_mist.colorOverLifetime;
        col.enabled = true;
        var fade = new Gradient();         // fade in, then out again
        fade.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(0f, 1f) });
        col.color = fade;
        if (s_mistMat == null) s_mistMat = new Material(Shader.Find("Sprites/Default")) { mainTexture = MythicLights.GlowTex(), name = "cb_ghost_mist" };
        var pr = em.GetComponent<ParticleSystemRenderer>();
        pr.sharedMaterial = s_mistMat;
        pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        em.SetActive(true);
        Plugin.Log.LogInfo("navy: " + Utils.GetPrefabName(gameObject) + " sails as the " + EnemyShips.SchemeNames[EnemyShips.Scheme(m_ship)]);
    }

    private void Update()
    {
        float t = Time.time + m_seed;
        for (int i = 0; i < m_lights.Count; i++)   // warm flicker on the lanterns
            if (m_lights[i] != null) m_lights[i].intensity = 0.85f + 0.5f * Mathf.PerlinNoise(t * 2.3f, i * 7.1f);
        if (m_mist != null && m_mist.isEmitting && ShipSinkingCheck.Sinking(m_ship))
            m_mist.Stop();
    }
}
