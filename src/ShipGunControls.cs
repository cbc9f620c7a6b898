/*
 * Runs before Player.SetControls for the local player while a ship gun is manned: an attack press
 * fires that gun, jumping or moving leaves it, and otherwise movement and every attack flag are
 * cleared.
 */
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace Selnovia;

[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
public static class ShipGunControls
{
    [HarmonyPrefix]
    private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool jump)
    {
        if (__instance != Player.m_localPlayer || ShipGuns.s_manned == null)
        {
            return;
        }
        // A squared length above 0.5 means move input longer than about 0.71, so slight drift does
        // not release the gun; on release the input is left untouched that frame.
        if (jump || movedir.sqrMagnitude > 0.5f)
        {
            ShipGuns.s_manned = null;
            return;
        }
        if (attack)
        {
            ShipGuns.s_manned.TryFire(__instance);
        }
        movedir = Vector3.zero;
        attack = attackHold = secondaryAttack = secondaryAttackHold = false;
    }
}
