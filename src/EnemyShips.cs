/*
 * Marks, spawns and removes hostile ships, keeping their flags in each ship's ZDO so the state
 * travels with the networked object. SpawnRecord creates only a ZDO that becomes a ship when
 * someone comes near, while Spawn instantiates a ship at once and adds the EnemyShip and
 * EnemyShipGhost components. Both write the enemy flag, an optional wild flag and the launch
 * point, and register the ZDO with EnemyShipKeepOwner. Command is the admin console entry that
 * dispatches to these and to EnemyNavySpawner.
 */
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    public static class EnemyShips
    {
        // Marks a ship we spawned for war.
        public const string Flag = "cb_enemy_ship";
        // Marks an enemy ship as a wild one
        public const string Wild = "cb_enemy_wild";

        /// <summary>
        /// Builds a numbered ZDO key, one per crew index.
        /// </summary>
        internal static string CrewIdKey(int i) { return "cb_crew_id" + i; }
        /// <summary>
        /// Hashed once; a crew member's ZCrew holds its ship's Key, which is how clear finds the
        /// crew of each ship.
        /// </summary>
        internal static readonly int ZCrew = "cb_crew".GetStableHashCode();
        internal static readonly int ZSpot = "cb_crew_spot".GetStableHashCode();
        internal static readonly int ZCrewCount = "cb_crew_n".GetStableHashCode();
        // where the ship was launched
        internal static readonly int ZHome = "cb_enemy_home".GetStableHashCode();

        /// <summary>
        /// False for a null ship, a missing or invalid view, or a ZDO without the flag.
        /// </summary>
        internal static bool IsEnemy(Ship s)
        {
            return s != null && s.m_nview != null && s.m_nview.IsValid() &&
                   s.m_nview.GetZDO().GetBool(Flag, false);
        }

        /// <summary>
        /// Hash of the ship's ZDO uid, the value stored in ZCrew on its crew.
        /// </summary>
        internal static int Key(Ship s) { return s.m_nview.GetZDO().m_uid.GetHashCode(); }

        // on a ship, holding on to one, or swimming
        internal static bool AtSea(Character c)
        {
            // True for anyone inside at least one ship volume, attached to a ship, or swimming.
            return c != null && (c.InNumShipVolumes > 0 || c.IsAttachedToShip() || c.IsSwimming());
        }

        // mark the ship as distant, so it stays simulated far from players
        internal static void MakeDistant(Ship s)
        {
            if (s == null || s.m_nview == null) return;
            s.m_nview.m_distant = true;
            ZDO z = s.m_nview.GetZDO();
            // Only the ZDO's owner writes the distant flag, and only when it is not already set.
            if (z != null && z.IsOwner() && !z.Distant) z.SetDistant(true);
        }

        // Banner schemes for enemy ships; each ship picks one by its id.
        private static readonly string[] Schemes =
        {
            "0,0,0,0,30,1,0,0,1,0,0,1,6,0,1,2",
            "0,11,0,0,30,0,0,0,12,4,0,4,13,0,1,4",
            "0,2,0,0,30,1,0,0,1,8,2,1,5,0,1,3"
        };
        /// <summary>
        /// Display names, matched to Schemes by index.
        /// </summary>
        internal static readonly string[] SchemeNames = { "Black Sails", "Ghost Ship", "Blood Pirates" };
        /// <summary>
        /// Casting the hash to uint before the modulo keeps the index in range for negative hashes:
        /// -7 becomes 4294967289, and 4294967289 % 3 = 0, where a signed -7 % 3 would give -1.
        /// </summary>
        internal static int Scheme(Ship s) { return (int)((uint)s.m_nview.GetZDO().m_uid.GetHashCode() % (uint)Schemes.Length); }
        internal static string Banner(Ship s) { return Schemes[Scheme(s)]; }

        // add an enemy ship to the world as a record only; it loads in when
        // someone comes near
        internal static ZDO SpawnRecord(string prefab, Vector3 at, Quaternion rot, bool wild)
        {
            GameObject pf = ZNetScene.instance.GetPrefab(prefab);
            ZNetView znv = pf != null ? pf.GetComponent<ZNetView>() : null;
            // Returns null when the prefab is unknown or has no ZNetView.
            if (znv == null) return null;
            int id = prefab.GetStableHashCode();
            ZDO z = ZDOMan.instance.CreateNewZDO(at, id);
            // Persistence and type are copied from the prefab's ZNetView, and the record is set
            // distant from the start.
            z.Persistent = znv.m_persistent;
            z.Type = znv.m_type;
            z.Distant = true;
            z.SetPrefab(id);
            z.SetRotation(rot);
            z.Set(Flag, true);
            if (wild) z.Set(Wild, true);
            z.Set(ZHome, at);
            EnemyShipKeepOwner.Track(z);
            Plugin.Log.LogInfo("navy: " + (wild ? "wild" : "enemy") + " " + prefab + " placed at " + at +
                " (loads in when someone comes near)");
            return z;
        }

        internal static Ship Spawn(string prefab, Vector3 at, Quaternion rot, bool wild)
        {
            GameObject pf = ZNetScene.instance.GetPrefab(prefab);
            if (pf == null) return null;
            // Instantiating the networked prefab gives the ship a ZDO, which the flags are then
            // written to.
            GameObject ship = Object.Instantiate(pf, at, rot);
            Ship s = ship.GetComponent<Ship>();
            ZDO z = s.m_nview.GetZDO();
            z.Set(Flag, true);
            if (wild) z.Set(Wild, true);
            z.Set(ZHome, at);
            MakeDistant(s);
            // Components are added only if missing, so a prefab that already carries them does not
            // get a second copy.
            if (ship.GetComponent<EnemyShip>() == null) ship.AddComponent<EnemyShip>();
            if (ship.GetComponent<EnemyShipGhost>() == null) ship.AddComponent<EnemyShipGhost>();
            ship.GetComponent<EnemyShip>().CrewDue = Time.time + 1.5f;
            EnemyShipKeepOwner.Track(z);
            Plugin.Log.LogInfo("navy: " + (wild ? "wild" : "enemy") + " " + prefab + " spawned at " + at);
            return s;
        }

        // selnovia navy karve | longship | wild [karve|longship] | timer | clear
        // Spawns, lists or removes enemy ships for testing. Admins only.
        public static string Command(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "No player.";
            if (!SkyIsland.IsAdminHere()) return "Admins only.";
            string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            if (sub == "clear")
            {
                int n = 0;
                foreach (Ship s in Object.FindObjectsByType<Ship>(FindObjectsSortMode.None))
                {
                    if (!IsEnemy(s)) continue;
                    // its crew first, or they are left behind
                    int key = Key(s);
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        if (c != null && c.m_nview != null && c.m_nview.IsValid() &&
                            c.m_nview.GetZDO().GetInt(ZCrew, 0) == key)
                        { c.m_nview.ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject); }
                    }
                    s.m_nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(s.gameObject);
                    n++;
                }
                return "Removed " + n + " enemy ship(s).";
            }
            if (sub == "wild")
            {
                // selnovia navy wild [karve|longship]
                string want = args.Length > 2 ? args[2].ToLowerInvariant() : "";
                // With no type given, or an unknown one, a null prefab is passed to SpawnNear.
                string prefab = want == "longship" ? "VikingShip" : (want == "karve" ? "Karve" : null);
                Ship w = EnemyNavySpawner.SpawnNear(p, prefab);
                if (w == null) return "No deep open water 260-360 m around you: sail further out and try again.";
                return "A wild " + (Utils.GetPrefabName(w.gameObject) == "Karve" ? "Karve" : "Longship") +
                    " appeared about " + Vector3.Distance(w.transform.position, p.transform.position).ToString("0") +
                    " m away; it patrols until it finds a ship or swimmer.";
            }
            if (sub == "timer")
            {
                return EnemyNavySpawner.Status();
            }
            // Only karve and longship spawn directly; any other word returns the usage line.
            string prefabName = sub == "longship" ? "VikingShip" : (sub == "karve" ? "Karve" : null);
            if (prefabName == null) return "selnovia navy karve | longship | wild [karve|longship] | timer | clear";
            if (ZNetScene.instance.GetPrefab(prefabName) == null) return "No " + prefabName + " prefab.";

            // 70 m ahead along the player's heading, dead level with the sea
            Vector3 fw = p.transform.forward; fw.y = 0; fw.Normalize();
            Vector3 at = p.transform.position + fw * 70f;
            float level = ZoneSystem.instance.m_waterLevel;
            // Refused unless the seabed 70 m ahead lies at least 2 m below the water level; the
            // ship is then set 0.5 m above the surface and turned to face back toward the player.
            if (WorldGenerator.instance.GetHeight(at.x, at.z) > level - 2f)
                return "Face open water (70 m ahead must be sea).";
            at.y = level + 0.5f;
            Spawn(prefabName, at, Quaternion.LookRotation(-fw), false);
            return "An enemy " + (prefabName == "Karve" ? "Karve" : "Longship") + " with a skeleton crew is coming for you.";
        }
    }
}
