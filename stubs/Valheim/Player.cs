// Plain stand-in of Valheim's own classes: the player character (controls, food, building, graves, messages).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A player: input-driven humanoid with food, stamina, hover/interact, building and a grave on death.</summary>
public partial class Player : Humanoid
{
    /// <summary>One eaten food and how long it lasts.</summary>
    public partial class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;

        public bool CanEatAgain()
        {
            return m_item == null || m_time < m_item.m_shared.m_foodBurnTime / 2f;
        }
    }

    /// <summary>How requirements are checked.</summary>
    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
    }

    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxCarryWeight = 300f;
    public float m_autoPickupRange = 2f;
    public float m_maxInteractDistance = 5f;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenDelay = 1f;
    public int m_maxFoods = 3;
    public GameObject m_tombstone;
    public GameObject m_placementGhost;
    public Piece m_buildPiece;
    public float m_wakeupTimer = -1f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    /// <summary>Discovered biomes, as their "$biome_..." name tokens.</summary>
    public HashSet<string> m_knownBiome = new HashSet<string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public List<Food> m_foods = new List<Food>();
    public bool m_noPlacementCost;
    public bool m_godMode;
    public bool m_ghostMode;
    public bool m_attached;
    public bool m_attachedToShip;
    public Transform m_attachPoint;
    public string m_attachAnimation = "";
    public Vector3 m_detachOffset = Vector3.zero;
    public GameObject m_attachedObject;
    public bool m_crouchToggled;
    public bool m_autoRun;
    public bool m_teleporting;
    public float m_stamina = 50f;
    public float m_maxStamina = 50f;
    public float m_staminaRegenTimer;
    public float m_eitr;
    public float m_maxEitr;
    public float m_lookYaw;
    public float m_lookPitch;
    public GameObject m_hovering;
    public Character m_hoveringCreature;
    public IDoodadController m_doodadController;
    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;
    public string m_playerName = "";
    public long m_playerID;
    public float m_spawnTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        if (!s_players.Contains(this))
        {
            s_players.Add(this);
        }
        m_foods = new List<Food>();
        m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
        m_knownBiome = new HashSet<string>();
        m_knownMaterial = new HashSet<string>();
        m_knownRecipes = new HashSet<string>();
        m_stamina = m_maxStamina = m_baseStamina;
        m_lookYaw = transform.rotation.eulerAngles.y;
        m_faction = Faction.Players;
        SetMaxHealth(m_baseHP);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public override bool IsPlayer()
    {
        return true;
    }

    /// <summary>Makes this the player of this machine.</summary>
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        ZDO zdo = GetZDOOrNull();
        if (zdo != null)
        {
            zdo.Set(ZDOVars.s_playerID, playerID);
            zdo.Set(ZDOVars.s_playerName, m_playerName);
        }
    }

    public long GetPlayerID()
    {
        ZDO zdo = GetZDOOrNull();
        if (zdo != null)
        {
            long id = zdo.GetLong(ZDOVars.s_playerID, 0L);
            if (id != 0L)
            {
                return id;
            }
        }
        return m_playerID;
    }

    public string GetPlayerName()
    {
        ZDO zdo = GetZDOOrNull();
        if (zdo != null)
        {
            string name = zdo.GetString(ZDOVars.s_playerName, "");
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }
        }
        return m_playerName;
    }

    /// <summary>Called by the game when the player enters the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        m_spawnTime = Time.time;
        m_wakeupTimer = 0f;
        if (m_localPlayer == null)
        {
            m_localPlayer = this;
        }
    }

    // ---- frame -----------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (IsDead())
        {
            return;
        }
        float dt = Time.deltaTime;
        if (m_wakeupTimer >= 0f)
        {
            m_wakeupTimer += dt;
        }
        UpdateFood(dt, false);
        UpdateStats(dt);
        EdgeOfWorldKill(dt);
        if (this != m_localPlayer)
        {
            return;
        }
        UpdateHover();
        if (TakeInput())
        {
            PlayerInput();
        }
        AutoPickup(dt);
    }

    /// <summary>Whether the game has the keyboard (no console, chat, text box or menu open).</summary>
    public bool TakeInput()
    {
        return !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !Minimap.InTextInput()
            && (Chat.instance == null || !Chat.instance.HasFocus());
    }

    /// <summary>What PlayerController does each frame: look, move and act from the input.</summary>
    public void PlayerInput()
    {
        // The keys are fixed here (W, A, S, D for moving, Space, left Control, left Shift, Q, E
        // and the number keys 1 to 8) and only the keyboard and mouse are read, whereas Valheim
        // reads these actions through its own rebindable key bindings and also supports gamepads.
        Vector2 look = new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
        if (look.sqrMagnitude > 0f)
        {
            SetMouseLook(look);
        }
        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.W))
        {
            move.z += 1f;
        }
        if (Input.GetKey(KeyCode.S))
        {
            move.z -= 1f;
        }
        if (Input.GetKey(KeyCode.D))
        {
            move.x += 1f;
        }
        if (Input.GetKey(KeyCode.A))
        {
            move.x -= 1f;
        }
        bool inventoryOpen = InventoryGui.IsVisible();
        bool attack = !inventoryOpen && Input.GetMouseButtonDown(0);
        bool attackHold = !inventoryOpen && Input.GetMouseButton(0);
        bool secondary = !inventoryOpen && Input.GetMouseButtonDown(2);
        bool secondaryHold = !inventoryOpen && Input.GetMouseButton(2);
        bool block = !inventoryOpen && Input.GetMouseButtonDown(1);
        bool blockHold = !inventoryOpen && Input.GetMouseButton(1);
        bool jump = Input.GetKeyDown(KeyCode.Space);
        bool crouch = Input.GetKeyDown(KeyCode.LeftControl);
        bool run = Input.GetKey(KeyCode.LeftShift);
        bool autoRun = Input.GetKeyDown(KeyCode.Q);
        // Dodge is always false in this stub, so the player never dodges from input, unlike the
        // game, where the player can dodge roll.
        bool dodge = false;
        SetControls(move, attack, attackHold, secondary, secondaryHold, block, blockHold, jump, crouch, run, autoRun, dodge);
        if (Input.GetKeyDown(KeyCode.E) && m_hovering != null)
        {
            Interact(m_hovering, false, Input.GetKey(KeyCode.LeftShift));
        }
        for (int i = 0; i < 8; i++)
        {
            if (Input.GetKeyDown(KeyCode.Alpha1 + i))
            {
                UseHotbarItem(i + 1);
            }
        }
    }

    /// <summary>Turns the view by mouse movement.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw += mouseLook.x;
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        Quaternion rot = Quaternion.Euler(m_lookPitch, m_lookYaw, 0f);
        m_lookDir = rot * Vector3.forward;
        transform.rotation = Quaternion.Euler(0f, m_lookYaw, 0f);
    }

    /// <summary>The player's controls for this frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (m_doodadController != null && m_doodadController.IsValid())
        {
            m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, blockHold);
            SetMoveDir(Vector3.zero);
            return;
        }
        if (IsAttached())
        {
            if (movedir.sqrMagnitude > 0.01f || jump)
            {
                AttachStop();
            }
            return;
        }
        if (autoRun)
        {
            m_autoRun = !m_autoRun;
        }
        if (crouch)
        {
            m_crouchToggled = !m_crouchToggled;
        }
        if (m_autoRun && movedir.sqrMagnitude < 0.01f)
        {
            movedir = Vector3.forward;
        }
        else if (movedir.sqrMagnitude > 0.01f && movedir.z < 0f)
        {
            m_autoRun = false;
        }
        Vector3 world = Quaternion.Euler(0f, m_lookYaw, 0f) * movedir;
        SetMoveDir(world);
        SetRun(run);
        if (attack || attackHold)
        {
            if (InPlaceMode())
            {
                if (attack && m_buildPiece != null)
                {
                    TryPlacePiece(m_buildPiece);
                }
            }
            else if (HaveStamina(GetCurrentWeapon()?.m_shared.m_attack?.m_attackStamina ?? 0f) || m_godMode)
            {
                Attack a = GetCurrentWeapon()?.m_shared.m_attack;
                if (StartAttack(null, false) && a != null)
                {
                    UseStamina(a.m_attackStamina);
                }
            }
        }
        if (secondaryAttack && !InPlaceMode())
        {
            StartAttack(null, true);
        }
    }

    // ---- hover and interaction -------------------------------------------------

    /// <summary>Finds what the player looks at within reach (the nearest hoverable in front).</summary>
    public void UpdateHover()
    {
        // In this stub the hover target is found by scanning every scene MonoBehaviour for the
        // nearest Hoverable or Interactable within reach and within a 35 degree cone of the look
        // direction, whereas Valheim finds it with a physics raycast from the camera.
        m_hovering = null;
        m_hoveringCreature = null;
        Vector3 eye = GetEyePoint();
        Vector3 look = GetLookDir();
        float best = float.MaxValue;
        foreach (MonoBehaviour mb in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            if (!(mb is Hoverable) && !(mb is Interactable))
            {
                continue;
            }
            if (mb.gameObject == gameObject || IsPlacementGhost(mb.gameObject))
            {
                continue;
            }
            Vector3 to = mb.transform.position + Vector3.up * 0.5f - eye;
            float dist = to.magnitude;
            if (dist > m_maxInteractDistance)
            {
                continue;
            }
            if (dist > 0.5f && Vector3.Angle(look, to) > 35f)
            {
                continue;
            }
            if (dist < best)
            {
                best = dist;
                m_hovering = mb.gameObject;
            }
        }
        if (m_hovering != null)
        {
            Character c = m_hovering.GetComponentInParent<Character>();
            if (c != null && c != this)
            {
                m_hoveringCreature = c;
            }
        }
    }

    public GameObject GetHoverObject()
    {
        return m_hovering;
    }

    public Character GetHoverCreature()
    {
        return m_hoveringCreature;
    }

    /// <summary>Uses (E) an object: the first Interactable on it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || IsDead() || InAttack())
        {
            return;
        }
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable != null)
        {
            interactable.Interact(this, hold, alt);
        }
    }

    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null)
        {
            UseItem(null, item, false);
        }
    }

    public void AutoPickup(float dt)
    {
        if (IsTeleporting())
        {
            return;
        }
        Vector3 pos = transform.position + Vector3.up;
        foreach (ItemDrop drop in new List<ItemDrop>(ItemDrop.s_instances))
        {
            if (drop == null || !drop.m_autoPickup || !drop.CanPickup(true))
            {
                continue;
            }
            if (Vector3.Distance(drop.transform.position, pos) > m_autoPickupRange + 1f)
            {
                continue;
            }
            if (m_inventory.CanAddItem(drop.m_itemData))
            {
                Pickup(drop.gameObject, true, true);
            }
        }
    }

    /// <summary>Beyond the world's edge the sea kills.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EdgeOfWorldKill(float dt)
    {
        if (IsDead())
        {
            return;
        }
        Vector3 p = transform.position;
        if (Mathf.Sqrt(p.x * p.x + p.z * p.z) > 10420f && p.y < 30f)
        {
            HitData hit = new HitData();
            hit.m_damage.m_damage = 99999f;
            hit.m_hitType = HitData.HitType.EdgeOfWorld;
            Damage(hit);
        }
    }

    // ---- stats -----------------------------------------------------------

    public void UpdateStats(float dt)
    {
        // Stamina here comes back at a fixed rate of m_staminaRegen per second once the delay
        // ends, for example 5 per second, so refilling from 0 to 50 takes ten seconds. In Valheim,
        // status effects also change the regeneration rate.
        if (m_staminaRegenTimer > 0f)
        {
            m_staminaRegenTimer -= dt;
        }
        else if (m_stamina < m_maxStamina)
        {
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
        }
    }

    public float GetStamina()
    {
        return m_stamina;
    }

    public float GetMaxStamina()
    {
        return m_maxStamina;
    }

    public void AddStamina(float v)
    {
        m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    }

    public void UseStamina(float v)
    {
        if (m_godMode || v <= 0f)
        {
            return;
        }
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public bool HaveStamina(float amount = 0f)
    {
        return m_stamina > amount || m_godMode;
    }

    public float GetEitr()
    {
        return m_eitr;
    }

    public float GetMaxEitr()
    {
        return m_maxEitr;
    }

    public float GetMaxCarryWeight()
    {
        float w = m_maxCarryWeight;
        m_seman?.ModifyMaxCarryWeight(w, ref w);
        return w;
    }

    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData it in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
        {
            if (it != null)
            {
                armor += it.GetArmor();
            }
        }
        return armor;
    }

    public float GetEquipmentMovementModifier()
    {
        float mod = 0f;
        foreach (ItemDrop.ItemData it in GetEquippedItems())
        {
            mod += it.m_shared.m_movementModifier;
        }
        return mod;
    }

    // ---- food --------------------------------------------------------------

    public List<Food> GetFoods()
    {
        return m_foods;
    }

    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Food f in m_foods)
        {
            if (f.m_item != null && f.m_item.m_shared.m_name == item.m_shared.m_name)
            {
                if (f.CanEatAgain())
                {
                    return true;
                }
                if (showMessages)
                {
                    Message(MessageHud.MessageType.Center, "$msg_nomore " + item.m_shared.m_name);
                }
                return false;
            }
        }
        foreach (Food f in m_foods)
        {
            if (f.CanEatAgain())
            {
                return true;
            }
        }
        if (m_foods.Count >= m_maxFoods)
        {
            if (showMessages)
            {
                Message(MessageHud.MessageType.Center, "$msg_isfull");
            }
            return false;
        }
        return true;
    }

    /// <summary>Eats a food item: it raises max health and stamina while it lasts.</summary>
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, false))
        {
            return false;
        }
        foreach (Food f in m_foods)
        {
            if (f.m_item != null && f.m_item.m_shared.m_name == item.m_shared.m_name)
            {
                f.m_time = item.m_shared.m_foodBurnTime;
                f.m_health = item.m_shared.m_food;
                f.m_stamina = item.m_shared.m_foodStamina;
                f.m_eitr = item.m_shared.m_foodEitr;
                UpdateFood(0f, true);
                return true;
            }
        }
        if (m_foods.Count >= m_maxFoods)
        {
            Food oldest = null;
            foreach (Food f in m_foods)
            {
                if (f.CanEatAgain() && (oldest == null || f.m_time < oldest.m_time))
                {
                    oldest = f;
                }
            }
            m_foods.Remove(oldest);
        }
        Food food = new Food
        {
            m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name,
            m_item = item,
            m_time = item.m_shared.m_foodBurnTime,
            m_health = item.m_shared.m_food,
            m_stamina = item.m_shared.m_foodStamina,
            m_eitr = item.m_shared.m_foodEitr,
        };
        m_foods.Add(food);
        UpdateFood(0f, true);
        return true;
    }

    /// <summary>Burns food time and sets max health/stamina/eitr from what is eaten.</summary>
    public void UpdateFood(float dt, bool forceUpdate)
    {
        bool changed = forceUpdate;
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            Food f = m_foods[i];
            f.m_time -= dt;
            if (f.m_time <= 0f)
            {
                m_foods.RemoveAt(i);
                changed = true;
            }
        }
        if (!changed)
        {
            return;
        }
        // Each food adds its full health, stamina and eitr until its time runs out and it is
        // removed. In Valheim, what a food adds shrinks as its remaining time runs down.
        float hp = m_baseHP;
        float stamina = m_baseStamina;
        float eitr = 0f;
        foreach (Food f in m_foods)
        {
            hp += f.m_health;
            stamina += f.m_stamina;
            eitr += f.m_eitr;
        }
        SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_maxEitr = eitr;
        m_stamina = Mathf.Min(m_stamina, m_maxStamina);
        m_eitr = Mathf.Min(m_eitr, m_maxEitr);
    }

    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        bool food = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
        if (food && !CanEat(item, true))
        {
            return false;
        }
        ItemDrop.ItemData eaten = item.Clone();
        eaten.m_stack = 1;
        if (food && !EatFood(eaten))
        {
            return false;
        }
        return base.ConsumeItem(inventory, item, checkWorldLevel);
    }

    // ---- messages ----------------------------------------------------------

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool localize = true)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon, localize);
        }
    }

    // ---- modes -----------------------------------------------------------

    public void SetGhostMode(bool ghostmode)
    {
        m_ghostMode = ghostmode;
    }

    public bool InGhostMode()
    {
        return m_ghostMode;
    }

    public bool InPlaceMode()
    {
        return m_rightItem != null && m_rightItem.m_shared.m_buildPieces != null;
    }

    public bool IsCrouching()
    {
        return m_crouchToggled;
    }

    public bool IsTeleporting()
    {
        return m_teleporting;
    }

    public override bool IsDead()
    {
        return m_dead;
    }

    /// <summary>
    /// This stub leaves the body empty, so no emote is ever stopped; in Valheim this method ends
    /// the emote the player is currently playing.
    /// </summary>
    public void StopEmote()
    {
    }

    /// <summary>Checks whether the player may trigger random events (kept by RandEventSystem).</summary>
    public void UpdateEvents()
    {
    }

    // ---- attach and doodads ------------------------------------------------------

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true;
        m_attachedToShip = onShip;
        m_attachPoint = attachPoint;
        m_attachedObject = colliderRoot;
        m_attachAnimation = attachAnimation ?? "";
        m_detachOffset = detachOffset;
        if (attachPoint != null)
        {
            transform.position = attachPoint.position;
            transform.rotation = attachPoint.rotation;
        }
        if (hideWeapons)
        {
            HideHandItems();
        }
        SetMoveDir(Vector3.zero);
    }

    public void AttachStop()
    {
        if (!m_attached)
        {
            return;
        }
        if (m_attachPoint != null)
        {
            transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        }
        m_attached = false;
        m_attachedToShip = false;
        m_attachPoint = null;
        m_attachedObject = null;
        ShowHandItems();
    }

    public bool IsAttached()
    {
        return m_attached;
    }

    public override bool IsAttachedToShip()
    {
        return m_attached && m_attachedToShip;
    }

    public void LateUpdate()
    {
        if (m_attached && m_attachPoint != null)
        {
            transform.position = m_attachPoint.position;
            transform.rotation = m_attachPoint.rotation;
        }
    }

    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
    }

    public void StopDoodadControl()
    {
        if (m_doodadController != null)
        {
            IDoodadController was = m_doodadController;
            m_doodadController = null;
            if (was.IsValid())
            {
                was.OnUseStop(this);
            }
        }
    }

    public IDoodadController GetDoodadController()
    {
        return m_doodadController;
    }

    public bool GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
        return se != null;
    }

    /// <summary>Moves the player at once (the stand-in has no loading screen).</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // Nothing in this stub sets m_teleporting, so this check can only block a teleport when
        // other code has set the flag. In Valheim, the flag stays set for the whole teleport, and
        // a distant teleport waits until the destination area has loaded before the player is
        // placed.
        if (IsTeleporting())
        {
            return false;
        }
        AttachStop();
        transform.position = pos;
        transform.rotation = rot;
        m_lookYaw = rot.eulerAngles.y;
        if (m_body != null)
        {
            m_body.position = pos;
            m_body.linearVelocity = Vector3.zero;
        }
        ZDO zdo = GetZDOOrNull();
        zdo?.SetPosition(pos);
        return true;
    }

    // ---- building ----------------------------------------------------------

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null)
        {
            return false;
        }
        if (m_noPlacementCost || mode == RequirementMode.IsKnown)
        {
            return true;
        }
        return HaveRequirementResources(piece.m_resources, 1);
    }

    public bool HaveRequirementResources(Piece.Requirement[] resources, int qualityLevel)
    {
        if (resources == null)
        {
            return true;
        }
        foreach (Piece.Requirement r in resources)
        {
            if (r == null || r.m_resItem == null)
            {
                continue;
            }
            int need = r.GetAmount(qualityLevel);
            if (need > 0 && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < need)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Whether the player has what a recipe needs (discover: whether it is known of).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        if (piece == null || piece.m_resources == null)
        {
            return false;
        }
        foreach (Piece.Requirement r in piece.m_resources)
        {
            if (r == null || r.m_resItem == null)
            {
                continue;
            }
            string name = r.m_resItem.m_itemData.m_shared.m_name;
            if (discover)
            {
                if (r.m_amount > 0 && !m_knownMaterial.Contains(name))
                {
                    return false;
                }
            }
            else if (m_inventory.CountItems(name) < r.GetAmount(qualityLevel) * amount)
            {
                return false;
            }
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        if (requirements == null)
        {
            return;
        }
        foreach (Piece.Requirement r in requirements)
        {
            if (r != null && r.m_resItem != null)
            {
                int amount = r.GetAmount(qualityLevel) * multiplier;
                if (amount > 0)
                {
                    m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
                }
            }
        }
    }

    /// <summary>Places a piece at the placement ghost (or in front of the player): checks cost, pays it, builds it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null)
        {
            return false;
        }
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        Vector3 pos = m_placementGhost != null ? m_placementGhost.transform.position : transform.position + transform.forward * 2f;
        Quaternion rot = m_placementGhost != null ? m_placementGhost.transform.rotation : transform.rotation;
        if (Location.IsInsideNoBuildLocation(pos))
        {
            Message(MessageHud.MessageType.Center, "$msg_nobuildzone");
            return false;
        }
        if (!PrivateArea.CheckAccess(pos, 0f, true, false))
        {
            Message(MessageHud.MessageType.Center, "$msg_privatezone");
            return false;
        }
        PlacePiece(piece, pos, rot);
        return true;
    }

    public GameObject PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        GameObject go = Object.Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null)
        {
            placed.SetCreator(GetPlayerID());
        }
        PrivateArea area = go.GetComponent<PrivateArea>();
        if (area != null)
        {
            area.Setup(GetPlayerName());
        }
        if (!m_noPlacementCost)
        {
            ConsumeResources(piece.m_resources, 0);
        }
        piece.m_placeEffect?.Create(pos, rot);
        return go;
    }

    public static bool IsPlacementGhost(GameObject obj)
    {
        if (obj == null)
        {
            return false;
        }
        foreach (Player p in s_players)
        {
            if (p != null && p.m_placementGhost != null
                && (p.m_placementGhost == obj || obj.transform.IsChildOf(p.m_placementGhost.transform)))
            {
                return true;
            }
        }
        return false;
    }

    // ---- death -------------------------------------------------------------

    /// <summary>The player dies: items go into a grave, food is lost.</summary>
    public override void OnDeath()
    {
        if (m_dead)
        {
            return;
        }
        // Death here only makes a grave, clears food, fires m_onDeath, marks the ZDO and shows a
        // message. In Valheim, dying also lowers the player's skill levels.
        m_dead = true;
        CreateTombStone();
        m_foods.Clear();
        m_onDeath?.Invoke();
        ZDO zdo = GetZDOOrNull();
        zdo?.Set("dead", true);
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }

    /// <summary>Brings a dead player back (what the game does on respawn).</summary>
    public void Revive()
    {
        m_dead = false;
        ZDO zdo = GetZDOOrNull();
        zdo?.Set("dead", false);
        SetMaxHealth(m_baseHP);
        SetHealth(GetMaxHealth());
        if (!s_characters.Contains(this))
        {
            s_characters.Add(this);
        }
    }

    /// <summary>Moves the whole inventory into a new grave.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0)
        {
            return;
        }
        UnequipAllItems();
        GameObject prefab = m_tombstone;
        if (prefab == null && ZNetScene.instance != null)
        {
            prefab = ZNetScene.instance.GetPrefab("Player_tombstone");
        }
        GameObject go;
        if (prefab != null)
        {
            go = Object.Instantiate(prefab, GetCenterPoint(), transform.rotation);
        }
        else
        {
            go = new GameObject("Player_tombstone");
            go.transform.position = GetCenterPoint();
            go.transform.rotation = transform.rotation;
            go.AddComponent<ZNetView>();
            go.AddComponent<TombStone>();   // first, as on the game's grave: Use and hover find the stone, not its chest
            go.AddComponent<Container>();
        }
        Container container = go.GetComponent<Container>();
        container.GetInventory().MoveInventoryToGrave(m_inventory);
        container.Save();
        TombStone tomb = go.GetComponent<TombStone>();
        if (tomb != null)
        {
            tomb.Setup(GetPlayerName(), GetPlayerID());
        }
    }

    // ---- lookups -----------------------------------------------------------

    public static List<Player> GetAllPlayers()
    {
        s_players.RemoveAll(p => p == null);
        return s_players;
    }

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player p in GetAllPlayers())
        {
            if (Vector3.Distance(p.transform.position, point) < range)
            {
                return true;
            }
        }
        return false;
    }
}
