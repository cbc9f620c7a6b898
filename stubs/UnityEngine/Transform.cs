// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Position, rotation and scale in a parent/child tree, with real math.</summary>
    public partial class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Vector3 m_localPosition;
        [NonSerialized] internal Quaternion m_localRotation = Quaternion.identity;
        [NonSerialized] internal Vector3 m_localScale = Vector3.one;
        [NonSerialized] internal Transform m_parent;
        [NonSerialized] internal readonly List<Transform> m_children = new List<Transform>();

        public bool hasChanged { get; set; }

        internal virtual Vector3 GetLocalPosition() => m_localPosition;
        internal virtual void SetLocalPosition(Vector3 v) { m_localPosition = v; }

        public Vector3 localPosition { get { return GetLocalPosition(); } set { SetLocalPosition(value); hasChanged = true; } }
        public Quaternion localRotation { get { return m_localRotation; } set { m_localRotation = Quaternion.Normalize(value); hasChanged = true; } }
        public Vector3 localScale { get { return m_localScale; } set { m_localScale = value; hasChanged = true; } }

        public Vector3 position
        {
            get { return m_parent == null ? GetLocalPosition() : m_parent.TransformPoint(GetLocalPosition()); }
            set { localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }

        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }
        public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = m_localRotation * Vector3.Scale(p, m_localScale) + GetLocalPosition();
            return m_parent == null ? v : m_parent.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = m_parent == null ? p : m_parent.InverseTransformPoint(p);
            return DivScale(Quaternion.Inverse(m_localRotation) * (local - GetLocalPosition()), m_localScale);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 local = m_parent == null ? v : m_parent.InverseTransformVector(v);
            return DivScale(Quaternion.Inverse(m_localRotation) * local, m_localScale);
        }

        static Vector3 DivScale(Vector3 v, Vector3 s) => new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        // ---- hierarchy ----

        public Transform parent { get { return m_parent; } set { SetParent(value, true); } }
        public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public int GetSiblingIndex() => m_parent == null ? GameObject.s_all.FindAll(g => g.m_transform.m_parent == null).IndexOf(m_gameObject) : m_parent.m_children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // A root transform is left where it is in this stub, unlike Unity, which reorders root
            // objects within their scene.
            if (m_parent == null) return;
            var list = m_parent.m_children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (t == parent) return true;
            return false;
        }

        public Transform Find(string n)
        {
            // A null path gives null in this stub, unlike Unity, which throws an
            // ArgumentNullException.
            if (n == null) return null;
            string[] parts = n.Split('/');
            Transform cur = this;
            foreach (var part in parts)
            {
                if (part.Length == 0) continue;
                if (part == "..") { cur = cur.m_parent; if (cur == null) return null; continue; }
                Transform next = null;
                foreach (var ch in cur.m_children)
                {
                    if (ch.m_gameObject.m_name == part) { next = ch; break; }
                }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_parent) || m_destroyed) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot make a transform a child of itself or its children."); return; }
            bool wasActive = m_gameObject.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            if (wasActive && p != null && !p.m_gameObject.activeInHierarchy) m_gameObject.DeactivateTree();
            SetParentRaw(p);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(ps.x != 0f ? ws.x / ps.x : ws.x, ps.y != 0f ? ws.y / ps.y : ws.y, ps.z != 0f ? ws.z / ps.z : ws.z);
            }
            if (!wasActive && m_gameObject.activeInHierarchy) m_gameObject.ActivateTree();
            hasChanged = true;
        }

        internal void SetParentRaw(Transform p)
        {
            m_parent?.m_children.Remove(this);
            m_parent = Object.IsNull(p) ? null : p;
            m_parent?.m_children.Add(this);
        }

        /// <summary>
        /// Enumerates a copy of the child list taken at the call, unlike Unity, whose enumerator
        /// reads the live children by index, so reparenting during a foreach here doesn't skip or
        /// repeat children.
        /// </summary>
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
    }
}
