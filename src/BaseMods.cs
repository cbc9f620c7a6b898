/*
 * Runs base work for companions that were given the Work order. Once every 5 s, Tick walks the
 * companion snapshot and handles each worker whose network object this peer owns, doing the work
 * of its main and second aspect around its stored work position. Town Shrine workers get a wider
 * reach. They are removed when the player is near the post and their shrine is not loaded, and
 * they are pulled back when they stray too far. Do turns an aspect into world changes: fuel RPCs,
 * smelter and plant timers, cooking and smelting helpers, and item hauling. Protection.ActingFor
 * is set for each worker before its work, so NearestChest only picks chests that worker's owner
 * may touch.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Selnovia;

// -------------------------------------------------------------------
//  Aspect work.
//
//  A worker posted at a work position does work by its aspect around it.
//  Workers are ticked every 5 s.
//  -------------------------------------------------------------------
public static class BaseWork
{
    /// <summary>
    /// Time.time before which Tick does nothing. It is pushed 5 s ahead on each run, so all workers
    /// share one 5 s beat.
    /// </summary>
    private static float s_next;
    public static string JobName(Character c) => JobFor(Aspects.Get(c));
    /// <summary>
    /// Describes an aspect's work for the 'works here' message. Any aspect not listed, including
    /// None, reads as guarding.
    /// </summary>
    public static string JobFor(Aspect a) => a switch {
        Aspect.Fire => "keeping fires, kilns and smelters fueled, cooking and making meals and mead, and guarding the base",
        Aspect.Electric => "running the smelters (ore in, metal out, twice as fast), and guarding the base",
        Aspect.Nature => "making crops grow faster, felling trees, and replanting saplings",
        Aspect.Water => "making crops grow faster, fishing, and farming (harvest and replant)",
        Aspect.Beast => "hauling dropped items and hunting wild animals",
        Aspect.Poison => "digging muddy scrap piles and guck, and destroying enemy nests",
        Aspect.Dark => "robbing bone piles and graves, and keeping the chests in order",
        Aspect.Frost => "cutting ice, obsidian and silver, putting out fires, and mining stone",
        Aspect.Arcane => "gathering herbs, mushrooms and berries, and mending worn gear in the chests",
        Aspect.Stone => "mining rocks and ore, and repairing damaged buildings",
        _ => "guarding the base", };

    public static void Tick()
    {
        // Nothing runs while the scene is not loaded, and the timer only moves forward once a call
        // gets past this line.
        if (Time.time < s_next || ZNetScene.instance == null) return;
        s_next = Time.time + 5f;
        float radius = Plugin.WorkRadius.Value;
        foreach (Character c in Companions.Snapshot())
        {
            // Only the owner of the worker's network object does its work, so one peer acts for
            // each worker and the ZDO writes below come from that peer.
            if (c == null || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) continue;
            if (!CompanionCommands.IsWorker(c)) continue;
            // Every chest choice made for this worker is checked against this owner ID. It is set
            // before Do and WorkerGather.Setup run.
            Protection.ActingFor = c.m_nview.GetZDO().GetLong(Companions.ZOwner, 0L);

            // The post saved by the Work order. A worker with no saved post works around where it
            // stands now.
            Vector3 at = c.m_nview.GetZDO().GetVec3(CompanionCommands.ZWorkPos, c.transform.position);
            float reach = radius;
            if (TownShrine.IsTownWorker(c))
            {
                // Town workers use the town radius plus any shrine tier bonus instead of the plain
                // work radius.
                reach = Plugin.TownRadius.Value + ShrineTiers.ReachBonus(c);
                Player lp = Player.m_localPlayer;
                // TownShrineNear only sees shrines loaded in the scene, so the removal is tested
                // only while the local player is within 60 m of the post.
                if (lp != null && Vector3.Distance(lp.transform.position, at) < 60f
                    && !TownShrineNear(c, at))
                {
                    // The player is at the post and the worker's shrine is gone: the worker goes with it.
                    Fx.Spawn("vfx_spawn_small", c.GetCenterPoint(), 4f);
                    ZNetScene.instance.Destroy(c.gameObject);
                    continue;
                }
                // Whatever the shape is built for has to reach the base too.
                WorkerGather.Job needs = WorkerGather.JobsFor(Aspects.Get(c)) | WorkerGather.JobsFor(Genes.Second(c));
                bool ranges = WorkerGather.Ranges(needs);
                // When the jobs do not range far but there are some, reach is raised to at least
                // the guard radius.
                if (!ranges && needs != 0)
                    reach = Mathf.Max(reach, Plugin.GuardRadius.Value);
                bool fishes = (needs & WorkerGather.Job.Fish) != 0;
                // Leash distance. Ranging jobs may go out to the forage radius, or to the larger
                // of the forage and fish radius when fishing, plus 15 m of slack. For example,
                // reach 30, forage 40 and fish 50 with fishing gives 65 m.
                float far = (ranges
                    ? Mathf.Max(reach, fishes
                        ? Mathf.Max(Plugin.ForageRadius.Value, Plugin.FishRadius.Value)
                        : Plugin.ForageRadius.Value)
                    : reach) + 15f;
                // A worker that wandered too far is brought back beside its post.
                if (Vector3.Distance(c.transform.position, at) > far && !c.m_nview.GetZDO().GetBool(OffscreenTrips.ZOutbound, false))
                {
                    // Picks a random point 3 to 6 m from the post in a random direction.
                    // Normalizing keeps only the direction, so Range alone sets the distance.
                    Vector2 ring = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(3f, 6f);
                    Vector3 step = at + new Vector3(ring.x, 0.5f, ring.y);
                    // Snaps the point to solid ground with 0.3 m of clearance. If no ground is
                    // found, the point stays 0.5 m above the post height.
                    if (ZoneSystem.instance.GetSolidHeight(step, out float h, 1000)) step.y = h + 0.3f;
                    Fx.Spawn("vfx_spawn_small", c.GetCenterPoint(), 4f);
                    c.transform.position = step;
                    // Cleared so the moved body does not carry its old speed away from the new
                    // spot.
                    if (c.m_body != null) c.m_body.linearVelocity = Vector3.zero;
                    Fx.Spawn("vfx_spawn_small", step, 4f);
                }
            }

            // Pull and Morale run for town workers on each tick, before the aspect work.
            if (TownShrine.IsTownWorker(c))
            {
                TownShrine.Pull(c);
                Morale.Tick(c, at, reach);
            }
            Aspect a = Aspects.Get(c);
            Aspect second = Genes.Second(c);
            Do(c, a, at, reach);
            // The second aspect works too, unless it is None or the same as the first, which would
            // do the same work twice.
            if (second != Aspect.None && second != a) Do(c, second, at, reach);
            // One roam component, set up for the jobs of both aspects.
            WorkerGather.Job jobs = WorkerGather.JobsFor(a) | WorkerGather.JobsFor(second);
            (c.GetComponent<WorkerGather>() ?? c.gameObject.AddComponent<WorkerGather>())
                .Setup(at, reach, jobs);
        }
    }

    /// <summary>
    /// Last log note per worker ZDO id, shared by cooking and smelting. A note is logged only when
    /// it differs from the stored one or work was done, so an idle worker logs its state once
    /// rather than every 5 s.
    /// </summary>
    private static readonly Dictionary<long, string> s_cookLog = new();

    /// <summary>
    /// Does one aspect's direct work around the post within radius. Aspects without a case here do
    /// nothing in Do.
    /// </summary>
    private static void Do(Character c, Aspect a, Vector3 at, float radius)
    {
        switch (a)
        {
            case Aspect.Fire:
                {
                    // Fire — keep fires lit and smelters fueled, and cook.
                    int fires = 0;
                    // Fireplaces are searched over the larger of the work and forage radius. The
                    // smelters below are searched only within the work radius.
                    if (Duties.On(c, Duties.Duty.Fuel))
                        foreach (Fireplace f in Near<Fireplace>(at, Mathf.Max(radius, Plugin.ForageRadius.Value)))
                        {
                            if (f.m_nview == null || !f.m_nview.IsValid() || f.m_infiniteFuel) continue;
                            float fuel = f.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                            // At most 3 fuel units per fire per tick, one RPC each. For example,
                            // max fuel 10 with 8.4 in gives floor(1.6) = 1 unit, and a full fire
                            // gives 0 or less, so nothing is sent.
                            int add = Mathf.Min(3, Mathf.FloorToInt(f.m_maxFuel - fuel));
                            for (int j = 0; j < add; j++) f.m_nview.InvokeRPC("RPC_AddFuel");
                            if (add > 0) fires += add;
                        }
                    // A smelter gets one fuel unit per tick while it is more than half a unit
                    // below full, and only if it takes fuel at all.
                    if (Duties.On(c, Duties.Duty.Fuel))
                        foreach (Smelter sm in Near<Smelter>(at, radius))
                            if (sm.m_fuelItem != null && sm.m_nview != null && sm.m_nview.IsValid()
                                && sm.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) < sm.m_maxFuel - 0.5f)
                            { sm.m_nview.InvokeRPC("RPC_AddFuel"); fires++; }
                    if (fires > 0) WorkerSkills.Add(c, Duties.Duty.Fuel, fires, "fuel added");
                    if (Duties.On(c, Duties.Duty.Cook))
                    {
                        // Cooking reaches at least the town radius, so a small work radius still
                        // covers the town's stations.
                        float feed = Mathf.Max(radius, Plugin.TownRadius.Value);
                        string toast = Meals.Tend(c, at, feed);
                        if (toast != null) Plugin.Log.LogInfo("worker " + Progression.DisplayName(c) + ": " + toast);
                        int cooked = Cook.Tend(at, feed, out int stations, out int lit);
                        if (cooked > 0) WorkerSkills.Add(c, Duties.Duty.Cook, cooked, "food handled");
                        // The note says why nothing cooked: no station in reach, none lit, or,
                        // judged from the Cook.Detail text, no raw food as against every station
                        // being full.
                        string cookedNote = stations == 0
                            ? "cooking: no cooking station or oven within " + feed.ToString("0") + " m of its post"
                            : lit == 0 ? "cooking: " + stations + " station(s) nearby, but none over a lit fire / fueled"
                            : cooked > 0
                            ? "cooking: handled " + cooked + " items on " + lit + " station(s)"
                            : Cook.Detail.Contains("slots free yes") ? "cooking: " + lit + " station(s) ready, no raw food in the chests"
                            : "cooking: every station is full, food on the fire";
                        long me = c.m_nview.GetZDO().m_uid.ID;
                        if (!s_cookLog.TryGetValue(me, out string said) || said != cookedNote || cooked > 0)
                        { s_cookLog[me] = cookedNote; Plugin.Log.LogInfo("worker " + Progression.DisplayName(c) + ": " + cookedNote + " |" + Cook.Detail); }
                    }
                    break;
                }
            case Aspect.Electric:
                {
                    // Electric speeds up queued smelters and keeps them loaded.
                    if (Duties.On(c, Duties.Duty.Smelt))
                    {
                        foreach (Smelter sm in Near<Smelter>(at, radius))
                        {
                            if (sm.m_nview == null || !sm.m_nview.IsValid()) continue;
                            if (sm.m_nview.GetZDO().GetInt(ZDOVars.s_queued, 0) <= 0) continue;
                            // Ownership is claimed so that this peer's direct ZDO write is the one
                            // that counts.
                            if (!sm.m_nview.IsOwner()) sm.m_nview.ClaimOwnership();
                            ZDO z = sm.m_nview.GetZDO();
                            // Adds 5 s times the smelt skill multiplier to the smelter's
                            // accumulated time on each 5 s tick. At multiplier 1 that is 5 s extra
                            // per 5 s, so the smelter runs at double pace.
                            z.Set(ZDOVars.s_accTime, z.GetFloat(ZDOVars.s_accTime, 0f) + 5f * WorkerSkills.Mult(c, Duties.Duty.Smelt));
                        }
                        // Loading reaches at least the town radius, the same as cooking.
                        float reach = Mathf.Max(radius, Plugin.TownRadius.Value);
                        int moved = Smelt.Tend(at, reach);
                        if (moved > 0) WorkerSkills.Add(c, Duties.Duty.Smelt, moved, "smelter loads");
                        string smeltNote = moved > 0 ? "smelting: moved " + moved + " items" : "smelting: nothing to move";
                        long me = c.m_nview.GetZDO().m_uid.ID;
                        if (!s_cookLog.TryGetValue(me, out string was) || was != smeltNote || moved > 0)
                        { s_cookLog[me] = smeltNote; Plugin.Log.LogInfo("worker " + Progression.DisplayName(c) + ": " + smeltNote + " |" + Smelt.Detail); }
                    }
                    break;
                }
            case Aspect.Water:
            case Aspect.Nature:
                {
                    // Water and Nature share the growing work.
                    if (!Duties.On(c, Duties.Duty.Grow)) break;
                    int grown = 0;
                    foreach (Plant p in Near<Plant>(at, radius))
                    {
                        if (p.m_nview == null || !p.m_nview.IsValid()) continue;
                        if (!p.m_nview.IsOwner()) p.m_nview.ClaimOwnership();
                        ZDO z = p.m_nview.GetZDO();
                        long t = z.GetLong(ZDOVars.s_plantTime, 0L);
                        // Moves the planting time back by 5 s times the grow multiplier, in .NET
                        // ticks. At multiplier 2 that is 10 s, or 100,000,000 ticks, so the plant
                        // counts as older. Plants with no stored time are left alone.
                        if (t > 0L) { z.Set(ZDOVars.s_plantTime, t - System.TimeSpan.FromSeconds(5f * WorkerSkills.Mult(c, Duties.Duty.Grow)).Ticks); grown++; }
                    }
                    break;
                }
            case Aspect.Beast:
                {
                    // Haul loose items into the nearest chest that takes them.
                    if (Duties.On(c, Duties.Duty.Haul))
                    {
                        int carried = 0;
                        foreach (ItemDrop d in Near<ItemDrop>(at, radius))
                        {
                            // At most 5 items per tick. Once the cap is hit, the rest of the loop
                            // only skips.
                            if (carried >= 5 || d == null || d.m_nview == null || !d.m_nview.IsValid()) continue;
                            // Items tagged with cb.prefab custom data are not hauled.
                            if (d.m_itemData.m_customData.ContainsKey("cb.prefab")) continue;
                            Container box = NearestChest(at, radius, d.m_itemData);
                            if (box == null) continue;
                            if (!d.m_nview.IsOwner()) d.m_nview.ClaimOwnership();
                            // A copy goes into the chest and the dropped object is destroyed, so
                            // the item exists only once.
                            box.GetInventory().AddItem(d.m_itemData.Clone());
                            ZNetScene.instance.Destroy(d.gameObject);
                            carried++;
                        }
                        if (carried > 0) WorkerSkills.Add(c, Duties.Duty.Haul, carried, "items hauled");
                    }
                    break;
                }
        }
    }

    /// <summary>True when the Town Shrine this worker belongs to is loaded.</summary>
    private static bool TownShrineNear(Character c, Vector3 at)
    {
        // The worker's town id is compared with each loaded shrine's id. A worker with no id uses
        // the empty default.
        string town = c.m_nview.GetZDO().GetString(TownShrine.ZTown, "");
        foreach (TownShrine ts in SceneCache.All<TownShrine>(1f))
        {
            ZDO z = ts.GetComponent<ZNetView>()?.GetZDO();
            if (z != null && z.GetString(TownShrine.ZTownId, "") == town) return true;
        }
        return false;
    }

    /// <summary>
    /// Filters the cached scene objects of type T by squared distance, so no square root is needed.
    /// Null entries are skipped.
    /// </summary>
    private static IEnumerable<T> Near<T>(Vector3 at, float r) where T : Component
    {
        foreach (T c in SceneCache.All<T>(1f))
            if (c != null && (c.transform.position - at).sqrMagnitude <= r * r)
                yield return c;
    }

    /// <summary>The closest built chest the worker may use; with an item, one that has room for it, preferring chests that already suit it.</summary>
    internal static Container NearestChest(Vector3 at, float r, ItemDrop.ItemData forItem = null)
    {
        Container best = null;
        float bestScore = float.MaxValue;
        foreach (Container box in Near<Container>(at, r))
        {
            // Shrine containers, containers that are not built pieces, chests on ships or carts,
            // and chests someone has open are never picked.
            if (box.GetComponent<SoulShrine>() != null || box.GetComponent<TownShrine>() != null) continue;
            Piece piece = box.GetComponent<Piece>();
            if (piece == null) continue;
            if (box.GetComponentInParent<Ship>() != null || box.GetComponentInParent<Vagon>() != null || box.IsInUse()) continue;
            // When Tick has set an owner, only chests that owner may touch at that spot count.
            if (Protection.ActingFor != 0L && !Protection.MayTouch(Protection.ActingFor, piece.GetCreator(), box.transform.position)) continue;
            if (forItem != null && (box.GetInventory() == null || !box.GetInventory().CanAddItem(forItem))) continue;
            float score = (box.transform.position - at).sqrMagnitude;
            // Each point of mismatch adds 1e6 to the squared-distance score, the same as 1000 m of
            // distance. A better-suited chest therefore wins over a worse one that is up to 1000 m
            // closer.
            if (forItem != null) score += Steward.Mismatch(box, forItem) * 1e6f;
            if (score < bestScore) { bestScore = score; best = box; }
        }
        // The chosen chest is claimed so the caller's inventory change is made by its owner.
        if (best != null && best.m_nview != null && !best.m_nview.IsOwner()) best.m_nview.ClaimOwnership();
        return best;
    }
}
