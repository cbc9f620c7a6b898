using HarmonyLib;
using UnityEngine;

namespace Selnovia {

  // The wisp's revive: the blow that would kill you is refused, so you stay
  // downed until the wisp reaches you shortly after. Only for the local player.
  [HarmonyPatch(typeof(Character), "SetHealth")]
  public static class WispRevive {
    [HarmonyPrefix]
    static void Prefix(Character __instance, ref float health) {
      // Only a hit that would leave the local, still living player at zero or below is considered;
      // any other hit is left alone.
      if (health > 0f || !(__instance is Player p) || p != Player.m_localPlayer
          || p.IsDead())
        return;
      if (p.GetHealth() <= 0f) return;          // already down; one chance
      // Setting 1 keeps the player above zero; if TrySave fails, the killing value stands and the
      // death goes ahead.
      if (WispPowers.TrySave(p)) health = 1f;
    }
  }

  // While you lie downed you can't move, fight or dodge.
  [HarmonyPatch(typeof(Player), "SetControls")]
  public static class WispReviveDowned {
    [HarmonyPrefix]
    static void Prefix(Player __instance,
      ref Vector3 movedir, ref bool attack, ref bool attackHold,
      ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block,
      ref bool blockHold, ref bool jump, ref bool crouch, ref bool run,
      ref bool autoRun, ref bool dodge) {
      if (__instance != Player.m_localPlayer || !WispPowers.Downed) return;
      // If the wisp hasn't come a while after the fall (or at once, with no
      // wisp bonded), the standing starts anyway.
      if (!WispPowers.Reviving && (Time.time - WispPowers.s_downSince > 12f
          || (Time.time - WispPowers.s_downSince > 1f && !MythicWisps.HasBonded)))
        WispPowers.BeginRevive(MythicWisps.HasBonded
          ? "the wisp took too long" : "no wisp to come");
      if ((WispPowers.Reviving && Time.time >= WispPowers.s_downUntil) || __instance.IsDead()) {
        WispPowers.GetUp(__instance); // on your feet before a leftover death can lie you down
        return;
      }
      // The inputs are cleared on every call while downed and not yet standing.
      movedir = Vector3.zero;
      attack = attackHold = secondaryAttack = secondaryAttackHold = block
        = blockHold = jump = crouch = run = autoRun = dodge = false;
    }
  }
  [HarmonyPatch(typeof(Character), "ApplyDamage")]
  public static class WispReviveShield {
    /// <summary>
    /// Returning false skips ApplyDamage for the local player until s_shieldUntil; other characters
    /// are always hit.
    /// </summary>
    [HarmonyPrefix]
    static bool Prefix(Character __instance) {
      // Skip the hit before any damage numbers are drawn.
      return __instance != Player.m_localPlayer
             || Time.time >= WispPowers.s_shieldUntil;
    }
  }
}
