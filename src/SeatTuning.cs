/*
 * Keeps a seat offset per species, in metres along right, up and forward, for ridden companions.
 * Offsets start from built-in defaults and are overlaid by a pipe-separated text file in the
 * BepInEx config folder on first use. Every change rewrites that file. Command is the console
 * entry point: it finds the species of the local ride, steps the current offset and saves it
 * through Set, while Get is the read path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace Selnovia
{
    /// <summary>Per-species seat offsets. `selnovia seat right|up|forward N` while riding
    /// nudges that species and saves it. Stored as config/selnovia_seats.txt, plain and greppable.</summary>
    public static class SeatTuning
    {
        /// <summary>
        /// Null until the first Get or Set; Load then fills it once and it is reused for the rest
        /// of the session.
        /// </summary>
        private static Dictionary<string, Vector3> s_seats;

        // Defaults per species; the saved file overrides them.
        private static readonly Dictionary<string, Vector3> Defaults = new Dictionary<string, Vector3>()
        {
            ["CB_SeekerQueen"] = new Vector3(0f, -0.1f, 0f),
            ["Hatchling"] = new Vector3(0f, -0.4f, 0.2f),
            ["CB_Geirrhafa"] = new Vector3(-0.2f, -0.3f, 0.3f),
            ["CB_GroveElder"] = new Vector3(0f, -0.4f, 0.2f),
            ["CB_FulingKing"] = new Vector3(-0.1f, -0.3f, 0.3f),
            ["CB_ZilThungr"] = new Vector3(0f, -0.1f, 0.3f),
            ["Fenring"] = new Vector3(-0.3f, -0.2f, 0.2f),
            ["Serpent"] = new Vector3(0f, 0f, 1.0f),
            ["StoneGolem"] = new Vector3(-0.1f, -0.4f, 0f),
        };

        /// <summary>
        /// Because this property is named File, the class reaches the file API as System.IO.File
        /// throughout.
        /// </summary>
        private static string File => Path.Combine(Paths.ConfigPath, "selnovia_seats.txt");

        private static void Load()
        {
            if (s_seats != null) return;
            // Copying Defaults first lets the file override only the species it lists.
            s_seats = new Dictionary<string, Vector3>(Defaults);
            if (!System.IO.File.Exists(File)) return;
            var inv = CultureInfo.InvariantCulture;
            foreach (string line in System.IO.File.ReadAllLines(File))
            {
                // A valid line is species|x|y|z with invariant-culture floats. Any other shape or
                // unparsable number is skipped, and a later line for the same species replaces an
                // earlier one.
                string[] p = line.Split('|');
                if (p.Length == 4 &&
                    float.TryParse(p[1], NumberStyles.Float, inv, out float x) &&
                    float.TryParse(p[2], NumberStyles.Float, inv, out float y) &&
                    float.TryParse(p[3], NumberStyles.Float, inv, out float z))
                    s_seats[p[0]] = new Vector3(x, y, z);
            }
        }

        public static Vector3 Get(string species)
        { Load(); return s_seats.TryGetValue(species, out Vector3 v) ? v : Vector3.zero; }

        public static void Set(string species, Vector3 v)
        {
            Load();
            // A zero offset is stored as a missing entry, since Get returns Vector3.zero for
            // unknown species anyway.
            if (v == Vector3.zero) s_seats.Remove(species); else s_seats[species] = v;
            var inv = CultureInfo.InvariantCulture;
            // Writes at most three decimals in invariant culture so Load parses them back; for
            // example, 0.30000001 is written as 0.3.
            var lines = s_seats.Select(kv => kv.Key + "|" + kv.Value.x.ToString("0.###", inv) + "|" +
                kv.Value.y.ToString("0.###", inv) + "|" + kv.Value.z.ToString("0.###", inv));
            System.IO.File.WriteAllLines(File, lines);
        }

        /// <summary>selnovia seat up|down|forward|back|left|right [meters]</summary>
        public static string Command(string[] args)
        {
            CoreMount m = CoreMount.LocalRide();
            if (m == null) return "Get on a companion first (F), then adjust: selnovia seat up|down|forward|back|left|right [meters], reset, show.";
            string species = Utils.GetPrefabName(m.gameObject);
            Vector3 cur = Get(species);
            // args[1] is the direction and defaults to show. args[2] is the step and falls back to
            // 0.1 when it is absent or unparsable, so "seat down" on a species at up -0.4 saves
            // -0.5.
            string dir = args.Length > 1 ? args[1].ToLowerInvariant() : "show";
            float amt = args.Length > 2 && float.TryParse(args[2], NumberStyles.Float,
                CultureInfo.InvariantCulture, out float a) ? a : 0.1f;
            switch (dir)
            {
                case "up": cur.y += amt; break;
                case "down": cur.y -= amt; break;
                case "forward": case "fwd": cur.z += amt; break;
                case "back": cur.z -= amt; break;
                case "right": cur.x += amt; break;
                case "left": cur.x -= amt; break;
                // Reset zeroes all three axes, so Set removes the species' entry.
                case "reset": cur = Vector3.zero; break;
                case "show":
                    return string.Format("{0} seat: right {1:0.00}, up {2:0.00}, forward {3:0.00} m", species, cur.x, cur.y, cur.z);
                default:
                    return "selnovia seat up|down|forward|back|left|right [meters], reset, show";
            }
            Set(species, cur);
            return string.Format("{0} seat: right {1:0.00}, up {2:0.00}, forward {3:0.00} m (saved)", species, cur.x, cur.y, cur.z);
        }
    }
}
