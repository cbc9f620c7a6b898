/*
 * Harmony postfixes on InventoryGui tie GuildPanel to the inventory screen: each Update call hands
 * the GUI instance to GuildPanel.Update, and pressing the craft or upgrade tab closes the panel.
 * Postfixes run after the game's own method has finished.
 */
using UnityEngine;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine.UI;
using TMPro;
using BepInEx.Configuration;

namespace Selnovia
{
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    public static class GuildPanelUpdate
    {
        [HarmonyPostfix]
        private static void Postfix(InventoryGui __instance)
        {
            // Runs after every InventoryGui.Update call, so GuildPanel sees state the game has
            // already updated.
            GuildPanel.Update(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnTabCraftPressed")]
    public static class GuildPanelCraft
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // Close the panel when switching tabs
            GuildPanel.Close();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnTabUpgradePressed")]
    public static class GuildPanelUpgrade
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // The upgrade tab closes the panel just as the craft tab does.
            GuildPanel.Close();
        }
    }
}
