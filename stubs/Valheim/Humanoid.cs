// Plain stand-in of Valheim's own classes: a character with an inventory and equipment.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A character that carries an inventory, equips gear and attacks with its weapon.</summary>
public partial class Humanoid : Character
{
    /// <summary>A named set of items a creature may spawn with.</summary>
    [System.Serializable]
    public partial class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public ItemDrop m_unarmedWeapon;
    public EffectList m_consumeItemEffects = new EffectList();
    public EffectList m_equipEffects = new EffectList();

    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_ammoItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public VisEquipment m_visEquipment;
    public Attack m_currentAttack;
    public bool m_currentAttackIsSecondary;
    public float m_attackEndTime;
    public float m_lastCombatTimer = 999f;
    public bool m_defaultItemsGiven;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        // every humanoid gets its own inventory (a copied prefab would share its list)
        m_inventory = new Inventory(m_inventory != null ? m_inventory.m_name : "Inventory", m_inventory?.m_bkg,
            m_inventory != null ? m_inventory.m_width : 8, m_inventory != null ? m_inventory.m_height : 4);
        m_inventory.m_onChanged = OnInventoryChanged;
        m_eqipmentStatusEffects = new HashSet<StatusEffect>();
        m_visEquipment = GetComponent<VisEquipment>();
        m_rightItem = m_leftItem = m_chestItem = m_legItem = m_ammoItem = m_helmetItem = null;
        m_shoulderItem = m_utilityItem = m_trinketItem = m_hiddenLeftItem = m_hiddenRightItem = null;
    }

    public virtual void Start()
    {
        if (!IsPlayer() && !m_defaultItemsGiven)
        {
            ZDO zdo = GetZDOOrNull();
            if (zdo == null || !zdo.GetBool(ZDOVars.s_addedDefaultItems, false))
            {
                GiveDefaultItems();
                zdo?.Set(ZDOVars.s_addedDefaultItems, true);
            }
        }
    }

    public virtual void OnInventoryChanged()
    {
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    // ---- default gear ------------------------------------------------------

    public void GiveDefaultItems()
    {
        m_defaultItemsGiven = true;
        foreach (GameObject prefab in m_defaultItems ?? new GameObject[0])
        {
            GiveDefaultItem(prefab);
        }
        if (m_randomWeapon != null && m_randomWeapon.Length > 0)
        {
            GiveDefaultItem(m_randomWeapon[Random.Range(0, m_randomWeapon.Length)]);
        }
        if (m_randomArmor != null && m_randomArmor.Length > 0)
        {
            GiveDefaultItem(m_randomArmor[Random.Range(0, m_randomArmor.Length)]);
        }
        if (m_randomShield != null && m_randomShield.Length > 0)
        {
            GiveDefaultItem(m_randomShield[Random.Range(0, m_randomShield.Length)]);
        }
        if (m_randomSets != null && m_randomSets.Length > 0)
        {
            ItemSet set = m_randomSets[Random.Range(0, m_randomSets.Length)];
            foreach (GameObject prefab in set.m_items ?? new GameObject[0])
            {
                GiveDefaultItem(prefab);
            }
        }
    }

    public void GiveDefaultItem(GameObject prefab)
    {
        if (prefab == null)
        {
            return;
        }
        ItemDrop.ItemData item = PickupPrefab(prefab, 0, false);
        if (item != null && !item.IsWeapon() && item.IsEquipable())
        {
            EquipItem(item, false);
        }
        else if (item != null && item.IsWeapon() && m_rightItem == null)
        {
            EquipItem(item, false);
        }
    }

    /// <summary>Puts a copy of the prefab's item into the inventory.</summary>
    public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stackSize = 0, bool autoequip = true)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (stackSize > 0)
        {
            item.m_stack = stackSize;
        }
        if (!m_inventory.AddItem(item))
        {
            return null;
        }
        if (autoequip && item.IsEquipable() && !IsPlayer())
        {
            EquipItem(item, false);
        }
        return item;
    }

    // ---- picking up and dropping ----------------------------------------------

    /// <summary>Takes an ItemDrop from the world into the inventory.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (go == null || IsDead())
        {
            return false;
        }
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !drop.CanPickup(autoPickupDelay))
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData;
        if (!m_inventory.CanAddItem(item))
        {
            return false;
        }
        int stack = item.m_stack;
        if (!m_inventory.AddItem(item))
        {
            return false;
        }
        drop.m_itemData = item.Clone();
        if (ZNetScene.instance != null && drop.m_nview != null && drop.m_nview.IsValid())
        {
            ZNetScene.instance.Destroy(go);
        }
        else
        {
            Object.Destroy(go);
        }
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, stack, item.GetIcon());
        return true;
    }

    /// <summary>Drops amount of an item from an inventory in front of the character.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null)
        {
            inventory = m_inventory;
        }
        if (item == null || amount <= 0 || !inventory.ContainsItem(item))
        {
            return false;
        }
        if (item.m_shared.m_questItem)
        {
            Message(MessageHud.MessageType.Center, "$msg_cantdrop");
            return false;
        }
        if (amount > item.m_stack)
        {
            amount = item.m_stack;
        }
        UnequipItem(item, false);
        ItemDrop.ItemData dropped = item.Clone();
        dropped.m_stack = amount;
        if (amount == item.m_stack)
        {
            inventory.RemoveItem(item);
        }
        else
        {
            inventory.RemoveItem(item, amount);
        }
        ItemDrop.DropItem(dropped, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        return true;
    }

    /// <summary>Drops everything that lies outside the inventory grid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropInvalidItems()
    {
        Inventory inv = GetInventory();
        List<ItemDrop.ItemData> drop = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData it in inv.GetAllItems())
        {
            Vector2i gp = it.m_gridPos;
            if (gp.x < 0 || gp.y < 0 || gp.x >= inv.GetWidth() || gp.y >= inv.GetHeight())
            {
                drop.Add(it);
            }
        }
        foreach (ItemDrop.ItemData it in drop)
        {
            DropItem(inv, it, it.m_stack);
        }
    }

    // ---- using -------------------------------------------------------------

    /// <summary>Uses an item: eats food, toggles gear.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null)
        {
            inventory = m_inventory;
        }
        if (item == null || !inventory.ContainsItem(item))
        {
            return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (ConsumeItem(inventory, item))
            {
                m_consumeItemEffects?.Create(transform.position, Quaternion.identity);
            }
            return;
        }
        if (item.IsEquipable())
        {
            ToggleEquipped(item);
        }
    }

    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_consumeStatusEffect != null && m_seman != null)
        {
            m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        }
        inventory.RemoveOneItem(item);
        return true;
    }

    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable())
        {
            return false;
        }
        if (IsItemEquiped(item))
        {
            UnequipItem(item);
        }
        else
        {
            EquipItem(item);
        }
        return true;
    }

    // ---- equipment -----------------------------------------------------------

    /// <summary>Puts an item from the inventory on (into the slot its type uses).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return false;
        }
        if (IsItemEquiped(item))
        {
            return true;
        }
        if (!m_inventory.ContainsItem(item) || !item.IsEquipable())
        {
            return false;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                if (m_rightItem != null)
                {
                    UnequipItem(m_rightItem, false);
                }
                if (m_leftItem != null && m_leftItem.IsTwoHanded())
                {
                    UnequipItem(m_leftItem, false);
                }
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_leftItem != null)
                {
                    UnequipItem(m_leftItem, false);
                }
                if (m_rightItem != null && m_rightItem.IsTwoHanded())
                {
                    UnequipItem(m_rightItem, false);
                }
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                if (m_leftItem != null)
                {
                    UnequipItem(m_leftItem, false);
                }
                if (m_rightItem != null)
                {
                    UnequipItem(m_rightItem, false);
                }
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                if (m_leftItem != null)
                {
                    UnequipItem(m_leftItem, false);
                }
                if (m_rightItem != null)
                {
                    UnequipItem(m_rightItem, false);
                }
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                if (m_chestItem != null)
                {
                    UnequipItem(m_chestItem, false);
                }
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                if (m_legItem != null)
                {
                    UnequipItem(m_legItem, false);
                }
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                if (m_helmetItem != null)
                {
                    UnequipItem(m_helmetItem, false);
                }
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                if (m_shoulderItem != null)
                {
                    UnequipItem(m_shoulderItem, false);
                }
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                if (m_utilityItem != null)
                {
                    UnequipItem(m_utilityItem, false);
                }
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                if (m_trinketItem != null)
                {
                    UnequipItem(m_trinketItem, false);
                }
                m_trinketItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                if (m_ammoItem != null)
                {
                    UnequipItem(m_ammoItem, false);
                }
                m_ammoItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        if (triggerEquipEffects)
        {
            m_equipEffects?.Create(transform.position, Quaternion.identity);
        }
        return true;
    }

    /// <summary>Takes an item off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (m_rightItem == item)
        {
            m_rightItem = null;
        }
        else if (m_leftItem == item)
        {
            m_leftItem = null;
        }
        else if (m_chestItem == item)
        {
            m_chestItem = null;
        }
        else if (m_legItem == item)
        {
            m_legItem = null;
        }
        else if (m_ammoItem == item)
        {
            m_ammoItem = null;
        }
        else if (m_helmetItem == item)
        {
            m_helmetItem = null;
        }
        else if (m_shoulderItem == item)
        {
            m_shoulderItem = null;
        }
        else if (m_utilityItem == item)
        {
            m_utilityItem = null;
        }
        else if (m_trinketItem == item)
        {
            m_trinketItem = null;
        }
        if (m_hiddenLeftItem == item)
        {
            m_hiddenLeftItem = null;
        }
        if (m_hiddenRightItem == item)
        {
            m_hiddenRightItem = null;
        }
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData it in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_ammoItem, m_helmetItem,
            m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (it != null)
            {
                UnequipItem(it, false);
            }
        }
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item
            || m_ammoItem == item || m_helmetItem == item || m_shoulderItem == item || m_utilityItem == item
            || m_trinketItem == item);
    }

    /// <summary>Shows the worn gear and applies its equip status effects.</summary>
    public void SetupEquipment()
    {
        if (m_visEquipment != null)
        {
            m_visEquipment.SetRightItem(m_rightItem?.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "");
            m_visEquipment.SetLeftItem(m_leftItem?.m_dropPrefab != null ? m_leftItem.m_dropPrefab.name : "", m_leftItem?.m_variant ?? 0);
            m_visEquipment.SetChestItem(m_chestItem?.m_dropPrefab != null ? m_chestItem.m_dropPrefab.name : "");
            m_visEquipment.SetLegItem(m_legItem?.m_dropPrefab != null ? m_legItem.m_dropPrefab.name : "");
            m_visEquipment.SetHelmetItem(m_helmetItem?.m_dropPrefab != null ? m_helmetItem.m_dropPrefab.name : "");
            m_visEquipment.SetShoulderItem(m_shoulderItem?.m_dropPrefab != null ? m_shoulderItem.m_dropPrefab.name : "", m_shoulderItem?.m_variant ?? 0);
            m_visEquipment.SetUtilityItem(m_utilityItem?.m_dropPrefab != null ? m_utilityItem.m_dropPrefab.name : "");
            m_visEquipment.SetTrinketItem(m_trinketItem?.m_dropPrefab != null ? m_trinketItem.m_dropPrefab.name : "");
        }
        UpdateEquipmentStatusEffects();
    }

    /// <summary>Equip and set status effects of the worn gear.</summary>
    public void UpdateEquipmentStatusEffects()
    {
        if (m_seman == null)
        {
            return;
        }
        HashSet<StatusEffect> want = new HashSet<StatusEffect>();
        Dictionary<string, int> sets = new Dictionary<string, int>();
        foreach (ItemDrop.ItemData it in GetEquippedItems())
        {
            if (it.m_shared.m_equipStatusEffect != null)
            {
                want.Add(it.m_shared.m_equipStatusEffect);
            }
            if (!string.IsNullOrEmpty(it.m_shared.m_setName))
            {
                sets.TryGetValue(it.m_shared.m_setName, out int n);
                sets[it.m_shared.m_setName] = n + 1;
                if (n + 1 >= it.m_shared.m_setSize && it.m_shared.m_setStatusEffect != null)
                {
                    want.Add(it.m_shared.m_setStatusEffect);
                }
            }
        }
        foreach (StatusEffect se in m_eqipmentStatusEffects)
        {
            if (!want.Contains(se))
            {
                m_seman.RemoveStatusEffect(se.NameHash(), true);
            }
        }
        foreach (StatusEffect se in want)
        {
            if (!m_eqipmentStatusEffects.Contains(se))
            {
                m_seman.AddStatusEffect(se, false);
            }
        }
        m_eqipmentStatusEffects = want;
    }

    public HashSet<StatusEffect> m_eqipmentStatusEffects = new HashSet<StatusEffect>();

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData it in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_ammoItem, m_helmetItem,
            m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (it != null)
            {
                list.Add(it);
            }
        }
        return list;
    }

    public override void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (ItemDrop.ItemData it in GetEquippedItems())
        {
            mods.Apply(it.m_shared.m_damageModifiers);
        }
    }

    /// <summary>The weapon in hand, or the unarmed weapon.</summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
        {
            return m_leftItem;
        }
        if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool)
        {
            return m_rightItem;
        }
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    /// <summary>Picks the strongest weapon in the inventory for the target (creatures).</summary>
    public ItemDrop.ItemData EquipBestWeapon(Character targetCreature, StaticTarget targetStatic, Character hurtFriend, Character friend)
    {
        ItemDrop.ItemData best = null;
        float bestDamage = -1f;
        foreach (ItemDrop.ItemData it in m_inventory.GetAllItems())
        {
            if (!it.IsWeapon())
            {
                continue;
            }
            float hp = GetHealthPercentage();
            if (hp > it.m_shared.m_aiMaxHealthPercentage || hp < it.m_shared.m_aiMinHealthPercentage)
            {
                continue;
            }
            float dmg = it.GetDamage().GetTotalDamage();
            if (dmg > bestDamage)
            {
                bestDamage = dmg;
                best = it;
            }
        }
        if (best != null && !IsItemEquiped(best))
        {
            EquipItem(best, false);
        }
        return best ?? GetCurrentWeapon();
    }

    // ---- attacking -----------------------------------------------------------

    public override bool InAttack()
    {
        return m_currentAttack != null && Time.time < m_attackEndTime;
    }

    /// <summary>Starts an attack with the current weapon (melee hit or thrown/shot projectile).</summary>
    public override bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack())
        {
            return false;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null)
        {
            return false;
        }
        Attack template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null)
        {
            return false;
        }
        Attack attack = template.Clone();
        if (!attack.Start(this, m_body, weapon, target))
        {
            return false;
        }
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        m_attackEndTime = Time.time + Mathf.Max(0.1f, attack.m_attackDuration);
        m_lastCombatTimer = 0f;
        return true;
    }

    public virtual void OnRagdollCreated(Ragdoll ragdoll)
    {
    }

    public override bool IsSitting()
    {
        return m_sitting;
    }

    public bool m_sitting;

    /// <summary>
    /// The animation argument is ignored in this stub; the game's version uses it to play the
    /// character's equip animation as the hand items are put away.
    /// </summary>
    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem != null)
        {
            m_hiddenRightItem = m_rightItem;
            UnequipItem(m_rightItem, false);
        }
        if (!onlyRightHand && m_leftItem != null)
        {
            m_hiddenLeftItem = m_leftItem;
            UnequipItem(m_leftItem, false);
        }
    }

    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData right = m_hiddenRightItem;
        ItemDrop.ItemData left = m_hiddenLeftItem;
        m_hiddenRightItem = null;
        m_hiddenLeftItem = null;
        if (right != null)
        {
            EquipItem(right, false);
        }
        if (!onlyRightHand && left != null)
        {
            EquipItem(left, false);
        }
    }
}
