/*
 * Registers one stat-changing status effect per aspect other than None and, every two seconds,
 * applies the effects matching the local player's first active companion's two aspects while it
 * stays within BondRange. A Harmony prefix on BaseAI.IsEnemy makes a companion and a wild creature
 * of the same named group hostile to each other. Companions finds the player's own companions
 * through ZDO keys written by Bind. Its throttled Tick heals companion cores in the inventory,
 * caps how many companions are out, and keeps owned companions tame and following. Register must
 * run before Bonds.Tick, since Tick only applies aspects found in s_hash.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;
using UnityEngine;

namespace Selnovia
{
    public static class Bonds
    {
        /// <summary>
        /// Time.time before which Tick does nothing; it makes the bond check run at most once every
        /// two seconds.
        /// </summary>
        private static float s_next;
        /// <summary>
        /// Maps each registered aspect to the stable hash of its status effect name, which is the
        /// key Tick passes to SEMan.
        /// </summary>
        private static readonly Dictionary<Aspect, int> s_hash = new Dictionary<Aspect, int>();

        public static void Register()
        {
            // Each enum value except None gets its own effect named "CB_Bond_" plus the aspect;
            // the switch below gives it its stat change and tooltip.
            foreach (Aspect aspect in System.Enum.GetValues(typeof(Aspect)))
            {
                if (aspect == Aspect.None) continue;
                var se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = "CB_Bond_" + aspect;
                se.m_name = aspect + " Bond";
                // The icon is looked up by the aspect's integer value, so an aspect past the end
                // of the icon array, or a missing array, gets no icon.
                se.m_icon = CoreSkins.Icons != null && (int)aspect < CoreSkins.Icons.Length ? CoreSkins.Icons[(int)aspect] : null;
                // A six-second lifetime against Tick's two-second period means the effect is
                // refreshed while the companion stays near and runs out about six seconds after it
                // leaves range or stops being active.
                se.m_ttl = 6f;
                switch (aspect)
                {
                    case Aspect.Fire: se.m_attributes = StatusEffect.StatusAttribute.ColdResistance; se.m_tooltip = "Your companion keeps you warm."; break;
                    case Aspect.Frost: Mod(se, HitData.DamageType.Fire, HitData.DamageModifier.Resistant); se.m_tooltip = "Resistant to fire."; break;
                    // Water has no stat change; its effect comes from Tick removing the Wet status
                    // each time the bond is applied.
                    case Aspect.Water: se.m_tooltip = "You don't get Wet."; break;
                    case Aspect.Electric: se.m_staminaRegenMultiplier = 1.25f; se.m_tooltip = "+25% stamina regeneration."; break;
                    case Aspect.Poison: Mod(se, HitData.DamageType.Poison, HitData.DamageModifier.Resistant); se.m_tooltip = "Resistant to poison."; break;
                    case Aspect.Dark: Mod(se, HitData.DamageType.Spirit, HitData.DamageModifier.Resistant); se.m_tooltip = "Resistant to spirit damage."; break;
                    case Aspect.Nature: se.m_healthRegenMultiplier = 1.5f; se.m_tooltip = "+50% health regeneration."; break;
                    case Aspect.Stone: Mod(se, HitData.DamageType.Blunt, HitData.DamageModifier.SlightlyResistant); Mod(se, HitData.DamageType.Slash, HitData.DamageModifier.SlightlyResistant); Mod(se, HitData.DamageType.Pierce, HitData.DamageModifier.SlightlyResistant); se.m_tooltip = "Slightly resistant to physical damage."; break;
                    case Aspect.Beast: se.m_addMaxCarryWeight = 50f; se.m_tooltip = "+50 carry weight."; break;
                    case Aspect.Arcane: se.m_eitrRegenMultiplier = 1.5f; se.m_tooltip = "+50% eitr regeneration."; break;
                }
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
                s_hash[aspect] = se.name.GetStableHashCode();
            }
        }

        private static void Mod(SE_Stats se, HitData.DamageType t, HitData.DamageModifier m)
        {
            se.m_mods.Add(new HitData.DamageModPair { m_type = t, m_modifier = m });
        }

        public static void Tick()
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || Time.time < s_next) return;
            s_next = Time.time + 2f;
            var comp = Companions.FirstActive(p);
            if (comp == null || Vector3.Distance(comp.transform.position, p.transform.position) > Plugin.BondRange.Value) return;
            // Both the companion's main aspect and its second aspect from Genes are applied, so
            // one companion can give two bonds.
            foreach (var asp in new[] { Aspects.Get(comp), Genes.Second(comp) })
            {
                if (asp != Aspect.None && s_hash.TryGetValue(asp, out var h))
                {
                    // The second argument asks SEMan to reset an effect that is already active, so
                    // every two-second pass restarts its six-second timer.
                    p.GetSEMan().AddStatusEffect(h, true);
                    if (asp == Aspect.Water) p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                }
            }
        }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
    public static class CompanionLeavesPack
    {
        [HarmonyPrefix]
        private static bool Prefix(Character a, Character b, ref bool __result)
        {
            // Returning true lets the game's own IsEnemy run; that happens whenever the override
            // below does not apply.
            if (a == null || b == null || a == b) return true;
            bool aComp = Progression.IsCompanion(a);
            bool bComp = Progression.IsCompanion(b);
            // The override is only for pairs where exactly one side is a companion.
            if (aComp == bComp) return true;
            var other = aComp ? b : a;
            if (other.IsPlayer() || other.IsTamed()) return true;
            // Hostility is forced only when both share the same non-empty group, e.g. a companion
            // and a wild creature both in group "wolves" that would otherwise count as allies.
            if (a.GetGroup().Length == 0 || a.GetGroup() != b.GetGroup()) return true;
            __result = true;
            return false;
        }
    }

    public static class Companions
    {
        /// <summary>
        /// ZDO keys written by Bind: owner player ID, owner name, the network time the companion
        /// came out, and a core ID.
        /// </summary>
        public static readonly int ZOwner = "cb_owner".GetStableHashCode();
        public static readonly int ZOwnerName = "cb_ownername".GetStableHashCode();
        public static readonly int ZOutAt = "cb_outat".GetStableHashCode();
        public static readonly int ZCoreId = "cb_coreid".GetStableHashCode();
        private static float s_nextTick;

        public static List<Character> Snapshot()
        {
            // Returns a copy, so callers can keep iterating even if the game's character list
            // changes during the loop.
            return new List<Character>(Character.GetAllCharacters());
        }

        private static void HealCores(Player me, float dt)
        {
            // Heal rates are fractions of full health per second; Max(1, …) keeps a zero or
            // negative setting from dividing by zero. With SecondsToFullHeal at 120 and dt 2, a
            // core gains 2/120 ≈ 0.017 each tick, going from 0 to full in 60 ticks.
            float fullSec = 1f / Mathf.Max(1f, Plugin.SecondsToFullHeal.Value);
            float koSec = 1f / Mathf.Max(1f, Plugin.KnockoutRecoverySeconds.Value);

            foreach (var item in me.GetInventory().GetAllItems())
            {
                // Only items that carry a "cb.prefab" entry are companion cores; their variant
                // (skin) is refreshed every pass, even for cores that are out.
                if (!item.m_customData.ContainsKey("cb.prefab")) continue;
                item.m_variant = CoreSkins.IndexFor(item);
                // Cores whose companion is out are not healed.
                if (item.m_customData.ContainsKey("cb.out")) continue;
                float hp = Capture.CurrentHealth(item);
                if (hp >= 1f) continue;
                bool wasKo = Knockout.IsKnockedOut(item);
                // Knocked-out cores use the knockout recovery rate rather than the normal heal
                // rate, and the result is capped at full health.
                float next = Mathf.Min(1f, hp + (wasKo ? koSec : fullSec) * dt);
                Capture.SetHealth(item, next);
                if (next >= 1f)
                {
                    var cname = Knockout.CoreDisplayName(item);
                    if (wasKo)
                    {
                        item.m_customData.Remove("cb.ko");
                        // The skin is recomputed after "cb.ko" is removed so the icon shows the
                        // recovered state right away.
                        item.m_variant = CoreSkins.IndexFor(item);
                        me.Message(MessageHud.MessageType.Center, cname + " has recovered and is ready to fight!");
                    }
                    else
                    {
                        me.Message(MessageHud.MessageType.TopLeft, cname + " is fully rested");
                    }
                    Plugin.Log.LogInfo($"core {item.m_customData["cb.prefab"]} fully healed (was KO: {wasKo})");
                }
            }
        }

        public static List<Character> Active(Player p)
        {
            var result = new List<Character>();
            long id = p.GetPlayerID();
            foreach (var c in Snapshot())
            {
                // Keeps living non-player characters with a valid network view whose ZDO owner is
                // this player; workers are left out, so they count neither for the limit nor for
                // bonds.
                if (c == null || c.IsPlayer() || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid()) continue;
                if (c.m_nview.GetZDO().GetLong(ZOwner, 0L) != id) continue;
                if (CompanionCommands.IsWorker(c)) continue;
                result.Add(c);
            }
            return result;
        }

        public static int ActiveCount(Player p)
        {
            return Active(p).Count;
        }

        /// <summary>
        /// The first companion in Snapshot order, or null when none are out; bonds and the
        /// lifecycle snapshot both use this one.
        /// </summary>
        public static Character FirstActive(Player p)
        {
            var lst = Active(p);
            return lst.Count > 0 ? lst[0] : null;
        }

        private static void EnforceLimit(Player me)
        {
            // The limit is at least 1 even if the setting is zero or negative.
            int max = Mathf.Max(1, Plugin.MaxActiveCompanions.Value);
            var active = Active(me);
            if (active.Count <= max) return;
            // Keep the most recent out; return the earliest extras to their cores.
            active.Sort((x, y) => y.m_nview.GetZDO().GetFloat(ZOutAt, 0f).CompareTo(x.m_nview.GetZDO().GetFloat(ZOutAt, 0f)));
            // After the newest-first sort, indices from max onward are the oldest. With max 1 and
            // companions out at times 10, 30 and 20, the order is 30, 20, 10 and the ones from 20
            // and 10 go back.
            for (int i = max; i < active.Count; i++)
            {
                var extra = active[i];
                // Ownership is claimed first so this client can change the companion's ZDO when it
                // is sent back.
                extra.m_nview.ClaimOwnership();
                Plugin.Log.LogInfo("limit: returning " + Utils.GetPrefabName(extra.gameObject) + " to its core");
                Knockout.SendToCore(extra, false, "returned to its core. Only one companion can be out at a time.");
            }
        }

        public static void Bind(Character c, Player owner)
        {
            var zdo = c.m_nview.GetZDO();
            zdo.Set(ZOwner, owner.GetPlayerID());
            zdo.Set(ZOwnerName, owner.GetPlayerName());
            // The out time is what EnforceLimit sorts by when deciding which companions to send
            // back.
            zdo.Set(ZOutAt, (float)ZNet.instance.GetTimeSeconds());
            zdo.Set(Lifecycle.ZSession, Lifecycle.Session);
            if (c.GetBaseAI() is MonsterAI mai)
            {
                mai.MakeTame();
                mai.SetFollowTarget(owner.gameObject);
            }
            else
            {
                c.SetTamed(true);
            }
            LandWalk.Apply(c);
            var tame = c.GetComponent<Tameable>();
            // The follow field is set only for commandable Tameables, which read the follow target
            // by player name.
            if (tame != null && tame.m_commandable) zdo.Set(ZDOVars.s_follow, owner.GetPlayerName());
        }

        public static void Tick()
        {
            if (Time.time < s_nextTick) return;
            // HealCores is given dt = 2 to match this two-second period; changing one needs the
            // other changed too.
            s_nextTick = Time.time + 2f;

            var me = Player.m_localPlayer;
            if (me == null) return;
            long id = me.GetPlayerID();

            HealCores(me, 2f);
            Lifecycle.CleanStale(me);
            // The limit is enforced before the snapshot below, so FirstActive picks from the
            // companions that remain.
            EnforceLimit(me);

            var owned = FirstActive(me);
            if (owned != null && owned.m_nview.IsOwner() && !owned.IsDead())
                Lifecycle.UpdateSnapshot(me, owned);

            foreach (var c in Snapshot())
            {
                if (c == null || c.IsPlayer() || c.m_nview == null || !c.m_nview.IsValid()) continue;
                // Only companions whose ZDO this client owns and that belong to this player are
                // fixed up here.
                if (!c.m_nview.IsOwner()) continue;
                if (c.m_nview.GetZDO().GetLong(ZOwner, 0L) != id) continue;
                if (!(c.GetBaseAI() is MonsterAI ai)) continue;
                if (!c.IsTamed()) ai.MakeTame();
                if (CompanionCommands.ModeOf(c) == CompanionCommands.Follow)
                {
                    // A Follow-mode companion that lost its target picks up the owner again only
                    // within 64 meters; one farther away keeps no target.
                    if (ai.GetFollowTarget() == null && Vector3.Distance(c.transform.position, me.transform.position) < 64f)
                        ai.SetFollowTarget(me.gameObject);
                }
            }
        }
    }
}
