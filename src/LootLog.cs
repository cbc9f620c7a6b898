/*
 * Logs each item Epic Loot reports as generated, with its rarity, magic effect count, prefab,
 * guessed source mod, and the creature and biome it most likely came from. Hook registers OnLoot
 * with Epic Loot once, finding the API and the item extension methods by reflection. A Harmony
 * prefix on Character.OnDeath appends each non-player death to the shared s_kills list, which is
 * capped at 30 entries. OnLoot drops kills older than 10 seconds and credits the item to the
 * remaining kill with the lowest score, where a metre of distance from the player counts the same
 * as 0.2 seconds of age.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    /// <summary>
    /// Prints every Epic Loot drop's data: rarity, magic effect count, prefab, source and biome. Hooks Epic
    /// Loot's <c>AddLootGeneratedListener</c> through reflection. Creature deaths are recorded as they happen,
    /// and each drop is credited to the recent kill (last 10 seconds) that scores best on distance and age.
    /// </summary>
    public static class LootLog
    {
        /// <summary>
        /// Set before the try block, so a hook attempt that throws or fails to register is not
        /// repeated.
        /// </summary>
        private static bool s_hooked;

        /// <summary>
        /// Written by the OnDeath prefix and pruned and read by OnLoot; each entry holds the prefab
        /// name with level, the Time.time of death and the world position.
        /// </summary>
        internal static readonly List<(string what, float time, Vector3 pos)> s_kills
            = new List<(string what, float time, Vector3 pos)>();

        /// <summary>
        /// Both are resolved once in Hook and stay null if the type or method isn't found; rarity
        /// then prints as "?" and the effect count as 0.
        /// </summary>
        private static MethodInfo s_rarity;
        private static MethodInfo s_magic;

        public static void Hook()
        {
            if (s_hooked || !EpicLootCompat.Present)
            {
                return;
            }

            s_hooked = true;
            try
            {
                MethodInfo add = Type.GetType("EpicLoot.API, EpicLoot")?
                    .GetMethod("AddLootGeneratedListener", BindingFlags.Public | BindingFlags.Static);
                Type ext = Type.GetType("EpicLoot.ItemDataExtensions, EpicLoot");
                s_rarity = ext?.GetMethod("GetRarity", BindingFlags.Public | BindingFlags.Static,
                    null, new[] { typeof(ItemDrop.ItemData) }, null);
                s_magic = ext?.GetMethod("GetMagicItem", BindingFlags.Public | BindingFlags.Static,
                    null, new[] { typeof(ItemDrop.ItemData) }, null);

                // The listener method's return value is cast to bool and used as the success flag;
                // a missing method counts as a failure without throwing.
                bool ok = add != null && (bool)add.Invoke(null, new object[] { (Action<ItemDrop.ItemData>)OnLoot });
                Plugin.Log.LogInfo(ok ? "loot log: on (every Epic Loot drop is logged)" : "loot log: couldn't hook Epic Loot");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("loot log: " + e.Message);
            }
        }

        private static void OnLoot(ItemDrop.ItemData item)
        {
            // A null config entry counts as logging on.
            if (item == null || (Plugin.LogLootDrops != null && !Plugin.LogLootDrops.Value))
            {
                return;
            }

            try
            {
                // Falls back to the shared name token when the item has no drop prefab.
                string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
                string name = Localization.instance.Localize(item.m_shared.m_name);
                string rarity = s_rarity?.Invoke(null, new object[] { item })?.ToString() ?? "?";

                int effects = 0;
                object magic = s_magic?.Invoke(null, new object[] { item });
                // Counts the entries of a public "Effects" field on the magic item object; a
                // missing field or a value that is not an ICollection leaves the count at 0.
                if (magic != null && magic.GetType().GetField("Effects")?.GetValue(magic) is ICollection fx)
                {
                    effects = fx.Count;
                }

                // Prefab names are tested in order, so a name that ends in "_TW" counts as Therzie
                // even if it also matches a later rule.
                string source = prefab.EndsWith("_TW") ? "Therzie"
                    : prefab.StartsWith("BMP_") ? "MagicPlugin"
                    : prefab.StartsWith("Backpack") || prefab.EndsWith("Backpack") ? "AdventureBackpacks"
                    : "vanilla";

                // Stale kills are pruned before scoring, so only deaths within the last 10 seconds
                // can be credited.
                s_kills.RemoveAll(k => Time.time - k.time > 10f);
                // With no local player, distances are measured from the world origin.
                Vector3 here = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
                (string what, float time, Vector3 pos) from = default;
                float best = float.MaxValue;
                foreach (var k in s_kills)
                {
                    // For example, a kill 20 m away 2 s ago scores 20 + 10 = 30 and beats one 5 m
                    // away 6 s ago, which scores 5 + 30 = 35.
                    float score = Vector3.Distance(k.pos, here) + (Time.time - k.time) * 5f;
                    if (score < best)
                    {
                        best = score;
                        from = k;
                    }
                }

                // A null name means no kill was in the window, so the line has no source creature
                // and the biome is taken at the player's position.
                string killed = from.what != null ? " from " + from.what : "";
                Vector3 at = from.what != null ? from.pos : here;
                string biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at).ToString() : "";

                Plugin.Log.LogInfo($"loot: {rarity} {name} [{prefab}, {source}] {effects} effect(s){killed} in {biome}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("loot log: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class LootLogKill
    {
        [HarmonyPrefix]
        private static void Prefix(Character __instance)
        {
            var c = __instance;
            // Player deaths are never recorded, so loot is never credited to a player.
            if (c == null || c.IsPlayer())
            {
                return;
            }

            LootLog.s_kills.Add(($"{Utils.GetPrefabName(c.gameObject)} (level {c.GetLevel()})", Time.time, c.transform.position));
            // Entries are appended in time order, so removing index 0 discards the oldest kill.
            if (LootLog.s_kills.Count > 30)
            {
                LootLog.s_kills.RemoveAt(0);
            }
        }
    }
}
