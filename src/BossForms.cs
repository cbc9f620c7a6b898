/*
 * Makes extra creature prefabs by cloning boss prefabs from a fixed table, removing their boss
 * flag, boss messages, loot and summoning weapons, then registering each clone as the evolution
 * target of a regular creature. Register has to run once the game prefabs can be fetched through
 * PrefabManager: it reads the dragon's defeat key and then calls Make for each form. Make fills in
 * each form's GateKey and HitCap and the prefab lookup table. At runtime, Of, CapHit and Unlocked
 * read that table to cap a form's hits and to check whether its boss's defeat key is set in the
 * world.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace Selnovia
{
    /// Bosses as evolutions rather than a separate system. Each form is made by CLONING the real
    /// boss's prefab and keeping its way of fighting. It loses its boss status and messages, its
    /// loot and any weapon whose attack summons creatures, and its hits are capped at a multiple
    /// of a regular creature's hardest hit. A form stays locked until its boss has been beaten.
    public static class BossForms
    {
        public class Form
        {
            /// <summary>
            /// Prefab names the clone, Boss the prefab it is cloned from, From the creature that
            /// evolves into it, and CapFrom the creature whose hardest default weapon sets the hit
            /// cap.
            /// </summary>
            public string Prefab, Boss, Name, From, CapFrom;
            /// <summary>
            /// Level and Tier are written to Progression.Evolutions and CoreTiers.Species by Make.
            /// </summary>
            public int Level = 20, Tier = 3;
            /// <summary>
            /// CapMult multiplies the measured hit. A MinSpeed of 0 turns the speed floor off, so
            /// the clone keeps the boss's own speeds.
            /// </summary>
            public float Scale = 0.5f, CapMult = 1.8f, MinSpeed = 4f;
            /// <summary>
            /// HitCap is only a default; Make replaces it with the measured cap, which MaxCap
            /// limits.
            /// </summary>
            public float HitCap = 60f, MaxCap = 140f;
            /// <summary>
            /// Make fills this in. While it stays empty, Unlocked treats the form as open.
            /// </summary>
            public string GateKey = "";
        }

        /// <summary>
        /// Entries that omit CapMult, MinSpeed or Level keep the defaults of 1.8, 4 and 20.
        /// </summary>
        public static readonly List<Form> All = new List<Form>
        {
            new Form { Prefab = "CB_GroveElder",   Boss = "gd_king",            Name = "Grove Elder",    From = "Greydwarf_Elite",   CapFrom = "Greydwarf_Elite", Scale = 0.5f,  Tier = 2 },
            new Form { Prefab = "CB_BoneColossus", Boss = "Bonemass",           Name = "Bone Colossus",  From = "BlobElite",         CapFrom = "Draugr_Elite",    Scale = 0.5f,  Tier = 3 },
            new Form { Prefab = "CB_FulingKing",   Boss = "GoblinKing",         Name = "Fuling King",    From = "GoblinShaman",      CapFrom = "GoblinBrute",     Scale = 0.45f, Tier = 5 },
            new Form { Prefab = "CB_SeekerQueen",  Boss = "SeekerQueen",        Name = "Seeker Queen",   From = "SeekerBrute",       CapFrom = "SeekerBrute",     Scale = 0.4f,  Tier = 6 },
            new Form { Prefab = "CB_AshWyrm",      Boss = "Fader",              Name = "Ash Wyrm",       From = "Asksvin",           CapFrom = "Asksvin",         Scale = 0.35f, Tier = 7, CapMult = 2f },
            new Form { Prefab = "CB_Brenna",       Boss = "Skeleton_Hildir",    Name = "Brenna",         From = "Draugr_Elite",      CapFrom = "Draugr_Elite",    Scale = 1f,    Tier = 3, CapMult = 1.5f, MinSpeed = 0f },
            new Form { Prefab = "CB_Geirrhafa",    Boss = "Fenring_Cultist_Hildir", Name = "Geirrhafa", From = "Fenring_Cultist",   CapFrom = "Fenring_Cultist",  Scale = 1f,    Tier = 4, CapMult = 1.5f, MinSpeed = 0f },
            new Form { Prefab = "CB_ZilThungr",    Boss = "GoblinBruteBros",    Name = "Zil and Thungr", From = "GoblinBrute",       CapFrom = "GoblinBrute",     Scale = 1f,    Tier = 5, CapMult = 1.5f, MinSpeed = 0f },
        };

        /// <summary>
        /// Only forms that Make finishes are added here, so Of returns null for a skipped form and
        /// Unlocked lets it through.
        /// </summary>
        private static readonly Dictionary<string, Form> s_byPrefab = new Dictionary<string, Form>();
        /// <summary>
        /// Stays empty when there is no Dragon prefab or it sets no key, and then CB_DragonQueen is
        /// never locked.
        /// </summary>
        public static string DragonGate = "";

        public static void Register()
        {
            var dragon = PrefabManager.Instance.GetPrefab("Dragon");
            if (dragon != null) DragonGate = dragon.GetComponent<Character>()?.m_defeatSetGlobalKey ?? "";
            foreach (var f in All)
            {
                // Each form runs in its own try, so one failing form is logged and the others are
                // still built.
                try { Make(f); }
                catch (Exception e) { Plugin.Log.LogWarning("boss form " + f.Name + ": " + e.Message); }
            }
        }

        private static void Make(Form f)
        {
            var boss = PrefabManager.Instance.GetPrefab(f.Boss);
            if (boss == null) { Plugin.Log.LogWarning("boss form " + f.Name + ": " + f.Boss + " not in this game version, skipped"); return; }

            var bc = boss.GetComponent<Character>();
            // The gate is taken only from a source flagged as a boss; any other source leaves the
            // form ungated.
            f.GateKey = (bc != null && bc.m_boss) ? (bc.m_defeatSetGlobalKey ?? "") : "";

            // Everything below changes the clone, not the boss prefab.
            var go = PrefabManager.Instance.CreateClonedPrefab(f.Prefab, boss);
            var ch = go.GetComponent<Character>();
            ch.m_name = f.Name;
            ch.m_boss = false;
            ch.m_bossEvent = "";
            // With the flag, event and defeat key cleared, killing a form sets no world key.
            ch.m_defeatSetGlobalKey = "";
            // Nothing may mention the real boss name: these are the child's own fight.
            var ai = go.GetComponent<BaseAI>();
            if (ai != null) { ai.m_spawnMessage = ""; ai.m_alertedMessage = ""; ai.m_deathMessage = ""; }

            var baseChar = PrefabManager.Instance.GetPrefab(f.From);
            float baseHp = baseChar != null && baseChar.GetComponent<Character>() != null ? baseChar.GetComponent<Character>().m_health : 200f;
            // A base with 175 health gives 280. A missing base falls back to 200, giving 320, and
            // the result is never below 100.
            ch.m_health = Mathf.Max(100f, baseHp * 1.6f);
            // A boss speed can leave a child pinned to the horizon: always above a base chasing speed.
            if (f.MinSpeed > 0f)
            {
                // With MinSpeed 4 the floors are walk 2.4, speed 4, run 6 and turn 90; the Max
                // calls keep any faster boss values.
                ch.m_walkSpeed = Mathf.Max(ch.m_walkSpeed, f.MinSpeed * 0.6f);
                ch.m_speed = Mathf.Max(ch.m_speed, f.MinSpeed);
                ch.m_runSpeed = Mathf.Max(ch.m_runSpeed, f.MinSpeed * 1.5f);
                ch.m_turnSpeed = Mathf.Max(ch.m_turnSpeed, 90f);
            }

            var drops = go.GetComponent<CharacterDrop>();
            // Emptying the drop list means the clone drops no loot.
            if (drops != null) drops.m_drops.Clear();

            // Weapons are stripped before AddPrefab, so the registered prefab never carries them.
            int stripped = StripSummons(go.GetComponent<Humanoid>());
            PrefabManager.Instance.AddPrefab(go);

            // For example, a 70-damage weapon times 1.8 gives 126, under the 140 ceiling. An
            // 80-damage weapon times 2 gives 160, which is held at 140. A CapFrom with no weapons
            // uses 50, which gives 90.
            f.HitCap = Mathf.Min(MaxAttack(PrefabManager.Instance.GetPrefab(f.CapFrom), 50f) * f.CapMult, f.MaxCap);
            s_byPrefab[f.Prefab] = f;
            // This replaces any earlier evolution stored for the From creature.
            Progression.Evolutions[f.From] = (f.Level, f.Prefab);
            CoreTiers.Species[f.Prefab] = f.Tier;
            Plugin.Log.LogInfo("boss form " + f.Name + " (from " + f.Boss + "): " + f.From + " Ascends into it, hits capped " + f.HitCap.ToString("0") + ", "
                               + stripped + " summoning attack(s) removed, gate '" + f.GateKey + "'");
        }

        /// <summary>Removes weapons whose attacks hatch creatures, directly or through the projectile
        /// or impact chain. Everything else the boss fights with is kept.</summary>
        private static int StripSummons(Humanoid h)
        {
            if (h == null) return 0;
            int n = 0;
            // Each of the three weapon pools is filtered the same way. The kept items stay in
            // order, and n counts removals across all pools.
            if (h.m_defaultItems != null)
            {
                var keep = new List<GameObject>();
                foreach (var item in h.m_defaultItems)
                {
                    if (Summons(item)) { n++; Plugin.Log.LogInfo("  stripped summoning attack " + item.name); }
                    else keep.Add(item);
                }
                h.m_defaultItems = keep.ToArray();
            }
            if (h.m_randomWeapon != null)
            {
                var keep = new List<GameObject>();
                foreach (var item in h.m_randomWeapon)
                {
                    if (Summons(item)) { n++; Plugin.Log.LogInfo("  stripped summoning attack " + item.name); }
                    else keep.Add(item);
                }
                h.m_randomWeapon = keep.ToArray();
            }
            if (h.m_randomSets != null)
                foreach (var set in h.m_randomSets)
                {
                    // Sets that are null or have no items are left alone.
                    if (set?.m_items == null) continue;
                    var keep = new List<GameObject>();
                    foreach (var item in set.m_items)
                    {
                        if (Summons(item)) { n++; Plugin.Log.LogInfo("  stripped summoning attack " + item.name); }
                        else keep.Add(item);
                    }
                    set.m_items = keep.ToArray();
                }
            return n;
        }

        private static bool Summons(GameObject item)
        {
            // An item without an ItemDrop cannot be judged, so it counts as non-summoning and is
            // kept.
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop == null) return false;
            var shared = drop.m_itemData.m_shared;
            // A weapon goes if either its primary or its secondary attack leads to a creature.
            return SpawnsCreatures(shared.m_attack) || SpawnsCreatures(shared.m_secondaryAttack);
        }

        private static bool SpawnsCreatures(Attack a)
        {
            if (a == null) return false;
            return Spawns(a.m_attackProjectile) || Spawns(a.m_spawnOnTrigger) || Spawns(a.m_spawnOnHit);
        }

        /// Whether an object is a creature or leads to one: through a spawn ability, a projectile's
        /// m_spawnOnHit or random spawns, or an area effect's terrain spawn. Followed a few levels
        /// deep.
        private static bool Spawns(GameObject g, int depth = 0)
        {
            // The depth limit stops after five levels, which also ends any chain that points back
            // into itself.
            if (g == null || depth > 4) return false;
            // Only the root object is checked for a Character; the searches below include inactive
            // children.
            if (g.GetComponent<Character>() != null) return true;
            foreach (var sp in g.GetComponentsInChildren<SpawnAbility>(true))
                if (sp.m_spawnPrefab != null)
                    foreach (var q in sp.m_spawnPrefab) if (Spawns(q, depth + 1)) return true;
            foreach (var p in g.GetComponentsInChildren<Projectile>(true))
            {
                if (Spawns(p.m_spawnOnHit, depth + 1)) return true;
                if (p.m_randomSpawnOnHit != null)
                    foreach (var q in p.m_randomSpawnOnHit) if (Spawns(q, depth + 1)) return true;
            }
            foreach (var ae in g.GetComponentsInChildren<Aoe>(true))
                if (Spawns(ae.m_spawnOnHitTerrain, depth + 1)) return true;
            return false;
        }

        /// <summary>The hardest-hitting attack a base creature actually carries: what the
        /// hit cap is measured against.</summary>
        private static float MaxAttack(GameObject prefab, float fallback)
        {
            var h = prefab != null ? prefab.GetComponent<Humanoid>() : null;
            // Only default items are measured. With no humanoid, no items, or only zero-damage
            // items, the fallback is used.
            if (h == null || h.m_defaultItems == null) return fallback;
            float best = 0f;
            foreach (var item in h.m_defaultItems)
            {
                var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop != null) best = Mathf.Max(best, drop.m_itemData.m_shared.m_damages.GetTotalDamage());
            }
            return best > 0f ? best : fallback;
        }

        public static Form Of(Character c)
        {
            // Instances are matched by prefab name, so spawned clones map back to their form.
            return c != null && s_byPrefab.TryGetValue(Utils.GetPrefabName(c.gameObject), out var f) ? f : null;
        }

        /// <summary>Scale what a form deals so it stays under its cap.</summary>
        public static void CapHit(Character attacker, HitData hit)
        {
            var f = Of(attacker);
            if (f == null) return;
            float dealt = hit.m_damage.GetTotalDamage();
            // Hits at or under the cap pass unchanged, and the check on zero avoids dividing by
            // zero below.
            if (dealt <= f.HitCap || dealt <= 0f) return;
            // Every damage type is scaled by the same factor: a cap of 126 against a 200-damage
            // hit gives 0.63.
            hit.m_damage.Modify(f.HitCap / dealt);
        }

        /// <summary>Forms of a boss that is not down are not evolutions yet.</summary>
        public static bool Unlocked(string intoPrefab, out string bossName)
        {
            bossName = null;
            string gate = null;
            // CB_DragonQueen is not in the table, so it is gated by DragonGate and named directly.
            if (intoPrefab == "CB_DragonQueen") { gate = DragonGate; bossName = "Moder"; }
            else if (s_byPrefab.TryGetValue(intoPrefab, out var f)) { gate = f.GateKey; bossName = BossDisplay(f.Boss); }
            // With no gate, an unknown prefab, or no ZoneSystem, the form counts as unlocked;
            // bossName may still have been set.
            if (string.IsNullOrEmpty(gate) || ZoneSystem.instance == null) return true;
            // Cheat mode opens every gate.
            return Terminal.m_cheat || ZoneSystem.instance.GetGlobalKey(gate);
        }

        private static string BossDisplay(string prefab)
        {
            // Only three bosses get a display name; any other prefab name is returned as it is.
            switch (prefab)
            {
                case "gd_king": return "The Elder";
                case "GoblinKing": return "Yagluth";
                case "SeekerQueen": return "The Queen";
                default: return prefab;
            }
        }
    }
}
