// Small working replacement of Epic Loot (an optional mod), written from Selnovia's reflective calls.
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace EpicLoot.GatedItemType
{
    /// <summary>Boss gating: a "TierNEverything" item set only gives tier N items once that tier's boss is down, else a lower tier's.</summary>
    public static partial class GatedItemTypeHelper
    {
        private static readonly string[] s_bossKeys =
            { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen" };

        /// <summary>While a boss's own loot rolls, its defeat key (its drop may come from the tier it opens).</summary>
        public static string RollingDefeatKey;

        /// <summary>The item set to roll from instead, when its tier is still locked.</summary>
        public static string Gate(string itemSet)
        {
            Match m = Regex.Match(itemSet, @"^Tier(\d+)Everything$");
            if (!m.Success)
            {
                return itemSet;
            }
            for (int tier = int.Parse(m.Groups[1].Value); tier > 0; tier--)
            {
                string name = "Tier" + tier + "Everything";
                if (tier <= s_bossKeys.Length && LootTables.ItemSets.TryGetValue(name, out string[] items) && items.Length > 0 && HasBossKey(s_bossKeys[tier - 1]))
                {
                    return name;
                }
            }
            return "Tier0Everything";
        }

        /// <summary>Whether the world has the boss key (or it is the boss being rolled for).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool HasBossKey(string key)
        {
            if (!string.IsNullOrEmpty(RollingDefeatKey) && key == RollingDefeatKey)
            {
                return true;
            }
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
        }
    }
}
