// Plain stand-in of Valheim's own classes (small utilities: hashing, names, input, localization), written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>The game's deterministic string hash (the same on every machine and run).</summary>
public static partial class StringExtensionMethods
{
    /// <summary>FNV-1a over the UTF-16 code units; stable across runs, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string str)
    {
        // A null string gives 0 here, while the game's version reads str.Length and throws. The
        // game also uses its own hashing scheme, not this one, so values computed here do not
        // match hashes made by the game.
        if (str == null) return 0;
        unchecked
        {
            uint h = 2166136261u;
            for (int i = 0; i < str.Length; i++)
            {
                h ^= str[i];
                h *= 16777619u;
            }
            return (int)h;
        }
    }
}

/// <summary>Grid coordinate (zones, inventory slots).</summary>
[Serializable]
public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i other) => this == other;
    public override bool Equals(object obj) => obj is Vector2i v && this == v;
    public override int GetHashCode() => unchecked(x * 73856093 ^ y * 19349663);
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>A list of strings kept by the server (admins, bans).</summary>
public partial class SyncedList
{
    /// <summary>
    /// The list exists only in memory here, whereas the game's SyncedList reads and writes its
    /// entries in a text file.
    /// </summary>
    public List<string> m_list = new List<string>();

    public SyncedList() { }

    public List<string> GetList() => new List<string>(m_list);
    public int Count() => m_list.Count;
    public bool Contains(string s) => m_list.Contains(s);

    public void Add(string s)
    {
        if (!string.IsNullOrEmpty(s) && !m_list.Contains(s)) m_list.Add(s);
    }

    public void Remove(string s) => m_list.Remove(s);
}

public static partial class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst
    }

    /// <summary>A prefab's name: the object's name up to "(Clone)" or any other bracketed suffix.</summary>
    public static string GetPrefabName(GameObject gameObject) => gameObject == null ? "" : GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }

    public static Camera GetMainCamera() => Camera.main;

    /// <summary>Finds a child transform by name anywhere below the parent.</summary>
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        if (aParent == null) return null;
        if (searchType == IterativeSearchType.BreadthFirst)
        {
            var queue = new Queue<Transform>();
            queue.Enqueue(aParent);
            while (queue.Count > 0)
            {
                Transform t = queue.Dequeue();
                for (int i = 0; i < t.childCount; i++)
                {
                    Transform c = t.GetChild(i);
                    if (c.name == aName) return c;
                    queue.Enqueue(c);
                }
            }
            return null;
        }
        for (int i = 0; i < aParent.childCount; i++)
        {
            Transform c = aParent.GetChild(i);
            if (c.name == aName) return c;
            Transform deeper = FindChild(c, aName, searchType);
            if (deeper != null) return deeper;
        }
        return null;
    }

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>Fractal noise in 0..1 over the x/z plane.</summary>
    public static float Fbm(Vector3 p, int octaves, float lacunarity, float gain) => Fbm(new Vector2(p.x, p.z), octaves, lacunarity, gain);

    public static float Fbm(Vector2 p, int octaves, float lacunarity, float gain)
    {
        // The game's Fbm sums Mathf.PerlinNoise octaves, so the same point gives different values
        // here than in the game.
        float sum = 0f, amp = 1f, norm = 0f, fx = p.x, fy = p.y;
        for (int i = 0; i < octaves; i++)
        {
            sum += amp * Noise(fx, fy);
            norm += amp;
            amp *= gain;
            fx *= lacunarity;
            fy *= lacunarity;
        }
        return norm > 0f ? sum / norm : 0f;
    }

    /// <summary>Smooth value noise in 0..1 (the stand-in's own, deterministic).</summary>
    public static float Noise(float x, float y)
    {
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        float tx = x - x0, ty = y - y0;
        tx = tx * tx * (3f - 2f * tx);
        ty = ty * ty * (3f - 2f * ty);
        float a = Lattice(x0, y0), b = Lattice(x0 + 1, y0), c = Lattice(x0, y0 + 1), d = Lattice(x0 + 1, y0 + 1);
        float top = a + (b - a) * tx, bottom = c + (d - c) * tx;
        return top + (bottom - top) * ty;
    }

    private static float Lattice(int x, int y)
    {
        unchecked
        {
            uint h = (uint)(x * 374761393 + y * 668265263);
            h = (h ^ (h >> 13)) * 1274126177u;
            h ^= h >> 16;
            return (h & 0xFFFFFF) / (float)0xFFFFFF;
        }
    }
}

/// <summary>Keyboard/mouse reading as the game does it, on top of UnityEngine.Input.</summary>
public partial class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
    public static Vector2 pointerPosition => new Vector2(Input.mousePosition.x, Input.mousePosition.y);
}

/// <summary>The game's cursor wrapper.</summary>
public static partial class ZCursor
{
    private static CursorLockMode s_lockState = CursorLockMode.None;
    private static bool s_visible = true;

    public static CursorLockMode LockState
    {
        get => s_lockState;
        set => s_lockState = value;
    }

    public static void Show() => s_visible = true;
    public static void Hide() => s_visible = false;
}

/// <summary>Translates "$token" words in a text by the game's word table.</summary>
public partial class Localization
{
    private static Localization s_instance;
    private static readonly Regex s_words = new Regex(@"\$[A-Za-z0-9_]+", RegexOptions.Compiled);

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    public Dictionary<string, string> m_translations = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Stand-in: drops the word table (GameHost.Reset).</summary>
    public static void ResetInstance() => s_instance = null;

    public void AddWord(string key, string value)
    {
        if (string.IsNullOrEmpty(key)) return;
        m_translations[key.TrimStart('$')] = value ?? "";
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        return s_words.Replace(text, m => Translate(m.Value.Substring(1)));
    }

    public string Translate(string word)
    {
        if (string.IsNullOrEmpty(word)) return "";
        return m_translations.TryGetValue(word, out string t) ? t : "[" + word + "]";
    }
}

namespace Splatform
{
    /// <summary>A player's id on a platform, e.g. "Steam_76561198000000000".</summary>
    [Serializable]
    public partial struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public string m_platform;
        public string m_userID;

        public static readonly PlatformUserID None = new PlatformUserID("", "");

        public PlatformUserID(string platform, string userID)
        {
            m_platform = platform ?? "";
            m_userID = userID ?? "";
        }

        /// <summary>Parses "Platform_id" (a bare id counts as Steam).</summary>
        public PlatformUserID(string text)
        {
            text = text ?? "";
            int cut = text.IndexOf('_');
            m_platform = cut > 0 ? text.Substring(0, cut) : (text.Length > 0 ? "Steam" : "");
            m_userID = cut > 0 ? text.Substring(cut + 1) : text;
        }

        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);
        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);
        public bool Equals(PlatformUserID o) => (m_platform ?? "") == (o.m_platform ?? "") && (m_userID ?? "") == (o.m_userID ?? "");
        public override bool Equals(object obj) => obj is PlatformUserID o && Equals(o);
        public override int GetHashCode() => (ToString()).GetHashCode();
        public override string ToString() => string.IsNullOrEmpty(m_userID) ? "" : m_platform + "_" + m_userID;
    }
}
