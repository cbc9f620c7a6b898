/*
 * Harmony postfix on Hud.Update that passes the Hud instance to RavenHud.Ensure after every
 * update.
 */
using BepInEx;
using UnityEngine;

namespace Selnovia
{
    [HarmonyLib.HarmonyPatch(typeof(Hud), "Update")]
    public static class RavenHudBuild
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(Hud __instance) => RavenHud.Ensure(__instance);
    }
}
