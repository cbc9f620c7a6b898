/*
 * Rebuilds a shrine's surroundings at runtime from generated meshes and copies of game prefabs.
 * Build is the entry point, and its call order carries shared static state. CleanStone clones the
 * runestone's materials, BackFace mirrors the glyph onto the back and records s_front, and
 * SeatStone drops the stone onto the step. Dais then picks a material, which sets s_tone and
 * s_uvScale, before building the tiers, stairs, rim runes (filling s_runeMats) and rubble. Sides
 * reuses s_front, s_tone and those rune materials for the wards and edge runes, and braziers and
 * offerings follow on the four diagonals. Demist and ClearGrass are public and not called from
 * Build.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Selnovia
{
    // Turns the bare town shrine into a monument: a stone dais with stairs, wards beside
    // the glyph stone, braziers and offerings round it.
    //
    // Most of what it places is real game geometry copied at runtime - the steps are the
    // game's own stone_stair, the wards are guard_stone, the braziers the ground torch.
    public static class ShrineMonument
    {
        /// <summary>
        /// All heights here are in the shrine's local space, with y = 0 at the shrine origin;
        /// DaisTop is the level that braziers, wards and offerings are stood on.
        /// </summary>
        const float DaisTop   = 0.55f;  // top of the dais
        const float StepTop   = 0.8f;   // top of the upper step
        const float StoneSink = 0.3f;
        const float DaisR     = 2.8f;   // dais radius
        const float StepR     = 1.8f;   // upper step radius
        /// <summary>
        /// Each tier ring has Segments + 1 vertex columns, the last repeating the first angle, so
        /// the unwrapped wall UVs end at a seam instead of wrapping back to zero.
        /// </summary>
        const int   Segments  = 40;     // segments round the circle

        /// <summary>
        /// Log-once counters: each caller logs only when its counter reads 0 before the increment,
        /// so the details appear for the first stair, ward or brazier of the process only.
        /// </summary>
        static int s_stairLogged, s_wardLogged, s_brazierLogged;

        /// <summary>
        /// Demist assigns this as the force field's endRange, so mist is cleared out to 18 m from a
        /// point 2 m above the shrine.
        /// </summary>
        public const float DemistRadius = 18f;

        /// <summary>
        /// Demister prefab object found by one scan of ZNetScene; later Demist calls reuse it
        /// without scanning again.
        /// </summary>
        static GameObject s_demisterSrc;

        /// <summary>
        /// s_offerLogged lets the first four Offerings calls log; s_candleLogged and s_skullLogged
        /// let the first lit model and the first skull log their details.
        /// </summary>
        static int s_offerLogged, s_candleLogged, s_skullLogged;

        /// <summary>
        /// If the shrine has no direct child named cb_runestone, the stone steps are skipped and
        /// DaisMaterial gets a null stone. Dais and everything after it then use s_front as it
        /// stood: the forward default, or the value left by an earlier call.
        /// </summary>
        public static void Build(GameObject shrine)
        {
            var stone = shrine.transform.Find("cb_runestone");
            if (stone != null)
            {
                // Gold glyphs on the runestone, a copy of them on its back, and the stone
                // seated on the step.
                CleanStone(stone);
                // BackFace must follow CleanStone, because the back copy takes the front
                // renderer's sharedMaterials, which by then are the gold clones. SeatStone runs
                // after both and skips the cb_runestone_back child by name.
                BackFace(stone);
                SeatStone(shrine.transform, stone);
            }
            // Dais runs before Sides. It sets s_tone through DaisMaterial and fills s_runeMats
            // through Runes, and Sides reads both for the ward stone colour and the edge-rune
            // materials.
            Dais(shrine.transform, stone);
            if (stone != null) Sides(shrine.transform, stone);
            int braziers = 0;
            for (int i = 0; i < 4; i++)
            {
                // The angles are 45, 135, 225 and 315 degrees. s_front is always a unit axis (its
                // default or the snapped value BackFace writes), so the stairs on ±s_front fall
                // between the braziers.
                float ang = (45f + 90f * i) * Mathf.Deg2Rad;
                var torchDir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                // A brazier on each diagonal of the dais, with its offerings beside it.
                if (Brazier(shrine.transform, torchDir * 2.3f + Vector3.up * DaisTop)) braziers++;
                // The index picks the skull (even) or the coins (odd) and the core tier in
                // Offerings.
                Offerings(shrine.transform, torchDir, i);
            }
            Plugin.Log.LogInfo($"Town Shrine monument: dais, {braziers} braziers" + (stone != null ? ", clean gold-glyph stone" : ""));
        }

        // The glyph mesh's origin is not its bottom, so the stone is placed by where its own
        // lowest point actually is.
        static void SeatStone(Transform shrine, Transform stone)
        {
            // Test the real vertices; downward-facing ones mark the flat underside.
            float foot = float.MaxValue;
            // broad is the highest point among vertices whose normal points mostly down (y below
            // -0.5 in shrine space), taken as the top of the flat underside. It stays at MinValue
            // when no such vertex exists.
            float broad = float.MinValue;
            foreach (var f in stone.GetComponentsInChildren<MeshFilter>(true))
            {
                // The mirrored back mesh is left out so it doesn't count toward the foot.
                if (f.sharedMesh == null || f.name == "cb_runestone_back") continue;
                var m = f.sharedMesh;
                // An unreadable mesh gives no vertices, so its eight bound corners stand in, moved
                // through the filter's transform into shrine space. These can lower foot but never
                // set broad.
                if (!m.isReadable)
                {
                    foreach (var c in BoxCorners(m.bounds))
                        foot = Mathf.Min(foot, shrine.InverseTransformPoint(f.transform.TransformPoint(c)).y);
                    continue;
                }
                var verts = m.vertices;
                var normals = m.normals;
                for (int i = 0; i < verts.Length; i++)
                {
                    var p = shrine.InverseTransformPoint(f.transform.TransformPoint(verts[i]));
                    foot = Mathf.Min(foot, p.y);
                    // The normals array is checked for length because a mesh may have none; such a
                    // mesh then contributes only to foot.
                    if (normals.Length > i && shrine.InverseTransformDirection(f.transform.TransformDirection(normals[i])).y < -0.5f)
                        broad = Mathf.Max(broad, p.y);
                }
            }
            // When no mesh gave a point, the stone is simply raised by StepTop.
            if (foot == float.MaxValue) { stone.localPosition += Vector3.up * StepTop; return; }
            // Bed the underside on the step; never lift the foot above the dais line.
            float lift = broad > float.MinValue && broad - foot < 1.5f ? 0.74f - broad : 0.5f - foot;
            lift = Mathf.Min(lift, 0.5f - foot);
            // Transform.Find with a plain name looks only at direct children, so the stone's
            // parent is the shrine and the lift measured in shrine space applies unchanged to
            // localPosition.
            stone.localPosition += Vector3.up * lift;
            Plugin.Log.LogInfo($"Town Shrine: stone foot from {foot:0.00} to {broad:0.00}, lifted {lift:0.00} so all of it sits in the step");
        }

        /// <summary>
        /// Corners of an axis-aligned box. Bits 0, 1 and 2 of the index pick the minus or plus
        /// extent on x, y and z, so i = 5 (binary 101) gives center + (ex, -ey, ez).
        /// </summary>
        static Vector3[] BoxCorners(Bounds b)
        {
            var c = new Vector3[8];
            for (int i = 0; i < 8; i++)
                c[i] = b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            return c;
        }

        // Clone the runestone's materials with a pale stone albedo and a warm gold emission.
        static void CleanStone(Transform stone)
        {
            // Every renderer under the stone, inactive ones included, gets new Material copies, so
            // the source materials themselves are not edited.
            foreach (var r in stone.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    // Null slots stay null, and the array keeps its length so submesh-to-material
                    // slots still line up.
                    if (mats[i] == null) continue;
                    var m = new Material(mats[i]) { name = mats[i].name + "_cb_monument" };
                    if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.8f, 0.76f, 0.7f, 1f));
                    // Orange-gold emission at 1.5 times gives a red value above 1. The _EMISSION
                    // keyword is enabled even when the shader has no _EmissionColor.
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", new Color(1.0f, 0.58f, 0.12f) * 1.5f);
                    m.EnableKeyword("_EMISSION");
                    mats[i] = m;
                }
                // sharedMaterials hands back a copy of the array, so the edited array has to be
                // assigned back for the renderer to change.
                r.sharedMaterials = mats;
            }
        }

        // The direction the glyph face points, in the shrine's space.
        static Vector3 s_front = Vector3.forward;

        // Copy the glyph mesh triangles that face the front onto the back of the stone, so
        // the glyphs read from both sides.  The front is the broad face carrying the larger
        // UV area.
        static void BackFace(Transform stone)
        {
            // Each mesh filter under the stone is handled on its own. With several filters,
            // s_front ends up set by the last one that reaches the snapping step.
            foreach (var f in stone.GetComponentsInChildren<MeshFilter>(true))
            {
                var m = f.sharedMesh;
                if (m == null) continue;
                // Vertices and triangles are needed by every step below, so an unreadable mesh
                // gets no back copy.
                if (!m.isReadable)
                {
                    Plugin.Log.LogWarning($"Town Shrine: can't read the {m.name} mesh, no glyph on the back");
                    continue;
                }
                var v = m.vertices;
                var normals = m.normals;
                var uv = m.uv;
                var tris = m.triangles;
                var bounds = m.bounds;
                // The glyph faces are taken to point along the smaller horizontal extent: when x
                // is smaller than z the axis is Vector3.right, otherwise Vector3.forward.
                bool thinAlongZ = bounds.size.x < bounds.size.z;
                var axis = thinAlongZ ? Vector3.right : Vector3.forward;
                // UV area per facing: the front is whichever face carries more of the texture.
                float areaPlus = 0f, areaMinus = 0f;
                for (int i = 0; i < tris.Length; i += 3)
                {
                    // Face normal from the triangle's winding; only its direction matters once it
                    // is normalised.
                    var fn = Vector3.Cross(v[tris[i + 1]] - v[tris[i]], v[tris[i + 2]] - v[tris[i]]);
                    var facing = Vector3.Dot(fn.normalized, axis);
                    // Only faces within about 45 degrees of the axis (|cos| at least 0.7) count. A
                    // mesh with no UVs leaves both sums at zero, so front falls to +1 below.
                    if (Mathf.Abs(facing) < 0.7f || uv.Length == 0) continue; // skip the rim
                    // This is twice the triangle's area in UV space, from the 2D cross product of
                    // two UV edges. The halving is dropped because only the two sums are compared.
                    float a = Mathf.Abs((uv[tris[i + 1]].x - uv[tris[i]].x) * (uv[tris[i + 2]].y - uv[tris[i]].y)
                                      - (uv[tris[i + 2]].x - uv[tris[i]].x) * (uv[tris[i + 1]].y - uv[tris[i]].y));
                    if (facing > 0) areaPlus += a; else areaMinus += a;
                }
                // A tie chooses the plus side.
                float front = areaPlus >= areaMinus ? 1f : -1f;
                if (stone.parent != null)
                {
                    // The chosen face direction is taken from mesh space into the space of the
                    // stone's parent (the shrine when called from Build) and flattened.
                    var side = stone.parent.InverseTransformDirection(f.transform.TransformDirection(axis * front));
                    side.y = 0f;
                    // Snaps to whichever of x or z dominates, giving one of four unit axes; e.g.
                    // side (0.3, 0, -0.9) becomes (0, 0, -1). A near-vertical result (squared
                    // length 0.01 or less) leaves s_front unchanged.
                    if (side.sqrMagnitude > 0.01f) s_front = Mathf.Abs(side.x) > Mathf.Abs(side.z) ? new Vector3(Mathf.Sign(side.x), 0, 0) : new Vector3(0, 0, Mathf.Sign(side.z));
                }
                // Average depth of the front and back faces, the fallback thickness.
                float frontSum = 0f, backSum = 0f, minBack = float.MaxValue;
                int frontN = 0, backN = 0;
                for (int i = 0; i < tris.Length; i += 3)
                {
                    var v0 = v[tris[i]]; var v1 = v[tris[i + 1]]; var v2 = v[tris[i + 2]];
                    var tri = Vector3.Cross(v1 - v0, v2 - v0);
                    // s is the triangle's facing against the chosen front and d its centre's depth
                    // along the axis, both positive toward the front.
                    var s = Vector3.Dot(tri.normalized, axis) * front;
                    var d = Vector3.Dot((v0 + v1 + v2) / 3f, axis) * front;
                    // The back threshold -0.4 is looser than the front's 0.7, so sloped back faces
                    // also count.
                    if (s > 0.7f) { frontSum += d; frontN++; }
                    else if (s < -0.4f) { backSum += d; backN++; for (int j = 0; j < 3; j++) minBack = Mathf.Min(minBack, Vector3.Dot(v[tris[i + j]], axis) * front); }
                }
                // Least-squares plane of the front face (depth against height).
                double sumY = 0, sumU = 0, sumYY = 0, sumYU = 0; int count = 0;
                // Ordinary least squares of depth u against height y over the corners of
                // front-facing triangles. A vertex shared by several front triangles counts once
                // per triangle.
                for (int i = 0; i < tris.Length; i += 3)
                {
                    var tri = Vector3.Cross(v[tris[i + 1]] - v[tris[i]], v[tris[i + 2]] - v[tris[i]]);
                    if (Vector3.Dot(tri.normalized, axis) * front <= 0.7f) continue;
                    for (int j = 0; j < 3; j++)
                    {
                        var vert = v[tris[i + j]];
                        double y = vert.y, u = Vector3.Dot(vert, axis) * front;
                        sumY += y; sumU += u; sumYY += y * y; sumYU += y * u; count++;
                    }
                }
                double den = count * sumYY - sumY * sumY;
                // slope = (nΣyu - ΣyΣu) / (nΣyy - (Σy)²); with fewer than two points, or all at
                // one height, the slope is 0. Example: points (y 0, u 0.1) and (y 1, u 0.3) give
                // den 1, slope 0.2 and intercept (0.4 - 0.2) / 2 = 0.1.
                float slope = count > 1 && System.Math.Abs(den) > 1e-9 ? (float)((count * sumYU - sumY * sumU) / den) : 0f;
                float intercept = count > 0 ? (float)((sumU - slope * sumY) / count) : 0f;
                // Thickness: how far the back faces lie behind that plane.
                float backDepth = 0f;
                for (int i = 0; i < tris.Length; i += 3)
                {
                    var tri = Vector3.Cross(v[tris[i + 1]] - v[tris[i]], v[tris[i + 2]] - v[tris[i]]);
                    if (Vector3.Dot(tri.normalized, axis) * front >= -0.4f) continue;
                    for (int j = 0; j < 3; j++)
                    {
                        var vert = v[tris[i + j]];
                        // Depth behind the fitted plane at the vertex's own height, so a leaning
                        // or tapered stone is measured along its lean. Only positive depths can
                        // raise backDepth above 0.
                        backDepth = Mathf.Max(backDepth, intercept + slope * vert.y - Vector3.Dot(vert, axis) * front);
                    }
                }
                // Thickness falls back in three steps: the plane depth if positive; else mean
                // front depth minus mean back depth when both sides have triangles; else the
                // bounding size along the glyph axis.
                float thick = backDepth > 0f ? backDepth : frontN > 0 && backN > 0 ? frontSum / frontN - backSum / backN : (thinAlongZ ? bounds.size.x : bounds.size.z);
                var backVerts = new List<Vector3>();
                var backNormals = new List<Vector3>();
                var backUvs = new List<Vector2>();
                var newTris = new List<int>();
                // backOf maps a front vertex index to its one back copy, so front triangles that
                // share a vertex share the copy. noSurface holds back indices whose ray found no
                // stone within range.
                var backOf = new Dictionary<int, int>();
                var noSurface = new HashSet<int>();
                // The push is 4% of the extent along the glyph axis. For a 0.4 m extent that is
                // 0.016 m, putting the copy just outside the back surface rather than in it.
                float maxPush = (thinAlongZ ? bounds.size.x : bounds.size.z) * 0.04f;
                for (int i = 0; i < tris.Length; i += 3)
                {
                    var fn = Vector3.Cross(v[tris[i + 1]] - v[tris[i]], v[tris[i + 2]] - v[tris[i]]);
                    if (Vector3.Dot(fn.normalized, axis) * front < 0.7f) continue; // only the front glyph
                    // Visiting corners 2, 1, 0 reverses the winding, so each copied triangle faces
                    // opposite to its front original.
                    for (int k = 2; k >= 0; k--)
                    {
                        int vi = tris[i + k];
                        if (backOf.TryGetValue(vi, out int mapped)) { newTris.Add(mapped); continue; }
                        // The ray starts at the front vertex and runs straight back through the
                        // stone. BackHit accepts only triangles that face away from the front.
                        bool rayHit = BackHit(v[vi], -axis * front, v, tris, axis * front, out var surf);
                        // Example: with thick 0.3, a hit counts when it is within 0.3 × 1.6 + 0.05
                        // = 0.53 of the vertex.
                        var rayOk = rayHit && Vector3.Distance(surf, v[vi]) < thick * 1.6f + 0.05f;
                        // A hit further than the stone is thick grazed something else: then
                        // the full thickness is used instead.
                        var pos = rayOk ? surf - axis * front * maxPush // just behind the back surface
                                        : v[vi] - axis * front * (thick + maxPush);
                        int index = backVerts.Count;
                        backOf[vi] = index;
                        // The vertex is still added, at the full-thickness guess, so the index
                        // mapping stays consistent; triangles using it are removed below.
                        if (!rayOk) noSurface.Add(index);
                        backVerts.Add(pos);
                        // The front normal mirrored to the back.
                        var normal = normals.Length > vi ? normals[vi] : axis * front;
                        // Reflects the normal through the plane across the glyph axis, flipping
                        // its axis component. With the axis along z, (0.1, 0, 0.99) becomes (0.1,
                        // 0, -0.99).
                        backNormals.Add(normal - 2f * Vector3.Dot(normal, axis) * axis);
                        // UVs are copied unchanged, so the back shows the same part of the
                        // texture; a mesh without UVs gets zero.
                        backUvs.Add(uv.Length > vi ? uv[vi] : Vector2.zero);
                        newTris.Add(index);
                    }
                }
                // Drop any back triangle with a vertex that found no surface behind it.
                int cut = 0;
                var keepTris = new List<int>(newTris.Count);
                for (int i = 0; i < newTris.Count; i += 3)
                {
                    if (noSurface.Contains(newTris[i]) || noSurface.Contains(newTris[i + 1]) || noSurface.Contains(newTris[i + 2]))
                    { cut++; continue; }
                    keepTris.Add(newTris[i]); keepTris.Add(newTris[i + 1]); keepTris.Add(newTris[i + 2]);
                }
                newTris = keepTris;
                if (cut > 0) Plugin.Log.LogInfo($"Town Shrine: back glyph left off {cut} rim triangles that had no stone behind them");
                // With nothing left for this filter, no child is made and the next filter is
                // tried.
                if (newTris.Count == 0) { Plugin.Log.LogWarning("Town Shrine: found no front face to copy to the back"); continue; }

                var back = new Mesh { name = m.name + "_cb_back" };
                // Above 65000 vertices the default 16-bit indices can't address them all, so
                // 32-bit indices are set before anything is assigned.
                if (backVerts.Count > 65000) back.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                Vector3 mid = Vector3.zero;
                foreach (var p in backVerts) mid += p;
                // Centroid of all back vertices, with Max guarding the division. The loop below
                // pulls each vertex in by 5% of its offset within the glyph plane and leaves its
                // depth along the axis alone.
                mid /= Mathf.Max(1, backVerts.Count);
                for (int i = 0; i < backVerts.Count; i++)
                {
                    var rel = backVerts[i] - mid;
                    var inPlane = rel - Vector3.Dot(rel, axis) * axis;
                    backVerts[i] -= inPlane * 0.05f; // 5% toward the middle
                }
                back.SetVertices(backVerts);
                back.SetNormals(backNormals);
                back.SetUVs(0, backUvs);
                back.SetTriangles(newTris, 0);
                back.RecalculateBounds();
                // Tangents are derived from normals and UVs, so they are recalculated after both
                // are set.
                back.RecalculateTangents();

                var go = new GameObject("cb_runestone_back");
                // Parenting with worldPositionStays false puts the back mesh in the source
                // filter's local space, so its mesh-space vertices line up with the front. The
                // renderer copies the materials of the MeshRenderer on that same object.
                go.transform.SetParent(f.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = back;
                go.AddComponent<MeshRenderer>().sharedMaterials =
                    f.GetComponent<MeshRenderer>().sharedMaterials;
                Plugin.Log.LogInfo($"Town Shrine: glyph copied to the back ({newTris.Count / 3} triangles, thin axis {(thinAlongZ ? "x" : "z")}, front {(front > 0 ? "+" : "-")}, {thick:0.00} thick)");
            }
        }

        /// <summary>
        /// Ray test from p along dir against triangles whose face normal points away from frontAxis
        /// (dot at most -0.2). u and w are barycentric weights: a hit needs both non-negative and u
        /// + w at most 1, and t is the distance along dir.
        /// </summary>
        static bool BackHit(Vector3 p, Vector3 dir, Vector3[] v, int[] tris, Vector3 frontAxis, out Vector3 hit)
        {
            hit = default;
            float best = float.MaxValue;
            for (int i = 0; i < tris.Length; i += 3)
            {
                var a = v[tris[i]];
                var b = v[tris[i + 1]];
                var c = v[tris[i + 2]];
                if (Vector3.Dot(Vector3.Cross(b - a, c - a).normalized, frontAxis) > -0.2f) continue; // back-facing only
                // Moller-Trumbore ray/triangle
                var ab = b - a;
                var ac = c - a;
                var ph = Vector3.Cross(dir, ac);
                float det = Vector3.Dot(ab, ph);
                // A determinant near zero means the ray runs parallel to the triangle's plane.
                if (Mathf.Abs(det) < 1e-8f) continue;
                float inv = 1f / det;
                var tv = p - a;
                float u = Vector3.Dot(tv, ph) * inv;
                if (u < 0f || u > 1f) continue;
                var q = Vector3.Cross(tv, ab);
                float w = Vector3.Dot(dir, q) * inv;
                if (w < 0f || u + w > 1f) continue;
                float t = Vector3.Dot(ac, q) * inv;
                // Hits at or behind the origin are ignored, and a later triangle only replaces a
                // nearer hit, so the result is the closest.
                if (t <= 0f || t >= best) continue;
                best = t;
                hit = p + dir * t;
            }
            // best stays at MaxValue when nothing is hit, and hit is then the zero vector.
            return best < float.MaxValue;
        }

        // Switch off every moss, snow and rain layer a shader carries.
        static void NoMoss(Material m)
        {
            // Walks the shader's own property list, so only declared properties are touched.
            // Matching is case-insensitive: any name containing moss, or exactly _addsnow or
            // _addrain.
            var sh = m.shader;
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                var name = sh.GetPropertyName(i);
                var lower = name.ToLowerInvariant();
                bool mossy = lower.Contains("moss") || lower == "_addsnow" || lower == "_addrain";
                if (!mossy) continue;
                var t = sh.GetPropertyType(i);
                // Floats and ranges go to 0, textures to null, and colours to transparent black;
                // vector properties are left alone.
                if (t == UnityEngine.Rendering.ShaderPropertyType.Float || t == UnityEngine.Rendering.ShaderPropertyType.Range)
                    m.SetFloat(name, 0f);
                else if (t == UnityEngine.Rendering.ShaderPropertyType.Texture)
                    m.SetTexture(name, null);
                else if (t == UnityEngine.Rendering.ShaderPropertyType.Color)
                    m.SetColor(name, new Color(0, 0, 0, 0));
            }
        }

        // The glyph texture with its bright carvings tinted gold, plus a mask of the carved
        // pixels.  A texture that reads back black, or has almost no carving, gives nothing.
        static bool GlyphMaps(Texture src, out Texture2D tinted, out Texture2D mask)
        {
            tinted = null;
            mask = null;
            Texture2D work;
            // A readable Texture2D is copied into a new RGBA32 texture with mipmaps and the linear
            // flag off. Anything else goes through Evolution.Copy at 1024, and a null result
            // returns false.
            if (src is Texture2D readable && readable.isReadable)
            {
                work = new Texture2D(readable.width, readable.height, TextureFormat.RGBA32, true, false);
                work.SetPixels(readable.GetPixels());
            }
            else
                work = Evolution.Copy(src, 1024);
            if (work == null) return false;
            var px = work.GetPixels();
            float average = 0f;
            // Samples every 37th pixel. A mean grayscale below 0.02 is treated as a texture that
            // came back black.
            for (int i = 0; i < px.Length; i += 37) average += px[i].grayscale;
            average /= Mathf.Max(1, px.Length / 37);
            if (average < 0.02f)
            {
                Plugin.Log.LogWarning("Town Shrine glyph: couldn't read " + src.name + " (it came back black), leaving the stone as it is");
                return false;
            }
            var maskPx = new Color[px.Length];
            var gold = ShrineLook.Gold;
            int carved = 0;
            var lum = new List<float>(px.Length / 16 + 1);
            // Luminance of every 16th pixel with 0.3/0.59/0.11 weights, sorted so the 85th
            // percentile can be read off as the carving cut.
            for (int i = 0; i < px.Length; i += 16)
                lum.Add(px[i].r * 0.3f + px[i].g * 0.59f + px[i].b * 0.11f);
            lum.Sort();
            // The index is clamped into range so even a one-entry list yields a value.
            float cut = lum[Mathf.Clamp((int)(lum.Count * 0.85f), 0, lum.Count - 1)];
            // The mask ramps up from low = max(0.05, cut - 0.08) over a span of 0.16. Example: cut
            // 0.6 gives low 0.52, so luminance 0.52 maps to 0, 0.6 to 0.5, and 0.68 or more to 1.
            float low = Mathf.Max(0.05f, cut - 0.08f);
            float span = 0.16f;
            for (int i = 0; i < px.Length; i++)
            {
                float y = px[i].r * 0.3f + px[i].g * 0.59f + px[i].b * 0.11f;
                float k = Mathf.Clamp01((y - low) / span);
                // A pixel counts as carved only when its mask value is above one half.
                if (k > 0.5f) carved++;
                maskPx[i] = new Color(k, k, k, 1f);
                // Bright pixels blend toward a gold with reduced green and halved blue, scaled by
                // 0.75 to 1 with their luminance; the mask value k is the blend factor.
                px[i] = Color.Lerp(px[i], new Color(gold.r, gold.g * 0.85f, gold.b * 0.5f, px[i].a) * (0.75f + 0.25f * y), k);
            }
            work.SetPixels(px);
            // Apply(true) rebuilds the mipmaps from the edited top level.
            work.Apply(true);
            work.name = src.name + "_cb_goldglyph";
            mask = new Texture2D(work.width, work.height, TextureFormat.RGBA32, true, false) { name = src.name + "_cb_glyphmask" };
            mask.SetPixels(maskPx);
            mask.Apply(true);
            tinted = work;
            Plugin.Log.LogInfo(string.Format("Town Shrine glyph: {0:0.0}% of the stone's texture is carving (brightness cut {1:0.00}, average {2:0.00})",
                carved * 100f / Mathf.Max(1, px.Length), cut, average));
            // Fewer than one pixel in 200 carved (0.5%) counts as no glyph: both outputs are reset
            // to null and false is returned.
            if (carved < px.Length / 200)
            {
                tinted = null;
                mask = null;
                return false;
            }
            return true;
        }

        // A rock material from the game, stripped of moss and triplanar mapping, matched to
        // the runestone and given a generated stone grain.
        static Material DaisMaterial(Transform stone)
        {
            // stoneMat is the material of the first renderer under the stone other than the back
            // copy. After CleanStone that is one of the gold clones.
            Material stoneMat = null;
            if (stone != null)
            {
                foreach (var r in stone.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.name != "cb_runestone_back" && r.sharedMaterial != null)
                    {
                        stoneMat = r.sharedMaterial;
                        break;
                    }
                }
            }
            // 0.4 stays as the UV scale if no rock prefab yields a material; a found one sets 0.33
            // below. Dais builds its tiers after this call, so the value here decides their UV
            // density.
            s_uvScale = 0.4f;
            // The first prefab in this list with a MeshRenderer and material is used. If none has
            // one, null is returned and the dais meshes get no material assigned.
            foreach (var rock in new[] { "Rock_4", "Rock_3", "rock1_mountain", "Rock_7", "rock4_forest" })
            {
                var prefab = PrefabManager.Instance.GetPrefab(rock);
                var mr = prefab != null ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
                if (mr == null || mr.sharedMaterial == null) continue;
                var mat = new Material(mr.sharedMaterial) { name = mr.sharedMaterial.name + "_cb_dais" };
                NoMoss(mat);
                // Triplanar mapping is switched off so the mesh UVs and the generated grain decide
                // the pattern.
                if (mat.HasProperty("_TriplanarMap")) mat.SetFloat("_TriplanarMap", 0f);
                if (mat.HasProperty("_TriplanarScale")) mat.SetFloat("_TriplanarScale", 1f);
                mat.DisableKeyword("_TRIPLANAR");
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", new Color(0.72f, 0.7f, 0.66f, 1f));
                if (stoneMat != null)
                {
                    MatchStone(mat, stoneMat);
                    NoMoss(mat);
                }
                var tone = new Color(0.5f, 0.48f, 0.45f);
                // tone is the stone's average texture colour times its _Color, boosted by 1.45,
                // 1.38 and 1.05 per channel; e.g. an average of 0.4 grey under white gives (0.58,
                // 0.552, 0.42). Without a readable stone texture the fixed (0.5, 0.48, 0.45) is
                // kept.
                Color? avg = stoneMat != null ? AvgTex(stoneMat) : (Color?)null;
                if (avg.HasValue)
                {
                    var tint = stoneMat.HasProperty("_Color") ? stoneMat.GetColor("_Color") : Color.white;
                    tone = new Color(avg.Value.r * tint.r * 1.45f, avg.Value.g * tint.g * 1.38f, avg.Value.b * tint.b * 1.05f);
                }
                // s_tone is static and later read by StoneWard, which gives the wards the dais
                // colour.
                s_tone = tone;
                if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", StoneGrain(tone));
                foreach (var p in new[] { "_BumpMap", "_NormalMap" })
                    if (mat.HasProperty(p)) mat.SetTexture(p, null);
                mat.DisableKeyword("_NORMALMAP");
                // With the main texture replaced by the grain and normal maps removed, _Color goes
                // back to white so the grain alone sets the colour.
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
                s_uvScale = 0.33f;
                Plugin.Log.LogInfo("Town Shrine dais uses " + rock + "'s material " + mr.sharedMaterial.name + " (" + mat.shader.name + ")" + (stoneMat != null ? ", matched to the stone" : ""));
                return mat;
            }
            return null;
        }

        // Carry the stone's moss settings over (weakened) and tint the rock toward the stone.
        static void MatchStone(Material m, Material stone)
        {
            var sh = stone.shader;
            string moss = "";
            // Moss properties are copied only when both materials use the same shader, so the
            // names and types match.
            if (sh == m.shader)
            {
                for (int i = 0; i < sh.GetPropertyCount(); i++)
                {
                    var name = sh.GetPropertyName(i);
                    if (!name.ToLowerInvariant().Contains("moss") || !m.HasProperty(name)) continue;
                    switch (sh.GetPropertyType(i))
                    {
                        case UnityEngine.Rendering.ShaderPropertyType.Float:
                        case UnityEngine.Rendering.ShaderPropertyType.Range:
                            float value = stone.GetFloat(name);
                            var lower = name.ToLowerInvariant();
                            // Floats named with alpha, amount or strength are scaled to 40%; a
                            // moss amount of 1 becomes 0.4.
                            if (lower.Contains("alpha") || lower.Contains("amount") || lower.Contains("strength")) value *= 0.4f;
                            m.SetFloat(name, value);
                            moss += string.Format(" {0}={1:0.##}", name, value);
                            break;
                        case UnityEngine.Rendering.ShaderPropertyType.Texture:
                            m.SetTexture(name, stone.GetTexture(name));
                            break;
                        case UnityEngine.Rendering.ShaderPropertyType.Color:
                            m.SetColor(name, stone.GetColor(name));
                            break;
                        case UnityEngine.Rendering.ShaderPropertyType.Vector:
                            m.SetVector(name, stone.GetVector(name));
                            break;
                    }
                }
            }
            // Moss keywords are enabled from the stone whether or not the shaders match.
            foreach (var kw in stone.shaderKeywords)
                if (kw.ToUpperInvariant().Contains("MOSS")) m.EnableKeyword(kw);
            var baseColor = stone.HasProperty("_Color") ? stone.GetColor("_Color") : Color.white;
            var tintColor = baseColor;
            var stoneAvg = AvgTex(stone);
            var rockAvg = AvgTex(m);
            // Each channel of the stone's _Color is scaled by stone average over rock average
            // (clamped by Ratio), pulling the rock toward the stone's look. When either average
            // can't be read, the stone's _Color is used as it is.
            if (stoneAvg.HasValue && rockAvg.HasValue)
                tintColor = new Color(baseColor.r * Ratio(stoneAvg.Value.r, rockAvg.Value.r),
                                      baseColor.g * Ratio(stoneAvg.Value.g, rockAvg.Value.g),
                                      baseColor.b * Ratio(stoneAvg.Value.b, rockAvg.Value.b), 1f);
            float grey = tintColor.grayscale;
            // The tint is then moved halfway toward its own grey and brightened 1.7 times. Example
            // (0.6, 0.5, 0.4): grey about 0.52, halfway gives about (0.56, 0.51, 0.46), and ×1.7
            // gives about (0.95, 0.87, 0.78).
            tintColor = Color.Lerp(new Color(grey, grey, grey, 1f), tintColor, 0.5f) * 1.7f;
            tintColor.a = 1f;
            if (m.HasProperty("_Color")) m.SetColor("_Color", tintColor);
            // Emission is set to black so the rock copy does not glow.
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            Plugin.Log.LogInfo(string.Format("Town Shrine dais tint {0} (stone avg {1}, rock avg {2}); moss{3}", tintColor, stoneAvg, rockAvg, moss));
        }

        /// <summary>
        /// a over b, with b floored at 0.02, clamped to 0.4..2.5. For example 0.5 over 0.25 gives
        /// 2, and 0.9 over 0.1 gives 9, clamped to 2.5.
        /// </summary>
        static float Ratio(float a, float b)
        {
            return Mathf.Clamp(a / Mathf.Max(0.02f, b), 0.4f, 2.5f);
        }

        // Average colour of a material's main texture, or null if it can't be read.
        static Color? AvgTex(Material m)
        {
            // A 64-size copy from Evolution.Copy is averaged. No _MainTex, a null copy, or an
            // average grayscale under 0.01 all give null, so near-black results count as unread.
            var tex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
            if (tex == null) return null;
            var small = Evolution.Copy(tex, 64);
            if (small == null) return null;
            var sum = Color.black;
            var px = small.GetPixels();
            foreach (var c in px) sum += c;
            sum /= Mathf.Max(1, px.Length);
            if (sum.grayscale < 0.01f) return null;
            return sum;
        }

        /// <summary>
        /// UV scale that TierUV and BoxUV read through UVScale; DaisMaterial resets it on every
        /// call.
        /// </summary>
        static float s_uvScale = 0.4f;

        // Makes a material opaque: clears alpha cut-offs and alpha keywords.
        static void Solid(Material m)
        {
            // Zeroes every float or range property whose name contains cutoff or alphaclip, then
            // disables keywords containing ALPHA or CUTOUT. The collected name list only feeds the
            // log.
            var sh = m.shader;
            var names = new System.Collections.Generic.List<string>();
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                var pn = sh.GetPropertyName(i);
                names.Add(pn);
                var low = pn.ToLowerInvariant();
                var pt = sh.GetPropertyType(i);
                if ((low.Contains("cutoff") || low.Contains("alphaclip")) &&
                    (pt == UnityEngine.Rendering.ShaderPropertyType.Float || pt == UnityEngine.Rendering.ShaderPropertyType.Range))
                    m.SetFloat(pn, 0f);
            }
            foreach (var kw in m.shaderKeywords)
                if (kw.Contains("ALPHA") || kw.Contains("CUTOUT")) m.DisableKeyword(kw);
            Plugin.Log.LogInfo($"Town Shrine dais material made solid ({sh.name}: {string.Join(", ", names)})");
        }

        /// <summary>
        /// Four rune materials shared by every dais and edge rune; Runes fills the list once and it
        /// persists across later builds.
        /// </summary>
        static readonly List<Material> s_runeMats = new List<Material>();
        static Color s_tone = new Color(0.45f, 0.42f, 0.33f); // warm limestone until the dais material sets it

        // A 64x64 tiling stone grain: three octaves of value noise, quantised into five shades.
        static UnityEngine.Texture2D StoneGrain(Color tone)
        {
            // Point filtering keeps the five shades as hard steps, and Repeat wrapping lets the
            // grain tile at the chosen UV scale.
            var grain = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Point, name = "cb_dais_stone"
            };
            var px = new Color[64 * 64];
            // The dark and bright ends bracket the tone with unequal channel factors:
            // 0.62/0.55/0.48 below and 1.12/1.10/1.05 above.
            var dark = new Color(tone.r * 0.62f, tone.g * 0.55f, tone.b * 0.48f);
            var bright = new Color(tone.r * 1.12f, tone.g * 1.10f, tone.b * 1.05f);
            // Bilinear sample of a lattice with smoothstep easing. Indices wrap with % cells, so
            // near u = 1 the last cell blends into the first and the texture tiles without a seam.
            float Sample(float[,] t, int cells, float u, float v)
            {
                float fx = u * cells, fy = v * cells;
                int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
                float tx = fx - x0, ty = fy - y0;
                // Smoothstep 3t² - 2t³; for example t = 0.25 eases to 0.156.
                tx = tx * tx * (3f - 2f * tx); ty = ty * ty * (3f - 2f * ty);
                int x1 = (x0 + 1) % cells, y1 = (y0 + 1) % cells;
                x0 %= cells; y0 %= cells;
                return Mathf.Lerp(Mathf.Lerp(t[x0, y0], t[x1, y0], tx), Mathf.Lerp(t[x0, y1], t[x1, y1], tx), ty);
            }
            // Fixed seed. The three lattices are drawn first, then one jitter value per pixel from
            // the same generator, so each call makes the same texture as long as that draw order
            // is kept.
            var rng = new System.Random(4242);
            float[,] Lattice(int cells)
            {
                var lat = new float[cells, cells];
                for (int y = 0; y < cells; y++)
                    for (int x = 0; x < cells; x++)
                        lat[x, y] = (float)rng.NextDouble();
                return lat;
            }
            var coarse = Lattice(4); var mid = Lattice(8); var fine = Lattice(16);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float u = (x + 0.5f) / 64f, v = (y + 0.5f) / 64f;
                    // The octave weights 0.55, 0.3 and 0.15 sum to 1, so value stays within 0..1.
                    var value = Sample(coarse, 4, u, v) * 0.55f + Sample(mid, 8, u, v) * 0.3f + Sample(fine, 16, u, v) * 0.15f;
                    float jitter = ((float)rng.NextDouble() - 0.5f) * 0.08f; // de-bands the steps
                    // Maps 0.3..0.75 onto 0..1 before quantising. Value 0.4 with no jitter gives
                    // 0.222, which rounds to 0.25 and is coloured halfway from dark to tone.
                    float s = Mathf.Clamp01((value - 0.3f) / 0.45f + jitter);
                    s = Mathf.Round(s * 4f) / 4f; // five shades
                    px[y * 64 + x] = s < 0.5f ? Color.Lerp(dark, tone, s * 2f) : Color.Lerp(tone, bright, (s - 0.5f) * 2f);
                }
            grain.SetPixels(px);
            grain.Apply(false);
            return grain;
        }

        // Ward materials turned to stone in the dais tone, one copy per source material.
        static readonly Dictionary<Material, Material> s_stoneWard = new Dictionary<Material, Material>();

        // The dais: a wide bevelled drum with a smaller step on top, a stair on both glyph
        // faces, a ring of runes and scattered rubble.
        static void Dais(Transform parent, Transform stone)
        {
            // The material comes first because DaisMaterial also sets s_uvScale, which Tier reads
            // while building the meshes below.
            var mat = DaisMaterial(stone);
            // NameToLayer returns -1 when the layer doesn't exist, and the objects then keep the
            // default layer.
            int pieceLayer = LayerMask.NameToLayer("piece"); // solid geometry
            // Local helper that shadows the static Solid(Material). It makes a child of parent
            // whose mesh is both the render and the MeshCollider mesh, on the piece layer, with
            // the dais material when one was found.
            GameObject Solid(string name, Mesh mesh, Vector3 at)
            {
                var go = new GameObject(name);
                if (pieceLayer >= 0) go.layer = pieceLayer;
                go.transform.SetParent(parent, false);
                go.transform.localPosition = at;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = go.AddComponent<MeshRenderer>();
                if (mat != null) r.sharedMaterial = mat;
                go.AddComponent<MeshCollider>().sharedMesh = mesh;
                return go;
            }

            // The drum's radius flares from 2.8 to 2.92 at its foot (y -0.65), its wall rises to
            // 0.43, and its bevel steps in to 2.68 at DaisTop 0.55.
            Solid("cb_dais", Tier(DaisR, -0.65f, DaisTop, 0.12f, 0.12f), Vector3.zero);           // the wide drum
            // The step starts at 0.45, inside the drum, with a radius flaring to 1.85 at its foot.
            // Its wall rises to 0.72 and its bevel reaches 1.72 at 0.8.
            Solid("cb_dais_step", Tier(StepR, DaisTop - 0.1f, StepTop, 0.08f, 0.05f), Vector3.zero); // the step on top
            var front = s_front;
            Mesh stair = null;
            // Stairs go on the glyph face and the opposite face. Each side tries the game stair on
            // its own, so the two sides can differ if that fails.
            foreach (var side in new[] { front, -front })
            {
                // The game's own stair piece first; built steps if it can't be copied.
                if (GameStair(parent, side, mat, pieceLayer)) continue;
                // The built stair mesh is made at most once and shared by both sides.
                if (stair == null) stair = Stair(StepR, 0.9f);
                // Built steps stand 3.15 m out (DaisR + 0.35), turned so their local +z points
                // along side.
                Solid("cb_dais_stair", stair, side * (DaisR + 0.35f))
                    .transform.localRotation = Quaternion.LookRotation(side, Vector3.up);
            }
            // Runes and Rubble get the same front so both keep clear of the stair axis.
            Runes(parent, front);
            Rubble(parent, front);
            Plugin.Log.LogInfo($"Town Shrine dais: bevelled tiers, steps on both glyph faces ({front}), rune ring, rubble");
        }

        // Paints the ground round a point as paved, the same terrain operation the game uses.
        public static void ClearGrass(Vector3 at)
        {
            // Paint-only settings: no levelling, raising or smoothing, just Paved paint over a 4.4
            // m radius at full strength.
            var op = new TerrainOp.Settings
            {
                m_level = false, m_raise = false, m_smooth = false,
                m_paintCleared = true, m_paintType = TerrainModifier.PaintType.Paved,
                m_paintRadius = 4.4f, m_paintStrength = 1f, m_paintHeightCheck = false
            };
            var hms = new System.Collections.Generic.List<Heightmap>();
            // Heightmap.FindHeightmap fills hms for the point and the operation's radius, and each
            // piece is painted separately.
            Heightmap.FindHeightmap(at, op.GetRadius(), hms);
            int painted = 0;
            foreach (var hm in hms)
            {
                var comp = hm.GetAndCreateTerrainCompiler();
                // Pieces without a terrain compiler or a valid network view are skipped and don't
                // count toward painted.
                if (comp == null || comp.m_nview == null || !comp.m_nview.IsValid()) continue;
                // Take ownership as the game does before a terrain operation.
                if (!comp.m_nview.IsOwner()) comp.m_nview.ClaimOwnership();
                comp.DoOperation(at, Vector3.zero, op);
                painted++;
            }
            // Painted count against pieces found, so any skipped pieces show as a shortfall.
            Plugin.Log.LogInfo($"Town Shrine: paved the ground round {at} ({painted}/{hms.Count} terrain pieces)");
        }

        /// <summary>
        /// A lathe mesh: a 2D profile of (radius, height) points swept round the y axis.
        /// </summary>
        static Mesh Tier(float r, float bottom, float top, float bevel, float flare)
        {
            // Profile: flared foot, wall, bevelled edge, flat top.
            var prof = new Vector2[]
            {
                new Vector2(r + flare, bottom),
                new Vector2(r, top - bevel),
                new Vector2(r - bevel, top),
                new Vector2(0f, top),
            };
            // Each profile segment is swept round the circle with its own normal, so the
            // edges stay hard.
            var verts = new System.Collections.Generic.List<Vector3>();
            var normals = new System.Collections.Generic.List<Vector3>();
            var uvs = new System.Collections.Generic.List<Vector2>();
            var tris = new System.Collections.Generic.List<int>();
            for (int j = 0; j < prof.Length - 1; j++)
            {
                var a = prof[j];
                var b = prof[j + 1];
                // Outward normal of the 2D segment; the top is flat and faces up.
                Vector2 dirAB = (b - a).normalized;
                // Perpendicular to the segment, flipped to point away from the axis. For the top
                // segment, which runs inward to radius 0, the formula gives (0, -1), pointing
                // down, so it is set to up.
                Vector2 nFlat = new Vector2(-dirAB.y, dirAB.x);
                if (nFlat.x < 0f) nFlat = -nFlat;
                if (j == prof.Length - 2) nFlat = Vector2.up;
                int baseIndex = verts.Count;
                // Segments + 1 columns of two vertices (segment start and end), the last at 2π
                // repeating the first position. The dais drum gets 3 segments × 41 × 2 = 246
                // vertices and 240 triangles.
                for (int k = 0; k <= Segments; k++)
                {
                    float ang = k * Mathf.PI * 2f / Segments;
                    float c = Mathf.Cos(ang), s = Mathf.Sin(ang);
                    // The 2D normal is spun to angle ang: its radial part goes along (cos, 0, sin)
                    // and its height part stays on y.
                    var outPlane = new Vector3(nFlat.x * c, nFlat.y, nFlat.x * s);
                    verts.Add(new Vector3(a.x * c, a.y, a.x * s));
                    normals.Add(outPlane.normalized);
                    uvs.Add(TierUV(nFlat, a.x, a.y, ang, c, s));
                    verts.Add(new Vector3(b.x * c, b.y, b.x * s));
                    normals.Add(outPlane.normalized);
                    uvs.Add(TierUV(nFlat, b.x, b.y, ang, c, s));
                }
                for (int k = 0; k < Segments; k++)
                {
                    // Columns are two vertices apart, and each quad between column k and k + 1 is
                    // two triangles; their facing is settled by FixWinding afterwards.
                    int i0 = baseIndex + k * 2;
                    tris.Add(i0); tris.Add(i0 + 1); tris.Add(i0 + 2);
                    tris.Add(i0 + 2); tris.Add(i0 + 1); tris.Add(i0 + 3);
                }
            }
            var mesh = new Mesh { name = "cb_tier" };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            // White vertex colour on every vertex, as on the stair meshes.
            mesh.SetColors(System.Linq.Enumerable.Repeat(Color.white, verts.Count).ToList());
            // The winding must agree with the normals.
            FixWinding(mesh);
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            return mesh;
        }

        /// <summary>
        /// Returns whatever DaisMaterial last set s_uvScale to.
        /// </summary>
        static float UVScale => s_uvScale;

        // The flat top is mapped in plan; the walls are an unwrapped cylinder.
        static Vector2 TierUV(Vector2 profileNormal, float radius, float y, float ang, float cos, float sin)
        {
            // The top (profile normal y over 0.8) is mapped by plan position, the walls by arc
            // length and height. A wall at radius 2.8 spans 2π × 2.8 ≈ 17.6 m of U before scaling,
            // about 5.8 at the 0.33 scale.
            if (profileNormal.y > 0.8f) return new Vector2(radius * cos, radius * sin) * UVScale; // the top
            return new Vector2(ang * radius, y) * UVScale; // unwrapped cylinder
        }

        // Six-way planar UVs for a hard-edged mesh, so the stone grain doesn't stretch.
        static void BoxUV(Mesh m)
        {
            var verts = m.vertices;
            var normals = m.normals;
            var uv = new Vector2[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                // The largest absolute normal component picks the projection: y projects on xz, x
                // on zy, otherwise xy. Ties favour y, then x, so normal (0.6, 0.6, 0.5) projects
                // on xz.
                var n = new Vector3(Mathf.Abs(normals[i].x), Mathf.Abs(normals[i].y), Mathf.Abs(normals[i].z));
                uv[i] = (n.y >= n.x && n.y >= n.z ? new Vector2(verts[i].x, verts[i].z)
                      : n.x >= n.z ? new Vector2(verts[i].z, verts[i].y)
                      : new Vector2(verts[i].x, verts[i].y)) * UVScale;
            }
            // The mesh must already have normals: GameStair calls this after RecalculateNormals,
            // and Stair on cube geometry that carries them.
            m.uv = uv;
        }

        // Re-wind triangles so their normal agrees with the stored vertex normals.
        static void FixWinding(Mesh m)
        {
            var verts = m.vertices;
            var normals = m.normals;
            var tris = m.triangles;
            for (int i = 0; i < tris.Length; i += 3)
            {
                var n = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                // The face normal from the winding is compared with the sum of the three stored
                // normals; when they point apart, swapping two corners flips the face. The stored
                // normals are not changed.
                if (Vector3.Dot(n, normals[tris[i]] + normals[tris[i + 1]] + normals[tris[i + 2]]) < 0f)
                {
                    (tris[i + 1], tris[i + 2]) = (tris[i + 2], tris[i + 1]);
                }
            }
            // m.triangles returns a copy, so the edited array must be assigned back.
            m.triangles = tris;
        }

        // A copy of the game's stone_stair piece (first LOD only), scaled to the dais height
        // and turned so it climbs toward the dais.  False if the piece can't be copied.
        static bool GameStair(Transform parent, Vector3 side, Material mat, int layer)
        {
            var src = PrefabManager.Instance.GetPrefab("stone_stair");
            if (src == null)
            {
                Plugin.Log.LogWarning("Town Shrine: no stone_stair piece to copy, using built steps");
                return false;
            }
            var verts = new List<Vector3>();
            var tris = new List<int>();
            // Only active children are searched and only readable meshes copied. Every submesh is
            // folded into one triangle list in the prefab root's space.
            foreach (var f in src.GetComponentsInChildren<MeshFilter>(false))
            {
                var mr = f.GetComponent<MeshRenderer>();
                if (mr == null || f.sharedMesh == null || !f.sharedMesh.isReadable) continue;
                // InFirstLod keeps the detailed level only, so one shape is not merged at several
                // levels of detail.
                var lod = f.GetComponentInParent<LODGroup>(true);
                if (lod != null && !InFirstLod(lod, mr)) continue;
                int off = verts.Count;
                foreach (var v in f.sharedMesh.vertices)
                    verts.Add(src.transform.InverseTransformPoint(f.transform.TransformPoint(v)));
                for (int s = 0; s < f.sharedMesh.subMeshCount; s++)
                    foreach (var t in f.sharedMesh.GetTriangles(s)) tris.Add(off + t);
            }
            if (verts.Count == 0)
            {
                Plugin.Log.LogWarning("Town Shrine: stone_stair has no readable mesh, using built steps");
                return false;
            }
            var mesh = new Mesh { name = "cb_stone_stair" };
            if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            var b = mesh.bounds;
            // Which end of the piece is high: compare the mean height of each half.
            float hiSum = 0f, loSum = 0f;
            int hiN = 0, loN = 0;
            foreach (var v in verts)
            {
                // Vertices on the +z side of the bounds centre are averaged against the rest; up
                // is true when the +z half is higher on average.
                if (v.z > b.center.z) { hiSum += v.y; hiN++; }
                else { loSum += v.y; loN++; }
            }
            bool up = (hiN > 0 ? hiSum / hiN : 0f) > (loN > 0 ? loSum / loN : 0f);
            float target = 0.67f;
            // Uniform scale to 0.67 m tall, with the height floored at 0.05 against a flat mesh;
            // e.g. a 1.34 m piece scales by 0.5.
            float mul = target / Mathf.Max(0.05f, b.size.y);
            var mv = new Vector3[verts.Count];
            for (int i = 0; i < verts.Count; i++)
            {
                // The origin moves to the centre in x, the bottom in y and the high end in z. When
                // the high end is at +z, z is mirrored, so either way the high end sits at z = 0
                // and the steps run down toward +z.
                var q = verts[i] - new Vector3(b.center.x, b.min.y, up ? b.max.z : b.min.z);
                if (up) q.z = -q.z;
                mv[i] = q * mul;
            }
            mesh.vertices = mv;
            // Mirroring one axis turns every triangle inside out, so the winding is swapped back.
            if (up)
            {
                var mt = mesh.triangles;
                for (int i = 0; i < mt.Length; i += 3) (mt[i + 1], mt[i + 2]) = (mt[i + 2], mt[i + 1]);
                mesh.triangles = mt;
            }
            // Only positions and triangles were copied, so normals are rebuilt from the scaled,
            // mirrored geometry.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.SetColors(System.Linq.Enumerable.Repeat(Color.white, mesh.vertexCount).ToList());
            BoxUV(mesh);
            mesh.RecalculateTangents();
            var go = new GameObject("cb_dais_stair");
            if (layer >= 0) go.layer = layer;
            go.transform.SetParent(parent, false);
            // Local +z points along side, so the steps descend outward from the dais. Placed 2.65
            // m out and 0.12 m down, the 0.67 m stair's top lands at 0.55, DaisTop.
            go.transform.localRotation = Quaternion.LookRotation(side, Vector3.up);
            go.transform.localPosition = side * (DaisR - 0.15f) + Vector3.up * -0.12f;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            if (mat != null) r.sharedMaterial = mat;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            if (s_stairLogged++ == 0)
                Plugin.Log.LogInfo($"Town Shrine stairs: the game's stone_stair, {b.size.x * mul:0.0} wide, {b.size.z * mul:0.0} deep, {target:0.00} high");
            return true;
        }

        // Built steps: a low tread and a taller block behind it.
        static Mesh Stair(float width, float depth)
        {
            // Two scaled copies of the built-in unit cube, merged into one submesh.
            var cube = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
            float low = -0.4f;              // sunk into the ground
            // For DaisTop 0.55 the tread top is at 0.231 and the second step at 0.429, both rising
            // from a base sunk to -0.4.
            float tread = DaisTop * 0.42f;  // top of the first step
            float mid = DaisTop * 0.78f;    // top of the second step
            // With depth 0.9 the lower box spans z -0.4 to 0.5, and the upper one (0.54 deep, 88%
            // as wide) spans z -0.675 to -0.135. Once turned by LookRotation in Dais, negative z
            // faces the dais, so the taller block is the inner one.
            var combined = new[]
            {
                new CombineInstance {
                    mesh = cube,
                    transform = Matrix4x4.TRS(new Vector3(0f, (low + tread) * 0.5f, 0.05f), Quaternion.identity,
                                              new Vector3(width, tread - low, depth))
                },
                new CombineInstance {
                    mesh = cube,
                    transform = Matrix4x4.TRS(new Vector3(0f, (low + mid) * 0.5f, -depth * 0.45f), Quaternion.identity,
                                              new Vector3(width * 0.88f, mid - low, depth * 0.6f))
                },
            };
            var mesh = new Mesh { name = "cb_stair" };
            mesh.CombineMeshes(combined, mergeSubMeshes: true, useMatrices: true);
            mesh.SetColors(System.Linq.Enumerable.Repeat(Color.white, mesh.vertexCount).ToList());
            // Primitive cubes stretch one texture over each face; map the grain per metre.
            BoxUV(mesh);
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            return mesh;
        }

        // Small gold chevrons spaced round the rim of the dais.
        static void Runes(Transform parent, Vector3 front)
        {
            // Sixteen slots round the rim. The half-slot stagger and the 25 degree gaps at both
            // stair sides remove four, leaving twelve runes at 33.75 to 146.25 degrees either side
            // of the front.
            int n = 16;
            var shader = Shader.Find("Sprites/Default");
            // Without this shader no rim runes are made and s_runeMats may stay empty, which Sides
            // checks for.
            if (shader == null) return;
            // Materials are built only on the first call and reused afterwards, including by the
            // edge runes in Sides.
            if (s_runeMats.Count == 0)
                for (int v = 0; v < 4; v++)
                    s_runeMats.Add(new Material(shader)
                    {
                        mainTexture = RuneTex(v),
                        name = $"cb_dais_rune_{v}",
                        color = ShrineLook.Gold
                    });
            float frontAng = Mathf.Atan2(front.z, front.x) * Mathf.Rad2Deg;
            for (int i = 0; i < n; i++)
            {
                float ang = frontAng + (i + 0.5f) * 360f / n; // staggered between the segments
                // Leave the two stair sides free.
                if (Mathf.Abs(Mathf.DeltaAngle(ang, frontAng)) < 25f || Mathf.Abs(Mathf.DeltaAngle(ang, frontAng)) > 155f) continue;
                var dir = new Vector3(Mathf.Cos(ang * Mathf.Deg2Rad), 0f, Mathf.Sin(ang * Mathf.Deg2Rad));
                // 0.12 × InverseLerp(0.43, -0.65, 0.27) ≈ 0.12 × 0.148 ≈ 0.018; adding 0.015 gives
                // a radius of about 2.833 m at height 0.27.
                float runeR = DaisR + 0.12f * Mathf.InverseLerp(0.43f, -0.65f, 0.27f) + 0.015f; // just proud of the flared wall
                var rune = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The quad's collider is destroyed at once, so the rune has no physics presence.
                UnityEngine.Object.DestroyImmediate(rune.GetComponent<Collider>());
                rune.name = "cb_dais_rune";
                rune.transform.SetParent(parent, false);
                rune.transform.localPosition = dir * runeR + Vector3.up * 0.27f;
                // Unity's quad faces its local -z, so pointing +z at -dir shows the rune outward.
                rune.transform.localRotation = Quaternion.LookRotation(-dir, Vector3.up);
                rune.transform.localScale = Vector3.one * 0.3f;
                var rr = rune.GetComponent<MeshRenderer>();
                rr.sharedMaterial = s_runeMats[i % s_runeMats.Count];
                // Flat decals cast no shadow.
                rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        // Four chevron shapes on a common stem so adjacent runes read different.
        static Texture2D RuneTex(int variant)
        {
            const int sz = 48;
            var tex = new Texture2D(sz, sz, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            // Every variant shares the vertical stem from (0.5, 0.1) to (0.5, 0.9) in texture
            // space, plus two strokes chosen by variant; any number above 2 gives the last shape.
            var segs = new List<(Vector2 a, Vector2 b)> { (new Vector2(0.5f, 0.1f), new Vector2(0.5f, 0.9f)) };
            switch (variant)
            {
                case 0: segs.Add((new Vector2(0.5f, 0.9f), new Vector2(0.78f, 0.7f))); segs.Add((new Vector2(0.5f, 0.7f), new Vector2(0.78f, 0.5f))); break;
                case 1: segs.Add((new Vector2(0.5f, 0.6f), new Vector2(0.25f, 0.85f))); segs.Add((new Vector2(0.5f, 0.6f), new Vector2(0.75f, 0.85f))); break;
                case 2: segs.Add((new Vector2(0.5f, 0.9f), new Vector2(0.25f, 0.7f))); segs.Add((new Vector2(0.5f, 0.9f), new Vector2(0.75f, 0.7f))); break;
                default: segs.Add((new Vector2(0.5f, 0.85f), new Vector2(0.78f, 0.65f))); segs.Add((new Vector2(0.78f, 0.65f), new Vector2(0.5f, 0.45f))); break;
            }
            for (int y = 0; y < sz; y++)
                for (int x = 0; x < sz; x++)
                {
                    var p = new Vector2((x + 0.5f) / sz, (y + 0.5f) / sz);
                    float dist = 1f;
                    foreach (var (a, b) in segs)
                    {
                        var ab = b - a;
                        // Distance to the nearest point on the segment. The projection parameter
                        // is clamped to 0..1, so points past an end measure to that endpoint.
                        float d = Vector2.Distance(p, a + ab * Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude));
                        dist = Mathf.Min(dist, d);
                    }
                    // Full alpha up to distance 0.035, with the stroke gone by 0.055 and glow
                    // reaching 0.14. Example: at 0.045 the stroke alpha is 0.5 and the glow (1 -
                    // 0.045/0.14) × 0.35 ≈ 0.24, so alpha is 0.5.
                    float alpha = Mathf.Clamp01(1f - (dist - 0.035f) / 0.02f);  // anti-aliased stroke
                    float glow = Mathf.Clamp01(1f - dist / 0.14f) * 0.35f;      // soft bloom around the stroke
                    // White texels, so the material's gold colour sets the hue.
                    tex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Max(alpha, glow)));
                }
            tex.Apply(true);
            return tex;
        }

        // Up to twelve stones of varied size scattered in a belt outside the dais, clear of
        // the stairs.
        static void Rubble(Transform parent, Vector3 front)
        {
            var prefab = PrefabManager.Instance.GetPrefab("Pickable_Stone") ?? PrefabManager.Instance.GetPrefab("Stone");
            var srcMesh = prefab != null ? prefab.GetComponentInChildren<MeshFilter>(true) : null;
            var srcRenderer = srcMesh != null ? srcMesh.GetComponent<MeshRenderer>() : null;
            if (srcMesh == null || srcRenderer == null || srcMesh.sharedMesh == null)
            {
                Plugin.Log.LogWarning("Town Shrine: no stone mesh for rubble");
                return;
            }
            // The bounds diagonal, floored at 0.01, is the size unit, so target sizes are
            // approximate diagonals.
            float meshSize = Mathf.Max(0.01f, srcMesh.sharedMesh.bounds.size.magnitude);
            // Fixed seed: the same layout every build.
            var rng = new System.Random(7177);
            float frontAng = Mathf.Atan2(front.z, front.x) * Mathf.Rad2Deg;
            int placed = 0;
            // At most 40 draws for 12 stones; draws that fall in a stair gap are spent, so fewer
            // than 12 can be placed.
            for (int tries = 0; tries < 40 && placed < 12; tries++)
            {
                float ang = (float)rng.NextDouble() * 360f;
                // Skips anything within 30 degrees of front or of its opposite, where the stairs
                // are.
                if (Mathf.Abs(Mathf.DeltaAngle(ang, frontAng)) < 30f || Mathf.Abs(Mathf.DeltaAngle(ang, frontAng)) > 150f) continue;
                // 3.0 to 3.7 m out, beyond the drum's 2.92 m flared foot.
                float dist = 3.0f + (float)rng.NextDouble() * 0.7f; // clear of the dais footing
                var dir = new Vector3(Mathf.Cos(ang * Mathf.Deg2Rad), 0f, Mathf.Sin(ang * Mathf.Deg2Rad));
                var go = new GameObject("cb_dais_rubble");
                go.transform.SetParent(parent, false);
                go.transform.localPosition = dir * dist + Vector3.up * -0.04f;
                go.transform.localRotation = Quaternion.Euler((float)rng.NextDouble() * 40f - 20f,
                                                              (float)rng.NextDouble() * 360f,
                                                              (float)rng.NextDouble() * 40f - 20f);
                // One in every four may be a larger stone.
                float target = 0.18f + (float)rng.NextDouble() * (placed % 4 == 0 ? 0.45f : 0.2f);
                // The 1st, 5th and 9th stones may reach 0.63. Example: meshSize 0.5 and target 0.3
                // give scale 0.6, then x varies over 0.8–1.3 and y over 0.6–0.9 of that, for
                // flatter, uneven stones.
                float mul = target / meshSize;
                go.transform.localScale = new Vector3(mul * (0.8f + (float)rng.NextDouble() * 0.5f),
                                                      mul * (0.6f + (float)rng.NextDouble() * 0.3f),
                                                      mul);
                go.AddComponent<MeshFilter>().sharedMesh = srcMesh.sharedMesh;
                // Rubble gets the source stone's materials but no collider.
                go.AddComponent<MeshRenderer>().sharedMaterials = srcRenderer.sharedMaterials;
                placed++;
            }
            Plugin.Log.LogInfo($"Town Shrine: {placed} rubble stones from {prefab.name}");
        }

        // A ward on each side of the glyph stone, and a column of runes up each side edge of
        // the stone.
        static void Sides(Transform shrine, Transform stone)
        {
            // The stone's mesh in shrine space, for ray tests.
            var sverts = new List<Vector3>();
            var stris = new List<int>();
            foreach (var f in stone.GetComponentsInChildren<MeshFilter>(true))
            {
                // Unreadable meshes and the back copy are left out. With no readable mesh the
                // method returns before any ward is made.
                if (f.sharedMesh == null || !f.sharedMesh.isReadable || f.name == "cb_runestone_back") continue;
                int o = sverts.Count;
                foreach (var v in f.sharedMesh.vertices) sverts.Add(shrine.InverseTransformPoint(f.transform.TransformPoint(v)));
                foreach (int i in f.sharedMesh.triangles) stris.Add(o + i);
            }
            if (sverts.Count == 0) return;
            float minY = float.MaxValue, maxY = float.MinValue;
            foreach (var v in sverts) { minY = Mathf.Min(minY, v.y); maxY = Mathf.Max(maxY, v.y); }

            var front = s_front;
            int wards = 0, runes = 0;
            // across is horizontal and square to front: front (0, 0, 1) gives (1, 0, 0), so the
            // wards stand on the stone's two narrow sides.
            var across = Vector3.Cross(Vector3.up, front).normalized;
            foreach (var side in new[] { across, -across })
            {
                float wardTop = Ward(shrine, side, sverts, stris);
                if (wardTop > 0f) wards++;
                // Rune rows run from 0.35 above the ward top (or 1.4 m when that is lower) up to
                // 0.75 m below the stone top. Example: ward top 2.0 and stone top 4.0 give rows at
                // 2.35, 2.575, 2.8, 3.025 and 3.25.
                float low = Mathf.Max(1.4f, wardTop + 0.35f);
                float high = maxY - 0.75f;
                for (int row = 0; row < 5; row++)
                {
                    float y = Mathf.Lerp(low, high, row / 4f);
                    // Where the stone's side face spans at this height.
                    float lo = float.MaxValue, hi = float.MinValue;
                    // 301 rays from 10 m out along side, stepped 0.02 m along front. lo and hi
                    // bound the offsets whose hit faces side (dot at least 0.6).
                    for (float off = -3f; off <= 3f; off += 0.02f)
                    {
                        if (RayMesh(side * 10f + front * off + Vector3.up * y, -side, sverts, stris, out _, out var nrm) && Vector3.Dot(nrm, side) >= 0.6f)
                        {
                            lo = Mathf.Min(lo, off);
                            hi = Mathf.Max(hi, off);
                        }
                    }
                    // No side face at this height: the row is skipped.
                    if (lo == float.MaxValue) continue;
                    if (!RayMesh(side * 10f + front * ((lo + hi) * 0.5f) + Vector3.up * y, -side, sverts, stris, out var hit, out var normal)
                        || Mathf.Abs(normal.y) > 0.5f) continue;
                    if (Vector3.Dot(normal, side) < 0.3f) normal = side;
                    var rune = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    UnityEngine.Object.DestroyImmediate(rune.GetComponent<Collider>());
                    rune.name = "cb_dais_rune";
                    rune.transform.SetParent(shrine, false);
                    rune.transform.localPosition = hit + normal * 0.02f;
                    rune.transform.localRotation = Quaternion.LookRotation(-normal, Vector3.up);
                    rune.transform.localScale = Vector3.one * 0.3f;
                    var rr = rune.GetComponent<MeshRenderer>();
                    if (s_runeMats.Count > 0)
                        rr.sharedMaterial = s_runeMats[(row + (side.x + side.z > 0f ? 1 : 3)) % s_runeMats.Count];
                    rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    runes++;
                }
            }
            Plugin.Log.LogInfo($"Town Shrine sides: {wards} wards, {runes} edge runes (stone {minY:0.0} to {maxY:0.0} m)");
        }

        // Nearest hit of a ray against a triangle list; the normal faces back along the ray.
        static bool RayMesh(Vector3 o, Vector3 dir, List<Vector3> v, List<int> tris, out Vector3 hit, out Vector3 normal)
        {
            hit = default;
            // Same barycentric ray test as BackHit, but over every triangle, keeping the nearest
            // hit with t > 0 and that triangle's normal. With no hit it returns false and normal
            // stays -dir.
            normal = -dir;
            float best = float.MaxValue;
            for (int i = 0; i < tris.Count; i += 3)
            {
                var a = v[tris[i]];
                var b = v[tris[i + 1]];
                var c = v[tris[i + 2]];
                var ab = b - a;
                var ac = c - a;
                var ph = Vector3.Cross(dir, ac);
                float det = Vector3.Dot(ab, ph);
                if (Mathf.Abs(det) < 1e-8f) continue;
                float inv = 1f / det;
                var tv = o - a;
                float u = Vector3.Dot(tv, ph) * inv;
                if (u < 0f || u > 1f) continue;
                var q = Vector3.Cross(tv, ab);
                float w = Vector3.Dot(dir, q) * inv;
                if (w < 0f || u + w > 1f) continue;
                float t = Vector3.Dot(ac, q) * inv;
                if (t <= 0f || t >= best) continue;
                best = t;
                hit = o + dir * t;
                normal = Vector3.Cross(ab, ac).normalized;
                // Flipped to face back toward the ray's origin whatever the winding.
                if (Vector3.Dot(normal, dir) > 0f) normal = -normal;
            }
            return best < float.MaxValue;
        }

        // A stone copy of the game's guard_stone (first LOD only) standing on the dais beside
        // the glyph stone.  Returns the height of its top, or 0 if nothing was copied.
        static float Ward(Transform shrine, Vector3 side, List<Vector3> stoneVerts, List<int> stoneTris)
        {
            var src = PrefabManager.Instance.GetPrefab("guard_stone");
            if (src == null)
            {
                Plugin.Log.LogWarning("Town Shrine: no ward (guard_stone) to copy");
                return 0f;
            }
            var ward = new GameObject("cb_ward");
            ward.transform.SetParent(shrine, false);
            int meshes = 0;
            foreach (var mf in src.GetComponentsInChildren<MeshFilter>(true))
            {
                var mr = mf.GetComponent<MeshRenderer>();
                // Objects with activeSelf false and renderers outside the first LOD are left out.
                if (mr == null || mf.sharedMesh == null || !mf.gameObject.activeSelf) continue;
                var lod = mf.GetComponentInParent<LODGroup>(true);
                if (lod != null && !InFirstLod(lod, mr)) continue;
                var part = new GameObject(mf.name);
                part.transform.SetParent(ward.transform, false);
                // Each part gets its world pose expressed in the prefab root's space, with
                // lossyScale as its local scale, so the flat copy reproduces the prefab's layout
                // without its hierarchy.
                part.transform.localPosition = src.transform.InverseTransformPoint(mf.transform.position);
                part.transform.localRotation = Quaternion.Inverse(src.transform.rotation) * mf.transform.rotation;
                part.transform.localScale = mf.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                var mats = mr.sharedMaterials;
                // Each material is swapped for its cached stone version.
                for (int i = 0; i < mats.Length; i++) mats[i] = StoneWard(mats[i]);
                part.AddComponent<MeshRenderer>().sharedMaterials = mats;
                meshes++;
            }
            var box = default(Bounds);
            bool any = false;
            // Bounds of the copy in the ward's own space, from all eight corners of each mesh's
            // bounds, taken before the ward is rotated.
            foreach (var mf in ward.GetComponentsInChildren<MeshFilter>(true))
            {
                var mb = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? mb.min.x : mb.max.x, (i & 2) == 0 ? mb.min.y : mb.max.y, (i & 4) == 0 ? mb.min.z : mb.max.z);
                    var p = ward.transform.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (!any) { box = new Bounds(p, Vector3.zero); any = true; }
                    else box.Encapsulate(p);
                }
            }
            ward.transform.localRotation = Quaternion.LookRotation(side, Vector3.up);
            float foot = DaisTop;
            // across is whichever of side or -side has x + z ≥ 0, so near and far are measured
            // along one fixed direction for both wards.
            var across = side.x + side.z >= 0f ? side : -side;
            var front = s_front;
            float mid = foot + box.size.y * 0.5f;
            // Centre of the stone's side face at the ward's mid height.
            float lo = float.MaxValue, hi = float.MinValue;
            // Same span scan as in Sides, at the ward's mid height; its centre gives along, or 0
            // when no side face is hit.
            for (float off = -3f; off <= 3f; off += 0.02f)
            {
                if (RayMesh(side * 10f + front * off + Vector3.up * mid, -side, stoneVerts, stoneTris, out _, out var nrm) && Vector3.Dot(nrm, side) >= 0.6f)
                {
                    lo = Mathf.Min(lo, off);
                    hi = Mathf.Max(hi, off);
                }
            }
            float along = lo == float.MaxValue ? 0f : (lo + hi) * 0.5f;
            var probe = front * along + Vector3.up * mid;
            // Rays from both ends along across find the stone's two outer surfaces, with ±1 m as
            // the fallback when a ray misses.
            float far = RayMesh(probe + across * 10f, -across, stoneVerts, stoneTris, out var farHit, out _) ? Vector3.Dot(farHit, across) : 1f;
            float near = RayMesh(probe - across * 10f, across, stoneVerts, stoneTris, out var nearHit, out _) ? Vector3.Dot(nearHit, across) : -1f;
            float centre = (near + far) * 0.5f;
            float half = (far - near) * 0.5f;
            // After the rotation the ward's local +z is side, so its rear bound sits at outward +
            // box.min.z = half - 0.25 from the centre, 0.25 m inside the stone's side surface.
            // Example: half 0.3 and box.min.z -0.2 give outward 0.25.
            float outward = half - box.min.z - 0.25f;
            // Subtracting the rotated x centre of the box centres the ward across its width; this
            // needs the rotation set above first.
            var offset = ward.transform.localRotation * new Vector3(box.center.x, 0f, 0f);
            // The y term puts the ward's lowest bound on DaisTop.
            ward.transform.localPosition = across * centre + side * outward + front * along - offset + Vector3.up * (foot - box.min.y);
            if (s_wardLogged++ == 0)
                Plugin.Log.LogInfo(string.Format("Town Shrine ward: {0} meshes from guard_stone, {1:0.0} m tall, {2:0.00} deep, stone edge {3:0.00} to {4:0.00} m across",
                    meshes, box.size.y, box.size.z, near, far));
            // With no mesh copied, the empty cb_ward object stays, and the caller sees 0 and
            // counts no ward.
            if (meshes <= 0) return 0f;
            return foot + box.size.y;
        }

        // The ward's material in the dais stone tone; glow materials stay as they are.
        static Material StoneWard(Material m)
        {
            if (m == null) return null;
            // Materials whose name contains Glow are returned unchanged.
            if (m.name.Contains("Glow")) return m;
            // Cached per source material in a static map, so each conversion keeps the s_tone in
            // force when it was first made, even in later builds.
            if (s_stoneWard.TryGetValue(m, out var done)) return done;
            var mat = new Material(m) { name = m.name + "_cb_stone" };
            var tex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
            var copy = tex != null ? Evolution.Copy(tex, 1024) : null;
            if (copy != null)
            {
                var px = copy.GetPixels();
                for (int i = 0; i < px.Length; i++)
                {
                    float g = px[i].grayscale;
                    // The grey level becomes a 0.7 to 1.3 multiplier on s_tone: grey 0.5 gives
                    // exactly the tone, and black gives 70% of it. Alpha is kept.
                    float k = 0.7f + g * 0.6f;
                    px[i] = new Color(s_tone.r * k, s_tone.g * k, s_tone.b * k, px[i].a);
                }
                copy.SetPixels(px);
                copy.Apply(true);
                copy.name = tex.name + "_cb_stone";
                mat.SetTexture("_MainTex", copy);
            }
            // White _Color lets only the recoloured texture decide. Without a readable copy, the
            // original texture stays under white.
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            s_stoneWard[m] = mat;
            Plugin.Log.LogInfo("Town Shrine ward material " + m.name + " (" + m.shader.name + ") turned to stone" + (mat.HasProperty("_EmissionColor") ? ", has a glow colour" : ", no glow colour"));
            return mat;
        }

        // A copy of the game's ground torch with its flames lit, scaled up and set on the dais.
        static bool Brazier(Transform parent, Vector3 at)
        {
            var src = PrefabManager.Instance.GetPrefab("piece_groundtorch") ?? PrefabManager.Instance.GetPrefab("piece_brazierfloor01");
            if (src == null) return false;
            var fire = src.GetComponent<Fireplace>();
            var skip = new HashSet<Transform>();
            // Reports whether the node or any of its ancestors is in skip.
            bool Under(Transform node)
            {
                for (; node != null; node = node.parent)
                    if (skip.Contains(node)) return true;
                return false;
            }
            // The fireplace's on/off objects are not copied as plain meshes.
            if (fire != null)
                foreach (var o in new[] { fire.m_enabledObject, fire.m_enabledObjectLow, fire.m_enabledObjectHigh, fire.m_emptyObject })
                    if (o != null) skip.Add(o.transform);
            var go = new GameObject("cb_brazier");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            int meshes = 0;
            // Unlike Model, this also copies meshes on inactive children.
            foreach (var mf in src.GetComponentsInChildren<MeshFilter>(true))
            {
                var mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || mf.sharedMesh == null || Under(mf.transform)) continue;
                var lod = mf.GetComponentInParent<LODGroup>(true);
                if (lod != null && !InFirstLod(lod, mr)) continue;
                var part = new GameObject(mf.name);
                part.transform.SetParent(go.transform, false);
                part.transform.localPosition = src.transform.InverseTransformPoint(mf.transform.position);
                part.transform.localRotation = Quaternion.Inverse(src.transform.rotation) * mf.transform.rotation;
                part.transform.localScale = mf.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                meshes++;
            }
            string flames = "";
            if (fire != null)
            {
                // Only the normal and high lit objects are instantiated; the low and empty ones
                // never appear.
                foreach (var o in new[] { fire.m_enabledObject, fire.m_enabledObjectHigh })
                {
                    if (o == null) continue;
                    var flame = UnityEngine.Object.Instantiate(o, go.transform, false);
                    flame.transform.localPosition = src.transform.InverseTransformPoint(o.transform.position);
                    flame.transform.localRotation = Quaternion.Inverse(src.transform.rotation) * o.transform.rotation;
                    flame.SetActive(true);
                    // Every descendant is activated, colliders and EffectArea components are
                    // removed, and particle systems are set to loop and play on awake;
                    // PlayParticles on the root is added next.
                    foreach (var t in flame.GetComponentsInChildren<Transform>(true)) t.gameObject.SetActive(true);
                    foreach (var c in flame.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                    foreach (var ea in flame.GetComponentsInChildren<EffectArea>(true)) UnityEngine.Object.DestroyImmediate(ea);
                    foreach (var ps in flame.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        var main = ps.main;
                        main.playOnAwake = true;
                        main.loop = true;
                    }
                    flames += o.name + " ";
                }
            }
            go.AddComponent<PlayParticles>();
            var box = default(Bounds);
            bool any = false;
            // Approximate bounds from four corners of each mesh box (min, max and two mixed ones)
            // rather than all eight.
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                var mb = mf.sharedMesh.bounds;
                foreach (var corner in new[] { mb.min, mb.max, new Vector3(mb.min.x, mb.max.y, mb.min.z), new Vector3(mb.max.x, mb.min.y, mb.max.z) })
                {
                    var p = go.transform.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (!any) { box = new Bounds(p, Vector3.zero); any = true; }
                    else box.Encapsulate(p);
                }
            }
            go.transform.localScale = Vector3.one * 1.25f;
            // The box was measured before scaling, so its lowest point is scaled by 1.25 too; e.g.
            // min.y -0.1 raises the brazier 0.125 to stand on DaisTop.
            if (any) go.transform.localPosition = at - Vector3.up * (box.min.y * 1.25f);
            if (s_brazierLogged++ == 0)
                Plugin.Log.LogInfo(string.Format("Town Shrine braziers: {0} meshes and flames {1}from {2}, {3:0.0} m tall", meshes, flames, src.name, box.size.y * 1.25f));
            // Zero meshes returns false, though the object and any flames it got stay.
            return meshes > 0;
        }

        // A copy of the game's demister (mist-clearing force field) over the shrine, with its
        // network view, timer, renderers and lights removed; a built force field otherwise.
        public static void Demist(GameObject shrine)
        {
            // Returns at once when the shrine already has a cb_demister child, so repeat calls add
            // no second field.
            if (shrine.transform.Find("cb_demister") != null) return;
            // The scan takes the first prefab holding a Demister whose own object also has a
            // ParticleSystemForceField.
            if (s_demisterSrc == null && ZNetScene.instance != null)
                foreach (var p in ZNetScene.instance.m_prefabs)
                {
                    var d = p != null ? p.GetComponentInChildren<Demister>(true) : null;
                    if (d != null && d.GetComponent<ParticleSystemForceField>() != null)
                    { s_demisterSrc = d.gameObject; break; }
                }
            GameObject field;
            if (s_demisterSrc != null)
            {
                bool oldInit = ZNetView.m_forceDisableInit;
                // The flag is raised only for the Instantiate call and then restored to its old
                // value.
                ZNetView.m_forceDisableInit = true;
                field = UnityEngine.Object.Instantiate(s_demisterSrc, shrine.transform, false);
                ZNetView.m_forceDisableInit = oldInit;
                // Object.Destroy takes effect at the end of the frame, so these components still
                // exist until then.
                foreach (var nv in field.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.Destroy(nv);
                foreach (var td in field.GetComponentsInChildren<TimedDestruction>(true)) UnityEngine.Object.Destroy(td);
                // Renderers and lights are disabled, so the copy draws and lights nothing.
                foreach (var pr in field.GetComponentsInChildren<Renderer>(true)) pr.enabled = false;
                foreach (var l in field.GetComponentsInChildren<Light>(true)) l.enabled = false;
            }
            else
            {
                field = new GameObject();
                field.transform.SetParent(shrine.transform, false);
                var ff = field.AddComponent<ParticleSystemForceField>();
                ff.shape = ParticleSystemForceFieldShape.Sphere;
                // Fallback: a sphere field with no directional pull and gravity -1.
                ff.directionX = ff.directionY = ff.directionZ = 0f;
                ff.gravity = -1f;
                field.AddComponent<Demister>();
            }
            field.name = "cb_demister";
            field.transform.localPosition = Vector3.up * 2f;
            field.transform.localScale = Vector3.one;
            var demist = field.GetComponent<Demister>();
            if (demist != null)
            {
                demist.m_disableForcefieldDelay = 0f;
                // CancelInvoke stops any Invoke calls pending on that Demister, alongside the zero
                // disable delay.
                demist.CancelInvoke();
            }
            var ffield = field.GetComponent<ParticleSystemForceField>();
            if (ffield != null)
            {
                ffield.enabled = true;
                ffield.endRange = DemistRadius;
            }
            field.SetActive(true);
            Plugin.Log.LogInfo($"Town Shrine: demister ({(s_demisterSrc != null ? "copied from " + s_demisterSrc.name : "built")}), clears mist within {DemistRadius:0} m");
        }

        // Offerings round a brazier: two lit candles, a skull or coins with gems, and a core
        // of a tier picked by the brazier's index.
        static void Offerings(Transform shrine, Vector3 torchDir, int brazier)
        {
            // For brazier 0 at 45 degrees: eastWest is 0 and northSouth 90, so Toward(90) is +1
            // and Toward(0) is -1. face is 45, the skull goes at 67 degrees and the core at 25.
            float ang = Mathf.Atan2(torchDir.z, torchDir.x) * Mathf.Rad2Deg;
            float Toward(float target) => Mathf.Sign(Mathf.DeltaAngle(ang, target));
            float eastWest = Mathf.Abs(Mathf.DeltaAngle(ang, 0f)) < Mathf.Abs(Mathf.DeltaAngle(ang, 180f)) ? 0f : 180f;
            float northSouth = Mathf.Abs(Mathf.DeltaAngle(ang, 90f)) < Mathf.Abs(Mathf.DeltaAngle(ang, 270f)) ? 90f : 270f;
            // Converts the ring angle (from +x toward +z) into a yaw about y (from +z toward +x),
            // so a model's +z points outward along its ring direction.
            float face = 90f - ang;
            int placed = 0;
            // Two lit candles sit 8 degrees either side of the brazier on the 2.3 m ring.
            if (Model(shrine, "Candle_resin", RingPoint(ang + 8f), 0.9f, 0f, true)) placed++;
            if (Model(shrine, "Candle_resin", RingPoint(ang - 8f), 0.9f, 0f, true)) placed++;
            float beside = ang + Toward(northSouth) * 22f;
            // Even braziers get the skull; odd ones get coins with amber and ruby.
            if (brazier % 2 == 0)
            {
                // The skull is turned to face inward, tilted by -90 and then 18 degrees about x,
                // and sunk 0.09 m into the dais.
                if (Model(shrine, "TrophySkeleton", RingPoint(beside), 1.1f, face + 180f, false,
                          Quaternion.Euler(18f, 0f, 0f) * Quaternion.Euler(-90f, 0f, 0f), 0.09f)) placed++;
            }
            else
            {
                float k = Toward(northSouth);
                if (Model(shrine, "Coins", RingPoint(beside), 1.1f, face, false)) placed++;
                // The gems sit 12 degrees either side of the coins, amber 0.15 m inside the ring
                // and ruby 0.12 m outside it.
                if (Model(shrine, "Amber", RingPoint(beside - k * 12f, 2.3f - 0.15f), 0.9f, face + 40f, false)) placed++;
                if (Model(shrine, "Ruby", RingPoint(beside + k * 12f, 2.3f + 0.12f), 0.9f, face - 30f, false)) placed++;
            }
            // Braziers 0 to 3 map to tiers 0, 2, 4 and 5 of CoreTiers.All, clamped to the list's
            // last index.
            var tierIndex = new[] { 0, 2, 4, 5 };
            var tier = CoreTiers.All[Mathf.Min(tierIndex[brazier % 4], CoreTiers.All.Count - 1)];
            if (Model(shrine, tier.Prefab, RingPoint(ang + Toward(eastWest) * 20f), 1f, face + 25f * brazier, false))
            {
                placed++;
                // Model appends its root as the shrine's last child, so GetChild(childCount - 1)
                // is the core just made; this call must come straight after it.
                CoreSkin.Apply(shrine.GetChild(shrine.childCount - 1).gameObject, tier.Skin);
            }
            if (s_offerLogged++ < 4)
                Plugin.Log.LogInfo($"Town Shrine offerings at torch {brazier}: {placed} pieces");
        }

        // A copy of a game prefab's visible meshes (first LOD only) resting on the dais top;
        // lit copies also carry the prefab's fire.
        static bool Model(Transform shrine, string prefab, Vector3 at, float scale, float yaw, bool lit, Quaternion? tilt = null, float sink = 0f)
        {
            var src = PrefabManager.Instance.GetPrefab(prefab);
            if (src == null)
            {
                Plugin.Log.LogWarning("Town Shrine: no " + prefab + " to decorate with");
                return false;
            }
            var fire = src.GetComponent<Fireplace>();
            var skip = new HashSet<Transform>();
            bool Under(Transform node)
            {
                for (; node != null; node = node.parent)
                    if (skip.Contains(node)) return true;
                return false;
            }
            if (fire != null)
                foreach (var o in new[] { fire.m_enabledObject, fire.m_enabledObjectLow, fire.m_enabledObjectHigh, fire.m_emptyObject })
                    if (o != null) skip.Add(o.transform);
            // root is positioned, scaled and yawed at the end. The model child under it carries
            // the tilt, so the foot below is measured with the tilt applied.
            var root = new GameObject(lit ? "cb_brazier" : "cb_offering");
            root.transform.SetParent(shrine, false);
            var model = new GameObject("model").transform;
            model.SetParent(root.transform, false);
            if (tilt.HasValue) model.localRotation = tilt.Value;
            int parts = 0;
            // Only active children with enabled renderers are copied, unlike Brazier.
            foreach (var mf in src.GetComponentsInChildren<MeshFilter>(false))
            {
                var mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || !mr.enabled || mf.sharedMesh == null || Under(mf.transform)) continue;
                var lod = mf.GetComponentInParent<LODGroup>(true);
                if (lod != null && !InFirstLod(lod, mr)) continue;
                var part = new GameObject(mf.name);
                part.transform.SetParent(model, false);
                part.transform.localPosition = src.transform.InverseTransformPoint(mf.transform.position);
                part.transform.localRotation = Quaternion.Inverse(src.transform.rotation) * mf.transform.rotation;
                part.transform.localScale = mf.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                parts++;
            }
            if (parts == 0)
            {
                // An empty copy is destroyed at once and leaves no child behind.
                UnityEngine.Object.DestroyImmediate(root);
                Plugin.Log.LogWarning("Town Shrine: " + prefab + " has no model to copy");
                return false;
            }
            // Once per process, the first lit model logs its prefab hierarchy and fireplace
            // objects.
            if (lit && s_candleLogged++ == 0)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var t in src.GetComponentsInChildren<Transform>(true))
                    sb.Append(" " + t.name + (t.gameObject.activeSelf ? "" : "(off)")
                              + (t.GetComponent<MeshRenderer>() != null ? "[mesh]" : "")
                              + (t.GetComponent<ParticleSystem>() != null ? "[ps]" : "")
                              + (t.GetComponent<Light>() != null ? "[light]" : "") + ";");
                Plugin.Log.LogInfo(string.Format("Town Shrine: {0} parts:{1} fireplace {2}", prefab, sb,
                    fire != null ? "on=" + fire.m_enabledObject?.name + " high=" + fire.m_enabledObjectHigh?.name + " empty=" + fire.m_emptyObject?.name : "none"));
            }
            if (lit && fire != null)
            {
                foreach (var o in new[] { fire.m_enabledObject, fire.m_enabledObjectHigh })
                {
                    if (o == null) continue;
                    var flame = UnityEngine.Object.Instantiate(o, model, false);
                    flame.transform.localPosition = src.transform.InverseTransformPoint(o.transform.position);
                    flame.transform.localRotation = Quaternion.Inverse(src.transform.rotation) * o.transform.rotation;
                    flame.SetActive(true);
                    foreach (var t in flame.GetComponentsInChildren<Transform>(true)) t.gameObject.SetActive(true);
                    foreach (var c in flame.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                    foreach (var ea in flame.GetComponentsInChildren<EffectArea>(true)) UnityEngine.Object.DestroyImmediate(ea);
                    foreach (var ps in flame.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        var main = ps.main;
                        main.playOnAwake = true;
                        main.loop = true;
                    }
                }
                root.AddComponent<PlayParticles>();
            }
            // The copy's lowest point, so it rests on the dais.
            float foot = float.MaxValue;
            // foot is the lowest point in root space, from the vertices when readable or from all
            // eight bound corners otherwise.
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh.isReadable)
                {
                    foreach (var v in mf.sharedMesh.vertices)
                        foot = Mathf.Min(foot, root.transform.InverseTransformPoint(mf.transform.TransformPoint(v)).y);
                }
                else
                {
                    var mb = mf.sharedMesh.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        var corner = new Vector3((i & 1) == 0 ? mb.min.x : mb.max.x, (i & 2) == 0 ? mb.min.y : mb.max.y, (i & 4) == 0 ? mb.min.z : mb.max.z);
                        foot = Mathf.Min(foot, root.transform.InverseTransformPoint(mf.transform.TransformPoint(corner)).y);
                    }
                }
            }
            if (prefab == "TrophySkeleton" && s_skullLogged++ == 0)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
                {
                    float lo = float.MaxValue, hi = float.MinValue;
                    var pts = mf.sharedMesh.isReadable ? mf.sharedMesh.vertices : new[] { mf.sharedMesh.bounds.min, mf.sharedMesh.bounds.max };
                    foreach (var v in pts)
                    {
                        float y = root.transform.InverseTransformPoint(mf.transform.TransformPoint(v)).y;
                        lo = Mathf.Min(lo, y);
                        hi = Mathf.Max(hi, y);
                    }
                    sb.Append(string.Format(" {0}[{1}] {2:0.00}..{3:0.00};", mf.name, mf.sharedMesh.isReadable ? "readable" : "box", lo, hi));
                }
                Plugin.Log.LogInfo(string.Format("Town Shrine skull parts:{0} rests at {1:0.00}", sb, foot));
            }
            root.transform.localScale = Vector3.one * scale;
            root.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // The foot is scaled along with the model, so the lowest point lands on DaisTop less
            // sink. Example: foot -0.05 and scale 0.9 give y 0.595.
            root.transform.localPosition = new Vector3(at.x, DaisTop - foot * scale - sink, at.z);
            return true;
        }

        // True if the renderer is in the group's first LOD or in none of its LODs.
        static bool InFirstLod(LODGroup lg, Renderer r)
        {
            var lods = lg.GetLODs();
            // No LODs means nothing is excluded.
            if (lods.Length == 0) return true;
            foreach (var x in lods[0].renderers)
                if (x == r) return true;
            // A renderer listed only in a later LOD gives false; one listed nowhere gives true.
            foreach (var lod in lods)
                foreach (var x in lod.renderers)
                    if (x == r) return false;
            return true;
        }

        // A point on a circle round the shrine centre at the given angle in degrees.
        internal static Vector3 RingPoint(float deg, float radius = 2.3f)
        {
            // The angle runs from +x toward +z; 45 degrees at radius 2.3 gives about (1.63, 0,
            // 1.63).
            return new Vector3(Mathf.Cos(deg * Mathf.Deg2Rad), 0f, Mathf.Sin(deg * Mathf.Deg2Rad)) * radius;
        }
    }
}
