using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Selnovia
{
    /// <summary>
    /// A companion's growth stage: it follows the companion's level and sets its stats factor,
    /// its rank title, its size, its glowing eyes and the veins on its skin. A wild creature
    /// stays at the first stage; 3 and up is fully grown.
    /// </summary>
    public static class Evolution
    {
        /// <summary>The level each stage begins at (stage 1 is the first entry).</summary>
        private static readonly int[] s_levels = { 1, 8, 16, 25 };
        private static readonly string[] s_titles = { "", "Seasoned", "Elder", "Ascended" };
        private static readonly float[] s_statMult = { 1f, 1.15f, 1.35f, 1.6f };
        private static readonly float[] s_growth = { 1f, 1.08f, 1.16f, 1.25f };

        private static readonly Dictionary<string, bool> s_ownGlow = new Dictionary<string, bool>();
        private static readonly Dictionary<Color, Material> s_eyeMats = new Dictionary<Color, Material>();
        private static readonly Dictionary<(Texture, Color, int), Texture2D> s_painted
            = new Dictionary<(Texture, Color, int), Texture2D>();

        public static int StageForLevel(int level)
        {
            int stage = 1;
            for (int i = 1; i < s_levels.Length; i++)
            {
                if (level >= s_levels[i]) stage = i + 1;
            }
            return stage;
        }

        public static int StageOf(Character c)
        {
            return Progression.IsCompanion(c) ? StageForLevel(Progression.Level(c)) : 1;
        }

        /// <summary>The stage's health and damage factor, 1 at the first stage.</summary>
        public static float StatMult(int stage) => s_statMult[Index(stage)];

        /// <summary>The stage's rank name, "" where there is none.</summary>
        public static string Title(int stage) => s_titles[Index(stage)];

        private static int Index(int stage) => Mathf.Clamp(stage, 1, s_levels.Length) - 1;

        /// <summary>The scale for a stage. The Thunder Stag grows up from a fawn; boss forms and
        /// the Dragon Queen are their boss's model shrunk to the form's scale.</summary>
        public static float SizeFactor(Character c, int stage)
        {
            if (ThunderStag.Is(c)) return ThunderStag.StageScale(stage);
            float scale = DragonQueen.Is(c) ? DragonQueen.Scale : BossForms.Of(c)?.Scale ?? 1f;
            return scale * s_growth[Index(stage)];
        }

        /// <summary>Eases localScale from one size to the other.</summary>
        public static IEnumerator Grow(Transform t, Vector3 from, Vector3 to, float seconds)
        {
            for (float k = 0f; k < seconds; k += Time.deltaTime)
            {
                if (t == null) yield break;
                t.localScale = Vector3.Lerp(from, to, Mathf.SmoothStep(0f, 1f, k / seconds));
                yield return null;
            }
            if (t != null) t.localScale = to;
        }

        /// <summary>Tells the owner that the companion grew into its stage's title.</summary>
        public static void Announce(Character c, int stage)
        {
            string title = Title(stage);
            Plugin.Log.LogInfo($"companion {Utils.GetPrefabName(c.gameObject)} grew to stage {stage} {title}");
            if (title.Length > 0 && Progression.IsMine(c))
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    Progression.DisplayName(c) + " grew into the rank of " + title + "!");
            }
        }

        public static List<GameObject> AddEyes(Character c, Aspect a) => AddEyes(c, a, EyeGlow.ColorFor(a));

        /// <summary>Two small glowing eyes on the head, following it.</summary>
        public static List<GameObject> AddEyes(Character c, Aspect a, Color col)
        {
            var eyes = new List<GameObject>();
            Transform head = c.m_eye != null ? c.m_eye : c.transform;
            Vector3 center = c.m_eye != null ? c.m_eye.position : c.GetTopPoint() - Vector3.up * c.GetHeight() * 0.1f;
            float size = Mathf.Clamp(c.GetHeight() * 0.035f, 0.03f, 0.2f);
            float apart = Mathf.Max(size * 1.6f, c.GetRadius() * 0.25f);
            if (!s_eyeMats.TryGetValue(col, out Material mat) || mat == null)
            {
                mat = new Material(Shader.Find("Sprites/Default")) { color = col, name = "cb_eye" };
                s_eyeMats[col] = mat;
            }
            for (int side = -1; side <= 1; side += 2)
            {
                GameObject eye = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                eye.name = "cb_eye";
                UnityEngine.Object.Destroy(eye.GetComponent<Collider>());
                eye.transform.SetParent(head, false);
                eye.transform.position = center + c.transform.right * (side * apart * 0.5f) + c.transform.forward * size;
                eye.transform.localScale = Vector3.one * (size / Mathf.Max(0.0001f, head.lossyScale.x));
                Renderer r = eye.GetComponent<Renderer>();
                r.sharedMaterial = mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                eyes.Add(eye);
            }
            return eyes;
        }

        /// <summary>A copy of the body texture with veins in the aspect's colour, more of them
        /// each stage. Null keeps the original.</summary>
        public static Texture2D Veined(Texture src, Aspect a, int stage)
        {
            if (src == null || stage <= 1 || !Aspects.Color.TryGetValue(a, out string hex)) return null;
            ColorUtility.TryParseHtmlString(hex, out Color col);
            return Painted(src, col, stage, 1f);
        }

        /// <summary>The alpha's skin: a darkened hide cracked with embers, tinged with its
        /// aspect, the cracks spreading with the stage. Null keeps the original.</summary>
        public static Texture2D AlphaSkin(Texture src, Aspect a, int stage)
        {
            if (src == null) return null;
            Color crack = AlphaFx.Ember;
            if (Aspects.Color.TryGetValue(a, out string hex) && ColorUtility.TryParseHtmlString(hex, out Color col))
            {
                crack = Color.Lerp(AlphaFx.Ember, col, 0.3f);
            }
            return Painted(src, crack, stage + 1, 0.7f);
        }

        /// <summary>Noise ridges in UV space painted over a readable copy, wider with amount.</summary>
        private static Texture2D Painted(Texture src, Color vein, int amount, float shade)
        {
            var key = (src, vein, amount);
            if (s_painted.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
            Texture2D tex = Copy(src, 1024);
            if (tex == null) return null;
            int w = tex.width, h = tex.height;
            float width = 0.02f + 0.015f * amount;
            Color[] px = tex.GetPixels();
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    float n = Mathf.PerlinNoise(x * 6f / w + 13.7f, y * 6f / h + 7.3f);
                    float ridge = 1f - Mathf.Abs(n * 2f - 1f);
                    float k = Mathf.Clamp01((ridge - (1f - width)) / width);
                    Color p = px[i];
                    Color skin = p * shade;
                    Color lit = vein * Mathf.Lerp(0.8f, 1.3f, p.grayscale);
                    Color c = Color.Lerp(skin, lit, k * 0.85f);
                    c.a = p.a;
                    px[i] = c;
                }
            }
            tex.SetPixels(px);
            tex.Apply(true);
            tex.name = src.name + "_cb_veins" + amount;
            s_painted[key] = tex;
            return tex;
        }

        /// <summary>Whether the species' own materials already glow (emission), read from its
        /// untouched prefab.</summary>
        public static bool HasOwnGlowingEyes(Character c)
        {
            string name = Utils.GetPrefabName(c.gameObject);
            if (s_ownGlow.TryGetValue(name, out bool glow)) return glow;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            Character src = prefab != null ? prefab.GetComponent<Character>() : null;
            if (src == null) src = c;
            Transform visual = src.m_visual != null ? src.m_visual.transform : src.transform;
            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer || AspectFx.IsEquipment(r.transform, visual)) continue;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null || !m.IsKeywordEnabled("_EMISSION") || !m.HasProperty("_EmissionColor")) continue;
                    Color e = m.GetColor("_EmissionColor");
                    if (Mathf.Max(e.r, Mathf.Max(e.g, e.b)) > 0.05f) glow = true;
                }
            }
            s_ownGlow[name] = glow;
            return glow;
        }

        /// <summary>A readable RGBA32 copy, longest side at most maxSize, blitted through a
        /// RenderTexture. Null when it can't.</summary>
        public static Texture2D Copy(Texture src, int maxSize)
        {
            if (src == null || src.width <= 0 || src.height <= 0) return null;
            try
            {
                float f = Mathf.Min(1f, (float)maxSize / Mathf.Max(src.width, src.height));
                int w = Mathf.Max(1, Mathf.RoundToInt(src.width * f)), h = Mathf.Max(1, Mathf.RoundToInt(src.height * f));
                RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(src, rt);
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = src.name + "_cb_copy", wrapMode = src.wrapMode };
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                tex.Apply(true);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                return tex;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("texture copy of " + src.name + " failed: " + e.Message);
                return null;
            }
        }
    }
}
