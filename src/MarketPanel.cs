/*
 * Runs a market window on the game's front GUI canvas where players browse listings, sell from
 * their bags, post or fill wanted orders and collect what is owed to them. Open builds the wooden
 * panel once and blocks game input. Update then handles closing, scrolling, held text-prompt
 * results and redraws, and Refresh throws away every child of the body and rebuilds the current
 * page from Market's data whenever s_dirty is set. Each page lays out rows with Label, Button,
 * Icon and Tip, and every button click sets s_dirty so the next Update redraws. Purchases,
 * listings and orders check the local inventory, take the coins or goods, then send the request
 * through Market.Act.
 */
using BepInEx.Logging;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Selnovia
{
    public static class MarketPanel
    {
        /// <summary>
        /// The enum values index the four-entry label array in Refresh, so they must stay 0 to 3 in
        /// tab order.
        /// </summary>
        private enum Page { Browse, Sell, Wanted, Stall }

        /// <summary>
        /// The panel is built once and reused. s_body fills it and is the parent for every row
        /// widget, so clearing its children wipes the page.
        /// </summary>
        private static GameObject s_panel, s_body;
        private static Page s_page = Page.Browse;
        /// <summary>
        /// Index of the first visible row, not a page number, shared by every list page. It is
        /// reset to 0 on a tab or filter change and clamped by Scrolled when drawn.
        /// </summary>
        private static int s_scroll;
        /// <summary>
        /// Set by opening, by every button click, by Market.Changed and after a prompt result runs.
        /// Update clears it just before calling Refresh.
        /// </summary>
        private static bool s_dirty;
        private static bool s_cheapest;
        /// <summary>
        /// The stone the window was opened at. Update closes the window once the player is more
        /// than 6 units from it.
        /// </summary>
        private static MarketStone s_at;
        /// <summary>
        /// Holds at most one pending prompt result. A second SetText before Update runs replaces
        /// the first.
        /// </summary>
        private static Action s_afterInput;
        private static string s_search = "";
        /// <summary>
        /// Panel width and height. The layout coordinates below assume this width: 1072 is 1120
        /// minus a 24-pixel margin on each side.
        /// </summary>
        private const float Wd = 1120f, Ht = 680f;
        /// <summary>
        /// Set to Time.time by Close. It starts ten seconds before a game time of zero.
        /// </summary>
        public static float ClosedAt = -10f;
        /// <summary>
        /// Used for the 0.3 s grace before the close keys work, the 1 s wait before the visibility
        /// check, and to gate the one diagnostic log per opening.
        /// </summary>
        private static float s_openedAt;
        private static float s_nextDiag;
        private static GameObject s_tipPrefab;

        /// <summary>
        /// True while the game's text prompt panel is up. While it is, the market panel hides,
        /// ignores the wheel and keys, and holds off redrawing.
        /// </summary>
        private static bool Asking
        {
            get { return TextInput.instance != null && TextInput.instance.m_panel != null
                    && TextInput.instance.m_panel.activeInHierarchy; }
        }

        /// <summary>
        /// Receives the text typed into the game's prompt and holds the result as an action for
        /// Update, instead of acting on it at once.
        /// </summary>
        private class Reply : TextReceiver
        {
            public Action<string> Done;
            public bool AllowBlank;
            public string GetText() { return ""; }
            public void SetText(string text)
            {
                // Input is trimmed first. For example, "  12 " arrives as "12".
                var t = (text ?? "").Trim();
                // Blank input with AllowBlank false schedules nothing, so a chain of prompts stops
                // here silently.
                if (t == "" && !AllowBlank) return;
                // Do not run game logic from inside TextInput's own result callback:
                // chat, market messages and the reopened shop must start from the normal
                // game update with its usual focus state.
                s_afterInput = () =>
                {
                    // Blank input reaches the callback as "-", which the callbacks treat as "no
                    // value".
                    Done?.Invoke(t == "" ? "-" : t);
                };
            }
        }

        public static bool IsOpen { get { return s_panel != null && s_isOpen; } }
        /// <summary>
        /// s_blocked records whether this class currently holds GUIManager.BlockInput, so Open and
        /// Close only call BlockInput in matching pairs.
        /// </summary>
        private static bool s_isOpen, s_blocked;

        public static void Open(MarketStone at)
        {
            // Does nothing if the GUI manager or its front canvas is not ready yet.
            if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return;
            // The panel, its body and the Market.Changed subscription are created only the first
            // time. Later opens reuse them, so the handler is added once.
            if (s_panel == null)
            {
                s_panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Wd, Ht, false);
                s_panel.name = "cb_market";
                s_body = new GameObject("body", typeof(RectTransform));
                s_body.transform.SetParent(s_panel.transform, false);
                var bt = (RectTransform)s_body.transform;
                bt.anchorMin = Vector2.zero; bt.anchorMax = Vector2.one;
                bt.offsetMin = bt.offsetMax = Vector2.zero;
                Market.Changed += () => s_dirty = true;
            }
            // Opening again while open keeps the first stone and time.
            if (s_isOpen) return;
            s_at = at;
            s_openedAt = Time.time;
            s_isOpen = true;
            s_panel.SetActive(true);
            // Moves the panel to the end of its parent's children so it draws above the other
            // front GUI.
            s_panel.transform.SetAsLastSibling();
            if (!s_blocked)
            {
                s_blocked = true;
                GUIManager.BlockInput(true);
            }
            Plugin.Log.LogInfo("market: opened");
            s_dirty = true;
            // Marks the page for redraw on the next Update and then calls Market.Hello.
            Market.Hello();
        }

        /// <summary>
        /// Width of the category tree column. The right-hand content starts at x 284, past the
        /// tree's 20 px offset and its 258 px box.
        /// </summary>
        private const float TreeW = 250f;

        private static GameObject s_info;
        private static Text s_infoText;
        /// <summary>
        /// Selected tree node. A null group means All, and a null sub means the whole group.
        /// </summary>
        private static string s_group, s_sub;
        /// <summary>
        /// s_treeScroll is the first visible tree row. Browse writes s_treeRows and s_treeFit so
        /// Update can clamp the wheel without rebuilding the tree.
        /// </summary>
        private static int s_treeScroll, s_treeRows, s_treeFit;
        /// <summary>
        /// Id of the listing whose admin Pull button is armed, or -1 for none. The arm lasts until
        /// s_pullUntil.
        /// </summary>
        private static int s_pullArmed = -1;
        private static float s_pullUntil;
        /// <summary>
        /// Names of the expanded groups in the browse tree.
        /// </summary>
        private static readonly HashSet<string> s_open = new HashSet<string>();

        /// <summary>Tooltip popup for the hovered row, hung beside the cursor so it can
        /// reach over the browse list.</summary>
        internal static void ShowInfo(string topic, string text, Vector2 screen)
        {
            // The popup needs the panel's parent canvas, so nothing shows before the first Open.
            if (s_panel == null) return;
            if (s_info == null)
            {
                // The popup is parented to the panel's parent, not the body, so Refresh's clearing
                // of the body leaves it alone and it can draw outside the window.
                s_info = GUIManager.Instance.CreateWoodpanel(s_panel.transform.parent,
                    new Vector2(0f, 0f), new Vector2(0f, 0f), Vector2.zero, 380f, 200f, false);
                s_info.name = "cb_market_info";
                var it = GUIManager.Instance.CreateText("", s_info.transform,
                    new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                    GUIManager.Instance.AveriaSerifBold, 15,
                    new Color(0.93f, 0.89f, 0.8f), true, Color.black, 350f, 180f, false);
                s_infoText = it.GetComponent<Text>();
                s_infoText.supportRichText = true;
                s_infoText.alignment = TextAnchor.UpperLeft;
                s_infoText.raycastTarget = false;
                s_infoText.horizontalOverflow = HorizontalWrapMode.Wrap;
                s_infoText.verticalOverflow = VerticalWrapMode.Overflow;
                var itr = (RectTransform)it.transform;
                itr.pivot = new Vector2(0f, 1f);
                itr.anchoredPosition = new Vector2(15f, -14f);
                // Raycasts are turned off on every graphic of the popup so it never takes the
                // pointer from the row under it.
                foreach (var g in s_info.GetComponentsInChildren<Graphic>(true))
                    g.raycastTarget = false;
            }
            s_infoText.text = "<size=19><color=#ffcc66>" + topic + "</color></size>\n" + Plain(text);
            // Box height follows the text, kept between 80 and 900. For example, a preferred
            // height of 120 gives 150.
            float height = Mathf.Clamp(s_infoText.preferredHeight + 30f, 80f, 900f);
            ((RectTransform)s_infoText.transform).sizeDelta = new Vector2(350f, height);
            RectTransform rt = (RectTransform)s_info.transform;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(380f, height);
            Canvas cv = s_info.GetComponentInParent<Canvas>();
            float sc = cv != null ? cv.scaleFactor : 1f;
            // Screen pixels are divided by the canvas scale factor to get canvas units, then
            // offset 24 right and 8 down from the cursor.
            Vector2 at = screen / sc + new Vector2(24f, -8f);
            Vector2 cs = new Vector2(Screen.width, Screen.height) / sc;
            // If the box would pass the right edge, it moves to the cursor's left: 404 is the 380
            // width plus the 24 gap. At 1920 wide and scale 1, a cursor at x 1700 gives 1724+380 >
            // 1920, so x becomes 1296.
            if (at.x + 380f > cs.x) at.x = screen.x / sc - 404f;
            // The top-pivoted box is kept between height+4 above the bottom and 4 below the top.
            at.y = Mathf.Clamp(at.y, height + 4f, cs.y - 4f);
            rt.anchoredPosition = at;
            s_info.SetActive(true);
            s_info.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Strips the listed tags, opening or closing, with any =value. Colour, size, bold and
        /// italic are not listed, so they survive for the Text's rich text.
        /// </summary>
        private static readonly Regex s_tmpTags = new Regex(
            @"</?(line-height|voffset|indent|mspace|cspace|space|align|font|link|mark|margin|width|nobr|noparse|lowercase|uppercase|smallcaps|style|sprite|alpha|gradient|rotate|s|u|sup|sub)(=[^>]*)?>",
            RegexOptions.IgnoreCase);
        private static readonly Regex s_pos = new Regex(@"<pos=[^>]*>", RegexOptions.IgnoreCase);

        /// <summary>A Text can't measure a <pos> tab, so in the tooltip box it printed
        /// as literal "<pos=130>". Replace the tab with plain spaces and drop the TMP
        /// formatting tags Valheim's tooltips also use.</summary>
        private static string Plain(string t)
        {
            // Null or empty text is returned as it is.
            if (string.IsNullOrEmpty(t)) return t;
            // Each <pos=...> tag becomes five spaces before the other tags are stripped.
            t = s_pos.Replace(t, "     ");
            return s_tmpTags.Replace(t, "");
        }

        internal static void HideInfo()
        {
            if (s_info != null) s_info.SetActive(false);
        }

        public static void Close()
        {
            // The popup is hidden first, and the input block is released only if this class holds
            // it, so Close can also run when the window is already shut.
            HideInfo();
            s_isOpen = false;
            ClosedAt = Time.time;
            if (s_panel != null) s_panel.SetActive(false);
            if (s_blocked)
            {
                s_blocked = false;
                GUIManager.BlockInput(false);
            }
            Plugin.Log.LogInfo("market: closed");
            s_at = null;
        }

        public static void Update()
        {
            // A held prompt result runs only once the prompt panel has gone. The field is cleared
            // before the call, so a callback that opens another prompt can hold its own next
            // result.
            if (s_afterInput != null && !Asking)
            {
                Action again = s_afterInput;
                s_afterInput = null;
                again();  // the prompt has closed, the market window can draw itself again
                s_dirty = true;
            }
            // A closed window that still holds the input block gets a full Close to release it.
            if (!s_isOpen) { if (s_blocked) Close(); return; }
            if (s_panel == null) { Close(); return; }
            var p = Player.m_localPlayer;
            // Walking away from the stone or dying closes the window.
            if (p == null || p.IsDead() || s_at == null
                || Vector3.Distance(p.transform.position, s_at.transform.position) > 6f)
            { Close(); return; }
            // Close keys are ignored for the first 0.3 s after Open and while a prompt is up.
            if (Time.time > s_openedAt + 0.3f && !Asking)
            {
                // Escape, tab and the use key close the window, as they do the game's
                // own panels.
                if (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetKeyDown(KeyCode.Tab, true)
                    || ZInput.GetKeyDown(KeyCode.E, true)) { Close(); return; }
            }

            bool asking = Asking;
            float wheel = asking ? 0f : ZInput.GetMouseScrollWheel();
            // The wheel over the tree moves it one row, with scrolling down moving forward. The
            // scroll is clamped to rows minus rows that fit: 25 rows with 19 fitting allows 0 to
            // 6.
            if (wheel != 0f && s_page == Page.Browse && MarketTreeHover.Over)
            {
                int before = s_treeScroll;
                s_treeScroll = Mathf.Clamp(s_treeScroll + (wheel < 0 ? 1 : -1), 0,
                    Mathf.Max(0, s_treeRows - s_treeFit));
                if (s_treeScroll != before) s_dirty = true;
            }
            else if (wheel != 0f && (s_page == Page.Browse || s_page == Page.Sell))
            {
                int before = s_scroll;
                // Lists move 3 rows per notch. Only the lower bound is kept here, and Scrolled
                // clamps the upper bound on the next draw. The Wanted page is not scrolled by the
                // wheel.
                s_scroll = Mathf.Max(0, s_scroll + (wheel < 0 ? 3 : -3));
                if (s_scroll != before) s_dirty = true;
            }

            // The window hides itself while a text prompt is up and shows again
            // once the prompt has closed.
            if (s_panel.activeSelf == asking) s_panel.SetActive(!asking);
            // A redraw waits while a prompt is up; s_dirty stays set and the page rebuilds once
            // the prompt is gone. A drawing failure is logged and closes the window.
            if (s_dirty && !asking)
            {
                s_dirty = false;
                try { Refresh(); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("market: drawing the window failed: " + e);
                    Close();
                }
            }
            // Logs once per opening. Writing s_nextDiag as Time.time+1 puts it past s_openedAt, so
            // the condition fails until the next Open.
            if (Time.time > s_nextDiag && s_nextDiag < s_openedAt)
            {
                s_nextDiag = Time.time + 1f;
                var rt = (RectTransform)s_panel.transform;
                var canv = s_panel.GetComponentInParent<Canvas>();
                Plugin.Log.LogInfo(string.Format(
                    "market: window active {0}, asking {1}, at {2} size {3}, canvas {4}",
                    s_panel.activeInHierarchy, asking, rt.position, rt.rect.size,
                    canv != null ? canv.name + " enabled " + canv.enabled
                        + " order " + canv.sortingOrder : "none"));
            }
            // If something else hides the window while the market still believes it
            // is open, close it properly rather than leave input blocked.
            if (!asking && Time.time > s_openedAt + 1f && !s_panel.activeInHierarchy)
            {
                // After the first second, a panel that is not showing while no prompt is up counts
                // as hidden by something else, and Close releases the input block.
                Plugin.Log.LogWarning("market: window not showing, closing");
                Close();
            }
        }

        /// <summary>
        /// Player id of the local player, or 0 when there is none. Listings and orders are marked
        /// as the player's own by comparing their seller or buyer with this.
        /// </summary>
        private static long Me { get { return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0; } }
        /// <summary>
        /// Reads the local player's inventory. The pages only draw while Update has found a living
        /// local player.
        /// </summary>
        private static Inventory Inv { get { return Player.m_localPlayer.GetInventory(); } }

        private static void Refresh()
        {
            // Unity's Destroy takes effect at the end of the frame, so the old widgets vanish as
            // the new ones are added.
            foreach (Transform c in s_body.transform) UnityEngine.Object.Destroy(c.gameObject);
            HideInfo();

            Label("<size=24><color=#ff6655>Market</color></size>", 24f, 16f, 300f, 32f, 16);
            Label(string.Format("<color=#ffcc66>{0}</color> coins in your bags",
                Market.Coins(Inv)), 740f, 22f, 240f, 24f, 15);
            Button("✕ Close", 990f, 16f, 106f, 30f, Close, true);

            var tabs = new[] { (Page.Browse, "Browse"), (Page.Sell, "Sell"),
                (Page.Wanted, "Wanted"), (Page.Stall, "My Listings") };
            // Four tabs share 1072 px, 268 each: button i starts at 24 + i*268 and is 262 wide.
            float tw = 1072f / tabs.Length;
            for (int i = 0; i < tabs.Length; i++)
            {
                Page pg = tabs[i].Item1;
                string[] labels = { "", "", "", "" };
                labels[(int)pg] = tabs[i].Item2;
                string t = labels[(int)pg]
                    + (pg == Page.Stall && (Market.MyBoxCoins > 0 || Market.MyBoxItems > 0)
                        ? " <color=#ffcc66>●</color>" : "");
                Button(s_page == pg ? "<color=#ffcc66>" + t + "</color>" : t,
                    24f + i * tw, 56f, tw - 6f, 32f, () => { s_page = pg; s_scroll = 0; }, true);
            }

            switch (s_page)
            {
                case Page.Browse: Browse(); break;
                case Page.Sell: Sell(); break;
                case Page.Wanted: Wanted(); break;
                case Page.Stall: Stall(); break;
            }
        }

        /// <summary>
        /// Builds the price text. The coin price shows only when above 0, and each trade tuple
        /// prints as amount, name and, above quality 1, a star. Parts are joined with "or", so a
        /// 50-coin listing that also takes 5 of an item at quality 2 reads "50 coins or 5x
        /// &lt;name&gt; ★2+". With neither part, the result is empty.
        /// </summary>
        private static string Price(Market.Listing l)
        {
            var parts = new List<string>();
            if (l.Price > 0) parts.Add(string.Format("<color=#ffcc66>{0} coins</color>", l.Price));
            var trade = Market.ParseTrade(l.Trade);
            if (trade.Count > 0)
                parts.Add(string.Join(" + ", trade.Select(x =>
                    string.Format("{0}x {1}{2}", x.Item2, Market.PrefabName(x.Item1),
                        x.Item3 > 1 ? " ★" + x.Item3 + "+" : "")).ToArray()));
            return string.Join(" <color=#999999>or</color> ", parts.ToArray());
        }

        /// <summary>
        /// Returns "?" for an item that failed to unpack.
        /// </summary>
        private static string Describe(ItemDrop.ItemData it, int stack)
        {
            if (it == null) return "?";
            // The stack count shows only above 1.
            string s = Market.Name(it) + (stack > 1 ? string.Format(" x{0}", stack) : "");
            string nm;
            // A custom "cb.name" entry adds its localized name and, if "cb.clvl" is present, a
            // level in brackets.
            if (it.m_customData != null && it.m_customData.TryGetValue("cb.name", out nm) && !string.IsNullOrEmpty(nm))
                s += " <color=#9fe0c8>(" + Localization.instance.Localize(nm)
                    + (it.m_customData.TryGetValue("cb.clvl", out string cl) ? " Lv " + cl : "") + ")</color>";
            // Quality shows only for items that can have more than one quality level.
            if (it.m_shared.m_maxQuality > 1)
                s += string.Format(" <color=#aaaaaa>★{0}</color>", it.m_quality);
            // Durability is a percentage of the maximum, for example 30 of 120 prints "25%".
            if (it.m_shared.m_useDurability && it.GetMaxDurability() > 0f)
                s += string.Format(" <color=#888888>{0:0}%</color>",
                    it.m_durability / it.GetMaxDurability() * 100f);
            // Any custom-data key containing "magic", in any case, adds the magic tag.
            if (it.m_customData != null && it.m_customData.Keys.Any(k => k.ToLowerInvariant().Contains("magic")))
                s += " <color=#b388ff>magic</color>";
            return s;
        }

        /// <summary>
        /// Returns (group, sub-group) for the browse tree. The group strings must match entries in
        /// Groups for InNode to place the item.
        /// </summary>
        internal static (string, string) Category(ItemDrop.ItemData it)
        {
            if (it == null) return ("Other", "Other");
            var sh = it.m_shared;
            string prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
            // Checked before the item type: a drop prefab named with "CB_" and containing "Core"
            // or "Wisp" goes to Souls & Wisps. A Wisp name wins over Core, and a core with a
            // "cb.prefab" entry counts as filled.
            if (prefab.StartsWith("CB_") && (prefab.Contains("Core") || prefab.Contains("Wisp")))
                return ("Souls & Wisps", prefab.Contains("Wisp") ? "Wisp Souls"
                    : (it.m_customData != null && it.m_customData.ContainsKey("cb.prefab") ? "Filled Cores" : "Empty Cores"));
            switch (sh.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return ("Armour", "Helmets");
                case ItemDrop.ItemData.ItemType.Chest: return ("Armour", "Chest");
                case ItemDrop.ItemData.ItemType.Legs: return ("Armour", "Legs");
                case ItemDrop.ItemData.ItemType.Shoulder: return ("Armour", "Capes");
                case ItemDrop.ItemData.ItemType.Shield: return ("Armour", "Shields");
                case ItemDrop.ItemData.ItemType.Utility: return ("Armour", "Utility");
                case ItemDrop.ItemData.ItemType.Trinket: return ("Armour", "Trinkets");
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    string a = sh.m_ammoType != null ? sh.m_ammoType.ToLowerInvariant() : "";
                    // Ammo is sorted by its ammo type text: "bolt" first, then "arrow", and
                    // anything else is Missiles.
                    return ("Ammo", a.Contains("bolt") ? "Bolts" : a.Contains("arrow") ? "Arrows" : "Missiles");
                case ItemDrop.ItemData.ItemType.Consumable:
                    // A consumable with food or stamina value is Food; any other is a Mead.
                    return ("Consumables", sh.m_food > 0 || sh.m_foodStamina > 0 ? "Food" : "Meads");
                case ItemDrop.ItemData.ItemType.Material: return ("Materials", "Materials");
                case ItemDrop.ItemData.ItemType.Trophy: return ("Trophies", "Trophies");
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Torch: return ("Tools", "Tools");
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow:
                    // Weapons are sorted by skill. Pickaxes go under Tools, and unknown skills go
                    // to Weapons › Other.
                    switch (sh.m_skillType)
                    {
                        case Skills.SkillType.Swords: return ("Weapons", "Swords");
                        case Skills.SkillType.Axes: return ("Weapons", "Axes");
                        case Skills.SkillType.Clubs: return ("Weapons", "Maces");
                        case Skills.SkillType.Knives: return ("Weapons", "Knives");
                        case Skills.SkillType.Spears: return ("Weapons", "Spears");
                        case Skills.SkillType.Polearms: return ("Weapons", "Polearms");
                        case Skills.SkillType.Bows: return ("Weapons", "Bows");
                        case Skills.SkillType.Crossbows: return ("Weapons", "Crossbows");
                        case Skills.SkillType.ElementalMagic:
                        case Skills.SkillType.BloodMagic: return ("Weapons", "Staffs");
                        case Skills.SkillType.Unarmed: return ("Weapons", "Fists");
                        case Skills.SkillType.Pickaxes: return ("Tools", "Pickaxes");
                        default: return ("Weapons", "Other");
                    }
            }
            return ("Other", "Other");
        }

        private static bool Magic(ItemDrop.ItemData it)
        { return it != null && it.m_customData != null && it.m_customData.Keys.Any(k => k.ToLowerInvariant().Contains("magic")); }

        private static bool InNode(ItemDrop.ItemData it, string group, string sub)
        {
            if (group == null) return true;
            // Magic items cut across the other groups. Their sub-groups reuse Category's sub
            // names, matching the grouping Browse draws under it.
            if (group == "Magic items") return Magic(it) && (sub == null || Category(it).Item2 == sub);
            var c = Category(it);
            return c.Item1 == group && (sub == null || c.Item2 == sub);
        }

        /// <summary>Top-level categories of the browse tree; magic items are an extra
        /// view across all of them rather than being hidden away in Other.</summary>
        private static readonly string[] Groups = { "Weapons", "Armour", "Ammo", "Consumables",
            "Materials", "Tools", "Souls & Wisps", "Trophies", "Magic items", "Other" };

        private static void Browse()
        {
            // y is the top of the control row. Pages draw downward from 100 below the tabs.
            float y = 100f;
            // Typing the name of what you want is quicker than scanning the
            // categories, and the tree still narrows it down from there.
            Button(string.IsNullOrEmpty(s_search) ? "Search..." : "Search: <color=#ffcc66>" + s_search + "</color>",
                284f, y, 300f, 30f, () => Ask("Search for (blank = everything)", 30, t =>
                {
                    // Blank input arrives as "-" and clears the search.
                    s_search = t == "-" ? "" : t;
                    s_scroll = 0;
                }, true));
            if (!string.IsNullOrEmpty(s_search))
                Button("Clear", 590f, y, 80f, 30f, () => { s_search = ""; s_scroll = 0; }, true);
            Button(s_cheapest ? "Sort: cheapest" : "Sort: newest", 916f, y, 180f, 30f,
                () => s_cheapest = !s_cheapest, true);
            // Every listing is unpacked once here for filtering and counting.
            var all = Market.Listings.Select(l => (l, it: Market.Unpack(l.Item))).ToList();
            // The search matches the item name or the seller's name, ignoring case.
            if (!string.IsNullOrEmpty(s_search))
            {
                string q = s_search.ToLowerInvariant();
                all = all.Where(x => Market.Name(x.it).ToLowerInvariant().Contains(q)
                    || x.l.SellerName.ToLowerInvariant().Contains(q)).ToList();
            }

            // Each category names itself and how many items are on offer in it;
            // opening one lists its sub-categories beneath it.
            var rows = new List<(string, float, float, Action)>();
            // Each row is (text, indent, height, click). The selected node's row is shown in gold.
            rows.Add((s_group == null ? string.Format("<color=#ffcc66>All ({0})</color>", all.Count)
                    : string.Format("All ({0})", all.Count), 0f, 26f,
                () => { s_group = null; s_sub = null; s_scroll = 0; }));
            foreach (var g in Groups)
            {
                var inG = all.Where(x => InNode(x.it, g, null)).ToList();
                // Groups with nothing in them after the search get no row.
                if (inG.Count == 0) continue;
                bool open = s_open.Contains(g);
                var head = string.Format("{0} {1} ({2})", open ? "▾" : "▸", g, inG.Count);
                string gc = g;
                // Clicking a group that is already selected on its own and expanded collapses it.
                // Any other click expands it and selects the whole group.
                rows.Add((s_group == g && s_sub == null ? "<color=#ffcc66>" + head + "</color>" : head, 0f, 26f,
                    () => { if (s_group == gc && s_sub == null && s_open.Contains(gc)) s_open.Remove(gc);
                            else s_open.Add(gc);
                            s_group = gc; s_sub = null; s_scroll = 0; }));
                if (!open) continue;
                // Sub-groups of an expanded group are listed by name under it, indented 20 px.
                var subs = inG.GroupBy(x => Category(x.it).Item2).OrderBy(x => x.Key);
                foreach (var sg in subs)
                {
                    string sc = sg.Key;
                    var sh = string.Format("{0} ({1})", sc, sg.Count());
                    rows.Add((s_group == g && s_sub == sc ? "<color=#ffcc66>" + sh + "</color>" : sh, 20f, 24f,
                        () => { s_group = gc; s_sub = sc; s_scroll = 0; }));
                }
            }
            // As many 28px rows as fit in the tree's height.
            int perList = Mathf.FloorToInt(550f / 28f);
            // perList is floor(550/28) = 19 rows.
            s_treeRows = rows.Count;
            s_treeFit = perList;
            s_treeScroll = Mathf.Clamp(s_treeScroll, 0, Mathf.Max(0, rows.Count - perList));
            var treeParent = s_body.transform;
            // The nearly transparent Image gives the tree area something to hit for
            // MarketTreeHover without being seen. Update reads its Over flag to send the wheel to
            // the tree.
            var tree = new GameObject("tree", typeof(RectTransform), typeof(Image));
            tree.transform.SetParent(treeParent, false);
            var tt = (RectTransform)tree.transform;
            tt.anchorMax = tt.anchorMin = new Vector2(0f, 1f);
            tt.pivot = new Vector2(0f, 1f);
            tt.anchoredPosition = new Vector2(20f, -96f);
            tt.sizeDelta = new Vector2(TreeW + 8f, 570f);
            tree.GetComponent<Image>().color = new Color(0, 0, 0, 0.001f);
            tree.AddComponent<MarketTreeHover>();
            // s_body is swapped so Label and Button parent into the tree box. The finally puts it
            // back even if drawing throws.
            var savedBody = s_body;
            s_body = tree;
            try
            {
                float ty = 4f;
                // Only the 19 rows from s_treeScroll are drawn. The ▲ and ▼ labels appear when
                // rows are hidden above or below.
                foreach (var row in rows.Skip(s_treeScroll).Take(perList))
                {
                    var tap = row.Item4;
                    Button(row.Item1, 4f + row.Item2, ty, TreeW - row.Item2, row.Item3, () => tap());
                    ty += row.Item3 + 2f;
                }
                if (s_treeScroll > 0)
                    Label("<color=#888888>▲ more</color>", 190f, -14f, 70f, 16f, 11);
                if (s_treeScroll + perList < rows.Count)
                    Label("<color=#888888>▼ more</color>", 190f, 556f, 70f, 16f, 11);
            }
            finally { s_body = savedBody; }
            float rightX = 284f;
            Label("<color=#bbbbbb>" + (s_group == null ? "All" : s_group)
                + (s_sub != null ? " › " + s_sub : "") + "</color>", rightX, y + 38f, 400f, 22f, 14);
            y += 66f;

            // Listings are filtered by the selected node, then sorted.
            var shown = all.Where(x => InNode(x.it, s_group, s_sub)).Select(x => x.l);
            // Cheapest sorts by coin price. Trade-only listings with Price 0 count as
            // int.MaxValue, so they come last.
            shown = s_cheapest
                ? shown.OrderBy(l => l.Price > 0 ? l.Price : int.MaxValue)
                : shown.OrderByDescending(l => l.Posted);
            var listed = shown.ToList();
            if (listed.Count == 0)
            {
                Label("<color=#999999>Nothing for sale here"
                    + (s_search != "" ? " matching that" : " yet") + ".</color>",
                    rightX, y, 500f, 24f, 16);
                return;
            }
            // Ten listings per page, starting at the clamped scroll.
            foreach (var l in listed.Skip(Scrolled(listed.Count, 10)).Take(10))
            {
                var it = Market.Unpack(l.Item);
                Icon(it, rightX, y - 4f, 34f);
                Tip(it, rightX, y - 4f, 320f, 40f);
                Label(Describe(it, l.Stack), rightX + 42f, y - 2f, 300f, 22f, 15);
                Label("<color=#999999>" + l.SellerName + "</color>", rightX + 42f, y + 16f, 300f, 18f, 12);
                Label(Price(l), rightX + 330f, y + 2f, 250f, 40f, 14);
                bool mine = l.Seller == Me;
                // A listing's own seller sees "yours" instead of buy buttons.
                if (mine) Label("<color=#888888>yours</color>", 960f, y + 2f, 60f, 22f, 13);
                else
                {
                    float bx = 948f;
                    // Buy appears only with a coin price, and Trade only with trade goods. Trade
                    // moves 74 px right when Buy is also shown.
                    if (l.Price > 0)
                    {
                        var k = l;
                        Button("Buy", bx, y - 2f, 70f, 30f, () => BuyCoins(k), true);
                        bx += 74f;
                    }
                    if (Market.ParseTrade(l.Trade).Count > 0)
                    {
                        var k = l;
                        Button("Trade", bx, y - 2f, 74f, 30f, () => BuyTrade(k), true);
                    }
                }
                // Admin pull needs two clicks on the same listing within 4 s. The first click arms
                // it and shows a message, and the second sends a cancel. Arming another listing
                // replaces the first.
                if (AdminNet.IsAdmin && !mine)
                {
                    var k = l;
                    Button(s_pullArmed == k.Id && Time.time < s_pullUntil
                        ? "<color=#ff6655>Sure?</color>" : "<color=#cc8877>Pull</color>",
                        868f, y - 2f, 74f, 30f, () =>
                        {
                            if (s_pullArmed == k.Id && Time.time < s_pullUntil)
                            { s_pullArmed = -1; Market.Act("cancel", k.Id.ToString(), ""); return; }
                            s_pullArmed = k.Id; s_pullUntil = Time.time + 4f;
                            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                                "Admin: pull " + k.SellerName + "'s listing? Click again to return it to their Collect box.");
                        }, true);
                }
                y += 46f;
            }
            Pager(listed.Count, 10, 634f);
        }

        /// <summary>Hover window with the game's own item tooltip, which shows an armour
        /// item's resistances and a weapon's damages and scaling - the same widget the
        /// inventory uses, shown here for things still on sale that can't be picked up.</summary>
        private static void Tip(ItemDrop.ItemData it, float x, float y, float w, float h)
        {
            // Makes an invisible hover area over the row and hands it the item's localized name
            // and tooltip text.
            if (it == null) return;
            var go = new GameObject("tip", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(s_body.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            go.GetComponent<Image>().color = new Color(0, 0, 0, 0.001f);
            string tip;
            // If building the tooltip throws, the error is logged and the tooltip is left empty.
            try { tip = it.GetTooltip(-1); }
            catch (Exception e) { tip = ""; Plugin.Log.LogWarning("market: tooltip: " + e.Message); }
            var hv = go.AddComponent<MarketItemHover>();
            hv.Topic = Localization.instance.Localize(it.m_shared.m_name);
            hv.Text = Localization.instance.Localize(tip);
        }

        /// <summary>The item's own inventory icon.</summary>
        private static void Icon(ItemDrop.ItemData it, float x, float y, float size)
        {
            // An item with no icons, or one that failed to unpack, draws nothing.
            Sprite s = it != null && it.m_shared.m_icons != null && it.m_shared.m_icons.Length > 0 ? it.GetIcon() : null;
            if (s == null) return;
            var go = new GameObject("icon", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(s_body.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(size, size);
            var im = go.GetComponent<Image>();
            im.sprite = s;
            im.preserveAspect = true;
            im.raycastTarget = false;
        }

        private static void BuyCoins(Market.Listing l)
        {
            var inv = Inv;
            // Coins are checked and taken from the bags before the buy request is sent with
            // "coins:" and the price.
            if (Market.Coins(inv) < l.Price)
            { Player.m_localPlayer.Message(MessageHud.MessageType.Center, string.Format("You need {0} coins.", l.Price)); return; }
            Market.Take(inv, "Coins", l.Price, 1);
            Market.Act("buy", l.Id.ToString(), "coins:" + l.Price);
        }

        private static void BuyTrade(Market.Listing l)
        {
            var inv = Inv;
            var trade = Market.ParseTrade(l.Trade);
            // Every trade good is checked before anything is taken, so a shortfall in one leaves
            // the bags untouched.
            foreach (var t in trade)
                if (Market.Have(inv, t.Item1, t.Item3) < t.Item2)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        string.Format("You need {0}x {1}{2}.", t.Item2, Market.PrefabName(t.Item1),
                            t.Item3 > 1 ? " ★" + t.Item3 + "+" : ""));
                    return;
                }
            var taken = new List<string>();
            foreach (var t in trade)
                taken.AddRange(Market.Take(inv, t.Item1, t.Item2, t.Item3));
            Market.Act("buy", l.Id.ToString(), "trade:" + string.Join(",", taken.ToArray()));
        }

        private static void Sell()
        {
            float y = 100f;
            int myListings = Market.Listings.Count(l => l.Seller == Me);
            // The fee and listing limit come from the config, shown as 5 and 10 when those entries
            // are null.
            Label(string.Format("<color=#bbbbbb>Pick something from your bags to sell. Set its price in coins. A {0}% fee comes off coins earned. You have {1}/{2} listings.</color>",
                Plugin.MarketFee != null ? Plugin.MarketFee.Value : 5, myListings,
                Plugin.MarketMaxListings != null ? Plugin.MarketMaxListings.Value : 10),
                24f, y, 1072f, 44f, 14);
            y += 52f;
            // Worn items, items without a drop prefab and coins are not offered. The rest are
            // sorted by name.
            var mine = Inv.GetAllItems()
                .Where(x => !x.m_equipped && x.m_dropPrefab != null && x.m_dropPrefab.name != "Coins")
                .OrderBy(x => Market.Name(x)).ToList();
            if (mine.Count == 0)
            {
                Label("<color=#999999>Nothing in your bags to sell (worn gear must be taken off first).</color>",
                    24f, y, 600f, 24f, 16);
                return;
            }
            foreach (var it in mine.Skip(Scrolled(mine.Count, 10)).Take(10))
            {
                Icon(it, 24f, y - 4f, 30f);
                Tip(it, 24f, y - 4f, 560f, 32f);
                Label(Describe(it, it.m_stack), 62f, y + 2f, 560f, 22f, 15);
                string why = Market.CannotList(it);
                // If CannotList gives a reason, it replaces the Sell button.
                if (why != null) { Label("<color=#aa6655>" + why + "</color>", 560f, y + 2f, 300f, 22f, 12); }
                else
                {
                    var k = it;
                    Button("Sell", 996f, y - 2f, 100f, 26f, () => StartSell(k), true);
                }
                y += 36f;
            }
            Pager(mine.Count, 10, 634f);
        }

        private static void StartSell(ItemDrop.ItemData it)
        {
            // A stack asks how many first. Typed text that is not a number, or 0, means the whole
            // stack, while blank input ends the chain because Reply drops it.
            if (it.m_stack > 1)
                Ask(string.Format("How many to sell (1-{0})", it.m_stack), 4,
                    ns =>
                    {
                        int.TryParse(ns, out int asked);
                        SetPrice(asked <= 0 ? it.m_stack : asked);
                    });
            else SetPrice(1);

            void SetPrice(int count)
            {
                Ask("Price in coins for " + Market.Name(it) + (count > 1 ? " x" + count : ""), 7, cs =>
                {
                    int.TryParse(cs, out int price);
                    if (price <= 0) { Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Set a price in coins."); return; }
                    var inv = Inv;
                    // After the prompt, the item must still be in the bags and not worn, or the
                    // sale quietly stops.
                    if (!inv.GetAllItems().Contains(it) || it.m_equipped) return;  // it moved while we asked
                    // The count is clamped to the current stack: asking 50 of a stack now at 20
                    // lists 20.
                    int n = Mathf.Clamp(count, 1, it.m_stack);
                    // A clone with the chosen count is packed before the items are removed, then
                    // the listing request carries the price followed by "|".
                    var one = it.Clone();
                    one.m_stack = n;
                    string packed = Market.Pack(one);
                    inv.RemoveItem(it, n);
                    Market.Act("list", packed, string.Format("{0}|", price));
                });
            }
        }

        /// <summary>Reads up to three typed trade goods such as "Iron 5 q2, Wood 10"
        /// into prefab:amount:quality entries. Names no item is found for come back in
        /// <paramref name="bad"/>.</summary>
        private static string ParseTypedTrade(string typed, out string bad)
        {
            // Parses text like "Iron 5 q2": a last word "q" plus a number sets the quality, and
            // then a last number sets the amount, giving prefab:5:2. A single word keeps amount 1
            // and quality 1, and both are kept at least 1.
            bad = null;
            var parts = new List<string>();
            foreach (var piece in (typed ?? "").Split(','))
            {
                string p = piece.Trim();
                if (p == "") continue;
                var words = p.Split(' ').Where(w => w != "").ToList();
                int quality = 1, amount = 1;
                if (words.Count > 1 && words.Last().StartsWith("q") && int.TryParse(words.Last().Substring(1), out int q))
                { quality = q; words.RemoveAt(words.Count - 1); }
                if (words.Count > 1 && int.TryParse(words.Last(), out int n))
                { amount = n; words.RemoveAt(words.Count - 1); }
                string prefab = Market.FindPrefab(string.Join(" ", words.ToArray()));
                // The first name with no matching prefab stops parsing, returns "" and names that
                // piece in bad.
                if (prefab == null) { bad = string.Join(" ", words.ToArray()); return ""; }
                parts.Add(string.Format("{0}:{1}:{2}", prefab, Mathf.Max(1, amount), Mathf.Max(1, quality)));
                // Parsing stops after three entries, and the entries are joined with ";".
                if (parts.Count >= 3) break;
            }
            return string.Join(";", parts.ToArray());
        }

        /// <summary>Wanted orders: someone asks for an item and puts up coins for it,
        /// and anyone who has it can fill the order.</summary>
        private static void Wanted()
        {
            float y = 100f;
            Button("Post a wanted order...", 24f, y, 260f, 30f, PostOrder, true);
            Label("<color=#bbbbbb>Your coins are held by the market until someone fills it (or you withdraw it).</color>",
                300f, y + 6f, 790f, 24f, 13);
            y += 44f;
            // Newest orders first, 11 per page, starting at the shared scroll.
            var orders = Market.Orders.OrderByDescending(o => o.Posted).ToList();
            if (orders.Count == 0)
            { Label("<color=#999999>No one is asking for anything yet.</color>", 24f, y, 500f, 24f, 16); return; }
            foreach (var o in orders.Skip(s_scroll).Take(11))
            {
                Label(string.Format("{0}x {1}{2}", o.Amount, Market.PrefabName(o.Prefab),
                    o.MinQuality > 1 ? " ★" + o.MinQuality + "+" : ""), 24f, y + 2f, 340f, 22f, 15);
                Label(string.Format("<color=#ffcc66>{0} coins</color>", o.Pay), 370f, y + 2f, 200f, 22f, 14);
                Label("<color=#999999>" + o.BuyerName + "</color>", 580f, y + 2f, 160f, 22f, 13);
                var k = o;
                // Withdraw shows for the order's buyer or an admin, and Fill for anyone but the
                // buyer.
                if (o.Buyer == Me || AdminNet.IsAdmin)
                    Button("Withdraw", 866f, y - 2f, 110f, 26f, () => Market.Act("withdraw", k.Id.ToString(), ""), true);
                if (o.Buyer != Me)
                    Button("Fill", 996f, y - 2f, 100f, 26f, () => Fill(k), true);
                y += 36f;
            }
            Pager(orders.Count, 11, 634f);
        }

        private static void PostOrder()
        {
            // Asks four questions in a row. Each answer runs from Update via s_afterInput and then
            // opens the next prompt.
            Ask("Item wanted (its name)", 40, name =>
            {
                string pf = Market.FindPrefab(name);
                if (pf == null) { Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Unknown item: " + name); return; }
                Ask("How many " + Market.PrefabName(pf), 5, ns =>
                {
                    // A count that is not a number becomes 1.
                    int.TryParse(ns, out int n); n = Mathf.Max(1, n);
                    Ask("Least quality (blank = any)", 2, qs =>
                    {
                        // This prompt allows blank input. "-" fails to parse, giving 0, then 1,
                        // which means any quality.
                        int.TryParse(qs, out int q); q = Mathf.Max(1, q);
                        Ask(string.Format("Coins you'll pay for {0}x {1}", n, Market.PrefabName(pf)), 7, ps =>
                        {
                            int.TryParse(ps, out int a);
                            // A pay of 0 or less ends the chain with no message.
                            if (a <= 0) return;
                            if (Market.Coins(Inv) < a)
                            { Player.m_localPlayer.Message(MessageHud.MessageType.Center, string.Format("You need {0} coins.", a)); return; }
                            // The coins leave the bags locally before the order is sent as
                            // "prefab|count|quality" with the amount.
                            Market.Take(Inv, "Coins", a, 1);
                            Market.Act("order", string.Format("{0}|{1}|{2}", pf, n, q), a.ToString());
                        });
                    }, true);
                });
            });
        }

        /// <summary>Fills a wanted order out of your own bags.</summary>
        private static void Fill(Market.Order o)
        {
            var inv = Inv;
            // Counts only items at or above the order's least quality.
            if (Market.Have(inv, o.Prefab, o.MinQuality) < o.Amount)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    string.Format("You need {0}x {1}{2}.", o.Amount, Market.PrefabName(o.Prefab),
                        o.MinQuality > 1 ? " ★" + o.MinQuality + "+" : ""));
                return;
            }
            // The strings Take returns are sent with the fill, joined by commas.
            var taken = Market.Take(inv, o.Prefab, o.Amount, o.MinQuality);
            Market.Act("fill", o.Id.ToString(), string.Join(",", taken.ToArray()));
        }

        private static void Stall()
        {
            float y = 100f;
            // The Collect button is always shown, even when nothing is waiting.
            bool any = Market.MyBoxCoins > 0 || Market.MyBoxItems > 0;
            Label(any
                ? string.Format("Waiting for you: <color=#ffcc66>{0} coins</color>{1}",
                    Market.MyBoxCoins, Market.MyBoxItems > 0 ? string.Format(" and {0} item(s)", Market.MyBoxItems) : "")
                : "<color=#999999>Nothing waiting to collect.</color>", 24f, y + 4f, 600f, 24f, 16);
            Button("Collect", 956f, y, 140f, 30f, () => Market.Act("collect", "", ""), true);
            y += 46f;
            Label("<color=#ffcc66>Your listings</color>", 24f, y, 300f, 24f, 16);
            y += 30f;
            // All of the player's listings are drawn with no paging.
            var sells = Market.Listings.Where(l => l.Seller == Me).ToList();
            if (sells.Count == 0) { Label("<color=#999999>None.</color>", 24f, y, 300f, 24f, 16); y += 30f; }
            foreach (var l in sells)
            {
                Label(Describe(Market.Unpack(l.Item), l.Stack), 24f, y + 2f, 340f, 22f, 15);
                Label(Price(l), 370f, y + 2f, 380f, 22f, 14);
                var k = l;
                Button("Cancel", 996f, y - 2f, 100f, 26f, () => Market.Act("cancel", k.Id.ToString(), ""), true);
                y += 34f;
            }
        }

        /// <summary>
        /// Clamps the shared scroll to what the list allows and stores the result. With 23 rows at
        /// 10 per page, the last start is 13, so the last page shows rows 13 to 22.
        /// </summary>
        private static int Scrolled(int count, int per)
        { return s_scroll = Mathf.Clamp(s_scroll, 0, Mathf.Max(0, count - per)); }

        private static void Pager(int count, int per, float y)
        {
            if (count <= per) return;
            // The page count rounds up: 23 rows at 10 per page give 3 pages.
            int pages = (count + per - 1) / per;
            // A scroll at or past the last start counts as the last page. With 23 rows, 13 shows
            // 3/3 and 10 shows 2/3.
            int page = s_scroll >= count - per ? pages : s_scroll / per + 1;
            Button("‹", 480f, y, 40f, 28f, () => s_scroll = Mathf.Max(0, s_scroll - per), true);
            Label(string.Format("{0}/{1}", page, pages), 530f, y + 4f, 60f, 24f, 15);
            // Next stops at the last start, count minus per.
            Button("›", 600f, y, 40f, 28f, () => s_scroll = Mathf.Min(Mathf.Max(0, count - per), s_scroll + per), true);
        }

        private static void Ask(string topic, int limit, Action<string> done, bool allowBlank = false)
        {
            // Without the game's prompt, nothing is asked and the callback never runs.
            if (TextInput.instance == null) return;
            TextInput.instance.RequestText(new Reply { Done = t => done(t == "-" && allowBlank ? "-" : t),
                AllowBlank = allowBlank }, topic, limit);
        }

        /// <summary>
        /// Places text by its top-left corner, with y measured down from the top of the body. The
        /// text wraps and never takes the pointer.
        /// </summary>
        private static void Label(string text, float x, float y, float w, float h, int size = 16)
        {
            var go = GUIManager.Instance.CreateText(text, s_body.transform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                GUIManager.Instance.AveriaSerifBold, size,
                new Color(0.93f, 0.89f, 0.8f), true, Color.black, w, h, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            var tx = go.GetComponent<Text>();
            if (tx != null)
            {
                tx.alignment = TextAnchor.UpperLeft;
                tx.supportRichText = true;
                tx.horizontalOverflow = HorizontalWrapMode.Wrap;
                tx.verticalOverflow = VerticalWrapMode.Overflow;
                tx.raycastTarget = false;
            }
        }
        /// <summary>
        /// This overload left-aligns its text, which suits the tree rows.
        /// </summary>
        private static void Button(string text, float x, float y, float w, float h, UnityAction click)
        {
            Button(text, x, y, w, h, click, false);
        }
        private static void Button(string text, float x, float y, float w, float h, UnityAction click, bool center)
        {
            var b = GUIManager.Instance.CreateButton(text, s_body.transform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, w, h);
            var rt = (RectTransform)b.transform;
            rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            var br = b.GetComponentInChildren<Text>();
            if (br != null)
            {
                br.supportRichText = true;
                br.fontSize = 15;
                br.resizeTextForBestFit = false;
                br.alignment = center ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
            }
            b.GetComponent<Button>().onClick.AddListener(click);
            // The second listener marks the page dirty, so every click redraws on the next Update
            // after its own action has run.
            b.GetComponent<Button>().onClick.AddListener(() => { s_dirty = true; });
        }
    }
}
