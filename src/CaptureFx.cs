/*
 * Plays the capture, break-out and release animations for creatures and their cores, along with
 * the aiming readout and the health-bar hiding that go with them. Absorb and BreakFree both spawn
 * a hovering core above the ground near the hit point and run PullIn, which freezes the creature,
 * shrinks its visual toward the core and attaches a PullState holding the pre-pull scale, position
 * and AI. Absorb then removes the creature and flies the core to the owner before granting it.
 * BreakFree instead runs Restore, which replays the stored state and destroys the PullState, and
 * then drops a core item. While a PullState is attached, InCore is true and HideHudInCore
 * suppresses the enemy health bar; CatchIndicator.Tick and OnGUI have to be driven by the caller,
 * with Tick refreshing the shared text at most every 0.15 seconds and OnGUI only drawing it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Selnovia
{
    /// Vanilla spell feel at any target: sparks pull inward + pull the enemy's visual toward its core.
    /// Break-out runs it too, then drops the core item back out when the creature escapes.
    public static class CaptureFx
    {
        // Pending core grants, so they can be completed early if the coroutine is cut short.
        static readonly List<Action> s_pendingGives = new List<Action>();
        /// <summary>
        /// Length in seconds of the PullIn shrink and beam; every easing factor in PullIn is
        /// elapsed time divided by this value.
        /// </summary>
        const float AbsorbTime = 0.8f;

        /// <summary>
        /// Grants the core exactly once, through a wrapper that is registered in s_pendingGives and
        /// removes itself when it runs.
        /// </summary>
        public static System.Collections.IEnumerator Absorb(Character target, Player owner, Vector3 hitPoint, bool shiny, Aspect aspect, int coreTier,
            Action giveCore, string message)
        {
            var corePos = AirPos(hitPoint, target);
            // Clamps the tier to a valid 1-based index, so a tier of 0 maps to the first entry,
            // and 99 maps to the last entry when there are three tiers.
            var tier = CoreTiers.All[Mathf.Clamp(coreTier, 1, CoreTiers.All.Count) - 1];
            var core = FloatingCore.Make(corePos, tier.Skin);
            bool given = false;
            Action give = null;
            // The given flag makes the wrapper idempotent, so the explicit call at the end, the
            // finally block and FlushPendingGives can all reach it without granting twice.
            give = () =>
            {
                if (given) return;
                given = true;
                s_pendingGives.Remove(give);
                giveCore();
            };
            // Registered before the first yield, so a coroutine that is never advanced again can
            // still be completed through FlushPendingGives.
            s_pendingGives.Add(give);
            // The finally block runs when the iterator is disposed or an exception escapes, which
            // is a path the closing give() call would miss.
            try
            {
                yield return PullIn(target, corePos, 1f, coreTier);
                // Claim the enemy and destroy it locally.
                if (target != null && target.m_nview != null && target.m_nview.IsValid())
                {
                    target.m_nview.ClaimOwnership();
                    // Removing the object also removes its PullState, so this path needs no
                    // Restore.
                    ZNetScene.instance.Destroy(target.gameObject);
                }

                // No aspect uses the empty skin. Otherwise a shiny catch adds 10 to the aspect's
                // value, so an aspect with value 2 yields skin 12 when shiny and 2 when not. The
                // same index selects the Glow colour below.
                int skin = aspect == Aspect.None ? CoreSkins.Empty : shiny ? 10 + (int)aspect : (int)aspect;
                CoreSkin.Apply(core, skin);
                var glow = core.GetComponentInChildren<Light>();
                // Three rocks, each followed by a click and sparkles; a capture always wobbles the
                // full three times, unlike a break-out.
                for (int i = 0; i < 3; i++)
                {
                    yield return Wobble(core, glow, i);
                    Fx.Spawn("sfx_chest_close", corePos);
                    Fx.Spawn("fx_ItemSparkles", corePos);
                }

                Fx.Spawn("fx_UpgradeStation_Success", corePos);
                Fx.SpawnScaled(CoreEffects.ReleaseName(aspect), corePos + Vector3.up * 0.4f, 0.6f);
                if (shiny)
                {
                    Fx.Spawn("fx_ItemSparkles", corePos + Vector3.up * 0.5f);
                }

                yield return Flash(core.transform.position, CoreSkins.Glow[skin], 6f, 0.4f);
                if (owner != null)
                {
                    owner.Message(MessageHud.MessageType.Center, message);
                }

                // Stops the bobbing in FloatingCore.Update, which would otherwise overwrite the
                // flight positions set below.
                core.GetComponent<FloatingCore>().Hover = false;
                float t = 0;
                var from = core.transform.position;
                // Over 0.35 s, c*c eases the core in toward the owner. sin(c·π)·0.8 adds an arc
                // that peaks 0.8 up at c = 0.5, and the scale falls to 0.4 at c = 1. The loop
                // exits early if the owner or the core disappears.
                while (t < 0.35f && owner != null && core != null)
                {
                    t += Time.deltaTime;
                    var c = t / 0.35f;
                    core.transform.position = Vector3.Lerp(from, owner.GetCenterPoint(), c * c) + Vector3.up * Mathf.Sin(c * Mathf.PI) * 0.8f;
                    core.transform.localScale = Vector3.one * (1f - 0.6f * c);
                    yield return null;
                }

                if (core != null)
                {
                    UnityEngine.Object.Destroy(core);
                }
                give();
            }
            finally
            {
                give();
            }
        }

        public static void FlushPendingGives()
        {
            // Iterates over a copy because each wrapper removes itself from the list while it
            // runs.
            foreach (var c in s_pendingGives.ToArray()) c();
            s_pendingGives.Clear();
        }

        /// <summary>
        /// Same opening as Absorb, but the creature is restored instead of removed, and the core
        /// item is dropped back into the world.
        /// </summary>
        public static System.Collections.IEnumerator BreakFree(Character target, Player owner, Vector3 hitPoint, float chance, string corePrefab)
        {
            var corePos = AirPos(hitPoint, target);
            var tier = CoreTiers.ByPrefab(corePrefab);
            // An unknown prefab still gets a core, with the empty skin and tier level 2 for the
            // capture effect.
            var core = FloatingCore.Make(corePos, tier?.Skin ?? CoreSkins.Empty);
            yield return PullIn(target, corePos, 1f, tier?.Level ?? 2);
            var glow = core.GetComponentInChildren<Light>();
            // A chance of 0.5 or more gets three rocks and anything lower gets two, so a near miss
            // looks closer.
            int rocks = chance >= 0.5f ? 3 : 2;
            for (int i = 0; i < rocks; i++)
            {
                yield return Wobble(core, glow, i);
                Fx.Spawn("sfx_chest_close", corePos);
            }

            yield return new WaitForSeconds(0.45f);
            Fx.Spawn("fx_UpgradeStation_Fail", corePos);
            Fx.SpawnScaled("cb_fx_break", corePos, Fx.SizeFor(target));
            UnityEngine.Object.Destroy(core);
            if (target != null)
            {
                yield return Restore(target);
            }

            if (owner != null && target != null)
            {
                // The chance is shown as a whole percentage, so 0.374 reads "(37%)".
                owner.Message(MessageHud.MessageType.Center, $"{Capture.Localize(target.m_name)} broke free! ({chance * 100f:0}%)");
            }

            // Falls back to the plain soul core item when the named prefab is not registered.
            var prefab = ObjectDB.instance.GetItemPrefab(corePrefab) ?? ObjectDB.instance.GetItemPrefab("CB_SoulCore");
            var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_stack = 1;
            var dropped = ItemDrop.DropItem(data, 1, corePos, Quaternion.identity);
            var rb = dropped ? dropped.GetComponent<Rigidbody>() : null;
            if (rb != null)
            {
                // Gives the dropped item a small upward pop with random scatter so it doesn't sit
                // inside the break effect.
                rb.linearVelocity = Vector3.up * 1.5f + Random.insideUnitSphere * 0.8f;
            }
        }

        /// <summary>
        /// Hover height grows with creature size but is clamped: a size of 1 gives 1.2 m, a size of
        /// 0 gives 1.1 m, and a size of 5 would give 2.4 m, capped at 2.2 m.
        /// </summary>
        static Vector3 AirPos(Vector3 hitPoint, Character c) => Ground(hitPoint) + Vector3.up * Mathf.Clamp(0.9f + 0.3f * Fx.SizeFor(c), 1.1f, 2.2f);

        /// Bring an already-owned tamed creature out of its core: it grows from a tiny scale where it stands, the vanilla Summon effects,
        /// a brief flash.
        public static System.Collections.IEnumerator ReleaseIn(Character c, Vector3 pos, bool shiny, Aspect aspect)
        {
            float size = Fx.SizeFor(c);
            Fx.SpawnScaled(CoreEffects.ReleaseName(aspect), pos + Vector3.up * 0.6f * size, size);
            Fx.Spawn("fx_summon_start", pos);
            if (shiny)
            {
                Fx.Spawn("fx_ItemSparkles", pos + Vector3.up);
            }

            // Without a visual there is no grow animation, but the effects and the equipment
            // redraw still run.
            var vis = c != null && c.m_visual != null ? c.m_visual.transform : null;
            var full = vis != null ? vis.localScale : Vector3.one;
            if (vis != null)
            {
                vis.localScale = full * 0.05f;
            }

            // Started as its own coroutine so the flash fades in parallel with the grow loop
            // instead of delaying it.
            Plugin.Instance.StartCoroutine(Flash(pos + Vector3.up, shiny ? new Color(1, 0.85f, 0.2f) : CoreSkins.ColorOf(aspect), 7f, 0.5f));
            float t = 0;
            while (t < 0.45f && vis != null)
            {
                t += Time.deltaTime;
                var k = Mathf.Clamp01(t / 0.45f);
                float pop = 1f + Mathf.Sin(k * Mathf.PI) * 0.15f; // a small overshoot on the way up, then settle at the fed size
                // Scale grows quadratically from 5% and is multiplied by the overshoot; at k = 0.5
                // that is lerp(0.05, 1, 0.25) × 1.15 ≈ 0.33 of full size.
                vis.localScale = full * Mathf.Lerp(0.05f, 1f, k * k) * pop;
                yield return null;
            }

            if (vis != null)
            {
                // Snaps to the exact stored scale, since the last frame's k may fall short of 1.
                vis.localScale = full;
            }
            ReattachEquipment(c); // redraw the gear on the rig after the scale change
        }

        /// Setting the hashes to an always-invalid value forces VisEquipment to re-attach and redraw the real gear on the rig.
        public static void ReattachEquipment(Character c)
        {
            var ve = c != null ? c.GetComponent<VisEquipment>() : null;
            if (ve == null)
            {
                return;
            }

            ve.m_currentLeftItemHash = -1;
            ve.m_currentRightItemHash = -1;
            ve.m_currentLeftBackItemHash = -1;
            ve.m_currentRightBackItemHash = -1;
            ve.m_currentChestItemHash = -1;
            ve.m_currentLegItemHash = -1;
            ve.m_currentHelmetItemHash = -1;
            ve.m_currentShoulderItemHash = -1;
            ve.m_currentUtilityItemHash = -1;
            ve.m_currentTrinketItemHash = -1;
        }

        static System.Collections.IEnumerator PullIn(Character c, Vector3 corePos, float amount, int tierLevel = 2)
        {
            // Returns without attaching a PullState, so InCore stays false and Restore would have
            // no recorded state to use.
            if (c == null || c.m_visual == null)
            {
                yield break;
            }

            if (c.m_nview != null && c.m_nview.IsValid())
            {
                c.m_nview.ClaimOwnership(); // the moves below are local, so the instance has to be owned here
            }
            var ai = c.GetBaseAI();
            if (ai != null)
            {
                ai.enabled = false;
            }
            var vis = c.m_visual.transform;
            var fullScale = vis.localScale;
            var startLocal = vis.localPosition;
            // Remember only keeps its first call, so a second pull on an already shrunken creature
            // won't overwrite the original scale and position.
            StateFor(c).Remember(fullScale, startLocal, ai);
            Fx.SpawnScaled(CoreEffects.CaptureName(tierLevel), c.GetCenterPoint(), Fx.SizeFor(c)); // capture primitive scales to the catch
            Fx.Spawn("sfx_StaffLightning_charge", c.GetCenterPoint());
            var beam = Beam();
            float t = 0;
            while (t < AbsorbTime && c != null && vis != null)
            {
                t += Time.deltaTime;
                // amount scales how far the shrink goes; with 1, k runs from 0 to 1 across
                // AbsorbTime.
                float k = Mathf.Clamp01(t / AbsorbTime) * amount;
                if (c.m_body != null)
                {
                    c.m_body.linearVelocity = Vector3.zero;
                }

                // Quadratic ease: at k = 0.5 the scale is 1 − 0.96 × 0.25 = 0.76, so most of the
                // shrink happens late.
                vis.localScale = fullScale * Mathf.Lerp(1f, 0.04f, k * k);
                // The core position is converted into the character's local space, because the
                // visual's localPosition is relative to that transform.
                var toCore = c.transform.InverseTransformPoint(corePos) - startLocal;
                vis.localPosition = startLocal + toCore * (k * k); // shrink in place, then get torn toward its core
                if (beam != null)
                {
                    beam.SetPosition(0, corePos);
                    beam.SetPosition(1, vis.position + Vector3.up * 0.3f * (1f - k));
                    float flicker = 0.12f + Mathf.Sin(Time.time * 40f) * 0.03f;
                    // Width flickers around 0.12 by ±0.03 and narrows to 40% as k reaches 1.
                    beam.widthMultiplier = flicker * (1f - k * 0.6f);
                }

                yield return null;
            }

            if (beam != null)
            {
                UnityEngine.Object.Destroy(beam.gameObject);
            }
        }

        static System.Collections.IEnumerator Restore(Character c)
        {
            // Reads the state recorded by PullIn; if PullIn never ran, this adds a fresh PullState
            // with default values.
            var st = StateFor(c);
            var vis = c.m_visual != null ? c.m_visual.transform : null;
            float t = 0;
            var from = vis != null ? vis.localScale : Vector3.one;
            var fromPos = vis != null ? vis.localPosition : Vector3.zero;
            while (t < 0.2f && vis != null)
            {
                t += Time.deltaTime;
                var k = Mathf.Clamp01(t / 0.2f);
                // Lerps toward 1.1× the stored scale over 0.2 s and then snaps back to the stored
                // scale, giving a small burst as it pops out.
                vis.localScale = Vector3.Lerp(from, st.Scale * 1.1f, k);
                vis.localPosition = Vector3.Lerp(fromPos, st.Pos, k);
                yield return null;
            }

            if (vis != null)
            {
                vis.localScale = st.Scale;
                vis.localPosition = st.Pos;
            }

            if (st.AI != null)
            {
                st.AI.enabled = true;
            }

            ReattachEquipment(c); // redraw the gear on the restored rig
            // Destroying the PullState re-enables the children it hid and makes InCore false
            // again, which lets the health bar show.
            UnityEngine.Object.Destroy(st);
        }

        static System.Collections.IEnumerator Wobble(GameObject core, Light glow, int i)
        {
            // The first rock waits 0.6 s and later rocks 0.55 s before each 0.65 s swing.
            yield return new WaitForSeconds(i == 0 ? 0.6f : 0.55f);
            float t = 0;
            while (t < 0.65f && core != null)
            {
                t += Time.deltaTime;
                var k = t / 0.65f;
                // One full sine swing of up to 28°, damped to 60% by the end; at k = 0.25 the tilt
                // is 28 × 0.9 = 25.2°.
                float ang = Mathf.Sin(k * Mathf.PI * 2f) * 28f * (1f - k * 0.4f);
                core.transform.rotation = Quaternion.Euler(0, 0, ang);
                if (glow != null)
                {
                    // Glow rises from 1.5 to a peak of 4.5 at mid-swing and returns to 1.5.
                    glow.intensity = 1.5f + Mathf.Sin(k * Mathf.PI) * 3f;
                }

                yield return null;
            }

            if (core != null)
            {
                core.transform.rotation = Quaternion.identity;
            }
        }

        static System.Collections.IEnumerator Flash(Vector3 pos, Color col, float peak, float dur)
        {
            var l = new GameObject("cb_flash").AddComponent<Light>();
            l.transform.position = pos;
            l.color = col;
            l.range = 8f;
            float t = 0;
            while (t < dur)
            {
                t += Time.deltaTime;
                // Linear fade from peak to zero over dur; the light's object is destroyed
                // afterwards.
                l.intensity = peak * (1f - t / dur);
                yield return null;
            }

            UnityEngine.Object.Destroy(l.gameObject);
        }

        /// <summary>
        /// Shared by every beam and created once; beams use sharedMaterial so no per-beam copy is
        /// made.
        /// </summary>
        static Material s_beamMat;

        static LineRenderer Beam()
        {
            if (s_beamMat == null)
            {
                var shader = Shader.Find("Sprites/Default");
                if (shader == null)
                {
                    // With no shader found there is no beam, and PullIn checks for null on every
                    // frame.
                    return null;
                }

                s_beamMat = new Material(shader);
            }

            var l = new GameObject("cb_capture_beam").AddComponent<LineRenderer>();
            l.sharedMaterial = s_beamMat;
            l.positionCount = 2;
            l.useWorldSpace = true;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
            var g = new Gradient();
            // Fades from pale gold at the core end to orange at the creature end, with alpha
            // dropping from 1 to 0.6.
            g.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.9f, 0.5f), 0f), new GradientColorKey(new Color(1f, 0.4f, 0.05f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.6f, 1f) });
            l.colorGradient = g;
            return l;
        }

        static Vector3 Ground(Vector3 p)
        {
            // Only snaps down to solid ground when it lies no more than 0.5 m above the point, so
            // a hit under an overhang keeps its own height.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out float h) && h <= p.y + 0.5f)
            {
                p.y = h;
            }

            return p;
        }

        static PullState StateFor(Character c) => c.GetComponent<PullState>() ?? c.gameObject.AddComponent<PullState>();

        /// <summary>
        /// True from PullIn until Restore destroys the state, or until the creature itself is
        /// destroyed.
        /// </summary>
        public static bool InCore(Character c) => c != null && c.GetComponent<PullState>() != null;

        // the core shown before the real one is granted, so there's something to see immediately
        class FloatingCore : MonoBehaviour
        {
            /// <summary>
            /// Cleared by Absorb before the flight to the owner so Update no longer moves the core.
            /// </summary>
            public bool Hover = true;
            public Vector3 Anchor;
            float m_t;

            public static GameObject Make(Vector3 at, int skin)
            {
                var g = SoulCoreItems.MakeCoreVisual(0.4f, skin);
                g.transform.position = at;
                g.AddComponent<FloatingCore>().Anchor = at;
                Fx.Spawn("vfx_spawn_small", at);
                return g;
            }

            void Update()
            {
                if (!Hover)
                {
                    return;
                }

                m_t += Time.deltaTime;
                // Bobs 0.07 m around the anchor at 2.4 rad/s.
                transform.position = Anchor + Vector3.up * Mathf.Sin(m_t * 2.4f) * 0.07f;
            }
        }

        class PullState : MonoBehaviour
        {
            public Vector3 Scale = Vector3.one;
            public Vector3 Pos;
            public BaseAI AI;
            bool m_set;
            readonly List<GameObject> m_hidden = new List<GameObject>();
            Vector3 m_hold;
            Character m_character;

            public void Remember(Vector3 s, Vector3 p, BaseAI ai)
            {
                if (m_set)
                {
                    return;
                }

                m_set = true;
                Scale = s;
                Pos = p;
                AI = ai;
                m_character = GetComponent<Character>();
                m_hold = transform.position;
                var keep = m_character != null && m_character.m_visual != null ? m_character.m_visual.transform : null;
                foreach (Transform child in transform)
                {
                    // Skips the visual itself and children that are already inactive, so OnDestroy
                    // re-enables only what this method turned off.
                    if (child == keep || !child.gameObject.activeSelf)
                    {
                        continue;
                    }

                    // The true argument also finds inactive descendants, so any subtree holding
                    // particles or lights is hidden while the creature is in the core.
                    if (child.GetComponentInChildren<ParticleSystem>(true) != null || child.GetComponentInChildren<Light>(true) != null)
                    {
                        child.gameObject.SetActive(false);
                        m_hidden.Add(child.gameObject);
                    }
                }
            }

            void OnDestroy()
            {
                // Runs when Restore destroys the component or when the creature is removed,
                // bringing back the hidden effects.
                foreach (var o in m_hidden)
                {
                    if (o != null)
                    {
                        o.SetActive(true);
                    }
                }
            }

            // Hold the creature still every frame while it is being pulled: no movement input, no velocity.
            void LateUpdate()
            {
                if (!m_set || m_character == null)
                {
                    return;
                }

                m_character.SetMoveDir(Vector3.zero);
                m_character.SetRun(false);
                if (m_character.m_body != null)
                {
                    m_character.m_body.linearVelocity = Vector3.zero;
                }

                // keep the height free so it follows the terrain, but pin the horizontal position
                var p = transform.position;
                // Pins x and z to the spot recorded in Remember, which stops drift from physics or
                // pushes.
                transform.position = new Vector3(m_hold.x, p.y, m_hold.z);
            }
        }
    }

    /// Hide the enemy health bar while its visual is being pulled into a core.
    [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.TestShow))]
    public static class HideHudInCore
    {
        [HarmonyPostfix]
        static void Postfix(Character c, ref bool __result)
        {
            // Only flips a shown bar to hidden and never forces a bar to show.
            if (__result && CaptureFx.InCore(c))
            {
                __result = false;
            }
        }
    }

    /// Live catch readout while holding a core and aiming at a tameable mob.
    public static class CatchIndicator
    {
        static string s_text;
        static Color s_color;
        static float s_next;
        static GUIStyle s_style;

        public static void Tick()
        {
            if (Time.time < s_next)
            {
                return;
            }

            // Throttles the aim raycast to about 6.7 times a second. The text is cleared first, so
            // every early return below hides the readout.
            s_next = Time.time + 0.15f;
            s_text = null;
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || InventoryGui.IsVisible() || Minimap.IsOpen())
            {
                return;
            }

            var r = p.m_rightItem;
            // Only a right-hand item recognised as a core tier shows the readout.
            var tier = r != null ? CoreTiers.Of(r) : null;
            if (tier == null)
            {
                return;
            }

            var c = AimTarget(p, 45f);
            if (c == null)
            {
                return;
            }

            // A non-null reason is shown in red in place of a percentage.
            var why = Capture.CannotCapture(c, p, tier);
            if (why != null)
            {
                s_text = why;
                s_color = new Color(1f, 0.45f, 0.4f);
                return;
            }

            float ch = Capture.CaptureChance(c, p, tier);
            s_text = $"Catch {ch * 100f:0}%  ·  {tier.Name}";
            // Green at 60% or more, amber from 30% and orange below that, so 0.45 shows amber.
            s_color = ch >= 0.6f ? new Color(0.55f, 1f, 0.55f) : ch >= 0.3f ? new Color(1f, 0.85f, 0.4f) : new Color(1f, 0.55f, 0.35f);
        }

        // First solid thing down the camera ray that isn't the player; only a living creature within range counts.
        public static Character AimTarget(Player p, float range)
        {
            var cam = Utils.GetMainCamera();
            if (cam == null)
            {
                return null;
            }

            // The ray is cast 10 m beyond the range, but the distance check below measures from
            // the player, not along the ray; RaycastAll returns hits unordered, hence the sort.
            var hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward, range + 10f, ~0, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var h in hits)
            {
                var c = h.collider.GetComponentInParent<Character>();
                if (c == p)
                {
                    continue;
                }

                if (c != null && !c.IsDead())
                {
                    return Vector3.Distance(c.transform.position, p.transform.position) > range ? null : c;
                }

                // Any other hit, such as world geometry or a dead body, blocks the aim and yields
                // no target.
                if (h.collider.GetComponentInParent<Player>() != p)
                {
                    return null;
                }
            }

            return null;
        }

        public static void OnGUI()
        {
            if (string.IsNullOrEmpty(s_text))
            {
                return;
            }

            if (s_style == null)
            {
                s_style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 18,
                    fontStyle = FontStyle.Bold
                };
            }

            var r = new Rect(Screen.width / 2f - 300, Screen.height / 2f + 28, 600, 30);
            // Draws a black copy offset by 1.5 px as a shadow, then the coloured text on top, in a
            // 600 px box centred 28 px below the screen centre.
            s_style.normal.textColor = new Color(0, 0, 0, 0.8f);
            GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), s_text, s_style);
            s_style.normal.textColor = s_color;
            GUI.Label(r, s_text, s_style);
        }
    }
}
