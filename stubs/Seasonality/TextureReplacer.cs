// Small working replacement of Seasonality (an optional mod), written from Selnovia's reflective calls.
using System.Collections.Generic;
using UnityEngine;

namespace Seasonality
{
    /// <summary>The foliage materials of trees and bushes, each with a texture per season (summer shows the original).</summary>
    public static partial class TextureReplacer
    {
        public static List<MaterialData> m_registeredMaterials = new List<MaterialData>();
        private static ZNetScene s_scene;
        private static Season? s_shown;

        private static readonly (Season season, Color tint, float amount)[] s_tints =
        {
            (Season.Spring, new Color(0.62f, 0.9f, 0.45f), 0.35f),
            (Season.Fall, new Color(0.9f, 0.45f, 0.12f), 0.6f),
            (Season.Winter, new Color(0.92f, 0.95f, 1f), 0.7f),
        };

        public partial class MaterialData
        {
            public Material m_material;
            public Texture m_originalTexture;
            public Dictionary<Season, Texture> m_mainTextures = new Dictionary<Season, Texture>();

            /// <summary>Puts the current season's texture on the material.</summary>
            public void Update()
            {
                m_material.mainTexture = m_mainTextures.TryGetValue(SeasonTime.GetCurrentSeason(), out Texture t) && t != null ? t : m_originalTexture;
            }
        }

        /// <summary>Registers the scene's foliage once, and shows a new season on every material.</summary>
        public static void Tick()
        {
            if (ZNetScene.instance != null && ZNetScene.instance != s_scene)
            {
                Register(ZNetScene.instance);
            }
            Season now = SeasonTime.GetCurrentSeason();
            if (s_shown == now)
            {
                return;
            }
            s_shown = now;
            foreach (MaterialData data in m_registeredMaterials.ToArray())
            {
                data.Update();
            }
            SeasonalityPlugin.Log.LogInfo("Seasonality: " + m_registeredMaterials.Count + " foliage materials show " + now);
        }

        private static void Register(ZNetScene scene)
        {
            s_scene = scene;
            s_shown = null;
            m_registeredMaterials.Clear();
            var seen = new HashSet<Material>();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                string n = prefab != null ? prefab.name.ToLowerInvariant() : "";
                if (prefab == null || (prefab.GetComponent<TreeBase>() == null && !n.Contains("bush") && !n.Contains("shrub")))
                {
                    continue;
                }
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m != null && seen.Add(m) && m.mainTexture is Texture2D tex && IsFoliage(m.name))
                        {
                            m_registeredMaterials.Add(Seasons(m, tex));
                        }
                    }
                }
            }
        }

        private static bool IsFoliage(string name)
        {
            name = name.ToLowerInvariant();
            return name.Contains("leaf") || name.Contains("leaves") || name.Contains("needle") || name.Contains("bush") || name.Contains("shrub");
        }

        private static MaterialData Seasons(Material m, Texture2D tex)
        {
            var data = new MaterialData { m_material = m, m_originalTexture = tex };
            foreach ((Season season, Color tint, float amount) in s_tints)
            {
                Color[] px = tex.GetPixels();
                for (int i = 0; i < px.Length; i++)
                {
                    Color c = Color.Lerp(px[i], tint * px[i].grayscale * 1.6f, amount);
                    px[i] = new Color(c.r, c.g, c.b, px[i].a);
                }
                var t = new Texture2D(tex.width, tex.height) { name = tex.name + "_" + season.ToString().ToLowerInvariant() };
                t.SetPixels(px);
                t.Apply();
                data.m_mainTextures[season] = t;
            }
            return data;
        }
    }
}
