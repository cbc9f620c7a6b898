using System.Collections.Generic;
using UnityEngine;

namespace Selnovia
{
    /// <summary>
    /// Each aspect's special attack: a burst of its element at the target that hits every enemy
    /// around it, for 1.3x the creature's normal attack (times Specials/DamageMultiplier). Nature
    /// heals the creature instead, Beast also sends it into a frenzy, Water soaks and pushes.
    /// </summary>
    public static class Specials
    {
        /// <summary>Where the rider aims when nothing hostile is ahead; Use honours it.</summary>
        public static Vector3? RiderAim;

        /// <summary>Per aspect: how far the special reaches, the radius it hits around its
        /// point, and its look.</summary>
        private static readonly Dictionary<Aspect, (float reach, float radius, string fx)> s_specials
            = new Dictionary<Aspect, (float, float, string)>
            {
                { Aspect.Fire, (14f, 3f, "fx_lavasplash_small") },
                { Aspect.Frost, (14f, 3.5f, "fx_iceshard_hit") },
                { Aspect.Water, (10f, 4f, "fx_float_hitwater") },
                { Aspect.Electric, (18f, 2.5f, "fx_lightningweapon_hit") },
                { Aspect.Poison, (12f, 4f, "vfx_poisonarrow_hit") },
                { Aspect.Dark, (14f, 3f, "vfx_ghost_hit") },
                { Aspect.Nature, (20f, 0f, "vfx_HealthUpgrade") },
                { Aspect.Stone, (6f, 5f, "vfx_RockHit") },
                { Aspect.Beast, (5f, 1.5f, "fx_bloodweapon_hit") },
                { Aspect.Arcane, (18f, 3f, "fx_DvergerMage_Mistile_die") },
            };

        /// <summary>
        /// False for an aspect with no special.
        /// </summary>
        public static bool InRange(Aspect a, float dist)
        {
            return s_specials.TryGetValue(a, out var s) && dist <= s.reach;
        }

        /// <summary>The special of aspect a from self at target (self when a rider has none).</summary>
        public static void Use(AspectHolder holder, Character self, Aspect a, bool shiny, Character target)
        {
            if (!s_specials.TryGetValue(a, out var special)) return;
            bool aimed = target != null && target != self;
            // A target wins over RiderAim, and RiderAim wins over the creature's own centre.
            Vector3 at = aimed ? target.GetCenterPoint() : RiderAim ?? self.GetCenterPoint();

            if (a == Aspect.Nature)
            {
                // Nature heals 30% of max health, or 33% when shiny, and does no damage; its
                // radius of 0 is never used.
                self.Heal(self.GetMaxHealth() * 0.3f * (shiny ? 1.1f : 1f), true);
                Fx.Spawn(special.fx, self.GetCenterPoint());
                return;
            }
            if (a == Aspect.Beast)
            {
                // Beast still goes on to deal its slash damage after the frenzy starts.
                holder.StartFrenzy(8f);
            }

            // Example: a normal attack of 20 at a multiplier of 1 gives 26.
            float dmg = NormalAttack(self) * 1.3f * Plugin.SpecialDamage.Value;
            HitData.DamageTypes damage = new HitData.DamageTypes();
            switch (a)
            {
                case Aspect.Fire: damage.m_fire = dmg; break;
                case Aspect.Frost: damage.m_frost = dmg; break;
                case Aspect.Water: damage.m_blunt = dmg * 0.5f; damage.m_frost = dmg * 0.5f; break;
                case Aspect.Electric: damage.m_lightning = dmg; break;
                case Aspect.Poison: damage.m_poison = dmg; break;
                case Aspect.Dark: damage.m_spirit = dmg; break;
                case Aspect.Stone: damage.m_blunt = dmg; break;
                case Aspect.Beast: damage.m_slash = dmg; break;
                case Aspect.Arcane: damage.m_lightning = dmg * 0.5f; damage.m_spirit = dmg * 0.5f; break;
            }

            Fx.Spawn(special.fx, at);
            var hit = new List<Character>();
            // The aimed target is hit wherever it stands and without the enemy check. The loop
            // below skips it, so it is not hit twice.
            if (aimed && !target.IsDead()) hit.Add(target);
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (ch == self || ch == target || ch.IsDead() || !BaseAI.IsEnemy(self, ch)) continue;
                // Adding the body radius lets large creatures be hit when only their edge is
                // inside the burst.
                if (Vector3.Distance(ch.GetCenterPoint(), at) <= special.radius + ch.GetRadius()) hit.Add(ch);
            }
            foreach (Character ch in hit)
            {
                Vector3 dir = ch.transform.position - self.transform.position;
                dir.y = 0f;
                var h = new HitData();
                h.m_damage = damage;
                h.m_point = ch.GetCenterPoint();
                // A victim directly above or below the creature is pushed along its facing
                // instead.
                h.m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : self.transform.forward;
                h.m_pushForce = a == Aspect.Water || a == Aspect.Stone ? 60f : 10f;
                if (a == Aspect.Water) h.m_statusEffectHash = SEMan.s_statusEffectWet;
                h.SetAttacker(self);
                ch.Damage(h);
            }
        }

        /// <summary>The creature's hardest normal hit: its weapon, else its default items.</summary>
        private static float NormalAttack(Character self)
        {
            float best = 0f;
            if (self is Humanoid h)
            {
                ItemDrop.ItemData w = h.GetCurrentWeapon();
                if (w != null) best = w.m_shared.m_damages.GetTotalDamage();
                if (best <= 0f && h.m_defaultItems != null)
                {
                    foreach (GameObject g in h.m_defaultItems)
                    {
                        ItemDrop drop = g != null ? g.GetComponent<ItemDrop>() : null;
                        if (drop != null) best = Mathf.Max(best, drop.m_itemData.m_shared.m_damages.GetTotalDamage());
                    }
                }
            }
            // 20 is the fallback when neither the weapon nor the default items deal damage.
            return best > 0f ? best : 20f;
        }
    }
}
