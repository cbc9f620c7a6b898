using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace Selnovia
{
    // World respawn (World Respawn/Enabled, Days). On the server, what was mined, chopped, picked or
    // looted in the wild is remembered: a rock, ore, tree, ruin, nest or pickable that is gone, a
    // pickable the game leaves picked for good, an emptied chest, a dungeon spawner whose creature was
    // killed. After Days in-game days a fresh copy is put back where it stood. Nothing inside a player
    // base (a ward, or near anything a player built) comes back, nor anything grown from a player's
    // planting. The waiting list is kept beside the world, so it survives a restart.
    public static class WorldRespawn
    {
        /// <summary>Set on what grew from a player's planting (a crop, a planted tree): it never respawns.</summary>
        public static readonly int ZPlanted = "cb_planted".GetStableHashCode();
        /// <summary>Set by a worker on what it harvests.</summary>
        public static readonly int ZWorked = "cb_worked".GetStableHashCode();

        /// <summary>How near to anything a player built counts as their base (m).</summary>
        private const float BaseRadius = 20f;

        /// <summary>Something that stood in the wild: where, and when it comes back.</summary>
        private class Spot
        {
            /// <summary>
            /// Prefab name, position and rotation are taken when the object is first seen, so the
            /// copy comes back as it was placed.
            /// </summary>
            public string Prefab;
            public Vector3 Pos;
            public Quaternion Rot;
            /// <summary>
            /// Server time in seconds.
            /// </summary>
            public double Due;
            public ZDOID Old = ZDOID.None; // the spent copy still standing: a picked pickable, an emptied chest, a spent spawner
            /// <summary>
            /// Sticky: true once any look found the ZWorked mark.
            /// </summary>
            public bool Worked;
        }

        /// <summary>
        /// Wild objects seen loaded, by id. An id whose ZDO has vanished means the object was
        /// destroyed.
        /// </summary>
        private static readonly Dictionary<ZDOID, Spot> s_seen = new Dictionary<ZDOID, Spot>();
        /// <summary>
        /// What is due to come back; the only state written to the save file.
        /// </summary>
        private static readonly List<Spot> s_waiting = new List<Spot>();
        /// <summary>
        /// Ids never looked at again: not wild, or spent and already queued or refused.
        /// </summary>
        private static readonly HashSet<ZDOID> s_skip = new HashSet<ZDOID>();
        /// <summary>
        /// 0.25 m cells where a Plant has stood. They build up across scans and are cleared only by
        /// Load.
        /// </summary>
        private static readonly HashSet<(int, int)> s_plants = new HashSet<(int, int)>();
        /// <summary>
        /// 20 m cells holding something a player built; null means rebuild on the next InBase.
        /// </summary>
        private static HashSet<(int, int)> s_built;
        /// <summary>
        /// The ZDOMan the lists belong to; a different instance means another world load.
        /// </summary>
        private static ZDOMan s_world;
        private static float s_nextScan;

        /// <summary>
        /// One file per world uid in the BepInEx config folder; "world" when no world is known.
        /// </summary>
        private static string SavePath => Path.Combine(Paths.ConfigPath,
            "selnovia_respawn_" + (ZNet.World != null ? ZNet.World.m_uid.ToString() : "world") + ".txt");

        /// <summary>
        /// 1200 s stands in as the day length when EnvMan is absent.
        /// </summary>
        private static float DayLength => EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1200f;

        /// <summary>Every frame: on the server, looks around every 2 s and brings back what is due.</summary>
        public static void Tick()
        {
            if (!Plugin.RespawnEnabled.Value || !Ready() || Time.time < s_nextScan) return;
            s_nextScan = Time.time + 2f;
            bool changed = Scan();
            double now = ZNet.instance.GetTimeSeconds();
            // Backwards, so RemoveAt does not skip the next spot.
            for (int i = s_waiting.Count - 1; i >= 0; i--)
            {
                if (s_waiting[i].Due > now) continue;
                BringBack(s_waiting[i]);
                s_waiting.RemoveAt(i);
                changed = true;
            }
            if (changed) Save();
        }

        /// <summary>The console's and the admin panel's "respawn": "status" tells what is waiting and when, "now" brings it all back.</summary>
        public static string Command(string job)
        {
            if (!Ready()) return "World respawn runs on the server.";
            // Scans first, so status includes what was just taken.
            if (Plugin.RespawnEnabled.Value && Scan()) Save();
            double now = ZNet.instance.GetTimeSeconds();
            if (job == "now")
            {
                // Buildings are looked up afresh, so a base raised since the last scan is
                // respected.
                s_built = null;
                int back = 0, kept = 0;
                foreach (Spot s in s_waiting)
                    if (BringBack(s)) back++;
                    else kept++;
                // Spots that could not come back are dropped too, not kept for a later try.
                s_waiting.Clear();
                Save();
                Plugin.Log.LogInfo("world respawn: " + back + " brought back at once");
                return back + " brought back" + (kept > 0 ? ", " + kept + " left alone (inside a base now, or no such prefab)." : ".");
            }
            if (job != "status") return "selnovia respawn [status|now]";

            var sb = new StringBuilder();
            sb.Append(Plugin.RespawnEnabled.Value
                ? "World respawn: things come back " + Plugin.RespawnDays.Value.ToString("0.#", CultureInfo.InvariantCulture) + " in-game days after they're taken."
                : "World respawn is switched off (World Respawn/Enabled); nothing new is noted.");
            if (s_waiting.Count == 0) return sb.Append("\nNothing is waiting to come back.").ToString();
            int worked = s_waiting.Count(s => s.Worked);
            sb.Append("\n" + s_waiting.Count + " waiting" + (worked > 0 ? " (" + worked + " harvested by workers)" : "") + ":");
            // Only the ten soonest are listed.
            foreach (Spot s in s_waiting.OrderBy(s => s.Due).Take(10))
                sb.Append("\n  " + s.Prefab + " at (" + s.Pos.x.ToString("0") + ", " + s.Pos.z.ToString("0") + "): " +
                          (s.Old.IsNone() ? "gone" : "spent") + ", back in " + Days(s.Due - now));
            if (s_waiting.Count > 10) sb.Append("\n  ...and " + (s_waiting.Count - 10) + " more");
            return sb.ToString();
        }

        /// <summary>One line per monster spawner within radius: nests, dungeon spawners, and destroyed ones waiting to come back.</summary>
        public static IEnumerable<string> DescribeSpawners(Vector3 at, float radius)
        {
            var lines = new List<string>();
            // Remaining times read from 0 when ZNet is absent.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
            foreach (SpawnArea area in SceneCache.All<SpawnArea>(1f))
            {
                float d = Vector3.Distance(area.transform.position, at);
                if (d > radius) continue;
                var kinds = new List<string>();
                foreach (SpawnArea.SpawnData data in area.m_prefabs)
                    if (data.m_prefab != null) kinds.Add(data.m_prefab.name);
                lines.Add(Utils.GetPrefabName(area.gameObject) + ", " + d.ToString("0") + " m: standing, spawns " +
                          (kinds.Count > 0 ? string.Join(", ", kinds) : "nothing") + " (up to " + area.m_maxNear + " near)");
            }
            foreach (CreatureSpawner spawner in SceneCache.All<CreatureSpawner>(1f))
            {
                float d = Vector3.Distance(spawner.transform.position, at);
                if (d > radius) continue;
                string what = spawner.m_creaturePrefab != null ? spawner.m_creaturePrefab.name : "nothing";
                ZDO z = spawner.m_nview != null && spawner.m_nview.IsValid() ? spawner.m_nview.GetZDO() : null;
                ZDOID spawned = z != null ? z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned) : ZDOID.None;
                Spot waiting = z != null ? s_waiting.Find(s => s.Old.Equals(z.m_uid)) : null;
                string state = spawned.IsNone() ? "ready, spawns " + what + " when someone comes near"
                    : ZDOMan.instance.GetZDO(spawned) != null ? what + " alive"
                    : waiting != null ? what + " killed, back in " + Days(waiting.Due - now)
                    : spawner.m_respawnTimeMinuts > 0f ? what + " killed, the spawner brings it back itself"
                    : what + " killed";
                lines.Add(Utils.GetPrefabName(spawner.gameObject) + ", " + d.ToString("0") + " m: " + state);
            }
            foreach (Spot s in s_waiting)
            {
                float d = Vector3.Distance(s.Pos, at);
                // Only destroyed spawners are listed here; spent ones still stand and were listed
                // above.
                if (!s.Old.IsNone() || d > radius || ZNetScene.instance == null) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(s.Prefab);
                if (prefab == null || (prefab.GetComponent<SpawnArea>() == null && prefab.GetComponent<CreatureSpawner>() == null)) continue;
                lines.Add(s.Prefab + ", " + d.ToString("0") + " m: destroyed, back in " + Days(s.Due - now));
            }
            if (lines.Count == 0) lines.Add("No monster spawners within " + radius.ToString("0") + " m.");
            return lines;
        }

        /// <summary>On the server with a world loaded; a new world (or a restart) reads its waiting list.</summary>
        private static bool Ready()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null) return false;
            // A new ZDOMan instance means a new world or a restart, so the list is reloaded.
            if (ZDOMan.instance != s_world) Load();
            return true;
        }

        /// <summary>Notes what is newly seen, gone or spent around the players; true when the waiting list changed.</summary>
        private static bool Scan()
        {
            s_built = null; // what players built is looked up afresh each time
            foreach (Plant plant in SceneCache.All<Plant>(1f)) s_plants.Add(Cell(plant.transform.position, 4f));
            bool changed = false;
            // Iterates a copy, since entries are removed inside the loop. A vanished ZDO queues
            // its spot with no spent copy.
            foreach (KeyValuePair<ZDOID, Spot> seen in s_seen.ToList())
            {
                if (ZDOMan.instance.GetZDO(seen.Key) != null) continue;
                s_seen.Remove(seen.Key);
                // The spot leaves s_seen even when Wait refuses it, so something destroyed inside
                // a base is forgotten.
                changed |= Wait(seen.Value, ZDOID.None);
            }
            changed |= Look<MineRock>(null, null);
            changed |= Look<MineRock5>(null, null);
            changed |= Look<TreeBase>(null, null);
            changed |= Look<Destructible>(null, null);
            changed |= Look<WearNTear>(null, null);
            // A pickable counts as spent only when it cannot be picked and has no regrow timer of
            // its own.
            changed |= Look<Pickable>(null, (p, z) => !p.CanBePicked() && p.m_respawnTimeMinutes <= 0f);
            // Only containers with default drops are followed, and they count as spent once empty.
            changed |= Look<Container>(c => c.m_defaultItems != null && c.m_defaultItems.m_drops.Count > 0,
                (c, z) => c.GetInventory() != null && c.GetInventory().GetAllItems().Count == 0);
            changed |= Look<CreatureSpawner>(null, (s, z) =>
            {
                if (s.m_respawnTimeMinuts > 0f) return false; // brings its creature back itself
                ZDOID spawned = z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
                return !spawned.IsNone() && ZDOMan.instance.GetZDO(spawned) == null;
            });
            return changed;
        }

        /// <summary>The loaded objects of one kind: wild ones are remembered, spent ones wait to come back.</summary>
        private static bool Look<T>(Func<T, bool> keep, Func<T, ZDO, bool> spent) where T : Component
        {
            bool changed = false;
            foreach (T c in SceneCache.All<T>(1f))
            {
                ZNetView nv = c.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                ZDO zdo = nv.GetZDO();
                ZDOID id = zdo.m_uid;
                if (s_skip.Contains(id)) continue;
                if (!s_seen.TryGetValue(id, out Spot spot))
                {
                    // The wild check is made once per id; a refused one stays skipped until Load.
                    if ((keep != null && !keep(c)) || !Wild(c.gameObject, nv))
                    {
                        s_skip.Add(id);
                        continue;
                    }
                    spot = new Spot { Prefab = Utils.GetPrefabName(c.gameObject), Pos = c.transform.position, Rot = c.transform.rotation };
                    s_seen[id] = spot;
                }
                spot.Worked |= zdo.GetBool(ZWorked, false);
                if (spent == null || !spent(c, zdo)) continue;
                // A spent object goes into s_skip so its still-standing copy is not queued twice.
                // It stays skipped even when Wait refuses it.
                s_seen.Remove(id);
                s_skip.Add(id);
                changed |= Wait(spot, id);
            }
            return changed;
        }

        /// <summary>Something of the world itself: not built by a player, not grown from a planting (marked ZPlanted when it is).</summary>
        private static bool Wild(GameObject go, ZNetView nv)
        {
            ZDO zdo = nv.GetZDO();
            // A creator id marks something a player built.
            if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L || zdo.GetBool(ZPlanted, false)) return false;
            string name = go.name.ToLowerInvariant();
            // Plain substring test on the lower-cased object name.
            if (name.Contains("stub") || name.Contains("frac")) return false; // what's left of a felled tree or a broken rock
            if (!s_plants.Contains(Cell(go.transform.position, 4f))) return true;
            // Ownership is claimed before the ZPlanted mark is written. The mark then refuses the
            // object on later checks even without its plant cell.
            if (!nv.IsOwner()) nv.ClaimOwnership();
            zdo.Set(ZPlanted, true);
            return false;
        }

        /// <summary>Puts a spot on the waiting list, unless it lies in a base; true when it was added.</summary>
        private static bool Wait(Spot spot, ZDOID old)
        {
            if (InBase(spot.Pos)) return false;
            spot.Old = old;
            // Due is now + Days × day length; 3 days at 1200 s is 3600 s from now.
            spot.Due = ZNet.instance.GetTimeSeconds() + Plugin.RespawnDays.Value * DayLength;
            s_waiting.Add(spot);
            return true;
        }

        /// <summary>A fresh copy where the spot stood, the spent one taken away; false when a base stands there now.</summary>
        private static bool BringBack(Spot spot)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(spot.Prefab);
            if (prefab == null || InBase(spot.Pos)) return false;
            // The spent copy may already be gone; then there is nothing to remove.
            ZDO old = spot.Old.IsNone() ? null : ZDOMan.instance.GetZDO(spot.Old);
            if (old != null)
            {
                // Ownership is taken before the spent copy is destroyed.
                old.SetOwner(ZDOMan.GetSessionID());
                GameObject standing = ZNetScene.instance.FindInstance(old);
                // A loaded copy is destroyed through the scene; otherwise its ZDO is removed
                // directly.
                if (standing != null) ZNetScene.instance.Destroy(standing);
                else ZDOMan.instance.DestroyZDO(old);
            }
            // The spent id no longer needs skipping; removing ZDOID.None is harmless.
            s_skip.Remove(spot.Old);
            UnityEngine.Object.Instantiate(prefab, spot.Pos, spot.Rot);
            return true;
        }

        /// <summary>Inside a ward, or within BaseRadius of anything a player built, loaded or not.</summary>
        private static bool InBase(Vector3 pos)
        {
            if (Protection.WardsAt(pos).Any()) return true;
            // Built once per scan or "now" command from every ZDO, loaded or not.
            if (s_built == null)
            {
                s_built = new HashSet<(int, int)>();
                foreach (ZDO z in ZDOMan.instance.m_objectsByID.Values)
                    if (z != null && z.GetLong(ZDOVars.s_creator, 0L) != 0L) s_built.Add(Cell(z.GetPosition(), 1f / BaseRadius));
            }
            (int x, int z) c = Cell(pos, 1f / BaseRadius);
            // The spot's 20 m cell and its eight neighbours, about 30 m either side of the cell's
            // centre along each axis.
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    if (s_built.Contains((c.x + dx, c.z + dz))) return true;
            return false;
        }

        /// <summary>
        /// perMetre is cells per metre: 4 gives 0.25 m cells, 1/20 gives 20 m cells. (10.3, 5.1)
        /// maps to (41, 20) and (1, 0).
        /// </summary>
        private static (int, int) Cell(Vector3 p, float perMetre) => (Mathf.RoundToInt(p.x * perMetre), Mathf.RoundToInt(p.z * perMetre));

        /// <summary>
        /// Overdue times show as 0; 2400 s at 1200 s per day gives "2.0 days".
        /// </summary>
        private static string Days(double seconds) => Math.Max(0d, seconds / DayLength).ToString("0.0", CultureInfo.InvariantCulture) + " days";

        private static void Load()
        {
            // s_world is set first, so a failed read is not retried by Ready every tick.
            s_world = ZDOMan.instance;
            s_seen.Clear();
            s_waiting.Clear();
            s_skip.Clear();
            s_plants.Clear();
            s_built = null;
            try
            {
                if (File.Exists(SavePath))
                    foreach (string line in File.ReadAllLines(SavePath))
                    {
                        string[] fields = line.Split(';');
                        // Lines with fewer than twelve fields are skipped. A bad number throws,
                        // which ends the read but keeps the lines already read.
                        if (fields.Length < 12) continue;
                        s_waiting.Add(new Spot
                        {
                            Prefab = fields[0],
                            Pos = new Vector3(F(fields[1]), F(fields[2]), F(fields[3])),
                            Rot = new Quaternion(F(fields[4]), F(fields[5]), F(fields[6]), F(fields[7])),
                            Due = double.Parse(fields[8], CultureInfo.InvariantCulture),
                            Old = new ZDOID(long.Parse(fields[9], CultureInfo.InvariantCulture), uint.Parse(fields[10], CultureInfo.InvariantCulture)),
                            Worked = fields[11] == "1"
                        });
                    }
            }
            catch (Exception e) { Plugin.Log.LogWarning("world respawn: " + e.Message); }
            // Spent copies from the file are skipped, so they are not queued a second time.
            foreach (Spot s in s_waiting)
                if (!s.Old.IsNone()) s_skip.Add(s.Old);
            Plugin.Log.LogInfo("world respawn: " + s_waiting.Count + " waiting to come back");
        }

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// "R" round-trips the float, so positions and rotations reload exactly.
        /// </summary>
        private static string N(float v) => v.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// Rewrites the whole file; the field order must match Load.
        /// </summary>
        private static void Save()
        {
            var sb = new StringBuilder();
            foreach (Spot s in s_waiting)
                sb.Append(string.Join(";", s.Prefab, N(s.Pos.x), N(s.Pos.y), N(s.Pos.z), N(s.Rot.x), N(s.Rot.y), N(s.Rot.z), N(s.Rot.w),
                    s.Due.ToString("R", CultureInfo.InvariantCulture), s.Old.UserID.ToString(CultureInfo.InvariantCulture),
                    s.Old.ID.ToString(CultureInfo.InvariantCulture), s.Worked ? "1" : "0")).Append('\n');
            // A failed write is only logged; the list stays in memory.
            try { File.WriteAllText(SavePath, sb.ToString()); }
            catch (Exception e) { Plugin.Log.LogWarning("world respawn save: " + e.Message); }
        }
    }
}
