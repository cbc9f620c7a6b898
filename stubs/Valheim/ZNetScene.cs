// Plain stand-in of Valheim's own classes (ZNetScene: the prefab registry and the loaded network objects), written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Prefabs by name and hash, and the live object of each loaded ZDO. Each frame it keeps
/// the objects' ZDOs in step with their transforms and builds the objects of ZDOs that come into
/// the active area, and unloads the objects whose ZDO left it (the ZDO stays).</summary>
public partial class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;
    public static ZNetScene instance => s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempNear = new List<ZDO>();
    private readonly List<ZDO> m_tempGone = new List<ZDO>();
    private bool m_loading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        s_instance = this;
        if (m_prefabs.Count == 0 && m_nonNetViewPrefabs.Count == 0) VanillaPrefabs.FillScene(this);
        foreach (GameObject p in m_prefabs) AddNamed(p);
        foreach (GameObject p in m_nonNetViewPrefabs) AddNamed(p);
    }

    public void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    private void AddNamed(GameObject prefab)
    {
        if (prefab == null) return;
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    // ---- prefabs ----------------------------------------------------------------------------

    public GameObject GetPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        return GetPrefab(name.GetStableHashCode());
    }

    /// <summary>By hash; prefabs added straight to the lists are found too.</summary>
    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject go) && go != null) return go;
        foreach (GameObject p in m_prefabs)
            if (p != null && p.name.GetStableHashCode() == hash) { m_namedPrefabs[hash] = p; return p; }
        foreach (GameObject p in m_nonNetViewPrefabs)
            if (p != null && p.name.GetStableHashCode() == hash) { m_namedPrefabs[hash] = p; return p; }
        return null;
    }

    // ---- instances --------------------------------------------------------------------------

    public void AddInstance(ZDO zdo, ZNetView nview)
    {
        if (zdo != null && nview != null) m_instances[zdo] = nview;
    }

    public bool HaveInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null;

    public ZNetView FindInstance(ZDO zdo)
    {
        if (zdo == null) return null;
        return m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView v = FindInstance(zdo);
        return v != null ? v.gameObject : null;
    }

    /// <summary>A ZNetView went away: forget it; one removed by a plain Destroy takes its ZDO along.</summary>
    public void OnViewDestroyed(ZNetView view)
    {
        ZDO zdo = view.m_zdo;
        if (zdo == null) return;
        if (m_instances.TryGetValue(zdo, out ZNetView v) && (v == view || v == null)) m_instances.Remove(zdo);
        view.m_zdo = null;
        if (zdo.IsValid() && zdo.IsOwner() && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
    }

    /// <summary>The ZDO was destroyed: its object goes too.</summary>
    public void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView v)) return;
        m_instances.Remove(zdo);
        if (v != null)
        {
            v.m_zdo = null;
            UnityEngine.Object.Destroy(v.gameObject);
        }
    }

    /// <summary>Removes a network object from the world: its ZDO and its GameObject.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.m_zdo != null)
        {
            ZDO zdo = nview.m_zdo;
            m_instances.Remove(zdo);
            nview.m_zdo = null;
            if (zdo.IsValid() && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    // ---- area -------------------------------------------------------------------------------

    public static bool InActiveArea(Vector2i zone, Vector3 refPoint)
    {
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        return InActiveArea(zone, ZoneSystem.GetZone(refPoint), area);
    }

    public static bool InActiveArea(Vector2i zone, Vector2i refCenterZone, int area)
    {
        return Math.Abs(zone.x - refCenterZone.x) <= area && Math.Abs(zone.y - refCenterZone.y) <= area;
    }

    public bool OutsideActiveArea(Vector3 point)
    {
        Vector3 reference = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
        return !InActiveArea(ZoneSystem.GetZone(point), reference);
    }

    // ---- frame ------------------------------------------------------------------------------

    public void Update()
    {
        SyncTransforms();
        CreateObjects();
        RemoveObjects();
    }

    /// <summary>Unloads the objects whose ZDO is out of the active area: the object goes, its ZDO stays.</summary>
    public void RemoveObjects()
    {
        if (ZNet.instance == null) return;
        Vector2i center = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        int distant = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeDistantArea : 1;
        m_tempGone.Clear();
        foreach (var kv in m_instances)
            if (kv.Value != null && !InActiveArea(kv.Key.GetSector(), center, kv.Key.Distant ? area + distant : area)) m_tempGone.Add(kv.Key);
        foreach (ZDO zdo in m_tempGone)
        {
            ZNetView v = m_instances[zdo];
            m_instances.Remove(zdo);
            v.ResetZDO();
            UnityEngine.Object.Destroy(v.gameObject);
        }
    }

    /// <summary>Owned objects write their transform into their ZDO (the game's ZSyncTransform).</summary>
    public void SyncTransforms()
    {
        List<ZDO> gone = null;
        foreach (var kv in m_instances)
        {
            ZNetView v = kv.Value;
            if (v == null) { (gone ??= new List<ZDO>()).Add(kv.Key); continue; }
            if (!kv.Key.IsValid() || !kv.Key.IsOwner()) continue;
            kv.Key.SetPosition(v.transform.position);
            kv.Key.SetRotation(v.transform.rotation);
        }
        if (gone != null) foreach (ZDO z in gone) m_instances.Remove(z);
    }

    /// <summary>Builds the objects of ZDOs near the reference position that have none.</summary>
    public void CreateObjects()
    {
        if (m_loading || ZDOMan.instance == null || ZNet.instance == null) return;
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        int distant = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeDistantArea : 1;
        m_tempNear.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()), area, distant, m_tempNear);
        foreach (ZDO zdo in m_tempNear)
        {
            if (!zdo.IsValid() || HaveInstance(zdo)) continue;
            CreateObject(zdo);
        }
    }

    /// <summary>Instantiates the ZDO's prefab bound to that ZDO.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        m_loading = true;
        try
        {
            ZNetView.m_useInitZDO = true;
            ZNetView.m_initZDO = zdo;
            GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            if (!HaveInstance(zdo))
            {
                ZNetView v = go.GetComponent<ZNetView>();
                if (v != null && v.m_zdo == null)
                {
                    v.m_zdo = zdo;
                    AddInstance(zdo, v);
                }
            }
            return go;
        }
        finally
        {
            ZNetView.m_useInitZDO = false;
            ZNetView.m_initZDO = null;
            m_loading = false;
        }
    }
}
