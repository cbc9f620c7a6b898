/*
 * Hooks three InventoryGui methods with Harmony postfixes: every Update drives the admin panel,
 * and pressing the craft or upgrade tab closes it.
 */
using HarmonyLib;

namespace Selnovia;

[HarmonyPatch(typeof(InventoryGui), "Update")]
public static class AdminPanelUpdate
{
    [HarmonyPostfix]
    private static void Postfix(InventoryGui __instance) => AdminPanel.Update(__instance);
}

[HarmonyPatch(typeof(InventoryGui), "OnTabCraftPressed")]
public static class AdminPanelCraft
{
    [HarmonyPostfix]
    private static void Postfix() => AdminPanel.Close();
}

[HarmonyPatch(typeof(InventoryGui), "OnTabUpgradePressed")]
public static class AdminPanelUpgrade
{
    [HarmonyPostfix]
    private static void Postfix() => AdminPanel.Close();
}
