using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Selnovia
{
    // Character sheet under the inventory: a figure with the equipment slots around it and a
    // scrolling column of stats beside it.
    public class CharacterPanel : MonoBehaviour
    {
        /// <summary>
        /// The one panel; while it is set, Ensure does nothing, and a failed build clears it so a
        /// later Update tries again.
        /// </summary>
        static CharacterPanel s_inst;
        // Matches the vanilla inventory panel width, which tracks the player frame.
        float W = 600f;
        const float H = 480f;
        const float S = 64f;      // one equipment slot

        RectTransform m_panel;
        Text m_stats, m_values;
        Text m_tip;               // replaces the stats while hovering a slot, so the item shows here
        RectTransform m_content;  // bigger than the viewport, so it scrolls
        ScrollRect m_scroll;
        readonly List<SlotUI> m_slots = new List<SlotUI>();
        SlotUI m_lastHover;
        internal SlotUI m_overSlot;       // the slot under the cursor now, not the last one still showing its tooltip
        RectTransform m_view;

        public static void Ensure(InventoryGui gui)
        {
            // Ensure runs on every InventoryGui.Update, so this check keeps it a no-op once built
            // or while the GUI is not ready.
            if (s_inst != null || gui == null || gui.m_inventoryRoot == null || gui.m_player == null) { return; }
            if (!Equipment.On) { return; }
            GameObject go = new GameObject("CB_CharacterPanel", typeof(RectTransform));
            go.transform.SetParent(gui.m_inventoryRoot, false);
            s_inst = go.AddComponent<CharacterPanel>();
            try { s_inst.Build(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("character panel: " + e);
                // A half-built panel is thrown away rather than left under the inventory.
                UnityEngine.Object.Destroy(go);
                s_inst = null;
            }
        }

        // Hangs under the frame that holds the player's inventory grid (`gui.m_player`) and is
        // at least as wide as that frame.
        void Build()
        {
            m_panel = (RectTransform)transform;
            m_panel.anchorMax = m_panel.anchorMin = new Vector2(0.5f, 0.5f);
            // Top-left pivot, so LateUpdate can pin the panel's top-left corner to the frame's
            // bottom-left corner.
            m_panel.pivot = new Vector2(0f, 1f);
            if (InventoryGui.instance != null && InventoryGui.instance.m_player != null)
            {
                // Never narrower than 560: a 520 wide frame gives 560, a 640 wide frame gives 640.
                W = Mathf.Max(560f, InventoryGui.instance.m_player.rect.width);
            }
            m_panel.sizeDelta = new Vector2(W, H);

            // One flat dark backing.
            Image back = Img(m_panel, HudArt.White, new Color(0.075f, 0.068f, 0.062f, 0.95f), false);
            // Then give it the same wooden panel style the vanilla windows have.
            try { GUIManager.Instance.ApplyWoodpanelStyle(m_panel); }
            catch (Exception e) { Plugin.Log.LogWarning("character panel: wood style: " + e.Message); }
            // ApplyWoodpanelStyle may rebuild the image, so re-take it.
            back = m_panel.GetComponent<Image>();
            // The backing must not take raycasts, or it would swallow clicks meant for the slots.
            if (back != null) { back.raycastTarget = false; }

            Text title = Txt(At(m_panel, W / 2f, 30f, W, 40f), "CHARACTER", 30, TextAnchor.MiddleCenter);
            title.font = GUIManager.Instance.NorseBold ?? GUIManager.Instance.AveriaSerifBold;
            title.color = new Color(1f, 0.74f, 0.36f);

            // The figure silhouette behind the slots, kept at the art's own aspect ratio.
            Sprite fig = HudArt.FigureArt;
            if (fig != null)
            {
                // Width is fixed and height follows the art, so 512x1024 art gives 395 by 790.
                float w = 395f, h = w * fig.rect.height / fig.rect.width;
                Image body = Img(At(m_panel, 168f, 234f, w, h), fig,
                    new Color(0.1f, 0.065f, 0.04f, 0.62f), false);
                body.preserveAspect = true;
            }
            else { Img(At(m_panel, 165f, 222f, 240f, 330f), HudArt.Figure, new Color(0.12f, 0.08f, 0.05f, 0.45f), false); }

            // The slots around the figure; the backpack slot only when a backpack mod is loaded.
            Add(Equipment.Slot.Helmet, 165f, 80f);
            // Positions are slot centres measured from the panel's top-left corner, laid out on a
            // 90 px grid.
            Add(Equipment.Slot.Wisp, 255f, 80f);
            Add(Equipment.Slot.Cape, 75f, 165f);
            Add(Equipment.Slot.Chest, 165f, 165f);
            Add(Equipment.Slot.Utility, 255f, 165f);
            Add(Equipment.Slot.Legs, 165f, 250f);
            Add(Equipment.Slot.Trinket, 255f, 250f);
            // Without a backpack mod the slot is never created, so Refresh and clicks never touch
            // it.
            if (Equipment.IsBackpackModPresent) { Add(Equipment.Slot.Backpack, 75f, 250f); }
            Add(Equipment.Slot.Weapon, 75f, 335f);
            Add(Equipment.Slot.Shield, 255f, 335f);

            // Stats column right of the slots, made a real scroller since its rows have no cap.
            // The mask sits on this column only.
            float statsX = 330f + (W - 330f) / 2f, statsW = W - 350f;
            RectTransform view = At(m_panel, statsX, 252f, statsW, 400f);
            m_view = view;
            // This image is a raycast target so the scroll wheel and hover register over the
            // column.
            Img(view, HudArt.White, new Color(0.05f, 0.035f, 0.025f, 0.55f), true);
            view.gameObject.AddComponent<RectMask2D>();
            m_content = Child("Content", view);
            m_content.anchorMin = new Vector2(0, 1); m_content.anchorMax = new Vector2(1, 1);
            m_content.pivot = new Vector2(0.5f, 1);
            // Content is inset 12 px on each side and 8 px from the top; its height is set in
            // LateUpdate.
            m_content.offsetMin = new Vector2(12, 0); m_content.offsetMax = new Vector2(-12, -8);
            m_stats = Txt(Fill(Child("Labels", m_content)), "", 15, TextAnchor.UpperLeft);
            m_values = Txt(Fill(Child("Values", m_content)), "", 15, TextAnchor.UpperRight);
            m_tip = Txt(Fill(Child("Tip", m_content)), "", 13, TextAnchor.UpperLeft);
            m_tip.gameObject.SetActive(false);
            m_scroll = view.gameObject.AddComponent<ScrollRect>();
            m_scroll.content = m_content; m_scroll.viewport = view;
            // Clamped, so the text cannot be dragged past either end.
            m_scroll.horizontal = false; m_scroll.movementType = ScrollRect.MovementType.Clamped;
            m_scroll.scrollSensitivity = 28f;

            Plugin.Log.LogInfo("character panel: built");

        }

        void Add(Equipment.Slot s, float x, float y)
        {
            RectTransform r = At(m_panel, x, y, S, S);
            SlotUI ui = r.gameObject.AddComponent<SlotUI>();
            ui.Slot = s; ui.Panel = this;
            // Back takes raycasts; it is what lets this slot receive the pointer enter, exit and
            // click events.
            ui.Back = Img(r, HudArt.SlotBack, Color.white, true);
            ui.Back.sprite = HudArt.White;           // flat, same as the inventory header frame
            ui.Back.color = new Color(0.1f, 0.065f, 0.04f, 0.55f);  // dark parchment, not a red blob
            // An inset so the slots read as slots rather than loose icons on the plate.
            Img(At(r, 32f, 32f, S, S), HudArt.Inset, Color.white, false);
            // The label shows the enum name as it stands.
            ui.Label = Txt(At(r, 32f, 32f, S, S), s.ToString(), 11, TextAnchor.MiddleCenter);
            // Muted, so an empty slot is still named without shouting.
            ui.Label.color = new Color(0.82f, 0.72f, 0.58f, 0.55f);
            ui.Icon = Img(At(r, 32f, 30f, 48f, 48f), null, Color.white, false);
            ui.Icon.preserveAspect = true;
            // The durability bar sits 7 px above the slot's bottom edge: 46 px wide and 4 px high.
            RectTransform bar = At(r, 32f, S - 7f, S - 18f, 4f);
            ui.Dur = Img(bar, HudArt.White, Color.green, false);
            ui.Dur.type = Image.Type.Filled;
            ui.Dur.fillMethod = Image.FillMethod.Horizontal;
            // Same frame art as the vanilla inventory grid, laid over the slot.
            ui.Frame = Img(At(r, 32f, 32f, S + 6f, S + 6f), HudArt.SlotFrame, Color.white, false);
            m_slots.Add(ui);
        }

        void LateUpdate()
        {
            InventoryGui gui = InventoryGui.instance;
            Player p = Player.m_localPlayer;
            // The panel shows only while the inventory is open with no container open and
            // Equipment is on.
            bool show = gui != null && p != null && InventoryGui.IsVisible()
                && gui.m_currentContainer == null && Equipment.On;
            // Hide the contents while the inventory is closed or a container is open.
            if (transform.GetChild(0).gameObject.activeSelf != show)
            {
                foreach (Transform child in m_panel) { child.gameObject.SetActive(show); }
            }
            // This parent can have an invisible full-rect image; do not let it keep stealing
            // clicks while the panel is hidden.
            Image background = GetComponent<Image>();
            if (background != null) { background.enabled = show; }
            // Clearing the hover on hide keeps a stale tooltip from reappearing when the inventory
            // reopens.
            if (!show) { m_hover = null; return; }
            // Drop the tooltip once the cursor is neither over a slot nor over the stats column.
            if (m_hover != null && m_overSlot == null
                && !RectTransformUtility.RectangleContainsScreenPoint(m_view, ZInput.pointerPosition, null))
            { m_hover = null; }
            m_tip.gameObject.SetActive(m_hover != null);
            m_stats.gameObject.SetActive(m_hover == null);
            m_values.gameObject.SetActive(m_hover == null);

            // Hang the panel just under the player frame, left edges lined up, a few pixels below
            // its bottom edge.
            Vector3[] wc = new Vector3[4];
            gui.m_player.GetWorldCorners(wc);
            // wc[0] is the frame's bottom-left corner; the 12 px gap is scaled by lossyScale so it
            // stays 12 in the panel's own units.
            transform.position = new Vector3(wc[0].x, wc[0].y - 12f * transform.lossyScale.y, transform.position.z);

            // Slots refresh every frame so drag highlights and durability follow the cursor and
            // the game state.
            foreach (SlotUI s in m_slots) { s.Refresh(p); }

            // The hovered item's tooltip takes the stats column's place.
            if (m_hover != null) { m_tip.text = Rich(Tip(m_hover.Item(p), m_hover.Slot)); }

            // Rows can run past the column; keep the scroll usable in all cases.
            // Tooltip and stats swap places on hover, so the content sizes from whichever is showing.
            float need = Mathf.Max((m_hover != null ? m_tip : m_stats).preferredHeight + 16f,
                ((RectTransform)m_content.parent).rect.height);
            // The 0.5 tolerance avoids resizing, and so re-laying out, on every frame.
            if (Mathf.Abs(m_content.sizeDelta.y - need) > 0.5f)
            { m_content.sizeDelta = new Vector2(m_content.sizeDelta.x, need); }
            // A tooltip and the stats are different heights, so stepping across slots has to reset the
            // offset or the new text opens already scrolled by however far the last one had reached.
            if (m_lastHover != m_hover) { m_lastHover = m_hover; m_content.anchoredPosition = new Vector2(m_content.anchoredPosition.x, 0f); }

            // A few times a second is plenty for the totals and keeps it cheap.
            if (Time.time > m_next)
            {
                m_next = Time.time + 0.25f;
                Stats(p, out string l, out string v);
                m_stats.text = Rich(l);
                m_values.text = v;
            }
        }
        float m_next;
        internal SlotUI m_hover;

        // The item's vanilla tooltip under its name, or a hint for an empty slot.
        static string Tip(ItemDrop.ItemData it, Equipment.Slot s)
        {
            // An empty slot gets its name and a hint instead of an item tooltip.
            if (it == null) { return "<color=#c8b48a>" + s + "</color>\n<color=#888888>Empty. Drag an item here from your bag to put it on.</color>"; }
            string t = "<b>" + EpicLootCompat.Name(it) + "</b>\n"
                + Localization.instance.Localize(it.GetTooltip(-1));
            t += "\n\n<color=#888888>Right-click to take off</color>";
            return t;
        }

        static void Stats(Player p, out string labels, out string values)
        {
            StringBuilder l = new StringBuilder(), v = new StringBuilder();
            // Every row adds one line to each column, so labels and values stay on matching lines.
            void Row(string a, string b) { l.AppendLine(a); v.AppendLine(b); }
            void Header(string h) { l.AppendLine("<color=#ffbe5c><b>" + h + "</b></color>"); v.AppendLine(""); }
            Inventory inv = p.GetInventory();
            Header("Stats");
            Row("Armor", string.Format("<color=#ffffff>{0:0}</color>", p.GetBodyArmor()));
            Row("Health", string.Format("<color=#ff8a7a>{0:0}</color>", p.GetMaxHealth()));
            Row("Stamina", string.Format("<color=#ffd27a>{0:0}</color>", p.GetMaxStamina()));
            // Eitr is listed only when its maximum is above 0.5, so a zero pool is not shown.
            if (p.GetMaxEitr() > 0.5f) { Row("Eitr", string.Format("<color=#c79bff>{0:0}</color>", p.GetMaxEitr())); }
            Row("Weight", string.Format("<color=#ffffff>{0:0}</color> / {1:0}", inv.GetTotalWeight(), p.GetMaxCarryWeight()));
            float mv = p.GetEquipmentMovementModifier() * 100f;
            // The "+" is added only for zero or more, because a negative number already prints its
            // own minus; -0.05 shows as -5%.
            Row("Movement", string.Format("<color={0}>{1}{2:0}%</color>", mv < 0 ? "#ff9a7a" : "#9be37a", mv >= 0 ? "+" : "", mv));
            int cnt = inv.GetAllItems().Count(i => Equipment.IsBag(inv, i));
            Row("Bag", string.Format("<color=#ffffff>{0}</color> / {1}", cnt, inv.GetWidth() * inv.GetHeight()));

            HitData.DamageModifiers m = p.GetDamageModifiers();
            List<(string, HitData.DamageModifier)> res
                = new List<(string, HitData.DamageModifier)>();
            // Only modifiers other than Normal are listed.
            void Resist(string n, HitData.DamageModifier md) { if (md != HitData.DamageModifier.Normal) { res.Add((n, md)); } }
            Resist("Fire", m.m_fire); Resist("Frost", m.m_frost); Resist("Lightning", m.m_lightning); Resist("Poison", m.m_poison);
            if (m.m_spirit != HitData.DamageModifier.Immune) { Resist("Spirit", m.m_spirit); }
            Resist("Blunt", m.m_blunt); Resist("Slash", m.m_slash); Resist("Pierce", m.m_pierce);
            if (res.Count > 0)
            {
                Row("", ""); Header("Resistances");
                foreach ((string n, HitData.DamageModifier md) in res)
                {
                    // Any modifier whose name contains "Weak" is coloured as a weakness;
                    // everything else as a resistance.
                    string col = md.ToString().Contains("Weak") ? "#ff8a7a" : "#9be37a";
                    Row(n, "<color=" + col + ">" + Nice(md) + "</color>");
                }
            }

            // Set bonuses: count (worn, need) per set name, for every set piece equipped.
            Dictionary<string, (int, int, StatusEffect)> sets = new Dictionary<string, (int, int, StatusEffect)>();
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (!it.m_equipped || string.IsNullOrEmpty(it.m_shared.m_setName) || it.m_shared.m_setSize <= 0) { continue; }
                // The first piece of a set finds no entry, so it starts from (0, 0, null) and
                // counts 1; size and effect come from the last piece seen.
                sets.TryGetValue(it.m_shared.m_setName, out (int, int, StatusEffect) s);
                sets[it.m_shared.m_setName] = (s.Item1 + 1, it.m_shared.m_setSize, it.m_shared.m_setStatusEffect);
            }
            if (sets.Count > 0)
            {
                Row("", ""); Header("Set");
                foreach (KeyValuePair<string, (int, int, StatusEffect)> s in sets)
                {
                    // The set is named by its status effect, falling back to the raw set name when
                    // it has none.
                    string named = s.Value.Item3 != null ? Localization.instance.Localize(s.Value.Item3.m_name) : s.Key;
                    bool full = s.Value.Item1 >= s.Value.Item2;
                    Row("<color=" + (full ? "#9be37a" : "#bbbbbb") + ">" + named + "</color>",
                        string.Format("{0}/{1}", s.Value.Item1, s.Value.Item2));
                }
            }

            // EpicLoot's legendary sets, pieces worn against pieces needed.
            List<(string, int, int)> lsets = EpicLootCompat.Sets(p);
            if (lsets.Count > 0)
            {
                Row("", ""); Header("Legendary sets");
                foreach ((string name, int worn, int need) in lsets)
                { Row("<color=" + (worn >= need ? "#9be37a" : "#bbbbbb") + ">" + name + "</color>", worn + "/" + need); }
            }

            // Magic effects across what is worn; empty without EpicLoot.
            List<string> fx = EpicLootCompat.Effects(p);
            if (fx.Count > 0)
            {
                Row("", ""); Header("Magic effects");
                // Effects add lines to the labels column only, so they must stay the last section
                // or later values would slip out of line.
                foreach (string e in fx) { l.AppendLine("<size=13><color=#ff9a3c>◆</color> " + e + "</size>"); }
            }
            labels = l.ToString(); values = v.ToString();
        }

        // The vanilla bag surface: the largest image with a sprite inside the player frame.
        static Image BagBackground(InventoryGui gui)
        {
            if (gui == null || gui.m_player == null) { return null; }
            Image best = null; float big = 0f;
            // Inactive children count too; ties keep the first image found.
            foreach (Image im in gui.m_player.GetComponentsInChildren<Image>(true))
            {
                if (im.sprite == null) { continue; }
                Rect r = im.rectTransform.rect;
                if (r.width * r.height > big) { big = r.width * r.height; best = im; }
            }
            return best;
        }

        // The vanilla bag cell: the prefab the player grid instantiates for each of its cells.
        static Image BagCell(InventoryGui gui)
        {
            GameObject el = gui != null && gui.m_playerGrid != null ? gui.m_playerGrid.m_elementPrefab : null;
            return el != null ? el.GetComponent<Image>() : null;
        }

        static string Nice(HitData.DamageModifier m)
        {
            string s = m.ToString();
            StringBuilder b = new StringBuilder();
            // Spaces are inserted before capitals and everything after the first letter is
            // lowered: "VeryResistant" becomes "Very resistant".
            foreach (char c in s) { if (char.IsUpper(c) && b.Length > 0) { b.Append(' '); } b.Append(b.Length == 0 ? c : char.ToLower(c)); }
            return b.ToString();
        }

        // ---- small UGUI helpers ----
        static RectTransform Child(string n, Transform parent)
        {
            GameObject go = new GameObject(n, typeof(RectTransform));
            RectTransform r = (RectTransform)go.transform;
            r.SetParent(parent, false);
            return r;
        }
        // One equipment slot: background, icon, durability bar, frame and name.
        public class SlotUI : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
        {
            public Equipment.Slot Slot;
            public CharacterPanel Panel;
            public Image Back, Icon, Dur, Frame;
            public Text Label;

            public ItemDrop.ItemData Item(Player p)
            {
                // No player means no item, so Refresh shows the slot as empty.
                return p == null ? null : Equipment.Worn(p, Slot);
            }

            public void Refresh(Player p)
            {
                ItemDrop.ItemData it = Item(p);
                bool has = it != null;
                Icon.enabled = has;
                Label.enabled = !has;                        // name only over an empty slot
                if (has) { Icon.sprite = it.GetIcon(); }
                // A worn wisp soul takes its own tint; everything else is shown untinted.
                Icon.color = has && WispSoul.Is(it) ? WispSoul.ColorOf(it) : Color.white;
                // The bar appears only on items that wear down and are below full durability.
                bool need = has && it.m_shared.m_useDurability && it.m_durability < it.GetMaxDurability();
                Dur.enabled = need;
                if (need)
                {
                    float f = it.GetDurabilityPercentage();
                    Dur.fillAmount = f;
                    // Colour blends from red-orange to green with the fraction, e.g. 0.5 sits
                    // halfway; fully broken is plain red.
                    Dur.color = f <= 0f ? Color.red : Color.Lerp(new Color(0.9f, 0.25f, 0.1f), new Color(0.35f, 0.85f, 0.25f), f);
                }
                // Whether the item being dragged would go in this slot.
                InventoryGui gi = InventoryGui.instance;
                bool fits = gi != null && gi.m_dragItem != null && Equipment.Fits(gi.m_dragItem, Slot);
                // Drag target, hover and item rarity each light up the frame.
                Color? rarity = has ? EpicLootCompat.RarityColor(it) : null;
                // A rarity colour darkens the back to 45% of its strength; without one the back
                // returns to the default parchment.
                Back.color = rarity.HasValue ? new Color(rarity.Value.r * 0.45f, rarity.Value.g * 0.45f, rarity.Value.b * 0.45f, 0.7f)
                    : new Color(0.1f, 0.065f, 0.04f, 0.55f);
                Frame.enabled = fits || Panel.m_hover == this || rarity.HasValue;
                // A fitting drag beats hover, and hover beats rarity; a frame with none of them is
                // hidden.
                Frame.color = fits ? new Color(1f, 0.82f, 0.4f) : Panel.m_hover == this ? new Color(1f, 0.92f, 0.75f, 0.8f) : (rarity ?? Color.white);
            }

            public void OnPointerClick(PointerEventData e)
            {
                Player p = Player.m_localPlayer;
                InventoryGui gui = InventoryGui.instance;
                if (p == null || gui == null) { return; }
                // Drag an item here to wear it. Valheim's drag system already picks it up.
                ItemDrop.ItemData drag = gui.m_dragItem;
                if (e.button == PointerEventData.InputButton.Left && drag != null)
                {
                    // Only items dragged from the player's own inventory are accepted.
                    if (gui.m_dragInventory == p.GetInventory() && Equipment.Fits(drag, Slot))
                    {
                        // The drag is dropped first, so the cursor no longer holds the item by the
                        // time it is worn.
                        gui.SetupDragItem(null, null, 1);
                        if (Slot == Equipment.Slot.Wisp)
                        {
                            // The soul slot holds one: shift what is there into the bag.
                            ItemDrop.ItemData old = WispSoul.Worn(p);
                            if (old != null) { WispSoul.TakeOut(p, old); }
                            WispSoul.PutIn(p, drag);
                        }
                        else { p.EquipItem(drag); }
                    }
                    else
                    {
                        p.Message(MessageHud.MessageType.Center,
                            string.Format("That doesn't go in the {0} slot", Slot), 0, null);
                    }
                    // A left click while dragging never falls through to the take-off below.
                    return;
                }
                ItemDrop.ItemData worn = Item(p);
                // Only a right click on a filled slot takes the item off.
                if (worn != null && e.button == PointerEventData.InputButton.Right)
                {
                    if (Slot == Equipment.Slot.Wisp) { WispSoul.TakeOut(p, worn); }
                    else { p.UnequipItem(worn); }
                }
            }
            public void OnPointerEnter(PointerEventData e)
            {
                // The hover sticks after exit; m_overSlot tracks whether the pointer is really
                // over this slot.
                Panel.m_hover = this;
                Panel.m_overSlot = this;
            }
            public void OnPointerExit(PointerEventData e)
            {
                if (Panel.m_overSlot == this) { Panel.m_overSlot = null; }
                // The hover itself is not cleared here, so the cursor can move onto the tooltip to
                // scroll it; LateUpdate closes it when the cursor has left both.
            }
        }

        // TextMeshPro-only tags, which a legacy Text would print literally.
        static readonly System.Text.RegularExpressions.Regex s_tmpPos =
            new System.Text.RegularExpressions.Regex(@"<pos=[^>]*>");
        /// <summary>
        /// Size tags in % or em are stripped; plain numeric sizes are kept, since a legacy Text
        /// understands those.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex s_tmpOnly =
            new System.Text.RegularExpressions.Regex(
                @"</?(link|sprite|voffset|indent|line-height|line-indent|mspace|cspace|nobr|align|font|mark|u|s|sup|sub|noparse|alpha|space|margin|width|style|smallcaps|lowercase|uppercase|allcaps|rotate|gradient)(=[^>]*)?>|<size=[0-9.]+%>|<size=[0-9.]+em>");

        // A plain Text shows TextMeshPro tags as literal text: turn <pos=...> into a gap and
        // strip the rest.
        static string Rich(string t)
        {
            // Null or empty text is returned unchanged.
            if (string.IsNullOrEmpty(t)) { return t; }
            // <pos> becomes four spaces so text on either side keeps a visible gap.
            t = s_tmpPos.Replace(t, "    ");
            return s_tmpOnly.Replace(t, "");
        }

        static RectTransform Fill(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }

        static RectTransform At(RectTransform parent, float x, float y, float w, float h)
        {
            RectTransform r = Child("Part", parent);
            // Positions are from the parent's top-left, with y growing downward to the part's
            // centre: At(m_panel, 165, 80, 64, 64) centres a slot 165 right and 80 down.
            r.anchorMax = r.anchorMin = new Vector2(0, 1);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
            return r;
        }
        static Image Img(RectTransform rt, Sprite s, Color c, bool ray)
        {
            Image i = rt.gameObject.AddComponent<Image>();
            i.sprite = s; i.color = c; i.raycastTarget = ray;
            return i;
        }

        static Text Txt(RectTransform rt, string s, int size, TextAnchor a)
        {
            Text t = rt.gameObject.AddComponent<Text>();
            t.font = GUIManager.Instance.AveriaSerifBold;
            t.fontSize = size; t.alignment = a; t.text = s;
            t.color = new Color(0.9f, 0.88f, 0.84f);
            // Text never takes raycasts, so labels over a slot do not block its clicks.
            t.supportRichText = true; t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Vertical overflow lets preferredHeight report the full text height that LateUpdate
            // sizes the scroll content from.
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }
    }

    // Build the panel on the inventory's update once the GUI is ready.
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    public static class CharacterPanelBuild
    {
        [HarmonyPostfix]
        private static void Postfix(InventoryGui __instance)
        {
            // This postfix runs every frame; after the first build Ensure returns at once.
            CharacterPanel.Ensure(__instance);
        }
    }
}
