using HarmonyLib;

namespace Selnovia
{
    /// <summary>
    /// Hooks the seasonality flip during scene load.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class MythicFoliageStart
    {
        /// <summary>
        /// Runs after other Awake postfixes.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            // Failures are logged as warnings instead of propagating out of ZNetScene.Awake.
            try { MythicFoliage.HookSeasonality(); }
            catch (System.Exception exception) { Plugin.Log.LogWarning("mythic foliage: " + exception.Message); }
        }
    }

    /// <summary>Client hook: starts the mythic foliage once the local player spawns.</summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class MythicFoliageSpawn
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            // OnSpawned runs for every Player, so only the local player starts the foliage.
            if (__instance != Player.m_localPlayer) return;
            try { MythicFoliage.Start(); }
            catch (System.Exception exception) { Plugin.Log.LogWarning("mythic foliage: " + exception.Message); }
        }
    }
}
