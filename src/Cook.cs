/*
 * Tends cooking stations within a radius of a point. Each station is claimed, refueled below max,
 * emptied of done items into the nearest chest with room, and, if it has fire or fuel, refilled
 * from nearby chests. TakeRaw picks the raw item and removes it from its chest, and WantCook
 * limits cooking to the CookShare setting. Tend returns how many items it moved and leaves a
 * status line in Detail.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Selnovia
{
    // Companions tend cooking stations: they fuel them, move finished items into nearby chests
    // and load raw items from those chests. Stations are claimed by the tending client.
    public static class Cook
    {
        /// <summary>
        /// Same as the full overload, with the station and lit counts dropped.
        /// </summary>
        public static int Tend(Vector3 at, float radius)
        {
            int stations, lit;
            return Tend(at, radius, out stations, out lit);
        }

        public static int Tend(Vector3 at, float radius, out int stations, out int lit)
        {
            int actions = 0;
            stations = 0;
            lit = 0;
            var sb = new System.Text.StringBuilder();
            var tended = new List<CookingStation>();
            List<Container> chests = null;
            foreach (var st in SceneCache.All<CookingStation>(1f))
            {
                if (st == null || st.m_nview == null || !st.m_nview.IsValid()) continue;
                // Squared distances are compared, so the radius check needs no square root.
                if ((st.transform.position - at).sqrMagnitude > radius * radius) continue;
                if (st.m_slots == null || st.m_slots.Length == 0) continue;
                if (!st.m_nview.IsOwner()) st.m_nview.ClaimOwnership();
                stations++;
                tended.Add(st);

                // One unit of fuel is added per call whenever the station is more than one unit
                // below its max.
                if (st.m_useFuel && st.GetFuel() < st.m_maxFuel - 1f)
                    st.m_nview.InvokeRPC("RPC_AddFuel");

                for (int i = 0; i < st.m_slots.Length; i++)
                {
                    st.GetSlot(i, out var item, out var _t, out var _s, out var _f);
                    if (string.IsNullOrEmpty(item) || !st.IsItemDone(item)) continue;
                    var prefab = ObjectDB.instance.GetItemPrefab(item);
                    var dropComp = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (dropComp == null) continue;
                    // A single-unit copy of the cooked item's data, so each done slot puts exactly
                    // one item into a chest.
                    var data = dropComp.m_itemData.Clone();
                    data.m_dropPrefab = prefab;
                    data.m_stack = 1;
                    var chest = BaseWork.NearestChest(at, radius, data);
                    if (chest == null) continue; // no room anywhere, leave it until there is
                    if (chest.m_nview != null && !chest.m_nview.IsOwner()) chest.m_nview.ClaimOwnership();
                    chest.GetInventory().AddItem(data);
                    // The slot is cleared only after the item is in a chest, and the RPC updates
                    // the slot's look for every client.
                    st.SetSlot(i, "", 0f, CookingStation.Status.NotDone, false);
                    st.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, "");
                    st.m_pickEffector.Create(st.m_slots[i].position, Quaternion.identity);
                    actions++;
                }

                // Stations that need fire check for it; others count as ready if they use no fuel
                // or have fuel left.
                bool isLit = st.m_requireFire ? st.IsFireLit() : (!st.m_useFuel || st.GetFuel() > 0f);
                sb.Append($" {Utils.GetPrefabName(st.gameObject)} {Vector3.Distance(st.transform.position, at):0}m {(isLit ? "ready" : (st.m_requireFire ? "no fire under it" : "no fuel"))} (slots free {(st.GetFreeSlot() >= 0 ? "yes" : "no")});");
                if (!isLit) continue;
                lit++;
                // Fills free slots one raw item at a time and stops when TakeRaw finds nothing
                // acceptable. The chest list is built only the first time it is needed.
                while (st.GetFreeSlot() >= 0)
                {
                    if (chests == null) chests = Steward.Chests(at, radius);
                    if (!TakeRaw(st, chests, AllStations(at, radius), out var raw)) break;
                    st.m_nview.InvokeRPC("RPC_AddItem", raw, false);
                    actions++;
                }
            }
            // Builds the chest list for the summary even if no station needed raw items.
            if (chests == null) chests = Steward.Chests(at, radius);
            int cookable = 0;
            int food = 0;
            foreach (var chest in chests)
            foreach (var it in chest.GetInventory().GetAllItems())
            {
                if (it.m_dropPrefab == null) continue;
                // Food counts consumables plus any prefab whose name contains "meat"; cookable
                // counts each stack once, even if several tended stations accept it.
                if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable || it.m_dropPrefab.name.ToLowerInvariant().Contains("meat"))
                    food += it.m_stack;
                foreach (var st in tended) { if (st.IsItemAllowed(it.m_dropPrefab.name)) { cookable += it.m_stack; break; } }
            }
            sb.Append($" {chests.Count} chest(s) in reach, {cookable} cookable item(s), {food} food item(s)");
            Detail = sb.ToString();
            return actions;
        }

        private static List<CookingStation> AllStations(Vector3 at, float radius)
        {
            var result = new List<CookingStation>();
            foreach (var st in SceneCache.All<CookingStation>(1f))
            {
                if (st == null || st.m_nview == null || !st.m_nview.IsValid()) continue;
                if ((st.transform.position - at).sqrMagnitude > radius * radius) continue;
                result.Add(st);
            }
            return result;
        }

        private static int CountIn(List<Container> chests, string prefab)
        {
            int total = 0;
            foreach (var chest in chests)
                foreach (var it in chest.GetInventory().GetAllItems())
                    if (it.m_dropPrefab != null && it.m_dropPrefab.name == prefab) total += it.m_stack;
            return total;
        }

        // Keeps cooking only while cooked items in chests plus items on the stations stay
        // below CookShare of everything cookable.
        private static bool WantCook(CookingStation st, string rawName, List<Container> chests, List<CookingStation> stations)
        {
            float share = Mathf.Clamp01(Plugin.CookShare.Value);
            if (share >= 1f) return true;
            if (share <= 0f) return false;
            var conv = st.GetItemConversion(rawName);
            // Items with no known cooked result are always loaded.
            if (conv == null || conv.m_to == null) return true;
            string cookedName = conv.m_to.gameObject.name;
            int raw = CountIn(chests, rawName);
            int cooked = CountIn(chests, cookedName);
            foreach (var s in stations)
                for (int i = 0; i < s.m_slots.Length; i++)
                {
                    s.GetSlot(i, out var item, out var _t, out var _s, out var _f);
                    // Slots holding either the raw or the cooked form count as cooked, because
                    // both will end up cooked.
                    if (item == rawName || item == cookedName) cooked++;
                }
            // E.g. share 0.5, 10 raw and 4 cooked: 4 < 0.5 × 14 = 7, so cooking goes on; at 7
            // cooked it stops.
            return cooked < share * (raw + cooked);
        }

        private static bool TakeRaw(CookingStation st, List<Container> chests, List<CookingStation> stations, out string raw)
        {
            raw = null;
            foreach (var chest in chests)
            {
                // Chests that are open are skipped.
                if (chest == null || chest.IsInUse()) continue;
                var inv = chest.GetInventory();
                foreach (var it in inv.GetAllItems())
                {
                    // Companion cores, marked by "cb.prefab", are never put on a station.
                    if (it.m_dropPrefab == null || it.m_customData.ContainsKey("cb.prefab")) continue;
                    if (!st.IsItemAllowed(it.m_dropPrefab.name) || !WantCook(st, it.m_dropPrefab.name, chests, stations)) continue;
                    raw = it.m_dropPrefab.name;
                    if (chest.m_nview != null && !chest.m_nview.IsOwner()) chest.m_nview.ClaimOwnership();
                    // Takes one unit of the first item this station accepts and wants to cook, so
                    // the caller must then add it to the station.
                    inv.RemoveItem(it, 1);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Status text from the last Tend call, overwritten each time.
        /// </summary>
        public static string Detail = "";
    }
}
