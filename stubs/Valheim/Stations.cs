// Plain stand-in of Valheim's own classes: fires, fireplaces, cooking stations and smelters (state on the ZDO).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Something burning (a fire a cooking station can sit over).</summary>
public partial class Fire : MonoBehaviour
{
    public static List<Fire> s_fires = new List<Fire>();

    public void Awake()
    {
        if (!s_fires.Contains(this))
        {
            s_fires.Add(this);
        }
    }

    public void OnDestroy()
    {
        s_fires.Remove(this);
    }
}

/// <summary>A fireplace or torch: burns fuel over time, lit while it has fuel.</summary>
public partial class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public static List<Fireplace> s_fireplaces = new List<Fireplace>();

    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    public GameObject m_emptyObject;
    public EffectList m_fuelAddedEffects = new EffectList();

    public ZNetView m_nview;
    public float m_localFuel = -1f;

    public void Awake()
    {
        if (!s_fireplaces.Contains(this))
        {
            s_fireplaces.Add(this);
        }
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            if (m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
            {
                m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
            }
            m_nview.Register("RPC_AddFuel", RPC_AddFuel);
            m_nview.Register<float>("RPC_AddFuelAmount", RPC_AddFuelAmount);
            m_nview.Register<float>("RPC_SetFuelAmount", RPC_SetFuelAmount);
        }
        UpdateState();
    }

    public void OnDestroy()
    {
        s_fireplaces.Remove(this);
    }

    public float GetFuel()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        }
        return m_localFuel < 0f ? m_startFuel : m_localFuel;
    }

    public void SetFuel(float fuel)
    {
        fuel = Mathf.Clamp(fuel, 0f, m_maxFuel);
        m_localFuel = fuel;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
        }
        UpdateState();
    }

    public bool IsBurning()
    {
        return m_infiniteFuel || GetFuel() > 0f;
    }

    public void RPC_AddFuel(long sender)
    {
        if (GetFuel() + 1f > m_maxFuel)
        {
            return;
        }
        SetFuel(GetFuel() + 1f);
        m_fuelAddedEffects?.Create(transform.position, transform.rotation);
    }

    public void RPC_AddFuelAmount(long sender, float amount)
    {
        SetFuel(GetFuel() + amount);
    }

    public void RPC_SetFuelAmount(long sender, float fuel)
    {
        SetFuel(fuel);
    }

    /// <summary>
    /// This stub burns fuel each frame from Time.deltaTime, so fuel only drops while the fireplace
    /// is loaded and updating. Valheim's fireplace instead works out the time elapsed since its
    /// last update from network time kept on the ZDO, so time spent away also burns fuel there.
    /// </summary>
    public void Update()
    {
        if (m_infiniteFuel || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()))
        {
            return;
        }
        float fuel = GetFuel();
        if (fuel > 0f && m_secPerFuel > 0f)
        {
            SetFuel(fuel - Time.deltaTime / m_secPerFuel);
        }
    }

    /// <summary>
    /// This stub toggles only the enabled and empty objects and never touches m_enabledObjectLow or
    /// m_enabledObjectHigh. Valheim also switches those low and high objects according to how full
    /// the fuel is.
    /// </summary>
    public void UpdateState()
    {
        bool burning = IsBurning();
        if (m_enabledObject != null)
        {
            m_enabledObject.SetActive(burning);
        }
        if (m_emptyObject != null)
        {
            m_emptyObject.SetActive(!burning);
        }
    }

    public string GetHoverText()
    {
        return m_name + " ( $piece_fire_fuel " + Mathf.Ceil(GetFuel()) + "/" + (int)m_maxFuel + " )"
            + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use " + (m_fuelItem != null ? m_fuelItem.m_itemData.m_shared.m_name : "");
    }

    /// <summary>Adds one fuel item from the user's inventory.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_fuelItem == null || m_infiniteFuel)
        {
            return false;
        }
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (!user.GetInventory().HaveItem(fuel))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_outof " + fuel);
            return false;
        }
        if (GetFuel() + 1f > m_maxFuel)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore " + fuel);
            return false;
        }
        user.GetInventory().RemoveItem(fuel, 1);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_AddFuel");
        }
        else
        {
            RPC_AddFuel(0L);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}

/// <summary>A cooking station: items in slots cook over fire (or fuel) into their cooked form, then burn.</summary>
public partial class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    public enum Status
    {
        NotDone,
        Done,
        Burnt,
    }

    [System.Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "";
    public string m_addItemTooltip = "";
    public Transform m_spawnPoint;
    public ItemDrop m_overCookedItem;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform[] m_slots = new Transform[0];
    public bool m_requireFire = true;
    public Transform[] m_fireCheckPoints = new Transform[0];
    public float m_fireCheckRadius = 0.25f;
    public bool m_useFuel;
    public int m_maxFuel = 10;
    public int m_secPerFuel = 5000;
    public EffectList m_addEffect = new EffectList();
    public EffectList m_doneEffect = new EffectList();
    public EffectList m_overcookedEffect = new EffectList();
    public EffectList m_pickEffector = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();

    public ZNetView m_nview;
    public string[] m_localSlots = new string[0];
    public float[] m_localTimes = new float[0];
    public Status[] m_localStatus = new Status[0];
    public float m_localFuel;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        int n = m_slots != null ? m_slots.Length : 0;
        m_localSlots = new string[n];
        m_localTimes = new float[n];
        m_localStatus = new Status[n];
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
            m_nview.Register("RPC_AddFuel", RPC_AddFuel);
            m_nview.Register<int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
            m_nview.Register<int, string>("RPC_SetSlotVisual", RPC_SetSlotVisual);
        }
    }

    /// <summary>Reads a slot: item, cooked time, status, and whether it is done.</summary>
    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool done)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            itemName = zdo.GetString("slot" + slot, "");
            cookedTime = zdo.GetFloat("slottime" + slot, 0f);
            status = (Status)zdo.GetInt("slotstatus" + slot, 0);
        }
        else
        {
            itemName = m_localSlots[slot] ?? "";
            cookedTime = m_localTimes[slot];
            status = m_localStatus[slot];
        }
        done = status != Status.NotDone;
    }

    public void SetSlot(int slot, string itemName, float cookedTime, Status status, bool visual)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            zdo.Set("slot" + slot, itemName ?? "");
            zdo.Set("slottime" + slot, cookedTime);
            zdo.Set("slotstatus" + slot, (int)status);
        }
        if (slot < m_localSlots.Length)
        {
            m_localSlots[slot] = itemName ?? "";
            m_localTimes[slot] = cookedTime;
            m_localStatus[slot] = status;
        }
    }

    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float _, out Status _, out bool _);
            if (string.IsNullOrEmpty(item))
            {
                return i;
            }
        }
        return -1;
    }

    public float GetFuel()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        }
        return m_localFuel;
    }

    public void SetFuel(float fuel)
    {
        m_localFuel = Mathf.Clamp(fuel, 0f, m_maxFuel);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_localFuel);
        }
    }

    /// <summary>A burning fire at the station's fire check points (or under it).</summary>
    public bool IsFireLit()
    {
        // This stub finds fire by distance to listed Fireplace and Fire objects, always widening
        // the radius to at least 1.5. It counts every Fire whether burning or not. Valheim instead
        // checks for a burning effect area at each fire check point within m_fireCheckRadius
        // itself.
        List<Vector3> points = new List<Vector3>();
        if (m_fireCheckPoints != null && m_fireCheckPoints.Length > 0)
        {
            foreach (Transform t in m_fireCheckPoints)
            {
                if (t != null)
                {
                    points.Add(t.position);
                }
            }
        }
        else
        {
            points.Add(transform.position);
        }
        foreach (Vector3 p in points)
        {
            foreach (Fireplace f in Fireplace.s_fireplaces)
            {
                if (f != null && f.IsBurning() && Vector3.Distance(f.transform.position, p) <= Mathf.Max(m_fireCheckRadius, 1.5f))
                {
                    return true;
                }
            }
            foreach (Fire f in Fire.s_fires)
            {
                if (f != null && Vector3.Distance(f.transform.position, p) <= Mathf.Max(m_fireCheckRadius, 1.5f))
                {
                    return true;
                }
            }
        }
        return false;
    }

    public bool IsCooking()
    {
        return m_requireFire ? IsFireLit() : (!m_useFuel || GetFuel() > 0f);
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion c in m_conversion)
        {
            if (c != null && c.m_from != null && c.m_from.gameObject.name == itemName)
            {
                return c;
            }
        }
        return null;
    }

    public bool IsItemAllowed(string itemName)
    {
        return GetItemConversion(itemName) != null;
    }

    public bool IsItemAllowed(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab != null && IsItemAllowed(item.m_dropPrefab.name);
    }

    /// <summary>Whether an item in a slot is finished (a cooked result or burnt).</summary>
    public bool IsItemDone(string itemName)
    {
        if (m_overCookedItem != null && itemName == m_overCookedItem.gameObject.name)
        {
            return true;
        }
        foreach (ItemConversion c in m_conversion)
        {
            if (c != null && c.m_to != null && c.m_to.gameObject.name == itemName)
            {
                return true;
            }
        }
        return false;
    }

    public void RPC_AddItem(long sender, string itemName, bool fromInventory)
    {
        if (!IsItemAllowed(itemName))
        {
            return;
        }
        int slot = GetFreeSlot();
        if (slot < 0)
        {
            return;
        }
        SetSlot(slot, itemName, 0f, Status.NotDone, true);
        m_addEffect?.Create(m_slots[slot] != null ? m_slots[slot].position : transform.position, Quaternion.identity);
    }

    public void RPC_AddFuel(long sender)
    {
        if (GetFuel() + 1f <= m_maxFuel)
        {
            SetFuel(GetFuel() + 1f);
            m_fuelAddedEffects?.Create(transform.position, transform.rotation);
        }
    }

    public void RPC_RemoveDoneItem(long sender, int slot)
    {
        GetSlot(slot, out string item, out float _, out Status _, out bool _);
        if (string.IsNullOrEmpty(item) || !IsItemDone(item))
        {
            return;
        }
        SpawnItem(item, slot);
        SetSlot(slot, "", 0f, Status.NotDone, true);
    }

    /// <summary>
    /// In this stub the handler is empty, so a slot's item never gets a visible model. In Valheim
    /// this RPC shows the slot's item on the station.
    /// </summary>
    public void RPC_SetSlotVisual(long sender, int slot, string itemName)
    {
    }

    public void SpawnItem(string name, int slot)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null)
        {
            return;
        }
        Vector3 at = m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up;
        GameObject go = Object.Instantiate(prefab, at, Quaternion.identity);
        ItemDrop.OnCreateNew(go);
    }

    /// <summary>Cooks the slots while lit: raw turns into its cooked form, then burns if left twice as long.</summary>
    public void Update()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        if (!IsCooking())
        {
            return;
        }
        float dt = Time.deltaTime;
        if (m_useFuel && m_secPerFuel > 0)
        {
            SetFuel(GetFuel() - dt / m_secPerFuel);
        }
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float time, out Status status, out bool _);
            if (string.IsNullOrEmpty(item) || status == Status.Burnt)
            {
                continue;
            }
            time += dt;
            ItemConversion raw = GetItemConversion(item);
            if (raw != null)
            {
                if (time > raw.m_cookTime)
                {
                    SetSlot(i, raw.m_to != null ? raw.m_to.gameObject.name : item, time, Status.Done, true);
                    m_doneEffect?.Create(transform.position, Quaternion.identity);
                }
                else
                {
                    SetSlot(i, item, time, status, false);
                }
                continue;
            }
            ItemConversion cooked = null;
            foreach (ItemConversion c in m_conversion)
            {
                if (c != null && c.m_to != null && c.m_to.gameObject.name == item)
                {
                    cooked = c;
                }
            }
            if (cooked != null && time > cooked.m_cookTime * 2f && m_overCookedItem != null)
            {
                SetSlot(i, m_overCookedItem.gameObject.name, time, Status.Burnt, true);
                m_overcookedEffect?.Create(transform.position, Quaternion.identity);
            }
            else
            {
                SetSlot(i, item, time, status, false);
            }
        }
    }

    public string GetHoverText()
    {
        return m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + m_addItemTooltip;
    }

    /// <summary>Takes a finished item off, or puts the first cookable item of the user on.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float _, out Status _, out bool _);
            if (!string.IsNullOrEmpty(item) && IsItemDone(item))
            {
                if (m_nview != null && m_nview.IsValid())
                {
                    m_nview.InvokeRPC("RPC_RemoveDoneItem", i);
                }
                else
                {
                    RPC_RemoveDoneItem(0L, i);
                }
                return true;
            }
        }
        if (GetFreeSlot() < 0)
        {
            return false;
        }
        foreach (ItemDrop.ItemData it in user.GetInventory().GetAllItems())
        {
            if (IsItemAllowed(it))
            {
                return UseItem(user, it);
            }
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!IsItemAllowed(item) || GetFreeSlot() < 0)
        {
            return false;
        }
        user.GetInventory().RemoveOneItem(item);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name, true);
        }
        else
        {
            RPC_AddItem(0L, item.m_dropPrefab.name, true);
        }
        return true;
    }
}

/// <summary>A smelter, kiln or similar: ore in, fuel burnt, products out over time.</summary>
public partial class Smelter : MonoBehaviour, Hoverable, Interactable
{
    [System.Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 4;
    public float m_secPerProduct = 10f;
    public bool m_spawnStack;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public EffectList m_oreAddedEffects = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_produceEffects = new EffectList();

    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
            m_nview.Register("RPC_AddFuel", RPC_AddFuel);
            m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
        }
    }

    public ZDO Zdo()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion c in m_conversion)
        {
            if (c != null && c.m_from != null && c.m_from.gameObject.name == itemName)
            {
                return c;
            }
        }
        return null;
    }

    public bool IsItemAllowed(string itemName)
    {
        return GetItemConversion(itemName) != null;
    }

    public int GetQueueSize()
    {
        ZDO zdo = Zdo();
        return zdo != null ? zdo.GetInt(ZDOVars.s_queued, 0) : 0;
    }

    public string GetQueuedOre()
    {
        ZDO zdo = Zdo();
        return zdo != null && GetQueueSize() > 0 ? zdo.GetString("item0", "") : "";
    }

    /// <summary>Products waiting to be taken out (when the smelter keeps them as a stack).</summary>
    public int GetProcessedQueueSize()
    {
        ZDO zdo = Zdo();
        return zdo != null ? zdo.GetInt("SpawnAmount", 0) : 0;
    }

    public float GetFuel()
    {
        ZDO zdo = Zdo();
        return zdo != null ? zdo.GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    }

    public void SetFuel(float fuel)
    {
        Zdo()?.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel));
    }

    public void QueueOre(string name)
    {
        ZDO zdo = Zdo();
        if (zdo == null)
        {
            return;
        }
        int n = GetQueueSize();
        zdo.Set("item" + n, name);
        zdo.Set(ZDOVars.s_queued, n + 1);
    }

    public void RemoveOneOre()
    {
        ZDO zdo = Zdo();
        int n = GetQueueSize();
        if (zdo == null || n <= 0)
        {
            return;
        }
        for (int i = 0; i < n - 1; i++)
        {
            zdo.Set("item" + i, zdo.GetString("item" + (i + 1), ""));
        }
        zdo.Set("item" + (n - 1), "");
        zdo.Set(ZDOVars.s_queued, n - 1);
    }

    public void RPC_AddOre(long sender, string name, bool fromInventory)
    {
        if (!IsItemAllowed(name) || GetQueueSize() >= m_maxOre)
        {
            return;
        }
        QueueOre(name);
        m_oreAddedEffects?.Create(transform.position, transform.rotation);
    }

    public void RPC_AddFuel(long sender)
    {
        if (GetFuel() + 1f > m_maxFuel)
        {
            return;
        }
        SetFuel(GetFuel() + 1f);
        m_fuelAddedEffects?.Create(transform.position, transform.rotation);
    }

    /// <summary>Spawns the stacked products.</summary>
    public void RPC_EmptyProcessed(long sender)
    {
        ZDO zdo = Zdo();
        if (zdo == null)
        {
            return;
        }
        int amount = zdo.GetInt("SpawnAmount", 0);
        string ore = zdo.GetString("SpawnOre", "");
        if (amount > 0 && !string.IsNullOrEmpty(ore))
        {
            Spawn(ore, amount);
        }
        zdo.Set("SpawnAmount", 0);
        zdo.Set("SpawnOre", "");
    }

    public void Spawn(string ore, int stack)
    {
        ItemConversion c = GetItemConversion(ore);
        if (c == null || c.m_to == null)
        {
            return;
        }
        Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position + Vector3.up;
        GameObject go = Object.Instantiate(c.m_to.gameObject, at, Quaternion.identity);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop != null)
        {
            drop.SetStack(stack);
        }
        m_produceEffects?.Create(at, Quaternion.identity);
    }

    public bool IsActive()
    {
        return (m_fuelItem == null || GetFuel() > 0f) && GetQueueSize() > 0;
    }

    /// <summary>Works through the queue: every m_secPerProduct one ore becomes one product.</summary>
    public void Update()
    {
        ZDO zdo = Zdo();
        if (zdo == null || !m_nview.IsOwner())
        {
            return;
        }
        if (!IsActive())
        {
            return;
        }
        float acc = zdo.GetFloat(ZDOVars.s_accTime, 0f) + Time.deltaTime;
        while (acc >= m_secPerProduct && GetQueueSize() > 0 && (m_fuelItem == null || GetFuel() > 0f))
        {
            acc -= m_secPerProduct;
            string ore = GetQueuedOre();
            RemoveOneOre();
            if (m_fuelItem != null)
            {
                SetFuel(GetFuel() - 1f / Mathf.Max(1, m_fuelPerProduct));
            }
            if (m_spawnStack)
            {
                string held = zdo.GetString("SpawnOre", "");
                int amount = zdo.GetInt("SpawnAmount", 0);
                if (amount > 0 && held != ore)
                {
                    RPC_EmptyProcessed(0L);
                    amount = 0;
                }
                zdo.Set("SpawnOre", ore);
                zdo.Set("SpawnAmount", amount + 1);
            }
            else
            {
                Spawn(ore, 1);
            }
        }
        zdo.Set(ZDOVars.s_accTime, acc);
    }

    public string GetHoverText()
    {
        return m_name + " ( ore " + GetQueueSize() + "/" + m_maxOre + ", fuel " + Mathf.Ceil(GetFuel()) + "/" + m_maxFuel + " )";
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        if (GetProcessedQueueSize() > 0)
        {
            m_nview?.InvokeRPC("RPC_EmptyProcessed");
            return true;
        }
        return false;
    }

    /// <summary>Adds ore or fuel from the inventory.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null || m_nview == null)
        {
            return false;
        }
        if (m_fuelItem != null && item.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name)
        {
            user.GetInventory().RemoveOneItem(item);
            m_nview.InvokeRPC("RPC_AddFuel");
            return true;
        }
        if (IsItemAllowed(item.m_dropPrefab.name) && GetQueueSize() < m_maxOre)
        {
            user.GetInventory().RemoveOneItem(item);
            m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name, true);
            return true;
        }
        return false;
    }
}

/// <summary>A fermenter: one mead base in, after the fermentation time it is tapped for the finished meads.</summary>
public partial class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    public enum Status
    {
        Empty,
        Fermenting,
        Exposed,
        Ready,
    }

    [System.Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;
    public EffectList m_addedEffects = new EffectList();
    public EffectList m_tapEffects = new EffectList();
    public EffectList m_spawnEffects = new EffectList();
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
            m_nview.Register("RPC_Tap", RPC_Tap);
        }
    }

    public string GetContent()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("Content", "") : "";
    }

    public double GetFermentationTime()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null)
        {
            return -1.0;
        }
        long start = m_nview.GetZDO().GetLong("StartTime", 0L);
        return start == 0L ? -1.0 : (ZNet.instance.GetTime() - new System.DateTime(start)).TotalSeconds;
    }

    /// <summary>
    /// This stub never returns Exposed, so a barrel ferments and becomes Ready whether or not it
    /// has cover. Valheim's fermenter reports Exposed when it is not covered, and then it does not
    /// ferment.
    /// </summary>
    public Status GetStatus()
    {
        if (string.IsNullOrEmpty(GetContent()))
        {
            return Status.Empty;
        }
        return GetFermentationTime() > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion c in m_conversion)
        {
            if (c != null && c.m_from != null && c.m_from.gameObject.name == itemName)
            {
                return c;
            }
        }
        return null;
    }

    public bool IsItemAllowed(string itemName)
    {
        return GetItemConversion(itemName) != null;
    }

    public void RPC_AddItem(long sender, string name)
    {
        if (GetStatus() != Status.Empty || !IsItemAllowed(name))
        {
            return;
        }
        m_nview.GetZDO().Set("Content", name);
        m_nview.GetZDO().Set("StartTime", ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 1L);
        m_addedEffects?.Create(transform.position, transform.rotation);
    }

    /// <summary>Taps a ready barrel: the meads drop at the output point.</summary>
    public void RPC_Tap(long sender)
    {
        if (GetStatus() != Status.Ready)
        {
            return;
        }
        ItemConversion c = GetItemConversion(GetContent());
        m_nview.GetZDO().Set("Content", "");
        m_nview.GetZDO().Set("StartTime", 0L);
        m_tapEffects?.Create(transform.position, transform.rotation);
        if (c == null || c.m_to == null)
        {
            return;
        }
        Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position + Vector3.up;
        for (int i = 0; i < c.m_producedItems; i++)
        {
            GameObject go = Object.Instantiate(c.m_to.gameObject, at, Quaternion.identity);
            ItemDrop.OnCreateNew(go);
        }
        m_spawnEffects?.Create(at, Quaternion.identity);
    }

    public string GetHoverText()
    {
        return m_name + " ( " + GetStatus() + " )";
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetStatus() != Status.Ready)
        {
            return false;
        }
        m_nview.InvokeRPC("RPC_Tap");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null || GetStatus() != Status.Empty || !IsItemAllowed(item.m_dropPrefab.name))
        {
            return false;
        }
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name);
        return true;
    }
}
