/*
 * Stores a shrine's tier on its ZDO, turns a worker's stored tier into bonus values that grow
 * linearly, and raises the shrine one tier for a material price. Tiers read from either ZDO are
 * clamped to 1..4 and fall back to 1 when the key is unset or the object is unavailable. Upgrade
 * checks and then takes the materials listed in Cost, which is indexed by the tier being entered,
 * and uses CostText to describe any shortfall.
 */
using System.Text;
using UnityEngine;

namespace Selnovia
{
    /// <summary>
    /// Tiered growth for the Town Shrine and the bonuses its tier gives to workers.
    /// </summary>
    public static class ShrineTiers
    {
        public const string ZShrineTier = "cb_shrine_tier";
        public const string ZTownTier   = "cb_town_tier";

        public const int Max = 4;
        /// <summary>
        /// Indexed by tier, so entry 0 is never shown because tiers read back as at least 1.
        /// </summary>
        public static readonly string[] Names = { "", "Stone", "Bronze", "Iron", "Black Metal" };

        // Each tier's cost is paid when upgrading INTO it. Tier 1 is free and automatic.
        public static readonly (string, int)[][] Cost =
        {
            null,
            null,
            new[] { ("Bronze", 10), ("Stone", 20), ("Resin", 10) },
            new[] { ("Iron", 15), ("Stone", 30), ("SurtlingCore", 4) },
            new[] { ("BlackMetal", 15), ("Stone", 40), ("Crystal", 5) },
        };

        /// <summary>
        /// Clamping means a stored 0 reads as 1 and a stored 9 reads as 4.
        /// </summary>
        public static int OfShrine(ZDO shrine) => Mathf.Clamp(shrine?.GetInt(ZShrineTier, 1) ?? 1, 1, Max);
        public static int OfWorker(ZDO worker) => Mathf.Clamp(worker?.GetInt(ZTownTier, 1) ?? 1, 1, Max);
        public static int OfWorker(Character c) => c != null && c.m_nview != null && c.m_nview.IsValid()
            ? OfWorker(c.m_nview.GetZDO()) : 1;

        /// <summary>
        /// Each bonus is zero at tier 1 and adds a fixed step per tier above it. At tier 3 that
        /// gives an XP multiplier of 1.5, +20 reach, +200 expedition, hauls ×1.2 and healing ×2.
        /// </summary>
        public static float XpMult(ZDO worker) => 1f + .25f * (OfWorker(worker) - 1);
        public static float ReachBonus(Character c) => 10f * (OfWorker(c) - 1);
        public static float ExpeditionBonus(ZDO worker) => 100f * (OfWorker(worker) - 1);
        public static float ExpeditionBonus(Character c) => 100f * (OfWorker(c) - 1);
        public static float HaulMult(ZDO worker) => 1f + .1f * (OfWorker(worker) - 1);
        public static float HealMult(Character c) => 1f + .5f * (OfWorker(c) - 1);

        /// <summary>
        /// The percentages here restate the multipliers above, so changing a step there means
        /// changing this text too.
        /// </summary>
        public static string Bonuses(int tier) => tier <= 1 ? "no bonuses yet"
            : $"+{10 * (tier - 1)} m reach, +{100 * (tier - 1)} m expeditions, +{10 * (tier - 1)}% hauls, +{25 * (tier - 1)}% skill gain, {50 * (tier - 1)}% faster healing";

        static ItemDrop.ItemData.SharedData Shared(string prefab)
        {
            // Null comes back when ObjectDB isn't ready or the prefab name isn't registered, and
            // callers skip such entries.
            var p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var item = p == null ? null : p.GetComponent<ItemDrop>();
            return item == null ? null : item.m_itemData.m_shared;
        }

        public static string CostText(int toTier, Player p)
        {
            // This also keeps the null rows for tiers 0 and 1 from being iterated.
            if (toTier < 2 || toTier > Max) return "";
            var sb = new StringBuilder();
            foreach (var (prefab, n) in Cost[toTier])
            {
                var shared = Shared(prefab);
                if (shared == null) continue;
                int have = p != null ? p.GetInventory().CountItems(shared.m_name) : 0;
                string nm = Localization.instance != null ? Localization.instance.Localize(shared.m_name) : prefab;
                sb.Append(sb.Length > 0 ? ", " : "");
                // An item the player is short of is colored and shows the count held in
                // parentheses. For example, holding 4 of 10 Bronze shows "10 Bronze (4)".
                sb.Append(have >= n ? $"{n} {nm}" : $"<color=#ff8866>{n} {nm} ({have})</color>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Raise the shrine one tier, paying the materials from the player's inventory
        /// (cheat mode skips the check). Returns a message, or null when nothing could be done.
        /// </summary>
        public static string Upgrade(ZNetView shrine, Player p)
        {
            if (shrine == null || !shrine.IsValid() || p == null) return null;
            var zdo = shrine.GetZDO();
            int tier = OfShrine(zdo);
            if (tier >= Max) return "The shrine is already at its highest tier.";
            int to = tier + 1;
            var inv = p.GetInventory();
            // Every item is checked before anything is removed, so an upgrade that fails takes no
            // materials.
            foreach (var (prefab, n) in Cost[to])
            {
                var shared = Shared(prefab);
                if (shared != null && inv.CountItems(shared.m_name) < n && !Terminal.m_cheat)
                    return "Not enough materials: " + CostText(to, p);
            }
            foreach (var (prefab, n) in Cost[to])
            {
                var shared = Shared(prefab);
                // In cheat mode only the items the player fully holds are taken, and any partial
                // stack is left alone.
                if (shared != null && inv.CountItems(shared.m_name) >= n)
                    inv.RemoveItem(shared.m_name, n);
            }
            // Ownership is claimed first so that the tier is written by the ZDO's owner.
            if (!shrine.IsOwner()) shrine.ClaimOwnership();
            zdo.Set(ZShrineTier, to);
            Fx.Spawn("fx_runestone_activate", shrine.transform.position + Vector3.up, 4f);
            Fx.Spawn("vfx_HealthUpgrade", shrine.transform.position + Vector3.up * 2f, 4f);
            Plugin.Log.LogInfo($"Town Shrine raised to tier {to} ({Names[to]})");
            p.Message(MessageHud.MessageType.TopLeft, "Shrine bonuses: " + Bonuses(to));
            return "Town Shrine raised to " + Names[to] + "!";
        }
    }
}
