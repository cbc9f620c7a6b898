// Plain stand-in of Valheim's own classes (ZoneSystem: zones, global keys, locations, vegetation; Location), written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The world in 64 m zones. Zones near the reference position are built as they come into
/// the active area: the zone's Heightmap, the locations inside it and, in a living world, its
/// vegetation and its spawner. Also keeps the world's global keys.</summary>
public partial class ZoneSystem : MonoBehaviour
{
    [Serializable]
    public partial class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min;
        public float m_max = 10f;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public Heightmap.Biome m_biome;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public bool m_snapToWater;
        public float m_groundOffset;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius;
        public bool m_inForest;
        public float m_forestTresholdMin;
        public float m_forestTresholdMax = 1f;

        public ZoneVegetation Clone() => (ZoneVegetation)MemberwiseClone();
    }

    [Serializable]
    public partial class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_quantity = 1;
        public bool m_centerFirst;
        public bool m_unique;
        public float m_minDistance;
        public float m_maxDistance;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public bool m_iconAlways;
        public bool m_iconPlaced;
        public bool m_randomRotation = true;
        public float m_exteriorRadius = 10f;
        [NonSerialized] public int m_hash;

        public ZoneLocation Clone() => (ZoneLocation)MemberwiseClone();
    }

    public partial struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    private static ZoneSystem s_instance;
    public static ZoneSystem instance => s_instance;

    public const float c_ZoneSize = 64f;

    public int m_activeArea = 2;
    public int m_activeDistantArea = 1;
    public float m_waterLevel = 30f;
    public GameObject m_zonePrefab;
    public GameObject m_zoneCtrlPrefab;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    public Dictionary<Vector3, string> m_locationIcons = new Dictionary<Vector3, string>();
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();
    public Dictionary<Vector2i, GameObject> m_zones = new Dictionary<Vector2i, GameObject>();
    public HashSet<Vector2i> m_generatedZones = new HashSet<Vector2i>();
    /// <summary>Vegetation and creature spawners in new zones (GameHost sets it; tests keep it off).</summary>
    public bool m_livingWorld;
    private bool m_locationsGenerated;

    public void Awake()
    {
        s_instance = this;
        if (m_zonePrefab == null && m_vegetation.Count == 0 && m_locations.Count == 0) VanillaPrefabs.FillZoneSystem(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        GenerateLocationsIfNeeded();
    }

    public void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public void Update()
    {
        if (ZNet.instance == null) return;
        LoadArea(ZNet.instance.GetReferencePosition());
    }

    // ---- zones ------------------------------------------------------------------------------

    public static Vector2i GetZone(Vector3 point)
    {
        int x = Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize);
        int y = Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize);
        return new Vector2i(x, y);
    }

    public static Vector3 GetZonePos(Vector2i id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    /// <summary>Builds the zones of the active area round a point.</summary>
    public void LoadArea(Vector3 center)
    {
        GenerateLocationsIfNeeded();
        Vector2i c = GetZone(center);
        for (int y = c.y - m_activeArea; y <= c.y + m_activeArea; y++)
            for (int x = c.x - m_activeArea; x <= c.x + m_activeArea; x++)
                LoadZone(new Vector2i(x, y));
    }

    public void LoadZone(Vector2i zone)
    {
        // A zone is built whole in this one call, and this stub never removes entries from m_zones
        // or destroys zone roots. Valheim unloads zones that leave the active area.
        if (m_zones.ContainsKey(zone)) return;
        Vector3 pos = GetZonePos(zone);
        GameObject root = m_zonePrefab != null
            ? UnityEngine.Object.Instantiate(m_zonePrefab, pos, Quaternion.identity)
            : new GameObject("_Zone");
        root.name = "Zone " + zone.x + "," + zone.y;
        m_zones[zone] = root;
        PlaceLocations(zone);
        if (m_generatedZones.Add(zone) && m_livingWorld)
        {
            PlaceVegetation(zone);
            if (m_zoneCtrlPrefab != null && ZNet.instance != null && ZNet.instance.IsServer())
                UnityEngine.Object.Instantiate(m_zoneCtrlPrefab, pos + Vector3.up * m_waterLevel, Quaternion.identity);
        }
    }

    // ---- heights ----------------------------------------------------------------------------

    private static float Generated(Vector3 p) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;

    /// <summary>Ground height (the generated terrain with any terrain edits).</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Heightmap h = Heightmap.FindHeightmap(p);
        height = h != null ? h.GetGroundHeight(p) : TerrainComp.Apply(p, Generated(p));
        // Returns true whenever a WorldGenerator exists, even where no Heightmap is loaded,
        // because the height then comes from the generated terrain plus edits. In Valheim the
        // ground height is read from the loaded terrain, so the call can fail away from it.
        return WorldGenerator.instance != null;
    }

    public float GetGroundHeight(Vector3 p)
    {
        GetGroundHeight(p, out float h);
        return h;
    }

    /// <summary>Height of what one would stand on: the ground (the stand-in has no solid pieces to hit).</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000) => GetGroundHeight(p, out height);

    // ---- global keys ------------------------------------------------------------------------

    private static string KeyName(string key, out string value)
    {
        key = (key ?? "").Trim();
        int space = key.IndexOf(' ');
        value = space >= 0 ? key.Substring(space + 1).Trim() : "";
        return (space >= 0 ? key.Substring(0, space) : key).ToLowerInvariant();
    }

    public void SetGlobalKey(string name)
    {
        string key = KeyName(name, out string value);
        if (key.Length == 0) return;
        m_globalKeys.Add(key);
        m_globalKeysValues[key] = value;
    }

    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(KeyName(name, out _));

    public bool GetGlobalKey(string name, out string value)
    {
        string key = KeyName(name, out _);
        if (m_globalKeys.Contains(key))
        {
            value = m_globalKeysValues.TryGetValue(key, out string v) ? v : "";
            return true;
        }
        value = "";
        return false;
    }

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public bool GetGlobalKey(GlobalKeys key, out string value) => GetGlobalKey(key.ToString(), out value);

    public void RemoveGlobalKey(string name)
    {
        string key = KeyName(name, out _);
        m_globalKeys.Remove(key);
        m_globalKeysValues.Remove(key);
    }

    /// <summary>Every key, with its value after a space when it has one.</summary>
    public List<string> GetGlobalKeys()
    {
        var list = new List<string>();
        foreach (string k in m_globalKeys)
            list.Add(m_globalKeysValues.TryGetValue(k, out string v) && v.Length > 0 ? k + " " + v : k);
        return list;
    }

    // ---- locations --------------------------------------------------------------------------

    /// <summary>Places each location rule's instances by the world seed (once per world).</summary>
    public void GenerateLocationsIfNeeded()
    {
        if (m_locationsGenerated || WorldGenerator.instance == null) return;
        m_locationsGenerated = true;
        // Places locations with System.Random seeded by the world seed: up to 400 random tries per
        // rule, at a random angle and distance from the world centre. This is not Valheim's
        // placement, so the same seed gives different positions than the game.
        var rnd = new System.Random(WorldGenerator.instance.GetSeed());
        foreach (ZoneLocation loc in m_locations)
        {
            if (!loc.m_enable) continue;
            loc.m_hash = loc.m_prefabName.GetStableHashCode();
            int placed = 0;
            for (int tries = 0; placed < loc.m_quantity && tries < 400; tries++)
            {
                Vector3 p;
                if (loc.m_centerFirst && placed == 0 && loc.m_maxDistance <= 0.5f) p = Vector3.zero;
                else
                {
                    float ang = (float)(rnd.NextDouble() * Math.PI * 2.0);
                    float dist = loc.m_minDistance + (float)rnd.NextDouble() * Math.Max(1f, loc.m_maxDistance - loc.m_minDistance);
                    p = new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
                }
                Vector2i zone = GetZone(p);
                if (m_locationInstances.ContainsKey(zone)) continue;
                if (loc.m_biome != Heightmap.Biome.None && (WorldGenerator.instance.GetBiome(p) & loc.m_biome) == 0) continue;
                p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
                float alt = p.y - m_waterLevel;
                if (alt < loc.m_minAltitude || alt > loc.m_maxAltitude) continue;
                RegisterLocation(loc, p, false);
                placed++;
            }
        }
    }

    public void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated)
    {
        m_locationInstances[GetZone(pos)] = new LocationInstance { m_location = location, m_position = pos, m_placed = generated };
        if (location.m_iconAlways) m_locationIcons[pos] = location.m_prefabName;
    }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default;
        float best = float.MaxValue;
        foreach (LocationInstance li in m_locationInstances.Values)
        {
            if (li.m_location == null || li.m_location.m_prefabName != name) continue;
            float d = Vector3.Distance(li.m_position, point);
            if (d < best)
            {
                best = d;
                closest = li;
            }
        }
        return best < float.MaxValue;
    }

    private void PlaceLocations(Vector2i zone)
    {
        if (!m_locationInstances.TryGetValue(zone, out LocationInstance li) || li.m_placed || li.m_location == null) return;
        li.m_placed = true;
        m_locationInstances[zone] = li;
        if (li.m_location.m_iconPlaced) m_locationIcons[li.m_position] = li.m_location.m_prefabName;
        if (li.m_location.m_prefab == null) return;
        // The rotation seed mixes the world seed with the zone coordinates, so a location placed
        // again in the same zone and world gets the same one of 16 steps of 22.5 degrees.
        int seed = (WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0) + zone.x * 4271 + zone.y * 9187;
        Quaternion rot = li.m_location.m_randomRotation ? Quaternion.Euler(0f, new System.Random(seed).Next(0, 16) * 22.5f, 0f) : Quaternion.identity;
        UnityEngine.Object.Instantiate(li.m_location.m_prefab, li.m_position, rot);
    }

    // ---- vegetation -------------------------------------------------------------------------

    /// <summary>Plants the vegetation rules in a new zone, by the seed, away from the start clearing.</summary>
    private void PlaceVegetation(Vector2i zone)
    {
        if (WorldGenerator.instance == null) return;
        Vector3 center = GetZonePos(zone);
        // Vegetation is seeded per zone from the world seed and the zone coordinates, so the same
        // zone in the same world gets the same plants. This scatter is this stub's own and does
        // not reproduce the game's vegetation.
        var rnd = new System.Random(WorldGenerator.instance.GetSeed() ^ (zone.x * 73856093) ^ (zone.y * 19349663));
        foreach (ZoneVegetation veg in m_vegetation)
        {
            if (!veg.m_enable || veg.m_prefab == null) continue;
            float count = veg.m_min + (float)rnd.NextDouble() * (veg.m_max - veg.m_min);
            int n = (int)count + (rnd.NextDouble() < count - (int)count ? 1 : 0);
            for (int i = 0; i < n; i++)
            {
                Vector3 g = center + new Vector3(((float)rnd.NextDouble() - 0.5f) * c_ZoneSize, 0f, ((float)rnd.NextDouble() - 0.5f) * c_ZoneSize);
                int group = rnd.Next(veg.m_groupSizeMin, Math.Max(veg.m_groupSizeMin, veg.m_groupSizeMax) + 1);
                for (int k = 0; k < group; k++)
                {
                    Vector3 p = g;
                    if (k > 0)
                    {
                        float a = (float)(rnd.NextDouble() * Math.PI * 2.0), r = (float)rnd.NextDouble() * veg.m_groupRadius;
                        p += new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                    }
                    if (new Vector2(p.x, p.z).magnitude < 60f) continue;   // the start clearing
                    if ((WorldGenerator.instance.GetBiome(p) & veg.m_biome) == 0) continue;
                    p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
                    float alt = p.y - m_waterLevel;
                    if (alt < veg.m_minAltitude || alt > veg.m_maxAltitude) continue;
                    if (veg.m_inForest)
                    {
                        float f = WorldGenerator.GetForestFactor(p);
                        if (f < veg.m_forestTresholdMin || f > veg.m_forestTresholdMax) continue;
                    }
                    if (veg.m_snapToWater) p.y = m_waterLevel;
                    p.y += veg.m_groundOffset;
                    Quaternion rot = Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f);
                    GameObject go = UnityEngine.Object.Instantiate(veg.m_prefab, p, rot);
                    float s = veg.m_scaleMin + (float)rnd.NextDouble() * (veg.m_scaleMax - veg.m_scaleMin);
                    if (Mathf.Abs(s - 1f) > 0.001f)
                    {
                        ZNetView nv = go.GetComponent<ZNetView>();
                        if (nv != null) nv.SetLocalScale(Vector3.one * s);
                        else go.transform.localScale = Vector3.one * s;
                    }
                }
            }
        }
    }
}

/// <summary>A placed location (dungeon entrance, altar, camp...): its area, and whether building is barred there.</summary>
public partial class Location : MonoBehaviour
{
    public static readonly List<Location> s_allLocations = new List<Location>();

    public float m_exteriorRadius = 20f;
    public float m_interiorRadius = 20f;
    public bool m_noBuild = true;
    public float m_noBuildRadiusOverride;
    public bool m_hasInterior;
    public Heightmap.Biome m_biome;

    public void Awake()
    {
        if (!gameObject.activeInHierarchy) return;
        if (!s_allLocations.Contains(this)) s_allLocations.Add(this);
    }

    public void OnDestroy() => s_allLocations.Remove(this);

    public bool IsInside(Vector3 point, float radius, bool buildCheck = false)
    {
        float r = buildCheck && m_noBuildRadiusOverride > 0f ? m_noBuildRadiusOverride : m_exteriorRadius;
        return Utils.DistanceXZ(transform.position, point) < r + radius;
    }

    /// <summary>The location whose area holds the point, if any (dungeon interiors count when asked).</summary>
    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        foreach (Location l in s_allLocations)
        {
            if (l == null) continue;
            if (l.IsInside(point, 0f)) return l;
            if (checkDungeons && l.m_hasInterior && point.y > 3000f
                && Utils.DistanceXZ(l.transform.position, point) < l.m_interiorRadius) return l;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location l in s_allLocations)
            if (l != null && l.m_noBuild && l.IsInside(point, 0f, true)) return true;
        return false;
    }
}
