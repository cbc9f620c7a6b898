// Plain stand-in of Valheim's own classes (the ZDO key/value store of a network object), written from the mod's callers.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Id of a network object: the creating session and a running number.</summary>
[Serializable]
public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    private long m_userID;
    private uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public long UserID => m_userID;
    public uint ID => m_id;

    public bool IsNone() => m_userID == 0L && m_id == 0u;

    public static bool operator ==(ZDOID a, ZDOID b) => a.m_userID == b.m_userID && a.m_id == b.m_id;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID o && this == o;
    public override int GetHashCode() => unchecked(m_userID.GetHashCode() ^ (int)(m_id * 2654435761u));
    public override string ToString() => m_userID + ":" + m_id;
}

/// <summary>The saved and synced state of one network object: position, rotation, owner and
/// values keyed by the stable hash of their name.</summary>
public partial class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid = ZDOID.None;
    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public long m_owner;
    public bool m_valid = true;
    public uint m_dataRevision;
    public uint m_ownerRevision;
    public bool m_persistent;
    public bool m_distant;
    public ObjectType m_type;
    /// <summary>Seconds of ZNet time when it was made.</summary>
    public double m_created;

    public readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    public readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    public readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    public readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    public readonly Dictionary<int, ZDOID> m_zdoids = new Dictionary<int, ZDOID>();
    /// <summary>Links to other objects by kind (spawned creature, portal target...).</summary>
    public readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public ZDO() { }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool Persistent
    {
        get => m_persistent;
        set => m_persistent = value;
    }

    public bool Distant
    {
        get => m_distant;
        set => m_distant = value;
    }

    public ObjectType Type
    {
        get => m_type;
        set => m_type = value;
    }

    public bool IsValid() => m_valid;

    public void SetDistant(bool distant)
    {
        m_distant = distant;
        Changed();
    }

    // ---- owner ------------------------------------------------------------------------------

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        m_ownerRevision++;
    }

    public void SetOwnerInternal(long uid) => m_owner = uid;

    // ---- transform and prefab ---------------------------------------------------------------

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos)
    {
        // Only the stored position and the data revision change. The game also moves the object
        // into its new zone's sector list; here GetSector just derives the zone from the position
        // on each call.
        if (m_position == pos) return;
        m_position = pos;
        Changed();
    }

    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);

    public Quaternion GetRotation() => m_rotation;

    public void SetRotation(Quaternion rot)
    {
        if (m_rotation == rot) return;
        m_rotation = rot;
        Changed();
    }

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab)
    {
        if (m_prefab == prefab) return;
        m_prefab = prefab;
        Changed();
    }

    private void Changed() => m_dataRevision++;

    // ---- setters ----------------------------------------------------------------------------

    public void Set(string name, int value, bool okForNotOwner = false) => Set(name.GetStableHashCode(), value, okForNotOwner);
    /// <summary>
    /// okForNotOwner is ignored, and each Set bumps the data revision even when the value is
    /// unchanged. The game skips unchanged values, so revision counts here can run higher than in
    /// the game.
    /// </summary>
    public void Set(int hash, int value, bool okForNotOwner = false) { m_ints[hash] = value; Changed(); }
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) { m_floats[hash] = value; Changed(); }
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) { m_longs[hash] = value; Changed(); }
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) { m_ints[hash] = value ? 1 : 0; Changed(); }
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) { m_strings[hash] = value ?? ""; Changed(); }
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) { m_vec3[hash] = value; Changed(); }
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Quaternion value) { m_quats[hash] = value; Changed(); }
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, byte[] value) { m_byteArrays[hash] = value; Changed(); }
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, ZDOID value) { m_zdoids[hash] = value; Changed(); }

    // ---- getters ----------------------------------------------------------------------------

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out byte[] v) ? v : defaultValue;
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());
    public ZDOID GetZDOID(int hash) => m_zdoids.TryGetValue(hash, out ZDOID v) ? v : ZDOID.None;

    // ---- connections ------------------------------------------------------------------------

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target.IsNone()) m_connections.Remove(type);
        else m_connections[type] = target;
        Changed();
    }

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;

    // ---- removal ----------------------------------------------------------------------------

    /// <summary>Drops all values and marks the object gone (ZDOMan.DestroyZDO).</summary>
    public void Reset()
    {
        // Values and connections are cleared and the object is marked invalid, but its id, owner,
        // prefab and position are kept. The game's Reset also clears those.
        m_valid = false;
        m_ints.Clear();
        m_floats.Clear();
        m_longs.Clear();
        m_strings.Clear();
        m_vec3.Clear();
        m_quats.Clear();
        m_byteArrays.Clear();
        m_zdoids.Clear();
        m_connections.Clear();
    }

    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab + " at " + m_position;
}

/// <summary>Extra per-object data of the newer game (only the connection kinds are used).</summary>
public static partial class ZDOExtraData
{
    public enum ConnectionType : byte
    {
        /// <summary>
        /// Only None and Spawned exist here. The game has further kinds, such as portal links.
        /// </summary>
        None = 0,
        Spawned = 3,
    }
}

/// <summary>Hashes of the ZDO keys the game uses.</summary>
public static partial class ZDOVars
{
    public static readonly int s_accTime = "accTime".GetStableHashCode();
    public static readonly int s_attackers = "attackers".GetStableHashCode();
    public static readonly int s_aliveTime = "alive_time".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_alert = "alert".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorName = "creatorName".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_scale = "scale".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_timeOfDeath = "timeOfDeath".GetStableHashCode();
}
