// Plain stand-in of Valheim's own classes: chests (inventory saved on the ZDO, open/take-all RPCs) and graves.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A chest: an inventory kept on its ZDO, opened through the owner.</summary>
public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public,
    }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_open;
    public GameObject m_closed;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_rootObjectOverride;
    public GameObject m_destroyedLootPrefab;

    public ZNetView m_nview;
    public Piece m_piece;
    public Inventory m_inventory;
    public bool m_inUse;
    public bool m_loading;

    public void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        WearNTear wear = GetComponent<WearNTear>();
        if (wear != null)
        {
            wear.m_onDestroyed += OnDestroyed;
        }
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
            m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
            m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
            m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
            m_nview.Register<bool>("TakeAllRespons", RPC_TakeAllRespons);
            Load();
        }
    }

    public void Start()
    {
        AddDefaultItems();
    }

    /// <summary>Fills the chest from its loot table once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDefaultItems()
    {
        if (m_defaultItems == null || m_defaultItems.IsEmpty())
        {
            return;
        }
        if (m_nview != null && m_nview.IsValid())
        {
            if (m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems, false))
            {
                return;
            }
            m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
        }
        foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems())
        {
            m_inventory.AddItem(item);
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public void OnContainerChanged()
    {
        if (m_loading)
        {
            return;
        }
        Save();
    }

    /// <summary>Writes the inventory to the ZDO.</summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetBase64());
    }

    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        string data = m_nview.GetZDO().GetString(ZDOVars.s_items, "");
        if (string.IsNullOrEmpty(data))
        {
            return;
        }
        m_loading = true;
        try
        {
            m_inventory.Load(new ZPackage(data));
        }
        finally
        {
            m_loading = false;
        }
    }

    public bool IsInUse()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetBool(ZDOVars.s_inUse, false);
        }
        return m_inUse;
    }

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse);
        }
        if (m_open != null)
        {
            m_open.SetActive(inUse);
        }
        if (m_closed != null)
        {
            m_closed.SetActive(!inUse);
        }
        (inUse ? m_openEffects : m_closeEffects)?.Create(transform.position, transform.rotation);
    }

    /// <summary>Privacy: who may open it.</summary>
    public bool CheckAccess(long playerID)
    {
        if (m_piece == null || m_privacy == PrivacySetting.Public)
        {
            return true;
        }
        return m_piece.GetCreator() == playerID || m_piece.GetCreator() == 0L;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string s = m_name;
        if (m_inventory != null && m_inventory.NrOfItems() == 0)
        {
            s += " ( $piece_container_empty )";
        }
        if (IsInUse())
        {
            s += " ( $piece_container_inuse )";
        }
        s += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
        return s;
    }

    /// <summary>Asks the owner to open the chest.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false))
        {
            return true;
        }
        Player player = character as Player;
        long playerID = player != null ? player.GetPlayerID() : 0L;
        if (!CheckAccess(playerID))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RequestOpen", playerID);
        }
        else
        {
            RPC_RequestOpen(ZNet.GetUID(), playerID);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    /// <summary>Owner side of opening: grants it unless someone else has it open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid, long playerID)
    {
        bool granted = !IsInUse() || InventoryGui.instance == null || InventoryGui.instance.m_currentContainer == this;
        if (!CheckAccess(playerID))
        {
            granted = false;
        }
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC(uid, "OpenRespons", granted);
        }
        else
        {
            RPC_OpenRespons(uid, granted);
        }
    }

    public void RPC_OpenRespons(long uid, bool granted)
    {
        if (Player.m_localPlayer == null)
        {
            return;
        }
        if (granted)
        {
            if (InventoryGui.instance != null)
            {
                InventoryGui.instance.Show(this);
            }
            else
            {
                SetInUse(true);
            }
        }
        else
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
        }
    }

    /// <summary>
    /// The body is empty in this stub, so a stack request changes nothing in either inventory,
    /// unlike Valheim, where the chest's owner handles the request and answers it.
    /// </summary>
    public void RPC_RequestStack(long uid, long playerID)
    {
    }

    /// <summary>Asks the owner to move everything into the character's inventory.</summary>
    public bool TakeAll(Humanoid character)
    {
        if (IsInUse())
        {
            character.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return false;
        }
        Player player = character as Player;
        long playerID = player != null ? player.GetPlayerID() : 0L;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RequestTakeAll", playerID);
        }
        else
        {
            RPC_RequestTakeAll(ZNet.GetUID(), playerID);
        }
        return true;
    }

    /// <summary>Owner side of take-all.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestTakeAll(long uid, long playerID)
    {
        bool granted = !IsInUse() && CheckAccess(playerID);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC(uid, "TakeAllRespons", granted);
        }
        else
        {
            RPC_TakeAllRespons(uid, granted);
        }
    }

    public void RPC_TakeAllRespons(long uid, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        if (!granted)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        Inventory to = player.GetInventory();
        int moved = 0;
        foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
        {
            if (to.CanAddItem(it))
            {
                ItemDrop.ItemData copy = it.Clone();
                m_inventory.RemoveItem(it);
                to.AddItem(copy);
                moved++;
            }
        }
        if (moved > 0)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_takeall " + moved);
        }
    }

    /// <summary>The chest broke: its contents fall out.</summary>
    public void OnDestroyed()
    {
        DropAllItems();
    }

    public void DropAllItems()
    {
        foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
        {
            ItemDrop.DropItem(it, it.m_stack, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
        m_inventory.RemoveAll();
    }
}

/// <summary>A dead player's grave: its chest holds the items; the owner takes them all back.</summary>
public partial class TombStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_text = "$piece_tombstone";
    public EffectList m_removeEffect = new EffectList();

    public ZNetView m_nview;
    public Container m_container;
    public bool m_hadItems;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    /// <summary>Marks whose grave it is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
        if (m_container == null)
        {
            m_container = GetComponent<Container>();
        }
        if (m_nview == null)
        {
            m_nview = GetComponent<ZNetView>();
        }
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            zdo.Set(ZDOVars.s_ownerName, ownerName ?? "");
            zdo.Set(ZDOVars.s_owner, ownerUID);
            zdo.Set(ZDOVars.s_timeOfDeath, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : System.DateTime.Now.Ticks);
            zdo.Set(ZDOVars.s_spawnPoint, transform.position);
        }
        m_hadItems = m_container != null && m_container.GetInventory().NrOfItems() > 0;
    }

    public long GetOwner()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;
    }

    public string GetOwnerName()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName, "") : "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string s = m_text + " " + GetOwnerName();
        if (m_container != null && m_container.GetInventory().NrOfItems() == 0)
        {
            return s;
        }
        return s + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
    }

    /// <summary>The owner takes everything back; anyone else opens it as a chest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_container == null)
        {
            return false;
        }
        if (m_container.GetInventory().NrOfItems() == 0)
        {
            return false;
        }
        Player p = character as Player;
        if (p != null && GetOwner() == p.GetPlayerID())
        {
            return m_container.TakeAll(character);
        }
        return m_container.Interact(character, false, false);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    /// <summary>An emptied grave goes away.</summary>
    public void Update()
    {
        if (!m_hadItems || m_container == null || m_container.GetInventory().NrOfItems() > 0 || m_container.IsInUse())
        {
            return;
        }
        m_removeEffect?.Create(transform.position, transform.rotation);
        m_hadItems = false;
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }
}
