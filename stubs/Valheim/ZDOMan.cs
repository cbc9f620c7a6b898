// Plain stand-in of Valheim's own classes (ZDOMan: every network object's record), written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Holds all ZDOs of the world, by id and by zone.</summary>
public partial class ZDOMan
{
    private static ZDOMan s_instance;
    private static long s_sessionID;

    public static ZDOMan instance => s_instance;

    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public readonly Dictionary<Vector2i, List<ZDO>> m_objectsBySector = new Dictionary<Vector2i, List<ZDO>>();
    public uint m_nextUid = 1u;
    public float m_releaseZDOTimer;
    public float m_releaseInterval = 2f;
    /// <summary>Ids destroyed this session, so a late lookup finds nothing.</summary>
    public readonly HashSet<ZDOID> m_deadZDOs = new HashSet<ZDOID>();

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        s_instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public void ShutDown()
    {
        if (s_instance == this) s_instance = null;
        m_objectsByID.Clear();
        m_objectsBySector.Clear();
    }

    // ---- create, find, destroy --------------------------------------------------------------

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(s_sessionID, m_nextUid++);
        ZDO zdo = CreateNewZDO(id, position, prefabHash);
        zdo.SetOwnerInternal(s_sessionID);
        return zdo;
    }

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash = 0)
    {
        var zdo = new ZDO(uid, position)
        {
            m_prefab = prefabHash,
            m_created = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0
        };
        m_objectsByID[uid] = zdo;
        AddToSector(zdo, zdo.GetSector());
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    /// <summary>Removes the record and, if it is loaded, its object.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid()) return;
        m_objectsByID.Remove(zdo.m_uid);
        RemoveFromSector(zdo, zdo.GetSector());
        m_deadZDOs.Add(zdo.m_uid);
        ZNetScene.instance?.OnZDODestroyed(zdo);
        zdo.Reset();
    }

    /// <summary>Every ZDO of the prefab, collected in steps; true when the search is done.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        if (index >= 1) return true;
        foreach (ZDO z in m_objectsByID.Values)
            if (z.GetPrefab() == hash) zdos.Add(z);
        index = 1;
        return true;
    }

    /// <summary>The ZDOs in the zones within `area` of the sector; the distant ones one ring further out.</summary>
    public void FindSectorObjects(Vector2i sector, int area, int distantArea, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int outer = area + distantArea;
        foreach (var kv in m_objectsBySector)
        {
            int d = Math.Max(Math.Abs(kv.Key.x - sector.x), Math.Abs(kv.Key.y - sector.y));
            if (d > outer) continue;
            foreach (ZDO z in kv.Value)
            {
                if (d <= area) sectorObjects.Add(z);
                else if (z.Distant) (distantSectorObjects ?? sectorObjects).Add(z);
            }
        }
    }

    // ---- sectors ----------------------------------------------------------------------------

    private void AddToSector(ZDO zdo, Vector2i sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) m_objectsBySector[sector] = list = new List<ZDO>();
        list.Add(zdo);
        zdo.m_sector = sector;
    }

    private void RemoveFromSector(ZDO zdo, Vector2i sector)
    {
        if (m_objectsBySector.TryGetValue(zdo.m_sector, out List<ZDO> list)) list.Remove(zdo);
    }

    /// <summary>Keeps the by-zone index in step with moved objects.</summary>
    public void UpdateSectors()
    {
        foreach (ZDO z in m_objectsByID.Values)
        {
            Vector2i s = z.GetSector();
            if (s == z.m_sector) continue;
            RemoveFromSector(z, z.m_sector);
            AddToSector(z, s);
        }
    }

    // ---- ownership --------------------------------------------------------------------------

    public void Update(float dt)
    {
        m_releaseZDOTimer += dt;
        if (m_releaseZDOTimer < m_releaseInterval) return;
        m_releaseZDOTimer = 0f;
        UpdateSectors();
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(), s_sessionID);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers()) ReleaseNearbyZDOS(peer.m_refPos, peer.m_uid);
    }

    /// <summary>Around a player's position: takes objects nobody (online) owns, gives up owned ones
    /// that are now out of that player's area.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        Vector2i zone = ZoneSystem.GetZone(refPosition);
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        int distant = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeDistantArea : 1;
        var near = new List<ZDO>();
        var far = new List<ZDO>();
        FindSectorObjects(zone, area, distant, near, far);
        var inRange = new HashSet<ZDO>(near);
        inRange.UnionWith(far);
        foreach (ZDO z in inRange)
        {
            if (!z.Persistent && !z.HasOwner()) continue;
            if (!z.HasOwner() || !IsOnline(z.GetOwner())) z.SetOwner(uid);
        }
        foreach (ZDO z in new List<ZDO>(m_objectsByID.Values))
        {
            if (z.GetOwner() != uid || inRange.Contains(z) || !z.Persistent) continue;
            if (ZNetScene.instance != null && ZNetScene.instance.HaveInstance(z)) continue;   // loaded objects stay loaded here
            z.SetOwner(0L);
        }
    }

    private static bool IsOnline(long uid)
    {
        if (uid == s_sessionID) return true;
        return ZNet.instance != null && ZNet.instance.GetPeer(uid) != null;
    }
}

public partial class ZDO
{
    /// <summary>Zone the record is indexed under (ZDOMan).</summary>
    public Vector2i m_sector;
}
