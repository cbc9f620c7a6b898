/*
 * Keeps the server's authoritative list of guilds, with their ranked members, pending invites,
 * join requests, banner colour, message of the day and uniform, and syncs it to clients over
 * routed RPCs. Clients call Hello, Act or Say, which all go to the server peer. The server checks
 * the sender's rank in OnAct and Do or relays chat in OnChat, then broadcasts the whole state
 * again as one text blob built by Save. Clients rebuild their copy with Load and raise Changed.
 * Register must run once per ZRoutedRpc instance before any traffic, and Tick writes dirty state
 * to a per-world file about once a minute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace Selnovia
{
    // Guilds: player organisations with ranks. The server owns the data
    // (one file, all guilds): members, invites, applications, MOTD, banner colours, join mode and the
    // uniform.
    public static class Guilds
    {
        /// <summary>
        /// Declaration order is the rank order: checks compare with &lt; and &gt;=, and Save writes
        /// the rank as its int, so reordering or inserting values changes permissions and corrupts
        /// saved files.
        /// </summary>
        public enum Rank { Recruit, Member, Officer, Leader }
        /// <summary>
        /// Stored as an int in the G line; the "mode" action clamps input to 0..2 so only these
        /// three values are set that way.
        /// </summary>
        public enum Join { Invite, Request, Open }

        /// <summary>
        /// Seen holds DateTime.UtcNow ticks and is used to pick a successor when a leader leaves.
        /// </summary>
        public class Member { public long Id; public string Name; public Rank Rank; public long Seen; }
        /// <summary>
        /// A pending invitee or applicant, kept with the name they had when the entry was made.
        /// </summary>
        public class Person { public long Id; public string Name; }

        public class Guild
        {
            /// <summary>
            /// Assigned by "create" as one more than the highest existing id, so ids are not reused
            /// while a higher one exists.
            /// </summary>
            public int Id;
            public string Name;
            public string Tag;                 // 2-4 letters, unique
            public string Color = "#ffcc66";   // banner hex
            public string Motd = "";
            public string Banner = "0,7,1,3,11,4";
            public string Uniform = "";        // "id,variant;id,variant"
            public Join Mode = Join.Request;
            public readonly List<Member> Members = new List<Member>();
            public readonly List<Person> Invites = new List<Person>();
            public readonly List<Person> Requests = new List<Person>();
            /// <summary>
            /// The first member with Leader rank, or null if there is none.
            /// </summary>
            public Member Leader => Members.FirstOrDefault(m => m.Rank == Rank.Leader);
            public Member Of(long id) => Members.FirstOrDefault(m => m.Id == id);
        }

        /// <summary>
        /// Server copy is the source of truth; on clients it is replaced wholesale by each state
        /// broadcast.
        /// </summary>
        public static readonly List<Guild> All = new List<Guild>();
        // a small palette, cycled as guilds are founded
        public static readonly string[] Colors = { "#ffcc66", "#ff6a4a", "#ffb43a", "#9be37a", "#4caf50",
                                                   "#3dd6c8", "#5aa8ff", "#9b7bff", "#e07bff", "#ff7bb0", "#d9d9d9" };

        /// <summary>
        /// Raised on the receiving side after a state broadcast has been loaded, so UI can redraw.
        /// </summary>
        public static event System.Action Changed;

        public static Guild Find(int id) => All.FirstOrDefault(g => g.Id == id);
        /// <summary>
        /// A linear scan over every guild's members; the first guild holding the player wins.
        /// </summary>
        public static Guild Of(long player) => All.FirstOrDefault(g => g.Of(player) != null);
        public static Member MemberOf(long player) => Of(player)?.Of(player);

        // allied = members of the same guild
        public static bool Allies(long a, long b)
        {
            // Zero means no player, and a player is not their own ally.
            if (a == 0 || b == 0 || a == b) return false;
            Guild g = Of(a);
            if (g == null) return false;
            Member ma = g.Of(a), mb = g.Of(b);
            // Recruits do not count as allies. Two Members of one guild give true, while a Member
            // and a Recruit give false.
            return ma != null && mb != null && ma.Rank >= Rank.Member && mb.Rank >= Rank.Member;
        }

        // "[TAG]" coloured for chat prefixes; null if unguilded
        public static string TagOf(long player)
        {
            Guild g = Of(player);
            // Colour and tag go inside a rich-text color tag, for example
            // "<color=#ffcc66>[ABC]</color>".
            return g != null ? $"<color={g.Color}>[{g.Tag}]</color>" : null;
        }

        // keep names on the wire and in the file free of separators
        private static string Clean(string s, int max)
        {
            // Stripping '|' and line breaks keeps Save's one-record-per-line, pipe-separated
            // format parseable, and stripping angle brackets keeps rich-text tags out of names and
            // chat. Trimming happens before the length cut.
            string t = new string((s ?? "").Where(c => c != '|' && c != '\n' && c != '\r' && c != '<' && c != '>').ToArray()).Trim();
            return t.Length > max ? t.Substring(0, max) : t;
        }

        public static string Save()
        {
            System.Text.StringBuilder st = new System.Text.StringBuilder();
            foreach (Guild g in All)
            {
                st.Append($"G|{g.Id}|{g.Name}|{g.Tag}|{g.Color}|{(int)g.Mode}|{g.Motd}|{g.Banner}|{g.Uniform}\n");
                foreach (Member m in g.Members) st.Append($"M|{g.Id}|{m.Id}|{(int)m.Rank}|{m.Seen}|{m.Name}\n");
                foreach (Person p in g.Invites) st.Append($"I|{g.Id}|{p.Id}|{p.Name}\n");
                foreach (Person p in g.Requests) st.Append($"R|{g.Id}|{p.Id}|{p.Name}\n");
            }
            return st.ToString();
        }

        public static void Load(string text)
        {
            // Loading replaces everything, so a partial or empty text leaves only what it
            // contains.
            All.Clear();
            // The trailing newline from Save yields an empty last line, which splits into a single
            // field and is skipped below.
            foreach (string line in (text ?? "").Split('\n'))
            {
                string[] p = line.Split('|');
                if (p.Length < 2) continue;
                // A failed parse leaves gid at 0.
                int.TryParse(p[1], out int gid);
                Guild g = p[0] == "G" ? null : Find(gid);
                switch (p[0])
                {
                    case "G":
                        // Seven fields cover everything up to the MOTD. Banner and uniform are
                        // optional, and a missing or empty banner falls back to the default.
                        if (p.Length < 7) break;
                        int.TryParse(p[5], out int mode);
                        All.Add(new Guild { Id = gid, Name = p[2], Tag = p[3], Color = p[4], Mode = (Join)mode, Motd = p[6],
                                            Banner = p.Length >= 8 && p[7].Length > 0 ? p[7] : "0,7,1,3,11,4",
                                            Uniform = p.Length >= 9 ? p[8] : "" });
                        break;
                    case "M":
                        // Unparseable numbers become 0, so a damaged M line gives a Recruit with
                        // id 0 rather than an error.
                        if (g == null || p.Length < 6) break;
                        long.TryParse(p[2], out long mid);
                        int.TryParse(p[3], out int mrank);
                        long.TryParse(p[4], out long seen);
                        g.Members.Add(new Member { Id = mid, Rank = (Rank)mrank, Seen = seen, Name = p[5] });
                        break;
                    case "I":
                        if (g == null || p.Length < 4) break;
                        long.TryParse(p[2], out long iid);
                        g.Invites.Add(new Person { Id = iid, Name = p[3] });
                        break;
                    case "R":
                        if (g == null || p.Length < 4) break;
                        long.TryParse(p[2], out long rid);
                        g.Requests.Add(new Person { Id = rid, Name = p[3] });
                        break;
                }
            }
        }

        // ---------------- networking ----------------

        private const string StateRpc = "CB_GuildState";
        private const string HelloRpc = "CB_GuildHello";
        private const string ActRpc = "CB_GuildAct";
        private const string NoteRpc = "CB_GuildNote";   // private message to one player
        private const string ChatRpc = "CB_GuildChat";   // member to member
        private const string MsgRpc = "CB_GuildMsg";
        private static bool s_registered;
        private static ZRoutedRpc s_rpcFor;

        public static void Register()
        {
            // Runs only when the RPC instance has changed since the last call, so handlers are
            // registered once per instance and again after a new instance appears.
            if (ZRoutedRpc.instance == null || s_rpcFor == ZRoutedRpc.instance) return;
            s_rpcFor = ZRoutedRpc.instance;
            // Tick does nothing until this is set.
            s_registered = true;
            // Full state from the server. Each copy replaces the local list entirely.
            ZRoutedRpc.instance.Register<string>(StateRpc, (s, text) =>
            {
                // only the server hands out the guild state
                if (ZRoutedRpc.instance == null || s != ZRoutedRpc.instance.GetServerPeerID()) return;
                // Rebuilds the local list from the server's text, after which Changed lets
                // listeners redraw.
                Load(text);
                Changed?.Invoke();
            });
            ZRoutedRpc.instance.Register(HelloRpc, OnHello);
            ZRoutedRpc.instance.Register<string, string, string>(ActRpc, OnAct);
            ZRoutedRpc.instance.Register<string>(NoteRpc, (s, msg) =>
            {
                // Shows a server notice in the centre of the screen of the local player, if one
                // exists.
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, msg);
            });
            ZRoutedRpc.instance.Register<string>(ChatRpc, OnChat);
            // Receives one relayed guild chat line: the sender's tag, the sender's name and the
            // cleaned text.
            ZRoutedRpc.instance.Register<string, string, string>(MsgRpc, (s, tag, who, text) =>
            {
                // The line is tinted with the receiving player's own guild colour, or the default
                // palette colour if they are unguilded.
                long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
                Guild g = Of(me);
                string c = g != null ? g.Color : "#ffcc66";
                // Chat goes to the guild channel of ChatLog when ChatWindow.Instance exists, and
                // otherwise to the game's chat.
                if (ChatWindow.Instance != null)
                    ChatLog.Add(Chan.Guild, $"<color={c}>[{tag}]</color> <color=#e0c88f><b>{who}</b></color> > {text}");
                else if (Chat.instance != null)
                {
                    Chat.instance.AddString($"<color={c}>[{tag}] {who}</color>: {text}");
                    // Resetting the hide timer makes the chat window show the new line at once.
                    Chat.instance.m_hideTimer = 0f;
                }
            });
            // server: load the data
            if (ZNet.instance != null && ZNet.instance.IsServer()) LoadFile();
        }

        /// <summary>
        /// Asks the server to record this player as seen and send the current state back to this
        /// client only.
        /// </summary>
        public static void Hello()
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), HelloRpc);
        }

        /// <summary>
        /// The meaning of a and b depends on the action: a name, a tag, a guild id or a player id.
        /// Nulls are sent as empty strings.
        /// </summary>
        public static void Act(string action, string a = "", string b = "")
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), ActRpc, action, a ?? "", b ?? "");
        }

        public static void Say(string text)
        {
            // The server decides who receives the text, based on the sender's guild.
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), ChatRpc, text ?? "");
        }

        // ---------------- server ----------------

        private static string SavePath => Path.Combine(Paths.ConfigPath,
            "selnovia_guilds_" + (ZNet.World != null ? ZNet.World.m_uid.ToString() : "world") + ".txt");

        private static void LoadFile()
        {
            // A missing file loads as empty; a read error is logged and leaves whatever Load
            // managed before it failed.
            try { Load(File.Exists(SavePath) ? File.ReadAllText(SavePath) : ""); }
            catch (Exception e) { Plugin.Log.LogWarning("guilds: " + e.Message); }
            Plugin.Log.LogInfo($"guilds: {All.Count} loaded");
        }

        /// <summary>
        /// Every successful change goes through here. It marks the data dirty so the next due Tick
        /// writes the file, then broadcasts the full text to peer 0, meaning everyone.
        /// </summary>
        private static void Publish()
        {
            s_dirty = true;
            string text = Save();
            ZRoutedRpc.instance.InvokeRoutedRPC(0, StateRpc, text);   // 0 = everyone
        }

        private static float s_nextSeen;
        private static bool s_dirty;

        // server-side heartbeat: refresh who is online and periodically save
        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !s_registered) return;
            // The first call runs at once because s_nextSeen starts at 0; after that the work runs
            // at most once every 60 seconds of game time.
            if (Time.time < s_nextSeen) return;
            s_nextSeen = Time.time + 60f;
            long now = System.DateTime.UtcNow.Ticks;
            foreach (var op in OnlinePlayers())
            {
                Member m = MemberOf(op.Item1);
                // Any online member being stamped marks the data dirty, so while members are
                // online the file is rewritten on each run.
                if (m != null) { m.Seen = now; s_dirty = true; }
            }
            if (!s_dirty) return;
            s_dirty = false;
            // A write failure is logged and the dirty flag stays cleared, so the next attempt
            // waits for a new change.
            try { File.WriteAllText(SavePath, Save()); }
            catch (Exception e) { Plugin.Log.LogWarning("guilds save: " + e.Message); }
        }

        /// <summary>
        /// Lists online players as (player id, name) pairs. The player id is read from each
        /// character ZDO, so players without a loaded character are left out.
        /// </summary>
        private static List<(long, string)> OnlinePlayers()
        {
            List<(long, string)> list = new List<(long, string)>();
            if (ZNet.instance == null || ZDOMan.instance == null) return list;
            var infos = ZNet.instance.GetPlayerList();
            for (int i = 0; i < infos.Count; i++)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(infos[i].m_characterID);
                long id = zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
                if (id != 0) list.Add((id, infos[i].m_name));
            }
            // The local player is added if missing, so a hosting player counts as online too.
            if (Player.m_localPlayer != null && !list.Any(x => x.Item1 == Player.m_localPlayer.GetPlayerID()))
                list.Add((Player.m_localPlayer.GetPlayerID(), Player.m_localPlayer.GetPlayerName()));
            return list;
        }

        // the peer backing a given character id
        private static long PeerOf(long player)
        {
            // The local player maps to this machine's own UID, so notes to a hosting player go
            // through the same RPC.
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == player) return ZNet.GetUID();
            var peers = ZNet.instance.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(peers[i].m_characterID);
                if (zdo != null && zdo.GetLong(ZDOVars.s_playerID, 0L) == player) return peers[i].m_uid;
            }
            // 0 means the player is not online, and callers then skip sending.
            return 0;
        }

        // who sent this RPC (server-side)
        private static bool Who(long sender, out long id, out string name)
        {
            // Maps the sending peer to a player id and name. It fails if the peer is unknown, has
            // no character ZDO or has a zero player id.
            id = 0; name = null;
            if (sender == ZNet.GetUID() && Player.m_localPlayer != null)
            { id = Player.m_localPlayer.GetPlayerID(); name = Player.m_localPlayer.GetPlayerName(); return true; }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return false;
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (zdo == null) return false;
            id = zdo.GetLong(ZDOVars.s_playerID, 0L);
            name = peer.m_playerName;
            return id != 0;
        }

        private static void Note(long player, string msg)
        {
            long peer = PeerOf(player);
            // Notes for offline players are dropped and not queued.
            if (peer != 0) ZRoutedRpc.instance.InvokeRoutedRPC(peer, NoteRpc, msg);
        }

        // a chat line from one member, relayed to everyone online in that guild
        private static void OnChat(long sender, string text)
        {
            // Runs only on the server, and only for a sender that resolves to a player.
            if (!ZNet.instance.IsServer() || !Who(sender, out long me, out string name)) return;
            Guild g = Of(me);
            if (g == null) { Note(me, "You're not in a guild."); return; }
            // Text is cut to 200 characters after cleaning; text that is empty after cleaning is
            // not relayed.
            text = Clean(text, 200);
            if (text.Length == 0) return;
            // Every member with a peer gets the line, including the sender and Recruits, so the
            // sender sees their own message echoed.
            foreach (Member m in g.Members)
            {
                long p = PeerOf(m.Id);
                if (p != 0) ZRoutedRpc.instance.InvokeRoutedRPC(p, MsgRpc, g.Tag, name, text);
            }
        }

        private static bool IsAdmin(long sender)
        {
            // The host's own calls always pass.
            if (sender == ZNet.GetUID()) return true;   // host
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // Other peers pass only if their socket host name is on the server's admin list.
            return peer != null && ZNet.instance.ListContainsId(ZNet.instance.m_adminList, peer.m_rpc.GetSocket().GetHostName());
        }

        private static void OnHello(long sender)
        {
            if (!ZNet.instance.IsServer()) return;
            // Stamps Seen and refreshes the stored name of a member who says hello, so renames
            // show up in the roster.
            if (Who(sender, out long who, out string name))
            {
                Member m = MemberOf(who);
                if (m != null)
                {
                    m.Seen = System.DateTime.UtcNow.Ticks;
                    if (!string.IsNullOrEmpty(name)) m.Name = name;
                    s_dirty = true;
                }
            }
            // The sender gets the state even if Who failed, so a client can read guilds before its
            // character exists.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, StateRpc, Save());
        }

        private static void OnAct(long sender, string action, string a, string b)
        {
            if (!ZNet.instance.IsServer() || !Who(sender, out long me, out string myName)) return;
            // Actions starting with "admin_" are gated here, because Do runs them with no rank
            // checks.
            if (action.StartsWith("admin_") && !IsAdmin(sender))
            {
                Note(me, "Admins only.");
                return;
            }
            string err = Do(me, myName, action, a, b);
            // A failed action changes nothing for others and only tells the caller why; a success
            // is saved and broadcast to all.
            if (err != null) Note(me, err);
            else Publish();
        }

        // returns null on success, else the reason
        private static string Do(long me, string myName, string action, string a, string b)
        {
            // The caller's guild and membership are looked up once, before any change below.
            Guild mine = Of(me);
            Member mineM = mine?.Of(me);
            // a is read both as a player id (target) and as a guild id or option index (choice);
            // whichever a case does not use is ignored, and a failed parse gives 0.
            long.TryParse(a, out long target);
            int.TryParse(a, out int choice);
            switch (action)
            {
                case "create":
                {
                    if (mine != null) return "Leave your guild first.";
                    // Names keep up to 24 cleaned characters and tags up to 4, uppercased, so tag
                    // checks elsewhere compare uppercase strings.
                    string name = Clean(a, 24), tag = Clean(b, 4).ToUpperInvariant();
                    if (name.Length < 3) return "A guild name needs at least 3 letters.";
                    if (tag.Length < 2 || !tag.All(char.IsLetterOrDigit)) return "A tag is 2 to 4 letters or numbers.";
                    // Names are unique regardless of case, and tags are compared after
                    // uppercasing.
                    if (All.Any(g => g.Name.ToLowerInvariant() == name.ToLowerInvariant())) return "That guild name is taken.";
                    if (All.Any(g => g.Tag == tag)) return "That tag is taken.";
                    // The palette colour cycles with the guild count: with 11 guilds the next gets
                    // index 11 % 11 = 0, the first colour.
                    Guild g = new Guild { Id = All.Count == 0 ? 1 : All.Max(x => x.Id) + 1, Name = name, Tag = tag,
                                          Color = Colors[All.Count % Colors.Length] };
                    g.Members.Add(new Member { Id = me, Name = myName, Rank = Rank.Leader, Seen = DateTime.UtcNow.Ticks });
                    All.Add(g);
                    // drop any stale invite/application by or for this player
                    foreach (Guild other in All) { other.Invites.RemoveAll(p => p.Id == me); other.Requests.RemoveAll(p => p.Id == me); }
                    Plugin.Log.LogInfo($"guilds: {myName} founded [{tag}] {name}");
                    return null;
                }
                case "invite":
                {
                    if (mineM == null || mineM.Rank < Rank.Officer) return "Only officers can invite.";
                    // Finds an online player whose name matches the cleaned text, ignoring case. A
                    // miss gives the default tuple, whose id 0 is caught next.
                    var who = OnlinePlayers().FirstOrDefault(p => p.Item2.ToLowerInvariant() == Clean(a, 40).ToLowerInvariant());
                    if (who.Item1 == 0) return "No one called " + a + " is online.";
                    if (Of(who.Item1) != null) return who.Item2 + " is already in a guild.";
                    // Repeated invites do not add a second entry, but the invitee is told again
                    // each time.
                    if (!mine.Invites.Any(p => p.Id == who.Item1)) mine.Invites.Add(new Person { Id = who.Item1, Name = who.Item2 });
                    Note(who.Item1, $"{myName} invited you to [{mine.Tag}] {mine.Name}. Open the Guild tab (Tab) to accept.");
                    return null;
                }
                case "accept":
                {
                    // For accept, decline and join, a is the guild id.
                    Guild g = Find(choice);
                    if (g == null || !g.Invites.Any(p => p.Id == me)) return "That invitation is gone.";
                    if (mine != null) return "Leave your guild first.";
                    // Accepted invitees start as Member, not Recruit.
                    Enter(g, me, myName, Rank.Member);
                    return null;
                }
                case "decline":
                    // Declining an unknown guild or a missing invite does nothing and still counts
                    // as success.
                    Find(choice)?.Invites.RemoveAll(p => p.Id == me);
                    return null;
                case "join":
                {
                    Guild g = Find(choice);
                    if (g == null) return "That guild is gone.";
                    if (mine != null) return "Leave your guild first.";
                    // Open guilds admit at once as Recruit, invite-only guilds refuse, and the
                    // rest (Request mode) record an application.
                    if (g.Mode == Join.Open) { Enter(g, me, myName, Rank.Recruit); return null; }
                    if (g.Mode == Join.Invite) return "[" + g.Tag + "] is invite only.";
                    if (!g.Requests.Any(p => p.Id == me)) g.Requests.Add(new Person { Id = me, Name = myName });
                    // Officers and the leader who are online hear about the request; offline ones
                    // see it only in the roster.
                    foreach (Member o in g.Members.Where(m => m.Rank >= Rank.Officer)) Note(o.Id, $"{myName} asked to join [{g.Tag}].");
                    return null;
                }
                case "approve":
                case "deny":
                {
                    if (mineM == null || mineM.Rank < Rank.Officer) return "Only officers can answer requests.";
                    // For approve, deny and uninvite, a is the applicant's or invitee's player id.
                    Person r = mine.Requests.FirstOrDefault(x => x.Id == target);
                    if (r == null) return "That request is gone.";
                    // The request is removed before the check below, so an approve that fails
                    // because the player joined elsewhere still removes it.
                    mine.Requests.Remove(r);
                    if (action == "approve")
                    {
                        if (Of(r.Id) != null) return r.Name + " joined another guild meanwhile.";
                        Enter(mine, r.Id, r.Name, Rank.Member);
                    }
                    else Note(r.Id, $"[{mine.Tag}] turned down your request.");
                    return null;
                }
                case "uninvite":
                    if (mineM == null || mineM.Rank < Rank.Officer) return "Only officers can do that.";
                    mine.Invites.RemoveAll(p => p.Id == target);
                    return null;
                case "leave":
                {
                    if (mine == null) return "You're not in a guild.";
                    // Leaving drops the membership.
                    mine.Members.Remove(mineM);
                    // The last member leaving deletes the guild.
                    if (mine.Members.Count == 0) { All.Remove(mine); return null; }
                    if (mineM.Rank == Rank.Leader)
                    {
                        // hand off to the highest rank, most recently seen first
                        Member next = mine.Members.OrderByDescending(m => m.Rank).ThenByDescending(m => m.Seen).First();
                        next.Rank = Rank.Leader;
                        Note(next.Id, $"{myName} left: you now lead [{mine.Tag}].");
                    }
                    return null;
                }
                case "kick":
                {
                    Member m = mine?.Of(target);
                    if (mineM == null || m == null || m == mineM) return "Can't do that.";
                    // Only Officers and the Leader can kick, and only members of lower rank: an
                    // Officer can remove Members and Recruits but not another Officer.
                    if (mineM.Rank < Rank.Officer || m.Rank >= mineM.Rank) return "You can only remove members below your rank.";
                    mine.Members.Remove(m);
                    Note(m.Id, $"You were removed from [{mine.Tag}].");
                    return null;
                }
                case "demote":
                case "promote":
                {
                    Member m = mine?.Of(target);
                    if (mineM == null || m == null || m == mineM) return "Can't do that.";
                    // Promotion and demotion move one step in the enum order.
                    Rank to = action == "promote" ? m.Rank + 1 : m.Rank - 1;
                    // Leader is never reached this way and nothing drops below Recruit, so the
                    // only way into leadership is "transfer".
                    if (to < Rank.Recruit || to >= Rank.Leader) return "Use \"Make leader\" to hand over the guild.";
                    // The new rank must stay below the actor's. A Leader can raise a Member to
                    // Officer; an Officer can only move members between Recruit and Member.
                    if (mineM.Rank < Rank.Officer || m.Rank >= mineM.Rank || to >= mineM.Rank) return "You can only change ranks below your own.";
                    m.Rank = to;
                    Note(m.Id, $"You are now {to} of [{mine.Tag}].");
                    return null;
                }
                case "transfer":
                {
                    Member m = mine?.Of(target);
                    if (mineM == null || mineM.Rank != Rank.Leader || m == null || m == mineM) return "Only the leader can hand over the guild.";
                    // A swap, so the guild keeps exactly one leader, and the old leader stays on
                    // as Officer.
                    m.Rank = Rank.Leader;
                    mineM.Rank = Rank.Officer;
                    Note(m.Id, $"{myName} handed you the leadership of [{mine.Tag}].");
                    return null;
                }
                case "banner":
                    if (mineM == null || mineM.Rank < Rank.Officer) return "Only officers can change the banner.";
                    // The submitted banner text is parsed and rebuilt by GuildBanner before it is
                    // stored.
                    mine.Banner = GuildBanner.Join(GuildBanner.Parse(a));
                    return null;
                case "uniform":
                    if (mineM == null || mineM.Rank < Rank.Leader) return "Only the guild leader can set the uniform.";
                    // Keeps only digits, commas and semicolons, at most 80 of them, matching the
                    // "id,variant;id,variant" shape without checking it further.
                    mine.Uniform = new string((a ?? "").Where(c => char.IsDigit(c) || c == ',' || c == ';')
                        .Take(80).ToArray());
                    return null;
                case "motd":
                    if (mineM == null || mineM.Rank < Rank.Officer) return "Only officers can change the message.";
                    mine.Motd = Clean(a, 140);
                    return null;
                case "mode":
                    if (mineM == null || mineM.Rank != Rank.Leader) return "Only the leader can change that.";
                    // Clamped to 0..2, so 0 is Invite, 1 is Request and 2 is Open.
                    mine.Mode = (Join)Mathf.Clamp(choice, 0, 2);
                    return null;
                case "color":
                    if (mineM == null || mineM.Rank != Rank.Leader) return "Only the leader can change that.";
                    // The index wraps around the palette; for example 13 picks Colors[2].
                    mine.Color = Colors[Mathf.Abs(choice) % Colors.Length];
                    return null;
                case "tag":
                {
                    if (mineM == null || mineM.Rank != Rank.Leader) return "Only the leader can change that.";
                    string tag = Clean(a, 4).ToUpperInvariant();
                    if (tag.Length < 2 || !tag.All(char.IsLetterOrDigit)) return "A tag is 2 to 4 letters or numbers.";
                    // Keeping one's own current tag is allowed; only other guilds' tags block.
                    if (All.Any(g => g != mine && g.Tag == tag)) return "That tag is taken.";
                    mine.Tag = tag;
                    return null;
                }
                case "disband":
                    if (mineM == null || mineM.Rank != Rank.Leader) return "Only the leader can disband the guild.";
                    // Every other member is told; the leader gets the normal success path instead.
                    foreach (Member m in mine.Members) if (m != mineM) Note(m.Id, $"[{mine.Tag}] {mine.Name} was disbanded.");
                    All.Remove(mine);
                    Plugin.Log.LogInfo($"guilds: [{mine.Tag}] disbanded by {myName}");
                    return null;

                // ---- admin provisioning (no rank checks) ----
                case "admin_disband":
                {
                    // Finds the guild by tag, uppercased, since stored tags are uppercase.
                    Guild g = All.FirstOrDefault(x => x.Tag == a.ToUpperInvariant());
                    if (g == null) return "No such guild.";
                    All.Remove(g);
                    return null;
                }
                default: return "Unknown guild action.";
            }
        }

        // returns null on success, else the reason. `tag` is a guild tag; `b` the value.
        public static string AdminDo(string action, string tag, string b)
        {
            // The guild is picked by tag and b is parsed as a player id for g_lead and g_kick.
            // Nothing here checks who is calling; only the return value reports failure.
            Guild g = All.FirstOrDefault(x => x.Tag == (tag ?? "").ToUpperInvariant());
            if (g == null) return "No such guild.";
            long.TryParse(b, out long pid);
            switch (action)
            {
                case "g_disband":
                    All.Remove(g);
                    break;
                case "g_name":
                {
                    string name = Clean(b, 24);
                    if (name.Length < 3) return "A guild name needs at least 3 letters.";
                    g.Name = name;
                    break;
                }
                case "g_tag":
                {
                    string t = Clean(b, 4).ToUpperInvariant();
                    if (t.Length < 2 || !t.All(char.IsLetterOrDigit) || All.Any(x => x != g && x.Tag == t)) return "That tag can't be used.";
                    g.Tag = t;
                    break;
                }
                case "g_lead":
                {
                    Member to = g.Of(pid);
                    if (to == null) return "Not a member.";
                    // Every current leader becomes Officer before the new one is set, so the guild
                    // ends with exactly one leader.
                    foreach (Member m in g.Members) if (m.Rank == Rank.Leader) m.Rank = Rank.Officer;
                    to.Rank = Rank.Leader;
                    break;
                }
                case "g_kick":
                {
                    Member m = g.Of(pid);
                    if (m == null) return "Not a member.";
                    g.Members.Remove(m);
                    // An emptied guild is deleted. A kicked leader is replaced by the highest
                    // remaining rank, with no Seen tie-break, unlike "leave".
                    if (g.Members.Count == 0) All.Remove(g);
                    else if (m.Rank == Rank.Leader) g.Members.OrderByDescending(x => x.Rank).First().Rank = Rank.Leader;
                    break;
                }
                default: return "Unknown.";
            }
            // Successful admin edits are saved and broadcast like player actions.
            Publish();
            return null;
        }

        /// <summary>
        /// The shared join path for accepted invites, approved requests and open guilds.
        /// </summary>
        private static void Enter(Guild g, long id, string name, Rank rank)
        {
            g.Members.Add(new Member { Id = id, Name = name, Rank = rank, Seen = DateTime.UtcNow.Ticks });
            // Joining one guild clears the player's invites and requests in every guild.
            foreach (Guild other in All) { other.Invites.RemoveAll(p => p.Id == id); other.Requests.RemoveAll(p => p.Id == id); }
            Note(id, $"Welcome to [{g.Tag}] {g.Name}!");
            // Existing online members are told of the newcomer; the newcomer gets only the
            // welcome.
            foreach (Member m in g.Members) if (m.Id != id) Note(m.Id, $"{name} joined [{g.Tag}].");
        }
    }
}
