using System.Collections.Generic;

namespace Selnovia
{
    /// <summary>Keeps a land companion or worker out of deep water: its AI avoids water.
    /// Fliers and the sea's own creatures are left as they are.</summary>
    public static class LandWalk
    {
        private static readonly HashSet<string> s_swimmers = new HashSet<string>
        {
            "Serpent", "BonemawSerpent", "Leech", "Shark_TW", "Seal", "BabySeal",
        };

        public static void Apply(Character c)
        {
            if (c == null || c.m_flying || s_swimmers.Contains(Utils.GetPrefabName(c.gameObject))) return;
            BaseAI ai = c.GetBaseAI();
            if (ai != null) ai.m_avoidWater = true;
        }
    }
}
