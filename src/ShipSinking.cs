/*
 * Turns the destruction of an owned ship into a sinking. The WearNTear.Destroy prefix hands the
 * ship to Begin, which records it in s_sinking, sets cb_sinking on its ZDO, spills the cargo into
 * floating crates and starts the Sink coroutine. While the flag is set, ShipSinkingHold skips the
 * ship's own physics update. After eight seconds Sink removes an enemy ship's crew, moves the ship
 * into s_finishing and invokes the real Destroy by reflection; the prefix lets that call through
 * because of s_finishing. A piece that Begin declines is destroyed by the game as usual.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Selnovia;

public static class ShipSinking
{
    /// <summary>
    /// Ships whose sinking has started; a second Destroy on one of them is swallowed instead of
    /// starting another sink.
    /// </summary>
    internal static readonly HashSet<WearNTear> s_sinking = new();
    /// <summary>
    /// Ships whose real Destroy is being invoked from Sink, so the prefix lets that one call run.
    /// </summary>
    internal static readonly HashSet<WearNTear> s_finishing = new();
    /// <summary>
    /// Reflection handle to WearNTear.Destroy(HitData, bool), looked up on first use and reused by
    /// later sinks.
    /// </summary>
    private static MethodInfo s_destroy;

    /// <summary>
    /// Returns true when Destroy must be held back, because sinking starts now or already runs;
    /// returns false, letting Destroy run, for a piece without a Ship or a ship whose network view
    /// is missing, invalid or not owned here.
    /// </summary>
    internal static bool Begin(WearNTear wnt, HitData hit, bool blockDrop)
    {
        Ship ship = wnt.GetComponent<Ship>();
        if (ship == null || ship.m_nview == null || !ship.m_nview.IsValid() || !ship.m_nview.IsOwner())
        {
            return false;
        }
        if (s_sinking.Contains(wnt))
        {
            return true;
        }
        s_sinking.Add(wnt);
        // This ZDO flag is what ShipSinkingCheck reads, so the physics hold applies from here on.
        ship.m_nview.GetZDO().Set("cb_sinking", true);
        if (EnemyShips.IsEnemy(ship))
        {
            EnemyNavySpawner.Sunk(ship.m_nview.GetZDO());
        }
        // A failure while making crates is logged and the ship still goes down.
        try
        {
            Cargo(ship);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("ship sinking: cargo: " + e.Message);
        }
        ship.StartCoroutine(Sink(ship, wnt, hit, blockDrop));
        Plugin.Log.LogInfo("ship sinking: " + Utils.GetPrefabName(ship.gameObject) + " is going down" + (EnemyShips.IsEnemy(ship) ? " (enemy)" : ""));
        return true;
    }

    /// <summary>Whatever the hold had in it is shared out over two or three crates floating around the wreck: the hold's own destroyed-loot prefab,
    /// or CargoCrate when it has none. An item that does not fit its crate goes into the first one with room. An enemy ship adds one more crate with its loot.</summary>
    private static void Cargo(Ship ship)
    {
        Container hold = ship.GetComponentInChildren<Container>();
        // With neither the hold's prefab nor CargoCrate found, nothing below runs: no crates, the
        // hold is not emptied and no enemy loot is made.
        GameObject cratePf = hold != null && hold.m_destroyedLootPrefab != null ? hold.m_destroyedLootPrefab : ZNetScene.instance.GetPrefab("CargoCrate");
        if (cratePf == null)
        {
            return;
        }
        Vector3 at = ship.transform.position;
        float water = ZoneSystem.instance.m_waterLevel;
        // Places crate k of n on a ring round the hull: angle k/n of a full turn with up to 0.4
        // rad of jitter, radius 2.5 to 5 m, 0.3 m above the water, random yaw and, with a
        // Rigidbody, a push of 1.5 outward and 1.2 upward. For k = 1, n = 3 the base angle is
        // about 2.09 rad. Returns null when the prefab has no Container.
        Container NewCrate(int k, int n)
        {
            float a = k / (float)Mathf.Max(1, n) * Mathf.PI * 2f + Random.Range(-0.4f, 0.4f);
            Vector3 p = at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Random.Range(2.5f, 5f);
            p.y = water + 0.3f;
            GameObject go = Object.Instantiate(cratePf, p, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            Rigidbody b = go.GetComponent<Rigidbody>();
            if (b != null)
            {
                b.linearVelocity = (p - at).normalized * 1.5f + Vector3.up * 1.2f;
            }
            return go.GetComponent<Container>();
        }
        if (hold != null && hold.GetInventory() != null)
        {
            // A copy of the item list, taken before RemoveAll empties the hold.
            List<ItemDrop.ItemData> items = new(hold.GetInventory().GetAllItems());
            if (items.Count > 0)
            {
                // Crate count is items / 3 + 1 held to 2..3: 1 item gives 2 crates, 5 items give
                // 2, 6 or more give 3.
                int parts = Mathf.Clamp(items.Count / 3 + 1, 2, 3);
                List<Container> crates = new();
                for (int k = 0; k < parts; k++)
                {
                    Container c = NewCrate(k, parts);
                    if (c != null)
                    {
                        crates.Add(c);
                    }
                }
                // Items are dealt round robin, item i to crate i mod count, each as a clone; one
                // that does not fit is offered to every crate in order until one takes it.
                for (int i = 0; i < items.Count && crates.Count > 0; i++)
                {
                    if (!crates[i % crates.Count].GetInventory().AddItem(items[i].Clone()))
                    {
                        foreach (Container c in crates)
                        {
                            if (c.GetInventory().AddItem(items[i].Clone()))
                            {
                                break;
                            }
                        }
                    }
                }
                hold.GetInventory().RemoveAll();
            }
            // Nulled so the hold has no destroyed-loot prefab left when the ship is destroyed
            // later.
            hold.m_destroyedLootPrefab = null;
        }
        if (EnemyShips.IsEnemy(ship))
        {
            // The enemy crate takes a random slot, 0, 1 or 2, of a three-slot ring, apart from the
            // cargo crates.
            Container warded = NewCrate(Random.Range(0, 3), 3);
            if (warded != null)
            {
                EnemyLoot(warded.GetInventory(), ship);
            }
        }
    }

    /// <summary>
    /// Adds a random count from min to max inclusive, since the int Random.Range excludes its upper
    /// bound; a missing ObjectDB or unknown prefab name adds nothing.
    /// </summary>
    private static void Add(Inventory inv, string prefab, int min, int max)
    {
        GameObject p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        if (p == null)
        {
            return;
        }
        inv.AddItem(p, Random.Range(min, max + 1));
    }

    /// <summary>What sinking an enemy ship gives you: bolts of the tier for its waters, coin, amber, sometimes a pearl or a ruby, and rolls of the
    /// CB_SkyChest table when Epic Loot is installed. A ship with two or more guns a side pays more.</summary>
    private static void EnemyLoot(Inventory inv, Ship ship)
    {
        // Two or more guns a side makes the ship richer: 8..20 bolts become 15..35, 30..90 coins
        // become 60..160, amber 1..2 becomes 1..4, and two Epic Loot rolls instead of one.
        bool richer = ShipGuns.PerSide(ship) >= 2;
        Add(inv, ShipBolts.Tiers[ShipBolts.ForWaters(ship.transform.position)].Prefab, richer ? 15 : 8, richer ? 35 : 20);
        Add(inv, "Coins", richer ? 60 : 30, richer ? 160 : 90);
        Add(inv, "Amber", 1, richer ? 4 : 2);
        // Random.value lies in 0..1, so a pearl comes about half the time and a ruby about 35% of
        // the time, each rolled on its own.
        if (Random.value < 0.5f)
        {
            Add(inv, "AmberPearl", 1, 2);
        }
        if (Random.value < 0.35f)
        {
            Add(inv, "Ruby", 1, 2);
        }
        try
        {
            // Epic Loot is reached by reflection, so without its assembly the lookup yields null
            // and no rolls happen; only the exact (string, int, string, Vector3) overload is used.
            MethodInfo mi = System.Type.GetType("EpicLoot.LootRoller, EpicLoot")?.GetMethod("RollLootTable", BindingFlags.Static | BindingFlags.Public, null,
                new System.Type[] { typeof(string), typeof(int), typeof(string), typeof(Vector3) }, null);
            if (mi != null)
            {
                int rolls = richer ? 2 : 1;
                for (int i = 0; i < rolls; i++)
                {
                    object got = mi.Invoke(null, new object[] { "CB_SkyChest", 1, "CB_EnemyShip", ship.transform.position });
                    // Only a result that enumerates ItemData is added; anything else is ignored.
                    if (got is IEnumerable<ItemDrop.ItemData> drops)
                    {
                        foreach (ItemDrop.ItemData d in drops)
                        {
                            inv.AddItem(d);
                        }
                    }
                }
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("ship sinking: Epic Loot roll: " + e.Message);
        }
    }

    /// <summary>
    /// Moves the ship by hand for 8 seconds, then removes an enemy ship's crew and runs the real
    /// Destroy.
    /// </summary>
    private static IEnumerator Sink(Ship ship, WearNTear wnt, HitData hit, bool blockDrop)
    {
        Rigidbody body = ship.m_body;
        if (body != null)
        {
            // Kinematic so physics no longer pushes the hull while MovePosition and MoveRotation
            // drive it.
            body.isKinematic = true;
        }
        // The crew key is read before the ship can vanish; 0 means no crew is removed.
        int key = EnemyShips.IsEnemy(ship) ? EnemyShips.Key(ship) : 0;
        Vector3 start = ship.transform.position;
        Quaternion rot0 = ship.transform.rotation;
        float rollSign = Random.Range(-1f, 1f) < 0f ? -1f : 1f;
        float t = 0f;
        float nextFx = 0f;
        // Ends after 8 seconds or as soon as the ship object is gone.
        while (t < 8f && ship != null)
        {
            t += Time.deltaTime;
            // At 4 s (f = 0.5) pitch is SmoothStep of 0.8, about 25.1 degrees, roll SmoothStep of
            // 0.6, about 9.1 degrees, and depth 0.25 × 9 = 2.25 m; pitch is full at 5 s, roll at
            // about 6.7 s, and depth reaches 9 m at 8 s.
            float f = t / 8f;
            float pitch = Mathf.SmoothStep(0f, 28f, Mathf.Clamp01(f * 1.6f));
            float rollAngle = Mathf.SmoothStep(0f, 14f, Mathf.Clamp01(f * 1.2f)) * rollSign;
            float down = f * f * 9f;
            Vector3 pos = start + Vector3.down * down;
            Quaternion rot = rot0 * Quaternion.Euler(pitch, 0f, rollAngle);
            if (body != null)
            {
                body.MovePosition(pos);
                body.MoveRotation(rot);
            }
            else
            {
                ship.transform.position = pos;
                ship.transform.rotation = rot;
            }
            // Bubbles at most every 0.35 s at a random point up to 5 m fore or aft; a failure
            // there is ignored.
            if (Time.time > nextFx)
            {
                nextFx = Time.time + 0.35f;
                try
                {
                    ShipGuns.Bubbles(ship.transform.position + ship.transform.forward * Random.Range(-5f, 5f));
                }
                catch
                {
                }
            }
            yield return null;
        }
        // its crew goes with it
        if (key != 0)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                // Only characters whose ZDO carries this ship's crew key and that this client owns
                // are destroyed.
                if (c != null && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().GetInt(EnemyShips.ZCrew, 0) == key && c.m_nview.IsOwner())
                {
                    ZNetScene.instance.Destroy(c.gameObject);
                }
            }
        }
        if (ship == null)
        {
            yield break;
        }
        // The move to s_finishing comes before the reflective call so ShipSinkingPatch lets this
        // Destroy through.
        s_sinking.Remove(wnt);
        s_finishing.Add(wnt);
        try
        {
            s_destroy = s_destroy ?? AccessTools.Method(typeof(WearNTear), nameof(WearNTear.Destroy), new System.Type[] { typeof(HitData), typeof(bool) });
            s_destroy.Invoke(wnt, new object[] { hit, blockDrop });
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("ship sinking: " + e.Message);
            // If the real Destroy throws, the ship object is removed through ZNetScene instead.
            if (ship != null)
            {
                ZNetScene.instance.Destroy(ship.gameObject);
            }
        }
        finally
        {
            // Cleared in finally, so a later Destroy on the same piece is handled as a new one.
            s_finishing.Remove(wnt);
        }
    }
}

/// <summary>
/// Returning false skips the game's Destroy, so a ship Begin takes over stays for now, while a call
/// from Sink, a piece Begin declines, or an error in Begin falls through to the original.
/// </summary>
[HarmonyPatch(typeof(WearNTear), "Destroy", new System.Type[] { typeof(HitData), typeof(bool) })]
public static class ShipSinkingPatch
{
    [HarmonyPrefix]
    private static bool Prefix(WearNTear __instance, HitData hitData, bool blockDrop)
    {
        if (ShipSinking.s_finishing.Contains(__instance))
        {
            return true;
        }
        try
        {
            return !ShipSinking.Begin(__instance, hitData, blockDrop);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("ship sinking: " + e.Message);
            return true;
        }
    }
}

/// <summary>A ship that is going down skips its own physics update, so the sinking alone moves it.</summary>
[HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
public static class ShipSinkingHold
{
    /// <summary>
    /// First priority so this skip is decided before other prefixes on CustomFixedUpdate.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Ship __instance)
    {
        return !ShipSinkingCheck.Sinking(__instance);
    }
}

public static class ShipSinkingCheck
{
    /// <summary>
    /// True only for a ship with a valid network view whose ZDO carries cb_sinking; ShipSinkingHold
    /// and ShipUpright both read it.
    /// </summary>
    public static bool Sinking(Ship s)
    {
        return s != null && s.m_nview != null && s.m_nview.IsValid() && s.m_nview.GetZDO().GetBool("cb_sinking", false);
    }
}
