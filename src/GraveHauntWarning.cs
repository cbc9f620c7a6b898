/*
 * Harmony runs this after each Player.Update and calls GraveHaunt.Ensure only when the updated
 * Player is the local player.
 */
namespace Selnovia
{
    [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
    public static class GraveHauntAttach
    {
        [HarmonyLib.HarmonyPostfix]
        static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
                GraveHaunt.Ensure();
        }
    }
}
