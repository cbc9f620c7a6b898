using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
  [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
  public static class MountDrive
  {
    [HarmonyPrefix]
    private static void Prefix(MonsterAI __instance)
    {
      var mount = __instance.GetComponent<CoreMount>();
      if (mount == null || !mount.Ridden) return;  // if not being ridden, it's not our business at all
      __instance.m_targetCreature = null;
      __instance.m_targetStatic = null;  // vanilla threat state of this animal is useless, we only drive it
    }
    
    [HarmonyPostfix]
    private static void Postfix(MonsterAI __instance, ref bool __result)
    {
      var mount = __instance.GetComponent<CoreMount>();
      if (mount == null || !mount.Ridden) return;  // if not being ridden, it's not our business at all

      // Drive runs after the vanilla update, so its steering overrides whatever movement vanilla
      // set this frame.
      mount.Drive();
      // Overrides the vanilla return value, so every ridden update reports true.
      __result = true;
    }
  }
  
  [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
  public static class MountAttackInput
  {
    [HarmonyPrefix]
    private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, 
      ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump)
    {
      // Only the local player's input should be intercepted
      if (__instance != Player.m_localPlayer || !(__instance.GetDoodadController() is CoreMount mount)) return;
      
      // When the mount can land, pressing jump (as taking off or landing) is intercepted.
      if (jump && mount.CanLand)
      {
        mount.ToggleFlight();
        // Cleared so the player does not also jump on the same press.
        jump = false;
      }

      if (attack)
      {
        mount.Attack();
      }

      if (block || secondaryAttack)
      {
        mount.Special();
      }

      // Reset all combat controls to avoid side effect when the player is riding the mount.
      block = false;
      blockHold = false;
      attack = false;
      attackHold = false;
      secondaryAttack = false;
      secondaryAttackHold = false;
    }
  }

  [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateTakeoffLanding))]
  public static class MountNoAutoLanding
  {
    [HarmonyPrefix]
    private static bool Prefix(BaseAI __instance)
    {
      var mount = __instance.GetComponent<CoreMount>();
      // Returning false skips the vanilla takeoff and landing logic while ridden, so a ridden
      // mount never lands or takes off on its own and flight changes only through ToggleFlight.
      return mount == null || !mount.Ridden;
    }
  }
}
