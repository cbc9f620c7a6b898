/*
 * Defines six ship bolt tiers as a table, registers each as a cloned ammo item at startup, and
 * ranks bolts by their position in that table. Best scans a ship's storage for the highest tier
 * loaded, and ForWaters picks a tier from horizontal distance to the world centre. Ignite and Burn
 * share s_burning, a per-ship deadline that one coroutine per ship polls each second to apply fire
 * damage until the deadline passes. A Harmony postfix on Player.HaveRequirementItems lets bolt
 * recipes show up once the tier's key material is known.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Selnovia;

// bolts for the ship cannons: a Wooden tier and five metal tiers. Each bolt sits in the ship's
// storage, and only the best bolt anyone aboard loaded counts.
public static class ShipBolts
{
    public class Tier
    {
        public string Prefab;
        public string Name;
        public string Desc;
        public string Station;
        public float Mult;
        /// <summary>
        /// each entry is a list of alternative prefab names plus an amount; Register takes the
        /// first name that exists as a prefab and falls back to the last one.
        /// </summary>
        public (string[] prefabs, int amount)[] Recipe;
        public bool Spirit;
        public bool Pierce;
        public bool Heavy;
        public bool Fire;
    }

    /// <summary>
    /// order matters: IndexOf returns the array position, and Best takes the maximum, so this order
    /// is the ranking that decides which bolt wins.
    /// </summary>
    public static readonly Tier[] Tiers = new Tier[]
    {
        new Tier { Prefab = "CB_ShipBoltWood", Name = "Wooden Ship Bolt", Mult = 0.7f, Station = "piece_workbench",
            Desc = "A fire-hardened wooden bolt for the ship ballistas. Cheap, and not much more.",
            Recipe = new[] { (new[] { "Wood" }, 8), (new[] { "Stone" }, 2), (new[] { "Feathers" }, 2) } },
        new Tier { Prefab = "CB_ShipBolt", Name = "Bronze Ship Bolt", Mult = 1f, Station = "piece_workbench",
            Desc = "A heavy bronze-tipped bolt for the ship ballistas.",
            Recipe = new[] { (new[] { "Wood" }, 6), (new[] { "Bronze" }, 1), (new[] { "Feathers" }, 2) } },
        new Tier { Prefab = "CB_ShipBoltIron", Name = "Iron Ship Bolt", Mult = 1.4f, Station = "forge", Pierce = true,
            Desc = "An iron-headed bolt for the ship ballistas. Punches deep.",
            Recipe = new[] { (new[] { "ElderBark", "Wood" }, 4), (new[] { "Iron" }, 1), (new[] { "Feathers" }, 2) } },
        new Tier { Prefab = "CB_ShipBoltSilver", Name = "Silver Ship Bolt", Mult = 1.8f, Station = "forge", Spirit = true,
            Desc = "A silver-headed bolt for the ship ballistas. Bane of the undead and their ships.",
            Recipe = new[] { (new[] { "FineWood" }, 4), (new[] { "Silver" }, 1), (new[] { "Feathers" }, 2) } },
        new Tier { Prefab = "CB_ShipBoltBlackmetal", Name = "Black Metal Ship Bolt", Mult = 2.3f, Station = "forge", Heavy = true,
            Desc = "A black metal bolt for the ship ballistas. Hits hard enough to rock a ship.",
            Recipe = new[] { (new[] { "FineWood" }, 4), (new[] { "BlackMetal" }, 1), (new[] { "Feathers" }, 2) } },
        new Tier { Prefab = "CB_ShipBoltFlametal", Name = "Flametal Ship Bolt", Mult = 3f, Station = "blackforge", Fire = true,
            Desc = "A flametal bolt for the ship ballistas. Sets the ship it strikes burning.",
            Recipe = new[] { (new[] { "Blackwood", "FineWood" }, 4), (new[] { "FlametalNew", "Flametal" }, 1), (new[] { "Feathers" }, 2) } },
    };

    /// <summary>
    /// exact name match; -1 for anything that isn't a bolt, which leaves Best's running maximum
    /// unchanged.
    /// </summary>
    public static int IndexOf(string prefab)
    {
        for (int i = 0; i < Tiers.Length; i++) if (Tiers[i].Prefab == prefab) return i;
        return -1;
    }

    public static void Register()
    {
        foreach (var tier in Tiers)
        {
            // each tier has its own try, so a failing tier is logged and skipped while the others
            // still register.
            try
            {
                var reqs = new System.Collections.Generic.List<RequirementConfig>();
                foreach (var (options, amount) in tier.Recipe)
                {
                    // e.g. Iron tier: ElderBark if that prefab is loaded, otherwise Wood.
                    string pick = options[options.Length - 1];
                    foreach (var candidate in options)
                        if (PrefabManager.Instance.GetPrefab(candidate) != null) { pick = candidate; break; }
                    reqs.Add(new RequirementConfig(pick, amount, 0, true));
                }
                // a missing station prefab falls back to the forge.
                var hasStation = PrefabManager.Instance.GetPrefab(tier.Station) != null;
                // every tier is a clone of TurretBoltWood, and one craft yields 20 bolts.
                var ci = new CustomItem(tier.Prefab, "TurretBoltWood", new ItemConfig
                {
                    Name = tier.Name, Description = tier.Desc,
                    CraftingStation = hasStation ? tier.Station : "forge", Amount = 20,
                    Requirements = reqs.ToArray(),
                });
                var sd = ci.ItemDrop.m_itemData.m_shared;
                sd.m_maxStackSize = 100;
                // all tiers share one ammo type, so any tier fits the same launcher.
                sd.m_ammoType = "$ammo_cb_shipbolt";
                // metal tiers borrow a metal bolt's icon instead of the wooden one
                if (tier.Prefab != "CB_ShipBoltWood")
                    foreach (var src in new[] { "TurretBolt", "BoltBlackmetal", "BoltIron" })
                    {
                        // sources are tried in order, and the first with a non-empty icon array
                        // wins; if none qualifies, the clone keeps its wooden icon.
                        var go = PrefabManager.Instance.GetPrefab(src);
                        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                        if (drop != null && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0)
                        {
                            sd.m_icons = drop.m_itemData.m_shared.m_icons;
                            break;
                        }
                    }
                ItemManager.Instance.AddItem(ci);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("ship bolts: " + tier.Name + ": " + e.Message);
            }
        }
        // the count is the table length and includes tiers whose registration failed.
        Plugin.Log.LogInfo($"ship bolts: {Tiers.Length} kinds registered");
    }

    // the best bolt anyone aboard loaded
    public static int Best(Ship ship)
    {
        // no storage or no inventory gives -1. With Iron (2) and Bronze (1) loaded, this returns
        // 2.
        var c = ShipGuns.Storage(ship);
        var inv = c != null ? c.GetInventory() : null;
        if (inv == null) return -1;
        int best = -1;
        foreach (var it in inv.GetAllItems())
            if (it.m_dropPrefab != null) best = Mathf.Max(best, IndexOf(it.m_dropPrefab.name));
        return best;
    }

    // bolt tier by distance from the world centre, measured in map space
    public static int ForWaters(Vector3 at)
    {
        // scale is clamped to at least 0.1 so the division stays bounded; only x and z count.
        float k = Mathf.Max(0.1f, WorldScale.S);
        var d = new Vector2(at.x, at.z).magnitude / k;
        // with S = 2 and a point at (5000, 0, 0), d = 2500, which gives tier 2. Results run from 1
        // to 5 and never 0, the wooden tier.
        return d < 1800f ? 1 : d < 3500f ? 2 : d < 5000f ? 3 : d < 7000f ? 4 : 5;
    }

    // a fire bolt sets the hull burning for a few seconds
    static readonly System.Collections.Generic.Dictionary<Ship, float> s_burning = new System.Collections.Generic.Dictionary<Ship, float>();
    /// <summary>
    /// while a ship's deadline is still in the future, a strike only pushes it to now + 5 s and no
    /// second coroutine starts.
    /// </summary>
    internal static void Ignite(Ship ship, Vector3 at, float damage)
    {
        if (ship == null) return;
        if (s_burning.TryGetValue(ship, out float t) && Time.time < t) { s_burning[ship] = Time.time + 5f; return; } // re-lit, not re-doubled
        s_burning[ship] = Time.time + 5f;
        // one emitter per ship, riding the hull; every strike refreshes its timer
        Plugin.Instance.StartCoroutine(Burn(ship, ship.transform.InverseTransformPoint(at), damage));
    }

    /// <summary>
    /// damage is applied once per loop tick, about once a second, so a single strike burns for
    /// roughly five ticks.
    /// </summary>
    static System.Collections.IEnumerator Burn(Ship ship, Vector3 local, float damage)
    {
        var go = new GameObject("cb_bolt_fire");
        go.transform.SetParent(ship.transform, false);
        go.transform.localPosition = local;
        var ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.0f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(1f, 2.5f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
        main.maxParticles = 60;
        // world simulation lets the particles trail behind a moving ship instead of sliding along
        // with it.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.6f, 0.15f), new Color(1f, 0.25f, 0.05f));
        var em = ps.emission;
        em.rateOverTime = 35f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.6f;
        go.GetComponent<ParticleSystemRenderer>().sharedMaterial = MythicAmbience.Additive(MythicLights.GlowTex(), "cb_bolt_fire");
        var lg = new GameObject("light");
        lg.transform.SetParent(go.transform, false);
        var lt = lg.AddComponent<Light>();
        lt.color = new Color(1f, 0.5f, 0.15f);
        lt.range = 7f;
        lt.intensity = 2.5f;
        lt.shadows = LightShadows.None;
        var wnt = ship.GetComponent<WearNTear>();
        // the loop ends when the ship is destroyed, its entry is gone, the deadline passes, or the
        // ship is sinking.
        while (ship != null && s_burning.TryGetValue(ship, out float until) && Time.time < until && !ShipSinkingCheck.Sinking(ship))
        {
            // flickers between 2 and 3.
            lt.intensity = 2f + Random.value;
            // without a WearNTear, only the visual effect runs.
            if (wnt != null && ship.m_nview != null && ship.m_nview.IsValid() && ship.m_nview.IsOwner())
            {
                // only the hull's owner applies the fire damage
                var h = new HitData { m_point = go.transform.position, m_dir = Vector3.down, m_hitType = HitData.HitType.Burning };
                h.m_damage.m_fire = damage;
                wnt.Damage(h);
            }
            yield return new WaitForSeconds(1f);
        }
        // dropping the entry lets the next Ignite start a fresh coroutine.
        if (ship != null) s_burning.Remove(ship);
        if (go != null)
        {
            ps.Stop();
            // emission stops first, and destruction waits 1.2 s so the live particles (up to 1 s
            // lifetime) fade out.
            Object.Destroy(go, 1.2f);
        }
    }
}

// bolt recipes are discovered once the player knows the tier's key material
[HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
public static class ShipBoltsDiscover
{
    [HarmonyLib.HarmonyPostfix]
    static void Postfix(Player __instance, Recipe piece, bool discover, ref bool __result)
    {
        // acts only when the vanilla check said no and the call is a discovery check.
        if (__result || !discover || piece == null || piece.m_item == null) return;
        int idx = ShipBolts.IndexOf(piece.m_item.gameObject.name);
        if (idx < 0 || piece.m_resources == null) return;
        // the private known-material set is read by reflection; if it can't be read, the result
        // stays false.
        var known = HarmonyLib.Traverse.Create(__instance).Field("m_knownMaterial").GetValue<System.Collections.Generic.HashSet<string>>();
        if (known == null) return;
        // tiers above wooden use their second requirement, the metal (Iron for the iron tier), and
        // the wooden tier uses its first, the wood.
        var keyMaterial = piece.m_resources.Length > 1 && idx > 0 ? piece.m_resources[1] : piece.m_resources[0];
        // the check matches the item's shared name token, not its prefab name.
        if (keyMaterial != null && keyMaterial.m_resItem != null && known.Contains(keyMaterial.m_resItem.m_itemData.m_shared.m_name))
            __result = true;
    }
}
