/*
 * Builds the gate network that joins sky-island archipelagos, and runs the per-frame driver for
 * the whole sky-island system. PlanGates links each cluster to the nearest cluster already placed,
 * working outward from the spawn, so the links form a tree rooted at -1, the spawn islands.
 * IslandGate puts one gate per link on a cluster's main island. GateUse builds the far side on
 * demand through Ready, sets the player beside the matching return gate and starts WatchArrival to
 * catch a fall through an island with no usable surface. Tick runs grass, leash, monsters, sync
 * and admin work on separate timers, and builds the spawn islands once the local player is near
 * the start location; NewWorldCheck clears the shared static state when the scene instance
 * changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Selnovia
{
    public static partial class SkyIsland
    {
        /// <summary>
        /// Places one chest, or two when Size is at least 100, at spots drawn from a generator
        /// seeded by the island seed and s_seedShift, so the same pair yields the same spots. A
        /// global key per chest stops the same chest from spawning twice in a world.
        /// </summary>
        private static void Chests(SkyIsland.Island isl)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || ZNetScene.instance == null) return;
            // Spawn islands always get ChestPrefab; cluster islands pick by Far: below 0.35
            // ChestPrefab, below 0.7 the Mid chest, otherwise the Far chest, so Far 0.5 gives
            // "CB_SkyChest_Mid". A missing tier prefab falls back to ChestPrefab.
            string prefabName = isl.ClusterIndex < 0 ? ChestPrefab : (SkyIsland.Far(isl) < 0.35f ? ChestPrefab : (SkyIsland.Far(isl) < 0.7f ? "CB_SkyChest_Mid" : "CB_SkyChest_Far"));
            GameObject chest = ZNetScene.instance.GetPrefab(prefabName) ?? ZNetScene.instance.GetPrefab(ChestPrefab);
            if (chest == null) return;
            int chestCount = isl.Size >= 100f ? 2 : 1;
            // One generator serves every chest and try in order, so the second chest's draws
            // continue the first chest's sequence.
            System.Random random = new System.Random(isl.Seed * 9001 + s_seedShift);
            for (int i = 0; i < chestCount; i++)
            {
                string key = ChestKey(isl, i);
                // The key is only set once a spot is found, so an island where all 20 tries fail
                // gets another attempt on a later call.
                if (!zones.GetGlobalKey(key))
                {
                    Vector3 pos = Vector3.zero;
                    bool found = false;
                    for (int j = 0; j < 20 && !found; j++)
                    {
                        float angle = (float)random.NextDouble() * Mathf.PI * 2f;
                        // frac lies between 0.2 and 0.7 of the edge distance at that angle,
                        // keeping chests off the rim and off the middle; an edge of 40 and frac
                        // 0.45 puts the chest 18 units out.
                        float frac = 0.2f + (float)random.NextDouble() * 0.5f;
                        float dist = SkyIsland.EdgeAt(isl, angle) * frac;
                        float x = Mathf.Cos(angle) * dist;
                        float z = Mathf.Sin(angle) * dist;
                        bool clear = true;
                        foreach (Vector2 a in isl.Trees)
                        {
                            // A squared distance under 12 rejects any spot within about 3.46 units
                            // of a tree; positions here are offsets from the island center, not
                            // world coordinates.
                            if ((new Vector2(x, z) - a).sqrMagnitude < 12f)
                            {
                                clear = false;
                                break;
                            }
                        }
                        if (clear)
                        {
                            // TopAt gives the surface height at that offset, and the extra 0.05
                            // keeps the chest from starting inside the surface.
                            pos = isl.Center + new Vector3(x, SkyIsland.TopAt(isl, x, z, frac) + 0.05f, z);
                            found = true;
                        }
                    }
                    if (found)
                    {
                        zones.SetGlobalKey(key);
                        // The yaw is drawn after the spot, from the same sequence.
                        UnityEngine.Object.Instantiate<GameObject>(chest, pos, Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f));
                        Plugin.Log.LogInfo($"sky chests: a chest on '{isl.Name}' at {pos}");
                    }
                }
            }
        }

        /// <summary>
        /// Returns a cluster's center in world x/z; -1 stands for the spawn islands, whose center
        /// is the StartTemple position, or the origin when no temple is found. FindSpawn runs on
        /// every call for -1, including each comparison inside PlanGates.
        /// </summary>
        private static Vector2 CenterOf(int cluster)
        {
            if (cluster >= 0)
            {
                return s_clusters[cluster].Center;
            }
            Vector3 spawn;
            if (!FindSpawn(out spawn))
            {
                return Vector2.zero;
            }
            return new Vector2(spawn.x, spawn.z);
        }

        /// <summary>
        /// Plans the network once: a non-null s_links means it is already planned, and nothing
        /// happens before the clusters exist. Clusters are sorted by squared distance from the
        /// spawn, and each attaches to the nearest cluster already placed, so the result is a tree
        /// with no cycles. Example: spawn at (0,0), A at (100,0), B at (150,0); A links to the
        /// spawn at 100, and B compares 150 to the spawn with 50 to A and takes A. This gives
        /// s_links[-1]=[A], s_links[A]=[-1,B] and s_links[B]=[A].
        /// </summary>
        private static void PlanGates()
        {
            if (s_links != null || s_clusters == null)
            {
                return;
            }
            s_parent = new Dictionary<int, int>();
            s_links = new Dictionary<int, List<int>>{
                {-1, new List<int>()}
            };
            Vector2 home = CenterOf(-1);
            List<SkyIsland.Cluster> byDistance = new List<SkyIsland.Cluster>(s_clusters);
            byDistance.Sort(delegate(SkyIsland.Cluster a, SkyIsland.Cluster b)
            {
                return (a.Center - home).sqrMagnitude.CompareTo((b.Center - home).sqrMagnitude);
            });
            List<int> placed = new List<int>{
                -1
            };
            foreach (SkyIsland.Cluster cluster in byDistance)
            {
                // placed always holds -1, so some parent is always found; with the strict
                // comparison, a tie keeps whichever candidate was placed first.
                int parent = -1;
                float best = float.MaxValue;
                foreach (int other in placed)
                {
                    float magnitude = (CenterOf(other) - cluster.Center).magnitude;
                    if (magnitude < best)
                    {
                        best = magnitude;
                        parent = other;
                    }
                }
                s_parent[cluster.Index] = parent;
                // Each cluster's list starts with its parent, followed by the children added
                // later. GateSpot reads this order as the gate slot.
                s_links[cluster.Index] = new List<int>{parent};
                s_links[parent].Add(cluster.Index);
                placed.Add(cluster.Index);
            }
            // Counts every link, the parent link included.
            int busiest = 0;
            foreach (KeyValuePair<int, List<int>> hub in s_links)
            {
                busiest = Mathf.Max(busiest, hub.Value.Count);
            }
            Plugin.Log.LogInfo($"sky gates: network of {s_clusters.Count + 1} archipelagos, {s_links[-1].Count} gate(s) leave the spawn islands, busiest hub has {busiest} gates");
        }

        /// <summary>
        /// Plans on first use. An unplanned network or unknown cluster gives a fresh empty list;
        /// otherwise the stored list itself is returned, not a copy.
        /// </summary>
        private static List<int> LinksOf(int cluster)
        {
            PlanGates();
            List<int> result;
            if (s_links == null || !s_links.TryGetValue(cluster, out result))
            {
                return new List<int>();
            }
            return result;
        }

        /// <summary>
        /// A cluster's main island is Islands[0]; for -1 it is the first non-admin spawn island in
        /// s_islands, or null if there is none.
        /// </summary>
        private static SkyIsland.Island MainOf(int cluster)
        {
            if (cluster >= 0)
            {
                return s_clusters[cluster].Islands[0];
            }
            return s_islands.Find((SkyIsland.Island i) => !i.Admin && i.ClusterIndex < 0);
        }

        /// <summary>
        /// Rolls a theme only for a cluster island that has none, seeded by the island and world
        /// seeds so the roll repeats, and renames the island after the theme. A spawn island is
        /// returned unchanged.
        /// </summary>
        private static SkyIsland.Island EnsureTheme(int cluster)
        {
            SkyIsland.Island island = MainOf(cluster);
            if (island != null && island.Theme == null && cluster >= 0)
            {
                island.Theme = SkyIsland.RollTheme(new System.Random(island.Seed * 7919 + s_worldSeed));
                island.Name = island.Theme.Name;
            }
            return island;
        }

        /// <summary>
        /// Caches the first of the three prefab names that exists. If none exists the cache stays
        /// null, so the lookup and the log line repeat on every call. Needs ZNetScene.instance to
        /// be set.
        /// </summary>
        private static GameObject GateModel()
        {
            if (s_gateLook != null)
            {
                return s_gateLook;
            }
            foreach (string prefabName in new string[]{"portal_stone", "portal_wood", "portal"})
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab != null)
                {
                    s_gateLook = prefab;
                    break;
                }
            }
            Plugin.Log.LogInfo("sky gates: look of '" + ((s_gateLook != null) ? s_gateLook.name : "none") + "'");
            return s_gateLook;
        }

        /// <summary>
        /// Finds where on isl the gate from cluster `from` to `to` stands. It aims toward the
        /// target's center, swings the aim by the gate's slot so gates on one island spread apart,
        /// and pulls in toward the center until the top mesh is hit. facing points back toward the
        /// island center.
        /// </summary>
        private static Vector3 GateSpot(SkyIsland.Island isl, int from, int to, out Vector3 facing)
        {
            Vector2 dir = CenterOf(to) - CenterOf(from);
            // Centers closer than 1 unit give no usable direction, so +x is used.
            dir = ((dir.sqrMagnitude > 1f) ? dir.normalized : Vector2.right);
            int slot = LinksOf(from).IndexOf(to);
            // slot / 2 is integer division: slots 0 and 1 give 0, slots 2 and 3 give +0.35 and
            // -0.35 radians, and slots 4 and 5 give ±0.70.
            float turn = ((slot % 2 == 0) ? 1f : -1f) * (float)(slot / 2) * 0.35f;
            dir = new Vector2(dir.x * Mathf.Cos(turn) - dir.y * Mathf.Sin(turn), dir.x * Mathf.Sin(turn) + dir.y * Mathf.Cos(turn));
            float angle = Mathf.Atan2(dir.y, dir.x);
            // Atan2 returns values in (-π, π], so negative angles are shifted into the [0, 2π)
            // range passed to EdgeAt.
            float edge = SkyIsland.EdgeAt(isl, (angle < 0f) ? (angle + 6.2831855f) : angle);
            // Takes the smallest of 30% of Size, 30 units and 55% of the edge distance: Size 80
            // with edge 40 gives min(24, 30, 22) = 22.
            float reach = Mathf.Min(new float[]{isl.Size * 0.3f, 30f, edge * 0.55f});
            Vector3 spot = Vector3.zero;
            // Tries up to eight times, shrinking reach by 25% after each miss. If SnapToTop never
            // hits, the last TopAt estimate is kept, at about 0.13 of the first reach.
            for (int i = 0; i < 8; i++)
            {
                float x = dir.x * reach;
                float z = dir.y * reach;
                spot = isl.Center + new Vector3(x, SkyIsland.TopAt(isl, x, z, reach / Mathf.Max(1f, edge)), z);
                if (SkyIsland.SnapToTop(isl, ref spot))
                {
                    break;
                }
                reach *= 0.75f;
            }
            facing = new Vector3(-dir.x, 0.0f, -dir.y);
            return spot;
        }

        /// <summary>
        /// Skipped when the island has no root, is only a lite silhouette, or no gate model exists.
        /// Tick calls it for the spawn island and Ready calls it for clusters, each time right
        /// after the island is built.
        /// </summary>
        private static void IslandGate(SkyIsland.Island isl, int cluster)
        {
            if (isl.Root == null || isl.Lite || GateModel() == null)
            {
                return;
            }
            foreach (int target in LinksOf(cluster))
            {
                Vector3 spot;
                spot = GateSpot(isl, cluster, target, out Vector3 facing);
                // Sinks the gate a quarter unit into the surface.
                spot.y -= 0.25f;
                // Removes nearby decoration before the gate goes in.
                SkyIsland.ClearAround(isl, spot, 6f);
                GameObject gate = SkyIsland.ShapeCopy(GateModel(), true);
                gate.name = "CB_SkyGate";
                gate.transform.SetParent(isl.Root.transform, true);
                gate.transform.position = spot;
                gate.transform.rotation = Quaternion.LookRotation(facing, Vector3.up);
                gate.SetActive(true);
                // The Touch child on the "piece" layer carries the collider and the SkyGate
                // holding Cluster and Target, which GateHover and GateUse later read back.
                GameObject touch = new GameObject("Touch");
                touch.transform.SetParent(gate.transform, false);
                touch.layer = LayerMask.NameToLayer("piece");
                BoxCollider boxCollider = touch.AddComponent<BoxCollider>();
                boxCollider.size = new Vector3(2.4f, 3.2f, 0.6f);
                boxCollider.center = new Vector3(0f, 1.7f, 0f);
                SkyGate skyGate = touch.AddComponent<SkyGate>();
                skyGate.Cluster = cluster;
                skyGate.Target = target;
                GameObject glow = new GameObject("Glow");
                glow.transform.SetParent(gate.transform, false);
                glow.transform.localPosition = Vector3.up * 1.8f;
                Light light = glow.AddComponent<Light>();
                light.type = LightType.Point;
                int parent;
                // Amber when the gate leads to this cluster's parent, violet otherwise. The spawn
                // group has no parent entry, so int.MinValue never matches and all its gates are
                // violet.
                light.color = (target == ((s_parent != null && s_parent.TryGetValue(cluster, out parent)) ? parent : int.MinValue)) ? new Color(1f, 0.8f, 0.45f) : new Color(0.6f, 0.5f, 1f);
                light.range = 10f;
                light.intensity = 1.4f;
                light.shadows = LightShadows.None;
            }
        }

        /// <summary>
        /// Returns a cluster's main island, building it in full if needed. A full, non-lite island
        /// is returned as is. The spawn group is never built here, and gives null without a root. A
        /// cluster island that is only a lite silhouette is destroyed first, then built at the
        /// archipelago center plus its offset, and gets its shrine and gates.
        /// </summary>
        private static SkyIsland.Island Ready(int cluster)
        {
            SkyIsland.Island island = MainOf(cluster);
            if (island == null)
            {
                return null;
            }
            if (island.Root != null && !island.Lite)
            {
                return island;
            }
            if (cluster < 0)
            {
                if (!(island.Root != null))
                {
                    return null;
                }
                return island;
            }
            else
            {
                SkyIsland.Cluster archipelago = s_clusters[cluster];
                // Destroying the old root first stops Ready from returning early the next time it
                // sees a root.
                if (island.Root != null)
                {
                    UnityEngine.Object.Destroy(island.Root);
                    island.Root = null;
                    island.GrassPatches.Clear();
                }
                EnsureTheme(cluster);
                island.Biome = island.Theme.Ground;
                Vector3 position = new Vector3(archipelago.Center.x + island.Offset.x, 0f, archipelago.Center.y + island.Offset.y);
                // Sits Height above the highest ground under the footprint; unlike the spawn
                // islands in Tick, no extra 90 is added.
                position.y = SkyIsland.FootprintGround(position.x, position.z, island.Size) + island.Height;
                if (!s_islands.Contains(island))
                {
                    s_islands.Add(island);
                }
                SkyIsland.Build(island, position, false);
                IslandShrine(island);
                IslandGate(island, cluster);
                // Sync runs after the island and its gates exist.
                Sync();
                return island;
            }
        }

        /// <summary>
        /// Runs for up to 30 s after a gate teleport, watching for the player to drop more than 6
        /// units below the arrival point. Each time that happens it rebuilds a broken destination
        /// if needed, puts the player back, and gives up after three returns. It stops early on
        /// death, a destroyed player, or a move more than 30 units sideways.
        /// </summary>
        private static IEnumerator WatchArrival(Player p, int cluster, Vector3 arrive, Vector3 facing)
        {
            float until = Time.time + 30f;
            int saves = 0;
            for (;;)
            {
                if (!(Time.time < until) || p == null || p.IsDead())
                {
                    yield break;
                }
                // Yields before the checks, so the first check runs on the next frame.
                yield return null;
                if (p.IsTeleporting())
                {
                    // While the teleport is still loading, the deadline is pushed 20 s ahead each
                    // frame, so load time never uses up the window.
                    until = Time.time + 20f;
                    continue;
                }
                SkyIsland.Island dest;
                if (new Vector2(p.transform.position.x - arrive.x, p.transform.position.z - arrive.z).magnitude > 30f)
                {
                    yield break; // taken elsewhere (a shrine, a key): nothing fell through here
                }
                if (p.transform.position.y > arrive.y - 6f)
                {
                    continue;
                }
                dest = MainOf(cluster);
                // -1 marks a destination that is missing or has no root.
                int colliders = ((dest != null && dest.Root != null) ? dest.Root.GetComponentsInChildren<Collider>().Length : -1);
                Plugin.Log.LogWarning(string.Format("sky gates: fell through on arrival at cluster {0} (island {1}, {2} colliders) - putting the player back", cluster, (dest == null) ? "missing" : ((dest.Root == null) ? "not built" : (dest.Lite ? "a silhouette" : "built")), colliders));
                // A missing root, a silhouette or zero colliders means there is nothing to stand
                // on. The root is destroyed before Ready so that Ready rebuilds it in full instead
                // of returning it.
                if (dest != null && (dest.Root == null || dest.Lite || colliders == 0))
                {
                    if (dest.Root != null)
                    {
                        UnityEngine.Object.Destroy(dest.Root);
                        dest.Root = null;
                        dest.GrassPatches.Clear();
                    }
                    Ready(cluster);
                    yield return null;
                }
                if (dest != null)
                {
                    dest.HoldUntil = Time.time + 25f;
                }
                // Half a unit above the arrival point, with velocity zeroed.
                p.transform.position = arrive + Vector3.up * 0.5f;
                if (p.m_body != null)
                {
                    p.m_body.linearVelocity = Vector3.zero;
                }
                // Sets the player's private m_maxAirAltitude to the new height through Harmony's
                // Traverse, so the height lost in the drop is not carried into the next landing.
                Traverse.Create(p).Field("m_maxAirAltitude").SetValue(p.transform.position.y);
                saves++;
                if (saves >= 3)
                {
                    break;
                }
            }
            yield break;
        }

        /// <summary>
        /// A Target of int.MinValue gives a bare label with no destination. A gate counts as
        /// homeward when its target is this cluster's parent. EnsureTheme here may roll and rename
        /// the target before it is built, so the name shown matches the one used on arrival.
        /// </summary>
        internal static string GateHover(SkyGate g)
        {
            if (g.Target == int.MinValue)
            {
                return "Sky Gate";
            }
            bool homeward;
            int parent;
            homeward = (s_parent != null && s_parent.TryGetValue(g.Cluster, out parent) && parent == g.Target);
            string destination;
            if (g.Target >= 0)
            {
                destination = (EnsureTheme(g.Target)?.Name ?? "somewhere in the sky");
            }
            else
            {
                destination = "the islands above the spawn";
            }
            // Localize fills in $KEY_Use with the bound key.
            return Localization.instance.Localize("Sky Gate <color=#bbbbbb>(" + (homeward ? "back toward the spawn" : "outward") + ")</color>\n[<color=yellow><b>$KEY_Use</b></color>] Step through to " + destination);
        }

        /// <summary>
        /// Builds the destination through Ready and shows a message if it has none. GateSpot with
        /// the clusters swapped finds the return gate on the far side. The player lands 3.5 units
        /// in front of it, toward the island center, snapped to the top and lifted 1.2 units,
        /// facing inward.
        /// </summary>
        internal static void GateUse(SkyGate g, Player p)
        {
            if (g.Target == int.MinValue)
            {
                return;
            }
            SkyIsland.Island island = Ready(g.Target);
            if (island == null)
            {
                p.Message(MessageHud.MessageType.Center, "The gate flickers... the far side isn't there yet", 0, null, false);
                return;
            }
            island.HoldUntil = Time.time + 25f;
            // Detaches the player first if attached.
            if (p.IsAttached())
            {
                p.AttachStop();
            }
            Vector3 facing;
            Vector3 position = GateSpot(island, g.Target, g.Cluster, out facing) + facing.normalized * 3.5f;
            SkyIsland.SnapToTop(island, ref position);
            position.y += 1.2f;
            p.TeleportTo(position, Quaternion.LookRotation(facing, Vector3.up), true);
            // The watcher runs on the plugin's MonoBehaviour, so it keeps going after this method
            // returns.
            Plugin.Instance.StartCoroutine(WatchArrival(p, g.Target, position, facing));
            p.Message(MessageHud.MessageType.Center, "You step out at " + island.Name, 0, null, false);
            Plugin.Log.LogInfo(string.Concat(new string[]{"sky gates: ", p.GetPlayerName(), " travelled ", (g.Cluster < 0) ? "home" : ("#" + g.Cluster), " -> ", (g.Target < 0) ? "home" : ("#" + g.Target), " (", island.Name, ")"}));
        }

        /// <summary>
        /// Reads the island id stored under ZIsland in the character's ZDO; zero or below means no
        /// island. Only full, built islands match, so a silhouette gives null.
        /// </summary>
        private static SkyIsland.Island IslandOf(Character c)
        {
            if (c == null || c.m_nview == null)
            {
                return null;
            }
            ZDO zdo = c.m_nview.GetZDO();
            int id = (zdo != null) ? zdo.GetInt(ZIsland, 0) : 0;
            if (id <= 0)
            {
                return null;
            }
            return s_islands.Find((SkyIsland.Island i) => i.Root != null && !i.Lite && IdOf(i) == id);
        }

        /// <summary>
        /// Returns true when it has steered the monster this frame. Only flying or random-flying
        /// monsters tied to a built island are handled; landing is turned off for them. Normal AI
        /// takes over while the monster has a target or is alerted.
        /// </summary>
        internal static bool CircleIsland(MonsterAI ai, float dt)
        {
            Character character = ai.m_character;
            if (!(character == null) && (character.m_flying || ai.m_randomFly))
            {
                SkyIsland.Island island = IslandOf(character);
                if (island == null)
                {
                    return false;
                }
                ai.m_chanceToLand = 0f;
                if (ai.m_targetCreature != null || ai.m_targetStatic != null || ai.IsAlerted())
                {
                    return false;
                }
                if (!character.IsFlying())
                {
                    character.TakeOff();
                }
                // The low ten bits of the ZDOID hash give each creature a phase between 0 and 1
                // that stays the same for that creature. A value of 512 gives phase ≈ 0.5: radius
                // Size × 0.475, circling clockwise because the phase is not below 0.5.
                float phase = (float)(character.GetZDOID().GetHashCode() & 1023) / 1023f;
                float radius = island.Size * (0.35f + 0.25f * phase);
                float speed = 7f;
                // Dividing by radius keeps the speed along the circle near 7 units/s whatever the
                // radius: radius 30 gives about 0.23 rad/s.
                float angle = phase * Mathf.PI * 2f + Time.time * speed / radius * ((phase < 0.5f) ? 1f : -1f);
                // Flies 12 units above the island's center top, bobbing by up to 8 units.
                float height = SkyIsland.TopAt(island, 0f, 0f, 0f) + 12f + 8f * Mathf.Sin(Time.time * 0.3f + phase * 6f);
                Vector3 target = island.Center + new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius);
                ai.MoveTo(dt, target, 2f, false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the highest of the center's terrain height, the water level (30 when there is no
        /// ZoneSystem), and 24 samples every 30° on rings at 0.3 and 0.6 of size. An island lifted
        /// from this value clears the ground under its whole footprint.
        /// </summary>
        internal static float FootprintGround(float x, float z, float size)
        {
            float ground = Mathf.Max(WorldGenerator.instance.GetHeight(x, z), ((ZoneSystem.instance != null) ? ZoneSystem.instance.m_waterLevel : 30f));
            for (int i = 0; i < 12; i++)
            {
                float angle = (float)i * Mathf.PI / 6f;
                foreach (float reach in new float[]{size * 0.3f, size * 0.6f})
                {
                    ground = Mathf.Max(ground, WorldGenerator.instance.GetHeight(x + Mathf.Cos(angle) * reach, z + Mathf.Sin(angle) * reach));
                }
            }
            return ground;
        }

        /// <summary>
        /// Drops a ray only onto the "Top" child's MeshCollider, starting 60 units above the point
        /// and running 160 units, so it hits from 60 above to 100 below. SyncTransforms makes a
        /// collider that was just moved or created visible to the ray. On a miss, world is left
        /// unchanged and false is returned.
        /// </summary>
        private static bool SnapToTop(SkyIsland.Island isl, ref Vector3 world)
        {
            Transform top = (isl.Root != null) ? isl.Root.transform.Find("Top") : null;
            MeshCollider meshCollider = (top != null) ? top.GetComponent<MeshCollider>() : null;
            if (meshCollider == null)
            {
                return false;
            }
            Physics.SyncTransforms();
            RaycastHit raycastHit;
            if (!meshCollider.Raycast(new Ray(world + Vector3.up * 60f, Vector3.down), out raycastHit, 160f))
            {
                return false;
            }
            world = raycastHit.point;
            return true;
        }

        private static void ClearAround(SkyIsland.Island isl, Vector3 world, float radius)
        {
            if (isl.Root == null)
            {
                return;
            }
            // Checks only direct children named with "_sky". Any non-particle renderer whose
            // bounds, stretched 6 units up and down, come within radius removes the whole child.
            // Object.Destroy takes effect at the end of the frame, so the loop is not disturbed.
            foreach (object obj in isl.Root.transform)
            {
                Transform child = (Transform)obj;
                if (child.name.EndsWith("_sky"))
                {
                    bool near = false;
                    foreach (Renderer renderer in child.GetComponentsInChildren<Renderer>(true))
                    {
                        if (!(renderer is ParticleSystemRenderer))
                        {
                            Bounds bounds = renderer.bounds;
                            bounds.Expand(new Vector3(0f, 6f, 0f));
                            if (bounds.SqrDistance(world) < radius * radius)
                            {
                                near = true;
                                break;
                            }
                        }
                    }
                    if (near)
                    {
                        UnityEngine.Object.Destroy(child.gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// A point counts when, for some built island, it lies between Size × 1.2 below the center
        /// and 60 above it, and within 4 units outside the edge at its angle. The admin island is
        /// skipped while IsAdminHere is true.
        /// </summary>
        public static bool OnAnIsland(Vector3 point)
        {
            foreach (SkyIsland.Island island in s_islands)
            {
                if (!(island.Root == null) && (!island.Admin || !SkyIsland.IsAdminHere()))
                {
                    Vector3 offset = point - island.Center;
                    if (!(offset.y < -island.Size * 1.2f) && !(offset.y > 60f))
                    {
                        float angle = Mathf.Atan2(offset.z, offset.x);
                        if (new Vector2(offset.x, offset.z).magnitude < SkyIsland.EdgeAt(island, (angle < 0f) ? (angle + 6.2831855f) : angle) + 4f)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True for a non-player whose ZDO holds a positive island id.
        /// </summary>
        public static bool IsIslandMonster(Character c)
        {
            if (c == null || c.IsPlayer() || c.m_nview == null)
            {
                return false;
            }
            ZDO zdo = c.m_nview.GetZDO();
            return zdo != null && zdo.GetInt(ZIsland, 0) > 0;
        }

        public static bool On
        {
            get
            {
                // True when the config entry is missing.
                return Plugin.SkyIslandTest == null || Plugin.SkyIslandTest.Value;
            }
        }

        private static string Season()
        {
            try
            {
                // Looks up an optional season type by assembly-qualified name through reflection;
                // a missing type, method or result, or any exception, gives "Summer".
                return Type.GetType("Seasonality.SeasonTime, Seasonality")?.GetMethod("GetCurrentSeason")?.Invoke(null, null)?.ToString() ?? "Summer";
            }
            catch
            {
                return "Summer";
            }
        }

        private static bool Winter
        {
            get
            {
                return s_season == "Winter";
            }
        }

        /// <summary>
        /// The first scene seen is only recorded. When the scene later changes, cluster islands are
        /// dropped and spawn and admin islands lose their roots and themes. The planning, build and
        /// shrine state is then cleared so Tick and PlanGates start again from scratch.
        /// </summary>
        private static void NewWorldCheck()
        {
            if (ZNetScene.instance == null || ZNetScene.instance == s_sceneFor)
            {
                return;
            }
            bool first = ReferenceEquals(s_sceneFor, null); // a destroyed scene compares equal to null
            s_sceneFor = ZNetScene.instance;
            if (first)
            {
                return;
            }
            s_islands.RemoveAll((SkyIsland.Island i) => i.ClusterIndex >= 0);
            foreach (SkyIsland.Island island in s_islands)
            {
                island.Root = null;
                island.GrassPatches.Clear();
                island.Theme = null;
            }
            s_built = false;
            s_adminBuiltFor = null;
            s_clusters = null;
            s_links = null;
            s_parent = null;
            s_homeShrine = null;
            s_here = null;
            s_copies.Clear();
            Plugin.Log.LogInfo("sky islands: a new world - starting over");
        }

        /// <summary>
        /// NewWorldCheck runs first so no stale state is used below. active means the spawn islands
        /// are built or an admin island exists. Grass runs every 0.5 s, leash every 1 s, monsters
        /// every 5 s, Stream every frame on a client, and the rest every 2 s. Each step has its own
        /// try/catch, so one failure is logged and the others still run.
        /// </summary>
        internal static void Tick()
        {
            SkyIsland.NewWorldCheck();
            bool active = s_built || s_islands.Exists((SkyIsland.Island i) => i.Admin && i.Root != null);
            if (active && Time.time > s_nextGrass)
            {
                s_nextGrass = Time.time + 0.5f;
                SkyIsland.StreamGrass();
            }
            if (active)
            {
                try
                {
                    SkyIsland.KeyTick();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("admin island key: " + ex.Message);
                }
            }
            if (active && Time.time > s_nextLeash)
            {
                s_nextLeash = Time.time + 1f;
                try
                {
                    SkyIsland.WhereAmI();
                    SkyIsland.Leash();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("sky island leash: " + ex.Message);
                }
            }
            if (SkyIsland.On && ZNet.instance != null && !ZNet.instance.IsDedicated())
            {
                try
                {
                    SkyIsland.Stream();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("sky islands world: " + ex.Message);
                }
            }
            if (active && Time.time > s_nextMonsters)
            {
                s_nextMonsters = Time.time + 5f;
                try
                {
                    SkyIsland.Monsters();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("sky island monsters: " + ex.Message);
                }
            }
            if (Time.time < s_next)
            {
                return;
            }
            s_next = Time.time + 2f;
            // When turned off, everything is torn down at each two-second check.
            if (!SkyIsland.On)
            {
                SkyIsland.Clear();
                return;
            }
            if (active && Time.time > s_nextSync)
            {
                s_nextSync = Time.time + 5f;
                SkyIsland.Sync();
            }
            if (ZoneSystem.instance != null && ZNetScene.instance != null && WorldGenerator.instance != null && ZNet.instance != null && !ZNet.instance.IsDedicated())
            {
                try
                {
                    SkyIsland.AdminIsland();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("admin island: " + ex.Message);
                }
            }
            Player localPlayer = Player.m_localPlayer;
            // Builds the spawn islands once, on a non-dedicated game with the world systems up and
            // a spawn found. The local player must be absent or within StreamOut of the spawn,
            // measured flat.
            if (!(s_built || ZoneSystem.instance == null || ZNetScene.instance == null) && !(WorldGenerator.instance == null) && !(ZNet.instance == null) && !ZNet.instance.IsDedicated())
            {
                Vector3 spawn;
                if (SkyIsland.FindSpawn(out spawn))
                {
                    if (!(localPlayer != null) || Vector3.Distance(new Vector3(localPlayer.transform.position.x, 0f, localPlayer.transform.position.z), new Vector3(spawn.x, 0f, spawn.z)) <= StreamOut)
                    {
                        s_built = true;
                        s_copies.Clear();
                        SkyIsland.AssignThemes();
                        s_season = SkyIsland.Season();
                        // Iterates over a copy of the list.
                        foreach (SkyIsland.Island island in s_islands.ToArray())
                        {
                            if (!island.Admin && island.ClusterIndex < 0)
                            {
                                try
                                {
                                    Vector3 global = spawn + new Vector3(island.Offset.x, 0f, island.Offset.y);
                                    // Spawn islands sit 90 units higher than the
                                    // ground-plus-Height rule used for cluster islands in Ready.
                                    global.y = FootprintGround(global.x, global.z, island.Size) + island.Height + 90f;
                                    SkyIsland.Build(island, global, false);
                                }
                                catch (Exception ex)
                                {
                                    Plugin.Log.LogWarning(string.Format("sky island {0}: {1}", island.Name, ex));
                                }
                            }
                        }
                        SkyIsland.Sync();
                        SkyIsland.StreamGrass();
                        try
                        {
                            // Clusters are planned only after the spawn islands exist, then the
                            // spawn island gets its gates and the home shrines are placed.
                            SkyIsland.PlanWorld();
                            SkyIsland.Island home = s_islands.Find((SkyIsland.Island i) => !i.Admin && i.ClusterIndex < 0);
                            if (home != null)
                            {
                                SkyIsland.IslandGate(home, -1);
                            }
                            SkyIsland.HomeShrines();
                        }
                        catch (Exception ex)
                        {
                            Plugin.Log.LogWarning("sky gates: " + ex.Message);
                        }
                    }
                }
            }
        }

        internal static void EnsureBuilt()
        {
            // Zeroing s_next makes the two-second part of Tick run now.
            s_next = 0f;
            SkyIsland.Tick();
        }

        /// <summary>
        /// Destroys every built root and the home shrine but keeps the island list. Resetting the
        /// build flags lets Tick build again once On is true.
        /// </summary>
        private static void Clear()
        {
            SkyIsland.ClearWorld();
            if (s_homeShrine != null)
            {
                UnityEngine.Object.Destroy(s_homeShrine);
            }
            foreach (SkyIsland.Island island in s_islands)
            {
                if (island.Root != null)
                {
                    UnityEngine.Object.Destroy(island.Root);
                }
                island.Root = null;
                island.GrassPatches.Clear();
            }
            s_built = false;
            s_adminBuiltFor = null;
        }

        /// <summary>
        /// Looks first through the location instances, then the location icons, for "StartTemple".
        /// Returns false with a zero position if neither has it.
        /// </summary>
        private static bool FindSpawn(out Vector3 at)
        {
            at = Vector3.zero;
            foreach (ZoneSystem.LocationInstance locationInstance in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (locationInstance.m_location != null && locationInstance.m_location.m_prefabName == "StartTemple")
                {
                    at = locationInstance.m_position;
                    return true;
                }
            }
            foreach (KeyValuePair<Vector3, string> keyValuePair in ZoneSystem.instance.m_locationIcons)
            {
                if (keyValuePair.Value == "StartTemple")
                {
                    at = keyValuePair.Key;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Shifts the Perlin sample by 1000 and by the island seed, so each island reads a
        /// different patch of noise; f scales the frequency.
        /// </summary>
        private static float N(SkyIsland.Island isl, float x, float z, float f)
        {
            return Mathf.PerlinNoise(x * f + 1000f + isl.Seed * 17.3f, z * f + 1000f - isl.Seed * 9.1f);
        }

        private static float N(SkyIsland.Island isl, float x, float z) => N(isl, x, z, 1f);

        /// <summary>
        /// Smoothstep: v is clamped to a 0–1 range between a and b, then eased, so a=0, b=10, v=5
        /// gives t=0.5 and returns 0.5.
        /// </summary>
        private static float Smooth(float a, float b, float v)
        {
            float t = Mathf.Clamp01((v - a) / (b - a));
            return t * t * (3f - 2f * t);
        }
    }
}
