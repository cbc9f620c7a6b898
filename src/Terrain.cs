/*
 * Patches ClutterSystem.Awake to push the grass draw distance past the vanilla 40 m and to scale
 * the LOD distances of each grass renderer by the same ratio, so the grass fades out farther away
 * instead of being cut off.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    // Raises the grass draw distance and scales each grass renderer's LOD
    // distances by the same factor, once per renderer.
    [HarmonyPatch(typeof(ClutterSystem), "Awake")]
    public static class GrassDistance
    {
        /// <summary>
        /// Used as the ratio's divisor, and as the distance when the config entry is absent.
        /// </summary>
        private const float Vanilla = 40f;
        /// <summary>
        /// Kept across Awake calls because the renderers sit on shared prefabs. Without it, each
        /// new ClutterSystem would multiply the same LOD distances again.
        /// </summary>
        private static readonly HashSet<InstanceRenderer> s_scaled = new HashSet<InstanceRenderer>();

        [HarmonyPostfix]
        private static void Postfix(ClutterSystem __instance)
        {
            float dist = Plugin.GrassDistance != null ? Plugin.GrassDistance.Value : Vanilla;
            // A distance at or near vanilla leaves the system untouched.
            if (dist <= 40.5f) return;
            // With a distance of 80 m, the scale is 2 and a 20 to 40 m LOD range becomes 40 to 80
            // m.
            float scale = dist / Vanilla;
            __instance.m_distance = dist;
            int scaled = 0;
            foreach (ClutterSystem.Clutter c in __instance.m_clutter)
            {
                if (c == null || c.m_prefab == null) continue;
                foreach (InstanceRenderer r in c.m_prefab.GetComponentsInChildren<InstanceRenderer>(true))
                {
                    if (!s_scaled.Add(r)) continue;
                    r.m_lodMinDistance *= scale;
                    r.m_lodMaxDistance *= scale;
                    scaled++;
                }
            }
            Plugin.Log.LogInfo(string.Format(
                "grass distance: {0:0} m (vanilla {1:0}), {2} grass type(s) fade further out",
                dist, Vanilla, scaled));
        }
    }
}
