/*
 * Runs one fire cook's round from Tend. It gathers the chests within radius of the post and, when
 * meads are on, the fermenters there too. It makes at most one recipe, then services each
 * fermenter. A dish's ingredients leave the chests through Take, and the dish goes into the chest
 * BaseWork.NearestChest gives for it. The day's count lives on the cook's ZDO under ZMealDay and
 * ZMeals, so it carries across rounds and restarts when the stored day is not today. Count and
 * Take both match items by drop prefab name and pass over any item carrying the cb.prefab custom
 * data.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Selnovia
{
    // Fire cooks make meals at the stations their recipes name, from the ingredients in the base
    // chests, and brew: mead bases at the ketill, the fermenters filled, tapped and the mead stored.
    // They leave MealReserve (at least MealMinKeep) of each ingredient, stop at MealCap of a dish
    // and make at most MealsPerDay each in-game day.
    public static class Meals
    {
        /// <summary>
        /// The day that the count in ZMeals belongs to; Tend reads a count from any other day as 0.
        /// </summary>
        public static readonly int ZMealDay = "cb_mealday".GetStableHashCode();
        public static readonly int ZMeals = "cb_meals".GetStableHashCode();

        /// <summary>One round of cooking and brewing; a line for the log, or null when it did nothing.</summary>
        public static string Tend(Character cook, Vector3 post, float radius)
        {
            if (ObjectDB.instance == null) return null;
            var said = new List<string>();
            ZDO z = cook.m_nview.GetZDO();
            int today = WorkerSkills.Today;
            // Example: the ZDO holds day 4 with 3 meals and today is 5, so made starts at 0.
            int made = z.GetInt(ZMealDay, -1) == today ? z.GetInt(ZMeals, 0) : 0;
            List<Container> chests = Steward.Chests(post, radius);
            var fermenters = new List<Fermenter>();
            // With meads off the list stays empty, so BrewOf finds nothing (only foods qualify)
            // and the fermenter loop below does nothing.
            if (Plugin.MealMeads.Value)
            {
                foreach (Fermenter f in SceneCache.All<Fermenter>(1f))
                {
                    if (f != null && f.m_nview != null && f.m_nview.IsValid()
                        && (f.transform.position - post).sqrMagnitude <= radius * radius) fermenters.Add(f);
                }
            }

            if (made < Plugin.MealsPerDay.Value)
            {
                Recipe pick = null;
                int fewest = int.MaxValue;
                // Keeps the qualifying recipe with the fewest in stock; ties keep the earlier one,
                // since have >= fewest skips equals. Example: cap 10, stew 3, soup 3, jam 7, so
                // stew wins if it comes first.
                foreach (Recipe r in ObjectDB.instance.m_recipes)
                {
                    if (r == null || !r.m_enabled || r.m_item == null || r.m_craftingStation == null || r.m_resources == null) continue;
                    string name = r.m_item.gameObject.name;
                    Fermenter.ItemConversion brew = BrewOf(fermenters, name);
                    // A mead base counts even without food value, and its stock adds the finished
                    // mead, so 2 bases and 4 meads make 6 against the cap.
                    if (brew == null && r.m_item.m_itemData.m_shared.m_food <= 0f) continue;
                    int have = Count(chests, name) + (brew != null ? Count(chests, brew.m_to.gameObject.name) : 0);
                    if (have >= Plugin.MealCap.Value || have >= fewest) continue;
                    // The station must match by m_name and reach the recipe's level, and every
                    // ingredient must leave the reserve intact.
                    if (!StationNear(r, post, radius) || !Spare(r, chests)) continue;
                    pick = r;
                    fewest = have;
                }
                // When Make finds no chest for the dish, nothing is taken or counted and the day's
                // total stays as it was.
                if (pick != null && Make(pick, chests, post, radius, out string dish))
                {
                    made++;
                    // Both keys are written together so the new count is tagged with today.
                    z.Set(ZMealDay, today);
                    z.Set(ZMeals, made);
                    said.Add($"made {dish} ({made}/{Plugin.MealsPerDay.Value} today)");
                }
            }

            int tapped = 0, filled = 0, stored = 0;
            foreach (Fermenter f in fermenters)
            {
                // ZNetView.InvokeRPC goes to the object's owner, so claiming first lets this peer
                // run the tap and add-item handlers itself.
                if (!f.m_nview.IsOwner()) f.m_nview.ClaimOwnership();
                // Collects before reading the status, so mead dropped by an earlier tap is stored
                // this round.
                stored += Collect(f, post, radius);
                Fermenter.Status status = f.GetStatus();
                if (status == Fermenter.Status.Ready)
                {
                    f.m_nview.InvokeRPC("RPC_Tap");
                    tapped++;
                }
                else if (status == Fermenter.Status.Empty)
                {
                    // At most one item per empty fermenter per round: the first conversion whose
                    // output is under MealCap and whose input can be taken.
                    foreach (Fermenter.ItemConversion conv in f.m_conversion)
                    {
                        if (conv.m_from == null || conv.m_to == null) continue;
                        if (Count(chests, conv.m_to.gameObject.name) >= Plugin.MealCap.Value) continue;
                        if (!Take(chests, conv.m_from.gameObject.name, 1)) continue;
                        f.m_nview.InvokeRPC("RPC_AddItem", conv.m_from.gameObject.name);
                        filled++;
                        break;
                    }
                }
            }
            if (tapped > 0) said.Add($"tapped {tapped} fermenter(s)");
            if (filled > 0) said.Add($"filled {filled} fermenter(s)");
            if (stored > 0) said.Add($"stored {stored} mead");
            // Example line: "made 2x Stew (1/3 today), tapped 1 fermenter(s)".
            return said.Count > 0 ? string.Join(", ", said) : null;
        }

        /// <summary>What a nearby fermenter brews from the item, or null.</summary>
        private static Fermenter.ItemConversion BrewOf(List<Fermenter> fermenters, string item)
        {
            // Returns the first match in fermenter order, then in conversion order.
            foreach (Fermenter f in fermenters)
                foreach (Fermenter.ItemConversion conv in f.m_conversion)
                    if (conv.m_from != null && conv.m_to != null && conv.m_from.gameObject.name == item) return conv;
            return null;
        }

        private static bool StationNear(Recipe r, Vector3 at, float radius)
        {
            foreach (CraftingStation st in SceneCache.All<CraftingStation>(1f))
            {
                if (st != null && st.m_name == r.m_craftingStation.m_name && st.GetLevel() >= r.m_minStationLevel
                    && (st.transform.position - at).sqrMagnitude <= radius * radius) return true;
            }
            return false;
        }

        /// <summary>True when every ingredient can be used without going below the reserve.</summary>
        private static bool Spare(Recipe r, List<Container> chests)
        {
            foreach (Piece.Requirement req in r.m_resources)
            {
                if (req.m_resItem == null || req.m_amount <= 0) continue;
                int have = Count(chests, req.m_resItem.gameObject.name);
                // Example: reserve 0.25 and MealMinKeep 5. With 20 in stock, keep is max(5, 5) = 5
                // and 15 are spare, so a need of 16 fails. With 8 in stock, keep is still 5 and 3
                // are spare.
                int keep = Mathf.Max(Plugin.MealMinKeep.Value, Mathf.CeilToInt(have * Plugin.MealReserve.Value));
                if (have - keep < req.m_amount) return false;
            }
            return true;
        }

        private static bool Make(Recipe r, List<Container> chests, Vector3 post, float radius, out string dish)
        {
            // A copy of the recipe item's data. Setting its drop prefab lets Count find the dish
            // by prefab name once it is stored.
            ItemDrop.ItemData food = r.m_item.m_itemData.Clone();
            food.m_dropPrefab = r.m_item.gameObject;
            food.m_stack = Mathf.Max(1, r.m_amount);
            dish = food.m_stack + "x " + Capture.Localize(food.m_shared.m_name);
            // The chest is found before any ingredient is taken, so no chest means the ingredients
            // stay where they are.
            Container box = BaseWork.NearestChest(post, radius, food);
            if (box == null) return false;
            foreach (Piece.Requirement req in r.m_resources)
            {
                if (req.m_resItem != null && req.m_amount > 0) Take(chests, req.m_resItem.gameObject.name, req.m_amount);
            }
            box.GetInventory().AddItem(food);
            return true;
        }

        /// <summary>Stores the mead a tapped fermenter dropped.</summary>
        private static int Collect(Fermenter f, Vector3 post, float radius)
        {
            int n = 0;
            // Drops within 3 m (a squared distance of 9) of the output point count, or of the
            // fermenter itself when it has no output point.
            Vector3 from = f.m_outputPoint != null ? f.m_outputPoint.position : f.transform.position;
            foreach (ItemDrop drop in SceneCache.All<ItemDrop>(1f))
            {
                if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid()) continue;
                if ((drop.transform.position - from).sqrMagnitude > 9f) continue;
                string name = Utils.GetPrefabName(drop.gameObject);
                // Only items that are the output of one of this fermenter's own conversions are
                // taken.
                if (!f.m_conversion.Exists(c => c.m_to != null && c.m_to.gameObject.name == name)) continue;
                ItemDrop.ItemData mead = drop.m_itemData.Clone();
                // Gives the copy a prefab when the drop's data has none, so Count can match it by
                // name.
                if (mead.m_dropPrefab == null) mead.m_dropPrefab = ObjectDB.instance.GetItemPrefab(name);
                Container box = BaseWork.NearestChest(post, radius, mead);
                // With no chest for it, the drop stays on the ground for a later round.
                if (box == null) continue;
                if (!drop.m_nview.IsOwner()) drop.m_nview.ClaimOwnership();
                box.GetInventory().AddItem(mead);
                ZNetScene.instance.Destroy(drop.gameObject);
                n += mead.m_stack;
            }
            return n;
        }

        private static int Count(List<Container> chests, string prefab)
        {
            int n = 0;
            foreach (Container box in chests)
                foreach (ItemDrop.ItemData it in box.GetInventory().GetAllItems())
                    if (it.m_dropPrefab != null && it.m_dropPrefab.name == prefab && !it.m_customData.ContainsKey("cb.prefab")) n += it.m_stack;
            return n;
        }

        private static bool Take(List<Container> chests, string prefab, int amount)
        {
            // Checks the total first, so an amount the chests can't cover removes nothing.
            // Otherwise it removes across the chests in list order, iterating a copy because
            // RemoveItem changes the inventory.
            if (Count(chests, prefab) < amount) return false;
            foreach (Container box in chests)
            {
                Inventory inv = box.GetInventory();
                foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    // Returns as soon as the amount is covered; if the last matching item covers
                    // it, the loops end and the final return gives true.
                    if (amount <= 0) return true;
                    if (it.m_dropPrefab == null || it.m_dropPrefab.name != prefab || it.m_customData.ContainsKey("cb.prefab")) continue;
                    if (box.m_nview != null && !box.m_nview.IsOwner()) box.m_nview.ClaimOwnership();
                    int k = Mathf.Min(amount, it.m_stack);
                    inv.RemoveItem(it, k);
                    amount -= k;
                }
            }
            return true;
        }
    }
}
