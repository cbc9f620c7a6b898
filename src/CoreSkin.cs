using HarmonyLib;
using UnityEngine;

namespace Selnovia;

/// <summary>Applies a core skin (materials, light colour and trail gradient) to the crystal meshes under an object.</summary>
public class CoreSkin : MonoBehaviour, IEquipmentVisual
{
    public int BaseSkin;
    /// <summary>
    /// -1 means no skin applied yet. NonSerialized keeps Unity from copying the value into an
    /// instantiated clone, so each copy starts at -1.
    /// </summary>
    [System.NonSerialized] public int Applied = -1;

    public void Setup(int style)
    {
        // Style 0 falls back to BaseSkin, so skin 0 can only be chosen through BaseSkin.
        Applied = style == 0 ? BaseSkin : style;
        Apply(gameObject, Applied);
    }

    public static void Apply(GameObject root, int style)
    {
        // An index out of range or a null material set leaves the object untouched.
        if (style < 0 || style >= CoreSkins.Count || CoreSkins.Materials[style] == null) return;
        var mats = CoreSkins.Materials[style];
        foreach (var mr in root.GetComponentsInChildren<MeshRenderer>(true))
        {
            var mf = mr.GetComponent<MeshFilter>();
            // Only renderers that show the core mesh are reskinned; other meshes under the root
            // keep their materials.
            if (mf == null || mf.sharedMesh != SoulCoreItems.CoreMesh) continue;
            // The material count must match the renderer's slots, or the renderer is skipped.
            if (mr.sharedMaterials.Length == mats.Length) mr.sharedMaterials = mats;
        }
        foreach (var l in root.GetComponentsInChildren<Light>(true)) l.color = CoreSkins.Glow[style];
        foreach (var tr in root.GetComponentsInChildren<TrailRenderer>(true))
        {
            var c = CoreSkins.Glow[style];
            var g = new Gradient();
            // The trail head is halfway between the glow and white, and it fades from 0.9 alpha to
            // 0 at the tail. A red glow (1,0,0) gives a head of (1,0.5,0.5).
            g.SetKeys(new[] { new GradientColorKey(Color.Lerp(c, Color.white, .5f), 0f), new GradientColorKey(c, 1f) },
                      new[] { new GradientAlphaKey(.9f, 0f), new GradientAlphaKey(0f, 1f) });
            tr.colorGradient = g;
        }
    }
}

/// <summary>Held cores: the owner stores the skin of the core in the right hand on the ZDO, and every
/// client applies it to the right-hand visual instance.</summary>
[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateVisuals))]
public static class SkinHeldCore
{
    private static readonly int ZHandSkin = "cb_handskin".GetStableHashCode();

    [HarmonyPostfix]
    private static void Postfix(VisEquipment __instance)
    {
        var znv = __instance.m_nview;
        var z = znv != null ? znv.GetZDO() : null;
        if (z == null) return;
        if (znv.IsOwner())
        {
            // only a right-hand item whose drop prefab carries a skin gets a value; anything else clears it
            var h = __instance.GetComponent<Humanoid>();
            var r = h != null ? h.m_rightItem : null;
            int want = r?.m_dropPrefab != null && r.m_dropPrefab.GetComponent<CoreSkin>() != null
                ? CoreSkins.IndexFor(r) : -1;
            // The ZDO is written only when the value changes.
            if (z.GetInt(ZHandSkin, -1) != want) z.Set(ZHandSkin, want);
        }
        var go = __instance.m_rightItemInstance;
        if (go == null) return;
        var skin = go.GetComponentInChildren<CoreSkin>();
        if (skin == null) return;
        int s = z.GetInt(ZHandSkin, -1);
        // -1 leaves the visual as it is. The Applied check stops the skin from being reapplied on
        // every UpdateVisuals call.
        if (s >= 0 && skin.Applied != s) { skin.Applied = s; CoreSkin.Apply(skin.gameObject, s); }
    }
}

/// <summary>A thrown core wears the skin of the item it was thrown from.</summary>
[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
public static class SkinThrownCore
{
    [HarmonyPostfix]
    private static void Postfix(Projectile __instance, ItemDrop.ItemData item)
    {
        // Only projectiles that carry the soul core marker are skinned.
        if (__instance.GetComponent<SoulCoreProjectileMarker>() == null || item == null) return;
        CoreSkin.Apply(__instance.gameObject, CoreSkins.IndexFor(item));
    }
}
