/*
 * Spawns sky-island monsters and keeps them on their islands, places and rebuilds the Admin
 * Island, answers the skyisland console command, and makes and uses timed Admin Island keys.
 * Monsters checks each built island at most once every 30 to 60 seconds, counts the creatures
 * standing there and calls Spawn for one more when it is short. Spawn and Leash both use OpenSpot
 * to pick a place on the ground. The Admin Island's spot is stored as a ZoneSystem global key
 * whose value looks like "x_y_z": SetAdminSpot writes it, and AdminIsland and AdminSpot read it
 * back. GiveKey writes an expiry time into a key item's custom data, and UseKey checks that time
 * before teleporting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Selnovia
{
    // Monsters on the sky islands, the Admin Island and its keys.
    public static partial class SkyIsland
    {
        /// <summary>
        /// For each island, the local player does the spawning only when no other player is more
        /// than a metre closer to the island's centre. Because of that, two clients standing at the
        /// same island do not both add monsters.
        /// </summary>
        private static void Monsters()
        {
            var me = Player.m_localPlayer;
            // If the config entry is missing, monsters stay on. They are only switched off when
            // the entry exists and is false.
            if (me == null || me.IsDead() || (Plugin.SkyIslandMonsters != null && !Plugin.SkyIslandMonsters.Value)) return;

            var pool = MonsterPool();
            if (pool.Count == 0) return;

            foreach (var isl in s_islands)
            {
                // the Admin Island keeps none at all
                if (isl.Admin || isl.Root == null || isl.Lite || Time.time < isl.NextSpawn) continue;
                var c = isl.Center;
                var mp = me.transform.position;
                // An island is only handled while the player is within 160 m of its centre
                // horizontally and within 140 m of it vertically.
                if (new Vector2(mp.x - c.x, mp.z - c.z).magnitude > 160f || Mathf.Abs(mp.y - c.y) > 140f) continue;

                bool busy = true;
                // The busy flag is cleared as soon as another player's distance to the centre,
                // plus 1 m, is still less than ours. Example: another player at 50 m and us at 52
                // m means we skip this island.
                foreach (var other in Player.GetAllPlayers())
                    if (other != me && Vector3.Distance(other.transform.position, c) + 1f < Vector3.Distance(mp, c)) { busy = false; break; }
                if (!busy) continue;

                // homes: fewer, easier monsters; other islands: a few more, scaled by size
                bool home = isl.ClusterIndex < 0 && !isl.Admin;
                // Worked example for Size 120: a home wants 1 + round(2) = 3 monsters, and an
                // archipelago island wants 2 + round(3) = 5.
                int want = home
                    ? 1 + Mathf.RoundToInt(isl.Size / 60f)
                    : 2 + Mathf.RoundToInt(isl.Size / 40f);

                // count standing ones (including ones saved from before islands were marked)
                int have = 0;
                foreach (var ch in Character.GetAllCharacters())
                {
                    // Players, dead creatures and tamed creatures are left out of the count, so
                    // tamed animals brought to an island never hold back spawning.
                    if (ch == null || ch.IsPlayer() || ch.IsDead() || ch.IsTamed()) continue;
                    var tp = ch.transform.position;
                    // A creature counts when it is within 0.65 × Size of the centre horizontally
                    // and between 30 m below and 40 m above the centre. Example: Size 100 gives a
                    // 65 m radius.
                    if (new Vector2(tp.x - c.x, tp.z - c.z).magnitude >= isl.Size * 0.65f || tp.y <= c.y - 30f || tp.y >= c.y + 40f) continue;
                    have++;
                    // Only the owner writes to the ZDO. Creatures that carry no island id yet are
                    // tagged with this island's id, the same tag Spawn writes.
                    if (ch.m_nview != null && ch.m_nview.IsOwner() && ch.m_nview.GetZDO().GetInt(ZIsland, 0) == 0)
                        ch.m_nview.GetZDO().Set(ZIsland, IdOf(isl), false);
                }
                // The timer is reset whether or not a spawn follows. As a result, each island gets
                // at most one new monster per 30 to 60 seconds, and chests are checked on the same
                // beat.
                isl.NextSpawn = Time.time + UnityEngine.Random.Range(30f, 60f);

                // pickups here too
                try { Chests(isl); } catch (Exception e) { Plugin.Log.LogWarning("sky chests: " + e.Message); }

                // At most one monster is added per pass, even when the island is several short.
                if (have < want)
                    Spawn(isl, home ? HomeMonster(pool) : ThemedMonster(isl, pool));
            }
        }

        // a random spot on this island, off tree trunks, just above the ground
        private static bool OpenSpot(Island isl, out Vector3 at)
        {
            // Makes up to 12 attempts. If every attempt lands near a tree, at stays zero and false
            // is returned, so callers must check the result.
            at = Vector3.zero;
            bool ok = false;
            for (int t = 0; t < 12 && !ok; t++)
            {
                float an = UnityEngine.Random.Range(0f, 6.2831855f);
                // Taking the square root of a uniform value spreads points evenly over the area
                // instead of bunching them at the centre. The result is a fraction from 0 to 0.6
                // of the edge distance at this angle.
                float r = Mathf.Sqrt(UnityEngine.Random.value) * 0.6f;
                float dist = EdgeAt(isl, an) * r;
                float x = Mathf.Cos(an) * dist, z = Mathf.Sin(an) * dist;

                bool clear = true;
                // Tree positions are compared with the x/z offsets from the island's centre. The
                // value 9 is 3 m squared, so a spot must be at least 3 m from every trunk.
                foreach (var tr in isl.Trees)
                    if ((new Vector2(x, z) - tr).sqrMagnitude < 9f) { clear = false; break; }
                if (!clear) continue;

                // The spot is 0.6 m above the surface height that TopAt gives for this offset.
                at = isl.Center + new Vector3(x, TopAt(isl, x, z, r) + 0.6f, z);
                ok = true;
            }
            return ok;
        }

        // ground-appropriate from the island's own list when it has one, most of the time
        private static GameObject ThemedMonster(Island isl, List<GameObject> pool)
        {
            // When the island's theme has keywords, about 60% of spawns try them. Each keyword is
            // matched as a substring of the lowercased prefab name, so a keyword with capital
            // letters never matches. If nothing matches, the draw falls back to the whole pool.
            if (isl.Theme != null && isl.Theme.Monsters.Length > 0 && UnityEngine.Random.value < 0.6f)
            {
                var own = pool.FindAll(p =>
                {
                    var n = p.name.ToLowerInvariant();
                    foreach (var kw in isl.Theme.Monsters)
                        if (n.Contains(kw)) return true;
                    return false;
                });
                if (own.Count > 0) return own[UnityEngine.Random.Range(0, own.Count)];
            }
            return pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        // homes: gentler spawns than the archipelagos
        private static void SpawnHome(Island isl, GameObject prefab, Vector3 at)
        {
            // training ground levels: always level 1 or 2
            var att = (Aspect)UnityEngine.Random.Range(1, 11);
            // About 20% of home monsters get a second aspect. The loop re-rolls until it differs
            // from the first; values 1 to 10 are drawn.
            var aff = Aspect.None;
            if (UnityEngine.Random.value < 0.2f)
                do { aff = (Aspect)UnityEngine.Random.Range(1, 11); } while (aff == att);
            // At homes the odds are 6% for alpha and 35% for a single trait, drawn with false
            // passed to RandomTrait.
            bool alpha = UnityEngine.Random.value < 0.06f;
            var traits = new List<Trait>();
            if (UnityEngine.Random.value < 0.35f) traits.Add(Genes.RandomTrait(false));

            // The pending aspect, shiny flag and gene data are set right before Instantiate, and
            // nothing else is created in between. Keep this order if you add steps.
            Aspects.PendingAspect = att;
            Aspects.PendingShiny = UnityEngine.Random.value < 0.03f;
            Genes.SetPending(new Genes.Data { Aspect2 = aff, Traits = Genes.Join(traits), Alpha = alpha });

            // The monster gets a random yaw and stays upright.
            var ch = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)).GetComponent<Character>();
            // Three quarters of home monsters are level 1 and the rest are level 2.
            int level = UnityEngine.Random.value < 0.75f ? 1 : 2;
            // If the prefab has no Character, no level or island tag is set and the object stays
            // as it was created.
            if (ch != null) { ch.SetLevel(level); ch.m_nview.GetZDO().Set(ZIsland, IdOf(isl), false); }
            Plugin.Log.LogInfo("sky island monsters (training ground): " + Utils.GetPrefabName(prefab) + " on '" + isl.Name + "' (level " + level + ", " + att + (aff != Aspect.None ? "/" + aff : "") + (alpha ? ", ALPHA" : "") + (traits.Count > 0 ? ", " + traits[0] : "") + ")");
        }

        // homes: an easy home kind when there is one, else anything in the pool
        private static GameObject HomeMonster(List<GameObject> pool)
        {
            // Names containing elite, shaman or brute are rejected even when they also contain a
            // home keyword. The rest are kept only if they contain an entry from s_homeKinds.
            var easy = pool.FindAll(p =>
            {
                var n = p.name.ToLowerInvariant();
                if (n.Contains("elite") || n.Contains("shaman") || n.Contains("brute")) return false;
                foreach (var kw in s_homeKinds)
                    if (n.Contains(kw)) return true;
                return false;
            });
            return easy.Count > 0 ? easy[UnityEngine.Random.Range(0, easy.Count)] : pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        /// <summary>
        /// Picks a spot and rolls the monster's aspects, alpha status, traits and level, then
        /// creates it and tags it with the island's id.
        /// </summary>
        private static void Spawn(Island isl, GameObject prefab)
        {
            // With no open spot the spawn is dropped. Monsters has already reset the timer, so the
            // next try comes 30 to 60 seconds later.
            if (!OpenSpot(isl, out var at)) return;

            // Home islands are those outside any cluster that are not the Admin Island, the same
            // test Monsters uses.
            if (isl.ClusterIndex < 0 && !isl.Admin) { SpawnHome(isl, prefab, at); return; }

            var a = (Aspect)UnityEngine.Random.Range(1, 11);
            Aspect aff;
            // Every archipelago monster gets two different aspects. The loop re-draws the second
            // one until it differs from the first.
            do { aff = (Aspect)UnityEngine.Random.Range(1, 11); } while (aff == a);
            // out toward the edge of the world, the good stuff turns up: dangerous gets likely,
            // levels climb, and more traits show up
            float far = isl.ClusterIndex >= 0 ? Far(isl) : 0.5f;
            // On cluster islands the alpha chance grows with Far: for example, far 0.5 gives 0.15
            // + 0.2 = 35%. Outside a cluster the chance is a flat 35%, with far fixed at 0.5.
            bool alpha = UnityEngine.Random.value < (isl.ClusterIndex >= 0 ? 0.15f + 0.4f * far : 0.35f);
            var traits = new List<Trait>();
            // Alphas draw 2 or 3 traits and others draw 1 or 2. A duplicate draw is dropped rather
            // than re-rolled, so a monster can end up with fewer traits.
            int want = alpha ? UnityEngine.Random.Range(2, 4) : UnityEngine.Random.Range(1, 3);
            for (int t = 0; t < want; t++)
            {
                var tr = Genes.RandomTrait(alpha);
                if (!traits.Contains(tr)) traits.Add(tr);
            }

            Aspects.PendingAspect = a;
            // The shiny chance is 5% here, against 3% at homes.
            Aspects.PendingShiny = UnityEngine.Random.value < 0.05f;
            Genes.SetPending(new Genes.Data { Aspect2 = aff, Traits = Genes.Join(traits), Alpha = alpha });

            var ch = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)).GetComponent<Character>();
            // Monsters outside a cluster are level 3, or level 4 with 30% odds. In a cluster, far
            // below 0.3 gives level 2 or 3 evenly, 0.3 to 0.65 gives level 3, and beyond that
            // gives level 4 with 60% odds. Example: far 0.8 gives a level 4 monster 60% of the
            // time.
            int level = isl.ClusterIndex < 0
                ? (UnityEngine.Random.value < 0.3f ? 4 : 3)
                : (far < 0.3f ? (UnityEngine.Random.value < 0.5f ? 2 : 3) : far < 0.65f ? 3 : (UnityEngine.Random.value < 0.6f ? 4 : 3));
            if (ch != null) { ch.SetLevel(level); ch.m_nview.GetZDO().Set(ZIsland, IdOf(isl), false); }
            Plugin.Log.LogInfo("sky island monsters: " + Utils.GetPrefabName(prefab) + " on '" + isl.Name + "' (level " + level + ", " + a + "/" + aff + (alpha ? ", ALPHA" : "") + ", " + string.Join(" ", traits.ToArray()) + ")");
        }

        /// <summary>
        /// Runs over every live creature this client owns that IslandOf links to an island. It
        /// narrows the creature's wander range, checks whether it is out of bounds, and after a
        /// grace period puts it back on a fresh open spot.
        /// </summary>
        private static void Leash()
        {
            foreach (var ch in Character.GetAllCharacters())
            {
                if (ch == null || ch.IsPlayer() || ch.IsDead()) continue;
                if (ch.m_nview == null || !ch.m_nview.IsValid() || !ch.m_nview.IsOwner()) continue;
                var isl = IslandOf(ch);
                if (isl == null) continue; // not one of ours

                var baseAI = ch.GetBaseAI();
                // Using Min means the range only ever shrinks, to at most 0.3 × Size, so repeated
                // passes never widen it.
                if (baseAI != null) baseAI.m_randomMoveRange = Mathf.Min(baseAI.m_randomMoveRange, isl.Size * 0.3f);

                var pos = ch.transform.position;
                var rel = pos - isl.Center;
                float ang = Mathf.Atan2(rel.z, rel.x);
                // Atan2 returns values from −π to π. Negative angles are shifted into 0 to 2π, the
                // range OpenSpot uses when it calls EdgeAt.
                float edge = EdgeAt(isl, ang < 0 ? ang + 6.2831855f : ang);
                float horiz = new Vector2(rel.x, rel.z).magnitude;

                // A creature is out of bounds when it is more than 2 m past the edge (12 m if
                // flying), more than 15 m below the centre's surface, or more than 30 m above the
                // centre (45 m if flying).
                bool straying = horiz > edge + (ch.IsFlying() ? 12f : 2f)
                    || rel.y < TopAt(isl, 0f, 0f, 0f) - 15f
                    || rel.y > (ch.IsFlying() ? 45f : 30f);

                // give them a few seconds to get back before catching them
                var id = ch.GetZDOID();
                // Being back in bounds clears the record, so a later stray starts a fresh grace
                // period.
                if (!straying) { s_strayingSince.Remove(id); continue; }
                // The first pass that sees a creature stray only records the time.
                if (!s_strayingSince.TryGetValue(id, out var since)) { s_strayingSince[id] = Time.time; continue; }
                // The grace period is 2 seconds for walkers and 4 seconds for fliers. Example: a
                // walker first seen at t = 10 is moved back on the first pass after t = 12.
                if (Time.time - since < (ch.IsFlying() ? 4f : 2f)) continue;
                s_strayingSince.Remove(id);

                // too far out of bounds: put them back on the island
                if (!OpenSpot(isl, out var home)) continue;
                // The record has already been removed at this point. If OpenSpot failed, the
                // creature simply starts a new grace period.
                ch.transform.position = home;
                // The rigidbody is moved as well as the transform, and its velocity is zeroed, so
                // a falling creature does not keep its fall speed after it is placed back.
                if (ch.m_body != null) { ch.m_body.position = home; ch.m_body.linearVelocity = Vector3.zero; }
                // Targets and alert state are cleared so the creature does not head straight back
                // toward whatever pulled it off the island.
                if (baseAI is MonsterAI ma) { ma.m_targetCreature = null; ma.m_targetStatic = null; }
                if (baseAI != null) baseAI.SetAlerted(false);
                Plugin.Log.LogInfo("sky island monsters: " + Utils.GetPrefabName(ch.gameObject) + " strayed from '" + isl.Name + "' (" + (ch.IsFlying() ? "flying" : "fell/walked") + " " + (horiz - edge).ToString("0") + " m past the edge, " + rel.y.ToString("0") + " m up), brought back");
            }
        }

        // Only admins can place the Admin Island; the server itself counts as admin too.
        internal static bool IsAdminHere()
        {
            // A dedicated or hosting server passes this check even when it has no admin flag.
            return AdminNet.IsAdmin || (ZNet.instance != null && ZNet.instance.IsServer());
        }

        /// <summary>
        /// A null spot only removes the key. Otherwise the old key is removed first, so only one
        /// spot exists at a time.
        /// </summary>
        private static void SetAdminSpot(Vector3? at)
        {
            var zs = ZoneSystem.instance;
            if (zs == null) return;
            zs.RemoveGlobalKey(AdminKey);
            // Coordinates are written with one decimal in the invariant culture and joined by
            // underscores. Example: (12.34, 50, −7.06) becomes "12.3_50.0_-7.1".
            if (at.HasValue)
                zs.SetGlobalKey(AdminKey + " " + at.Value.x.ToString("F1", CultureInfo.InvariantCulture) + "_" + at.Value.y.ToString("F1", CultureInfo.InvariantCulture) + "_" + at.Value.z.ToString("F1", CultureInfo.InvariantCulture));
            s_next = 0f; // put it up soon
        }

        // Builds the Admin Island once its spot shows up in ZoneSystem's global keys, rebuilds
        // it when the spot moves, and takes it down when the spot is removed.
        private static void AdminIsland()
        {
            var isl = s_islands.Find(i => i.Admin);
            if (isl == null || ZoneSystem.instance == null) return;
            // When no key is set, the spot is the empty string. That matches only an empty
            // s_adminBuiltFor, so an island that was never placed is not torn down again.
            string wantSpot = ZoneSystem.instance.GetGlobalKey(AdminKey, out var raw) ? raw : "";
            if (wantSpot == s_adminBuiltFor) return;

            // The spot is remembered before parsing, so a malformed value is not re-parsed on
            // every call.
            s_adminBuiltFor = wantSpot;
            // Any existing build is destroyed before the island is rebuilt or removed. The grass
            // patch list is emptied along with it.
            if (isl.Root != null)
            {
                UnityEngine.Object.Destroy(isl.Root);
                isl.Root = null;
                isl.GrassPatches.Clear();
            }
            if (string.IsNullOrEmpty(wantSpot)) return;

            var p = wantSpot.Split('_');
            // The spot must be exactly three invariant-culture numbers. Otherwise nothing is built
            // and the old build stays gone.
            if (p.Length != 3 || !float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var px)
                || !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var py)
                || !float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var pz))
                return;

            if (isl.Theme == null) AssignThemes();
            int h = wantSpot.GetStableHashCode();
            // Masking with 0x7fff keeps the seed between 101 and 32868.
            isl.Seed = 101 + (h & 0x7fff);
            // seed and theme come from the spot, so everyone builds the same island
            isl.Theme = RollTheme(new System.Random(h));
            Build(isl, new Vector3(px, py, pz), false);
            Sync();
            Plugin.Log.LogInfo("admin island: built at (" + px.ToString("0") + "," + py.ToString("0") + "," + pz.ToString("0") + ") as " + (isl.Theme?.Name));
        }

        // Fires from the console on any client that has the plugin: "selnovia skyisland" lists
        // the islands, "selnovia skyisland <n>" flies you to one.
        public static string Command(string[] args)
        {
            var player = Player.m_localPlayer;
            // Without a subcommand, the island list is shown.
            var sub = args.Length > 1 ? args[1].ToLowerInvariant() : "list";

            if (sub == "rebuild")
            {
                // An optional integer after rebuild replaces the seed shift. Without one, the
                // current shift is kept.
                if (args.Length > 2 && int.TryParse(args[2], out var shift)) s_seedShift = shift;
                Clear();
                s_next = 0f;
                return "Sky islands will rebuild (seed shift " + s_seedShift + ").";
            }

            // Admin Island placement: 'admin' puts it ahead of where you're facing, its own
            // radius plus a bit out; 'admin remove' takes it away (buildings on it stay where they are).
            if (sub == "admin")
            {
                if (!IsAdminHere()) return "Only admins can place the Admin Island.";
                var action = args.Length > 2 ? args[2].ToLowerInvariant() : "here";
                if (action == "remove") { SetAdminSpot(null); return "The Admin Island will vanish (buildings on it stay where they are)."; }
                if (player == null) return "No player.";

                var dir = player.transform.forward; dir.y = 0f;
                // Looking almost straight up or down leaves almost no horizontal direction, so
                // world forward is used instead.
                dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
                var adm = s_islands.Find(i => i.Admin);
                // Example: with no Admin Island entry the size is taken as 300, so pad is 150. The
                // spot lands 170 m ahead of the player and 2 m below their feet.
                float pad = (adm != null ? adm.Size : 300f) * 0.5f;
                var spot = player.transform.position + dir * (pad + 20f);
                spot.y = player.transform.position.y - 2f;
                SetAdminSpot(spot);
                return "Admin Island placed at " + spot.ToString("F0") + ". Run it again to move it (anything already built won't move with it), or 'selnovia skyisland admin remove'.";
            }

            // timed travel keys for admins
            if (sub == "key")
            {
                // A missing or unreadable number means 60 minutes. GiveKey treats 0, and any
                // negative number, as a key that never expires.
                float minutes = args.Length > 2 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var m) ? m : 60f;
                return GiveKey(minutes);
            }

            // 'near' tells the nearest planned archipelago with its direction and distance; 'goto'
            // teleports straight to it. Both work before anything's built.
            if (sub == "near" || sub == "goto")
            {
                PlanWorld();
                if (s_clusters == null || s_clusters.Count == 0 || player == null) return "No archipelagos planned yet.";
                var me = new Vector2(player.transform.position.x, player.transform.position.z);
                // Distances are measured on the map plane: the cluster centre's y holds world z.
                var nearest = s_clusters.OrderBy(c => (c.Center - me).sqrMagnitude).First();
                float dist = (nearest.Center - me).magnitude;
                var dir = (nearest.Center - me).normalized;
                // The direction is named by its larger component, with positive world z as north.
                // Example: a direction of (0.6, −0.8) reads as south.
                string way = Mathf.Abs(dir.y) > Mathf.Abs(dir.x) ? (dir.y > 0 ? "north" : "south") : (dir.x > 0 ? "east" : "west");

                if (sub == "goto")
                {
                    if (!IsAdminHere()) return "Only admins can jump to an archipelago.";
                    // The landing point is 6 m east and 30 m north of the cluster centre, 2 m
                    // above whichever is higher, the terrain or the water.
                    float gy = Mathf.Max(WorldGenerator.instance.GetHeight(nearest.Center.x + 6f, nearest.Center.y + 30f), ZoneSystem.instance.m_waterLevel) + 2f;
                    player.TeleportTo(new Vector3(nearest.Center.x + 6f, gy, nearest.Center.y + 30f), player.transform.rotation, true);
                    return "Off to archipelago " + nearest.Index + " (" + nearest.Islands.Count + " islands). The Sky Shrine is right by you.";
                }
                return s_clusters.Count + " archipelagos in this world. Nearest: #" + nearest.Index + ", " + dist.ToString("0") + " m " + way + ", " + nearest.Islands.Count + " islands.";
            }

            // what's in the game with a name like X: the log's ground truth, faster than guessing names
            if (sub == "find")
            {
                // With no search term, "root" is used. The match is a case-insensitive substring
                // search over every registered prefab name.
                var q = args.Length > 2 ? args[2].ToLowerInvariant() : "root";
                var found = new List<string>();
                foreach (var g in ZNetScene.instance.m_prefabs)
                    if (g != null && g.name.ToLowerInvariant().Contains(q)) found.Add(g.name);
                Plugin.Log.LogInfo("sky island: prefabs matching '" + q + "': " + string.Join(", ", found.ToArray()));
                return found.Count > 0 ? found.Count + " prefabs matching '" + q + "' (also in the log): " + string.Join(", ", found.ToArray()) : "No prefabs matching '" + q + "'.";
            }

            // Island numbers are 1-based, matching the list below.
            if (int.TryParse(sub, out var n))
            {
                if (n < 1 || n > s_islands.Count) return "Pick 1-" + s_islands.Count + ".";
                var isl = s_islands[n - 1];
                if (isl.Admin && !IsAdminHere()) return "Only admins can go to the Admin Island this way; use a key.";
                if (isl.Root == null || player == null) return "That island isn't built yet (go near the spawn).";
                // The player lands 3 m above the surface at the island's centre.
                player.TeleportTo(isl.Center + Vector3.up * (TopAt(isl, 0f, 0f, 0f) + 3f), player.transform.rotation, false);
                return "Up to '" + isl.Name + "'.";
            }

            var sb = new StringBuilder("Sky islands (selnovia skyisland <n> to go):");
            for (int i = 0; i < s_islands.Count; i++)
            {
                var isl = s_islands[i];
                // The distance is only shown for islands that are already built.
                var dist = player != null && isl.Root != null ? ", " + Vector3.Distance(player.transform.position, isl.Center).ToString("0") + " m away" : "";
                sb.Append("\n  " + (i + 1) + ". " + isl.Name + ": " + isl.Shape + ", ground " + isl.Biome + ", " + isl.Size.ToString("0") + " m across, " + isl.Height.ToString("0") + " m up" + dist);
            }
            return sb.ToString();
        }

        // Admin keys. The item is cloned from the vanilla CryptKey under Selnovia's
        // own name, so registering doesn't edit the vanilla prefab. Runs once the vanilla
        // prefabs are available, then unhooks itself.
        public static void RegisterKey()
        {
            // The key is cloned from CryptKey under KeyPrefab's name. The finally block unhooks
            // the handler even when registration throws, so a failure is logged once and never
            // retried.
            try
            {
                var key = new CustomItem(KeyPrefab, "CryptKey", new ItemConfig
                {
                    Name = "Admin Island Key",
                    Description = "A key to the Admin Island in the sky. Use it to travel there, and again to come back. It won't last forever."
                });
                // usable, one per slot, light, and no food value
                var shared = key.ItemDrop.m_itemData.m_shared;
                // Making it a consumable with no status effect and no food values lets the key be
                // used without feeding the player anything.
                shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                shared.m_maxStackSize = 1;
                shared.m_teleportable = true;
                shared.m_weight = 0.1f;
                shared.m_consumeStatusEffect = null;
                shared.m_food = shared.m_foodStamina = shared.m_foodEitr = 0f;
                ItemManager.Instance.AddItem(key);
                Plugin.Log.LogInfo("admin island key registered");
            }
            catch (Exception e) { Plugin.Log.LogError("admin island key: " + e); }
            finally { PrefabManager.OnVanillaPrefabsAvailable -= RegisterKey; }
        }

        // a key is any item dropped from the key prefab
        public static bool IsKey(ItemDrop.ItemData it)
        {
            // Recognition depends only on the drop prefab's name, so a key without m_dropPrefab is
            // not treated as a key.
            return it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == KeyPrefab;
        }

        // UTC ticks a key stops working at; keys with no entry never expire
        private static long Until(ItemDrop.ItemData it)
        {
            // A missing or unparseable expiry gives 0, which every caller reads as never expiring.
            return it.m_customData.TryGetValue(KeyUntil, out var v) && long.TryParse(v, out var t) ? t : 0L;
        }

        private static bool Valid(ItemDrop.ItemData it)
        {
            var t = Until(it);
            return t == 0L || t > DateTime.UtcNow.Ticks;
        }

        public static string TimeLeft(ItemDrop.ItemData it)
        {
            var t = Until(it);
            if (t == 0L) return "never expires";
            // An expired key clamps to zero. Example: 90 minutes left reads as "1 h 30 min left".
            var left = new TimeSpan(Math.Max(0L, t - DateTime.UtcNow.Ticks));
            if (left.TotalDays >= 1) return (int)left.TotalDays + " d " + left.Hours + " h left";
            if (left.TotalHours >= 1) return (int)left.TotalHours + " h " + left.Minutes + " min left";
            return left.Minutes + " min " + left.Seconds + " s left";
        }

        // Console side: selnovia skyisland key [minutes], default an hour (0 = for good).
        public static string GiveKey(float minutes)
        {
            var player = Player.m_localPlayer;
            if (player == null) return "No player.";
            if (!IsAdminHere()) return "Only admins can make Admin Island keys.";
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(KeyPrefab) : null;
            if (prefab == null) return "The key item isn't loaded.";

            // A fresh clone of the prefab's item data is used, so the expiry and crafter name are
            // written to this copy.
            var key = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            key.m_dropPrefab = prefab; // what makes the key check recognise it
            key.m_stack = 1;
            // The expiry is stored as the UTC tick count after the given minutes. "0" marks a key
            // that never expires.
            key.m_customData[KeyUntil] = minutes > 0f ? DateTime.UtcNow.AddMinutes(minutes).Ticks.ToString() : "0";
            key.m_crafterName = player.GetPlayerName();
            // If the inventory is full, the clone is discarded and nothing else has been changed.
            if (!player.GetInventory().AddItem(key)) return "No room in your inventory.";

            return minutes > 0f
                ? "An Admin Island key (" + TimeLeft(key) + ") is in your inventory."
                : "A permanent Admin Island key is in your inventory.";
        }

        private static Vector3? AdminSpot()
        {
            // Parses the same "x_y_z" value AdminIsland builds from, giving null when the key is
            // missing or malformed.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(AdminKey, out var raw)) return null;
            var parts = raw.Split('_');
            return parts.Length == 3
                && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z)
                ? new Vector3(x, y, z) : (Vector3?)null;
        }

        // Use the key: from on or over the island, back down near the spawn;
        // from anywhere else, off to the island. An expired key crumbles.
        internal static void UseKey(Player p, ItemDrop.ItemData key)
        {
            // An expired key is taken from the inventory before anything else happens.
            if (!Valid(key))
            {
                p.GetInventory().RemoveItem(key);
                p.Message(MessageHud.MessageType.Center, "The key crumbles to dust");
                return;
            }
            var isl = s_islands.Find(i => i.Admin);
            var spot = AdminSpot();
            if (isl == null || spot == null) { p.Message(MessageHud.MessageType.Center, "The Admin Island hasn't been placed yet"); return; }

            // With a margin of 0, "on it" means inside the island's height band and within 4 m of
            // its edge.
            bool onIt = OnAdminIsland(p.transform.position, 0f);

            if (onIt) { SendNearSpawn(p, "The key takes you back to the land below"); return; }

            if (p.IsAttached()) p.AttachStop(); // leave the chair first
            // Visitors land within 6 m of the stored spot on each axis, 2.5 m above the island
            // surface there. If the island isn't built, they land 2.5 m above the spot's own
            // height.
            Vector3 at = spot.Value + new Vector3(UnityEngine.Random.Range(-6f, 6f), 0f, UnityEngine.Random.Range(-6f, 6f));
            at.y += (isl.Root != null ? TopAt(isl, at.x - spot.Value.x, at.z - spot.Value.z, 0.1f) : 0f) + 2.5f;
            p.TeleportTo(at, p.transform.rotation, true);
            p.Message(MessageHud.MessageType.Center, "Welcome to the Admin Island");
            Plugin.Log.LogInfo("admin island: " + p.GetPlayerName() + " used a key to visit");
        }

        // within the island's height band and its footprint plus a few metres
        private static bool OnAdminIsland(Vector3 point, float margin)
        {
            var isl = s_islands.Find(i => i.Admin);
            if (isl == null || isl.Root == null) return false;
            var rel = point - isl.Center;
            // The band reaches down 1.2 × Size below the centre and up 80 m above it, both widened
            // by the margin. Example: Size 300 allows 360 m below.
            if (rel.y < -isl.Size * 1.2f - margin || rel.y > 80f + margin) return false;
            float a = Mathf.Atan2(rel.z, rel.x);
            return new Vector2(rel.x, rel.z).magnitude < EdgeAt(isl, a < 0 ? a + 6.2831855f : a) + 4f + margin;
        }

        private static void SendNearSpawn(Player p, string why)
        {
            if (p.IsAttached()) p.AttachStop();
            // somewhere on the ground in a ring around the spawn point
            if (!FindSpawn(out var near)) near = Vector3.zero;
            // If FindSpawn fails, the world origin is used. The landing point is 25 to 70 m from
            // it in a random direction.
            float a = UnityEngine.Random.Range(0f, 6.2831855f), d = UnityEngine.Random.Range(25f, 70f);
            var at = near + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
            // The landing height is the terrain height, but at least 30, plus 1.5 m. Without a
            // world generator, the spawn point's own height is used instead.
            at.y = (WorldGenerator.instance != null ? Mathf.Max(WorldGenerator.instance.GetHeight(at.x, at.z), 30f) : near.y) + 1.5f;
            p.TeleportTo(at, p.transform.rotation, true);
            p.Message(MessageHud.MessageType.Center, why);
        }
    }
}
