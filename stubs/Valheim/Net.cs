// Plain stand-in of Valheim's own classes (ZNet, peers, routed RPCs delivered locally), written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>The network session. Single player: this machine is the server and there are no peers.</summary>
public partial class ZNet : MonoBehaviour
{
    /// <summary>Platform id and name of a connected player.</summary>
    [Serializable]
    public partial struct CrossNetworkUserInfo
    {
        public Splatform.PlatformUserID m_id;
        public string m_displayName;
    }

    public partial struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public CrossNetworkUserInfo m_userInfo;
        public string m_serverAssignedDisplayName;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    /// <summary>How many zones around a player are simulated (the world setting in newer games).</summary>
    public partial struct SimulationDistance
    {
        public int LoadedArea;
        public int DistantArea;
        public int TotalSimulationDistance => LoadedArea + DistantArea;
    }

    private static ZNet m_instance;
    public static ZNet instance => m_instance;

    public static World m_world;
    public static World World => m_world;

    /// <summary>Stand-in: the local user's platform id (the game gets it from the platform).</summary>
    public static Splatform.PlatformUserID LocalPlatformUserID = new Splatform.PlatformUserID("Steam", "76561190000000001");

    /// <summary>Session id used when ZNet starts (stand-in: fixed so runs repeat).</summary>
    public static long s_startSessionID = 1075418829L;

    public double m_netTime = 1560.0;
    public bool m_isServer = true;
    public bool m_isDedicated;
    public bool m_publicReferencePosition = true;
    public Vector3 m_referencePosition = Vector3.zero;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    public SyncedList m_adminList = new SyncedList();
    public SyncedList m_bannedList = new SyncedList();
    public ZDOMan m_zdoMan;
    public ZRoutedRpc m_routedRpc;
    public int m_loadedArea = 2;
    public int m_distantArea = 1;

    public void Awake()
    {
        m_instance = this;
        if (m_world == null) m_world = World.GetDevWorld();
        m_zdoMan = new ZDOMan(s_startSessionID);
        m_routedRpc = new ZRoutedRpc(m_isServer);
        if (m_adminList.Count() == 0) m_adminList.Add(LocalPlatformUserID.ToString());
    }

    public void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
        m_zdoMan?.ShutDown();
        m_routedRpc?.ShutDown();
    }

    public void Update()
    {
        m_netTime += Time.deltaTime;
        Player local = Player.m_localPlayer;
        if (local != null) m_referencePosition = local.transform.position;
        m_zdoMan?.Update(Time.deltaTime);
    }

    // ---- session ----------------------------------------------------------------------------

    public static long GetUID() => ZDOMan.GetSessionID();
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public long GetWorldUID() => m_world != null ? m_world.m_uid : 0L;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;

    public SimulationDistance GetSyncedSimulationDistance() => new SimulationDistance { LoadedArea = m_loadedArea, DistantArea = m_distantArea };

    // ---- reference position -----------------------------------------------------------------

    public Vector3 GetReferencePosition()
    {
        Player local = Player.m_localPlayer;
        return local != null ? local.transform.position : m_referencePosition;
    }

    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;
    public bool IsReferencePositionPublic() => m_publicReferencePosition;
    public void SetPublicReferencePosition(bool pub) => m_publicReferencePosition = pub;

    // ---- peers and players ------------------------------------------------------------------

    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer p in m_peers) if (p.m_uid == uid) return p;
        return null;
    }

    /// <summary>Everyone in the world: the peers and, on a listen server, the local player.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        m_players.Clear();
        Player local = Player.m_localPlayer;
        if (local != null && !m_isDedicated)
        {
            m_players.Add(new PlayerInfo
            {
                m_name = local.GetPlayerName(),
                m_host = "",
                m_characterID = local.GetZDOID(),
                m_userInfo = new CrossNetworkUserInfo { m_id = LocalPlatformUserID, m_displayName = local.GetPlayerName() },
                m_serverAssignedDisplayName = local.GetPlayerName(),
                m_publicPosition = m_publicReferencePosition,
                m_position = local.transform.position
            });
        }
        foreach (ZNetPeer p in m_peers)
        {
            m_players.Add(new PlayerInfo
            {
                m_name = p.m_playerName,
                m_host = p.m_socket != null ? p.m_socket.GetHostName() : "",
                m_characterID = p.m_characterID,
                m_userInfo = new CrossNetworkUserInfo { m_id = new Splatform.PlatformUserID(p.m_socket != null ? p.m_socket.GetHostName() : ""), m_displayName = p.m_playerName },
                m_serverAssignedDisplayName = p.m_playerName,
                m_publicPosition = p.m_publicRefPos,
                m_position = p.m_refPos
            });
        }
        return m_players;
    }

    public static bool TryGetPlayerByPlatformUserID(Splatform.PlatformUserID platformUserID, out PlayerInfo playerInfo)
    {
        if (m_instance != null)
        {
            foreach (PlayerInfo p in m_instance.GetPlayerList())
            {
                if (p.m_userInfo.m_id == platformUserID)
                {
                    playerInfo = p;
                    return true;
                }
            }
        }
        playerInfo = default;
        return false;
    }

    public bool ListContainsId(SyncedList list, string id) => list != null && id != null && list.Contains(id);

    /// <summary>
    /// This stub only takes the matching peer out of m_peers. The game also disconnects that peer.
    /// </summary>
    public void Kick(string user)
    {
        ZNetPeer p = FindPeer(user);
        if (p != null) m_peers.Remove(p);
    }

    public void Ban(string user)
    {
        ZNetPeer p = FindPeer(user);
        m_bannedList.Add(p != null && p.m_socket != null ? p.m_socket.GetHostName() : user);
        // As with Kick, the peer is only taken out of the list here, with no disconnect.
        if (p != null) m_peers.Remove(p);
    }

    public void Unban(string user) => m_bannedList.Remove(user);

    private ZNetPeer FindPeer(string user)
    {
        foreach (ZNetPeer p in m_peers)
            if (p.m_playerName == user || (p.m_socket != null && p.m_socket.GetHostName() == user) || p.m_uid.ToString() == user) return p;
        return null;
    }
}

/// <summary>A connected remote player.</summary>
public partial class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos;
    public bool m_publicRefPos;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }
}

/// <summary>A connection's socket.</summary>
public partial interface ISocket
{
    string GetHostName();
}

/// <summary>The RPC channel of one connection.</summary>
public partial class ZRpc
{
    public ISocket m_socket;

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket() => m_socket;
}

/// <summary>A registered RPC handler; the arguments are converted to the handler's types.</summary>
public abstract partial class RoutedMethodBase
{
    public abstract void Invoke(long sender, object[] args);

    protected static T Arg<T>(object[] args, int i)
    {
        object v = args != null && i < args.Length ? args[i] : null;
        return (T)ConvertArg(v, typeof(T));
    }

    /// <summary>What the receiving end would read back: numbers converted, packages rewound copies.</summary>
    public static object ConvertArg(object v, Type t)
    {
        if (v == null) return t.IsValueType ? Activator.CreateInstance(t) : (t == typeof(string) ? "" : null);
        if (v is ZPackage pkg) return new ZPackage(pkg.GetArray());
        if (t.IsInstanceOfType(v))
        {
            if (v is byte[] bytes) return bytes.Clone();
            return v;
        }
        if (t.IsEnum) return Enum.ToObject(t, Convert.ToInt64(v));
        if (v is Enum) v = Convert.ToInt64(v);
        return Convert.ChangeType(v, t, System.Globalization.CultureInfo.InvariantCulture);
    }
}

public partial class RoutedMethod : RoutedMethodBase
{
    private readonly Action<long> m_action;
    public RoutedMethod(Action<long> action) { m_action = action; }
    public override void Invoke(long sender, object[] args) => m_action(sender);
}

public partial class RoutedMethod<T> : RoutedMethodBase
{
    private readonly Action<long, T> m_action;
    public RoutedMethod(Action<long, T> action) { m_action = action; }
    public override void Invoke(long sender, object[] args) => m_action(sender, Arg<T>(args, 0));
}

public partial class RoutedMethod<T, U> : RoutedMethodBase
{
    private readonly Action<long, T, U> m_action;
    public RoutedMethod(Action<long, T, U> action) { m_action = action; }
    public override void Invoke(long sender, object[] args) => m_action(sender, Arg<T>(args, 0), Arg<U>(args, 1));
}

public partial class RoutedMethod<T, U, V> : RoutedMethodBase
{
    private readonly Action<long, T, U, V> m_action;
    public RoutedMethod(Action<long, T, U, V> action) { m_action = action; }
    public override void Invoke(long sender, object[] args) => m_action(sender, Arg<T>(args, 0), Arg<U>(args, 1), Arg<V>(args, 2));
}

/// <summary>Calls by name to a peer, to everybody, or to one network object. With no peers, every
/// call that reaches this machine runs at once.</summary>
public partial class ZRoutedRpc
{
    public static long Everybody = 0L;

    private static ZRoutedRpc s_instance;
    public static ZRoutedRpc instance => s_instance;

    public bool m_server;
    public long m_id;
    public readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        m_id = ZDOMan.GetSessionID();
        s_instance = this;
    }

    public void ShutDown()
    {
        if (s_instance == this) s_instance = null;
    }

    public long GetServerPeerID() => m_server ? m_id : 0L;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U>(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V>(f);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>Delivers the call here when it is meant for this machine or everybody; a ZDOID target
    /// goes to that object's ZNetView (when it is loaded).</summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != m_id) return;   // no such peer here
        HandleRoutedRPC(m_id, targetZDO, methodName, parameters ?? Array.Empty<object>());
    }

    public void HandleRoutedRPC(long sender, ZDOID targetZDO, string methodName, object[] parameters)
    {
        int hash = methodName.GetStableHashCode();
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(hash, out RoutedMethodBase m)) m.Invoke(sender, parameters);
            return;
        }
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(targetZDO) : null;
        ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view != null) view.HandleRoutedRPC(sender, hash, parameters);
    }
}
