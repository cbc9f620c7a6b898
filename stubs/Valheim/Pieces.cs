// Plain stand-in of Valheim's own classes: build pieces, their health, piece tables, crafting stations and wards.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A buildable piece: name, category, cost and who built it.</summary>
public partial class Piece : StaticTarget
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        BuildingStonecutter = 3,
        Furniture = 4,
        Food = 6,
        Meads = 7,
        All = 100,
    }

    public enum ComfortGroup
    {
        None,
        Fire,
        Bed,
        Banner,
        Chair,
        Table,
    }

    /// <summary>One ingredient of a piece or recipe.</summary>
    [System.Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel)
        {
            if (qualityLevel <= 1)
            {
                return m_amount;
            }
            return (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    public static List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public bool m_waterPiece;
    public bool m_canBeRemoved = true;
    public EffectList m_placeEffect = new EffectList();
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    public ZNetView m_nview;
    public long m_creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (!s_allPieces.Contains(this))
        {
            s_allPieces.Add(this);
        }
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator);
        }
    }

    public void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview == null)
        {
            m_nview = GetComponent<ZNetView>();
        }
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
        }
    }

    public long GetCreator()
    {
        if (m_nview == null)
        {
            m_nview = GetComponent<ZNetView>();
        }
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator);
        }
        return m_creator;
    }

    public bool CanBeRemoved()
    {
        return m_canBeRemoved;
    }

    /// <summary>Drops the recoverable resources around the piece.</summary>
    public void DropResources(HitData hitData = null)
    {
        if (m_resources == null)
        {
            return;
        }
        foreach (Requirement r in m_resources)
        {
            if (r == null || r.m_resItem == null || !r.m_recover || r.m_amount <= 0)
            {
                continue;
            }
            ItemDrop.ItemData item = r.m_resItem.m_itemData.Clone();
            item.m_dropPrefab = r.m_resItem.gameObject;
            ItemDrop.DropItem(item, r.m_amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
    }
}

/// <summary>The pieces a building tool offers.</summary>
public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

/// <summary>Health of a built piece; destroyed at zero.</summary>
public partial class WearNTear : MonoBehaviour, IDestructible, Hoverable
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood,
        Marble,
        Ashstone,
        Ancient,
    }

    public static List<WearNTear> s_allInstances = new List<WearNTear>();

    public GameObject m_new;
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    public ZNetView m_nview;
    public Piece m_piece;
    public float m_localHealth = -1f;
    public bool m_destroyed;
    public System.Action m_onDestroyed;
    public System.Action m_onDamaged;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (!s_allInstances.Contains(this))
        {
            s_allInstances.Add(this);
        }
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
    }

    public void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    public string GetHoverText()
    {
        return m_piece != null ? m_piece.m_name : "";
    }

    public float GetHealth()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
        }
        return m_localHealth < 0f ? m_health : m_localHealth;
    }

    public void SetHealth(float health)
    {
        m_localHealth = health;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, health);
        }
    }

    public float GetHealthPercentage()
    {
        return m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 1f;
    }

    /// <summary>Deals a hit to the piece (goes to its owner as RPC_Damage).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_destroyed)
        {
            return;
        }
        // This stub applies the hit at once on the calling side. The game instead sends it to the
        // piece's owner over the network.
        RPC_Damage(ZNet.GetUID(), hit);
    }

    /// <summary>The owner's side of a hit: resistances and tool tier, then health down; destroyed at zero.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || m_destroyed || GetHealth() <= 0f)
        {
            return;
        }
        if (hit.m_toolTier < m_minToolTier && hit.m_damage.m_pickaxe + hit.m_damage.m_chop <= 0f && m_minToolTier > 0)
        {
            return;
        }
        hit.ApplyResistance(m_damages, out HitData.DamageModifier mod);
        float damage = hit.GetTotalDamage();
        if (damage <= 0f)
        {
            return;
        }
        m_hitEffect?.Create(hit.m_point, Quaternion.identity);
        float health = GetHealth() - damage;
        SetHealth(health);
        m_onDamaged?.Invoke();
        if (health <= 0f)
        {
            Destroy(hit, false);
        }
    }

    public bool Repair()
    {
        if (GetHealth() >= m_health)
        {
            return false;
        }
        SetHealth(m_health);
        return true;
    }

    /// <summary>The piece falls apart: resources drop (unless blocked) and it leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (m_destroyed)
        {
            return;
        }
        m_destroyed = true;
        m_onDestroyed?.Invoke();
        if (!blockDrop && m_piece != null)
        {
            m_piece.DropResources(hitData);
        }
        m_destroyedEffect?.Create(transform.position, transform.rotation);
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }

    /// <summary>Removal with the hammer: full refund.</summary>
    public bool Remove(bool blockDrop = false)
    {
        if (m_piece != null && !m_piece.CanBeRemoved())
        {
            return false;
        }
        Destroy(null, blockDrop);
        return true;
    }
}

/// <summary>The area circle shown around a ward (looks only).</summary>
public partial class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
}

/// <summary>A ward: inside its radius only the permitted may build, open and use.</summary>
public partial class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public string m_name = "Guard stone";
    public float m_radius = 10f;
    public bool m_enabledByDefault;
    public GameObject m_enabledEffect;
    public CircleProjector m_areaMarker;
    public EffectList m_flashEffect = new EffectList();
    public EffectList m_activateEffect = new EffectList();
    public EffectList m_deactivateEffect = new EffectList();
    public EffectList m_addPermittedEffect = new EffectList();
    public EffectList m_removedPermittedEffect = new EffectList();
    public GameObject m_connectEffect;
    public GameObject m_inRangeEffect;

    public ZNetView m_nview;
    public Piece m_piece;
    public bool m_localEnabled;
    public List<KeyValuePair<long, string>> m_localPermitted = new List<KeyValuePair<long, string>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (m_areaMarker != null)
        {
            m_areaMarker.m_radius = m_radius;
        }
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_localPermitted = new List<KeyValuePair<long, string>>();
        if (!m_allAreas.Contains(this))
        {
            m_allAreas.Add(this);
        }
        if (m_enabledByDefault && m_nview != null && m_nview.IsValid() && !m_nview.GetZDO().GetBool("enabledSet", false))
        {
            SetEnabled(true);
        }
    }

    public void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    /// <summary>Called when the ward is placed: remembers its builder's name.</summary>
    public void Setup(string name)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_creatorName, name ?? "");
        }
        if (m_enabledByDefault)
        {
            SetEnabled(true);
        }
    }

    public string GetCreatorName()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_creatorName, "") : "";
    }

    public bool IsEnabled()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetBool(ZDOVars.s_enabled, false);
        }
        return m_localEnabled;
    }

    public void SetEnabled(bool enabled)
    {
        m_localEnabled = enabled;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled);
            m_nview.GetZDO().Set("enabledSet", true);
        }
        if (m_enabledEffect != null)
        {
            m_enabledEffect.SetActive(enabled);
        }
        (enabled ? m_activateEffect : m_deactivateEffect)?.Create(transform.position, transform.rotation);
    }

    public bool IsInside(Vector3 point, float radius)
    {
        Vector3 a = transform.position;
        float dx = a.x - point.x;
        float dz = a.z - point.z;
        return Mathf.Sqrt(dx * dx + dz * dz) < m_radius + radius;
    }

    public bool IsPermitted(long playerID)
    {
        foreach (KeyValuePair<long, string> kv in GetPermittedPlayers())
        {
            if (kv.Key == playerID)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The creator or a permitted player.</summary>
    public bool HaveAccess(long playerID)
    {
        return (m_piece != null && m_piece.GetCreator() == playerID) || IsPermitted(playerID);
    }

    public bool HaveLocalAccess()
    {
        return Player.m_localPlayer == null || HaveAccess(Player.m_localPlayer.GetPlayerID());
    }

    public List<KeyValuePair<long, string>> GetPermittedPlayers()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return new List<KeyValuePair<long, string>>(m_localPermitted);
        }
        ZDO zdo = m_nview.GetZDO();
        List<KeyValuePair<long, string>> list = new List<KeyValuePair<long, string>>();
        int n = zdo.GetInt("permitted", 0);
        for (int i = 0; i < n; i++)
        {
            list.Add(new KeyValuePair<long, string>(zdo.GetLong("pu_id" + i, 0L), zdo.GetString("pu_name" + i, "")));
        }
        return list;
    }

    public void SetPermittedPlayers(List<KeyValuePair<long, string>> users)
    {
        m_localPermitted = new List<KeyValuePair<long, string>>(users);
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("permitted", users.Count);
        for (int i = 0; i < users.Count; i++)
        {
            zdo.Set("pu_id" + i, users[i].Key);
            zdo.Set("pu_name" + i, users[i].Value ?? "");
        }
    }

    public void AddPermitted(long playerID, string playerName)
    {
        List<KeyValuePair<long, string>> list = GetPermittedPlayers();
        if (list.Exists(kv => kv.Key == playerID))
        {
            return;
        }
        list.Add(new KeyValuePair<long, string>(playerID, playerName));
        SetPermittedPlayers(list);
        m_addPermittedEffect?.Create(transform.position, transform.rotation);
    }

    public void RemovePermitted(long playerID)
    {
        List<KeyValuePair<long, string>> list = GetPermittedPlayers();
        if (list.RemoveAll(kv => kv.Key == playerID) > 0)
        {
            SetPermittedPlayers(list);
            m_removedPermittedEffect?.Create(transform.position, transform.rotation);
        }
    }

    public void FlashShield(bool flashConnected)
    {
        m_flashEffect?.Create(transform.position, Quaternion.identity);
    }

    public string GetHoverText()
    {
        string s = m_name + " ( " + (IsEnabled() ? "$piece_guardstone_active" : "$piece_guardstone_inactive") + " )";
        s += "\n$piece_guardstone_owner: " + GetCreatorName();
        return s;
    }

    /// <summary>The creator switches the ward on/off; others ask to be permitted (or leave).</summary>
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        Player p = human as Player;
        if (hold || p == null)
        {
            return false;
        }
        long id = p.GetPlayerID();
        if (m_piece != null && m_piece.GetCreator() == id)
        {
            SetEnabled(!IsEnabled());
            return true;
        }
        if (IsEnabled())
        {
            FlashShield(false);
            return false;
        }
        if (IsPermitted(id))
        {
            RemovePermitted(id);
        }
        else
        {
            AddPermitted(id, p.GetPlayerName());
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    /// <summary>False when point is inside an active ward the local player has no access to.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        bool ok = true;
        foreach (PrivateArea area in new List<PrivateArea>(m_allAreas))
        {
            if (area == null || !area.IsEnabled() || !area.IsInside(point, radius))
            {
                continue;
            }
            if (!area.HaveLocalAccess())
            {
                if (flash)
                {
                    area.FlashShield(false);
                }
                ok = false;
            }
        }
        return ok;
    }
}

/// <summary>A workbench, forge or other crafting station; its level grows with extensions.</summary>
public partial class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_allStations.Contains(this))
        {
            m_allStations.Add(this);
        }
    }

    public void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    /// <summary>1 plus the number of different extensions in reach.</summary>
    public int GetLevel(bool checkExtensions = true)
    {
        HashSet<string> kinds = new HashSet<string>();
        foreach (StationExtension e in StationExtension.m_allExtensions)
        {
            if (e != null && e.m_craftingStation != null && e.m_craftingStation.m_name == m_name
                && Vector3.Distance(e.transform.position, transform.position) <= e.m_maxStationDistance)
            {
                kinds.Add(Utils.GetPrefabName(e.gameObject));
            }
        }
        return 1 + kinds.Count;
    }

    public string GetHoverText()
    {
        return m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";
    }

    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player))
        {
            return false;
        }
        if (InventoryGui.instance != null)
        {
            InventoryGui.instance.Show(null, 3);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}

/// <summary>An add-on that raises a nearby crafting station's level.</summary>
public partial class StationExtension : MonoBehaviour, Hoverable
{
    public static List<StationExtension> m_allExtensions = new List<StationExtension>();

    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public bool m_stack;

    public void Awake()
    {
        if (!m_allExtensions.Contains(this))
        {
            m_allExtensions.Add(this);
        }
    }

    public void OnDestroy()
    {
        m_allExtensions.Remove(this);
    }

    public string GetHoverName()
    {
        Piece piece = GetComponent<Piece>();
        return piece != null ? piece.m_name : name;
    }

    public string GetHoverText()
    {
        return GetHoverName();
    }
}
