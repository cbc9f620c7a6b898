using HarmonyLib;
using UnityEngine;

namespace Selnovia;

// The local player publishes the worn 5-slot dye (helmet/chest/legs/cape/shield) on the
// player's ZDO every half second, writing only on change, so remote clients can read it.
[HarmonyPatch(typeof(Player), "Update")]
public static class DyeShare
{
    static float s_next;
    [HarmonyPostfix]
    static void Postfix(Player __instance)
    {
        // Only the local player publishes, at most twice a second.
        if (__instance != Player.m_localPlayer || Time.time < s_next) return;
        s_next = Time.time + 0.5f;
        ZNetView nv = __instance.m_nview;
        // Only the ZDO owner writes it.
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
        string w = Dye.WornString(__instance);
        // Written only when the string differs.
        if (nv.GetZDO().GetString(Dye.ZWorn, "") != w) nv.GetZDO().Set(Dye.ZWorn, w);
    }
}
