using HarmonyLib;

namespace Selnovia;

// Crew of an enemy ship drop a player target who is not at sea. Otherwise crews chase players standing on the shore, which they
// cannot reach from the ship.
[HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
public static class EnemyCrewTargets
{
    private static readonly AccessTools.FieldRef<MonsterAI, Character> s_target =
        AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

    [HarmonyPostfix]
    private static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
    {
        var tPlayer = s_target(__instance) as Player;
        if (tPlayer == null || EnemyShips.AtSea(tPlayer)) return;
        var view = __instance.GetComponent<ZNetView>();
        // A ZCrew value of 0 means the creature is not ship crew, so only crew lose shore targets.
        if (view == null || !view.IsValid() || view.GetZDO().GetInt(EnemyShips.ZCrew, 0) == 0) return;
        // The target and both sense flags are cleared together, so this update gives the AI no
        // player to pursue.
        s_target(__instance) = null;
        canHearTarget = false;
        canSeeTarget = false;
    }
}
