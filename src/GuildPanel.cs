/*
 * Adds a GUILD tab beside the inventory's crafting tabs and draws a guild panel over the crafting
 * area. The panel's body is rebuilt from scratch whenever something sets s_dirty: a click, a typed
 * answer or the Guilds.Changed event. Update, given the inventory GUI, does several jobs: it
 * builds the tab and panel once, shows the tab only while crafting is visible, and redraws through
 * Refresh when dirty. Refresh clears the body and draws either the no-guild view or the in-guild
 * view, whose page comes from s_page. Guild changes are sent to Guilds.Act as a verb with two
 * string arguments, and typed text goes through Ask and is finished in Update after the game's
 * text input closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Selnovia
{
    // A "Guild" tab on the vanilla crafting panel - copied from its "Craft" tab so
    // it is the same button, with the same frame.
    // Everything lives on one panel and simply switches which view is on screen:
    // the overview, roster, request box and settings all share one frame.
    public static class GuildPanel
    {
        /// <summary>
        /// InGuild turns each tab's index into a Page by a cast, so this order must match the order
        /// of its tab names.
        /// </summary>
        private enum Page { Overview, Members, Requests, Banner, Settings }
        /// <summary>
        /// Kept across refreshes and guild changes, so the in-guild view reopens on the last page
        /// chosen.
        /// </summary>
        private static Page s_page = Page.Overview;
        /// <summary>
        /// Id of the guild whose banner was loaded into s_draft; -1 means nothing is loaded, so the
        /// first banner page loads it.
        /// </summary>
        private static int s_draftGuild = -1;

        private static Button s_tab;
        private static GameObject s_panel, s_body;
        /// <summary>
        /// s_open is whether the panel should be on screen; s_dirty asks Update to rebuild the body
        /// on a run where the panel is open.
        /// </summary>
        private static bool s_open, s_dirty;
        /// <summary>
        /// Index of the first row shown in a paged list, shared by every paged list; switching page
        /// tabs resets it to 0 and Pager clamps it.
        /// </summary>
        private static int s_scroll;
        /// <summary>
        /// Time.time of the first disband click; a second click within 4 seconds of it disbands.
        /// </summary>
        private static float s_disbandArmed;
        /// <summary>
        /// Continuation stored by Reply.SetText, run by Update once the text input is hidden.
        /// </summary>
        private static Action s_afterInput;

        public static void Update(InventoryGui gui)
        {
            // Finish an edit on the keyboard after it has closed.
            if (s_afterInput != null && !TextInput.IsVisible())
            {
                // Cleared before running, so an action that opens another prompt (as guild
                // creation does for the tag) leaves the slot free for that prompt's answer.
                Action next = s_afterInput;
                s_afterInput = null;
                next();
                // The result of the edit is redrawn on the next open frame.
                s_dirty = true;
            }
            // The pending answer above is handled before these checks, so it still runs when the
            // GUI is missing.
            if (gui == null || gui.m_tabCraft == null || GUIManager.Instance == null) return;
            // Build runs only while there is no tab; after it succeeds this is skipped.
            if (s_tab == null) Build(gui);
            // Still null if the copied tab had no Button component.
            if (s_tab == null) return;

            // The tab exists only while the inventory is open and the crafting panel is active in
            // the hierarchy.
            bool crafting = InventoryGui.IsVisible()
                && gui.m_crafting != null && gui.m_crafting.gameObject.activeInHierarchy;
            s_tab.gameObject.SetActive(crafting);

            // Right after "Upgrade" when it is shown, otherwise next to "Craft".
            RectTransform anchor = gui.m_tabUpgrade != null && gui.m_tabUpgrade.gameObject.activeSelf
                ? (RectTransform)gui.m_tabUpgrade.transform : (RectTransform)gui.m_tabCraft.transform;
            ((RectTransform)s_tab.transform).anchoredPosition = anchor.anchoredPosition
                + new Vector2(anchor.rect.width + 6f, 0f);

            // Leaving crafting or closing the inventory closes the panel, so the next visit shows
            // the vanilla view first.
            if (!crafting) s_open = false;
            // SetActive is called only on a change; moving to the last sibling draws the panel
            // over the other crafting children.
            if (s_panel != null && s_panel.activeSelf != s_open)
            {
                s_panel.SetActive(s_open);
                if (s_open) s_panel.transform.SetAsLastSibling();
            }

            // While closed the tab stays clickable and nothing is redrawn; a pending dirty flag
            // waits until the panel opens.
            if (!s_open) { s_tab.interactable = true; return; }

            // Vanilla disables its own tab when another view is open; we are one of
            // those views, so the other tabs have to be reachable from here.
            s_tab.interactable = false;
            gui.m_tabCraft.interactable = true;
            if (gui.m_tabUpgrade != null) gui.m_tabUpgrade.interactable = true;

            // Several dirty marks in one frame lead to a single rebuild.
            if (s_dirty) { s_dirty = false; Refresh(); }
        }

        private static void Build(InventoryGui gui)
        {
            // A clone of the Craft tab under the same parent, so it gets the same look and tab
            // layout.
            GameObject go = UnityEngine.Object.Instantiate(gui.m_tabCraft.gameObject, gui.m_tabCraft.transform.parent);
            go.name = "cb_tab_guild";
            s_tab = go.GetComponent<Button>();
            // Instantiate copies the Craft tab's click listeners; a fresh event drops them so this
            // tab only opens the guild panel.
            s_tab.onClick = new Button.ButtonClickedEvent();
            // Opening also asks AdminPanel to close, so the two panels are not shown together.
            s_tab.onClick.AddListener(() => { s_open = true; s_dirty = true; AdminPanel.Close(); });
            // Own label instead of the copied tab's.
            foreach (TMP_Text t in go.GetComponentsInChildren<TMP_Text>(true)) t.text = "GUILD";
            foreach (Text t in go.GetComponentsInChildren<Text>(true)) t.text = "GUILD";

            // The opaque brown Image covers the crafting contents underneath.
            s_panel = new GameObject("cb_guild_panel", typeof(RectTransform), typeof(Image));
            s_panel.transform.SetParent(gui.m_crafting, false);
            s_panel.GetComponent<Image>().color = new Color(0.17f, 0.12f, 0.08f, 1f);
            // Fills the crafting panel below the craft tabs.
            RectTransform rt = (RectTransform)s_panel.transform;
            RectTransform craftTab = (RectTransform)gui.m_tabCraft.transform;
            // corners[0] is the tab's bottom-left corner in world space; converting it into the
            // crafting panel's space gives the tab's bottom edge as topY.
            Vector3[] corners = new Vector3[4]; craftTab.GetWorldCorners(corners);
            float topY = gui.m_crafting.InverseTransformPoint(corners[0]).y;
            rt.anchorMin = new Vector2(0f, 0f); rt.anchorMax = new Vector2(1f, 1f); rt.pivot = new Vector2(0.5f, 0.5f);
            Rect r = gui.m_crafting.rect;
            // Insets of 18 on the left, right and bottom; the top edge sits 4 units below the tab.
            // With r.yMax 300 and topY 260, offsetMax.y is -44.
            rt.offsetMin = new Vector2(18f, 18f); rt.offsetMax = new Vector2(-18f, -(r.yMax - topY) - 4f);

            // Only the body's children are destroyed by Refresh; the panel and its background
            // stay.
            s_body = new GameObject("body", typeof(RectTransform));
            s_body.transform.SetParent(s_panel.transform, false);
            RectTransform br = (RectTransform)s_body.transform;
            br.anchorMin = Vector2.zero; br.anchorMax = Vector2.one; br.offsetMin = br.offsetMax = Vector2.zero;

            // Hidden until the tab is clicked; Update shows it from s_open.
            s_panel.SetActive(false);
            // Any guild data change marks the panel dirty; while closed, the mark waits until the
            // panel next opens.
            Guilds.Changed += () => s_dirty = true;
            Plugin.Log.LogInfo("Guild tab added to the crafting panel");
        }

        /// <summary>
        /// Only clears the flag; Update hides the panel on its next run.
        /// </summary>
        public static void Close() { s_open = false; }

        /// <summary>
        /// Null while the tab is hidden, so callers get no rect for an invisible tab.
        /// </summary>
        public static RectTransform TabRect => s_tab != null && s_tab.gameObject.activeSelf
            ? (RectTransform)s_tab.transform : null;

        /// <summary>
        /// Read from the live panel rect on each use; every layout below is measured against these.
        /// </summary>
        private static float W => ((RectTransform)s_panel.transform).rect.width;
        private static float H => ((RectTransform)s_panel.transform).rect.height;

        /// <summary>
        /// 0 when there is no local player.
        /// </summary>
        private static long Me => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;

        private static void Refresh()
        {
            // Object.Destroy takes effect at the end of the frame, so the old children are gone
            // before the rebuilt ones are seen.
            foreach (Transform child in s_body.transform) UnityEngine.Object.Destroy(child.gameObject);
            Guilds.Guild guild = Guilds.Of(Me);
            // Guilds.Of picks the view: no guild for this player means the join and create screen.
            if (guild == null) NoGuild(); else InGuild(guild);
        }

        private static void NoGuild()
        {
            // y is a cursor in pixels down from the body's top; each row adds its height plus a
            // gap.
            float y = 12f;
            Label("<size=22><color=#ffcc66>Guilds</color></size>", 20f, y, W - 40f, 30f); y += 36f;
            Label("<color=#bbbbbb>Guild members share access to each other's wards, " +
                  "towns, builds and chests, and have their own chat (/g).</color>", 20f, y, W - 40f, 44f, size: 14);
            y += 50f;

            // Two prompts in a row: the name's answer opens the tag prompt, and the tag's answer
            // sends create with both. This works because each answer runs from Update after the
            // previous input has closed.
            Button("Create a guild", 20f, y, 200f, 32f, () =>
                Ask("Guild name (3-24 letters)", 24, name =>
                    Ask("Guild tag (2-4 letters)", 4, tag => Guilds.Act("create", name, tag))), true); y += 44f;

            // Invites jump the queue, because being asked is the reason to join.
            List<Guilds.Guild> invited = Guilds.All.Where(g => g.Invites.Any(p => p.Id == Me)).ToList();
            if (invited.Count > 0)
            {
                Label("<color=#ffcc66>Invitations</color>", 20f, y, W - 40f, 24f); y += 28f;
                foreach (Guilds.Guild g in invited)
                {
                    Label("<color=" + g.Color + ">[" + g.Tag + "]</color> " + g.Name, 20f, y + 4f, W - 260f, 26f);
                    int id = g.Id;
                    Button("Accept", W - 230f, y, 100f, 28f, () => Guilds.Act("accept", id.ToString(), ""), true);
                    Button("Decline", W - 122f, y, 100f, 28f, () => Guilds.Act("decline", id.ToString(), ""), true);
                    y += 34f;
                }
                y += 6f;
            }

            Label("<color=#ffcc66>Guilds on this world</color>", 20f, y, W - 40f, 24f); y += 28f;
            // Largest guilds first; the list is paged with the shared s_scroll.
            List<Guilds.Guild> list = Guilds.All.OrderByDescending(g => g.Members.Count).ToList();
            if (list.Count == 0) { Label("<color=#888888>None yet. Be the first!</color>", 20f, y, W - 40f, 24f); return; }
            // Rows that fit in the space left, at 34 per row and at least 1. With H 520 and y 200:
            // (520-200-50)/34 = 7.9, so 7 rows.
            int per = Mathf.Max(1, (int)((H - y - 50f) / 34f));
            // Pager draws its arrows on the current row and moves y down when the list needs more
            // than one page.
            Pager(ref y, list.Count, per);
            foreach (Guilds.Guild g in list.Skip(s_scroll).Take(per))
            {
                string how = g.Mode == Guilds.Join.Open ? "open"
                    : g.Mode == Guilds.Join.Request ? "request to join" : "invite only";
                Emblem(g.Banner, 20f, y, 28f);
                Label("<color=" + g.Color + ">[" + g.Tag + "] " + g.Name + "</color>  <color=#bbbbbb>" + g.Members.Count
                    + " members · led by " + g.Leader?.Name + " · " + how + "</color>", 54f, y + 4f, W - 214f, 26f, 14);
                int id = g.Id;
                // A player who has already asked sees "Requested", and clicking it sends nothing;
                // invite-only guilds get no button at all.
                bool asked = g.Requests.Any(p => p.Id == Me);
                if (g.Mode == Guilds.Join.Open)
                    Button("Join", W - 140f, y, 118f, 28f, () => Guilds.Act("join", id.ToString(), ""), true);
                else if (g.Mode == Guilds.Join.Request)
                    Button(asked ? "Requested" : "Ask to join", W - 140f, y, 118f, 28f, () =>
                    { if (!asked) Guilds.Act("join", id.ToString(), ""); }, true);
                y += 34f;
            }
        }

        private static void InGuild(Guilds.Guild g)
        {
            // The viewer's membership; its rank gates the controls on every page.
            Guilds.Member me = g.Of(Me);
            float y = 10f;
            Emblem(g.Banner, 20f, y - 2f, 34f);
            Label("<size=22><color=" + g.Color + ">[" + g.Tag + "] " + g.Name + "</color></size>   <color=#bbbbbb>you: "
                + me.Rank + "</color>", 60f, y, W - 80f, 30f);
            y += 36f;

            string[] tabs = { "Overview", "Members", "Requests", "Banner", "Settings" };
            // Five equal widths across the panel less its 40 units of margin, each button 6 units
            // narrower to leave a gap.
            float w = (W - 40f) / tabs.Length;
            for (int i = 0; i < tabs.Length; i++)
            {
                Page p = (Page)i;
                // Only the Requests tab shows a count, and only when requests are waiting.
                int waiting = p == Page.Requests ? g.Requests.Count : 0;
                Button((s_page == p ? "<color=#ffcc66>" + tabs[i] + "</color>" : tabs[i])
                    + (waiting > 0 ? " (" + waiting + ")" : ""), 20f + i * w, y, w - 6f, 30f,
                    () => { s_page = p; s_scroll = 0; s_dirty = true; }, true);
            }
            y += 42f;

            switch (s_page)
            {
                case Page.Overview: Overview(g, me, y); break;
                case Page.Members: Members(g, me, y); break;
                case Page.Requests: Requests(g, me, y); break;
                case Page.Banner: BannerPage(g, me, y); break;
                case Page.Settings: Settings(g, me, y); break;
            }
        }

        private static void Overview(Guilds.Guild g, Guilds.Member me, float y)
        {
            // Counts members for whom Protection.Online is true.
            int online = g.Members.Count(m => Protection.Online(m.Id));
            string how = g.Mode == Guilds.Join.Open ? "Open" : g.Mode == Guilds.Join.Request ? "Request to join" : "Invite only";
            Emblem(g.Banner, W - 140f, y, 120f);
            Label("Leader: <color=#ffcc66>" + g.Leader?.Name + "</color>\nMembers: " + g.Members.Count
                + " (" + online + " online)\nJoining: " + how, 20f, y, W - 180f, 70f, 15);
            y += 80f;
            Label("<color=#ffcc66>Message of the day</color>", 20f, y, W - 40f, 24f); y += 26f;
            Label(string.IsNullOrEmpty(g.Motd) ? "<color=#888888>(none)</color>" : g.Motd, 20f, y, W - 40f, 60f, 15); y += 64f;
            // Officers and above can edit the message, up to 140 characters.
            if (me.Rank >= Guilds.Rank.Officer)
                Button("Edit message", 20f, y, 160f, 30f, () =>
                    Ask("Message of the day", 140, t => Guilds.Act("motd", t, "")), true);

            // These two sit from the panel's bottom edge H, not from the cursor y.
            Label("<color=#bbbbbb>Talk to your guild: type  /g your message  in chat.</color>", 20f, H - 80f, W - 40f, 24f, 14);
            Button("Leave guild", W - 180f, H - 46f, 160f, 32f, () => Guilds.Act("leave", "", ""), true);
        }

        private static void Members(Guilds.Guild g, Guilds.Member me, float y)
        {
            // Highest rank first, then online before offline, then by name.
            List<Guilds.Member> all = g.Members
                .OrderByDescending(m => m.Rank).ThenByDescending(m => Protection.Online(m.Id)).ThenBy(m => m.Name).ToList();
            // Rows here are 32 units tall.
            int per = Mathf.Max(1, (int)((H - y - 50f) / 32f));
            Pager(ref y, all.Count, per);
            foreach (Guilds.Member m in all.Skip(s_scroll).Take(per))
            {
                string seen = Protection.Online(m.Id) ? "<color=#9be37a>● online</color>"
                    : "<color=#888888>● " + Ago(m.Seen) + "</color>";
                Label(m.Name + "  <color=#bbbbbb>" + m.Rank + "</color>  " + seen, 20f, y + 4f, W - 260f, 26f, 14);
                string id = m.Id.ToString();
                // Buttons are placed right to left from W-30: each one first subtracts its width
                // plus a gap from x, so the buttons shown pack against the right edge.
                float x = W - 30f;
                // below: the member ranks under the viewer and is not the viewer.
                bool below = m.Rank < me.Rank && m.Id != me.Id;
                // Only the leader sees "Lead", on every other member, to hand over leadership.
                if (me.Rank == Guilds.Rank.Leader && m.Id != me.Id)
                { x -= 70f; Button("Lead", x, y, 66f, 26f, () => Guilds.Act("transfer", id, ""), true); }
                if (me.Rank >= Guilds.Rank.Officer && below)
                { x -= 56f; Button("Kick", x, y, 52f, 26f, () => Guilds.Act("kick", id, ""), true); }
                // Demoting is offered only above the Member rank, so the rank never drops past it.
                if (me.Rank >= Guilds.Rank.Officer && below && m.Rank > Guilds.Rank.Member)
                { x -= 34f; Button("▼", x, y, 30f, 26f, () => Guilds.Act("demote", id, ""), true); }
                // Promoting is offered only when the raised rank would still be strictly below the
                // viewer's own.
                if (me.Rank >= Guilds.Rank.Officer && below && m.Rank + 1 < me.Rank)
                { x -= 34f; Button("▲", x, y, 30f, 26f, () => Guilds.Act("promote", id, ""), true); }
                y += 32f;
            }
        }

        private static void Requests(Guilds.Guild g, Guilds.Member me, float y)
        {
            // Non-officers see both lists read-only; officers also get invite, approve, deny and
            // cancel.
            bool officer = me.Rank >= Guilds.Rank.Officer;
            if (officer)
            {
                Button("Invite a player", 20f, y, 180f, 30f, () =>
                    Ask("Name of the player to invite (online)", 40, n => Guilds.Act("invite", n, "")), true);
                y += 42f;
            }
            Label("<color=#ffcc66>Asking to join</color>", 20f, y, W - 40f, 24f); y += 28f;
            if (g.Requests.Count == 0) { Label("<color=#888888>No requests.</color>", 20f, y, W - 40f, 24f); y += 28f; }
            foreach (Guilds.Person p in g.Requests)
            {
                Label(p.Name, 20f, y + 4f, W - 260f, 26f);
                string id = p.Id.ToString();
                if (officer)
                {
                    Button("Approve", W - 230f, y, 100f, 28f, () => Guilds.Act("approve", id, ""), true);
                    Button("Deny", W - 122f, y, 100f, 28f, () => Guilds.Act("deny", id, ""), true);
                }
                y += 34f;
            }
            y += 8f;
            Label("<color=#ffcc66>Invited</color>", 20f, y, W - 40f, 24f); y += 28f;
            if (g.Invites.Count == 0) Label("<color=#888888>No one.</color>", 20f, y, W - 40f, 24f);
            foreach (Guilds.Person p in g.Invites)
            {
                Label(p.Name, 20f, y + 4f, W - 160f, 26f);
                string id = p.Id.ToString();
                if (officer) Button("Cancel", W - 122f, y, 100f, 28f, () => Guilds.Act("uninvite", id, ""), true);
                y += 34f;
            }
        }

        private static void Settings(Guilds.Guild g, Guilds.Member me, float y)
        {
            // Everything below is only for the leader.
            if (me.Rank != Guilds.Rank.Leader)
            { Label("<color=#888888>Only the leader can change the guild's settings.</color>", 20f, y, W - 40f, 24f); return; }

            // Click cycles through the choices.
            string how = g.Mode == Guilds.Join.Open ? "Open (anyone can join)"
                : g.Mode == Guilds.Join.Request ? "Request to join (officers approve)" : "Invite only";
            Button("Joining: <color=#ffcc66>" + how + "</color>", 20f, y, W - 40f, 32f,
                () => Guilds.Act("mode", (((int)g.Mode + 1) % 3).ToString(), ""));
            y += 40f;
            // IndexOf gives -1 for a colour not in Guilds.Colors, so the click then sends 0, the
            // first colour.
            int ci = Array.IndexOf(Guilds.Colors, g.Color);
            Button("Colour: <color=" + g.Color + ">■ [" + g.Tag + "]</color>  (click to change)", 20f, y, W - 40f, 32f,
                () => Guilds.Act("color", (ci + 1).ToString(), "")); y += 40f;
            Button("Tag: [" + g.Tag + "]  (click to change)", 20f, y, W - 40f, 32f,
                () => Ask("New tag (2-4 letters)", 4, t => Guilds.Act("tag", t, ""))); y += 52f;

            // Twice, to make a mis-click hard.
            bool armed = Time.time - s_disbandArmed < 4f;
            Button(armed ? "<color=#ff6655>Click again to disband</color>" : "Disband guild",
                20f, y, 220f, 32f, () =>
                {
                    // A second click inside the window disbands; otherwise the click stamps the
                    // time and redraws so the warning shows.
                    if (Time.time - s_disbandArmed < 4f) { Guilds.Act("disband", "", ""); return; }
                    s_disbandArmed = Time.time; s_dirty = true;
                }, true);
            Label("<color=#bbbbbb>To hand the guild over, use \"Lead\" on the Members page.</color>", 20f, y + 42f, W - 40f, 24f, 14);
        }

        /// <summary>
        /// Working copy of the banner as integers, one per field, indexed by the Mark rows below;
        /// kept across redraws until the guild changes.
        /// </summary>
        private static int[] s_draft;
        /// <summary>
        /// Which half of the designer is shown: false for the banner, true for the ship.
        /// </summary>
        private static bool s_shipPage;

        // Two pages: the banner and the ship. Both edit the same draft, which is
        // saved as one banner.
        private static void BannerPage(Guilds.Guild g, Guilds.Member me, float y)
        {
            bool officer = me.Rank >= Guilds.Rank.Officer;
            // The draft is taken from the guild's banner the first time, or when
            // the guild changes.
            if (s_draft == null || s_draftGuild != g.Id)
            { s_draft = GuildBanner.Parse(g.Banner); s_draftGuild = g.Id; }

            // The banner sits big up the left of the panel.
            float big = Mathf.Min(170f, H - y - 60f);
            // The preview shows the draft, not the saved banner.
            Emblem(GuildBanner.Join(s_draft), 20f, y, big);

            // A texture preview placed just below the banner.
            void Painted(string name, Texture tex, float px, float pw, float ph)
            {
                GameObject pgo = new GameObject(name, typeof(RectTransform));
                pgo.transform.SetParent(s_body.transform, false);
                RectTransform prt = (RectTransform)pgo.transform;
                prt.anchorMin = prt.anchorMax = new Vector2(0f, 1f);
                prt.pivot = new Vector2(0f, 1f);
                prt.anchoredPosition = new Vector2(px, -(y + big + 10f));
                prt.sizeDelta = new Vector2(pw, ph);
                RawImage pimg = pgo.AddComponent<RawImage>();
                pimg.texture = tex;
                pimg.raycastTarget = false;
            }

            // The cloth the banner is flown from, painted as the ship paints it.
            float prevW = Mathf.Min(220f, H - y - big - 70f);
            if (prevW > 60f)
            {
                // The 2.4 ratio is also passed to ClothOf.
                float prevH = prevW / 2.4f;
                if (!s_shipPage)
                    Painted("cloth", GuildBanner.ClothOf(GuildBanner.Join(s_draft), 2.4f),
                        20f + big * 0.5f - prevH * 0.5f, prevH, prevW);
                else
                {
                    // The ship page is two previews: the sail and the hull.
                    float sailW = big;
                    // With big 170 the sail is 170 wide and about 121.4 tall.
                    float sailH = big / 1.05f * 0.75f;
                    Painted("sail", GuildSails.Painted(GuildSails.PreviewBase(), GuildBanner.Join(s_draft)),
                            20f, sailW, sailH);
                    // prevW is reused as an offset: the hull's top, y+big+34+sailH-24, equals the
                    // sail's bottom, y+big+10+sailH.
                    prevW = sailH - 24f;
                    float hullW = big, hullH = big * 0.375f;
                    GameObject hgo = new GameObject("hull", typeof(RectTransform));
                    hgo.transform.SetParent(s_body.transform, false);
                    RectTransform hrt = (RectTransform)hgo.transform;
                    hrt.anchorMin = hrt.anchorMax = new Vector2(0f, 1f);
                    hrt.pivot = new Vector2(0f, 1f);
                    hrt.anchoredPosition = new Vector2(20f, -(y + big + 34f + prevW));
                    hrt.sizeDelta = new Vector2(hullW, hullH);
                    RawImage rimg = hgo.AddComponent<RawImage>();
                    rimg.texture = GuildHulls.Preview(GuildBanner.Join(s_draft));
                    rimg.raycastTarget = false;
                }
            }

            // Non-officers get the previews and this note, but no controls.
            if (!officer)
            {
                Label("<color=#888888>Officers and the leader design the banner.</color>",
                    40f + big, y + 10f, W - 60f - big, 40f, 14);
                return;
            }

            // bx starts the control column to the right of the banner; w is its width and row the
            // step between Mark rows.
            float bx = 40f + big, w = W - bx - 20f, row = 31f;

            // Two pages sharing the emblem: the banner on the guild sign, or the
            // ship's sail.
            Button(s_shipPage ? "Banner" : "<color=#ffcc66>Banner</color>",
                bx, y, w / 2f - 4f, 26f, () => { s_shipPage = false; s_dirty = true; }, true);
            Button(s_shipPage ? "<color=#ffcc66>Ship</color>" : "Ship",
                bx + w / 2f + 4f, y, w / 2f - 4f, 26f, () => { s_shipPage = true; s_dirty = true; }, true);
            y += 32f;

            // One row per field: arrows step through its choices, with a swatch for
            // colours or the choice's name.
            void Mark(string label, int idx, int count, string[] names)
            {
                float x = bx;
                // The current choice's name, read after a Parse of Join of the draft, with a
                // modulo keeping the lookup inside the names array.
                string v = names != null ? names[GuildBanner.Parse(GuildBanner.Join(s_draft))[idx] % names.Length] : "";
                // Steps wrap both ways: with 5 choices, ◀ on 0 gives 4 and ▶ on 4 gives 0.
                Button("◀", x, y, 30f, 28f, () => { s_draft[idx] = (s_draft[idx] - 1 + count) % count; s_dirty = true; }, true);
                // With no names the row is a colour: a palette swatch replaces the choice's name.
                if (names == null) { Swatch(GuildBanner.Palette[s_draft[idx] % GuildBanner.Palette.Length], x + 36f, y + 2f, 24f); Label(label ?? "", x + 66f, y + 4f, w - 106f, 26f, 14); }
                else Label(label + ": <color=#ffcc66>" + v + "</color>", x + 36f, y + 4f, w - 76f, 26f, 14);
                Button("▶", x + w - 30f, y, 30f, 28f, () => { s_draft[idx] = (s_draft[idx] + 1) % count; s_dirty = true; }, true);
                y += row;
            }
            if (!s_shipPage)
            {
                // Each s_draft index is one field: the banner page edits 0 to 7 and the ship page
                // edits 8 to 12, 14 and 15.
                Mark("Shape", 0, GuildBanner.ShapeNames.Length, GuildBanner.ShapeNames);
                Mark("Shape colour", 1, GuildBanner.Palette.Length, null);
                Mark("Pattern", 2, GuildBanner.PatternNames.Length, GuildBanner.PatternNames);
                Mark("Pattern colour", 3, GuildBanner.Palette.Length, null);
                Mark("Symbol", 4, GuildBanner.SymbolNames.Length, GuildBanner.SymbolNames);
                Mark("Symbol colour", 5, GuildBanner.Palette.Length, null);
                // The cloth design the banner is flown from, and its own colour.
                Mark("Cloth design", 6, GuildBanner.ClothNames.Length, GuildBanner.ClothNames);
                Mark("Design colour", 7, GuildBanner.Palette.Length, null);
            }
            else
            {
                Mark("Sail colour", 8, GuildBanner.SailColourNames.Length, GuildBanner.SailColourNames);
                Mark("Sail design", 9, GuildBanner.SailNames.Length, GuildBanner.SailNames);
                // Independent, because a painted sail shares no colour with the banner.
                Mark("Sail design colour", 10, GuildBanner.Palette.Length, null);
                Mark("Hull colour", 11, GuildHulls.ColourNames.Length, GuildHulls.ColourNames);
                Mark("Trim colour (dragon, rails)", 12, GuildHulls.ColourNames.Length, GuildHulls.ColourNames);
                Mark("Deck colour", 15, GuildHulls.ColourNames.Length, GuildHulls.ColourNames);
                Mark("Rail shields", 14, GuildHulls.ShieldNames.Length, GuildHulls.ShieldNames);
            }
            y += 8f;

            // Compares the serialized strings, so two drafts count as equal exactly when Join
            // writes them the same.
            bool changed = GuildBanner.Join(s_draft) != GuildBanner.Join(GuildBanner.Parse(g.Banner));
            // Sends the draft only when it differs from the saved banner; otherwise the button
            // reads "Saved".
            Button(changed ? "<color=#ffcc66>Save banner</color>" : "Saved", bx, y, 140f, 32f, () =>
            { if (changed) Guilds.Act("banner", GuildBanner.Join(s_draft), ""); }, true);
            // Rerolls the banner fields 0 to 10 in the draft only, leaving hull fields 11, 12, 14
            // and 15 as they were; Save must still be clicked. Symbol and cloth start at 1, so
            // their first entries are never drawn.
            Button("Random", bx + 150f, y, 110f, 32f, () =>
            {
                s_draft[0] = UnityEngine.Random.Range(0, GuildBanner.ShapeNames.Length);
                s_draft[2] = UnityEngine.Random.Range(0, GuildBanner.PatternNames.Length);
                s_draft[4] = UnityEngine.Random.Range(1, GuildBanner.SymbolNames.Length);
                s_draft[6] = UnityEngine.Random.Range(1, GuildBanner.ClothNames.Length);
                s_draft[7] = UnityEngine.Random.Range(0, GuildBanner.Palette.Length);
                s_draft[1] = UnityEngine.Random.Range(0, GuildBanner.Palette.Length);
                // Pattern and symbol colours differ from the shape, which is the
                // background of everything else.
                do { s_draft[3] = UnityEngine.Random.Range(0, GuildBanner.Palette.Length); } while (s_draft[3] == s_draft[1]);
                do { s_draft[5] = UnityEngine.Random.Range(0, GuildBanner.Palette.Length); } while (s_draft[5] == s_draft[1]);
                // The sail design's colour differs from the sail's.
                s_draft[8] = UnityEngine.Random.Range(0, GuildBanner.SailColourNames.Length);
                s_draft[9] = UnityEngine.Random.Range(0, GuildBanner.SailNames.Length);
                do { s_draft[10] = UnityEngine.Random.Range(0, GuildBanner.Palette.Length); }
                while (s_draft[10] == s_draft[8] - 1);
            }, true);

            // A hint pinned 34 units above the panel's bottom edge.
            Label("<color=#bbbbbb>Build a Guild Banner (hammer, Furniture) to fly it. " +
                  "Ships your members build carry it on their sails.</color>", 20f, H - 34f, W - 40f, 24f, 14);
        }

        private static void Emblem(string banner, float x, float y, float size)
        {
            // Callers may pass a size left over from a short panel; nothing is drawn at 0 or
            // below.
            if (size <= 0f) return;
            GameObject go = new GameObject("emblem", typeof(RectTransform));
            go.transform.SetParent(s_body.transform, false);
            RectTransform rt = (RectTransform)go.transform;
            // Every widget is anchored top-left with y measured downward, hence the negated y.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f); rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y); rt.sizeDelta = new Vector2(size, size);
            Image img = go.AddComponent<Image>();
            // The sprite comes from GuildBanner.SpriteOf; keeping the aspect stops a non-square
            // sprite from stretching.
            img.sprite = GuildBanner.SpriteOf(banner);
            img.preserveAspect = true;
            img.raycastTarget = false;
        }

        // A flat square of the given colour.
        private static void Swatch(string hex, float x, float y, float size)
        {
            GameObject go = new GameObject("swatch", typeof(RectTransform));
            go.transform.SetParent(s_body.transform, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f); rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y); rt.sizeDelta = new Vector2(size, size);
            Image img = go.AddComponent<Image>();
            ColorUtility.TryParseHtmlString(hex, out Color c);
            img.color = c; img.raycastTarget = false;
        }

        /// <summary>
        /// ticks are UTC DateTime ticks; 0 or less means the member has no recorded visit.
        /// </summary>
        private static string Ago(long ticks)
        {
            if (ticks <= 0) return "never seen";
            TimeSpan d = DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc);
            // Rounds down to whole units with at least one minute: 30 seconds gives "1 min ago",
            // and 90 minutes gives "1 h ago".
            if (d.TotalHours < 1) return Mathf.Max(1, (int)d.TotalMinutes) + " min ago";
            if (d.TotalDays < 1) return (int)d.TotalHours + " h ago";
            return (int)d.TotalDays + " days ago";
        }

        // Page arrows for lists longer than fit on screen.
        private static void Pager(ref float y, int count, int per)
        {
            // A list that fits on one page needs no arrows, and the scroll goes back to the top.
            if (count <= per) { s_scroll = 0; return; }
            s_scroll = Mathf.Clamp(s_scroll, 0, Mathf.Max(0, count - per));
            // With 25 items, 10 per page and s_scroll 10: page 10/10+1 = 2 of (25+9)/10 = 3.
            int page = s_scroll / per + 1, pages = (count + per - 1) / per;
            Button("‹", W - 120f, y - 4f, 40f, 26f, () => { s_scroll = Mathf.Max(0, s_scroll - per); s_dirty = true; }, true);
            Label(page + "/" + pages, W - 76f, y, 40f, 24f, 14);
            // The next redraw's Pager call clamps the stepped value back into range.
            Button("›", W - 40f, y - 4f, 32f, 26f, () => { s_scroll = Mathf.Min(count - 1, s_scroll + per); s_dirty = true; }, true);
            y += 28f;
        }

        // Asks for text with the game's own text input; the answer is handled from
        // Update once the input has closed.
        private static void Ask(string topic, int limit, Action<string> done)
        {
            // Without the game's text input nothing happens, and the action is never run.
            if (TextInput.instance == null) return;
            // Each prompt gets its own Reply, which carries the action for that answer.
            TextInput.instance.RequestText(new Reply { Done = done }, topic, limit);
        }

        // Stored, not run: it runs from Update once the input has closed.

        private class Reply : TextReceiver
        {
            /// <summary>
            /// The action to run with the trimmed answer, once Update sees the input has closed.
            /// </summary>
            public Action<string> Done;
            /// <summary>
            /// The input starts empty.
            /// </summary>
            public string GetText() => "";
            public void SetText(string text)
            {
                // Blank or whitespace answers store nothing, so the action never runs.
                if (string.IsNullOrWhiteSpace(text)) return;
                string t = text.Trim();
                s_afterInput = () => Done?.Invoke(t);
            }
        }

        // Text and buttons come from Jotunn's GUIManager.
        private static void Label(string text, float x, float y, float w, float h, int size = 16)
        {
            // Built by Jotunn's CreateText, then re-anchored top-left so x and y match the other
            // widgets.
            GameObject go = GUIManager.Instance.CreateText(text, s_body.transform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                GUIManager.Instance.AveriaSerifBold, size, new Color(0.93f, 0.89f, 0.80f),
                true, Color.black, w, h, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y); rt.sizeDelta = new Vector2(w, h);
            // Wraps across the width but lets extra lines spill downward instead of cutting them
            // off.
            Text t = go.GetComponent<Text>();
            if (t != null)
            {
                t.alignment = TextAnchor.UpperLeft;
                t.supportRichText = true;
                t.horizontalOverflow = HorizontalWrapMode.Wrap;
                t.verticalOverflow = VerticalWrapMode.Overflow;
            }
        }

        // A button anchored top-left; its label is left-aligned unless centred.
        private static void Button(string text, float x, float y, float w, float h, UnityAction click, bool center = false)
        {
            GameObject go = GUIManager.Instance.CreateButton(text, s_body.transform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, w, h);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y); rt.sizeDelta = new Vector2(w, h);
            Text t = go.GetComponentInChildren<Text>();
            if (t != null)
            {
                t.supportRichText = true;
                // A fixed size of 15 with best fit off, so every button label matches.
                t.fontSize = 15;
                t.resizeTextForBestFit = false;
                t.alignment = center ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
                if (!center) // leave a margin on the left
                {
                    RectTransform tr = (RectTransform)t.transform;
                    tr.offsetMin = new Vector2(10f, tr.offsetMin.y);
                }
            }
            // Every click also marks the panel dirty, so it redraws after any button, even one
            // that sends nothing.
            go.GetComponent<Button>().onClick.AddListener(() => { click(); s_dirty = true; });
        }
    }
}
