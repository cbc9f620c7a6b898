// Small working replacement of Epic Loot (an optional mod), written from Selnovia's reflective calls.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EpicLoot
{
    /// <summary>Rolls a loot table into items: how many from the drop counts, which by weight, and equipment with rarity weights made magic.</summary>
    public static partial class LootRoller
    {
        /// <summary>The items rolled from the table named lootKey for an object of that level (objectName and dropPoint say where they come from).</summary>
        public static List<ItemDrop.ItemData> RollLootTable(string lootKey, int level, string objectName, Vector3 dropPoint)
        {
            var items = new List<ItemDrop.ItemData>();
            LootTable table = LootTables.Find(lootKey);
            if (table == null || ObjectDB.instance == null)
            {
                return items;
            }
            (float[][] drops, List<LootDrop> loot) = LootTables.ForLevel(table, level);
            int count = drops == null ? 0 : (int)Weighted(drops, d => d.Length > 1 ? d[1] : 0f)[0];
            for (int i = 0; i < count && loot != null && loot.Count > 0; i++)
            {
                ItemDrop.ItemData item = Make(Weighted(loot, l => l.Weight));
                if (item != null)
                {
                    items.Add(item);
                }
            }
            foreach (ItemDrop.ItemData item in items.Where(ItemDataExtensions.IsMagic))
            {
                API.RaiseLootGenerated(item);
            }
            if (items.Count > 0)
            {
                EpicLootPlugin.Log.LogInfo($"Epic Loot: {objectName} (level {level}) rolled {items.Count} item(s) from {lootKey}");
            }
            return items;
        }

        /// <summary>An item of the drop: the prefab, or one item of the item set (tier sets falling back to what the bosses allow).</summary>
        private static ItemDrop.ItemData Make(LootDrop drop)
        {
            string name = drop.Item;
            if (LootTables.ItemSets.ContainsKey(name))
            {
                string[] set = LootTables.ItemSets[GatedItemType.GatedItemTypeHelper.Gate(name)];
                string[] known = set.Where(n => ObjectDB.instance.GetItemPrefab(n) != null).ToArray();
                if (known.Length == 0)
                {
                    return null;
                }
                name = known[Random.Range(0, known.Length)];
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop proto = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (proto == null)
            {
                EpicLootPlugin.Log.LogWarning("Epic Loot: no item " + name);
                return null;
            }
            ItemDrop.ItemData item = proto.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            item.m_durability = item.GetMaxDurability();
            float[] rarity = drop.Rarity;
            if (rarity != null && rarity.Sum() > 0f && MagicItem.CanBeMagic(item))
            {
                int r = Weighted(Enumerable.Range(0, rarity.Length).ToList(), k => rarity[k]);
                item.SaveMagicItem(MagicItem.Roll((ItemRarity)Mathf.Min(r, (int)ItemRarity.Mythic), item));
            }
            return item;
        }

        /// <summary>One entry picked by weight.</summary>
        private static T Weighted<T>(IList<T> entries, System.Func<T, float> weight)
        {
            float total = entries.Sum(e => Mathf.Max(0f, weight(e)));
            float pick = Random.value * total;
            foreach (T e in entries)
            {
                pick -= Mathf.Max(0f, weight(e));
                if (pick < 0f)
                {
                    return e;
                }
            }
            return entries[entries.Count - 1];
        }
    }
}
