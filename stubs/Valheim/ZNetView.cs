// Plain stand-in of Valheim's own classes (ZNetView: binds a GameObject to its ZDO and its RPCs), written from the mod's callers.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The network identity of an object: its ZDO and the RPCs registered on it.</summary>
public partial class ZNetView : MonoBehaviour
{
    public static long Everybody = 0L;
    /// <summary>While true, new ZNetViews make no ZDO and remove themselves (plain visual copies).</summary>
    public static bool m_forceDisableInit;
    /// <summary>Set by ZNetScene while it builds an object for an existing ZDO.</summary>
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    public ZDO m_zdo;
    public Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    public void Awake()
    {
        m_zdo = null;                                    // never the ZDO of the object this was copied from
        m_functions = new Dictionary<int, RoutedMethodBase>();
        if (!gameObject.activeInHierarchy) return;   // a prefab template: no network identity
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            UnityEngine.Object.Destroy(this);
            return;
        }
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            m_useInitZDO = false;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
            if (m_syncInitialScale) transform.localScale = m_zdo.GetVec3(ZDOVars.s_scale, transform.localScale);
        }
        else
        {
            int hash = GetPrefabName().GetStableHashCode();
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, hash);
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetPrefab(hash);
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scale, transform.localScale);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public void OnDestroy()
    {
        ZNetScene.instance?.OnViewDestroyed(this);
    }

    /// <summary>Stand-in: lets callers that take ZNetScene.FindInstance(zdo) as a GameObject compile too.</summary>
    public static implicit operator GameObject(ZNetView view) => view != null ? view.gameObject : null;

    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public void ResetZDO() => m_zdo = null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        if (IsValid() && m_zdo.IsOwner()) m_zdo.Set(ZDOVars.s_scale, scale);
    }

    /// <summary>Removes the object from the world (ZNetScene.Destroy).</summary>
    public void Destroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    // ---- RPCs -------------------------------------------------------------------------------

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U>(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V>(f);

    /// <summary>To the object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    /// <summary>To a peer (or everybody), on this object.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
            return;
        }
        if (targetID == Everybody || targetID == ZDOMan.GetSessionID())
            HandleRoutedRPC(ZDOMan.GetSessionID(), method.GetStableHashCode(), parameters ?? Array.Empty<object>());
    }

    public void HandleRoutedRPC(long sender, int methodHash, object[] parameters)
    {
        if (m_functions.TryGetValue(methodHash, out RoutedMethodBase m)) m.Invoke(sender, parameters);
    }
}
