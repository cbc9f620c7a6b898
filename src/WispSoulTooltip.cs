/*
 * Adds to a wisp soul's tooltip a dot in its stored colour, its rolled gifts or a placeholder,
 * and, when revives are on, whether the local player's revive is resting or ready.
 */
using HarmonyLib;
using UnityEngine;

namespace Selnovia {

  // Hovering over the soul shows what it gives you.
  [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] {
    typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
  public static class WispSoulTooltip {
    [HarmonyPostfix]
    static void Postfix(ItemDrop.ItemData item, ref string __result) {
      if (!WispSoul.Is(item)) return;
      var col = WispSoul.ColorOf(item);
      var desc = WispPowers.Describe(item);
      // Describe gives an empty string until the soul has rolled perks, and each entry it returns
      // starts with its own newline.
      __result += $"\n\n<color=#{ColorUtility.ToHtmlStringRGB(col)}>●</color> "
        + "This wisp's gifts:"
        + (desc.Length > 0
           ? desc
           : "\n<color=#888888>(revealed when you carry it)</color>");
      // With no player or no stored timer, ReviveLeft is 0, so the tooltip reads ready; 90 s left
      // shows as 2 min.
      float left = WispPowers.ReviveLeft(Player.m_localPlayer);
      if (Plugin.WispReviveDays != null && Plugin.WispReviveDays.Value > 0f)
        __result += left > 0f
          ? $"\n<color=#9bb8ff>Resting: can save you again in {left / 60:0} min</color>"
          : "\n<color=#9be37a>Ready to save you from a killing blow</color>";
    }
  }
}
