using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    // The sea and the world's edge of a wider world. The game keeps its edge 10420 m out: past it
    // swimmers and ships are drawn outward over the edge, and the deep below kills. On a world
    // WorldScale.S wider the land and the sea reach S times further, so the edge moves out with them
    // and the game's own edge only takes over past it.
    public static class WorldScaleWater
    {
        private const float GameEdge = 10420f;
        private static float s_edge = GameEdge;

        /// <summary>Each frame: moves the edge with this world's scale (a world loaded, left, or its scale read from the server).</summary>
        public static void Tick()
        {
            float edge = GameEdge * WorldScale.S;
            if (edge == s_edge) return;
            s_edge = edge;
            Plugin.Log.LogInfo("world size: the sea runs on to the world's edge " + edge.ToString("0") + " m out");
        }

        /// <summary>A spot on a wider world that the game's own edge would claim but that still lies inside this world's.</summary>
        internal static bool Inside(Vector3 at) => WorldScale.S > 1f && new Vector2(at.x, at.z).magnitude < s_edge;
    }

    /// <summary>Swimmers inside a wider world's edge aren't drawn over the game's.</summary>
    [HarmonyPatch(typeof(Player), "EdgeOfWorldKill")]
    public static class WorldScaleWaterPlayer
    {
        static bool Prefix(Player __instance) => !WorldScaleWater.Inside(__instance.transform.position);
    }

    /// <summary>Ships inside a wider world's edge sail on.</summary>
    [HarmonyPatch(typeof(Ship), "ApplyEdgeForce")]
    public static class WorldScaleWaterShip
    {
        static bool Prefix(Ship __instance) => !WorldScaleWater.Inside(__instance.transform.position);
    }
}
