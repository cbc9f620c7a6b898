/*
 * Turns a returning worker into an occasional map discovery through a routed RPC round trip. Roll
 * runs on the client of the worker's owner, rolls a chance from the worker's Expedition skill and
 * sends the position and worker name to the server. OnAsk on the server collects labelled location
 * instances within 800 m and answers the asker with one of the nearest three, or with an empty
 * label. OnAnswer then reports that nothing was found, reports a site that is already pinned, or
 * adds a new pin. The handlers must be registered on each new ZRoutedRpc, which the Game.Start
 * postfix attempts.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Selnovia;

/// <summary>On a chance (better for skilled workers and on expeditions) a returning worker reports a site
/// nearby: the server picks one of the closest known locations within 800 m, and the owner's client pins it
/// on the map.</summary>
public static class Discoveries
{
    /// <summary>
    /// Ask carries a position and worker name to the server; Answer carries the chosen position,
    /// label and worker name back to the asking peer.
    /// </summary>
    private const string Ask = "CB_Discover";
    private const string Answer = "CB_Discovered";
    private static bool s_registered;
    /// <summary>
    /// Remembers which ZRoutedRpc instance already has the handlers. A repeat call on the same
    /// instance does nothing, while a newly created instance is registered again.
    /// </summary>
    private static ZRoutedRpc s_rpcFor;

    public static void Register()
    {
        if (ZRoutedRpc.instance == null || s_rpcFor == ZRoutedRpc.instance) return;   // a fresh manager each world
        s_rpcFor = ZRoutedRpc.instance;
        s_registered = true;
        ZRoutedRpc.instance.Register<Vector3, string>(Ask, OnAsk);
        ZRoutedRpc.instance.Register<Vector3, string, string>(Answer, OnAnswer);
    }

    /// <summary>Player-facing name of a location worth reporting, or null.</summary>
    private static string Label(string prefab)
    {
        if (string.IsNullOrEmpty(prefab)) return null;
        // dungeons and caves
        if (prefab.StartsWith("SunkenCrypt")) return "Sunken Crypt";
        if (prefab.StartsWith("Crypt")) return "Burial Chambers";
        if (prefab.StartsWith("TrollCave")) return "Troll Cave";
        if (prefab.StartsWith("MountainCave")) return "Frost Cave";
        if (prefab.StartsWith("Mistlands_DvergrTownEntrance")) return "Infested Mine";
        if (prefab.StartsWith("MorgenHole")) return "Morgen hole";
        if (prefab.StartsWith("CharredFortress")) return "Charred Fortress";
        // biome vendors and camps
        if (prefab == "Vendor_BlackForest") return "Haldor the trader";
        if (prefab.StartsWith("Hildir_camp")) return "Hildir's camp";
        if (prefab.StartsWith("BogWitch")) return "the Bog Witch";
        // main-boss altars
        if (prefab == "Eikthyrnir") return "Eikthyr's altar";
        if (prefab == "GDKing") return "the Elder's altar";
        if (prefab == "Bonemass") return "Bonemass's altar";
        if (prefab == "Dragonqueen") return "Moder's altar";
        if (prefab == "GoblinKing") return "Yagluth's altar";
        if (prefab.StartsWith("Mistlands_DvergrBossEntrance")) return "the Queen's lair";
        if (prefab.StartsWith("FaderLocation")) return "Fader's altar";
        // runestones
        if (prefab.StartsWith("Runestone")) return "a runestone";
        // Unmatched prefabs return null, and OnAsk skips them as not worth reporting.
        return null;
    }

    /// <summary>Called once per worker per return on the owner's client: a skill-weighted roll, then the
    /// server does the search.</summary>
    public static void Roll(ZDO worker, Vector3 near, bool expedition)
    {
        var pl = Player.m_localPlayer;
        // Only the client whose player owns the worker rolls, so other clients that see the same
        // ZDO send no requests of their own.
        if (pl == null || ZRoutedRpc.instance == null || worker.GetLong(Companions.ZOwner, 0L) != pl.GetPlayerID()) return;
        int skillLv = WorkerSkills.LevelOf(
            WorkerSkills.ParseSkills(worker.GetString("cb_skills", "")).GetValueSafe((int)Duties.Duty.Expedition));
        // Example: an expedition worker at skill level 3 gets 0.15 + 0.03 * 2 = 0.21; a
        // non-expedition worker at level 1 gets 0.04.
        float chance = (expedition ? 0.15f : 0.04f) + 0.03f * (skillLv - 1);
        if (Random.value > chance) return;
        string who = worker.GetString(ZDOVars.s_tamedName, "");
        // The name falls back from the tamed name, to the localized name of the prefab's
        // Character, to generic text.
        if (string.IsNullOrEmpty(who))
        {
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(worker.GetPrefab()) : null;
            var c = prefab != null ? prefab.GetComponent<Character>() : null;
            who = c != null ? Capture.Localize(c.m_name) : "A worker";
        }
        // Counted as soon as the roll succeeds, before the server answers, so a search that finds
        // nothing still adds to the tally.
        WorkerSkills.Tally(worker, "discoveries", 1);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Ask, near, who);
    }

    /// <summary>Server: one of the three nearest labelled locations within 800 m (flat distance), so repeat
    /// discoveries vary.</summary>
    private static void OnAsk(long sender, Vector3 near, string who)
    {
        if (ZoneSystem.instance == null) return;
        var found = new List<(float dist, Vector3 at, string label)>();
        foreach (var li in ZoneSystem.instance.m_locationInstances.Values)
        {
            string label = Label(li.m_location?.m_prefabName);
            if (label == null) continue;
            // Distance is measured on the XZ plane only, so height differences are ignored.
            float d = UnityEngine.Vector2.Distance(new UnityEngine.Vector2(li.m_position.x, li.m_position.z),
                                                   new UnityEngine.Vector2(near.x, near.z));
            if (d < 800f) found.Add((d, li.m_position, label));
        }
        if (found.Count == 0)
        {
            // The empty label tells OnAnswer that nothing was found; the position sent with it is
            // not read.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, Answer, Vector3.zero, "", who);
            return;
        }
        found.Sort((a, b) => a.dist.CompareTo(b.dist));
        // Random.Range with ints excludes the upper bound: with five candidates it picks index 0
        // to 2, and with two it picks 0 or 1.
        var pick = found[Random.Range(0, Mathf.Min(3, found.Count))];
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, Answer, pick.at, pick.label, who);
    }

    private static void OnAnswer(long sender, Vector3 at, string label, string who)
    {
        var pl = Player.m_localPlayer;
        if (pl == null || Minimap.instance == null) return;
        if (string.IsNullOrEmpty(label))
        {
            pl.Message(MessageHud.MessageType.TopLeft, $"{who} looked around but found nothing new.");
            return;
        }
        // Any existing pin within 20 m on the flat map counts as the same site, so a repeat
        // discovery only produces a message.
        foreach (var pin in Minimap.instance.m_pins)
            if (UnityEngine.Vector2.Distance(new UnityEngine.Vector2(pin.m_pos.x, pin.m_pos.z),
                                             new UnityEngine.Vector2(at.x, at.z)) < 20f)
            {
                pl.Message(MessageHud.MessageType.TopLeft, $"{who} passed {label} again (already on your map).");
                return;
            }
        Minimap.instance.AddPin(at, Minimap.PinType.Icon3, label, true, false);
        pl.Message(MessageHud.MessageType.Center, $"{who} found {label}!");
        pl.Message(MessageHud.MessageType.TopLeft, $"{who}'s expedition found {label}: pinned on your map.");
        Plugin.Log.LogInfo($"discovery: {who} found {label} at {at}");
    }
}

/// <summary>
/// Runs registration when a game session starts, so each new session's ZRoutedRpc gets the
/// handlers.
/// </summary>
[HarmonyPatch(typeof(Game), nameof(Game.Start))]
public static class DiscoveriesRegister
{
    [HarmonyPostfix]
    private static void Postfix() => Discoveries.Register();
}
