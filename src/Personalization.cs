/*
 * Divides the world into concentric rings by horizontal distance from the origin, and makes
 * affected creatures stronger the further out they spawn. ApplyOnSpawn records each creature's
 * ring once in its ZDO. The health and damage multipliers read that stored ring rather than the
 * creature's current position. Tick, called repeatedly, tells the local player when they cross
 * into a different ring.
 */
using System;
using BepInEx;
using UnityEngine;

namespace Selnovia
{
    public static class Rings
    {
        public static readonly int ZRing = "cb_ring".GetStableHashCode();
        public static readonly int ZRingDone = "cb_ringDone".GetStableHashCode();
        public static readonly string[] Names =
        {
            "Heartland", "Frontier", "Wildlands", "Untamed", "Savage", "Dread", "Forsaken", "Abyssal", "Mythic",
        };

        public static float Width => Mathf.Max(100f, Plugin.RingWidth.Value) * WorldSize.Scale;

        public static int RingAt(Vector3 pos)
        {
            if (!Plugin.RingsEnabled.Value) return 0;
            // Height is ignored. With Width 1000, a point 2500 out gives ring 2, and any distance
            // past the last name clamps to ring 8.
            return Mathf.Clamp(Mathf.FloorToInt(new Vector2(pos.x, pos.z).magnitude / Width), 0, Names.Length - 1);
        }

        public static int RingOf(Character c)
        {
            ZDO z = c != null && c.m_nview != null ? c.m_nview.GetZDO() : null;
            // A creature whose ring was never stored reads as ring 0, so its multipliers stay at
            // 1.
            return z != null ? z.GetInt(ZRing) : 0;
        }

        public static bool Affects(Character c)
            => c != null && !c.IsPlayer() && !Progression.IsCompanion(c) && !c.IsTamed() && !ThunderStag.Is(c);

        public static float HealthMult(Character c) => Affects(c) ? 1f + Plugin.RingHealth.Value * RingOf(c) : 1f;
        public static float DamageMult(Character c) => Affects(c) ? 1f + Plugin.RingDamage.Value * RingOf(c) : 1f;
        public static float AlphaMult(Vector3 pos) => 1f + Plugin.RingAlpha.Value * RingAt(pos);
        public static int ExtraTraitRolls(Vector3 pos) => RingAt(pos) >= 3 ? 1 : 0;

        public static void ApplyOnSpawn(Character c)
        {
            if (!Affects(c)) return;
            ZNetView view = c.m_nview;
            // Only the owner of the creature's network view writes the ring, so it is set in one
            // place.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO z = view.GetZDO();
            // The done flag limits the roll to once per creature, so later spawns of the same ZDO
            // don't stack extra levels.
            if (z.GetBool(ZRingDone)) return;
            z.Set(ZRingDone, true);
            int ring = RingAt(c.transform.position);
            if (ring <= 0) return;
            z.Set(ZRing, ring);
            if (!c.IsBoss())
            {
                float stars = ring * Plugin.RingStars.Value;
                // The fractional part of the star count becomes a chance. Ring 3 at 0.5 per ring
                // gives 1.5: one sure extra level, plus a 50% chance of a second.
                int bump = Mathf.FloorToInt(stars) + (UnityEngine.Random.value < stars - Mathf.Floor(stars) ? 1 : 0);
                if (bump > 0) c.SetLevel(c.GetLevel() + bump);
                else c.SetupMaxHealth();
            }
            else c.SetupMaxHealth();
        }

        private static float s_next;
        private static int s_lastRing = -1;

        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null || !Plugin.RingsEnabled.Value) return;
            // The ring is checked at most once a second.
            if (Time.time < s_next) return;
            s_next = Time.time + 1f;
            int ring = RingAt(p.transform.position);
            // The first reading only sets the baseline, so no message appears on entering the
            // world.
            if (s_lastRing < 0) { s_lastRing = ring; return; }
            if (ring == s_lastRing) return;
            bool deeper = ring > s_lastRing;
            s_lastRing = ring;
            string col = ring <= 1 ? "#a8e6a1" : ring <= 3 ? "#ffd27f" : ring <= 5 ? "#ff9a4a" : "#ff4a4a";
            p.Message(MessageHud.MessageType.Center,
                string.Format("<color={0}>Ring {1}: The {2}</color>\n", col, ring, Names[ring]) +
                (ring == 0 ? "Creatures here are as the world made them."
                           : deeper ? "Creatures here grow stronger."
                                    : "Creatures here are a little gentler."));
        }
    }
}
