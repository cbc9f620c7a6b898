/*
 * Builds a replacement HUD along the bottom centre of the game's Hud canvas and refreshes it every
 * frame from the local player. Ensure creates the single instance and calls Build once. Build
 * registers the replaced game panels as CanvasGroups in m_hidden and creates every image and text
 * through the Rect, Img, Raw and Txt helpers. LateUpdate fades those groups against the RavenHud
 * setting, shows or hides the widgets, applies HudScale, moves the key-hint rows above the bar and
 * then calls Refresh. Refresh copies health, stamina, eitr, guardian power, food, the first
 * inventory row and the companion into the widgets.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Selnovia;

/// <summary>The whole HUD: the world stays visible, and the bottom of the
/// screen has a single dark plate with the three resource globes poking above it, ravens at
/// their sides, the hotbar as pale disc slots, and the companion bar under it. Everything
/// vanilla gets hidden rather than re-parented, so all of its logic stays in charge.</summary>
public class RavenHud : MonoBehaviour
{
    /// <summary>
    /// The one live instance. Ensure stops early once it is set, and AboveHotbar reads its root
    /// from it.
    /// </summary>
    private static RavenHud s_inst;
    /// <summary>
    /// Root size in design units. RootH also feeds Y() and sizes the fallback raven.
    /// </summary>
    private const float RootW = 1460f;
    private const float RootH = 200f;
    /// <summary>
    /// Globes sit GlobeX left and right of centre (health at -535, stamina at +535), GlobeY above
    /// the bottom, GlobeD wide.
    /// </summary>
    private const float GlobeX = 535;
    private const float GlobeY = 95;
    private const float GlobeD = 150;

    private const float SlotY = 85;
    /// <summary>
    /// Distance between slot centres; the slots draw 56 wide, so neighbours leave a gap.
    /// </summary>
    private const float SlotSpace = 70;
    private const float SlotSize = 62;

    /// <summary>
    /// Heights above the root bottom of the companion bar and the XP strip beneath it.
    /// </summary>
    private const float BarY = 33;
    private const float XpY = 23;
    private const float BarW = 560;

    private Hud m_hud;
    private RectTransform m_root;
    /// <summary>
    /// Each group is listed once. LateUpdate drives its alpha and blocksRaycasts, and Build only
    /// fills the list.
    /// </summary>
    private readonly List<CanvasGroup> m_hidden = new List<CanvasGroup>();
    /// <summary>
    /// Starts false. The sync block in LateUpdate also runs every frame while on, so the first
    /// frame with the HUD on still hides the panels.
    /// </summary>
    private bool m_wasOn;
    /// <summary>
    /// Starts true, so a first frame with no live player deactivates the widgets instead of
    /// skipping the change.
    /// </summary>
    private bool m_shown = true;

    private Globe m_health, m_stamina, m_eitr;
    private RectTransform m_eitrRoot, m_gpRoot;
    private Image m_gpIcon, m_gpShade;
    private Text m_gpText;

    private Image m_compFill, m_compXp, m_compIcon, m_compRing;
    private Text m_compText, m_compLevel;
    private RectTransform m_compBadge;

    /// <summary>
    /// Slot i shows the item at inventory column i of row 0.
    /// </summary>
    private readonly Slot[] m_slots = new Slot[8];
    private readonly Image[] m_foodIcons = new Image[3];
    private readonly Image[] m_foodRings = new Image[3];
    private readonly Text[] m_foodTimes = new Text[3];

    /// <summary>
    /// Tracked so that PlaceRavens can destroy the previous pair before it makes new ones.
    /// </summary>
    private readonly List<GameObject> m_ravens = new List<GameObject>();

    private class Slot
    {
        public Image Frame, Icon, Dur, DurBack;
        public Text Amount;
    }

    /// <summary>Where the save toast should sit: just over the hotbar (the bottom slots) and clear of
    /// the pickup feed, which drifts up the middle of the screen.</summary>
    public static Vector3 AboveHotbar(out bool ok)
    {
        // ok is true only while the instance and its root exist and the HUD is currently
        // displayed, which needs the setting on and a live local player.
        ok = s_inst != null && s_inst.m_root != null && s_inst.m_shown;
        // The root's pivot is its bottom centre, so this is 122 units straight above the bottom
        // edge in root space. Because it is taken through TransformPoint, it follows HudScale.
        return ok ? s_inst.m_root.TransformPoint(new Vector3(0f, 122f, 0f)) : Vector3.zero;
    }

    /// <summary>
    /// Creates the HUD at most once per instance and does nothing when the Hud or its root object
    /// is missing.
    /// </summary>
    public static void Ensure(Hud hud)
    {
        if (s_inst != null || hud == null || hud.m_rootObject == null) return;
        var go = new GameObject("CB_RavenHud", typeof(RectTransform));
        // worldPositionStays false keeps the new object in the canvas's local layout rather than
        // carrying over a world position.
        go.transform.SetParent(hud.m_rootObject.transform, false);
        s_inst = go.AddComponent<RavenHud>();
        // If building throws, the warning is logged and the half-built object is destroyed, so its
        // LateUpdate never runs against missing widgets.
        try { s_inst.Build(hud); }
        catch (Exception e) { Plugin.Log.LogWarning("raven hud: " + e); Destroy(go); }
    }

    // Element Y is measured up from the bottom of the root; children are anchored at its center.
    private static float Y(float y) { return y - RootH / 2f; }

    /// <summary>
    /// Later siblings draw on top, so each widget's layers are created back to front: backing,
    /// icon, fill, frame, then text.
    /// </summary>
    private void Build(Hud hud)
    {
        m_hud = hud;

        // The root hugs the bottom center, like a window's taskbar.
        m_root = (RectTransform)transform;
        // Anchor and pivot both at the bottom centre of the parent, lifted 4 units, so the root
        // grows upward from the screen edge.
        m_root.anchorMin = m_root.anchorMax = new Vector2(0.5f, 0f);
        m_root.pivot = new Vector2(0.5f, 0f);
        m_root.anchoredPosition = new Vector2(0, 4);
        m_root.sizeDelta = new Vector2(RootW, RootH);

        // Everything vanilla that this HUD replaces is faded out, not deleted, so its own
        // logic keeps running and there is no second display to fight.
        Hide(hud.m_healthPanel);
        // Hide only registers a CanvasGroup. Nothing fades until the next LateUpdate.
        Hide(hud.m_foodBarRoot);
        Hide(hud.m_staminaBar2Root);
        Hide(hud.m_eitrBarRoot);
        Hide(hud.m_gpRoot);
        // The food stack is reached through the parent of the first food icon, guarded against a
        // missing or empty array.
        if (hud.m_foodIcons != null && hud.m_foodIcons.Length > 0 && hud.m_foodIcons[0] != null)
            Hide(hud.m_foodIcons[0].transform.parent);    // the whole food stack
        // includeInactive is true, so hotkey bars that are currently disabled are still caught.
        foreach (var hb in hud.GetComponentsInChildren<HotkeyBar>(true)) Hide(hb);

        // ---- The dark plate the HUD sits on ----
        Img(Rect("Plate", m_root, 0, Y(58), 960, 116), HudArt.Plate, Color.white);

        // ---- Companion bar (its own player's companion) ----
        Img(Rect("CompBack", m_root, 0, Y(BarY), 566, 15), HudArt.White, new Color(0.03f, 0.02f, 0.02f, 0.92f));
        // A horizontal filled image, so Refresh can drain it by setting fillAmount to the
        // companion's health fraction.
        m_compFill = Img(Rect("CompFill", m_root, 0, Y(BarY), BarW, 11), HudArt.White, new Color(0.72f, 0.10f, 0.08f));
        m_compFill.type = Image.Type.Filled; m_compFill.fillMethod = Image.FillMethod.Horizontal;
        // The tick overlay is added after the fill, so it draws over it.
        Img(Rect("CompTicks", m_root, 0, Y(BarY), BarW, 11), HudArt.Ticks, Color.white);
        Img(Rect("CompFrame", m_root, 0, Y(BarY), 580, 21), HudArt.BarFrame, Color.white);
        // The text comes after the frame so it sits on top; Refresh fills in its content.
        m_compText = Txt(Rect("CompText", m_root, 0, Y(BarY), BarW, 14), "", 12, new Color(0.95f, 0.90f, 0.80f), TextAnchor.MiddleCenter);

        Img(Rect("XpBack", m_root, 0, Y(XpY), BarW, 4), HudArt.White, new Color(0.04f, 0.03f, 0.02f, 0.9f));
        m_compXp = Img(Rect("XpFill", m_root, 0, Y(XpY), BarW, 3), HudArt.White, new Color(0.86f, 0.68f, 0.25f));
        m_compXp.type = Image.Type.Filled; m_compXp.fillMethod = Image.FillMethod.Horizontal;

        // ---- Hotbar: the eight pale slots ----
        for (int i = 0; i < 8; i++)
        {
            // The row is centred on 0. For example, i = 0 gives (0 - 3.5) * 70 = -245 and i = 7
            // gives +245.
            float x = (i - (8 - 1) / 2f) * SlotSpace;
            var s = new Slot();
            Img(Rect("SlotBack" + i, m_root, x, Y(SlotY), 56, 56), HudArt.SlotBack, Color.white);
            s.Icon = Img(Rect("SlotIcon" + i, m_root, x, Y(87), 46, 46), null, Color.white);
            s.Icon.preserveAspect = true;
            s.DurBack = Img(Rect("SlotDurB" + i, m_root, x, Y(63), 44, 4), HudArt.White, new Color(0, 0, 0, 0.7f));
            // Shares DurBack's rect and is added after it, so the coloured fill overlays the dark
            // strip under the icon.
            s.Dur = Img(Rect("SlotDur" + i, m_root, x, Y(63), 44, 4), HudArt.White, Color.green);
            s.Dur.type = Image.Type.Filled; s.Dur.fillMethod = Image.FillMethod.Horizontal;
            s.Frame = Img(Rect("SlotFrame" + i, m_root, x, Y(SlotY), 66, 66), HudArt.SlotFrame, Color.white);
            // Placed 2 units right of the slot centre and aligned to the lower right, so stack
            // counts sit in the slot's corner.
            s.Amount = Txt(Rect("SlotAmt" + i, m_root, x + 2, Y(69), 52, 16), "", 13, Color.white, TextAnchor.LowerRight);

            Img(Rect("SlotTab" + i, m_root, x, Y(50), 30, 21), HudArt.Tab, Color.white);
            var key = Txt(Rect("SlotKey" + i, m_root, x, Y(50), 24, 18), "<b>" + (i + 1) + "</b>", 14, new Color(0.10f, 0.08f, 0.06f), TextAnchor.MiddleCenter);
            // Txt always adds an Outline, so this lookup finds it and swaps the default dark
            // outline for a faint pale one behind the dark key number.
            key.GetComponent<Outline>().effectColor = new Color(1f, 0.95f, 0.85f, 0.25f);

            m_slots[i] = s;
        }

        // ---- Food, on its own little stands left of the hotbar ----
        for (int i = 0; i < 3; i++)
        {
            // Gives three stands at x = -415, -360 and -305, all left of the first slot at -245.
            float x = -415f + i * 55;
            Img(Rect("FoodBack" + i, m_root, x, Y(SlotY), 42, 42), HudArt.Dish, Color.white);
            m_foodIcons[i] = Img(Rect("FoodIcon" + i, m_root, x, Y(87), 32, 32), null, Color.white);
            m_foodIcons[i].preserveAspect = true;
            // Refresh greys this ring while its food slot is empty.
            m_foodRings[i] = Img(Rect("FoodRing" + i, m_root, x, Y(SlotY), 52, 52), HudArt.Ring, Color.white);
            m_foodTimes[i] = Txt(Rect("FoodTime" + i, m_root, x, Y(71), 44, 14), "", 11, Color.white, TextAnchor.MiddleCenter);
        }

        // ---- Companion medallion (the current aspect lives here) ----
        Img(Rect("CompMedBack", m_root, 360, Y(SlotY), 56, 56), HudArt.Dish, Color.white);
        m_compIcon = Img(Rect("CompIcon", m_root, 360, Y(SlotY), 38, 38), null, Color.white);
        m_compIcon.preserveAspect = true;
        m_compRing = Img(Rect("CompRing", m_root, 360, Y(SlotY), SlotSpace, SlotSpace), HudArt.Ring, Color.white);
        // Offset 26 right of and 24 below the medallion centre. Its children are placed at (0,0)
        // inside it, so one SetActive shows or hides the whole badge.
        m_compBadge = Rect("CompBadge", m_root, 360 + 26, Y(SlotY - 24), 26, 26);
        Img(m_compBadge, HudArt.Disc, new Color(0.16f, 0.13f, 0.10f));
        Img(Rect("CompBadgeRing", m_compBadge, 0, 0, 30, 30), HudArt.Ring, Color.white);
        m_compLevel = Txt(Rect("CompLevel", m_compBadge, 0, 0, 26, 20), "", 12, new Color(0.95f, 0.85f, 0.60f), TextAnchor.MiddleCenter);

        // ---- The three globes ----
        m_health = MakeGlobe("Health", m_root, -GlobeX, Y(GlobeY), GlobeD, new Color(0.78f, 0.07f, 0.05f), new Color(0.38f, 0.02f, 0.02f), 0f);
        // Each globe gets a different phase, so their liquid textures do not scroll in step.
        m_stamina = MakeGlobe("Stamina", m_root, GlobeX, Y(GlobeY), GlobeD, new Color(1.00f, 0.90f, 0.25f), new Color(0.85f, 0.62f, 0.10f), 2.1f);

        // The power dish and the eitr orb mirror each other at x = ±473, 157 units up, which puts
        // them above the globes.
        m_gpRoot = Rect("Power", m_root, -473f, Y(157), 46, 46);
        Img(Rect("PowerBack", m_gpRoot, 0, 0, 42, 42), HudArt.Dish, Color.white);
        m_gpIcon = Img(Rect("PowerIcon", m_gpRoot, 0, 0, 32, 32), null, Color.white);
        m_gpIcon.preserveAspect = true;
        m_gpShade = Img(Rect("PowerShade", m_gpRoot, 0, 0, 42, 42), HudArt.Disc, new Color(0, 0, 0, 0.65f));
        // Radial fill starting at the top. Refresh sets fillAmount to the remaining cooldown
        // fraction, so the shade shrinks as the power recharges.
        m_gpShade.type = Image.Type.Filled; m_gpShade.fillMethod = Image.FillMethod.Radial360; m_gpShade.fillOrigin = (int)Image.Origin360.Top;
        Img(Rect("PowerRing", m_gpRoot, 0, 0, 54, 54), HudArt.Ring, Color.white);
        // Sits 32 units under the dish centre and shows either the cooldown time or the ready
        // label.
        m_gpText = Txt(Rect("PowerText", m_gpRoot, 0, -32, 90, 14), "", 11, new Color(0.90f, 0.85f, 0.70f), TextAnchor.MiddleCenter);

        m_eitrRoot = Rect("EitrOrb", m_root, 473f, Y(157), 46, 46);
        // small skips the number text. Refresh passes null text for eitr, and Globe.Set ignores
        // text when Text is null.
        m_eitr = MakeGlobe("Eitr", m_eitrRoot, 0f, 0f, 42, new Color(0.62f, 0.32f, 1.0f), new Color(0.30f, 0.12f, 0.55f), 4.3f, true);

        // ---- Ravens at the sides, just behind the globes ----
        PlaceRavens();

        // Counts distinct CanvasGroups, since Hide never adds the same group twice.
        Plugin.Log.LogInfo("raven hud: built (" + m_hidden.Count + " vanilla parts hidden)");
    }

    /// <summary>
    /// Rebuilds both ravens from scratch. It uses the raven sprite when it is available and
    /// otherwise falls back to the generic raven art.
    /// </summary>
    private void PlaceRavens()
    {
        foreach (var g in m_ravens) if (g != null) Destroy(g);
        m_ravens.Clear();

        Sprite sp = HudArt.RavenArt;
        // side -1 places the left raven and +1 the right one. The side's sign sets the x position,
        // the tilt and which copy is mirrored.
        foreach (int side in new[] { -1, 1 })
        {
            RectTransform r;
            if (sp != null)
            {
                const float w = 215f;
                // Keeps the art's aspect ratio. For example, a 430×300 sprite gives h = 215 * 300
                // / 430 = 150.
                float h = w * sp.rect.height / sp.rect.width;     // measured off the art, never a crop
                // The raven is hung off its foot plate rather than the bottom edge.
                r = Rect(side < 0 ? "RavenL" : "RavenR", m_root, side * 573f, Y(180.5f + h * 0.13f), w, h);
                // The tilt is the opposite sign on each side: the left raven turns +12 degrees and
                // the right one -12.
                r.localRotation = Quaternion.Euler(0f, 0f, side * -12f);
                Img(r, sp, Color.white);
                // Only the left copy is mirrored, so the pair face opposite ways.
                if (side < 0) r.localScale = new Vector3(-1, 1, 1);
                // Drawn just behind its globe.
                var behind = side < 0 ? m_health : m_stamina;
                // Inserting at the globe's own index pushes the globe one place later, so the
                // globe draws over the raven.
                if (behind != null) r.SetSiblingIndex(behind.Root.GetSiblingIndex());
            }
            else
            {
                // Fallback only: hung where a globe would rest, so a missing PNG still looks sane.
                const float d = RootH;
                // A point on a circle of radius GlobeD * 0.57 = 85.5 at a fixed angle, used as an
                // offset from the globe centre.
                Vector2 perch = new Vector2(Mathf.Cos(2.1293018f), Mathf.Sin(2.1293018f)) * GlobeD * 0.57f;
                r = Rect(side < 0 ? "RavenL" : "RavenR", m_root, side * (GlobeX - perch.x + d * 0.03f), Y(GlobeY + perch.y + d * 0.30f), d, d);
                Img(r, HudArt.Raven, Color.white);
                // In this path the right copy is mirrored instead of the left.
                if (side > 0) r.localScale = new Vector3(-1, 1, 1);
            }
            m_ravens.Add(r.gameObject);
        }
    }

    /// <summary>A closed medicine-vial globe: a dark glass shell, the liquid clipped to a disc and
    /// rising/falling with the value, the shading and glass that make it read as glass, then the
    /// number. Vanilla's row bars get parked, so none of their update logic runs against ours.</summary>
    private Globe MakeGlobe(string n, RectTransform parent, float x, float y, float d, Color tint, Color backTint, float phase, bool small = false)
    {
        // Inner is the liquid disc size. For example, with d = 150 it is 138, which leaves the
        // dark back (142.5) showing as a rim.
        var g = new Globe { Phase = phase, Inner = d * 0.92f };
        g.Root = Rect(n, parent, x, y, d, d);

        Img(Rect(n + "Back", g.Root, 0, 0, d * 0.95f, d * 0.95f), HudArt.Disc, new Color(0.03f, 0.025f, 0.03f, 0.95f));

        var mask = Rect(n + "Mask", g.Root, 0, 0, g.Inner, g.Inner);
        Img(mask, HudArt.Disc, Color.white);
        // The Mask clips the liquid layers to the disc, and showMaskGraphic false keeps the white
        // disc itself from drawing.
        mask.gameObject.AddComponent<Mask>().showMaskGraphic = false;

        // Two differently-scrolled layers at a slight offset read as a slow pour.
        g.Back = Raw(Rect(n + "LiquidB", mask, 0, 0, g.Inner, g.Inner), HudArt.Liquid, backTint);
        // Added after the back layer, so the front tint covers it except where the offset and
        // scrolling expose it.
        g.Front = Raw(Rect(n + "LiquidA", mask, 0, 0, g.Inner, g.Inner), HudArt.Liquid, tint);
        Img(Rect(n + "Shade", mask, 0, 0, g.Inner, g.Inner), HudArt.Vignette, Color.white);

        Img(Rect(n + "Gloss", g.Root, 0, 0, g.Inner, g.Inner), HudArt.Gloss, Color.white);
        // The glow starts fully transparent. Refresh only raises its alpha on the health globe at
        // low health.
        g.Glow = Img(Rect(n + "Glow", g.Root, 0, 0, d * 1.30f, d * 1.30f), HudArt.Halo, new Color(1f, 0.15f, 0.1f, 0f));
        Img(Rect(n + "Ring", g.Root, 0, 0, d * 1.14f, d * 1.14f), HudArt.Ring, Color.white);

        // When the text is made, it sits 0.24·d below centre (36 units for d = 150).
        if (!small)
            g.Text = Txt(Rect(n + "Text", g.Root, 0, -d * 0.24f, d * 0.7f, 22), "", 16, new Color(1f, 0.96f, 0.9f), TextAnchor.MiddleCenter);
        return g;
    }

    private class Globe
    {
        public RectTransform Root;
        public RawImage Front, Back;
        public Image Glow;
        public Text Text;
        public float Inner, Phase;
        /// <summary>
        /// A negative value means nothing has been shown yet, so the first Set jumps straight to
        /// the value instead of easing.
        /// </summary>
        public float Shown = -1f;

        public void Set(float f, string text)
        {
            f = Mathf.Clamp01(f);
            // Frame-rate independent easing. At 60 fps the step is 1 - e^(-0.167) ≈ 0.15 of the
            // remaining gap per frame.
            Shown = Shown < 0 ? f : Mathf.Lerp(Shown, f, 1f - Mathf.Exp(-10f * Time.deltaTime));
            // At zero the liquid sinks almost its full height below the mask.
            float shift = -(1f - Shown) * Inner * 0.97f;
            Front.rectTransform.anchoredPosition = new Vector2(0, shift);
            // The back layer rides 0.012·Inner higher, so its edge peeks above the front surface.
            Back.rectTransform.anchoredPosition = new Vector2(0, shift + Inner * 0.012f);
            float t = Time.time + Phase;
            // The two layers scroll in opposite directions at different rates (+0.045 and -0.030
            // per second, with the back starting offset by 0.37).
            Front.uvRect = new Rect(t * 0.045f, 0, 1, 1);
            Back.uvRect = new Rect(-t * 0.030f + 0.37f, 0, 1, 1);
            if (Text != null) Text.text = text;
        }
    }

    private void Hide(Component c)
    {
        if (c == null) return;
        // Reuses an existing CanvasGroup on the component's object, or adds one when there is
        // none.
        var cg = c.GetComponent<CanvasGroup>() ?? c.gameObject.AddComponent<CanvasGroup>();
        if (!m_hidden.Contains(cg)) m_hidden.Add(cg);
    }

    private void LateUpdate()
    {
        // A missing setting counts as on.
        bool on = Plugin.RavenHud == null || Plugin.RavenHud.Value;
        var player = Player.m_localPlayer;

        // Turning the HUD off restores what it replaced.
        if (on != m_wasOn || on)
        {
            // Runs every frame while on, and once on the frame the setting turns off. Turning off
            // gives back full alpha and click blocking.
            foreach (var cg in m_hidden)
                if (cg != null) { cg.alpha = on ? 0f : 1f; cg.blocksRaycasts = !on; }
            m_wasOn = on;
        }
        // While off, this runs each frame but returns at once after the first restore, because
        // m_lifted is then false.
        if (!on) LiftKeyHints(false);

        // The widgets show only with the setting on and a local player who is alive.
        bool show = on && player != null && !player.IsDead();
        if (m_shown != show)
        {
            m_shown = show;
            // Toggles only direct children of the root. Nested parts follow their parents, and the
            // eitr and power roots get their own state again in Refresh.
            foreach (Transform c in m_root) c.gameObject.SetActive(show);
        }
        if (!show) return;

        // The scale comes from the setting, so a change applies immediately.
        const float designScale = 0.85f;
        // Falls back to 0.85 when the setting is absent, and assigns the scale only when it
        // differs.
        float hs = Plugin.HudScale != null ? Plugin.HudScale.Value : designScale;
        if (m_root.localScale.x != hs) m_root.localScale = new Vector3(hs, hs, 1f);
        // Re-run every frame because hint rows switch on and off as the game state changes.
        LiftKeyHints(true);

        // Refresh failures are logged only on frames divisible by 600 (about every 10 seconds at
        // 60 fps), so a persistent error does not flood the log.
        try { Refresh(player); }
        catch (Exception e) { if (Time.frameCount % 600 == 0) Plugin.Log.LogWarning("raven hud: " + e.Message); }
    }

    // The key hint rows sit at the bottom center exactly where this bar does. Rather than hide them, we
    // lift the active rows above the bar, so the bar stays untouched and turning the HUD off restores
    // where they always were.
    private static readonly Vector3[] s_corners = new Vector3[4];
    /// <summary>
    /// Original transforms of the hint rows, so they can be put back when the HUD turns off.
    /// </summary>
    private readonly List<HintHome> m_hintHomes = new List<HintHome>();
    private bool m_lifted;

    private void LiftKeyHints(bool up)
    {
        var hints = KeyHints.instance;
        if (hints == null) return;

        // Captured on the first call only, before any lifting, so the stored values are the
        // untouched ones. A row that is null at that moment is never tracked.
        if (m_hintHomes.Count == 0)
        {
            var rows = new[] { hints.m_combatHints, hints.m_buildHints, hints.m_inventoryHints,
                               hints.m_inventoryWithContainerHints, hints.m_fishingHints, hints.m_barberHints, hints.m_radialHints };
            foreach (var go in rows)
                if (go != null && go.transform is RectTransform rt)
                    m_hintHomes.Add(new HintHome { Rt = rt, Pos = rt.localPosition, Scale = rt.localScale });
        }

        if (!up)
        {
            // Restores only after a lift, so frames with the HUD off leave the rows alone.
            if (!m_lifted) return;
            foreach (var h in m_hintHomes)
                if (h.Rt != null) { h.Rt.localPosition = h.Pos; h.Rt.localScale = h.Scale; }
            m_lifted = false;
            return;
        }

        // Each row's visible bottom goes just above the bar, centered on it.
        var top = m_root.TransformPoint(new Vector3(0f, 126f, 0f));
        // The target point is 126 units above the root bottom, 4 above the AboveHotbar point,
        // taken in world space.
        foreach (var h in m_hintHomes)
        {
            var rt = h.Rt;
            if (rt == null || !rt.gameObject.activeInHierarchy) continue;

            // Down-scale any row that would run past the bar's width, then lift it into place.
            float maxW = 880f * m_root.lossyScale.x;
            float left = 0f, right = 0f, bottom = 0f;
            // Each frame starts again from 0.85 of the home scale, so scaling never builds up
            // across frames.
            float s = 0.85f;
            // Measures at most twice. If the first measure is too wide, the scale shrinks in
            // proportion and the second pass measures only. For example, 1000 wide against a 748
            // limit gives s = 0.85 * 0.748 ≈ 0.636.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                rt.localScale = h.Scale * s;
                left = float.MaxValue;
                right = float.MinValue;
                bottom = float.MaxValue;
                foreach (var g in rt.GetComponentsInChildren<Graphic>(false))
                {
                    // Disabled or nearly transparent graphics are left out, so invisible padding
                    // does not widen the bounds.
                    if (!g.enabled || g.color.a <= 0.01f) continue;
                    g.rectTransform.GetWorldCorners(s_corners);
                    for (int i = 0; i < 4; i++)
                    {
                        left = Mathf.Min(left, s_corners[i].x);
                        right = Mathf.Max(right, s_corners[i].x);
                        bottom = Mathf.Min(bottom, s_corners[i].y);
                    }
                }
                // left > right means no visible graphic was found.
                if (left > right || right - left <= maxW) break;
                s *= maxW / (right - left);
            }
            // A row with nothing visible is not moved.
            if (left > right) continue;
            // Moves the row by the gap between its measured bounds and the target, so once
            // aligned, later frames add zero.
            rt.position += new Vector3(top.x - (left + right) * 0.5f, top.y - bottom, 0f);
        }
        m_lifted = true;
    }

    private class HintHome { public RectTransform Rt; public Vector3 Pos, Scale; }

    /// <summary>
    /// Assumes Build succeeded. It updates the widgets in screen groups and returns early when
    /// there is no valid companion.
    /// </summary>
    private void Refresh(Player p)
    {
        // ---- Globes ----
        float hp = p.GetHealth(), maxHp = Mathf.Max(1f, p.GetMaxHealth());
        // The maximum is floored at 1, so the fraction never divides by zero.
        m_health.Set(hp / maxHp, Mathf.CeilToInt(hp).ToString());
        float crit = hp / maxHp;
        // Below 30% health the glow alpha pulses between 0.05 and 0.65. Otherwise it stays at 0.
        m_health.Glow.color = new Color(1f, 0.15f, 0.1f, crit < 0.30f ? 0.35f + 0.3f * Mathf.Sin(Time.time * 6f) : 0f);

        float st = p.GetStamina(), maxSt = Mathf.Max(1f, p.GetMaxStamina());
        m_stamina.Set(st / maxSt, Mathf.CeilToInt(st).ToString());

        float maxEitr = p.GetMaxEitr();
        // The eitr orb is shown only when maximum eitr is over 0.5. Below that, the division is
        // never reached.
        bool eitr = maxEitr > 0.5f;
        if (m_eitrRoot.gameObject.activeSelf != eitr) m_eitrRoot.gameObject.SetActive(eitr);
        if (eitr) m_eitr.Set(p.GetEitr() / maxEitr, null);

        p.GetGuardianPowerHUD(out var gp, out float gpCooldown);
        bool show = gp != null;
        if (m_gpRoot.gameObject.activeSelf != show) m_gpRoot.gameObject.SetActive(show);
        if (show)
        {
            m_gpIcon.sprite = gp.m_icon;
            // The fraction of cooldown remaining. For example, 300 left of 600 shades half the
            // dish; no cooldown, or a zero total, clears the shade.
            m_gpShade.fillAmount = gpCooldown > 0f && gp.m_cooldown > 0f ? Mathf.Clamp01(gpCooldown / gp.m_cooldown) : 0f;
            m_gpText.text = gpCooldown > 0f ? StatusEffect.GetTimeString(gpCooldown) : Localization.instance.Localize("$hud_ready");
        }

        // ---- Food ----
        var foods = p.GetFoods();
        for (int i = 0; i < 3; i++)
        {
            // Only the first three foods are shown. Missing ones hide their icon, grey their ring
            // and clear their time.
            bool has = i < foods.Count;
            m_foodIcons[i].enabled = has;
            m_foodRings[i].color = has ? Color.white : new Color(.55f, .55f, .55f, .8f);
            if (!has) { m_foodTimes[i].text = ""; continue; }

            var f = foods[i];
            m_foodIcons[i].sprite = f.m_item.GetIcon();
            // When the food can be eaten again, its icon alpha pulses between 0.3 and 0.9.
            m_foodIcons[i].color = f.CanEatAgain()
                ? new Color(1, 1, 1, 0.6f + Mathf.Sin(Time.time * 5f) * 0.3f)
                : Color.white;

            // The code treats this result as seconds. For example, 125 shows "3m" (rounded up),
            // and 45.7 shows "45s" with a flashing colour.
            float left = f.m_time / Game.m_foodRate;
            m_foodTimes[i].text = left >= 60f ? Mathf.CeilToInt(left / 60f) + "m" : Mathf.FloorToInt(left) + "s";
            m_foodTimes[i].color = left >= 60f ? Color.white : new Color(1f, .6f, .5f, .5f + Mathf.Sin(Time.time * 10f) * .5f);
        }

        // ---- Hotbar ----
        var inv = p.GetInventory();
        for (int i = 0; i < m_slots.Length; i++)
        {
            var slot = m_slots[i];
            // A null inventory yields no item, so every slot renders empty.
            var item = inv?.GetItemAt(i, 0);
            bool has = item != null;
            slot.Icon.enabled = has;
            slot.Frame.color = has && item.m_equipped ? new Color(1f, 0.82f, 0.45f) : Color.white;

            // The durability strip appears only for items that use durability and are below their
            // maximum.
            bool lasts = has && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
            slot.Dur.enabled = slot.DurBack.enabled = lasts;
            // The count is shown only for stackable items, and is cleared for empty slots before
            // the early continue.
            slot.Amount.text = has && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
            if (!has) continue;

            slot.Icon.sprite = item.GetIcon();
            slot.Icon.color = item.m_equipped ? Color.white : new Color(0.92f, 0.92f, 0.92f);
            if (lasts)
            {
                float f = item.GetDurabilityPercentage();
                slot.Dur.fillAmount = f;
                // An empty item turns solid red. Otherwise the colour runs from orange-red at 0 to
                // green at 1.
                slot.Dur.color = f <= 0f ? Color.red : Color.Lerp(new Color(0.9f, 0.25f, 0.1f), new Color(0.35f, 0.85f, 0.25f), f);
            }
        }

        // ---- Companion ----
        var c = Companions.FirstActive(p);
        // Needs a companion with a valid network view before any of its values are read.
        bool alive = c != null && c.m_nview != null && c.m_nview.IsValid();
        // Resets every companion widget to the empty look and ends Refresh. Anything added after
        // this block is skipped when no companion is out.
        if (!alive)
        {
            m_compFill.fillAmount = 0f;
            m_compXp.fillAmount = 0f;
            m_compText.text = "<color=#777777>No companion out</color>";
            m_compIcon.enabled = false;
            m_compBadge.gameObject.SetActive(false);
            m_compRing.color = new Color(.55f, .55f, .55f, .8f);
            return;
        }

        int lvl = Progression.Level(c);
        float need = Progression.XpToNext(lvl);
        m_compFill.fillAmount = c.GetHealthPercentage();
        // When the level requirement is zero or less, the XP strip shows full instead of dividing
        // by it.
        m_compXp.fillAmount = need > 0f ? Mathf.Clamp01(Progression.Xp(c) / need) : 1f;
        m_compText.text = c.GetHoverName() + "   " + Mathf.CeilToInt(c.GetHealth()) + " / " + Mathf.CeilToInt(c.GetMaxHealth());

        // With no icon for the current aspect, the medallion shows only its dish and ring.
        var icon = AspectIcons.Get(Aspects.Get(c));
        m_compIcon.enabled = icon != null;
        m_compIcon.sprite = icon;
        m_compRing.color = Color.white;
        m_compBadge.gameObject.SetActive(true);
        m_compLevel.text = lvl.ToString();
    }

    // ---- UI plumbing ----

    private static RectTransform Rect(string n, Transform parent, float x, float y, float w, float h)
    {
        // Anchors and pivot are all set to the centre, so x and y are offsets from the parent's
        // centre, and w and h are the absolute size.
        var go = new GameObject(n, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    private static Image Img(RectTransform rt, Sprite s, Color c)
    {
        var img = rt.gameObject.AddComponent<Image>();
        img.sprite = s;
        img.color = c;
        // Raycast targets are off on every HUD graphic, so the overlay never swallows clicks meant
        // for the world or menus.
        img.raycastTarget = false;
        return img;
    }

    private static RawImage Raw(RectTransform rt, Texture t, Color c)
    {
        var img = rt.gameObject.AddComponent<RawImage>();
        img.texture = t;
        img.color = c;
        // The RawImage is used for the liquid layers so that Globe.Set can scroll their uvRect.
        img.raycastTarget = false;
        return img;
    }

    private static Text Txt(RectTransform rt, string text, int size, Color c, TextAnchor align)
    {
        var t = rt.gameObject.AddComponent<Text>();
        // Uses the serif font supplied by Jotunn's GUIManager for every label.
        t.font = Jotunn.Managers.GUIManager.Instance.AveriaSerifBold;
        t.fontSize = size;
        t.color = c;
        t.alignment = align;
        t.text = text;
        t.raycastTarget = false;
        t.supportRichText = true;
        // Overflow in both directions means long labels spill past their rect instead of wrapping
        // or being cut off.
        t.horizontalOverflow = HorizontalWrapMode.Overflow;
        t.verticalOverflow = VerticalWrapMode.Overflow;
        // Every label gets a 1-pixel dark outline offset down and to the right. Callers may
        // recolour it afterwards, as the slot keys do.
        var o = rt.gameObject.AddComponent<Outline>();
        o.effectColor = new Color(0f, 0f, 0f, 0.9f);
        o.effectDistance = new Vector2(1, -1);
        return t;
    }
}
