/*
 * Keeps a gene set for each creature (a second aspect, a comma-separated trait list and an alpha
 * flag) on the creature's ZDO, and turns it into or out of a string dictionary for export and
 * import. A new creature goes through InitNew, which either uses a set staged by SetPending or
 * rolls one with RollWild; the staged set sits in one static slot and the next InitNew call uses
 * it up. The readers fetch the ZDO again on each call, and the effect helpers multiply fixed
 * factors for each trait and for alpha. Label and TraitLine build rich-text strings, and
 * ApplyDualOffence blends the damage of two aspects on one hit.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    public static class Genes
    {
        /// <summary>
        /// ZDO keys are hashed once here. Readers fall back to None, "" and false when a key is
        /// absent, so writers only need to store values that differ from those.
        /// </summary>
        public readonly static int ZAspect2 = "cb_aspect2".GetStableHashCode();
        public readonly static int ZTraits = "cb_traits".GetStableHashCode();
        public readonly static int ZAlpha = "cb_alpha".GetStableHashCode();

        /// <summary>
        /// Tooltip text for each trait, shown by TraitLine next to the trait's name.
        /// </summary>
        public readonly static Dictionary<Trait, string> Describe = new Dictionary<Trait, string>
        {
            { Trait.Swift, "+20% speed" },
            { Trait.Sturdy, "-15% damage taken" },
            { Trait.Ferocious, "+15% damage" },
            { Trait.Vigorous, "+20% health" },
            { Trait.QuickLearner, "+50% XP" },
            { Trait.Loyal, "2x friendship" },
            { Trait.GlassCannon, "+30% damage, +25% taken" },
            { Trait.Regenerating, "heals over time" },
            { Trait.Attuned, "specials 30% more often" },
            { Trait.Mighty, "+20% damage and health" },
        };

        public struct Data
        {
            public Aspect Aspect2;
            public string Traits;
            public bool Alpha;
        }

        public static string TraitName(Trait t)
        {
            if (t == Trait.GlassCannon) return "Glass Cannon";
            if (t == Trait.QuickLearner) return "Quick Learner";
            return t.ToString();
        }

        /// <summary>
        /// A single slot, not a queue. A second SetPending before InitNew replaces the first staged
        /// set.
        /// </summary>
        private static bool s_hasPending;
        private static Data s_pending;

        public static void SetPending(Data d) { s_pending = d; s_hasPending = true; }
        public static void SetPending(Dictionary<string, string> core)
        {
            SetPending(FromCore(core));
        }

        /// <summary>
        /// A missing or unparsable aspect value becomes 0 cast to Aspect, a missing trait string
        /// becomes "", and alpha is set only when the value is exactly "1".
        /// </summary>
        public static Data FromCore(Dictionary<string, string> core)
        {
            int a; int.TryParse(core.GetValueSafe(KAspect2), out a);
            return new Data { Aspect2 = (Aspect)a, Traits = core.GetValueSafe(KTraits) ?? "", Alpha = core.GetValueSafe(KAlpha) == "1" };
        }

        public static Data Read(Character c)
        {
            ZDO z = c != null && c.m_nview != null ? c.m_nview.GetZDO() : null;
            if (z == null) return default(Data);
            return new Data { Aspect2 = (Aspect)z.GetInt(ZAspect2, 0), Traits = z.GetString(ZTraits, ""), Alpha = z.GetBool(ZAlpha, false) };
        }

        // ---- selnovia export/import embeds the gene set -------------------

        public const string KAspect2 = "cb.aspect2";
        /// <summary>
        /// Export keys. They use dots, unlike the underscore ZDO key strings above.
        /// </summary>
        public const string KTraits = "cb.traits";
        public const string KAlpha = "cb.alpha";
        public const float AlphaScaleWild = 1.4f;
        public const float AlphaScaleCompanion = 1.2f;

        /// <summary>
        /// Writes only the fields that differ from the defaults, so FromCore's fallbacks rebuild
        /// the rest of the set.
        /// </summary>
        public static void WriteToCore(Character c, Dictionary<string, string> core)
        {
            Data d = Read(c);
            if (d.Aspect2 != Aspect.None) core[KAspect2] = ((int)d.Aspect2).ToString();
            if (!string.IsNullOrEmpty(d.Traits)) core[KTraits] = d.Traits;
            if (d.Alpha) core[KAlpha] = "1";
        }

        // For brand-new creatures: roll alpha and traits, or apply a pending
        // import verbatim.
        public static void InitNew(Character c, ZDO zdo, ref Aspect aspect, ref bool shiny)
        {
            Data d;
            // The pending flag is cleared on both paths, so a staged import applies to exactly one
            // creature and is never reused.
            if (s_hasPending) d = s_pending; else d = RollWild(c, ref aspect, ref shiny);
            s_hasPending = false;
            // The second aspect is stored only when it is set and differs from the primary aspect,
            // which this call may just have changed through the ref parameter.
            if (d.Aspect2 != Aspect.None && d.Aspect2 != aspect) zdo.Set(ZAspect2, (int)d.Aspect2);
            if (!string.IsNullOrEmpty(d.Traits)) zdo.Set(ZTraits, d.Traits);
            if (d.Alpha) zdo.Set(ZAlpha, true);
        }

        public static void ClearPending() { s_hasPending = false; }

        /// <summary>
        /// Only wild monsters and animals can become alpha. Bosses, tamed creatures and ThunderStag
        /// never can, and neither can creatures in confined places. The odds are the configured
        /// chance times the position's ring multiplier.
        /// </summary>
        private static Data RollWild(Character c, ref Aspect aspect, ref bool shiny)
        {
            Data d = default(Data);
            bool eligible = !c.IsBoss() && !c.IsTamed() && !ThunderStag.Is(c)
                && (c.GetBaseAI() is MonsterAI || c.GetBaseAI() is AnimalAI);
            d.Alpha = eligible && !Confined(c)
                && Rng.Value < Plugin.AlphaChance.Value * Rings.AlphaMult(c.transform.position);
            int want;
            float r = Rng.Value;
            // The r used by non-alphas is drawn even for alphas, which draw a second value. Alphas
            // get 3 traits 30% of the time and 2 otherwise. Non-alphas get 0 traits (r < 0.5), 1
            // trait (r < 0.85) or 2 traits (the top 15%).
            if (d.Alpha) want = Rng.Value < 0.3f ? 3 : 2;
            else want = r < 0.5f ? 0 : (r < 0.85f ? 1 : 2);
            // Ring bonus rolls are added, and the total is capped at 3. For example, 2 rolls plus
            // 2 extra gives 3.
            want = Mathf.Min(3, want + Rings.ExtraTraitRolls(c.transform.position));
            List<Trait> ts = new List<Trait>();
            for (int i = 0; i < want; i++)
            {
                // Alphas may always roll the rare trait, and other creatures may on 3% of rolls. A
                // duplicate roll is dropped rather than rerolled, so a creature can end up with
                // fewer traits than want.
                Trait t = RandomTrait(d.Alpha || Rng.Value < 0.03f);
                if (!ts.Contains(t)) ts.Add(t);
            }
            d.Traits = Join(ts);
            // Only alphas that are not already shiny get this upgrade, at five times the
            // configured shiny chance. The aspect is replaced only when RareAspect returns
            // something.
            if (d.Alpha && !shiny && Rng.Value < Plugin.ShinyChance.Value * 5f)
            {
                Aspect s = Aspects.RareAspect(c);
                if (s != Aspect.None) { aspect = s; shiny = true; }
            }
            return d;
        }

        /// <summary>
        /// A creature counts as confined when it is indoors, inside a location that has an
        /// interior, or inside a location whose lowercased prefab name contains any of the listed
        /// words. A null creature or no location gives false.
        /// </summary>
        public static bool Confined(Character c)
        {
            if (c == null) return false;
            if (c.InInterior()) return true;
            Location l = Location.GetLocation(c.transform.position, true);
            if (l == null) return false;
            if (l.m_hasInterior) return true;
            string p = Utils.GetPrefabName(l.gameObject).ToLowerInvariant();
            return p.Contains("cave") || p.Contains("crypt") || p.Contains("dungeon")
                || p.Contains("mine") || p.Contains("burial");
        }

        public static Trait RandomTrait(bool allowRare)
        {
            // allowRare raises the upper bound by one, so the highest trait value can only come up
            // when it is true.
            int n = allowRare ? 10 : 9;
            return (Trait)Rng.Range(1, n + 1);
        }

        /// <summary>
        /// Stores the traits as their integer values, comma-separated, with no spaces.
        /// </summary>
        public static string Join(IEnumerable<Trait> traits) => string.Join(",", System.Linq.Enumerable.Select(traits, t => ((int)t).ToString()));
        public static List<Trait> Parse(string s)
        {
            List<Trait> o = new List<Trait>();
            if (string.IsNullOrEmpty(s)) return o;
            foreach (string p in s.Split(','))
            {
                int v;
                // Skips entries that are not numbers, fall outside 1 to 10, or repeat an earlier
                // trait, so a stored string is cleaned on every read.
                if (int.TryParse(p, out v) && v >= 1 && v <= 10 && !o.Contains((Trait)v)) o.Add((Trait)v);
            }
            return o;
        }

        public static Aspect Second(Character c)
        {
            ZDO z = c != null && c.m_nview != null ? c.m_nview.GetZDO() : null;
            return z != null ? (Aspect)z.GetInt(ZAspect2, 0) : Aspect.None;
        }

        public static bool IsAlpha(Character c)
        {
            ZDO z = c != null && c.m_nview != null ? c.m_nview.GetZDO() : null;
            return z != null && z.GetBool(ZAlpha, false);
        }

        public static List<Trait> Traits(Character c)
        {
            ZDO z = c != null && c.m_nview != null ? c.m_nview.GetZDO() : null;
            return z != null ? Parse(z.GetString(ZTraits, "")) : new List<Trait>();
        }

        /// <summary>
        /// Parses the whole trait string on every call. The multiplier helpers below call this once
        /// per trait they check.
        /// </summary>
        public static bool Has(Character c, Trait t)
        {
            ZDO z = c != null && c.m_nview != null ? c.m_nview.GetZDO() : null;
            if (z == null) return false;
            string s = z.GetString(ZTraits, "");
            return !string.IsNullOrEmpty(s) && Parse(s).Contains(t);
        }

        // ---- effects -------------------------------------------------------

        public static float DamageMult(Character c)
        {
            // The factors multiply together. A wild alpha with Ferocious and Glass Cannon deals
            // 1.15 × 1.3 × 1.5 = 2.2425× damage; as a companion the alpha factor is 1.25 instead.
            float m = 1f;
            if (Has(c, Trait.Ferocious)) m *= 1.15f;
            if (Has(c, Trait.GlassCannon)) m *= 1.3f;
            if (Has(c, Trait.Mighty)) m *= 1.2f;
            if (IsAlpha(c)) m *= Progression.IsCompanion(c) ? 1.25f : 1.5f;
            return m;
        }

        public static float TakenMult(Character c)
        {
            // Sturdy with Glass Cannon gives 0.85 × 1.25 = 1.0625× damage taken.
            float m = 1f;
            if (Has(c, Trait.Sturdy)) m *= 0.85f;
            if (Has(c, Trait.GlassCannon)) m *= 1.25f;
            return m;
        }

        public static float HealthMult(Character c)
        {
            // A wild alpha with Vigorous and Mighty gets 1.2 × 1.2 × 3 = 4.32× health; a companion
            // alpha gets 1.5 instead of 3.
            float m = 1f;
            if (Has(c, Trait.Vigorous)) m *= 1.2f;
            if (Has(c, Trait.Mighty)) m *= 1.2f;
            if (IsAlpha(c)) m *= Progression.IsCompanion(c) ? 1.5f : 3f;
            return m;
        }

        public static float SpeedMult(Character c) { return Has(c, Trait.Swift) ? 1.2f : 1f; }
        public static float XpMult(Character c) { return Has(c, Trait.QuickLearner) ? 1.5f : 1f; }
        public static float FriendMult(Character c) { return Has(c, Trait.Loyal) ? 2f : 1f; }
        /// <summary>
        /// A factor on the cooldown length, so 0.7 makes each cooldown 30% shorter.
        /// </summary>
        public static float CooldownMult(Character c) { return Has(c, Trait.Attuned) ? 0.7f : 1f; }

        // ---- label ---------------------------------------------------------

        public static string Label(Character c)
        {
            bool shiny;
            Aspect a = Aspects.Get(c, out shiny);
            return Label(a, Second(c), shiny, IsAlpha(c));
        }
        public static string Label(Aspect a, Aspect a2, bool shiny, bool alpha)
        {
            // A second aspect that matches the primary one is not shown twice.
            string s = a == Aspect.None ? "" : Aspects.Label(a, shiny);
            if (a2 != Aspect.None && a2 != a)
                s += "/" + "<color=" + Aspects.Color[a2] + ">" + a2 + "</color>";
            if (alpha)
                s = "<color=#ff9a1f>Alpha</color>" + (s.Length > 0 ? " " + s : "");
            return s;
        }

        public static string TraitLine(string traits)
        {
            List<Trait> ts = Parse(traits);
            if (ts.Count == 0) return "";
            // Mighty is drawn in its own colour; every other trait uses the same light blue.
            return string.Join(", ", System.Linq.Enumerable.Select(ts, delegate (Trait t)
                { return "<color=" + (t == Trait.Mighty ? "#ffb347" : "#c8e6ff") + ">" + TraitName(t) + "</color> (" + Describe[t] + ")"; }));
        }

        // ---- dual-aspect offence -------------------------------------------

        // Both aspects hit: the mean of both damage profiles, with the second
        // aspect's status effect, or the first's when the second has none.
        public static void ApplyDualOffence(HitData hit, Aspect a, Aspect a2, bool shiny)
        {
            // Saves the incoming damage so that both aspects are applied to the same base. Without
            // restoring it, the second aspect would stack on top of the first.
            HitData.DamageTypes first = hit.m_damage;
            Aspects.ApplyOffence(hit, a, shiny);
            HitData.DamageTypes after1 = hit.m_damage;
            int sh = hit.m_statusEffectHash;
            hit.m_damage = first;
            Aspects.ApplyOffence(hit, a2, shiny);
            HitData.DamageTypes after2 = hit.m_damage;
            // The second aspect's status effect wins. The first aspect's hash is put back only
            // when the second leaves the hash at zero.
            if (hit.m_statusEffectHash == 0) hit.m_statusEffectHash = sh;
            hit.m_damage = Avg(after1, after2);
        }
        private static HitData.DamageTypes Avg(HitData.DamageTypes x, HitData.DamageTypes y)
        {
            // Starts from x, so any field not averaged below keeps x's value. For example, fire 10
            // and fire 0 average to 5.
            HitData.DamageTypes a = x;
            a.m_damage = (x.m_damage + y.m_damage) * 0.5f;
            a.m_blunt = (x.m_blunt + y.m_blunt) * 0.5f; a.m_slash = (x.m_slash + y.m_slash) * 0.5f;
            a.m_pierce = (x.m_pierce + y.m_pierce) * 0.5f; a.m_chop = (x.m_chop + y.m_chop) * 0.5f;
            a.m_pickaxe = (x.m_pickaxe + y.m_pickaxe) * 0.5f; a.m_fire = (x.m_fire + y.m_fire) * 0.5f;
            a.m_frost = (x.m_frost + y.m_frost) * 0.5f; a.m_lightning = (x.m_lightning + y.m_lightning) * 0.5f;
            a.m_poison = (x.m_poison + y.m_poison) * 0.5f; a.m_spirit = (x.m_spirit + y.m_spirit) * 0.5f;
            return a;
        }
    }
}
