/*
 * Builds a floating island's terrain from its seed. Plan lays out random elliptical lobes, hanging
 * masses, tip bulges around an off-centre apex, and a tilt. EdgeAt, TopAt and DepthAt turn that
 * plan into rim radius, top height and underside depth, sampled by angle or position plus a
 * normalised radius t (0 at the centre, 1 at the rim). Build runs Plan, samples those functions on
 * a polar grid into a top mesh and a deeper underside mesh (the latter through Triplanar), and
 * hangs both under a root object via Part. Unless lite, Build then adds decorations one by one;
 * CliffPlants relies on the Underside collider built earlier.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using Random = System.Random;

namespace Selnovia
{
    public static partial class SkyIsland
    {
        /// <summary>
        /// Fills the island's lobe, hang and tip lists, apex and tilt from one seeded stream. The
        /// lists are cleared first, so calling it again replaces the plan instead of adding to it.
        /// Each Rand and Next call advances the stream, so reordering or adding a draw changes
        /// every later value for the same seed.
        /// </summary>
        static void Plan(Island isl)
        {
            Vector2 Dir(float deg) => new Vector2(Mathf.Cos(deg * Mathf.Deg2Rad), Mathf.Sin(deg * Mathf.Deg2Rad));
            // For example, Seed 3 with s_seedShift 0 gives seed 23757; the same seed and shift
            // always give the same island.
            var rnd = new Random(isl.Seed * 7919 + s_seedShift * 101);
            float Rand(float a, float b) => a + (float)rnd.NextDouble() * (b - a);
            // All lobe offsets and radii below are fractions of this half-size r.
            float r = isl.Size / 2f;
            isl.Lobes.Clear(); isl.Hangs.Clear();
            // The rotation is in degrees; EdgeAt converts lobe rotations with Deg2Rad.
            float rot = Rand(0f, 180f);
            switch (isl.Shape)
            {
                case Shape.Blob:
                    // Each lobe is (centre, ellipse radii, rotation in degrees). A blob is a
                    // central ellipse plus three side lobes set about 120 degrees apart, each
                    // jittered by up to 30 degrees and turned to face its own direction.
                    isl.Lobes.Add((Vector2.zero, new Vector2(r * 0.8f, r * Rand(0.65f, 0.8f)), rot));
                    for (int i = 0; i < 3; i++)
                    {
                        float a = rot + i * 120f + Rand(-30f, 30f);
                        isl.Lobes.Add((Dir(a) * r * Rand(0.25f, 0.4f), new Vector2(r * Rand(0.45f, 0.6f), r * Rand(0.35f, 0.5f)), a));
                    }
                    break;
                case Shape.Long:
                    // The main ellipse is 0.95r by 0.38r, a 2.5:1 stretch, with end lobes along
                    // rot and opposite it and a small cross lobe.
                    isl.Lobes.Add((Vector2.zero, new Vector2(r * 0.95f, r * 0.38f), rot));
                    isl.Lobes.Add((Dir(rot) * r * 0.45f, new Vector2(r * 0.5f, r * 0.32f), rot + Rand(-25f, 25f)));
                    isl.Lobes.Add((Dir(rot + 180f) * r * 0.4f, new Vector2(r * 0.5f, r * 0.36f), rot + Rand(-25f, 25f)));
                    isl.Lobes.Add((Dir(rot + 90f) * r * 0.12f, new Vector2(r * 0.4f, r * 0.3f), rot + 90f));
                    break;
                case Shape.Twin:
                    // Two lobes sit on opposite sides, joined by a narrow 0.45r by 0.25r middle
                    // lobe.
                    isl.Lobes.Add((Dir(rot) * r * 0.42f, new Vector2(r * 0.55f, r * 0.5f), rot));
                    isl.Lobes.Add((Dir(rot + 180f) * r * 0.4f, new Vector2(r * 0.5f, r * 0.45f), rot + 40f));
                    isl.Lobes.Add((Vector2.zero, new Vector2(r * 0.45f, r * 0.25f), rot));
                    break;
                case Shape.Mesa:
                    isl.Lobes.Add((Vector2.zero, new Vector2(r * 0.85f, r * 0.75f), rot));
                    isl.Lobes.Add((Dir(rot + 70f) * r * 0.3f, new Vector2(r * 0.55f, r * 0.45f), rot + 70f));
                    break;
                case Shape.Shard:
                    isl.Lobes.Add((Vector2.zero, new Vector2(r * 0.85f, r * 0.55f), rot));
                    isl.Lobes.Add((Dir(rot + Rand(100f, 140f)) * r * 0.3f, new Vector2(r * 0.45f, r * 0.3f), rot + 60f));
                    break;
            }
            // Next(3, 6) yields 3 to 5. A shard takes a fixed 2 without a draw, so its later
            // random values come from a different point in the stream.
            int hangs = isl.Shape == Shape.Shard ? 2 : rnd.Next(3, 6);
            for (int i = 0; i < hangs; i++)
            {
                float a = Rand(0f, 360f), dist = r * Rand(0.1f, 0.5f);
                // Each hang is an offset 0.1 to 0.5 r from the centre, a value of 8 to 18% of
                // Size, and a radius of 0.18 to 0.35 r.
                isl.Hangs.Add((Dir(a) * dist, isl.Size * Rand(0.08f, 0.18f), r * Rand(0.18f, 0.35f)));
            }
            isl.Tips.Clear();
            // The apex sits up to 0.28 r off the centre; DepthAt measures the basin and spires
            // from it, so the underside's deepest point is off-centre.
            isl.Apex = Dir(Rand(0f, 360f)) * r * Rand(0.08f, 0.28f);
            int tips = isl.Shape == Shape.Shard ? 1 : rnd.Next(1, 4);
            for (int i = 0; i < tips; i++)
            {
                // Each tip is (position around the apex, bulge amplitude of 6 to 14% of Size,
                // radius of 0.1 to 0.18 r); DepthAt adds these as bulges.
                isl.Tips.Add((isl.Apex + Dir(Rand(0f, 360f)) * r * Rand(0.18f, 0.4f),
                    isl.Size * Rand(0.06f, 0.14f), r * Rand(0.1f, 0.18f)));
            }
            // TopAt dots this vector with local (x, z), making it a height slope per unit: a
            // length of 0.1 raises the top by 2 at 20 units out along its direction. Shards lean
            // 0.08 to 0.16, others at most 0.05.
            isl.Tilt = isl.Shape == Shape.Shard ? Dir(Rand(0f, 360f)) * Rand(0.08f, 0.16f)
                : Dir(Rand(0f, 360f)) * Rand(0f, 0.05f);
        }
        /// <summary>
        /// Returns the rim radius at angle ang (radians). A ray is cast from the island centre
        /// through every lobe, and the farthest positive hit is kept, which gives the outer edge of
        /// the lobes' union. The result is then roughened by noise.
        /// </summary>
        static float EdgeAt(Island isl, float ang)
        {
            var d = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
            float best = 0f;
            foreach (var (c, rad, rot) in isl.Lobes)
            {
                // Rotating by -rot carries both the ray origin (the island centre relative to the
                // lobe centre) and the direction into the lobe's own axes, where the ellipse is
                // axis-aligned.
                float cs = Mathf.Cos(-rot * Mathf.Deg2Rad), sn = Mathf.Sin(-rot * Mathf.Deg2Rad);
                var o = new Vector2(-c.x * cs + c.y * sn, -c.x * sn - c.y * cs);
                var ld = new Vector2(d.x * cs - d.y * sn, d.x * sn + d.y * cs);
                // A, B and C are the quadratic coefficients of |(o + t·ld) / rad|² = 1. A is
                // positive whenever the radii are non-zero.
                float A = ld.x * ld.x / (rad.x * rad.x) + ld.y * ld.y / (rad.y * rad.y);
                float B = 2f * (o.x * ld.x / (rad.x * rad.x) + o.y * ld.y / (rad.y * rad.y));
                float C = o.x * o.x / (rad.x * rad.x) + o.y * o.y / (rad.y * rad.y) - 1f;
                float disc = B * B - 4f * A * C;
                // A negative discriminant means the ray misses this lobe.
                if (disc < 0f) continue;
                // The larger root is the exit point. It is positive when the centre lies inside
                // the lobe; when a lobe lies wholly behind the ray, both roots are negative and
                // best ignores them.
                float t = (-B + Mathf.Sqrt(disc)) / (2f * A);
                if (t > best) best = t;
            }
            // If no lobe is hit ahead, the radius falls back to 20% of Size.
            if (best <= 0f) best = isl.Size * 0.2f;
            float cAng = Mathf.Cos(ang), sAng = Mathf.Sin(ang);
            float ampN = isl.Shape == Shape.Shard ? 0.22f : 0.12f;
            // Both noise octaves are sampled on circles of radius 2.5 and 8, so the jag joins up
            // where the angle wraps. If N returned 1 for both, a non-shard radius would grow by
            // 0.12 + 0.06 = 18%.
            float jag = (N(isl, cAng * 2.5f, sAng * 2.5f) - 0.5f) * 2f * ampN + (N(isl, cAng * 8f, sAng * 8f) - 0.5f) * ampN * 0.5f;
            return best * (1f + jag);
        }
        /// <summary>
        /// Returns the height of the top surface at local (x, z), where t is the point's fraction
        /// of the rim radius.
        /// </summary>
        static float TopAt(Island isl, float x, float z, float t)
        {
            float size = isl.Size * 0.5f;
            // Mathf.Lerp clamps its factor, so relief scales from 0.8 up to 1.6 at Size 130. For
            // example, Size 65 gives size 32.5, a factor of 0.5, and a multiplier of 1.2.
            float noise = (3.2f * N(isl, x, z, 0.04f) + 1.4f * N(isl, x, z, 0.11f) - 2.2f) * Mathf.Lerp(0.8f, 1.6f, size / 65f);
            if (isl.Shape == Shape.Mesa)
            {
                // step runs from about 3 at the centre to 0 at the rim. The two Smooth ramps
                // around 1 and 2 turn it into stacked terraces, with their edges wobbled by noise.
                float step = (1f - t) * 3f + (N(isl, x, z, 0.05f) - 0.5f) * 1.1f;
                float terrace = Smooth(0.6f, 1.4f, step) + Smooth(1.6f, 2.4f, step);
                noise = noise * 0.5f + terrace * size * 0.055f;
            }
            // Long islands gain a ridge that rises toward the centre by up to 8% of the half-size.
            if (isl.Shape == Shape.Long) noise += (1f - t) * size * 0.08f;
            if (isl.Admin) noise *= 0.22f;
            // raise fades the relief out toward the rim, starting at t 0.72 (0.88 for admin
            // islands). drop then lowers the outer band from t 0.84 by up to 1.4.
            float raise = 1f - Smooth(isl.Admin ? 0.88f : 0.72f, 1f, t);
            float tilt = isl.Admin ? 0f : Vector2.Dot(isl.Tilt, new Vector2(x, z));
            float drop = 1.4f * Smooth(0.84f, 1f, t);
            return (noise + tilt) * raise - drop;
        }
        /// <summary>
        /// Folds n so that 0.5 maps to 1 and both 0 and 1 map to 0, turning smooth noise into sharp
        /// creases.
        /// </summary>
        static float Ridge(float n) => 1f - Mathf.Abs(n * 2f - 1f);
        /// <summary>
        /// Returns how far the underside reaches below the top at (x, z). It sums a basin, spires,
        /// seams and tip bulges, soft-caps the total, and fades it to a thin lip at the rim.
        /// </summary>
        static float DepthAt(Island isl, float x, float z, float t)
        {
            float amp = isl.Size;
            // Thickness factors: shards 1, mesas 0.55, the rest 0.75.
            float thick = isl.Shape == Shape.Shard ? 1f : isl.Shape == Shape.Mesa ? 0.55f : 0.75f;
            var p = new Vector2(x, z);
            var d = p - isl.Apex;
            float ang = Mathf.Atan2(z, x);
            // The rim is looked up at the point's angle from the centre but compared with its
            // distance from the apex, so 60% of the apex offset is added. Max(1) keeps the
            // division below finite.
            float rEdge = Mathf.Max(1f, EdgeAt(isl, ang < 0f ? ang + Mathf.PI * 2f : ang) + isl.Apex.magnitude * 0.6f);
            float edgeFrac = Mathf.Clamp01(d.magnitude / rEdge);
            // For example, Size 40, thickness 0.75 and edgeFrac 0.5 give 40 × 0.75 × 0.5^1.1 ≈
            // 14.0.
            float basin = amp * thick * Mathf.Pow(1f - edgeFrac, 1.1f);
            float da = Mathf.Atan2(d.y, d.x);
            // The angle around the apex is sampled on a circle, so the spire pattern has no seam.
            // The detail octave is shifted by 40 to read an unrelated part of the noise.
            float sharp = Ridge(N(isl, Mathf.Cos(da) * 3f, Mathf.Sin(da) * 3f));
            float detail = Ridge(N(isl, Mathf.Cos(da) * 9f + 40f, Mathf.Sin(da) * 9f));
            float spires = (sharp * sharp * 0.13f + detail * 0.05f) * amp * Mathf.Pow(1f - edgeFrac, 0.6f);
            // Both seam terms scale by (1 - t) and vanish at the rim. The second is centred on
            // zero, with its amplitude capped at 1.4.
            float seams = Ridge(N(isl, x, z, 0.1f)) * amp * 0.025f * (1f - t) + (Ridge(N(isl, x + 17f, z + 9f, 0.33f)) - 0.5f) * Mathf.Min(1.4f, amp * 0.012f) * (1f - t);
            float tipBulge = 0f;
            foreach (var (tp, ta, tr) in isl.Tips)
            {
                float td = (p - tp).magnitude;
                // A tip adds its full amplitude ta at its centre, falling to nothing at radius tr.
                if (td < tr) tipBulge += ta * Mathf.Pow(1f - td / tr, 1.6f);
            }
            float raw = basin + spires + seams + tipBulge;
            float cap = amp * 1.1f;
            // Once placed in the world, the depth is limited so the bottom stays 60 above the
            // ground, which is floored at 30, and never goes below 4. For example, Center.y 200,
            // top 5 and ground 50 give a cap of 95. A centre of exactly zero skips this limit.
            if (WorldGenerator.instance != null && isl.Center != Vector3.zero)
            {
                float ground = WorldGenerator.instance.GetHeight(isl.Center.x + x, isl.Center.z + z);
                cap = Mathf.Min(cap, Mathf.Max(4f, isl.Center.y + TopAt(isl, x, z, t) - Mathf.Max(ground, 30f) - 60f));
            }
            // cap·(1 - e^(-2·raw/cap)) approaches cap without reaching it. A raw value equal to
            // cap becomes about 0.865 cap.
            raw = Mathf.Min(raw, cap * (1f - Mathf.Exp(-2f * raw / Mathf.Max(1f, cap))));
            var core = Smooth(1f, 0.85f, t);
            // core mixes the full depth with a lip of 2.2. The lip shrinks to zero over the last
            // 2.5% of the radius (t 0.975 to 1), so the underside meets the top at the edge.
            return raw * core + 2.2f * Mathf.Clamp01((1f - t) * 40f) * (1f - core);
        }
        /// <summary>
        /// Order matters here. Plan must run before any sampling, and Center must be set before
        /// DepthAt reads it for its cap. Root must exist before Part and the decorations. Lite
        /// builds use a coarser grid, skip props, drop colliders and shadows, and return early.
        /// </summary>
        static void Build(Island isl, Vector3 center, bool lite = false)
        {
            isl.Lite = lite;
            Plan(isl);
            isl.Center = center;
            isl.Root = new GameObject("CB_SkyIsland_" + isl.Name.Replace(' ', '_'));
            isl.Root.transform.position = center;
            int staticLayer = LayerMask.NameToLayer("static_solid");
            // With Size 100, a full build gets 45 rings and 150 segments; a lite build gets 17 and
            // 60. Clamping keeps both between their minimum and 70 or 200.
            int rings = Mathf.Clamp(Mathf.RoundToInt(isl.Size / (lite ? 6f : 2.2f)), lite ? 10 : 24, 70);
            int segs = Mathf.Clamp(Mathf.RoundToInt(isl.Size * (lite ? 0.6f : 1.5f)), lite ? 36 : 72, 200);
            isl.Trees.Clear();
            int props = lite ? 0 : Decorate(isl);
            var verts = new List<Vector3>();
            var bot = new List<Vector3>();
            var uvT = new List<Vector2>();
            var uvS = new List<Vector2>();
            // Vertex 0 is the centre. Ring r, segment s sits at index 1 + (r - 1)·segs + s, and
            // the triangle loops below depend on this layout. With at most 70 × 200 + 1 = 14001
            // vertices, the top mesh fits the default 16-bit index format.
            float totalHeight = TopAt(isl, 0f, 0f, 0f);
            verts.Add(new Vector3(0f, totalHeight, 0f));
            bot.Add(new Vector3(0f, totalHeight - DepthAt(isl, 0f, 0f, 0f), 0f));
            uvT.Add(Vector2.zero); uvS.Add(Vector2.zero);
            // Rim radii are computed once per segment and reused by both meshes, so the top and
            // underside share one outline.
            var edges = new float[segs];
            for (int s = 0; s < segs; s++)
                edges[s] = EdgeAt(isl, (float)s / segs * Mathf.PI * 2f);
            for (int r = 1; r <= rings; r++)
            {
                float t = (float)r / rings;
                for (int s = 0; s < segs; s++)
                {
                    float a = (float)s / segs * Mathf.PI * 2f;
                    float rad = edges[s] * t;
                    float x = Mathf.Cos(a) * rad, z = Mathf.Sin(a) * rad;
                    float top = TopAt(isl, x, z, t);
                    float dep = DepthAt(isl, x, z, t);
                    verts.Add(new Vector3(x, top, z));
                    bot.Add(new Vector3(x, top - dep, z));
                    uvT.Add(new Vector2(x * 0.125f, z * 0.125f));
                    uvS.Add(new Vector2(a * isl.Size * 0.3f * 0.1f, (top - dep) * 0.1f));
                }
            }
            var tris = new List<int>();
            for (int s = 0; s < segs; s++)
                tris.AddRange(new[] { 0, 1 + (s + 1) % segs, 1 + s });
            for (int r = 1; r < rings; r++)
            {
                int i0 = 1 + (r - 1) * segs, i1 = 1 + r * segs;
                for (int s = 0; s < segs; s++)
                {
                    int s1 = (s + 1) % segs;
                    // Two triangles span each quad between consecutive rings; % segs closes the
                    // loop at the last segment.
                    tris.AddRange(new[] { i0 + s, i0 + s1, i1 + s, i0 + s1, i1 + s1, i1 + s });
                }
            }
            // Each triangle goes to the sub-mesh its centre's ground calls for:
            // 0 = the theme's top, 1 = dirt, 2 = the rim.
            var onTop = new List<int>[] { new List<int>(), new List<int>(), new List<int>() };
            for (int i = 0; i < tris.Count; i += 3)
            {
                var c = (verts[tris[i]] + verts[tris[i + 1]] + verts[tris[i + 2]]) / 3f;
                // GroundAt's result is used directly as a list index, so it must be 0, 1 or 2.
                int ground = GroundAt(isl, c.x, c.z);
                onTop[ground].Add(tris[i]); onTop[ground].Add(tris[i + 1]); onTop[ground].Add(tris[i + 2]);
            }
            var topMesh = new Mesh { name = "cb_skyisland_top" };
            topMesh.SetVertices(verts);
            topMesh.SetUVs(0, uvT);
            topMesh.subMeshCount = 3;
            for (int g = 0; g < 3; g++) topMesh.SetTriangles(onTop[g], g);
            topMesh.RecalculateNormals();
            topMesh.RecalculateTangents();
            topMesh.RecalculateBounds();
            var topPart = Part(isl, "Top", topMesh, ThemeTop(isl), staticLayer);
            // Part attaches only ThemeTop; this replaces it with one material per sub-mesh, in
            // group order 0 to 2.
            topPart.GetComponent<MeshRenderer>().sharedMaterials = new[] { ThemeTop(isl), DirtMaterial(isl.Biome), RimMaterial() };
            // For example, 45 rings give 100 underside rings in a full build, capped at 150.
            int bRings = lite ? rings + 6 : Mathf.Min(rings * 2 + 10, 150);
            var bverts = new List<Vector3>();
            bverts.Add(bot[0]);
            float lowest = 0f;
            for (int r = 1; r <= bRings; r++)
            {
                // The 1.25 power spaces rings closer near the centre and wider toward the rim;
                // halfway through the rings, t is about 0.42.
                float t = Mathf.Pow((float)r / bRings, 1.25f);
                for (int s = 0; s < segs; s++)
                {
                    float a = (float)s / segs * Mathf.PI * 2f;
                    float rad = edges[s] * t;
                    float x = Mathf.Cos(a) * rad, z = Mathf.Sin(a) * rad;
                    float top = TopAt(isl, x, z, t);
                    float dep = DepthAt(isl, x, z, t);
                    // The roughness fades out near the rim and scales with the depth relative to
                    // 15% of Size, so thin parts barely move.
                    float rough = Smooth(1f, 0.97f, t) * Mathf.Clamp01(dep / (isl.Size * 0.15f));
                    // disp shifts the vertex along the radial direction by noise read from its
                    // angle and height.
                    float disp = -N(isl, a * 4f, (top - dep) * 0.03f) * isl.Size * 0.03f * rough;
                    bverts.Add(new Vector3(x + Mathf.Cos(a) * disp, top - dep, z + Mathf.Sin(a) * disp));
                    // lowest ends up as the greatest depth on the underside grid, a positive
                    // number, and is used by the banding below.
                    lowest = Mathf.Max(lowest, dep);
                }
            }
            var btris = new List<int>();
            for (int s = 0; s < segs; s++)
                btris.AddRange(new[] { 0, 1 + s, 1 + (s + 1) % segs });
            for (int r = 1; r < bRings; r++)
            {
                int i0 = 1 + (r - 1) * segs, i1 = 1 + r * segs;
                for (int s = 0; s < segs; s++)
                {
                    int s1 = (s + 1) % segs;
                    btris.AddRange(new[] { i0 + s, i1 + s, i0 + s1, i0 + s1, i1 + s, i1 + s1 });
                }
            }
            // Sub-mesh 0 = the earth fringe just under the edge,
            // 1 = bare rock, 2 = the deepest part. Banded per triangle by
            // its depth below the top.
            var botMesh = Triplanar(bverts, btris, 0.035f, (a, b, c) =>
            {
                // Depth is measured against the top at a fixed t of 0.95, not the triangle's own
                // t. For example, with lowest 30, a depth of 20 exceeds 16.5 and lands in group 2.
                var mid = (a + b + c) / 3f;
                float ang = Mathf.Atan2(mid.z, mid.x);
                float depth = TopAt(isl, mid.x, mid.z, 0.95f) - mid.y;
                float fringe = lowest * (0.06f + 0.09f * N(isl, Mathf.Cos(ang) * 3f, Mathf.Sin(ang) * 3f));
                // Mountain islands get no earth fringe.
                if (isl.Biome != Heightmap.Biome.Mountain && depth < fringe) return 0;
                return depth > lowest * 0.55f ? 2 : 1;
            }, 3);
            var botPart = Part(isl, "Underside", botMesh, RockMaterial(), staticLayer);
            botPart.GetComponent<MeshRenderer>().sharedMaterials = new[] { SoilMaterial(), RockMaterial(), DarkRockMaterial() };
            if (lite)
            {
                // Lite islands keep their meshes but lose all colliders and shadows. Destroy takes
                // effect at the end of the frame.
                foreach (var mc in isl.Root.GetComponentsInChildren<MeshCollider>(true)) UnityEngine.Object.Destroy(mc);
                foreach (var mr in isl.Root.GetComponentsInChildren<MeshRenderer>(true)) mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                return;
            }
            int roots = 0, hanging = 0;
            // Each decoration runs in its own try block. A failure logs a warning, leaves that
            // count at 0, and lets the rest continue.
            try { roots = Roots(isl, staticLayer); } catch (Exception ex) { Plugin.Log.LogWarning($"sky island {isl.Name}: roots: {ex.Message}"); }
            try { hanging = HangRocks(isl); } catch (Exception ex) { Plugin.Log.LogWarning($"sky island {isl.Name}: hanging rocks: {ex.Message}"); }
            int cliff = 0, rimBushes = 0;
            try { cliff = CliffPlants(isl); } catch (Exception ex) { Plugin.Log.LogWarning($"sky island {isl.Name}: cliff plants: {ex.Message}"); }
            try { Feel(isl); } catch (Exception ex) { Plugin.Log.LogWarning($"sky island {isl.Name}: feel: {ex.Message}"); }
            try { rimBushes = RimBushes(isl); } catch (Exception ex) { Plugin.Log.LogWarning($"sky island {isl.Name}: rim bushes: {ex.Message}"); }
            int grass = 0;
            try { grass = Grass(isl); } catch (Exception ex) { Plugin.Log.LogWarning($"sky island {isl.Name}: grass: {ex.Message}"); }
            Plugin.Log.LogInfo($"sky island: '{isl.Name}' ({isl.Shape}, ground {isl.Biome}, {isl.Size:0} m) at {center}, {verts.Count} top vertices, {props} props, {roots} roots, {hanging} hanging rocks, {cliff} cliff plants, {rimBushes} bushes over the rim, {grass} grass blades in {isl.GrassPatches.Count} patches");
        }
        /// <summary>
        /// Creates a child of Root with a local identity placement and gives it a MeshCollider on
        /// the same mesh, so every part is solid until the lite path strips it.
        /// </summary>
        static GameObject Part(Island isl, string name, Mesh mesh, Material mat, int layer)
        {
            var o = new GameObject(name);
            o.transform.SetParent(isl.Root.transform, false);
            o.layer = layer;
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            o.AddComponent<MeshRenderer>().sharedMaterial = mat;
            var mc = o.AddComponent<MeshCollider>();
            mc.sharedMesh = mesh;
            return o;
        }
        // Each triangle takes its UVs from the plane its face most nearly lies
        // in, and gets its own copies of its corners so the projections never
        // share a vertex; the optional group picks each triangle's sub-mesh.
        static Mesh Triplanar(List<Vector3> verts, List<int> tris, float scale, Func<Vector3, Vector3, Vector3, int> group = null, int groups = 1)
        {
            // This temporary mesh exists only to get normals smoothed over the shared vertices.
            // The output keeps those normals, so shading stays smooth while UVs change per face.
            // It is destroyed at the end.
            var src = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            src.SetVertices(verts);
            src.SetTriangles(tris, 0);
            src.RecalculateNormals();
            var normals = src.normals;
            var nverts = new List<Vector3>(tris.Count);
            var nnorm = new List<Vector3>(tris.Count);
            var nuv = new List<Vector2>(tris.Count);
            var ntris = new List<int>[groups];
            for (int g = 0; g < groups; g++) ntris[g] = new List<int>();
            for (int i = 0; i < tris.Count; i += 3)
            {
                var a = verts[tris[i]]; var b = verts[tris[i + 1]]; var c = verts[tris[i + 2]];
                var fn = Vector3.Cross(b - a, c - a);
                float ax = Mathf.Abs(fn.x), ay = Mathf.Abs(fn.y), az = Mathf.Abs(fn.z);
                // Clamping sends out-of-range group indices to the first or last sub-mesh.
                int g = group != null ? Mathf.Clamp(group(a, b, c), 0, groups - 1) : 0;
                for (int k = 0; k < 3; k++)
                {
                    var v = verts[tris[i + k]];
                    ntris[g].Add(nverts.Count);
                    nverts.Add(v); nnorm.Add(normals[tris[i + k]]);
                    // The face normal's largest component picks the projection: Y uses XZ, X uses
                    // ZY, otherwise XY. Ties favour Y, then X.
                    nuv.Add(ay >= ax && ay >= az ? new Vector2(v.x, v.z) * scale
                        : ax >= az ? new Vector2(v.z, v.y) * scale : new Vector2(v.x, v.y) * scale);
                }
            }
            // Every triangle has three vertices of its own, so vertex counts can far exceed 65535;
            // the output needs 32-bit indices.
            var m = new Mesh { name = "cb_skyisland_rock", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            m.SetVertices(nverts);
            m.SetNormals(nnorm);
            m.SetUVs(0, nuv);
            m.subMeshCount = groups;
            for (int g = 0; g < groups; g++) m.SetTriangles(ntris[g], g);
            m.RecalculateTangents();
            m.RecalculateBounds();
            UnityEngine.Object.Destroy(src);
            return m;
        }
        /// <summary>
        /// Made once, then cached in s_soil. It copies the rock material and, when a dirt texture
        /// is present, uses it and clears the normal map. TerrainTextures is called before
        /// s_dirtTex is read.
        /// </summary>
        static Material SoilMaterial()
        {
            if (s_soil != null) return s_soil;
            TerrainTextures();
            s_soil = new Material(RockMaterial()) { name = "cb_skyisland_soil" };
            if (s_dirtTex != null)
            {
                s_soil.mainTexture = s_dirtTex;
                if (s_soil.HasProperty("_BumpMap")) s_soil.SetTexture("_BumpMap", null);
            }
            s_soil.color = new Color(0.62f, 0.52f, 0.42f);
            return s_soil;
        }
        // Moves a point onto the underside's collider, casting back along the
        // normal from a little outside and taking the hit's normal. Only a
        // miss - open air - comes back false; no collider at all counts as true.
        static bool SnapToUnderside(Island isl, ref Vector3 p, ref Vector3 n)
        {
            var underside = isl.Root.transform.Find("Underside");
            var mc = underside != null ? underside.GetComponent<MeshCollider>() : null;
            if (mc == null) return true;
            // Syncing transforms makes the collider reflect recent moves before the raycast.
            Physics.SyncTransforms();
            var rt = isl.Root.transform;
            // The ray starts 25 out along the normal and travels 60, so it can hit up to 35 behind
            // p.
            var world = rt.TransformPoint(p + n * 25f);
            var ray = new Ray(world, rt.TransformDirection(-n));
            if (!mc.Raycast(ray, out var hit, 60f)) return false;
            p = rt.InverseTransformPoint(hit.point);
            var hn = rt.InverseTransformDirection(hit.normal);
            // The hit normal is flipped if needed to agree with the incoming normal's side.
            if (Vector3.Dot(hn, n) < 0f) hn = -hn;
            n = hn.normalized;
            return true;
        }
        // Creepers and vines grown on the cliff below the rim, taken from the
        // island theme's cliff kit when it has one, else from the ground's list.
        static int CliffPlants(Island isl)
        {
            // Theme prefabs take priority; names from the ground's list that resolve to no prefab
            // are skipped.
            var pool = new List<GameObject>();
            if (isl.Theme != null && isl.Theme.CliffPrefabs.Count > 0)
                pool.AddRange(isl.Theme.CliffPrefabs);
            else if (s_cliffFlora.TryGetValue(isl.Biome, out var names))
                foreach (var nm in names)
                {
                    var pf = ZNetScene.instance.GetPrefab(nm);
                    if (pf != null) pool.Add(pf);
                }
            if (pool.Count == 0) return 0;
            var rnd = new Random(isl.Seed * 7177);
            float Rand(float a, float b) => a + (float)rnd.NextDouble() * (b - a);
            // For example, Size 80 gives 20 attempts, or 9 on mountains. Misses mean fewer may
            // grow.
            int n = Mathf.RoundToInt(isl.Size / (isl.Biome == Heightmap.Biome.Mountain ? 9f : 4f));
            int grown = 0;
            for (int i = 0; i < n; i++)
            {
                // The separate seed keeps placements independent of Plan's stream; t from 0.6 to
                // 0.95 keeps plants on the outer band of the underside.
                float a = Rand(0f, Mathf.PI * 2f), t = Rand(0.6f, 0.95f);
                float dist = EdgeAt(isl, a) * t;
                float x = Mathf.Cos(a) * dist, z = Mathf.Sin(a) * dist;
                float top = TopAt(isl, x, z, t) - DepthAt(isl, x, z, t);
                // A point a little further out gives the slope of the face.
                var t2 = Mathf.Min(1f, t + 0.03f);
                float x2 = Mathf.Cos(a) * EdgeAt(isl, a) * t2, z2 = Mathf.Sin(a) * EdgeAt(isl, a) * t2;
                var drop = new Vector3(x2, TopAt(isl, x2, z2, t2) - DepthAt(isl, x2, z2, t2), z2) - new Vector3(x, top, z);
                var outward = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Cross(up, outward) runs along the rim, so crossing the slope with it gives the
                // face normal, which is then turned to point outward.
                var normal = Vector3.Cross(drop, Vector3.Cross(Vector3.up, outward)).normalized;
                if (Vector3.Dot(normal, outward) < 0f) normal = -normal;
                var p0 = new Vector3(x, top, z);
                // Points whose ray misses the underside are skipped.
                if (!SnapToUnderside(isl, ref p0, ref normal)) continue;
                x = p0.x; top = p0.y; z = p0.z;
                // Tilting the normal toward up makes plants grow upward off the cliff face.
                var grow = (normal + Vector3.up * 0.9f).normalized;
                var go = ShapeCopy(pool[rnd.Next(pool.Count)], false);
                if (go == null) continue;
                go.transform.SetParent(isl.Root.transform, false);
                // Plants are sunk 0.3 into the face so their bases don't float.
                go.transform.localPosition = new Vector3(x, top, z) - normal * 0.3f;
                go.transform.localRotation = Quaternion.FromToRotation(Vector3.up, grow) * Quaternion.Euler(0f, Rand(0f, 360f), 0f);
                go.transform.localScale *= Rand(0.55f, 0.95f);
                // Colliders are disabled, so the plants never block movement.
                foreach (var col in go.GetComponentsInChildren<Collider>(true)) col.enabled = false;
                go.SetActive(true);
                // FitSize targets the larger of 3 and 6% of Size.
                FitSize(go, Mathf.Max(3f, isl.Size * 0.06f));
                grown++;
            }
            return grown;
        }
    }
}
