using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    // The shrine's slot rules: only a bound soul core is accepted (set down or quick-moved), the right-hand
    // slot is reserved for the new soul, and a full shrine refuses further cores.
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    public static class ShrineHover
    {
        [HarmonyPostfix]
        private static void Postfix(Container __instance, ref string __result)
        {
            // Every container's hover text passes through here; only containers that carry a
            // SoulShrine get the status appended.
            var shrine = __instance.GetComponent<SoulShrine>();
            if (shrine != null) __result += shrine.Status();
        }
    }

    // Shared preamble for the slot rules: is this inventory an open SoulShrine, and the refusal toast.
    public static class ShrineSlots
    {
        public static bool IsOpenShrine(Inventory inv)
        {
            var gui = InventoryGui.instance;
            var cont = gui != null ? gui.m_currentContainer : null;
            // Comparing the inventories keeps the player's own grid, which is open beside the
            // shrine, under the normal rules.
            return cont != null && cont.GetComponent<SoulShrine>() != null && cont.GetInventory() == inv;
        }

        public static void Say(string msg)
            => Player.m_localPlayer?.Message(MessageHud.MessageType.Center, msg);
    }

    // Set-down path: the two soul slots take only bound cores; the right-hand slot is where the new soul forms.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    public static class ShrineOnlyCores
    {
        [HarmonyPrefix]
        private static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            if (!ShrineSlots.IsOpenShrine(__instance.GetInventory())) return true;   // normal inventory
            // Only the column is tested, so every row at or past OutputSlot is refused.
            if (pos.x >= SoulShrine.OutputSlot) { ShrineSlots.Say("The right-hand slot is where the new soul forms."); __result = false; return false; }
            // A null item has no custom data and falls through to the refusal.
            if (item != null && item.m_customData.ContainsKey("cb.prefab")) return true;
            ShrineSlots.Say("Only bound Soul Cores can rest in the shrine."); __result = false; return false;
        }
    }

    // Quick-move path: a bound core goes in only while one of the two soul slots is free. Offspring placement
    // is let through.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
    public static class ShrineQuickMove
    {
        [HarmonyPrefix]
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // The shrine's own placement of offspring sets s_placingOffspring and skips every rule
            // here.
            if (SoulShrine.s_placingOffspring || !ShrineSlots.IsOpenShrine(__instance)) return true;
            bool core = item != null && item.m_customData.ContainsKey("cb.prefab");
            bool free = false;
            // Only row 0 is scanned; one empty column before OutputSlot is enough.
            for (int x = 0; x < SoulShrine.OutputSlot; x++)
                if (__instance.GetItemAt(x, 0) == null) free = true;
            if (core && free) return true;
            ShrineSlots.Say(core ? "Both soul slots are full." : "Only bound Soul Cores can rest in the shrine.");
            // Returning false skips the game's AddItem, and the caller reads false.
            __result = false; return false;
        }
    }
}
