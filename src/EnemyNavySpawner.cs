using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Selnovia;

// Wild enemy ships for the local player at sea. Every five seconds while sailing, the nine 600 m cells around the player are checked
// for patrols: a cell may hold one patrol ship at a fixed anchor rolled from the world seed. Separately, while over deep water, a wait
// of a few minutes counts down; when it runs out, and not too many enemy ships are already near, a hunter is put out 420-520 m away and
// moved toward the player until it loads in. Time ashore pauses the wait, and a long stay ashore cancels it.
[HarmonyPatch(typeof(Player), "Update")]
public static class EnemyNavySpawner
{
    public const string ZCell = "cb_navy_cell";   // the patrol cell key, set on every patrol ship's record

    /// <summary>
    /// -1 means unset. For s_next that is no wait running, for s_ashore not ashore, and for s_far
    /// not yet worked out.
    /// </summary>
    private static float s_check, s_next = -1, s_ashore = -1, s_far = -1;
    private const float Cell = 600f;
    private static readonly Dictionary<long, float> s_cellWait = new Dictionary<long, float>();   // cell -> earliest time to look again
    private static readonly List<ZDO> s_cellTmp = new List<ZDO>();
    private static readonly List<ZDO> s_hunters = new List<ZDO>(); // ship records heading for the player

    // How far out ships may appear: one zone inside the synced simulation distance, but never closer than 200 m nor farther than 450 m.
    // Worked out once.
    internal static float SpawnFar()
    {
        if (s_far > 0) return s_far;
        int sim = 4;
        // Falls back to 4 zones if the synced distance cannot be read.
        try { sim = ZNet.instance.GetSyncedSimulationDistance().TotalSimulationDistance; } catch { }
        // 4 zones gives 192 m, raised to 200; 8 zones gives 448 m; 10 zones gives 576 m, capped at
        // 450.
        s_far = Mathf.Clamp((sim - 1) * 64f, 200f, 450f);
        Plugin.Log.LogInfo($"navy: far range {sim} zones, ships appear up to {s_far:0} m away");
        return s_far;
    }

    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer || Time.time < s_check) return;
        // Tick runs every 5 s. The "+= 5f" pauses in Tick assume exactly this period.
        s_check = Time.time + 5f;
        // A failing tick is logged so it cannot throw out of Player.Update.
        try { Tick(__instance); } catch (Exception e) { Plugin.Log.LogWarning("navy: spawner: " + e.Message); }
    }

    // minutes to the next wild ship, re-read each time so a settings change lands on the next wait; sometimes a whole quiet spell is added
    private static float Interval()
    {
        float lo = Plugin.NavyMinMinutes != null ? Plugin.NavyMinMinutes.Value : 6f, hi = Plugin.NavyMaxMinutes != null ? Plugin.NavyMaxMinutes.Value : 10f;
        // Min and Max let swapped settings still give a valid range.
        float minutes = UnityEngine.Random.Range(Mathf.Min(lo, hi), Mathf.Max(lo, hi));
        bool quiet = UnityEngine.Random.value < (Plugin.NavyQuietChance != null ? Plugin.NavyQuietChance.Value : 0.25f);
        if (quiet) minutes += UnityEngine.Random.Range(5f, 15f);
        Plugin.Log.LogInfo($"navy: next ship in about {minutes:0} min{(quiet ? " (a quiet spell)" : "")}");
        // Returned in seconds, since it is added to Time.time.
        return minutes * 60f;
    }

    private static void Tick(Player p)
    {
        if (Plugin.NavyEnabled == null || !Plugin.NavyEnabled.Value || ZNetScene.instance == null || WorldGenerator.instance == null || p.IsDead()) return;
        var pos = p.transform.position;
        bool sailing = p.InNumShipVolumes > 0 || p.IsAttachedToShip();
        float water = ZoneSystem.instance.m_waterLevel;
        // "deep enough to matter": the player is over ocean, or the ground is a good way below the surface level
        bool deep = WorldGenerator.instance.GetBiome(pos) == Heightmap.Biome.Ocean || water - WorldGenerator.instance.GetHeight(pos.x, pos.z) > 6f;

        if (!sailing)   // ashore a while, the sea forgets about the call and a fresh one is due on the way out
        {
            // Time ashore is measured from the first tick spent off the ship.
            if (s_next >= 0f && s_ashore < 0f) s_ashore = Time.time;
            // After 120 s ashore the wait is dropped, and the next deep-water sailing starts a new
            // one.
            if (s_next >= 0f && Time.time - s_ashore > 120f) { Plugin.Log.LogInfo("navy: ashore a while, the sea goes quiet"); s_next = -1f; }
            if (s_next >= 0f) s_next += 5f;     // the wait only counts at sea
            return;
        }
        // Boarding again resets the ashore timer, so a short landing never adds up toward the 120
        // s.
        s_ashore = -1f;
        // Patrols and hunters are handled whenever sailing, deep water or not.
        Patrols(p);
        MoveHunters(p);
        if (s_next < 0f) // sailing with no wait running: the first wait starts once there is deep water under the ship
        {
            if (deep) s_next = Time.time + Interval();
            return;
        }
        if (!deep) { s_next += 5f; return; }            // the wait only counts over deep water
        if (Time.time < s_next) return;
        // MoveHunters has just dropped the hunters that loaded in, so a loaded hunter is counted
        // once, as a Ship.
        int nearby = s_hunters.Count;                   // a hunter already out counts against the on-the-water cap
        foreach (var sp in UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None))
            if (EnemyShips.IsEnemy(sp) && Vector3.Distance(sp.transform.position, pos) < 900f) nearby++;
        // At the cap, a fresh full wait starts instead of a retry.
        if (nearby >= (Plugin.NavyMaxNearby != null ? Plugin.NavyMaxNearby.Value : 2)) { s_next = Time.time + Interval(); return; }
        // A hunter was put out, so the next wait begins.
        if (HunterFar(p) != null) { s_next = Time.time + Interval(); return; }
        // No deep spot was found on any bearing.
        s_next = Time.time + 20f;                       // retry shortly
    }

    /// <summary>
    /// x fills the high 32 bits and z the low 32. The uint cast stops a negative z from
    /// sign-extending over x, so (1,-1) gives 0x00000001FFFFFFFF.
    /// </summary>
    private static long CellKey(int x, int z) => ((long)x << 32) ^ (uint)z;

    // the patrol square's anchor: its chance to hold a patrol and its spot are rolled from the world seed and the cell, so the same
    // squares carry patrols at the same points for a world's whole run; false when the square is empty or no deep enough spot was found
    private static bool CellAnchor(int x, int z, out Vector3 anchor)
    {
        anchor = Vector3.zero;
        float chance = Plugin.NavyPatrolChance != null ? Plugin.NavyPatrolChance.Value : 0.3f;
        if (chance <= 0f) return false;
        // The same seed and cell always give the same sequence, so the chance roll and the spot
        // repeat. The int products wrap rather than throw.
        var r = new System.Random(WorldGenerator.instance.GetSeed() ^ (x * 73856093) ^ (z * 19349663) ^ 99282957);
        if (r.NextDouble() >= chance) return false;
        float water = ZoneSystem.instance.m_waterLevel;
        for (int t = 0; t < 10; t++)
        {
            // The spot stays within the middle 70% of the cell, 90 m to 510 m from its corner on
            // each axis.
            float wx = (x + 0.15f + (float)r.NextDouble() * 0.7f) * Cell, wz = (z + 0.15f + (float)r.NextDouble() * 0.7f) * Cell;
            // A spot needs 15 m of water. After ten shallow tries the cell counts as empty.
            if (water - WorldGenerator.instance.GetHeight(wx, wz) < 15f) continue;  // spot too shallow, try another
            anchor = new Vector3(wx, water + 0.5f, wz);
            return true;
        }
        return false;
    }

    // each of the nine cells around the player whose anchor lies beyond the spawn far range but within 650 m gets a patrol ship at the
    // anchor, side-on to the player, unless it already has one; empty cells are looked at again after a while
    private static void Patrols(Player p)
    {
        var pos = p.transform.position;
        int cx = Mathf.FloorToInt(pos.x / Cell), cz = Mathf.FloorToInt(pos.z / Cell);
        for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
        {
            int x = cx + dx, z = cz + dz;
            long key = CellKey(x, z);
            // A cell inside its wait is skipped entirely.
            if (s_cellWait.TryGetValue(key, out var wait) && Time.time < wait) continue;

            // Empty cells are rechecked after 10 minutes, so a changed patrol chance applies then.
            if (!CellAnchor(x, z, out var anchor)) { s_cellWait[key] = Time.time + 600f; continue; } // empty: revisit occasionally

            float dist = new Vector2(anchor.x - pos.x, anchor.z - pos.z).magnitude;
            // A ship is placed only when the anchor lies between SpawnFar()+20 m and 650 m.
            // Outside that band the cell is checked again next tick without a wait.
            if (dist > 650f || dist < SpawnFar() + 20f) continue;
            // A cell whose ship exists is rechecked every 30 s.
            if (CellShipExists(key)) { s_cellWait[key] = Time.time + 30f; continue; }

            var away = pos - anchor; away.y = 0f;
            ZDO zdo = EnemyShips.SpawnRecord(UnityEngine.Random.value < 0.6f ? "Karve" : "VikingShip",
                anchor, Quaternion.LookRotation(Vector3.Cross(Vector3.up, away.normalized)), true);
            if (zdo != null)
            {
                zdo.Set(ZCell, key);
                Plugin.Log.LogInfo($"navy: a patrol ship is out in the square {x},{z} ({dist:0} m away)");
            }
            // The 60 s wait is set even when the spawn failed.
            s_cellWait[key] = Time.time + 60f;
        }
    }

    private static bool CellShipExists(long key)        // any non-sinking patrol ship of that square right now
    {
        foreach (string pf in new[] { "Karve", "VikingShip" })
        {
            s_cellTmp.Clear();
            // The iterative call adds to the list and returns true once every record is read. The
            // 10000 cap ends the loop if it never does.
            for (int g = 0, it = 0; it < 10000 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(pf, s_cellTmp, ref g); it++) { }
            foreach (var z in s_cellTmp)
                if (z != null && z.IsValid() && z.GetBool("cb_enemy_ship") && !z.GetBool("cb_sinking") && z.GetLong(ZCell, 0L) == key) return true;
        }
        return false;
    }

    // a sunk patrol ship leaves its square empty for the patrol respawn wait
    internal static void Sunk(ZDO z)
    {
        // Ships without a cell key, such as hunters, read 0 and are ignored.
        long key = z != null ? z.GetLong(ZCell, 0L) : 0L;
        if (key == 0L) return;
        // This overwrites the cell's wait, so Patrols leaves the square alone until it runs out.
        s_cellWait[key] = Time.time + (Plugin.NavyPatrolRespawnMinutes != null ? Plugin.NavyPatrolRespawnMinutes.Value : 30f) * 60f;
        Plugin.Log.LogInfo($"navy: patrol ship sunk, its square is clear for {(Plugin.NavyPatrolRespawnMinutes != null ? Plugin.NavyPatrolRespawnMinutes.Value : 30f):0} min");
    }

    // a hunter: a ship record put out 420-520 m away on deep water, facing the player, which MoveHunters then brings in
    private static ZDO HunterFar(Player p)
    {
        float water = ZoneSystem.instance.m_waterLevel;
        var pos = p.transform.position;
        for (int t = 0; t < 36; t++)
        {
            Vector3 brg = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            var apos = pos + brg * UnityEngine.Random.Range(420f, 520f);
            // A hunter needs at least 12 m of water under its spot.
            if (WorldGenerator.instance.GetHeight(apos.x, apos.z) > water - 12f) continue;
            apos.y = water + 0.5f;
            var z = EnemyShips.SpawnRecord(UnityEngine.Random.value < 0.6f ? "Karve" : "VikingShip", apos, Quaternion.LookRotation(-brg), true);
            if (z != null) s_hunters.Add(z);
            // The first deep spot ends the search even if the spawn gives null.
            return z;
        }
        return null;
    }

    // hunters not yet loaded are moved 30 m at a time toward the player by their owner, turning aside around shallows; ones that
    // load in, vanish or end up more than 1500 m away are dropped from the list
    private static void MoveHunters(Player p)
    {
        float water = ZoneSystem.instance.m_waterLevel;
        for (int i = s_hunters.Count - 1; i >= 0; i--)
        {
            var z = s_hunters[i];
            // The list runs backwards so RemoveAt skips nothing. A hunter with a live instance is
            // left to its own physics.
            if (z == null || !z.IsValid() || ZNetScene.instance.FindInstance(z) != null) { s_hunters.RemoveAt(i); continue; }
            // Only the owner may move the record.
            if (!z.IsOwner()) continue;
            var at = z.GetPosition();
            var to = p.transform.position - at; to.y = 0f;
            if (to.magnitude > 1500f) { s_hunters.RemoveAt(i); continue; }
            var fwd = to.normalized;
            // The ship tries straight ahead first, then 35° and 70° to either side. If all five
            // are shallow it stays put this tick.
            foreach (float a in new[] { 0f, 35f, -35f, 70f, -70f })
            {
                var dir = Quaternion.Euler(0f, a, 0f) * fwd;
                var next = at + dir * 30f;
                // Each 30 m step needs 4 m of water.
                if (water - WorldGenerator.instance.GetHeight(next.x, next.z) < 4f) continue;
                next.y = water + 0.5f;
                z.SetPosition(next);
                z.SetRotation(Quaternion.LookRotation(dir));
                break;
            }
        }
    }

    internal static Ship SpawnNear(Player p, string prefab)
    {
        float water = ZoneSystem.instance.m_waterLevel;
        var pos = p.transform.position;
        for (int t = 0; t < 36; t++)
        {
            Vector3 brg = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            // With SpawnFar 450 the distance is 240-450 m; with SpawnFar 200 it is 160-200 m.
            var apos = pos + brg * UnityEngine.Random.Range(Mathf.Min(240f, SpawnFar() - 40f), SpawnFar());   // out to the spawn far range
            if (WorldGenerator.instance.GetHeight(apos.x, apos.z) > water - 12f) continue;                      // too shallow, try another bearing
            apos.y = water + 0.5f;
            // A null prefab picks a Karve 60% of the time, otherwise a VikingShip.
            return EnemyShips.Spawn(prefab ?? (UnityEngine.Random.value < 0.6f ? "Karve" : "VikingShip"), apos,
                                    Quaternion.LookRotation(Vector3.Cross(Vector3.up, brg)), true);
        }
        return null;
    }

    internal static string Status()
    {
        if (Plugin.NavyEnabled != null && !Plugin.NavyEnabled.Value) return "Sea spawns are off (Navy -> Enabled).";
        if (s_next < 0f) return "No wait running: set sail on deep water to start one.";
        float left = s_next - Time.time;
        // The wait has run out but the check only happens over deep water.
        return left <= 0f ? "A wild ship is due as soon as you're on deep water." : $"Next wild ship in about {left / 60f:0.0} min (shallows and time ashore pause it).";
    }
}
