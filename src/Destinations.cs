using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Selnovia;

/// <summary>A core can send its workers to one chosen biome instead of working outward from the base. The
/// biome must have been visited by the local player, and a biome's boss gates ore from it.</summary>
public static class Destinations
{
    /// <summary>Written to custom data for the carried core.</summary>
    public const string KDest = "cb.dest";
    /// <summary>Mirrored in a ZDO so the setting travels with it.</summary>
    public const string ZDest = "cb_dest";
    /// <summary>
    /// This order is the order Cycle steps through. Deep North is absent, so it is never
    /// selectable. Each boss key is checked through BossProgress.Down before ore comes from that
    /// biome.
    /// </summary>
    private static readonly (Heightmap.Biome Biome, string Boss)[] All =
    {
        (Heightmap.Biome.Meadows, null),
        (Heightmap.Biome.BlackForest, null),
        (Heightmap.Biome.Swamp, "defeated_gdking"),
        (Heightmap.Biome.Mountain, "defeated_bonemass"),
        (Heightmap.Biome.Plains, "defeated_dragon"),
        (Heightmap.Biome.Mistlands, "defeated_goblinking"),
        (Heightmap.Biome.AshLands, "defeated_queen"),
        (Heightmap.Biome.Ocean, "defeated_gdking"),
    };

    /// <summary>A biome on the list is selectable once the local player has visited it.</summary>
    public static bool Unlocked(Heightmap.Biome b)
    {
        // A biome missing from All is never unlocked, even after a visit.
        foreach (var (kb, _) in All) if (kb == b) return Visited(b);
        return false;
    }

    public static bool BossDown(Heightmap.Biome b)
    {
        foreach (var (kb, boss) in All)
            if (kb == b) return boss == null || BossProgress.Down(boss);
        // Biomes missing from All have no boss gate.
        return true;
    }

    /// <summary>Whether the local player has been to the biome: Meadows always, else the tracked biomes or
    /// the game's own list of known biomes.</summary>
    public static bool Visited(Heightmap.Biome b)
    {
        var pl = Player.m_localPlayer;
        if (pl == null) return false;
        if (b == Heightmap.Biome.Meadows) return true;  // home
        // KVisited holds the visited biome flags OR'd together, as a decimal string. A missing or
        // unparsable value falls through to the known-biome list.
        if (int.TryParse(pl.m_customData.GetValueSafe(KVisited), out int seen) && (seen & (int)b) != 0) return true;
        // fallback: the biomes the game itself lists as discovered
        string token = "$biome_" + b.ToString().ToLower();
        foreach (var t in pl.m_knownBiome) if (t != null && t.Contains(token)) return true;
        return false;
    }

    private const string KVisited = "cb_visited_biomes";
    private static float s_nextTrack;
    /// <summary>Local player only: records the biome under their feet into the savable custom data.</summary>
    public static void Track()
    {
        var pl = Player.m_localPlayer;
        // Throttled to one biome sample every 3 s of game time.
        if (pl == null || WorldGenerator.instance == null || Time.time < s_nextTrack) return;
        s_nextTrack = Time.time + 3f;
        var b = WorldGenerator.instance.GetBiome(pl.transform.position);
        if (b == Heightmap.Biome.None) return;
        int seen; int.TryParse(pl.m_customData.GetValueSafe(KVisited), out seen);
        // Only the first visit to a biome writes and logs.
        if ((seen & (int)b) != 0) return;
        seen |= (int)b; pl.m_customData[KVisited] = seen.ToString();
        Plugin.Log.LogInfo($"expeditions: you've now been to {b}, workers can be sent there{(BossDown(b) ? "" : " (no ore from it until its boss is down)")}");
    }

    /// <summary>
    /// A missing or unparsable value reads as None, which means Auto.
    /// </summary>
    public static Heightmap.Biome Of(ItemDrop.ItemData core)
        => core != null && int.TryParse(core.m_customData.GetValueSafe(KDest), out int b)
            ? (Heightmap.Biome)b : Heightmap.Biome.None;

    /// <summary>
    /// A ZDO with no value reads 0, the same value Cycle writes for Auto.
    /// </summary>
    public static Heightmap.Biome Of(ZDO z)
        => z == null ? Heightmap.Biome.None : (Heightmap.Biome)z.GetInt(ZDest, 0);

    public static string Name(Heightmap.Biome b)
        => b == Heightmap.Biome.None ? "Auto (outward from the base)"
           : Unlocked(b) ? ShrineLimit.BiomeName(b) : ShrineLimit.BiomeName(b) + " (not reached yet: Auto)";

    /// <summary>Steps the core's custom data to the next unlocked destination, wrapping to Auto. Caller syncs.</summary>
    public static void Cycle(ItemDrop.ItemData core)
    {
        var cur = Of(core);
        // i stays -1 for Auto or an unlisted biome, so stepping starts at the first entry.
        int i = -1;
        for (int k = 0; k < All.Length; k++)
            if (All[k].Biome == cur) i = k;
        // The bound of All.Length + 1 guarantees n reaches All.Length, so something is always
        // written. From Mistlands with Ashlands locked, it moves to Ocean if Ocean is unlocked,
        // otherwise to Auto.
        for (int step = 1; step <= All.Length + 1; step++)
        {
            int n = i + step;
            if (n >= All.Length) { core.m_customData[KDest] = "0"; return; }   // wrap to auto
            if (Unlocked(All[n].Biome)) { core.m_customData[KDest] = ((int)All[n].Biome).ToString(); return; }
        }
    }

    /// <summary>Copies the core's destination onto a ZDO when it differs.</summary>
    public static void Push(ItemDrop.ItemData core, ZDO z)
    {
        int want = (int)Of(core);
        // Writes only on change, so an unchanged destination does not mark the ZDO as changed.
        if (z != null && z.GetInt(ZDest, 0) != want) z.Set(ZDest, want);
    }

    /// <summary>The biome's tier: 1 Meadows, 2 Black Forest, 3 Swamp, 4 Mountain and Ocean, 5 Plains,
    /// 6 Mistlands, 7 Ashlands, 8 Deep North; 1 for anything unlisted.</summary>
    public static int Rank(Heightmap.Biome b)
        => CoreTiers.BiomeTier.TryGetValue(b, out int r) ? r : 1;

    /// <summary>Ore timer multiplier: 1 + 0.2 per rank above the first; exactly 1.0 when the destination is Auto.</summary>
    public static float TimeMult(ZDO z)
    {
        var dest = Of(z);
        // Example: Plains (rank 5) gives 1.8, Mountain or Ocean 1.6, and Meadows 1.0.
        return dest == Heightmap.Biome.None ? 1f : 1f + 0.2f * (Rank(dest) - 1);
    }

    /// <summary>Finds (cached per 32 m cell and biome) a point of the wanted biome: the post itself if it's
    /// right, else the first hit on rings 100 m apart out to 4 km, 32 probes a ring.</summary>
    public static bool Find(Vector3 post, Heightmap.Biome b, out Vector3 at)
    {
        // Posts within the same rounded 32 m cell share a result. Only hits are cached, so a
        // failed search repeats on every call.
        var key = (new Vector2Int(Mathf.RoundToInt(post.x / 32f), Mathf.RoundToInt(post.z / 32f)), b);
        if (s_found.TryGetValue(key, out at)) return true;
        // On failure the caller gets the post back in at.
        at = post;
        if (WorldGenerator.instance == null) return false;   // main menu world
        if (WorldGenerator.instance.GetBiome(post) == b) { s_found[key] = post; return true; }
        // Up to 40 rings of 32 probes, or 1280 biome lookups per uncached miss. At 4 km the probes
        // sit about 785 m apart along the ring, so narrow patches can be missed.
        for (float r = 100f; r <= 4000f; r += 100f)
            for (int k = 0; k < 32; k++)
            {
                float a = k * Mathf.PI * 2f / 32f;
                var p = post + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                if (WorldGenerator.instance.GetBiome(p) == b) { s_found[key] = p; at = p; return true; }
            }
        return false;
    }

    private static readonly Dictionary<(Vector2Int, Heightmap.Biome), Vector3> s_found = new();

    /// <summary>Species tier of the worker's prefab (2 when unlisted), plus 1 at level 10 or above.</summary>
    public static int Strength(ZDO z)
    {
        // z.GetPrefab is a hash; with no ZNetScene the strength falls back to 2.
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
        int s = prefab != null && CoreTiers.Species.TryGetValue(prefab.name, out int tier) ? tier : 2;
        if (z.GetInt(Progression.ZLevel, 1) >= 10) s += 1;
        return s;
    }
}
