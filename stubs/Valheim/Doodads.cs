// Plain stand-in of Valheim's own classes (ships, seats, ladders, portals, altars, traders, world stones), written from the mod's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Something a player steers while attached to it (ship helm, mount).</summary>
public partial interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    bool IsValid();
}

/// <summary>A boat: speed setting and rudder drive it over the water; knows who is aboard.</summary>
public partial class Ship : MonoBehaviour
{
    public enum Speed
    {
        Stop,
        Back,
        Slow,
        Half,
        Full
    }

    public GameObject m_sailObject;
    public GameObject m_mastObject;
    public GameObject m_rudderObject;
    public ShipControlls m_shipControlls;
    public Transform m_controlGuiPos;
    public BoxCollider m_floatCollider;
    public float m_waterLevelOffset;
    public float m_dampingSideway = 0.05f;
    public float m_rudderSpeed = 0.5f;
    /// <summary>Top speeds (m/s) by setting, and the turn rate (deg/s) at full rudder.</summary>
    public float m_halfSpeed = 5f;
    public float m_fullSpeed = 8f;
    public float m_slowSpeed = 2.5f;
    public float m_backSpeed = 2f;
    public float m_turnRate = 25f;
    public Speed m_speed;
    public float m_rudder;
    public float m_rudderValue;
    [NonSerialized] public Rigidbody m_body;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public WearNTear m_wearNTear;
    [NonSerialized] public List<Player> m_players = new List<Player>();
    [NonSerialized] public float m_currentSpeed;
    public static readonly List<Ship> s_currentShips = new List<Ship>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_wearNTear = GetComponent<WearNTear>();
        m_players = new List<Player>();
        if (m_shipControlls == null) m_shipControlls = GetComponentInChildren<ShipControlls>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register("Stop", RPC_Stop);
        m_nview.Register("Forward", RPC_Forward);
        m_nview.Register("Backward", RPC_Backward);
        m_nview.Register<float>("Rudder", RPC_Rudder);
        if (!s_currentShips.Contains(this)) s_currentShips.Add(this);
    }

    public void OnDestroy() => s_currentShips.Remove(this);

    public void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    /// <summary>Drives the ship by its speed setting and rudder and keeps it on the water. The engine
    /// stand-in does not integrate bodies, so the ship moves its own body: velocity and turn rate are
    /// eased toward the setting, then applied to the transform. Kinematic hulls are left alone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        UpdateOnboard();
        if (!m_nview.IsOwner()) return;
        if (m_body != null && m_body.isKinematic) return;
        Transform t = transform;
        Vector3 fwd = t.forward;
        fwd.y = 0f;
        fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;
        Vector3 right = Vector3.Cross(Vector3.up, fwd);
        Vector3 v = m_body != null ? m_body.linearVelocity : fwd * m_currentSpeed;
        float along = Vector3.Dot(v, fwd);
        float target = GetTargetSpeed();
        along = Mathf.MoveTowards(along, target, Mathf.Max(0.5f, Mathf.Abs(target)) * 0.5f * fixedDeltaTime);
        float side = Vector3.Dot(v, right) * (1f - Mathf.Clamp01(m_dampingSideway * 20f * fixedDeltaTime));
        WaterVolume none = null;
        float water = Floating.GetWaterLevel(t.position, ref none);
        float up = water > -1000f ? (water + m_waterLevelOffset - t.position.y) * 2f : v.y - 9.81f * fixedDeltaTime;
        v = fwd * along + right * side + Vector3.up * up;
        m_rudder = Mathf.MoveTowards(m_rudder, m_rudderValue, m_rudderSpeed * fixedDeltaTime * 4f);
        Vector3 w = m_body != null ? m_body.angularVelocity : Vector3.zero;
        float yawTarget = m_rudder * m_turnRate * Mathf.Deg2Rad * Mathf.Clamp(along / Mathf.Max(1f, m_halfSpeed), -1f, 1f);
        w.y = Mathf.MoveTowards(w.y, yawTarget, fixedDeltaTime);
        w.x = w.z = 0f;
        if (m_body != null)
        {
            m_body.linearVelocity = v;
            m_body.angularVelocity = w;
        }
        m_currentSpeed = along;
        t.position += v * fixedDeltaTime;
        t.rotation = Quaternion.Euler(0f, w.y * Mathf.Rad2Deg * fixedDeltaTime, 0f) * t.rotation;
        ApplyEdgeForce(fixedDeltaTime);
    }

    private float GetTargetSpeed()
    {
        switch (m_speed)
        {
            case Speed.Back: return -m_backSpeed;
            case Speed.Slow: return m_slowSpeed;
            case Speed.Half: return m_halfSpeed;
            case Speed.Full: return m_fullSpeed;
            default: return 0f;
        }
    }

    /// <summary>Players standing within the hull's box are aboard.</summary>
    private void UpdateOnboard()
    {
        m_players.Clear();
        Vector3 half = m_floatCollider != null ? m_floatCollider.size * 0.5f : new Vector3(2f, 1f, 5f);
        Vector3 center = m_floatCollider != null ? m_floatCollider.center : Vector3.zero;
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p == null) continue;
            Vector3 local = transform.InverseTransformPoint(p.transform.position) - center;
            if (Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.z) <= half.z && local.y >= -half.y - 1f && local.y <= half.y + 4f)
                m_players.Add(p);
        }
    }

    /// <summary>Past the world's edge the sea pushes the ship back toward the centre.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyEdgeForce(float dt)
    {
        Vector3 p = transform.position;
        float d = new Vector2(p.x, p.z).magnitude;
        if (d <= WorldGenerator.worldSize + 420f) return;
        Vector3 back = new Vector3(-p.x, 0f, -p.z).normalized;
        transform.position = p + back * Mathf.Min(d - WorldGenerator.worldSize - 420f, 8f * dt);
        if (m_currentSpeed > 0f) m_currentSpeed = Mathf.Max(0f, m_currentSpeed - 4f * dt);
    }

    public bool HasPlayerOnboard() => m_players.Count > 0;

    /// <summary>A driver's input: forward/back steps the speed, sideways turns the rudder.</summary>
    public void ApplyControlls(Vector3 dir)
    {
        if (dir.z > 0.5f) Forward();
        else if (dir.z < -0.5f) Backward();
        float rudder = Mathf.Clamp(dir.x, -1f, 1f);
        if (!Mathf.Approximately(rudder, m_rudderValue)) m_nview?.InvokeRPC("Rudder", rudder);
    }

    public void Forward() => m_nview?.InvokeRPC("Forward");
    public void Backward() => m_nview?.InvokeRPC("Backward");
    public void Stop() => m_nview?.InvokeRPC("Stop");

    public void RPC_Stop(long sender) => m_speed = Speed.Stop;

    public void RPC_Forward(long sender)
    {
        switch (m_speed)
        {
            case Speed.Stop: m_speed = Speed.Slow; break;
            case Speed.Slow: m_speed = Speed.Half; break;
            case Speed.Half: m_speed = Speed.Full; break;
            case Speed.Back: m_speed = Speed.Stop; break;
        }
    }

    public void RPC_Backward(long sender)
    {
        switch (m_speed)
        {
            case Speed.Stop: m_speed = Speed.Back; break;
            case Speed.Slow: m_speed = Speed.Stop; break;
            case Speed.Half: m_speed = Speed.Slow; break;
            case Speed.Full: m_speed = Speed.Half; break;
        }
    }

    public void RPC_Rudder(long sender, float value) => m_rudderValue = value;
}

/// <summary>A ship's helm: attaching to it hands the ship's steering to the player.</summary>
public partial class ShipControlls : MonoBehaviour, Hoverable, Interactable, IDoodadController
{
    public string m_hoverText = "$piece_ship_controls";
    public Ship m_ship;
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public long m_user;

    public void Awake()
    {
        if (m_ship == null) m_ship = GetComponentInParent<Ship>();
        m_nview = m_ship != null ? m_ship.GetComponent<ZNetView>() : GetComponentInParent<ZNetView>();
    }

    /// <summary>
    /// Control is handed straight to the interacting player, with no check whether someone else is
    /// already steering, unlike Valheim, where the ship's owner is asked first and refuses while
    /// another player holds the helm.
    /// </summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player) || m_ship == null) return false;
        if (Vector3.Distance(player.transform.position, transform.position) > m_maxUseRange) return false;
        player.StartDoodadControl(this);
        if (m_attachPoint != null) player.AttachStart(m_attachPoint, null, false, false, true, m_attachAnimation, m_detachOffset, null);
        m_user = player.GetPlayerID();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + m_hoverText);

    public void OnUseStop(Player player) => m_user = 0L;
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) => m_ship?.ApplyControlls(moveDir);
    public bool IsValid() => this != null && m_ship != null;
}

/// <summary>A seat a player can sit on.</summary>
public partial class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player player)) return false;
        if (Vector3.Distance(player.transform.position, transform.position) > m_useDistance + 1f) return false;
        player.AttachStart(m_attachPoint != null ? m_attachPoint : transform, null, false, false, m_inShip, m_attachAnimation, m_detachOffset, null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
}

/// <summary>A ladder: using it moves the user to its top.</summary>
public partial class Ladder : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_targetPos;
    public string m_name = "Ladder";

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPos == null || character == null) return false;
        character.transform.position = m_targetPos.position;
        character.transform.rotation = m_targetPos.rotation;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
}

/// <summary>A dungeon door: takes the player to its target point.</summary>
public partial class Teleport : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "$location_enter";
    public Teleport m_targetPoint;
    public string m_enterText = "";

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null || !(character is Player player)) return false;
        player.TeleportTo(m_targetPoint.transform.position, m_targetPoint.transform.rotation, false);
        if (!string.IsNullOrEmpty(m_enterText)) player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(m_enterText));
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + m_hoverText);
}

/// <summary>A stone that shows where a boss altar is.</summary>
public partial class Vegvisir : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_vegvisir";
    public string m_locationName = "";
    public string m_pinName = "Pin";
    public string m_setsGlobalKey = "";

    /// <summary>
    /// Only a message with the closest location's position is shown, and no map pin is added,
    /// unlike Valheim, where the stone discovers the location and pins it on the player's map.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        if (!string.IsNullOrEmpty(m_setsGlobalKey) && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(m_setsGlobalKey);
        if (ZoneSystem.instance != null && ZoneSystem.instance.FindClosestLocation(m_locationName, transform.position, out ZoneSystem.LocationInstance li))
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_pin_added: " + m_pinName) + " " + li.m_position.ToString());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => Localization.instance.Localize(m_name + " " + m_pinName + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_register_location");
}

/// <summary>A stone with lore to read.</summary>
public partial class RuneStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Rune stone";
    public string m_label = "";
    public string m_text = "";

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(string.IsNullOrEmpty(m_text) ? m_label : m_text));
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_rune_read");
}

/// <summary>One of the boss stones at the start temple; lit once its boss is down.</summary>
public partial class BossStone : MonoBehaviour
{
    public string m_globalKey = "";
    public GameObject m_activeEffect;
    public EffectList m_activateStep1 = new EffectList();
    [NonSerialized] public bool m_active;

    public void Update()
    {
        bool on = !string.IsNullOrEmpty(m_globalKey) && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(m_globalKey);
        if (on == m_active) return;
        m_active = on;
        if (m_activeEffect != null) m_activeEffect.SetActive(on);
        if (on) m_activateStep1.Create(transform.position, transform.rotation);
    }
}

/// <summary>A boss altar: offering enough of its item summons the boss nearby.</summary>
public partial class OfferingBowl : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Ancient bowl";
    public string m_useItemText = "Burn item";
    public string m_wrongOfferText = "$msg_offerwrong";
    public string m_incompleteOfferText = "$msg_incompleteoffering";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;
    public string m_setGlobalKey = "";
    public float m_spawnBossDelay = 5f;
    public float m_spawnBossMaxDistance = 40f;
    public float m_spawnBossMinDistance;
    public float m_spawnBossMaxYDistance = 9999f;
    public int m_getSolidHeightMargin = 1000;
    public float m_spawnYOffset = 1f;
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_spawnBossStartEffects = new EffectList();
    public EffectList m_spawnBossDoneffects = new EffectList();
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Vector3 m_bossSpawnPoint;
    [NonSerialized] public GameObject m_lastBoss;

    public void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<Vector3, bool>("RPC_SpawnBoss", RPC_SpawnBoss);
    }

    public bool Interact(Humanoid user, bool hold, bool alt) => false;

    /// <summary>Takes the offering from the user's inventory and asks the owner to summon.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_bossItem == null || item == null || user == null) return false;
        if (item.m_shared.m_name != m_bossItem.m_itemData.m_shared.m_name)
        {
            user.Message(MessageHud.MessageType.Center, Localization.instance.Localize(m_wrongOfferText));
            return true;
        }
        Inventory inv = user.GetInventory();
        if (inv == null || inv.CountItems(m_bossItem.m_itemData.m_shared.m_name) < m_bossItems)
        {
            user.Message(MessageHud.MessageType.Center, Localization.instance.Localize(m_incompleteOfferText));
            return true;
        }
        if (m_bossPrefab == null || !FindSpawnPoint(out Vector3 point)) return false;
        inv.RemoveItem(m_bossItem.m_itemData.m_shared.m_name, m_bossItems);
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_SpawnBoss", point, false);
        else RPC_SpawnBoss(ZNet.GetUID(), point, false);
        return true;
    }

    public bool FindSpawnPoint(out Vector3 point)
    {
        Vector3 c = transform.position;
        for (int i = 0; i < 100; i++)
        {
            Vector2 o = UnityEngine.Random.insideUnitCircle * m_spawnBossMaxDistance;
            if (o.magnitude < m_spawnBossMinDistance) continue;
            Vector3 p = c + new Vector3(o.x, 0f, o.y);
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetSolidHeight(p, out float h, m_getSolidHeightMargin)) continue;
            if (Mathf.Abs(h - c.y) > m_spawnBossMaxYDistance || h < ZoneSystem.instance.m_waterLevel) continue;
            p.y = h + m_spawnYOffset;
            point = p;
            return true;
        }
        point = c + Vector3.up * m_spawnYOffset;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SpawnBoss(long senderId, Vector3 point, bool removeItemsFromInventory)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        m_bossSpawnPoint = point;
        m_spawnBossStartEffects.Create(point, Quaternion.identity);
        if (m_spawnBossDelay > 0f && isActiveAndEnabled) StartCoroutine(DelayedSpawnBoss(point));
        else SpawnBoss(point);
    }

    private IEnumerator DelayedSpawnBoss(Vector3 point)
    {
        yield return new WaitForSeconds(m_spawnBossDelay);
        SpawnBoss(point);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnBoss(Vector3 spawnPoint)
    {
        if (m_bossPrefab == null) return;
        m_lastBoss = UnityEngine.Object.Instantiate(m_bossPrefab, spawnPoint, Quaternion.identity);
        m_spawnBossDoneffects.Create(spawnPoint, Quaternion.identity);
        if (!string.IsNullOrEmpty(m_setGlobalKey) && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(m_setGlobalKey);
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>1-8</b></color>] " + m_useItemText);
}

/// <summary>A trader and what it sells; some wares need a global key.</summary>
public partial class Trader : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public partial class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
    }

    public string m_name = "Haldor";
    public List<TradeItem> m_items = new List<TradeItem>();

    /// <summary>The wares on offer now: those without a key, and those whose key the world has.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems()
    {
        var list = new List<TradeItem>();
        foreach (TradeItem item in m_items)
        {
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey) || ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey))
                list.Add(item);
        }
        return list;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        StoreGui.instance?.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact");
}

/// <summary>The trader's window: open or not, and for which trader.</summary>
public partial class StoreGui : MonoBehaviour
{
    private static StoreGui s_instance;
    public static StoreGui instance => s_instance;

    public GameObject m_rootPanel;
    [NonSerialized] public Trader m_trader;
    [NonSerialized] public bool m_visible;

    public void Awake() => s_instance = this;

    public void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public static bool IsVisible() => s_instance != null && s_instance.m_visible;

    public void Show(Trader trader)
    {
        m_trader = trader;
        m_visible = true;
        if (m_rootPanel != null) m_rootPanel.SetActive(true);
    }
}

/// <summary>A cart.</summary>
public partial class Vagon : MonoBehaviour
{
    public string m_name = "Cart";
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Rigidbody m_body;
    [NonSerialized] public Container m_container;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_container = GetComponentInChildren<Container>();
    }

    /// <summary>
    /// This is always false in this stub, whereas Valheim's cart reports whether it is currently in
    /// use.
    /// </summary>
    public bool InUse() => false;
}

/// <summary>A siege catapult (only its projectile is read).</summary>
public partial class Catapult : MonoBehaviour
{
    public Projectile m_projectile;
    public EffectList m_shootEffect = new EffectList();
}

/// <summary>A ballista (its eye and its shot sound are read).</summary>
public partial class Turret : MonoBehaviour
{
    public Transform m_eye;
    public EffectList m_shootEffect = new EffectList();
    [NonSerialized] public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();
}
