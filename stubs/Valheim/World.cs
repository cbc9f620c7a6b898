// Plain stand-in of Valheim's own classes (the world, its generator, biomes and heightmaps), written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A world: name, seed and id.</summary>
public partial class World
{
    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;

    public World() { }

    public World(string name, string seedName)
    {
        m_name = name ?? "";
        m_seedName = seedName ?? "";
        m_seed = m_seedName.GetStableHashCode();
        m_uid = ((long)m_name.GetStableHashCode() << 32) ^ (uint)m_seed;
        if (m_uid < 0) m_uid = -m_uid;
    }

    /// <summary>The world the stand-in starts when nobody picked one.</summary>
    public static World GetDevWorld() => new World("Selnovia", "SelnoviaSeed");

    public override string ToString() => m_name + " (" + m_seedName + ")";
}

/// <summary>Biomes and heights from the world seed. The layout is the stand-in's own, in the spirit
/// of the game: Meadows round the centre, rings of harder biomes further out, oceans between land,
/// Deep North and Ashlands at the far north and south, open sea past 10 km. Sea level is 30.</summary>
public partial class WorldGenerator
{
    private static WorldGenerator s_instance;
    public static WorldGenerator instance => s_instance;

    public const float worldSize = 10000f;
    public const float waterEdge = 10500f;
    public const float m_waterLevel = 30f;

    public World m_world;
    public int m_seed;
    private readonly float m_offX, m_offY, m_offX2, m_offY2;

    public WorldGenerator(World world)
    {
        m_world = world;
        m_seed = world != null ? world.m_seed : 0;
        var rnd = new System.Random(m_seed);
        m_offX = rnd.Next(-10000, 10000);
        m_offY = rnd.Next(-10000, 10000);
        m_offX2 = rnd.Next(-10000, 10000);
        m_offY2 = rnd.Next(-10000, 10000);
    }

    public static void Initialize(World world) => s_instance = new WorldGenerator(world);
    public static void Deitialize() => s_instance = null;

    public int GetSeed() => m_seed;

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        if (d > worldSize) return Heightmap.Biome.Ocean;
        if (Land(wx, wy, d) < 0.5f) return Heightmap.Biome.Ocean;
        if (wy > 6000f + 1500f * Utils.Noise((wx + m_offX) * 0.0005f, 0f)) return Heightmap.Biome.DeepNorth;
        if (wy < -6000f - 1500f * Utils.Noise((wx + m_offY) * 0.0005f, 3f)) return Heightmap.Biome.AshLands;
        float n = Utils.Noise((wx + m_offX2) * 0.002f, (wy + m_offY2) * 0.002f);
        if (d < 1000f) return d > 600f && n > 0.72f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;
        if (d < 3000f)
        {
            if (n < 0.3f) return Heightmap.Biome.Meadows;
            if (n < 0.75f) return Heightmap.Biome.BlackForest;
            return Heightmap.Biome.Swamp;
        }
        if (d < 5000f)
        {
            if (n < 0.25f) return Heightmap.Biome.Swamp;
            if (n < 0.5f) return Heightmap.Biome.Mountain;
            if (n < 0.8f) return Heightmap.Biome.Plains;
            return Heightmap.Biome.BlackForest;
        }
        if (d < 7500f)
        {
            if (n < 0.35f) return Heightmap.Biome.Plains;
            if (n < 0.7f) return Heightmap.Biome.Mistlands;
            return Heightmap.Biome.Mountain;
        }
        return n < 0.5f ? Heightmap.Biome.Mistlands : Heightmap.Biome.Mountain;
    }

    /// <summary>0..1 land mask: below 0.5 is sea. The start area is always land.</summary>
    private float Land(float wx, float wy, float d)
    {
        float m = Utils.Fbm(new Vector2((wx + m_offX) * 0.0007f, (wy + m_offY) * 0.0007f), 3, 2f, 0.5f);
        m += Mathf.Clamp01(1f - d / 900f) * 0.6f;
        m -= Mathf.Clamp01((d - 9000f) / 1000f) * 0.6f;
        return m;
    }

    public float GetHeight(float wx, float wy) => GetBiomeHeight(GetBiome(wx, wy), wx, wy);

    /// <summary>Ground height in metres (sea level 30) for a point of that biome. Flat at 32 m round the centre, gentle hills
    /// further out, mountains high, swamps low, sea floor falling to 60 m deep.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy)
    {
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        if (d > waterEdge) return m_waterLevel - 60f;
        float land = Land(wx, wy, d);
        if (land < 0.5f) return m_waterLevel - Mathf.Min(60f, 2f + (0.5f - land) * 400f);
        float shore = Mathf.Clamp01((land - 0.5f) * 40f);          // 0 at the waterline, 1 a little inland
        float hills = Utils.Fbm(new Vector2((wx + m_offX2) * 0.01f, (wy + m_offY2) * 0.01f), 2, 2f, 0.5f);
        float rise;
        switch (biome)
        {
            case Heightmap.Biome.Mountain: rise = 40f + hills * 60f; break;
            case Heightmap.Biome.Swamp: rise = 0.5f + hills * 1.5f; break;
            case Heightmap.Biome.Plains: rise = 3f + hills * 4f; break;
            case Heightmap.Biome.Mistlands: rise = 6f + hills * 20f; break;
            case Heightmap.Biome.DeepNorth: rise = 10f + hills * 20f; break;
            case Heightmap.Biome.AshLands: rise = 4f + hills * 12f; break;
            default: rise = 2f + hills * 8f; break;
        }
        float flat = Mathf.Clamp01((d - 150f) / 450f);               // the start clearing is level
        rise = Mathf.Lerp(2f, rise, flat);
        return m_waterLevel + 0.2f + (rise - 0.2f) * shore;
    }

    /// <summary>0..1.15-ish forest density, lower = denser (as the game's "forest factor").</summary>
    public static float GetForestFactor(Vector3 pos) => Utils.Fbm(new Vector2(pos.x * 0.01f, pos.z * 0.01f), 3, 1.6f, 0.7f) * 1.2f;
}

/// <summary>The terrain of one zone. Heights come from the WorldGenerator plus the zone's
/// TerrainComp edits.</summary>
public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895
    }

    [Flags]
    public enum BiomeArea
    {
        /// <summary>
        /// Only Everything is defined. The game also has separate Edge and Median areas, which
        /// Everything combines.
        /// </summary>
        Everything = 3
    }

    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;
    public Material m_material;
    [NonSerialized] public Material m_materialInstance;
    public bool m_isDistantLod;
    [NonSerialized] public TerrainComp m_terrainCompiler;

    public void Awake()
    {
        if (!gameObject.activeInHierarchy) return;
        if (!s_heightmaps.Contains(this)) s_heightmaps.Add(this);
        if (m_material != null && m_materialInstance == null) m_materialInstance = new Material(m_material);
    }

    public void OnDestroy() => s_heightmaps.Remove(this);

    public static List<Heightmap> GetAllHeightmaps()
    {
        s_heightmaps.RemoveAll(h => h == null);
        return s_heightmaps;
    }

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        return point.x + radius >= c.x - half && point.x - radius <= c.x + half
            && point.z + radius >= c.z - half && point.z - radius <= c.z + half;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap h in GetAllHeightmaps())
            if (!h.m_isDistantLod && h.IsPointInside(point)) return h;
        return null;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap h in GetAllHeightmaps())
            if (!h.m_isDistantLod && h.IsPointInside(point, radius)) heightmaps.Add(h);
    }

    public static Biome FindBiome(Vector3 point)
    {
        // The WorldGenerator is asked directly, so unloaded areas still get a biome. The game
        // looks up the loaded heightmap at the point and gives None where there is none.
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
    }

    /// <summary>Ground height where a loaded heightmap covers the point.</summary>
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap h = FindHeightmap(worldPos);
        if (h != null && h.GetWorldHeight(worldPos, out height)) return true;
        height = 0f;
        return false;
    }

    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        // This always succeeds and recomputes the height from the WorldGenerator plus terrain
        // edits, even for a point outside this heightmap. The game samples its own built height
        // grid and returns false for points off its edge.
        height = GetGroundHeight(worldPos);
        return true;
    }

    /// <summary>Generated height with this zone's terrain edits applied.</summary>
    public float GetGroundHeight(Vector3 worldPos)
    {
        float h = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(worldPos.x, worldPos.z) : 0f;
        TerrainComp comp = m_terrainCompiler != null ? m_terrainCompiler : TerrainComp.FindTerrainCompiler(worldPos);
        return comp != null ? comp.ApplyTo(worldPos, h) : h;
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_terrainCompiler != null) return m_terrainCompiler;
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        if (comp == null)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("_TerrainCompiler") : null;
            if (prefab == null) return null;
            comp = UnityEngine.Object.Instantiate(prefab, transform.position, Quaternion.identity).GetComponent<TerrainComp>();
        }
        m_terrainCompiler = comp;
        return comp;
    }
}

/// <summary>World-wide switches and flags kept as global keys.</summary>
public enum GlobalKeys
{
    PlayerDamage,
    EnemyDamage,
    WorldLevel,
    EventRate,
    ResourceRate,
    StaminaRate,
    MoveStaminaRate,
    StaminaRegenRate,
    SkillGainRate,
    SkillReductionRate,
    EnemySpeedSize,
    EnemyLevelUpRate,
    PlayerEvents,
    Fire,
    DeathKeepEquip,
    DeathDeleteItems,
    DeathDeleteUnequipped,
    DeathSkillsReset,
    NoBuildCost,
    NoCraftCost,
    AllPiecesUnlocked,
    NoWorkbench,
    AllRecipesUnlocked,
    WorldLevelLockedTools,
    PassiveMobs,
    NoMap,
    NoPortals,
    NoBossPortals,
    DungeonBuild,
    TeleportAll,
    Preset,
    NonServerOption,
    Count
}
