using HarmonyLib;
using UnityEngine;

namespace Selnovia;

// ===================================================================
//  The in-game chat window. Player lines and everything else the chat
//  prints go into ChatLog; Enter sends on the selected channel tab.
// ===================================================================

[HarmonyPatch(typeof(Terminal), "AddString", new[] { typeof(Splatform.PlatformUserID), typeof(string), typeof(Talker.Type), typeof(bool) })]
public static class ChatWindowPlayerLine
{
    [System.ThreadStatic] internal static bool s_inside;

    [HarmonyPrefix]
    private static void Prefix(Terminal __instance, Splatform.PlatformUserID user, string text, Talker.Type type)
    {
        if (__instance is not Chat) return;
        s_inside = true;
        try
        {
            if (!ZNet.TryGetPlayerByPlatformUserID(user, out ZNet.PlayerInfo who)) return;
            ZDO z = ZDOMan.instance != null && !who.m_characterID.IsNone()
                ? ZDOMan.instance.GetZDO(who.m_characterID) : null;
            long id = z != null ? z.GetLong(ZDOVars.s_playerID, 0L) : 0L;
            bool mine = Player.m_localPlayer != null && id == Player.m_localPlayer.GetPlayerID();

            int tab = type == Talker.Type.Shout   ? 1
                    : type == Talker.Type.Whisper ? 3
                    :                               0;
            string colour = type == Talker.Type.Shout ? "#ffd25a" : mine ? "#ffffff" : "#e0c88f";
            string body = type == Talker.Type.Whisper ? "<i>" + text + "</i>" : text;
            ChatLog.Add((Chan)tab, ChatLog.Who(who.m_name, id, colour) + " > " + body);
        }
        catch { /* chat must never fail to print */ }
    }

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
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }
}
