// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Clear = 12,
        Return = 13,
        Escape = 27,
        Space = 32,
        Home = 278,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F5 = 286,
        Alpha1 = 49,
        Alpha8 = 56,
        Slash = 47,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        LeftShift = 304,
        LeftControl = 306,
        Menu = 319,
        Mouse0 = 323,
    }

    /// <summary>
    /// Unity's CursorLockMode also has Confined, which this stub does not define.
    /// </summary>
    public enum CursorLockMode { None = 0, Locked = 1 }

    /// <summary>The engine's input queries, plus stand-in setters (SetKey, SetMouseButton, SetAxis, mousePosition...).</summary>
    public static partial class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_downPending = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_downFrame = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_upPending = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_upFrame = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static string inputString { get; set; } = "";

        /// <summary>Stand-in: presses or releases a key; GetKeyDown/GetKeyUp are true until the end of the next frame.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down)
            {
                if (s_held.Add(key)) s_downPending.Add(key);
            }
            else if (s_held.Remove(key))
            {
                s_upPending.Add(key);
            }
        }

        /// <summary>Stand-in: presses or releases a mouse button (0 left, 1 right, 2 middle).</summary>
        public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);

        /// <summary>Stand-in: sets the value GetAxis/GetAxisRaw return for an axis name.</summary>
        public static void SetAxis(string axisName, float value) { s_axes[axisName] = value; }

        /// <summary>Stand-in: releases everything.</summary>
        public static void ResetAll()
        {
            s_held.Clear();
            s_downPending.Clear();
            s_downFrame.Clear();
            s_upPending.Clear();
            s_upFrame.Clear();
            s_axes.Clear();
            mousePosition = Vector3.zero;
            mouseScrollDelta = Vector2.zero;
            inputString = "";
        }

        internal static void BeginFrame()
        {
            s_downFrame.UnionWith(s_downPending);
            s_downPending.Clear();
            s_upFrame.UnionWith(s_upPending);
            s_upPending.Clear();
        }

        internal static void EndFrame()
        {
            s_downFrame.Clear();
            s_upFrame.Clear();
        }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_downPending.Contains(key) || s_downFrame.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static float GetAxis(string axisName)
        {
            // Unknown axis names give 0 here and a stored value comes back unsmoothed; Unity
            // throws ArgumentException for an axis not set up in its input manager and smooths
            // keyboard and joystick axes.
            if (s_axes.TryGetValue(axisName, out float v)) return v;
            if (string.Equals(axisName, "Mouse ScrollWheel", StringComparison.OrdinalIgnoreCase)) return mouseScrollDelta.y;
            return 0f;
        }
    }

    public static partial class Screen
    {
        /// <summary>
        /// Width and height here are settable and start at 1920 by 1080, while Unity's are
        /// read-only and report the current window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
