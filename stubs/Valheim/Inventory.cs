// Plain stand-in of Valheim's own classes: an inventory grid of item stacks (real add, remove, count, stacking).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A width x height grid of item stacks.</summary>
public partial class Inventory
{
    public string m_name = "";
    public Sprite m_bkg;
    public int m_width = 4;
    public int m_height = 4;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public float m_totalWeight;
    /// <summary>Runs after every change.</summary>
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public int NrOfItems()
    {
        return m_inventory.Count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetEmptySlots()
    {
        return m_width * m_height - m_inventory.Count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEmptySlot()
    {
        return m_inventory.Count < m_width * m_height;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            if (it.m_gridPos.x == x && it.m_gridPos.y == y)
            {
                return it;
            }
        }
        return null;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    /// <summary>
    /// In this stub matchWorldLevel is ignored and only the shared name is compared, while the
    /// game's HaveItem also compares the item's world level when the flag is set.
    /// </summary>
    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            if (it.m_shared.m_name == name)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// matchWorldLevel is ignored in this stub: only the name and the quality filter decide what
    /// counts, whereas the game also filters by world level when the flag is set.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            if ((name == null || it.m_shared.m_name == name) && (quality < 0 || it.m_quality == quality))
            {
                n += it.m_stack;
            }
        }
        return n;
    }

    public float GetTotalWeight()
    {
        return m_totalWeight;
    }

    public void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            m_totalWeight += it.GetWeight();
        }
    }

    // ---- free slots and stacks ----------------------------------------------

    /// <summary>The first free cell (top row first, or bottom row first), or (-1, -1).</summary>
    public Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++)
            {
                for (int x = 0; x < m_width; x++)
                {
                    if (GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--)
            {
                for (int x = 0; x < m_width; x++)
                {
                    if (GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }
        }
        return new Vector2i(-1, -1);
    }

    /// <summary>Weapons and gear go top first, everything else bottom first (like the game).</summary>
    public bool TopFirst(ItemDrop.ItemData item)
    {
        return item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool
            || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
            || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility
            || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket
            || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo;
    }

    /// <summary>Two items may share a stack: same kind, quality and custom data.</summary>
    public static bool CanStack(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        if (a == b || a.m_shared.m_name != b.m_shared.m_name || a.m_quality != b.m_quality || a.m_worldLevel != b.m_worldLevel)
        {
            return false;
        }
        if (a.m_customData.Count != b.m_customData.Count)
        {
            return false;
        }
        foreach (KeyValuePair<string, string> kv in a.m_customData)
        {
            if (!b.m_customData.TryGetValue(kv.Key, out string v) || v != kv.Value)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Free room for this item in existing stacks.</summary>
    public int FindFreeStackSpace(ItemDrop.ItemData item)
    {
        int room = 0;
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            if (CanStack(it, item))
            {
                room += Mathf.Max(0, it.m_shared.m_maxStackSize - it.m_stack);
            }
        }
        return room;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null)
        {
            return false;
        }
        if (stack <= 0)
        {
            stack = item.m_stack;
        }
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = FindFreeStackSpace(item) + GetEmptySlotsRaw() * max;
        return room >= stack;
    }

    private int GetEmptySlotsRaw()
    {
        int n = 0;
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    n++;
                }
            }
        }
        return n;
    }

    // ---- adding ----------------------------------------------------------

    /// <summary>Adds the item: fills matching stacks, then free cells. False when it doesn't fit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item))
        {
            return false;
        }
        int left = item.m_stack;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        if (max > 1)
        {
            foreach (ItemDrop.ItemData it in m_inventory)
            {
                if (left <= 0)
                {
                    break;
                }
                if (!CanStack(it, item) || it.m_stack >= max)
                {
                    continue;
                }
                int add = Mathf.Min(max - it.m_stack, left);
                it.m_stack += add;
                left -= add;
            }
        }
        bool first = true;
        while (left > 0)
        {
            Vector2i slot = FindEmptySlot(TopFirst(item));
            if (slot.x < 0)
            {
                break;
            }
            ItemDrop.ItemData put = first && left <= max ? item : item.Clone();
            first = false;
            put.m_stack = Mathf.Min(left, max);
            put.m_gridPos = slot;
            left -= put.m_stack;
            m_inventory.Add(put);
        }
        Changed();
        return left <= 0;
    }

    /// <summary>Adds the item at a cell (stacking onto what is there when it matches).</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null)
        {
            return false;
        }
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height)
        {
            return false;
        }
        ItemDrop.ItemData there = GetItemAt(pos.x, pos.y);
        if (there != null)
        {
            if (!CanStack(there, item) || there.m_stack + item.m_stack > there.m_shared.m_maxStackSize)
            {
                return false;
            }
            there.m_stack += item.m_stack;
            Changed();
            return true;
        }
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null)
        {
            return false;
        }
        amount = Mathf.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height)
        {
            return false;
        }
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (!CanStack(there, item))
            {
                return false;
            }
            int add = Mathf.Min(there.m_shared.m_maxStackSize - there.m_stack, amount);
            there.m_stack += add;
            Changed();
            return add == amount;
        }
        ItemDrop.ItemData copy = item.Clone();
        copy.m_stack = amount;
        copy.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(copy);
        Changed();
        return true;
    }

    /// <summary>Adds amount of the item a prefab drops; returns the (last) stack added or null.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }
        ItemDrop.ItemData last = null;
        int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        while (amount > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_equipped = false;
            item.m_stack = Mathf.Min(amount, max);
            if (!AddItem(item))
            {
                break;
            }
            amount -= item.m_stack;
            last = item;
        }
        return last;
    }

    /// <summary>Adds a new item by its name and stats (how loads and recipes create items).</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp = false, int worldLevel = 0)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, Mathf.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_worldLevel = worldLevel;
        item.m_pickedUp = pickedUp;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item) ? item : null;
    }

    // ---- removing ----------------------------------------------------------

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item))
        {
            return false;
        }
        amount = Mathf.Min(amount, item.m_stack);
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    /// <summary>Removes amount of the named item, from the smallest stacks first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        List<ItemDrop.ItemData> matches = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            if (it.m_shared.m_name == name && (itemQuality < 0 || it.m_quality == itemQuality))
            {
                matches.Add(it);
            }
        }
        matches.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData it in matches)
        {
            if (amount <= 0)
            {
                break;
            }
            int take = Mathf.Min(it.m_stack, amount);
            it.m_stack -= take;
            amount -= take;
            if (it.m_stack <= 0)
            {
                m_inventory.Remove(it);
            }
        }
        Changed();
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        RemoveItem(item, 1);
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    // ---- moving ----------------------------------------------------------

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || item == null)
        {
            return false;
        }
        amount = Mathf.Min(amount, item.m_stack);
        bool ok = AddItem(item, amount, x, y);
        if (ok)
        {
            if (fromInventory == this)
            {
                item.m_stack -= amount;
                if (item.m_stack <= 0)
                {
                    m_inventory.Remove(item);
                }
                Changed();
            }
            else
            {
                fromInventory.RemoveItem(item, amount);
            }
        }
        return ok;
    }

    /// <summary>A grave takes every item of the dead player's inventory, at their cells.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        m_width = original.m_width;
        m_height = original.m_height;
        foreach (ItemDrop.ItemData it in original.m_inventory)
        {
            if (it.m_shared.m_questItem || it.m_equipped)
            {
                continue;
            }
            m_inventory.Add(it);
        }
        original.m_inventory.RemoveAll(it => m_inventory.Contains(it));
        original.Changed();
        Changed();
    }

    // ---- change, save, load ------------------------------------------------

    /// <summary>Recomputes the weight and tells the listeners (a container saves its ZDO then).</summary>
    public void Changed(bool fromNetwork = false, bool updateWeight = true)
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(106);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            pkg.Write(it.m_dropPrefab != null ? it.m_dropPrefab.name : "");
            pkg.Write(it.m_stack);
            pkg.Write(it.m_durability);
            pkg.Write(it.m_gridPos.x);
            pkg.Write(it.m_gridPos.y);
            pkg.Write(it.m_equipped);
            pkg.Write(it.m_quality);
            pkg.Write(it.m_variant);
            pkg.Write(it.m_crafterID);
            pkg.Write(it.m_crafterName ?? "");
            pkg.Write(it.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in it.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value ?? "");
            }
            pkg.Write(it.m_worldLevel);
            pkg.Write(it.m_pickedUp);
        }
    }

    /// <summary>
    /// The version read first is not used, so only data in exactly the layout Save writes loads
    /// correctly; the game's Load branches on this version to read older layouts.
    /// </summary>
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            int x = pkg.ReadInt();
            int y = pkg.ReadInt();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            int n = pkg.ReadInt();
            Dictionary<string, string> data = new Dictionary<string, string>();
            for (int k = 0; k < n; k++)
            {
                string key = pkg.ReadString();
                data[key] = pkg.ReadString();
            }
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = go;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = new Vector2i(x, y);
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_customData = data;
            item.m_worldLevel = worldLevel;
            item.m_pickedUp = pickedUp;
            m_inventory.Add(item);
        }
        Changed();
    }

    public override string ToString()
    {
        return $"Inventory {m_name} {m_width}x{m_height} ({m_inventory.Count} stacks)";
    }
}
