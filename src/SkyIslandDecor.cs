using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Selnovia
{
    public static partial class SkyIsland
    {
        /// <summary>Stringy roots hanging under the island. The game's own root prefabs are used
        /// where there are any. Otherwise a few tapering six-sided tubes are built from the
        /// underside down, wearing a tree's bark on the rock material.</summary>
        private static int Roots(Island isl, int layer)
        {
            // Mountain islands never get roots, whether or not root prefabs exist.
            if (isl.Biome == Heightmap.Biome.Mountain) { return 0; }

            List<GameObject> prefabs = RootPrefabs();
            // Prefab roots take precedence, so the built tubes and their material are only made
            // when no root prefab is found.
            if (prefabs.Count > 0) return GameRoots(isl, prefabs);

            // The root material is built once and shared by every island's roots.
            if (s_rootMat == null)
            {
                Texture bark = null;
                foreach (string treeName in new[] { "Oak1", "Beech1", "Birch1" })
                {
                    GameObject tree = ZNetScene.instance.GetPrefab(treeName);
                    if (tree == null) continue;
                    foreach (Renderer rend in tree.GetComponentsInChildren<Renderer>(true))
                        foreach (Material m in rend.sharedMaterials)
                            if (m != null && m.name.ToLowerInvariant().Contains("bark") && m.mainTexture != null)
                            {
                                bark = m.mainTexture;
                                break;
                            }
                    if (bark != null) break;
                }
                // The tint below multiplies the bark texture, and with no bark found it tints the
                // rock texture instead.
                s_rootMat = new Material(RockMaterial()) { name = "cb_skyisland_roots" };
                if (bark != null)
                {
                    s_rootMat.mainTexture = bark;
                    // The rock's normal map is cleared so the rock's relief does not show through
                    // the bark.
                    if (s_rootMat.HasProperty("_BumpMap")) s_rootMat.SetTexture("_BumpMap", null);
                }
                s_rootMat.color = new Color(0.62f, 0.5f, 0.4f);
            }

            // Seeded from the island so the same island always grows the same roots. The
            // multiplier keeps this stream apart from the grass and decoration streams, which use
            // other seeds.
            var rnd = new System.Random(isl.Seed * 4049);
            float Rand(float min, float max) => min + (float)rnd.NextDouble() * (max - min);

            // Shards always get four; other shapes get one per nine units of size, so an island of
            // size 45 gets 5 and one under 4.5 gets none.
            int count = isl.Shape == Shape.Shard ? 4 : Mathf.RoundToInt(isl.Size / 9f);
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int i = 0; i < count; i++)
            {
                float angle = Rand(0f, Mathf.PI * 2f);
                // Roots start between 45% and 90% of the way to the edge at that angle, never at
                // the very rim or the centre.
                float t = Rand(0.45f, 0.9f);
                float r = EdgeAt(isl, angle) * t;
                float x = Mathf.Cos(angle) * r, z = Mathf.Sin(angle) * r;
                // Starts half a unit above the underside at that point, so the top ring sits
                // inside the rock.
                Vector3 top = new Vector3(x, TopAt(isl, x, z, t) - DepthAt(isl, x, z, t) + 0.5f, z);
                float length = Rand(5f, 8f) + isl.Size * Rand(0.06f, 0.15f);
                // Lerp clamps, so the size factor runs from 0.8 at size 0 to 1.4 at size 130 and
                // stays at 1.4 above that.
                float thick = Rand(0.5f, 1.1f) * Mathf.Lerp(0.8f, 1.4f, isl.Size / 130f);
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                float sway = Rand(-1f, 1f);
                float phase = Rand(0f, 100f);
                // Index of this root's first vertex, which the triangles below are offset from.
                int start = verts.Count;

                // Eleven rings down the root, bending outward and swaying sideways, thinning to a tip.
                for (int ring = 0; ring <= 10; ring++)
                {
                    float k = ring / 10f;
                    Vector3 c = top + Vector3.down * (length * k)
                        + outward * (Mathf.Sin(k * 2.2f) * length * 0.18f)
                        + Vector3.Cross(outward, Vector3.up) * (sway * Mathf.Sin(k * 3.1f + phase) * length * 0.12f);
                    // The tip keeps 6% of the top radius. The power of 0.8 makes the root thin
                    // faster near the top than a straight taper would.
                    float rad = thick * Mathf.Lerp(1f, 0.06f, Mathf.Pow(k, 0.8f));
                    for (int s = 0; s < 6; s++)
                    {
                        float a = s * Mathf.PI * 2f / 6f;
                        verts.Add(c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * rad);
                        // V grows with the real length down the root, so the bark repeats every
                        // 2.5 units and does not stretch on long roots.
                        uvs.Add(new Vector2(s / 6f, k * length * 0.4f));
                    }
                }
                // Each root has 11 rings of 6 vertices (66) and 10 bands of 6 quads, which gives
                // 120 triangles.
                for (int ring = 0; ring < 10; ring++)
                    for (int s = 0; s < 6; s++)
                    {
                        int i0 = start + ring * 6 + s;
                        // The modulo joins the sixth side back to the first so the tube is closed.
                        int i1 = start + ring * 6 + (s + 1) % 6;
                        int i2 = i0 + 6;
                        int i3 = i1 + 6;
                        // Two triangles per quad, wound so that the recalculated normals face out
                        // of the tube.
                        tris.AddRange(new[] { i0, i2, i1, i1, i2, i3 });
                    }
            }
            // No roots and no prefabs means no object is made.
            if (verts.Count == 0) return 0;

            var mesh = new Mesh { name = "cb_skyisland_roots" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var go = new GameObject("Roots");
            go.transform.SetParent(isl.Root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = s_rootMat;
            return count;
        }

        /// <summary>The surface of an island's top: its theme's rock if it has one, else the shared
        /// one. One instance per theme, because the tint is the colour and every island in a
        /// theme carries it, while another theme's grass must not take it.</summary>
        private static Material ThemeTop(Island isl)
        {
            SkyBiome theme = isl.Theme;
            if (theme == null) return TopMaterial(isl.Biome);
            // Cached by theme name, so two themes with the same name share one material. A cached
            // material that has been destroyed compares equal to null and is rebuilt.
            if (s_themeTops.TryGetValue(theme.Name, out Material existing) && existing != null)
                return existing;
            var m = theme.RockTop
                ? new Material(RockMaterial()) { name = "cb_skybiome_top_" + theme.Name.Replace(' ', '_') }
                : new Material(TopMaterial(isl.Biome)) { name = "cb_skybiome_top_" + theme.Name.Replace(' ', '_') };
            m.color = theme.Tint;
            s_themeTops[theme.Name] = m;
            return m;
        }

        /// <summary>Stone for islands whose top is rock and not grass: the material of the first
        /// live rock prefab found, else a plain grey.</summary>
        private static Material RockMaterial()
        {
            // Whatever is returned first is kept for the session, the grey fallback included.
            if (s_rock != null) return s_rock;
            // The groups are tried in order, and the first prefab with a shared material wins.
            foreach (string[] pf in new[] { new[] { "rock4_forest", "rock4_coast" }, new[] { "Rock_3" }, new[] { "rock1_mountain" }, new[] { "Rock_7" }, new[] { "rock3_mountain" } })
                foreach (string p in pf)
                {
                    var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(p) : null;
                    var mr = go != null ? go.GetComponentInChildren<MeshRenderer>(true) : null;
                    if (mr != null && mr.sharedMaterial != null) return s_rock = mr.sharedMaterial;
                }
            return s_rock = new Material(Shader.Find("Standard")) { color = new Color(0.4f, 0.38f, 0.35f) };
        }

        private static int Decorate(Island isl)
        {
            // A theme's own palette where it has one: trees and bushes counted by the land they
            // cover, giant mushrooms where the theme asks for them, then rocks and small pieces.
            SkyBiome theme = isl.Theme;
            if (theme != null)
            {
                // Every call below draws from this one stream, so reordering them or changing a
                // count moves every later placement for the same seed.
                var trnd = new System.Random(isl.Seed * 7919 + 13);
                // The land is taken as 18% of a circle of radius Size. At size 40 that is
                // π·1600·0.18 ≈ 905, or ≈ 317 on the admin's island.
                float tarea = Mathf.PI * isl.Size * isl.Size * 0.18f * (isl.Admin ? 0.35f : 1f);
                int tn = 0;
                tn += ScatterList(isl, trnd, theme.TreePrefabs, true, Mathf.RoundToInt(tarea / theme.TreeArea), 0.1f, 0.75f, 0.85f, 1.2f, tilt: false, maxSize: isl.Size * 0.45f);
                if (theme.GiantMushrooms > 0f)
                    tn += ScatterList(isl, trnd, theme.Mush, true, Mathf.RoundToInt(tarea / 1000f * theme.GiantMushrooms),
                        tMin: 0.05f, tMax: 0.8f, sMin: 6f, sMax: 13f, tilt: false, maxSize: isl.Size * 0.14f);
                tn += ScatterList(isl, trnd, theme.BushPrefabs, false, Mathf.RoundToInt(tarea / theme.BushArea), 0.1f, 0.85f, 0.85f, 1.2f, tilt: false, maxSize: 4f);
                // The +1 gives every island at least one rock.
                tn += ScatterList(isl, trnd, theme.RockPrefabs, false, Mathf.RoundToInt(tarea / theme.RockArea) + 1, 0.15f, 0.9f, theme.AllowPieces ? 1f : 0.8f, theme.AllowPieces ? 1.6f : 1.3f, tilt: theme.AllowPieces, maxSize: isl.Size * 0.12f);
                tn += ScatterList(isl, trnd, theme.SmallPrefabs, false, Mathf.RoundToInt(tarea / theme.SmallArea), 0f, 0.9f, 0.85f, 1.2f, tilt: false, maxSize: 2f);
                return tn;
            }

            Heightmap.Biome biome = isl.Biome;
            // Biomes without their own flora set fall back to the Meadows set.
            if (!s_flora.TryGetValue(biome, out var set)) set = s_flora[Heightmap.Biome.Meadows];

            var rnd = new System.Random(isl.Seed * 7919 + 13);
            float area = Mathf.PI * isl.Size * isl.Size * 0.18f;
            int n = 0;
            // Trees per area depend on the biome. At size 40 (area ≈ 905) that is 8 in Black
            // Forest, 1 in Plains and 3 elsewhere.
            n += Scatter(isl, rnd, set.Item1, true, Mathf.RoundToInt(area / (biome == Heightmap.Biome.BlackForest ? 110f : biome == Heightmap.Biome.Plains ? 900f : 260f)), 0.1f, 0.75f);
            n += Scatter(isl, rnd, set.Item2, false, Mathf.RoundToInt(area / 180f), 0.1f, 0.85f);
            n += Scatter(isl, rnd, set.Item3, false, Mathf.RoundToInt(area / 550f) + 1, 0.2f, 0.9f);
            n += Scatter(isl, rnd, set.Item4, false, Mathf.RoundToInt(area / 90f), 0f, 0.9f);
            return n;
        }

        private static int ScatterList(Island isl, System.Random rnd, List<GameObject> list, bool trees, int count, float tMin, float tMax, float sMin, float sMax, bool tilt, float maxSize = 0f)
        {
            if (list == null || list.Count == 0) return 0;
            int n = 0;
            for (int i = 0; i < count; i++)
            {
                GameObject pf = list[rnd.Next(list.Count)];
                float angle = (float)rnd.NextDouble() * Mathf.PI * 2f;
                // The square root pushes the spread outward so the pieces cover the disc evenly by
                // area and do not bunch at the centre.
                float tt = Mathf.Lerp(tMin, tMax, Mathf.Sqrt((float)rnd.NextDouble()));
                // The admin's island is small, so its large pieces are kept within a ring.
                if (isl.Admin && maxSize > 2.5f) tt = Mathf.Lerp(0.58f, 0.92f, (float)rnd.NextDouble());
                float r = EdgeAt(isl, angle) * tt;
                float x = Mathf.Cos(angle) * r, z = Mathf.Sin(angle) * r;

                GameObject placed = ShapeCopy(pf);
                // A failed copy still used its random values, so the rest of the sequence is
                // unchanged.
                if (placed == null) continue;
                placed.transform.SetParent(isl.Root.transform, false);
                // Tilted pieces sink a little deeper so their lower edge does not show.
                float sink = tilt ? 0.25f + (float)rnd.NextDouble() * 0.6f : 0.15f;
                placed.transform.localPosition = new Vector3(x, TopAt(isl, x, z, tt) - sink, z);

                // Only the trunk position in island space is kept, not the placed object.
                if (trees) isl.Trees.Add(new Vector2(x, z));

                placed.transform.localRotation = Quaternion.Euler(tilt ? ((float)rnd.NextDouble() - 0.5f) * 16f : 0f, (float)rnd.NextDouble() * 360f, tilt ? ((float)rnd.NextDouble() - 0.5f) * 16f : 0f);
                placed.transform.localScale *= Mathf.Lerp(sMin, sMax, (float)rnd.NextDouble());
                // FitSize and EnsureSolid below measure the renderers' world bounds, so they run
                // after parenting, scaling and activation.
                placed.SetActive(true);
                if (maxSize > 0f) FitSize(placed, maxSize);
                // Only kinds allowed past 2.5 units get solid colliders. Bushes (4) qualify, small
                // pieces (2) do not.
                if (maxSize > 2.5f) EnsureSolid(placed, Utils.GetPrefabName(pf).ToLowerInvariant());
                n++;
            }
            return n;
        }

        /// <summary>A placed piece with no solid collider gets one sized to its mesh, in the form
        /// its kind calls for: a stem and a cap for a mushroom, a capsule up a tree trunk, a box
        /// for anything else. Trigger volumes are removed.</summary>
        private static void EnsureSolid(GameObject go, string name)
        {
            // Any enabled, solid, active collider already present means the piece is left as it
            // is.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                if (c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy) return;
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                if (c.isTrigger) UnityEngine.Object.Destroy(c);

            Bounds b = default; bool any = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            if (!any) return;

            Transform tr = go.transform;
            // Bounds are in world space, so sizes are divided by the scale to get local collider
            // values. The floor of 0.001 prevents a division by zero, and the x scale stands in
            // for z as well.
            float sx = Mathf.Max(0.001f, tr.lossyScale.x), sy = Mathf.Max(0.001f, tr.lossyScale.y);
            Vector3 ctr = tr.InverseTransformPoint(b.center);
            float height = b.size.y / sy;
            float rad = Mathf.Min(b.size.x, b.size.z) / sx;

            // Checked before the tree names, so a name that matches both lists gets the mushroom
            // shape.
            if (name.Contains("mushroom") || name.Contains("magecap") || name.Contains("jotun") || name.Contains("pickable"))
            {
                var cap = go.AddComponent<CapsuleCollider>();
                // The stem is 14% as wide as the narrower side and runs the full height.
                cap.direction = 1; cap.radius = rad * 0.14f; cap.height = height; cap.center = ctr;
                var disc = go.AddComponent<BoxCollider>();
                // The cap is a flat box 75% as wide and a quarter of the height, raised 0.32 of
                // the height above the centre.
                disc.size = new Vector3(b.size.x / sx * 0.75f, height * 0.25f, b.size.z / sx * 0.75f);
                disc.center = ctr + Vector3.up * height * 0.32f;
            }
            else if (name.Contains("tree") || name.Contains("ygga") || name.Contains("beech") || name.Contains("birch") || name.Contains("oak") || name.Contains("pine") || name.Contains("fir"))
            {
                var trunk = go.AddComponent<CapsuleCollider>();
                trunk.direction = 1;
                // 6% of the narrower width, kept between 0.25 and 1.6 world units. A crown 10 wide
                // gives a 0.6 trunk.
                trunk.radius = Mathf.Clamp(rad * 0.06f, 0.25f / sx, 1.6f / sx);
                trunk.height = height;
                // The trunk stays on the pivot in x and z, and only its height follows the bounds.
                trunk.center = new Vector3(0f, ctr.y, 0f);
            }
            else
            {
                var box = go.AddComponent<BoxCollider>();
                // The box is shrunk to 85% so its faces sit inside the mesh outline.
                box.size = new Vector3(b.size.x / sx, height, b.size.z / sx) * 0.85f;
                box.center = ctr;
            }
        }

        /// <summary>A placed piece larger than maxSize in any direction is scaled down to it,
        /// measured by its renderers' bounds.</summary>
        private static void FitSize(GameObject go, float maxSize)
        {
            Bounds b = default; bool any = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            if (!any) return;
            float large = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            // Uniform scale by the ratio. A piece 12 tall with maxSize 6 is halved in every axis.
            if (large > maxSize) go.transform.localScale *= maxSize / large;
        }

        /// <summary>Places copies of named prefabs on the island's top, for biomes without a theme.</summary>
        private static int Scatter(Island isl, System.Random rnd, string[] names, bool trees, int count, float tMin, float tMax)
        {
            int n = 0;
            for (int i = 0; i < count; i++)
            {
                GameObject pf = ZNetScene.instance.GetPrefab(names[rnd.Next(names.Length)]);
                // A missing prefab name still used up a random index.
                if (pf == null) continue;
                float angle = (float)rnd.NextDouble() * Mathf.PI * 2f;
                float tt = Mathf.Lerp(tMin, tMax, Mathf.Sqrt((float)rnd.NextDouble()));
                float r = EdgeAt(isl, angle) * tt;
                float x = Mathf.Cos(angle) * r, z = Mathf.Sin(angle) * r;

                GameObject placed = ShapeCopy(pf);
                if (placed == null) continue;
                placed.transform.SetParent(isl.Root.transform, false);
                placed.transform.localPosition = new Vector3(x, TopAt(isl, x, z, tt) - 0.15f, z);

                if (trees) isl.Trees.Add(new Vector2(x, z));

                placed.transform.localRotation = Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f);
                placed.transform.localScale *= 0.85f + (float)rnd.NextDouble() * 0.35f;
                placed.SetActive(true);
                n++;
            }
            return n;
        }

        /// <summary>Cloned vanilla pieces under the island. Scripts, rigidbodies and audio are
        /// removed, so only the mesh renderers remain and a copy cannot spawn, collide physically
        /// or ask the network about a prefab that is not registered. Particle effects go too
        /// unless keepFx is set.</summary>
        private static GameObject ShapeCopy(GameObject pf, bool keepFx = false)
        {
            bool was = pf.activeSelf;
            // The prefab is switched off so the copy is created inactive and none of its scripts
            // wake up. The finally block restores the prefab's own state even if Instantiate
            // throws.
            pf.SetActive(false);
            GameObject go;
            try { go = UnityEngine.Object.Instantiate(pf); }
            finally { pf.SetActive(was); }
            go.name = Utils.GetPrefabName(pf) + "_sky";

            // Several passes, since a script another one requires cannot be destroyed before it.
            MonoBehaviour[] scripts = go.GetComponentsInChildren<MonoBehaviour>(true);
            // Destroying a component that another one requires throws. The catch swallows that,
            // and the next pass gets it once its dependant has gone. Destroyed scripts then
            // compare equal to null and are skipped.
            for (int pass = 0; pass < 3; pass++)
                foreach (MonoBehaviour script in scripts)
                    if (script != null) { try { UnityEngine.Object.DestroyImmediate(script); } catch { } }
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(rb);
            if (!keepFx)
            {
                foreach (ParticleSystemRenderer ps in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    if (ps != null) UnityEngine.Object.DestroyImmediate(
                        ps.gameObject != go ? (UnityEngine.Object)ps.gameObject : ps);
            }
            foreach (AudioSource a in go.GetComponentsInChildren<AudioSource>(true))
                UnityEngine.Object.DestroyImmediate(a);
            // Returned inactive; callers activate it after placing it.
            return go;
        }

        // ------------------------------------------------------------------ grass

        /// <summary>The grass the world would put on this island: the world's own instanced
        /// clutter for the island's biome, planted patch by patch over the island's top. Each
        /// patch is a copy of the clutter prefab under the island root, with its material
        /// copied once so the island's snow handling does not touch the world's grass.</summary>
        private static int Grass(Island isl)
        {
            ClutterSystem cs = ClutterSystem.instance;
            if (cs == null) return 0;

            // A patch size of 1 or less is treated as unset and 10 is used.
            float patch = cs.m_grassPatchSize > 1f ? cs.m_grassPatchSize : 10f;
            var rnd = new System.Random(isl.Seed * 31337);
            int total = 0;
            // The grid covers a square of ±0.75·Size, and points outside the island's outline are
            // dropped below.
            float half = isl.Size * 0.75f;

            foreach (ClutterSystem.Clutter cl in cs.m_clutter)
            {
                Heightmap.Biome biome = isl.Theme != null ? isl.Theme.Grass : isl.Biome;
                if (!cl.m_enabled || !cl.m_instanced || cl.m_prefab == null
                    || (cl.m_biome & biome) == 0
                    || cl.m_snapToWater || cl.m_minOceanDepth != cl.m_maxOceanDepth
                    || !cl.m_onUncleared || cl.m_prefab.GetComponent<InstanceRenderer>() == null) continue;
                // At least one per patch. Amount 80 at medium quality (0.5) on the admin's island
                // (0.5) gives 20 tries per patch.
                int n = Mathf.Max(1, (int)(cl.m_amount * cs.m_amountScale
                    * (cs.m_quality == ClutterSystem.Quality.Low ? 0.25f : cs.m_quality == ClutterSystem.Quality.Med ? 0.5f : 1f)
                    * (isl.Theme != null ? isl.Theme.GrassAmount : 1f)
                    * (isl.Admin ? 0.5f : 1f)));
                Vector3 off = new Vector3(cl.m_fractalOffset, 0f, 0f);

                for (float gx = -half; gx < half; gx += patch)
                    for (float gz = -half; gz < half; gz += patch)
                    {
                        InstanceRenderer target = null; // a patch renderer, fetched only if it gets something
                        for (int i = 0; i < n; i++)
                        {
                            float x = gx + (float)rnd.NextDouble() * patch;
                            float z = gz + (float)rnd.NextDouble() * patch;
                            float ang = Mathf.Atan2(z, x);
                            float r = Mathf.Sqrt(x * x + z * z);

                            float edge = EdgeAt(isl, ang);
                            // The outer 5% of the radius stays bare.
                            if (r > edge * 0.95f) continue;
                            int underFoot = GroundAt(isl, x, z);
                            if (underFoot == 2) continue;
                            // Thinned to a quarter on paths, so the track reads as bare ground.
                            if (underFoot == 1 && rnd.NextDouble() > 0.25) continue;

                            Vector3 pos = isl.Center + new Vector3(x, 0f, z);
                            if (cl.m_fractalScale > 0f)
                            {
                                // Sampled at the world position with the clutter's own scale and
                                // offset, so the patchiness follows the same noise the world's
                                // grass uses.
                                float f = Utils.Fbm(pos * 0.01f * cl.m_fractalScale + off, 3, 1.6f, 0.7f);
                                if (f < cl.m_fractalTresholdMin || f > cl.m_fractalTresholdMax) continue;
                            }
                            pos.y = isl.Center.y + TopAt(isl, x, z, r / edge);
                            if (cl.m_randomOffset != 0f) pos.y += ((float)rnd.NextDouble() * 2f - 1f) * cl.m_randomOffset;

                            // A patch object is made only on the first point that survives every
                            // test, so empty cells add nothing.
                            if (target == null)
                            {
                                Vector3 patchCenter = isl.Center + new Vector3(gx + patch / 2f, 0f, gz + patch / 2f);
                                GameObject patchGo = UnityEngine.Object.Instantiate(cl.m_prefab, patchCenter, Quaternion.identity, isl.Root.transform);
                                target = patchGo.GetComponent<InstanceRenderer>();
                                target.m_lodMaxDistance = Mathf.Max(target.m_lodMaxDistance, 100f);
                                // One copy per original material, shared by all patches on all
                                // islands. Sync keeps it in step with the original.
                                if (!s_copies.TryGetValue(target.m_material, out Material copy))
                                {
                                    copy = new Material(target.m_material) { name = target.m_material.name + "_sky" };
                                    s_copies[target.m_material] = copy;
                                }
                                target.m_material = copy;
                                isl.GrassPatches.Add((patchGo, patchCenter));
                            }
                            target.AddInstance(pos, Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f), Mathf.Lerp(cl.m_scaleMin, cl.m_scaleMax, (float)rnd.NextDouble()));
                            total++;
                        }
                    }
            }
            return total;
        }

        /// <summary>Shows a grass patch only while the camera is near it, as the world's own
        /// clutter does; height difference counts at half.</summary>
        private static void StreamGrass()
        {
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;
            // The range is never under 110. With 110, a patch 100 away across and 40 below counts
            // 100² + 20² = 10400 < 12100 and is shown.
            float range = Mathf.Max(ClutterSystem.instance != null ? ClutterSystem.instance.m_distance + 10f : 60f, 110f);
            Vector3 eye = cam.transform.position;
            foreach (Island isl in s_islands)
            {
                foreach (var gp in isl.GrassPatches)
                {
                    GameObject go = gp.Item1;
                    Vector3 at = gp.Item2;
                    if (go == null) continue;
                    float dx = at.x - eye.x;
                    float dz = at.z - eye.z;
                    float dy = (isl.Center.y - eye.y) * 0.5f;
                    bool show = dx * dx + dz * dz + dy * dy < range * range;
                    // SetActive is only called when the state changes.
                    if (go.activeSelf != show) go.SetActive(show);
                }
            }
        }

        private static void Sync()
        {
            string season = Season();
            bool changed = season != s_season;
            s_season = season;

            // The island copies of the grass materials follow their originals each frame,
            // with snow held off outside winter.
            foreach (var kv in s_copies)
                if (kv.Key != null && kv.Value != null)
                {
                    // This overwrites the copy every frame, so the snow zeroing just after has to
                    // be applied again each time.
                    kv.Value.CopyPropertiesFromMaterial(kv.Key);
                    if (!Winter) NoSnow(kv.Value);
                }

            // Every renderer of every island: snow is allowed in winter, on themes that always
            // carry it and on mountain islands; everywhere else it is held off.
            foreach (Island isl in s_islands)
            {
                if (isl.Root == null) continue;
                bool snow = Winter || (isl.Theme != null ? isl.Theme.AlwaysSnow : isl.Biome == Heightmap.Biome.Mountain);
                foreach (Renderer r in isl.Root.GetComponentsInChildren<Renderer>(true))
                {
                    // Clearing the block removes every per-renderer override, not only snow, and
                    // lets the material's own snow show.
                    if (snow) r.SetPropertyBlock(null);
                    else NoSnow(r);
                }
            }

            if (changed)
                Plugin.Log.LogInfo("sky island: season " + season + (Winter ? ", snow allowed" : ""));
        }

        /// <summary>Zeroes a renderer's snow property through its property block.</summary>
        private static void NoSnow(Renderer r)
        {
            Material m = r.sharedMaterial;
            if (m == null || m.shader == null) return;
            Shader sh = m.shader;
            // The block is filled with the renderer's current values first, so writing it back
            // keeps any other overrides.
            r.GetPropertyBlock(s_mpb);
            bool any = false;
            var names = new System.Collections.Generic.List<string>();
            // Only the first shared material's shader is checked. The property name is matched
            // case-insensitively and must be a float or range.
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                if (sh.GetPropertyType(i) != ShaderPropertyType.Float && sh.GetPropertyType(i) != ShaderPropertyType.Range) continue;
                string name = sh.GetPropertyName(i);
                if (name.ToLowerInvariant() != "_addsnow") continue;
                s_mpb.SetFloat(name, 0f);
                any = true;
                names.Add(name);
            }
            if (any) r.SetPropertyBlock(s_mpb);
            // Logged once per shader a session.
            if (s_snowLogged.Add(sh.name))
                Plugin.Log.LogInfo("sky island: shader '" + sh.name + "' snow held off: " + (names.Count > 0 ? string.Join(", ", names) : "none"));
        }

        /// <summary>The same zeroing written straight into a material, for instanced grass, which
        /// reads its values from the material.</summary>
        private static void NoSnow(Material m)
        {
            Shader sh = m.shader;
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                var t = sh.GetPropertyType(i);
                if (t != ShaderPropertyType.Float && t != ShaderPropertyType.Range) continue;
                string name = sh.GetPropertyName(i);
                if (name.ToLowerInvariant() == "_addsnow") m.SetFloat(name, 0f);
            }
        }

        // --------------------------------------------------------- monster spawns

        /// <summary>The world's own monster kinds, gathered once and then only read: every
        /// character prefab with a MonsterAI that is not the player, not a boss and not a summon,
        /// less the kinds skipped by name, and less those too big for an island by their capsule
        /// (trolls excepted, frost trolls not).</summary>
        private static List<GameObject> MonsterPool()
        {
            // Built on the first call and then cached. An empty list is cached too.
            if (s_monsterPool != null) return s_monsterPool;
            s_monsterPool = new List<GameObject>();
            // Sea creatures, bosses, summons, props and test rigs, by part of their name.
            string[] skip = { "serpent", "leviathan", "leech", "fish", "summon", "tentaroot",
                "_nochest", "ragdoll", "gdking", "eikthyr", "bonemass", "dragon", "goblinking",
                "seekerqueen", "fader", "boss", "ghost", "wraith_", "hive", "dummy", "test", "cb_", "aspect",
                "hildir", "bros", "dyrnwyn", "shark", "sheep", "dverger", "sleeping",
                "tendril", "mistile", "rootspawn", "tamed", "el_", "shadowperson" };
            // Skipped by their whole name.
            string[] skipExact = { "hen" };
            var excl = new List<string>();

            foreach (GameObject pf in ZNetScene.instance.m_prefabs)
            {
                if (pf == null) continue;
                Character ch = pf.GetComponent<Character>();
                if (ch == null || ch is Player || ch.m_boss || !(pf.GetComponent<BaseAI>() is MonsterAI)) continue;
                Tameable tm = pf.GetComponent<Tameable>();
                // A tameable with any unsummon setting is treated as a summon.
                if (tm != null && (tm.m_unsummonDistance > 0f || tm.m_unsummonOnOwnerLogoutSeconds > 0f)) continue;

                string nm = pf.name.ToLowerInvariant();
                bool bad = false;
                foreach (string badName in skip) if (nm.Contains(badName)) { bad = true; break; }
                if (Array.IndexOf(skipExact, nm) >= 0) bad = true;
                if (bad) continue;

                CapsuleCollider cap = pf.GetComponent<CapsuleCollider>();
                // The capsule is scaled by the prefab's own local scale. A prefab with no capsule
                // counts as 0 × 0 and is never excluded for size.
                float h = cap != null ? cap.height * pf.transform.localScale.y : 0f;
                float rad = cap != null ? cap.radius * pf.transform.localScale.x : 0f;
                bool troll = nm == "troll" || nm == "troll_tw";
                // Frost trolls are excluded whatever their size. The two named trolls skip the
                // height limit of 3.6 and the radius limit of 1.1.
                if (nm.Contains("trollfrost") || (!troll && (h > 3.6f || rad > 1.1f)))
                {
                    excl.Add(string.Format("{0} ({1:0.0}x{2:0.0} m)", pf.name, h, rad));
                    continue;
                }
                s_monsterPool.Add(pf);
            }
            Plugin.Log.LogInfo("sky island monsters: too big for the islands: " + string.Join(", ", excl));
            Plugin.Log.LogInfo(string.Format("sky island monsters: {0} kinds can appear: {1}",
                s_monsterPool.Count, string.Join(", ", s_monsterPool.ConvertAll(p => p.name))));
            return s_monsterPool;
        }
    }
}
