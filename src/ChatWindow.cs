using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Selnovia;

// ===================================================================
//  The in-game chat window. Player lines and everything else the chat
//  prints go into ChatLog; Enter sends on the selected channel tab.
// ===================================================================

[HarmonyPatch(typeof(Terminal), "AddString", new[] { typeof(Splatform.PlatformUserID), typeof(string), typeof(Talker.Type), typeof(bool) })]
public static class ChatWindowPlayerLine
{
    // Set only while the player-line overload runs, so ChatWindowSystemLine skips any line printed
    // inside it and that line is not also logged under System.
    [System.ThreadStatic] internal static bool s_inside;

    [HarmonyPrefix]
    private static void Prefix(Terminal __instance, Splatform.PlatformUserID user, string text, Talker.Type type)
    {
        if (__instance is not Chat) return;
        s_inside = true;
        try
        {
            // The early return still leaves s_inside set; the finalizer clears it.
            if (!ZNet.TryGetPlayerByPlatformUserID(user, out ZNet.PlayerInfo who)) return;
            ZDO z = ZDOMan.instance != null && !who.m_characterID.IsNone()
                ? ZDOMan.instance.GetZDO(who.m_characterID) : null;
            // With no character ZDO the id is 0, so the line is never marked as the local
            // player's.
            long id = z != null ? z.GetLong(ZDOVars.s_playerID, 0L) : 0L;
            bool mine = Player.m_localPlayer != null && id == Player.m_localPlayer.GetPlayerID();

            // Shouts show on the Server tab, whispers on Whisper, and every other type on Local.
            Chan tab = type == Talker.Type.Shout   ? Chan.Server
                     : type == Talker.Type.Whisper ? Chan.Whisper
                     :                               Chan.Local;
            string colour = type == Talker.Type.Shout ? "#ffd25a" : mine ? "#ffffff" : "#e0c88f";
            string body = type == Talker.Type.Whisper ? "<i>" + text + "</i>" : text;
            ChatLog.Add(tab, ChatLog.Who(who.m_name, id, colour) + " > " + body);
        }
        catch { /* chat must never fail to print */ }
    }

    // Runs after the original even when it throws, so the flag cannot stay set and swallow later
    // System lines.
    [HarmonyFinalizer]
    private static void Finalizer() { s_inside = false; }
}

// System — everything else Terminal prints
[HarmonyPatch(typeof(Terminal), "AddString", new[] { typeof(string) })]
public static class ChatWindowSystemLine
{
    [HarmonyPrefix]
    private static void Prefix(Terminal __instance, string text)
    {
        // Terminal is also the console, so only the Chat instance is logged.
        if (__instance is not Chat || ChatWindowPlayerLine.s_inside || string.IsNullOrEmpty(text)) return;
        ChatLog.Add(Chan.System, "<color=#a9b4c2>" + text + "</color>");
    }
}

// What Enter does.
//  - Empty lines, slash commands and the Local tab go to the game as usual.
//  - Server and Whisper become the game's /s and /w commands.
//  - Guild goes to the guild.
[HarmonyPatch(typeof(Chat), "InputText")]
public static class ChatWindowSend
{
    [HarmonyPrefix]
    private static bool Prefix(Chat __instance)
    {
        if (!ChatWindow.IsOpen) return true;
        string text = __instance.m_input.text;
        // Returning true lets the game's own InputText handle the line.
        if (string.IsNullOrEmpty(text) || text[0] == '/') return true;
        switch (ChatWindow.Current)
        {
            case Chan.Server:
                __instance.TryRunCommand("s " + text, true, false);
                return false;
            case Chan.Whisper:
                __instance.TryRunCommand("w " + text, true, false);
                return false;
            case Chan.Guild:
                Guilds.Say(text);
                return false;
            default:
                return true;
        }
    }
}

// While the chat window is open the cursor stays free, so the text box
// can be clicked.
[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
public static class ChatWindowCursor
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        if (!ChatWindow.IsOpen) return;
        // As a postfix this runs after the game has set the cursor, so it wins while the window is
        // open.
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }
}

// The window is made with each game, under the game's chat, when the ChatWindow setting is on.
[HarmonyPatch(typeof(Game), "Start")]
public static class ChatWindowCreate
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        // The Instance check keeps a second window from being added to the same chat.
        if (Plugin.ChatWindow.Value && Chat.instance != null && GUIManager.CustomGUIFront != null && ChatWindow.Instance == null)
            Chat.instance.gameObject.AddComponent<ChatWindow>();
    }
}

/// <summary>The tabbed chat window: a tab per channel with its unread count, the channel's lines, the online members and the game chat's input.</summary>
public class ChatWindow : MonoBehaviour
{
    public static ChatWindow Instance;
    public static bool IsOpen { get; private set; }
    public static Chan Current { get; private set; } = Chan.Local;

    private const float Wd = 760f, Ht = 400f, ListW = 540f;
    private const int Rows = 14;
    private static readonly Chan[] Tabs = { Chan.Local, Chan.Server, Chan.Guild, Chan.Whisper, Chan.System };
    private GameObject m_panel, m_body;
    private int m_drawn = -1;
    private float m_nextDraw;

    private void Awake()
    {
        Instance = this;
        m_panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
            Vector2.zero, Vector2.zero, Vector2.zero, Wd, Ht, false);
        m_panel.name = "cb_chat";
        RectTransform rt = (RectTransform)m_panel.transform;
        rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
        rt.anchoredPosition = new Vector2(20f, 140f);
        m_body = new GameObject("body", typeof(RectTransform));
        m_body.transform.SetParent(m_panel.transform, false);
        RectTransform bt = (RectTransform)m_body.transform;
        bt.anchorMin = Vector2.zero; bt.anchorMax = Vector2.one;
        bt.offsetMin = bt.offsetMax = Vector2.zero;

        // The game's own input box sits along the bottom, so Enter still goes through Chat.InputText.
        RectTransform input = (RectTransform)Chat.instance.m_input.transform;
        // With worldPositionStays false, the input keeps its local values, which are set next.
        input.SetParent(m_panel.transform, false);
        input.anchorMin = input.anchorMax = input.pivot = Vector2.zero;
        input.anchoredPosition = new Vector2(20f, 18f);
        input.sizeDelta = new Vector2(ListW, 32f);
        m_panel.SetActive(false);
        Plugin.Log.LogInfo("chat window: on");
    }

    private void OnDestroy()
    {
        // Only the current instance clears the statics, so a stale window being destroyed cannot
        // close a newer one.
        if (Instance == this) { Instance = null; IsOpen = false; }
        if (m_panel != null) Destroy(m_panel);
    }

    private void Update()
    {
        if (!IsOpen)
        {
            // Enter opens the window, as it opens the game's chat.
            if (ZInput.GetKeyDown(KeyCode.Return, true) && !Console.IsVisible() && !TextInput.IsVisible()) Open();
            return;
        }
        if (ZInput.GetKeyDown(KeyCode.Escape, true)) { Close(); return; }
        // A new line redraws at once; the member list every two seconds.
        if (ChatLog.Version != m_drawn || Time.time > m_nextDraw) Draw();
    }

    private void Open()
    {
        IsOpen = true;
        m_panel.SetActive(true);
        m_panel.transform.SetAsLastSibling();
        // Opening counts the current tab's lines as read.
        ChatLog.Seen(Current);
        Chat.instance.m_input.ActivateInputField();
        Draw();
    }

    private void Close()
    {
        IsOpen = false;
        m_panel.SetActive(false);
    }

    /// <summary>Switches to a channel's tab, which counts its lines as read.</summary>
    private void Show(Chan c)
    {
        Current = c;
        ChatLog.Seen(c);
        Draw();
    }

    private void Draw()
    {
        m_drawn = ChatLog.Version;
        m_nextDraw = Time.time + 2f;
        // Everything under the body is rebuilt on each draw; Destroy only removes the old children
        // at the end of the frame.
        foreach (Transform child in m_body.transform) Destroy(child.gameObject);

        // Each of the 5 tabs gets 540 / 5 = 108 wide, drawn 102 wide with a 6 gap.
        float tw = ListW / Tabs.Length;
        for (int i = 0; i < Tabs.Length; i++)
        {
            Chan c = Tabs[i];
            int unread = ChatLog.Unread(c);
            string label = (c == Current ? "<color=#ffcc66>" + c + "</color>" : c.ToString())
                + (unread > 0 ? " <color=#ffcc66>(" + unread + ")</color>" : "");
            // c is declared inside the loop, so each button's closure keeps its own channel.
            Button(label, 20f + i * tw, 16f, tw - 6f, 30f, () => Show(c));
        }
        List<string> lines = ChatLog.Lines(Current);
        // Only the newest Rows lines are shown; with 20 lines the first 6 are skipped, with fewer
        // than 14 none are.
        Label(string.Join("\n", lines.Skip(Math.Max(0, lines.Count - Rows)).ToArray()),
            20f, 54f, ListW, Ht - 112f, 14, TextAnchor.LowerLeft);

        // The member column starts at 576 and is 760 - 540 - 56 = 164 wide.
        Label("<color=#ffcc66>Online</color>", ListW + 36f, 16f, Wd - ListW - 56f, 26f, 16, TextAnchor.UpperLeft);
        Label(string.Join("\n", Members().ToArray()), ListW + 36f, 46f, Wd - ListW - 56f, Ht - 66f, 14, TextAnchor.UpperLeft);
    }

    /// <summary>The players online, each with the guild tag ahead of the name.</summary>
    private static List<string> Members()
    {
        List<string> names = new List<string>();
        HashSet<long> seen = new HashSet<long>();
        Player me = Player.m_localPlayer;
        if (me != null)
        {
            seen.Add(me.GetPlayerID());
            names.Add(ChatLog.Who(me.GetPlayerName(), me.GetPlayerID(), "#ffffff"));
        }
        if (ZNet.instance == null || ZDOMan.instance == null) return names;
        foreach (ZNet.PlayerInfo p in ZNet.instance.GetPlayerList())
        {
            ZDO z = p.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(p.m_characterID);
            long id = z != null ? z.GetLong(ZDOVars.s_playerID, 0L) : 0L;
            // An id of 0 is listed every time, since it cannot be told apart; a known id is listed
            // once, and seen.Add returns false for one already there, including the local player.
            if (id == 0L || seen.Add(id)) names.Add(ChatLog.Who(p.m_name, id, "#e0c88f"));
        }
        return names;
    }

    private void Label(string text, float x, float y, float w, float h, int size, TextAnchor align)
    {
        GameObject go = GUIManager.Instance.CreateText(text, m_body.transform,
            new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
            GUIManager.Instance.AveriaSerifBold, size,
            new Color(0.93f, 0.89f, 0.8f), true, Color.black, w, h, false);
        Place(go, x, y, w, h);
        Text t = go.GetComponent<Text>();
        t.alignment = align;
        t.supportRichText = true;
        t.raycastTarget = false;
        t.horizontalOverflow = HorizontalWrapMode.Wrap;
        t.verticalOverflow = VerticalWrapMode.Overflow;
    }

    private void Button(string text, float x, float y, float w, float h, UnityAction click)
    {
        GameObject b = GUIManager.Instance.CreateButton(text, m_body.transform,
            new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, w, h);
        Place(b, x, y, w, h);
        Text t = b.GetComponentInChildren<Text>();
        if (t != null) { t.supportRichText = true; t.fontSize = 14; }
        b.GetComponent<Button>().onClick.AddListener(click);
    }

    private static void Place(GameObject go, float x, float y, float w, float h)
    {
        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
        // y counts down from the panel's top-left corner, hence the minus sign.
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
    }
}
