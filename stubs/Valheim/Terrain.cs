// Plain stand-in of Valheim's own classes (terrain edits, water, grass clutter), written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Holds one zone's terrain edits (level, raise, paint), saved in its ZDO.</summary>
public partial class TerrainComp : MonoBehaviour
{
    /// <summary>One applied operation.</summary>
    [Serializable]
    public partial struct Edit
    {
        public Vector3 m_pos;
        public bool m_level;
        public float m_levelRadius;
        public float m_levelOffset;
        public bool m_raise;
        public float m_raiseRadius;
        public float m_raiseDelta;
        public bool m_paint;
        public float m_paintRadius;
        public TerrainModifier.PaintType m_paintType;
    }

    public static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    private static readonly int s_dataHash = "TCData".GetStableHashCode();

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public List<Edit> m_edits = new List<Edit>();
    [NonSerialized] public int m_operations;

    public void Awake()
    {
        if (!gameObject.activeInHierarchy) return;
        m_nview = GetComponent<ZNetView>();
        m_edits = new List<Edit>();
        if (!s_instances.Contains(this)) s_instances.Add(this);
        Load();
    }

    public void OnDestroy() => s_instances.Remove(this);

    public Vector2i GetZone() => ZoneSystem.GetZone(transform.position);

    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        Vector2i zone = ZoneSystem.GetZone(pos);
        foreach (TerrainComp c in s_instances)
            if (c != null && c.GetZone() == zone) return c;
        return null;
    }

    /// <summary>The generated height at a point with the edits of its zone applied.</summary>
    public static float Apply(Vector3 pos, float height)
    {
        TerrainComp c = FindTerrainCompiler(pos);
        return c != null ? c.ApplyTo(pos, height) : height;
    }

    public float ApplyTo(Vector3 pos, float height)
    {
        // Only the level and raise parts change the height here, and m_smooth, m_paintStrength and
        // m_paintHeightCheck have no effect. The game's TerrainComp does smooth, and it keeps the
        // result as per-vertex height and paint arrays rather than as a list of applied
        // operations.
        foreach (Edit e in m_edits)
        {
            float d = Utils.DistanceXZ(pos, e.m_pos);
            if (e.m_level && d <= e.m_levelRadius) height = e.m_pos.y + e.m_levelOffset;
            if (e.m_raise && d <= e.m_raiseRadius) height += e.m_raiseDelta * (1f - d / Mathf.Max(0.01f, e.m_raiseRadius));
        }
        return height;
    }

    public void DoOperation(Vector3 pos, TerrainOp.Settings modifier) => DoOperation(pos, Vector3.zero, modifier);

    public void DoOperation(Vector3 pos, Vector3 size, TerrainOp.Settings modifier)
    {
        if (modifier == null) return;
        var e = new Edit
        {
            m_pos = pos,
            m_level = modifier.m_level,
            m_levelRadius = modifier.m_levelRadius,
            m_levelOffset = modifier.m_levelOffset,
            m_raise = modifier.m_raise,
            m_raiseRadius = modifier.m_raiseRadius,
            m_raiseDelta = modifier.m_raiseDelta,
            m_paint = modifier.m_paintCleared,
            m_paintRadius = modifier.m_paintRadius,
            m_paintType = modifier.m_paintType
        };
        m_edits.Add(e);
        m_operations++;
        Save();
    }

    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        pkg.Write(m_operations);
        pkg.Write(m_edits.Count);
        foreach (Edit e in m_edits)
        {
            pkg.Write(e.m_pos);
            pkg.Write(e.m_level); pkg.Write(e.m_levelRadius); pkg.Write(e.m_levelOffset);
            pkg.Write(e.m_raise); pkg.Write(e.m_raiseRadius); pkg.Write(e.m_raiseDelta);
            pkg.Write(e.m_paint); pkg.Write(e.m_paintRadius); pkg.Write((int)e.m_paintType);
        }
        m_nview.GetZDO().Set(s_dataHash, pkg.GetArray());
    }

    private void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        byte[] data = m_nview.GetZDO().GetByteArray(s_dataHash);
        if (data == null) return;
        var pkg = new ZPackage(data);
        m_operations = pkg.ReadInt();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            var e = new Edit { m_pos = pkg.ReadVector3() };
            e.m_level = pkg.ReadBool(); e.m_levelRadius = pkg.ReadSingle(); e.m_levelOffset = pkg.ReadSingle();
            e.m_raise = pkg.ReadBool(); e.m_raiseRadius = pkg.ReadSingle(); e.m_raiseDelta = pkg.ReadSingle();
            e.m_paint = pkg.ReadBool(); e.m_paintRadius = pkg.ReadSingle(); e.m_paintType = (TerrainModifier.PaintType)pkg.ReadInt();
            m_edits.Add(e);
        }
    }
}

/// <summary>Terrain modifier kinds (only the paint kinds are used).</summary>
public partial class TerrainModifier : MonoBehaviour
{
    public enum PaintType
    {
        Dirt,
        Cultivate,
        Paved,
    }
}

/// <summary>A one-shot terrain edit: on Awake it applies its settings to the zones it touches and removes itself.</summary>
public partial class TerrainOp : MonoBehaviour
{
    [Serializable]
    public partial class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 10f;
        public bool m_raise;
        public float m_raiseRadius = 10f;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 10f;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 5f;
        public float m_paintStrength = 1f;

        /// <summary>The widest radius among the enabled parts.</summary>
        public float GetRadius()
        {
            float r = 0f;
            if (m_level && m_levelRadius > r) r = m_levelRadius;
            if (m_raise && m_raiseRadius > r) r = m_raiseRadius;
            if (m_smooth && m_smoothRadius > r) r = m_smoothRadius;
            if (m_paintCleared && m_paintRadius > r) r = m_paintRadius;
            return r;
        }
    }

    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();
    public GameObject m_spawnOnPlaced;
    public float m_chanceToSpawn = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (!gameObject.activeInHierarchy) return;
        var hms = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, m_settings.GetRadius(), hms);
        foreach (Heightmap hm in hms)
        {
            TerrainComp comp = hm.GetAndCreateTerrainCompiler();
            if (comp == null) continue;
            if (comp.m_nview != null && comp.m_nview.IsValid() && !comp.m_nview.IsOwner()) comp.m_nview.ClaimOwnership();
            comp.DoOperation(transform.position, m_settings);
        }
        m_onPlacedEffect?.Create(transform.position, Quaternion.identity);
        if (m_spawnOnPlaced != null && UnityEngine.Random.value <= m_chanceToSpawn)
            UnityEngine.Object.Instantiate(m_spawnOnPlaced, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        UnityEngine.Object.Destroy(gameObject);
    }
}

/// <summary>A body of water; its surface is the sea level.</summary>
public partial class WaterVolume : MonoBehaviour
{
    public float m_surfaceOffset;

    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        // Ignores point and waveFactor and returns a flat surface, whereas the game's WaterVolume
        // adds a wave height that depends on the point and on that factor.
        return (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f) + m_surfaceOffset;
    }
}

/// <summary>Makes a body float; also answers the water level at a point.</summary>
public partial class Floating : MonoBehaviour
{
    /// <summary>The sea surface inside the world, -10000 where there is no water.</summary>
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        if (previousAndOut != null) return previousAndOut.GetWaterSurface(p);
        if (new Vector2(p.x, p.z).magnitude > WorldGenerator.waterEdge + 1000f) return -10000f;
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    }
}

/// <summary>Draws many copies of a mesh (grass): keeps the instances it is given.</summary>
public partial class InstanceRenderer : MonoBehaviour
{
    [Serializable]
    public partial struct Instance
    {
        public Vector3 m_position;
        public Quaternion m_rotation;
        public float m_scale;
    }

    public Material m_material;
    public float m_lodMinDistance = 5f;
    public float m_lodMaxDistance = 20f;
    [NonSerialized] public List<Instance> m_instances = new List<Instance>();

    public void AddInstance(Vector3 pos, Quaternion rot, float scale)
    {
        (m_instances ??= new List<Instance>()).Add(new Instance { m_position = pos, m_rotation = rot, m_scale = scale });
    }

    public void Clear() => m_instances?.Clear();
}

/// <summary>Grass and ground cover: the layer rules and the draw settings (drawing itself is left out).</summary>
public partial class ClutterSystem : MonoBehaviour
{
    [Serializable]
    public partial class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
        public bool m_instanced;
        public GameObject m_prefab;
        public int m_amount = 80;
        public bool m_onUncleared = true;
        public bool m_onCleared;
        public float m_minVegetation;
        public float m_maxVegetation;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public float m_maxTilt = 18f;
        public float m_minTilt;
        public float m_maxAlt = 1000f;
        public float m_minAlt = 27f;
        public bool m_snapToWater;
        public bool m_terrainTilt;
        public float m_randomOffset;
        public float m_minOceanDepth;
        public float m_maxOceanDepth;
        public bool m_inForest;
        public float m_forestTresholdMin;
        public float m_forestTresholdMax = 1f;
        public float m_fractalScale;
        public float m_fractalOffset;
        public float m_fractalTresholdMin = 0.5f;
        public float m_fractalTresholdMax = 1f;
    }

    public enum Quality
    {
        Low,
        Med,
        High
    }

    private static ClutterSystem s_instance;
    public static ClutterSystem instance => s_instance;

    public List<Clutter> m_clutter = new List<Clutter>();
    public float m_grassPatchSize = 8f;
    public float m_distance = 40f;
    public float m_amountScale = 1f;
    public Quality m_quality = Quality.High;
    /// <summary>How many times the drawn grass was thrown away (ClearAll).</summary>
    [NonSerialized] public int m_clearCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        s_instance = this;
        if (m_clutter.Count == 0) VanillaPrefabs.FillClutter(this);
    }

    public void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    /// <summary>Drops every drawn patch so the grass is built again from the layer rules.</summary>
    public void ClearAll() => m_clearCount++;
}
