/*
 * Feeds fuel burners near a point from the chests around them and moves their finished output back
 * into those chests. Tend walks the cached smelters within the radius and claims ownership of each
 * one. It then pulls single items out of one shared chest list through Take and sweeps output
 * drops near each burner with Collect. A burner whose conversions produce Coal is fed wood against
 * a coal target and a wood reserve; any other burner gets fuel and then ore it accepts. A summary
 * for each burner is left in Detail, and the number of items moved is returned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Selnovia
{
    public static class Smelt
    {
        // Keeps every smelter, furnace and kiln fed: wood for the kiln, fuel and ore for the rest.
        public static int Tend(Vector3 at, float radius)
        {
            // fed counts every item moved in either direction: each fuel, ore or wood added and
            // each output drop put into a chest.
            int fed = 0, seen = 0, oreLeft = 0;
            List<Container> chests = null;
            var detail = new StringBuilder();
            foreach (var s in SceneCache.All<Smelter>(1f))
            {
                if (s == null || s.m_nview == null || !s.m_nview.IsValid()) continue;
                // Squared distances avoid a square root; a burner exactly on the radius still
                // counts.
                if ((s.transform.position - at).sqrMagnitude > radius * radius) continue;
                var coal = false;
                foreach (var c in s.m_conversion)
                    if (c.m_to != null && c.m_to.gameObject.name == "Coal") coal = true;
                // A burner with neither a fuel item nor a Coal output is skipped, which also
                // guarantees m_fuelItem is non-null where the fuel loop below reads it.
                if (s.m_fuelItem == null && !coal) continue;    // not a fuel burner
                if (!s.m_nview.IsOwner()) s.m_nview.ClaimOwnership();
                seen++;
                // The chest list is fetched once, on the first burner that qualifies, and shared
                // by all burners, so items taken for one burner are gone for the next.
                if (chests == null) chests = Steward.Chests(at, radius);
                var zdo = s.m_nview.GetZDO();
                if (coal)
                {
                    // the kiln burns wood into coal, no fuel of its own
                    var coalHave = CountIn(chests, "Coal");
                    var woodHave = CountIn(chests, "Wood");
                    // Take is the last condition, so a wood item leaves a chest only after every
                    // other check passes. With KeepCoal 50 and 45 coal already in the chests,
                    // feeding stops once the queue holds 5; no burner gets more than 10 wood per
                    // call.
                    for (var n = 0; s.GetQueueSize() < s.m_maxOre
                        && coalHave + s.GetQueueSize() < Plugin.KeepCoal.Value
                        && woodHave > Plugin.WoodReserve.Value && n < 10
                        && s.IsItemAllowed("Wood")
                        && Take(chests, it => it.m_dropPrefab != null && it.m_dropPrefab.name == "Wood",
                                           out _); n++)
                    {
                        s.m_nview.InvokeRPC("RPC_AddOre", "Wood", false);
                        // woodHave is decremented locally instead of recounted, so the reserve
                        // check sees each item just taken.
                        woodHave--; fed++;
                    }
                    Collect(s, at, radius, ref fed);
                    detail.Append($" {Utils.GetPrefabName(s.gameObject)} {Vector3.Distance(s.transform.position, at):0}m wood {s.GetQueueSize()}/{s.m_maxOre} (coal in chests {coalHave}/{Plugin.KeepCoal.Value}, wood {woodHave}, keeps {Plugin.WoodReserve.Value});");
                    continue;
                }
                // For a burner that drops its output as a stack, the processed output is released
                // once nothing is left queued.
                if (s.m_spawnStack && s.GetProcessedQueueSize() > 0 && s.GetQueueSize() == 0)
                    s.m_nview.InvokeRPC("RPC_EmptyProcessed");
                // Fuel is added until the stored amount is within one unit of m_maxFuel, at most 3
                // items per burner per call.
                for (var n = 0; n < 3 && zdo.GetFloat(ZDOVars.s_fuel, 0f) < s.m_maxFuel - 1f
                    && Take(chests, it => it.m_dropPrefab != null
                        && it.m_dropPrefab.name == s.m_fuelItem.gameObject.name, out _); n++)
                {
                    s.m_nview.InvokeRPC("RPC_AddFuel"); fed++;
                }
                // Takes the first item in chest order that the burner accepts, up to 10 per call,
                // and stops at the first miss.
                for (var n = 0; s.GetQueueSize() < s.m_maxOre && n < 10; n++)
                {
                    if (!Take(chests, it => it.m_dropPrefab != null
                        && s.IsItemAllowed(it.m_dropPrefab.name), out string name)) break;
                    s.m_nview.InvokeRPC("RPC_AddOre", name, false);
                    fed++;
                }
                Collect(s, at, radius, ref fed);
                detail.Append($" {Utils.GetPrefabName(s.gameObject)} {Vector3.Distance(s.transform.position, at):0}m ore {s.GetQueueSize()}/{s.m_maxOre} fuel {zdo.GetFloat(ZDOVars.s_fuel, 0f):0}/{s.m_maxFuel};");
            }
            // oreLeft sums category 2 stacks over all chests, including chests in use that Take
            // skips.
            if (chests != null)
                foreach (var cr in chests)
                    foreach (var it in cr.GetInventory().GetAllItems())
                        if (it.m_dropPrefab != null && Steward.Category(it) == 2) oreLeft += it.m_stack;
            // Detail is rebuilt on every call; each segment starts with a space so the parts read
            // as one line.
            Detail = seen == 0
                ? $" no smelter, furnace or kiln within {radius:0} m"
                : detail.Append($" {oreLeft} ore/scrap left in the chests").ToString();
            return fed;
        }

        /// <summary>
        /// Sums whole stacks by drop-prefab name across every chest, in use or not, so the total
        /// can include items Take cannot reach.
        /// </summary>
        static int CountIn(List<Container> chests, string prefab)
        {
            var t = 0;
            foreach (var cr in chests)
                foreach (var it in cr.GetInventory().GetAllItems())
                    if (it.m_dropPrefab != null && it.m_dropPrefab.name == prefab) t += it.m_stack;
            return t;
        }

        /// <summary>
        /// Moves conversion outputs lying near the burner's output point into the nearest chest
        /// with room. Each drop moved adds one to handled, whatever its stack size.
        /// </summary>
        static void Collect(Smelter s, Vector3 at, float radius, ref int handled)
        {
            // Burners without an output point are swept around their own position.
            var whereTo = s.m_outputPoint != null ? s.m_outputPoint.position : s.transform.position;
            foreach (var drop in SceneCache.All<ItemDrop>(1f))
            {
                if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid()) continue;
                // 9 is 3 squared, so only drops within 3 m of the output point are picked up.
                if ((drop.transform.position - whereTo).sqrMagnitude > 9f) continue;
                var name = Utils.GetPrefabName(drop.gameObject);
                bool ours = false;
                foreach (var c in s.m_conversion)
                    if (c.m_to != null && c.m_to.gameObject.name == name) { ours = true; break; }
                if (!ours) continue; // leave the fuel in there
                // The item data is cloned so the stack added to the chest is separate from the
                // drop that is destroyed next.
                var stack = drop.m_itemData.Clone();
                // A drop without a prefab reference gets one looked up by name before it goes to
                // NearestChest and into the inventory.
                if (stack.m_dropPrefab == null) stack.m_dropPrefab = ObjectDB.instance.GetItemPrefab(name);
                // The chest is searched around the Tend centre and radius, not around the burner.
                var chest = BaseWork.NearestChest(at, radius, stack);
                if (chest == null) continue; // no room, leave it on the ground
                // Ownership is claimed first so this client can destroy the networked drop.
                if (!drop.m_nview.IsOwner()) drop.m_nview.ClaimOwnership();
                chest.GetInventory().AddItem(stack);
                ZNetScene.instance.Destroy(drop.gameObject);
                handled++;
            }
        }

        /// <summary>
        /// Removes one item from the first chest, in list order, holding an item that matches want,
        /// and reports its prefab name. Returns false with name null when nothing matches.
        /// </summary>
        static bool Take(List<Container> chests, System.Predicate<ItemDrop.ItemData> want, out string name)
        {
            name = null;
            foreach (var c in chests)
            {
                // Chests someone has open are skipped.
                if (c == null || c.IsInUse()) continue;
                var inv = c.GetInventory();
                foreach (var it in inv.GetAllItems())
                    if (!it.m_customData.ContainsKey("cb.prefab") && want(it))
                    {
                        // Callers' predicates check m_dropPrefab for null before it is read here.
                        name = it.m_dropPrefab.name;
                        // Ownership is claimed before the inventory changes, so the removal
                        // belongs to this client.
                        if (c.m_nview != null && !c.m_nview.IsOwner()) c.m_nview.ClaimOwnership();
                        inv.RemoveItem(it, 1);
                        return true;
                    }
            }
            return false;
        }

        /// <summary>
        /// Holds the text from the most recent Tend call; it is empty until Tend has run once.
        /// </summary>
        public static string Detail = "";
    }
}
