// Plain stand-in of Valheim's own classes: the console and chat (commands, printed lines to standard output), text input.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Something with a hover text (the crosshair tooltip).</summary>
public partial interface Hoverable
{
    string GetHoverText();
}

/// <summary>Something the player can use (E) or use an item on.</summary>
public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>Something that receives text from the text input (signs, names).</summary>
public partial interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

/// <summary>A one-line text box of the game's UI (holds its text; submit runs its callbacks).</summary>
public partial class GuiInputField : MonoBehaviour
{
    public string m_text = "";
    public bool m_focused;
    /// <summary>
    /// Nothing in this stub enforces characterLimit when text is set, unlike the game's input
    /// field, which cuts typed text to the limit; TextInput.OnEnter truncates on submit instead.
    /// </summary>
    public int characterLimit;

    public string text
    {
        get => m_text;
        set => m_text = value ?? "";
    }

    /// <summary>
    /// Only a flag is set here; the game's input field also takes keyboard focus and starts
    /// accepting typing.
    /// </summary>
    public void ActivateInputField()
    {
        m_focused = true;
    }

    public void DeactivateInputField()
    {
        m_focused = false;
    }
}

/// <summary>The base of the console and the chat: registered commands, a line buffer, printing.</summary>
public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate object ConsoleEventFailable(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    /// <summary>A typed line split into words, with the terminal it was typed into.</summary>
    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line ?? "";
            Context = context;
            Args = FullLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];
    }

    /// <summary>A console command; creating one registers it (by its lowercase name).</summary>
    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool RemoteCommand;
        public bool OnlyAdmin;
        public bool AlwaysRefreshTabOptions;
        public ConsoleEvent action;
        public ConsoleEventFailable actionFailable;
        public ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            this.action = action;
            Init(command, description, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, optionsFetcher,
                alwaysRefreshTabOptions, remoteCommand, onlyAdmin);
        }

        private void Init(string command, string description, bool isCheat, bool isNetwork, bool onlyServer, bool isSecret,
            bool allowInDevBuild, ConsoleOptionsFetcher optionsFetcher, bool alwaysRefreshTabOptions, bool remoteCommand, bool onlyAdmin)
        {
            Command = (command ?? "").ToLowerInvariant();
            Description = description ?? "";
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            m_tabOptionsFetcher = optionsFetcher;
            AlwaysRefreshTabOptions = alwaysRefreshTabOptions;
            RemoteCommand = remoteCommand;
            OnlyAdmin = onlyAdmin;
            commands[Command] = this;
        }

        /// <summary>Runs the command; returns false/a message when it failed, true otherwise.</summary>
        public object RunAction(ConsoleEventArgs args)
        {
            if (action != null)
            {
                action(args);
                return true;
            }
            return actionFailable != null ? actionFailable(args) : false;
        }

        /// <summary>Whether the command may run now (cheats enabled, server, admin).</summary>
        public bool IsValid(Terminal context, bool skipAllowedCheck = false)
        {
            if (skipAllowedCheck)
            {
                return true;
            }
            if (IsCheat && !m_cheat)
            {
                return false;
            }
            if (OnlyServer && ZNet.instance != null && !ZNet.instance.IsServer())
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>Every registered command by lowercase name.</summary>
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    /// <summary>Dev commands (cheats) on.</summary>
    public static bool m_cheat;
    public static bool s_terminalInitialized;

    public GuiInputField m_input;
    public GameObject m_chatWindow;
    public List<string> m_chatBuffer = new List<string>();
    public int m_maxBufferLength = 300;
    public bool m_focused;
    public string m_lastLine = "";

    public virtual void Awake()
    {
        InitTerminal();
        if (m_input == null)
        {
            m_input = HudBuild.Rect("Input", transform).gameObject.AddComponent<GuiInputField>();
        }
    }

    /// <summary>Registers the game's own commands once.</summary>
    public static void InitTerminal()
    {
        if (s_terminalInitialized)
        {
            return;
        }
        s_terminalInitialized = true;
        new ConsoleCommand("help", "Shows a list of console commands", args =>
        {
            List<string> names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string name in names)
            {
                ConsoleCommand c = commands[name];
                if (!c.IsSecret && c.IsValid(args.Context))
                {
                    args.Context.AddString(name + " - " + c.Description);
                }
            }
        });
        new ConsoleCommand("devcommands", "Toggles cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("say", "Chat message", args =>
        {
            if (Chat.instance != null && args.FullLine.Length > 4)
            {
                Chat.instance.SendText(Talker.Type.Normal, args.FullLine.Substring(4));
            }
        });
        new ConsoleCommand("s", "Shout message", args =>
        {
            if (Chat.instance != null && args.FullLine.Length > 2)
            {
                Chat.instance.SendText(Talker.Type.Shout, args.FullLine.Substring(2));
            }
        });
        new ConsoleCommand("w", "Whisper message", args =>
        {
            if (Chat.instance != null && args.FullLine.Length > 2)
            {
                Chat.instance.SendText(Talker.Type.Whisper, args.FullLine.Substring(2));
            }
        });
        new ConsoleCommand("echo", "Prints the text", args =>
        {
            args.Context.AddString(args.FullLine.Length > 5 ? args.FullLine.Substring(5) : "");
        });
    }

    /// <summary>Prints a line (and writes it to standard output).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(string text)
    {
        text = text ?? "";
        m_lastLine = text;
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > m_maxBufferLength)
        {
            m_chatBuffer.RemoveAt(0);
        }
        System.Console.Out.WriteLine(text);
        UpdateChat();
    }

    /// <summary>Prints what a player said.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(Splatform.PlatformUserID user, string text, Talker.Type type, bool timestamp = false)
    {
        string name = ZNet.TryGetPlayerByPlatformUserID(user, out ZNet.PlayerInfo info) ? info.m_name : user.ToString();
        string line;
        switch (type)
        {
            case Talker.Type.Shout:
                line = name + ": " + text.ToUpperInvariant();
                break;
            case Talker.Type.Whisper:
                line = name + ": (" + text.ToLowerInvariant() + ")";
                break;
            default:
                line = name + ": " + text;
                break;
        }
        if (timestamp)
        {
            line = "[" + DateTime.Now.ToString("HH:mm") + "] " + line;
        }
        AddString(line);
    }

    public virtual void UpdateChat()
    {
    }

    /// <summary>Prints a line.</summary>
    public void Print(string text)
    {
        AddString(text);
    }

    /// <summary>Parses "command args" and runs the registered command.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        text = text.Trim();
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (args.Length == 0)
        {
            return;
        }
        string name = args[0].ToLowerInvariant();
        if (!commands.TryGetValue(name, out ConsoleCommand command))
        {
            if (!silentFail)
            {
                AddString("'" + name + "' is not a recognized command. Type 'help' to see a list of valid commands.");
            }
            return;
        }
        if (!command.IsValid(this, skipAllowedCheck))
        {
            if (!silentFail)
            {
                AddString("'" + name + "' is not valid in the current context.");
            }
            return;
        }
        try
        {
            object result = command.RunAction(args);
            if (result is string message && !silentFail)
            {
                AddString(message);
            }
        }
        catch (Exception e)
        {
            AddString("Error running '" + name + "': " + e.GetType().Name + ": " + e.Message);
            Debug.LogException(e);
        }
    }

    /// <summary>What Enter does in the input box.</summary>
    public virtual void InputText()
    {
        string text = m_input != null ? m_input.text : "";
        if (m_input != null)
        {
            m_input.text = "";
        }
        AddString(text);
        TryRunCommand(text);
    }
}

/// <summary>The game console (F5).</summary>
public partial class Console : Terminal
{
    public static Console s_instance;
    public static bool s_visible;

    public static Console instance => s_instance;

    public override void Awake()
    {
        s_instance = this;
        base.Awake();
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
        return s_visible;
    }

    public void SetVisible(bool visible)
    {
        s_visible = visible;
        if (m_chatWindow != null)
        {
            m_chatWindow.SetActive(visible);
        }
    }

    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5))
        {
            SetVisible(!s_visible);
        }
        if (s_visible && Input.GetKeyDown(KeyCode.Return) && m_input != null && m_input.text.Length > 0)
        {
            InputText();
        }
    }
}

/// <summary>The chat: typed lines go to everyone near (Normal), everyone (Shout) or quietly (Whisper).</summary>
public partial class Chat : Terminal
{
    public static Chat s_instance;

    public static Chat instance => s_instance;

    public float m_hideTimer = 9999f;

    public override void Awake()
    {
        s_instance = this;
        base.Awake();
    }

    public void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public bool HasFocus()
    {
        return m_focused;
    }

    public void Update()
    {
        m_hideTimer += Time.deltaTime;
        if (Console.IsVisible() || TextInput.IsVisible())
        {
            return;
        }
        if (Input.GetKeyDown(KeyCode.Return))
        {
            if (m_focused)
            {
                m_focused = false;
                if (m_input != null && m_input.text.Length > 0)
                {
                    InputText();
                }
                m_input?.DeactivateInputField();
            }
            else
            {
                m_focused = true;
                m_hideTimer = 0f;
                m_input?.ActivateInputField();
            }
        }
        else if (m_focused && Input.GetKeyDown(KeyCode.Escape))
        {
            m_focused = false;
            m_input?.DeactivateInputField();
        }
    }

    /// <summary>Enter in the chat box: "/cmd" runs a command, anything else is said aloud.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void InputText()
    {
        string text = m_input != null ? m_input.text : "";
        if (m_input != null)
        {
            m_input.text = "";
        }
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        text = text[0] == '/' ? text.Substring(1) : "say " + text;
        TryRunCommand(text, false, false);
    }

    /// <summary>Says a line as the local player.</summary>
    public void SendText(Talker.Type type, string text)
    {
        Player p = Player.m_localPlayer;
        Vector3 at = p != null ? p.GetHeadPoint() : Vector3.zero;
        if (type == Talker.Type.Shout && p != null)
        {
            at = p.transform.position;
        }
        OnNewChatMessage(p != null ? p.gameObject : null, ZNet.GetUID(), at, type, ZNet.LocalPlatformUserID, text);
    }

    /// <summary>A chat line arrived: shown in the chat (and on standard output).</summary>
    public void OnNewChatMessage(GameObject go, long senderID, Vector3 pos, Talker.Type type, Splatform.PlatformUserID user, string text)
    {
        m_hideTimer = 0f;
        AddString(user, text, type, false);
    }
}

/// <summary>Lets a character say things (chat bubbles).</summary>
public partial class Talker : MonoBehaviour
{
    public enum Type
    {
        Whisper,
        Normal,
        Shout,
    }
}

/// <summary>The modal text box that asks for a name or a sign's text.</summary>
public partial class TextInput : MonoBehaviour
{
    public static TextInput s_instance;

    /// <summary>The text box (made on first use when the host didn't create one).</summary>
    public static TextInput instance => s_instance != null ? s_instance : new GameObject("_TextInput").AddComponent<TextInput>();

    public GameObject m_panel;
    public GuiInputField m_inputField;
    public string m_topic = "";
    public TextReceiver m_queuedSign;
    public bool m_visible;
    public int m_charLimit;

    public void Awake()
    {
        s_instance = this;
        if (m_panel == null)
        {
            m_panel = HudBuild.Node("panel", transform);
            m_panel.SetActive(false);
        }
        if (m_inputField == null)
        {
            m_inputField = HudBuild.Rect("Input", transform).gameObject.AddComponent<GuiInputField>();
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

    /// <summary>Opens the box for a receiver; Enter hands it the text.</summary>
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic ?? "";
        m_charLimit = charLimit;
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sign != null ? sign.GetText() ?? "" : "";
        m_inputField.ActivateInputField();
        m_visible = true;
        if (m_panel != null)
        {
            m_panel.SetActive(true);
        }
    }

    public void Hide()
    {
        m_visible = false;
        m_inputField?.DeactivateInputField();
        if (m_panel != null)
        {
            m_panel.SetActive(false);
        }
    }

    /// <summary>Submits the current text to the receiver and closes.</summary>
    public void OnEnter()
    {
        string text = m_inputField.text;
        if (m_charLimit > 0 && text.Length > m_charLimit)
        {
            text = text.Substring(0, m_charLimit);
        }
        TextReceiver sign = m_queuedSign;
        m_queuedSign = null;
        Hide();
        sign?.SetText(text);
    }

    public void OnCancel()
    {
        m_queuedSign = null;
        Hide();
    }

    public void Update()
    {
        if (!m_visible)
        {
            return;
        }
        if (Input.GetKeyDown(KeyCode.Return))
        {
            OnEnter();
        }
        else if (Input.GetKeyDown(KeyCode.Escape))
        {
            OnCancel();
        }
    }
}
