using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Selnovia;

// ---------- claims ----------
//
// A Private Area IS the claim: whatever it covers belongs to its owner and whoever they permit.
// Build across a boundary and it refuses the piece ("too close"). A town shrine just means
// somebody lives here, so the buffer is a plain circle.

public static class Protection
{
    public static long ActingFor;

    private static float s_onlineAt;

    const string WardKey = "cb_ward_";      // WardKey + owner + "_" + uid, set on the world

    // Routed RPC up to whoever hosts the world.
    const string LogRpc = "CB_WardLog";
    const string NoteRpc = "CB_WardNote";
    const string AskRpc = "CB_WardLogAsk";
    const string AnswerRpc = "CB_WardLogAnswer";

    static bool s_registered;
    static ZRoutedRpc s_rpcFor;

    public static long PlayerIdOf(ZDO z)
    {
        if (z == null) return 0;
        long id = z.GetLong(ZDOVars.s_playerID, 0);
        // Without a player id the owner of a companion or tame stands in, so their hits count as
        // the owner's.
        return id != 0 ? id : z.GetLong(Companions.ZOwner, 0);
    }

    public static long AttackerOf(HitData hit)
    {
        if (hit == null || hit.m_attacker.IsNone() || ZDOMan.instance == null) return 0;
        return PlayerIdOf(ZDOMan.instance.GetZDO(hit.m_attacker));
    }

    static long CreatorOf(Component c)
    {
        var p = c != null ? c.GetComponentInParent<Piece>() : null;
        return p != null ? p.GetCreator() : 0;
    }

    public static IEnumerable<PrivateArea> WardsAt(Vector3 pos, float pad = 0f)
    {
        foreach (var a in PrivateArea.m_allAreas)
        {
            if (a == null || a.m_nview == null || !a.m_nview.IsValid() || !a.IsEnabled()) continue;
            if (a.IsInside(pos, pad)) yield return a;
        }
    }

    static long WardOwner(PrivateArea a) { return a.m_piece != null ? a.m_piece.GetCreator() : 0; }

    // A ward is yours, or you have been let into it, or your guild holds the land.
    static bool Lets(PrivateArea a, long player)
    {
        return WardOwner(a) == player || a.IsPermitted(player) || Guilds.Allies(WardOwner(a), player);
    }

    public static TownShrine ShrineAt(Vector3 pos, float pad = 0f)
    {
        foreach (var t in SceneCache.All<TownShrine>(2f))
        {
            if (t == null) continue;
            var nv = t.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) continue;

            // The radius grows 10 m per shrine tier above the first; with TownRadius 40 and tier 3
            // that is 40 + 20 + pad.
            float r = Plugin.TownRadius.Value + 10f * (ShrineTiers.OfShrine(nv.GetZDO()) - 1) + pad;
            // Height is dropped, so the town buffer is a vertical cylinder, not a sphere.
            var d = t.transform.position - pos; d.y = 0f;
            if (d.sqrMagnitude <= r * r) return t;
        }
        return null;
    }

    static long ShrineOwner(TownShrine t)
    {
        var p = t.GetComponent<Piece>();
        return p != null ? p.GetCreator() : 0;
    }

    static bool ShrineLets(TownShrine t, long player)
    {
        long owner = ShrineOwner(t);
        // A town with no owner lets everyone.
        if (owner == 0 || owner == player || Guilds.Allies(owner, player)) return true;

        // Being permitted on any of the owner's own wards within TownRadius + 30 of the shrine
        // lets a player into the whole town.
        foreach (var w in WardsAt(t.transform.position, Plugin.TownRadius.Value + 30f))
        {
            if (WardOwner(w) != owner) continue;
            if (w.IsPermitted(player)) return true;
        }
        return false;
    }

    // True unless you are standing somewhere you have no claim over.
    public static bool Allowed(long player, Vector3 pos, float pad = 0f)
    {
        if (!Plugin.ProtectionEnabled.Value || player == 0) return true;

        bool any = false;

        foreach (var w in WardsAt(pos, pad))
        {
            any = true;
            if (Lets(w, player)) return true;
        }

        TownShrine t = ShrineAt(pos, pad);
        if (t != null)
        {
            any = true;
            if (ShrineLets(t, player)) return true;
        }

        // Free land with no ward or town is allowed; land covered by claims that all refused is
        // not.
        return !any;
    }

    // Let in: a ward here lets you, or the town here has an owner who lets you.
    public static bool LetIn(long player, Vector3 pos)
    {
        foreach (var w in WardsAt(pos)) if (Lets(w, player)) return true;

        TownShrine t = ShrineAt(pos);
        // Unlike Allowed, an unowned town here lets nobody in, so MayTouch still needs the owner's
        // or ally's leave.
        if (t == null || ShrineOwner(t) == 0) return false;
        return ShrineLets(t, player);
    }

    // May this player touch something that belongs to someone else...
    public static bool MayTouch(long player, long owner, Vector3 pos)
    {
        return !Plugin.ProtectionEnabled.Value
            || player == 0 || owner == 0 || owner == player
            || Guilds.Allies(owner, player)
            || LetIn(player, pos);
    }

    // Who owns the land at a spot: the first ward's owner, else the town's owner, else the fallback.
    static long Victim(Vector3 pos, long fallback)
    {
        // Only the first ward returned decides, in m_allAreas order.
        foreach (var w in WardsAt(pos)) return WardOwner(w);

        TownShrine t = ShrineAt(pos);
        return t != null ? ShrineOwner(t) : fallback;
    }

    // The host's own id is in no player list, so the local player counts separately.
    static HashSet<long> s_online = new HashSet<long>();

    // Who is on, refreshed every ten seconds.
    public static bool Online(long player)
    {
        // s_onlineAt starts at zero, so the first call always builds the set.
        if (Time.time > s_onlineAt)
        {
            s_onlineAt = Time.time + 10f;
            var now = new HashSet<long>();
            if (ZNet.instance != null && ZDOMan.instance != null)
            {
                foreach (var p in ZNet.instance.GetPlayerList())
                {
                    var z = ZDOMan.instance.GetZDO(p.m_characterID);
                    long id = z != null ? z.GetLong(ZDOVars.s_playerID, 0) : 0;
                    if (id != 0) now.Add(id);
                }
            }
            if (Player.m_localPlayer != null) now.Add(Player.m_localPlayer.GetPlayerID());
            // The set is swapped whole rather than edited, so a lookup never sees a half-built
            // list.
            s_online = now;
        }
        return s_online.Contains(player);
    }

    // A ward here whose owner and permitted players are all offline.
    public static bool Sleeping(Vector3 pos)
    {
        if (!Plugin.ProtectOffline.Value) return false;

        foreach (var w in WardsAt(pos))
        {
            // Only the first ward found is judged; the return inside the loop ends it after one.
            if (Online(WardOwner(w))) return false;
            foreach (var p in w.GetPermittedPlayers()) if (Online(p.Key)) return false;
            return true;
        }
        return false;
    }

    // Building and digging keep a buffer clear of other people's wards and towns.
    public static bool MayBuild(long player, Vector3 pos, out string why)
    {
        why = null;
        // Cheat mode skips every buffer check.
        if (!Plugin.ProtectionEnabled.Value || player == 0 || Terminal.m_cheat) return true;

        float pad = Plugin.WardBuffer.Value;

        // This walks every area, not WardsAt, so a disabled ward still keeps its buffer.
        foreach (var w in PrivateArea.m_allAreas)
        {
            if (w == null || w.m_nview == null || !w.m_nview.IsValid()) continue;
            if (Lets(w, player) || !w.IsInside(pos, pad)) continue;

            why = "Too close to " + w.GetCreatorName() + "'s ward";
            return false;
        }

        TownShrine t = ShrineAt(pos, pad);
        if (t != null && !ShrineLets(t, player))
        {
            why = "Too close to another player's town";
            return false;
        }
        return true;
    }

    // How many wards this player has up. Ward keys decide, so a ward counts whether or not
    // its owner is logged in.
    public static int WardsOf(long player)
    {
        var zs = ZoneSystem.instance;
        if (zs == null) return 0;
        string pre = WardKey + player + "_";
        // The trailing "_" in the prefix keeps player 12 from matching the keys of player 123.
        return zs.GetGlobalKeys().Count(k => k.StartsWith(pre));
    }

    /// <summary>
    /// The uid parts keep two wards by the same creator apart; ProtectWardRecord and
    /// ProtectWardForget must build the key the same way.
    /// </summary>
    public static string WardKeyOf(long creator, ZDO z) { return WardKey + creator + "_" + z.m_uid.ID + "_" + z.m_uid.UserID; }

    public static List<string> LogLines { get { return s_log; } }

    public static void Register()
    {
        // The RPC instance is replaced on each new session, so registration repeats only when it
        // changes.
        if (ZRoutedRpc.instance == null || s_rpcFor == ZRoutedRpc.instance) return;
        s_rpcFor = ZRoutedRpc.instance;
        s_registered = true;

        ZRoutedRpc.instance.Register<long, string>(LogRpc, OnLog);
        ZRoutedRpc.instance.Register<string>(NoteRpc, (s, msg) =>
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, msg);
        });
        ZRoutedRpc.instance.Register(AskRpc, OnAsk);
        ZRoutedRpc.instance.Register<string>(AnswerRpc, (s, text) =>
        {
            foreach (var line in text.Split('\n')) Console.instance?.Print(line);
        });

        if (ZNet.instance != null && ZNet.instance.IsServer()) Load();
    }

    // A player's name if they are here, else "player" and their id.
    static string NameOf(long player)
    {
        if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == player)
            return Player.m_localPlayer.GetPlayerName();

        if (ZNet.instance != null && ZDOMan.instance != null)
        {
            foreach (var p in ZNet.instance.GetPlayerList())
            {
                var z = ZDOMan.instance.GetZDO(p.m_characterID);
                if (z != null && z.GetLong(ZDOVars.s_playerID, 0) == player) return p.m_name;
            }
        }
        return "player " + player;
    }

    public static void Blocked(long culprit, long owner, Vector3 pos, string what)
    {
        // Throttles per culprit and action, e.g. id 123 digging gives "123dig", logged at most
        // once every 15 s. At 500 entries the whole table is dropped.
        string key = culprit + what;
        if (s_said.TryGetValue(key, out float t) && Time.time - t < 15f) return;
        s_said[key] = Time.time;
        if (s_said.Count > 500) s_said.Clear();

        string line = string.Format("{0:yyyy-MM-dd HH:mm} {1} tried to {2} at ({3:0}, {4:0}) [blocked] #{5}", DateTime.Now, NameOf(culprit), what, pos.x, pos.z, culprit);
        Plugin.Log.LogInfo("ward: " + line);

        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), LogRpc, owner, line);
    }

    static string LogFile
    {
        // One log file per world, named by its uid, or by "world" when no world is loaded.
        get { return Path.Combine(Paths.ConfigPath, "selnovia_wardlog_" + (ZNet.World != null ? ZNet.World.m_uid.ToString() : "world") + ".txt"); }
    }

    static void Load()
    {
        s_log.Clear();
        try
        {
            // Only the newest 500 lines are kept, matching the cap in OnLog.
            if (File.Exists(LogFile)) s_log.AddRange(File.ReadAllLines(LogFile).Reverse().Take(500).Reverse());
        }
        catch { }
    }

    // On the host: add it, tell whoever owns the ward that it happened, and write it down.
    static void OnLog(long sender, long owner, string line)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

        s_log.Add(line);
        // Oldest lines go first once there are more than 500.
        if (s_log.Count > 500) s_log.RemoveRange(0, s_log.Count - 500);
        try { File.AppendAllText(LogFile, line + "\n"); } catch { }

        // An owner of 0, as for digging, is logged but nobody gets a note.
        if (owner == 0 || ZDOMan.instance == null) return;
        foreach (var peer in ZNet.instance.GetPeers())
        {
            var z = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (z != null && z.GetLong(ZDOVars.s_playerID, 0) == owner)
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, NoteRpc, "Ward: " + line);
        }
        // The host's own player is not among its peers, so it is told directly.
        if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == owner)
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Ward: " + line);
    }

    public static void AskLog()
    {
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), AskRpc);
    }

    static readonly List<string> s_log = new List<string>();
    static readonly Dictionary<string, float> s_said = new Dictionary<string, float>();

    // The host sends its own log back to whoever asked, filtered to their own steps unless they
    // are an admin here.
    static void OnAsk(long sender)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

        // The host asking itself sees the whole log.
        bool all = sender == ZNet.GetUID();
        string name = null;
        var peer = ZNet.instance.GetPeer(sender);
        if (peer != null)
        {
            // Admins are matched by the socket's host name against the admin list.
            all = all || ZNet.instance.ListContainsId(ZNet.instance.m_adminList, peer.m_rpc.GetSocket().GetHostName());
            name = peer.m_playerName;
        }

        // Filtering is a plain substring match on the player's name anywhere in the line.
        var lines = all || name == null ? (IEnumerable<string>)s_log : s_log.Where(l => l.Contains(name));
        // Only the newest 25 lines are sent back, oldest first.
        var recent = lines.Reverse().Take(25).Reverse().ToList();

        string text = recent.Count == 0 ? "Ward log: nothing yet." :
            string.Format("Ward log ({0}, last {1}):\n", all ? "all" : "yours", recent.Count) + string.Join("\n", recent);

        ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerRpc, text);
    }
}

[HarmonyPatch(typeof(Game), "Start")]
public static class ProtectionRegister
{
    [HarmonyPostfix]
    static void Postfix() { Protection.Register(); }
}

// Damage to a built piece from someone with no claim here is refused before the game applies it.
[HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
public static class ProtectPieces
{
    /// <summary>
    /// Runs before other prefixes, so a refused hit never reaches them.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    [HarmonyPrefix]
    static bool Prefix(WearNTear __instance, HitData hit)
    {
        if (!Plugin.ProtectionEnabled.Value || hit == null) return true;
        if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return true;

        var pos = __instance.transform.position;
        long owner = __instance.m_piece != null ? __instance.m_piece.GetCreator() : 0;

        long attacker = Protection.AttackerOf(hit);

        // Unowned pieces are never refused by this check.
        if (attacker != 0 && owner != 0 && !Protection.MayTouch(attacker, owner, pos))
        {
            Protection.Blocked(attacker, owner, pos, "damage " + Utils.GetPrefabName(__instance.gameObject));
            return false;
        }

        // Pure fire damage with no attacker inside a ward is ignored, so fires do not eat the
        // walls around them. Anything with physical damage still lands. A ward whose people are
        // all offline takes no damage at all.
        if (owner == 0) return true;
        bool inWard = Protection.WardsAt(pos).Any();
        // Fire with no attacker and no physical part, inside a ward, is dropped.
        if (attacker == 0 && hit.m_attacker.IsNone() && inWard
            && hit.m_damage.m_fire > 0f && hit.m_damage.GetTotalPhysicalDamage() <= 0f) return false;

        if (inWard && Protection.Sleeping(pos)) return false;
        return true;
    }
}

[HarmonyPatch(typeof(Destructible), "RPC_Damage")]
public static class ProtectPlanted
{
    [HarmonyPriority(Priority.First)]
    [HarmonyPrefix]
    static bool Prefix(Destructible __instance, HitData hit)
    {
        if (!Plugin.ProtectionEnabled.Value || hit == null) return true;
        if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return true;

        // Planted things carry their creator in the ZDO rather than on a Piece.
        long owner = __instance.m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0);
        // Nothing without a creator is protected.
        if (owner == 0) return true;

        long attacker = Protection.AttackerOf(hit);
        var pos = __instance.transform.position;
        if (attacker != 0 && !Protection.MayTouch(attacker, owner, pos))
        {
            Protection.Blocked(attacker, owner, pos, "break " + Utils.GetPrefabName(__instance.gameObject));
            return false;
        }
        return true;
    }
}

// Tames belong to their owner wherever they wander. The owner and anyone let into the claim
// they stand in may still hurt them; an unowned tame follows the land it stands on.
[HarmonyPatch(typeof(Character), "RPC_Damage")]
public static class ProtectTames
{
    [HarmonyPriority(Priority.First)]
    [HarmonyPrefix]
    static bool Prefix(Character __instance, HitData hit)
    {
        if (!Plugin.ProtectionEnabled.Value || hit == null) return true;
        if (__instance.IsPlayer() || !__instance.IsTamed()) return true;
        if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return true;

        long attacker = Protection.AttackerOf(hit);
        if (attacker == 0) return true;

        long owner = __instance.m_nview.GetZDO().GetLong(Companions.ZOwner, 0);
        var pos = __instance.transform.position;

        // An unowned tame takes the rule of the land it stands on; an owned one takes only its
        // owner or someone let in here.
        if (owner == 0 ? Protection.Allowed(attacker, pos) : owner == attacker || Protection.LetIn(attacker, pos)) return true;

        Protection.Blocked(attacker, owner, pos, "hurt " + Utils.GetPrefabName(__instance.gameObject));
        return false;
    }
}

// Anything that belongs to somebody else and isn't theirs: a chest, a forge, a station.
[HarmonyPatch(typeof(Player), "Interact")]
public static class ProtectUse
{
    [HarmonyPrefix]
    static bool Prefix(Player __instance, GameObject go)
    {
        // Only the local player's own interactions are checked, on their own client.
        if (!Plugin.ProtectionEnabled.Value || go == null || __instance != Player.m_localPlayer || Terminal.m_cheat) return true;

        // Shared-use things stay open: portals, tombstones, ladders, creatures, ship controls,
        // chairs and runestones.
        var interactable = go.GetComponentInParent<Interactable>();
        if (interactable == null) return true;

        // Interactable is an interface; this treats it as the component that implements it.
        var use = (MonoBehaviour)interactable;
        if (use is Teleport || use is TombStone || use is Ladder || use is Character
            || use is ShipControlls || use is Chair || use is Vegvisir) return true;

        var pos = use.transform.position;
        long player = __instance.GetPlayerID();
        var piece = use.GetComponentInParent<Piece>();
        long owner = piece != null ? piece.GetCreator() : 0;

        bool allowed = Protection.Allowed(player, pos);

        // Someone else's chest needs you let into the claim, not just standing on free land.
        if (allowed && use is Container && owner != 0 && owner != player && Plugin.ProtectChests.Value)
            allowed = Protection.LetIn(player, pos);

        if (allowed) return true;

        // The wards here flash as a sign the use was refused.
        foreach (var w in Protection.WardsAt(pos)) w.FlashShield(false);
        __instance.Message(MessageHud.MessageType.Center, "$piece_noaccess");
        Protection.Blocked(player, owner, pos, "use " + Utils.GetPrefabName(use.gameObject));
        return false;
    }
}

// A moment after a ward appears, its owner records it as a world key, so wards can be counted
// per player.
[HarmonyPatch(typeof(PrivateArea), "Awake")]
public static class ProtectWardRecord
{
    [HarmonyPostfix]
    static void Postfix(PrivateArea __instance)
    {
        __instance.StartCoroutine(Record(__instance));
    }

    static IEnumerator Record(PrivateArea a)
    {
        yield return new WaitForSeconds(2f);
        // Only the ZDO's owner writes the key, so one client records each ward.
        if (a == null || a.m_nview == null || !a.m_nview.IsValid() || !a.m_nview.IsOwner()
            || a.m_piece == null || ZoneSystem.instance == null) yield break;

        long creator = a.m_piece.GetCreator();
        if (creator == 0) yield break;

        string key = Protection.WardKeyOf(creator, a.m_nview.GetZDO());
        // The key is set only once even if Awake runs again for the same ward.
        if (!ZoneSystem.instance.GetGlobalKey(key)) ZoneSystem.instance.SetGlobalKey(key);
    }
}

// A ward that dies takes its record with it, or the ward cap keeps counting it forever.
[HarmonyPatch(typeof(WearNTear), "Destroy")]
public static class ProtectWardForget
{
    [HarmonyPrefix]
    static void Prefix(WearNTear __instance)
    {
        var area = __instance != null ? __instance.GetComponent<PrivateArea>() : null;
        if (area == null || area.m_piece == null || area.m_nview == null || !area.m_nview.IsValid()
            || ZoneSystem.instance == null) return;

        string key = Protection.WardKeyOf(area.m_piece.GetCreator(), area.m_nview.GetZDO());
        // Runs as a prefix, while the piece and its ZDO are still there to build the key.
        if (ZoneSystem.instance.GetGlobalKey(key)) ZoneSystem.instance.RemoveGlobalKey(key);
    }
}

// Digging is destruction, and it carves away the footprint of whatever was built on it. Only
// close-up digs are stopped.
[HarmonyPatch(typeof(TerrainOp), "Awake")]
public static class ProtectTerrain
{
    [HarmonyPrefix]
    static bool Prefix(TerrainOp __instance)
    {
        var player = Player.m_localPlayer;
        if (!Plugin.ProtectionEnabled.Value || player == null || Terminal.m_cheat) return true;

        // Only terrain edits close to the local player are checked.
        if (Vector3.Distance(player.transform.position, __instance.transform.position) > 15f) return true;

        string msg;
        if (Protection.MayBuild(player.GetPlayerID(), __instance.transform.position, out msg)) return true;

        player.Message(MessageHud.MessageType.Center, msg);
        // Owner 0 so the dig is logged without a note to any ward owner.
        Protection.Blocked(player.GetPlayerID(), 0, __instance.transform.position, "dig");
        // Skipping Awake alone would leave the op object behind; destroying it keeps the edit from
        // applying.
        UnityEngine.Object.Destroy(__instance.gameObject);
        return false;
    }
}

[HarmonyPatch(typeof(Player), "TryPlacePiece")]
public static class ProtectBuild
{
    [HarmonyPrefix]
    static bool Prefix(Player __instance, Piece piece, ref bool __result)
    {
        if (!Plugin.ProtectionEnabled.Value || piece == null || Terminal.m_cheat) return true;

        // The build menu marks where the mound will land before anything is placed.
        var ghost = __instance.m_placementGhost;
        // Without a ghost, the player's own position stands in for the spot.
        var pos = ghost != null ? ghost.transform.position : __instance.transform.position;
        long player = __instance.GetPlayerID();

        string blocked;
        bool allowed = Protection.MayBuild(player, pos, out blocked);

        var area = piece.GetComponent<PrivateArea>();
        if (allowed && area != null)
        {
            // A ward must fit clear of every other ward, not just dodge town buffers.
            foreach (var other in PrivateArea.m_allAreas)
            {
                if (other == null || other.m_nview == null || !other.m_nview.IsValid() || other.m_piece == null) continue;
                // Only own and permitted wards are exempt here; guild allies are not, unlike Lets.
                if (other.m_piece.GetCreator() == player || other.IsPermitted(player)) continue;

                // Both radii count: two 32 m wards need their centres at least 64 m apart.
                if (Vector3.Distance(other.transform.position, pos) < other.m_radius + area.m_radius)
                {
                    allowed = false;
                    blocked = "Your ward would overlap " + other.GetCreatorName() + "'s";
                    break;
                }
            }

            // Wards are rare. Without a cap they stop being a claim and become decoration.
            int max = Plugin.MaxWards.Value;
            // A MaxWards of 0 or less means no cap. The count comes from world keys, so it covers
            // wards whose owner is offline.
            if (allowed && max > 0 && Protection.WardsOf(player) >= max)
            {
                allowed = false;
                blocked = string.Format("You already have {0} wards", max);
            }
        }

        if (allowed) return true;

        __instance.Message(MessageHud.MessageType.Center, blocked);
        // __result false tells the caller placement failed, since the original never runs.
        __result = false;
        return false;
    }
}
