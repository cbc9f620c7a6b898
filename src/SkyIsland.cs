using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace Selnovia
{
    public static partial class SkyIsland
    {
        /// <summary>
        /// Bushes along the island's rim, leaning outward (renderers only, colliders off).
        /// </summary>
        static int RimBushes(SkyIsland.Island isl)
        {
            // the biome's own bushes, or the theme's rim foliage when the island has a theme
            string[] prefabs = isl.Biome == Heightmap.Biome.BlackForest ? new[] { "Bush01", "BlueberryBush" }
                : isl.Biome == Heightmap.Biome.Plains ? new[] { "Bush02_en", "shrub_2_heath", "CloudberryBush" }
                : isl.Biome == Heightmap.Biome.Mountain ? new string[0]
                : new[] { "Bush01", "Bush02_en", "Bush01_heath", "RaspberryBush" };
            var source = new List<GameObject>();
            if (isl.Theme != null) source.AddRange(isl.Theme.RimPrefabs);
            else foreach (var p in prefabs) { var bp = ZNetScene.instance.GetPrefab(p); if (bp != null) source.Add(bp); }
            // A mountain island without a theme has an empty list and gets no bushes.
            if (source.Count == 0) return 0;
            // The seed fixes the layout per island, and int overflow in the product just wraps.
            // Ivy uses the same multiplier, so its first angle matches the first bush's angle.
            var rnd = new System.Random(isl.Seed * 3301);
            float Rand(float a, float b) { return a + (float)rnd.NextDouble() * (b - a); }
            // a ring of foliage around the edge, thinner on the admin island
            int n = Mathf.RoundToInt(isl.Size / 3f * (isl.Admin ? 0.3f : 1f));
            int placed = 0;
            for (int i = 0; i < n; i++)
            {
                float ang = Rand(0f, Mathf.PI * 2);
                float f = Rand(0.93f, 0.975f);
                float r = EdgeAt(isl, ang) * f;
                float x = Mathf.Cos(ang) * r, z = Mathf.Sin(ang) * r;
                Vector3 outward = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                var go = ShapeCopy(source[rnd.Next(source.Count)]);
                // A failed copy has already used its draws, so the following bushes keep their
                // places.
                if (go == null) continue;
                go.transform.SetParent(isl.Root.transform, false);
                // Sunk 0.15–0.4 below the top so the base doesn't float on the slope.
                go.transform.localPosition = new Vector3(x, TopAt(isl, x, z, f) - Rand(0.15f, 0.4f), z);
                // Slerp between two perpendicular unit vectors turns by t·90°, so bushes lean
                // about 30°–65° from vertical.
                var dir = Vector3.Slerp(Vector3.up, outward, Rand(0.33f, 0.72f));
                // The yaw is applied first, in the bush's own frame, so spinning it never changes
                // the lean direction.
                go.transform.localRotation = Quaternion.FromToRotation(Vector3.up, dir.normalized)
                    * Quaternion.Euler(0f, Rand(0f, 360f), 0f);
                go.transform.localScale *= Rand(0.7f, 1.15f);
                foreach (var c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                go.SetActive(true);
                placed++;
            }
            return placed;
        }

        /// <summary>
        /// Ivy: a few strands of hanging leaves from the top at the edge, drawn with the leaf
        /// material of the game's bushes — no new textures, the game's own.
        /// Each strand is a DOUBLE-SIDED ribbon: stem up top, swaying leaves going down.
        /// </summary>
        static int Ivy(SkyIsland.Island isl)
        {
            if (isl.Biome == Heightmap.Biome.Mountain) return 0;
            // the material of the game's leaf cutout, taken from the bushes; a bark one can never be used
            if (s_ivyMat == null)
            {
                foreach (var pn in new[] { "Bush01", "Bush02_en", "BlueberryBush", "RaspberryBush" })
                {
                    var pre = ZNetScene.instance.GetPrefab(pn);
                    if (pre == null) continue;
                    foreach (var r in pre.GetComponentsInChildren<Renderer>(true))
                        foreach (var m in r.sharedMaterials)
                        {
                            if (m == null || m.mainTexture == null) continue;
                            var lower = m.name.ToLowerInvariant();
                            if (lower.Contains("bark") || lower.Contains("wood")) continue;
                            s_ivyMat = m;
                            break;
                        }
                    // Stops at the first prefab that yielded a material. If none does, nothing is
                    // cached and the search runs again on the next call.
                    if (s_ivyMat != null) break;
                }
                if (s_ivyMat == null) return 0;
                Plugin.Log.LogInfo("sky island: ivy uses '" + s_ivyMat.name + "' (" + s_ivyMat.shader.name + ")");
            }
            var rnd = new System.Random(isl.Seed * 3301);
            float Rand(float a, float b) { return a + (float)rnd.NextDouble() * (b - a); }
            int n = Mathf.RoundToInt(isl.Size / 3.5f);
            // every strand in one mesh: one renderer, one draw call
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var idx = new List<int>();
            var norms = new List<Vector3>();
            for (int i = 0; i < n; i++)
            {
                float ang = Rand(0f, Mathf.PI * 2);
                float f = 0.985f;
                float r = EdgeAt(isl, ang) * f;
                float x = Mathf.Cos(ang) * r, z = Mathf.Sin(ang) * r;
                Vector3 outward = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                Vector3 tangent = Vector3.Cross(Vector3.up, outward);
                // 0.2 below the surface and 0.15 past it, so the strand starts from the overhang.
                Vector3 top = new Vector3(x, TopAt(isl, x, z, f) - 0.2f, z) + outward * 0.15f;
                float len = Rand(3f, 6f) + isl.Size * Rand(0.02f, 0.08f);
                float width = Rand(0.8f, 2f);
                float phase = Rand(-1f, 1f);
                int segs = 8, rows = segs + 1;
                int start = verts.Count;
                for (int j = 0; j <= segs; j++)
                {
                    float p = j / (float)segs;
                    // At p = 1: sin(1.6) ≈ 1, so the strand bulges about 0.6 outward and drifts up
                    // to ±0.8 sideways.
                    Vector3 center = top + Vector3.down * (len * p)
                        + outward * (Mathf.Sin(p * 1.6f) * 0.6f)
                        + tangent * (phase * p * p * 0.8f);
                    // Tapers from full width to 35%: width 2 gives a half-width of 1 at the top
                    // and 0.35 at the tip.
                    float half = width * Mathf.Lerp(1f, 0.35f, p) * 0.5f;
                    verts.Add(center - tangent * half);
                    verts.Add(center + tangent * half);
                    // v grows with length and u with width, at 0.35 per unit, so the leaves tile
                    // instead of stretching. A 6-unit strand runs v 0..2.1.
                    uvs.Add(new Vector2(0f, p * len * 0.35f));
                    uvs.Add(new Vector2(width * 0.35f, p * len * 0.35f));
                    norms.Add(outward);
                    norms.Add(outward);
                }
                for (int j = 0; j < segs; j++)
                {
                    // Each row holds two vertices (left, right). a and a+1 are row j, a+2 and a+3
                    // are row j+1.
                    int a = start + j * 2;
                    // Every quad gets both windings, so the ribbon shows from either side under
                    // back-face culling. The normals only point outward, so both faces light the
                    // same.
                    idx.AddRange(new[] { a, a + 2, a + 1, a + 1, a + 2, a + 3 });     // both sides
                    idx.AddRange(new[] { a, a + 1, a + 2, a + 1, a + 3, a + 2 });
                }
            }
            // Islands up to Size 1.75 round to no strands, and no object is made.
            if (verts.Count == 0) return 0;
            var go = new GameObject("Ivy");
            go.transform.SetParent(isl.Root.transform, false);
            var mesh = new Mesh { name = "cb_skyisland_ivy" };
            // Each strand adds 18 vertices. With the default 16-bit indices the mesh holds at most
            // 65535 vertices, about 3640 strands.
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetNormals(norms);
            mesh.SetTriangles(idx, 0);
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = s_ivyMat;
            // Counts strands, not meshes.
            return n;
        }

        /// <summary>
        /// The underside's own material: a copy of the rock material, tinted a little darker.
        /// </summary>
        static Material DarkRockMaterial()
        {
            if (s_darkRock != null) return s_darkRock;
            // A copy, so the tint never reaches the rock material itself.
            s_darkRock = new Material(RockMaterial()) { name = "cb_skyisland_darkrock" };
            s_darkRock.color = new Color(0.62f, 0.60f, 0.58f);
            return s_darkRock;
        }

        /// <summary>
        /// The soil at a spot on the top: 0 = no soil, 1 = a soil patch (near a tree or by
        /// noise), 2 = the edge band.
        /// </summary>
        static int GroundAt(SkyIsland.Island isl, float x, float z)
        {
            float ang = Mathf.Atan2(z, x);
            // The angle is moved into 0..2π for EdgeAt. dist is 0 at the centre and 1 at the edge.
            // Max(1) avoids dividing by a near-zero edge.
            float dist = Mathf.Sqrt(x * x + z * z) / Mathf.Max(1f, EdgeAt(isl, ang < 0f ? ang + Mathf.PI * 2 : ang));
            // the mountain islands: the edge band starts at 0.8, soil everywhere inside it
            if (isl.Biome == Heightmap.Biome.Mountain) return dist > 0.8f ? 2 : 1;
            // When N returns 0.5 the band starts at 0.9; each 0.1 above that moves it in by 0.012.
            if (dist > 0.9f - (N(isl, x, z, 0.12f) - 0.5f) * 0.12f) return 2;
            // Order matters: the edge band wins over tree soil, and tree soil wins over the admin
            // core rule.
            foreach (var t in isl.Trees)
                if ((new Vector2(x, z) - t).sqrMagnitude < Sq(2.4f + 1.6f * N(isl, x * 3f, z * 3f, 0.1f))) return 1;
            // a lower threshold gives more soil patches
            float threshold = isl.Biome == Heightmap.Biome.BlackForest ? 0.56f
                : isl.Biome == Heightmap.Biome.Plains ? 0.66f : 0.7f;
            // the admin island's core: soil only next to its trees
            if (isl.Admin && dist < 0.55f) return 0;
            return N(isl, x + 300f, z, 0.06f) > threshold ? 1 : 0;
        }
        static float Sq(float v) { return v * v; }

        /// <summary>
        /// The terrain's material: from any live heightmap, else from the zone prefab.
        /// </summary>
        static Material TerrainMaterial()
        {
            // The first live heightmap with a material wins. The zone prefab covers the case where
            // none is loaded.
            foreach (var h in UnityEngine.Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None))
                if (h.m_material != null) return h.m_material;
            var prefab = ZoneSystem.instance != null && ZoneSystem.instance.m_zonePrefab != null
                ? ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<Heightmap>(true) : null;
            return prefab != null ? prefab.m_material : null;
        }

        static Material TopMaterial(Heightmap.Biome biome)
        {
            // The null test also catches a cached material that has since been destroyed, which
            // then gets rebuilt.
            if (s_topMats.TryGetValue(biome, out var ready) && ready != null) return ready;
            // ONE grass for the top, all biomes: the terrain's own main texture, found once
            if (s_grassTex == null)
            {
                var m = TerrainMaterial();
                if (m != null && m.HasProperty("_MainTex")) s_grassTex = m.GetTexture("_MainTex");
            }
            var mat = new Material(RockMaterial()) { name = "cb_skyisland_top_" + biome };
            if (biome != Heightmap.Biome.Mountain && s_grassTex != null)
            {
                mat.mainTexture = s_grassTex;
                // the normal map would show as grass flowing downhill
                if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);
                if (mat.HasProperty("_MossTex")) mat.SetTexture("_MossTex", s_grassTex);   // ground cover on uphill faces
            }
            mat.color = biome == Heightmap.Biome.Plains ? new Color(1f, 0.92f, 0.62f)
                : biome == Heightmap.Biome.BlackForest ? new Color(0.62f, 0.68f, 0.5f)
                : biome == Heightmap.Biome.Mountain ? new Color(0.92f, 0.94f, 1f)
                : Color.white;
            s_topMats[biome] = mat;
            return mat;
        }

        /// <summary>
        /// The terrain's own textures, straight off the terrain material's albedo array:
        /// the most earth-coloured layer becomes the soil, the most grey one the rock.
        /// Slice 3, where there is one, is taken as the soil in the end.
        /// </summary>
        static void TerrainTextures()
        {
            // The flag is set before any work, so a missing array or a failed copy is never
            // retried. The soil and rock textures then stay as they were.
            if (s_lookedTerrain) return;
            s_lookedTerrain = true;
            // the terrain's own layers
            Texture2DArray layers = null;
            var terrain = TerrainMaterial();
            if (terrain != null && terrain.HasProperty("_DiffuseArrayTex"))
                layers = terrain.GetTexture("_DiffuseArrayTex") as Texture2DArray;
            if (layers == null)
            {
                Plugin.Log.LogInfo("sky island: no terrain texture array found");
                return;
            }
            // copy each slice out into a texture of its own
            float bestDirt = -1f, bestRock = -1f;
            var averages = new List<string>();
            for (int i = 0; i < layers.depth; i++)
            {
                Texture2D tex;
                try
                {
                    // The copy needs matching size and format and mip count. A slice the platform
                    // won't copy is logged and skipped.
                    tex = new Texture2D(layers.width, layers.height, layers.format, layers.mipmapCount > 1) { name = $"cb_terrain_{i}" };
                    tex.wrapMode = TextureWrapMode.Repeat;
                    for (int m = 0; m < layers.mipmapCount; m++)
                        Graphics.CopyTexture(layers, i, m, tex, 0, m);
                }
                catch (Exception e) { Plugin.Log.LogInfo($"sky island: terrain slice {i}: {e.Message}"); continue; }
                var avg = Average(tex);
                Color.RGBToHSV(avg, out float h, out float s, out float v);
                averages.Add($"{i}:{ColorUtility.ToHtmlStringRGB(avg)}");
                // the soil: brownish (red over green over blue), mid brightness
                float dirtScore = avg.r > avg.g && avg.g > avg.b * 0.9f && v > 0.15f && v < 0.6f
                    ? s * (1f - Mathf.Abs(v - 0.35f)) : -1f;
                // the rock: grey, mid brightness
                float rockScore = s < 0.22f && v > 0.25f && v < 0.75f ? (1f - s) * (1f - Mathf.Abs(v - 0.45f)) : -1f;
                // Scores start at −1 and need to be strictly greater, so a slice failing both
                // tests is never picked. Ties keep the earlier slice.
                if (dirtScore > bestDirt) { bestDirt = dirtScore; s_dirtTex = tex; }
                if (rockScore > bestRock) { bestRock = rockScore; s_rockTex = tex; }
            }
            // slice 3 becomes the soil whenever the array has it
            if (layers.depth > 3)
                try
                {
                    var t = new Texture2D(layers.width, layers.height, layers.format, layers.mipmapCount > 1) { name = "cb_terrain_3" };
                    t.wrapMode = TextureWrapMode.Repeat;
                    for (int m = 0; m < layers.mipmapCount; m++)
                        Graphics.CopyTexture(layers, 3, m, t, 0, m);
                    s_dirtTex = t;
                }
                catch { }
            Plugin.Log.LogInfo("sky island: terrain textures " + string.Join(" ", averages)
                + "; dirt " + (s_dirtTex != null ? s_dirtTex.name : "none")
                + ", rock " + (s_rockTex != null ? s_rockTex.name : "none"));
        }

        /// <summary>
        /// The average colour of a (possibly gpu-compressed) texture, by drawing it small
        /// and reading that back.
        /// </summary>
        static Color Average(Texture tex)
        {
            // Blitting down to 8×8 and reading that back works even for compressed textures that
            // can't be read directly.
            var rt = RenderTexture.GetTemporary(8, 8, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(tex, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var small = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            small.ReadPixels(new Rect(0, 0, 8, 8), 0, 0);
            small.Apply();
            // Restore the previous active target so callers' rendering is unchanged.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Color sum = Color.black;
            foreach (var p in small.GetPixels()) sum += p;
            UnityEngine.Object.Destroy(small);
            // 64 = 8×8 pixels; alpha is averaged too.
            return sum / 64f;
        }

        static Material DirtMaterial(Heightmap.Biome biome)
        {
            if (s_dirtMats.TryGetValue(biome, out var ready) && ready != null) return ready;
            TerrainTextures();
            // Starts from this biome's top material, so it keeps those texture settings.
            var mat = new Material(TopMaterial(biome)) { name = "cb_skyisland_dirt_" + biome };
            if (s_dirtTex != null)
            {
                mat.mainTexture = s_dirtTex;
                if (mat.HasProperty("_MossTex")) mat.SetTexture("_MossTex", s_dirtTex);
            }
            else mat.color *= new Color(0.6f, 0.45f, 0.3f);
            mat.color = biome == Heightmap.Biome.BlackForest ? new Color(0.75f, 0.72f, 0.65f) : Color.white;
            s_dirtMats[biome] = mat;
            return mat;
        }

        /// <summary>
        /// The stones of the island's rim: the rock material.
        /// </summary>
        static Material RimMaterial()
        {
            if (s_rimMat != null) return s_rimMat;
            TerrainTextures();
            s_rimMat = RockMaterial();
            return s_rimMat;
        }

        /// <summary>
        /// The game's root prefabs for the hanging roots: every root/ygg prefab is logged,
        /// only the YggdrasilRoot with a mesh is used.
        /// </summary>
        static List<GameObject> RootPrefabs()
        {
            if (s_rootPrefabs != null) return s_rootPrefabs;
            s_rootPrefabs = new List<GameObject>();
            var seen = new List<string>();
            foreach (var g in ZNetScene.instance.m_prefabs)
            {
                if (g == null) continue;
                var n = g.name.ToLowerInvariant();
                if (!(n.Contains("root") || n.Contains("ygg"))) continue;
                seen.Add(g.name);
                if (g.GetComponentInChildren<MeshRenderer>(true) == null) continue;
                // Exact lower-case name match. An empty list is cached too, so there is no rescan.
                if (n == "yggdrasilroot") s_rootPrefabs.Add(g);     // the game's own roots
            }
            Plugin.Log.LogInfo("sky island: root/yggdrasil prefabs in the game: " + string.Join(", ", seen)
                + "; hanging roots will use: "
                + (s_rootPrefabs.Count > 0 ? string.Join(", ", s_rootPrefabs.ConvertAll(p => p.name)) : "none (drawn ones)"));
            return s_rootPrefabs;
        }

        /// <summary>
        /// The game's roots hanging under the island, turned so their length points down.
        /// </summary>
        static int GameRoots(SkyIsland.Island isl, List<GameObject> prefabs)
        {
            var rnd = new System.Random(isl.Seed * 4057);
            float Rand(float a, float b) { return a + (float)rnd.NextDouble() * (b - a); }
            // Shards always get 3. Example: Size 70 gives 5, and Size 200 clamps to 9.
            int n = isl.Shape == Shape.Shard ? 3 : Mathf.Clamp(Mathf.RoundToInt(isl.Size / 14f), 3, 9);
            int placed = 0;
            for (int i = 0; i < n; i++)
            {
                // Yggdrasil by the theme's chance (half the time without a theme), else any root
                var ygg = prefabs.Find(p => p.name == "YggdrasilRoot");
                // NextDouble is drawn only when a Yggdrasil prefab exists, so whether it is in the
                // list shifts every later draw and moves all the roots. The list must be
                // non-empty: with none, Next(0) gives 0 and prefabs[0] throws.
                var source = ygg != null && rnd.NextDouble() < (isl.Theme != null ? isl.Theme.Ygg : 0.5f)
                    ? ygg : prefabs[rnd.Next(prefabs.Count)];
                float ang = Rand(0f, Mathf.PI * 2);
                float f = Rand(0.12f, 0.6f);
                float r = EdgeAt(isl, ang) * f;
                float x = Mathf.Cos(ang) * r, z = Mathf.Sin(ang) * r;
                // just above the island's underside at that spot
                Vector3 placePoint = new Vector3(x, TopAt(isl, x, z, f) - DepthAt(isl, x, z, f) + 1.5f, z);
                var go = ShapeCopy(source);
                if (go == null) continue;
                go.transform.SetParent(isl.Root.transform, false);
                // The copy is measured with an identity local transform and while active. That way
                // InverseTransformPoint maps the world bounds back into the prefab's own space.
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                go.SetActive(true);
                // measure the root in its own space
                Bounds b = new Bounds();
                bool any = false;
                foreach (var rend in go.GetComponentsInChildren<Renderer>(true))
                {
                    // A particle renderer's bounds cover its particles, not the root's mesh.
                    if (rend is ParticleSystemRenderer) continue;
                    // the world space box is axis aligned, which turns a tilted long root
                    // into an enormous cube; the box in the root's own space is what the root is
                    var wb = rend.bounds;
                    var box = new Bounds(go.transform.InverseTransformPoint(wb.center), Vector3.zero);
                    foreach (var corner in new[] { wb.min, wb.max, new Vector3(wb.min.x, wb.min.y, wb.max.z), new Vector3(wb.max.x, wb.max.y, wb.min.z) })
                        box.Encapsulate(go.transform.InverseTransformPoint(corner));
                    if (!any) { b = box; any = true; }
                    else b.Encapsulate(box);
                }
                // Nothing to measure: the copy is discarded and not counted.
                if (!any) { UnityEngine.Object.Destroy(go); continue; }
                // the box's longest axis is the root's length
                var ext = b.size;
                Vector3 axis = ext.x >= ext.y && ext.x >= ext.z ? Vector3.right : ext.y >= ext.z ? Vector3.up : Vector3.forward;
                float len = Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z));
                // the end nearer the pivot, and the direction from there along the root
                Vector3 endLocal = Vector3.Dot(b.center, axis) >= 0f ? b.center - axis * len * 0.5f : b.center + axis * len * 0.5f;
                Vector3 localDir = Vector3.Dot(b.center, axis) >= 0f ? axis : -axis;
                // Applied right to left: point the root's length down, tilt it up to ±6°, then
                // spin it about the vertical.
                var rot = Quaternion.AngleAxis(Rand(0f, 360f), Vector3.down)
                    * Quaternion.Euler(Rand(-6f, 6f), 0f, Rand(-6f, 6f))
                    * Quaternion.FromToRotation(localDir, Vector3.down);
                // Scale so the root spans 25–45% of the island size, clamped to 0.3–10. Max(0.1)
                // keeps a flat box from dividing by zero. Example: Size 60, len 20, factor 0.35
                // gives 1.05.
                float s = Mathf.Clamp(Rand(0.25f, 0.45f) * isl.Size / Mathf.Max(0.1f, len), 0.3f, 10f);
                go.transform.localRotation = rot;
                go.transform.localScale = Vector3.one * s;
                // that end 30–45% of the root's length above the underside, the rest hanging below
                go.transform.localPosition = placePoint + Vector3.up * (len * s * Rand(0.3f, 0.45f))
                    - rot * (endLocal * s);
                placed++;
            }
            return placed;
        }

        /// <summary>
        /// Rock piles on the island's surface, and flattened rocks around the rim with the
        /// theme's foliage on top of them.
        /// </summary>
        static int HangRocks(SkyIsland.Island isl)
        {
            var names = isl.Biome == Heightmap.Biome.Mountain
                ? new[] { "rock1_mountain", "rock3_mountain", "Rock_7" }
                : new[] { "rock4_coast", "rock4_forest", "Rock_3", "Rock_7" };
            var prefabs = new List<GameObject>();
            foreach (var name in names)
            {
                var p = ZNetScene.instance.GetPrefab(name);
                if (p != null) prefabs.Add(p);
            }
            if (prefabs.Count == 0) return 0;

            var rnd = new System.Random(isl.Seed * 6151);
            int placed = 0;
            float Rand(float a, float b) { return a + (float)rnd.NextDouble() * (b - a); }
            // one rock from the list, placed, turned and sized
            GameObject Spread(Vector3 p, float size)
            {
                var go = ShapeCopy(prefabs[rnd.Next(prefabs.Count)]);
                if (go == null) return null;
                go.transform.SetParent(isl.Root.transform, false);
                // p is used as a world position; the rim loop later replaces this world yaw with a
                // local one.
                go.transform.position = p;
                go.transform.rotation = Quaternion.Euler(0f, Rand(0f, 360f), 0f);
                FitSize(go, size);
                // Counts every rock, including the small ones, but never plants.
                placed++;
                return go;
            }

            // a pile at a surface point, with 2–4 smaller rocks close around it
            int piles = Mathf.RoundToInt(isl.Size / 5f);
            for (int i = 0; i < piles; i++)
            {
                float ang = Rand(0f, Mathf.PI * 2);
                float fRing = Rand(0.25f, 0.97f);
                var spot = SurfacePoint(isl, ang, fRing);
                // A zero second vector means no surface point, so that spot is skipped.
                if (spot.Item2 == Vector3.zero) continue;
                // Example: Size 50, factor 0.16, fRing 0.97 gives about 7.9.
                float size = isl.Size * Rand(0.1f, 0.22f) * Mathf.Lerp(0.6f, 1f, fRing);
                Spread(spot.Item1 - spot.Item2 * size * Rand(0.05f, 0.15f), size);
                // Upper bound exclusive: 2 to 4 rocks.
                int smaller = rnd.Next(2, 5);
                for (int f = 0; f < smaller; f++)
                {
                    float fa = ang + Rand(-0.08f, 0.08f);
                    float fr = Mathf.Clamp(fRing + Rand(-0.06f, 0.06f), 0.2f, 0.98f);
                    var sp = SurfacePoint(isl, fa, fr);
                    if (sp.Item2 == Vector3.zero) continue;
                    float fsize = size * Rand(0.3f, 0.6f);
                    Spread(sp.Item1 - sp.Item2 * fsize * Rand(0.05f, 0.15f), fsize);
                }
            }

            // the foliage for the rim: the theme's rim list, else its other list, else none
            var cands = isl.Theme != null && isl.Theme.RimPrefabs.Count > 0 ? isl.Theme.RimPrefabs
                : isl.Theme != null && isl.Theme.BushPrefabs.Count > 0 ? isl.Theme.BushPrefabs
                : null;
            int hanging = Mathf.RoundToInt(isl.Size / 14f);
            for (int i = 0; i < hanging; i++)
            {
                // the ring out by the edge: flattened rocks along the rim
                float ang = Rand(0f, Mathf.PI * 2);
                float fRing = Rand(0.86f, 0.97f);
                var spot = SurfacePoint(isl, ang, fRing);
                if (spot.Item2 == Vector3.zero) continue;
                float size = isl.Size * Rand(0.12f, 0.2f);
                var go = Spread(spot.Item1 + spot.Item3 * size * 0.05f, size);
                if (go == null) continue;
                go.transform.localRotation = Quaternion.Euler(0f, Rand(0f, 360f), 0f);
                // Applied after FitSize, so rim rocks come out 1.4× wide and 0.35× tall against
                // their fitted size.
                go.transform.localScale = Vector3.Scale(go.transform.localScale, new Vector3(1.4f, 0.35f, 1.4f));
                // the island's foliage on the rim rocks (only on islands with any)
                if (cands != null && !isl.Theme.AlwaysSnow)
                    for (int k = rnd.Next(1, 3), j = 0; j < k; j++)
                    {
                        var plant = ShapeCopy(cands[rnd.Next(cands.Count)]);
                        if (plant == null) continue;
                        plant.transform.SetParent(isl.Root.transform, false);
                        // on top of the rim rock, near its middle
                        Bounds rb; rb = default; bool any = false;
                        // Measured after the flattening, in world space, then turned back into the
                        // root's local space for the plant.
                        foreach (var r in go.GetComponentsInChildren<Renderer>(true)) { if (!any) { rb = r.bounds; any = true; } else rb.Encapsulate(r.bounds); }
                        if (!any) { UnityEngine.Object.Destroy(plant); continue; }
                        var sp = new Vector3(rb.center.x + Rand(-0.25f, 0.25f) * rb.extents.x, rb.max.y - 0.15f, rb.center.z + Rand(-0.25f, 0.25f) * rb.extents.z);
                        plant.transform.localPosition = isl.Root.transform.InverseTransformPoint(sp);
                        plant.transform.localRotation = Quaternion.Euler(0f, Rand(0f, 360f), 0f);
                        foreach (var c in plant.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                        plant.SetActive(true);
                        // Sized after placement, to 45% of its rock.
                        FitSize(plant, size * 0.45f);
                    }
            }
            return placed;
        }
    }
}
