// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }

    /// <summary>Parameters by hash; no animation plays.</summary>
    public partial class Animator : Behaviour
    {
        public Dictionary<int, float> m_floats = new Dictionary<int, float>();
        public Dictionary<int, int> m_ints = new Dictionary<int, int>();
        public Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
        public HashSet<int> m_triggers = new HashSet<int>();

        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
                return (int)h;
            }
        }

        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1f;

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) { m_floats[id] = value; }
        public void SetInteger(int id, int value) { m_ints[id] = value; }
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) { m_bools[id] = value; }
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) { m_triggers.Add(id); }

        /// <summary>
        /// Unity's Animator.Update steps the state machine by deltaTime, but this body is empty, so
        /// parameters and triggers set here are only stored and never consumed.
        /// </summary>
        public void Update(float deltaTime) { }
    }

    public partial class Cloth : Component
    {
        public bool enabled { get; set; } = true;
        public Vector3[] vertices => GetComponent<SkinnedMeshRenderer>()?.sharedMesh?.m_vertices ?? new Vector3[0];
    }
}
