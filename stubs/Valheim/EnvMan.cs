// Plain stand-in of Valheim's own classes (EnvMan: time of day and weather), written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>One weather: its name, flags and colours.</summary>
[Serializable]
public partial class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet;
    public bool m_isFreezing;
    public bool m_isFreezingAtNight;
    public bool m_isCold;
    public bool m_alwaysDark;
    public Color m_ambColorNight = new Color(0.2f, 0.2f, 0.3f, 1f);
    public Color m_ambColorDay = new Color(0.6f, 0.6f, 0.6f, 1f);
    public Color m_fogColorNight = new Color(0.1f, 0.1f, 0.15f, 1f);
    public Color m_fogColorMorning = new Color(0.8f, 0.7f, 0.6f, 1f);
    public Color m_fogColorDay = new Color(0.7f, 0.75f, 0.8f, 1f);
    public Color m_fogColorEvening = new Color(0.8f, 0.6f, 0.5f, 1f);
    public Color m_fogColorSunNight = new Color(0.15f, 0.15f, 0.2f, 1f);
    public Color m_fogColorSunMorning = new Color(1f, 0.8f, 0.6f, 1f);
    public Color m_fogColorSunDay = new Color(1f, 1f, 0.9f, 1f);
    public Color m_fogColorSunEvening = new Color(1f, 0.7f, 0.5f, 1f);
    public float m_fogDensityNight = 0.01f;
    public float m_fogDensityMorning = 0.01f;
    public float m_fogDensityDay = 0.01f;
    public float m_fogDensityEvening = 0.01f;
    public Color m_sunColorNight = new Color(0.3f, 0.3f, 0.5f, 1f);
    public Color m_sunColorMorning = new Color(1f, 0.8f, 0.6f, 1f);
    public Color m_sunColorDay = new Color(1f, 1f, 0.95f, 1f);
    public Color m_sunColorEvening = new Color(1f, 0.7f, 0.5f, 1f);
    public float m_lightIntensityDay = 1.2f;
    public float m_lightIntensityNight;

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

[Serializable]
public partial class EnvEntry
{
    public string m_environment = "";
    public float m_weight = 1f;
    [NonSerialized] public EnvSetup m_env;
}

/// <summary>Which weathers a biome has.</summary>
[Serializable]
public partial class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

/// <summary>Time of day (from ZNet time: day 0 starts at midnight, the day runs from a quarter to
/// three quarters of it) and the weather of the local player's biome, which changes every period.</summary>
public partial class EnvMan : MonoBehaviour
{
    private static EnvMan s_instance;
    public static EnvMan instance => s_instance;

    public long m_dayLengthSec = 1200L;
    public float m_environmentDuration = 20f;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";
    public string m_forceEnv = "";
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    public Light m_dirLight;
    public Color m_sunFogColor = Color.white;
    public float m_smoothDayFraction;
    public float m_lastMorningInt;
    [NonSerialized] public EnvSetup m_currentEnv;
    [NonSerialized] public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    public long m_environmentPeriod = -1L;

    public void Awake()
    {
        s_instance = this;
        if (m_environments.Count == 0) VanillaPrefabs.FillEnvironments(this);
        foreach (BiomeEnvSetup b in m_biomes)
            foreach (EnvEntry e in b.m_environments) e.m_env = GetEnv(e.m_environment);
        if (m_dirLight == null)
        {
            var sun = new GameObject("Directional Light");
            sun.transform.SetParent(transform, false);
            m_dirLight = sun.AddComponent<Light>();
            m_dirLight.type = LightType.Directional;
        }
        m_currentEnv = GetDefaultEnv();
    }

    public void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public void Update()
    {
        UpdateEnvironment(Time.deltaTime);
    }

    // ---- time of day ------------------------------------------------------------------------

    private double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return m_debugTime;
        return (float)(Now % m_dayLengthSec / m_dayLengthSec);
    }

    public int GetDay() => GetDay(Now);
    public int GetDay(double time) => (int)(time / m_dayLengthSec);

    public double GetMorningStartSec(int day) => day * (double)m_dayLengthSec + m_dayLengthSec * 0.25;

    public static bool IsNight()
    {
        if (s_instance == null) return false;
        float f = s_instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }

    public static bool IsDay() => !IsNight();

    /// <summary>Jumps the clock to the next morning.</summary>
    public void SkipToMorning()
    {
        if (ZNet.instance == null) return;
        int day = GetDay();
        double morning = GetMorningStartSec(day);
        if (Now >= morning) morning = GetMorningStartSec(day + 1);
        // The clock is set straight to the next morning in one step here. The game fast-forwards
        // the time to it over a few seconds instead.
        ZNet.instance.SetNetTime(morning);
    }

    // ---- weather ----------------------------------------------------------------------------

    public EnvSetup GetEnv(string name)
    {
        foreach (EnvSetup e in m_environments) if (e.m_name == name) return e;
        return null;
    }

    public EnvSetup GetDefaultEnv()
    {
        foreach (EnvSetup e in m_environments) if (e.m_default) return e;
        return m_environments.Count > 0 ? m_environments[0] : null;
    }

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";

    public BiomeEnvSetup GetBiomeEnvSetup(Heightmap.Biome biome)
    {
        foreach (BiomeEnvSetup b in m_biomes) if (b.m_biome == biome) return b;
        return null;
    }

    /// <summary>The weather of a biome for a period: a seeded, weighted pick of its entries.</summary>
    public EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments, long period)
    {
        float total = 0f;
        foreach (EnvEntry e in environments) total += e.m_weight;
        if (total <= 0f) return GetDefaultEnv();
        var rnd = new System.Random(unchecked((int)period * 7919 + (WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0)));
        float pick = (float)rnd.NextDouble() * total;
        foreach (EnvEntry e in environments)
        {
            pick -= e.m_weight;
            if (pick <= 0f) return e.m_env ?? GetEnv(e.m_environment);
        }
        return environments[environments.Count - 1].m_env;
    }

    private void UpdateEnvironment(float dt)
    {
        Player local = Player.m_localPlayer;
        Vector3 at = local != null ? local.transform.position : (ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero);
        m_currentBiome = Heightmap.FindBiome(at);
        EnvSetup env = null;
        if (!string.IsNullOrEmpty(m_debugEnv)) env = GetEnv(m_debugEnv);
        if (env == null && !string.IsNullOrEmpty(m_forceEnv)) env = GetEnv(m_forceEnv);
        if (env == null)
        {
            m_environmentPeriod = (long)(Now / m_environmentDuration);
            BiomeEnvSetup biome = GetBiomeEnvSetup(m_currentBiome);
            env = biome != null && biome.m_environments.Count > 0 ? SelectWeightedEnvironment(biome.m_environments, m_environmentPeriod) : GetDefaultEnv();
        }
        if (env == null) return;
        // The new weather takes over in the same frame here. The game blends from the old weather
        // to the new over a transition time.
        m_currentEnv = env;
        float f = GetDayFraction();
        // The raw fraction is copied with no easing, so it jumps whenever the clock jumps. The
        // game moves its smoothed day fraction towards the real one over time.
        m_smoothDayFraction = f;
        float morning = Mathf.Clamp01(1f - Mathf.Abs(f - 0.25f) / 0.05f);
        float evening = Mathf.Clamp01(1f - Mathf.Abs(f - 0.75f) / 0.05f);
        float day = f > 0.25f && f < 0.75f ? Mathf.Clamp01(1f - morning - evening) : 0f;
        float night = Mathf.Clamp01(1f - day - morning - evening);
        SetEnv(env, day, night, morning, evening, dt);
    }

    /// <summary>Applies the weather's colours for the blend of day parts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        m_lastMorningInt = morningInt;
        Color amb = env.m_ambColorNight * nightInt + env.m_ambColorDay * (dayInt + morningInt + eveningInt);
        Color fog = env.m_fogColorNight * nightInt + env.m_fogColorMorning * morningInt + env.m_fogColorDay * dayInt + env.m_fogColorEvening * eveningInt;
        Color sunFog = env.m_fogColorSunNight * nightInt + env.m_fogColorSunMorning * morningInt + env.m_fogColorSunDay * dayInt + env.m_fogColorSunEvening * eveningInt;
        Color sun = env.m_sunColorNight * nightInt + env.m_sunColorMorning * morningInt + env.m_sunColorDay * dayInt + env.m_sunColorEvening * eveningInt;
        RenderSettings.ambientLight = amb;
        RenderSettings.fogColor = fog;
        RenderSettings.fogDensity = env.m_fogDensityNight * nightInt + env.m_fogDensityMorning * morningInt + env.m_fogDensityDay * dayInt + env.m_fogDensityEvening * eveningInt;
        m_sunFogColor = sunFog;
        // Only the light's colour and intensity change here. The game also turns the sun with the
        // time of day, which this stub never does.
        if (m_dirLight != null)
        {
            m_dirLight.color = sun;
            m_dirLight.intensity = Mathf.Lerp(env.m_lightIntensityNight, env.m_lightIntensityDay, dayInt + 0.5f * (morningInt + eveningInt));
        }
    }
}
