// Plain stand-in of Valheim's own classes (Game: world start and the local player's spawn), written from the mod's callers.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The running game: starts the world and spawns the local player.</summary>
public partial class Game : MonoBehaviour
{
    private static Game s_instance;
    public static Game instance => s_instance;

    public static int m_worldLevel;
    public static float m_foodRate = 1f;

    public GameObject m_playerPrefab;
    public string m_playerName = "Tester";
    public long m_playerID = 40000000001L;
    [NonSerialized] public bool m_started;
    [NonSerialized] public Player m_spawnedPlayer;

    public void Awake()
    {
        s_instance = this;
    }

    public void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    /// <summary>The world begins: the game's own routed calls are registered.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        m_started = true;
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (rpc == null) return;
        rpc.Register<Vector3, Quaternion, bool>("RPC_TeleportPlayer", RPC_TeleportPlayer);
        if (!rpc.m_functions.ContainsKey("ShowMessage".GetStableHashCode()))
            rpc.Register<int, string>("ShowMessage", (sender, type, text) => MessageHud.instance?.ShowMessage((MessageHud.MessageType)type, text));
    }

    private void RPC_TeleportPlayer(long sender, Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        Player.m_localPlayer?.TeleportTo(pos, rot, distantTeleport);
    }

    /// <summary>Where a new player appears: at the start temple, else the world's centre, on the ground.</summary>
    public Vector3 FindSpawnPoint()
    {
        Vector3 at = Vector3.zero;
        if (ZoneSystem.instance != null)
        {
            ZoneSystem.instance.GenerateLocationsIfNeeded();
            if (ZoneSystem.instance.FindClosestLocation("StartTemple", Vector3.zero, out ZoneSystem.LocationInstance li)) at = li.m_position;
            if (ZoneSystem.instance.GetGroundHeight(at, out float h)) at.y = h;
        }
        return at + Vector3.up * 0.5f;
    }

    /// <summary>Builds the zones round the point, instantiates the Player prefab there and makes it the local player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject prefab = m_playerPrefab != null ? m_playerPrefab : (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null);
        if (prefab == null) throw new InvalidOperationException("Game.SpawnPlayer: no Player prefab");
        ZoneSystem.instance?.LoadArea(spawnPoint);
        ZNet.instance?.SetReferencePosition(spawnPoint);
        GameObject go = UnityEngine.Object.Instantiate(prefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        player.SetPlayerID(m_playerID, m_playerName);
        m_spawnedPlayer = player;
        player.OnSpawned(false);
        return player;
    }
}
