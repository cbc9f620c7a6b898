/*
 * Drives the companion command wheel. Tick opens the wheel on the command key and closes it on
 * release. While it is open, the SetMouseLook prefix routes mouse movement into FeedMouse, and
 * OnGUI draws the options around the screen centre. On close, the chosen slice is applied by
 * writing the mode, passive flag or work position into the companion's ZDO and adjusting its
 * MonsterAI. BaseWork and the AI patches read these same ZDO values.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Selnovia;

// -------------------------------------------------------------------
//  Command wheel — hold the command key while looking at a companion
//  and move your MOUSE to pick an order. Letting go of the key sends it.
//  While the wheel is open the mouse feeds the wheel instead of the camera.
// -------------------------------------------------------------------
public static class CompanionCommands
{
    // -----------------------------------------------------------------
    //  The options a companion can be given, and how each one is shown.
    // -----------------------------------------------------------------
    public static readonly int ZMode = StringExtensionMethods.GetStableHashCode("cb_mode");
    public static readonly int ZPassive = StringExtensionMethods.GetStableHashCode("cb_passive");
    public static readonly int ZWorkPos = StringExtensionMethods.GetStableHashCode("cb_workPos");
    /// <summary>
    /// Mode values stored under ZMode. Follow and Stay equal their wheel indices, but Work is
    /// stored as 2 while its wheel slot is 4.
    /// </summary>
    public const int Follow = 0;
    public const int Stay = 1;
    public const int Work = 2;
    /// <summary>
    /// Wheel order, clockwise from the top. The indices are the choices Apply switches on, and slot
    /// 3 is relabelled per companion.
    /// </summary>
    private static readonly string[] Options = { "Follow me", "Stay here", "Attack my target", "Passive / Aggressive", "Work here" };

    /// <summary>Which command the companion is following: FOLLOW, STAY or WORK.</summary>
    public static int ModeOf(Character c) =>
        c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO().GetInt(ZMode, Follow) : Follow;

    public static bool IsWorker(Character c) => ModeOf(c) == Work;
    public static bool IsWorkerZdo(ZDO z) => z != null && z.GetInt(ZMode, Follow) == Work;
    public static bool IsPassive(Character c) =>
        c != null && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().GetBool(ZPassive, false);

    public static bool WheelOpen => s_open;
    private static bool s_open;
    private static Vector2 s_aim;      // mouse delta since the wheel opened
    private static int s_choice = -1;
    private static Character s_subject;

    // -----------------------------------------------------------------
    //  Opening and closing.
    // -----------------------------------------------------------------
    public static void Tick()
    {
        Player p = Player.m_localPlayer;
        if (p == null) { s_open = false; return; }

        bool blocked = InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible()
                    || TextInput.IsVisible() || Minimap.IsOpen();

        // Opens only on the frame the key goes down and while no menu is up. The subject is the
        // aimed creature if it is the player's, otherwise the first active companion.
        if (!s_open && Plugin.CommandKey.Value.IsDown() && !blocked)
        {
            // The creature under the crosshair, but only if it's yours.
            Character aimed = p.GetHoverCreature();
            s_subject = Progression.IsMine(aimed) ? aimed : Companions.FirstActive(p);
            if (s_subject == null)
            {
                p.Message(MessageHud.MessageType.Center, "No companion to command (look at a worker to call it back).");
                return;
            }
            s_open = true;
            s_aim = Vector2.zero;
            s_choice = -1;
        }

        if (!s_open) return;

        // Let go of the key (or something opened a menu) to send the order.
        if (!Plugin.CommandKey.Value.IsPressed() || blocked)
        {
            // Closing while a menu is up drops the order. Releasing with no choice, with the mouse
            // still in the dead zone, also sends nothing.
            s_open = false;
            if (!blocked && s_choice >= 0 && s_subject != null)
                Apply(p, s_subject, s_choice);
        }
    }

    public static void FeedMouse(Vector2 delta)
    {
        s_aim += delta;
        // A still mouse reads as a few counts of sensor noise.
        if (s_aim.magnitude > 300f) s_aim = s_aim.normalized * 300f;
        if (s_aim.magnitude < 30f) { s_choice = -1; return; }

        // Angle measured clockwise from straight up, 0 to 360 degrees. With five options each
        // slice is 72 degrees, centred on its option. Aim (100, 0) gives 90, and 90/72 = 1.25
        // rounds to Stay. Aim (-100, 0) gives 270, which is 3.75 and rounds to Work here. Angles
        // near 360 round to 5 and wrap to 0.
        float angle = Mathf.Atan2(s_aim.x, s_aim.y) * Mathf.Rad2Deg;
        if (angle < 0f) angle += 360f;
        float slice = 360f / Options.Length;
        s_choice = Mathf.RoundToInt(angle / slice) % Options.Length;
    }

    // -----------------------------------------------------------------
    //  Drawing, centred on the screen.
    // -----------------------------------------------------------------
    private static GUIStyle s_style, s_hot;
    public static void OnGUI()
    {
        if (!s_open) return;
        // Styles are built on the first draw, since GUI.skin can only be read inside OnGUI.
        if (s_style == null)
        {
            s_style = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, fontSize = 16, fontStyle = FontStyle.Bold };
            s_hot = new GUIStyle(s_style);
            s_hot.normal.textColor = new Color(1f, 0.85f, 0.3f);
        }
        Vector2 c = new Vector2(Screen.width / 2f, Screen.height / 2f);

        string name = s_subject != null ? Progression.DisplayName(s_subject) : "";
        GUI.Label(new Rect(c.x - 160, c.y - 16, 320, 32), name, s_style);

        for (int i = 0; i < Options.Length; i++)
        {
            // Same screen angle the choice is read with.
            float a = i * (360f / Options.Length) * Mathf.Deg2Rad;
            // Screen y grows downward, so -cos puts option 0 above the centre and the rest follow
            // clockwise, matching FeedMouse.
            Vector2 p = c + new Vector2(Mathf.Sin(a), -Mathf.Cos(a)) * 150f;
            string label = Options[i];
            if (i == 3 && s_subject != null) label = IsPassive(s_subject) ? "Make Aggressive" : "Make Passive";
            GUI.Label(new Rect(p.x - 95, p.y - 18, 190, 36), label, i == s_choice ? s_hot : s_style);
        }
    }

    // -----------------------------------------------------------------
    private static void Apply(Player p, Character c, int choice)
    {
        if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return;
        // Town workers refuse every wheel order.
        if (TownShrine.IsTownWorker(c))
        {
            p.Message(MessageHud.MessageType.Center,
                Progression.DisplayName(c) + " lives at the Town Shrine. Take its core out of the shrine to bring it back.");
            return;
        }
        // Ownership is claimed before the ZDO writes below.
        c.m_nview.ClaimOwnership();
        ZDO z = c.m_nview.GetZDO();
        MonsterAI ai = c.GetBaseAI() as MonsterAI;
        string name = Progression.DisplayName(c);

        switch (choice)
        {
            case Follow:
                z.Set(ZMode, Follow);
                ai?.SetFollowTarget(p.gameObject);
                p.Message(MessageHud.MessageType.Center, name + " follows you.");
                break;

            case Stay:
                // "Here" is where the order was given.
                z.Set(ZMode, Stay);
                ai?.SetFollowTarget(null);
                ai?.SetPatrolPoint();
                p.Message(MessageHud.MessageType.Center, name + " stays here.");
                break;

            case 2:
                // Needs an enemy of the companion under aim within 60 m. Otherwise the order is
                // dropped with a hint.
                Character target = CatchIndicator.AimTarget(p, 60f);
                if (target == null || !BaseAI.IsEnemy(c, target))
                {
                    p.Message(MessageHud.MessageType.Center, "Look at an enemy to attack.");
                    return;
                }
                // Attacking clears passive, so the PassiveCompanion prefix does not drop the new
                // target.
                z.Set(ZPassive, false);
                if (ai != null) { ai.m_targetCreature = target; ai.SetAlerted(true); }
                p.Message(MessageHud.MessageType.Center, name + " attacks " + Capture.Localize(target.m_name) + "!");
                break;

            case 3:
                bool passive = !z.GetBool(ZPassive, false);
                z.Set(ZPassive, passive);
                p.Message(MessageHud.MessageType.Center,
                    passive ? name + " won't start fights." : name + " fights again.");
                break;

            case 4:
                z.Set(ZMode, Work);
                // The post is the companion's current position, which BaseWork.Tick reads as its
                // work centre.
                z.Set(ZWorkPos, c.transform.position);
                ai?.SetFollowTarget(null);
                ai?.SetPatrolPoint();
                p.Message(MessageHud.MessageType.Center,
                    name + " works here: " + BaseWork.JobName(c) + ".\n" +
                    "It no longer counts as your companion out.");
                break;
        }
    }
}

// While the wheel is open the mouse picks an option instead of turning the camera.
[HarmonyPatch(typeof(Player), "SetMouseLook")]
public static class WheelMouse
{
    [HarmonyPrefix]
    private static bool Prefix(Player __instance, Vector2 mouseLook)
    {
        // Returning false leaves the camera unturned while the wheel takes the delta. Other
        // players' instances are left alone.
        if (!CompanionCommands.WheelOpen || __instance != Player.m_localPlayer) return true;
        CompanionCommands.FeedMouse(mouseLook);
        return false;
    }
}
