using HarmonyLib;

namespace Selnovia;

/// <summary>
/// Runs after the vanilla update every frame, so the panel follows the inventory's open state.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
public static class TownShrineGuideUpdate
{
    [HarmonyPostfix]
    private static void Postfix(InventoryGui __instance) => TownShrineGuide.Update(__instance);
}

/// <summary>Right-clicking a worker's core in an open shrine opens its page
/// instead of the default right-click action.</summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
public static class TownShrineGuideSelect
{
    /// <summary>
    /// Returning false skips the vanilla right-click only when a worker's page was toggled.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item) =>
        !TownShrineGuide.Select(grid, item);
}
