// Small working replacement of Jotunn (written from the mod's callers).
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>Custom items (into ObjectDB.m_items and ZNetScene), their recipes (ObjectDB.m_recipes) and status effects (ObjectDB.m_StatusEffects).</summary>
    public partial class ItemManager
    {
        private static ItemManager s_instance;
        public static ItemManager Instance => s_instance ?? (s_instance = new ItemManager());

        public List<CustomItem> Items { get; } = new List<CustomItem>();
        public List<CustomStatusEffect> StatusEffects { get; } = new List<CustomStatusEffect>();

        private readonly HashSet<CustomItem> _resolved = new HashSet<CustomItem>();

        internal static void Reset() => s_instance = null;

        /// <summary>Registers the item (prefab, and its recipe when the config has requirements). False if invalid or the name is taken.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.IsValid())
            {
                Logger.Warning("AddItem: invalid custom item " + customItem);
                return false;
            }
            if (Items.Exists(i => i.ItemPrefab != null && i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                Logger.Warning("AddItem: an item called " + customItem.ItemPrefab.name + " was already added");
                return false;
            }
            if (!PrefabManager.Instance.AddPrefab(customItem.ItemPrefab)) return false;
            Items.Add(customItem);
            SyncGame();
            return true;
        }

        /// <summary>Registers the status effect into ObjectDB. False if invalid or the name is taken.</summary>
        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect == null || !customStatusEffect.IsValid())
            {
                Logger.Warning("AddStatusEffect: invalid status effect " + customStatusEffect);
                return false;
            }
            string name = customStatusEffect.StatusEffect.name;
            if (StatusEffects.Exists(s => s.StatusEffect != null && s.StatusEffect.name == name))
            {
                Logger.Warning("AddStatusEffect: a status effect called " + name + " was already added");
                return false;
            }
            StatusEffects.Add(customStatusEffect);
            SyncGame();
            return true;
        }

        /// <summary>A new recipe for the item from its ItemConfig (resources are resolved when it goes into ObjectDB).</summary>
        internal static Recipe NewRecipe(CustomItem item)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.ItemPrefab.name;
            recipe.m_item = item.ItemDrop;
            recipe.m_amount = item.ItemConfig.Amount;
            recipe.m_enabled = item.ItemConfig.Enabled;
            recipe.m_minStationLevel = item.ItemConfig.MinStationLevel;
            recipe.m_resources = new Piece.Requirement[0];
            return recipe;
        }

        /// <summary>Turns requirement configs into the game's requirements; missing items are left out (and reported).</summary>
        internal static Piece.Requirement[] ResolveRequirements(RequirementConfig[] configs, string owner, out bool complete)
        {
            complete = true;
            var list = new List<Piece.Requirement>();
            if (configs == null) return list.ToArray();
            foreach (var rc in configs)
            {
                if (rc == null || !rc.IsValid()) continue;
                GameObject prefab = PrefabManager.Instance.GetPrefab(rc.Item);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    complete = false;
                    continue;
                }
                list.Add(new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = rc.Amount,
                    m_amountPerLevel = rc.AmountPerLevel,
                    m_recover = rc.Recover,
                });
            }
            return list.ToArray();
        }

        /// <summary>The CraftingStation component of the named station prefab, or null.</summary>
        internal static CraftingStation ResolveStation(string stationName)
        {
            if (string.IsNullOrEmpty(stationName)) return null;
            GameObject prefab = PrefabManager.Instance.GetPrefab(stationName);
            return prefab != null ? prefab.GetComponent<CraftingStation>() : null;
        }

        /// <summary>
        /// Unlike Jötunn, which adds its custom items, recipes and status effects to ObjectDB when
        /// the game's ObjectDB wakes up, this stub writes them into ObjectDB.instance only when
        /// AddItem or AddStatusEffect runs or when SyncGame is called again. If no ObjectDB exists
        /// at that moment, nothing is added until a later call.
        /// </summary>
        internal void SyncGame(bool report = false)
        {
            var db = ObjectDB.instance;
            if (db == null) return;
            bool changed = false;
            foreach (var item in Items)
            {
                if (item.ItemPrefab == null) continue;
                if (!db.m_items.Contains(item.ItemPrefab))
                {
                    db.m_items.RemoveAll(i => i != null && i.name == item.ItemPrefab.name);
                    db.m_items.Add(item.ItemPrefab);
                    changed = true;
                }
                if (item.Recipe != null)
                {
                    bool complete = _resolved.Contains(item);
                    if (!complete)
                    {
                        item.Recipe.m_resources = ResolveRequirements(item.ItemConfig.Requirements, item.ItemPrefab.name, out complete);
                        item.Recipe.m_craftingStation = ResolveStation(item.ItemConfig.CraftingStation);
                        if (complete && (string.IsNullOrEmpty(item.ItemConfig.CraftingStation) || item.Recipe.m_craftingStation != null))
                            _resolved.Add(item);
                    }
                    if (!complete && report) Logger.Warning("Recipe_" + item.ItemPrefab.name + ": some required items are not (yet) in the game");
                    if (!db.m_recipes.Contains(item.Recipe)) db.m_recipes.Add(item.Recipe);
                }
            }
            foreach (var se in StatusEffects)
            {
                if (se.StatusEffect == null || db.m_StatusEffects.Contains(se.StatusEffect)) continue;
                db.m_StatusEffects.RemoveAll(s => s != null && s.name == se.StatusEffect.name);
                db.m_StatusEffects.Add(se.StatusEffect);
                changed = true;
            }
            if (changed) db.UpdateRegisters();
        }
    }
}
