using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    // Breeding + inheritance: mixed-species lines, shiny/trait/gene passing, and the breed-up resolver.
    public static class Breeding
    {
        /// <summary>The rung-1 egg a form descends from - the raw inverse of Progression.Evolutions.</summary>
        public static string BaseForm(string species)
        {
            // Each step is a full scan of Progression.Evolutions for the entry whose result is
            // this form; the cap of 6 steps keeps a cycle in that table from looping forever.
            for (int guard = 0; guard < 6; guard++)
            {
                string parent = null;
                foreach (var kv in Progression.Evolutions)
                    if (kv.Value.Item2 == species) { parent = kv.Key; break; }
                if (parent == null) break;
                species = parent;
            }
            // The bare result of the walk goes through ThunderStag.BoundForm before it is
            // returned.
            return ThunderStag.BoundForm(species);
        }

        /// <summary>
        /// The child a bred pair produces: the base form of a randomly chosen parent, aspects drawn from a
        /// 45% parent A / 45% parent B / 10% random-element roll with a possible second aspect from either
        /// parent's line, shiny rolled from the base chance plus 10% per shiny parent, alpha as a 10% mutation
        /// when either parent is alpha, and traits pooled from each parent's slots with a small chance of a fresh one.
        /// </summary>
        public static Dictionary<string, string> Offspring(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            var inv = CultureInfo.InvariantCulture;
            var formParent = Rng.Value < 0.5f ? a : b;

            // A missing or unparsable aspect leaves 0 (None), which the fallback below handles.
            int.TryParse(a.GetValueSafe("cb.aspect"), out int aspectA);
            int.TryParse(b.GetValueSafe("cb.aspect"), out int aspectB);
            var ga = Genes.FromCore(a); var gb = Genes.FromCore(b);

            // Pick one of the two parents: 45% A / 45% B / 10% a completely random element.
            var pick = Rng.Value;
            Aspect primary = (Aspect)(pick < 0.45f ? aspectA
                              : pick < 0.9f ? aspectB
                              : Rng.Range(1, 11));
            // If the chosen parent had no aspect, this falls back to parent A's, floored at 1.
            // Example: aspectA = 0, aspectB = 0 and pick = 0.7 gives aspect 1.
            if (primary == Aspect.None) primary = (Aspect)Mathf.Max(1, aspectA);

            // A bred child can carry a second aspect from either parent's line.
            var pool = new List<Aspect> { (Aspect)aspectA, (Aspect)aspectB, ga.Aspect2, gb.Aspect2 }
                .Where(x => x != Aspect.None && x != primary).Distinct().ToList();
            // The chance is 40% when either parent already carries a second aspect, otherwise 20%.
            var secondaryChance = (ga.Aspect2 != Aspect.None || gb.Aspect2 != Aspect.None) ? 0.4f : 0.2f;
            // The pool drops None and the primary and removes duplicates, so the secondary never
            // equals the primary.
            var secondary = (pool.Count > 0 && Rng.Value < secondaryChance) ? pool[Rng.Range(0, pool.Count)] : Aspect.None;

            // Shiny: the base chance, raised by 10% for each shiny parent.
            bool shiny = Rng.Value < Plugin.ShinyChance.Value
                                   + (a.GetValueSafe("cb.shiny") == "1" ? 0.1f : 0f)
                                   + (b.GetValueSafe("cb.shiny") == "1" ? 0.1f : 0f);

            // With a base chance of 0.05 and both parents shiny, the shiny threshold above is
            // 0.25.
            bool alpha = (ga.Alpha || gb.Alpha) && Rng.Value < 0.1f;  // rare mutation from an alpha parent

            // Child can inherit either parent's traits plus a small chance of a new one.
            var traits = new List<Trait>();
            // Each trait gets its own 40% roll. A trait on both parents gets a second roll if the
            // first fails: 1 - 0.6² = 64%.
            foreach (var t in Genes.Parse(ga.Traits).Concat(Genes.Parse(gb.Traits)))
                if (!traits.Contains(t) && Rng.Value < 0.4f) traits.Add(t);
            // A 15% chance of one extra trait; the flag passed to RandomTrait is true 5% of the
            // time.
            if (Rng.Value < 0.15f)
            {
                var fresh = Genes.RandomTrait(Rng.Value < 0.05f);
                if (!traits.Contains(fresh)) traits.Add(fresh);
            }
            while (traits.Count > 3) traits.RemoveAt(Rng.Range(0, traits.Count));

            // The species comes from formParent, picked at the start independently of the aspect
            // roll.
            var prefab = BaseForm(formParent.GetValueSafe("cb.prefab"));
            var proto = ZNetScene.instance.GetPrefab(prefab);
            var childCh = proto != null ? proto.GetComponent<Character>() : null;
            // Falls back to the parent's stored name when the base prefab isn't in ZNetScene.
            string baseName = childCh != null
                ? childCh.m_name : formParent.GetValueSafe("cb.name");

            // Numbers are written with the invariant culture so they parse the same on any locale.
            var child = new Dictionary<string, string>
            {
                ["cb.core"] = Capture.CoreOf(formParent), ["cb.prefab"] = prefab, ["cb.level"] = "1",
                ["cb.hp"] = "1", ["cb.name"] = baseName, ["cb.tamedname"] = "",
                ["cb.aspect"] = ((int)primary).ToString(), ["cb.shiny"] = shiny ? "1" : "0",
                ["cb.clvl"] = "1", ["cb.xp"] = 0f.ToString(inv), ["cb.friend"] = 10f.ToString(inv),
            };
            // Optional keys are left out entirely rather than stored empty.
            if (secondary != Aspect.None) child["cb.aspect2"] = ((int)secondary).ToString();
            if (traits.Count > 0) child["cb.traits"] = Genes.Join(traits);
            if (alpha) child["cb.alpha"] = "1";
            return child;
        }
    }
}
