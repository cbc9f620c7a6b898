/*
 * Runs workers' trips while they are out of sight. GoneAway stamps a worker's ZDO with its
 * departure time, job mask and carried load as a text string, and adds its id to an in-memory away
 * set. Tick, throttled to once per 5 s, sweeps the known worker ZDOs every 10 s to rebuild that
 * set and to mark this player's workers that are unloaded and far from their post as away. It then
 * finishes any trip older than TripSeconds. Finish picks a destination, rolls a haul from the job
 * and biome tables, scales it, rewrites the stored load and sets the worker down near its work
 * position, clearing the away stamp.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    // Off-screen worker trips. A worker sent on a trip is marked away in its ZDO with the time it
    // left, the jobs it is doing and the load it carries. After the trip time it is brought back
    // near its work position with a haul that depends on the biome it reached.
    // Every loop below walks by stored info and ownership, never by player identity.
    public static class OffscreenTrips
    {
        /// <summary>
        /// Departure time in whole network seconds from Now; 0 or missing means the worker is not
        /// away, and every check below tests it as "&gt; 0".
        /// </summary>
        public static readonly int ZAway = "cb_away".GetStableHashCode();
        /// <summary>
        /// The job bit mask cast to int; Finish treats 0 as unset and falls back to the jobs of
        /// both aspect values.
        /// </summary>
        public static readonly int ZTripJob = "cb_tripjob".GetStableHashCode();
        /// <summary>
        /// Carried items in the "Prefab:count;" text form written by Save and read back by Load.
        /// </summary>
        public static readonly int ZTripLoad = "cb_tripload".GetStableHashCode();
        /// <summary>
        /// A single job bit tested in Haul; when it is set, Haul takes the foraging branch and
        /// returns without rolling fish or any full mix.
        /// </summary>
        public const WorkerGather.Job Forage = (WorkerGather.Job)(1 << 20);
        // true = rode out on an expedition.
        public static readonly int ZOutbound = "cb_outbound".GetStableHashCode();
        /// <summary>
        /// Ids whose ZDO had a nonzero away stamp when last seen. It is only a cache: Tick re-adds
        /// ids from the ZDOs on each scan and drops an id once its ZDO is gone or the stamp is
        /// cleared, so the ZDO stays the record.
        /// </summary>
        private static readonly HashSet<ZDOID> s_away = new HashSet<ZDOID>();

        // Every worker zdo this client has seen.
        private static readonly HashSet<ZDOID> s_known = new HashSet<ZDOID>();
        /// <summary>
        /// False until the first scan completes; that first pass sweeps every ZDO in the manager
        /// for workers and logs a per-worker detail line.
        /// </summary>
        private static bool s_scanned;

        /// <summary>
        /// Game-time gates: Tick runs its body at most once per 5 s and the known-worker scan at
        /// most once per 10 s.
        /// </summary>
        private static float s_next;
        private static float s_nextScan;
        /// <summary>
        /// Stays -1 until the first Tick that has a local player; stranded adoption then waits 60 s
        /// from that moment.
        /// </summary>
        private static float s_firstSeen = -1f;  // when this client first ticked (skew guard)

        // Trip hauls per job and biome; items the engine resolves by name so missing ones just drop.
        private static readonly Dictionary<WorkerGather.Job, Dictionary<Heightmap.Biome, (string item, int min, int max)[]>> Hauls =
            new Dictionary<WorkerGather.Job, Dictionary<Heightmap.Biome, (string item, int min, int max)[]>>
            {
                // Mining: stone everywhere, the biome's ore on top.
                [WorkerGather.Job.Mine] = new Dictionary<Heightmap.Biome, (string, int, int)[]>
                {
                    // Each tuple is item name, then min and max count, both inclusive because Haul
                    // draws Random.Range(min, max + 1); a min of 0 lets the item come back empty
                    // and be skipped.
                    [Heightmap.Biome.Meadows] = new[] { ("Stone", 10, 20), ("Flint", 1, 5) },
                    [Heightmap.Biome.BlackForest] = new[] { ("Stone", 8, 16), ("CopperOre", 2, 7), ("TinOre", 1, 5) },
                    [Heightmap.Biome.Swamp] = new[] { ("Stone", 8, 16), ("IronScrap", 2, 6) },
                    [Heightmap.Biome.Mountain] = new[] { ("Stone", 8, 16), ("SilverOre", 2, 6), ("Obsidian", 1, 4) },
                    [Heightmap.Biome.Plains] = new[] { ("Stone", 10, 20), ("Flint", 2, 6) },
                    [Heightmap.Biome.Mistlands] = new[] { ("BlackMarble", 4, 10), ("Stone", 4, 10) },
                    [Heightmap.Biome.AshLands] = new[] { ("Grausten", 6, 14), ("FlametalOreNew", 1, 4) },
                    [Heightmap.Biome.DeepNorth] = new[] { ("Stone", 8, 16), ("Obsidian", 1, 4) },
                    [Heightmap.Biome.Ocean] = new[] { ("Stone", 6, 12) },
                },

                // Wood trips fetch resources.
                [WorkerGather.Job.Fell] = new Dictionary<Heightmap.Biome, (string, int, int)[]>
                {
                    // Row entries are rolled independently, so one trip can bring every item in
                    // the row.
                    [Heightmap.Biome.Meadows] = new[] { ("Wood", 10, 20), ("Resin", 0, 3), ("BeechSeeds", 0, 3) },
                    [Heightmap.Biome.BlackForest] = new[] { ("Wood", 6, 14), ("RoundLog", 4, 10), ("Resin", 1, 4), ("PineCone", 0, 2) },
                    [Heightmap.Biome.Swamp] = new[] { ("Wood", 6, 12), ("ElderBark", 4, 10) },
                    [Heightmap.Biome.Mountain] = new[] { ("Wood", 10, 20), ("FirCone", 0, 2) },
                    [Heightmap.Biome.Plains] = new[] { ("FineWood", 4, 10), ("Wood", 6, 12), ("BirchSeeds", 0, 3) },
                    [Heightmap.Biome.Mistlands] = new[] { ("YggdrasilWood", 4, 10), ("Wood", 6, 12) },
                    [Heightmap.Biome.AshLands] = new[] { ("Blackwood", 6, 14) },
                    [Heightmap.Biome.DeepNorth] = new[] { ("Wood", 10, 20) },
                    [Heightmap.Biome.Ocean] = new[] { ("Wood", 4, 10) },
                },

                // Hunting brings back meat, hides and trophies.
                [WorkerGather.Job.Hunt] = new Dictionary<Heightmap.Biome, (string, int, int)[]>
                {
                    // Hunt rows mix a guaranteed meat with optional extras; any extra rolled at 0
                    // is dropped before it reaches the haul.
                    [Heightmap.Biome.Meadows] = new[] { ("DeerMeat", 1, 3), ("DeerHide", 1, 3), ("RawMeat", 0, 3), ("LeatherScraps", 0, 3), ("NeckTail", 0, 2), ("GreydwarfEye", 0, 1) },
                    [Heightmap.Biome.BlackForest] = new[] { ("DeerMeat", 1, 3), ("DeerHide", 1, 3), ("RawMeat", 1, 3), ("LeatherScraps", 1, 3), ("GreydwarfEye", 1, 4), ("Resin", 0, 2), ("TrollHide", 0, 1) },
                    [Heightmap.Biome.Swamp] = new[] { ("Bloodbag", 1, 4), ("Entrails", 1, 4), ("Ooze", 0, 3), ("BoneFragments", 0, 3) },
                    [Heightmap.Biome.Mountain] = new[] { ("WolfMeat", 1, 3), ("WolfPelt", 1, 3), ("WolfFang", 0, 2), ("FreezeGland", 0, 2), ("DragonEgg", 0, 0) },
                    [Heightmap.Biome.Plains] = new[] { ("LoxMeat", 1, 4), ("LoxPelt", 0, 2), ("Feathers", 0, 4), ("Needle", 0, 3), ("BlackMetalScrap", 0, 1) },
                    [Heightmap.Biome.Mistlands] = new[] { ("HareMeat", 1, 3), ("ScaleHide", 1, 3), ("BugMeat", 0, 2), ("Carapace", 0, 2), ("Mandible", 0, 1) },
                    [Heightmap.Biome.AshLands] = new[] { ("AsksvinMeat", 1, 3), ("AsksvinHide", 0, 2), ("Feathers", 0, 3), ("CharredBone", 0, 3), ("MorgenSinew", 0, 1) },
                    [Heightmap.Biome.DeepNorth] = new[] { ("WolfMeat", 1, 3), ("WolfPelt", 1, 3) },
                    [Heightmap.Biome.Ocean] = new[] { ("SerpentMeat", 1, 2), ("SerpentScale", 1, 4) },
                },

                // Herb trips bring back wild food and seeds.
                [WorkerGather.Job.Herbs] = new Dictionary<Heightmap.Biome, (string, int, int)[]>
                {
                    // Herb items and seeds are looked up in ObjectDB at roll time, so a name the
                    // game lacks is skipped rather than added.
                    [Heightmap.Biome.Meadows] = new[] { ("Raspberry", 3, 8), ("Dandelion", 1, 4), ("Mushroom", 0, 3) },
                    [Heightmap.Biome.BlackForest] = new[] { ("Blueberries", 3, 8), ("Thistle", 1, 4), ("Mushroom", 1, 3), ("CarrotSeeds", 0, 2) },
                    [Heightmap.Biome.Swamp] = new[] { ("Thistle", 2, 5), ("MushroomYellow", 1, 3), ("TurnipSeeds", 0, 3) },
                    [Heightmap.Biome.Mountain] = new[] { ("Raspberry", 1, 4), ("OnionSeeds", 0, 3), ("Crystal", 0, 1) },
                    [Heightmap.Biome.Plains] = new[] { ("Cloudberry", 3, 8), ("Barley", 2, 6), ("Flax", 2, 6) },
                    [Heightmap.Biome.Mistlands] = new[] { ("MushroomJotunPuffs", 2, 5), ("MushroomMagecap", 1, 4), ("Sap", 0, 3) },
                    [Heightmap.Biome.AshLands] = new[] { ("Vineberry", 2, 6), ("MushroomSmokePuff", 1, 4), ("Fiddleheadfern", 1, 4) },
                    [Heightmap.Biome.DeepNorth] = new[] { ("Mushroom", 1, 3) },
                    [Heightmap.Biome.Ocean] = new[] { ("Mushroom", 0, 2) },
                },

                // Bog digging — scrap and muck.
                [WorkerGather.Job.Bog] = new Dictionary<Heightmap.Biome, (string, int, int)[]>
                {
                    // Bog lists only four biomes; for any other biome Haul falls back to this
                    // table's Meadows row.
                    [Heightmap.Biome.Swamp] = new[] { ("IronScrap", 3, 8), ("Guck", 1, 4) },
                    [Heightmap.Biome.Mistlands] = new[] { ("CopperScrap", 1, 4), ("Softtissue", 1, 3) },
                    [Heightmap.Biome.AshLands] = new[] { ("FlametalOreNew", 0, 2), ("SulfurStone", 1, 4) },
                    [Heightmap.Biome.Meadows] = new[] { ("IronScrap", 1, 3), ("Guck", 0, 2) },
                },

                // Buried remains and what their pockets held.
                [WorkerGather.Job.Graves] = new Dictionary<Heightmap.Biome, (string, int, int)[]>
                {
                    // Coins can roll 0, so a grave trip may bring bones alone.
                    [Heightmap.Biome.Meadows] = new[] { ("BoneFragments", 3, 8), ("Coins", 0, 12) },
                    [Heightmap.Biome.BlackForest] = new[] { ("BoneFragments", 4, 10), ("Coins", 2, 20), ("SurtlingCore", 0, 1) },
                    [Heightmap.Biome.Swamp] = new[] { ("BoneFragments", 4, 10), ("Coins", 4, 30), ("Entrails", 0, 3), ("WitheredBone", 0, 1) },
                    [Heightmap.Biome.Mountain] = new[] { ("BoneFragments", 3, 8), ("Coins", 2, 15) },
                    [Heightmap.Biome.Plains] = new[] { ("BoneFragments", 3, 8), ("Coins", 2, 20) },
                    [Heightmap.Biome.Mistlands] = new[] { ("BoneFragments", 3, 8), ("Coins", 5, 30) },
                    [Heightmap.Biome.AshLands] = new[] { ("CharredBone", 2, 6), ("Coins", 5, 30) },
                },

                // Ice — the cold biomes' stone and glands.
                [WorkerGather.Job.Ice] = new Dictionary<Heightmap.Biome, (string, int, int)[]>
                {
                    // Ice is only defined for Mountain and DeepNorth plus a thin Meadows fallback
                    // row.
                    [Heightmap.Biome.Mountain] = new[] { ("Obsidian", 3, 8), ("FreezeGland", 0, 3), ("Crystal", 0, 2), ("SilverOre", 0, 3) },
                    [Heightmap.Biome.DeepNorth] = new[] { ("Obsidian", 3, 8), ("FreezeGland", 1, 3) },
                    [Heightmap.Biome.Meadows] = new[] { ("Obsidian", 1, 3) },
                },
            };

        // Where a job sends the worker, each biome unlocked by its boss key.
        private static readonly Dictionary<WorkerGather.Job, (Heightmap.Biome biome, string key)[]> Travel =
            new Dictionary<WorkerGather.Job, (Heightmap.Biome biome, string key)[]>
            {
                // For each job, the biomes TravelFor may send a worker to; a biome counts only
                // once BossProgress.Down reports its key, and array order does not affect which
                // point is found.
                [WorkerGather.Job.Mine] = new[]
                {
                    (Heightmap.Biome.BlackForest, "defeated_eikthyr"), (Heightmap.Biome.Swamp, "defeated_gdking"), (Heightmap.Biome.Mountain, "defeated_bonemass"),
                    (Heightmap.Biome.Mistlands, "defeated_goblinking"), (Heightmap.Biome.AshLands, "defeated_queen"),
                },
                [WorkerGather.Job.Bog] = new[]
                {
                    (Heightmap.Biome.Swamp, "defeated_gdking"), (Heightmap.Biome.Mistlands, "defeated_goblinking"), (Heightmap.Biome.AshLands, "defeated_queen"),
                },
                [WorkerGather.Job.Ice] = new[]
                {
                    (Heightmap.Biome.Mountain, "defeated_bonemass"), (Heightmap.Biome.DeepNorth, "defeated_queen"),
                },
            };

        /// <summary>
        /// Registers a worker id so later scans track it even before the first full sweep;
        /// ZDOID.None is ignored.
        /// </summary>
        public static void Known(ZDOID id) { if (id != ZDOID.None) s_known.Add(id); }

        /// <summary>
        /// Walks the away set and reads each ZDO, so the answer reflects the stored stamp and core
        /// id rather than the set alone; a null or empty link or no ZDO manager returns false.
        /// </summary>
        public static bool IsAway(string coreLink)
        {
            if (string.IsNullOrEmpty(coreLink) || ZDOMan.instance == null) return false;
            foreach (ZDOID id in s_away)
            {
                // An id whose ZDO is no longer loaded is skipped here, not removed; Tick does the
                // removal.
                ZDO z = ZDOMan.instance.GetZDO(id);
                if (z != null && z.GetLong(ZAway, 0L) > 0L && z.GetString(Companions.ZCoreId, "") == coreLink) return true;
            }

            return false;
        }

        /// <summary>
        /// Horizontal distance from pos to the closest player, ignoring height; returns
        /// float.MaxValue when there are no players.
        /// </summary>
        private static float NearestPlayer(Vector3 pos)
        {
            float d = float.MaxValue;
            foreach (Player pl in Player.GetAllPlayers())
                if (pl != null) { Vector3 off = pl.transform.position - pos; off.y = 0f; d = Mathf.Min(d, off.magnitude); }
            return d;
        }

        // Owned and instantiated somewhere.
        private static bool Running(ZDO z) => z.HasOwner() && ZNetScene.instance.FindInstance(z) != null;

        /// <summary>
        /// Whole seconds of network time, truncated; 0 when no network instance exists, which would
        /// make every elapsed-time check compare against 0.
        /// </summary>
        public static long Now => ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0L;

        // "Prefab:count;" per stack.
        public static string Save(List<ItemDrop.ItemData> load)
        {
            // Example: 20 Wood and 15 Stone give "Wood:20;Stone:15;". Items without a drop prefab
            // or with a non-positive stack are left out, so they are lost from the stored load.
            var sb = new StringBuilder();
            foreach (ItemDrop.ItemData item in load)
            {
                string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                if (!string.IsNullOrEmpty(name) && item.m_stack > 0)
                    sb.Append(name).Append(':').Append(item.m_stack).Append(';');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Appends to into without clearing it, which Finish relies on to add haul items after the
        /// carried load.
        /// </summary>
        public static void Load(string s, List<ItemDrop.ItemData> into)
        {
            if (string.IsNullOrEmpty(s) || ObjectDB.instance == null) return;
            // The trailing ';' yields an empty last entry whose split has one part, so the length
            // check skips it.
            foreach (string entry in s.Split(';'))
            {
                string[] parts = entry.Split(':');
                if (parts.Length != 2 || !int.TryParse(parts[1], out int count) || count <= 0) continue;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(parts[0]);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                // Splits the count into stacks no larger than the prefab's max stack size, floored
                // at 1; e.g. 120 with a max of 50 becomes 50, 50 and 20.
                int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
                while (count > 0)
                {
                    // Each stack is a fresh clone of the prefab's item data so stacks do not share
                    // one object; the drop prefab is set so a later Save can name it.
                    ItemDrop.ItemData stack = drop.m_itemData.Clone();
                    stack.m_dropPrefab = prefab;
                    stack.m_stack = Mathf.Min(count, max);
                    count -= stack.m_stack;
                    into.Add(stack);
                }
            }
        }

        /// <summary>
        /// Expedition workers use ExpeditionSeconds, destinations and the expedition placement in
        /// Finish; others make the short job trip.
        /// </summary>
        public static bool IsExpedition(ZDO z) => z.GetBool(ZOutbound, false);

        /// <summary>
        /// Plain trips last OffscreenTripSeconds floored at 10 s. Expeditions use ExpeditionSeconds
        /// floored at 30 s, times the destination's time multiplier; e.g. a setting of 20 becomes
        /// 30, and with a multiplier of 2, 60 s.
        /// </summary>
        public static float TripSeconds(ZDO z)
        {
            if (!IsExpedition(z)) return Mathf.Max(10f, Plugin.OffscreenTripSeconds.Value);
            return Mathf.Max(30f, Plugin.ExpeditionSeconds.Value) * Destinations.TimeMult(z);
        }

        /// <summary>
        /// Stores the load and job mask before marking the worker away. The stamp is only written
        /// when it is zero, so calling this again on a worker already away keeps the original
        /// departure time and does not extend the trip.
        /// </summary>
        public static void GoneAway(ZDO z, WorkerGather.Job jobs, List<ItemDrop.ItemData> load)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
            Plugin.Log.LogInfo($"worker {(prefab != null ? prefab.name : "?")}: went off-screen on a trip ({jobs}) carrying {load.Count} stacks; back in about {TripSeconds(z):0} s");
            z.Set(ZTripLoad, Save(load));
            z.Set(ZTripJob, (int)jobs, false);
            if (z.GetLong(ZAway, 0L) == 0L) z.Set(ZAway, Now);
            s_away.Add(z.m_uid);
        }

        /// <summary>
        /// Returns early unless all the network, ZDO and scene managers and a local player exist;
        /// the 5 s gate is advanced before the player check, so a missing player still waits out
        /// the interval.
        /// </summary>
        public static void Tick()
        {
            if (Time.time < s_next || ZNet.instance == null || ZDOMan.instance == null || ZNetScene.instance == null) return;
            s_next = Time.time + 5f;
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return;

            long me = localPlayer.GetPlayerID();
            if (s_firstSeen < 0f) s_firstSeen = Time.time;

            {

                // Keep every worker zdo that exists; mark stranded ones away; bring
                // home whatever timed out. State lives in the ZDO so it survives restarts.
                if (Time.time > s_nextScan)
                {
                    // The scan sweeps all ZDOs only on the first pass; afterwards it walks
                    // s_known, which Known and that first sweep fill.
                    s_nextScan = Time.time + 10f;
                    int mineCount = 0, adopted = 0;
                    var detail = new StringBuilder();
                    if (!s_scanned)
                        foreach (ZDO z in ZDOMan.instance.m_objectsByID.Values)
                            if (z != null && CompanionCommands.IsWorkerZdo(z)) s_known.Add(z.m_uid);
                    // Iterates a copy because entries for vanished or non-worker ZDOs are removed
                    // during the loop.
                    foreach (ZDOID zid in new List<ZDOID>(s_known))
                    {
                        ZDO z = ZDOMan.instance.GetZDO(zid);
                        if (z == null || !CompanionCommands.IsWorkerZdo(z)) { s_known.Remove(zid); continue; }
                        // Workers owned by another player are never adopted as stranded here; this
                        // client only picks up their trip once it is overdue.
                        if (z.GetLong(Companions.ZOwner, 0L) != me)
                        {
                            // Another player's worker whose trip is long overdue and nobody owns: bring it home here.
                            long awaySince = z.GetLong(ZAway, 0L);
                            // Overdue means the trip time plus 180 s of grace; e.g. a 60 s trip is
                            // taken over only after 240 s away, and only while no peer owns the
                            // ZDO, so a live owner finishes its own worker. Finish then claims
                            // ownership for this session.
                            float limit = TripSeconds(z) + 180f;
                            if (awaySince > 0L && Now - awaySince > limit && !z.HasOwner() && !s_away.Contains(z.m_uid))
                            {
                                s_away.Add(z.m_uid);
                                Plugin.Log.LogInfo("off-screen trips: bringing home another player's overdue worker (" + ZNetScene.instance.GetPrefab(z.GetPrefab())?.name + ")");
                            }

                            continue;
                        }

                        mineCount++;
                        // Running and distance are only used for adoption and for the first-scan
                        // detail line.
                        bool running = Running(z);
                        // Distance to the work position.
                        Vector3 post = z.GetVec3(CompanionCommands.ZWorkPos, z.GetPosition()), off = z.GetPosition() - post;
                        off.y = 0f;
                        GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                        if (!s_scanned)
                            detail.Append($" {(prefab != null ? prefab.name : "?")} {off.magnitude:0}m from post{(running ? "" : " (not loaded)")}{(z.GetLong(ZAway, 0L) > 0L ? " away" : "")};");
                        // A worker already stamped away is re-added to the set, so trips survive a
                        // restart of this client, and is not evaluated as stranded.
                        if (z.GetLong(ZAway, 0L) > 0L) { s_away.Add(z.m_uid); continue; } // trip underway
                        // Only a worker that isn't loaded and is far from its post counts as stranded.
                        if (running || off.magnitude < 25f) continue;
                        // The 60 s wait keeps this client from stamping workers before others have
                        // had time to load them; the stamp it then writes uses the current time,
                        // so the trip starts now.
                        if (Time.time - s_firstSeen < 60f) continue; // let every peer's scan finish before choosing
                        z.Set(ZAway, Now);
                        s_away.Add(z.m_uid);
                        adopted++;
                    }

                    // Logs the first scan and any scan that adopted workers; later quiet scans log
                    // nothing.
                    if (!s_scanned || adopted > 0) // count changes only
                        Plugin.Log.LogInfo($"off-screen trips: {mineCount} workers, {s_away.Count} away ({adopted} newly found stranded){(detail.Length > 0 ? " |" + detail : "")}");
                    s_scanned = true;
                }

                // The finish loop below runs on every 5 s tick, not only after a scan.
                if (s_away.Count == 0) return;
                long now = Now;
                foreach (ZDOID zid in new List<ZDOID>(s_away))
                {
                    ZDO z = ZDOMan.instance.GetZDO(zid);
                    if (z == null || z.GetLong(ZAway, 0L) == 0L) { s_away.Remove(zid); continue; }
                    // A trip finishes once elapsed network seconds reach TripSeconds, read fresh
                    // each time, so a changed setting applies to trips already underway.
                    if (now - z.GetLong(ZAway, 0L) < TripSeconds(z)) continue;
                    Finish(z);
                    s_away.Remove(zid);
                }
            }
        }

        // The return trip: work out where the worker got to, add the haul to its load and set it
        // down near its work position.
        private static void Finish(ZDO z)
        {
            // The stored load is rebuilt as item stacks first so the haul can be appended and the
            // whole list saved back in one string.
            var load = new List<ItemDrop.ItemData>();
            Load(z.GetString(ZTripLoad, ""), load);
            WorkerGather.Job jobs = (WorkerGather.Job)z.GetInt(ZTripJob, 0);
            if (jobs == 0) jobs = WorkerGather.JobsFor((Aspect)z.GetInt(Aspects.ZAspect, 0)) | WorkerGather.JobsFor((Aspect)z.GetInt(Genes.ZAspect2, 0));

            Vector3 start = z.GetPosition();
            // got counts carried items before the haul; with 40 or more, no haul is rolled at all.
            int got = 0;
            foreach (ItemDrop.ItemData g in load)
                got += g.m_stack;
            var picked = new List<(string item, int amt)>();

            Vector3 there = start;
            // For an expedition, the worker's stored position is pushed out along its heading from
            // the post to at least the expedition distance plus the shrine bonus; e.g. 30 m out
            // with a distance of 200 and bonus 50 lands 250 m out the same way. Within 1 m of the
            // post nothing moves, since no direction exists.
            if (z.GetBool(ZOutbound, false))
            {
                // An expedition reaches at least the expedition distance from the work position.
                Vector3 post = z.GetVec3(CompanionCommands.ZWorkPos, start), off = start - post;
                off.y = 0f;
                if (off.sqrMagnitude > 1f)
                    there = post + off.normalized * Mathf.Max(off.magnitude, Plugin.ExpeditionDistance.Value + ShrineTiers.ExpeditionBonus(z));
            }

            Heightmap.Biome goal = Destinations.Of(z);
            Vector3 workPos = z.GetVec3(CompanionCommands.ZWorkPos, start), where = workPos;
            // A chosen destination is used only for an expedition whose goal is unlocked and for
            // which Find returns a point; otherwise the job's travel table decides, starting from
            // the position worked out above.
            bool sentThere = goal != Heightmap.Biome.None && IsExpedition(z) && Destinations.Unlocked(goal) && Destinations.Find(workPos, goal, out where);
            if (sentThere) there = where; else there = TravelFor(jobs, workPos, there);

            if (got < 40) Haul(jobs, there, picked);
            // While the destination's boss is alive, ore-like finds are stripped. Because && binds
            // tighter than ||, the rule removes names containing "Ore", names containing "Scrap"
            // unless they contain "Leather", and three named stones, so LeatherScraps stays.
            if (sentThere && !Destinations.BossDown(goal))
            {
                int leftBehind = picked.RemoveAll(p => p.item.Contains("Ore") ||
                    p.item.Contains("Scrap") && !p.item.Contains("Leather") ||
                    p.item == "Obsidian" || p.item == "BlackMarble" || p.item == "Crystal");
                if (leftBehind > 0) Plugin.Log.LogInfo($"worker trip to {goal}: {leftBehind} kinds of ore left behind (that biome's boss is still alive)");
            }

            // Farther biomes pay better; so does a more charismatic worker.
            int rank = Destinations.Rank(WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(there) : Heightmap.Biome.Meadows);
            // The multiplier is output (floored at 0.1) times 0.75 times the shrine factor, times
            // 1 + 0.1 per rank above 1 when sent there, times 1 + 0.1 per expedition skill level
            // above 1. E.g. output 1, shrine 1, rank 3, level 1 gives 0.75 x 1.2 = 0.9.
            float mult = Mathf.Max(0.1f, Plugin.WorkerOutput.Value) * 0.75f * ShrineTiers.HaulMult(z)
                       * (sentThere ? 1f + 0.1f * (rank - 1) : 1f)
                       * (1f + 0.1f * (WorkerSkills.LevelOf(WorkerSkills.ParseSkills(z.GetString("cb_skills", "")).GetValueSafe((int)Duties.Duty.Expedition)) - 1));
            bool hurt = false;
            // Barrier is how far the biome's rank exceeds the worker's strength. The hurt chance
            // is 0.3 at barrier 1, rising 0.15 per step and capped at 0.85; e.g. barrier 5 gives
            // 0.9, capped to 0.85. A hurt worker halves the haul and is set to 30% of max health
            // when max health is stored.
            int barrier = rank - Destinations.Strength(z);
            if (sentThere && barrier > 0 && Random.value < Mathf.Min(0.85f, 0.3f + 0.15f * (barrier - 1)))
            {
                hurt = true;
                mult *= 0.5f;
                float maxHealth = z.GetFloat(ZDOVars.s_maxHealth, 0f);
                if (maxHealth > 0f) z.Set(ZDOVars.s_health, maxHealth * 0.3f); // came back hurt
                WorkerSkills.Tally(z, "times came back hurt", 1);
            }

            // Morale is applied last, after the hurt halving.
            mult *= Morale.Mult(z);
            // Each amount is scaled and rounded, but any item that rolled at least 1 keeps at
            // least 1; e.g. 7 x 0.9 = 6.3 becomes 6, and 1 x 0.3 still gives 1.
            for (int i = 0; i < picked.Count; i++)
                picked[i] = (picked[i].item, Mathf.Max(picked[i].amt > 0 ? 1 : 0, Mathf.RoundToInt(picked[i].amt * mult)));

            bool outbound = IsExpedition(z);
            // Skill gain is 2 + rank for an expedition sent to its destination, 3 for other
            // expeditions and 1 for a plain trip.
            WorkerSkills.Add(z, Duties.Duty.Expedition, outbound ? (sentThere ? 2 + rank : 3) : 1, outbound ? "expeditions" : "trips");
            // Reads the outbound flag before it is cleared further down, so the discovery roll
            // still sees this trip as an expedition.
            Discoveries.Roll(z, there, z.GetBool(ZOutbound, false) || sentThere);

            // Each haul entry goes through Load so it is split into proper stacks and unknown
            // names are dropped.
            foreach ((string item, int amt) in picked)
                if (amt > 0) Load($"{item}:{amt}", load);

            z.Set(ZTripLoad, Save(load));

            // Come home near the work position: with a player around, just within reach of them,
            // otherwise a few steps off the post.
            Vector3 homePos = z.GetVec3(CompanionCommands.ZWorkPos, start), away = homePos, backDir = start - homePos;
            backDir.y = 0f;
            if (backDir.sqrMagnitude < 1f)
            {
                Vector2 dir = Random.insideUnitCircle.normalized;
                backDir = new Vector3(dir.x, 0f, dir.y);
            }
            backDir.Normalize();
            bool someoneNear = false;
            foreach (Player pl in Player.GetAllPlayers())
                if (pl != null && Vector3.Distance(pl.transform.position, homePos) < 90f) someoneNear = true;
            if (someoneNear)
            {
                // Starts 10 to 50 m out along the return direction; e.g. a worker stored 250 m out
                // comes back at 50 m. It then moves a quarter of the way toward the post, up to 10
                // times, while the nearest player is over 50 m away.
                away = homePos + backDir * Mathf.Min(50f, Mathf.Max(10f, (start - homePos).magnitude));
                for (int tries = 0; tries < 10 && NearestPlayer(away) > 50f; tries++)
                    away = Vector3.Lerp(away, homePos, 0.25f);
            }
            else
            {
                // With nobody near, the worker lands 3 to 6 m from the post in a random direction.
                Vector2 o = Random.insideUnitCircle.normalized * Random.Range(3f, 6f);
                away += new Vector3(o.x, 0f, o.y);
            }

            // Prefers the solid height at the point, which can include built surfaces, lifting 0.3
            // m; otherwise uses generated terrain height plus 0.5 m, and keeps the post's height
            // if neither system exists.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(away, out float h, 1000)) away.y = h + 0.3f;
            else if (WorldGenerator.instance != null) away.y = WorldGenerator.instance.GetHeight(away.x, away.z) + 0.5f;
            // This session takes ownership before moving the ZDO, so position writes come from the
            // owner, which is also how an overdue worker of another player ends up here.
            z.SetOwner(ZDOMan.GetSessionID());
            z.SetPosition(away);
            ZNetView nview = ZNetScene.instance.FindInstance(z);
            if (nview != null)
            {
                // A loaded instance is moved directly and its velocity zeroed so it does not keep
                // its old motion at the new spot.
                nview.transform.position = away;
                Rigidbody rb = nview.GetComponent<Rigidbody>();
                if (rb != null)
                    rb.linearVelocity = Vector3.zero;
            }

            // Clearing the stamp ends the trip; IsAway and the next finish pass then stop treating
            // the worker as away.
            z.Set(ZAway, 0L);
            z.Set(ZOutbound, false);

            GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
            var found = new StringBuilder();
            foreach ((string item, int amt) in picked)
                if (amt > 0) found.Append($"{amt} {item}, ");
            // The logged biome is read at the final trip point, and the count shows items carried
            // before the haul, with the haul listed separately.
            Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(there) : Heightmap.Biome.None;
            Plugin.Log.LogInfo($"worker {(prefab != null ? prefab.name : "?")}: back from an off-screen trip ({jobs}, {biome}{(sentThere ? ", sent there" : "")}{(hurt ? ", came back hurt" : "")}, x{mult:0.00}) carrying {got} items{(found.Length > 0 ? " + " + found.ToString().TrimEnd(' ', ',') : "")}");
        }

        // Where the job sends the worker: the nearest unlocked biome of its kind around the post,
        // or where it already is.
        private static Vector3 TravelFor(WorkerGather.Job job, Vector3 post, Vector3 from)
        {
            // Without world or zone systems, the worker stays at from. The first table entry whose
            // job is in the mask decides the answer.
            if (WorldGenerator.instance == null || ZoneSystem.instance == null) return from;
            foreach (KeyValuePair<WorkerGather.Job, (Heightmap.Biome biome, string key)[]> t in Travel)
            {
                if ((job & t.Key) == 0) continue;
                var gated = new List<Heightmap.Biome>();
                foreach ((Heightmap.Biome biome, string key) in t.Value)
                    if (BossProgress.Down(key)) gated.Add(biome);
                // With no biome of that job unlocked the point is unchanged, and a worker already
                // in an unlocked biome stays where it is.
                if (gated.Count == 0) return from;
                if (gated.Contains(WorldGenerator.instance.GetBiome(from))) return from;
                // Searches rings from 100 to 800 m around the post in 50 m steps, 24 points per
                // ring 15 degrees apart, returning the first point in an unlocked biome; with none
                // found, the worker stays at from.
                for (float d = 100f; d <= 800f; d += 50f)
                    for (int i = 0; i < 24; i++)
                    {
                        float a = i * Mathf.PI * 2f / 24f;
                        Vector3 c = post + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d;
                        if (gated.Contains(WorldGenerator.instance.GetBiome(c))) return c;
                    }
            }

            return from;
        }

        // What a trip brings back from the biome at pos.
        private static void Haul(WorkerGather.Job job, Vector3 pos, List<(string item, int amt)> haul)
        {
            // Without a world generator the biome is assumed to be Meadows.
            Heightmap.Biome b = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pos) : Heightmap.Biome.Meadows;
            // Foraging picks one random item from each of four mixes for this biome, or their
            // Meadows row, and halves its rolled amount rounding up; e.g. a roll of 1 to 3 becomes
            // 1, 1 or 2.
            if ((job & Forage) != 0)
            {
                // Foraging picks one item from each of the wood, mine, herb and hunt mixes, at half amounts.
                foreach (WorkerGather.Job j in new[] { WorkerGather.Job.Fell, WorkerGather.Job.Mine, WorkerGather.Job.Herbs, WorkerGather.Job.Hunt })
                    if (Hauls.TryGetValue(j, out Dictionary<Heightmap.Biome, (string item, int min, int max)[]> per) &&
                        (per.TryGetValue(b, out (string item, int min, int max)[] drops) || per.TryGetValue(Heightmap.Biome.Meadows, out drops)))
                    {
                        (string item, int min, int max) = drops[Random.Range(0, drops.Length)];
                        if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(item) == null) continue;
                        int amt = Mathf.CeilToInt(Random.Range(min, max + 1) * 0.5f);
                        if (amt > 0) haul.Add((item, amt));
                    }

                return;
            }

            if ((job & WorkerGather.Job.Fish) != 0)
            {
                string[] fish = WorkerGather.FishFor(b);
                // Fishing adds 3 to 6 single fish, since the integer Random.Range excludes 7, each
                // drawn from the biome's fish list; fish are added on top of any mixes below.
                for (int i = Random.Range(3, 7); i > 0; i--) haul.Add((fish[Random.Range(0, fish.Length)], 1));
            }

            // Every job with a mix hauls the whole mix for this biome (or Meadows, or any one it has).
            foreach (KeyValuePair<WorkerGather.Job, Dictionary<Heightmap.Biome, (string item, int min, int max)[]>> t in Hauls)
            {
                if ((job & t.Key) == 0) continue;
                // Fallback order is this biome's row, then Meadows, then the first row the table
                // holds.
                if (!t.Value.TryGetValue(b, out (string item, int min, int max)[] drops) && !t.Value.TryGetValue(Heightmap.Biome.Meadows, out drops))
                    foreach ((string item, int min, int max)[] any in t.Value.Values)
                    {
                        drops = any;
                        break;
                    }

                if (drops == null) continue;
                foreach ((string item, int min, int max) in drops)
                {
                    if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(item) == null) continue;
                    // The integer Random.Range excludes its upper bound, so max + 1 makes max
                    // reachable; rolls of 0 are dropped.
                    int amt = Random.Range(min, max + 1);
                    if (amt > 0) haul.Add((item, amt));
                }
            }
        }
    }
}
