// Small working replacement of Epic Loot (an optional mod), written from Selnovia's reflective calls.
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace EpicLoot
{
    /// <summary>The plug-in: adds its enchanting materials, and rolls its loot tables for dying creatures and for containers filled the first time.</summary>
    [BepInPlugin(Guid, "Epic Loot", "0.10.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public partial class EpicLootPlugin : BaseUnityPlugin
    {
        public const string Guid = "randyknapp.mods.epicloot";
        public static ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Epic Loot");
        private Harmony m_harmony;

        public void Awake()
        {
            Log = Logger;
            m_harmony = new Harmony(Guid);
            m_harmony.PatchAll(typeof(EpicLootPlugin).Assembly);
            PrefabManager.OnVanillaPrefabsAvailable += AddMaterials;
            Log.LogInfo("Epic Loot: " + LootTables.Count + " loot tables");
        }

        public void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddMaterials;
            m_harmony?.UnpatchAll(Guid);
        }

        /// <summary>The enchanting materials loot tables drop (item sets EnchantingMats, ShardUnique, Tier0Mats).</summary>
        private void AddMaterials()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddMaterials;
            foreach ((string prefab, string name) in new[] { ("DustMagic", "Magic Dust"), ("RunestoneMagic", "Magic Runestone"), ("ShardMagic", "Magic Shard") })
            {
                ItemManager.Instance.AddItem(new CustomItem(prefab, "Amber", new ItemConfig { Name = name, Description = "Used to enchant." }));
            }
        }
    }

    /// <summary>A creature with a loot table drops what it rolls beside its own drops.</summary>
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath))]
    public static class CharacterDropOnDeath
    {
        [HarmonyPrefix]
        private static void Prefix(CharacterDrop __instance)
        {
            Character c = __instance.m_character;
            if (!__instance.m_dropsEnabled || c == null || c.IsPlayer())
            {
                return;
            }
            string name = Utils.GetPrefabName(__instance.gameObject);
            Vector3 at = c.GetCenterPoint() + __instance.m_spawnOffset;
            // a boss's own drop may come from the tier its death opens
            GatedItemType.GatedItemTypeHelper.RollingDefeatKey = c.m_defeatSetGlobalKey;
            try
            {
                foreach (ItemDrop.ItemData item in LootRoller.RollLootTable(name, c.GetLevel(), name, at))
                {
                    ItemDrop.DropItem(item, item.m_stack, at + Random.insideUnitSphere * 0.5f, Quaternion.identity);
                }
            }
            finally
            {
                GatedItemType.GatedItemTypeHelper.RollingDefeatKey = null;
            }
        }
    }

    /// <summary>A container whose prefab has a loot table gets its rolled items once, when first filled.</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems))]
    public static class ContainerAddDefaultItems
    {
        private const string Rolled = "epicloot_rolled";

        [HarmonyPostfix]
        private static void Postfix(Container __instance)
        {
            ZDO zdo = __instance.m_nview != null && __instance.m_nview.IsValid() ? __instance.m_nview.GetZDO() : null;
            string name = Utils.GetPrefabName(__instance.gameObject);
            if ((zdo != null && zdo.GetBool(Rolled, false)) || !LootTables.Has(name))
            {
                return;
            }
            zdo?.Set(Rolled, true);
            foreach (ItemDrop.ItemData item in LootRoller.RollLootTable(name, 1, name, __instance.transform.position))
            {
                __instance.GetInventory().AddItem(item);
            }
        }
    }
}
