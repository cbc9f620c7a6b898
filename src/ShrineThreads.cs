/*
 * Draws glowing threads from a point above the shrine to each live worker in reach, but only while
 * the local player is within 32 units of the shrine or has this container open in the inventory
 * window. Update is called with the worker list. Each call re-filters that list, grows a pool of
 * LineRenderers parented to the shrine, bends each line into a sagging quadratic Bezier curve and
 * writes three motes per thread into one shared buffer. That buffer is then pushed to a single
 * particle system, which is created lazily. Per-worker dictionaries carry the last seen task
 * string and the flare start time from one call to the next.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Selnovia
{
    /// <summary>
    /// A thread from the shrine to every worker within reach. It is drawn while the player stands
    /// at the shrine or has its container open.
    ///
    /// A thread flickers while its worker is strained and flares briefly when the worker's task
    /// changes. A few motes drift along it back toward the shrine.
    ///
    /// Everything is one LineRenderer per worker plus one batched particle system.
    /// </summary>
    public class ShrineThreads
    {
        /// <summary>
        /// Sample count for each curve; the line's positionCount and the m_pts buffer are both
        /// sized from it, so the three must stay equal.
        /// </summary>
        const int Points = 18;
        const int MotesPer = 3;
        /// <summary>
        /// Compared as a squared distance, so this is really a 1024 threshold on sqrMagnitude and
        /// is measured in 3D, height included.
        /// </summary>
        const float ShowWithin = 32f;

        readonly Transform m_shrine;
        readonly Container m_container;
        readonly List<LineRenderer> m_lines = new List<LineRenderer>();
        ParticleSystem m_motes;
        static Material s_mat;
        ParticleSystem.Particle[] m_buf = new ParticleSystem.Particle[0];
        /// <summary>
        /// Keyed by the worker's instance ID; holds the task string from the previous call so a
        /// change can be detected.
        /// </summary>
        readonly Dictionary<int, string> m_lastBoard = new Dictionary<int, string>();
        /// <summary>
        /// Time.time at which each worker's most recent task change was seen.
        /// </summary>
        readonly Dictionary<int, float> m_pulse = new Dictionary<int, float>();
        readonly Vector3[] m_pts = new Vector3[Points];

        public ShrineThreads(Transform shrine, Container container)
        {
            m_shrine = shrine;
            m_container = container;
        }

        /// <summary>
        /// Looks up the worker's aspect colour as an HTML string and falls back to the shrine gold
        /// if the aspect has no entry or the string fails to parse.
        /// </summary>
        static Color ColorOf(Character c)
        {
            var a = Aspects.Get(c);
            string html;
            Color col;
            if (!Aspects.Color.TryGetValue(a, out html) || !ColorUtility.TryParseHtmlString(html, out col)) return ShrineLook.Gold;
            return col;
        }

        public void Update(List<Character> workers)
        {
            var me = Player.m_localPlayer;
            bool inGui = InventoryGui.instance != null && InventoryGui.IsVisible()
                         && InventoryGui.instance.m_currentContainer == m_container;
            bool atHeart = me != null
                && (me.transform.position - m_shrine.position).sqrMagnitude < ShowWithin * ShowWithin;
            var hover = me != null ? me.GetHoverCreature() : null;

            // Threads only for those still within reach and not away on a trip.
            float r = Plugin.TownRadius.Value + 15f;
            // Reach is flat distance, ignoring height, against town radius plus 15 plus a
            // per-worker bonus: a radius of 40 and no bonus allows 55 units.
            var inReach = new List<Character>();
            // When neither condition holds the list stays empty, so every pooled line is disabled
            // below and no motes are written.
            if (inGui || atHeart)
            {
                foreach (var c in workers)
                {
                    if (c == null || c.IsDead()) continue;
                    if (c.m_nview == null || !c.m_nview.IsValid() || c.m_nview.GetZDO().GetBool(OffscreenTrips.ZOutbound)) continue;
                    var off = c.transform.position - m_shrine.position; off.y = 0;
                    if (off.magnitude <= r + ShrineTiers.ReachBonus(c)) inReach.Add(c);
                }
            }

            // One static material is shared by every instance and created on first use.
            if (s_mat == null) s_mat = new Material(Shader.Find("Sprites/Default")) { name = "cb_thread" };

            // The pool only grows; lines beyond the current reach count are disabled, not
            // destroyed.
            while (m_lines.Count < inReach.Count)
            {
                var go = new GameObject("cb_town_thread");
                go.transform.SetParent(m_shrine, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = s_mat;
                lr.useWorldSpace = true;
                lr.positionCount = Points;
                lr.numCapVertices = 2;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.widthCurve = new AnimationCurve(new Keyframe(0f, .7f), new Keyframe(.5f, 1f), new Keyframe(1f, .6f));
                m_lines.Add(lr);
            }

            var collar = m_shrine.position + Vector3.up * 2.8f;
            int moteCount = 0;
            // The buffer only grows, to hold MotesPer entries per thread in reach.
            if (m_buf.Length < inReach.Count * MotesPer) m_buf = new ParticleSystem.Particle[inReach.Count * MotesPer];

            // Line i always shows inReach[i], so a given line can belong to a different worker
            // from one frame to the next.
            for (int i = 0; i < m_lines.Count; i++)
            {
                var lr = m_lines[i];
                if (i >= inReach.Count) { lr.enabled = false; continue; }
                var c = inReach[i];
                lr.enabled = true;
                var zdo = c.m_nview.GetZDO();
                int key = c.GetInstanceID();

                // A new task flares the thread once, then it settles.
                string board = zdo.GetString("cb_board", "");
                // The first time a worker is seen its board is only recorded; only a later change
                // starts a flare.
                if (m_lastBoard.TryGetValue(key, out var was) && was != board) m_pulse[key] = Time.time;
                m_lastBoard[key] = board;
                // The flare falls linearly from 1 to 0 over 1.2 seconds, so 0.6 s after a change
                // it is 0.5.
                float pulse = m_pulse.TryGetValue(key, out float at) ? Mathf.Clamp01(1f - (Time.time - at) / 1.2f) : 0f;

                bool strained = Morale.Of(zdo) != Morale.State.Fed || c.GetHealthPercentage() < .5f;
                // Weight is 1 while the container is open or this worker is hovered, .35 while
                // some other creature is hovered, and .6 otherwise.
                float w = inGui ? 1f : (hover == c ? 1f : (hover != null ? .35f : .6f));
                // An unstrained worker with weight .6 and no flare gets alpha .33. A strained one
                // is scaled by .35 to .6, flickering with Perlin noise seeded by line index, and
                // the flare adds up to .6 before clamping.
                float alpha = Mathf.Clamp01(.55f * w * (strained ? .35f + .25f * Mathf.PerlinNoise(Time.time * 6f, i) : 1f) + pulse * .6f);

                var tp = c.GetCenterPoint();
                float dist = Vector3.Distance(collar, tp);
                // The control point drops below the midpoint by 18% of the span, capped at 4: a
                // 10-unit thread sags 1.8, and anything over about 22.2 units sags the full 4.
                var ctrl = (collar + tp) * .5f + Vector3.down * Mathf.Min(dist * .18f, 4f);
                for (int k = 0; k < Points; k++)
                {
                    float u = k / (float)(Points - 1);
                    // Quadratic Bezier: u = 0 sits at the collar, u = 1 at the worker.
                    m_pts[k] = (1 - u) * (1 - u) * collar + 2 * (1 - u) * u * ctrl + u * u * tp;
                }
                lr.SetPositions(m_pts);

                var col = ColorOf(c);
                var bright = Color.Lerp(col, Color.white, .35f + pulse * .4f);
                var g = new Gradient();
                // Alpha is zero at both ends and steady between 18% and 82% of the length, so the
                // thread fades in and out at its tips.
                g.SetKeys(new[] { new GradientColorKey(bright, 0f), new GradientColorKey(col, .5f), new GradientColorKey(bright, 1f) },
                          new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(alpha, .18f), new GradientAlphaKey(alpha, .82f), new GradientAlphaKey(0, 1) });
                lr.colorGradient = g;
                // The thread is thicker when hovered or while the container is open, and a flare
                // widens it up to 1.8 times.
                lr.widthMultiplier = (hover == c || inGui ? .07f : .045f) * (1f + pulse * .8f);

                // Motes drift home along it.
                for (int k = 0; k < MotesPer; k++)
                {
                    // u counts down, so motes travel from worker to collar once about every 4.5 s;
                    // the three are spaced a third apart and each thread is offset by .137.
                    float u = 1f - Mathf.Repeat(Time.time * .22f + k / (float)MotesPer + i * .137f, 1f);
                    var p = (1 - u) * (1 - u) * collar + 2 * (1 - u) * u * ctrl + u * u * tp;
                    // Motes are fully visible only for u between 1/6 and 5/6, fading to nothing at
                    // either end.
                    float fade = Mathf.Clamp01(Mathf.Min(u, 1 - u) * 6f);
                    m_buf[moteCount++] = new ParticleSystem.Particle
                    {
                        position = p,
                        startSize = .16f * (.8f + .4f * w) * (1f + pulse),
                        startColor = new Color(bright.r, bright.g, bright.b, Mathf.Clamp01(alpha * 1.4f) * fade),
                        remainingLifetime = 1f, startLifetime = 1f,
                    };
                }
            }

            // Once the system exists it is updated every call, so a count of zero clears old
            // motes.
            if (moteCount > 0 || m_motes != null)
            {
                if (m_motes == null) m_motes = MakeMotes();
                if (m_motes != null) m_motes.SetParticles(m_buf, moteCount);
            }
        }

        ParticleSystem MakeMotes()
        {
            var go = new GameObject("cb_thread_motes");
            go.transform.SetParent(m_shrine, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Emission and shape are disabled, so the system only ever holds particles placed by
            // SetParticles; maxParticles 512 fits the motes of 170 threads.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.playOnAwake = false; main.maxParticles = 512;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = 0f; // we place every mote ourselves
            var em = ps.emission; em.enabled = false;
            var sh = ps.shape; sh.enabled = false;
            var r = go.GetComponent<ParticleSystemRenderer>();
            // Falls back to the thread material when no dot material is available.
            r.sharedMaterial = CoreEffects.DotMaterial != null ? CoreEffects.DotMaterial : s_mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();
            return ps;
        }
    }
}
