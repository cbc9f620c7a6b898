using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Selnovia;

/// <summary>A shrine whose chest houses bound Soul Cores: each core's
/// creature is settled near the shrine as a tame worker, kept in step with
/// its core, and sent away again when its core is taken out of the chest.</summary>
public class TownShrine : MonoBehaviour
{
    public static readonly int ZTownId = "cb_townId".GetStableHashCode();
    public static readonly int ZTown = "cb_town".GetStableHashCode();
    public const string KTownLink = "cb.townlink";

    ZNetView m_nview;
    Container m_container;
    RuneRing m_runes;
    ParticleSystem m_rise;
    float m_next;
    static bool s_reported;

    public static bool IsTownWorker(Character c)
        => c != null && c.m_nview != null && c.m_nview.IsValid()
           && !string.IsNullOrEmpty(c.m_nview.GetZDO().GetString(ZTown, ""));

    void Start()
    {
        // Static, so only the first shrine started in a session writes this log line.
        if (s_reported) return;
        s_reported = true;
        // One-shot: where the shrine's visual parts actually are, so
        // "invisible" can be told from "not built" in the log.
        var parts = new System.Text.StringBuilder();
        foreach (Transform t in transform)
        {
            if (!t.name.StartsWith("cb_")) continue;
            int total = 0, on = 0; Bounds b = default; bool has = false;
            foreach (var r in t.GetComponentsInChildren<Renderer>(true))
            {
                total++;
                if (r.enabled && r.gameObject.activeInHierarchy) on++;
                if (!has) { b = r.bounds; has = true; } else b.Encapsulate(r.bounds);
            }
            parts.Append($" {t.name}[active {t.gameObject.activeInHierarchy}, {on}/{total} renderers on, size {b.size.x:0.0}x{b.size.y:0.0}x{b.size.z:0.0} at {(b.center - transform.position).ToString("0.0")}]");
        }
        Plugin.Log.LogInfo("Town Shrine parts in the world:" + parts);
    }

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
        m_color = ShrineColors.For(transform.position);
        m_runes = ShrineLook.AddRuneRing(transform, m_color, TownShrineSetup.Size);
        m_rise = ShrineFx.RisingSpiral(transform, m_color);
        try { if (ShrineColors.BiomeAt(transform.position) == Heightmap.Biome.Mistlands) ShrineMonument.Demist(gameObject); }
        catch (Exception e) { Plugin.Log.LogWarning("Town Shrine demister: " + e.Message); }
        // Tint the shrine in its biome colour.
        try { ShrineColors.Apply(gameObject, m_color); }
        catch (Exception e) { Plugin.Log.LogWarning("Town Shrine biome colour failed: " + e.Message); }
        // Placed towns are full size by setting (town tiers add radius
        // instead — passive wards and shrines stay their own size).
        if (transform.localScale.x < 1.5f)
            m_rise.transform.localScale = Vector3.one * (TownShrineSetup.Size / 0.9f);
    }

    string Id()
    {
        var z = m_nview != null ? m_nview.GetZDO() : null;
        if (z == null) return null;
        var id = z.GetString(ZTownId, "");
        // Only the owner creates the id. A non-owner gets an empty string until the owner has run
        // this, and Tick skips it.
        if (string.IsNullOrEmpty(id) && m_nview.IsOwner())
        {
            id = Guid.NewGuid().ToString("N"); // stable, travels with the shrine
            z.Set(ZTownId, id);
        }
        return id;
    }

    /// <summary>Refreshes a town worker's orders and tier from its core in
    /// the shrine's chest, between ticks.</summary>
    public static void Pull(Character w)
    {
        var wz = w.m_nview.GetZDO();
        var townId = wz.GetString(ZTown, "");
        var link = wz.GetString(Companions.ZCoreId, "");
        if (string.IsNullOrEmpty(townId) || string.IsNullOrEmpty(link)) return;
        // Returns after the first shrine whose town id matches, even when no core there carries
        // this worker's link. The tier is still refreshed in that case.
        foreach (var shrine in SceneCache.All<TownShrine>(5f))
        {
            var z = shrine.m_nview != null && shrine.m_nview.IsValid() ? shrine.m_nview.GetZDO() : null;
            if (z == null || z.GetString(ZTownId, "") != townId || shrine.m_container == null
                || shrine.m_container.GetInventory() == null) continue;
            foreach (var core in shrine.m_container.GetInventory().GetAllItems())
                if (core.m_customData.GetValueSafe(KTownLink) == link)
                {
                    Duties.Push(core, wz);
                    Destinations.Push(core, wz);
                    break;
                }
            var tier = ShrineTiers.OfShrine(z);
            if (wz.GetInt("cb_town_tier", 1) != tier) wz.Set("cb_town_tier", tier);
            return;
        }
    }

    List<Character> MyWorkers(string id)
    {
        var list = new List<Character>();
        if (string.IsNullOrEmpty(id)) return list;
        foreach (var c in Companions.Snapshot())
            if (c != null && !c.IsDead() && c.m_nview != null && c.m_nview.IsValid()
                && c.m_nview.GetZDO().GetString(ZTown, "") == id)
                list.Add(c);
        return list;
    }

    // The shrine counts against its creator's limit in its biome, and
    // leaves the tally when the shrine goes.
    long m_limitCreator;
    Heightmap.Biome m_limitBiome;
    internal void Removed()
    {
        var p = GetComponent<Piece>();
        // Falls back to the creator cached by Update when the Piece component is gone.
        ShrineLimit.Forget(p != null ? p.GetCreator() : m_limitCreator,
                           Heightmap.FindBiome(transform.position));
    }

    float m_nextLimit;

    void Update()
    {
        var z = m_nview != null ? m_nview.GetZDO() : null;
        if (z == null) return;
        // Runs every 10 s. The creator is read again each time because it can change.
        if (Time.time > m_nextLimit) // cheap: creator can change hands
        {
            m_nextLimit = Time.time + 10f;
            var p = GetComponent<Piece>();
            var creator = p != null ? p.GetCreator() : 0L;
            if (creator != 0L)
            {
                m_limitCreator = creator;
                m_limitBiome = Heightmap.FindBiome(transform.position);
                if (m_nview.IsOwner()) ShrineLimit.Record(creator, m_limitBiome);
            }
            // The flag lives in the shrine's ZDO, so grass is cleared once per shrine, not once
            // per load.
            if (m_nview.IsOwner() && !z.GetBool("cb_grass_paved2", false))
            { ShrineMonument.ClearGrass(transform.position); z.Set("cb_grass_paved2", true); }
        }
        var id = z.GetString(ZTownId, "");
        var workers = MyWorkers(id);
        UpdateVisuals(workers);
        if (Time.time < m_next) return;
        m_next = Time.time + 3f;
        // Visuals update every frame on every client. Settling and removing workers happens only
        // on the owner, every 3 s.
        if (m_nview.IsOwner()) Tick(Id(), workers);
    }

    ShrineThreads m_bonds;
    Color m_color = ShrineLook.Gold;

    void UpdateVisuals(List<Character> workers)
    {
        // Reaches full at four workers. For example, 2 workers give 0.5, so rune activity is 0.575
        // and emission is 14.
        var full = Mathf.Clamp01(workers.Count / 4f);
        if (m_runes != null) m_runes.Activity = 0.15f + 0.85f * full;
        if (m_rise != null)
        {
            var em = m_rise.emission;
            em.rateOverTimeMultiplier = 4f + 20f * full;
        }
        if (m_bonds == null) m_bonds = new ShrineThreads(transform, m_container);
        m_bonds.Update(workers);
    }

    void Tick(string id, List<Character> workers)
    {
        if (string.IsNullOrEmpty(id) || m_container == null || m_container.GetInventory() == null) return;
        var inv = m_container.GetInventory();
        var cores = inv.GetAllItems()
            .Where(i => i.m_customData.ContainsKey("cb.prefab")
                        && !i.m_customData.ContainsKey("cb.out")
                        && !Knockout.IsKnockedOut(i)).ToList();
        // Match each core to its creature by link; out-of-range creatures
        // can't be proven gone, so absence is counted over several checks
        // before fresh ones replace them. Never two for one core.
        var byLink = new Dictionary<string, Character>();
        // Keyed by each worker's core link. If two workers carry the same link, the later one wins
        // and the other is not matched to any core here.
        foreach (var w in workers) byLink[w.m_nview.GetZDO().GetString(Companions.ZCoreId, "")] = w;
        var changed = false;
        foreach (var core in cores)
        {
            var link = core.m_customData.GetValueSafe(KTownLink);
            if (!string.IsNullOrEmpty(link) && byLink.TryGetValue(link, out var have))
            {
                m_missing.Remove(link);
                // Orders and tier are written only by the worker's owner. Other clients pick them
                // up through Pull.
                if (have.m_nview.IsOwner()) // LIVE orders: a command given here lands on the next tick
                {
                    var hz = have.m_nview.GetZDO();
                    Duties.Push(core, hz);
                    Destinations.Push(core, hz);
                    var tier = ShrineTiers.OfShrine(m_nview.GetZDO()); // read live: an upgrade is felt tonight
                    if (hz.GetInt("cb_town_tier", 1) != tier) hz.Set("cb_town_tier", tier);
                }
                if (WorkerSkills.ToCore(have.m_nview.GetZDO(), core)) changed = true; // learning while away persists in the core
                // Copies the creature's current state into the core, key by key. Only keys whose
                // value differs count as a change.
                foreach (var kv in Capture.BuildData(have, null))
                    if (core.m_customData.GetValueSafe(kv.Key) != kv.Value) { core.m_customData[kv.Key] = kv.Value; changed = true; }
                continue;
            }
            if (!string.IsNullOrEmpty(link))
            {
                var player = Player.m_localPlayer;
                // Without a local player within 40 m, the creature may simply be out of loaded
                // range. The miss counter is left untouched rather than advanced.
                if (player == null || Vector3.Distance(player.transform.position, transform.position) > 40f)
                    continue;         // the creator's not around: nothing is known either way
                // A worker away on a trip isn't missing; otherwise, absent
                // for ten checks in a row means it is gone.
                if (OffscreenTrips.IsAway(link)) { m_missing.Remove(link); continue; }
                // Counts consecutive checks a linked creature was not found. Ticks run every 3 s,
                // so ten misses is about 30 s of absence before a replacement spawns.
                m_missing[link] = m_missing.TryGetValue(link, out var n) ? n + 1 : 1;
                if (m_missing[link] < 10) continue;
                m_missing.Remove(link);
            }
            // A fresh link replaces the old one. If the old creature turns up again, no core
            // references it, so the loop below removes it.
            link = Guid.NewGuid().ToString("N");
            // The link is written to the core only after a successful spawn. A failed spawn leaves
            // the core unlinked and it is retried on the next tick.
            if (Spawn(core, id, link))
            { core.m_customData[KTownLink] = link; changed = true; }
        }
        // A worker whose core is no longer in the chest leaves.
        var referenced = new HashSet<string>(cores.Select(c => c.m_customData.GetValueSafe(KTownLink)).Where(s => !string.IsNullOrEmpty(s)));
        foreach (var w in workers)
            if (!referenced.Contains(w.m_nview.GetZDO().GetString(Companions.ZCoreId, "")))
            { Fx.Spawn("vfx_spawn_small", w.GetCenterPoint(), 4f); w.m_nview.ClaimOwnership(); ZNetScene.instance.Destroy(w.gameObject); }
        // Links and copied creature data live in the chest's items, so the inventory is marked
        // changed for them to be saved.
        if (changed) inv.Changed(false, false); // persist link/data that lives in the chest, not the creature
    }

    readonly Dictionary<string, int> m_missing = new();

    bool Spawn(ItemDrop.ItemData core, string townId, string link)
    {
        var data = core.m_customData;
        var prefab = ZNetScene.instance.GetPrefab(ThunderStag.BoundForm(data.GetValueSafe("cb.prefab")));
        if (prefab == null) return false;
        // An unparsable or missing aspect falls back to 0.
        int.TryParse(data.GetValueSafe("cb.aspect"), out var aspectIndex);
        // These pending values and the genes are set before Instantiate, so they are in place when
        // the creature is created.
        Aspects.PendingAspect = (Aspect)aspectIndex;
        Aspects.PendingShiny = data.GetValueSafe("cb.shiny") == "1";
        Genes.SetPending(data); // as at birth: the core's genes carry over

        // Places the creature on a ring 3–6 m from the shrine at a random angle.
        var offset = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(3f, 6f);
        var pos = transform.position + new Vector3(offset.x, 0.5f, offset.y);
        // Drops the spot onto solid ground, 0.3 m above it. If no ground is found, it keeps the
        // shrine height plus 0.5 m.
        if (ZoneSystem.instance.GetSolidHeight(pos, out var h, 1000)) pos.y = h + 0.3f;
        var go = Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        var ch = go.GetComponent<Character>();
        if (ch == null) { Destroy(go); return false; }
        var z = ch.m_nview.GetZDO();
        var culture = CultureInfo.InvariantCulture;

        var tamedName = data.GetValueSafe("cb.tamedname");
        if (!string.IsNullOrEmpty(tamedName)) z.Set(ZDOVars.s_tamedName, tamedName);
        int.TryParse(data.GetValueSafe("cb.clvl"), out var lvl);
        float.TryParse(data.GetValueSafe("cb.xp"), NumberStyles.Float, culture, out var xp);
        float.TryParse(data.GetValueSafe("cb.friend"), NumberStyles.Float, culture, out var friendship);
        z.Set(Progression.ZLevel, Mathf.Max(1, lvl)); z.Set(Progression.ZXp, xp); z.Set(Progression.ZFriend, friendship);
        var piece = GetComponent<Piece>();
        var creator = piece != null ? piece.GetCreator() : 0L;
        // An unknown creator falls back to whoever runs the spawn, which is this shrine's owner.
        if (creator == 0L && Player.m_localPlayer != null) creator = Player.m_localPlayer.GetPlayerID();
        z.Set(Companions.ZOwner, creator);
        z.Set(Companions.ZOwnerName, m_nview.GetZDO().GetString(ZDOVars.s_creatorName, ""));
        z.Set(Companions.ZOutAt, (float)ZNet.instance.GetTimeSeconds());
        z.Set(Capture.ZCore, Capture.CoreOf(data));
        z.Set(Companions.ZCoreId, link);
        z.Set(TownShrine.ZTown, townId);
        Duties.Push(core, z);
        Destinations.Push(core, z);
        WorkerSkills.FromCore(core, z);
        z.Set("cb_town_tier", ShrineTiers.OfShrine(m_nview.GetZDO()));
        z.Set(CompanionCommands.ZMode, 2, false); // work everywhere
        z.Set(CompanionCommands.ZWorkPos, transform.position);
        if (ch.GetBaseAI() is MonsterAI ai) { ai.MakeTame(); ai.SetFollowTarget(null); ai.SetPatrolPoint(); }
        else ch.SetTamed(true);
        LandWalk.Apply(ch); // no swimming off into the sea
        var growth = data.GetValueSafe("cb.level");
        // Only a stored growth level above 1 changes the level. Otherwise max health is set up at
        // the prefab's own level.
        if (int.TryParse(growth, out var g) && g > 1) ch.SetLevel(g);
        else ch.SetupMaxHealth();
        // Restores the core's health fraction, but never below 30 %. For example, a core at 0.1
        // spawns with 0.3 of max health.
        ch.SetHealth(ch.GetMaxHealth() * Mathf.Clamp(Capture.CurrentHealth(core), 0.3f, 1f));
        Fx.Spawn("vfx_spawn_small", ch.GetCenterPoint(), 4f);
        Plugin.Log.LogInfo("town shrine settled " + Utils.GetPrefabName(go) + " as a worker");
        return true;
    }

    /// <summary>Hover line: who lives here, and the reach the tier gives.</summary>
    public string Status()
    {
        var z = m_nview != null ? m_nview.GetZDO() : null;
        if (z == null) return "";
        var n = MyWorkers(z.GetString(ZTownId, "")).Count;
        if (n == 0)
            return "\n<color=#ffd27f>Place bound cores inside: their creatures will live and work here.</color>";
        // Each tier above 1 adds 10 m. For example, tier 3 gives TownRadius + 20.
        var radius = Plugin.TownRadius.Value + 10f * (ShrineTiers.OfShrine(z) - 1);
        return $"\n<color=#ffd27f>{n} worker{(n == 1 ? "" : "s")} living here</color> (reach {radius:0} m)"
             + $"\n<color=#bbbbbb>{ShrineTiers.Names[ShrineTiers.OfShrine(z)]} shrine (tier"
             + $" {ShrineTiers.OfShrine(z)}/4)</color>";
    }
}

/// <summary>Adds the town's status to its chest's hover text.</summary>
[HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
public static class TownShrineHover
{
    [HarmonyPostfix]
    static void Postfix(Container __instance, ref string __result)
    {
        var town = __instance.GetComponent<TownShrine>();
        if (town != null) __result += town.Status();
    }
}

/// <summary>Only cores go in a town's chest.</summary>
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
public static class TownShrineOnlyCores
{
    [HarmonyPrefix]
    static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData item, ref bool __result)
    {
        var gui = InventoryGui.instance;
        var container = gui != null ? gui.m_currentContainer : null;
        // Only drops into this shrine's own chest grid are filtered. Everything else runs the
        // normal drop.
        if (container == null || container.GetComponent<TownShrine>() == null
            || __instance.GetInventory() != container.GetInventory()) return true;
        // Bound cores whose creature isn't out in the world may go in.
        if (item != null && item.m_customData.ContainsKey("cb.prefab")
            && !item.m_customData.ContainsKey("cb.out")) return true;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
            "Only bound Soul Cores (not out with you) can settle at the Town Shrine.");
        // Setting __result to false and returning false skips the original drop, so the item stays
        // where it was.
        __result = false; return false;
    }
}
