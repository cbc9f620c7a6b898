/*
 * After each HUD update, every active nameplate gets up to two aspect icons placed beside its
 * text. The dominant aspect is Aspect.None for players, and the recessive one is looked up only
 * when a dominant exists and is cleared if it matches. Get finds or creates a child Image per slot
 * and hides it when no sprite exists. Place then sizes and positions it from the text's bounds.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Selnovia;

// Shows each visible character's aspect affinity (dominant) and heritage
// affinity (recessive) as icons to the left of the nameplate text. The
// recessive icon is drawn smaller, further left than the dominant one.
[HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
public static class NameIcons
{
    private const string IconName = "cb_aspect_icon";
    private const string Icon2Name = "cb_aspect_icon2";

    [HarmonyPostfix]
    private static void Postfix(EnemyHud __instance)
    {
        foreach (var kv in __instance.m_huds)
        {
            var hud = kv.Value;
            if (hud == null || hud.m_character == null || hud.m_name == null || hud.m_gui == null) continue;
            if (!hud.m_gui.activeSelf) continue;

            var c = hud.m_character;
            var dominant = c.IsPlayer() ? Aspect.None : Aspects.Get(c);
            var recessive = dominant == Aspect.None ? Aspect.None : Genes.Second(c);
            if (recessive == dominant) recessive = Aspect.None;

            var parent = hud.m_name.transform;
            var img1 = Get(parent, IconName, dominant);
            var img2 = Get(parent, Icon2Name, recessive);
            // Without a dominant icon there is nothing to anchor against.
            if (img1 == null) continue;

            // This refreshes textBounds for the current text before they are read; an empty text
            // gives zero size, so the position falls back to the origin.
            hud.m_name.ForceMeshUpdate();
            var textBounds = hud.m_name.textBounds;
            // For example, fontSize 10 gives 18, which is raised to 20, and fontSize 20 gives 36.
            var size = Mathf.Max(20f, hud.m_name.fontSize * 1.8f);
            var leftX = textBounds.size.x > 0 ? textBounds.min.x : 0f;
            var cy = textBounds.size.y > 0 ? textBounds.center.y : 0f;

            // icon1 (dominant) just left of the text, icon2 (recessive) smaller and left of icon1.
            Place(img1, size, leftX - 4f - size * 0.5f, cy);
            // With size 36 and leftX -50, icon1 spans -90 to -54 and icon2 (25.2 wide, centred at
            // -106.6) spans -119.2 to -94, leaving a 4-unit gap.
            if (img2 != null)
                Place(img2, size * 0.7f, leftX - 8f - size - size * 0.35f, cy);
        }
    }

    private static Image Get(Transform parent, string name, Aspect a)
    {
        var t = parent.Find(name);
        var sprite = AspectIcons.Get(a);
        if (sprite == null)
        {
            if (t != null) t.gameObject.SetActive(false);
            return null;
        }

        Image img;
        if (t == null)
        {
            // The RectTransform is required because Place casts the transform to it.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            img = go.AddComponent<Image>();
            // This keeps the icons from intercepting pointer input.
            img.raycastTarget = false;
            img.preserveAspect = true;
        }
        else
        {
            img = t.GetComponent<Image>();
            t.gameObject.SetActive(true);
        }
        if (img.sprite != sprite) img.sprite = sprite;
        return img;
    }

    private static void Place(Image img, float size, float x, float y)
    {
        var rt = (RectTransform)img.transform;
        var parentRT = (RectTransform)rt.parent;
        // Anchoring at the parent's pivot measures anchoredPosition from the same origin as the
        // text's local textBounds.
        rt.anchorMin = rt.anchorMax = parentRT.pivot;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(size, size);
        rt.anchoredPosition = new Vector2(x, y);
    }
}
