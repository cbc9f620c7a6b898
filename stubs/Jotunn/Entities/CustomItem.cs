// Small working replacement of Jotunn (written from the mod's callers).
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>An item copied from a vanilla item, named and given a recipe by its ItemConfig; ItemManager.AddItem puts it in the game.</summary>
    public partial class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }
        /// <summary>The crafting recipe made from the ItemConfig (null when it has no requirements).</summary>
        public Recipe Recipe { get; set; }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemConfig = itemConfig ?? new ItemConfig();
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab == null)
            {
                Logger.Warning("CustomItem " + name + ": base prefab " + basePrefabName + " not found");
                return;
            }
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop == null)
            {
                Logger.Warning("CustomItem " + name + ": " + basePrefabName + " has no ItemDrop");
                return;
            }
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            var shared = ItemDrop.m_itemData.m_shared;
            if (!string.IsNullOrEmpty(ItemConfig.Name)) shared.m_name = ItemConfig.Name;
            if (!string.IsNullOrEmpty(ItemConfig.Description)) shared.m_description = ItemConfig.Description;
            if (ItemConfig.Requirements != null && ItemConfig.Requirements.Length > 0)
                Recipe = ItemManager.NewRecipe(this);
        }

        public bool IsValid() => ItemPrefab != null && ItemDrop != null;

        public override string ToString() => ItemPrefab != null ? ItemPrefab.name : "(invalid item)";
    }
}
