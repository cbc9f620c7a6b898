using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    // Mythic flora: a glowing YELLOW cap mushroom that grows in the Meadows alongside the
    // vanilla red Magecap. The Meadows placement rules are copied from the vanilla red ones
    // (densities scaled down): loaded chunks keep the red rules, so only NEW ground grows
    // the yellow magecaps; no terrain change.
    public static class MythicFlora
    {
        /// <summary>The zone system already handled; one pass is enough.</summary>
        private static ZoneSystem s_doneFor;

        /// <summary>Adds the Meadows yellow mushroom placement rules (idempotent).</summary>
        public static void Add(ZoneSystem zs)
        {
            // Work is tracked per ZoneSystem instance, so a new instance is handled again.
            if (zs == null || zs == s_doneFor || ZNetScene.instance == null) return;
            float scale = Plugin.MeadowsYellowMushrooms != null
                ? Mathf.Clamp(Plugin.MeadowsYellowMushrooms.Value, 0f, 2f) : 1f;
            // A zero scale still marks this zone system done, so nothing is added and later calls
            // return at once.
            if (scale <= 0.001f) { s_doneFor = zs; return; }

            GameObject prefab = ZNetScene.instance.GetPrefab("Pickable_Mushroom_yellow");
            // s_doneFor stays unset here, so a later call for the same zone system can try again.
            if (prefab == null) { Plugin.Log.LogWarning("mythic flora: yellow mushroom prefab not found"); return; }
            s_doneFor = zs;

            // Copies are gathered here and appended after the loop, since adding to m_vegetation
            // while enumerating it would throw.
            var copies = new System.Collections.Generic.List<ZoneSystem.ZoneVegetation>();
            foreach (ZoneSystem.ZoneVegetation v in zs.m_vegetation)
            {
                if (v == null || !v.m_enable || v.m_prefab == null) continue;
                if (v.m_prefab.name != "Pickable_Mushroom") continue; // the vanilla RED magecap
                if (v.m_name == "cb_meadows_yellow_mushroom") continue; // already added
                if ((v.m_biome & Heightmap.Biome.Meadows) == 0) continue;
                ZoneSystem.ZoneVegetation copy = v.Clone();
                copy.m_name = "cb_meadows_yellow_mushroom";
                copy.m_prefab = prefab;
                // The copy covers only the Meadows, even when the red rule spans more biomes.
                copy.m_biome = Heightmap.Biome.Meadows;
                copy.m_min *= scale;
                // Only the max gets a 0.5 floor; e.g. red max 2 at scale 0.1 gives 0.2, raised to
                // 0.5, while min is scaled with no floor.
                copy.m_max = Mathf.Max(0.5f, v.m_max * scale);
                copies.Add(copy);
                Plugin.Log.LogInfo($"mythic flora:   copied red rule (count {v.m_min:0.##}-{v.m_max:0.##}, groups {v.m_groupSizeMin}-{v.m_groupSizeMax}) -> yellow {copy.m_min:0.##}-{copy.m_max:0.##}");
            }
            zs.m_vegetation.AddRange(copies);
            Plugin.Log.LogInfo(copies.Count > 0
                ? $"mythic flora: glowing yellow mushrooms grow in the Meadows ({copies.Count} placement rule(s), {scale:P0} of the red ones; new ground only)"
                : "mythic flora: no Meadows red mushroom rule found to copy");
        }
    }

    /// <summary>Diagnostic: counts nearby pickables by name 20 s after spawning, then every 2 min (six rounds).</summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class MythicFloraCount
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            // Only the local player's spawn starts a counter.
            if (__instance == Player.m_localPlayer)
                Plugin.Instance.StartCoroutine(Count());
        }

        private static System.Collections.IEnumerator Count()
        {
            for (int round = 0; round < 6; round++)
            {
                // With six rounds, the last count runs at 20 + 5 × 120 = 620 s after spawning.
                yield return new WaitForSeconds(round == 0 ? 20f : 120f);
                Player p = Player.m_localPlayer;
                if (p == null) yield break;
                var counts = new System.Collections.Generic.Dictionary<string, int>();
                foreach (Pickable pk in Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
                {
                    if (pk == null || Vector3.Distance(pk.transform.position, p.transform.position) > 150f) continue;
                    string n = Utils.GetPrefabName(pk.gameObject);
                    counts.TryGetValue(n, out int c);
                    counts[n] = c + 1;
                }
                var lines = new System.Collections.Generic.List<string>();
                foreach (var kv in counts) lines.Add($"{kv.Key} {kv.Value}");
                // Sorting keeps the log order stable between rounds.
                lines.Sort();
                Plugin.Log.LogInfo($"pickables within 150 m of {p.transform.position:F0} in {WorldGenerator.instance?.GetBiome(p.transform.position)}: " + (lines.Count > 0 ? string.Join(", ", lines) : "none"));
            }
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), "Start")]
    public static class MythicFloraAdd
    {
        [HarmonyPostfix]
        private static void Postfix(ZoneSystem __instance)
        {
            // A failure is logged as a warning instead of leaving this postfix.
            try { MythicFlora.Add(__instance); }
            catch (System.Exception e) { Plugin.Log.LogWarning("mythic flora: " + e.Message); }
        }
    }
}
