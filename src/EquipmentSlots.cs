using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

// Gear gets a place of its own: an extra row past the player's inventory grid.
// It stays in that row through reloads, death, and whatever the menus do,
// by being re-homed a few times a second while the game is running.
namespace Selnovia
{
    /// <summary>
    /// Gear cells sit at y equal to the bag's height, with x the Slot index. Tick puts every item
    /// back into place every 0.4 s, and the Harmony patches below do the same at the moments when
    /// items move.
    /// </summary>
    public static class Equipment
    {
        // Gear sits in a row of cells past the inventory's real grid. The cell is
        // the same wherever the item is, so it stays in place while anything changes.
        public enum Slot
        {
            /// <summary>
            /// The order here is the column in the row. CellFor never returns Weapon or Shield, so
            /// those two are never given a row cell. They only exist for Worn and Fits.
            /// </summary>
            Helmet, Chest, Legs, Cape, Utility, Trinket, Backpack, Wisp, Weapon, Shield
        }

        /// <summary>
        /// Only the key's presence counts. It is set just before the grave is made and cleared by
        /// Tick once the item is back in the inventory.
        /// </summary>
        public const string WornKey = "cb_worn";

        // AdventureBackpacks's backpacks get a cell of their own, read by reflection
        private static MethodInfo s_isBackpack;
        /// <summary>
        /// The reflection lookup runs only once. If the mod is absent, s_isBackpack stays null and
        /// every Shoulder item counts as a cape.
        /// </summary>
        private static bool s_lookedBackpack;

        public static bool IsBackpackModPresent
        {
            // This resolves the type again on every call and caches nothing.
            get { return System.Type.GetType("AdventureBackpacks.Extensions.ItemDataExtensions, AdventureBackpacks") != null; }
        }

        public static bool IsBackpack(ItemDrop.ItemData it)
        {
            // Only Shoulder items reach the reflection call.
            if (it == null || it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shoulder) return false;
            if (!s_lookedBackpack)
            {
                s_lookedBackpack = true;
                s_isBackpack = System.Type.GetType("AdventureBackpacks.Extensions.ItemDataExtensions, AdventureBackpacks")
                    ?.GetMethod("IsBackpack", BindingFlags.Public | BindingFlags.Static, null,
                        new System.Type[] { typeof(ItemDrop.ItemData) }, null);
                if (s_isBackpack != null) Plugin.Log.LogInfo("equipment: AdventureBackpacks found, backpacks get their own slot");
            }
            if (s_isBackpack == null) return false;
            // If the mod's method throws, the item is treated as a cape.
            try { return (bool)s_isBackpack.Invoke(null, new object[] { it }); } catch { return false; }
        }

        /// <summary>
        /// While the config entry is not bound yet, the row counts as on.
        /// </summary>
        public static bool On { get { return Plugin.EquipSlots == null || Plugin.EquipSlots.Value; } }

        // What an item needs to go into that slot
        public static int CellFor(ItemDrop.ItemData it)
        {
            if (it == null) return -1;
            // Checked before the type switch, so a wisp gets the Wisp cell whatever its item type.
            if (WispSoul.Is(it)) return (int)Slot.Wisp;
            switch (it.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:     return (int)Slot.Helmet;
                case ItemDrop.ItemData.ItemType.Chest:      return (int)Slot.Chest;
                case ItemDrop.ItemData.ItemType.Legs:       return (int)Slot.Legs;
                // A backpack and a cape are both Shoulder items but get separate cells.
                case ItemDrop.ItemData.ItemType.Shoulder:   return IsBackpack(it) ? (int)Slot.Backpack : (int)Slot.Cape;
                case ItemDrop.ItemData.ItemType.Utility:    return (int)Slot.Utility;
                case ItemDrop.ItemData.ItemType.Trinket:    return (int)Slot.Trinket;
                default: return -1;
            }
        }

        /// <summary>
        /// Rows 0 to height-1 are the bag. Anything at y &gt;= height counts as the row, whatever
        /// its x. With height 4, y 4 is the row.
        /// </summary>
        public static bool IsBag(Inventory inv, ItemDrop.ItemData it) { return it.m_gridPos.y < inv.GetHeight(); }
        public static bool InRow(Inventory inv, ItemDrop.ItemData it) { return it.m_gridPos.y >= inv.GetHeight(); }

        public static ItemDrop.ItemData Worn(Player p, Slot s)
        {
            switch (s)
            {
                case Slot.Helmet:   return p.m_helmetItem;
                case Slot.Chest:    return p.m_chestItem;
                case Slot.Legs:     return p.m_legItem;
                case Slot.Cape:
                case Slot.Backpack:
                    // If the shoulder item belongs to the other cell, fall back to any equipped
                    // item in the inventory whose cell matches.
                    if (p.m_shoulderItem != null && CellFor(p.m_shoulderItem) == (int)s) return p.m_shoulderItem;
                    foreach (var it in p.GetInventory().GetAllItems()) if (it.m_equipped && CellFor(it) == (int)s) return it;
                    return null;
                case Slot.Wisp:     return WispSoul.Worn(p);
                case Slot.Utility:  return p.m_utilityItem;
                case Slot.Trinket:  return p.m_trinketItem;
                case Slot.Weapon:
                {
                    var it = p.m_rightItem;
                    // A left-hand item counts as the weapon only when the right hand is empty and
                    // that item is not a shield.
                    if (it == null && p.m_leftItem != null && p.m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) it = p.m_leftItem;
                    return it;
                }
                case Slot.Shield:
                    return p.m_leftItem != null && p.m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? p.m_leftItem : null;
            }
            return null;
        }

        public static bool Fits(ItemDrop.ItemData it, Slot s)
        {
            if (it == null) return false;
            var t = it.m_shared.m_itemType;
            switch (s)
            {
                case Slot.Weapon:
                    return t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                        || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.Torch
                        || t == ItemDrop.ItemData.ItemType.Tool || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
                case Slot.Shield:
                    return t == ItemDrop.ItemData.ItemType.Shield;
                default:
                    // Every other slot follows CellFor, so an item fits exactly the cell it would
                    // be homed to.
                    return CellFor(it) == (int)s;
            }
        }

        // the player's own inventory, otherwise null
        private static Inventory Bag(Humanoid h)
        {
            var p = h as Player;
            return p != null && p == Player.m_localPlayer ? p.GetInventory() : null;
        }

        // Put an item back in its own cell of the row
        public static void ToRow(Inventory inv, ItemDrop.ItemData it)
        {
            int cell = CellFor(it);
            // This does nothing for items with no cell, or for items already anywhere in the row,
            // in any column.
            if (cell < 0 || InRow(inv, it)) return;
            // With height 4, a chest piece goes to (1, 4).
            var spot = new Vector2i(cell, inv.GetHeight());
            foreach (var other in inv.GetAllItems())
            {
                if (other != it && other.m_gridPos == spot)
                {
                    // swap what is there with it, so taking a bag off never loses anything
                    if (!ToBag(inv, other, it.m_gridPos)) return;
                    break;
                }
            }
            // Changed(false, false) is called after every grid move so the inventory notices it.
            it.m_gridPos = spot;
            inv.Changed(false, false);
        }

        // Move an item out of the row, into a free bag slot (or `swap` if given)
        public static bool ToBag(Inventory inv, ItemDrop.ItemData it, Vector2i swap)
        {
            // An item already in the bag counts as success, so callers need no extra check.
            if (!InRow(inv, it)) return true;
            var free = inv.FindEmptySlot(true);
            // Callers pass (-1, -1) when there is no spot to swap into.
            if (free.x < 0) free = swap;
            // On failure the item stays where it is in the row.
            if (free.x < 0) return false;   // nowhere to put it
            it.m_gridPos = free;
            inv.Changed(false, false);
            return true;
        }

        // Is there anywhere to take gear off into?
        internal static bool HasRoom(Inventory inv) { return inv.FindEmptySlot(true).x >= 0; }

        // put every item back where it belongs
        public static void Tick()
        {
            // Throttle to one pass per 0.4 s. s_next starts at 0, so the first call runs.
            if (Time.time < s_next) return;
            s_next = Time.time + 0.4f;
            var p = Player.m_localPlayer;
            // Nothing is moved while the player is dead. Death is handled by the grave and the
            // worn flag.
            if (p == null || p.IsDead()) return;
            // The wisp powers share this throttle. Their errors are only logged, so re-homing
            // still runs.
            try { WispPowers.Tick(p); }
            catch (Exception e) { Plugin.Log.LogWarning("wisp powers: " + e.Message); }
            var inv = p.GetInventory();
            if (inv == null) return;
            // Work on a copy, so equipping and moving items inside the loop never walks the live
            // list.
            var items = new List<ItemDrop.ItemData>(inv.GetAllItems());

            // When the row is off, items leave it one by one. The loop stops at the first one that
            // finds no free slot, because the rest would fail too.
            if (!On)
            {
                // gear off: the row is back to being plain storage
                foreach (var it in items)
                    if (InRow(inv, it) && !ToBag(inv, it, new Vector2i(-1, -1))) break;
                return;
            }

            foreach (var it in items)
            {
                bool wasWorn = it.m_customData.ContainsKey(WornKey);

                // A flagged wisp found in the bag is homed again only if no wisp already counts as
                // worn. A flagged wisp anywhere else just loses the flag. An unflagged wisp in the
                // wrong column goes to the bag.
                if (WispSoul.Is(it))
                {
                    // the wisp lives in the row and is not really worn
                    if (wasWorn && IsBag(inv, it))
                    {
                        it.m_customData.Remove(WornKey);
                        if (WispSoul.Worn(p) == null) ToRow(inv, it);
                    }
                    else if (wasWorn)
                        it.m_customData.Remove(WornKey);
                    else if (InRow(inv, it) && it.m_gridPos.x != (int)Slot.Wisp)
                        ToBag(inv, it, new Vector2i(-1, -1));
                    continue;
                }

                if (wasWorn && !it.m_equipped && IsBag(inv, it))
                {
                    // worn before death and picked up again: put it back on if the slot is free
                    it.m_customData.Remove(WornKey);
                    // Equipping goes through the EquipItem patch, whose Postfix moves the item
                    // into its row cell.
                    int cell = CellFor(it);
                    // Items whose cell is already taken stay in the bag with the flag removed.
                    if (cell >= 0 && Worn(p, (Slot)cell) == null) p.EquipItem(it, false);
                    continue;
                }

                // The flag only has to survive the trip through the grave, so equipped items drop
                // it too.
                if (wasWorn && it.m_equipped)
                    it.m_customData.Remove(WornKey);

                // If the bag is full, ToBag fails quietly and the next pass tries again.
                if (it.m_equipped && IsBag(inv, it) && CellFor(it) >= 0)
                    ToRow(inv, it);                       // worn: belongs in its slot
                else if (!it.m_equipped && InRow(inv, it))
                    ToBag(inv, it, new Vector2i(-1, -1)); // in the row but not worn: back to the bag
            }
        }

        /// <summary>
        /// The bag position the item being equipped came from, or (-1, -1). It is set only for the
        /// length of one EquipItem call.
        /// </summary>
        internal static Vector2i s_pending = new Vector2i(-1, -1);
        /// <summary>
        /// The Time.time of the next allowed Tick pass.
        /// </summary>
        private static float s_next;
        // set while the player is dying, so items in the row can be flagged as worn
        internal static bool s_dying;
    }

    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    public static class EquipmentEquip
    {
        [HarmonyPrefix]
        static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Reset on every call, so no stale spot from an earlier equip is carried over.
            Equipment.s_pending = new Vector2i(-1, -1);
            var inv = __instance is Player && __instance == Player.m_localPlayer
                ? __instance.GetInventory() : null;
            // Recorded only for the local player's gear that has a cell and is taken from the bag.
            if (inv != null && item != null && Equipment.On && Equipment.CellFor(item) >= 0 && Equipment.IsBag(inv, item))
                Equipment.s_pending = item.m_gridPos;            // this was taken out of the bag
        }

        [HarmonyPostfix]
        static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            try
            {
                var inv = __instance is Player && __instance == Player.m_localPlayer
                    ? __instance.GetInventory() : null;
                // Homed only if the equip succeeded, the item really is worn, and it is still in
                // this inventory.
                if (inv != null && __result && item != null && item.m_equipped && Equipment.On && inv.ContainsItem(item))
                    Equipment.ToRow(inv, item);            // home in the row
            }
            finally { Equipment.s_pending = new Vector2i(-1, -1); }
        }
    }

    // taking gear off needs room in the bag: refuse it when there is none
    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    public static class EquipmentUnequip
    {
        [HarmonyPrefix]
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            var inv = __instance is Player && __instance == Player.m_localPlayer
                ? __instance.GetInventory() : null;
            // Other humanoids, non-row items, items not in this inventory, and everything during
            // death pass through untouched.
            if (inv == null || item == null || Equipment.s_dying || !Equipment.InRow(inv, item) || !inv.ContainsItem(item)) return true;
            // While an equip from the bag is running, an unequip is allowed without room, because
            // the bag spot just freed can be used.
            if (Equipment.HasRoom(inv) || Equipment.s_pending.x >= 0) return true;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "No room in your bag to take that off");
            // Returning false skips the game's unequip, so the item stays worn.
            return false;
        }

        // and afterwards move it out of the row into the bag
        [HarmonyPostfix]
        static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            var inv = __instance is Player && __instance == Player.m_localPlayer
                ? __instance.GetInventory() : null;
            // Only after the item has actually come off.
            if (inv == null || item == null || Equipment.s_dying || item.m_equipped || !inv.ContainsItem(item)) return;
            // If there is no free slot, the item takes the spot the newly equipped item left.
            Equipment.ToBag(inv, item, Equipment.s_pending);
        }
    }

    // Flag the worn items before the grave is made (their custom data goes along),
    // so they can be put back on once picked up again.
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    public static class EquipmentDeath
    {
        [HarmonyPrefix]
        static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // Set before flagging, so the UnequipItem patches stand aside for the whole grave
            // step.
            Equipment.s_dying = true;
            // Wisps in the row are flagged as well, even though they are not equipped.
            foreach (var it in __instance.GetInventory().GetAllItems())
                if ((it.m_equipped && Equipment.CellFor(it) >= 0) || (WispSoul.Is(it) && Equipment.InRow(__instance.GetInventory(), it)))
                    it.m_customData[Equipment.WornKey] = "1";
        }

        // clear it whatever happens
        [HarmonyFinalizer]
        static void Finalizer() { Equipment.s_dying = false; }
    }

    // The vanilla rule drops anything outside the real grid. Keep the row where it is
    // and drop only what is out of place.
    [HarmonyPatch(typeof(Humanoid), "DropInvalidItems")]
    public static class EquipmentKeepRow
    {
        [HarmonyPrefix]
        static bool Prefix(Humanoid __instance)
        {
            var p = __instance as Player;
            if (p == null || p != Player.m_localPlayer || !Equipment.On) return true;
            var inv = p.GetInventory();
            int bag = inv.GetHeight(), wide = inv.GetWidth();
            var drop = new List<ItemDrop.ItemData>();
            foreach (var it in inv.GetAllItems())
            {
                var gp = it.m_gridPos;
                bool inGrid = gp.x >= 0 && gp.y >= 0 && gp.x < wide && gp.y < bag;
                // An item counts as kept only in the exact column CellFor gives it. Items with no
                // cell (-1) or in the wrong column are dropped.
                bool inRow = gp.y == bag && gp.x == Equipment.CellFor(it);
                if (!inGrid && !inRow) drop.Add(it);
            }
            // This count is only used for the log line.
            int kept = inv.GetAllItems().Count(it => it.m_gridPos.y == bag && it.m_gridPos.x == Equipment.CellFor(it));
            if (kept > 0) Plugin.Log.LogInfo(string.Format(
                "equipment: kept {0} worn item(s) in their slots{1}",
                kept, drop.Count > 0 ? string.Format(", dropping {0} out-of-place item(s)", drop.Count) : ""));
            foreach (var it in drop) p.DropItem(inv, it, it.m_stack);
            // Skipping the game's version is what keeps the row items from being dropped.
            return false;
        }
    }

    // a grave holding items from the row gets one more row so they fit
    [HarmonyPatch(typeof(Inventory), "MoveInventoryToGrave")]
    public static class EquipmentGrave
    {
        [HarmonyPostfix]
        static void Postfix(Inventory __instance)
        {
            // The grave grows one row at most, so a row at y equal to the old height lies inside
            // its grid. For example, height 4 becomes 5.
            int h = __instance.GetHeight();
            foreach (var it in __instance.GetAllItems())
                if (it.m_gridPos.y >= h) { __instance.m_height = h + 1; break; }
        }
    }

    // items in the row take up no bag space
    [HarmonyPatch(typeof(Inventory), "GetEmptySlots")]
    public static class EquipmentEmptySlots
    {
        [HarmonyPostfix]
        static void Postfix(Inventory __instance, ref int __result)
        {
            int bag = __instance.GetHeight();
            // Each row item is added back as one free slot, so the count reflects the bag cells
            // alone.
            foreach (var it in __instance.GetAllItems())
                if (it.m_gridPos.y >= bag) __result = __result + 1;
        }
    }

    [HarmonyPatch(typeof(Inventory), "HaveEmptySlot")]
    public static class EquipmentHaveEmpty
    {
        [HarmonyPostfix]
        static void Postfix(Inventory __instance, ref bool __result)
        {
            // Only a false answer is rechecked. Items in the row are left out of the count. For
            // example, 8x4 is 32 cells, and 31 bag items give true however many items are worn.
            if (__result) return;
            int bag = __instance.GetHeight(), used = 0;
            foreach (var it in __instance.GetAllItems()) if (it.m_gridPos.y < bag) used++;
            __result = used < __instance.GetWidth() * bag;
        }
    }
}
