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
        private static void Chests(SkyIsland.Island isl)
        {
            ZoneSystem instance = ZoneSystem.instance;
            if (instance == null || ZNetScene.instance == null) return;
            string prefabName = isl.ClusterIndex < 0 ? ChestPrefab : (SkyIsland.Far(isl) < 0.35f ? ChestPrefab : (SkyIsland.Far(isl) < 0.7f ? "CB_SkyChest_Mid" : "CB_SkyChest_Far"));
            GameObject gameObject = ZNetScene.instance.GetPrefab(prefabName) ?? ZNetScene.instance.GetPrefab(ChestPrefab);
            if (gameObject == null) return;
            int num = isl.Size >= 100f ? 2 : 1;
            System.Random random = new System.Random(isl.Seed * 9001 + s_seedShift);
            for (int i = 0; i < num; i++)
            {
                string key = ChestKey(isl, i);
                if (!instance.GetGlobalKey(key))
                {
                    Vector3 pos = Vector3.zero;
                    bool flag = false;
                    for (int j = 0; j < 20 && !flag; j++)
                    {
                        float num2 = (float)random.NextDouble() * 3.1415927f * 2f;
                        float num3 = 0.2f + (float)random.NextDouble() * 0.5f;
                        float num4 = SkyIsland.EdgeAt(isl, num2) * num3;
                        float x = Mathf.Cos(num2) * num4;
                        float z = Mathf.Sin(num2) * num4;
                        bool flag2 = true;
                        foreach (Vector2 a in isl.Trees)
                        {
                            if ((new Vector2(x, z) - a).sqrMagnitude < 12f)
                            {
                                flag2 = false;
                                break;
                            }
                        }
                        if (flag2)
                        {
                            pos = isl.Center + new Vector3(x, SkyIsland.TopAt(isl, x, z, num3) + 0.05f, z);
                            flag = true;
                        }
                    }
                    if (flag)
                    {
                        instance.SetGlobalKey(key);
                        UnityEngine.Object.Instantiate<GameObject>(gameObject, pos, Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f));
                        Plugin.Log.LogInfo($"sky chests: a chest on '{isl.Name}' at {pos}");
                    }
                }
            }
        }

        private static Vector2 CenterOf(int cluster)
        {
            if (cluster >= 0)
            {
                return s_clusters[cluster].Center;
            }
            Vector3 vector;
            if (!FindSpawn(out vector))
            {
                return Vector2.zero;
            }
            return new Vector2(vector.x, vector.z);
        }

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
            List<SkyIsland.Cluster> list = new List<SkyIsland.Cluster>(s_clusters);
            list.Sort(delegate(SkyIsland.Cluster a, SkyIsland.Cluster b)
            {
                Vector2 vector = a.Center - home;
                float sqrMagnitude = vector.sqrMagnitude;
                return sqrMagnitude.CompareTo((b.Center - home).sqrMagnitude);
            });
            List<int> list2 = new List<int>{
                -1
            };
            foreach (SkyIsland.Cluster cluster in list)
            {
                int parent = -1;
                float num = float.MaxValue;
                foreach (int num2 in list2)
                {
                    float magnitude = (CenterOf(num2) - cluster.Center).magnitude;
                    if (magnitude < num)
                    {
                        num = magnitude;
                        parent = num2;
                    }
                }
                s_parent[cluster.Index] = parent;
                s_links[cluster.Index] = new List<int>{parent};
                s_links[parent].Add(cluster.Index);
                list2.Add(cluster.Index);
            }
            int num3 = 0;
            foreach (KeyValuePair<int, List<int>> keyValuePair in s_links)
            {
                num3 = Mathf.Max(num3, keyValuePair.Value.Count);
            }
            Plugin.Log.LogInfo($"sky gates: network of {s_clusters.Count + 1} archipelagos, {s_links[-1].Count} gate(s) leave the spawn islands, busiest hub has {num3} gates");
        }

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

        private static SkyIsland.Island MainOf(int cluster)
        {
            if (cluster >= 0)
            {
                return s_clusters[cluster].Islands[0];
            }
            return s_islands.Find((SkyIsland.Island i) => !i.Admin && i.ClusterIndex < 0);
        }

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

        private static Vector3 GateSpot(SkyIsland.Island isl, int from, int to, out Vector3 facing)
        {
            Vector2 vector = CenterOf(to) - CenterOf(from);
            vector = ((vector.sqrMagnitude > 1f) ? vector.normalized : Vector2.right);
            int num = LinksOf(from).IndexOf(to);
            float num2 = ((num % 2 == 0) ? 1f : -1f) * (float)(num / 2) * 0.35f;
            vector = new Vector2(vector.x * Mathf.Cos(num2) - vector.y * Mathf.Sin(num2), vector.x * Mathf.Sin(num2) + vector.y * Mathf.Cos(num2));
            float num3 = Mathf.Atan2(vector.y, vector.x);
            float num4 = SkyIsland.EdgeAt(isl, (num3 < 0f) ? (num3 + 6.2831855f) : num3);
            float num5 = Mathf.Min(new float[]{isl.Size * 0.3f, 30f, num4 * 0.55f});
            Vector3 vector2 = Vector3.zero;
            for (int i = 0; i < 8; i++)
            {
                float num6 = vector.x * num5;
                float num7 = vector.y * num5;
                vector2 = isl.Center + new Vector3(num6, SkyIsland.TopAt(isl, num6, num7, num5 / Mathf.Max(1f, num4)), num7);
                if (SkyIsland.SnapToTop(isl, ref vector2))
                {
                    break;
                }
                num5 *= 0.75f;
            }
            facing = new Vector3(-vector.x, 0.0f, -vector.y);
            return vector2;
        }

        private static void IslandGate(SkyIsland.Island isl, int cluster)
        {
            if (isl.Root == null || isl.Lite || GateModel() == null)
            {
                return;
            }
            foreach (int num in LinksOf(cluster))
            {
                Vector3 vector;
                vector = GateSpot(isl, cluster, num, out Vector3 up);
                vector.y -= 0.25f;
                SkyIsland.ClearAround(isl, vector, 6f);
                GameObject gameObject = SkyIsland.ShapeCopy(GateModel(), true);
                gameObject.name = "CB_SkyGate";
                gameObject.transform.SetParent(isl.Root.transform, true);
                gameObject.transform.position = vector;
                gameObject.transform.rotation = Quaternion.LookRotation(up, Vector3.up);
                gameObject.SetActive(true);
                GameObject gameObject2 = new GameObject("Touch");
                gameObject2.transform.SetParent(gameObject.transform, false);
                gameObject2.layer = LayerMask.NameToLayer("piece");
                BoxCollider boxCollider = gameObject2.AddComponent<BoxCollider>();
                boxCollider.size = new Vector3(2.4f, 3.2f, 0.6f);
                boxCollider.center = new Vector3(0f, 1.7f, 0f);
                SkyGate skyGate = gameObject2.AddComponent<SkyGate>();
                skyGate.Cluster = cluster;
                skyGate.Target = num;
                GameObject gameObject3 = new GameObject("Glow");
                gameObject3.transform.SetParent(gameObject.transform, false);
                gameObject3.transform.localPosition = Vector3.up * 1.8f;
                Light light = gameObject3.AddComponent<Light>();
                light.type = LightType.Point;
                int num2;
                light.color = (num == ((s_parent != null && s_parent.TryGetValue(cluster, out num2)) ? num2 : int.MinValue)) ? new Color(1f, 0.8f, 0.45f) : new Color(0.6f, 0.5f, 1f);
                light.range = 10f;
                light.intensity = 1.4f;
                light.shadows = LightShadows.None;
            }
        }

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
                SkyIsland.Cluster cluster2 = s_clusters[cluster];
                if (island.Root != null)
                {
                    UnityEngine.Object.Destroy(island.Root);
                    island.Root = null;
                    island.GrassPatches.Clear();
                }
                EnsureTheme(cluster);
                island.Biome = island.Theme.Ground;
                Vector3 position = new Vector3(cluster2.Center.x + island.Offset.x, 0f, cluster2.Center.y + island.Offset.y);
                position.y = SkyIsland.FootprintGround(position.x, position.z, island.Size) + island.Height;
                if (!s_islands.Contains(island))
                {
                    s_islands.Add(island);
                }
                SkyIsland.Build(island, position, false);
                IslandShrine(island);
                IslandGate(island, cluster);
                Sync();
                return island;
            }
        }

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
                yield return null;
                if (p.IsTeleporting())
                {
                    until = Time.time + 20f;
                    continue;
                }
                SkyIsland.Island dest2;
                if (new Vector2(p.transform.position.x - arrive.x, p.transform.position.z - arrive.z).magnitude > 30f)
                {
                    yield break; // taken elsewhere (a shrine, a key): nothing fell through here
                }
                if (p.transform.position.y > arrive.y - 6f)
                {
                    continue;
                }
                dest2 = MainOf(cluster);
                int childCount = ((dest2 != null && dest2.Root != null) ? dest2.Root.GetComponentsInChildren<Collider>().Length : -1);
                Plugin.Log.LogWarning(string.Format("sky gates: fell through on arrival at cluster {0} (island {1}, {2} colliders) - putting the player back", cluster, (dest2 == null) ? "missing" : ((dest2.Root == null) ? "not built" : (dest2.Lite ? "a silhouette" : "built")), childCount));
                if (dest2 != null && (dest2.Root == null || dest2.Lite || childCount == 0))
                {
                    if (dest2.Root != null)
                    {
                        UnityEngine.Object.Destroy(dest2.Root);
                        dest2.Root = null;
                        dest2.GrassPatches.Clear();
                    }
                    Ready(cluster);
                    yield return null;
                }
                if (dest2 != null)
                {
                    dest2.HoldUntil = Time.time + 25f;
                }
                p.transform.position = arrive + Vector3.up * 0.5f;
                if (p.m_body != null)
                {
                    p.m_body.linearVelocity = Vector3.zero;
                }
                Traverse.Create(p).Field("m_maxAirAltitude").SetValue(p.transform.position.y);
                int num = saves + 1;
                saves = num;
                if (num >= 3)
                {
                    break;
                }
            }
            yield break;
        }

        internal static string GateHover(SkyGate g)
        {
            if (g.Target == int.MinValue)
            {
                return "Sky Gate";
            }
            bool flag;
            int a2;
            flag = (s_parent != null && s_parent.TryGetValue(g.Cluster, out a2) && a2 == g.Target);
            string text;
            if (g.Target >= 0)
            {
                text = (EnsureTheme(g.Target)?.Name ?? "somewhere in the sky");
            }
            else
            {
                text = "the islands above the spawn";
            }
            string str = text;
            return Localization.instance.Localize("Sky Gate <color=#bbbbbb>(" + (flag ? "back toward the spawn" : "outward") + ")</color>\n[<color=yellow><b>$KEY_Use</b></color>] Step through to " + str);
        }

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
            if (p.IsAttached())
            {
                p.AttachStop();
            }
            Vector3 vector;
            Vector3 position = GateSpot(island, g.Target, g.Cluster, out vector) + vector.normalized * 3.5f;
            SkyIsland.SnapToTop(island, ref position);
            position.y += 1.2f;
            p.TeleportTo(position, Quaternion.LookRotation(vector, Vector3.up), true);
            Plugin.Instance.StartCoroutine(WatchArrival(p, g.Target, position, vector));
            p.Message(MessageHud.MessageType.Center, "You step out at " + island.Name, 0, null, false);
            Plugin.Log.LogInfo(string.Concat(new string[]{"sky gates: ", p.GetPlayerName(), " travelled ", (g.Cluster < 0) ? "home" : ("#" + g.Cluster), " -> ", (g.Target < 0) ? "home" : ("#" + g.Target), " (", island.Name, ")"}));
        }

        private static SkyIsland.Island IslandOf(Character c)
        {
            if (c == null || c.m_nview == null)
            {
                return null;
            }
            ZDO zdo = c.m_nview.GetZDO();
            int num = (zdo != null) ? zdo.GetInt(ZIsland, 0) : 0;
            if (num <= 0)
            {
                return null;
            }
            return s_islands.Find((SkyIsland.Island i) => i.Root != null && !i.Lite && IdOf(i) == num);
        }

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
                float num = (float)(character.GetZDOID().GetHashCode() & 1023) / 1023f;
                float num2 = island.Size * (0.35f + 0.25f * num);
                float num3 = 7f;
                float num4 = num * 3.1415927f * 2f + Time.time * num3 / num2 * ((num < 0.5f) ? 1f : -1f);
                float num5 = SkyIsland.TopAt(island, 0f, 0f, 0f) + 12f + 8f * Mathf.Sin(Time.time * 0.3f + num * 6f);
                Vector3 vector = island.Center + new Vector3(Mathf.Cos(num4) * num2, num5, Mathf.Sin(num4) * num2);
                ai.MoveTo(dt, vector, 2f, false);
                return true;
            }
            return false;
        }

        internal static float FootprintGround(float x, float z, float size)
        {
            float num = Mathf.Max(WorldGenerator.instance.GetHeight(x, z), ((ZoneSystem.instance != null) ? ZoneSystem.instance.m_waterLevel : 30f));
            for (int i = 0; i < 12; i++)
            {
                float num2 = (float)i * 3.1415927f / 6f;
                foreach (float num3 in new float[]{size * 0.3f, size * 0.6f})
                {
                    num = Mathf.Max(num, WorldGenerator.instance.GetHeight(x + Mathf.Cos(num2) * num3, z + Mathf.Sin(num2) * num3));
                }
            }
            return num;
        }

        private static bool SnapToTop(SkyIsland.Island isl, ref Vector3 world)
        {
            Transform transform = (isl.Root != null) ? isl.Root.transform.Find("Top") : null;
            MeshCollider meshCollider = (transform != null) ? transform.GetComponent<MeshCollider>() : null;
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
            foreach (object obj in isl.Root.transform)
            {
                Transform transform = (Transform)obj;
                if (transform.name.EndsWith("_sky"))
                {
                    bool flag = false;
                    foreach (Renderer renderer in transform.GetComponentsInChildren<Renderer>(true))
                    {
                        if (!(renderer is ParticleSystemRenderer))
                        {
                            Bounds bounds = renderer.bounds;
                            bounds.Expand(new Vector3(0f, 6f, 0f));
                            if (bounds.SqrDistance(world) < radius * radius)
                            {
                                flag = true;
                                break;
                            }
                        }
                    }
                    if (flag)
                    {
                        UnityEngine.Object.Destroy(transform.gameObject);
                    }
                }
            }
        }

        public static bool OnAnIsland(Vector3 point)
        {
            foreach (SkyIsland.Island island in s_islands)
            {
                if (!(island.Root == null) && (!island.Admin || !SkyIsland.IsAdminHere()))
                {
                    Vector3 vector = point - island.Center;
                    if (!(vector.y < -island.Size * 1.2f) && !(vector.y > 60f))
                    {
                        float num = Mathf.Atan2(vector.z, vector.x);
                        if (new Vector2(vector.x, vector.z).magnitude < SkyIsland.EdgeAt(island, (num < 0f) ? (num + 6.2831855f) : num) + 4f)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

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
                return Plugin.SkyIslandTest == null || Plugin.SkyIslandTest.Value;
            }
        }

        private static string Season()
        {
            try
            {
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

        private static void NewWorldCheck()
        {
            if (ZNetScene.instance == null || ZNetScene.instance == s_sceneFor)
            {
                return;
            }
            bool flag = ReferenceEquals(s_sceneFor, null); // a destroyed scene compares equal to null
            s_sceneFor = ZNetScene.instance;
            if (flag)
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

        internal static void Tick()
        {
            SkyIsland.NewWorldCheck();
            bool flag = s_built || s_islands.Exists((SkyIsland.Island i) => i.Admin && i.Root != null);
            if (flag && Time.time > s_nextGrass)
            {
                s_nextGrass = Time.time + 0.5f;
                SkyIsland.StreamGrass();
            }
            if (flag)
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
            if (flag && Time.time > s_nextLeash)
            {
                s_nextLeash = Time.time + 1f;
                try
                {
                    SkyIsland.WhereAmI();
                    SkyIsland.Leash();
                }
                catch (Exception ex2)
                {
                    Plugin.Log.LogWarning("sky island leash: " + ex2.Message);
                }
            }
            if (SkyIsland.On && ZNet.instance != null && !ZNet.instance.IsDedicated())
            {
                try
                {
                    SkyIsland.Stream();
                }
                catch (Exception ex3)
                {
                    Plugin.Log.LogWarning("sky islands world: " + ex3.Message);
                }
            }
            if (flag && Time.time > s_nextMonsters)
            {
                s_nextMonsters = Time.time + 5f;
                try
                {
                    SkyIsland.Monsters();
                }
                catch (Exception ex4)
                {
                    Plugin.Log.LogWarning("sky island monsters: " + ex4.Message);
                }
            }
            if (Time.time < s_next)
            {
                return;
            }
            s_next = Time.time + 2f;
            if (!SkyIsland.On)
            {
                SkyIsland.Clear();
                return;
            }
            if (flag && Time.time > s_nextSync)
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
                catch (Exception ex5)
                {
                    Plugin.Log.LogWarning("admin island: " + ex5.Message);
                }
            }
            Player localPlayer = Player.m_localPlayer;
            if (!(s_built || ZoneSystem.instance == null || ZNetScene.instance == null) && !(WorldGenerator.instance == null) && !(ZNet.instance == null) && !ZNet.instance.IsDedicated())
            {
                Vector3 vector;
                if (SkyIsland.FindSpawn(out vector))
                {
                    if (!(localPlayer != null) || Vector3.Distance(new Vector3(localPlayer.transform.position.x, 0f, localPlayer.transform.position.z), new Vector3(vector.x, 0f, vector.z)) <= StreamOut)
                    {
                        s_built = true;
                        s_copies.Clear();
                        SkyIsland.AssignThemes();
                        s_season = SkyIsland.Season();
                        foreach (SkyIsland.Island island in s_islands.ToArray())
                        {
                            if (!island.Admin && island.ClusterIndex < 0)
                            {
                                try
                                {
                                    Vector3 global = vector + new Vector3(island.Offset.x, 0f, island.Offset.y);
                                    global.y = FootprintGround(global.x, global.z, island.Size) + island.Height + 90f;
                                    SkyIsland.Build(island, global, false);
                                }
                                catch (Exception ex6)
                                {
                                    Plugin.Log.LogWarning(string.Format("sky island {0}: {1}", island.Name, ex6));
                                }
                            }
                        }
                        SkyIsland.Sync();
                        SkyIsland.StreamGrass();
                        try
                        {
                            SkyIsland.PlanWorld();
                            SkyIsland.Island island2 = s_islands.Find((SkyIsland.Island i) => !i.Admin && i.ClusterIndex < 0);
                            if (island2 != null)
                            {
                                SkyIsland.IslandGate(island2, -1);
                            }
                            SkyIsland.HomeShrines();
                        }
                        catch (Exception ex7)
                        {
                            Plugin.Log.LogWarning("sky gates: " + ex7.Message);
                        }
                    }
                }
            }
        }

        internal static void EnsureBuilt()
        {
            s_next = 0f;
            SkyIsland.Tick();
        }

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

        private static float N(SkyIsland.Island isl, float x, float z, float f)
        {
            return Mathf.PerlinNoise(x * f + 1000f + isl.Seed * 17.3f, z * f + 1000f - isl.Seed * 9.1f);
        }

        private static float N(SkyIsland.Island isl, float x, float z) => N(isl, x, z, 1f);

        private static float Smooth(float a, float b, float v)
        {
            float num = Mathf.Clamp01((v - a) / (b - a));
            return num * num * (3f - 2f * num);
        }
    }
}
