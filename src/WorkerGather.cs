/*
 * Runs a recruited companion as a worker through a half-second Update tick, on the instance that
 * owns the companion's network object. Each tick follows a fixed order: take up any load a trip
 * brought back, rest and heal when badly hurt, track foes, walk a full load home, then guard,
 * fish, or choose and work a target. Targets come from Pick for the main trades (hits with tool
 * damage) or from PickBackup for farming, repair, fires and nests (handled by DoBackup), and idle
 * spells fall back to stewarding, planting, mending, roaming or an expedition. Everything gathered
 * is kept in an in-memory load list that GoHome empties into chests near the base point given to
 * Setup. OnDestroy hands that load to the worker's ZDO or drops it on the ground.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Selnovia
{
    // Backup jobs. The trade duties are the main thing a companion does; these are the extra hours. Each one
    // works off the world itself rather than off kinds of pickable:
    //   Farm       a pickable crop that was planted (WorldRespawn records that) and is ready to pick
    //   Repair     a piece that has taken hits, brought back to full
    //   Firewatch  a fire burning near the base, put out
    //   Nests      a monster spawner (a nest, a bog, a ground swell); it goes when the spawner's own
    //              destructible component takes the hit
    //   Quarry     rocks and ore, picked the way a miner would
    public class WorkerGather : MonoBehaviour
    {
        /// <summary>
        /// A bit mask, so a worker can hold several jobs at once; JobsFor gives one bit per aspect,
        /// and Ranges treats a mask that is only Guard as a stay-at-base worker.
        /// </summary>
        [System.Flags]
        public enum Job
        {
            /// <summary>
            /// Besides gating the main trades, PickBackup reuses these bits as gates for the backup
            /// jobs: Fish for farming, Mine for repair, Ice for firewatch and quarrying, Bog for
            /// nests.
            /// </summary>
            None = 0, Mine = 1 << 0, Fell = 1 << 1, Fish = 1 << 2, Hunt = 1 << 3, Bog = 1 << 4,
            Graves = 1 << 5, Ice = 1 << 6, Herbs = 1 << 7, Guard = 1 << 8
        }

        /// <summary>
        /// Records what the current m_target was chosen as. Gather goes straight to the
        /// hit-and-pick path in Update; Farm, Repair and Extinguish are handled by DoBackup, and
        /// Exterminate is not in DoBackup's switch, so it falls through to the ordinary hit with
        /// heavier blunt damage and skill credit to the Nests duty.
        /// </summary>
        private enum Kind { Gather, Farm, Repair, Extinguish, Exterminate }
        /// <summary>
        /// Set by PickBackup and reset to Gather by Update before each new round of picking, so it
        /// always describes the target picked last.
        /// </summary>
        private Kind m_kind;

        // Which bench a crop is cut from, worked out once from the game's own tables rather than listing
        // prefab names: a plant whose grown prefab carries a Pickable is a crop (its first resource item is
        // the seed), one whose grown prefab is a TreeBase is a sapling.
        private static Dictionary<string, (GameObject plant, string seed)> s_crops;
        /// <summary>
        /// Static like s_crops, so the tables are shared by every worker and built once; the Plant
        /// component is kept so Forest can test its biome mask against the spot it is planting on.
        /// </summary>
        private static List<(GameObject plant, string seed, Plant p)> s_trees;

        private static void BuildPlants()
        {
            // A non-null s_crops means the tables are built, so repeat calls return at once; while
            // no ZNetScene exists both stay null and the next call tries again.
            if (s_crops != null || ZNetScene.instance == null) return;
            s_crops = new Dictionary<string, (GameObject, string)>();
            s_trees = new List<(GameObject, string, Plant)>();
            foreach (var go in ZNetScene.instance.m_prefabs)
            {
                if (go == null) continue;
                // A prefab counts only if it has both a Plant and a Piece whose first build
                // resource has an item; anything else is skipped before its grown prefabs are
                // looked at.
                var p = go.GetComponent<Plant>();
                var pc = go.GetComponent<Piece>();
                if (p == null || pc == null || pc.m_resources == null || pc.m_resources.Length == 0
                    || pc.m_resources[0].m_resItem == null) continue;
                // The seed is the prefab name of that first resource item; TakeSeed later matches
                // this name against the drop prefab of carried or chest items.
                string seed = pc.m_resources[0].m_resItem.gameObject.name;
                bool tree = false;
                foreach (var g in p.m_grownPrefabs)
                {
                    if (g == null) continue;
                    // TreeBase is tested before Pickable, so a grown prefab with both counts only
                    // as a tree. If two plants share a grown prefab name, the later one in the
                    // prefab list overwrites the crop entry.
                    if (g.GetComponent<TreeBase>() != null) tree = true;
                    else if (g.GetComponent<Pickable>() != null) s_crops[g.name] = (go, seed);
                }
                // Added once per plant, however many of its grown prefabs are trees.
                if (tree) s_trees.Add((go, seed, p));
            }
            Plugin.Log.LogInfo($"backup jobs: {s_crops.Count} crops can be replanted, {s_trees.Count} kinds of tree sapling");
        }

        // The worker is an ordinary player-companion: the owner is whoever recruited it.
        private long OwnerId => m_character.m_nview.GetZDO().GetLong(Companions.ZOwner, 0);

        // The nearest backup job in reach. With urgentOnly only what cannot wait: badly damaged pieces and
        // fires. With a duty given, only that one.
        private Component PickBackup(bool urgentOnly = false, Duties.Duty only = Duties.Duty.None)
        {
            // Builds the crop tables on first use so the Farm scan below can look crops up in
            // s_crops.
            BuildPlants();
            Component best = null;
            float bd = float.MaxValue;
            Kind bestKind = Kind.Gather;
            // A backup kind is wanted only when its duty is switched on for this worker and, if a
            // single duty was asked for, it is that duty.
            bool Want(Duties.Duty o) => Duties.On(m_character, o) && (only == Duties.Duty.None || only == o);
            // Keeps the one candidate nearest the worker across every backup kind scanned,
            // remembering which kind it was; candidates are filtered by distance from the base
            // first, but ranked by distance from the worker.
            void Consider(Component t, Kind k)
            {
                if (t == null) return;
                float d = (t.transform.position - transform.position).sqrMagnitude;
                if (d < bd) { bd = d; best = t; bestKind = k; }
            }
            // Read once because it sums settings and a shrine bonus. Farm and Repair candidates
            // must lie within this radius of the base; with baseR 30 the squared test below
            // rejects anything over 900.
            float baseR = BaseR;

            if ((m_jobs & Job.Fish) != 0 && !urgentOnly && Want(Duties.Duty.Farm))
            {
                foreach (var crop in SceneCache.All<Pickable>(1f))
                {
                    if (crop == null || !crop.CanBePicked()) continue;
                    if ((crop.transform.position - m_at).sqrMagnitude > baseR * baseR) continue;
                    var zdo = crop.m_nview != null && crop.m_nview.IsValid() ? crop.m_nview.GetZDO() : null;
                    // Only crops whose ZDO carries the planted flag and whose prefab name is a
                    // known crop qualify, so wild pickables are never farmed here.
                    if (zdo != null && zdo.GetBool(WorldRespawn.ZPlanted, false)
                        && s_crops.ContainsKey(Utils.GetPrefabName(crop.gameObject)))
                        Consider(crop, Kind.Farm);
                }
            }
            if ((m_jobs & Job.Mine) != 0 && Want(Duties.Duty.Repair))
            {
                foreach (var wear in SceneCache.All<WearNTear>(1f))
                {
                    if (wear == null || wear.m_nview == null || !wear.m_nview.IsValid()) continue;
                    if ((wear.transform.position - m_at).sqrMagnitude > baseR * baseR) continue;
                    var piece = wear.GetComponent<Piece>();
                    // Pieces with a creator id of 0 are passed over, so only pieces with a
                    // recorded creator are repaired.
                    if (piece == null || piece.GetCreator() == 0L) continue;
                    // Urgent picks take only pieces at 70% health or less; otherwise anything at
                    // 98% or less. Valid uses the same 98% line, so a repair target stays valid
                    // until it is back above it.
                    if (wear.GetHealthPercentage() > (urgentOnly ? 0.7f : 0.98f)) continue;
                    Consider(wear, Kind.Repair);
                }
            }
            if ((m_jobs & Job.Ice) != 0 && Want(Duties.Duty.Firewatch))
            {
                // Iterates a copy of the static fire list rather than the list itself.
                foreach (var fire in new List<Fire>(Fire.s_fires))
                {
                    if (fire == null) continue;
                    // Fires get 10 m more than the base radius: with baseR 30, anything within 40
                    // m of the base counts.
                    if ((fire.transform.position - m_at).sqrMagnitude <= (baseR + 10f) * (baseR + 10f))
                        Consider(fire, Kind.Extinguish);
                }
            }
            if ((m_jobs & Job.Bog) != 0 && !urgentOnly && Want(Duties.Duty.Nests))
            {
                foreach (var nest in SceneCache.All<SpawnArea>(1f))
                {
                    // Spawners that sit under a Piece are skipped, and nests are measured against
                    // Range rather than BaseR.
                    if (nest == null || nest.GetComponentInParent<Piece>() != null) continue;
                    if ((nest.transform.position - m_at).sqrMagnitude > Range * Range) continue;
                    // A spawner is only a candidate when an IDestructible is on the same object,
                    // since that is what the hit in Update damages.
                    if (nest.GetComponent<IDestructible>() != null) Consider(nest, Kind.Exterminate);
                }
            }
            // Quarrying is a last resort, tried only when no other backup job was found. m_jobs is
            // swapped to Mine for the call so Pick scans rocks and ore, then restored; the target
            // is an ordinary Gather job.
            if (best == null && (m_jobs & Job.Ice) != 0 && !urgentOnly && Want(Duties.Duty.Quarry))
            {
                var saved = m_jobs;
                m_jobs = Job.Mine;
                best = Pick();
                bestKind = Kind.Gather;
                m_jobs = saved;
            }
            // With nothing found m_kind is left at Gather, so Update's later fallbacks start from
            // the plain hit path.
            m_kind = best != null ? bestKind : Kind.Gather;
            return best;
        }

        // Carries out a backup job at the target; false when it is an ordinary hit-and-gather job after all.
        private bool DoBackup()
        {
            // Returns true whenever it has taken the turn, including while waiting on the repair
            // timer; returning false sends Update on to the pickable and hit code below it, which
            // is what happens for Gather and Exterminate or when the target's type does not match
            // its kind.
            switch (m_kind)
            {
                case Kind.Farm:
                    if (m_target is Pickable crop)
                    {
                        Harvest(crop);
                        // Cleared so the next tick picks afresh; the crop is no longer pickable
                        // after the harvest anyway.
                        m_target = null;
                        return true;
                    }
                    break;
                case Kind.Repair:
                    if (m_target is WearNTear wear)
                    {
                        // Returning true while the timer runs keeps Update from falling through
                        // and hitting the piece.
                        if (Time.time < m_nextHit) return true;
                        // The interval shrinks with the Repair skill multiplier: 1.2 s at
                        // multiplier 1, 0.6 s at multiplier 2.
                        m_nextHit = Time.time + 1.2f / WorkerSkills.Mult(m_character, Duties.Duty.Repair);
                        // Ownership of the piece's network object is taken before Repair is called
                        // on it.
                        if (!wear.m_nview.IsOwner()) wear.m_nview.ClaimOwnership();
                        // Effects, log and skill credit follow only a repair that reported
                        // success; the target is dropped either way, so a piece still below 98% is
                        // picked again on a later round.
                        if (wear.Repair())
                        {
                            var piece = wear.GetComponent<Piece>();
                            if (piece != null) piece.m_placeEffect.Create(wear.transform.position, wear.transform.rotation);
                            State("mason: repaired " + Utils.GetPrefabName(wear.gameObject));
                            WorkerSkills.Add(m_character, Duties.Duty.Repair, 1, "pieces repaired");
                        }
                        m_target = null;
                        return true;
                    }
                    break;
                case Kind.Extinguish:
                    // A fire with a valid network view is destroyed through ZNetScene after taking
                    // ownership; one without goes through Unity's Destroy.
                    var nv = m_target.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid())
                    {
                        if (!nv.IsOwner()) nv.ClaimOwnership();
                        ZNetScene.instance.Destroy(m_target.gameObject);
                    }
                    else Destroy(m_target.gameObject);
                    Fx.Spawn("vfx_Frost", m_target.transform.position, 4f);
                    State("firewatch: put out a fire");
                    // A fire is worth 2 skill points, against 1 for a repaired piece or a
                    // harvested crop.
                    WorkerSkills.Add(m_character, Duties.Duty.Firewatch, 2, "fires put out");
                    m_target = null;
                    return true;
            }
            return false;
        }

        private void Harvest(Pickable crop)
        {
            // Name, position and rotation are read before the pick so the replanted crop goes
            // exactly where the old one stood.
            string name = Utils.GetPrefabName(crop.gameObject);
            Vector3 pos = crop.transform.position;
            Quaternion rot = crop.transform.rotation;
            if (!crop.m_nview.IsOwner()) crop.m_nview.ClaimOwnership();
            // The pick is made through the crop's own RPC; CollectAround then gathers what fell
            // within 3 m into the load.
            crop.m_nview.InvokeRPC("RPC_Pick", 0);
            CollectAround(pos, 3f);
            WorkerSkills.Add(m_character, Duties.Duty.Farm, 1, "crops harvested");
            // Replanting needs both a known crop entry and a seed from TakeSeed, which may take
            // one from the worker's own load before any chest.
            if (s_crops.TryGetValue(name, out var sown) && TakeSeed(sown.seed))
            {
                Plant(sown.plant, pos, rot);
                State("farmhand: harvested and replanted " + name.Replace("Pickable_", ""));
                return;
            }
            State("farmhand: harvested " + name.Replace("Pickable_", "") + " (no seeds in the chests to replant)");
        }

        private void Plant(GameObject plantPrefab, Vector3 pos, Quaternion rot)
        {
            // Plant is used for both replanted crops and new trees. If the new object lacks a
            // Piece or a valid network view, the method returns before the creator and effect are
            // set.
            var go = Instantiate(plantPrefab, pos, rot);
            var piece = go.GetComponent<Piece>();
            var nv = go.GetComponent<ZNetView>();
            if (piece == null || nv == null || !nv.IsValid()) return;
            // The creator is set on both the Piece and its ZDO to the worker's owner, so the
            // planted piece is recorded as the owner's and will pass the creator check in
            // PickBackup's repair scan.
            piece.m_creator = OwnerId;
            nv.GetZDO().Set(ZDOVars.s_creator, OwnerId);
            piece.m_placeEffect.Create(pos, rot);
        }

        // Takes one of the named seed from what it carries, or else from any settlement chest nearby that has
        // one in it - the same chests the base's own steward uses.
        private bool TakeSeed(string seed)
        {
            // The carried load is tried first; a stack is cut by one and removed when that brings
            // it to zero or below.
            var carried = m_load.Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == seed);
            if (carried != null)
            {
                if (--carried.m_stack <= 0) m_load.Remove(carried);
                return true;
            }
            // Then chests within BaseR of the base, skipping any in use; the first chest holding
            // the seed gives up one after its ownership is taken.
            foreach (var c in Steward.Chests(m_at, BaseR))
            {
                if (c.IsInUse()) continue;
                var inv = c.GetInventory();
                var it = inv.GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == seed);
                if (it == null) continue;
                if (c.m_nview != null && !c.m_nview.IsOwner()) c.m_nview.ClaimOwnership();
                inv.RemoveItem(it, 1);
                return true;
            }
            return false;
        }

        // Sweeps whatever the harvest left on the ground back into the worker's load.
        private void CollectAround(Vector3 pos, float r)
        {
            // Every item drop within r of the harvest point is moved into the load and its world
            // object destroyed; unlike PickUp there is no output scaling and no capacity check.
            foreach (var d in SceneCache.All<ItemDrop>(0f))
            {
                if (d == null || d.m_nview == null || !d.m_nview.IsValid()) continue;
                if ((d.transform.position - pos).sqrMagnitude > r * r) continue;
                // Drops carrying a cb.prefab key in their custom data are left on the ground, as
                // PickUp also does.
                if (d.m_itemData.m_customData.ContainsKey("cb.prefab")) continue;
                if (!d.m_nview.IsOwner()) d.m_nview.ClaimOwnership();
                var it = d.m_itemData.Clone();
                // The clone's drop prefab is filled in from the drop's own prefab name when
                // missing, so storing or dropping it later has a prefab to use.
                if (it.m_dropPrefab == null)
                    it.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(d.gameObject));
                // Merges into a stack of the same name and quality only if the sum fits the max
                // stack size: with a max of 50, 45 carried plus 10 picked up becomes a new stack
                // instead.
                var prev = m_load.Find(x => x.m_shared.m_name == it.m_shared.m_name && x.m_quality == it.m_quality
                    && x.m_stack + it.m_stack <= x.m_shared.m_maxStackSize);
                if (prev != null) prev.m_stack += it.m_stack; else m_load.Add(it);
                ZNetScene.instance.Destroy(d.gameObject);
            }
        }

        // Health below 35% and it stops and goes home until it is healed again; resting is real healing,
        // so a low companion spends a while off the field like any tired worker.
        private bool m_resting;
        /// <summary>
        /// Set once the worker has reached home during a rest; it widens the radius it may drift
        /// from home before walking back in again.
        /// </summary>
        private bool m_restHome;
        /// <summary>
        /// The next time a heal tick may run, one per second.
        /// </summary>
        private float m_nextRest;
        /// <summary>
        /// Returns true while it owns the worker's turn. Resting starts below 35% health and ends
        /// at 99%, so between those a worker is healing rather than working; a max health of zero
        /// or less never starts a rest.
        /// </summary>
        private bool Recover()
        {
            float max = m_character.GetMaxHealth();
            if (max <= 0f) return false;
            float fraction = m_character.GetHealth() / max;
            if (!m_resting)
            {
                // For example 34 of 100 health is 0.34, below 0.35, so the rest begins; at 35 it
                // does not.
                if (fraction >= 0.35f) return false;
                m_resting = true;
                // Drops its target, foe and any expedition, and clears the outbound flag on its
                // ZDO, so nothing else pulls it away while it heads home.
                m_target = null;
                m_foe = null;
                m_expedition = false;
                if (m_character.m_nview.GetZDO().GetBool(OffscreenTrips.ZOutbound))
                    m_character.m_nview.GetZDO().Set(OffscreenTrips.ZOutbound, false);
                State($"badly hurt ({fraction * 100f:0}%): heading home to heal");
            }
            // Once it is close to the base it stops and fights back at anything that comes near, like a
            // soldier off duty. Before it is there it drops any foe and keeps walking home.
            var flat = new Vector2(m_at.x - transform.position.x, m_at.z - transform.position.z);
            // Hysteresis: it must come within 6 m to count as home, but once there only moving
            // beyond 12 m sends it walking back.
            float near = m_restHome ? 12f : 6f;
            // Away from home its AI target is cleared and alert switched off each tick, so it
            // keeps walking rather than fighting.
            if (flat.magnitude > near) { m_ai.m_targetCreature = null; m_ai.SetAlerted(false); }
            else if (m_ai.GetTargetCreature() != null) { State("resting at home: defending itself"); return true; }
            // Whatever it is carrying is unloaded at home first.
            if (m_load.Count > 0)
            {
                // The home-progress fields are reset only when a return trip starts, so GoHome's
                // stall timer is not restarted every tick.
                if (!m_returning)
                {
                    m_returning = true;
                    m_homeProgress = Time.time;
                    m_bestHome = float.MaxValue;
                }
                GoHome();
                return true;
            }
            flat = new Vector2(m_at.x - transform.position.x, m_at.z - transform.position.z);
            if (flat.magnitude > near)
            {
                m_restHome = false;
                // Walking home through brush and trees is where a recovering worker could stall for good.
                // A stuck one is put back beside the home instead.
                if (flat.magnitude < m_bestHome - 1f) { m_bestHome = flat.magnitude; m_homeProgress = Time.time; }
                else if (Time.time - m_homeProgress > 6f) { Blink(); m_bestHome = float.MaxValue; }
                if (m_home != null) m_ai.SetFollowTarget(m_home);
                State($"badly hurt: heading home to heal");
                return true;
            }
            // Arrived: the stall tracking is reset and the wider 12 m radius applies from here on.
            m_bestHome = float.MaxValue;
            m_restHome = true;
            Stop();
            // Leaving the rest at 99% returns false, so the same Update tick carries on with
            // normal work.
            if (fraction >= 0.99f)
            {
                m_resting = false;
                m_restHome = false;
                State("healed: back to work");
                return false;
            }
            if (Time.time >= m_nextRest)
            {
                m_nextRest = Time.time + 1f;
                // 1.5%/s of max health, scaled by the shrine.
                m_character.Heal(max * 0.015f * ShrineTiers.HealMult(m_character), true);
            }
            State("resting at home to heal");
            return true;
        }

        internal void RememberFelled(Vector3 p)
        {
            // Keeps at most 40 positions; more are dropped until Forest uses some up.
            if (m_felled.Count < 40) m_felled.Add(p);
        }

        // Forestry: new trees from seeds and cones in the chests, where trees were felled or on clear dry
        // ground away from the base, as long as there are not already plenty growing around it.
        private bool Forest()
        {
            // Returns true while it is walking to a spot or has planted, and false otherwise so
            // Update moves on to other idle work.
            BuildPlants();
            // While no spot is chosen, searches happen at most every 15 s (or 60 s after running
            // out of seeds); once a spot is held, the walk continues every tick.
            if (Time.time < m_nextPlant && !m_hasPlantSpot) return false;
            if (!m_hasPlantSpot)
            {
                m_nextPlant = Time.time + 15f;
                int growing = 0;
                // Every Plant within Range of the base is counted, crops and saplings alike; 25 or
                // more stops new planting.
                foreach (Plant pl in SceneCache.All<Plant>(1f))
                    if ((pl.transform.position - m_at).sqrMagnitude < Range * Range) growing++;
                if (growing >= 25) return false;
                // Up to 12 candidate spots per search; stored felled positions are used up first,
                // one per try, before random points within Range of the base.
                for (int tries = 0; tries < 12 && !m_hasPlantSpot; tries++)
                {
                    Vector3 spot;
                    if (m_felled.Count > 0)
                    {
                        spot = m_felled[0];
                        m_felled.RemoveAt(0);
                    }
                    else
                    {
                        var rc = Random.insideUnitCircle * Range;
                        spot = m_at + new Vector3(rc.x, 0f, rc.y);
                    }
                    // A spot within 20 m of the base, or one where the ground height cannot be
                    // read, is rejected.
                    if ((spot - m_at).magnitude < 20f || ZoneSystem.instance == null
                        || !ZoneSystem.instance.GetGroundHeight(spot, out float ground)) continue;
                    spot.y = ground;
                    // The ground must stand at least 0.5 m above the water level.
                    if (ZoneSystem.instance.m_waterLevel > ground - 0.5f) continue;
                    // A sphere of radius 1.8 m centred 1.5 m above the ground must touch nothing
                    // on these layers, so the sapling is not placed against pieces or solid
                    // objects.
                    if (Physics.CheckSphere(spot + Vector3.up * 1.5f, 1.8f,
                        LayerMask.GetMask("Default", "static_solid", "piece", "Default_small", "piece_nonsolid"))) continue;
                    m_plantSpot = spot;
                    m_hasPlantSpot = true;
                }
                if (!m_hasPlantSpot) return false;
            }
            var gap = new Vector2(m_plantSpot.x - transform.position.x, m_plantSpot.z - transform.position.z);
            if (gap.magnitude > 3f)
            {
                WalkTo(m_plantSpot);
                State($"forester: walking out to plant a tree ({gap.magnitude:0} m away)");
                return true;
            }
            m_ai.SetFollowTarget(null);
            // The spot is given up before planting, so a spot with no matching seed is not tried
            // again.
            m_hasPlantSpot = false;
            var biome = Heightmap.FindBiome(m_plantSpot);
            // The first tree kind, in prefab order, whose biome mask includes the spot's biome and
            // for which a seed can be taken is planted.
            foreach (var (prefab, seed, plant) in s_trees)
            {
                if ((plant.m_biome & biome) == 0 || !TakeSeed(seed)) continue;
                Plant(prefab, m_plantSpot, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                State("forester: planted a " + Utils.GetPrefabName(prefab));
                WorkerSkills.Add(m_character, Duties.Duty.Forest, 2, "trees planted");
                return true;
            }
            State("forester: no seeds or cones in the chests for trees that grow here");
            // Without seeds the next search is held off for a minute.
            m_nextPlant = Time.time + 60f;
            return false;
        }

        // Mends worn gear left in the chests, a tenth of its durability at a time.
        private bool Enchant()
        {
            // Works on the first chest near the base, not in use, holding an item that uses
            // durability and is more than 0.5 short of its maximum; it returns true while walking
            // or waiting so Update stops there.
            foreach (var chest in Steward.Chests(m_at, BaseR))
            {
                if (chest.IsInUse()) continue;
                var worn = chest.GetInventory().GetAllItems()
                    .Find(i => i.m_shared.m_useDurability && i.m_durability < i.GetMaxDurability() - 0.5f);
                if (worn == null) continue;
                var gap = new Vector2(chest.transform.position.x - transform.position.x, chest.transform.position.z - transform.position.z);
                if (gap.magnitude > 2.8f)
                {
                    WalkTo(chest.transform.position);
                    State("enchanter: walking to a chest with worn gear");
                    return true;
                }
                m_ai.SetFollowTarget(null);
                if (Time.time < m_nextEnchant) return true;
                float mult = WorkerSkills.Mult(m_character, Duties.Duty.Enchant);
                // The interval is 5 s divided by the Enchant skill multiplier, so 2.5 s at
                // multiplier 2.
                m_nextEnchant = Time.time + 5f / mult;
                if (chest.m_nview != null && !chest.m_nview.IsOwner()) chest.m_nview.ClaimOwnership();
                float max = worn.GetMaxDurability();
                // Each step adds a tenth of the maximum times the multiplier, capped at the
                // maximum: with max 200 and multiplier 1, 100 becomes 120, so five steps mend it
                // from empty to full.
                worn.m_durability = Mathf.Min(max, worn.m_durability + max * 0.1f * mult);
                WorkerSkills.Add(m_character, Duties.Duty.Enchant, 1, "gear mended");
                // The inventory is told it changed after its item's durability is edited in place.
                chest.GetInventory().Changed(false, false);
                Fx.Spawn("vfx_HealthUpgrade", chest.transform.position + Vector3.up, 4f);
                State($"enchanter: mending {Localization.instance.Localize(worn.m_shared.m_name)} ({worn.m_durability / max * 100f:0}%)");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Positions of trees the worker went for, oldest first; Forest plants on them before
        /// trying random spots.
        /// </summary>
        private readonly List<Vector3> m_felled = new List<Vector3>();
        /// <summary>
        /// What the worker carries; it lives only in this list, not in any inventory, until GoHome
        /// stores it or OnDestroy hands it on.
        /// </summary>
        private readonly List<ItemDrop.ItemData> m_load = new List<ItemDrop.ItemData>();

        /// <summary>
        /// Last line logged by State; repeats are skipped so the half-second tick does not log the
        /// same line again and again.
        /// </summary>
        private string m_lastState = "";

        private void State(string s)
        {
            if (s == m_lastState) return;
            m_lastState = s;
            Plugin.Log.LogInfo($"worker {Progression.DisplayName(m_character)} ({Utils.GetPrefabName(gameObject)}): {s}");
        }

        /// <summary>
        /// The smallest horizontal distance to home reached in the current walk; MaxValue starts
        /// the progress tracking over. Paired with m_homeProgress, a walk that gains less than 1 m
        /// in 6 s ends in Blink.
        /// </summary>
        private float m_bestHome = float.MaxValue;

        // The radius the work is done over: the worker's own reach, unless the forage radius with the
        // shrines' bonus is wider. Resting and hauling keeps to base, which is what BaseR is for.
        private float Range => Mathf.Max(m_reach, Plugin.ForageRadius.Value + ShrineTiers.ReachBonus(m_character));
        /// <summary>
        /// Fishing reaches at least as far as Range, further when the fish radius setting is
        /// larger.
        /// </summary>
        private float FishRange => Mathf.Max(Range, Plugin.FishRadius.Value);
        /// <summary>
        /// Radius for home-side work (chests, farming, repair, fires, seeds); it reads the town
        /// radius setting where Range reads the forage radius.
        /// </summary>
        private float BaseR => Mathf.Max(m_reach, Plugin.TownRadius.Value + ShrineTiers.ReachBonus(m_character));

        // Whether the jobs send the worker out to range over the land; guarding alone does not.
        public static bool Ranges(Job j) => (j & ~Job.Guard) != 0;

        /// <summary>
        /// Each aspect yields one job bit; Fire and Electric both give Guard, and any aspect not
        /// listed gives None.
        /// </summary>
        public static Job JobsFor(Aspect a)
        {
            switch (a)
            {
                case Aspect.Stone: return Job.Mine;
                case Aspect.Nature: return Job.Fell;
                case Aspect.Water: return Job.Fish;
                case Aspect.Beast: return Job.Hunt;
                case Aspect.Fire:
                case Aspect.Electric: return Job.Guard;
                case Aspect.Poison: return Job.Bog;
                case Aspect.Dark: return Job.Graves;
                case Aspect.Frost: return Job.Ice;
                case Aspect.Arcane: return Job.Herbs;
                default: return Job.None;
            }
        }

        public void Setup(Vector3 at, float reach, Job jobs)
        {
            // m_at is the base point every range test measures from; m_reach is a floor for Range
            // and BaseR and the radius for stewarding and GoHome's chest search.
            m_at = at;
            m_reach = reach;
            m_jobs = jobs;
            // The home marker object is made once and moved on later calls; it is the follow
            // target for walking home.
            if (m_home == null) m_home = new GameObject("cb_worker_home");
            m_home.transform.position = at;
        }

        // Heightmap.GetHeight fails where no heightmap is loaded; the world generator's value is the same
        // sort of thing and stands in for it.
        private static bool Height(Vector3 p, out float h)
        {
            // Returns false only when neither the heightmap nor the world generator can give a
            // height.
            if (Heightmap.GetHeight(p, out h)) return true;
            if (WorldGenerator.instance == null) return false;
            h = WorldGenerator.instance.GetHeight(p.x, p.z);
            return true;
        }
        private Character m_character;
        private MonsterAI m_ai;
        private Vector3 m_at;
        private float m_reach;
        private Job m_jobs;
        /// <summary>
        /// Captured on the first owned tick so OnDestroy can look the worker's ZDO up through
        /// ZDOMan.
        /// </summary>
        private ZDOID m_zid = ZDOID.None;
        private Component m_target;
        /// <summary>
        /// Time of the next tick; Update runs its body at most every half second.
        /// </summary>
        private float m_next;
        private float m_nextHit;
        /// <summary>
        /// Throttles target picking to every 2 s; PickUp pushes it back 1 s after each pickup, and
        /// a guard-only worker waits on it before carrying a load home.
        /// </summary>
        private float m_nextPick;
        private float m_nextFish;
        private float m_nextShore;
        private float m_nextPlant;
        private float m_nextEnchant;
        private float m_nextTend;
        /// <summary>
        /// While set, Update spends each tick in GoHome until the load is unloaded.
        /// </summary>
        private bool m_returning;
        /// <summary>
        /// With m_jobPos, marks the place drops are collected from in PickUp; GoHome clears it.
        /// </summary>
        private bool m_hasJob;
        private bool m_hasShore;
        private bool m_hasPlantSpot;
        private bool m_loadedTrip;
        /// <summary>
        /// Set once this instance has run as owner; OnDestroy writes to the ZDO only in that case.
        /// </summary>
        private bool m_wasOwner;
        /// <summary>
        /// Round-robin position in the sorted chest list, taken modulo its length.
        /// </summary>
        private int m_chestIdx;
        private float m_homeProgress;
        /// <summary>
        /// Zero means not idle; otherwise the time the current idle spell began.
        /// </summary>
        private float m_idleSince;
        private float m_expeditionAt;
        private bool m_expedition;
        private Vector3 m_expeditionDir;
        private Vector3 m_killPos;
        /// <summary>
        /// Drops near m_killPos count as loot until this time, 10 s after a kill.
        /// </summary>
        private float m_killUntil;
        private Vector3 m_jobPos;
        private Vector3 m_shore;
        private Vector3 m_water;
        private Vector3 m_plantSpot;
        private Character m_foe;
        private Vector3 m_foePos;
        private GameObject m_home;
        private GameObject m_spot;

        private void Awake()
        {
            m_character = GetComponent<Character>();
            m_ai = GetComponent<MonsterAI>();
            // The first tick is delayed by up to 0.5 s and the first pick by up to 2 s, so workers
            // created together do not all act on the same tick.
            m_next = Time.time + Random.Range(0f, 0.5f);
            m_nextPick = Time.time + Random.Range(0f, 2f);
        }

        internal static string[] FishFor(Heightmap.Biome b)
        {
            // A biome with no entry, including a combination of biome flags, gets the Meadows
            // list.
            return Fishes.TryGetValue(b, out var names) ? names : Fishes[Heightmap.Biome.Meadows];
        }

        private void OnDestroy()
        {
            var zdo = m_zid != ZDOID.None && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(m_zid) : null;
            // Away means more than 25 m from the base horizontally.
            bool away = new Vector2(m_at.x - transform.position.x, m_at.z - transform.position.z).magnitude > 25f;
            // With its ZDO still present and this instance having owned it, a ranging worker that
            // was away is handed to OffscreenTrips with its trip jobs and load; otherwise the load
            // is saved as a string on the ZDO for the next owner to take up. With no ZDO the load
            // is dropped where the worker stood.
            if (zdo != null && m_wasOwner && CompanionCommands.IsWorkerZdo(zdo))
            {
                if (away && m_jobs != Job.None && Ranges(m_jobs))
                    OffscreenTrips.GoneAway(zdo, TripJobs(), m_load);
                else if (m_load.Count > 0)
                    zdo.Set(OffscreenTrips.ZTripLoad, OffscreenTrips.Save(m_load));
            }
            else if (zdo == null && m_load.Count > 0)
            {
                foreach (var it in m_load)
                    ItemDrop.DropItem(it, it.m_stack, transform.position + Vector3.up, Quaternion.identity);
            }
            m_load.Clear();
            if (m_home != null) Destroy(m_home);
            if (m_spot != null) Destroy(m_spot);
        }

        private void Update()
        {
            // Only the owner of the companion's network object runs the worker, so one machine
            // drives it at a time.
            if (m_character == null || m_ai == null || m_character.m_nview == null || !m_character.m_nview.IsValid() || !m_character.m_nview.IsOwner()) return;
            // A companion no longer marked as a worker lets go of its follow target and removes
            // this component.
            if (!CompanionCommands.IsWorker(m_character))
            {
                Stop();
                Destroy(this);
                return;
            }
            if (Time.time < m_next) return;
            m_next = Time.time + 0.5f;
            if (m_zid == ZDOID.None)
            {
                m_zid = m_character.m_nview.GetZDO().m_uid;
                OffscreenTrips.Known(m_zid);
            }
            // Set every tick before any picking; Pick checks each candidate with
            // Protection.Allowed against this owner id.
            Protection.ActingFor = m_character.m_nview.GetZDO().GetLong(Companions.ZOwner, 0);
            m_wasOwner = true;
            m_loadedTrip = true;

            // Whatever a trip brought back is taken up once the worker is back at work or no longer away.
            var zdo = m_character.m_nview.GetZDO();
            string tripLoad = zdo.GetString(OffscreenTrips.ZTripLoad, "");
            // Defaults to the current position, so a worker without a stored work position counts
            // as at work.
            Vector3 workPos = zdo.GetVec3(CompanionCommands.ZWorkPos, transform.position);
            bool atWork = new Vector2(workPos.x - transform.position.x, workPos.z - transform.position.z).magnitude < 25f;
            // A trip load is taken up once the worker is within 25 m of its work position or is
            // not marked away; both fields are cleared so it is loaded only once, and a non-empty
            // load starts a walk home.
            if (!string.IsNullOrEmpty(tripLoad) && (atWork || zdo.GetLong(OffscreenTrips.ZAway, 0) == 0))
            {
                OffscreenTrips.Load(tripLoad, m_load);
                zdo.Set(OffscreenTrips.ZTripLoad, "");
                zdo.Set(OffscreenTrips.ZAway, 0L);
                if (m_load.Count > 0)
                {
                    m_returning = true;
                    m_homeProgress = Time.time;
                    m_bestHome = float.MaxValue;
                    State($"carrying {m_load.Count} stacks home from its trip");
                }
            }

            // Resting comes before everything else; while it returns true nothing below runs.
            if (Recover()) return;

            var foe = m_ai.GetTargetCreature();
            if (foe != null && !foe.IsDead())
            {
                m_foe = foe;
                m_foePos = foe.transform.position;
            }
            else if (m_foe == null || m_foe.IsDead() || !m_foe.gameObject.activeInHierarchy)
            {
                // The cast compares the reference itself, bypassing Unity's destroyed-object
                // equality, so a foe destroyed since the last tick still counts as a kill once.
                if ((object)m_foe != null)
                {
                    // The foe's last known position becomes both the job position and the loot
                    // spot for 10 s, so PickUp gathers what it dropped.
                    m_jobPos = m_foePos;
                    m_hasJob = true;
                    m_foe = null;
                    m_killPos = m_foePos;
                    m_killUntil = Time.time + 10f;
                    // A guard earns 3 Guard points, a hunter 3 Hunt points, anyone else 1 general
                    // point per kill.
                    if ((m_jobs & Job.Guard) != 0) WorkerSkills.Add(m_character, Duties.Duty.Guard, 3, "foes slain");
                    else if ((m_jobs & Job.Hunt) != 0) WorkerSkills.Add(m_character, Duties.Duty.Hunt, 3, "kills");
                    else WorkerSkills.Add(m_character, Duties.Duty.None, 1, "kills");
                    State("collecting the loot of its kill");
                }
            }
            // Fighting takes the tick unless the current target is itself a Character, in which
            // case the hunting code below handles the attack.
            if (foe != null && !foe.IsDead() && !(m_target is Character))
            {
                State("fighting " + Utils.GetPrefabName(foe.gameObject));
                return;
            }

            if (m_returning)
            {
                GoHome();
                return;
            }
            PickUp();
            int items = 0;
            foreach (var it in m_load) items += it.m_stack;
            float mult = WorkerSkills.Mult(m_character, MainDuty());
            // The return threshold scales with skill: at multiplier 1.5 it is 18 stacks or 90
            // items in total, whichever comes first.
            if (m_load.Count >= Mathf.RoundToInt(Capacity * mult) || items >= Mathf.RoundToInt(60f * mult))
            {
                m_returning = true;
                m_homeProgress = Time.time;
                m_bestHome = float.MaxValue;
                return;
            }

            // Guard returns true while chasing or walking back to post; false lets the tick
            // continue.
            if ((m_jobs & Job.Guard) != 0 && Duties.On(m_character, Duties.Duty.Guard) && Guard()) return;
            // A guard-only worker never ranges; it takes anything it carries home once m_nextPick
            // has passed.
            if (!Ranges(m_jobs))
            {
                if (m_load.Count > 0 && Time.time > m_nextPick)
                {
                    m_returning = true;
                    m_homeProgress = Time.time;
                    m_bestHome = float.MaxValue;
                }
                return;
            }
            // Fishing takes over from all later jobs whenever a shore is known.
            if ((m_jobs & Job.Fish) != 0 && Duties.On(m_character, Duties.Duty.Fish) && HasShore())
            {
                Fish();
                return;
            }

            // The focus duty is tried first: with no target and an empty load, stewarding,
            // forestry or enchanting run before any gathering.
            var focus = Duties.Focus(m_character);
            if (!Valid(m_target) && m_load.Count == 0)
            {
                if (focus == Duties.Duty.Steward && (m_jobs & Job.Graves) != 0)
                {
                    Stewarding();
                    return;
                }
                if (focus == Duties.Duty.Forest && (m_jobs & Job.Fell) != 0 && Forest())
                {
                    m_idleSince = 0f;
                    return;
                }
                if (focus == Duties.Duty.Enchant && (m_jobs & Job.Herbs) != 0 && Enchant())
                {
                    m_idleSince = 0f;
                    return;
                }
            }

            // At most every 2 s while the target is invalid. Order: the focus duty's own search,
            // then urgent repairs and fires, then the main trades, then any backup job.
            if (!Valid(m_target) && Time.time > m_nextPick)
            {
                m_nextPick = Time.time + 2f;
                m_kind = Kind.Gather;
                m_target = null;
                if (IsBackupDuty(focus)) m_target = PickBackup(false, focus);
                else if (IsMainDuty(focus)) m_target = PickMain();
                if (m_target == null)
                {
                    m_kind = Kind.Gather;
                    m_target = PickBackup(true);
                }
                if (m_target == null)
                {
                    m_kind = Kind.Gather;
                    m_target = PickMain();
                }
                if (m_target == null) m_target = PickBackup();
                // A tree's position is remembered when it is chosen, not when it falls, for Forest
                // to replant on.
                if (m_target is TreeBase) RememberFelled(m_target.transform.position);
                if (m_target != null)
                    State($"going for {Utils.GetPrefabName(m_target.gameObject)} {Vector3.Distance(m_target.transform.position, m_at):0} m from base");
                // Nothing to do while carrying something means going home to unload.
                if (m_target == null && m_load.Count > 0)
                {
                    m_returning = true;
                    m_homeProgress = Time.time;
                    m_bestHome = float.MaxValue;
                    return;
                }
            }

            // Having a valid target ends idleness and calls off an expedition, clearing the
            // outbound flag on the ZDO.
            if (Valid(m_target))
            {
                m_idleSince = 0f;
                if (m_expedition)
                {
                    m_expedition = false;
                    m_character.m_nview.GetZDO().Set(OffscreenTrips.ZOutbound, false);
                }
            }
            if (!Valid(m_target))
            {
                if (m_load.Count == 0 && (m_jobs & Job.Graves) != 0 && Duties.On(m_character, Duties.Duty.Steward))
                {
                    Stewarding();
                    return;
                }
                if (m_load.Count == 0 && (m_jobs & Job.Fell) != 0 && Duties.On(m_character, Duties.Duty.Forest) && Forest())
                {
                    m_idleSince = 0f;
                    return;
                }
                if (m_load.Count == 0 && (m_jobs & Job.Herbs) != 0 && Duties.On(m_character, Duties.Duty.Enchant) && Enchant())
                {
                    m_idleSince = 0f;
                    return;
                }
                if (m_load.Count == 0)
                {
                    if (m_idleSince <= 0f) m_idleSince = Time.time;
                    // Hunters and herbalists with those duties on wait 60 s before an expedition
                    // and roam in the meantime; other trades wait 15 s and stand still.
                    var roamers = MainMask() & (Job.Hunt | Job.Herbs);
                    float patience = roamers != Job.None ? 60f : 15f;
                    // An expedition also needs the Expedition duty switched on and
                    // Morale.CanTravel to allow it.
                    if (Time.time - m_idleSince > patience && Duties.On(m_character, Duties.Duty.Expedition) && Morale.CanTravel(m_character))
                    {
                        Expedition();
                        return;
                    }
                    if (roamers != Job.None)
                    {
                        Roam();
                        return;
                    }
                    Stop();
                    State($"idle: nothing for it to do within {Range:0} m of base");
                }
                return;
            }

            // Hunting sets the AI's target, walks in until the gap between the two radii is at
            // most 1.5 m, then strikes every 1.2 s.
            if (m_target is Character prey)
            {
                m_ai.m_targetCreature = prey;
                m_ai.SetAlerted(true);
                State("hunting " + Utils.GetPrefabName(prey.gameObject));
                m_foe = prey;
                m_foePos = prey.transform.position;
                if (Vector3.Distance(prey.transform.position, transform.position) - prey.GetRadius() > m_character.GetRadius() + 1.5f)
                {
                    WalkTo(prey.transform.position);
                    return;
                }
                if (Time.time < m_nextHit) return;
                m_nextHit = Time.time + 1.2f;
                var toPrey = prey.transform.position - transform.position;
                toPrey.y = 0f;
                if (toPrey.sqrMagnitude > 0.01f) m_ai.LookTowards(toPrey.normalized);
                if (m_character is Humanoid hunter)
                {
                    hunter.EquipBestWeapon(prey, null, null, null);
                    // The attack animation runs only if a weapon is equipped; the damage itself
                    // comes from the HitData below either way.
                    if (hunter.GetCurrentWeapon() != null) m_character.StartAttack(prey, false);
                }
                var strike = new HitData();
                // 25 slash scaled by the damage and Hunt multipliers: at 1 and 1.2 that is 30 per
                // strike.
                strike.m_damage.m_slash = 25f * Progression.DamageMult(m_character) * WorkerSkills.Mult(m_character, Duties.Duty.Hunt);
                strike.m_point = prey.GetCenterPoint();
                strike.m_dir = toPrey.sqrMagnitude > 0.01f ? toPrey.normalized : transform.forward;
                strike.SetAttacker(m_character);
                prey.Damage(strike);
                return;
            }

            // Aims at the nearest point of the target's colliders, so large rocks and trees are
            // approached at their edge and not their centre.
            Vector3 aim = Aim(m_target, out Collider col);
            var gap = new Vector2(aim.x - transform.position.x, aim.z - transform.position.z);
            // Work starts within 3.2 m horizontally of that point; further away it keeps walking.
            if (gap.magnitude > 3.2f)
            {
                WalkTo(aim);
                State($"walking to {Utils.GetPrefabName(m_target.gameObject)} ({gap.magnitude:0} m away)");
                return;
            }
            m_ai.SetFollowTarget(null);
            var face = aim - transform.position;
            face.y = 0f;
            if (face.sqrMagnitude > 0.01f) m_ai.LookTowards(face.normalized);
            State("working " + Utils.GetPrefabName(m_target.gameObject));
            // Recorded so PickUp also collects drops within 12 m of where it worked.
            m_jobPos = m_target.transform.position;
            m_hasJob = true;
            if (m_kind != Kind.Gather && DoBackup()) return;

            // Pickables are picked at once with no hit timer, then dropped as target.
            if (m_target is Pickable herb)
            {
                if (herb.CanBePicked() && herb.m_nview != null && herb.m_nview.IsValid())
                {
                    herb.m_nview.InvokeRPC("RPC_Pick", 0);
                    WorkerSkills.Add(m_character, Duties.Duty.Herbs, 1, null);
                }
                m_target = null;
                return;
            }

            if (Time.time < m_nextHit) return;
            // Nest hits train the Nests duty; everything else trains the worker's main duty.
            var duty = m_kind == Kind.Exterminate ? Duties.Duty.Nests : MainDuty();
            float skill = WorkerSkills.Mult(m_character, duty);
            // 2.6 s divided by skill times the output setting, the setting floored at 0.1: skill 1
            // at output 1 gives 2.6 s, output 2 gives 1.3 s, output 0 gives 26 s.
            m_nextHit = Time.time + 2.6f / (skill * Mathf.Max(0.1f, Plugin.WorkerOutput.Value));
            WorkerSkills.Add(m_character, duty, 1, null);
            if (m_character is Humanoid worker)
            {
                worker.EquipBestWeapon(null, null, null, null);
                if (worker.GetCurrentWeapon() != null) m_character.StartAttack(null, false);
            }
            var hit = new HitData();
            // One hit carries chop, pickaxe and blunt damage with tool tier 4, so the same strike
            // serves trees, rocks and other destructibles; nests get 60 blunt instead of 20.
            hit.m_damage.m_chop = 35f;
            hit.m_damage.m_pickaxe = 35f;
            hit.m_damage.m_blunt = m_kind == Kind.Exterminate ? 60f : 20f;
            hit.m_toolTier = 4;
            hit.m_point = aim;
            hit.m_dir = face.sqrMagnitude > 0.01f ? face.normalized : transform.forward;
            hit.m_hitCollider = col;
            hit.SetAttacker(m_character);
            var nv = m_target.GetComponentInParent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                if (!nv.IsOwner()) nv.ClaimOwnership();
                // The worked flag is written to the target's ZDO only when not already set.
                if (!nv.GetZDO().GetBool(WorldRespawn.ZWorked, false)) nv.GetZDO().Set(WorldRespawn.ZWorked, true);
            }
            // The interface may be on the target itself or on its object; with neither, the tick
            // ends after the timer and skill credit without damage.
            var destructible = m_target as IDestructible ?? m_target.GetComponent<IDestructible>();
            if (destructible == null) return;
            destructible.Damage(hit);
        }

        // The jobs whose duty books are switched on; a job whose duty is off is taken out.
        private Job MainMask()
        {
            // Starts from the assigned jobs and clears each job bit whose duty is off; Guard is
            // never cleared here.
            var j = m_jobs;
            void Off(Job job, Duties.Duty d) { if (!Duties.On(m_character, d)) j &= ~job; }
            Off(Job.Mine, Duties.Duty.Mine); Off(Job.Fell, Duties.Duty.Fell); Off(Job.Fish, Duties.Duty.Fish);
            Off(Job.Hunt, Duties.Duty.Hunt); Off(Job.Bog, Duties.Duty.Bog); Off(Job.Graves, Duties.Duty.Graves);
            Off(Job.Ice, Duties.Duty.Ice); Off(Job.Herbs, Duties.Duty.Herbs);
            return j;
        }

        private Component PickMain()
        {
            // m_jobs is swapped for the mask so Pick sees only enabled trades, then restored; a
            // guard-only mask returns null without scanning.
            var saved = m_jobs; m_jobs = MainMask();
            var t = (m_jobs & ~Job.Guard) != 0 ? Pick() : null;
            m_jobs = saved;
            return t;
        }

        /// <summary>
        /// Fish is not here because fishing runs through HasShore and Fish rather than through
        /// Pick.
        /// </summary>
        private static bool IsMainDuty(Duties.Duty d)
        {
            switch (d)
            {
                case Duties.Duty.Mine: case Duties.Duty.Fell: case Duties.Duty.Hunt: case Duties.Duty.Bog:
                case Duties.Duty.Graves: case Duties.Duty.Ice: case Duties.Duty.Herbs: return true;
                default: return false;
            }
        }

        private static bool IsBackupDuty(Duties.Duty d)
        {
            return d == Duties.Duty.Repair || d == Duties.Duty.Farm || d == Duties.Duty.Firewatch
                || d == Duties.Duty.Nests || d == Duties.Duty.Quarry;
        }

        private Job TripJobs()
        {
            // A trip is for the main trade; guarding stays at home.
            var j = MainMask() & ~Job.Guard;
            // With no main trade left it returns bit 20, outside every named flag, so the result
            // is never None.
            return j == Job.None ? (Job)(1 << 20) : j;
        }

        /// <summary>
        /// The first set bit in a fixed order decides the duty whose multiplier scales capacity and
        /// hit speed; with no trade bit it is Guard.
        /// </summary>
        private Duties.Duty MainDuty()
        {
            if ((m_jobs & Job.Mine) != 0) return Duties.Duty.Mine;
            if ((m_jobs & Job.Fell) != 0) return Duties.Duty.Fell;
            if ((m_jobs & Job.Fish) != 0) return Duties.Duty.Fish;
            if ((m_jobs & Job.Hunt) != 0) return Duties.Duty.Hunt;
            if ((m_jobs & Job.Bog) != 0) return Duties.Duty.Bog;
            if ((m_jobs & Job.Graves) != 0) return Duties.Duty.Graves;
            if ((m_jobs & Job.Ice) != 0) return Duties.Duty.Ice;
            if ((m_jobs & Job.Herbs) != 0) return Duties.Duty.Herbs;
            return Duties.Duty.Guard;
        }

        // Goes after the nearest hostile monster within the guard radius of the base, or back to its post.
        private bool Guard()
        {
            // Candidates must be within this radius of the base and are ranked by distance from
            // the worker.
            float radius = Plugin.GuardRadius.Value;
            Character best = null;
            float bd = float.MaxValue;
            foreach (var c in Companions.Snapshot())
            {
                // Players, companions, tamed creatures, the dead and the worker itself are never
                // guarded against.
                if (c == null || c.IsDead() || c == m_character || c.IsPlayer() || Progression.IsCompanion(c) || c.IsTamed()) continue;
                // Only creatures the AI counts as enemies qualify, and animal AIs and the
                // vegetation-animal faction are left alone.
                if (!BaseAI.IsEnemy(m_character, c) || c.GetBaseAI() is AnimalAI || c.GetFaction() == Character.Faction.AnimalsVeg) continue;
                if ((c.transform.position - m_at).sqrMagnitude > radius * radius) continue;
                float d = (c.transform.position - transform.position).sqrMagnitude;
                if (d < bd) { bd = d; best = c; }
            }
            if (best != null)
            {
                m_ai.m_targetCreature = best;
                m_ai.SetAlerted(true);
                m_foe = best;
                m_foePos = best.transform.position;
                State("guarding: going after " + Utils.GetPrefabName(best.gameObject));
                return true;
            }
            // With no foe, an unloaded guard more than 10 m from base walks back to its post.
            if (m_load.Count == 0 && new Vector2(m_at.x - transform.position.x, m_at.z - transform.position.z).magnitude > 10f)
            {
                if (m_home != null) m_ai.SetFollowTarget(m_home);
                State("guarding: back to its post");
                return true;
            }
            // At its post it returns false so Update can go on to any other jobs it has.
            Stop();
            State("guarding the base");
            return false;
        }

        // Goes round the chests near the base one after another, nearest first, tidying each.
        private void Stewarding()
        {
            // Chests within m_reach of the base, sorted nearest to the base first.
            var chests = Steward.Chests(m_at, m_reach);
            if (chests.Count == 0)
            {
                Stop();
                State("idle: no graves to rob and no chests to look after");
                return;
            }
            chests.Sort((x, y) => (x.transform.position - m_at).sqrMagnitude.CompareTo((y.transform.position - m_at).sqrMagnitude));
            // The index wraps: with 3 chests and m_chestIdx 4, the second chest is tended; it
            // advances after each tending so visits cycle through them.
            var chest = chests[m_chestIdx % chests.Count];
            var gap = new Vector2(chest.transform.position.x - transform.position.x, chest.transform.position.z - transform.position.z);
            if (gap.magnitude > 2.8f)
            {
                WalkTo(chest.transform.position);
                State("stewarding: walking to a chest");
                return;
            }
            m_ai.SetFollowTarget(null);
            var face = chest.transform.position - transform.position;
            face.y = 0f;
            if (face.sqrMagnitude > 0.01f) m_ai.LookTowards(face.normalized);
            // Each chest is tended at most every 4 s, with open and close effects around
            // Steward.Tend.
            if (Time.time < m_nextTend) return;
            m_nextTend = Time.time + 4f;
            chest.m_openEffects.Create(chest.transform.position, chest.transform.rotation);
            string done = Steward.Tend(chest, chests);
            // Steward.Tend returns a description when it changed something, and only then is skill
            // credited.
            if (done != null) WorkerSkills.Add(m_character, Duties.Duty.Steward, 1, "chest tidy-ups");
            chest.m_closeEffects.Create(chest.transform.position, chest.transform.rotation);
            State(done != null ? "stewarding: " + Utils.GetPrefabName(chest.gameObject) + " " + done : "stewarding: the chests are in order");
            m_chestIdx++;
        }

        // The point of the target's solid colliders nearest to the worker, and the collider it is on.
        private Vector3 Aim(Component t, out Collider col)
        {
            // Uses each collider's bounding box, not its surface; triggers and disabled colliders
            // are skipped, and with none usable it aims at the object's position with a null
            // collider.
            col = null;
            Vector3 point = t.transform.position;
            float bd = float.MaxValue;
            foreach (var c in t.GetComponentsInChildren<Collider>())
            {
                if (c == null || !c.enabled || c.isTrigger) continue;
                Vector3 p = c.bounds.ClosestPoint(m_character.GetCenterPoint());
                float d = (p - m_character.GetCenterPoint()).sqrMagnitude;
                if (d < bd)
                {
                    bd = d;
                    col = c;
                    point = p;
                }
            }
            return point;
        }

        private void WalkTo(Vector3 p)
        {
            // One marker object is made once and moved for every walk, and the AI follows it.
            if (m_spot == null) m_spot = new GameObject("cb_worker_spot");
            m_spot.transform.position = p;
            m_ai.SetFollowTarget(m_spot);
        }

        private bool HasShore()
        {
            // Searches at most every 30 s while no shore is known; GoHome clears m_hasShore, so a
            // fresh shore is found after each delivery.
            if (!m_hasShore && Time.time > m_nextShore)
            {
                m_nextShore = Time.time + 30f;
                m_hasShore = FindShore(out m_shore);
            }
            return m_hasShore;
        }

        private void Fish()
        {
            if (!m_hasShore && Time.time > m_nextShore)
            {
                m_nextShore = Time.time + 30f;
                m_hasShore = FindShore(out m_shore);
                if (!m_hasShore)
                {
                    if (m_idleSince <= 0f) m_idleSince = Time.time;
                    if (Time.time - m_idleSince > 15f)
                    {
                        Expedition();
                        return;
                    }
                    State($"idle: no water within {FishRange:0} m of base to fish in");
                    return;
                }
            }
            if (!m_hasShore) return;
            var gap = new Vector2(m_shore.x - transform.position.x, m_shore.z - transform.position.z);
            // Stands within 3.5 m of the shore spot, then faces the water cell found with it.
            if (gap.magnitude > 3.5f)
            {
                WalkTo(m_shore);
                State($"walking to the shore ({gap.magnitude:0} m away)");
                return;
            }
            m_ai.SetFollowTarget(null);
            var face = m_water - transform.position;
            face.y = 0f;
            if (face.sqrMagnitude > 0.01f) m_ai.LookTowards(face.normalized);
            State("fishing");
            // One cast every 12 s, landing a fish 60% of the time, so roughly one fish per 20 s.
            if (Time.time < m_nextFish) return;
            m_nextFish = Time.time + 12f;
            if (Random.value > 0.6f) return;
            // Fish kinds come from the biome at the water cell and one is drawn at random from its
            // list.
            var names = FishFor(Heightmap.FindBiome(m_water));
            var prefab = ObjectDB.instance.GetItemPrefab(names[Random.Range(0, names.Length)]);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;
            var fish = drop.m_itemData.Clone();
            fish.m_dropPrefab = prefab;
            fish.m_stack = 1;
            m_load.Add(fish);
            WorkerSkills.Add(m_character, Duties.Duty.Fish, 1, null);
            // Each fish is a separate stack of one, so six catches, about two minutes at the
            // average rate, send it home.
            if (m_load.Count >= 6)
            {
                m_returning = true;
                m_homeProgress = Time.time;
                m_bestHome = float.MaxValue;
            }
        }

        // Looks over a grid of cells around the base for water deep enough to fish, and for each one the
        // nearest dry ground beside it to stand on; the standing spot closest to the worker wins.
        private bool FindShore(out Vector3 shore)
        {
            shore = Vector3.zero;
            if (ZoneSystem.instance == null) return false;
            // A cell counts as water when its ground lies at least 0.6 m below the water level; a
            // standing spot needs ground no more than 0.1 m below it.
            float level = ZoneSystem.instance.m_waterLevel;
            float r = FishRange;
            const float step = 4f;
            float bd = float.MaxValue;
            bool found = false;
            int cells = 0;
            var dirs = new[]
            {
                new Vector2(1f, 0f), new Vector2(-1f, 0f), new Vector2(0f, 1f), new Vector2(0f, -1f),
                new Vector2(0.7f, 0.7f), new Vector2(-0.7f, 0.7f), new Vector2(0.7f, -0.7f), new Vector2(-0.7f, -0.7f)
            };
            // A 4 m grid clipped to a circle of radius r around the base: at r 40 that is 21 by 21
            // points, of which about 300 fall inside.
            for (float x = -r; x <= r; x += step)
            {
                for (float z = -r; z <= r; z += step)
                {
                    if (x * x + z * z > r * r) continue;
                    var cell = m_at + new Vector3(x, 0f, z);
                    if (!Height(cell, out float depth) || depth > level - 0.6f) continue;
                    cells++;
                    foreach (var dir in dirs)
                    {
                        // Offsets of 1.5, 2.75 and 4 m are tried in each of eight directions; the
                        // first dry one ends that direction, whether or not it beat the best so
                        // far.
                        for (float o = 1.5f; o <= 4f; o += 1.25f)
                        {
                            var p = cell + new Vector3(dir.x, 0f, dir.y) * o;
                            if (!Height(p, out float ground) || ground < level - 0.1f) continue;
                            float d = (p - transform.position).sqrMagnitude;
                            if (d < bd)
                            {
                                bd = d;
                                shore = new Vector3(p.x, ground, p.z);
                                // The water point is stored with the shore it goes with, at
                                // water-level height, for Fish to face and to pick a biome from.
                                m_water = new Vector3(cell.x, level, cell.z);
                                found = true;
                            }
                            break;
                        }
                    }
                }
            }
            string where = found ? $"at {Vector3.Distance(shore, m_at):0} m from base" : "not found";
            Plugin.Log.LogInfo($"fisher {Progression.DisplayName(m_character)}: {cells} water cells within {r:0} m, shore {where}");
            return found;
        }

        // Walks the load home and puts each stack in the nearest chest that takes it, or on the ground.
        private void GoHome()
        {
            var gap = new Vector2(m_at.x - transform.position.x, m_at.z - transform.position.z);
            // Unloading happens within 8 m of the base horizontally; further out it walks, and
            // less than 1 m of progress in 6 s sets it down beside home with Blink.
            if (gap.magnitude > 8f)
            {
                if (gap.magnitude < m_bestHome - 1f)
                {
                    m_bestHome = gap.magnitude;
                    m_homeProgress = Time.time;
                }
                else if (Time.time - m_homeProgress > 6f)
                {
                    Blink();
                    m_bestHome = float.MaxValue;
                    State("found its own way home");
                    return;
                }
                if (m_home != null) m_ai.SetFollowTarget(m_home);
                State($"carrying {m_load.Count} stacks home ({gap.magnitude:0} m to go)");
                return;
            }
            m_bestHome = float.MaxValue;
            m_ai.SetFollowTarget(null);
            int stored = 0;
            int dropped = 0;
            // Walks the load backwards so RemoveAt does not shift the items still to be visited.
            for (int i = m_load.Count - 1; i >= 0; i--)
            {
                var it = m_load[i];
                // The nearest chest within m_reach that BaseWork will give for this item takes it
                // and is tallied; with none, the stack is dropped at the base.
                var chest = BaseWork.NearestChest(m_at, m_reach, it);
                if (chest != null)
                {
                    WorkerSkills.Tally(m_character.m_nview.GetZDO(), WorkerSkills.ItemLabel(it), it.m_stack);
                    chest.GetInventory().AddItem(it);
                    stored++;
                }
                else
                {
                    ItemDrop.DropItem(it, it.m_stack, m_at + Vector3.up, Quaternion.identity);
                    dropped++;
                }
                m_load.RemoveAt(i);
            }
            m_returning = false;
            m_hasJob = false;
            // Clearing the job and shore makes the next outing pick a fresh place.
            m_hasShore = false;
            State(dropped == 0
                ? $"stored {stored} stacks in the chests"
                : $"stored {stored} stacks, {dropped} left on the ground: every chest nearby is full");
        }

        // Walks off in a random direction for a while, then is set down far out from the base.
        private void Expedition()
        {
            // The first call picks a random direction and marks the worker outbound on its ZDO;
            // later calls only keep walking 10 m ahead along it.
            if (!m_expedition)
            {
                m_expedition = true;
                m_expeditionAt = Time.time;
                var dir = Random.insideUnitCircle.normalized;
                m_expeditionDir = new Vector3(dir.x, 0f, dir.y);
                State($"setting off on an expedition ({Plugin.ExpeditionDistance.Value:0} m out)");
                m_character.m_nview.GetZDO().Set(OffscreenTrips.ZOutbound, true);
            }
            WalkTo(transform.position + m_expeditionDir * 10f);
            if (Time.time - m_expeditionAt < 45f) return;
            // After 45 s it is set down at the further of Range plus 60 m or the expedition
            // distance plus shrine bonus: with Range 50 and a setting of 300 that is 300 m out.
            var to = m_at + m_expeditionDir * Mathf.Max(Range + 60f, Plugin.ExpeditionDistance.Value + ShrineTiers.ExpeditionBonus(m_character));
            // Height comes from the zone system if it can give one, else the world generator, plus
            // 0.5 m; with neither, the base's height is kept.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(to, out float ground))
                to.y = ground + 0.5f;
            else if (WorldGenerator.instance != null)
                to.y = WorldGenerator.instance.GetHeight(to.x, to.z) + 0.5f;
            Fx.Spawn("vfx_spawn_small", m_character.GetCenterPoint(), 4f);
            Stop();
            m_expedition = false;
            m_idleSince = 0f;
            transform.position = to;
            if (m_character.m_body != null) m_character.m_body.linearVelocity = Vector3.zero;
        }

        private Vector3 m_roamTo;
        private float m_roamUntil;

        // Hunters and herbalists with nothing in sight wander the range looking for some.
        private void Roam()
        {
            var gap = new Vector2(m_roamTo.x - transform.position.x, m_roamTo.z - transform.position.z);
            // A new point is chosen when 25 s have passed or it is within 4 m of the old one,
            // somewhere within 90% of Range from the base.
            if (Time.time > m_roamUntil || gap.magnitude < 4f)
            {
                var rc = Random.insideUnitCircle * Range * 0.9f;
                m_roamTo = m_at + new Vector3(rc.x, 0f, rc.y);
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(m_roamTo, out float h, 1000))
                    m_roamTo.y = h;
                m_roamUntil = Time.time + 25f;
                State($"roaming for {((m_jobs & Job.Hunt) != 0 ? "game" : "herbs")} ({Vector3.Distance(m_roamTo, m_at):0} m from base)");
            }
            WalkTo(m_roamTo);
        }

        // Puts the worker back a few metres from home.
        private void Blink()
        {
            // 3 to 6 m from the base in a random direction, with its velocity zeroed after the
            // move.
            var rc = Random.insideUnitCircle.normalized * Random.Range(3f, 6f);
            var to = m_at + new Vector3(rc.x, 0.5f, rc.y);
            if (ZoneSystem.instance.GetSolidHeight(to, out float h, 1000)) to.y = h + 0.3f;
            Fx.Spawn("vfx_spawn_small", m_character.GetCenterPoint(), 4f);
            transform.position = to;
            if (m_character.m_body != null) m_character.m_body.linearVelocity = Vector3.zero;
            Fx.Spawn("vfx_spawn_small", to, 4f);
        }

        // Picks up drops near the worker when away from base, near its job and near its last kill. Gathered
        // stacks are scaled by the worker output setting.
        private void PickUp()
        {
            // Within 15 m of the base the nearby-drop rule is off, so drops around the base are
            // not taken.
            bool atBase = new Vector2(m_at.x - transform.position.x, m_at.z - transform.position.z).magnitude < 15f;
            foreach (var d in SceneCache.All<ItemDrop>(1f))
            {
                // Stops at 12 stacks, even though the return threshold in Update can be larger
                // with skill.
                if (m_load.Count >= Capacity) return;
                if (d == null || d.m_nview == null || !d.m_nview.IsValid()) continue;
                if (d.m_itemData.m_customData.ContainsKey("cb.prefab")) continue;
                Vector3 pos = d.transform.position;
                float reach = 8f + m_character.GetRadius();
                bool close = !atBase && (pos - transform.position).sqrMagnitude <= reach * reach;
                // Drops within 12 m of the job position count, but not those within 8 m of the
                // base.
                bool atJob = m_hasJob && (pos - m_jobPos).sqrMagnitude <= 144f && (pos - m_at).sqrMagnitude > 64f;
                // Loot counts for 10 s after a kill within 4 m of the kill spot, but not within
                // 2.5 m of the base or 2 m of a container.
                bool loot = Time.time < m_killUntil && (pos - m_killPos).sqrMagnitude <= 16f
                    && (pos - m_at).sqrMagnitude > 6.25f && !ByChest(pos);
                if (!close && !atJob && !loot) continue;
                if (!d.m_nview.IsOwner()) d.m_nview.ClaimOwnership();
                var it = d.m_itemData.Clone();
                it.m_dropPrefab = d.m_itemData.m_dropPrefab != null
                    ? d.m_itemData.m_dropPrefab
                    : ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(d.gameObject));
                // Only stackable items from ordinary gathering are scaled; loot and backup jobs
                // keep full stacks.
                if (!loot && m_kind == Kind.Gather && it.m_shared.m_maxStackSize > 1)
                {
                    float share = Mathf.Clamp(0.5f * Plugin.WorkerOutput.Value, 0.05f, 1f) * it.m_stack;
                    // The fractional share is rounded up by chance: output 1 on a stack of 3 gives
                    // 1.5, so 1 kept plus a 50% chance of a second.
                    int kept = Mathf.FloorToInt(share) + (Random.value < share - Mathf.Floor(share) ? 1 : 0);
                    // A share that rounds to nothing destroys the drop without adding anything to
                    // the load.
                    if (kept <= 0)
                    {
                        if (!d.m_nview.IsOwner()) d.m_nview.ClaimOwnership();
                        ZNetScene.instance.Destroy(d.gameObject);
                        continue;
                    }
                    it.m_stack = kept;
                }
                var prev = m_load.Find(x => x.m_shared.m_name == it.m_shared.m_name && x.m_quality == it.m_quality
                    && x.m_stack + it.m_stack <= x.m_shared.m_maxStackSize);
                if (prev != null) prev.m_stack += it.m_stack; else m_load.Add(it);
                ZNetScene.instance.Destroy(d.gameObject);
                // Each pickup holds off target picking for another second.
                m_nextPick = Time.time + 1f;
            }
        }

        private static bool ByChest(Vector3 p)
        {
            // A container within 2 m (4 is 2 squared) marks the point as by a chest.
            foreach (var c in SceneCache.All<Container>(1f))
                if (c != null && (c.transform.position - p).sqrMagnitude < 4f) return true;
            return false;
        }

        // Lets go of any follow target that is not a player.
        private void Stop()
        {
            // A player follow target is kept; any other is cleared.
            var follow = m_ai != null ? m_ai.GetFollowTarget() : null;
            if (follow != null && follow.GetComponent<Player>() == null) m_ai.SetFollowTarget(null);
        }

        private bool Valid(Component t)
        {
            // Anything beyond Range of the base, inactive or destroyed is invalid; then living
            // prey, a pickable crop and a piece still at or below 98% stay valid.
            if (t == null || !t.gameObject.activeInHierarchy || (t.transform.position - m_at).sqrMagnitude > Range * Range)
                return false;
            if (t is Character ch) return !ch.IsDead();
            if (t is Pickable p) return p.CanBePicked();
            if (t is WearNTear w) return w.m_nview != null && w.m_nview.IsValid() && w.GetHealthPercentage() <= 0.98f;
            return true;
        }

        private static bool Has(string name, string[] words)
        {
            // Lower-cases the name and checks each word as a substring, so the word lists must be
            // lower case: "Rock_TIN" becomes "rock_tin" and matches "tin".
            name = name.ToLowerInvariant();
            foreach (var w in words)
                if (name.Contains(w)) return true;
            return false;
        }

        // The nearest thing in range for the main trades, each kind weighted so that the worthwhile ones
        // (ore over bare rock, logs over standing trees) are gone after from further away.
        private Component Pick()
        {
            // Ranks candidates by squared distance from the worker divided by the weight squared:
            // ore at 80 m with weight 8 scores (80/8)² = 100, the same as bare rock at 30 m with
            // weight 3.
            Component best = null;
            float bd = float.MaxValue;
            float range = Range;
            bool On(Job j) => (m_jobs & j) != 0;
            void Consider(Component t, float weight = 1f)
            {
                // Candidates under a Piece, or where Protection does not allow the acting owner,
                // are skipped.
                if (t == null || t.GetComponentInParent<Piece>() != null) return;
                if (!Protection.Allowed(Protection.ActingFor, t.transform.position, 0f)) return;
                // A non-pickable candidate whose object also has a Pickable or ItemDrop in its
                // parents is skipped, so those are not hit as rocks or trees.
                if (!(t is Pickable) && (t.GetComponentInParent<Pickable>() != null || t.GetComponentInParent<ItemDrop>() != null)) return;
                if ((t.transform.position - m_at).sqrMagnitude > range * range) return;
                float d = (t.transform.position - transform.position).sqrMagnitude / (weight * weight);
                if (d < bd) { bd = d; best = t; }
            }

            if (On(Job.Mine))
            {
                foreach (var r in SceneCache.All<MineRock5>(1f)) Consider(r, Has(r.name, Ores) ? 8f : 3f);
                foreach (var r in SceneCache.All<MineRock>(1f)) Consider(r, Has(r.name, Ores) ? 8f : 3f);
                // Plain destructibles with "rock" in their name are considered only when no mine
                // rock was found.
                if (best == null)
                {
                    foreach (var d in SceneCache.All<Destructible>(1f))
                        if (d.name.ToLowerInvariant().Contains("rock")) Consider(d, 1f);
                }
            }
            if (On(Job.Fell))
            {
                // Lying logs weigh 3, stumps 2 and standing trees 1, so logs are cleared first.
                foreach (var log in SceneCache.All<TreeLog>(1f)) Consider(log, 3f);
                foreach (var tree in SceneCache.All<TreeBase>(1f)) Consider(tree, 1f);
                foreach (var d in SceneCache.All<Destructible>(1f))
                    if (Has(d.name, new[] { "stub", "stump" })) Consider(d, 2f);
            }
            if (On(Job.Bog))
            {
                foreach (var r in SceneCache.All<MineRock5>(1f))
                    if (Has(r.name, new[] { "mud" })) Consider(r, 3f);
                foreach (var d in SceneCache.All<Destructible>(1f))
                    if (Has(d.name, new[] { "guck", "mud" })) Consider(d, 1f);
            }
            if (On(Job.Graves))
            {
                foreach (var d in SceneCache.All<Destructible>(1f))
                    if (Has(d.name, new[] { "bonepile", "bone_pile", "grave", "skull" })) Consider(d, 1f);
            }
            if (On(Job.Ice))
            {
                var frozen = new[] { "ice", "frost", "obsidian", "silver" };
                foreach (var r in SceneCache.All<MineRock5>(1f))
                    if (Has(r.name, frozen)) Consider(r, 3f);
                foreach (var r in SceneCache.All<MineRock>(1f))
                    if (Has(r.name, frozen)) Consider(r, 3f);
                foreach (var d in SceneCache.All<Destructible>(1f))
                    if (Has(d.name, new[] { "ice", "frozen" })) Consider(d, 1f);
            }
            if (On(Job.Herbs))
            {
                foreach (var herb in SceneCache.All<Pickable>(1f))
                {
                    if (!herb.CanBePicked() || herb.m_itemPrefab == null) continue;
                    // Crops flagged as planted are left to farming, so herbalists only take wild
                    // plants.
                    if (herb.m_nview != null && herb.m_nview.GetZDO() != null && herb.m_nview.GetZDO().GetBool(WorldRespawn.ZPlanted, false)) continue;
                    if (Has(herb.m_itemPrefab.name, Herbs)) Consider(herb, 1f);
                }
            }
            if (On(Job.Hunt))
            {
                foreach (var c in Companions.Snapshot())
                {
                    if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed() || c.IsBoss() || Progression.IsCompanion(c)) continue;
                    // Prey is matched by exact prefab name, and bosses, tamed creatures and
                    // companions are never hunted.
                    if (System.Array.IndexOf(Prey, Utils.GetPrefabName(c.gameObject)) >= 0) Consider(c, 1f);
                }
            }
            return best;
        }

        /// <summary>
        /// The stack count PickUp stops at; the load threshold in Update scales this with skill.
        /// </summary>
        private const int Capacity = 12;

        /// <summary>
        /// Keyed by single biomes; FishFor falls back to the Meadows entry for anything else.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, string[]> Fishes = new Dictionary<Heightmap.Biome, string[]>
        {
            [Heightmap.Biome.Meadows] = new[] { "Fish1" },
            [Heightmap.Biome.BlackForest] = new[] { "Fish2", "Fish1" },
            [Heightmap.Biome.Swamp] = new[] { "Fish5" },
            [Heightmap.Biome.Mountain] = new[] { "Fish4_cave" },
            [Heightmap.Biome.Plains] = new[] { "Fish7" },
            [Heightmap.Biome.Ocean] = new[] { "Fish3", "Fish6", "Fish8", "Fish12" },
            [Heightmap.Biome.Mistlands] = new[] { "Fish9" },
            [Heightmap.Biome.DeepNorth] = new[] { "Fish10" },
            [Heightmap.Biome.AshLands] = new[] { "Fish11" }
        };
        /// <summary>
        /// Substrings checked by Has; a rock whose name contains one of these gets weight 8 instead
        /// of 3.
        /// </summary>
        private static readonly string[] Ores = { "copper", "tin", "silver", "iron", "obsidian", "flametal", "meteor", "scrap", "mud", "marble", "giant", "bone" };
        private static readonly string[] Herbs = { "thistle", "dandelion", "mushroom", "jotun", "magecap", "smoke", "vineberry", "fiddlehead", "moss", "berr" };
        /// <summary>
        /// Exact prefab names compared case-sensitively with Array.IndexOf, unlike the substring
        /// lists above.
        /// </summary>
        private static readonly string[] Prey = { "Deer", "Boar", "Hare", "Chicken", "Neck", "Lox", "Asksvin", "Seagal", "BabySeal" };
    }
}
