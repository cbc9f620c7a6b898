/*
 * Builds and keeps up a tabbed wood panel under the inventory screen while a container with a
 * TownShrine component is open. Update runs each frame from an InventoryGui.Update postfix. It
 * builds the panel lazily, shows or hides it, and sets a dirty flag. Refresh then destroys every
 * child of the body and redraws the current page from scratch. The state lives in static fields:
 * the tab, the worker core chosen by Select from a right-click prefix, the dirty flag and the time
 * of the next timed redraw. Button callbacks only change that state and mark it dirty, so the
 * redraw happens on a later Update. Worker data comes from string entries in each core's
 * m_customData.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Jotunn.Managers;

namespace Selnovia;

/// <summary>A panel shown under an open shrine's container: Jobs lists what
/// each aspect works at, Job board shows the day's work, and Shrine raises
/// the building a tier. Right-clicking a worker's core shows its duties.</summary>
public static class TownShrineGuide
{
    enum Tab { Jobs, Board, Shrine }

    /// <summary>
    /// s_panel is created once and reused. s_body stretches over the whole panel and is the one
    /// parent whose children Refresh wipes, so the panel itself is never rebuilt.
    /// </summary>
    static GameObject s_panel, s_body;
    static Tab s_tab = Tab.Jobs;
    /// <summary>
    /// While this is non-null, Refresh draws the worker page instead of the tabs. It is checked
    /// against the open shrine's items on every Update.
    /// </summary>
    static ItemDrop.ItemData s_selected;
    /// <summary>
    /// s_dirty asks for a full redraw on the next Update. s_nextRefresh is the Time.time after
    /// which a live page is redrawn even without a change.
    /// </summary>
    static bool s_dirty;
    static float s_nextRefresh;
    /// <summary>
    /// The page layouts subtract y positions from this fixed height to size their last text box.
    /// </summary>
    const float Height = 420;

    /// <summary>
    /// Sets the row order on the Jobs page. Aspect.None is not listed.
    /// </summary>
    static readonly Aspect[] Order = {
        Aspect.Stone, Aspect.Nature, Aspect.Water, Aspect.Beast, Aspect.Poison,
        Aspect.Dark, Aspect.Frost, Aspect.Arcane, Aspect.Fire, Aspect.Electric,
    };

    /// <summary>
    /// Returns null unless the inventory is visible and its current container carries a TownShrine.
    /// Update and Select both treat null as "no shrine open".
    /// </summary>
    static Container Open(InventoryGui gui)
    {
        return gui != null && InventoryGui.IsVisible()
            && gui.m_currentContainer != null
            && gui.m_currentContainer.GetComponent<TownShrine>() != null
            ? gui.m_currentContainer : null;
    }

    /// <summary>Called from the InventoryGui.Update postfix: shows the panel
    /// while a shrine is open, hides it otherwise, and refreshes it when
    /// something changed or every two seconds on the live pages.</summary>
    public static void Update(InventoryGui gui)
    {
        Container open = Open(gui);
        if (open == null)
        {
            // Because the selection is cleared on close, reopening a shrine starts on the tab
            // view.
            s_selected = null;
            if (s_panel != null && s_panel.activeSelf) s_panel.SetActive(false);
            return;
        }
        if (s_panel == null)
        {
            // Build fails while Jotunn's GUIManager or the container rect is missing. The method
            // then returns and tries again on the next frame.
            if (!Build(gui)) return;
            s_dirty = true;
        }
        // Reactivation marks the panel dirty so a page left over from an earlier visit is redrawn.
        if (!s_panel.activeSelf) { s_panel.SetActive(true); s_dirty = true; }
        // If the selected core is no longer among the shrine's items, for example after it was
        // taken out, the worker page is dropped.
        if (s_selected != null && !open.GetInventory().GetAllItems().Contains(s_selected))
            { s_selected = null; s_dirty = true; }
        // Only pages with changing data get the timed redraw: a worker page, Board and Shrine. For
        // example, with Board open and nothing changing, it redraws every 2 seconds. The static
        // Jobs page redraws only when marked dirty.
        if (Time.time > s_nextRefresh && (s_selected != null || s_tab != Tab.Jobs)) s_dirty = true;
        // The timer is reset on every redraw, so a change-triggered redraw also pushes the next
        // timed one 2 seconds away.
        if (s_dirty) { s_dirty = false; s_nextRefresh = Time.time + 2f; Refresh(open); }
    }

    /// <summary>Right-clicking a worker's core in the shrine toggles that
    /// worker's page; returns true when the click was consumed.</summary>
    public static bool Select(InventoryGrid grid, ItemDrop.ItemData item)
    {
        // The prefix gets no gui argument, so the singleton instance is used.
        Container open = Open(InventoryGui.instance);
        // Clicks in any other grid, such as the player's own inventory, return false and fall
        // through to the default right-click action.
        if (open == null || grid == null || grid.GetInventory() != open.GetInventory())
            return false;
        // Only cores with a "cb.prefab" entry count as workers. BoardPage picks its rows with the
        // same test.
        if (item == null || !item.m_customData.ContainsKey("cb.prefab")) return false;
        // Right-clicking the selected core again clears it and returns to the tabs. Clicking
        // another core switches to that worker.
        s_selected = ReferenceEquals(s_selected, item) ? null : item;
        s_dirty = true;
        return true;
    }

    static bool Build(InventoryGui gui)
    {
        if (GUIManager.Instance == null || gui.m_container == null) return false;
        RectTransform host = gui.m_container;
        // The panel is at least 440 wide, or as wide as the container rect if that is wider.
        float w = Mathf.Max(440f, host.rect.width);
        s_panel = GUIManager.Instance.CreateWoodpanel(host, Vector2.zero, Vector2.zero, Vector2.zero, w, Height, false);
        s_panel.name = "cb_townshrine_guide";
        var rt = (RectTransform)s_panel.transform;
        // Anchoring at the container's bottom-left with a top-left pivot makes the panel hang
        // below the container, 6 units down.
        rt.anchorMax = rt.anchorMin = Vector2.zero;
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(0f, -6f);
        rt.sizeDelta = new Vector2(w, Height);

        s_body = new GameObject("cb_body", typeof(RectTransform));
        s_body.transform.SetParent(s_panel.transform, false);
        var brt = (RectTransform)s_body.transform;
        brt.anchorMin = Vector2.zero; brt.anchorMax = Vector2.one;
        brt.offsetMin = brt.offsetMax = Vector2.zero;
        Plugin.Log.LogInfo($"Town Shrine panel built ({w:0}x{Height:0})");
        return true;
    }

    /// <summary>
    /// Read from the live rect each time, so the layouts follow the panel's actual width.
    /// </summary>
    static float W => ((RectTransform)s_panel.transform).rect.width;

    static void Refresh(Container open)
    {
        // Old rows are removed before each redraw, which keeps one set of widgets per page.
        foreach (Transform t in s_body.transform) Object.Destroy(t.gameObject);
        if (s_selected != null)
        {
            // The worker page draws no tab buttons. Right-clicking the core again, or removing it,
            // brings them back.
            WorkerPage(open);  // a selected worker keeps the panel
            return;
        }
        // The width minus two 20-unit margins is shared by three buttons, each 6 narrower than its
        // slot. With W=440, third is 133.3, so buttons 127.3 wide sit at x=20, 153.3 and 286.7.
        float third = (W - 40) / 3f;
        string[] names = { "Jobs", "Job board", "Shrine" };
        // Only the active tab's name is wrapped in the gold colour tag.
        Button(s_body.transform, (s_tab == Tab.Jobs ? "<color=#ffcc66>" : "") + names[0] + (s_tab == Tab.Jobs ? "</color>" : ""),
            20, 12, third - 6, 30, () => { s_tab = Tab.Jobs; s_dirty = true; }, TextAnchor.MiddleCenter);
        Button(s_body.transform, (s_tab == Tab.Board ? "<color=#ffcc66>" : "") + names[1] + (s_tab == Tab.Board ? "</color>" : ""),
            20 + third, 12, third - 6, 30, () => { s_tab = Tab.Board; s_dirty = true; }, TextAnchor.MiddleCenter);
        Button(s_body.transform, (s_tab == Tab.Shrine ? "<color=#ffcc66>" : "") + names[2] + (s_tab == Tab.Shrine ? "</color>" : ""),
            20 + third * 2, 12, third - 6, 30, () => { s_tab = Tab.Shrine; s_dirty = true; }, TextAnchor.MiddleCenter);
        switch (s_tab)
        {
            case Tab.Jobs: JobsPage(); break;
            case Tab.Board: BoardPage(open); break;
            case Tab.Shrine: ShrinePage(open); break;
        }
    }

    static void JobsPage()
    {
        Label(s_body.transform, "<color=#bbbbbb>Right-click a core to set that worker's duties and expeditions.</color>",
            14, 20, 50, W - 40, 22, false);
        // Ten 27-unit rows from y=74 end at y=344. That leaves Height-y-12 = 64 units for the
        // footer text.
        float y = 74;
        foreach (Aspect a in Order)
        {
            Icon(s_body.transform, a, 20, y, 24);
            Label(s_body.transform,
                $"<color={Aspects.Color[a]}><b>{a}</b></color>  {BaseWork.JobFor(a)}",
                14, 50, y + 2, W - 70, 25, true);
            y += 27;
        }
        Label(s_body.transform,
            "<color=#bbbbbb>Workers eat from the base chests about once a day (fed +10%, favourite +15%, hungry -15%). Idle ones go on expeditions and sometimes find dungeons or traders; badly hurt ones rest at the shrine.</color>",
            13, 20, y + 2, W - 40, Height - y - 12, true);
    }

    static void BoardPage(Container open)
    {
        Label(s_body.transform,
            $"<size=18><color=#ffcc66>Today's work</color></size>  <color=#bbbbbb>(day {WorkerSkills.Today})</color>",
            15, 20, 50, W - 40, 26, false);
        float y = 80;
        int shown = 0;
        // Collect the workers first so the row height can be fitted to their count.
        var workers = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in open.GetInventory().GetAllItems())
            if (item.m_customData.ContainsKey("cb.prefab")) workers.Add(item);
        // The space left below y=80 is 420-80-12 = 328, shared by the workers. For example, 5
        // workers give 65.6, clamped to 40; 20 workers give 16.4, clamped to 22. With no workers,
        // 30 is used.
        float rowH = workers.Count > 0 ? Mathf.Clamp((Height - y - 12) / workers.Count, 22f, 40f) : 30f;
        foreach (ItemDrop.ItemData item in workers)
        {
            shown++;
            // A missing or unparsable aspect leaves a at 0, and that value is cast as it stands.
            int.TryParse(item.m_customData.GetValueSafe("cb.aspect"), out int a);
            string title = WorkerSkills.Title(WorkerSkills.ParseSkills(item.m_customData.GetValueSafe("cb.skills")), (Aspect)a);
            string line = WorkerSkills.BoardLine(item);
            string ln = $"<color={AspectColor(item)}><b>{NameOf(item)}</b></color>"
                + (title != null ? $" <color=#bbbbbb>({title})</color>" : "")
                + ": " + (line ?? "<color=#888888>nothing yet today</color>");
            // Icon's top-left inside the row, text beside it.
            Icon(s_body.transform, (Aspect)a, 20, y, Mathf.Min(24f, rowH - 4));
            Label(s_body.transform, ln, 14, 50, y + 1, W - 70, rowH - 2, true);
            y += rowH;
        }
        // shown ends equal to workers.Count, so this message appears only when no core carries
        // "cb.prefab".
        if (shown == 0)
            Label(s_body.transform, "<color=#888888>No workers live here yet.</color>", 15, 20, y, W - 40, 30, false);
    }

    static void Icon(Transform parent, Aspect a, float x, float y, float size)
    {
        Sprite icon = AspectIcons.Get(a);
        // An aspect without a sprite draws nothing, and the caller's label keeps its x offset
        // anyway.
        if (icon == null) return;
        var go = new GameObject("cb_icon_" + a, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(size, size);
        var img = go.AddComponent<Image>();
        img.sprite = icon;
        img.preserveAspect = true;
        // With raycasts off, icons never take clicks meant for buttons under them.
        img.raycastTarget = false;
    }

    static void ShrinePage(Container open)
    {
        ZNetView nv = open.GetComponent<ZNetView>();
        // The tier is read from the shrine's ZDO. If there is no ZNetView, null is passed and
        // OfShrine decides the result.
        int tier = ShrineTiers.OfShrine(nv != null ? nv.GetZDO() : null);
        var sb = new StringBuilder();
        sb.Append($"<size=18><color=#ffcc66>{ShrineTiers.Names[tier]} shrine</color></size>  <color=#bbbbbb>tier {tier} of {ShrineTiers.Max}</color>\n");
        sb.Append($"Now: {ShrineTiers.Bonuses(tier)}\n\n");
        // Names is indexed at tier+1 only below Max, so it needs an entry for each tier from 0 to
        // Max.
        if (tier < ShrineTiers.Max)
        {
            sb.Append($"<color=#ffcc66>Next: {ShrineTiers.Names[tier + 1]}</color>  {ShrineTiers.Bonuses(tier + 1)}\n");
            sb.Append("Costs: " + ShrineTiers.CostText(tier + 1, Player.m_localPlayer));
        }
        else
            sb.Append("<color=#9be37a>The shrine is at its highest tier.</color>");
        Label(s_body.transform, sb.ToString(), 15, 20, 52, W - 40, 220, false);
        if (tier < ShrineTiers.Max)
            Button(s_body.transform, $"<color=#ffcc66>Raise the shrine to {ShrineTiers.Names[tier + 1]}</color>",
                20, 290, W - 40, 36, () =>
                {
                    // Upgrade returns null on success or a message, which is shown at screen
                    // centre. The redraw shows the new tier or the unchanged costs.
                    string bad = ShrineTiers.Upgrade(nv, Player.m_localPlayer);
                    if (bad != null) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, bad);
                    s_dirty = true;
                }, TextAnchor.MiddleCenter);
    }

    static string NameOf(ItemDrop.ItemData core)
    {
        // A tamed name wins. Otherwise the localized "cb.name" is used, falling back to the prefab
        // name.
        Dictionary<string, string> d = core.m_customData;
        string n = d.GetValueSafe("cb.tamedname");
        if (string.IsNullOrEmpty(n)) n = Capture.Localize(d.GetValueSafe("cb.name") ?? d.GetValueSafe("cb.prefab"));
        return n;
    }

    static string AspectColor(ItemDrop.ItemData core)
    {
        int.TryParse(core.m_customData.GetValueSafe("cb.aspect"), out int a);
        // An aspect with no colour entry is shown in white.
        return Aspects.Color.TryGetValue((Aspect)a, out string c) ? c : "#ffffff";
    }

    static void WorkerPage(Container open)
    {
        Dictionary<string, string> d = s_selected.m_customData;
        int.TryParse(d.GetValueSafe("cb.aspect"), out int rawA1);
        int.TryParse(d.GetValueSafe("cb.aspect2"), out int rawA2);
        // A second aspect is shown only when it is not None and differs from the first. Its small
        // icon at (44, 26) overlaps the lower right of the 30-unit main icon.
        Aspect a1 = (Aspect)rawA1, a2 = (Aspect)rawA2;
        Dictionary<int, float> skills = WorkerSkills.ParseSkills(d.GetValueSafe("cb.skills"));
        string title = WorkerSkills.Title(skills, a1);
        // When a1 is not None, Aspects.Color[a1] is indexed directly, so a1 must have a colour
        // entry.
        string aspectLine = a1 == Aspect.None ? ""
            : $"<color={Aspects.Color[a1]}>{a1}</color>" +
              (a2 != Aspect.None && a2 != a1 && Aspects.Color.ContainsKey(a2)
                  ? $" / <color={Aspects.Color[a2]}>{a2}</color>" : "");
        Icon(s_body.transform, a1, 20, 12, 30);
        if (a2 != Aspect.None && a2 != a1)
            Icon(s_body.transform, a2, 44, 26, 18);
        Label(s_body.transform,
            $"<size=19><color=#ffcc66>{NameOf(s_selected)}</color></size>  {aspectLine}" +
            (title != null ? $"  <color=#bbbbbb>{title}</color>" : "") +
            $"\n{Morale.Text(s_selected)}" +
            $"  <color=#bbbbbb>· likes {Morale.FavouriteText(a1)}</color>", 15, 58, 12, W - 78, 52, false);

        float y = 70;
        List<Duties.Duty> options = Duties.For(a1, a2);
        // off is a bitmask. A set bit at (int)duty marks that duty as disabled, so duty values
        // work as bit flags.
        int off = Duties.Off(s_selected);
        Duties.Duty focus = Duties.Focus(s_selected);
        string rank(int lv) => WorkerSkills.Rank(lv);
        foreach (Duties.Duty duty in options)
        {
            bool on = (off & (int)duty) == 0;
            // Each callback captures its own duty for the toggle and focus handlers.
            Duties.Duty d2 = duty;
            // The skill is looked up by the duty's int value. GetValueSafe gives 0 when the worker
            // has no entry for it.
            string label = $"{(on ? "<color=#9be37a>ON</color>   " : "<color=#8a8a8a>off</color>   ")}{Duties.Label[duty]}  <color=#bbbbbb>· {rank(WorkerSkills.LevelOf(skills.GetValueSafe((int)duty)))}</color>";
            // The toggle button ends at W-150 and the 120-wide focus button runs from W-140 to
            // W-20. This leaves a 10-unit gap and matches the 20-unit right margin.
            Button(s_body.transform, label, 20, y, W - 170, 30,
                () => { Duties.Toggle(s_selected, d2); Changed(open); }, TextAnchor.MiddleLeft);
            if (Duties.Focusable(duty))
                Button(s_body.transform, focus == duty ? "<color=#ffcc33>FOCUS</color>" : "<color=#9a9a9a>focus</color>",
                    W - 140, y, 120, 30, () => { Duties.SetFocus(s_selected, d2); Changed(open); }, TextAnchor.MiddleCenter);
            y += 34;
        }
        // The destination button appears only for workers whose duty list includes Expedition.
        // Each click moves to the next biome.
        if (options.Contains(Duties.Duty.Expedition))
        {
            Heightmap.Biome biome = Destinations.Of(s_selected);
            Button(s_body.transform, $"Expeditions go to: <color=#ffcc66>{Destinations.Name(biome)}</color>  <color=#bbbbbb>(click to change)</color>",
                20, y, W - 40, 30, () => { Destinations.Cycle(s_selected); Changed(open); }, TextAnchor.MiddleLeft);
            y += 34;
        }
        if (options.Count == 0)
        {
            Label(s_body.transform, "This one has no worker duties: it guards the shrine.", 15, 20, y, W - 40, 30, false);
            y += 34;
        }
        string logLine = WorkerSkills.BoardLine(s_selected);
        // The log box takes the height left below the rows, minus a 16-unit bottom margin.
        Label(s_body.transform, "<color=#bbbbbb>Today:</color> " + (logLine ?? "<color=#888888>nothing yet</color>"),
            15, 20, y + 4, W - 40, Height - y - 16, true);
    }

    /// <summary>
    /// Reports the shrine inventory as changed after a core's custom data is edited, then schedules
    /// a redraw.
    /// </summary>
    static void Changed(Container open) { open.GetInventory().Changed(false, false); s_dirty = true; }

    /// <summary>Adds a text anchored at the parent's top-left corner, at
    /// (x, y) below it; with bestFit the text may shrink to fit its box.</summary>
    private static GameObject Label(Transform parent, string text, int size, float x, float y, float w, float h, bool bestFit)
    {
        GameObject go = GUIManager.Instance.CreateText(text, parent, new Vector2(0f, 1f), new Vector2(0f, 1f),
            Vector2.zero, GUIManager.Instance.AveriaSerifBold, size,
            new Color(0.93f, 0.89f, 0.8f), true, Color.black, w, h, false);
        var rt = (RectTransform)go.transform;
        // Anchors, pivot and size are set again after CreateText so that (x, y) is measured
        // downward from the parent's top-left corner.
        rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
        Text t = go.GetComponent<Text>();
        if (t != null)
        {
            t.alignment = TextAnchor.UpperLeft;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            // With bestFit the text is cut at the box bottom. Otherwise it spills downward past h.
            t.verticalOverflow = bestFit ? VerticalWrapMode.Truncate : VerticalWrapMode.Overflow;
            // Best fit shrinks the font between 11 and the requested size.
            if (bestFit) { t.resizeTextForBestFit = true; t.resizeTextMinSize = 11; t.resizeTextMaxSize = size; }
        }
        return go;
    }

    /// <summary>Adds a button anchored at the parent's top-left corner, at
    /// (x, y) below it; left-aligned labels get a small inset.</summary>
    private static void Button(Transform parent, string text, float x, float y, float w, float h,
        UnityAction click, TextAnchor align = TextAnchor.MiddleLeft)
    {
        GameObject go = GUIManager.Instance.CreateButton(text, parent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, w, h);
        var rt = (RectTransform)go.transform;
        rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
        Text t = go.GetComponentInChildren<Text>();
        // Every button label uses a fixed 15-point font with best fit turned off, whatever its
        // length.
        if (t != null) { t.supportRichText = true; t.alignment = align; t.fontSize = 15; t.resizeTextForBestFit = false; }
        var trt = t != null ? (RectTransform)t.transform : null;
        // Left-aligned labels are inset 10 units so they do not touch the button edge.
        if (trt != null && align == TextAnchor.MiddleLeft) trt.offsetMin = new Vector2(10f, trt.offsetMin.y);
        // The listener lives on the button, so it is removed with it when Refresh clears the body.
        go.GetComponent<Button>().onClick.AddListener(click);
    }
}
