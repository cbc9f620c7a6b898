// Plain stand-in of Valheim's own classes (creature spawning, spawner nests, random events/raids), written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Spawns the zone's creatures round the players in it, by its spawn lists.</summary>
public partial class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public partial class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public bool m_devDisabled;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.All;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public string m_requiredGlobalKey = "";
        public List<string> m_requiredEnvironments = new List<string>();
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minOceanDepth;
        public float m_maxOceanDepth;
        public bool m_huntPlayer;
        public float m_groundOffset = 0.5f;
        public int m_maxLevel = 1;
        public int m_minLevel = 1;
        public float m_overrideLevelupChance = -1f;

        public SpawnData Clone() => (SpawnData)MemberwiseClone();
    }

    public static readonly List<SpawnSystem> m_instances = new List<SpawnSystem>();
    /// <summary>The players near the spawner being updated (read by the patches).</summary>
    public static List<Player> m_tempNearPlayers = new List<Player>();

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public float m_levelupChance = 10f;
    public float m_updateInterval = 4f;
    /// <summary>How far from its zone centre a player counts as near, and how far creatures are counted.</summary>
    public float m_zoneRange = 64f;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public float m_timer;
    [NonSerialized] public int m_spawnedCount;

    public void Awake()
    {
        if (!gameObject.activeInHierarchy) return;
        m_nview = GetComponent<ZNetView>();
        if (m_spawnLists.Count == 0) m_spawnLists.AddRange(GetComponents<SpawnSystemList>());
        if (!m_instances.Contains(this)) m_instances.Add(this);
    }

    public void OnDestroy() => m_instances.Remove(this);

    public void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_updateInterval) return;
        m_timer = 0f;
        UpdateSpawning();
    }

    public Heightmap.Biome GetBiome() => Heightmap.FindBiome(transform.position);

    public void UpdateSpawning()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null) return;
        m_tempNearPlayers.Clear();
        GetPlayersInZone(m_tempNearPlayers);
        if (m_tempNearPlayers.Count == 0) return;
        DateTime now = ZNet.instance.GetTime();
        foreach (SpawnSystemList list in m_spawnLists)
            if (list != null) UpdateSpawnList(list.m_spawners, now, false);
        List<SpawnData> eventSpawners = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentSpawners() : null;
        if (eventSpawners != null) UpdateSpawnList(eventSpawners, now, true);
    }

    public void GetPlayersInZone(List<Player> players)
    {
        foreach (Player p in Player.GetAllPlayers())
            if (p != null && Utils.DistanceXZ(p.transform.position, transform.position) < m_zoneRange * 1.5f) players.Add(p);
    }

    /// <summary>Goes through the spawners: biome, required global key, day/night, weather, how many are
    /// out, the interval and the chance; then spawns a group near one of the near players.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners)
    {
        string prefix = eventSpawners ? "e_" : "b_";
        Heightmap.Biome biome = GetBiome();
        int index = 0;
        foreach (SpawnData spawn in spawners)
        {
            index++;
            if (!spawn.m_enabled || spawn.m_devDisabled || spawn.m_prefab == null) continue;
            if ((spawn.m_biome & biome) == 0) continue;
            if (!string.IsNullOrEmpty(spawn.m_requiredGlobalKey) && !ZoneSystem.instance.GetGlobalKey(spawn.m_requiredGlobalKey)) continue;
            if (spawn.m_requiredEnvironments.Count > 0)
            {
                EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
                if (env == null || !spawn.m_requiredEnvironments.Contains(env.m_name)) continue;
            }
            if (!spawn.m_spawnAtDay && EnvMan.IsDay()) continue;
            if (!spawn.m_spawnAtNight && EnvMan.IsNight()) continue;
            if (GetNrOfInstances(spawn.m_prefab, transform.position, m_zoneRange * 2f, eventSpawners) >= spawn.m_maxSpawned) continue;
            int key = (prefix + spawn.m_prefab.name + index).GetStableHashCode();
            long last = m_nview.GetZDO().GetLong(key, 0L);
            if (spawn.m_spawnInterval > 0f && (currentTime.Ticks - last) / (double)TimeSpan.TicksPerSecond < spawn.m_spawnInterval) continue;
            m_nview.GetZDO().Set(key, currentTime.Ticks);
            if (UnityEngine.Random.Range(0f, 100f) > spawn.m_spawnChance) continue;
            if (!FindSpawnPoint(spawn, out Vector3 at)) continue;
            int group = UnityEngine.Random.Range(spawn.m_groupSizeMin, Mathf.Max(spawn.m_groupSizeMin, spawn.m_groupSizeMax) + 1);
            for (int i = 0; i < group; i++)
            {
                Vector3 p = at;
                if (i > 0)
                {
                    Vector2 o = UnityEngine.Random.insideUnitCircle * spawn.m_groupRadius;
                    p += new Vector3(o.x, 0f, o.y);
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float gy)) p.y = gy + spawn.m_groundOffset;
                }
                Spawn(spawn, p, eventSpawners);
            }
        }
    }

    /// <summary>A spot 20-40 m from a near player with the spawner's biome and altitude.</summary>
    public bool FindSpawnPoint(SpawnData spawn, out Vector3 point)
    {
        point = Vector3.zero;
        if (m_tempNearPlayers.Count == 0) return false;
        for (int tries = 0; tries < 20; tries++)
        {
            Player p = m_tempNearPlayers[UnityEngine.Random.Range(0, m_tempNearPlayers.Count)];
            Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized;
            float dist = UnityEngine.Random.Range(20f, 40f);
            Vector3 at = p.transform.position + new Vector3(dir.x, 0f, dir.y) * dist;
            if ((Heightmap.FindBiome(at) & spawn.m_biome) == 0) continue;
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(at, out float h)) continue;
            float water = ZoneSystem.instance.m_waterLevel;
            float alt = h - water;
            if (alt < spawn.m_minAltitude || alt > spawn.m_maxAltitude) continue;
            if (spawn.m_maxOceanDepth > 0f && (water - h < spawn.m_minOceanDepth || water - h > spawn.m_maxOceanDepth)) continue;
            at.y = h + spawn.m_groundOffset;
            point = at;
            return true;
        }
        return false;
    }

    public GameObject Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        // eventSpawner and the spawner's m_huntPlayer are not used in this stub. The game marks
        // creatures from event spawners as event creatures and sets its AI to hunt the player when
        // m_huntPlayer is on.
        Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        GameObject go = UnityEngine.Object.Instantiate(critter.m_prefab, spawnPoint, rot);
        m_spawnedCount++;
        Character c = go.GetComponent<Character>();
        if (c != null)
        {
            int level = critter.m_minLevel;
            float chance = critter.m_overrideLevelupChance >= 0f ? critter.m_overrideLevelupChance : m_levelupChance;
            while (level < critter.m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= chance) level++;
            if (level > 1) c.SetLevel(level);
        }
        return go;
    }

    /// <summary>Live creatures of the prefab within range of the point.</summary>
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false)
    {
        // eventCreaturesOnly is ignored here, so event creatures and ordinary ones of the prefab
        // are counted alike. The game keeps to event creatures when the flag is set.
        string name = prefab.name;
        int n = 0;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || Utils.GetPrefabName(c.gameObject) != name) continue;
            if (maxRange > 0f && Vector3.Distance(center, c.transform.position) > maxRange) continue;
            n++;
        }
        return n;
    }
}

/// <summary>One list of spawners (a zone control prefab carries several).</summary>
public partial class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

/// <summary>A spawner nest: spawns its creatures while a player is near, up to a count.</summary>
public partial class SpawnArea : MonoBehaviour
{
    [Serializable]
    public partial class SpawnData
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
    }

    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_levelupChance = 15f;
    public float m_spawnIntervalSec = 30f;
    public float m_triggerDistance = 256f;
    public float m_spawnRadius = 2f;
    public float m_nearRadius = 10f;
    public float m_farRadius = 1000f;
    public int m_maxNear = 3;
    public int m_maxTotal = 20;
    public EffectList m_spawnEffects = new EffectList();
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public float m_spawnTimer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_spawnTimer += Time.deltaTime;
        if (m_spawnTimer < m_spawnIntervalSec) return;
        m_spawnTimer = 0f;
        UpdateSpawn();
    }

    public bool UpdateSpawn()
    {
        bool playerNear = false;
        foreach (Player p in Player.GetAllPlayers())
            if (p != null && Vector3.Distance(p.transform.position, transform.position) < m_triggerDistance) playerNear = true;
        if (!playerNear || m_prefabs.Count == 0) return false;
        int near = 0, total = 0;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || !IsSpawnPrefab(c.gameObject)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < m_nearRadius) near++;
            if (d < m_farRadius) total++;
        }
        if (near >= m_maxNear || total >= m_maxTotal) return false;
        SpawnData pick = SelectWeightedPrefab();
        if (pick == null || pick.m_prefab == null) return false;
        Vector2 o = UnityEngine.Random.insideUnitCircle * m_spawnRadius;
        Vector3 at = transform.position + new Vector3(o.x, 0f, o.y);
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float h)) at.y = h + 0.5f;
        GameObject go = UnityEngine.Object.Instantiate(pick.m_prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        Character ch = go.GetComponent<Character>();
        if (ch != null)
        {
            int level = pick.m_minLevel;
            while (level < pick.m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= m_levelupChance) level++;
            if (level > 1) ch.SetLevel(level);
        }
        m_spawnEffects.Create(at, Quaternion.identity);
        return true;
    }

    private bool IsSpawnPrefab(GameObject go)
    {
        string n = Utils.GetPrefabName(go);
        foreach (SpawnData d in m_prefabs) if (d.m_prefab != null && d.m_prefab.name == n) return true;
        return false;
    }

    public SpawnData SelectWeightedPrefab()
    {
        float total = 0f;
        foreach (SpawnData d in m_prefabs) total += d.m_weight;
        float pick = UnityEngine.Random.Range(0f, total);
        foreach (SpawnData d in m_prefabs)
        {
            pick -= d.m_weight;
            if (pick <= 0f) return d;
        }
        return m_prefabs.Count > 0 ? m_prefabs[m_prefabs.Count - 1] : null;
    }
}

/// <summary>A raid: which keys it needs, how long it lasts, what it spawns.</summary>
[Serializable]
public partial class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_devDisabled;
    public bool m_random = true;
    public float m_duration = 60f;
    public bool m_nearBaseOnly = true;
    public bool m_pauseIfNoPlayerInArea = true;
    public float m_eventRange = 96f;
    public Heightmap.Biome m_biome = Heightmap.Biome.All;
    public List<string> m_requiredGlobalKeys = new List<string>();
    public List<string> m_notRequiredGlobalKeys = new List<string>();
    public string m_startMessage = "";
    public string m_endMessage = "";
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    [NonSerialized] public float m_time;
    [NonSerialized] public bool m_active;
    [NonSerialized] public Vector3 m_pos;

    public RandomEvent Clone()
    {
        RandomEvent ev = (RandomEvent)MemberwiseClone();
        ev.m_spawn = new List<SpawnSystem.SpawnData>();
        foreach (SpawnSystem.SpawnData s in m_spawn) ev.m_spawn.Add(s.Clone());
        return ev;
    }
}

/// <summary>Starts raids now and then at a player's base, runs the current one, ends it.</summary>
public partial class RandEventSystem : MonoBehaviour
{
    /// <summary>What one player could get as a raid, where.</summary>
    public partial struct PlayerEventData
    {
        public Vector3 position;
        public List<string> possibleEvents;
        public int baseValue;
    }

    private static RandEventSystem s_instance;
    public static RandEventSystem instance => s_instance;

    /// <summary>Minutes between tries.</summary>
    public float m_eventIntervalMin = 46f;
    /// <summary>Percent chance per try.</summary>
    public float m_eventChance = 20f;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    [NonSerialized] public float m_eventTimer;
    [NonSerialized] public RandomEvent m_randomEvent;
    [NonSerialized] public RandomEvent m_forcedEvent;
    [NonSerialized] public RandomEvent m_activeEvent;

    public void Awake()
    {
        s_instance = this;
        if (m_events.Count == 0) VanillaPrefabs.FillEvents(this);
    }

    public void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public void Update()
    {
        float dt = Time.deltaTime;
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            m_eventTimer += dt;
            if (m_eventTimer > m_eventIntervalMin * 60f)
            {
                m_eventTimer = 0f;
                if (UnityEngine.Random.Range(0f, 100f) <= m_eventChance) StartRandomEvent();
            }
            if (m_randomEvent != null)
            {
                bool near = IsAnyPlayerInEventArea(m_randomEvent);
                if (near || !m_randomEvent.m_pauseIfNoPlayerInArea) m_randomEvent.m_time += dt;
                if (m_randomEvent.m_time > m_randomEvent.m_duration) ResetRandomEvent();
            }
        }
        RandomEvent current = m_forcedEvent ?? m_randomEvent;
        Player local = Player.m_localPlayer;
        bool inArea = current != null && local != null && Utils.DistanceXZ(local.transform.position, current.m_pos) < current.m_eventRange;
        SetActiveEvent(inArea ? current : null);
    }

    private void SetActiveEvent(RandomEvent ev)
    {
        if (ev == m_activeEvent) return;
        if (m_activeEvent != null) m_activeEvent.m_active = false;
        m_activeEvent = ev;
        if (ev != null) ev.m_active = true;
    }

    private bool IsAnyPlayerInEventArea(RandomEvent ev)
    {
        foreach (Player p in Player.GetAllPlayers())
            if (p != null && Utils.DistanceXZ(p.transform.position, ev.m_pos) < ev.m_eventRange) return true;
        return false;
    }

    public void StartRandomEvent()
    {
        var possible = GetPossibleRandomEvents();
        if (possible.Count == 0) return;
        var pick = possible[UnityEngine.Random.Range(0, possible.Count)];
        SetRandomEvent(pick.Key, pick.Value);
    }

    /// <summary>Events whose keys some player has, with a point by such a player (at a base when needed).</summary>
    public List<KeyValuePair<RandomEvent, Vector3>> GetPossibleRandomEvents()
    {
        var result = new List<KeyValuePair<RandomEvent, Vector3>>();
        List<PlayerEventData> players = GetPlayerEventData();
        foreach (RandomEvent ev in m_events)
        {
            if (!ev.m_enabled || ev.m_devDisabled || !ev.m_random) continue;
            if (!HaveGlobalKeys(ev, players)) continue;
            foreach (PlayerEventData p in players)
            {
                if (p.possibleEvents != null && IsPlayerEvents() && !p.possibleEvents.Contains(ev.m_name)) continue;
                if (ev.m_nearBaseOnly && p.baseValue < 3) continue;
                if ((Heightmap.FindBiome(p.position) & ev.m_biome) == 0) continue;
                result.Add(new KeyValuePair<RandomEvent, Vector3>(ev, p.position));
                break;
            }
        }
        return result;
    }

    private static bool IsPlayerEvents() => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerEvents);

    public List<PlayerEventData> GetPlayerEventData()
    {
        var list = new List<PlayerEventData>();
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p == null) continue;
            var data = new PlayerEventData
            {
                position = p.transform.position,
                possibleEvents = new List<string>(),
                baseValue = EffectArea.GetBaseValue(p.transform.position, 20f)
            };
            foreach (RandomEvent ev in m_events)
                if (PlayerIsReadyForEvent(p, ev)) data.possibleEvents.Add(ev.m_name);
            list.Add(data);
        }
        return list;
    }

    /// <summary>With per-player events on, any player who may get it; else the world's keys.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveGlobalKeys(RandomEvent ev, List<PlayerEventData> players)
    {
        if (IsPlayerEvents())
        {
            foreach (PlayerEventData p in players)
                if (p.possibleEvents != null && p.possibleEvents.Contains(ev.m_name)) return true;
            return false;
        }
        return WorldHasKeys(ev);
    }

    private static bool WorldHasKeys(RandomEvent ev)
    {
        ZoneSystem zs = ZoneSystem.instance;
        if (zs == null) return false;
        foreach (string k in ev.m_requiredGlobalKeys) if (!zs.GetGlobalKey(k)) return false;
        foreach (string k in ev.m_notRequiredGlobalKeys) if (zs.GetGlobalKey(k)) return false;
        return true;
    }

    /// <summary>Whether the player's world has the event's keys.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlayerIsReadyForEvent(Player player, RandomEvent ev)
    {
        // The player argument is ignored here, and only the world's keys are checked. The game
        // checks the player's own keys for per-player events.
        return WorldHasKeys(ev);
    }

    public void SetRandomEventByName(string name, Vector3 pos)
    {
        RandomEvent ev = GetEvent(name);
        if (ev != null) SetRandomEvent(ev.Clone(), pos);
    }

    public RandomEvent GetEvent(string name)
    {
        foreach (RandomEvent ev in m_events) if (ev.m_name == name) return ev;
        return null;
    }

    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        // Nothing here sends the event over the network, as the game's server does for its
        // clients. Each machine knows only the events set on it directly.
        if (m_randomEvent != null) ResetRandomEvent();
        m_randomEvent = ev;
        if (ev == null) return;
        ev.m_pos = pos;
        ev.m_time = 0f;
        if (!string.IsNullOrEmpty(ev.m_startMessage) && Player.m_localPlayer != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, Localization.instance.Localize(ev.m_startMessage));
    }

    public void ResetRandomEvent()
    {
        RandomEvent ev = m_randomEvent;
        m_randomEvent = null;
        if (ev == null) return;
        if (m_activeEvent == ev) SetActiveEvent(null);
        if (!string.IsNullOrEmpty(ev.m_endMessage) && Player.m_localPlayer != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, Localization.instance.Localize(ev.m_endMessage));
    }

    /// <summary>The spawners of the event the local player is in, if any.</summary>
    public List<SpawnSystem.SpawnData> GetCurrentSpawners() => m_activeEvent != null ? m_activeEvent.m_spawn : null;
}
