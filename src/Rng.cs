using BepInEx;

namespace Selnovia
{
    /// <summary>Our own random source, kept apart from UnityEngine.Random so the two
    /// names never clash where both namespaces are in use.</summary>
    public static class Rng
    {
        private static readonly System.Random s_r = new System.Random();
        public static float Value => (float)s_r.NextDouble();
        public static int Range(int min, int maxExclusive) => s_r.Next(min, maxExclusive);
        public static float Range(float min, float max) => min + (float)s_r.NextDouble() * (max - min);
    }
}
