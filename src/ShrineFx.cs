/*
 * Static factories that build the Soul Shrine's effects at runtime as fresh GameObjects: a small
 * light, looping particle systems (motes, a rising spiral, orbiting swirls), a SoulStream helix
 * tether, and a birth coroutine with a one-shot burst. Each particle builder stops and clears the
 * newly added system, sets up its modules, then calls Play, so every setting is in place before
 * anything is emitted. All particles draw with CoreEffects.DotMaterial, while line strands and
 * particle trails share one lazily made Sprites/Default material. Birth must be started as a
 * coroutine by the caller; it creates and later destroys its own light and core visual.
 */
using UnityEngine;

namespace Selnovia
{
    // Shared particle vocabulary for the Soul Shrine. A soft round mote - no square particle billboards.
    public static class ShrineFx
    {
        /// <summary>
        /// Shared by every LineRenderer and particle trail made here; whichever of Stream,
        /// RisingSpiral or Swirl runs first creates it, and it is kept for later calls.
        /// </summary>
        private static Material s_line;

        // Boost a colour's saturation (keeping its hue) so captured jewel tones read on stone-grey rock.
        public static Color Vivid(Color c)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            // Colours with saturation under 0.08 are near grey and come back unchanged, so white
            // or grey is not pushed into an arbitrary hue. Otherwise saturation is raised to at
            // least 0.8 and value is forced to 1: HSV(0.6, 0.3, 0.5) becomes HSV(0.6, 0.8, 1).
            return s < 0.08f ? c : Color.HSVToRGB(h, Mathf.Max(s, 0.8f), 1f);
        }

        // Soft coloured light for the shared glow.
        public static Light AddLight(Transform parent, Color col)
        {
            // Parenting with worldPositionStays false puts the light at the parent's origin, so it
            // moves with the parent.
            var go = new GameObject("cb_egg_light"); go.transform.SetParent(parent, false);
            var l = go.AddComponent<Light>();
            l.color = col; l.range = 3f; l.intensity = 1f; l.shadows = LightShadows.None;
            return l;
        }

        // Small rising motes inside the egg.
        public static ParticleSystem Motes(Transform parent, Color col)
        {
            var go = new GameObject("cb_egg_motes"); go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared straight after AddComponent, because main.duration cannot be
            // changed while the system is playing; Play is called only after setup.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            // A negative start speed on a sphere shape sends particles inward from the thin outer
            // shell (radius 0.7). At 0.55 per second over 1.2 s they travel about 0.66, so they
            // fade out close to the centre.
            main.loop = true; main.duration = 2f; main.startLifetime = 1.2f; main.startSpeed = -0.55f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
            main.startColor = new ParticleSystem.MinMaxGradient(col, Color.Lerp(col, Color.white, 0.6f));
            // Local space keeps live motes attached to the parent as it moves. At 20 per second
            // with a 1.2 s life, about 24 are alive at once, far below the 300 cap.
            main.simulationSpace = ParticleSystemSimulationSpace.Local; main.maxParticles = 300;
            var em = ps.emission; em.rateOverTime = 20f;
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 0.7f; sh.radiusThickness = 0.1f;
            // The white gradient leaves start colours alone and only shapes alpha: it fades in to
            // full at 30% of life, then fades out to zero.
            var ce = ps.colorOverLifetime; ce.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new [] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new [] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(0f, 1f) });
            ce.color = g;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.material = CoreEffects.DotMaterial;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
            return ps;
        }

        // A living helix - two intertwined strands that coil and spiral around a bright core, so the tether
        // reads as soul-essence pouring up rather than a plain beam. `power` drives its life and glow.
        public static SoulStream Stream(Transform parent, Color col, Color col2)
        {
            if (s_line == null) s_line = new Material(Shader.Find("Sprites/Default"));
            var go = new GameObject("cb_egg_stream"); go.transform.SetParent(parent, false);
            var stream = go.AddComponent<SoulStream>();
            // Strand 0 uses col and strand 1 uses col2. Their points are left unset here, because
            // SoulStream writes them in world space every LateUpdate.
            for (int i = 0; i < 2; i++)
            {
                var child = new GameObject("strand" + i); child.transform.SetParent(go.transform, false);
                var lr = child.AddComponent<LineRenderer>();
                lr.material = s_line; lr.useWorldSpace = true;
                // Must match SoulStream.Points, since LateUpdate writes exactly that many
                // positions into each strand.
                lr.positionCount = SoulStream.Points; lr.numCapVertices = 2;
                // This curve only sets relative width along the strand; SoulStream sets the
                // absolute scale each frame through widthMultiplier.
                lr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.2f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0.35f));
                var grad = new Gradient();
                var c = i == 0 ? col : col2;
                var bright = Color.Lerp(c, Color.white, 0.2f);
                // Alpha rises from 0 to 0.85 by 20% of the length, holds to 80%, then drops to
                // 0.2, so each strand fades in at From.
                grad.SetKeys(
                    new [] { new GradientColorKey(c, 0f), new GradientColorKey(bright, 0.5f), new GradientColorKey(bright, 1f) },
                    new [] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f, 0.2f), new GradientAlphaKey(0.85f, 0.8f), new GradientAlphaKey(0.2f, 1f) });
                lr.colorGradient = grad;
                stream.Strands.Add(lr);
            }
            var coreGo = new GameObject("core"); coreGo.transform.SetParent(go.transform, false);
            var core = coreGo.AddComponent<LineRenderer>();
            core.material = s_line; core.useWorldSpace = true; core.positionCount = 2;
            core.widthCurve = new AnimationCurve(new Keyframe(0f, 0.4f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0.6f));
            // The core is a two-point line from fully transparent at its start to alpha 0.22 at
            // its end, a faint glow under the strands.
            var coreStart = col; coreStart.a = 0f;
            var coreEnd = col; coreEnd.a = 0.22f;
            core.startColor = coreStart; core.endColor = coreEnd;
            stream.Core = core;
            return stream;
        }

        // A drifting, narrowing spiral born low in the shrine and climbing a cone to bathe the dome in light.
        public static ParticleSystem RisingSpiral(Transform shrine, Color col)
        {
            var go = new GameObject("cb_shrine_rise"); go.transform.SetParent(shrine, false);
            // The spawn ring sits 0.1 above the shrine's origin.
            go.transform.localPosition = Vector3.up * 0.1f;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.duration = 2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 2.4f);
            // With zero start speed, all motion comes from the velocity-over-lifetime settings
            // below.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.07f);
            main.startColor = new ParticleSystem.MinMaxGradient(col, Color.Lerp(col, Color.white, 0.6f));
            main.simulationSpace = ParticleSystemSimulationSpace.Local; main.maxParticles = 300;
            var em = ps.emission; em.rateOverTime = 10f;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Circle; sh.radius = 0.75f; sh.radiusThickness = 0.1f;
            sh.rotation = new Vector3(90f, 0f, 0f);
            var vo = ps.velocityOverLifetime; vo.enabled = true; vo.space = ParticleSystemSimulationSpace.Local;
            vo.orbitalX = 0f; vo.orbitalZ = 0f; vo.orbitalY = 2.5f;
            vo.x = new ParticleSystem.MinMaxCurve(0f, 0f); vo.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            // The ring climbs while radial -0.28 pulls it inward. Over a 2.4 s life a particle
            // rises up to 2.52 and its radius shrinks by 0.67, from 0.75 to about 0.08; at 1.8 s
            // it ends near radius 0.25.
            vo.y = new ParticleSystem.MinMaxCurve(0.75f, 1.05f);
            vo.radial = new ParticleSystem.MinMaxCurve(-0.28f);
            var ce = ps.colorOverLifetime; ce.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new [] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new [] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.15f), new GradientAlphaKey(0.9f, 0.7f), new GradientAlphaKey(0f, 1f) });
            ce.color = g;
            var so = ps.sizeOverLifetime; so.enabled = true;
            // Size grows from 0.6 to full size at mid-life, then shrinks to 0.3 of its start size.
            so.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0.3f)));
            var trails = ps.trails; trails.enabled = true;
            trails.lifetime = new ParticleSystem.MinMaxCurve(0.45f);
            // Trails last 0.45 s, taper to zero width, take the particle's colour and vanish with
            // it.
            trails.widthOverTrail = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f)));
            trails.inheritParticleColor = true; trails.dieWithParticles = true;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.material = CoreEffects.DotMaterial;
            // Also made here, because the trails need this material even if Stream has never run.
            if (s_line == null) s_line = new Material(Shader.Find("Sprites/Default"));
            r.trailMaterial = s_line;
            ps.Play();
            return ps;
        }

        // One swirl following a closed circular orbit traced through its trails; stagger `delay` across several.
        public static ParticleSystem Swirl(Transform parent, Color col, float radius, float delay)
        {
            var go = new GameObject("cb_egg_swirl"); go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.duration = 2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 1.8f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.08f);
            main.startColor = new ParticleSystem.MinMaxGradient(col, Color.Lerp(col, Color.white, 0.2f));
            main.simulationSpace = ParticleSystemSimulationSpace.Local; main.maxParticles = 250;
            var em = ps.emission; em.rateOverTime = 15f;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Circle; sh.radius = radius; sh.radiusThickness = 0.15f;
            sh.rotation = new Vector3(90f, 0f, 0f); // circle around local Y, matching the orbit direction
            // Delays the first emission, so swirls built with different delays start out of step.
            // The ring radius comes from the caller.
            main.startDelay = delay;
            var vo = ps.velocityOverLifetime; vo.enabled = true; vo.space = ParticleSystemSimulationSpace.Local;
            vo.orbitalX = 0f; vo.orbitalZ = 0f; vo.orbitalY = 3f;
            // With a life of up to 1.8 s, the inward pull shrinks the orbit by at most 0.45. The y
            // range adds only a small vertical wobble.
            vo.radial = new ParticleSystem.MinMaxCurve(-0.25f);
            vo.x = new ParticleSystem.MinMaxCurve(0f, 0f); vo.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            vo.y = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);
            var ce = ps.colorOverLifetime; ce.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new [] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new [] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            ce.color = g;
            var trails = ps.trails; trails.enabled = true;
            trails.lifetime = new ParticleSystem.MinMaxCurve(0.35f);
            trails.widthOverTrail = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f)));
            trails.inheritParticleColor = true; trails.dieWithParticles = true;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.material = CoreEffects.DotMaterial;
            if (s_line == null) s_line = new Material(Shader.Find("Sprites/Default"));
            r.trailMaterial = s_line;
            ps.Play();
            return ps;
        }

        // A short release at the shrine: a burst and a flare of light, then the fresh soul core pops out and
        // drifts into its slot.
        public static System.Collections.IEnumerator Birth(Vector3 at, Vector3 slot, Color col, int skin)
        {
            // Burst destroys its own object, so nothing needs tracking here.
            Burst(at, col);

            var lgo = new GameObject("cb_birth_light"); lgo.transform.position = at;
            var l = lgo.AddComponent<Light>();
            l.color = col; l.range = 10f; l.shadows = LightShadows.None;

            // The core visual is built with the given skin at scale 0.25. The loop below then
            // drives it through localScale.
            GameObject drop = SoulCoreItems.MakeCoreVisual(0.25f, skin);
            drop.transform.position = at;

            // The whole release takes 0.9 s of frame time. The light fades from intensity 7 to 0
            // along the way.
            const float Life = 0.9f;
            float t = 0f;
            while (t < Life)
            {
                t += Time.deltaTime;
                float a = t / Life;
                // These null checks keep the loop running if either object has already been
                // destroyed during an earlier yield.
                if (l != null) l.intensity = Mathf.Lerp(7f, 0f, a);
                if (drop != null)
                {
                    // Scale grows from 1 to 1.8 over the first 20%, then shrinks to 0.4. At a =
                    // 0.5 the scale is 1.8 − 1.4 × 0.375 = 1.275.
                    float pop = a < 0.2f ? Mathf.Lerp(1f, 1.8f, a / 0.2f) : Mathf.Lerp(1.8f, 0.4f, (a - 0.2f) / 0.8f);
                    drop.transform.localScale = Vector3.one * pop;
                    // The core stays at the burst point until a = 0.25, then eases into the slot.
                    // At a = 0.5 the eased fraction is about 0.26 of the way.
                    drop.transform.position = Vector3.Lerp(at, slot, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((a - 0.25f) / 0.75f)));
                    drop.transform.rotation = Quaternion.Euler(0f, t * 600f, 0f);
                }
                yield return null;
            }
            // Cleanup after the loop; Lerp and Clamp01 cap the final frame, where t can slightly
            // exceed Life.
            if (lgo != null) Object.Destroy(lgo);
            if (drop != null) Object.Destroy(drop);
        }

        // One-shot burst that sprays outward from `at`.
        private static void Burst(Vector3 at, Color col)
        {
            var go = new GameObject("cb_birth_burst"); go.transform.position = at;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            // Emits only through the two bursts, 90 particles and then 40, 130 in total and under
            // the 200 cap. The emission rate is zero.
            main.loop = false; main.duration = 0.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.3f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.16f);
            main.startColor = new ParticleSystem.MinMaxGradient(col, Color.white);
            main.gravityModifier = 0.25f;
            // World space lets the spray drift freely and fall under the 0.25 gravity modifier.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 200;
            var em = ps.emission; em.rateOverTime = 0f;
            em.SetBursts(new [] { new ParticleSystem.Burst(0f, (short)90), new ParticleSystem.Burst(0.12f, (short)40) });
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 0.15f;
            var ce = ps.colorOverLifetime; ce.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new [] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new [] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            ce.color = g;
            go.GetComponent<ParticleSystemRenderer>().material = CoreEffects.DotMaterial;
            ps.Play();
            // 2.5 s is longer than the 0.12 s second burst plus the 1.3 s longest lifetime, so
            // every particle has died before removal.
            Object.Destroy(go, 2.5f);
        }
    }
}
