// Plain stand-in of Valheim's own classes: the inventory screen (player and container grids, crafting tabs, dragging).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The grid view of one inventory; dropping an item moves it into this inventory.</summary>
public partial class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Select,
        Split,
        Move,
        Drop,
    }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public Inventory m_inventory;
    public System.Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;

    public void Awake()
    {
        if (m_gridRoot == null)
        {
            m_gridRoot = HudBuild.Rect("Root", transform);
        }
        if (m_elementPrefab == null)
        {
            m_elementPrefab = HudBuild.Node("InventoryElement", null);
            HudBuild.Image("icon", m_elementPrefab.transform);
            HudBuild.Text("amount", m_elementPrefab.transform);
            m_elementPrefab.AddComponent<UITooltip>();
            m_elementPrefab.SetActive(false);
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    /// <summary>
    /// Only stores the inventory: the player and drag item arguments are ignored and no cells are
    /// made or refreshed, whereas the game's grid redraws its item elements when this is called.
    /// </summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
    }

    /// <summary>Drops an item (from another grid) onto a cell of this grid's inventory: moves, stacks or swaps.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(InventoryGrid fromGrid, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || item == null || fromGrid == null)
        {
            return false;
        }
        Inventory from = fromGrid.GetInventory();
        ItemDrop.ItemData there = m_inventory.GetItemAt(pos.x, pos.y);
        if (there == item)
        {
            return true;
        }
        if (there != null && !(Inventory.CanStack(there, item) && there.m_stack < there.m_shared.m_maxStackSize))
        {
            if (amount != item.m_stack)
            {
                return false;
            }
            // swap the two items
            Vector2i oldPos = item.m_gridPos;
            if (from == m_inventory)
            {
                there.m_gridPos = oldPos;
                item.m_gridPos = pos;
                m_inventory.Changed();
                return true;
            }
            from.RemoveItem(item);
            m_inventory.RemoveItem(there);
            ItemDrop.ItemData a = item.Clone();
            ItemDrop.ItemData b = there.Clone();
            m_inventory.AddItem(a, pos);
            from.AddItem(b, oldPos);
            return true;
        }
        return m_inventory.MoveItemToThis(from, item, amount, pos.x, pos.y);
    }

    /// <summary>Fills an element's tooltip from an item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        if (item == null || tooltip == null)
        {
            return;
        }
        tooltip.Set(item.m_shared.m_name, item.GetTooltip(-1));
    }
}

/// <summary>The inventory window: the player's grid, an open container, crafting tabs.</summary>
public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui s_instance;

    public static InventoryGui instance => s_instance;

    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Container m_currentContainer;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public GameObject m_dragGo;
    public bool m_animatorOpen;
    public int m_activeGroup = 1;
    public bool m_craftTab = true;

    /// <summary>
    /// Builds any panel, grid or tab button that is not assigned, in code, whereas the game's
    /// window has these parts set up in its prefab.
    /// </summary>
    public void Awake()
    {
        s_instance = this;
        if (m_inventoryRoot == null)
        {
            m_inventoryRoot = HudBuild.Rect("Inventory_screen", transform);
        }
        if (m_player == null)
        {
            m_player = HudBuild.Rect("Player", m_inventoryRoot);
        }
        if (m_playerGrid == null)
        {
            m_playerGrid = HudBuild.Rect("PlayerGrid", m_player).gameObject.AddComponent<InventoryGrid>();
        }
        if (m_container == null)
        {
            m_container = HudBuild.Rect("Container", m_inventoryRoot);
        }
        if (m_containerGrid == null)
        {
            m_containerGrid = HudBuild.Rect("ContainerGrid", m_container).gameObject.AddComponent<InventoryGrid>();
        }
        if (m_crafting == null)
        {
            m_crafting = HudBuild.Rect("Crafting", m_inventoryRoot);
            m_crafting.sizeDelta = new Vector2(560f, 690f);   // the recipe panel's size in the game
        }
        RectTransform tabs = HudBuild.Rect("Tabs", m_crafting);
        tabs.anchorMin = tabs.anchorMax = new Vector2(0.5f, 1f);   // the tab row runs along the panel's top
        tabs.anchoredPosition = new Vector2(0f, -30f);
        if (m_tabCraft == null)
        {
            m_tabCraft = HudBuild.Button("TabCraft", tabs);
            HudBuild.Text("Text", m_tabCraft.transform).text = "Craft";
            ((RectTransform)m_tabCraft.transform).sizeDelta = new Vector2(120f, 40f);
            m_tabCraft.onClick.AddListener(OnTabCraftPressed);
        }
        if (m_tabUpgrade == null)
        {
            m_tabUpgrade = HudBuild.Button("TabUpgrade", tabs);
            HudBuild.Text("Text", m_tabUpgrade.transform).text = "Upgrade";
            m_tabUpgrade.onClick.AddListener(OnTabUpgradePressed);
        }
        m_playerGrid.m_onRightClick = OnRightClickItem;
        m_containerGrid.m_onRightClick = OnRightClickItem;
        m_inventoryRoot.gameObject.SetActive(false);
        m_container.gameObject.SetActive(false);
    }

    public void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public static bool IsVisible()
    {
        return s_instance != null && s_instance.m_animatorOpen;
    }

    /// <summary>Opens the window (with a container when given).</summary>
    public void Show(Container container, int activeGroup = 1)
    {
        Player p = Player.m_localPlayer;
        if (p == null || p.IsDead())
        {
            return;
        }
        if (m_currentContainer != null && m_currentContainer != container)
        {
            CloseContainer();
        }
        m_animatorOpen = true;
        m_activeGroup = activeGroup;
        m_inventoryRoot.gameObject.SetActive(true);
        m_playerGrid.UpdateInventory(p.GetInventory(), p, m_dragItem);
        if (container != null)
        {
            m_currentContainer = container;
            container.SetInUse(true);
            m_containerGrid.UpdateInventory(container.GetInventory(), null, m_dragItem);
            m_container.gameObject.SetActive(true);
        }
    }

    public void Hide()
    {
        if (!m_animatorOpen)
        {
            return;
        }
        m_animatorOpen = false;
        SetupDragItem(null, null, 1);
        CloseContainer();
        m_inventoryRoot.gameObject.SetActive(false);
    }

    public void CloseContainer()
    {
        if (m_currentContainer != null)
        {
            m_currentContainer.SetInUse(false);
            m_currentContainer = null;
        }
        m_containerGrid.UpdateInventory(null, null, null);
        m_container.gameObject.SetActive(false);
    }

    /// <summary>Tab opens and closes the window; Escape closes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            return;
        }
        if (m_animatorOpen)
        {
            if (Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.Escape) || p.IsDead())
            {
                Hide();
            }
            else if (m_currentContainer == null && m_container.gameObject.activeSelf)
            {
                CloseContainer();
            }
        }
        else if (Input.GetKeyDown(KeyCode.Tab) && p.TakeInput())
        {
            Show(null);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTabCraftPressed()
    {
        m_craftTab = true;
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTabUpgradePressed()
    {
        m_craftTab = false;
        m_tabCraft.interactable = true;
        m_tabUpgrade.interactable = false;
    }

    /// <summary>Right click uses an item (eat, equip).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player p = Player.m_localPlayer;
        if (item != null && p != null && grid != null)
        {
            p.UseItem(grid.GetInventory(), item, true);
        }
    }

    /// <summary>Starts (or clears, with null) dragging an item.</summary>
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (m_dragGo != null)
        {
            Object.Destroy(m_dragGo);
            m_dragGo = null;
        }
        if (item != null)
        {
            m_dragGo = HudBuild.Node("drag_item", m_inventoryRoot);
        }
    }
}
