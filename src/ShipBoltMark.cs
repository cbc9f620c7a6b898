/*
 * Marks a projectile as a ship bolt with a tier and, after the game's Projectile.OnHit runs, turns
 * its first hit into a ShipGuns impact at the hit point, logging any failure as a warning.
 */
using System;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace Selnovia;

public class ShipBoltMark : MonoBehaviour
{
    internal bool Done;
    internal int Tier = 1;
}

[HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
public static class ShipBoltImpact
{
    [HarmonyPostfix]
    private static void Postfix(Projectile __instance, Vector3 hitPoint, bool water, Vector3 normal)
    {
        ShipBoltMark mark = __instance != null ? __instance.GetComponent<ShipBoltMark>() : null;
        if (mark == null || mark.Done)
        {
            return;
        }
        // Set before the impact call, so a later OnHit on the same projectile is skipped even when
        // the impact throws.
        mark.Done = true;
        try
        {
            ShipGuns.Impact(hitPoint, normal, water, mark.Tier);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("ship bolt impact: " + e.Message);
        }
    }
}
