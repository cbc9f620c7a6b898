// Small working replacement of Epic Loot (an optional mod), written from Selnovia's reflective calls.
using System;
using System.Collections.Generic;

namespace EpicLoot
{
    /// <summary>What other mods may call: add loot tables, and hear of every magic item rolled.</summary>
    public static partial class API
    {
        private static readonly List<Action<ItemDrop.ItemData>> s_lootGenerated = new List<Action<ItemDrop.ItemData>>();

        /// <summary>Adds the loot tables of a JSON array; a key for them, or null when they can't be read.</summary>
        public static string AddLootTables(string json)
        {
            try
            {
                int n = LootTables.Add(json);
                EpicLootPlugin.Log.LogInfo("Epic Loot: " + n + " loot table(s) added by another mod");
                return Guid.NewGuid().ToString("N");
            }
            catch (Exception e)
            {
                EpicLootPlugin.Log.LogWarning("Epic Loot: loot tables not added: " + e.Message);
                return null;
            }
        }

        /// <summary>Calls the listener with every magic item rolled from now on.</summary>
        public static bool AddLootGeneratedListener(Action<ItemDrop.ItemData> listener)
        {
            if (listener == null)
            {
                return false;
            }
            s_lootGenerated.Add(listener);
            return true;
        }

        internal static void RaiseLootGenerated(ItemDrop.ItemData item)
        {
            foreach (Action<ItemDrop.ItemData> listener in s_lootGenerated.ToArray())
            {
                try
                {
                    listener(item);
                }
                catch (Exception e)
                {
                    EpicLootPlugin.Log.LogWarning("Epic Loot: loot listener: " + e.Message);
                }
            }
        }
    }
}
