using System;
using System.Collections.Generic;
using UnityEngine;

namespace Selnovia
{
    /// <summary>
    /// Violet grass: clones the Meadows grass clutter layers with a violet-repainted material and
    /// splits each layer's fractal noise band between the green original and the violet clone, so
    /// the meadows show patches of both. Season changes to a green material are carried over to its
    /// violet twin.
    /// </summary>
    public static class MythicGrass
    {
        /// <summary>
        /// Set before the fraction check, so a zero violet fraction also counts as done and Setup
        /// never runs twice.
        /// </summary>
        private static bool s_done;
        /// <summary>Inactive holder for the violet template prefabs.</summary>
        private static GameObject s_holder;
        /// <summary>Green → violet twins, for the season hook.</summary>
        private static readonly Dictionary<Material, Material> s_violet = new Dictionary<Material, Material>();
        /// <summary>
        /// Texture instance ids already logged by the season hook, so each season texture is logged
        /// once.
        /// </summary>
        private static readonly HashSet<int> s_logged = new HashSet<int>();
        /// <summary>Violet copy → last green texture it was derived from (season cycling).</summary>
        private static readonly Dictionary<Material, int> s_last = new Dictionary<Material, int>();

        public static void Setup()
        {
            // Without a ClutterSystem the flag stays unset, so a later call can still run the
            // setup.
            if (s_done || ClutterSystem.instance == null) return;
            s_done = true;
            // A missing config entry falls back to 45% violet; the value is clamped to 0..1.
            float violetFraction = Plugin.MythicGrassViolet != null ? Mathf.Clamp01(Plugin.MythicGrassViolet.Value) : 0.45f;
            if (violetFraction <= 0.001f) return;
            // ~30 m patches.
            float patchSize = Plugin.MythicGrassPatchSize != null ? Mathf.Max(4f, Plugin.MythicGrassPatchSize.Value) : 30f;
            // Noise split used for layers that had no noise of their own.
            float patchThreshold = Mathf.Lerp(0.78f, 0.22f, violetFraction);

            // Clones are gathered in their own list and appended after the loop, because adding to
            // m_clutter while iterating it would throw.
            List<ClutterSystem.Clutter> layers = ClutterSystem.instance.m_clutter;
            List<ClutterSystem.Clutter> clones = new List<ClutterSystem.Clutter>();
            foreach (ClutterSystem.Clutter layer in layers)
            {
                if (layer == null || !layer.m_enabled || layer.m_prefab == null) continue;
                // A bitmask test: layers that cover Meadows among other biomes count too, and the
                // clone copies the whole biome mask.
                if ((layer.m_biome & Heightmap.Biome.Meadows) == 0) continue;

                InstanceRenderer renderer = layer.m_prefab.GetComponentInChildren<InstanceRenderer>(true);
                Material mat = renderer != null ? renderer.m_material : null;
                Texture tex = mat != null ? (mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null) : null;
                Plugin.Log.LogInfo($"mythic grass: Meadows layer '{layer.m_name}' prefab {layer.m_prefab.name}, instanced {layer.m_instanced}, renderer {renderer != null}, material '{mat?.name}', texture '{tex?.name}', noise {layer.m_fractalScale}");

                // Only layers whose material, prefab or name mentions grass are cloned.
                string id = ((mat != null ? mat.name : "") + " " + layer.m_prefab.name + " " + layer.m_name).ToLowerInvariant();
                // The repaint needs both the material and its _MainTex texture; MakeViolet relies
                // on this check.
                if (mat == null || tex == null || id.IndexOf("grass", StringComparison.Ordinal) < 0) continue;
                Material violet = MakeViolet(mat);
                if (violet == null) continue;

                // The template lives under the inactive holder, with its renderers pointed at the
                // violet material.
                GameObject template = UnityEngine.Object.Instantiate(layer.m_prefab, Holder().transform);
                template.name = layer.m_prefab.name + "_mythic";
                // Only sets the template's own flag; it still renders nothing while the holder is
                // inactive.
                template.SetActive(true);
                // Includes inactive children, so every renderer in the template gets the violet
                // material.
                foreach (InstanceRenderer templateRenderer in template.GetComponentsInChildren<InstanceRenderer>(true))
                    templateRenderer.m_material = violet;

                // A layer without noise gets one, so its grass grows in patches of about patchSize.
                bool hadNoise = layer.m_fractalScale > 0f;
                if (!hadNoise)
                {
                    // Example: patchSize 30 gives a scale of about 3.33; the floor of 4 m caps the
                    // scale at 25.
                    layer.m_fractalScale = 100f / patchSize;     // noise frequency: patches of ~patchSize
                    layer.m_fractalOffset = 37.1f;
                    layer.m_fractalTresholdMin = 0f;
                    layer.m_fractalTresholdMax = 1f;             // whole noise range
                }
                // Example with noise 0.2..0.8 and 45% violet: cloneMax = 0.8 - 0.6 * 0.45 = 0.53,
                // so violet takes 0.53..0.8 and green keeps 0.2..0.53.
                float baseMin = layer.m_fractalTresholdMin, baseMax = layer.m_fractalTresholdMax;
                // The clone takes the upper part of the noise band.
                float cloneMax = hadNoise ? Mathf.Lerp(baseMax, baseMin, violetFraction) : patchThreshold;
                // Every placement field is copied, so violet grows exactly where the green layer
                // would; only the noise band differs.
                ClutterSystem.Clutter clone = new ClutterSystem.Clutter
                {
                    m_name = layer.m_name + "_mythic",
                    m_enabled = true,
                    m_biome = layer.m_biome,
                    m_instanced = layer.m_instanced,
                    m_prefab = template,
                    m_amount = layer.m_amount,
                    m_onUncleared = layer.m_onUncleared, m_onCleared = layer.m_onCleared,
                    m_minVegetation = layer.m_minVegetation, m_maxVegetation = layer.m_maxVegetation,
                    m_scaleMin = layer.m_scaleMin, m_scaleMax = layer.m_scaleMax,
                    m_maxTilt = layer.m_maxTilt, m_minTilt = layer.m_minTilt,
                    m_maxAlt = layer.m_maxAlt, m_minAlt = layer.m_minAlt,
                    m_snapToWater = layer.m_snapToWater, m_terrainTilt = layer.m_terrainTilt,
                    m_randomOffset = layer.m_randomOffset,
                    m_minOceanDepth = layer.m_minOceanDepth, m_maxOceanDepth = layer.m_maxOceanDepth,
                    m_inForest = layer.m_inForest, m_forestTresholdMin = layer.m_forestTresholdMin, m_forestTresholdMax = layer.m_forestTresholdMax,
                    m_fractalScale = layer.m_fractalScale, m_fractalOffset = layer.m_fractalOffset,
                    m_fractalTresholdMin = cloneMax, m_fractalTresholdMax = baseMax
                };
                // The original green layer keeps the lower part.
                layer.m_fractalTresholdMax = cloneMax;
                // The green band now ends where the clone's begins, so a spot shows one colour,
                // not both.
                clones.Add(clone);
                // Keyed by the green material; if several layers share it, the last violet built
                // is the one the season hook updates.
                s_violet[mat] = violet;
            }

            layers.AddRange(clones);
            // Drops the clutter already placed so it is rebuilt with the new layers and the split
            // bands.
            ClutterSystem.instance.ClearAll();
            Plugin.Log.LogInfo($"mythic grass: {clones.Count} Meadows grass layer(s) now drift green and violet ({violetFraction:P0} violet, ~{patchSize:0} m patches)");
        }

        private static GameObject Holder()
        {
            // Created once and kept across scene loads, so the templates stay reachable from the
            // clutter list.
            if (s_holder != null) return s_holder;
            s_holder = new GameObject("CB_MythicGrassTemplates");
            // Inactive, so the template prefabs under it never render or run on their own.
            s_holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_holder);
            return s_holder;
        }

        // ----- Season follow-up -----

        internal static void OnSeasonChanged(Material green)
        {
            // Only green materials that got a violet twin in Setup are followed.
            if (green == null || !s_violet.TryGetValue(green, out Material violet)) return;
            Texture src = green.HasProperty("_MainTex") ? green.GetTexture("_MainTex") : null;
            // Skips the repaint when this twin was already built from the same texture.
            if (src == null || AlreadyRepainted(violet, src)) return;

            // Follow the green material's changes, then repaint its new texture.
            violet.CopyPropertiesFromMaterial(green);
            // Same repaint values as MakeViolet, so season textures match the first violet.
            Texture2D dst = MythicFoliage.RepaintForGrass(src, 268f, 1.1f);
            // If the repaint fails, the twin shows the green season texture rather than the old
            // one.
            violet.SetTexture("_MainTex", dst != null ? dst : src);
            // Recorded even when the repaint failed, so the same texture is not retried.
            s_last[violet] = src.GetInstanceID();
            if (s_logged.Add(src.GetInstanceID()))
                Plugin.Log.LogInfo($"mythic grass: season texture '{src.name}' on {green.name} -> {(dst != null ? "violet" : "left green (couldn't repaint)")}");
        }

        private static bool AlreadyRepainted(Material violet, Texture src)
            => s_last.TryGetValue(violet, out int id) && id == src.GetInstanceID();

        // ----- the violet material -----

        /// <summary>Builds a violet twin of a grass material, or null if its texture couldn't be repainted.</summary>
        private static Material MakeViolet(Material green)
        {
            // Setup has already checked that _MainTex holds a texture.
            Texture2D dst = MythicFoliage.RepaintForGrass(green.GetTexture("_MainTex"), 268f, 1.1f);
            if (dst == null)
            {
                Plugin.Log.LogInfo($"mythic grass: '{green.name}' had too little green to repaint");
                return null;
            }
            // The copy keeps the green material's shader and properties; only the texture is
            // replaced.
            Material violet = new Material(green) { name = green.name + "_mythic" };
            violet.SetTexture("_MainTex", dst);
            return violet;
        }
    }
}
