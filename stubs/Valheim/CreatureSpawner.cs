// Plain stand-in of Valheim's own classes (CreatureSpawner: a spawn point for one creature), written from the mod's callers.
using System;
using UnityEngine;

/// <summary>Spawns its creature when a player comes near and links to it; after the creature dies it
/// spawns again after the respawn time (never again when that time is 0).</summary>
public partial class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public int m_maxLevel = 1;
    public int m_minLevel = 1;
    public float m_levelupChance = 10f;
    /// <summary>Minutes (the game's own spelling).</summary>
    public float m_respawnTimeMinuts = 20f;
    public float m_triggerDistance = 60f;
    public bool m_spawnAtNight = true;
    public bool m_spawnAtDay = true;
    public int m_spawnInterval = 5;
    public string m_requiredGlobalKey = "";
    public string m_blockingGlobalKey = "";
    public EffectList m_spawnEffects = new EffectList();
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public float m_timer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < Mathf.Max(0.5f, m_spawnInterval)) return;
        m_timer = 0f;
        UpdateSpawner();
    }

    public bool UpdateSpawner()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_creaturePrefab == null) return false;
        ZDO zdo = m_nview.GetZDO();
        ZDOID spawned = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
        if (!spawned.IsNone())
        {
            if (ZDOMan.instance != null && ZDOMan.instance.GetZDO(spawned) != null) return false;   // still alive
            if (m_respawnTimeMinuts <= 0f) return false;                                             // once only
            long dead = zdo.GetLong(ZDOVars.s_aliveTime, 0L);
            if (dead == 0L)
            {
                zdo.Set(ZDOVars.s_aliveTime, ZNet.instance.GetTime().Ticks);
                return false;
            }
            if ((ZNet.instance.GetTime().Ticks - dead) / (double)TimeSpan.TicksPerMinute < m_respawnTimeMinuts) return false;
        }
        if (!m_spawnAtDay && EnvMan.IsDay()) return false;
        if (!m_spawnAtNight && EnvMan.IsNight()) return false;
        ZoneSystem zs = ZoneSystem.instance;
        if (zs != null && !string.IsNullOrEmpty(m_requiredGlobalKey) && !zs.GetGlobalKey(m_requiredGlobalKey)) return false;
        if (zs != null && !string.IsNullOrEmpty(m_blockingGlobalKey) && zs.GetGlobalKey(m_blockingGlobalKey)) return false;
        bool near = false;
        foreach (Player p in Player.GetAllPlayers())
            if (p != null && Vector3.Distance(p.transform.position, transform.position) < m_triggerDistance) near = true;
        if (!near) return false;
        Spawn();
        return true;
    }

    public ZNetView Spawn()
    {
        GameObject go = UnityEngine.Object.Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        ZNetView nv = go.GetComponent<ZNetView>();
        Character c = go.GetComponent<Character>();
        if (c != null)
        {
            int level = m_minLevel;
            while (level < m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= m_levelupChance) level++;
            if (level > 1) c.SetLevel(level);
        }
        if (nv != null && nv.IsValid())
        {
            m_nview.GetZDO().SetConnection(ZDOExtraData.ConnectionType.Spawned, nv.GetZDO().m_uid);
            m_nview.GetZDO().Set(ZDOVars.s_aliveTime, 0L);
        }
        m_spawnEffects.Create(transform.position, Quaternion.identity);
        return nv;
    }
}
