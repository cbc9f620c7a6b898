/*
 * Builds the ember aura shown on alphas: a GameObject parented to the creature, with rising
 * particle embers and an ember-coloured point light that Smoulder makes flicker. Every size is
 * scaled from the creature's height, with a floor of 0.6, and the caller receives the root so it
 * can remove the whole aura at once.
 */
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    public static class AlphaFx
    {
        public readonly static Color Ember = new Color(1f, 0.45f, 0.08f);
        public readonly static Color EyeYellow = new Color(1f, 0.85f, 0.2f);

        public static GameObject Aura(Character c)
        {
            GameObject root = new GameObject("cb_alpha_aura");
            root.transform.SetParent(c.transform, false);
            // For a height of 2, this gives an emission rate of 42 per second, a 0.9 × 0.9 × 1.7
            // box and a light range of 4.5.
            float size = Mathf.Max(0.6f, c.GetHeight());
            GameObject embers = new GameObject("embers");
            embers.transform.SetParent(root.transform, false);
            embers.transform.localPosition = Vector3.up * size * 0.5f;
            ParticleSystem ps = embers.AddComponent<ParticleSystem>();
            // A newly added ParticleSystem may already be playing, and Unity does not allow
            // setting the duration while it plays. So it is stopped and cleared before being
            // configured, and started again with Play at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.duration = 2f;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.1f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.012f * size, 0.030f * size);
            main.startColor = new ParticleSystem.MinMaxGradient(Ember, new Color(1f, 0.15f, 0.05f));
            // Negative gravity makes the embers drift upward. World simulation space leaves the
            // emitted embers behind as the creature moves.
            main.gravityModifier = -0.15f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 200;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 22f + 10f * size;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(0.45f * size, 0.45f * size, 0.85f * size);
            // Tilting by -90 degrees on X points the box's long local Z axis upward.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.8f, 0.4f), 0f), new GradientColorKey(new Color(0.8f, 0.1f, 0.02f), 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.4f;
            noise.frequency = 0.8f;
            embers.GetComponent<ParticleSystemRenderer>().material = CoreEffects.DotMaterial;
            ps.Play();
            GameObject gl = new GameObject("glow");
            gl.transform.SetParent(root.transform, false);
            gl.transform.localPosition = Vector3.up * size * 0.7f;
            Light light = gl.AddComponent<Light>();
            light.color = Ember;
            light.range = 2.5f + size;
            light.intensity = 1.4f;
            light.shadows = LightShadows.None;
            // Added after the intensity is set, because Smoulder's Awake runs during AddComponent
            // and takes the current intensity as its base.
            gl.AddComponent<Smoulder>();
            return root;
        }
    }

    /// <summary>
    /// Flickers the Light on the same GameObject, scaling its starting intensity by 0.75 to 1.1
    /// with Perlin noise. A base of 1.4 swings between about 1.05 and 1.54.
    /// </summary>
    public class Smoulder : MonoBehaviour
    {
        private Light m_light;
        private float m_base;
        private float m_seed;
        private void Awake()
        {
            m_light = GetComponent<Light>();
            m_base = m_light != null ? m_light.intensity : 1f;
            // A random seed for each instance keeps nearby auras from flickering in step.
            m_seed = Rng.Value * 10f;
        }
        private void Update()
        {
            if (m_light == null) return;
            m_light.intensity = m_base * (0.75f + 0.35f * Mathf.PerlinNoise(m_seed, Time.time * 1.3f));
        }
    }
}
