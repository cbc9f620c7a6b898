// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Vertex data and sub-meshes, with real bounds/normals and CombineMeshes.</summary>
    public sealed partial class Mesh : Object
    {
        public Vector3[] m_vertices = new Vector3[0];
        public Vector3[] m_normals = new Vector3[0];
        public Vector4[] m_tangents = new Vector4[0];
        public Color[] m_colors = new Color[0];
        public Vector2[][] m_uvs = new Vector2[8][];
        public List<int[]> m_subMeshes = new List<int[]> { new int[0] };
        public Bounds m_bounds;
        public bool m_readable = true;

        public Mesh() { }

        public bool isReadable { get { return m_readable; } set { m_readable = value; } }
        public IndexFormat indexFormat { get; set; }
        public int vertexCount => m_vertices.Length;
        public int subMeshCount
        {
            get { return m_subMeshes.Count; }
            set
            {
                while (m_subMeshes.Count < value) m_subMeshes.Add(new int[0]);
                if (m_subMeshes.Count > value) m_subMeshes.RemoveRange(Math.Max(0, value), m_subMeshes.Count - Math.Max(0, value));
            }
        }
        public Bounds bounds { get { return m_bounds; } set { m_bounds = value; } }

        T[] Read<T>(T[] a)
        {
            if (!m_readable) throw new UnityException("Not allowed to access vertices on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)");
            return (T[])a.Clone();
        }

        public Vector3[] vertices { get { return Read(m_vertices); } set { m_vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get { return Read(m_normals); } set { m_normals = (Vector3[])(value ?? new Vector3[0]).Clone(); } }
        public Color[] colors { get { return Read(m_colors); } set { m_colors = (Color[])(value ?? new Color[0]).Clone(); } }
        public Vector2[] uv { get { return GetUV(0); } set { m_uvs[0] = (Vector2[])value?.Clone(); } }
        Vector2[] GetUV(int ch) => Read(m_uvs[ch] ?? new Vector2[0]);

        public int[] triangles
        {
            get
            {
                if (!m_readable) throw new UnityException("Not allowed to access triangles on mesh '" + name + "'");
                var all = new List<int>();
                foreach (var s in m_subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                m_subMeshes = new List<int[]> { (int[])(value ?? new int[0]).Clone() };
                RecalculateBounds();
            }
        }

        public int[] GetTriangles(int submesh)
        {
            if (!m_readable) throw new UnityException("Not allowed to access triangles on mesh '" + name + "'");
            return (int[])m_subMeshes[submesh].Clone();
        }
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            // A sub-mesh index past the end grows subMeshCount here, while Unity throws an
            // out-of-range exception for an index at or beyond subMeshCount.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            m_subMeshes[submesh] = (int[])(triangles ?? new int[0]).Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);

        public void SetVertices(List<Vector3> inVertices) { m_vertices = inVertices.ToArray(); RecalculateBounds(); }
        public void SetNormals(List<Vector3> inNormals) { m_normals = inNormals.ToArray(); }
        public void SetColors(List<Color> inColors) { m_colors = inColors.ToArray(); }
        public void SetUVs(int channel, List<Vector2> uvs) { m_uvs[channel] = uvs.ToArray(); }

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored, so every vertex attribute is dropped either way, whereas
        /// Unity keeps the existing vertex layout when it is true.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_vertices = new Vector3[0];
            m_normals = new Vector3[0];
            m_tangents = new Vector4[0];
            m_colors = new Color[0];
            m_uvs = new Vector2[8][];
            m_subMeshes = new List<int[]> { new int[0] };
            m_bounds = default;
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = default; return; }
            Vector3 mn = m_vertices[0], mx = m_vertices[0];
            foreach (var v in m_vertices) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            m_bounds = new Bounds((mn + mx) * 0.5f, mx - mn);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (var s in m_subMeshes)
            {
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    int a = s[i], b = s[i + 1], c = s[i + 2];
                    if (a >= n.Length || b >= n.Length || c >= n.Length) continue;
                    Vector3 f = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }

        /// <summary>
        /// Tangents here come from the normal alone, crossed with up, or with forward when the
        /// normal is nearly vertical (|y| of 0.99 or more), and w is fixed at 1. Unity instead
        /// derives tangents from UV0 and the normals, so texture direction plays no part in this
        /// stub. For a normal of (1,0,0) the tangent is Cross((1,0,0),(0,1,0)) = (0,0,1).
        /// </summary>
        public void RecalculateTangents()
        {
            var t = new Vector4[m_vertices.Length];
            for (int i = 0; i < t.Length; i++)
            {
                Vector3 nrm = i < m_normals.Length ? m_normals[i] : Vector3.up;
                Vector3 tan = Vector3.Cross(nrm, Math.Abs(nrm.y) < 0.99f ? Vector3.up : Vector3.forward).normalized;
                t[i] = new Vector4(tan.x, tan.y, tan.z, 1f);
            }
            m_tangents = t;
        }

        internal void CopyFrom(Mesh o)
        {
            m_vertices = (Vector3[])o.m_vertices.Clone();
            m_normals = (Vector3[])o.m_normals.Clone();
            m_tangents = (Vector4[])o.m_tangents.Clone();
            m_colors = (Color[])o.m_colors.Clone();
            m_uvs = new Vector2[8][];
            for (int i = 0; i < 8; i++) m_uvs[i] = (Vector2[])o.m_uvs[i]?.Clone();
            m_subMeshes = o.m_subMeshes.ConvertAll(s => (int[])s.Clone());
            m_bounds = o.m_bounds;
        }

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices) => CombineMeshes(combine, mergeSubMeshes, useMatrices, false);
        /// <summary>
        /// hasLightmapData is ignored. Only positions, normals, colors and UV0 are merged, so
        /// tangents and UV channels 1 to 7 of the sources are dropped. Unity combines every vertex
        /// attribute and, with lightmap data, applies each instance's lightmap scale and offset.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var cols = new List<Color>();
            var uv0 = new List<Vector2>();
            var subs = new List<int[]>();
            var merged = new List<int>();
            bool anyNormals = false, anyColors = false, anyUv = false;
            foreach (var ci in combine)
            {
                Mesh m = ci.mesh;
                if (IsNull(m)) continue;
                if (!m.m_readable) throw new UnityException("Cannot combine mesh that does not allow access: " + m.name);
                int baseIndex = verts.Count;
                Matrix4x4 mat = ci.transform;
                bool useMat = useMatrices && mat != Matrix4x4.zero;
                for (int i = 0; i < m.m_vertices.Length; i++)
                {
                    verts.Add(useMat ? mat.MultiplyPoint3x4(m.m_vertices[i]) : m.m_vertices[i]);
                    Vector3 nn = i < m.m_normals.Length ? m.m_normals[i] : Vector3.zero;
                    norms.Add(useMat ? mat.MultiplyVector(nn).normalized : nn);
                    cols.Add(i < m.m_colors.Length ? m.m_colors[i] : Color.white);
                    uv0.Add(m.m_uvs[0] != null && i < m.m_uvs[0].Length ? m.m_uvs[0][i] : Vector2.zero);
                }
                anyNormals |= m.m_normals.Length > 0;
                anyColors |= m.m_colors.Length > 0;
                anyUv |= m.m_uvs[0] != null && m.m_uvs[0].Length > 0;
                int sub = Math.Max(0, Math.Min(ci.subMeshIndex, m.m_subMeshes.Count - 1));
                int[] tris = m.m_subMeshes.Count > 0 ? m.m_subMeshes[sub] : new int[0];
                var shifted = new int[tris.Length];
                for (int i = 0; i < tris.Length; i++) shifted[i] = tris[i] + baseIndex;
                if (mergeSubMeshes) merged.AddRange(shifted);
                else subs.Add(shifted);
            }
            Clear();
            if (verts.Count > 65535) indexFormat = IndexFormat.UInt32;
            m_vertices = verts.ToArray();
            m_normals = anyNormals ? norms.ToArray() : new Vector3[0];
            m_colors = anyColors ? cols.ToArray() : new Color[0];
            m_uvs[0] = anyUv ? uv0.ToArray() : null;
            m_subMeshes = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : (subs.Count > 0 ? subs : new List<int[]> { new int[0] });
            RecalculateBounds();
        }
    }

    /// <summary>The engine's built-in primitive meshes, built once.</summary>
    internal static partial class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material s_default;

        public static Material DefaultMaterial
        {
            get
            {
                if (Object.IsNull(s_default)) s_default = new Material(Shader.Find("Standard")) { name = "Default-Material" };
                return s_default;
            }
        }

        public static Mesh Get(PrimitiveType type)
        {
            if (s_meshes.TryGetValue(type, out var m) && !Object.IsNull(m)) return m;
            switch (type)
            {
                case PrimitiveType.Cube: m = Cube(); break;
                case PrimitiveType.Quad: m = Quad(); break;
                case PrimitiveType.Plane: m = Plane(); break;
                case PrimitiveType.Cylinder: m = Lathe(new[] { new Vector2(0f, -1f), new Vector2(0.5f, -1f), new Vector2(0.5f, 1f), new Vector2(0f, 1f) }, 20); break;
                case PrimitiveType.Capsule: m = Lathe(Round(0.5f, 0.5f, 8), 20); break;
                default: m = Lathe(Round(0.5f, 0f, 8), 24); break;
            }
            m.name = type.ToString();
            s_meshes[type] = m;
            return m;
        }

        static Mesh Build(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
        {
            var m = new Mesh();
            m.m_vertices = v.ToArray();
            m.m_normals = n.ToArray();
            m.m_uvs[0] = uv.ToArray();
            m.m_subMeshes = new List<int[]> { t.ToArray() };
            m.RecalculateBounds();
            return m;
        }

        static Mesh Cube()
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            Vector3[] dirs = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (var d in dirs)
            {
                Vector3 u = Math.Abs(d.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 r = Vector3.Cross(u, d);
                int b = v.Count;
                v.Add((d - r - u) * 0.5f); v.Add((d + r - u) * 0.5f); v.Add((d + r + u) * 0.5f); v.Add((d - r + u) * 0.5f);
                for (int i = 0; i < 4; i++) n.Add(d);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(1, 0)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(0, 1));
                t.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
            }
            return Build(v, n, uv, t);
        }

        static Mesh Quad()
        {
            var v = new List<Vector3> { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
            var n = new List<Vector3> { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            var uv = new List<Vector2> { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            return Build(v, n, uv, new List<int> { 0, 3, 1, 3, 0, 2 });
        }

        static Mesh Plane()
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int z = 0; z <= 10; z++)
            {
                for (int x = 0; x <= 10; x++)
                {
                    v.Add(new Vector3(5f - x, 0f, 5f - z));
                    n.Add(Vector3.up);
                    uv.Add(new Vector2(x / 10f, z / 10f));
                }
            }
            for (int z = 0; z < 10; z++)
            {
                for (int x = 0; x < 10; x++)
                {
                    int a = z * 11 + x, b = a + 1, c = a + 11, d = c + 1;
                    t.AddRange(new[] { a, c, b, b, c, d });
                }
            }
            return Build(v, n, uv, t);
        }

        /// <summary>Profile points (radius, height) from bottom to top: a sphere, or a capsule when half is not 0.</summary>
        static List<Vector2> Round(float r, float half, int steps)
        {
            var p = new List<Vector2>();
            if (half == 0f)
            {
                for (int i = 0; i <= steps * 2; i++) { float a = -Mathf.PI / 2f + Mathf.PI * i / (steps * 2); p.Add(new Vector2(r * Mathf.Cos(a), r * Mathf.Sin(a))); }
                return p;
            }
            for (int i = 0; i <= steps; i++) { float a = -Mathf.PI / 2f + (Mathf.PI / 2f) * i / steps; p.Add(new Vector2(r * Mathf.Cos(a), -half + r * Mathf.Sin(a))); }
            for (int i = 0; i <= steps; i++) { float a = (Mathf.PI / 2f) * i / steps; p.Add(new Vector2(r * Mathf.Cos(a), half + r * Mathf.Sin(a))); }
            return p;
        }

        static Mesh Lathe(Vector2[] profile, int seg) => Lathe(new List<Vector2>(profile), seg);
        static Mesh Lathe(List<Vector2> profile, int seg)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            int rows = profile.Count;
            for (int i = 0; i < rows; i++)
            {
                for (int s = 0; s <= seg; s++)
                {
                    float a = 2f * Mathf.PI * s / seg;
                    Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    v.Add(dir * profile[i].x + Vector3.up * profile[i].y);
                    // The normal is the vertex position normalized. That fits the sphere, but it
                    // tilts the normals of the cylinder's sides and caps and of the capsule's
                    // straight part. Unity's cylinder and capsule sides face straight outward, and
                    // its cylinder caps face straight up or down.
                    Vector3 nn = dir * profile[i].x + Vector3.up * profile[i].y;
                    n.Add(nn.sqrMagnitude > 0f ? nn.normalized : Vector3.up);
                    uv.Add(new Vector2((float)s / seg, (float)i / Math.Max(1, rows - 1)));
                }
            }
            for (int i = 0; i < rows - 1; i++)
            {
                for (int s = 0; s < seg; s++)
                {
                    int a = i * (seg + 1) + s, b = a + 1, c = a + seg + 1, d = c + 1;
                    t.AddRange(new[] { a, c, b, b, c, d });
                }
            }
            return Build(v, n, uv, t);
        }
    }
}
