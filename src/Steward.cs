using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    // Files the stackable items of a chest into category home chests nearby,
    // then merges and sorts what stays. A chest remembers its category in its
    // ZDO; chests without one adopt the category they hold most of, or an
    // empty chest takes a category that has no home yet.

    public static class Steward
    {
        /// <summary>
        /// Hashed ZDO key for a chest's category; -1 means the chest has none.
        /// </summary>
        public static readonly int ZChestCat = StringExtensionMethods.GetStableHashCode("cb_chestcat");

        public static List<Container> Chests(Vector3 at, float r)
        {
            List<Container> outList = new List<Container>();
            foreach (Container c in SceneCache.All<Container>(1f))
            {
                if (c == null) continue;
                // Compares squared distances, so no square root is taken per chest.
                if ((c.transform.position - at).sqrMagnitude > r * r) continue;
                if (c.GetComponent<SoulShrine>() != null
                    || c.GetComponent<TownShrine>() != null) continue;
                if (c.GetComponent<Piece>() == null) continue;
                if (c.GetComponentInParent<Ship>() != null || c.GetComponentInParent<Vagon>() != null) continue;
                if (c.GetComponent<TombStone>() != null) continue;
                if (c.IsInUse()) continue;
                if (c.GetInventory() == null) continue;
                // When ActingFor is 0 no permission check is made; otherwise chests MayTouch
                // rejects are left out.
                if (Protection.ActingFor != 0L && !Protection.MayTouch(Protection.ActingFor,
                    c.GetComponent<Piece>().GetCreator(), c.transform.position)) continue;
                outList.Add(c);
            }
            return outList;
        }

        /// <summary>
        /// Single-size items and items carrying "cb.prefab" custom data are never moved, merged or
        /// counted.
        /// </summary>
        static bool Movable(ItemDrop.ItemData it) => it != null && it.m_shared.m_maxStackSize > 1 && !it.m_customData.ContainsKey("cb.prefab");

        public static string Tend(Container chest, List<Container> all)
        {
            if (chest == null || chest.IsInUse()) return null;
            Own(chest);
            Inventory inv = chest.GetInventory();
            int moved = 0;
            Dictionary<int, Container> homes = AssignHomes(all);
            // Keys are snapshotted with ToList because moving items changes the inventory during
            // the loop.
            foreach (string key in inv.GetAllItems().Where(Movable).Select(Key).Distinct().ToList())
            {
                ItemDrop.ItemData sample = inv.GetAllItems().FirstOrDefault(i => Movable(i) && Key(i) == key);
                if (sample == null) continue;
                int cat = Category(sample);
                // dest stays null when the category has no home; MoveTo then moves nothing and
                // everything goes to the spill pass.
                homes.TryGetValue(cat, out Container dest);
                // Items already in their home chest stay where they are.
                if (dest == chest) continue;
                int want = Count(inv, key);
                int put = MoveTo(inv, dest, sample, key, want);
                if (put < want)
                {
                    // Home is full or missing: spill into chests that hold more
                    // of this category than this one does, or into an empty
                    // chest when this one also holds other categories.
                    int haveCat = CategoryCount(inv, cat);
                    bool startable = inv.GetAllItems().Any(i => Movable(i) && Category(i) != cat);
                    foreach (Container o in all.Where(o => o != chest && o != dest && !o.IsInUse())
                        .OrderByDescending(o => CategoryCount(o.GetInventory(), cat)))
                    {
                        Inventory oi = o.GetInventory();
                        // Example: with 10 of the category here, a chest holding 30 takes items
                        // and one holding 5 does not, unless it is empty and this chest is mixed.
                        if (CategoryCount(oi, cat) <= haveCat && !(startable && oi.GetAllItems().Count == 0)) continue;
                        put += MoveTo(inv, o, sample, key, want - put);
                        if (put >= want) break;
                    }
                }
                moved += put;
            }
            int before = inv.GetAllItems().Count;
            MergeAndSort(inv);
            int after = inv.GetAllItems().Count;
            // A pass that only reorders stacks still reports nothing.
            if (moved == 0 && before == after) return null;
            return (moved > 0 ? $"sent {moved} items to their chests, " : "")
                + (before > after ? $"merged {before - after} stacks, " : "") + "tidied";
        }

        // Adjacent categories that may share a chest.
        public static int Group(int cat) => cat <= 1 ? 0 : cat <= 3 ? 1 : cat <= 6 ? 2 : 3;

        static int ChestCat(Container c)
        {
            ZDO z = c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            return z == null ? -1 : z.GetInt(ZChestCat, -1);
        }

        // How well an item fits a chest: 0 the chest holds its category, 1 the
        // chest belongs to the same group, 2 the chest is empty and unassigned,
        // 3 no fit.
        public static int Mismatch(Container c, ItemDrop.ItemData it)
        {
            if (!Movable(it)) return 0;
            int cat = Category(it);
            int cc = ChestCat(c);
            Inventory inv = c.GetInventory();
            // An unassigned chest counts as holding the category if it has any of it.
            if (cc == cat || (cc < 0 && CategoryCount(inv, cat) > 0)) return 0;
            if (cc >= 0 ? Group(cc) == Group(cat) : inv.GetAllItems().Any(i => Movable(i) && Group(Category(i)) == Group(cat))) return 1;
            if (cc < 0 && inv.GetAllItems().Count == 0) return 2;
            return 3;
        }

        // One home chest per category. A chest's stored category wins; the
        // remaining categories, most plentiful first, go to the unclaimed chest
        // holding the most of them, else to an empty unclaimed chest, else they
        // share a home chest of their group or the chest holding the most of them.
        static Dictionary<int, Container> AssignHomes(List<Container> all)
        {
            Dictionary<int, Container> homes = new Dictionary<int, Container>();
            HashSet<Container> claimed = new HashSet<Container>();
            foreach (Container c in all)
            {
                ZDO z = c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
                if (z == null) continue;
                int cat = z.GetInt(ZChestCat, -1);
                if (cat < 0) continue;
                // A chest that no longer holds its category but holds
                // something else loses its assignment.
                if (CategoryCount(c.GetInventory(), cat) == 0 && c.GetInventory().GetAllItems().Count > 0)
                {
                    Own(c);
                    z.Set(ZChestCat, -1);
                }
                else if (!homes.ContainsKey(cat)) { homes[cat] = c; claimed.Add(c); }
            }
            Dictionary<int, int> present = new Dictionary<int, int>();
            foreach (Container c in all)
                foreach (ItemDrop.ItemData i in c.GetInventory().GetAllItems())
                    if (Movable(i))
                    {
                        int cc = Category(i);
                        // Totals are summed stack sizes over every chest, not stack counts.
                        present[cc] = (present.TryGetValue(cc, out int n) ? n : 0) + i.m_stack;
                    }
            // Most plentiful categories pick first, so they get the best-fitting chests.
            foreach (KeyValuePair<int, int> kv in present.OrderByDescending(kv => kv.Value))
            {
                int cat = kv.Key;
                if (homes.ContainsKey(cat)) continue;
                Container own = all.Where(c => !claimed.Contains(c) && CategoryCount(c.GetInventory(), cat) > 0)
                    .OrderByDescending(c => CategoryCount(c.GetInventory(), cat)).FirstOrDefault()
                    ?? all.FirstOrDefault(c => !claimed.Contains(c) && c.GetInventory().GetAllItems().Count == 0);
                if (own != null)
                {
                    claimed.Add(own);
                    Own(own);
                    own.m_nview.GetZDO().Set(ZChestCat, cat);
                    homes[cat] = own;
                }
                else
                {
                    int g = Group(cat);
                    // The host may already be another category's home, so one chest can serve
                    // several categories.
                    Container host = homes.Where(h => Group(h.Key) == g)
                        .Select(h => h.Value).OrderByDescending(c => CategoryCount(c.GetInventory(), cat)).FirstOrDefault()
                        ?? HomeFor(cat, all);
                    if (host != null) homes[cat] = host;
                }
            }
            return homes;
        }

        static Container HomeFor(int cat, List<Container> all)
        {
            Container host = null;
            int best = 0;
            foreach (Container c in all)
            {
                if (c.IsInUse()) continue;
                int n = CategoryCount(c.GetInventory(), cat);
                // Strictly greater keeps the earliest chest on ties; null when no chest that is
                // not in use holds the category.
                if (n > best) { best = n; host = c; }
            }
            return host;
        }

        static int CategoryCount(Inventory inv, int cat)
        {
            int n = 0;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (Movable(it) && Category(it) == cat) n += it.m_stack;
            return n;
        }

        // Places as many of `amount` as the destination holds and removes that
        // many from the source. Returns the count actually moved.
        static int MoveTo(Inventory inv, Container dest, ItemDrop.ItemData sample, string key, int amount)
        {
            if (dest == null || amount <= 0 || dest.IsInUse()) return 0;
            Inventory di = dest.GetInventory();
            // Shrink the batch until the destination accepts it, then place it in one go.
            ItemDrop.ItemData probe = sample.Clone();
            // Tries amount, amount-1 and so on. Example: amount 50 with room for 30 tests 50 down
            // to 30.
            int n = amount;
            while (n > 0)
            {
                probe.m_stack = n;
                if (di.CanAddItem(probe)) break;
                n--;
            }
            if (n <= 0) return 0;
            Own(dest);
            int got = Count(di, key);
            ItemDrop.ItemData take = sample.Clone();
            take.m_stack = n;
            di.AddItem(take);
            // The count gained is measured rather than assumed, and only that many leave the
            // source, so items are never duplicated.
            int moved = Count(di, key) - got;
            if (moved <= 0) return 0;
            Take(inv, key, moved);
            return moved;
        }

        // lowercased prefab name, falling back to the item's name
        static string Prefab(ItemDrop.ItemData i) => (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name).ToLowerInvariant();
        /// <summary>
        /// Substring match, not a whole-word match.
        /// </summary>
        static bool Any(string n, params string[] w) { foreach (string s in w) if (n.Contains(s)) return true; return false; }

        // Sorting category from the item type; materials are told apart by
        // their prefab name: 0 wood, 1 stone, 2 ore, 3 metal, 4 plants, 5 food, 7 other.
        public static int Category(ItemDrop.ItemData i)
        {
            string n = Prefab(i);
            // A switch's case order does not matter, so default placed before Material still only
            // catches unlisted types.
            switch (i.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Fish: return 6;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return 8;
                case ItemDrop.ItemData.ItemType.Trophy: return 9;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return Any(n, "seed") ? 4 : 5;
                case ItemDrop.ItemData.ItemType.Misc: return 10;
                default: return 11;
                case ItemDrop.ItemData.ItemType.Material:
                    // Checks run in order, so a name matching several lists takes the first
                    // category.
                    if (Any(n, "seed", "sapling", "acorn", "cone", "barley", "flax", "thistle", "dandelion", "mushroom", "magecap", "jotun", "vineberry", "fiddlehead", "moss")) return 4;
                    if (Any(n, "meat", "raw", "egg", "honey")) return 5;
                    // Names ending in "scrap" count as ore unless they contain "leather".
                    if (n.EndsWith("ore") || n.EndsWith("orenew") || (n.EndsWith("scrap") && !n.Contains("leather"))) return 2;
                    if (Any(n, "wood", "log", "bark")) return 0;
                    if (Any(n, "stone", "flint", "obsidian", "crystal", "coal", "marble", "grausten", "amber", "ruby", "gemstone", "sulfur")) return 1;
                    if (n == "copper" || n == "tin" || n == "bronze" || n == "iron" || n == "silver" || n == "blackmetal" || n == "flametal" || Any(n, "ingot", "nails", "metal")) return 3;
                    return 7;
            }
        }

        // name, quality and world level must all match to merge
        static string Key(ItemDrop.ItemData i) => $"{i.m_shared.m_name}|{i.m_quality}|{i.m_worldLevel}";

        static int Count(Inventory inv, string key)
        {
            int n = 0;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (Movable(it) && Key(it) == key) n += it.m_stack;
            return n;
        }

        static void Take(Inventory inv, string key, int amount)
        {
            List<ItemDrop.ItemData> all = inv.m_inventory;
            // Walks backwards so RemoveAt does not shift entries not yet visited; later stacks are
            // drained first.
            for (int i = all.Count - 1; i >= 0 && amount > 0; i--)
            {
                ItemDrop.ItemData it = all[i];
                if (!Movable(it) || Key(it) != key) continue;
                int take = Mathf.Min(it.m_stack, amount);
                it.m_stack -= take; amount -= take;
                if (it.m_stack <= 0) all.RemoveAt(i);
            }
            inv.Changed();
        }

        // claim the chest's network object before changing it
        static void Own(Container c)
        {
            ZNetView nv = c.m_nview;
            if (nv && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
        }

        // combine partial stacks and sort into grid order so similar things sit adjacent
        static void MergeAndSort(Inventory inv)
        {
            List<ItemDrop.ItemData> items = inv.m_inventory;
            List<ItemDrop.ItemData> merged = new List<ItemDrop.ItemData>();
            // Non-movable items share the null key and are copied through untouched.
            foreach (var g in items.GroupBy(i => Movable(i) ? Key(i) : null))
            {
                if (g.Key == null) { merged.AddRange(g); continue; }
                ItemDrop.ItemData first = g.First();
                int total = g.Sum(i => i.m_stack);
                // Example: 130 items with a cap of 50 become stacks of 50, 50 and 30.
                int cap = Mathf.Max(1, first.m_shared.m_maxStackSize);
                while (total > 0)
                {
                    // Each new stack is a copy of the group's first item with only the size
                    // changed.
                    ItemDrop.ItemData s = first.Clone();
                    s.m_stack = Mathf.Min(cap, total);
                    total -= s.m_stack;
                    merged.Add(s);
                }
            }
            // Ordered by category, then display name, then larger stacks first.
            merged = merged.OrderBy(i => Category(i)).ThenBy(i => Localization.instance != null ? Localization.instance.Localize(i.m_shared.m_name) : i.m_shared.m_name)
                .ThenByDescending(i => i.m_stack).ToList();
            // A height of 0 makes any non-empty chest too small, so it is left unchanged.
            int w = Mathf.Max(1, inv.GetWidth()), h = inv.GetHeight();
            // leave the chest as it is when the merged stacks would not fit
            if (merged.Count > w * h) return;
            items.Clear();
            for (int i = 0; i < merged.Count; i++)
            {
                // Row-major placement. Example: width 8 puts index 10 at (2, 1).
                merged[i].m_gridPos = new Vector2i(i % w, i / w);
                items.Add(merged[i]);
            }
            inv.Changed();
        }
    }
}
