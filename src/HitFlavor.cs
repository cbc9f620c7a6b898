/*
 * Plays a visual effect matching the hit's aspect at the point of impact, at most once every 0.35
 * seconds per attacker. Effect names that can't be found are remembered and skipped on later hits.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Selnovia
{
    public static class HitFlavor
    {
        private static readonly Dictionary<Aspect, string> s_fx = new Dictionary<Aspect, string>
        {
            { Aspect.Fire, "fx_lavasplash_small" },     { Aspect.Frost, "fx_iceshard_hit" },
            { Aspect.Water, "fx_float_hitwater" },      { Aspect.Electric, "fx_lightningweapon_hit" },
            { Aspect.Poison, "vfx_poisonarrow_hit" },   { Aspect.Dark, "vfx_ghost_hit" },
            { Aspect.Nature, "fx_natureweapon_hit" },   { Aspect.Stone, "vfx_RockHit" },
            { Aspect.Beast, "fx_bloodweapon_hit" },     { Aspect.Arcane, "fx_DvergerMage_Mistile_die" },
        };
        /// <summary>
        /// Attacker instance ID mapped to the earliest time its next effect may play.
        /// </summary>
        private static readonly Dictionary<int, float> s_next = new Dictionary<int, float>();
        private static readonly HashSet<string> s_missing = new HashSet<string>();

        public static void OnHit(Character attacker, Character target, HitData hit, Aspect a)
        {
            if (!Plugin.HitEffects.Value || attacker == null || target == null || a == Aspect.None) return;
            if (!s_fx.TryGetValue(a, out string fx) || s_missing.Contains(fx)) return;

            int key = attacker.GetInstanceID();
            if (s_next.TryGetValue(key, out float next) && Time.time < next) return;
            s_next[key] = Time.time + 0.35f;
            // Past 256 tracked attackers every cooldown is dropped at once, so one extra effect
            // may slip through early.
            if (s_next.Count > 256) s_next.Clear();

            // A name Find can't resolve goes into s_missing, which ends all further lookups for
            // it.
            if (AspectFx.Find(fx) == null) { s_missing.Add(fx); return; }
            // A zero hit point counts as unset, so the target's center is used instead.
            Vector3 at = hit.m_point != Vector3.zero ? hit.m_point : target.GetCenterPoint();
            Fx.Spawn(fx, at, 3f);
        }
    }
}
