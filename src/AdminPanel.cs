/*
 * Adds an admin tab beside the crafting tab of the inventory screen and draws a paged panel of
 * server controls over the crafting area. Update runs every frame. On first use it builds the tab
 * and the empty panel. It shows the tab only to admins while crafting is visible, requests the
 * current page's data when the panel opens, and rebuilds the whole body when s_dirty is set. Every
 * button press, each AdminNet.Changed event and each closed text box set s_dirty, so a redraw
 * destroys all widgets and lays them out again from AdminNet.Data and Guilds.All. Actions leave
 * through AdminNet.Act as a kind string plus two arguments, and the harsher ones need a second
 * press within four seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Selnovia
{
    /// <summary>
    /// Server controls for admins, reached from a tab on the crafting screen. Its actions are
    /// sent to the server through <see cref="AdminNet"/>.
    /// </summary>
    public static class AdminPanel
    {
        /// <summary>
        /// The crafting tab cloned by Build; it stays null until Build finds a Button on the clone,
        /// and Update does nothing more while it is null.
        /// </summary>
        private static Button s_tab;
        /// <summary>
        /// s_panel is the background laid over the crafting area; s_body is a full-size child that
        /// holds every widget and is emptied on each Refresh.
        /// </summary>
        private static GameObject s_panel, s_body;
        /// <summary>
        /// s_open is the wanted visibility, which Update copies onto s_panel; s_dirty asks for one
        /// Refresh on the next Update while the panel is open.
        /// </summary>
        private static bool s_open, s_dirty;
        /// <summary>
        /// Index of the first row shown by the current list; page switches reset it to 0 and Pager
        /// clamps it to the list length.
        /// </summary>
        private static int s_scroll;
        /// <summary>
        /// Chooses between the admin log and the ward log on the Protection page, and so also which
        /// kind Request asks the server for.
        /// </summary>
        private static bool s_showAdminLog;
        /// <summary>
        /// Holds a key such as "kick" plus an id or "gd" plus a tag; it is cleared once the second
        /// press goes through.
        /// </summary>
        private static string s_armed;       // a confirm for one action, timed out
        /// <summary>
        /// Time.time of the arming press; Armed and ArmLabel both treat the key as live for four
        /// seconds from here.
        /// </summary>
        private static float s_armedAt;
        private static string s_basesFor;    // player whose bases are listed
        private static string s_guild;       // guild whose members are listed
        /// <summary>
        /// Index into the event list that World builds on each draw; it is clamped there because
        /// that list can change between draws.
        /// </summary>
        private static int s_event;          // selected raid or event
        /// <summary>
        /// The enum order must match the names array in Refresh, because the tab loop turns its
        /// index straight into a Page with (Page)i.
        /// </summary>
        private enum Page { Players, Protection, Guilds, World, Tools }
        private static Page s_page = Page.Players;

        // What to do with a value typed into the text box, run once the box has closed.
        private static Action s_afterInput;

        /// <summary>
        /// Called from the Harmony postfixes on the craft and upgrade tabs; the panel itself is
        /// hidden by the next Update, which sees s_open false.
        /// </summary>
        public static void Close() { s_open = false; }

        public static void Update(InventoryGui gui)
        {
            // Wait for the input field to close before acting on what was typed.
            if (s_afterInput != null && !TextInput.IsVisible())
            {
                // The action is taken and cleared before it is called, so it runs exactly once
                // even if it throws.
                var after = s_afterInput;
                s_afterInput = null;
                after();
                // Redraws so that whatever the typed action changed shows up on the panel.
                s_dirty = true;
            }

            // Build needs the craft tab and the Jotunn GUIManager, so nothing is attempted until
            // both exist.
            if (gui == null || gui.m_tabCraft == null || GUIManager.Instance == null) return;
            // If the clone has no Button, s_tab stays null and Build is tried again on the next
            // frame.
            if (s_tab == null) Build(gui);
            if (s_tab == null) return;

            // The tab is offered only to admins, only while the inventory is open, and only while
            // the crafting panel is really active in the hierarchy.
            bool avail = AdminNet.IsAdmin && InventoryGui.IsVisible()
                && gui.m_crafting != null && gui.m_crafting.gameObject.activeInHierarchy;
            s_tab.gameObject.SetActive(avail);
            // The tab is placed 6 units to the right of the guild tab if there is one, else of the
            // craft tab, and is moved again every frame. For example, a left tab at x 100 and 120
            // wide puts the admin tab at x 226.
            var left = GuildPanel.TabRect ?? (RectTransform)gui.m_tabCraft.transform;
            ((RectTransform)s_tab.transform).anchoredPosition =
                left.anchoredPosition + new Vector2(left.rect.width + 6f, 0f);
            // Once the tab is unavailable the panel is closed, and it stays closed until the tab
            // is clicked again.
            if (!avail) s_open = false;

            // Work is done only on a change, so SetActive and the data request happen once per
            // opening, not once per frame.
            if (s_panel.activeSelf != s_open)
            {
                s_panel.SetActive(s_open);
                if (s_open)
                {
                    // Moved to the last sibling so it draws above the recipe list it covers.
                    s_panel.transform.SetAsLastSibling();
                    Request();
                }
            }

            if (s_open)
            {
                // While the panel is open, the admin tab is disabled to look selected, and the
                // craft and upgrade tabs are enabled so pressing them closes the panel through the
                // patches.
                s_tab.interactable = false;
                gui.m_tabCraft.interactable = true;
                if (gui.m_tabUpgrade != null) gui.m_tabUpgrade.interactable = true;
                // The flag is cleared before Refresh, so there is at most one rebuild per frame. A
                // click made during the rebuild marks the panel for the next frame.
                if (s_dirty) { s_dirty = false; Refresh(); }
            }
            else s_tab.interactable = true;
        }

        private static void Build(InventoryGui gui)
        {
            // The crafting tab is cloned under the same parent so the new tab matches its look and
            // sits in the same row.
            var go = UnityEngine.Object.Instantiate(gui.m_tabCraft.gameObject, gui.m_tabCraft.transform.parent);
            go.name = "cb_tab_admin";
            s_tab = go.GetComponent<Button>();
            // A fresh click event replaces the cloned one, so the crafting listeners copied along
            // with the tab are dropped.
            s_tab.onClick = new Button.ButtonClickedEvent();
            // Opening the panel also closes the guild panel, so the two never cover the crafting
            // area at once.
            s_tab.onClick.AddListener(() => { s_open = true; s_dirty = true; GuildPanel.Close(); });
            // Both TextMeshPro and legacy Text labels are relabelled, since the cloned tab may
            // carry either kind.
            foreach (var t in go.GetComponentsInChildren<TMP_Text>(true))
            {
                t.text = "ADMIN";
                t.color = new Color(1f, 0.55f, 0.45f);
            }
            foreach (var t in go.GetComponentsInChildren<Text>(true))
            {
                t.text = "ADMIN";
                t.color = new Color(1f, 0.55f, 0.45f);
            }

            // The opaque Image hides the recipe list underneath the panel.
            s_panel = new GameObject("cb_admin_panel", typeof(RectTransform), typeof(Image));
            s_panel.transform.SetParent(gui.m_crafting, false);
            s_panel.GetComponent<Image>().color = new Color(0.15f, 0.1f, 0.08f, 1f);

            // Where the recipe list used to be: below the tabs.
            var rt = (RectTransform)s_panel.transform;
            var corners = new Vector3[4];
            ((RectTransform)gui.m_tabCraft.transform).GetWorldCorners(corners);
            // corners[0] is the bottom-left corner of the craft tab, taken into the crafting
            // panel's local space to find where the tabs end.
            float tabsBottom = gui.m_crafting.InverseTransformPoint(corners[0]).y;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(18f, 18f);
            // The panel fills the crafting area with an 18-unit inset, and its top edge sits 4
            // units below the tabs. For example, a rect top of 300 and tabsBottom of 250 give
            // offsetMax.y of -54.
            rt.offsetMax = new Vector2(-18f, -(gui.m_crafting.rect.yMax - tabsBottom) - 4f);

            s_body = new GameObject("body", typeof(RectTransform));
            s_body.transform.SetParent(s_panel.transform, false);
            var bt = (RectTransform)s_body.transform;
            bt.anchorMin = Vector2.zero; bt.anchorMax = Vector2.one;
            bt.offsetMin = bt.offsetMax = Vector2.zero;

            // Starts hidden; Update shows it when s_open turns true.
            s_panel.SetActive(false);
            // Build runs once, so these handlers are added only once. Any AdminNet change redraws,
            // while guild changes redraw only when the Guilds page is showing.
            AdminNet.Changed += () => s_dirty = true;
            Guilds.Changed += () => { if (s_page == Page.Guilds) s_dirty = true; };
        }

        /// <summary>
        /// W and H are read live from the panel's rect, so every layout call follows the panel's
        /// current size.
        /// </summary>
        private static float W => ((RectTransform)s_panel.transform).rect.width;
        private static float H => ((RectTransform)s_panel.transform).rect.height;

        /// <summary>
        /// Asks the server for what the current page shows. The page reads the answer back through
        /// Get, and AdminNet.Changed triggers the redraw.
        /// </summary>
        private static void Request()
        {
            switch (s_page)
            {
                case Page.Players:
                    AdminNet.Act("players", "", "");
                    AdminNet.Act("bans", "", "");
                    break;
                case Page.Protection:
                    AdminNet.Act(s_showAdminLog ? "adminlog" : "wardlog", "", "");
                    if (!s_showAdminLog) AdminNet.Act("players", "", "");   // names for the hotspots
                    break;
                case Page.World:
                    AdminNet.Act("info", "", "");
                    break;
                case Page.Guilds:
                    // Kept up to date through Guilds.Changed.
                    break;
            }
        }

        /// <summary>
        /// A kind that has not arrived yet reads as an empty string, so the pages show their empty
        /// or loading state instead of failing.
        /// </summary>
        private static string Get(string kind) => AdminNet.Data.TryGetValue(kind, out var v) ? v : "";

        // ---- confirms ----

        /// <summary>The first press arms the action; the same press again, within four seconds, runs it.</summary>
        private static bool Armed(string key)
        {
            // A second press of the same key inside the window disarms the key and lets the action
            // run.
            if (s_armed == key && Time.time - s_armedAt < 4f) { s_armed = null; return true; }
            // Any other key replaces the armed one, so only one action is armed at a time. For
            // example, pressing Kick and then Ban for the same player arms Ban, and the Kick is
            // not confirmed.
            s_armed = key; s_armedAt = Time.time;
            // Redraws so the pressed button shows "Sure?".
            s_dirty = true;
            return false;
        }

        /// <summary>
        /// Uses the same key and four-second window as Armed, so the label and the confirmation
        /// agree.
        /// </summary>
        private static string ArmLabel(string key, string label)
            => s_armed == key && Time.time - s_armedAt < 4f ? "<color=#ff6655>Sure?</color>" : label;

        // ---- drawing ----

        private static void Refresh()
        {
            // Every widget is thrown away and rebuilt. Unity carries out Destroy at the end of the
            // frame.
            foreach (Transform c in s_body.transform) UnityEngine.Object.Destroy(c.gameObject);

            float y = 10f;
            string[] names = { "Players", "Protection", "Guilds", "World", "Tools" };
            // The tab row splits the width minus margins into five. For example, W of 600 gives
            // tabs 112 apart and 106 wide.
            float tabW = (W - 40f) / names.Length;
            for (int i = 0; i < names.Length; i++)
            {
                // page is a fresh local on each pass, so every tab's lambda sets its own page.
                // Switching pages resets the scroll and requests that page's data.
                var page = (Page)i;
                Button(s_page == page ? $"<color=#ffcc66>{names[i]}</color>" : names[i],
                    20f + i * tabW, y, tabW - 6f, 30f, () => { s_page = page; s_scroll = 0; Request(); }, true);
            }
            y += 40f;

            switch (s_page)
            {
                case Page.Players: Players(y); break;
                case Page.Protection: ProtectionPage(y); break;
                case Page.Guilds: GuildsPage(y); break;
                case Page.World: World(y); break;
                case Page.Tools: Tools(y); break;
            }
        }

        // Players, from the Data packet: U|K|name|tag|x|y|z|hp|onlineSeconds|frozen|biome.
        private class Row { public long Uid, Id; public string Name, Tag, Biome, Bosses = ""; public float X, Y, Z, Hp, On; public bool Frozen; }

        /// <summary>
        /// Splits the "players" data into lines and fields. A line with fewer than 11 fields,
        /// including a blank trailing line, is skipped, and a 12th field, when present, is taken as
        /// the boss list.
        /// </summary>
        private static List<Row> PlayerRows()
        {
            var list = new List<Row>();
            foreach (var line in Get("players").Split('\n'))
            {
                var f = line.Split('|');
                // f[0]=uid, f[1]=id used for bases, kicks and bans.
                if (f.Length < 11) continue;
                var r = new Row { Name = f[2], Tag = f[3], Biome = f[10], Frozen = f[9] == "1",
                    Bosses = f.Length > 11 ? f[11] : "" };
                // A field that does not parse leaves its number at 0 instead of dropping the row.
                long.TryParse(f[0], out r.Uid);
                long.TryParse(f[1], out r.Id);
                float.TryParse(f[4], out r.X); float.TryParse(f[5], out r.Y); float.TryParse(f[6], out r.Z);
                float.TryParse(f[7], out r.Hp); float.TryParse(f[8], out r.On);
                list.Add(r);
            }
            return list;
        }

        private static void Players(float y)
        {
            Button(Player.m_localPlayer != null && Player.m_localPlayer.InGhostMode()
                    ? "<color=#9be37a>Ghost mode: ON</color>" : "Ghost mode: off",
                20f, y, 170f, 28f, ToggleGhost, true);
            Button("Refresh", W - 120f, y, 100f, 28f, Request, true);
            y += 36f;

            var players = PlayerRows();
            if (players.Count == 0) { Label("<color=#888888>Loading...</color>", 20f, y, W - 40f, 24f, 15); return; }

            // Each player uses 56 units of height (a 22-unit label plus 34 for the buttons), and
            // 130 is kept free below for bases and bans. For example, H of 500 with y at 86 gives
            // (500-86-130)/56 = 5 rows per page.
            int per = Mathf.Max(1, (int)((H - y - 130f) / 56f));
            Pager(ref y, players.Count, per);
            foreach (var p in players.Skip(s_scroll).Take(per))
            {
                string tag = p.Tag.Length > 0 ? $"[{p.Tag}] " : "";
                Label($"<b>{tag}{p.Name}</b>  <color=#bbbbbb>{p.Biome} ({p.X:0}, {p.Z:0}) · {p.Hp:0} hp · on {(int)(p.On / 60f)} min · bosses: {(p.Bosses.Length > 0 ? p.Bosses : "none")}</color>"
                    + (p.Frozen ? "  <color=#7fd8ff>FROZEN</color>" : ""), 20f, y, W - 40f, 22f, 14);
                y += 22f;

                // The eight action buttons share the width equally, each 4 units narrower than its
                // slot.
                float bx = 20f, bw = (W - 40f) / 8f;
                // Copied into locals so each row's lambdas capture that row's values, not the loop
                // variable.
                string uid = p.Uid.ToString();
                string id = p.Id.ToString();
                string who = p.Name;
                Button("Go to", bx, y, bw - 4f, 26f, () => AdminNet.Act("goto", uid, ""), true); bx += bw;
                Button("Bring", bx, y, bw - 4f, 26f, () => AdminNet.Act("bring", uid, ""), true); bx += bw;
                Button("Heal", bx, y, bw - 4f, 26f, () => AdminNet.Act("heal", uid, ""), true); bx += bw;
                // Sends the opposite of the current frozen state, then asks for the player list
                // again so the FROZEN mark updates.
                Button(p.Frozen ? "Unfreeze" : "Freeze", bx, y, bw - 4f, 26f,
                    () => { AdminNet.Act("freeze", uid, p.Frozen ? "0" : "1"); AdminNet.Act("players", "", ""); }, true); bx += bw;
                // Remembers the player's name for the bases header. The bases request uses the id,
                // not the uid.
                Button("Bases", bx, y, bw - 4f, 26f,
                    () => { s_basesFor = who; AdminNet.Act("bases", id, ""); }, true); bx += bw;
                // For a player's companions that are stuck or knocked out.
                Button("Fix cores", bx, y, bw - 4f, 26f, () => AdminNet.Act("fixcores", uid, ""), true); bx += bw;
                // Kick and ban are armed per id but sent to the server by name.
                Button(ArmLabel("kick" + id, "Kick"), bx, y, bw - 4f, 26f, () => { if (Armed("kick" + id)) AdminNet.Act("kick", who, ""); }, true); bx += bw;
                Button(ArmLabel("ban" + id, "<color=#ff8866>Ban</color>"), bx, y, bw - 4f, 26f, () => { if (Armed("ban" + id)) AdminNet.Act("ban", who, ""); }, true); bx += bw;
                y += 34f;
            }

            // Bases of the player whose tools are open.
            if (s_basesFor != null)
            {
                // Only lines containing '|' count. Field 0 is shown as the base label, and fields
                // 1 and 2 are shown and joined with a comma as the position sent with gotopos.
                var bases = Get("bases").Split('\n').Where(l => l.Contains("|")).ToList();
                Label($"<color=#ffcc66>{s_basesFor}'s bases</color>" + (bases.Count == 0 ? "  <color=#888888>none found</color>" : ""),
                    20f, y, W - 40f, 22f, 14);
                y += 24f;
                float bx = 20f;
                // At most six bases, three per row.
                foreach (var b in bases.Take(6))
                {
                    var f = b.Split('|');
                    string pos = f[1] + "," + f[2];
                    Button($"{f[0]} ({f[1]}, {f[2]})", bx, y, (W - 40f) / 3f - 4f, 26f,
                        () => AdminNet.Act("gotopos", pos, ""), true);
                    bx += (W - 40f) / 3f;
                    // Wraps after the third button, because 20 plus three slot widths equals W-20,
                    // which is past W-60.
                    if (bx > W - 60f) { bx = 20f; y += 30f; }
                }
                y += 32f;
            }

            // The ban list is pinned near the bottom at H-60 whatever y has reached. Up to four
            // names get an Unban button, 146 units apart.
            var bans = Get("bans").Split('\n').Where(l => l.Trim().Length > 0).ToList();
            Label("<color=#ffcc66>Banned</color>" + (bans.Count == 0 ? "  <color=#888888>no one</color>" : ""),
                20f, H - 60f, 120f, 22f, 14);
            float bxB = 140f;
            foreach (var b in bans.Take(4))
            {
                string who = b.Trim();
                // Asks for the ban list again after unbanning so the button disappears.
                Button("Unban " + who, bxB, H - 64f, 140f, 26f, () => { AdminNet.Act("unban", who, ""); AdminNet.Act("bans", "", ""); }, true);
                bxB += 146f;
            }
        }

        /// <summary>
        /// Switches ghost mode on the local player and reports the new state to the server as a
        /// tool action.
        /// </summary>
        private static void ToggleGhost()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            bool on = !p.InGhostMode();
            p.SetGhostMode(on);
            AdminNet.Act("tool", "ghost mode", on ? "on" : "off");
        }

        // Protection: where people are trying to build, and the ward log with a way back to the spot.
        private static void ProtectionPage(float y)
        {
            // The page whose button is highlighted is the one being shown; each button switches
            // the log and asks the server for it.
            Button(s_showAdminLog ? "Ward log" : "<color=#ffcc66>Ward log</color>", 20f, y, 130f, 28f,
                () => { s_showAdminLog = false; Request(); }, true);
            Button(s_showAdminLog ? "<color=#ffcc66>Admin log</color>" : "Admin log", 156f, y, 130f, 28f,
                () => { s_showAdminLog = true; Request(); }, true);
            Button("Refresh", W - 120f, y, 100f, 28f, Request, true);
            y += 36f;

            if (s_showAdminLog)
            {
                var lines = Get("adminlog").Split('\n').Where(l => l.Length > 0).ToList();
                // Admin log rows are 22 units high; the space left below y sets the page size.
                int per = Mathf.Max(1, (int)((H - y - 20f) / 22f));
                Pager(ref y, lines.Count, per);
                foreach (var line in lines.Skip(s_scroll).Take(per))
                {
                    Label(line, 20f, y, W - 40f, 22f, 13);
                    y += 22f;
                }
                if (lines.Count == 0) Label("<color=#888888>Nothing yet.</color>", 20f, y, W - 40f, 22f, 15);
                return;
            }

            var log = Get("wardlog").Split('\n').Where(l => l.Length > 0).ToList();

            // Who keeps trying, in the last 24 hours, and roughly where.
            var cutoff = DateTime.Now.AddDays(-1);
            // Keyed by player name: the attempt count, the last nonzero id met in the loop, and
            // the first position found.
            var attempts = new Dictionary<string, (int n, long id, string where)>();
            foreach (var line in log)
            {
                // A line starts with a 16-character "yyyy-MM-dd HH:mm" stamp and a space, so the
                // name begins at index 17. Lines that are too short, have no readable stamp, or
                // are older than 24 hours by local time are skipped.
                if (line.Length < 17 ||
                    !DateTime.TryParseExact(line.Substring(0, 16), "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var when) || when < cutoff) continue;
                int cut = line.IndexOf(" tried to ", StringComparison.Ordinal);
                // A result below 17 means the phrase is missing or no name comes before it.
                if (cut < 17) continue;
                string who = line.Substring(17, cut - 17);
                // The id is whatever follows the last '#'; a line without '#', or with text there
                // that does not parse, gives 0.
                long.TryParse(line.Contains("#") ? line.Substring(line.LastIndexOf('#') + 1) : "0", out var id);
                string where = Pos(line);
                attempts.TryGetValue(who, out var old);
                // A new name starts from the default tuple (0, 0, null), so its count becomes 1.
                attempts[who] = (old.n + 1, id != 0 ? id : old.id, old.where ?? where);
            }

            Label("<color=#ffcc66>Hotspots (blocked attempts, last 24 h)</color>", 20f, y, W - 40f, 22f, 14);
            y += 24f;
            if (attempts.Count == 0) { Label("<color=#888888>No one.</color>", 20f, y, W - 40f, 22f, 15); y += 24f; }
            // Only the four names with the most attempts are shown.
            foreach (var a in attempts.OrderByDescending(k => k.Value.n).Take(4))
            {
                var (who, (n, id, where)) = (a.Key, a.Value);
                string sid = id.ToString();
                Label($"<b>{who}</b> <color=#ff8866>{n}</color>", 20f, y + 3f, 170f, 24f, 14);
                // Go there needs a position from the line. Purge and Reset wards need an id, and
                // purge sends 20 as its radius.
                if (where != null)
                    Button("Go there", 190f, y, 90f, 26f, () => AdminNet.Act("gotopos", where, ""), true);
                if (id != 0)
                {
                    Button(ArmLabel("purge" + sid, "Remove builds 20 m"), 286f, y, 160f, 26f,
                        () => { if (Armed("purge" + sid)) AdminNet.Act("purge", sid, "20"); }, true);
                    Button("Reset wards", 452f, y, 110f, 26f, () => AdminNet.Act("resetwards", sid, ""), true);
                }
                y += 30f;
            }

            y += 6f;
            Label("<color=#ffcc66>Ward log</color>  <color=#bbbbbb>(newest first; Go jumps there)</color>", 20f, y, W - 40f, 22f, 14);
            y += 24f;
            // Ward log rows take 26 units each, to fit the Go button.
            int logPer = Mathf.Max(1, (int)((H - y - 20f) / 26f));
            Pager(ref y, log.Count, logPer);
            foreach (var line in log.Skip(s_scroll).Take(logPer))
            {
                string where = Pos(line);
                // The trailing " #id" is cut off the shown text; the id is used only for the
                // hotspot buttons.
                Label(line.Contains(" #") ? line.Substring(0, line.LastIndexOf(" #")) : line, 20f, y + 3f, W - 100f, 24f, 13);
                if (where != null)
                    Button("Go", W - 70f, y, 50f, 24f, () => AdminNet.Act("gotopos", where, ""), true);
                y += 26f;
            }
            if (log.Count == 0) Label("<color=#888888>Nothing blocked yet.</color>", 20f, y, W - 40f, 22f, 15);
        }

        // "... at (x, z) [Build]" -> "x,z"
        private static string Pos(string line)
        {
            // Finds the last " at (" and the first ')' after it; either one missing gives null.
            int a = line.LastIndexOf(" at (", StringComparison.Ordinal), b = a >= 0 ? line.IndexOf(')', a) : -1;
            // Takes the text after the five characters of " at (" and removes the spaces. For
            // example, "at (12, -40) [Build]" gives "12,-40".
            return a < 0 || b < 0 ? null : line.Substring(a + 5, b - a - 5).Replace(" ", "");
        }

        // Everyone's guilds, with the same tools the guild window has for a member, so an admin
        // can settle a name, a tag, or a member without being one.
        private static void GuildsPage(float y)
        {
            // Guilds are sorted by tag so the paging order stays stable between redraws.
            var all = Guilds.All.OrderBy(g => g.Tag).ToList();
            if (all.Count == 0) { Label("<color=#888888>No guilds.</color>", 20f, y, W - 40f, 24f, 15); return; }

            // Guild rows are 32 units high, and 200 units are kept free below for the member list.
            int per = Mathf.Max(1, (int)((H - y - 200f) / 32f));
            Pager(ref y, all.Count, per);
            foreach (var g in all.Skip(s_scroll).Take(per))
            {
                string tag = g.Tag;
                Label($"<color={g.Color}>[{g.Tag}] {g.Name}</color>  <color=#bbbbbb>{g.Members.Count} · {g.Leader?.Name}</color>",
                    20f, y + 4f, W - 380f, 24f, 14);
                // Pressing Members for the open guild closes its list; pressing it for another
                // guild switches to that one.
                Button(s_guild == tag ? "<color=#ffcc66>Members</color>" : "Members", W - 360f, y, 84f, 26f,
                    () => s_guild = s_guild == tag ? null : tag, true);
                // The text box limits the length (24 for names, 4 for tags); the tag captured for
                // the row identifies the guild in the server request.
                Button("Rename", W - 272f, y, 76f, 26f, () => Ask("New guild name", 24, n => AdminNet.Act("g_name", tag, n)), true);
                Button("Tag", W - 192f, y, 56f, 26f, () => Ask("New tag (2-4 letters)", 4, t => AdminNet.Act("g_tag", tag, t)), true);
                Button(ArmLabel("gd" + tag, "<color=#ff8866>Disband</color>"), W - 132f, y, 112f, 26f,
                    () => { if (Armed("gd" + tag)) AdminNet.Act("g_disband", tag, ""); }, true);
                y += 32f;
            }

            // The open guild is looked up in the full list, so its members still show after paging
            // away from its row. A disbanded guild gives null, and nothing is drawn.
            var open = Guilds.All.FirstOrDefault(x => x.Tag == s_guild);
            if (open == null) return;
            y += 6f;
            Label($"<color=#ffcc66>[{open.Tag}] members</color>", 20f, y, W - 40f, 22f, 14);
            y += 24f;
            // Highest rank first, at most eight members.
            foreach (var m in open.Members.OrderByDescending(m => m.Rank).Take(8))
            {
                string id = m.Id.ToString();
                string tag = open.Tag;
                Label($"{m.Name} <color=#bbbbbb>{m.Rank}</color>", 20f, y + 3f, W - 260f, 24f, 14);
                // The current leader gets no Make leader button.
                if (m.Rank != Guilds.Rank.Leader)
                    Button("Make leader", W - 230f, y, 110f, 24f, () => AdminNet.Act("g_lead", tag, id), true);
                Button(ArmLabel("gk" + id, "Remove"), W - 114f, y, 94f, 24f,
                    () => { if (Armed("gk" + id)) AdminNet.Act("g_kick", tag, id); }, true);
                y += 28f;
            }
        }

        private static void World(float y)
        {
            // The three world actions share the width in thirds.
            float bw = (W - 40f) / 3f;
            Button("Respawn world now", 20f, y, bw - 6f, 30f, () => AdminNet.Act("respawn", "", ""), true);
            Button("Skip to morning", 20f + bw, y, bw - 6f, 30f, () => AdminNet.Act("morning", "", ""), true);
            Button("Announce...", 20f + bw * 2f, y, bw - 6f, 30f, () => Ask("Message to everyone", 120, t => AdminNet.Act("announce", t, "")), true);
            y += 40f;

            // Weather; "Normal" hands it back to the game.
            Label("<color=#ffcc66>Weather</color>", 20f, y, W - 40f, 22f, 14);
            y += 24f;
            float gx = 20f, gw = (W - 40f) / 4f;
            // An empty name is added after the weathers and drawn as "Normal"; underscores in
            // weather names are shown as spaces.
            foreach (var env in Weathers.Concat(new[] { "" }))
            {
                Button(env.Length == 0 ? "<color=#ffcc66>Normal</color>" : env.Replace("_", " "), gx, y, gw - 6f, 26f,
                    () => AdminNet.Act("weather", env, ""), true);
                gx += gw;
                // Four per row: after the fourth button gx is W-20, past W-60, so the eight
                // entries fill two rows.
                if (gx > W - 60f) { gx = 20f; y += 30f; }
            }
            y += 38f;

            // Raids and events, from the game's own list.
            var events = RandEventSystem.instance != null
                ? RandEventSystem.instance.m_events.Where(e => e != null && !string.IsNullOrEmpty(e.m_name))
                    .Select(e => e.m_name).Distinct().ToList()
                : new List<string>();
            Label("<color=#ffcc66>Raids and events</color>", 20f, y, W - 40f, 22f, 14);
            y += 24f;
            if (events.Count > 0)
            {
                // Clamped because the event list is rebuilt on each draw and may have shrunk.
                s_event = Mathf.Clamp(s_event, 0, events.Count - 1);
                string ev = events[s_event];
                // The arrows wrap around. For example, with three events, going back from 0 gives
                // (0-1+3)%3 = 2. The click redraw updates the shown name.
                Button("◀", 20f, y, 30f, 28f, () => { s_event = (s_event - 1 + events.Count) % events.Count; }, true);
                Label($"<color=#ffcc66>{ev}</color>", 56f, y + 4f, 220f, 24f, 14);
                Button("▶", 280f, y, 30f, 28f, () => { s_event = (s_event + 1) % events.Count; }, true);
                // ev is the event shown when the panel was drawn, which is the one the label
                // names.
                Button("Start here", 320f, y, 110f, 28f, () => AdminNet.Act("raid", ev, ""), true);
                Button("Stop", 436f, y, 80f, 28f, () => AdminNet.Act("stopraid", "", ""), true);
            }
            y += 40f;

            Label("<color=#ffcc66>Server</color>", 20f, y, 200f, 22f, 14);
            Button("Refresh", W - 120f, y - 4f, 100f, 26f, () => AdminNet.Act("info", "", ""), true);
            y += 24f;
            // The server's info text is shown as it comes and fills the rest of the panel height.
            Label(Get("info"), 20f, y, W - 40f, H - y - 10f, 14);
        }

        // Things for admins testing the mod.
        private static void Tools(float y)
        {
            // Called without the center flag, so this wide button's label is left-aligned and
            // indented.
            Button(Player.m_localPlayer != null && Player.m_localPlayer.InGhostMode()
                    ? "<color=#9be37a>Ghost mode: ON</color> (invisible)" : "Ghost mode: off",
                20f, y, W - 40f, 30f, ToggleGhost);
            y += 40f;
            Label("<color=#bbbbbb>Ghost mode: other players can't see you, your name or your map dot, and monsters ignore you.</color>",
                20f, y, W - 40f, 40f, 13);
            y += 44f;

            float bw = (W - 40f) / 3f;
            // The typed text is split on spaces and put after "spawn". For example, "Troll 3 Fire"
            // runs spawn Troll 3 Fire; extra spaces produce no empty arguments.
            Button("Spawn creature...", 20f, y, bw - 6f, 30f,
                () => Ask("Creature (prefab, then level and aspect, e.g. Troll 3 Fire)", 60,
                    t => Run(new[] { "spawn" }.Concat(t.Split(' ').Where(s => s.Length > 0)).ToArray())), true);
            Button("Aspect zoo (Boar)", 20f + bw, y, bw - 6f, 30f, () => Run("zoo"), true);
            Button("Clear zoo", 20f + bw * 2f, y, bw - 6f, 30f, () => Run("zoo", "clear"), true);
            y += 38f;
            Button("Give 5 Soul Cores", 20f, y, bw - 6f, 30f, () => Run("give", "5"), true);
            Button("Give every core tier", 20f + bw, y, bw - 6f, 30f, () => Run("give", "5", "all"), true);
            // Unlike the buttons around it, this one goes to the server through AdminNet instead
            // of running a local command.
            Button("Bring all workers home", 20f + bw * 2f, y, bw - 6f, 30f, () => AdminNet.Act("trips", "", ""), true);
            y += 44f;

            // Admin Island, and keys to reach it.
            Label("<color=#ffcc66>Admin Island</color>", 20f, y, W - 40f, 22f, 14);
            y += 24f;
            Button("Place it in front of me", 20f, y, bw - 6f, 30f, () => Run("skyisland", "admin"), true);
            Button("Go there", 20f + bw, y, bw - 6f, 30f, () => Run("skyisland", "8"), true);
            Button(ArmLabel("adminisle", "<color=#ff8866>Remove it</color>"), 20f + bw * 2f, y, bw - 6f, 30f,
                () => { if (Armed("adminisle")) Run("skyisland", "admin", "remove"); }, true);
            y += 36f;
            float kw = (W - 40f) / 5f;
            // Key lengths are in minutes: 60 for an hour, 1440 for a day, 10080 for a week, and 0
            // for the forever button.
            Button("Key: 1 hour", 20f, y, kw - 6f, 30f, () => Run("skyisland", "key", "60"), true);
            Button("Key: 1 day", 20f + kw, y, kw - 6f, 30f, () => Run("skyisland", "key", "1440"), true);
            Button("Key: 1 week", 20f + kw * 2f, y, kw - 6f, 30f, () => Run("skyisland", "key", "10080"), true);
            Button("Key: custom...", 20f + kw * 3f, y, kw - 6f, 30f,
                () => Ask("Key lasts how many minutes?", 8, t => Run("skyisland", "key", t)), true);
            Button("Key: forever", 20f + kw * 4f, y, kw - 6f, 30f, () => Run("skyisland", "key", "0"), true);
            y += 38f;
            Label("<color=#bbbbbb>Keys go into your inventory; hand them out. Anyone at the Admin Island without a key is warned and sent back to the spawn. Keys crumble when their time is up.</color>",
                20f, y, W - 40f, 40f, 13);
            y += 44f;
            Label("<color=#bbbbbb>\"Fix cores\" for a player's stuck or knocked-out companions is on the Players page.</color>",
                20f, y, W - 40f, 40f, 13);
        }

        // A core command, run here and reported to the server.
        private static void Run(params string[] args)
        {
            // Runs the command on this client, then reports the space-joined arguments to the
            // server as a tool action.
            new CoreCommands().Run(args);
            AdminNet.Act("tool", string.Join(" ", args), "");
        }

        // A page arrow and page number above a full list block.
        private static void Pager(ref float y, int count, int per)
        {
            // A list that fits on one page resets the scroll and draws no pager, leaving y
            // unchanged.
            if (count <= per) { s_scroll = 0; return; }
            // Clamped so a list that has shrunk cannot be scrolled past its end.
            s_scroll = Mathf.Clamp(s_scroll, 0, Mathf.Max(0, count - per));
            // Example: 23 rows at 5 per page with scroll 10 shows page 3 of 5, since (23+4)/5 = 5.
            int page = s_scroll / per + 1, pages = (count + per - 1) / per;
            // Back moves one page and stops at 0.
            Button("‹", W - 120f, y - 4f, 40f, 26f, () => s_scroll = Mathf.Max(0, s_scroll - per), true);
            Label($"{page}/{pages}", W - 76f, y, 40f, 24f, 14);
            // Forward moves one page and stops at count-1; the next draw clamps it again to
            // count-per.
            Button("›", W - 40f, y - 4f, 32f, 26f, () => s_scroll = Mathf.Min(count - 1, s_scroll + per), true);
            y += 28f;
        }

        /// <summary>Asks for some text; the answer is handled once the box has closed.</summary>
        private static void Ask(string topic, int limit, Action<string> done)
        {
            // With no text input instance, nothing is asked and nothing runs.
            if (TextInput.instance != null)
                TextInput.instance.RequestText(new Reply { Done = done }, topic, limit);
        }

        /// <summary>
        /// Handed to the game's text box. GetText returns an empty string, so the box opens empty.
        /// </summary>
        private class Reply : TextReceiver
        {
            public Action<string> Done;

            public string GetText() => "";

            public void SetText(string text)
            {
                // A blank or whitespace answer queues nothing, so the action is simply dropped.
                if (string.IsNullOrWhiteSpace(text)) return;
                string t = text.Trim();
                // The trimmed text is captured and the action is left for Update, which runs it
                // once the box is no longer visible.
                s_afterInput = () => Done?.Invoke(t);
            }
        }

        // ---- widgets ----

        private static readonly string[] Weathers = { "Clear", "Twilight_Clear", "Rain", "ThunderStorm", "Misty", "SnowStorm", "Ashrain" };

        /// <summary>
        /// Creates text through GUIManager, then sets anchor and pivot to the top-left so x and y
        /// count right and down from the top-left of the body; y is negated because UI y grows
        /// upward.
        /// </summary>
        private static void Label(string text, float x, float y, float w, float h, int size = 15)
        {
            var go = GUIManager.Instance.CreateText(text, s_body.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, GUIManager.Instance.AveriaSerifBold, size, new Color(0.93f, 0.89f, 0.8f), true, Color.black, w, h, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            // Legacy Text wraps across the width and may run past the given height.
            var t = go.GetComponent<UnityEngine.UI.Text>();
            if (t != null)
            {
                t.alignment = TextAnchor.UpperLeft;
                t.supportRichText = true;
                t.horizontalOverflow = HorizontalWrapMode.Wrap;
                t.verticalOverflow = VerticalWrapMode.Overflow;
            }
        }

        /// <summary>
        /// Placed the same way as Label. Button text shrinks to fit between sizes 9 and 14, and
        /// labels that are not centred are indented 10 units from the left.
        /// </summary>
        private static void Button(string text, float x, float y, float w, float h, UnityEngine.Events.UnityAction click, bool center = false)
        {
            var go = GUIManager.Instance.CreateButton(text, s_body.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, w, h);
            var rt = (RectTransform)go.transform;
            rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            var label = go.GetComponentInChildren<UnityEngine.UI.Text>();
            if (label != null)
            {
                label.supportRichText = true;
                label.fontSize = 13;
                label.resizeTextForBestFit = true;
                label.resizeTextMinSize = 9;
                label.resizeTextMaxSize = 14;
                label.alignment = center ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
                if (!center)
                {
                    var lrt = (RectTransform)label.transform;
                    lrt.offsetMin = new Vector2(10f, lrt.offsetMin.y);
                }
            }
            // The panel's own listener marks it dirty after the action, so the panel redraws with,
            // for example, an armed label or a new page.
            go.GetComponent<Button>().onClick.AddListener(() => { click(); s_dirty = true; });
        }
    }
}
