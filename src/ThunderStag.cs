using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Selnovia
{
    // A stag cloned from Eikthyr with its boss role removed: deer name, low
    // health, no drops, and the deer's hide color painted over the boss
    // materials. Its hits are capped at a Greydwarf Brute's damage.
    public static class ThunderStag
    {
        public const string Prefab = "CB_ThunderStag";
        public const string Source = "Deer";

        public static void Register()
        {
            GameObject eik = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Eikthyr");
            if (eik == null) { Plugin.Log.LogWarning("Eikthyr prefab missing; Thunder Stag not registered"); return; }
            GameObject stag = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(Prefab, eik);
            Character ch = stag.GetComponent<Character>();
            ch.m_name = "$enemy_deer";
            ch.m_boss = false;
            ch.m_bossEvent = "";
            ch.m_defeatSetGlobalKey = "";
            BaseAI ai = stag.GetComponent<BaseAI>();
            if (ai != null) { ai.m_spawnMessage = ""; ai.m_alertedMessage = ""; ai.m_deathMessage = ""; }
            ch.m_health = 60f;
            CharacterDrop drop = stag.GetComponent<CharacterDrop>();
            if (drop != null) drop.m_drops.Clear();
            // If the look fails, the stag is still registered, only with the boss materials.
            try { BuildDeerLook(stag, Jotunn.Managers.PrefabManager.Instance.GetPrefab(Source)); }
            catch (Exception e) { Plugin.Log.LogWarning("Thunder Stag deer look failed: " + e.Message); }
            stag.AddComponent<StagLook>();
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(stag);
            // Read after the stag is added; with no brute prefab or no damaging default item, the
            // cap stays at 40.
            BruteHit = MaxAttack(Jotunn.Managers.PrefabManager.Instance.GetPrefab("Greydwarf_Elite"), 40f);
            Plugin.Log.LogInfo($"Thunder Stag hits capped at Greydwarf Brute damage ({BruteHit:0})");

            Plugin.Log.LogInfo("Thunder Stag registered (from Eikthyr)");
        }

        public static bool Is(Character c) => c != null && Utils.GetPrefabName(c.gameObject) == Prefab;

        // Maps the deer prefab to the stag; other prefabs pass through.
        public static string BoundForm(string prefab) => prefab == Source ? Prefab : prefab;

        // Size per growth stage: full size from stage 3.
        public static float StageScale(int stage) => stage >= 3 ? 1f : stage == 2 ? 0.65f : 0.45f;

        // Stage 3 and up gets the boss's original material back, younger
        // stages the deer-colored copy.
        public static Material BaseMaterial(Material m, int stage)
        {
            if (m == null) return m;
            // Only materials recorded by BuildDeerLook are swapped, so unknown ones pass through
            // and repeated calls at one stage change nothing.
            if (stage >= 3) { Material boss; return s_deerToBoss.TryGetValue(m, out boss) ? boss : m; }
            Material deer;
            return s_bossToDeer.TryGetValue(m, out deer) ? deer : m;
        }

        static void BuildDeerLook(GameObject stag, GameObject deer)
        {
            // Body and hide color is the deer's own model, measured rather
            // than assumed, so a recolored deer mod carries through.
            Color deerMean = new Color(0.55f, 0.38f, 0.24f);
            Renderer src = deer != null ? deer.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            if (src != null && src.sharedMaterial != null && src.sharedMaterial.HasProperty("_MainTex")
                && src.sharedMaterial.GetTexture("_MainTex") != null)
            {
                // The copy is only averaged, then destroyed below.
                Texture2D tex = Evolution.Copy(src.sharedMaterial.GetTexture("_MainTex"), 64);
                if (tex != null)
                {
                    Color sum = Color.clear; var px = tex.GetPixels();
                    foreach (Color p in px) sum += p;
                    // Alpha is forced to 1 so transparent hide texels don't thin the tint.
                    deerMean = sum / px.Length; deerMean.a = 1f;
                    UnityEngine.Object.Destroy(tex);
                }
            }
            Plugin.Log.LogInfo($"Thunder Stag deer hide color {deerMean}");

            List<string> antlerBones = new List<string>();
            foreach (Transform t in stag.GetComponentsInChildren<Transform>(true))
                if (Antler(t.name)) antlerBones.Add(t.name);

            // Part dump: confirms what a model actually has (antlers, glow, particles) before treatments are chosen.
            StringBuilder dump = new StringBuilder("Thunder Stag parts:");
            foreach (Transform t in stag.GetComponentsInChildren<Transform>(true))
            {
                // full path down to the stag root, so chains nested under antlers are traceable
                string path = t.name;
                // Stops at the stag root so each path is relative to the prefab.
                for (Transform p = t.parent; p != null && p != stag.transform; p = p.parent) path = p.name + "/" + path;
                string mats = "";
                Renderer r = t.GetComponent<Renderer>();
                if (r != null) foreach (Material m in r.sharedMaterials) if (m != null)
                    mats += " [" + r.GetType().Name + " " + m.name + " emis=" + (m.IsKeywordEnabled("_EMISSION") ? (m.HasProperty("_EmissionColor") ? m.GetColor("_EmissionColor").ToString() : "on") : "off") + "]";
                if (t.GetComponent<ParticleSystem>() != null) mats += " [particles]";
                if (t.GetComponent<Light>() != null) mats += " [light]";
                dump.Append("\n  ").Append(path).Append(mats);
            }
            Plugin.Log.LogInfo(dump.ToString());
            Plugin.Log.LogInfo("Thunder Stag antler bones: " + (antlerBones.Count > 0 ? string.Join(", ", antlerBones) : "none found"));

            // Every boss material is swapped for a copy tinted with the deer's
            // own color over each texel's brightness. Saturated art (lips,
            // brows, nose red) survives; every copy keeps the boss's shader
            // and every non-hide property.
            foreach (Renderer r in stag.GetComponentsInChildren<Renderer>(true))
            {
                // Effect renderers keep their own materials, as StagLook also skips particle
                // renderers.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material orig = mats[i];
                    if (orig == null) continue;
                    Material copy;
                    // Keyed by the original, so a material shared between renderers is copied
                    // once; both directions are recorded for BaseMaterial.
                    if (!s_bossToDeer.TryGetValue(orig, out copy))
                    {
                        copy = DeerCopy(orig, deerMean);
                        s_bossToDeer[orig] = copy; s_deerToBoss[copy] = orig;
                    }
                    mats[i] = copy;
                }
                r.sharedMaterials = mats;
            }
        }

        static readonly Dictionary<Material, Material> s_deerToBoss = new Dictionary<Material, Material>();
        static readonly Dictionary<Material, Material> s_bossToDeer = new Dictionary<Material, Material>();

        static Material DeerCopy(Material boss, Color deerMean)
        {
            // The copy carries the boss's shader and properties; the boss material itself is left
            // untouched.
            Material m = new Material(boss) { name = boss.name + "_cb_deer" };
            // Texture slot dump: logs each texture property of the copy.
            StringBuilder slots = new StringBuilder();
            foreach (string p in m.GetTexturePropertyNames())
                slots.Append(' ').Append(p).Append('=').Append(m.GetTexture(p) ? m.GetTexture(p).name : "none");
            Plugin.Log.LogInfo($"Thunder Stag material {boss.name} shader {m.shader.name}:{slots}");
            // Reset the tint to white and dim the emission; without a main
            // texture the deer color becomes the tint.
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            // Emission kept at 60% of the boss's.
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", m.GetColor("_EmissionColor") * 0.6f);
            if (!m.HasProperty("_MainTex") || m.GetTexture("_MainTex") == null)
            {
                // Replaces the white set just above.
                if (m.HasProperty("_Color")) m.SetColor("_Color", deerMean);
                return m;
            }
            Texture2D hide = Evolution.Copy(m.GetTexture("_MainTex"), 1024);
            if (hide == null) return m;
            // Mean brightness of the hide, sampled every fifth texel.
            Color[] px = hide.GetPixels();
            float mean = 0f; int n = 0;
            for (int i = 0; i < px.Length; i += 5) { mean += px[i].grayscale; n++; }
            // Floored at 0.02 so a near-black hide can't blow up the ratio below, and n of at
            // least 1 keeps an empty texture from dividing by zero.
            mean = Mathf.Max(0.02f, mean / Mathf.Max(1, n));
            // A touch brighter than the deer's measured hide.
            Color target = deerMean * 1.15f;
            for (int i = 0; i < px.Length; i++)
            {
                // Decals (mouth, stripes, noses) stay: saturated, bright texels
                // are left as they are.
                Color.RGBToHSV(px[i], out float hh, out float hs, out float hv);
                // Both saturation and value must exceed 0.45 for a texel to be kept.
                if (hs > 0.45f && hv > 0.45f) continue;
                // The target color scaled by the texel's brightness relative to
                // the mean, softened by a 0.8 power and clamped.
                float shade = Mathf.Clamp(Mathf.Pow(px[i].grayscale / mean, 0.8f), 0.35f, 1.7f);
                Color c = target * shade;
                // The texel's own alpha is kept, so cutouts stay cut out.
                c.a = px[i].a;
                px[i] = c;
            }
            hide.SetPixels(px); hide.Apply();
            hide.name = "cb_thunderstag_deer";
            m.SetTexture("_MainTex", hide);
            return m;
        }

        internal static bool Antler(string n) { n = n.ToLowerInvariant(); return n.Contains("antler") || n.Contains("horn"); }

        // Caps an outgoing hit at Greydwarf Brute damage.
        public static float BruteHit = 40f;
        public static void CapHit(HitData hit)
        {
            float dmg = hit.m_damage.GetTotalDamage();
            // Every damage type is scaled by the same factor: a hit totalling 80 against a cap of
            // 40 is multiplied by 0.5.
            if (dmg > BruteHit && dmg > 0f) hit.m_damage.Modify(BruteHit / dmg);
        }

        static float MaxAttack(GameObject prefab, float fallback)
        {
            Humanoid h = prefab != null ? prefab.GetComponent<Humanoid>() : null;
            if (h == null || h.m_defaultItems == null) return fallback;
            float best = 0f;
            foreach (GameObject def in h.m_defaultItems)
            {
                ItemDrop idrop = def != null ? def.GetComponent<ItemDrop>() : null;
                // The strongest default item decides; if none deals damage, the fallback is used.
                if (idrop != null) best = Mathf.Max(best, idrop.m_itemData.m_shared.m_damages.GetTotalDamage());
            }
            return best > 0f ? best : fallback;
        }
    }
}
