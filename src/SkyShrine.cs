/*
 * runs the sky-island layer of the local game: KeyTick polls about once a second for expired
 * admin-island keys and keyless visitors, PlanWorld lays archipelagos over the map from the world
 * seed, and Stream, polled every 0.4 s, builds, downgrades and unloads their islands by distance.
 * Hash must see s_worldSeed, which PlanWorld sets before any cluster is rolled, so the same seed
 * always gives the same layout. Sky shrines made from a runestone prefab link each cluster's
 * ground spot, its islands and the home islands by teleport, routed through ShrineUse and labelled
 * by ShrineHover. The state all of these share lives in the static s_clusters, s_islands,
 * s_shrineLook and s_homeShrine fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    public static partial class SkyIsland
    {
        /// <summary>
        /// throttled by s_nextKeyCheck to one pass per second; a keyless player near the admin
        /// island gets six seconds of grace, counted in s_intruderSince, before being moved.
        /// </summary>
        static void KeyTick()
        {
            if (Time.time < s_nextKeyCheck) return;
            s_nextKeyCheck = Time.time + 1f;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || p.IsTeleporting()) return;

            // just expired keys: tell them and take them away
            bool holding = false;
            // ToArray copies the item list first, so removing an expired key does not change the
            // collection being looped over.
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems().ToArray())
            {
                if (!IsKey(it)) continue;
                // a valid key only marks the player as holding; the loop keeps going so any other,
                // expired keys are still removed.
                if (Valid(it)) { holding = true; continue; }
                p.GetInventory().RemoveItem(it);
                p.Message(MessageHud.MessageType.Center, "Your Admin Island key crumbles to dust");
                Plugin.Log.LogInfo("admin island: a key expired");
            }

            // any of these resets the countdown, so every new keyless arrival starts again from
            // the full six seconds.
            if (IsAdminHere() || holding || !OnAdminIsland(p.transform.position, 25f))
            { s_intruderSince = -1f; return; }

            // a negative s_intruderSince means no countdown is running; the first keyless tick
            // starts it.
            if (s_intruderSince < 0f) s_intruderSince = Time.time;
            // example: countdown started at t=100, tick at t=103.2 gives left=2.8, which CeilToInt
            // shows as 3.
            float left = 6f - (Time.time - s_intruderSince);
            if (left > 0f)
            {
                // with one-second ticks the 1.9 s gap shows a warning about every second tick, so
                // the player roughly sees 6, 4, 2 before the move at left=0.
                if (Time.time - s_lastWarn > 1.9f)
                { s_lastWarn = Time.time; p.Message(MessageHud.MessageType.Center,
                    "Admin Island: no key detected. Leaving in " + Mathf.CeilToInt(left) + "..."); }
                return;
            }
            // cleared before the move so a later return is timed from scratch.
            s_intruderSince = -1f;
            Plugin.Log.LogInfo("admin island: " + p.GetPlayerName() + " had no key and was sent back to the spawn");
            SendNearSpawn(p, "Admin Island: no key. You were sent away.");
        }

        /// <summary>
        /// a positive Id wins; otherwise the island's place in s_islands plus one, which is 0 for
        /// an island not in the list. Planned islands carry Ids from 100000 up, so they never use
        /// the fallback.
        /// </summary>
        static int IdOf(Island isl) => isl.Id > 0 ? isl.Id : s_islands.IndexOf(isl) + 1;
        /// <summary>
        /// horizontal distance from the map origin as a 0..1 fraction of the world radius, the
        /// radius floored at 1000; example: radius 10000 and a center 5000 out gives 0.5.
        /// </summary>
        static float Far(Island isl) => Mathf.Clamp01(new Vector2(isl.Center.x, isl.Center.z).magnitude / Mathf.Max(1000f, WorldSize.Radius));

        // ---------- the procedural world: archipelagos scattered over the map ----------
        static void PlanWorld()
        {
            // a non-null s_clusters means the plan is done; it also waits until WorldGenerator
            // exists, since the seed and heights come from it.
            if (s_clusters != null || WorldGenerator.instance == null) return;
            s_clusters = new List<Cluster>();
            s_worldSeed = WorldGenerator.instance.GetSeed();
            float radius = WorldSize.Radius;
            // about 35 candidate cells cover the world's disc
            float cell = Mathf.Sqrt(Mathf.PI * radius * radius / 35f);
            int reach = Mathf.CeilToInt(radius / cell);
            List<(int x, int y, Vector2 p)> spots = new List<(int, int, Vector2)>();
            for (int cx = -reach; cx <= reach; cx++)
                for (int cy = -reach; cy <= reach; cy++)
                {
                    // seeded from the cell and salt 1, so a world seed always yields the same
                    // points; the jitter keeps each point in the middle half of its cell, so
                    // neighbours stay apart.
                    System.Random r = new System.Random(Hash(cx, cy, 1));
                    Vector2 p = new Vector2((cx + 0.25f + 0.5f * (float)r.NextDouble()) * cell,
                                            (cy + 0.25f + 0.5f * (float)r.NextDouble()) * cell);
                    // no spot within 1100 of the origin or within 500 of the world edge.
                    if (p.magnitude < 1100f || p.magnitude > radius - 500f) continue;
                    spots.Add((cx, cy, p));
                }
            float chance = 1f;
            foreach (var (cx, cy, p) in spots)
            {
                // a second per-cell generator (salt 2) rolls everything about the cluster, kept
                // apart from the position roll.
                System.Random r = new System.Random(Hash(cx, cy, 2));
                if (r.NextDouble() > chance) continue;
                // a cluster whose center ground lies more than 2 below sea level never gets a
                // ground shrine; others get one three times in four.
                bool lowCore = WorldGenerator.instance.GetHeight(p.x, p.y) < ZoneSystem.instance.m_waterLevel - 2f;
                Cluster cl = new Cluster { Index = s_clusters.Count, Center = p, HasShrine = !lowCore && r.NextDouble() < 0.75 };
                // Next(2, 6) returns 2 to 5, so a cluster has 3 to 6 islands.
                int pieces = 1 + r.Next(2, 6);
                for (int i = 0; i < pieces; i++)
                {
                    // the first island sits on the cluster center, is larger (85 to 130) and may
                    // be any of four shapes; the rest lie 110 to 250 away, size 45 to 85, half
                    // Blob and half Shard.
                    bool main = i == 0;
                    float a = (float)r.NextDouble() * Mathf.PI * 2f;
                    float d = main ? 0f : 110f + (float)r.NextDouble() * 140f;
                    Shape[] roll = main ? new[] { Shape.Blob, Shape.Long, Shape.Twin, Shape.Mesa }
                                       : new[] { Shape.Blob, Shape.Shard, Shape.Shard, Shape.Blob };
                    // Id = 100000 + cluster*10 + i stays unique because i never reaches 10; Seed
                    // is a 16-bit slice of a per-island hash, and Height of 230 to 330 is added
                    // above the ground later in Stream.
                    cl.Islands.Add(new Island {
                        Id = 100000 + cl.Index * 10 + i,
                        Shape = roll[r.Next(roll.Length)],
                        Size = main ? 85f + (float)r.NextDouble() * 45f : 45f + (float)r.NextDouble() * 40f,
                        Offset = new Vector2(Mathf.Cos(a) * d, Mathf.Sin(a) * d),
                        Height = 230f + (float)r.NextDouble() * 100f,
                        Seed = Hash(cx, cy, 10 + i) & 0xFFFF,
                        Biome = Heightmap.Biome.Meadows,
                        ClusterIndex = cl.Index
                    });
                }
                s_clusters.Add(cl);
            }
            Plugin.Log.LogInfo("sky islands: " + s_clusters.Count + " archipelagos across the world (" +
                s_clusters.Sum(c => c.Islands.Count) + " islands, from " + spots.Count + " candidate spots)");
        }

        /// <summary>
        /// each input is scaled by a large constant and XORed (multiplication binds before ^), then
        /// shifted and remixed; unchecked lets the products wrap, and the final mask clears the
        /// sign bit so the result is a non-negative Random seed.
        /// </summary>
        static int Hash(int a, int b, int c)
        {
            unchecked
            {
                int h = s_worldSeed * 73856093 ^ a * 19349663 ^ b * 83492791 ^ c * 2654435;
                h = (h ^ (h >> 13)) * 1274126177;
                return (h ^ (h >> 16)) & 0x7FFFFFFF;
            }
        }

        /// <summary>
        /// per tick it visits clusters in order and builds at most one island overall: beyond
        /// FarOut a cluster is unloaded, nearer than StreamIn islands are built full, up to
        /// StreamOut full ones are kept, and farther out they are rebuilt lite.
        /// </summary>
        static void Stream()
        {
            if (Time.time < s_nextStream) return;
            s_nextStream = Time.time + 0.4f;
            Player p = Player.m_localPlayer;
            if (p == null || ZNetScene.instance == null || ZoneSystem.instance == null) return;
            PlanWorld();
            if (s_clusters == null) return;
            Vector2 here = new Vector2(p.transform.position.x, p.transform.position.z);
            foreach (Cluster cl in s_clusters)
            {
                // a HoldUntil in the future on the first island pauses the whole cluster.
                if (cl.Islands[0].HoldUntil > Time.time) continue;
                float d = (cl.Center - here).magnitude;
                if (d > FarOut) { if (cl.Islands.Exists(i => i.Root != null)) Unload(cl); continue; }
                bool near = d < StreamIn, keepFull = d < StreamOut;
                // picks an island that is unbuilt, lite while the player is near (upgrade), or
                // full once past StreamOut (downgrade); islands between StreamIn and StreamOut
                // that are unbuilt come out lite.
                Island next = cl.Islands.Find(i => i.Root == null || (near && i.Lite) || (!keepFull && !i.Lite));
                if (next == null)
                {
                    // with nothing left to rebuild, the ground shrine follows the near band: made
                    // when near and the cluster has one, destroyed when not.
                    if (near && cl.Shrine == null && cl.HasShrine) GroundShrine(cl);
                    if (!near && cl.Shrine != null) GameObject.Destroy(cl.Shrine);
                    continue;
                }
                // unbuilt islands wait until within FarIn, while rebuilds of existing ones go
                // ahead at any distance.
                if (next.Root == null && d > FarIn) continue;
                try
                {
                    if (next.Root != null) { GameObject.Destroy(next.Root); next.Root = null; next.GrassPatches.Clear(); }
                    // the theme is rolled once and cached on the island, so every rebuild keeps
                    // the same look and name.
                    if (next.Theme == null)
                        next.Theme = RollTheme(new System.Random(next.Seed * 7919 + s_worldSeed));
                    next.Biome = next.Theme.Ground;
                    next.Name = next.Theme.Name;
                    Vector3 c = new Vector3(cl.Center.x + next.Offset.x, 0f,
                                            cl.Center.y + next.Offset.y);
                    // the island floats Height above the ground under its footprint.
                    c.y = FootprintGround(c.x, c.z, next.Size) + next.Height;
                    if (!s_islands.Contains(next)) s_islands.Add(next);
                    Build(next, c, !near);
                    // only full builds get a shrine, and only the first island of a cluster gets
                    // the gate.
                    if (near) { IslandShrine(next); if (next == cl.Islands[0]) IslandGate(next, cl.Index); Sync(); }
                    return; // one build per tick: the spike of a whole archipelago is the hitch
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("sky islands: cluster " + cl.Index + ": " + e.Message);
                    // a placeholder root stops the island counting as unbuilt, so a failing build
                    // is not retried every tick; Unload later destroys it with the rest.
                    if (next.Root == null) next.Root = new GameObject("CB_SkyIsland_failed");
                    return;
                }
            }
        }

        /// <summary>
        /// Theme and the plan stay on each island, so a reload rebuilds the same islands; cl.Shrine
        /// is left set, but Unity's == null reports a destroyed object as null, so Stream sees it
        /// gone.
        /// </summary>
        static void Unload(Cluster cl)
        {
            foreach (Island i in cl.Islands)
            {
                if (i.Root != null) GameObject.Destroy(i.Root);
                i.Root = null; i.GrassPatches.Clear(); s_islands.Remove(i);
            }
            if (cl.Shrine != null) GameObject.Destroy(cl.Shrine);
        }

        static void ClearWorld()
        {
            // same teardown as Unload for every cluster, with the plan itself kept.
            if (s_clusters == null) return;
            foreach (Cluster cl in s_clusters)
            {
                foreach (Island i in cl.Islands)
                {
                    if (i.Root != null) GameObject.Destroy(i.Root);
                    i.Root = null; i.GrassPatches.Clear(); s_islands.Remove(i);
                }
                if (cl.Shrine != null) GameObject.Destroy(cl.Shrine);
            }
        }

        // ---------- sky shrines: a way up and a way back through the islands ----------

        // the rune pedestal already exists in the game: show that, light up to say "mine"
        static GameObject ShrineModel()
        {
            // cached only once found; while no candidate exists the search runs again on every
            // call.
            if (s_shrineLook != null) return s_shrineLook;
            // tries these prefab names in order, then falls back to any prefab whose name holds
            // "runestone" and has a mesh renderer.
            foreach (string n in new[] { "Vegvisir_Eikthyr", "RuneStone_Meadows", "Runestone_Meadows", "BossStone_Eikthyr" })
            {
                GameObject g = ZNetScene.instance.GetPrefab(n);
                if (g != null) { s_shrineLook = g; break; }
            }
            if (s_shrineLook == null)
                foreach (GameObject g in ZNetScene.instance.m_prefabs)
                    if (g != null && g.name.ToLowerInvariant().Contains("runestone") && g.GetComponentInChildren<MeshRenderer>(true) != null)
                    { s_shrineLook = g; break; }
            Plugin.Log.LogInfo("sky shrines: look of '" + (s_shrineLook != null ? s_shrineLook.name : "none") + "'");
            return s_shrineLook;
        }

        static GameObject MakeShrine(Transform parent, Vector3 worldPos, string label)
        {
            GameObject model = ShrineModel();
            GameObject go = model != null
                ? ShapeCopy(model, false)
                : GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.name = "CB_SkyShrine";
            // worldPositionStays is true, so the position and rotation set next are world values
            // whatever the parent is.
            if (parent != null) go.transform.SetParent(parent, true);
            go.transform.position = worldPos;
            go.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            go.SetActive(true);
            FitSize(go, 4.5f);
            // the rune pedestal is cosmetic and tiny: the touchable part is a big pillar
            // of light, so there is no button left to miss
            GameObject touch = new GameObject("Touch");
            touch.transform.SetParent(go.transform, false);
            touch.layer = LayerMask.NameToLayer("piece"); // hovering and the Use key both test it
            CapsuleCollider cap = touch.AddComponent<CapsuleCollider>();
            cap.height = 3f; cap.radius = 0.8f; cap.center = Vector3.up * 1.5f;
            // the collider is a child of the scaled model, so dividing by its x scale keeps the
            // capsule at world size; example: a model at scale 0.5 gives the touch child scale 2.
            // The 0.01 floor avoids dividing by zero.
            touch.transform.localScale = Vector3.one / Mathf.Max(0.01f, go.transform.localScale.x);
            GameObject glow = new GameObject("Glow");
            glow.transform.SetParent(go.transform, false);
            // placed by world position after parenting, so the light sits 2.5 above the base
            // whatever the model's scale.
            glow.transform.position = worldPos + Vector3.up * 2.5f;
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.55f, 0.75f, 1f);
            light.range = 9f;
            light.intensity = 1.6f;
            light.shadows = LightShadows.None;
            // the SkyShrine lives on the touch child, so callers reach it with
            // GetComponentInChildren.
            touch.AddComponent<SkyShrine>().Label = label;
            return go;
        }

        // the way up from below: a shrine on the ground beside the first island, standing
        // on a flat stone where the sea covers the spot
        static void GroundShrine(Cluster cl)
        {
            Island isl = cl.Islands[0];
            // needs the first island built, since the spot is taken from its center.
            if (isl.Root == null) return;
            Vector3 c = new Vector3(isl.Center.x + 6f, 0f, isl.Center.z + 6f);
            float ground = WorldGenerator.instance.GetHeight(c.x, c.z);
            float water = ZoneSystem.instance.m_waterLevel;
            // on land the shrine stands on the terrain, over sea it stands at water level.
            c.y = Mathf.Max(ground, water);
            cl.Shrine = MakeShrine(null, c, "rise");
            // the cluster index links the shrine back to its cluster for ShrineUse and
            // ShrineHover.
            cl.Shrine.GetComponentInChildren<SkyShrine>().Cluster = cl.Index;
            if (ground < water)
            {
                GameObject rock = ZNetScene.instance.GetPrefab("rock4_coast");
                if (rock != null)
                {
                    GameObject stone = ShapeCopy(rock, false);
                    stone.transform.SetParent(cl.Shrine.transform, true);
                    stone.transform.position = c + Vector3.down * 1.2f;
                    // a coastal rock flattened to a wide slab 1.2 under the shrine serves as its
                    // footing; as a child of the shrine it is destroyed with it.
                    stone.transform.localScale = Vector3.Scale(stone.transform.localScale, new Vector3(2.2f, 0.4f, 2.2f));
                    stone.SetActive(true);
                }
            }
        }

        // the island shrine stands in the crater on the island itself
        static void IslandShrine(Island isl)
        {
            // admin and lite islands get no shrine.
            if (isl.Root == null || isl.Admin || isl.Lite) return;
            // the shrine is offset from the center by 6% and 4% of the island size; example: size
            // 100 gives (6, 4).
            Vector2 dv = new Vector2(isl.Size * 0.06f, isl.Size * 0.04f);
            Vector3 c = isl.Center + new Vector3(dv.x, TopAt(isl, dv.x, dv.y, 0.08f), dv.y);
            SnapToTop(isl, ref c);
            c.y -= 0.1f; // set into the cup
            ClearAround(isl, c, 4f);
            SkyShrine sh = MakeShrine(isl.Root.transform, c, "island").GetComponentInChildren<SkyShrine>();
            sh.Cluster = isl.ClusterIndex;
            sh.IslandId = IdOf(isl);
        }

        // a spot a little off the pedestal: safe to carry someone down to
        static Vector3 TopSpot(Island isl)
        {
            // the same offset moved 3 back in x and 2 on in z; example: size 100 gives (3, 6),
            // about 3.6 from the shrine at (6, 4), then 1.5 up so the player drops onto the
            // surface.
            Vector2 dv = new Vector2(isl.Size * 0.06f - 3f, isl.Size * 0.04f + 2f);
            Vector3 c = isl.Center + new Vector3(dv.x, TopAt(isl, dv.x, dv.y, 0.08f), dv.y);
            SnapToTop(isl, ref c);
            return c + Vector3.up * 1.5f;
        }

        // the home skies above your own region: the first island is the way in
        static List<Island> HomeIslands() =>
            s_islands.FindAll(i => !i.Admin && i.ClusterIndex < 0 && i.Root != null);

        // idempotent: creates the ground shrine and re-puts an island shrine on any
        // island still missing one, so a late-finishing island grows its shrine then
        static void HomeShrines()
        {
            Vector3 spawn;
            // nothing is placed until a spawn point is known.
            if (!FindSpawn(out spawn)) return;
            if (s_homeShrine == null)
            {
                Vector3 c = spawn + new Vector3(22f, 0f, 14f); // clear land a few paces off the spawn
                c.y = Mathf.Max(WorldGenerator.instance.GetHeight(c.x, c.z), ZoneSystem.instance.m_waterLevel);
                s_homeShrine = MakeShrine(null, c, "rise");
                s_homeShrine.GetComponentInChildren<SkyShrine>().Cluster = -1;
            }
            foreach (Island isl in HomeIslands())
                if (isl.Root.transform.Find("CB_SkyShrine") == null)
                {
                    IslandShrine(isl);
                    SkyShrine sh = isl.Root.GetComponentInChildren<SkyShrine>();
                    // IslandShrine copied the island's negative ClusterIndex; -1 is the value
                    // ShrineUse routes to HomeShrineUse.
                    if (sh != null) sh.Cluster = -1;
                }
        }

        // a sky shrine: step off onto the island you are standing on (rise), along the
        // chain between islands (the second shrine), or back down to the ground shrine
        internal static void ShrineUse(SkyShrine sh, Player p, bool alt)
        {
            // -1 marks home shrines, handled by their own routine.
            if (sh.Cluster == -1) { HomeShrineUse(sh, p, alt); return; }
            if (s_clusters == null || sh.Cluster < 0 || sh.Cluster >= s_clusters.Count) return;
            Cluster cl = s_clusters[sh.Cluster];
            // detaches the player (from a seat or similar) before any teleport.
            if (p.IsAttached()) p.AttachStop();
            if (sh.Label == "rise")
            {
                Island isl = cl.Islands[0];
                if (isl.Root == null) { p.Message(MessageHud.MessageType.Center, "The island above is still forming..."); return; }
                p.TeleportTo(TopSpot(isl), p.transform.rotation, true);
                p.Message(MessageHud.MessageType.Center, "The wisps lift you to " + isl.Name);
                return;
            }
            // a cluster without a ground shrine has no way down, so its shrines only move along
            // the chain.
            if (alt || !cl.HasShrine)
            {
                // the next island in the chain (wraps around, so none is stranded)
                int at = cl.Islands.FindIndex(x => IdOf(x) == sh.IslandId);
                // if the shrine's island is not found, at is -1 and the walk starts from the first
                // island; each island is tried once, skipping unbuilt ones and the current one,
                // and if none qualifies nothing happens.
                for (int s = 1; s <= cl.Islands.Count; s++)
                {
                    Island isl = cl.Islands[(at + s) % cl.Islands.Count];
                    if (isl.Root == null || IdOf(isl) == sh.IslandId) continue;
                    p.TeleportTo(TopSpot(isl), p.transform.rotation, true);
                    p.Message(MessageHud.MessageType.Center, "On to " + isl.Name);
                    return;
                }
                return;
            }
            // lands 3 east and 0.5 above the ground shrine, or on the terrain at the cluster
            // center when that shrine is not present.
            Vector3 landing = cl.Shrine != null
                ? cl.Shrine.transform.position + new Vector3(3f, 0.5f, 0f)
                : new Vector3(cl.Center.x, WorldGenerator.instance.GetHeight(cl.Center.x, cl.Center.y) + 1f, cl.Center.y);
            p.TeleportTo(landing, p.transform.rotation, true);
            p.Message(MessageHud.MessageType.Center, "The wisps set you down");
        }

        // the home skies: the first island rises from this shrine, the second down from
        // its own, and either one comes back here
        static void HomeShrineUse(SkyShrine sh, Player p, bool alt)
        {
            List<Island> home = HomeIslands();
            // with no home islands built every use does nothing.
            if (home.Count == 0) return;
            if (p.IsAttached()) p.AttachStop();
            if (sh.Label == "rise")
            {
                p.TeleportTo(TopSpot(home[0]), p.transform.rotation, true);
                p.Message(MessageHud.MessageType.Center, "The wisps lift you to " + home[0].Name);
                return;
            }
            if (alt)
            {
                int at = home.FindIndex(x => IdOf(x) == sh.IslandId);
                // an unknown IslandId gives index -1, so (-1+1) % n picks the first island; with
                // one island, next is the same one.
                Island next = home[(at + 1) % home.Count];
                p.TeleportTo(TopSpot(next), p.transform.rotation, true);
                p.Message(MessageHud.MessageType.Center, "On to " + next.Name);
                return;
            }
            // without a home ground shrine the player is teleported to where they already stand.
            Vector3 landing = s_homeShrine != null ? s_homeShrine.transform.position + new Vector3(3f, 0.5f, 0f) : p.transform.position;
            p.TeleportTo(landing, p.transform.rotation, true);
            p.Message(MessageHud.MessageType.Center, "The wisps set you down");
        }

        internal static string ShrineHover(SkyShrine sh)
        {
            // Localize replaces the $KEY_ tokens with the player's bound keys; home shrines skip
            // the cluster lookup.
            if (sh.Cluster == -1)
                return Localization.instance.Localize(sh.Label == "rise"
                    ? "Sky Shrine\n[<color=yellow><b>$KEY_Use</b></color>] Rise to the islands above"
                    : "Sky Shrine\n[<color=yellow><b>$KEY_Use</b></color>] Descend\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Next island");
            if (s_clusters == null || sh.Cluster < 0 || sh.Cluster >= s_clusters.Count) return "Sky Shrine";
            Cluster cl = s_clusters[sh.Cluster];
            if (sh.Label == "rise")
                return Localization.instance.Localize("Sky Shrine\n[<color=yellow><b>$KEY_Use</b></color>] Rise to " + cl.Islands[0].Name);
            // the wording matches ShrineUse: a cluster without a ground shrine offers only the
            // next island.
            return Localization.instance.Localize(cl.HasShrine
                ? "Sky Shrine\n[<color=yellow><b>$KEY_Use</b></color>] Descend\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Next island"
                : "Sky Shrine\n[<color=yellow><b>$KEY_Use</b></color>] Next island\n<color=#888888>No way down from here: only wings bring you back</color>");
        }
    }
}
