using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Linq;
using UnityEngine;

namespace Selnovia
{
    /// <summary>
    /// Guilds: registers the guild system when the game starts, greets the
    /// local player on spawn, prefixes hover names with the guild tag and
    /// offers a console command to talk to one's guild.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    public static class GuildsRegister
    {
        private static void Postfix() { Guilds.Register(); }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    public static class GuildsHello
    {
        private static void Postfix(Player __instance)
        {
            // OnSpawned fires for every Player object, remote ones included; only the local
            // player's spawn triggers the greeting.
            if (__instance == Player.m_localPlayer) Guilds.Hello();
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
    public static class GuildTagName
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            // The patch covers every Character, so creatures pass through unchanged and only
            // players can get a tag.
            if (!(__instance is Player player)) return;
            string tag = Guilds.TagOf(player.GetPlayerID());
            // A null tag leaves the game's hover name as it is.
            if (tag != null) __result = tag + " " + __result;
        }
    }

    public class GuildChatCommand : ConsoleCommand
    {
        public override string Name => "g";
        public override string Help => "g <message>: talk to your guild";

        public override void Run(string[] args)
        {
            // With no arguments the message is an empty string.
            Guilds.Say(string.Join(" ", args));
        }

        public static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new GuildChatCommand());
        }
    }
}
