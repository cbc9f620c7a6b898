// Small working replacement of Epic Loot (an optional mod), written from Selnovia's reflective calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace EpicLoot
{
    /// <summary>One loot table, in the JSON form API.AddLootTables takes: by object (creature or container prefab) name,
    /// a copy of another table (RefObject), or drop counts ([count, weight] pairs) and weighted loot, optionally per level.</summary>
    public partial class LootTable
    {
        public string Object;
        public string RefObject;
        public float[][] Drops;
        public List<LootDrop> Loot;
        public List<LeveledLootDef> LeveledLoot;
    }

    public partial class LeveledLootDef
    {
        public int Level;
        public float[][] Drops;
        public List<LootDrop> Loot;
    }

    /// <summary>An item prefab or item set, its weight, and the rarity weights (Magic, Rare, Epic, Legendary, Mythic) that make it magic.</summary>
    public partial class LootDrop
    {
        public string Item;
        public float Weight = 1f;
        public float[] Rarity;
    }

    /// <summary>Every loot table and item set known: the mod's own, plus those other mods add.</summary>
    public static partial class LootTables
    {
        private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true };
        private static readonly Dictionary<string, LootTable> s_tables = new Dictionary<string, LootTable>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Item sets: a name standing for any one of its items. "TierNEverything" sets are gated by boss (GatedItemTypeHelper).</summary>
        public static readonly Dictionary<string, string[]> ItemSets = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Tier0Everything"] = new[] { "KnifeFlint", "SpearFlint", "Club", "AxeStone", "Bow", "ShieldWood", "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide" },
            ["Tier1Everything"] = new[] { "SwordBronze", "AxeBronze", "AtgeirBronze", "BowFineWood", "ShieldBronzeBuckler", "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs" },
            ["Tier2Everything"] = new[] { "SwordIron", "MaceIron", "CapeTrollHide", "BeltStrength" },
            ["Tier3Everything"] = new[] { "HelmetDverger", "Wishbone" },
            ["Tier4Everything"] = new[] { "CrossbowArbalest", "Demister" },
            ["Tier5Everything"] = new string[0],
            ["Tier0Mats"] = new[] { "DustMagic" },
            ["EnchantingMats"] = new[] { "DustMagic", "RunestoneMagic" },
            ["ShardUnique"] = new[] { "ShardMagic" },
        };

        /// <summary>Creatures by the tier of the mob table they drop from.</summary>
        private static readonly string[][] s_mobs =
        {
            new[] { "Boar", "Deer", "Neck", "Greyling", "Hare" },
            new[] { "Greydwarf", "Greydwarf_Shaman", "Skeleton", "Skeleton_NoArcher", "Ghost", "Eikthyr" },
            new[] { "Greydwarf_Elite", "Troll", "Draugr", "Draugr_Ranged", "Blob", "Leech", "Wraith", "Surtling", "gd_king" },
            new[] { "Wolf", "Fenring", "Ulv", "Draugr_Elite", "BlobElite", "StoneGolem", "Hatchling", "Bonemass" },
            new[] { "Lox", "Goblin", "GoblinArcher", "GoblinBrute", "GoblinShaman", "Deathsquito", "Dragon" },
            new[] { "Seeker", "SeekerBrute", "Tick", "Gjall", "Dverger", "GoblinKing" },
        };

        static LootTables()
        {
            // TierNMob: stronger (starred) creatures drop more often, more and rarer; a level-3 one always drops.
            var json = new List<string>();
            for (int t = 0; t < s_mobs.Length; t++)
            {
                string loot(int up, string rarity) => "[{\"Item\":\"Tier" + t + "Everything\",\"Weight\":3,\"Rarity\":" + rarity + "},"
                    + "{\"Item\":\"Tier" + Math.Min(t + up, 5) + "Everything\",\"Weight\":1,\"Rarity\":" + rarity + "}]";
                json.Add("{\"Object\":\"Tier" + t + "Mob\",\"LeveledLoot\":["
                    + "{\"Level\":1,\"Drops\":[[0,92],[1,8]],\"Loot\":" + loot(0, "[90,9,1,0,0]") + "},"
                    + "{\"Level\":2,\"Drops\":[[0,60],[1,40]],\"Loot\":" + loot(1, "[70,22,7,1,0]") + "},"
                    + "{\"Level\":3,\"Drops\":[[1,75],[2,25]],\"Loot\":" + loot(1, "[50,30,15,4,1]") + "}]}");
                foreach (string mob in s_mobs[t])
                {
                    json.Add("{\"Object\":\"" + mob + "\",\"RefObject\":\"Tier" + t + "Mob\"}");
                }
            }
            Add("[" + string.Join(",", json) + "]");
        }

        public static int Count => s_tables.Count;

        /// <summary>Adds (or replaces) the tables of a JSON array; the number added.</summary>
        public static int Add(string json)
        {
            List<LootTable> tables = JsonSerializer.Deserialize<List<LootTable>>(json, s_json);
            foreach (LootTable t in tables)
            {
                if (string.IsNullOrEmpty(t.Object))
                {
                    throw new FormatException("a loot table without \"Object\"");
                }
                s_tables[t.Object] = t;
            }
            return tables.Count;
        }

        public static bool Has(string name) => Find(name) != null;

        /// <summary>The table for the object, following RefObject; null when there is none.</summary>
        public static LootTable Find(string name)
        {
            for (int depth = 0; depth < 8 && name != null; depth++)
            {
                if (!s_tables.TryGetValue(name, out LootTable t))
                {
                    return null;
                }
                if (string.IsNullOrEmpty(t.RefObject))
                {
                    return t;
                }
                name = t.RefObject;
            }
            return null;
        }

        /// <summary>The drop counts and loot for a level: the highest leveled entry at or below it, else the table's own.</summary>
        public static (float[][] drops, List<LootDrop> loot) ForLevel(LootTable t, int level)
        {
            LeveledLootDef best = t.LeveledLoot?.Where(l => l.Level <= Math.Max(1, level)).OrderByDescending(l => l.Level).FirstOrDefault()
                ?? t.LeveledLoot?.OrderBy(l => l.Level).FirstOrDefault();
            return best != null ? (best.Drops, best.Loot) : (t.Drops, t.Loot);
        }
    }
}
