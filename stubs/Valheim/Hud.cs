// Plain stand-in of Valheim's own classes: the HUD, messages, damage numbers, enemy huds, minimap, menu, camera, tooltips.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Builds the plain UI objects the stand-in huds hold.</summary>
public static partial class HudBuild
{
    public static RectTransform Rect(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rt = go.GetComponent<RectTransform>();
        if (parent != null)
        {
            rt.SetParent(parent, false);
        }
        return rt;
    }

    public static GameObject Node(string name, Transform parent)
    {
        return Rect(name, parent).gameObject;
    }

    public static TextMeshProUGUI Text(string name, Transform parent)
    {
        return Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
    }

    public static Image Image(string name, Transform parent)
    {
        return Rect(name, parent).gameObject.AddComponent<Image>();
    }

    public static RawImage RawImage(string name, Transform parent)
    {
        return Rect(name, parent).gameObject.AddComponent<RawImage>();
    }

    public static Button Button(string name, Transform parent)
    {
        RectTransform rt = Rect(name, parent);
        rt.gameObject.AddComponent<Image>();
        return rt.gameObject.AddComponent<Button>();
    }

    /// <summary>Localizes a text when the game's localization is there.</summary>
    public static string Localize(string text)
    {
        return Localization.instance != null && text != null && text.Contains("$") ? Localization.instance.Localize(text) : text;
    }
}

/// <summary>On-screen messages (top left and center); what they show goes to standard output.</summary>
public partial class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud s_instance;

    public static MessageHud instance => s_instance;

    public TextMeshProUGUI m_messageText;
    public TextMeshProUGUI m_messageCenterText;
    public string m_lastMessage = "";
    public MessageType m_lastType;

    public void Awake()
    {
        s_instance = this;
        if (m_messageText == null)
        {
            m_messageText = HudBuild.Text("TopLeftMessage", transform);
        }
        if (m_messageCenterText == null)
        {
            m_messageCenterText = HudBuild.Text("CenterMessage", transform);
        }
    }

    public void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    /// <summary>Shows a message (and writes it to standard output).</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool localize = true)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        string shown = localize ? HudBuild.Localize(text) : text;
        if (amount > 1)
        {
            shown += " x" + amount;
        }
        m_lastMessage = shown;
        m_lastType = type;
        // The text is set on the label at once and replaces whatever was shown before. Valheim's
        // MessageHud queues top-left messages and fades them out, and it shows the icon, which
        // this stub never uses.
        if (type == MessageType.Center)
        {
            m_messageCenterText.text = shown;
        }
        else
        {
            m_messageText.text = shown;
        }
        System.Console.Out.WriteLine(shown);
    }

    public void ShowBiomeFoundMsg(string text, bool playStinger)
    {
        // playStinger is ignored, and the biome text goes out as an ordinary center message.
        // Valheim's own method queues a separate biome message and can play a sound.
        ShowMessage(MessageType.Center, text);
    }
}

/// <summary>The player's HUD roots (health, food, stamina, eitr, guardian power).</summary>
public partial class Hud : MonoBehaviour
{
    public static Hud s_instance;

    public static Hud instance => s_instance;

    public GameObject m_rootObject;
    public RectTransform m_healthPanel;
    public RectTransform m_foodBarRoot;
    public RectTransform m_staminaBar2Root;
    public RectTransform m_eitrBarRoot;
    public RectTransform m_gpRoot;
    public Image[] m_foodIcons = new Image[0];
    public TextMeshProUGUI m_hoverName;

    public void Awake()
    {
        s_instance = this;
        if (m_rootObject == null)
        {
            m_rootObject = HudBuild.Node("hudroot", transform);
        }
        Transform root = m_rootObject.transform;
        if (m_healthPanel == null)
        {
            m_healthPanel = HudBuild.Rect("HealthPanel", root);
        }
        if (m_foodBarRoot == null)
        {
            m_foodBarRoot = HudBuild.Rect("FoodBar", root);
        }
        if (m_staminaBar2Root == null)
        {
            m_staminaBar2Root = HudBuild.Rect("StaminaBar", root);
        }
        if (m_eitrBarRoot == null)
        {
            m_eitrBarRoot = HudBuild.Rect("EitrBar", root);
        }
        if (m_gpRoot == null)
        {
            m_gpRoot = HudBuild.Rect("GuardianPower", root);
        }
        if (m_foodIcons == null || m_foodIcons.Length == 0)
        {
            m_foodIcons = new Image[3];
            for (int i = 0; i < 3; i++)
            {
                m_foodIcons[i] = HudBuild.Image("food" + i, m_foodBarRoot);
            }
        }
        if (m_hoverName == null)
        {
            m_hoverName = HudBuild.Text("HoverName", root);
        }
    }

    public void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    /// <summary>Shows the hover text of what the local player looks at.</summary>
    public void Update()
    {
        Player p = Player.m_localPlayer;
        GameObject hover = p != null ? p.GetHoverObject() : null;
        Hoverable h = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = h != null ? h.GetHoverText() : "";
    }
}

/// <summary>The hotbar (looks only).</summary>
public partial class HotkeyBar : MonoBehaviour
{
}

/// <summary>The key hint rows at the screen's bottom right.</summary>
public partial class KeyHints : MonoBehaviour
{
    public static KeyHints s_instance;

    public static KeyHints instance => s_instance;

    public GameObject m_buildHints;
    public GameObject m_combatHints;
    public GameObject m_inventoryHints;
    public GameObject m_inventoryWithContainerHints;
    public GameObject m_fishingHints;
    public GameObject m_barberHints;
    public GameObject m_radialHints;

    public void Awake()
    {
        s_instance = this;
        m_buildHints = m_buildHints ?? HudBuild.Node("BuildHints", transform);
        m_combatHints = m_combatHints ?? HudBuild.Node("CombatHints", transform);
        m_inventoryHints = m_inventoryHints ?? HudBuild.Node("InventoryHints", transform);
        m_inventoryWithContainerHints = m_inventoryWithContainerHints ?? HudBuild.Node("InventoryWithContainerHints", transform);
        m_fishingHints = m_fishingHints ?? HudBuild.Node("FishingHints", transform);
        m_barberHints = m_barberHints ?? HudBuild.Node("BarberHints", transform);
        m_radialHints = m_radialHints ?? HudBuild.Node("RadialHints", transform);
    }

    public void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }
}

/// <summary>Health bars and names over creatures near the player.</summary>
public partial class EnemyHud : MonoBehaviour
{
    /// <summary>One creature's hud.</summary>
    public partial class HudData
    {
        public Character m_character;
        public BaseAI m_ai;
        public GameObject m_gui;
        public GameObject m_healthRoot;
        public RectTransform m_level2;
        public RectTransform m_level3;
        public RectTransform m_alerted;
        public RectTransform m_aware;
        public TextMeshProUGUI m_name;
    }

    public static EnemyHud s_instance;

    public static EnemyHud instance => s_instance;

    public GameObject m_hudRoot;
    public float m_maxShowDistance = 10f;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public void Awake()
    {
        s_instance = this;
        if (m_hudRoot == null)
        {
            m_hudRoot = HudBuild.Node("EnemyHuds", transform);
        }
    }

    public void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            return;
        }
        UpdateHuds(p, null, Time.deltaTime);
    }

    /// <summary>Whether a character's hud shows now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestShow(Character c, bool isVisible)
    {
        Player p = Player.m_localPlayer;
        if (c == null || p == null || c == p || c.IsDead())
        {
            return false;
        }
        float dist = Vector3.Distance(p.transform.position, c.transform.position);
        if (c.IsBoss())
        {
            return isVisible;
        }
        return isVisible && dist < m_maxShowDistance;
    }

    /// <summary>Creates, updates and removes the huds of the characters near the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, Character mount, float dt)
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == player || m_huds.ContainsKey(c) || !TestShow(c, true))
            {
                continue;
            }
            HudData hud = new HudData { m_character = c, m_ai = c.GetBaseAI() };
            hud.m_gui = HudBuild.Node("hud_" + c.m_name, m_hudRoot.transform);
            hud.m_healthRoot = HudBuild.Node("Health", hud.m_gui.transform);
            hud.m_level2 = HudBuild.Rect("level_2", hud.m_gui.transform);
            hud.m_level3 = HudBuild.Rect("level_3", hud.m_gui.transform);
            hud.m_alerted = HudBuild.Rect("Alerted", hud.m_gui.transform);
            hud.m_aware = HudBuild.Rect("Aware", hud.m_gui.transform);
            hud.m_name = HudBuild.Text("Name", hud.m_gui.transform);
            m_huds[c] = hud;
        }
        List<Character> gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> kv in m_huds)
        {
            Character c = kv.Key;
            HudData hud = kv.Value;
            if (c == null || !TestShow(c, true))
            {
                gone.Add(c);
                if (hud.m_gui != null)
                {
                    Object.Destroy(hud.m_gui);
                }
                continue;
            }
            hud.m_gui.SetActive(true);
            hud.m_name.text = c.GetHoverName();
            hud.m_level2.gameObject.SetActive(c.GetLevel() == 2);
            hud.m_level3.gameObject.SetActive(c.GetLevel() == 3);
            hud.m_alerted.gameObject.SetActive(hud.m_ai != null && hud.m_ai.IsAlerted());
        }
        foreach (Character c in gone)
        {
            m_huds.Remove(c);
        }
    }
}

/// <summary>Floating damage numbers (kept as the last shown text).</summary>
public partial class DamageText : MonoBehaviour
{
    public enum TextType
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Heal,
        TooHard,
        Blocked,
        Bonus,
    }

    public static DamageText s_instance;

    public static DamageText instance => s_instance;

    public string m_lastText = "";
    public TextType m_lastType;
    public Vector3 m_lastPos;

    public void Awake()
    {
        s_instance = this;
    }

    public void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
        TextType t = TextType.Normal;
        switch (type)
        {
            case HitData.DamageModifier.Resistant:
            case HitData.DamageModifier.VeryResistant:
            case HitData.DamageModifier.SlightlyResistant:
                t = TextType.Resistant;
                break;
            case HitData.DamageModifier.Weak:
            case HitData.DamageModifier.VeryWeak:
            case HitData.DamageModifier.SlightlyWeak:
                t = TextType.Weak;
                break;
            case HitData.DamageModifier.Immune:
                t = TextType.Immune;
                break;
        }
        ShowText(t, pos, dmg, player);
    }

    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false)
    {
        ShowText(type, pos, Mathf.CeilToInt(dmg).ToString(), player);
    }

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        m_lastType = type;
        m_lastPos = pos;
        m_lastText = text ?? "";
    }
}

/// <summary>The map: images, biome names and pins.</summary>
public partial class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large,
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea,
        Hildir1,
        Hildir2,
    }

    /// <summary>One pin on the map.</summary>
    public partial class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public string m_author = "";
        public bool m_checked;
    }

    public static Minimap s_instance;

    public static Minimap instance => s_instance;

    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinRootLarge;
    public RectTransform m_pinNameRootSmall;
    public RectTransform m_pinNameRootLarge;
    public TMP_Text m_biomeNameSmall;
    public TMP_Text m_biomeNameLarge;
    public Material m_mapSmallShader;
    public Material m_mapLargeShader;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public List<PinData> m_pins = new List<PinData>();
    public MapMode m_mode = MapMode.Small;
    public Heightmap.Biome m_biome;

    public void Awake()
    {
        s_instance = this;
        if (m_smallRoot == null)
        {
            m_smallRoot = HudBuild.Node("small", transform);
        }
        if (m_largeRoot == null)
        {
            m_largeRoot = HudBuild.Node("large", transform);
            m_largeRoot.SetActive(false);
        }
        if (m_mapImageSmall == null)
        {
            m_mapImageSmall = HudBuild.RawImage("map", m_smallRoot.transform);
        }
        if (m_mapImageLarge == null)
        {
            m_mapImageLarge = HudBuild.RawImage("map", m_largeRoot.transform);
        }
        if (m_mapSmallShader == null)
        {
            m_mapSmallShader = new Material(Shader.Find("Standard"));
        }
        if (m_mapLargeShader == null)
        {
            m_mapLargeShader = new Material(Shader.Find("Standard"));
        }
        m_mapImageSmall.material = m_mapSmallShader;
        m_mapImageLarge.material = m_mapLargeShader;
        if (m_pinRootSmall == null)
        {
            m_pinRootSmall = HudBuild.Rect("pin_root", m_mapImageSmall.transform);
        }
        if (m_pinRootLarge == null)
        {
            m_pinRootLarge = HudBuild.Rect("pin_root", m_mapImageLarge.transform);
        }
        if (m_pinNameRootSmall == null)
        {
            m_pinNameRootSmall = HudBuild.Rect("pin_name_root", m_mapImageSmall.transform);
        }
        if (m_pinNameRootLarge == null)
        {
            m_pinNameRootLarge = HudBuild.Rect("pin_name_root", m_mapImageLarge.transform);
        }
        if (m_biomeNameSmall == null)
        {
            m_biomeNameSmall = HudBuild.Text("biome", m_smallRoot.transform);
        }
        if (m_biomeNameLarge == null)
        {
            m_biomeNameLarge = HudBuild.Text("biome", m_largeRoot.transform);
        }
    }

    public void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public static bool IsOpen()
    {
        return s_instance != null && s_instance.m_mode == MapMode.Large;
    }

    public static bool InTextInput()
    {
        // Always false in this stub. Valheim's Minimap reports true while the large map's pin-name
        // field is being typed in, so code that checks this never sees map text input here.
        return false;
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        SetMapMode(MapMode.Small);
    }

    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.M) && Player.m_localPlayer != null && Player.m_localPlayer.TakeInput())
        {
            SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        }
        // This runs every frame, even while the map is closed. Valheim reads its bound "Map" input
        // rather than a fixed M key, so rebinding has no effect in this stub.
        UpdateBiome(Player.m_localPlayer);
    }

    /// <summary>Shows the name of the biome the player is in (and tells the player when it is new).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBiome(Player player)
    {
        if (player == null)
        {
            return;
        }
        Heightmap.Biome biome = Heightmap.FindBiome(player.transform.position);
        if (biome == m_biome && m_biomeNameSmall.text.Length > 0)
        {
            return;
        }
        m_biome = biome;
        string name = "$biome_" + biome.ToString().ToLowerInvariant();
        string text = HudBuild.Localize(name);
        m_biomeNameSmall.text = text;
        m_biomeNameLarge.text = text;
        if (!player.m_knownBiome.Contains(name))
        {
            player.m_knownBiome.Add(name);
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowBiomeFoundMsg(text, true);
            }
        }
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = "")
    {
        PinData pin = new PinData
        {
            m_pos = pos,
            m_type = type,
            m_name = name ?? "",
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author ?? "",
        };
        m_pins.Add(pin);
        return pin;
    }
}

/// <summary>The in-game menu (Escape).</summary>
public partial class Menu : MonoBehaviour
{
    public static Menu s_instance;

    public GameObject m_root;
    public bool m_visible;

    public void Awake()
    {
        s_instance = this;
        if (m_root == null)
        {
            m_root = HudBuild.Node("Menu", transform);
            m_root.SetActive(false);
        }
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
        return s_instance != null && s_instance.m_visible;
    }

    public void Show()
    {
        m_visible = true;
        m_root.SetActive(true);
    }

    public void Hide()
    {
        m_visible = false;
        m_root.SetActive(false);
    }

    /// <summary>Escape opens and closes the menu (unless another window takes it).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape))
        {
            return;
        }
        if (m_visible)
        {
            Hide();
            return;
        }
        // Escape does nothing while any of these windows is open or chat has focus. When the menu
        // is already visible, the earlier branch hides it first, whatever else is open.
        if (InventoryGui.IsVisible() || TextInput.IsVisible() || Console.IsVisible() || Minimap.IsOpen()
            || (Chat.instance != null && Chat.instance.HasFocus()))
        {
            return;
        }
        Show();
    }
}

/// <summary>The game camera: follows the local player; frees the cursor while a window is open.</summary>
public partial class GameCamera : MonoBehaviour
{
    public static GameCamera s_instance;

    public static GameCamera instance => s_instance;

    public Camera m_camera;
    public float m_distance = 4f;
    public bool m_mouseCapture;
    public float m_shakeIntensity;
    public float m_shakeTimer;

    public void Awake()
    {
        s_instance = this;
        m_camera = GetComponent<Camera>();
    }

    public void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public void LateUpdate()
    {
        UpdateMouseCapture();
        Player p = Player.m_localPlayer;
        if (p != null)
        {
            Vector3 look = p.GetLookDir();
            transform.position = p.GetEyePoint() - look * m_distance;
            transform.rotation = Quaternion.LookRotation(look);
        }
        if (m_shakeTimer > 0f)
        {
            m_shakeTimer -= Time.deltaTime;
        }
    }

    /// <summary>Locks the cursor while playing, frees it while a window is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible()
            || Minimap.IsOpen() || (Chat.instance != null && Chat.instance.HasFocus());
        m_mouseCapture = !free;
        // The cursor state follows only these window checks, and they are rechecked every frame.
        // No other setting in this stub changes when the mouse is freed.
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        if (free)
        {
            ZCursor.Show();
        }
        else
        {
            ZCursor.Hide();
        }
    }

    /// <summary>
    /// The continous flag is ignored. A hit in range sets the timer back to one second and keeps
    /// the larger of the old intensity and the new one, which falls off linearly with distance. For
    /// example, strength 2 at half the range gives 1. The stub never applies the shake to the
    /// camera.
    /// </summary>
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            return;
        }
        float dist = Vector3.Distance(point, p.transform.position);
        if (dist > range)
        {
            return;
        }
        m_shakeIntensity = Mathf.Max(m_shakeIntensity, strength * (1f - dist / range));
        m_shakeTimer = 1f;
    }
}

/// <summary>A hover tooltip on a UI element; the shared popup has a "Topic" and a "Text" label.</summary>
public partial class UITooltip : MonoBehaviour
{
    public static UITooltip m_current;
    public static GameObject m_tooltip;

    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;
    public string m_text = "";
    public string m_topic = "";

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic ?? "";
        m_text = text ?? "";
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
        if (m_current == this && m_tooltip != null)
        {
            UpdateTextElements();
        }
    }

    public void UpdateTextElements()
    {
        Transform topic = m_tooltip.transform.Find("Topic");
        Transform text = m_tooltip.transform.Find("Text");
        if (topic != null)
        {
            topic.GetComponent<TMP_Text>().text = HudBuild.Localize(m_topic);
        }
        if (text != null)
        {
            text.GetComponent<TMP_Text>().text = HudBuild.Localize(m_text);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (m_current == this && m_tooltip != null && m_tooltip.activeSelf)
        {
            UpdateTextElements();
        }
    }
}
