// Plain stand-in of Valheim's own classes: items (ItemDrop, ItemData, SharedData) and their world objects.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>An item lying in the world; holds the item's data.</summary>
public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>One item (a stack of it): per-instance state plus the shared definition.</summary>
    [System.Serializable]
    public partial class ItemData
    {
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23,
            Trinket = 24,
        }

        public enum AnimationState
        {
            Unarmed,
            OneHanded,
            TwoHandedClub,
            Bow,
            Shield,
            Torch,
            LeftTorch,
            Atgeir,
            TwoHandedAxe,
            FishingRod,
            Crossbow,
            Knives,
            Staves,
            Greatsword,
            MagicItem,
            DualAxes,
            Feaster,
        }

        /// <summary>What every item of one kind has in common.</summary>
        [System.Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_variants;
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_equipDuration = 1f;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_attackStatusEffect;
            public float m_movementModifier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_blockPower = 10f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable;
            public bool m_blockable;
            public string m_ammoType = "";
            public PieceTable m_buildPieces;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_aiAttackRange = 2f;
            public float m_aiAttackInterval = 2f;
            public float m_aiMaxHealthPercentage = 1f;
            public float m_aiMinHealthPercentage;

            public SharedData Clone()
            {
                SharedData copy = (SharedData)MemberwiseClone();
                copy.m_attack = m_attack != null ? m_attack.Clone() : null;
                copy.m_secondaryAttack = m_secondaryAttack != null ? m_secondaryAttack.Clone() : null;
                copy.m_damageModifiers = new List<HitData.DamageModPair>(m_damageModifiers ?? new List<HitData.DamageModPair>());
                return copy;
            }
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos = new Vector2i(0, 0);
        public bool m_equipped;
        [System.NonSerialized] public GameObject m_dropPrefab; // like the game: an instance takes it from ObjectDB, not from its prefab
        public GameObject m_lastProjectile;
        public SharedData m_shared = new SharedData();

        /// <summary>A copy with its own custom data (the shared definition stays shared).</summary>
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Tool:
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Shoulder:
                case ItemType.Ammo:
                case ItemType.Torch:
                case ItemType.Utility:
                case ItemType.Trinket:
                case ItemType.Hands:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon
                || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }

        public bool IsTwoHanded()
        {
            return m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft
                || m_shared.m_itemType == ItemType.Bow;
        }

        public float GetWeight(int stackOverride = -1)
        {
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            return m_shared.m_weight * stack;
        }

        public HitData.DamageTypes GetDamage()
        {
            return GetDamage(m_quality, m_worldLevel);
        }

        /// <summary>
        /// worldLevel is ignored in this stub, and only quality scales the result: at quality 3 it
        /// is m_damages plus m_damagesPerLevel added twice. The game also raises weapon damage by
        /// world level.
        /// </summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damages = m_shared.m_damages;
            if (quality > 1)
            {
                damages.Add(m_shared.m_damagesPerLevel, quality - 1);
            }
            return damages;
        }

        public float GetArmor()
        {
            return m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;
        }

        public float GetMaxDurability()
        {
            return GetMaxDurability(m_quality);
        }

        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public float GetDurabilityPercentage()
        {
            float max = GetMaxDurability();
            return max <= 0f ? 1f : Mathf.Clamp01(m_durability / max);
        }

        public Sprite GetIcon()
        {
            if (m_shared.m_icons == null || m_shared.m_icons.Length == 0)
            {
                return null;
            }
            int i = m_variant >= 0 && m_variant < m_shared.m_icons.Length ? m_variant : 0;
            return m_shared.m_icons[i];
        }

        public string GetTooltip(int stackOverride = -1)
        {
            return GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);
        }

        /// <summary>The tooltip text of an item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool hideStack = false)
        {
            // This stub writes only the description, crafter, stack, quality, weight, durability,
            // damage, armor and food lines. The game's tooltip lists many more stats.
            StringBuilder sb = new StringBuilder();
            SharedData s = item.m_shared;
            sb.Append(s.m_description);
            sb.Append('\n');
            if (!string.IsNullOrEmpty(item.m_crafterName))
            {
                sb.AppendFormat("\n$item_crafter: <color=orange>{0}</color>", item.m_crafterName);
            }
            if (s.m_maxStackSize > 1 && !hideStack)
            {
                int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
                sb.AppendFormat("\n$item_stack: <color=orange>{0}/{1}</color>", stack, s.m_maxStackSize);
            }
            if (s.m_maxQuality > 1 && !crafting)
            {
                sb.AppendFormat("\n$item_quality: <color=orange>{0}</color>", qualityLevel);
            }
            sb.AppendFormat(CultureInfo.InvariantCulture, "\n$item_weight: <color=orange>{0:0.0}</color>", item.GetWeight(stackOverride));
            if (s.m_useDurability)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, "\n$item_durability: <color=orange>{0:0}%</color>",
                    item.GetDurabilityPercentage() * 100f);
            }
            float damage = item.GetDamage(qualityLevel, worldLevel).GetTotalDamage();
            if (damage > 0f)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, "\n$inventory_damage: <color=orange>{0:0}</color>", damage);
            }
            if (s.m_armor > 0f)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, "\n$item_armor: <color=orange>{0:0}</color>", item.GetArmor());
            }
            if (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, "\n$item_food_health: <color=orange>{0:0}</color>", s.m_food);
                sb.AppendFormat(CultureInfo.InvariantCulture, "\n$item_food_stamina: <color=orange>{0:0}</color>", s.m_foodStamina);
            }
            return sb.ToString();
        }

        public override string ToString()
        {
            return $"{m_shared?.m_name} x{m_stack}";
        }
    }

    /// <summary>Every ItemDrop in the world.</summary>
    public static List<ItemDrop> s_instances = new List<ItemDrop>();

    public bool m_autoPickup = true;
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;
    public Rigidbody m_body;
    public float m_spawnTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (!s_instances.Contains(this))
        {
            s_instances.Add(this);
        }
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_spawnTime = Time.time;
        // Instances get their own copy of the per-item state (the definition stays shared with the prefab).
        m_itemData = m_itemData != null ? m_itemData.Clone() : new ItemData();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
        {
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        }
        if (m_nview != null && m_nview.IsValid())
        {
            Load();
        }
    }

    public void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public string GetHoverText()
    {
        string name = m_itemData.m_shared.m_name;
        if (m_itemData.m_stack > 1)
        {
            name += " x" + m_itemData.m_stack;
        }
        return name + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null)
        {
            return false;
        }
        return user.Pickup(gameObject);
    }

    public bool UseItem(Humanoid user, ItemData item)
    {
        return false;
    }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        return !autoPickupDelay || Time.time - m_spawnTime > 0.5f;
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    /// <summary>Writes the item's state to the ZDO.</summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetInt("stack", 0) > 0)
        {
            LoadFromZDO(m_itemData, zdo);
        }
    }

    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        zdo.Set("durability", item.m_durability);
        zdo.Set("stack", item.m_stack);
        zdo.Set("quality", item.m_quality);
        zdo.Set("variant", item.m_variant);
        zdo.Set("crafterID", item.m_crafterID);
        zdo.Set("crafterName", item.m_crafterName ?? "");
        zdo.Set("worldLevel", item.m_worldLevel);
        zdo.Set("dataCount", item.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> kv in item.m_customData)
        {
            zdo.Set("data_" + i, kv.Key);
            zdo.Set("data__" + i, kv.Value ?? "");
            i++;
        }
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        item.m_durability = zdo.GetFloat("durability", item.m_durability);
        item.m_stack = zdo.GetInt("stack", item.m_stack);
        item.m_quality = zdo.GetInt("quality", item.m_quality);
        item.m_variant = zdo.GetInt("variant", item.m_variant);
        item.m_crafterID = zdo.GetLong("crafterID", item.m_crafterID);
        item.m_crafterName = zdo.GetString("crafterName", item.m_crafterName);
        item.m_worldLevel = zdo.GetInt("worldLevel", item.m_worldLevel);
        int count = zdo.GetInt("dataCount", 0);
        item.m_customData.Clear();
        for (int i = 0; i < count; i++)
        {
            item.m_customData[zdo.GetString("data_" + i, "")] = zdo.GetString("data__" + i, "");
        }
    }

    /// <summary>Spawns an item into the world (a copy of item with the given amount).</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null)
        {
            return null;
        }
        GameObject prefab = item.m_dropPrefab;
        if (prefab == null && ObjectDB.instance != null)
        {
            prefab = ObjectDB.instance.GetItemPrefab(item.m_shared.m_name);
        }
        GameObject go;
        if (prefab != null)
        {
            go = Object.Instantiate(prefab, position, rotation);
        }
        else
        {
            go = new GameObject(item.m_shared.m_name);
            go.transform.position = position;
            go.transform.rotation = rotation;
        }
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null)
        {
            drop = go.AddComponent<ItemDrop>();
        }
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_dropPrefab = prefab;
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        drop.m_spawnTime = Time.time;
        drop.Save();
        return drop;
    }

    /// <summary>Called by the game when a freshly spawned item is dropped by a creature.</summary>
    public static void OnCreateNew(GameObject go)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop != null)
        {
            drop.Save();
        }
    }
}

/// <summary>A looks-only variant marker of an item.</summary>
public partial class ItemStyle : MonoBehaviour, IEquipmentVisual
{
    /// <summary>
    /// The body is empty in this stub, so no style is ever shown. In the game, Setup applies the
    /// style to the object's material.
    /// </summary>
    public void Setup(int style)
    {
    }
}

/// <summary>Something on a character that shows an equipment style.</summary>
public partial interface IEquipmentVisual
{
    void Setup(int style);
}
