using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Selnovia
{
    public static class MythicFoliage
    {
        // Every material repainted so far, with the hue it was given.
        internal static IEnumerable<(Material m, float hue)> Painted()
        {
            foreach (var kv in s_painted)
                yield return (kv.Key, kv.Value);
        }
        // ---------------------------------------------------------------------
        // Recolours the world's greenery. Materials on plant prefabs and clutter
        // are picked by name, and their green pixels (hue 0.14-0.58 with some
        // saturation) are re-dyed -- per pixel, with the same brightness -- toward
        // a per-family target hue (see Rules). Bark, wood, seeds and other natural
        // parts are never touched, and plants of the cold and ash regions keep
        // their own colours. Mostly green ground layers are recoloured too.
        //
        // Once started it keeps going while On: newly loaded materials are swept
        // up, and Seasonality's season textures are painted as the season changes.
        public static bool On => MythicRealm.On && (Plugin.MythicStrength == null || Plugin.MythicStrength.Value > 0.01f);
        static bool s_started;
        public static void Start()
        {
            if (s_started || !On || ZNetScene.instance == null) return;
            s_started = true;
            // ---- gather every material used on a plant prefab (and its clutter) ----
            var found = new Dictionary<Material, (float hue, float sat)>();
            void Consider(GameObject go)
            {
                if (go == null) return;
                foreach (var ir in go.GetComponentsInChildren<InstanceRenderer>(true))
                    if (ir.m_material is Material m && m != null && !found.ContainsKey(m) && m.mainTexture != null && Rule(m.name, go.name, out var h, out var s)) found[m] = (h, s);
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer) continue;
                    foreach (var m in r.sharedMaterials)
                        if (m != null && !found.ContainsKey(m) && m.mainTexture != null && Rule(m.name, go.name, out var h, out var s)) found[m] = (h, s);
                }
            }
            foreach (var p in ZNetScene.instance.m_prefabs)
            {
                if (p == null || p.GetComponent<ItemDrop>() != null || p.GetComponent<Piece>() != null) continue;
                if (p.GetComponent<TreeBase>() == null && !(p.GetComponent<TreeLog>() == null && IsPlant(p.name))) continue;
                Consider(p);
            }
            if (ClutterSystem.instance != null)
                foreach (var c in ClutterSystem.instance.m_clutter)
                    if (c?.m_prefab != null) Consider(c.m_prefab);
            foreach (var kv in found) s_targets.Add((kv.Key, kv.Value.hue, kv.Value.sat));
            Plugin.Log.LogInfo($"mythic foliage: repainting {s_targets.Count} materials");
            try{ MythicProbe.Run(); }catch(System.Exception e){Plugin.Log.LogWarning("mythic probe: "+e.Message);}
            // The world's materials show up a while after the world loads, so
            // probe once more later and see what the grass looks like by then.
            Plugin.Instance.StartCoroutine(ProbeLater());
            Plugin.Instance.StartCoroutine(PaintAll());
        }
        static System.Collections.IEnumerator ProbeLater()
        {
            yield return new WaitForSeconds(40f);
            try{ MythicProbe.Run(); }catch(System.Exception e){Plugin.Log.LogWarning("mythic probe: "+e.Message);}
        }
        // What each original texture was painted into, by the original's instance id.
        static readonly System.Collections.Generic.Dictionary<int, Texture2D> s_done = new System.Collections.Generic.Dictionary<int, Texture2D>();
        static readonly System.Collections.Generic.HashSet<int> s_ours = new System.Collections.Generic.HashSet<int>();
        internal static bool IsOurs(Texture t) => t != null && s_ours.Contains(t.GetInstanceID());
        // Plant families, first match wins. Hue is in degrees (-1 leaves the plant
        // alone); the second number scales the saturation.
        static readonly (string key, float hue, float sat)[] Rules =
        {
            // plants of the deep regions stay their own colours
            ("fire", -1, 0), ("deepnorth", -1, 0), ("snow", -1, 0), ("frost", -1, 0), ("ice", -1, 0),
            ("ashland", -1, 0), ("lava", -1, 0), ("mistlands", -1, 0), ("yggdrasil", -1, 0), ("ygga", -1, 0), ("ashlands", -1, 0), ("charred", -1, 0),
            ("beech", 278, 1.15f), ("oak", 292, 1.15f), ("birch", 305, 1.0f),
            ("grasscross_meadows", 268, 1.1f), ("raspberry", 270, 1.0f),
            ("meadows", 268, 1.1f), ("pine", 172, 0.8f), ("fir", 178, 0.8f),
            ("forest", 160, 0.85f), ("blueberry", 200, 0.9f), ("shrub", 165, 0.85f),
            ("swamp", 158, 1.2f), ("guck", 158, 1.2f),
            ("heath", 24, 1.0f), ("plains", 24, 1.0f), ("cloudberry", 30, 1.0f),
            // root/grass fallbacks, and anything foliage-like we didn't name
            ("bush", 280, 1.0f), ("grass", 268, 1.05f), ("leaf", 280, 1.1f), ("leaves", 280, 1.1f),
        };
        static readonly string[] Natural = { "bark", "trunk", "stump", "log", "cone", "seed", "wood", "branch_dead", "dead" };
        // The terrain shader's diffuse texture array.
        static readonly int s_diffuse = Shader.PropertyToID("_DiffuseArrayTex");

        // Materials found on plant prefabs at start, with their hue and saturation.
        static readonly System.Collections.Generic.List<(Material m, float hue, float sat)> s_targets = new();
        static readonly System.Collections.Generic.Dictionary<Material, float> s_painted = new();
        static readonly System.Collections.Generic.Dictionary<int, float> s_hueOf = new();
        // Families whose colour follows the season.
        static readonly string[] BlackForestKeys = { "pine", "fir", "forest", "shrub", "blueberry" };
        static readonly Dictionary<Material, (Texture tex, string name)> s_orig = new();
        static readonly Dictionary<long, Texture2D> s_byHue = new();
        static readonly HashSet<Material> s_seasonOwned = new();
        // Seasonality paints a season's textures over a whole material family, so
        // copies of a material it manages are matched by name. Mirror what it put
        // on each of them.
        static readonly Dictionary<string, Material> s_ownedByName = new();
        static readonly HashSet<int> s_checked = new();
        static readonly HashSet<object> s_fed = new();
        static readonly Dictionary<int, Texture2D> s_grass = new();

        static bool IsPlant(string n)
        {
            n = n.ToLowerInvariant();
            if (n.Contains("fire")) return false;
            return n.Contains("bush") || n.Contains("shrub") || n.Contains("berry") || n.Contains("vines") || n.Contains("sapling")
                || n.Contains("beech") || n.Contains("birch") || n.Contains("oak") || n.Contains("pine") || n.Contains("fir");
        }
        // The season comes from an "@season" tag in the names, else from Seasonality.
        static void BlackForestSeason(string names, ref float hue, ref float sat)
        {
            string season = names.Contains("@fall") ? "Fall"
                : names.Contains("@winter") ? "Winter"
                : names.Contains("@spring") ? "Spring"
                : names.Contains("@summer") ? "Summer"
                : SeasonName();
            if (season == "Summer")
            {
                hue -= 14f;
                sat = Mathf.Max(sat, 1.1f);
                return;
            }
            if (season != "Fall") return;
            if (names.Contains("forest")) { hue = 38f; sat = 1f; return; }
            if (names.Contains("shrub") || names.Contains("blueberry")) { hue = -1f; return; }
            hue = AutumnHue; sat = 1f;
        }
        static string SeasonName()
        {
            try
            {
                return System.Type.GetType("Seasonality.SeasonTime, Seasonality")?.GetMethod("GetCurrentSeason")?.Invoke(null, null)?.ToString() ?? "Summer";
            }
            catch { return "Summer"; }
        }
        // Which hue and saturation a material gets; false to leave it alone.
        static bool Rule(string mat, string prefab, out float hue, out float sat)
        {
            string a = mat.ToLowerInvariant(), b = prefab.ToLowerInvariant();
            hue = 0f; sat = 0f;
            foreach (var n in Natural)
                if (a.Contains(n)) return false;
            if (a.Contains("grasscross_meadows") || a.Contains("_mythic")) return false;
            foreach (var (key, h, s) in Rules)
            {
                if (!a.Contains(key) && !b.Contains(key)) continue;
                hue = h; sat = s;
                if (h >= 0f && System.Array.IndexOf(BlackForestKeys, key) >= 0)
                    BlackForestSeason(a + " " + b, ref hue, ref sat);
                return hue >= 0f;
            }
            return false;
        }

        static IEnumerator PaintAll()
        {
            var log = new List<string>();
            foreach (var t in s_targets)
            {
                var m = t.m;
                if (m == null) continue;
                bool done = false;
                try { done = Paint(m, t.hue, t.sat); }
                catch (System.Exception e) { Plugin.Log.LogWarning($"mythic foliage: {m.name}: {e.Message}"); }
                if (done) log.Add($"{m.name}->{t.hue:0}");
                yield return null; // stagger so loading doesn't hitch
            }
            Plugin.Log.LogInfo("mythic foliage: repainted " + string.Join(", ", log));
            yield return PaintGround();
            try { MythicGrass.Setup(); } catch (System.Exception e) { Plugin.Log.LogWarning("mythic grass: " + e.Message); }
            // While the effect is on, keep the ground, Seasonality's season textures
            // and newly loaded materials painted.
            while (On)
            {
                ApplyGround();
                yield return FeedSeasonality();
                yield return Reseason();
                yield return Sweep();
                yield return new WaitForSeconds(3f);
            }
        }
        // Materials keep appearing after start (clutter, newly loaded areas, copies
        // made by Seasonality), so anything still on an unpainted plant texture is
        // repainted here.
        internal const float AutumnHue = 27f; // the hue that asks Repaint for autumn leaves
        static System.Collections.IEnumerator Sweep()
        {
            var mats = Resources.FindObjectsOfTypeAll<Material>();
            int fixedNow = 0, n = 0, mirrored = 0;
            foreach (var m in mats)
            {
                if (m == null || m.shader == null || !m.HasProperty("_MainTex")) continue;
                var t = m.mainTexture;
                if (t == null || s_seasonOwned.Contains(m)) continue;
                // A copy of a material handed to Seasonality follows the texture
                // that the original shows now.
                if (s_ownedByName.Count > 0 && s_ownedByName.TryGetValue(BaseName(m.name), out var twin) && twin != null)
                {
                    var mirror = twin.mainTexture;
                    if (mirror != null && mirror != t) { m.mainTexture = mirror; mirrored++; }
                    continue;
                }
                if (s_ours.Contains(t.GetInstanceID())) continue;
                if (s_done.TryGetValue(t.GetInstanceID(), out var done))
                {
                    // The material is back on a texture we painted before: record it
                    // as the original and repaint it.
                    s_orig[m] = (t, m.name + " " + t.name);
                    if (Rule(m.name, t.name, out var hue, out var sat))
                    {
                        var again = PaintedFor(t, hue, sat);
                        if (again != null) { m.mainTexture = again; s_painted[m] = hue; fixedNow++; }
                    }
                    continue;
                }
                long key = m.GetInstanceID() * 31L + t.GetInstanceID();
                if (!s_checked.Add((int)key)) continue;
                var sh = m.shader.name;
                if (!sh.Contains("Vegetation") && !sh.Contains("Grass")) continue;
                if (!Rule(m.name, t.name, out var h, out var s)) continue;
                bool ok = false;
                try { ok = Paint(m, h, s); } catch { }
                if (ok) { fixedNow++; n++; }
                if (n > 0 && n % 1 == 0) yield return null;
            }
            if (mirrored > 0) Plugin.Log.LogInfo($"mythic foliage: {mirrored} copied material(s) switched to this season's texture");
            if (fixedNow > 0 && s_sweepLogged < 6)
            { s_sweepLogged++; Plugin.Log.LogInfo($"mythic foliage: sweep updated {fixedNow} more material(s)"); }
        }
        static int s_sweepLogged;
        // The grass variant of Repaint, cached per source texture.
        internal static Texture2D RepaintForGrass(Texture src, float hue, float sat)
        {
            if (src == null) return null;
            if (s_grass.TryGetValue(src.GetInstanceID(), out var done)) return done;
            done = Repaint(src, hue, sat, true);
            if (done != null) { s_grass[src.GetInstanceID()] = done; s_ours.Add(done.GetInstanceID()); }
            return done;
        }

        // ---------------------------------------------------------------------
        // Ground
        //
        //   Every layer of the terrain's texture array is sampled: a layer that is
        //   mostly green has its greens recoloured -- violet when it is bright,
        //   emerald when it is dark -- and any other layer is kept as it is.
        //   A second array, for autumn, blends 35% of that recolour into the
        //   original layer.

        static IEnumerator PaintGround()
        {
            Heightmap hm = Player.m_localPlayer != null
                ? Heightmap.FindHeightmap(Player.m_localPlayer.transform.position) : null;
            var baseMat = hm != null ? hm.m_material : null;
            if (baseMat == null || !baseMat.HasProperty(s_diffuse))
            { Plugin.Log.LogInfo("mythic ground: no terrain material found"); yield break; }
            var src = baseMat.GetTexture(s_diffuse) as Texture2DArray;
            if (src == null) { Plugin.Log.LogInfo("mythic ground: terrain textures aren't a texture array"); yield break; }
            if (s_ground == null)
            {
                int w = Mathf.Min(src.width, 1024), h = Mathf.Min(src.height, 1024), n = src.depth;
                var dst = new Texture2DArray(w, h, n, TextureFormat.RGBA32, true) { name = src.name + "_mythic" };
                dst.wrapMode = src.wrapMode; dst.filterMode = src.filterMode; dst.anisoLevel = src.anisoLevel;
                var fall = new Texture2DArray(w, h, n, TextureFormat.RGBA32, true) { name = src.name + "_mythic_fall" };
                fall.wrapMode = src.wrapMode; fall.filterMode = src.filterMode; fall.anisoLevel = src.anisoLevel;
                var notes = new List<string>();
                var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                var tmp = new Texture2D(w, h, TextureFormat.RGBA32, false);
                for (int i = 0; i < n; i++)
                {
                    Graphics.Blit(src, rt, i, 0);
                    var prev = RenderTexture.active; RenderTexture.active = rt;
                    tmp.ReadPixels(new Rect(0, 0, w, h), 0, 0); RenderTexture.active = prev;
                    var px = tmp.GetPixels32();
                    // share of green pixels in the layer, and its mean brightness,
                    // from every 37th pixel
                    int green = 0;
                    float light = 0f;
                    for (int k = 0; k < px.Length; k += 37)
                    {
                        Color.RGBToHSV(px[k], out float hh, out float ss, out float vv);
                        light += vv;
                        if (hh >= 0.14f && hh <= 0.49f && ss >= 0.15f) green++;
                    }
                    int samples = (px.Length + 36) / 37;
                    float greenShare = (float)green / samples, meanLight = light / samples;
                    // Only a mostly green layer is recoloured: violet when bright,
                    // emerald when dark.
                    float hue = greenShare < 0.75f ? -1f : meanLight > 0.36f ? 268f : 162f;
                    var origPx = (Color32[])px.Clone();
                    if (hue >= 0f)
                        RecolorGreens(px, hue / 360f, hue == 268f ? 1.1f : 0.8f);
                    dst.SetPixels32(px, i, 0);
                    var fallPx = new Color32[px.Length];
                    for (int k = 0; k < px.Length; k++)
                        fallPx[k] = Color32.Lerp(origPx[k], px[k], 0.35f);
                    fall.SetPixels32(fallPx, i, 0);
                    notes.Add($"{i}:{(hue < 0 ? "kept" : hue == 268f ? "violet" : "emerald")}({greenShare:0.00} green, {meanLight:0.00} light)");
                    yield return null; // stagger: one layer a frame
                }
                RenderTexture.ReleaseTemporary(rt);
                Object.Destroy(tmp);
                dst.Apply(true, true);
                fall.Apply(true, true);
                s_ground = dst;
                s_groundFall = fall;
                Plugin.Log.LogInfo($"mythic ground: {n} layers {w}x{h}: " + string.Join(", ", notes));
            }
            s_baseMat = baseMat; s_groundOrig = src;
            ApplyGround(true);
        }
        // Re-dye the green pixels toward the target hue, keeping their brightness.
        static void RecolorGreens(Color32[] px, float target, float sat)
        {
            for (int k = 0; k < px.Length; k++)
            {
                var c0 = px[k];
                Color.RGBToHSV(c0, out float hh, out float ss, out float vv);
                if (hh < 0.14f || hh > 0.49f || ss < 0.12f) continue;
                Color rep = Color.HSVToRGB(Mathf.Repeat(target + (hh - 0.3f) * 0.35f, 1f),
                    Mathf.Clamp01(ss * sat), vv);
                px[k] = new Color32((byte)(rep.r * 255), (byte)(rep.g * 255), (byte)(rep.b * 255), c0.a);
            }
        }
        static Texture2DArray s_ground, s_groundFall;
        static Material s_baseMat;
        static Texture s_groundOrig;
        static bool? s_groundOn;
        static string s_groundSeason;
        static MethodInfo s_season;
        static bool s_seasonLooked;
        // Puts the painted ground on the terrain material and on every loaded
        // heightmap -- the autumn array in Fall. Unless forced, only when the
        // season has changed.
        static void ApplyGround(bool force = false)
        {
            if (s_baseMat == null || s_ground == null || s_groundOrig == null) return;
            string season = Season();
            bool on = true;
            if (!force && s_groundOn == on && s_groundSeason == season) return;
            s_groundSeason = season; s_groundOn = on;
            var chosen = season == "Fall" && s_groundFall != null ? s_groundFall : s_ground;
            s_baseMat.SetTexture(s_diffuse, chosen);
            // loaded terrain pieces draw with their own material instances
            int n = 0;
            foreach (var hm in Heightmap.GetAllHeightmaps())
                if (hm != null && hm.m_materialInstance != null)
                { hm.m_materialInstance.SetTexture(s_diffuse, chosen); n++; }
            Plugin.Log.LogInfo($"mythic ground: {(on ? "violet" : "natural (autumn)")} ({n} loaded terrain pieces updated)");
        }
        static string Season()
        {
            // Read live, so a season that rolls randomly mid-session is seen at once
            if (!s_seasonLooked)
            {
                s_seasonLooked = true;
                s_season = System.Type.GetType("Seasonality.SeasonTime, Seasonality")?
                    .GetMethod("GetCurrentSeason", BindingFlags.Static | BindingFlags.Public);
            }
            try { return s_season?.Invoke(null, null)?.ToString() ?? ""; } catch { return ""; }
        }

        static System.Collections.IEnumerator FeedSeasonality()
        {
            // Hand Seasonality painted versions of the season textures it keeps for
            // each registered material, so that whatever season it shows is ours.
            if (s_regList == null)
            {
                s_regList = System.Type.GetType("Seasonality.TextureReplacer, Seasonality")?.GetField("m_registeredMaterials", BindingFlags.Static | BindingFlags.Public);
                s_mdTextures = System.Type.GetType("Seasonality.TextureReplacer+MaterialData, Seasonality")?.GetField("m_mainTextures", BindingFlags.Instance | BindingFlags.Public);
            }
            if (s_regList == null || s_mdTextures == null || s_mdMaterial == null) yield break;
            var data = s_regList.GetValue(null) as System.Collections.IList;
            if (data == null) yield break;
            // the list can change while this runs, so its size is re-read every step
            int fed = 0;
            for (int i = 0; i < data.Count;)
            {
                var d = data[i];
                i++;
                if (d == null || s_fed.Contains(d)) continue;
                var m = s_mdMaterial.GetValue(d) as Material;
                if (m == null || m is null) continue;
                var textures = s_mdTextures.GetValue(d) as System.Collections.IDictionary;
                if (textures == null || textures.Count == 0) continue;
                // only materials that some season would repaint
                if (!Rule(m.name, m.name, out _, out _) && !Rule(m.name, m.name + " @fall", out _, out _)) continue;
                s_fed.Add(d);
                bool added = false;
                foreach (object key in new System.Collections.ArrayList(textures.Keys))
                {
                    var tex = textures[key] as Texture;
                    if (tex == null || s_ours.Contains(tex.GetInstanceID())) continue;
                    // the season name tells the rule which set this is about
                    string tname = m.name + " " + tex.name + " @" + key.ToString().ToLowerInvariant();
                    if (!Rule(m.name, tname, out var hue, out var sat)) continue;
                    Texture2D done = null;
                    try { done = PaintedFor(tex, hue, sat); } catch { }
                    if (done == null) continue;
                    textures[key] = done;
                    added = true;
                    yield return null;
                }
                if (added)
                {
                    s_seasonOwned.Add(m);
                    // Mirror, so the next sweep switches copies of this material to
                    // the texture Seasonality shows on it.
                    s_ownedByName[BaseName(m.name)] = m;
                    s_painted.Remove(m);
                    // Our own restore would pull the natural texture back onto it
                    s_orig.Remove(m);
                    // Let Seasonality apply the current season's texture now
                    try { d.GetType().GetMethod("Update", System.Type.EmptyTypes)?.Invoke(d, null); } catch { }
                    fed++;
                }
            }
            if (fed > 0) Plugin.Log.LogInfo($"mythic foliage: gave Seasonality painted season textures for {fed} material(s)");
        }

        static System.Collections.IEnumerator Reseason()
        {
            string season = SeasonName();
            s_lastSeason = season;
            // Repaint every material we painted for the current season. Repainting
            // always starts from the material's original texture.
            int n = 0;
            foreach (var kv in new List<KeyValuePair<Material, (Texture tex, string name)>>(s_orig))
            {
                var m = kv.Key;
                if (s_seasonOwned.Contains(m)) continue;
                if (m != null && s_ownedByName.ContainsKey(BaseName(m.name)))
                { s_orig.Remove(m); s_painted.Remove(m); continue; }
                Texture src = kv.Value.tex;
                if (m == null || src == null) continue;
                // Seasonality swaps a material to a natural season texture *in
                // place* (same instance, different texture), so the one we recorded at
                // repaint time goes stale. Treat whatever is on the material now, when
                // it is not ours, as the new original.
                var now = m.mainTexture;
                if (now != null && !s_ours.Contains(now.GetInstanceID()))
                {
                    src = now;
                    s_orig[m] = (now, m.name + " " + now.name);
                }
                if (!Rule(kv.Value.name.Split(' ')[0], kv.Value.name, out float hue, out float sat))
                {
                    // No longer recoloured this season: put the original back.
                    if (s_painted.Remove(m)) { m.mainTexture = src; n++; yield return null; }
                    continue;
                }
                if (s_painted.TryGetValue(m, out float had) && Mathf.Abs(had - hue) < 0.5f) continue;
                Texture2D re = null;
                try { re = PaintedFor(src, hue, sat); } catch { }
                if (re == null) continue;
                m.mainTexture = re; s_painted[m] = hue;
                n++;
                yield return null;
            }
            if (n > 0) Plugin.Log.LogInfo($"mythic foliage: {season}: repainted {n} material(s) for the season");
        }
        // Puts a painted copy of the material's texture on it and records the original.
        internal static bool Paint(Material mat, float hue, float sat)
        {
            if (!mat.HasProperty("_MainTex") || s_seasonOwned.Contains(mat) || s_ownedByName.ContainsKey(BaseName(mat.name))) return false;
            var src = mat.mainTexture;
            if (src == null || s_ours.Contains(src.GetInstanceID())) return false;
            var done = PaintedFor(src, hue, sat);
            if (done == null) return false;
            s_done[src.GetInstanceID()] = done;
            s_hueOf[src.GetInstanceID()] = hue;
            mat.mainTexture = done;
            s_painted[mat] = hue;
            s_orig[mat] = (src, mat.name + " " + src.name);
            return true;
        }
        // Cached per source texture, hue and saturation, so re-seasoning (and every
        // sweep) doesn't paint the same image again.
        static Texture2D PaintedFor(Texture src, float hue, float sat)
        {
            long key = src.GetInstanceID() * 4096L + Mathf.RoundToInt(hue) * 8 + Mathf.RoundToInt(sat * 4);
            if (s_byHue.TryGetValue(key, out var done) && done != null) return done;
            done = Repaint(src, hue, sat);
            if (done != null)
            {
                s_byHue[key] = done; s_ours.Add(done.GetInstanceID());
            }
            return done;
        }
        // Reads the texture back from the GPU and re-dyes it. For grass (any) every
        // pixel is moved toward the hue and bright non-green bits become warm
        // flowers; at the autumn hue the leaves get red-orange-yellow, except for
        // large solid areas. Returns null when next to nothing would change.
        static Texture2D Repaint(Texture src, float hue, float sat, bool any = false)
        {
            int w = src.width, h = src.height;
            if (w < 8 || h < 8) return null;
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(src, rt);
            var prev = RenderTexture.active; RenderTexture.active = rt;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = src.name + "_mythic" };
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            var px = tex.GetPixels32();
            float target = hue / 360f;
            int changed = 0, opaque = 0;
            // mean brightness and share of green over the visible pixels
            float light = 0f;
            int seen = 0, greens = 0;
            for (int k = 0; k < px.Length; k += 7)
            {
                if (px[k].a < 8) continue;
                Color.RGBToHSV(px[k], out float hh, out float ss, out float vv);
                light += vv; seen++;
                if (hh >= 0.14f && hh <= 0.58f && ss >= 0.07f) greens++;
            }
            float meanLight = seen > 0 ? light / seen : 0.5f;
            float greenShare = seen > 0 ? (float)greens / seen : 0f;
            bool autumn = !any && Mathf.Abs(hue - AutumnHue) < 0.5f;
            float lowV = 1f, highV = 0f;
            bool[] paintCell = null;
            int cellsX = (w + 3) / 4;
            if (autumn)
            {
                // 4x4 cells with enough opaque pixels are joined into blobs; cells of
                // a blob larger than a sixth of the texture are left alone.
                int cellsY = (h + 3) / 4;
                var solid = new bool[cellsX * cellsY];
                var count = new int[cellsX * cellsY];
                for (int k = 0; k < px.Length; k++)
                    if (px[k].a >= 128) count[k / w / 4 * cellsX + k % w / 4]++;
                for (int c = 0; c < solid.Length; c++) solid[c] = count[c] >= 8;
                var blob = new int[solid.Length];
                var sizes = new List<int> { 0 };
                var stack = new Stack<int>();
                for (int c = 0; c < solid.Length; c++)
                {
                    if (!solid[c] || blob[c] != 0) continue;
                    int id = sizes.Count, size = 0;
                    blob[c] = id;
                    stack.Push(c);
                    while (stack.Count > 0)
                    {
                        int cur = stack.Pop();
                        size++;
                        int cx = cur % cellsX, cy = cur / cellsX;
                        foreach (int nb in new[] { cx > 0 ? cur - 1 : -1, cx < cellsX - 1 ? cur + 1 : -1, cy > 0 ? cur - cellsX : -1, cy < cellsY - 1 ? cur + cellsX : -1 })
                            if (nb >= 0 && solid[nb] && blob[nb] == 0) { blob[nb] = id; stack.Push(nb); }
                    }
                    sizes.Add(size);
                }
                paintCell = new bool[solid.Length];
                int big = solid.Length / 6;
                for (int c = 0; c < solid.Length; c++) paintCell[c] = blob[c] == 0 || sizes[blob[c]] < big;
            }
            if (autumn)
            {
                // brightness range of the greens, for the autumn palette
                for (int k = 0; k < px.Length; k += 5)
                {
                    if (px[k].a < 8) continue;
                    Color.RGBToHSV(px[k], out float hh, out float ss, out float vv);
                    if (hh < 0.14f || hh > 0.58f || ss < 0.07f) continue;
                    lowV = Mathf.Min(lowV, vv);
                    highV = Mathf.Max(highV, vv);
                }
            }
            for (int k = 0; k < px.Length; k++)
            {
                var c0 = px[k];
                if (c0.a < 8) continue;
                opaque++;
                Color.RGBToHSV(c0, out float hh, out float ss, out float vv);
                bool green = hh >= 0.14f && hh <= 0.58f && ss >= 0.07f;
                if (any && !green && (ss >= 0.2f || vv > meanLight + 0.25f))
                {
                    // flowers and highlights in grass: a warm colour per 5-pixel patch
                    int x = k % w, y = k / w;
                    Color flower = Color.HSVToRGB((float)((uint)(x / 5 * 73856093 ^ y / 5 * 19349663) % 1000u) / 1000f * 0.14f, 0.8f, Mathf.Max(vv, 0.7f));
                    px[k] = new Color32((byte)(flower.r * 255f), (byte)(flower.g * 255f), (byte)(flower.b * 255f), c0.a);
                    changed++;
                    continue;
                }
                if (!any && !green && greenShare > 0.5f && hh >= 0.05f && hh < 0.14f && ss >= 0.25f)
                {
                    // yellowed bits of a mostly green texture turn pink
                    Color pink = Color.HSVToRGB(0.9f, Mathf.Clamp01(ss * 0.55f), Mathf.Clamp01(vv * 1.08f + 0.08f));
                    px[k] = new Color32((byte)(pink.r * 255f), (byte)(pink.g * 255f), (byte)(pink.b * 255f), c0.a);
                    changed++;
                }
                else if (!autumn || paintCell[k / w / 4 * cellsX + k % w / 4])
                {
                    if (!autumn && !any && !green) continue;
                    if (autumn)
                    {
                        float t = highV > lowV ? Mathf.Clamp01((vv - lowV) / (highV - lowV)) : 0.5f;
                        float shade = Mathf.Clamp(vv / Mathf.Max(0.05f, highV), 0.55f, 1f);
                        int x = k % w, y = k / w;
                        t = Mathf.Clamp01(Mathf.PerlinNoise((float)x / w * 2.2f + 3.1f, (float)y / h * 2.2f + 7.7f) * 0.85f + t * 0.3f - 0.1f);
                        Color leaf = t < 0.5f
                            ? Color.Lerp(new Color(0.75f, 0.1f, 0.04f), new Color(1f, 0.42f, 0.04f), t * 2f)
                            : Color.Lerp(new Color(1f, 0.42f, 0.04f), new Color(1f, 0.8f, 0.15f), (t - 0.5f) * 2f);
                        leaf *= shade;
                        px[k] = new Color32((byte)(leaf.r * 255f), (byte)(leaf.g * 255f), (byte)(leaf.b * 255f), c0.a);
                        changed++;
                    }
                    else
                    {
                        float shift = any ? Mathf.Clamp((hh - 0.3f) * 0.15f, -0.025f, 0.025f) : (hh - 0.3f) * 0.35f;
                        float nh = Mathf.Repeat(target + shift, 1f);
                        float ns = any ? Mathf.Lerp(ss, 0.55f, 0.45f) * (vv > 0.8f ? 0.7f : 1f)
                            : hue < 60f ? Mathf.Clamp(ss * 1.6f, 0.45f, 0.65f) : ss * sat;
                        float nv = any ? Mathf.Lerp(vv, Mathf.Max(vv, 0.62f), 0.7f)
                            : hue < 60f ? Mathf.Min(0.82f, vv * 1.35f + 0.06f) : vv;
                        Color rep = Color.HSVToRGB(any ? Mathf.Repeat(nh + 0.03f, 1f) : nh, Mathf.Clamp01(ns), nv);
                        px[k] = new Color32((byte)(rep.r * 255f), (byte)(rep.g * 255f), (byte)(rep.b * 255f), c0.a);
                        changed++;
                    }
                }
            }
            if (changed < Mathf.Max(1, opaque) / 50)
            {
                Object.Destroy(tex);
                return null;
            }
            tex.SetPixels32(px);
            tex.Apply(true);
            if (w % 4 == 0 && h % 4 == 0) tex.Compress(true);
            tex.Apply(false, true);
            tex.wrapMode = src.wrapMode;
            tex.filterMode = src.filterMode;
            tex.anisoLevel = src.anisoLevel;
            return tex;
        }
        // A material's name without the "(Instance)" and "(Clone)" suffixes that
        // Unity adds to copies.
        static string BaseName(string n)
        {
            if (n == null) return "";
            foreach (var junk in new[] { " (Instance)", "(Clone)", " (Clone)" })
                while (n.EndsWith(junk)) n = n.Substring(0, n.Length - junk.Length).TrimEnd();
            return n;
        }

        // the season seen by the last Reseason pass
        static string s_lastSeason;
        // Seasonality's private layout, looked up once
        static FieldInfo s_mdTextures;
        static FieldInfo s_regList;
        static bool s_seasonHooked;
        static FieldInfo s_mdMaterial;

        // Runs after Seasonality updates a material for a new season, so the
        // material is repainted while the season is on screen.
        public static void HookSeasonality()
        {
            if (s_seasonHooked) return;
            s_seasonHooked = true;
            var md = System.Type.GetType("Seasonality.TextureReplacer+MaterialData, Seasonality");
            var update = md?.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public, null, System.Type.EmptyTypes, null);
            s_mdMaterial = md?.GetField("m_material", BindingFlags.Instance | BindingFlags.Public);
            if (update == null || s_mdMaterial == null) return;
            new Harmony("valbevo.selnovia.mythic").Patch(update,
                postfix: new HarmonyMethod(typeof(MythicFoliage).GetMethod(nameof(AfterSeasonality), BindingFlags.Static | BindingFlags.NonPublic)));
            Plugin.Log.LogInfo("mythic foliage: follows Seasonality's season changes");
        }
        static void AfterSeasonality(object __instance)
        {
            if (!s_started || !On) return;
            try
            {
                var mat = s_mdMaterial.GetValue(__instance) as Material;
                if (mat is null || mat == null) return;
                MythicGrass.OnSeasonChanged(mat);
                if (s_seasonOwned.Contains(mat)) return;
                var tex = mat.HasProperty("_MainTex") ? mat.mainTexture : null;
                if (tex == null || s_ours.Contains(tex.GetInstanceID())) return;
                if (!Rule(mat.name, tex.name, out var hue, out var sat)) return;
                Paint(mat, hue, sat);
            }
            catch { }
        }
    }
}
