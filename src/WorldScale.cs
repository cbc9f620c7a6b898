using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    // Bigger worlds (World Size/WorldScale). A new world is made S times wider: the world generator
    // reads every spot at 1/S of its distance from the centre, so every biome lies S times further
    // out and is that much bigger, and the locations spread over the wider land, LocationMultiplier
    // times as many (0 = S squared, the same density; AshlandsLocationMultiplier in the Ashlands).
    // S is fixed when the world is created and kept in its global keys; a world made before keeps 1.
    public static class WorldScale
    {
        private const string Key = "cb_worldscale";
        private static ZoneSystem s_zones;
        private static float s_scale = 1f;
        private static bool s_fixed;
        private static ZoneSystem s_statsFor;

        /// <summary>This world's width against the game's own 10 km world (1 = the game's size).</summary>
        public static float S => s_scale;

        /// <summary>Each frame: takes this world's scale once it's loaded (on a client, once the server's key arrives).</summary>
        public static void Tick()
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null)
            {
                s_zones = null;
                s_fixed = false;
                s_scale = 1f;
                return;
            }
            if (zs != s_zones || !s_fixed) Fix(zs);
        }

        /// <summary>Reads the world's kept scale; on the server a world without one gets it now: the setting when
        /// the world is new (no locations placed yet), 1 when it was made before.</summary>
        internal static void Fix(ZoneSystem zs)
        {
            s_zones = zs;
            s_fixed = false;
            if (zs.GetGlobalKey(Key, out string kept) && float.TryParse(kept, NumberStyles.Float, CultureInfo.InvariantCulture, out float s))
            {
                s_scale = s;
                s_fixed = true;
                return;
            }
            s_scale = 1f;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            bool fresh = zs.m_locationInstances.Count == 0;
            s_scale = fresh ? Mathf.Clamp(Plugin.WorldScale.Value, 1f, 1.55f) : 1f;
            zs.SetGlobalKey(Key + " " + s_scale.ToString(CultureInfo.InvariantCulture));
            s_fixed = true;
            if (fresh && s_scale > 1f) Spread(zs);
            Plugin.Log.LogInfo("world size: " + (fresh ? "a new world, " : "a world made before, ") + "scale " + s_scale.ToString("0.##", CultureInfo.InvariantCulture));
        }

        /// <summary>A new wider world's locations: placed over the wider land, and more of them.</summary>
        private static void Spread(ZoneSystem zs)
        {
            float more = Plugin.WorldScaleLocations.Value > 0f ? Plugin.WorldScaleLocations.Value : s_scale * s_scale;
            float ash = Plugin.WorldScaleAshlands.Value > 0f ? Plugin.WorldScaleAshlands.Value : more;
            foreach (ZoneSystem.ZoneLocation loc in zs.m_locations)
            {
                if (loc == null || loc.m_unique) continue; // the start temple stays where it is
                loc.m_minDistance *= s_scale;
                loc.m_maxDistance *= s_scale;
                float k = (loc.m_biome & Heightmap.Biome.AshLands) != 0 ? ash : more;
                loc.m_quantity = Mathf.Max(1, Mathf.RoundToInt(loc.m_quantity * k));
            }
            Plugin.Log.LogInfo("world size: locations " + more.ToString("0.##", CultureInfo.InvariantCulture) + " times as many, " +
                               ash.ToString("0.##", CultureInfo.InvariantCulture) + " times in the Ashlands");
        }

        /// <summary>Each frame: tells the scale and the location counts once for a world, when it has its locations.</summary>
        public static void Stats()
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || !s_fixed || zs == s_statsFor || zs.m_locationInstances.Count == 0) return;
            if (Player.m_localPlayer == null && (ZNet.instance == null || !ZNet.instance.IsDedicated())) return;
            s_statsFor = zs;
            int ash = 0;
            foreach (ZoneSystem.LocationInstance li in zs.m_locationInstances.Values)
                if (li.m_location != null && (li.m_location.m_biome & Heightmap.Biome.AshLands) != 0) ash++;
            Plugin.Log.LogInfo("world size: scale " + S.ToString("0.##", CultureInfo.InvariantCulture) + " (" + WorldSize.Radius.ToString("0") + " m radius), " +
                               zs.m_locationInstances.Count + " locations, " + ash + " of them in the Ashlands");
        }
    }

    /// <summary>The world takes its scale before its locations are placed.</summary>
    [HarmonyPatch(typeof(ZoneSystem), "Start")]
    public static class WorldScaleNewWorld
    {
        static void Prefix(ZoneSystem __instance) => WorldScale.Fix(__instance);
    }

    /// <summary>Biomes read at 1/S of the distance: each lies S times further out.</summary>
    [HarmonyPatch]
    public static class WorldScaleBiome
    {
        /// <summary>GetBiome(wx, wy, ...), where every other biome lookup ends.</summary>
        static MethodBase TargetMethod() => AccessTools.GetDeclaredMethods(typeof(WorldGenerator)).First(m =>
            m.Name == nameof(WorldGenerator.GetBiome) && m.GetParameters().Length >= 2 && m.GetParameters()[0].ParameterType == typeof(float));

        static void Prefix(ref float wx, ref float wy)
        {
            float s = WorldScale.S;
            if (s == 1f) return;
            wx /= s;
            wy /= s;
        }
    }

    /// <summary>The ground's height read the same way, so land and biomes stay together.</summary>
    [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GetBiomeHeight))]
    public static class WorldScaleHeight
    {
        static void Prefix(ref float wx, ref float wy)
        {
            float s = WorldScale.S;
            if (s == 1f) return;
            wx /= s;
            wy /= s;
        }
    }
}
