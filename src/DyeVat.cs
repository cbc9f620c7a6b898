/*
 * Registers a buildable dye vat piece cloned from an existing model and gives it a panel for
 * recolouring the local player's worn armour. DyeVatSetup.Register builds the piece and attaches
 * DyeVat, whose Interact opens the static DyePanel. The panel keeps its state in static fields: it
 * is built once, reused on later openings, and rebuilt from scratch whenever s_dirty is set, which
 * every button click does after running its action. A Player.Update postfix drives Keys and then
 * Update each frame, closing the panel on a key press, on death or on walking away, and a
 * Menu.Update prefix holds back the pause menu while the panel is open.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Selnovia
{
    // ---- the dye vat, where you go to dye ----
    public static class DyeVatSetup
    {
        /// <summary>
        /// Name under which the piece is registered with Jotunn; the clone gets this name, not the
        /// name of the model it copies.
        /// </summary>
        public const string Prefab = "CB_DyeVat";

        public static void Register()
        {
            // clone a forge extension's (or the cauldron's) model and strip every
            // crafting role, so it is a plain piece
            string look = null;
            // Looks through forge_ext1 to forge_ext8 and takes the first whose piece name contains
            // "cooler"; the loop condition stops as soon as look is set.
            for (int i = 1; i <= 8 && look == null; i++)
            {
                GameObject g = PrefabManager.Instance.GetPrefab("forge_ext" + i);
                Piece p = g != null ? g.GetComponent<Piece>() : null;
                if (p != null && p.m_name.ToLowerInvariant().Contains("cooler")) look = g.name;
            }
            // If no extension matches by name, forge_ext5 is used if it exists, then the cauldron;
            // with none of them the piece is not registered at all.
            if (look == null && PrefabManager.Instance.GetPrefab("forge_ext5") != null) look = "forge_ext5";
            if (look == null && PrefabManager.Instance.GetPrefab("piece_cauldron") != null) look = "piece_cauldron";
            if (look == null) { Plugin.Log.LogWarning("Dye Vat: no model to build it from"); return; }

            PieceConfig pc = new PieceConfig();
            pc.Name = "Dye Vat";
            pc.Description = "Dye your worn armour: a main colour, a trim colour, and your guild's emblem on capes and shields.";
            pc.PieceTable = "Hammer";
            pc.Category = "Crafting";
            pc.CraftingStation = "piece_workbench";
            pc.Requirements = new[]
            {
                new RequirementConfig("Wood", 10, 0, true),
                new RequirementConfig("Stone", 6, 0, true),
                new RequirementConfig("Resin", 4, 0, true)
            };
            CustomPiece cp = new CustomPiece(Prefab, look, pc);
            GameObject prefab = cp.PiecePrefab;
            // Both component types are removed so the clone neither snaps to a forge as an
            // extension nor acts as a station; DestroyImmediate takes them off at once, before the
            // prefab is handed to PieceManager.
            foreach (StationExtension e in prefab.GetComponentsInChildren<StationExtension>(true))
                UnityEngine.Object.DestroyImmediate(e);
            foreach (CraftingStation s in prefab.GetComponentsInChildren<CraftingStation>(true))
                UnityEngine.Object.DestroyImmediate(s);
            // DyeVat supplies the hover text and the use action on every placed copy.
            prefab.AddComponent<DyeVat>();
            PieceManager.Instance.AddPiece(cp);
            Plugin.Log.LogInfo("Dye Vat registered (the look of " + look + ")");
        }
    }

    // ---- the vat piece: hover text and use ----
    public class DyeVat : MonoBehaviour, Interactable, Hoverable
    {
        public string GetHoverName() { return "Dye Vat"; }
        public float GetHoverOffset() { return 0f; }
        public string GetHoverText()
        {
            return Localization.instance.Localize("Dye Vat\n[<color=yellow><b>$KEY_Use</b></color>] Dye your armour");
        }

        /// <summary>
        /// Held-key repeats are refused so keeping the use key down does not reopen the panel, and
        /// only the local player may open it, since the panel is this client's own UI.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            Player p = user as Player;
            // The cast to object makes this a plain reference check, so a user that is not a
            // Player yields false.
            if ((object)p == null || p != Player.m_localPlayer) return false;
            DyePanel.Open(this);
            return true;
        }

        /// <summary>
        /// Using an item on the vat does nothing.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }

    // ---- the dye panel ----
    public static class DyePanel
    {
        /// <summary>
        /// Created once on the first Open and reused; s_body fills the panel and holds all rebuilt
        /// content, so Refresh can clear it without touching the wooden frame.
        /// </summary>
        static GameObject s_panel;
        static GameObject s_body;
        /// <summary>
        /// s_blocked records whether this panel has turned input blocking on, so BlockInput(true)
        /// and BlockInput(false) are always called in pairs.
        /// </summary>
        static bool s_open, s_blocked;
        /// <summary>
        /// Set to ask for a rebuild; Update consumes it on the next frame.
        /// </summary>
        static bool s_dirty;
        /// <summary>
        /// The vat the panel was opened at, used by Update for the distance check.
        /// </summary>
        static DyeVat s_at;

        public static bool IsOpen
        {
            get { return s_open; }
        }

        const float Wd = 760f, Ht = 520f;

        /// <summary>
        /// A second Open while already open is ignored, and nothing opens until Jotunn's front
        /// canvas exists.
        /// </summary>
        public static void Open(DyeVat at)
        {
            if (s_open) return;
            if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return;
            if (s_panel == null)
            {
                s_panel = GUIManager.Instance.CreateWoodpanel(
                    GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 0.5f),
                    new Vector2(0.5f, 0.5f), Vector2.zero, Wd, Ht, false);
                s_panel.name = "cb_dye";
                s_body = new GameObject("body", typeof(RectTransform));
                s_body.transform.SetParent(s_panel.transform, false);
                RectTransform r = (RectTransform)s_body.transform;
                r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
                r.offsetMin = r.offsetMax = Vector2.zero;
            }
            s_at = at;
            s_open = true;
            // Recorded so Keys can ignore, for 0.3 s, the same key press that opened the panel,
            // since E also closes it.
            s_openedAt = Time.time;
            s_dirty = true;
            s_panel.SetActive(true);
            // Moves the panel last among its siblings so it draws above other custom GUI.
            s_panel.transform.SetAsLastSibling();
            if (!s_blocked) { s_blocked = true; GUIManager.BlockInput(true); }
        }

        public static void Close()
        {
            s_open = false;
            if (s_panel != null) s_panel.SetActive(false);
            if (s_blocked) { s_blocked = false; GUIManager.BlockInput(false); }
        }

        /// <summary>
        /// Runs every frame from the Player.Update postfix; while closed it only releases a
        /// still-held input block.
        /// </summary>
        public static void Update()
        {
            if (!s_open)
            {
                if (s_blocked) Close();
                return;
            }
            Player p = Player.m_localPlayer;
            // Closes if the player is gone or dead, the vat is destroyed, or the player is more
            // than 6 m from it.
            if (p == null || p.IsDead() || s_at == null ||
                Vector3.Distance(p.transform.position, s_at.transform.position) > 6f)
            {
                Close();
                return;
            }
            if (s_dirty)
            {
                // Cleared before Refresh runs, so a Refresh that throws is not retried every
                // frame; the panel is closed instead.
                s_dirty = false;
                try { Refresh(); }
                catch (Exception ex) { Plugin.Log.LogWarning("dye panel: " + ex); Close(); }
            }
        }

        // called from the Player.Update postfix
        internal static void Keys()
        {
            if (!s_open) return;
            // Grace window: a panel opened at time 10.0 ignores these keys until after 10.3.
            if (Time.time <= s_openedAt + 0.3f) return;
            if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetKeyDown(KeyCode.Tab) || ZInput.GetKeyDown(KeyCode.E))
                Close();
        }
        static float s_openedAt;

        /// <summary>
        /// Turns a colour index into "#RRGGBB" for rich-text colour tags.
        /// </summary>
        static string Hex(int c) { return "#" + ColorUtility.ToHtmlStringRGB(GuildHulls.ColourOf(c)); }

        static string Swatch(int c)
        {
            // Index 0 shows as "Natural" with no swatch; any other index shows a coloured square
            // and its name.
            return c == 0 ? "Natural" : "<color=" + Hex(c) + ">■</color> " + GuildHulls.ColourNames[c];
        }

        static void Refresh()
        {
            // Old children are only scheduled for destruction here; the new widgets are separate
            // objects added next to them.
            foreach (Transform t in s_body.transform) UnityEngine.Object.Destroy(t.gameObject);
            Player p = Player.m_localPlayer;

            // header
            Label("<size=24><color=#ffcc66>Dye Vat</color></size>", 24, 16, 300, 32, 16);
            Button("✕ Close", Wd - 130, 16, 106, 30, Close);
            Label("<color=#bbbbbb>Dyeing is free. Main colours the cloth, leather and fur; trim colours the metal. " +
                  "Changes show at once.</color>", 24, 54, Wd - 48, 22, 13);

            float y = 92;
            Label("<color=#999999>Piece</color>", 24, y, 200, 22, 13);
            Label("<color=#999999>Main</color>", 250, y, 200, 22, 13);
            Label("<color=#999999>Trim</color>", 470, y, 200, 22, 13);
            y += 26;

            // One row per slot, five slots, each row 46 px tall whether or not something is worn
            // there.
            for (int slot = 0; slot < 5; slot++)
            {
                ItemDrop.ItemData piece = Dye.Worn(p, slot);
                Label("<color=#ffcc66>" + Dye.SlotNames[slot] + "</color>", 24, y + 4, 80, 22, 14);
                if (piece == null)
                {
                    Label("<color=#777777>nothing worn</color>", 108, y + 4, 200, 22, 13);
                    y += 46;
                    continue;
                }
                Label(Localization.instance.Localize(piece.m_shared.m_name), 108, y + 4, 140, 40, 13);

                var look = Dye.Of(piece);
                int main = look.Item1, trim = look.Item2;
                bool emblem = look.Item3;
                // The button lambdas below capture this row's item.
                ItemDrop.ItemData it = piece;

                // Each arrow re-reads the current dye at click time rather than using main and
                // trim from when the row was built, and steps with wrap-around: with 10 colours, ‹
                // from 0 gives (0 + 9) % 10 = 9 and › from 9 gives 0. Adding Colours - 1 instead
                // of subtracting 1 keeps the result from going negative.
                Button("‹", 250, y, 28, 30, () => { var d = Dye.Of(it); Dye.Set(it, (d.Item1 + Dye.Colours - 1) % Dye.Colours, d.Item2, d.Item3); });
                Label(Swatch(main), 284, y + 6, 150, 22, 14);
                Button("›", 434, y, 28, 30, () => { var d = Dye.Of(it); Dye.Set(it, (d.Item1 + 1) % Dye.Colours, d.Item2, d.Item3); });

                Button("‹", 470, y, 28, 30, () => { var d = Dye.Of(it); Dye.Set(it, d.Item1, (d.Item2 + Dye.Colours - 1) % Dye.Colours, d.Item3); });
                Label(Swatch(trim), 504, y + 6, 150, 22, 14);
                Button("›", 654, y, 28, 30, () => { var d = Dye.Of(it); Dye.Set(it, d.Item1, (d.Item2 + 1) % Dye.Colours, d.Item3); });

                // The emblem toggle appears only on slots 3 and 4 and flips the flag while keeping
                // both colours.
                if (slot >= 3)
                    Button(emblem ? "<color=#ffcc66>Emblem ✓</color>" : "Emblem", 688, y, 60, 30,
                        () => { var d = Dye.Of(it); Dye.Set(it, d.Item1, d.Item2, !d.Item3); });
                y += 46;
            }

            y += 10;
            // bulk actions
            Button("Chest colours to all", 24, y, 200, 32, () =>
            {
                // Copies the main and trim of slot 1 to every worn piece while keeping each
                // piece's own emblem flag.
                var chest = Dye.Of(Dye.Worn(p, 1));
                for (int s = 0; s < 5; s++)
                {
                    ItemDrop.ItemData it = Dye.Worn(p, s);
                    if (it != null) Dye.Set(it, chest.Item1, chest.Item2, Dye.Of(it).Item3);
                }
            });
            Button("Strip all dye", 232, y, 160, 32, () =>
            {
                // Resets all five slots to colour 0 with no emblem.
                for (int s = 0; s < 5; s++) Dye.Set(Dye.Worn(p, s), 0, 0, false);
            });

            // Guild buttons appear only for guild members: wearing the uniform needs one to be
            // stored, and only the guild leader may save the current look as the uniform.
            Guilds.Guild g = Guilds.Of(p.GetPlayerID());
            if (g != null)
            {
                if (!string.IsNullOrEmpty(g.Uniform))
                    Button("Wear [" + g.Tag + "] uniform", 400, y, 170, 32, () => ApplyUniform(p, g.Uniform));
                if (g.Leader != null && g.Leader.Id == p.GetPlayerID())
                    Button("Set as guild uniform", 578, y, 170, 32, () =>
                    {
                        Guilds.Act("uniform", Dye.WornString(p), "");
                        p.Message(MessageHud.MessageType.Center, "Your look is now the guild uniform.");
                    });
            }
        }

        // put a saved look on what the player is wearing, piece by piece
        static void ApplyUniform(Player p, string uniform)
        {
            // A uniform is one "main,trim,emblem" entry per slot separated by ';'. For "3,5,1"
            // slot 0 gets main 3, trim 5 and the emblem. Missing or unparsable fields stay 0,
            // because TryParse writes 0 on failure, colours are clamped to 0..Colours-1, and the
            // emblem is on only when its field is exactly 1. Empty slots are skipped and entries
            // past the fifth are ignored.
            string[] slots = uniform.Split(';');
            for (int i = 0; i < 5 && i < slots.Length; i++)
            {
                ItemDrop.ItemData it = Dye.Worn(p, i);
                if (it == null) continue;
                string[] d = slots[i].Split(',');
                int m = 0, t = 0, e = 0;
                if (d.Length > 0) int.TryParse(d[0], out m);
                if (d.Length > 1) int.TryParse(d[1], out t);
                if (d.Length > 2) int.TryParse(d[2], out e);
                Dye.Set(it, Mathf.Clamp(m, 0, Dye.Colours - 1), Mathf.Clamp(t, 0, Dye.Colours - 1), e == 1);
            }
            p.Message(MessageHud.MessageType.Center, "You wear the guild uniform.");
        }

        // ---- little builders ----
        static void Label(string text, float x, float y, float w, float h, int size = 16)
        {
            // Widgets are anchored and pivoted at the top-left, so x and y are offsets from the
            // panel's top-left corner, and y is negated because UI space grows upward.
            GameObject go = GUIManager.Instance.CreateText(text, s_body.transform,
                new Vector2(0, 1), new Vector2(0, 1), Vector2.zero,
                GUIManager.Instance.AveriaSerifBold, size, new Color(0.93f, 0.89f, 0.80f), true, Color.black, w, h, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            Text t = go.GetComponent<Text>();
            if (t != null)
            {
                t.alignment = TextAnchor.UpperLeft;
                t.supportRichText = true;
                t.horizontalOverflow = HorizontalWrapMode.Wrap;
                t.verticalOverflow = VerticalWrapMode.Overflow;
                // Labels take no raycasts, so text lying over a button does not swallow its
                // clicks.
                t.raycastTarget = false;
            }
        }

        static void Button(string text, float x, float y, float w, float h, UnityAction click)
        {
            GameObject go = GUIManager.Instance.CreateButton(text, s_body.transform,
                new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, w, h);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            Text label = go.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.supportRichText = true;
                label.fontSize = 14;
                label.resizeTextForBestFit = false;
                label.alignment = TextAnchor.MiddleCenter;
            }
            // Each click runs its action and then marks the panel dirty, so the next Update
            // rebuilds it with the new look. After Close the flag stays set, but Update returns
            // early while the panel is shut.
            go.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(delegate { click(); s_dirty = true; });
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    public static class DyePanelKeys
    {
        [HarmonyPostfix]
        static void Postfix(Player __instance)
        {
            // The postfix runs for every Player in the scene, but only the local one drives the
            // panel; Keys runs before Update so a closing key takes effect in the same frame.
            if (__instance != Player.m_localPlayer) return;
            DyePanel.Keys();
            DyePanel.Update();
        }
    }

    // while the panel is open the pause menu does not update, so Escape only shuts the panel
    [HarmonyPatch(typeof(Menu), "Update")]
    public static class DyePanelEscape
    {
        /// <summary>
        /// Returning false skips Menu.Update while the panel is open.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix() { return !DyePanel.IsOpen; }
    }
}
