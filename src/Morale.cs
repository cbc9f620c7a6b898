/*
 * Tracks when each town companion last ate, and turns that into a work multiplier, an expedition
 * check and a status line. Tick looks for food in nearby chests, removes one unit and stamps the
 * companion's ZDO with the current network time and whether the food was a favourite. Of compares
 * that stamp with the feed interval to pick Fed, Hungry or Starving. Mult and CanTravel read that
 * state for town workers only, and Text reads the same pair of values from an item's custom data
 * under its own keys.
 */
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    // Aspects have likes. A companion fed within the last days gives more, a hungry one gives
    // less, and a starving one gives far less and stops going on expeditions. Food just has to
    // be in a chest around: a companion in a town will eat what it likes best, or make do.
    public static class Morale
    {
        public enum State { Fed, Hungry, Starving }

        /// <summary>
        /// ZFedAt and ZFav live on the companion's ZDO. KFedAt and KFav are the item custom-data
        /// keys read by Text, which expects whole seconds and "1" for a favourite.
        /// </summary>
        public const string ZFedAt = "cb_fed_at";
        public const string ZFav = "cb_fed_fav";
        public const string KFedAt = "cb.fedat";
        public const string KFav = "cb.fedfav";

        /// <summary>
        /// The feed interval never goes below 60 seconds, so a setting of 30 still means 60.
        /// </summary>
        private static float Every => Mathf.Max(60f, Plugin.FeedEverySeconds.Value);
        /// <summary>
        /// With no network instance Now is 0, so any positive stamp gives a negative elapsed time
        /// and reads as Fed.
        /// </summary>
        private static long Now => ZNet.instance ? (long)ZNet.instance.GetTimeSeconds() : 0;

        /// <summary>
        /// A null ZDO counts as Fed, so callers get neutral behaviour. A missing stamp reads as 0
        /// and so counts as Hungry.
        /// </summary>
        public static State Of(ZDO z) => z == null ? State.Fed : Of(z.GetLong(ZFedAt, 0));

        public static State Of(long fed)
        {
            if (fed <= 0) return State.Hungry;   // never fed since it joined
            double since = Now - fed;
            // With a 600 s interval, 300 s after eating is Fed, 900 s is Hungry, and 1200 s or
            // more is Starving.
            if (since < Every) return State.Fed;
            if (since < Every * 2f) return State.Hungry;
            return State.Starving;
        }

        // what its work gets worth
        public static float Mult(ZDO z)
        {
            // Only a ZDO carrying a town name gets a multiplier; every other companion works at 1.
            if (z == null || string.IsNullOrEmpty(z.GetString(TownShrine.ZTown, ""))) return 1f;
            switch (Of(z))
            {
                // These match the figures shown by Text: +15% on a favourite, +10% otherwise, -15%
                // when hungry and -40% when starving.
                case State.Fed: return z.GetBool(ZFav, false) ? 1.15f : 1.1f;
                case State.Hungry: return 0.85f;
                default: return 0.6f;
            }
        }

        public static float Mult(Character c)
        {
            // Invalid views and non-workers return 1 without reading the ZDO.
            if (c == null || !c.m_nview || !c.m_nview.IsValid() || !TownShrine.IsTownWorker(c)) return 1f;
            return Mult(c.m_nview.GetZDO());
        }

        // a starving companion will not go on an expedition
        public static bool CanTravel(Character c)
        {
            // Without a valid view the companion is allowed to travel.
            if (c == null || !c.m_nview || !c.m_nview.IsValid()) return true;
            if (!TownShrine.IsTownWorker(c)) return true;
            return Of(c.m_nview.GetZDO()) != State.Starving;
        }

        // which foods an aspect prefers
        public static bool Favourite(Aspect a, string prefab)
        {
            // A null prefab becomes empty, which no rule below matches, so it is never a
            // favourite.
            string p = prefab ?? "";
            switch (a)
            {
                // These are mostly substring tests on the prefab name, so one food can suit
                // several aspects; for example, "Honey" suits both Arcane and Electric.
                case Aspect.Fire: return p.Contains("Cooked") && !p.Contains("Fish");
                case Aspect.Water: return p.Contains("Fish") && p.Contains("Cooked");
                case Aspect.Nature: return p == "Raspberry" || p == "Blueberries" || p == "Cloudberry"
                        || p == "Carrot" || p == "Turnip" || p == "Onion" || p == "Vineberry";
                case Aspect.Beast: return p.Contains("Meat");
                case Aspect.Poison: return p.Contains("Mushroom") || p.Contains("Bloodbag");
                case Aspect.Dark: return p.Contains("Sausage") || p.Contains("BlackSoup") || p.Contains("BloodPudding") || p == "Entrails";
                case Aspect.Frost: return p == "Cloudberry" || p == "Blueberries" || p.Contains("Jam");
                case Aspect.Arcane: return p == "Honey" || p.Contains("Magecap") || p.Contains("JotunPuffs");
                case Aspect.Stone: return p.Contains("Bread") || p.Contains("Porridge") || p.Contains("Stew") || p.Contains("Pie");
                case Aspect.Electric: return p == "Honey" || p.Contains("Jam") || p.Contains("Mead");
            }
            return false;
        }

        public static string FavouriteText(Aspect a)
        {
            switch (a)
            {
                case Aspect.Fire: return "cooked meat";
                case Aspect.Water: return "cooked fish";
                case Aspect.Nature: return "berries and vegetables";
                case Aspect.Beast: return "meat, raw or cooked";
                case Aspect.Poison: return "mushrooms";
                case Aspect.Dark: return "sausages and blood pudding";
                case Aspect.Frost: return "cold berries and jam";
                case Aspect.Arcane: return "honey and magic mushrooms";
                case Aspect.Stone: return "bread, porridge and stew";
                case Aspect.Electric: return "honey and jam";
            }
            return "anything";
        }

        // anything a companion will eat
        private static bool Edible(Aspect a, ItemDrop.ItemData it)
        {
            // Items tagged with "cb.prefab" are never eaten, nor is anything without a drop
            // prefab.
            if (it == null || it.m_dropPrefab == null || it.m_customData.ContainsKey("cb.prefab")) return false;
            if (it.m_shared.m_food > 0f) return true;
            // Beast companions also take meat that has no food value.
            return a == Aspect.Beast && it.m_dropPrefab.name.Contains("Meat");
        }

        // Called now and then on the local tame companions. Only a town worker eats: they live
        // off the chests there. One fed once lasts a while, then it is hungry again.
        public static void Tick(Character c, Vector3 at, float radius)
        {
            ZDO z = c.m_nview.GetZDO();
            // A fed companion skips the chest scan, so it eats at most once per interval.
            if (Of(z) == State.Fed) return;
            // The second aspect from Genes widens both what it will eat and what counts as a
            // favourite.
            Aspect a = Aspects.Get(c), g = Genes.Second(c);
            Container bestChest = null;
            ItemDrop.ItemData best = null;
            bool favourite = false;
            foreach (Container ch in Steward.Chests(at, radius))
            {
                // Chests someone has open are skipped.
                if (ch.IsInUse()) continue;
                foreach (ItemDrop.ItemData it in ch.GetInventory().GetAllItems())
                {
                    if (!Edible(a, it) && !Edible(g, it)) continue;
                    bool fav = Favourite(a, it.m_dropPrefab.name) || Favourite(g, it.m_dropPrefab.name);
                    // The first edible item is kept unless a favourite turns up, and the first
                    // favourite ends both loops. For example, for a Water companion, a chest
                    // holding bread and then cooked fish first picks the bread, then switches to
                    // the fish and stops.
                    if (best == null || (fav && !favourite)) { best = it; bestChest = ch; favourite = fav; }
                    if (favourite) break;
                }
                if (favourite) break;
            }
            if (best == null) return;
            if (bestChest.m_nview != null && !bestChest.m_nview.IsOwner()) bestChest.m_nview.ClaimOwnership();
            // The label is read before the item is removed from the chest.
            string what = WorkerSkills.ItemLabel(best);
            bestChest.GetInventory().RemoveItem(best, 1);
            // Mult and Of read this time stamp and favourite flag until the next meal.
            z.Set(ZFedAt, Now);
            z.Set(ZFav, favourite);
            WorkerSkills.Tally(z, "meals", 1);

            Fx.Spawn("vfx_HealthUpgrade", c.GetCenterPoint(), 4f);
            Plugin.Log.LogInfo($"worker {Progression.DisplayName(c)}: ate {what}{(favourite ? " (its favourite)" : "")}");
        }

        public static string Text(ItemDrop.ItemData core)
        {
            // If parsing fails, fed stays 0, so the text shows Hungry.
            long.TryParse(core.m_customData.GetValueSafe(KFedAt), out long fed);
            bool fav = core.m_customData.GetValueSafe(KFav) == "1";
            switch (Of(fed))
            {
                case State.Fed: return fav ? "<color=#9be37a>Well fed, on its favourite (+15%)</color>" : "<color=#9be37a>Well fed (+10%)</color>";
                case State.Hungry: return "<color=#ffcc66>Hungry (-15%): put food in a chest</color>";
                default: return "<color=#ff6655>Starving (-40%, no expeditions): put food in a chest!</color>";
            }
        }
    }
}
