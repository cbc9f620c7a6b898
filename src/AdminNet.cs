/*
 * Runs an admin dashboard over the game's routed RPCs. A client sends a hello and action requests
 * to the server peer. The server checks the sender against its own admin list, carries out the
 * action, and answers with data text, notes, or RPCs aimed at particular peers. Register must run
 * on each new routed-RPC instance before any call; the Game.Start postfix does this, and the local
 * player's spawn sends the hello that brings back admin and frozen state. The server keeps join
 * times, frozen player IDs and an action log capped at 500 lines and mirrored to a per-world file,
 * while the client enforces a freeze by blanking its own input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    // The admin console without mod-on-client: the mod runs on the server, and the
    // dashboard on someone's machine asks it over routed RPCs. The RPC id travels with
    // the request, so the server knows who asked; permission is the server's own admin
    // list, so nobody can promote themselves with a patched client. Everything that it
    // changes is written to a log file per world, kept across restarts.
    public static class AdminNet
    {
        /// <summary>
        /// Both sides register and invoke handlers by these exact strings, so a name changed on one
        /// side only stops that message from being handled.
        /// </summary>
        const string HelloRpc = "CB_AdmHello";
        const string IsRpc = "CB_AdmIs";
        const string ActRpc = "CB_AdmAct";
        const string DataRpc = "CB_AdmData";
        const string NoteRpc = "CB_AdmNote";
        const string HealRpc = "CB_AdmHeal";
        const string FreezeRpc = "CB_AdmFreeze";
        const string EnvRpc = "CB_AdmEnv";
        const string PurgeRpc = "CB_AdmPurge";
        const string FixRpc = "CB_AdmFix";

        /// <summary>
        /// IsAdmin and Frozen are client-side and are set only by messages whose sender is the
        /// server peer. Changed fires after the admin/frozen reply and after every Data update, so
        /// a UI can redraw.
        /// </summary>
        public static bool IsAdmin;
        public static bool Frozen;
        /// <summary>
        /// Keyed by reply kind ("players", "bans", "info" and so on); each reply replaces the
        /// earlier text of that kind.
        /// </summary>
        public static readonly Dictionary<string, string> Data = new Dictionary<string, string>();
        public static event Action Changed;

        static bool s_registered;
        /// <summary>
        /// Remembers which routed-RPC instance the handlers went onto, so a new instance after
        /// reconnecting gets registered again while repeat calls on the same one do nothing.
        /// </summary>
        static ZRoutedRpc s_rpcFor;
        /// <summary>
        /// Maps a peer uid to the realtime of its first hello; "players" uses it to report how many
        /// seconds a peer has been online.
        /// </summary>
        static readonly Dictionary<long, float> s_joined = new Dictionary<long, float>();
        /// <summary>
        /// Holds player IDs, not peer uids, so a player who leaves and rejoins with a new uid is
        /// still matched when their hello comes in.
        /// </summary>
        static readonly HashSet<long> s_frozen = new HashSet<long>();
        static readonly List<string> s_log = new List<string>();
        /// <summary>
        /// -1 means unset. Only the first Register records the time, so the "info" uptime counts
        /// from the first registration even after later re-registrations.
        /// </summary>
        static float s_started = -1f;

        public static void Register()
        {
            if (ZRoutedRpc.instance == null || s_rpcFor == ZRoutedRpc.instance) return;
            s_rpcFor = ZRoutedRpc.instance;
            s_registered = true;
            if (s_started < 0f) s_started = Time.realtimeSinceStartup;
            ZRoutedRpc.instance.Register(HelloRpc, (Action<long>)OnHello);
            // Applies the frozen flag before raising Changed, so listeners see the admin flag and
            // the frozen state together.
            ZRoutedRpc.instance.Register<bool, bool>(IsRpc, (s, admin, frozen) => { if (FromServer(s)) { IsAdmin = admin; SetFrozen(frozen); Changed?.Invoke(); } });
            ZRoutedRpc.instance.Register<string, string, string>(ActRpc, OnAct);
            ZRoutedRpc.instance.Register<string, string>(DataRpc, (s, kind, text) =>
            {
                if (FromServer(s)) { Data[kind] = text; Changed?.Invoke(); }
            });
            ZRoutedRpc.instance.Register<string>(NoteRpc, (s, msg) =>
            {
                if (FromServer(s))
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, msg);
            });
            // Heals to max health and adds stamina on the receiving client, since that client's
            // player is the one that owns its own character.
            ZRoutedRpc.instance.Register(HealRpc, (s) =>
            {
                if (!FromServer(s) || Player.m_localPlayer == null) return;
                Player.m_localPlayer.Heal(Player.m_localPlayer.GetMaxHealth(), true);
                Player.m_localPlayer.AddStamina(9999f);
            });
            ZRoutedRpc.instance.Register<bool>(FreezeRpc, (s, on) => { if (FromServer(s)) SetFrozen(on); });
            ZRoutedRpc.instance.Register<string>(EnvRpc, (s, env) =>
            {
                // The "weather" action broadcasts its argument here, and an empty argument is the
                // case it logs as normal weather.
                if (FromServer(s) && EnvMan.instance != null) EnvMan.instance.SetForceEnvironment(env);
            });
            // Purge runs on the admin's own client, against the pieces near that client's player,
            // and not on the server.
            ZRoutedRpc.instance.Register<long, float>(PurgeRpc, (s, creator, r) => { if (FromServer(s)) Purge(creator, r); });
            ZRoutedRpc.instance.Register(FixRpc, (s) => { if (FromServer(s)) FixCores(); });

            // Only the server reads the log file; clients never write to it.
            if (ZNet.instance != null && ZNet.instance.IsServer()) LoadLog();
        }

        /// <summary>
        /// Every client-bound handler checks this, so only the server peer can freeze, heal, purge
        /// or message a client through these RPCs.
        /// </summary>
        static bool FromServer(long sender) { return ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID(); }

        // ---- client side --------------------------------------------------------
        public static void Hello()
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), HelloRpc);
        }

        public static void Act(string action, string a = "", string b = "")
        {
            // Null arguments become empty strings, so the server handler always gets non-null
            // strings.
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), ActRpc, action, a ?? "", b ?? "");
        }

        static void SetFrozen(bool on)
        {
            // Returns early when the state is unchanged, so a hello reply that repeats the current
            // state shows no message.
            if (Frozen == on) return;
            Frozen = on;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, on ? "An admin has frozen you in place." : "You can move again.");
        }

        static void Purge(long creator, float r)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            int removed = 0;
            foreach (Piece piece in SceneCache.All<Piece>(0f))
            {
                if (piece == null || piece.GetCreator() != creator) continue;
                // Compares squared lengths to avoid a square root. With r = 10 the limit is 100,
                // so a piece offset by (6, 0, 8) has sqrMagnitude 100 and is still removed.
                if ((piece.transform.position - player.transform.position).sqrMagnitude > r * r) continue;
                ZNetView nview = piece.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) continue;
                // Takes ownership first, so this client owns the networked object it then
                // destroys.
                nview.ClaimOwnership();
                ZNetScene.instance.Destroy(piece.gameObject);
                removed++;
            }
            player.Message(MessageHud.MessageType.Center, $"Removed {removed} pieces.");
            // Reports back as a "note" action, which the server logs under this admin's name after
            // checking admin rights again.
            Act("note", $"purge done: {removed} pieces removed");
        }

        // Clears the mark that wrote off Soul Cores from every item the local player carries.
        static void FixCores()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            int fixedCores = 0;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_customData.Remove("cb.ko")) fixedCores++;
            // Tells the inventory its contents changed after the custom data edits.
            player.GetInventory().Changed(false, false);
            player.Message(MessageHud.MessageType.Center,
                fixedCores > 0 ? "An admin fixed your Soul Cores." : "Your Soul Cores were fine.");
        }

        // ---- server side --------------------------------------------------------
        static bool Admin(long sender)
        {
            if (ZNet.instance == null) return false;
            // The server's own uid counts as admin, so a host who plays on the server machine
            // always passes.
            if (sender == ZNet.GetUID()) return true;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // Checks the peer's socket host name against the server's admin list. An unknown peer
            // returns false.
            return peer != null && ZNet.instance.ListContainsId(ZNet.instance.m_adminList, peer.m_rpc.GetSocket().GetHostName());
        }

        // every server knows character IDs; the local player and every peer may
        // not have their character spawned yet
        static long PlayerIdOf(long uid, out string name, out Vector3 pos, out ZDO z)
        {
            // Defaults returned for an unknown uid: player ID 0, null name, origin position, no
            // ZDO.
            name = null; pos = Vector3.zero; z = null;
            // The host's own uid is read from the local Player, because the host has no peer entry
            // for itself.
            if (uid == ZNet.GetUID() && Player.m_localPlayer != null)
            {
                name = Player.m_localPlayer.GetPlayerName();
                pos = Player.m_localPlayer.transform.position;
                z = Player.m_localPlayer.m_nview.GetZDO();
                return Player.m_localPlayer.GetPlayerID();
            }
            ZNetPeer peer = ZNet.instance.GetPeer(uid);
            if (peer == null) return 0;
            z = ZDOMan.instance.GetZDO(peer.m_characterID);
            name = peer.m_playerName;
            // Falls back to the peer's reference position when the character ZDO isn't loaded. In
            // that case the player ID is 0, which "players" skips.
            pos = z != null ? z.GetPosition() : peer.m_refPos;
            return z == null ? 0L : z.GetLong(ZDOVars.s_playerID, 0L);
        }

        static IEnumerable<long> Uids()
        {
            // Lists the host first, and only when it is the server and has a spawned player.
            if (Player.m_localPlayer != null && ZNet.instance.IsServer()) yield return ZNet.GetUID();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.m_characterID != ZDOID.None) yield return peer.m_uid;
        }

        static void OnHello(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Keeps only the first hello time, so later spawns that send hello again don't reset
            // the online time.
            if (!s_joined.ContainsKey(sender)) s_joined[sender] = Time.realtimeSinceStartup;
            long id = PlayerIdOf(sender, out string _, out Vector3 _, out ZDO _);
            // The frozen lookup uses the player ID, so a freeze set before a reconnect is sent
            // again here.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, IsRpc, Admin(sender), s_frozen.Contains(id));
        }

        static void Reply(long to, string kind, string text)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(to, DataRpc, kind, text ?? "");
        }

        static void Note(long to, string msg) { ZRoutedRpc.instance.InvokeRoutedRPC(to, NoteRpc, msg); }

        static void OnAct(long sender, string action, string a, string b)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // A refused request gets only a note and is never logged.
            if (!Admin(sender)) { Note(sender, "Admins only."); return; }
            PlayerIdOf(sender, out string who, out Vector3 mine, out ZDO _);
            // A failed parse leaves target at 0. Kick, ban and unban use the raw text in a
            // instead.
            long.TryParse(a, out long target);
            // A null detail means nothing is logged; the query actions return before the log step.
            string detail = null;

            switch (action)
            {
                case "players":
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (long uid in Uids())
                        {
                            long pid = PlayerIdOf(uid, out string name, out Vector3 pos, out ZDO z);
                            if (pid == 0) continue;
                            float hp = z != null ? z.GetFloat(ZDOVars.s_health, 0f) : 0f;
                            float onlineSeconds = s_joined.TryGetValue(uid, out float joined) ? Time.realtimeSinceStartup - joined : 0f;
                            string biome = WorldGenerator.instance == null ? "" : WorldGenerator.instance.GetBiome(pos).ToString();
                            // One line per player with pipe-separated fields: uid, player ID,
                            // name, guild tag, x, y, z, health, online seconds, frozen 1/0, biome,
                            // boss progress.
                            sb.Append($"{uid}|{pid}|{name}|{Guilds.Of(pid)?.Tag ?? ""}|{pos.x:0}|{pos.y:0}|{pos.z:0}|{hp:0}|{onlineSeconds:0}|{(s_frozen.Contains(pid) ? 1 : 0)}|{biome}|{BossProgress.Short(z)}\n");
                        }
                        Reply(sender, "players", sb.ToString());
                        return;
                    }
                case "goto":
                    {
                        PlayerIdOf(target, out string name, out Vector3 pos, out ZDO _);
                        // Teleports the requesting admin, not the target, to one metre above the
                        // target's position.
                        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "RPC_TeleportPlayer", pos + Vector3.up, Quaternion.identity, true);
                        detail = "went to " + name;
                        break;
                    }
                case "gotopos":
                    {
                        string[] xz = a.Split(',');
                        // Expects "x,z" in a. For "120,-340", gx = 120 and gz = -340, and the
                        // height is terrain + 2, or 50 without a world generator. Malformed input
                        // returns without logging.
                        if (xz.Length < 2 || !float.TryParse(xz[0], out float gx) || !float.TryParse(xz[1], out float gz)) return;
                        float gy = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(gx, gz) + 2f : 50f;
                        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "RPC_TeleportPlayer", new Vector3(gx, gy, gz), Quaternion.identity, true);
                        detail = $"went to ({gx:0}, {gz:0})";
                        break;
                    }
                case "bring":
                    {
                        PlayerIdOf(target, out string name, out Vector3 _, out ZDO _);
                        // Sent to the target peer, which lands 2 m along world +Z from the admin's
                        // position and 1 m up.
                        ZRoutedRpc.instance.InvokeRoutedRPC(target, "RPC_TeleportPlayer", mine + Vector3.forward * 2f + Vector3.up, Quaternion.identity, true);
                        detail = "brought " + name;
                        break;
                    }
                case "heal":
                    {
                        PlayerIdOf(target, out string name, out Vector3 _, out ZDO _);
                        ZRoutedRpc.instance.InvokeRoutedRPC(target, HealRpc);
                        detail = "healed " + name;
                        break;
                    }
                case "fixcores":
                    {
                        PlayerIdOf(target, out string name, out Vector3 _, out ZDO _);
                        ZRoutedRpc.instance.InvokeRoutedRPC(target, FixRpc);
                        detail = "fixed " + name + "'s Soul Cores";
                        break;
                    }
                case "freeze":
                    {
                        long id = PlayerIdOf(target, out string name, out Vector3 _, out ZDO _);
                        // Only "1" in b freezes; any other value unfreezes. The set is updated
                        // before the RPC, so a hello arriving later matches the new state.
                        bool on = b == "1";
                        if (on) s_frozen.Add(id); else s_frozen.Remove(id);
                        ZRoutedRpc.instance.InvokeRoutedRPC(target, FreezeRpc, on);
                        detail = (on ? "froze" : "unfroze") + " " + name;
                        break;
                    }
                case "kick":
                    ZNet.instance.Kick(a);
                    detail = "kicked " + a;
                    break;
                case "ban":
                    ZNet.instance.Ban(a);
                    detail = "banned " + a;
                    break;
                case "unban":
                    ZNet.instance.Unban(a);
                    detail = "unbanned " + a;
                    break;
                case "bans":
                    // Bans are returned one per line.
                    Reply(sender, "bans", string.Join("\n", ZNet.instance.m_bannedList.GetList()));
                    return;
                case "bases":
                    {
                        StringBuilder sb = new StringBuilder();
                        // Matches prefabs by stable name hash, then keeps those whose creator
                        // equals the target. Each line reads "Ward|x|z" or "Town Shrine|x|z".
                        int ward = "guard_stone".GetStableHashCode();
                        int shrine = "CB_TownShrine".GetStableHashCode();
                        foreach (ZDO z in ZDOMan.instance.m_objectsByID.Values)
                        {
                            if (z == null) continue;
                            int prefab = z.GetPrefab();
                            if (prefab != ward && prefab != shrine) continue;
                            if (z.GetLong(ZDOVars.s_creator, 0L) != target) continue;
                            Vector3 p = z.GetPosition();
                            sb.Append($"{(prefab == ward ? "Ward" : "Town Shrine")}|{p.x:0}|{p.z:0}\n");
                        }
                        Reply(sender, "bases", sb.ToString());
                        return;
                    }
                case "wardlog":
                    // Newest entry first, at most 200 lines.
                    Reply(sender, "wardlog", string.Join("\n", Protection.LogLines.AsEnumerable().Reverse().Take(200)));
                    return;
                case "adminlog":
                    Reply(sender, "adminlog", string.Join("\n", s_log.AsEnumerable().Reverse().Take(200)));
                    return;
                case "purge":
                    {
                        float.TryParse(b, out float r);
                        // The radius is clamped to 5–60 m; "100" becomes 60, and an unparsable b
                        // gives 0, which becomes 5. Removal happens on the admin's client, around
                        // that client's player.
                        ZRoutedRpc.instance.InvokeRoutedRPC(sender, PurgeRpc, target, Mathf.Clamp(r, 5f, 60f));
                        detail = $"removed player {target}'s builds within {r:0} m of ({mine.x:0}, {mine.z:0})";
                        break;
                    }
                case "resetwards":
                    {
                        // Removes every global key starting with "cb_ward_<target>_". ToList
                        // copies the matches first, so the key set isn't changed while it is being
                        // enumerated.
                        string pre = "cb_ward_" + target + "_";
                        foreach (string k in ZoneSystem.instance.GetGlobalKeys().Where(k => k.StartsWith(pre)).ToList())
                            ZoneSystem.instance.RemoveGlobalKey(k);
                        detail = $"reset the ward count of player {target}";
                        break;
                    }
                case "g_tag":
                case "g_name":
                case "g_lead":
                case "g_kick":
                case "g_disband":
                    {
                        string result = Guilds.AdminDo(action, a, b);
                        // A non-null result from Guilds.AdminDo is sent back as a note, and that
                        // outcome is not logged.
                        if (result != null) { Note(sender, result); return; }
                        // Substring(2) strips the "g_" prefix, so "g_kick" is logged as "kick
                        // guild [a] b".
                        detail = action.Substring(2) + " guild [" + a + "] " + b;
                        break;
                    }
                case "respawn":
                    {
                        Note(sender, WorldRespawn.Command("now"));
                        detail = "world respawn now";
                        break;
                    }
                case "morning":
                    EnvMan.instance?.SkipToMorning();
                    detail = "skipped to morning";
                    break;
                case "weather":
                    // Peer 0 addresses every peer, so all clients get the forced environment.
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, EnvRpc, a);
                    detail = string.IsNullOrEmpty(a) ? "weather back to normal" : "weather set to " + a;
                    break;
                case "raid":
                    RandEventSystem.instance?.SetRandomEventByName(a, mine);
                    detail = "started event " + a;
                    break;
                case "stopraid":
                    RandEventSystem.instance?.ResetRandomEvent();
                    detail = "stopped the event";
                    break;
                case "announce":
                    // Broadcasts the message to every peer as a centre-screen message.
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ShowMessage", (int)MessageHud.MessageType.Center, a);
                    detail = "announced \"" + a + "\"";
                    break;
                case "info":
                    {
                        float seconds = Time.realtimeSinceStartup - s_started;
                        StringBuilder sb = new StringBuilder();
                        sb.Append($"Players online: {Uids().Count()}\n");
                        // Splits uptime into hours and minutes; 7380 s gives 2 h and (7380 % 3600)
                        // / 60 = 3 min.
                        sb.Append($"Up for: {(int)(seconds / 3600f)} h {(int)((seconds % 3600f) / 60f)} min\n");
                        sb.Append($"World objects: {ZDOMan.instance.m_objectsByID.Count}\n");
                        sb.Append($"Day: {(EnvMan.instance != null ? EnvMan.instance.GetDay() : 0)}\n");
                        sb.Append($"Guilds: {Guilds.All.Count}\n");
                        sb.Append($"Protection: {(Plugin.ProtectionEnabled.Value ? "on" : "off")}, ward limit {Plugin.MaxWards.Value}, buffer {Plugin.WardBuffer.Value:0} m\n");
                        sb.Append($"Respawn every {Plugin.RespawnDays.Value:0.#} days · worker output x{Plugin.WorkerOutput.Value:0.##} · expeditions {Plugin.ExpeditionSeconds.Value:0} s\n");
                        sb.Append($"Stack size {Plugin.StackSize.Value} · capture {Plugin.CaptureChanceFullHealth.Value:P0}-{Plugin.CaptureChanceNearDeath.Value:P0}");
                        Reply(sender, "info", sb.ToString());
                        return;
                    }
                case "trips":
                    {
                        int done = 0;
                        foreach (ZDO z in ZDOMan.instance.m_objectsByID.Values)
                            if (z != null && z.GetLong(OffscreenTrips.ZAway, 0L) > 1L) { z.Set(OffscreenTrips.ZAway, 1L); done++; }
                        Note(sender, $"{done} workers on off-screen trips will come home now.");
                        detail = $"finished {done} worker trips";
                        break;
                    }
                case "tool":
                    detail = "used tool: " + a + " " + b;
                    break;
                case "note":  // for the client's own actions worth keeping in the log
                    detail = a;
                    break;
                default:
                    Note(sender, "Unknown admin action.");
                    return;
            }
            // Logs under the sender's own name as found by PlayerIdOf.
            if (detail != null) Log(who, detail);
        }

        // ---- the log file -------------------------------------------------------
        static string LogFile
        {
            // One file per world uid in the BepInEx config folder, or a "world" suffix when no
            // world is loaded.
            get { return Path.Combine(BepInEx.Paths.ConfigPath, "selnovia_adminlog_" + (ZNet.World != null ? ZNet.World.m_uid.ToString() : "world") + ".txt"); }
        }

        static void LoadLog()
        {
            s_log.Clear();
            try
            {
                // Reverse, Take, Reverse keeps the last 500 lines in their original order. Read
                // errors are ignored and leave the log empty.
                if (File.Exists(LogFile)) s_log.AddRange(File.ReadAllLines(LogFile).Reverse().Take(500).Reverse());
            }
            catch { }
        }

        /// <summary>
        /// The in-memory list keeps the newest 500 lines, while the file is only appended to and
        /// keeps every line.
        /// </summary>
        static void Log(string who, string what)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm} {who}: {what}";
            s_log.Add(line);
            // Drops the oldest entries past 500; at 501 entries it removes index 0.
            if (s_log.Count > 500) s_log.RemoveRange(0, s_log.Count - 500);
            try { File.AppendAllText(LogFile, line + "\n"); } catch { }
            Plugin.Log.LogInfo("admin: " + line);
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    public static class AdminNetRegister
    {
        [HarmonyPostfix]
        static void Postfix() { AdminNet.Register(); }
    }

    // say hello as soon as the local character exists
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class AdminNetHello
    {
        [HarmonyPostfix]
        static void Postfix(Player __instance)
        {
            // Only the local player's spawn sends hello, and every respawn sends it again,
            // refreshing admin and frozen state.
            if (__instance == Player.m_localPlayer) AdminNet.Hello();
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    public static class AdminFreeze
    {
        [HarmonyPrefix]
        static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool jump, ref bool run, ref bool autoRun, ref bool dodge)
        {
            // Acts only on the local player while frozen. Because the prefix runs before
            // SetControls, the blanked inputs replace the real ones.
            if (!AdminNet.Frozen || __instance != Player.m_localPlayer) return;
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = jump = run = autoRun = dodge = false;
        }
    }
}
