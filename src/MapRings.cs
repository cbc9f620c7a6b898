/*
 * Draws concentric threat rings over both Minimap images. Tick, run repeatedly, rebuilds the ring
 * texture while rings are enabled and the texture is missing or Rings.Width has changed. It then
 * creates one stretched overlay under each map image, once the texture exists. On every call it
 * copies the image's visibility and uvRect, so the overlay shows the same panned and zoomed
 * region. Build centres the texture on the world origin and draws rings at each multiple of the
 * ring width, tinted from green to red.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Selnovia
{
    /// <summary>
    /// Threat-level rings drawn over the minimap and the large map. A ring texture is laid on top of each map
    /// image with the same rect and UVs, so the rings follow panning and zooming.
    /// </summary>
    public static class MapRings
    {
        private static RawImage s_small;
        private static RawImage s_large;
        private static Texture2D s_tex;
        /// <summary>
        /// Starts at -1 so it matches no ring width until the first build.
        /// </summary>
        private static float s_builtWidth = -1f;

        private const int Size = 1024;   // ring texture resolution on the map

        public static void Tick()
        {
            Minimap map = Minimap.instance;
            if (map == null || map.m_mapImageSmall == null || map.m_mapImageLarge == null)
            {
                return;
            }

            bool on = Plugin.RingsEnabled.Value;
            // Rebuilds happen only while rings are on; turning them off keeps the texture and just
            // hides the overlays.
            if (on && (s_tex == null || s_builtWidth != Rings.Width))
            {
                Build(map);
            }

            if (s_small == null && s_tex != null)
            {
                s_small = Overlay(map.m_mapImageSmall);
            }

            if (s_large == null && s_tex != null)
            {
                s_large = Overlay(map.m_mapImageLarge);
            }

            Sync(s_small, map.m_mapImageSmall, on);
            Sync(s_large, map.m_mapImageLarge, on);
        }

        /// <summary>Same rect as the map image it is parented to, ignoring raycasts.</summary>
        private static RawImage Overlay(RawImage under)
        {
            var go = new GameObject("cb_map_rings", typeof(RectTransform));
            // Passing false keeps local layout; full-stretch anchors with zero offsets make the
            // overlay exactly fill the map image.
            go.transform.SetParent(under.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var img = go.AddComponent<RawImage>();
            img.texture = s_tex;
            // Lets clicks and drags pass through to the map underneath.
            img.raycastTarget = false;
            return img;
        }

        private static void Sync(RawImage over, RawImage under, bool on)
        {
            if (over == null)
            {
                return;
            }

            // Hidden whenever the map image itself is hidden; copying uvRect gives the overlay the
            // same visible region.
            over.enabled = on && under.enabled;
            over.uvRect = under.uvRect;
        }

        private static void Build(Minimap map)
        {
            s_builtWidth = Rings.Width;
            // The map texture spans m_textureSize × m_pixelSize world units; for example, 2048 ×
            // 12 / 1024 gives 24 world units per ring pixel.
            float worldPerPixel = map.m_textureSize * map.m_pixelSize / Size;
            // The half-width is 14 world units in texture pixels, but never below 1.2 px; at 24
            // units per pixel, 0.58 is raised to 1.2.
            float lineHalf = Mathf.Max(1.2f, 14f / worldPerPixel);

            if (s_tex == null)
            {
                s_tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    name = "cb_map_rings",
                };
            }

            // A fresh array is fully transparent, so only pixels near a ring get colour.
            var px = new Color32[Size * Size];
            int lastRing = Rings.Names.Length;
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Sample at pixel centres, offset so the texture centre is the world origin.
                    float wx = (x + 0.5f - Size / 2f) * worldPerPixel;
                    float wz = (y + 0.5f - Size / 2f) * worldPerPixel;
                    float d = Mathf.Sqrt(wx * wx + wz * wz);
                    // Nearest ring index; with width 1000, d = 2040 gives ring 2, and a gap of 40
                    // / 24 ≈ 1.67 px exceeds 1.2, so the pixel stays clear.
                    int ring = Mathf.RoundToInt(d / s_builtWidth);
                    // The centre ring 0 and rings at or past the number of names are not drawn.
                    if (ring < 1 || ring >= lastRing)
                    {
                        continue;
                    }

                    float gap = Mathf.Abs(d - ring * s_builtWidth) / worldPerPixel;
                    if (gap > lineHalf)
                    {
                        continue;
                    }

                    // green to red by ring, anti-aliased across the line's half-width
                    float feather = 1f - gap / lineHalf;
                    // t runs from 0 at ring 1 to 1 at ring lastRing − 1; the Max guards against
                    // division by zero with fewer than three names.
                    float t = (ring - 1f) / Mathf.Max(1f, lastRing - 2f);
                    Color c = Color.Lerp(new Color(0.5f, 1f, 0.5f), new Color(1f, 0.25f, 0.2f), t);
                    // Alpha peaks at 150 on the ring line and fades to 0 at the edge of its
                    // half-width.
                    px[y * Size + x] = new Color32((byte)(c.r * 255f), (byte)(c.g * 255f), (byte)(c.b * 255f), (byte)(feather * 150f));
                }
            }

            // The existing texture is overwritten in place, so overlays that already reference it
            // pick up the new rings after Apply.
            s_tex.SetPixels32(px);
            s_tex.Apply();
        }
    }
}
