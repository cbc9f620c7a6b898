/*
 * Reaches Epic Loot only through reflection and keeps the looked-up methods in static fields, so a
 * missing mod or method makes most calls return false, null, an empty list or the plain item name.
 * Look and LookFx each run their lookup once. Each sets its flag before trying, so a lookup that
 * failed is not tried again. The item queries call Look first, while Effects and Sets check
 * Present, which runs Look, before calling LookFx. The loot-table and boss-gate methods each run
 * once per session and hand Epic Loot either JSON strings or a Harmony postfix.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Selnovia
{
    // Epic Loot integration, without depending on it: the mod is read by
    // reflection (so Epic Loot stays an optional install), its rarity colours
    // are read, its full magic item names read "<prefix> Iron Sword <suffix>",
    // and the magic effects and set progress of the worn gear can be listed.
    public static class EpicLootCompat
    {
        private static bool s_looked;
        private static MethodInfo s_isMagic, s_color, s_name;

        /// <summary>
        /// Present depends only on IsMagic being found, so GetRarityColor or GetDecoratedName can
        /// be missing while Present is true; RarityColor and Name check their own fields.
        /// </summary>
        public static bool Present { get { Look(); return s_isMagic != null; } }

        private static void Look()
        {
            if (s_looked) return;
            // The flag is set before the try, so a lookup that throws is not repeated on every
            // call.
            s_looked = true;
            // If anything here throws, the catch clears s_isMagic, so Present reports false even
            // when some methods were already found.
            try
            {
                // An assembly-qualified name that does not resolve makes Type.GetType return null
                // rather than throw, which is how an absent mod is detected.
                var tItemExt = Type.GetType("EpicLoot.ItemDataExtensions, EpicLoot");
                if (tItemExt == null) return;       // not installed
                var itemType = typeof(ItemDrop.ItemData);
                // The exact parameter list picks the single-argument overload taking ItemData and
                // skips any other overloads of the same name.
                s_isMagic = tItemExt.GetMethod("IsMagic", BindingFlags.Public | BindingFlags.Static, null,
                    new Type[] { itemType }, null);
                s_color = tItemExt.GetMethod("GetRarityColor", BindingFlags.Public | BindingFlags.Static, null,
                    new Type[] { itemType }, null);
                // GetDecoratedName takes the item plus a string, and Name always passes null for
                // that string.
                s_name = tItemExt.GetMethod("GetDecoratedName", BindingFlags.Public | BindingFlags.Static, null,
                    new Type[] { itemType, typeof(string) }, null);
                Plugin.Log.LogInfo("Epic Loot found: rarity colours " + (s_color != null ? "on" : "missing")
                    + ", item names " + (s_name != null ? "on" : "missing"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Epic Loot support: " + e.Message); s_isMagic = null; }
        }

        public static bool IsMagic(ItemDrop.ItemData item)
        {
            Look();
            if (item == null || s_isMagic == null) return false;
            // Any exception from Epic Loot is treated as "not magic".
            try { return (bool)s_isMagic.Invoke(null, new object[] { item }); } catch { return false; }
        }

        public static Color? RarityColor(ItemDrop.ItemData item)
        {
            // IsMagic has already run Look, so s_color is filled in by the time it is checked
            // here.
            if (!IsMagic(item) || s_color == null) return null;
            try { return (Color)s_color.Invoke(null, new object[] { item }); } catch { return null; }
        }

        // "<prefix> Iron Sword <suffix>" for magic gear, just the name otherwise
        public static string Name(ItemDrop.ItemData item)
        {
            Look();
            if (item != null && s_name != null && IsMagic(item))
            {
                // A failed or throwing call falls through to the plain-name path below.
                try { return Localization.instance.Localize((string)s_name.Invoke(null, new object[] { item, null })); } catch { }
            }
            // For non-magic items, or when the decorated name fails, this returns the localized
            // base name in a fixed gold colour tag; a null item gives an empty string.
            return item == null ? "" : "<color=#ffd27a>" + Localization.instance.Localize(item.m_shared.m_name) + "</color>";
        }

        // magic effects and set badges

        private static bool s_lookedFx;
        private static MethodInfo s_allFx, s_getDef, s_fxText, s_setProgress;

        /// <summary>
        /// The effect and set lookups are kept apart from Look, so items can still be coloured and
        /// named when these types are absent.
        /// </summary>
        private static void LookFx()
        {
            if (s_lookedFx) return;
            s_lookedFx = true;
            // A throw here clears only s_allFx, so Sets can still work if s_setProgress was found
            // before the failure.
            try
            {
                var tExt = Type.GetType("EpicLoot.PlayerExtensions, EpicLoot");
                var tDef = Type.GetType("EpicLoot.MagicItemEffectDefinitions, EpicLoot");
                var tItem = Type.GetType("EpicLoot.MagicItem, EpicLoot");
                var tEffectDef = Type.GetType("EpicLoot.MagicItemEffectDefinition, EpicLoot");
                var tSet = Type.GetType("EpicLoot.LegendarySystem.SetBonusEvaluator, EpicLoot");
                // The null-conditional leaves a method null when its type is missing, without
                // throwing.
                s_allFx = tExt?.GetMethod("GetAllActiveMagicEffects", BindingFlags.Public | BindingFlags.Static, null,
                    new Type[] { typeof(Player), typeof(string) }, null);
                s_getDef = tDef?.GetMethod("Get", BindingFlags.Public | BindingFlags.Static, null,
                    new Type[] { typeof(string) }, null);
                // GetEffectText takes the definition type as a parameter, so it can only be looked
                // up when both MagicItem and MagicItemEffectDefinition resolve.
                s_fxText = tEffectDef != null ? tItem?.GetMethod("GetEffectText", BindingFlags.Public | BindingFlags.Static, null,
                    new Type[] { tEffectDef, typeof(float) }, null) : null;
                s_setProgress = tSet?.GetMethod("GetEquippedSetProgress", BindingFlags.Public | BindingFlags.Static, null,
                    new Type[] { typeof(Player) }, null);
                Plugin.Log.LogInfo("Epic Loot effects: list " + (s_allFx != null ? "on" : "missing")
                    + ", text " + (s_fxText != null ? "on" : "missing")
                    + ", sets " + (s_setProgress != null ? "on" : "missing"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Epic Loot effects: " + e.Message); s_allFx = null; }
        }

        // the equipped magic effects, summed per effect, worded the way Epic Loot words them
        public static List<string> Effects(Player p)
        {
            var lines = new List<string>();
            if (!Present) return lines;
            LookFx();
            if (s_allFx == null || p == null) return lines;
            try
            {
                // The dictionary sums the values and the list keeps first-seen order. For example,
                // effects A 5, B 3, A 2 give two lines, A at 7 and then B at 3.
                var sums = new Dictionary<string, float>();
                var order = new List<string>();
                foreach (var e in (System.Collections.IEnumerable)s_allFx.Invoke(null, new object[] { p, null }))
                {
                    var t = e.GetType();
                    // EffectType is tried first as a property and then as a field, so either shape
                    // is read.
                    string key = t.GetProperty("EffectType")?.GetValue(e) as string;
                    if (key == null) key = t.GetField("EffectType")?.GetValue(e) as string;
                    object val = t.GetField("EffectValue")?.GetValue(e);
                    if (string.IsNullOrEmpty(key) || val == null) continue;
                    if (!sums.ContainsKey(key)) { sums[key] = 0f; order.Add(key); }
                    // This is an unboxing cast, so EffectValue has to be a boxed float; anything
                    // else throws into the catch below.
                    sums[key] += (float)val;
                }
                foreach (var key in order)
                {
                    var def = s_getDef?.Invoke(null, new object[] { key });
                    string txt = def != null && s_fxText != null ? s_fxText.Invoke(null, new object[] { def, sums[key] }) as string : null;
                    // When there is no definition or effect text, the fallback is the key followed
                    // by the sum with at most two decimals: 2.5 prints as "2.5" and 3 prints as
                    // "3".
                    lines.Add(Localization.instance.Localize(string.IsNullOrEmpty(txt) ? string.Format("{0} {1:0.##}", key, sums[key]) : txt));
                }
            }
            catch (Exception e)
            {
                // The warning is written only when the failure lands on a frame count that is a
                // multiple of 600, which keeps a repeating failure from filling the log.
                if ((UnityEngine.Time.frameCount % 600) == 0) Plugin.Log.LogWarning("Epic Loot effects: " + e.Message);
            }
            // Lines are added only in the second loop. A throw while summing returns an empty
            // list, and a throw while wording returns the lines made so far.
            return lines;
        }

        // (name, equipped count, full count) for every gear set with a piece worn, for the badges
        public static List<(string name, int count, int full)> Sets(Player p)
        {
            var list = new List<(string, int, int)>();
            if (!Present) return list;
            LookFx();
            if (s_setProgress == null || p == null) return list;
            try
            {
                foreach (var prog in (System.Collections.IEnumerable)s_setProgress.Invoke(null, new object[] { p }))
                {
                    var t = prog.GetType();
                    object set = t.GetField("Set")?.GetValue(prog);
                    // A set without a readable Name is shown as "Set".
                    string name = set?.GetType().GetField("Name")?.GetValue(set) as string ?? "Set";
                    // Count is read as a property and FullCount as a field; if either is missing
                    // it reads as 0.
                    int count = (int)(t.GetProperty("Count")?.GetValue(prog) ?? (object)0);
                    int full = (int)(t.GetField("FullCount")?.GetValue(prog) ?? (object)0);
                    list.Add((Localization.instance.Localize(name), count, full));
                }
            }
            catch { }
            // Any failure is swallowed, so the list keeps the sets read before it.
            return list;
        }

        // Creature loot tables for the companion mods' enemies: Monstrum's Burning Hunger
        // and Damned One drop like a Tier 3 mob, and Wizardry's Summoned Seeker drops nothing.
        private static bool s_minions;

        public static void AddMissingCreatureTables()
        {
            if (s_minions || !Present) return;
            // The flag is set before the try, so the tables are offered once even if adding them
            // fails.
            s_minions = true;
            try
            {
                var api = Type.GetType("EpicLoot.API, EpicLoot")?.GetMethod("AddLootTables",
                    BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
                if (api == null) return;
                // The first two entries borrow the Tier3Mob table through RefObject. The Seeker's
                // entry lists a Loot item, but its only Drops pair begins with 0.
                var tables =
                    "[{\"Object\":\"BurningHunger_TW\",\"RefObject\":\"Tier3Mob\"}," +
                    "{\"Object\":\"DamnedOne_TW\",\"RefObject\":\"Tier3Mob\"}," +
                    // Wizardry's Summoned Seeker drops nothing
                    "{\"Object\":\"SummonedSeeker_TW\",\"Drops\":[[0,1]],\"Loot\":[{\"Item\":\"Tier0Mats\",\"Weight\":1}]}]";
                // Success is judged only by whether the call returns something other than null.
                object ok = api.Invoke(null, new object[] { tables });
                Plugin.Log.LogInfo(ok != null ? "Epic Loot: loot tables added for Monstrum's Burning Hunger and Damned One; Wizardry's Summoned Seeker drops nothing"
                    : "Epic Loot: couldn't add the extra loot tables");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Epic Loot minion tables: " + e.Message); }
        }

        // Sky-island chests hold Epic Loot items too: each chest holds one to three magic
        // items, and the mid and far ones lean a tier or two above the low ones.
        private static bool s_skyChest;

        public static void AddSkyChestTable()
        {
            if (s_skyChest || !Present) return;
            s_skyChest = true;
            var api = Type.GetType("EpicLoot.API, EpicLoot")?.GetMethod("AddLootTables",
                BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
            if (api == null) { Plugin.Log.LogWarning("Epic Loot sky chests: no API to add the table"); return; }
            // t0 is the lowest tier in the chest, and the table spans t0 to t0+2: Mid (2) gives
            // Tier2 to Tier4Everything, and Far (4) gives Tier4 to Tier6. The Drops weights 55, 33
            // and 12 sum to 100, as does each Rarity row.
            string Table(string obj, int t0) =>
                "{\"Object\":\"" + obj + "\",\"LeveledLoot\":[{\"Level\":1,\"Drops\":[[1,55],[2,33],[3,12]],\"Loot\":[" +
                "{\"Item\":\"Tier" + t0 + "Everything\",\"Weight\":3,\"Rarity\":[35,38,20,7,0]}," +
                "{\"Item\":\"Tier" + (t0 + 1) + "Everything\",\"Weight\":3,\"Rarity\":[35,38,20,7,0]}," +
                "{\"Item\":\"Tier" + (t0 + 2) + "Everything\",\"Weight\":2,\"Rarity\":[30,38,22,9,1]}," +
                "{\"Item\":\"EnchantingMats\",\"Weight\":1.5}," +
                "{\"Item\":\"ShardUnique\",\"Weight\":0.12}]}]}";
            // the core table covers the low isle's chests; the mid and far chests get their own
            object ok = api.Invoke(null, new object[] { "[{\"Object\":\"CB_SkyChest\",\"LeveledLoot\":[" +
                "{\"Level\":1,\"Drops\":[[1,65],[2,28],[3,7]],\"Loot\":[" +
                "{\"Item\":\"Tier1Everything\",\"Weight\":3,\"Rarity\":[45,35,15,5,0]}," +
                "{\"Item\":\"Tier2Everything\",\"Weight\":3,\"Rarity\":[45,35,15,5,0]}," +
                "{\"Item\":\"Tier3Everything\",\"Weight\":2,\"Rarity\":[45,35,15,5,0]}," +
                "{\"Item\":\"Tier4Everything\",\"Weight\":1,\"Rarity\":[45,35,15,5,0]}," +
                "{\"Item\":\"EnchantingMats\",\"Weight\":1.5}," +
                "{\"Item\":\"ShardUnique\",\"Weight\":0.08}]}]}]" });
            // This result is not checked; the log line below reports only the core CB_SkyChest
            // table.
            api.Invoke(null, new object[] { "[" + Table("CB_SkyChest_Mid", 2) + "," + Table("CB_SkyChest_Far", 4) + "]" });
            Plugin.Log.LogInfo(ok != null ? "Epic Loot: sky island chests hold 1-3 magic items (rare and epic more likely; richer toward the world's edge)"
                : "Epic Loot: couldn't add the sky chest table");
        }

        // Gated drops follow the local player's OWN boss progress
        private static bool s_gateHooked;
        /// <summary>
        /// This holds the key Epic Loot is currently rolling for; it is read on every postfix call
        /// and may be null.
        /// </summary>
        private static FieldInfo s_rollingKey;

        public static void HookBossGate()
        {
            if (s_gateHooked || !Present) return;
            s_gateHooked = true;
            try
            {
                var tHelper = Type.GetType("EpicLoot.GatedItemType.GatedItemTypeHelper, EpicLoot");
                // HasBossKey is non-public, so it is reached only by reflection with these binding
                // flags.
                var hasKey = tHelper?.GetMethod("HasBossKey", BindingFlags.NonPublic | BindingFlags.Static,
                    null, new Type[] { typeof(string) }, null);
                s_rollingKey = tHelper?.GetField("RollingDefeatKey", BindingFlags.Public | BindingFlags.Static);
                // Without the method nothing is patched, and Epic Loot's own world-wide check
                // stays in force.
                if (hasKey == null) { Plugin.Log.LogWarning("Epic Loot boss gate: couldn't find it, drops follow world-wide boss kills"); return; }
                // The postfix runs after HasBossKey and can overwrite its result either way.
                new Harmony("valbevo.selnovia.epicloot").Patch(hasKey, postfix: new HarmonyMethod(
                    typeof(EpicLootCompat).GetMethod("BossGatePostfix", BindingFlags.NonPublic | BindingFlags.Static)));
                Plugin.Log.LogInfo("Epic Loot boss gate: follows each player's own boss progress");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Epic Loot boss gate: " + e.Message); }
        }

        private static void BossGatePostfix(string key, ref bool __result)
        {
            // Keys that do not start with "defeated_" are left alone, as are all keys when
            // BossProgress is off or there is no local player.
            if (!BossProgress.On || Player.m_localPlayer == null || string.IsNullOrEmpty(key)
                || !key.StartsWith("defeated_", StringComparison.OrdinalIgnoreCase)) return;
            var roll = s_rollingKey?.GetValue(null) as string;   // their per-kill item roll: their own
            // The key currently being rolled always passes, whatever the player's own progress.
            bool rolling = !string.IsNullOrEmpty(roll) && string.Equals(key, roll, StringComparison.OrdinalIgnoreCase);
            // Otherwise the result is whether the lowercased key is in the player's own list. For
            // example, "Defeated_X" passes only if Mine() holds "defeated_x", even when the
            // world-wide check said true.
            __result = rolling || BossProgress.Mine().Contains(key.ToLowerInvariant());
        }
    }
}
