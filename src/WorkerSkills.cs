/*
 * Keeps each worker's per-duty XP and a per-day tally of finished tasks as delimited strings on
 * the worker's ZDO, and copies them to and from an item's custom data. Add scales task counts by a
 * per-duty rate and the shrine multiplier, announces any rank crossed, then hands the label to
 * Tally, which restarts the board whenever the stored day differs from the current in-game day.
 * LevelOf, Level, Mult and Title turn stored XP back into ranks, a tool multiplier and a display
 * title. ToCore and FromCore copy the skill, board and feeding fields between ZDO and item, and
 * BoardLine reads the item's copy of the board.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    public static class WorkerSkills
    {
        // per-worker XP record, one entry per duty
        public const string ZSkills = "cb_skills";
        // per-worker daily tally board – what the worker did today
        public const string ZBoard = "cb_board";
        /// <summary>
        /// Item custom-data keys that hold copies of the ZDO skill and board strings; ToCore,
        /// FromCore and BoardLine use them.
        /// </summary>
        public const string KSkills = "cb.skills";
        public const string KBoard = "cb.board";

        // "key=xp;key=xp;..." – keys are numeric Duty ints
        public static Dictionary<int, float> ParseSkills(string s)
        {
            var d = new Dictionary<int, float>();
            if (string.IsNullOrEmpty(s)) return d;
            foreach (var part in s.Split(';'))
            {
                int eq = part.IndexOf('=');
                // Parts with no '=', with '=' first, or with non-numeric text are skipped, and a
                // repeated key keeps its last value, so "3=12.5;x=1;4=" yields only {3: 12.5}.
                if (eq > 0 && int.TryParse(part.Substring(0, eq), out var k)
                    && float.TryParse(part.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) d[k] = v;
            }
            return d;
        }

        /// <summary>
        /// The "0.#" format writes at most one decimal place, so each save rounds the stored XP to
        /// tenths.
        /// </summary>
        private static string SaveSkills(Dictionary<int, float> d) =>
            string.Join(";", d.Select(kv => kv.Key + "=" + kv.Value.ToString("0.#", CultureInfo.InvariantCulture)));

        // "123|Felled Fir=6;..." = EnvMan day + tally; stale days are wiped on the next tally/read
        public static (int, Dictionary<string, int>) ParseBoard(string s)
        {
            var b = new Dictionary<string, int>();
            int day = -1;
            if (string.IsNullOrEmpty(s)) return (day, b);
            int bar = s.IndexOf('|');
            // A missing '|' or a non-numeric day gives day -1 and an empty board, and Tally then
            // treats the board as stale and starts it over.
            if (bar < 0 || !int.TryParse(s.Substring(0, bar), out day)) return (-1, b);
            foreach (var part in s.Substring(bar + 1).Split(';'))
            {
                // Splitting at the last '=' keeps any '=' inside a label, so "a=b=3" becomes label
                // "a=b" with count 3.
                int eq = part.LastIndexOf('=');
                if (eq > 0 && int.TryParse(part.Substring(eq + 1), out var c)) b[part.Substring(0, eq)] = c;
            }
            return (day, b);
        }

        /// <summary>
        /// Labels have ';' replaced with ',' and '|' replaced with '/' so that ParseBoard's splits
        /// stay intact; day 12 with {"Felled Fir": 6} saves as "12|Felled Fir=6".
        /// </summary>
        private static string SaveBoard(int day, Dictionary<string, int> b) =>
            day + "|" + string.Join(";", b.Select(kv => kv.Key.Replace(";", ",").Replace("|", "/") + "=" + kv.Value));
        // in-game day, so the board resets each new day
        public static int Today => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;

        // XP earned per counted task of each duty (unlisted duties earn 1)
        private static readonly Dictionary<Duties.Duty, float> Rate = new Dictionary<Duties.Duty, float>
        {
            // damage-tick harvesters: each swing counts a quarter
            { Duties.Duty.Mine, 0.25f }, { Duties.Duty.Fell, 0.25f }, { Duties.Duty.Bog, 0.25f },
            { Duties.Duty.Graves, 0.25f }, { Duties.Duty.Ice, 0.25f }, { Duties.Duty.Quarry, 0.25f },
            { Duties.Duty.Nests, 0.25f },
            { Duties.Duty.Herbs, 1f }, { Duties.Duty.Fish, 3f }, { Duties.Duty.Hunt, 1.5f }, { Duties.Duty.Guard, 1.5f },
            { Duties.Duty.Repair, 2f }, { Duties.Duty.Farm, 2f }, { Duties.Duty.Forest, 2.5f }, { Duties.Duty.Firewatch, 2.5f },
            { Duties.Duty.Enchant, 3f }, { Duties.Duty.Steward, 3f }, { Duties.Duty.Fuel, 1.5f }, { Duties.Duty.Cook, 1.5f },
            { Duties.Duty.Smelt, 1f }, { Duties.Duty.Grow, 0.2f }, { Duties.Duty.Haul, 0.5f }, { Duties.Duty.Expedition, 4f },
        };

        // the title noun each duty earns
        public static readonly Dictionary<Duties.Duty, string> Noun = new Dictionary<Duties.Duty, string>
        {
            { Duties.Duty.Mine, "Miner" }, { Duties.Duty.Repair, "Mason" }, { Duties.Duty.Fell, "Lumberjack" },
            { Duties.Duty.Forest, "Forester" }, { Duties.Duty.Grow, "Grower" }, { Duties.Duty.Fish, "Fisher" },
            { Duties.Duty.Farm, "Farmhand" }, { Duties.Duty.Haul, "Hauler" }, { Duties.Duty.Hunt, "Hunter" },
            { Duties.Duty.Bog, "Bog-digger" }, { Duties.Duty.Nests, "Exterminator" }, { Duties.Duty.Graves, "Grave-robber" },
            { Duties.Duty.Steward, "Steward" }, { Duties.Duty.Ice, "Ice-cutter" }, { Duties.Duty.Firewatch, "Firewatch" },
            { Duties.Duty.Quarry, "Quarrier" }, { Duties.Duty.Herbs, "Herbalist" }, { Duties.Duty.Enchant, "Enchanter" },
            { Duties.Duty.Fuel, "Stoker" }, { Duties.Duty.Cook, "Cook" }, { Duties.Duty.Guard, "Guard" },
            { Duties.Duty.Smelt, "Smelter" }, { Duties.Duty.Expedition, "Explorer" },
        };

        // XP needed for each rank
        private static readonly int[] Thresholds = new[] { 0, 150, 500, 1200, 2500 };
        private static readonly string[] Ranks = new[] { "Novice", "Apprentice", "Journeyman", "Expert", "Master" };

        /// <summary>
        /// Passes null when the character has no valid network view, and the ZDO overload then does
        /// nothing.
        /// </summary>
        public static void Add(Character c, Duties.Duty d, int n = 1, string board = null) =>
            Add(c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null, d, n, board);

        // credit n tasks of a duty to the worker, announcing a level-up, and tally them on today's board
        public static void Add(ZDO z, Duties.Duty d, int n = 1, string board = null)
        {
            if (z == null || n <= 0) return;
            // Duty.None earns no XP, but its board label is still tallied below.
            if (d != Duties.Duty.None)
            {
                var sk = ParseSkills(z.GetString(ZSkills, string.Empty));
                int key = (int)d;
                sk.TryGetValue(key, out float before);
                int was = LevelOf(before);
                // Each task adds the duty's rate times the shrine multiplier, and a duty with no
                // rate earns 1; four Fell hits at multiplier 1 add 4 × 0.25 = 1 XP.
                sk[key] = before + n * (Rate.TryGetValue(d, out var r) ? r : 1f) * ShrineTiers.XpMult(z);
                z.Set(ZSkills, SaveSkills(sk));
                int now = LevelOf(sk[key]);
                // Ranks is indexed from zero and levels from one, hence now - 1; crossing several
                // thresholds in one call announces only the final rank.
                if (now > was)
                {
                    var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
                    Plugin.Log.LogInfo("worker " + (prefab != null ? prefab.name : "?") + " is now " + Ranks[now - 1] + " " + Noun.GetValueSafe(d));
                    // FindInstance only returns a view when the worker is loaded in the local
                    // scene, so otherwise the floating text is skipped and only the log line is
                    // written.
                    var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                    if (view != null && DamageText.instance != null)
                        DamageText.instance.ShowText(DamageText.TextType.Bonus, view.transform.position + Vector3.up * 2.5f, Ranks[now - 1] + " " + Noun.GetValueSafe(d) + "!", false);
                }
            }
            if (!string.IsNullOrEmpty(board)) Tally(z, board, n);
        }

        // today's board: each entry with its count
        public static void Tally(ZDO z, string label, int n)
        {
            if (z == null || n <= 0 || string.IsNullOrEmpty(label)) return;
            var (day, b) = ParseBoard(z.GetString(ZBoard, string.Empty));
            int today = Today;
            // Counts from any earlier day are dropped, so the board only ever holds the current
            // day's work.
            if (day != today) { b.Clear(); day = today; }
            b.TryGetValue(label, out var c);
            b[label] = c + n;
            z.Set(ZBoard, SaveBoard(day, b));
        }

        // level is the highest threshold the XP has met, capped 5
        public static int LevelOf(float xp)
        {
            // Starting at 1 puts negative XP at Novice; 600 XP meets 0, 150 and 500, so it returns
            // 3 (Journeyman).
            int lvl = 1;
            for (int i = 0; i < Thresholds.Length; i++) if (xp >= Thresholds[i]) lvl = i + 1;
            return lvl;
        }

        // the worker's level in a duty (1 when it has no record)
        public static int Level(Character c, Duties.Duty d)
        {
            var z = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            // A duty with no entry reads as 0 XP and so returns level 1.
            return z != null ? LevelOf(ParseSkills(z.GetString(ZSkills, string.Empty)).GetValueSafe((int)d)) : 1;
        }

        // tool work: 10% per level above Novice, times morale
        public static float Mult(Character c, Duties.Duty d) => (1f + 0.1f * (Level(c, d) - 1)) * Morale.Mult(c);

        /// <summary>
        /// Clamping maps level 0 or lower to Novice and anything above 5 to Master.
        /// </summary>
        public static string Rank(int level) => Ranks[Mathf.Clamp(level, 1, Ranks.Length) - 1];

        // best title: highest level, the aspect's main duty breaking ties, then most XP
        public static string Title(Dictionary<int, float> skills, Aspect aspect = Aspect.None)
        {
            // Expedition XP and non-positive values never count toward the title.
            var work = skills.Where(kv => kv.Key != (int)Duties.Duty.Expedition && kv.Value > 0).ToList();
            var duties = Duties.For(aspect);
            var main = duties.Count > 0 ? duties[0] : Duties.Duty.None;
            Duties.Duty d; float xp;
            if (work.Count > 0)
            {
                // With Mine at 600 and Fell at 900 (both level 3), Mine wins if it is the aspect's
                // main duty; otherwise Fell wins on XP.
                var best = work.OrderByDescending(kv => LevelOf(kv.Value)).ThenByDescending(kv => kv.Key == (int)main ? 1 : 0).ThenByDescending(kv => kv.Value).First();
                d = (Duties.Duty)best.Key; xp = best.Value;
            }
            else if (main != Duties.Duty.None) { d = main; xp = 0f; }
            else if (skills.Count > 0) { d = (Duties.Duty)skills.Keys.First(); xp = skills.Values.First(); }
            else return null;
            // Without qualifying work, the aspect's main duty is shown at Novice, and failing that
            // the first recorded entry is used; null comes back when the chosen duty has no noun.
            return Noun.TryGetValue(d, out var n) ? Rank(LevelOf(xp)) + " " + n : null;
        }

        // one line off the core's daily board ("45 Felled Fir, 3 Planted Bush, ..." or null)
        public static string BoardLine(ItemDrop.ItemData core)
        {
            // Reads the item's copy of the board, not the ZDO's; a missing key parses as day -1
            // and returns null.
            var (day, b) = ParseBoard(core.m_customData.GetValueSafe(KBoard));
            if (day != Today || b.Count == 0) return null;
            var sb = new System.Text.StringBuilder();
            // Only the four largest counts are listed, and ", ..." is appended when the board has
            // more entries.
            foreach (var kv in b.OrderByDescending(kv => kv.Value).Take(4))
                sb.Append(sb.Length > 0 ? ", " : string.Empty).Append(string.Format("{0} {1}", kv.Value, kv.Key));
            if (b.Count > 4) sb.Append(", ...");
            return sb.ToString();
        }

        // sync object -> worker body: diff + stamp the skill, board and feeding fields; true if anything changed
        public static bool ToCore(ZDO z, ItemDrop.ItemData core)
        {
            bool dirty = false;
            string sk = z.GetString(ZSkills, string.Empty), bd = z.GetString(ZBoard, string.Empty);
            // Empty ZDO strings never overwrite the item's copy, so a fresh ZDO cannot clear an
            // item's saved skills or board.
            if (!string.IsNullOrEmpty(sk) && core.m_customData.GetValueSafe(KSkills) != sk) { core.m_customData[KSkills] = sk; dirty = true; }
            if (!string.IsNullOrEmpty(bd) && core.m_customData.GetValueSafe(KBoard) != bd) { core.m_customData[KBoard] = bd; dirty = true; }
            // The feeding time and favourite flag are always compared and copied, the time as its
            // numeric string and the flag as "1" or "0".
            string fedAt = z.GetLong("cb_fed_at", 0L).ToString(), fedFav = z.GetBool("cb_fed_fav", false) ? "1" : "0";
            if (core.m_customData.GetValueSafe("cb.fedat") != fedAt) { core.m_customData["cb.fedat"] = fedAt; dirty = true; }
            if (core.m_customData.GetValueSafe("cb.fedfav") != fedFav) { core.m_customData["cb.fedfav"] = fedFav; dirty = true; }
            // The returned flag lets the caller act only when the item's data really changed.
            return dirty;
        }

        // worker body -> sync object (blank body data leaves the object untouched)
        public static void FromCore(ItemDrop.ItemData core, ZDO z)
        {
            string sk = core.m_customData.GetValueSafe(KSkills), bd = core.m_customData.GetValueSafe(KBoard);
            if (!string.IsNullOrEmpty(sk)) z.Set(ZSkills, sk);
            if (!string.IsNullOrEmpty(bd)) z.Set(ZBoard, bd);
            // A feeding time is only written back when it parses as a positive number.
            if (long.TryParse(core.m_customData.GetValueSafe("cb.fedat"), out var fa) && fa > 0L) z.Set("cb_fed_at", fa);
            // A missing or unexpected flag value sets the favourite flag to false.
            z.Set("cb_fed_fav", core.m_customData.GetValueSafe("cb.fedfav") == "1");
        }

        // the item's localized display name
        public static string ItemLabel(ItemDrop.ItemData it) =>
            Localization.instance == null ? it.m_shared.m_name : Localization.instance.Localize(it.m_shared.m_name);
    }
}
