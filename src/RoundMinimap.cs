using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Selnovia
{
    [HarmonyLib.HarmonyPatch(typeof(Minimap), "Start")]
    public static class RoundMinimap
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(Minimap __instance)
        {
            // A missing config entry counts as enabled.
            if (Plugin.RoundMinimap != null && !Plugin.RoundMinimap.Value) return;
            // Errors are logged rather than thrown, so a failure here cannot break Minimap.Start.
            try { Apply(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("round minimap: " + e); }
        }

        private static void Apply(Minimap mm)
        {
            RectTransform map = mm.m_mapImageSmall != null ? mm.m_mapImageSmall.rectTransform : null;
            if (map == null) { Plugin.Log.LogWarning("round minimap: no small map image"); return; }

            // Log what we are binding to: the map's place and whether its material can be masked.
            Material mat = mm.m_mapImageSmall.material;
            Plugin.Log.LogInfo("round minimap: map '" + map.name + "' under '" + map.parent?.name
                + "', shader '" + (mat != null ? mat.shader.name : "none") + "' "
                + (mat != null && mat.HasProperty("_Stencil") ? "supports" : "does NOT support")
                + " masking, size " + map.rect.size);

            // Hide every square backing behind the map, in its parent and the parent above.
            // Only the near-square images sitting directly around the map.
            RectTransform band = map.parent as RectTransform;
            if (band != null)
            {
                // This includes inactive children, but only the band itself or its direct children
                // are tested.
                foreach (Image img in band.GetComponentsInChildren<Image>(true))
                    if (img.transform == band || img.transform.parent == band)
                        if (Covers(img.rectTransform, map)) Hide(img);
                RectTransform frame = band.parent as RectTransform;
                if (frame != null)
                    foreach (Image img in frame.GetComponentsInChildren<Image>(true))
                        if (img.transform == frame || img.transform.parent == frame)
                            if (Covers(img.rectTransform, map)) Hide(img);
            }
            foreach (Image own in map.GetComponents<Image>()) own.enabled = false;

            // Wrap reparents the map under a new circle, so from here map.parent is that circle
            // and not the band.
            Wrap(map, map);
            // The sync component is added after wrapping and sits on the map object itself.
            map.gameObject.AddComponent<MinimapMaskSync>().Map = mm;

            // Pins are clipped by a circle sized to the map, not to their own roots, so they cut
            // off at the same rim.
            if (mm.m_pinRootSmall != null) Wrap(mm.m_pinRootSmall, map);
            if (mm.m_pinNameRootSmall != null) Wrap(mm.m_pinNameRootSmall, map);

            // Two levels up is the map's parent from before Wrap, where the circle now sits.
            RectTransform parent = (RectTransform)map.parent.parent;

            // Ring over the rim, so the disc has a bezel.
            RectTransform ringRt = NewRect("CB_MinimapRing", parent);
            // Drawn last so the bezel covers the map and pins.
            ringRt.SetAsLastSibling();
            // The ring is 13% larger than the disc so its bezel overhangs the rim.
            PlaceOver(ringRt, map, 1.13f);
            Image ring = ringRt.gameObject.AddComponent<Image>();
            ring.sprite = HudArt.Ring;
            ring.raycastTarget = false;
            // Letters sit at 88% of the ring's half width. A ring 226 wide puts them about 99.4
            // from the center.
            float radius = ringRt.sizeDelta.x * 0.5f * 0.88f;

            // Compass points. N in red, the rest in bone, each with a dark outline.
            foreach (var d in new (string L, float ang, Color col)[]
            {
                ("N", 90f, new Color(1f, 0.32f, 0.22f)),
                ("E", 0f,  new Color(0.98f, 0.90f, 0.72f)),
                ("S", 270f, new Color(0.98f, 0.90f, 0.72f)),
                ("W", 180f, new Color(0.98f, 0.90f, 0.72f)),
            })
            {
                RectTransform ch = NewRect("CB_Compass" + d.L, ringRt);
                ch.pivot = ch.anchorMin = ch.anchorMax = new Vector2(0.5f, 0.5f);
                ch.sizeDelta = new Vector2(30, 30);
                // Angles run counterclockwise from +x, so 90 is up, which puts N at the top.
                Vector2 o = new Vector2(Mathf.Cos(d.ang * Mathf.Deg2Rad), Mathf.Sin(d.ang * Mathf.Deg2Rad)) * radius;
                ch.anchoredPosition = o;
                Text t = ch.gameObject.AddComponent<Text>();
                t.font = Jotunn.Managers.GUIManager.Instance.AveriaSerifBold;
                t.text = d.L;
                t.fontSize = d.L == "N" ? 24 : 20;
                t.fontStyle = FontStyle.Bold;
                t.alignment = TextAnchor.MiddleCenter;
                t.color = d.col;
                t.raycastTarget = false;
                t.horizontalOverflow = HorizontalWrapMode.Overflow;
                t.verticalOverflow = VerticalWrapMode.Overflow;
                Outline drop = ch.gameObject.AddComponent<Outline>();
                drop.effectColor = new Color(0.05f, 0.03f, 0.02f, 0.95f);
                drop.effectDistance = new Vector2(1.4f, -1.4f);
                // A second outline offset the opposite way thickens the edge on all sides.
                Outline keyline = ch.gameObject.AddComponent<Outline>();
                keyline.effectColor = new Color(0.05f, 0.03f, 0.02f, 0.8f);
                keyline.effectDistance = new Vector2(-1f, 1f);
            }

            // The biome name goes just under the disc.
            if (mm.m_biomeNameSmall != null)
            {
                RectTransform bn = (RectTransform)mm.m_biomeNameSmall.transform;
                // World position is kept so the label does not jump before it is placed below.
                bn.SetParent(parent, true);
                bn.SetAsLastSibling();
                bn.pivot = new Vector2(0.5f, 1f);
                // With a top pivot, the label hangs from a point 9% of the map's height below the
                // map's bottom edge, in world units.
                bn.position = map.TransformPoint(new Vector3(
                    map.rect.center.x, map.rect.yMin, 0f))
                    - new Vector3(0f, map.rect.height * 0.09f * map.lossyScale.y, 0f);
                mm.m_biomeNameSmall.alignment = TextAlignmentOptions.Top;
                MinimapClock.Add(bn);
            }

            Plugin.Log.LogInfo("round minimap: on");
        }

        /// <summary>A circle the same size and place as the map, masking what it wraps.</summary>
        private static void Wrap(RectTransform rt, RectTransform map)
        {
            RectTransform w = NewRect("CB_MinimapCircle", rt.parent);
            // The circle takes the wrapped rect's sibling index, so draw order among siblings is
            // unchanged.
            w.SetSiblingIndex(rt.GetSiblingIndex());
            PlaceOver(w, map, 1f);
            Image img = w.gameObject.AddComponent<Image>();
            img.sprite = HudArt.Disc;
            img.raycastTarget = false;
            // The disc only clips and is never drawn itself.
            w.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            rt.SetParent(w, true);
        }

        private static RectTransform NewRect(string n, Transform parent)
        {
            var go = new GameObject(n, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>Size and place by the map's own rect, scaled by the ratio of the two
        /// parents' scales, so the scale difference between them drops out.</summary>
        private static void PlaceOver(RectTransform rt, RectTransform map, float k)
        {
            // Anchored at the disc's own center, so pivot and center are the same thing.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            Vector3 pScale = rt.parent.lossyScale, mScale = map.lossyScale;
            // A zero parent scale falls back to 1 to avoid dividing by zero. With a map lossy
            // scale of 2 and a parent scale of 1, the size doubles in parent units.
            float ax = pScale.x != 0 ? mScale.x / pScale.x : 1f;
            float ay = pScale.y != 0 ? mScale.y / pScale.y : 1f;
            rt.sizeDelta = new Vector2(map.rect.width * ax, map.rect.height * ay) * k;
            rt.position = map.TransformPoint(map.rect.center);
        }

        private static void Hide(Image img)
        {
            // Already disabled images are skipped, so each hide is logged once.
            if (!img.enabled) return;
            img.enabled = false;
            Plugin.Log.LogInfo("round minimap: hid square '" + img.name + "' (" + img.rectTransform.rect.size + ")");
        }

        /// <summary>
        /// A 10% tolerance lets backings slightly smaller than the map count, and the map never
        /// matches itself.
        /// </summary>
        private static bool Covers(RectTransform a, RectTransform map)
            => a != map && a.rect.width >= map.rect.width * 0.9f
                        && a.rect.height >= map.rect.height * 0.9f;
    }

    /// <summary>When the small map's live material differs from the map shader material, copy
    /// the shader material's properties onto it each frame while keeping the live material's
    /// stencil values, so the map and the pins keep masking.</summary>
    public class MinimapMaskSync : MonoBehaviour
    {
        public Minimap Map;
        // Only the numeric mask state is kept across the copy.
        private static readonly string[] Keep = { "_Stencil", "_StencilComp", "_StencilOp",
                                                  "_StencilReadMask", "_StencilWriteMask", "_ColorMask" };
        /// <summary>
        /// This array is sized to match Keep.
        /// </summary>
        private readonly float[] m_saved = new float[6];

        private void LateUpdate()
        {
            if (Map == null || Map.m_mapImageSmall == null) return;
            Material shader = Map.m_mapSmallShader;
            Material mat = Map.m_mapImageSmall.materialForRendering;
            // If the live material is the shader material itself, there is nothing to copy.
            if (shader == null || mat == null || mat == shader) return;

            for (int i = 0; i < Keep.Length; i++)
                m_saved[i] = mat.HasProperty(Keep[i]) ? mat.GetFloat(Keep[i]) : 0f;
            mat.CopyPropertiesFromMaterial(shader);
            for (int i = 0; i < Keep.Length; i++)
                if (mat.HasProperty(Keep[i])) mat.SetFloat(Keep[i], m_saved[i]);
        }
    }
}
