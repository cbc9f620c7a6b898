// Plain stand-in of Valheim's own classes: the worn gear shown on a character (item hashes, attached item objects).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>What a character shows in its hands and on its body; the wanted items live on the ZDO.</summary>
public partial class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public ZNetView m_nViewOverride;
    public Player m_playerComponent;
    public bool m_isPlayer;
    public bool m_isArmorStand;
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;

    public ZNetView m_nview;

    public string m_leftItem = "";
    public string m_rightItem = "";
    public string m_chestItem = "";
    public string m_legItem = "";
    public string m_helmetItem = "";
    public string m_shoulderItem = "";
    public string m_utilityItem = "";
    public string m_trinketItem = "";
    public int m_leftItemVariant;
    public int m_shoulderItemVariant;

    public int m_currentLeftItemHash;
    public int m_currentRightItemHash;
    public int m_currentLeftBackItemHash;
    public int m_currentRightBackItemHash;
    public int m_currentChestItemHash;
    public int m_currentLegItemHash;
    public int m_currentHelmetItemHash;
    public int m_currentShoulderItemHash;
    public int m_currentUtilityItemHash;
    public int m_currentTrinketItemHash;
    public int m_currentLeftItemVariant;
    public int m_currentShoulderItemVariant;

    public GameObject m_leftItemInstance;
    public GameObject m_rightItemInstance;
    public GameObject m_helmetItemInstance;
    public GameObject m_chestItemInstance;
    public GameObject m_legItemInstance;
    public GameObject m_shoulderItemInstance;
    public GameObject m_utilityItemInstance;
    public GameObject m_trinketItemInstance;
    /// <summary>What the game keeps as lists: the body gear can be several attached objects.</summary>
    public List<GameObject> m_chestItemInstances = new List<GameObject>();
    public List<GameObject> m_legItemInstances = new List<GameObject>();
    public List<GameObject> m_shoulderItemInstances = new List<GameObject>();

    public void Awake()
    {
        m_nview = m_nViewOverride != null ? m_nViewOverride : GetComponent<ZNetView>();
        m_playerComponent = GetComponent<Player>();
        m_isPlayer = m_playerComponent != null;
    }

    public ZDO Zdo()
    {
        ZNetView nview = m_nViewOverride != null ? m_nViewOverride : m_nview;
        return nview != null && nview.IsValid() ? nview.GetZDO() : null;
    }

    public static int Hash(string name)
    {
        return string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
    }

    private void SetHash(string key, int hash, ref int local)
    {
        local = hash;
        Zdo()?.Set(key, hash);
    }

    private int GetHash(string key, int local)
    {
        ZDO zdo = Zdo();
        return zdo != null ? zdo.GetInt(key, local) : local;
    }

    public void SetRightItem(string name)
    {
        m_rightItem = name ?? "";
        SetRightItem(Hash(name));
    }

    public void SetRightItem(int hash, int variant = 0)
    {
        SetHash("RightItem", hash, ref m_rightHash);
    }

    public void SetLeftItem(string name, int variant)
    {
        m_leftItem = name ?? "";
        SetLeftItem(Hash(name), variant);
    }

    public void SetLeftItem(int hash, int variant = 0, int count = 0)
    {
        m_leftItemVariant = variant;
        Zdo()?.Set("LeftItemVariant", variant);
        SetHash("LeftItem", hash, ref m_leftHash);
    }

    public void SetChestItem(string name)
    {
        m_chestItem = name ?? "";
        SetChestItem(Hash(name));
    }

    public void SetChestItem(int hash)
    {
        SetHash("ChestItem", hash, ref m_chestHash);
    }

    public void SetLegItem(string name)
    {
        m_legItem = name ?? "";
        SetLegItem(Hash(name));
    }

    public void SetLegItem(int hash)
    {
        SetHash("LegItem", hash, ref m_legHash);
    }

    public void SetHelmetItem(string name)
    {
        m_helmetItem = name ?? "";
        SetHelmetItem(Hash(name));
    }

    public void SetHelmetItem(int hash)
    {
        SetHash("HelmetItem", hash, ref m_helmetHash);
    }

    public void SetShoulderItem(string name, int variant)
    {
        m_shoulderItem = name ?? "";
        SetShoulderItem(Hash(name), variant);
    }

    public void SetShoulderItem(int hash, int variant = 0, int count = 0)
    {
        m_shoulderItemVariant = variant;
        Zdo()?.Set("ShoulderItemVariant", variant);
        SetHash("ShoulderItem", hash, ref m_shoulderHash);
    }

    public void SetUtilityItem(string name)
    {
        m_utilityItem = name ?? "";
        SetHash("UtilityItem", Hash(name), ref m_utilityHash);
    }

    public void SetTrinketItem(string name)
    {
        m_trinketItem = name ?? "";
        SetHash("TrinketItem", Hash(name), ref m_trinketHash);
    }

    public int m_rightHash;
    public int m_leftHash;
    public int m_chestHash;
    public int m_legHash;
    public int m_helmetHash;
    public int m_shoulderHash;
    public int m_utilityHash;
    public int m_trinketHash;

    public void LateUpdate()
    {
        UpdateVisuals();
    }

    /// <summary>Keeps the shown gear in line with what is worn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisuals()
    {
        UpdateEquipmentVisuals();
    }

    /// <summary>Re-attaches every item whose wanted hash differs from the shown one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentVisuals()
    {
        int right = GetHash("RightItem", m_rightHash);
        int left = GetHash("LeftItem", m_leftHash);
        int chest = GetHash("ChestItem", m_chestHash);
        int legs = GetHash("LegItem", m_legHash);
        int helmet = GetHash("HelmetItem", m_helmetHash);
        int shoulder = GetHash("ShoulderItem", m_shoulderHash);
        int utility = GetHash("UtilityItem", m_utilityHash);
        int trinket = GetHash("TrinketItem", m_trinketHash);
        ZDO zdo = Zdo();
        int leftVariant = zdo != null ? zdo.GetInt("LeftItemVariant", m_leftItemVariant) : m_leftItemVariant;
        int shoulderVariant = zdo != null ? zdo.GetInt("ShoulderItemVariant", m_shoulderItemVariant) : m_shoulderItemVariant;
        if (right != m_currentRightItemHash)
        {
            Replace(ref m_rightItemInstance, right, 0, m_rightHand);
            m_currentRightItemHash = right;
        }
        if (left != m_currentLeftItemHash || leftVariant != m_currentLeftItemVariant)
        {
            Replace(ref m_leftItemInstance, left, leftVariant, m_leftHand);
            m_currentLeftItemHash = left;
            m_currentLeftItemVariant = leftVariant;
        }
        if (chest != m_currentChestItemHash)
        {
            // Chest gear is one copy of the prefab's attach child under the character root,
            // wrapped in a one-item list. In the game, armour is bound to the body model's skinned
            // bones and can yield several objects. Legs and shoulders are handled the same
            // simplified way here.
            Replace(ref m_chestItemInstance, chest, 0, null);
            m_chestItemInstances = m_chestItemInstance != null ? new List<GameObject> { m_chestItemInstance } : new List<GameObject>();
            m_currentChestItemHash = chest;
        }
        if (legs != m_currentLegItemHash)
        {
            Replace(ref m_legItemInstance, legs, 0, null);
            m_legItemInstances = m_legItemInstance != null ? new List<GameObject> { m_legItemInstance } : new List<GameObject>();
            m_currentLegItemHash = legs;
        }
        if (helmet != m_currentHelmetItemHash)
        {
            Replace(ref m_helmetItemInstance, helmet, 0, m_helmet);
            m_currentHelmetItemHash = helmet;
        }
        if (shoulder != m_currentShoulderItemHash || shoulderVariant != m_currentShoulderItemVariant)
        {
            Replace(ref m_shoulderItemInstance, shoulder, shoulderVariant, null);
            m_shoulderItemInstances = m_shoulderItemInstance != null ? new List<GameObject> { m_shoulderItemInstance } : new List<GameObject>();
            m_currentShoulderItemHash = shoulder;
            m_currentShoulderItemVariant = shoulderVariant;
        }
        if (utility != m_currentUtilityItemHash)
        {
            Replace(ref m_utilityItemInstance, utility, 0, null);
            m_currentUtilityItemHash = utility;
        }
        if (trinket != m_currentTrinketItemHash)
        {
            Replace(ref m_trinketItemInstance, trinket, 0, null);
            m_currentTrinketItemHash = trinket;
        }
        // Back items are only reset to zero, so weapons that are carried but not held are never
        // drawn. The game shows those on the character's back.
        if (m_currentLeftBackItemHash != 0 || m_currentRightBackItemHash != 0)
        {
            m_currentLeftBackItemHash = 0;
            m_currentRightBackItemHash = 0;
        }
    }

    private void Replace(ref GameObject instance, int hash, int variant, Transform joint)
    {
        if (instance != null)
        {
            Object.Destroy(instance);
            instance = null;
        }
        instance = AttachItem(hash, variant, joint != null ? joint : transform);
    }

    /// <summary>A copy of the item prefab's "attach" child under the joint (null when the item has none).</summary>
    public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true)
    {
        if (itemHash == 0 || ObjectDB.instance == null)
        {
            return null;
        }
        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
        if (prefab == null)
        {
            return null;
        }
        // Only the plain attach child is copied. The game also handles a skinned attach child
        // bound to the body's bones, which this stub never looks for.
        Transform attach = prefab.transform.Find("attach");
        if (attach == null)
        {
            return null;
        }
        GameObject go = Object.Instantiate(attach.gameObject);
        go.name = attach.name;
        go.transform.SetParent(joint, false);
        go.transform.localPosition = attach.localPosition;
        go.transform.localRotation = attach.localRotation;
        go.SetActive(true);
        foreach (IEquipmentVisual visual in go.GetComponentsInChildren<IEquipmentVisual>())
        {
            visual.Setup(variant);
        }
        return go;
    }
}
