// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum PhysicMaterialCombine { Average = 0, Multiply = 1, Minimum = 2, Maximum = 3 }

    /// <summary>Layer names by index (the engine's and the game's), and masks.</summary>
    public partial struct LayerMask
    {
        static readonly string[] s_names = new string[32];

        static LayerMask()
        {
            string[] n =
            {
                "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost",
                "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon",
                "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "smoke",
            };
            Array.Copy(n, s_names, n.Length);
        }

        public int m_Mask;

        public int value { get { return m_Mask; } set { m_Mask = value; } }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return Array.IndexOf(s_names, layerName);
        }
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            if (layerNames == null) return 0;
            foreach (var n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) m |= 1 << l;
            }
            return m;
        }
        public override string ToString() => m_Mask.ToString();
    }

    public partial struct RaycastHit
    {
        public Vector3 m_Point;
        public Vector3 m_Normal;
        public float m_Distance;
        public Collider m_Collider;

        public Vector3 point { get { return m_Point; } set { m_Point = value; } }
        public Vector3 normal { get { return m_Normal; } set { m_Normal = value; } }
        public float distance { get { return m_Distance; } set { m_Distance = value; } }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    public partial class Collision
    {
        public Collider m_collider;

        public Collider collider => m_collider;
        public Transform transform => m_collider != null ? m_collider.transform : null;
    }

    public partial struct ContactPoint
    {
    }

    public partial class PhysicMaterial : Object
    {
        public PhysicMaterial() { }
        public PhysicMaterial(string name) { this.name = name; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicMaterialCombine frictionCombine { get; set; }
        public PhysicMaterialCombine bounceCombine { get; set; }
    }

    /// <summary>Queries against live colliders: simple shapes, meshes by their triangles.</summary>
    public partial class Collider : Component
    {
        internal static readonly List<Collider> s_live = new List<Collider>();

        public bool m_enabled = true;
        public bool enabled { get { return m_enabled; } set { m_enabled = value; } }
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        public PhysicMaterial material { get { return sharedMaterial; } set { sharedMaterial = value; } }

        internal override void OnAttach()
        {
            lock (s_live) s_live.Add(this);
        }

        internal static List<Collider> Live()
        {
            lock (s_live)
            {
                s_live.RemoveAll(c => c.m_destroyed);
                return new List<Collider>(s_live);
            }
        }

        internal bool Queryable(int layerMask, QueryTriggerInteraction q)
        {
            if (m_destroyed || !m_enabled || m_gameObject == null || !m_gameObject.activeInHierarchy) return false;
            if ((layerMask & (1 << m_gameObject.m_layer)) == 0) return false;
            if (isTrigger)
            {
                if (q == QueryTriggerInteraction.Ignore) return false;
                if (q == QueryTriggerInteraction.UseGlobal && !Physics.queriesHitTriggers) return false;
            }
            return true;
        }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.m_parent)
                {
                    var rb = t.m_gameObject.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>World axis-aligned box.</summary>
        public Bounds bounds => Physics.TransformBounds(transform, LocalBounds());

        /// <summary>Ray against the shape, inflated by radius (for sphere casts); distance along a unit direction.</summary>
        internal virtual bool Cast(Vector3 origin, Vector3 dir, float radius, out float dist, out Vector3 normal)
        {
            var b = bounds;
            b.Expand(radius * 2f);
            return Physics.RayBox(b, origin, dir, out dist, out normal);
        }

        /// <summary>
        /// For a collider type without its own override, such as a mesh collider, this gives the
        /// nearest point of its world axis-aligned box. OverlapSphere therefore reports such a
        /// collider whenever the sphere touches that box, whereas Unity measures against the
        /// collider's actual shape.
        /// </summary>
        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (m_destroyed || !m_enabled) return false;
            if (!Cast(ray.origin, ray.direction, 0f, out float d, out Vector3 n) || d > maxDistance) return false;
            hitInfo = new RaycastHit { m_Point = ray.origin + ray.direction * d, m_Normal = n, m_Distance = d, m_Collider = this };
            return true;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds() => new Bounds(center, size);

        internal override bool Cast(Vector3 origin, Vector3 dir, float radius, out float dist, out Vector3 normal)
        {
            Transform t = transform;
            Vector3 lo = t.InverseTransformPoint(origin);
            Vector3 ld = t.InverseTransformPoint(origin + dir) - lo;
            Vector3 s = t.lossyScale;
            float minScale = Math.Max(1e-6f, Math.Min(Math.Abs(s.x), Math.Min(Math.Abs(s.y), Math.Abs(s.z))));
            var b = new Bounds(center, size);
            if (radius > 0f) b.Expand(new Vector3(radius / Math.Max(1e-6f, Math.Abs(s.x)), radius / Math.Max(1e-6f, Math.Abs(s.y)), radius / Math.Max(1e-6f, Math.Abs(s.z))) * 2f);
            if (!Physics.RayBox(b, lo, ld, out dist, out Vector3 ln)) { normal = Vector3.zero; return false; }
            normal = t.TransformDirection(ln).normalized;
            return true;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 l = t.InverseTransformPoint(position);
            return t.TransformPoint(new Bounds(center, size).ClosestPoint(l));
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
        internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * radius * 2f);

        internal override bool Cast(Vector3 origin, Vector3 dir, float r, out float dist, out Vector3 normal)
        {
            Vector3 c = WorldCenter;
            if (!Physics.RaySphere(c, WorldRadius + r, origin, dir, out dist)) { normal = Vector3.zero; return false; }
            normal = (origin + dir * dist - c).normalized;
            return true;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = WorldCenter, d = position - c;
            float r = WorldRadius;
            return d.magnitude <= r ? position : c + d.normalized * r;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds()
        {
            Vector3 size = Vector3.one * radius * 2f;
            size[direction] = Math.Max(height, radius * 2f);
            return new Bounds(center, size);
        }

        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            Vector3 axis = Vector3.zero;
            axis[direction] = 1f;
            float other = 0f;
            for (int i = 0; i < 3; i++) if (i != direction) other = Math.Max(other, Math.Abs(s[i]));
            r = radius * other;
            float half = Math.Max(0f, height * 0.5f * Math.Abs(s[direction]) - r);
            Vector3 c = t.TransformPoint(center);
            Vector3 dirW = t.TransformDirection(axis).normalized;
            a = c - dirW * half;
            b = c + dirW * half;
        }

        internal override bool Cast(Vector3 origin, Vector3 dir, float extra, out float dist, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return Physics.RayCapsule(a, b, r + extra, origin, dir, out dist, out normal);
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 p = Physics.ClosestOnSegment(a, b, position), d = position - p;
            return d.magnitude <= r ? position : p + d.normalized * r;
        }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);

        internal override bool Cast(Vector3 origin, Vector3 dir, float radius, out float dist, out Vector3 normal)
        {
            dist = 0f;
            normal = Vector3.zero;
            Mesh m = sharedMesh;
            if (m == null) return false;
            // Sphere casts, convex meshes and meshes without vertices fall back to the world
            // axis-aligned box of the mesh bounds, so they hit that box rather than the mesh
            // surface. Unity tests the convex hull or the triangles instead.
            if (radius > 0f || convex || m.m_vertices.Length == 0) return base.Cast(origin, dir, radius, out dist, out normal);
            Transform t = transform;
            Vector3 lo = t.InverseTransformPoint(origin);
            Vector3 ld = t.InverseTransformPoint(origin + dir) - lo;
            var b = m.bounds;
            b.Expand(1e-3f);
            if (!Physics.RayBox(b, lo, ld, out _, out _)) return false;
            float best = float.PositiveInfinity;
            Vector3 bestN = Vector3.zero;
            var v = m.m_vertices;
            foreach (var tris in m.m_subMeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    if (tris[i] >= v.Length || tris[i + 1] >= v.Length || tris[i + 2] >= v.Length) continue;
                    Vector3 p0 = v[tris[i]], p1 = v[tris[i + 1]], p2 = v[tris[i + 2]];
                    // A triangle is hit from either side, since only the size of the determinant
                    // is checked and not its sign. By default, Unity's raycasts ignore the back
                    // faces of mesh colliders.
                    if (Physics.RayTriangle(lo, ld, p0, p1, p2, out float tt) && tt < best)
                    {
                        best = tt;
                        bestN = Vector3.Cross(p1 - p0, p2 - p0);
                    }
                }
            }
            if (float.IsPositiveInfinity(best)) return false;
            dist = best;
            normal = t.TransformDirection(bestN).normalized;
            if (Vector3.Dot(normal, dir) > 0f) normal = -normal;
            return true;
        }
    }

    /// <summary>Plain body data: forces change the velocity; nothing integrates it.</summary>
    public partial class Rigidbody : Component
    {
        public Vector3 m_velocity;
        public Vector3 m_angularVelocity;
        public float m_mass = 1f;
        public bool m_sleeping;

        public Vector3 linearVelocity { get { return m_velocity; } set { m_velocity = value; m_sleeping = false; } }
        public Vector3 angularVelocity { get { return m_angularVelocity; } set { m_angularVelocity = value; m_sleeping = false; } }
        public float mass { get { return m_mass; } set { m_mass = Math.Max(1e-7f, value); } }
        public bool isKinematic { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        Vector3 Delta(Vector3 f, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: return f / m_mass * Time.fixedDeltaTime;
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                case ForceMode.Impulse: return f / m_mass;
                default: return f;
            }
        }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            m_velocity += Delta(force, mode);
            m_sleeping = false;
        }
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (isKinematic) return;
            m_angularVelocity += Delta(torque, mode);
            m_sleeping = false;
        }
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier, ForceMode mode)
        {
            Vector3 c = worldCenterOfMass;
            Vector3 from = explosionPosition - Vector3.up * upwardsModifier;
            Vector3 d = c - from;
            float dist = d.magnitude;
            if (explosionRadius > 0f && (c - explosionPosition).magnitude > explosionRadius) return;
            float falloff = explosionRadius > 0f ? 1f - Mathf.Clamp01((c - explosionPosition).magnitude / explosionRadius) : 1f;
            Vector3 dir = dist > 1e-6f ? d / dist : Vector3.up;
            AddForce(dir * explosionForce * falloff, mode);
        }

        /// <summary>
        /// The transform moves at once in this stub, while Unity's MovePosition moves the body
        /// during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) { transform.position = position; }
        public void MoveRotation(Quaternion rot) { transform.rotation = rot; }
        /// <summary>
        /// Nothing in this stub sets m_sleeping to true, so this returns false, whereas Unity puts
        /// bodies at rest to sleep.
        /// </summary>
        public bool IsSleeping() => m_sleeping;

        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            Bounds? b = null;
            foreach (var c in GetComponentsInChildren<Collider>())
            {
                if (!c.m_enabled) continue;
                if (b == null) b = c.bounds;
                else { var x = b.Value; x.Encapsulate(c.bounds); b = x; }
            }
            return b.HasValue ? b.Value.ClosestPoint(position) : position;
        }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        public static bool queriesHitTriggers { get; set; } = true;

        /// <summary>
        /// This does nothing here because queries read transforms directly each time they run. In
        /// Unity it pushes pending transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        // ---- shape math ----

        internal static Bounds TransformBounds(Transform t, Bounds local)
        {
            if (t == null) return local;
            Vector3 c = local.center, e = local.extents;
            Vector3 wc = t.TransformPoint(c);
            Bounds b = new Bounds(wc, Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                b.Encapsulate(t.TransformPoint(corner));
            }
            return b;
        }

        /// <summary>Slab test; dir need not be unit (distance in units of dir). Inside counts as a hit at 0.</summary>
        internal static bool RayBox(Bounds b, Vector3 o, Vector3 d, out float dist, out Vector3 normal)
        {
            dist = 0f;
            normal = Vector3.zero;
            Vector3 mn = b.min, mx = b.max;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < mn[i] || o[i] > mx[i]) return false;
                    continue;
                }
                float t1 = (mn[i] - o[i]) / d[i], t2 = (mx[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { float tt = t1; t1 = t2; t2 = tt; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmax < 0f) return false;
            if (tmin < 0f)
            {
                dist = 0f;
                normal = -d.normalized;
                return true;
            }
            dist = tmin;
            if (axis >= 0) normal[axis] = sign;
            return true;
        }

        internal static bool RaySphere(Vector3 c, float r, Vector3 o, Vector3 d, out float dist)
        {
            dist = 0f;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return true;
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            dist = -b - (float)Math.Sqrt(disc);
            return dist >= 0f;
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            if (l < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        internal static bool RayCapsule(Vector3 a, Vector3 b, float r, Vector3 o, Vector3 d, out float dist, out Vector3 normal)
        {
            dist = float.PositiveInfinity;
            normal = Vector3.zero;
            Vector3 pa = ClosestOnSegment(a, b, o);
            if ((o - pa).sqrMagnitude <= r * r) { dist = 0f; normal = -d; return true; }
            bool hit = false;
            if (RaySphere(a, r, o, d, out float t1) && t1 < dist) { dist = t1; hit = true; }
            if (RaySphere(b, r, o, d, out float t2) && t2 < dist) { dist = t2; hit = true; }
            Vector3 axis = b - a;
            float len = axis.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = axis / len;
                Vector3 m = o - a;
                Vector3 dp = d - u * Vector3.Dot(d, u), mp = m - u * Vector3.Dot(m, u);
                float A = Vector3.Dot(dp, dp), B = 2f * Vector3.Dot(dp, mp), C = Vector3.Dot(mp, mp) - r * r;
                float disc = B * B - 4f * A * C;
                if (A > 1e-12f && disc >= 0f)
                {
                    float t = (-B - (float)Math.Sqrt(disc)) / (2f * A);
                    float along = Vector3.Dot(m + d * t, u);
                    if (t >= 0f && along >= 0f && along <= len && t < dist) { dist = t; hit = true; }
                }
            }
            if (hit)
            {
                Vector3 p = o + d * dist;
                normal = (p - ClosestOnSegment(a, b, p)).normalized;
            }
            return hit;
        }

        internal static bool RayTriangle(Vector3 o, Vector3 d, Vector3 v0, Vector3 v1, Vector3 v2, out float t)
        {
            t = 0f;
            Vector3 e1 = v1 - v0, e2 = v2 - v0;
            Vector3 p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            Vector3 s = o - v0;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }

        static List<RaycastHit> CastAll(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var r = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return r;
            Vector3 d = direction.normalized;
            foreach (var c in Collider.Live())
            {
                if (!c.Queryable(layerMask, q)) continue;
                // A ray that starts inside a box, sphere or capsule collider hits it at distance 0
                // here, whereas Unity's raycasts do not report colliders that contain the ray
                // origin.
                if (!c.Cast(origin, d, radius, out float dist, out Vector3 n) || dist > maxDistance) continue;
                r.Add(new RaycastHit { m_Point = origin + d * dist, m_Normal = n, m_Distance = dist, m_Collider = c });
            }
            return r;
        }

        static bool Closest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default;
            if (hits.Count == 0) return false;
            hit = hits[0];
            foreach (var h in hits) if (h.m_Distance < hit.m_Distance) hit = h;
            return true;
        }

        // ---- raycasts ----

        public static bool Raycast(Vector3 origin, Vector3 direction) => Raycast(origin, direction, out _, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => Raycast(origin, direction, out _, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Raycast(origin, direction, out _, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) => Raycast(origin, direction, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) => Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Closest(CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Ray ray) => Raycast(ray.origin, ray.direction, out _, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Ray ray, float maxDistance) => Raycast(ray.origin, ray.direction, out _, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Ray ray, float maxDistance, int layerMask) => Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray.origin, ray.direction, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance) => RaycastAll(origin, direction, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        // ---- overlaps ----

        static List<Collider> OverlapList(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var r = new List<Collider>();
            foreach (var c in Collider.Live())
            {
                if (!c.Queryable(layerMask, q)) continue;
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) r.Add(c);
            }
            return r;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius) => OverlapSphere(position, radius, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => OverlapList(position, radius, layerMask, queryTriggerInteraction).ToArray();
        public static bool CheckSphere(Vector3 position, float radius, int layerMask) => CheckSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => OverlapList(position, radius, layerMask, queryTriggerInteraction).Count > 0;
    }
}
