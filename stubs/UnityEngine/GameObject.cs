// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed partial class GameObject : Object
    {
        /// <summary>Every live GameObject, in creation order.</summary>
        internal static readonly List<GameObject> s_all = new List<GameObject>();

        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal Transform m_transform;
        [NonSerialized] internal bool m_activeSelf = true;
        [NonSerialized] internal int m_layer;
        [NonSerialized] internal string m_tag = "Untagged";
        [NonSerialized] internal bool m_registered;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false, true) { }
        public GameObject(string name, params Type[] components) : this(name, Array.Exists(components ?? new Type[0], t => typeof(RectTransform).IsAssignableFrom(t)), true)
        {
            if (components == null) return;
            foreach (var t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
            }
        }

        internal GameObject(string name, bool rect, bool register)
        {
            m_name = name ?? "";
            m_transform = rect ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            if (register) Register(this);
        }

        internal static void Register(GameObject go)
        {
            if (go.m_registered) return;
            go.m_registered = true;
            s_all.Add(go);
        }

        public Transform transform => m_transform;
        /// <summary>
        /// Any int is stored in this stub, unlike Unity, which rejects a layer outside 0 to 31 with
        /// an error.
        /// </summary>
        public int layer { get { return m_layer; } set { m_layer = value; } }
        /// <summary>
        /// Any string is accepted here and null becomes "Untagged", unlike Unity, which reports an
        /// error when the tag is not defined in the project's tag list.
        /// </summary>
        public string tag { get { return m_tag; } set { m_tag = value ?? "Untagged"; } }
        /// <summary>
        /// A plain string comparison in this stub, so an undefined tag just gives false, whereas
        /// Unity reports an error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string t) => m_tag == t;
        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed) return false;
                for (Transform t = m_transform; t != null; t = t.m_parent)
                {
                    if (!t.m_gameObject.m_activeSelf) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            // A destroyed object is silently ignored here, unlike Unity, which throws
            // MissingReferenceException when SetActive or activeInHierarchy is used on a destroyed
            // GameObject.
            if (m_destroyed || value == m_activeSelf) return;
            if (!value)
            {
                bool was = activeInHierarchy;
                if (was) DeactivateTree();
                m_activeSelf = false;
            }
            else
            {
                m_activeSelf = true;
                if (activeInHierarchy) ActivateTree();
            }
        }

        /// <summary>Awake (first time) and OnEnable for the behaviours of an active subtree, pre-order.</summary>
        internal void ActivateTree()
        {
            if (!m_activeSelf || m_destroyed) return;
            foreach (var c in m_components.ToArray())
            {
                if (c.m_destroyed || !(c is MonoBehaviour mb)) continue;
                if (!m_activeSelf) return;
                mb.Activate();
            }
            foreach (var child in m_transform.m_children.ToArray())
            {
                child.m_gameObject.ActivateTree();
            }
        }

        /// <summary>OnDisable for enabled behaviours of a subtree that is going inactive; their coroutines stop.</summary>
        internal void DeactivateTree()
        {
            if (!m_activeSelf || m_destroyed) return;
            foreach (var c in m_components.ToArray())
            {
                if (c is MonoBehaviour mb && !c.m_destroyed) mb.Deactivate();
            }
            foreach (var child in m_transform.m_children.ToArray())
            {
                child.m_gameObject.DeactivateTree();
            }
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_transform is RectTransform)) ReplaceTransform(new RectTransform());
                return m_transform;
            }
            if (componentType.IsAbstract) throw new ArgumentException("Cannot add an abstract component " + componentType);
            // Only RequireComponent is honoured here; DisallowMultipleComponent is not checked, so
            // a second copy is added where Unity would refuse it and log an error.
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null && !req.m_Type0.IsAbstract) AddComponent(req.m_Type0);
            }
            var c = (Component)Cloner.CreateInstance(componentType);
            c.m_gameObject = this;
            m_components.Add(c);
            c.OnAttach();
            if (c is MonoBehaviour mb)
            {
                Frames.RegisterBehaviour(mb);
                if (activeInHierarchy) mb.Activate();
            }
            return c;
        }

        void ReplaceTransform(Transform nt)
        {
            Transform old = m_transform;
            nt.m_gameObject = this;
            nt.m_localPosition = old.m_localPosition;
            nt.m_localRotation = old.m_localRotation;
            nt.m_localScale = old.m_localScale;
            nt.m_parent = old.m_parent;
            nt.m_children.AddRange(old.m_children);
            foreach (var ch in nt.m_children) ch.m_parent = nt;
            if (old.m_parent != null)
            {
                int i = old.m_parent.m_children.IndexOf(old);
                old.m_parent.m_children[i] = nt;
            }
            m_components[0] = nt;
            m_transform = nt;
            old.m_destroyed = true;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_components)
            {
                if (c is T t && !c.m_destroyed) return t;
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_components)
            {
                if (type.IsInstanceOfType(c) && !c.m_destroyed) return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var r = new List<T>();
            GetComponents(r);
            return r.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in m_components)
            {
                if (c is T t && !c.m_destroyed) results.Add(t);
            }
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            // Only the queried tree counts: prefab templates sit under an inactive root, like assets outside the scene.
            return FindInChildren<T>(this, includeInactive);
        }

        static T FindInChildren<T>(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.m_activeSelf) return default;
            T t = go.GetComponent<T>();
            if (t != null) return t;
            foreach (var ch in go.m_transform.m_children)
            {
                t = FindInChildren<T>(ch.m_gameObject, includeInactive);
                if (t != null) return t;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var r = new List<T>();
            GetComponentsInChildren(includeInactive, r);
            return r.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(this, includeInactive, results);
        }

        static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !go.m_activeSelf) return;
            foreach (var c in go.m_components)
            {
                if (c is T t && !c.m_destroyed) results.Add(t);
            }
            foreach (var ch in go.m_transform.m_children)
            {
                CollectInChildren(ch.m_gameObject, includeInactive, results);
            }
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                var go = t.m_gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                T c = go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // ---- destruction ----

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            bool wasActive = activeInHierarchy;
            if (wasActive) DeactivateTree();
            if (m_transform.m_parent != null)
            {
                m_transform.m_parent.m_children.Remove(m_transform);
                m_transform.m_parent = null;
            }
            DestroyTree();
        }

        void DestroyTree()
        {
            foreach (var ch in m_transform.m_children.ToArray())
            {
                ch.m_gameObject.DestroyTree();
            }
            foreach (var c in m_components.ToArray())
            {
                if (c.m_destroyed) continue;
                if (c is MonoBehaviour mb) mb.DestroyBehaviour(false);
                c.m_destroyed = true;
            }
            m_destroyed = true;
            s_all.Remove(this);
        }

        // ---- finding ----

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains("/"))
            {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string first = slash < 0 ? path : path.Substring(0, slash);
                foreach (var go in s_all.ToArray())
                {
                    if (go.m_transform.m_parent != null || go.m_name != first || !go.activeInHierarchy) continue;
                    if (slash < 0) return go;
                    var t = go.m_transform.Find(path.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            foreach (var go in s_all.ToArray())
            {
                if (go.m_name == name && go.activeInHierarchy) return go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.Get(type);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Primitives.DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
                    break;
            }
            return go;
        }
    }

    public partial class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }

    public partial class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }

    public partial class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;

        /// <summary>Called once the component belongs to its GameObject (added or copied).</summary>
        internal virtual void OnAttach() { }
        public override string name { get { return m_gameObject != null ? m_gameObject.name : m_name; } set { if (m_gameObject != null) m_gameObject.name = value; else m_name = value; } }
        public string tag { get { return m_gameObject.tag; } set { m_gameObject.tag = value; } }
        public bool CompareTag(string t) => m_gameObject.CompareTag(t);

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            // No dependency check is made here, unlike Unity, which refuses to remove a component
            // that another component on the same object requires through RequireComponent.
            if (this is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            if (this is MonoBehaviour mb) mb.DestroyBehaviour(true);
            m_gameObject?.m_components.Remove(this);
            m_destroyed = true;
        }
    }

    public partial class Behaviour : Component
    {
        [NonSerialized] internal bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value || m_destroyed) return;
                m_enabled = value;
                if (this is MonoBehaviour mb) mb.EnabledChanged();
            }
        }

        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken;
        [NonSerialized] internal bool m_started;
        [NonSerialized] internal bool m_onEnabled;

        /// <summary>Called when the behaviour's object becomes active in the hierarchy (or it is added to an active object).</summary>
        internal void Activate()
        {
            if (m_destroyed) return;
            if (!m_awoken)
            {
                m_awoken = true;
                Callbacks.Call(this, "Awake");
            }
            if (m_destroyed || !m_gameObject.activeInHierarchy) return;
            if (m_enabled && !m_onEnabled)
            {
                m_onEnabled = true;
                Callbacks.Call(this, "OnEnable");
                if (!m_started) Frames.QueueStart(this);
            }
        }

        internal void Deactivate()
        {
            Frames.StopCoroutinesOf(this);
            if (m_onEnabled)
            {
                m_onEnabled = false;
                Callbacks.Call(this, "OnDisable");
            }
        }

        internal void EnabledChanged()
        {
            if (!m_gameObject.activeInHierarchy || !m_awoken) return;
            if (m_enabled && !m_onEnabled)
            {
                m_onEnabled = true;
                Callbacks.Call(this, "OnEnable");
                if (!m_started) Frames.QueueStart(this);
            }
            else if (!m_enabled && m_onEnabled)
            {
                m_onEnabled = false;
                Callbacks.Call(this, "OnDisable");
            }
        }

        internal void DestroyBehaviour(bool alone)
        {
            Frames.StopCoroutinesOf(this);
            Frames.CancelInvokesOf(this, null);
            if (m_onEnabled)
            {
                m_onEnabled = false;
                Callbacks.Call(this, "OnDisable");
            }
            if (m_awoken)
            {
                Callbacks.Call(this, "OnDestroy");
            }
            m_destroyed = true;
            Frames.UnregisterBehaviour(this);
        }

        // ---- coroutines and invokes (run by Frames) ----

        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) => Frames.StartCoroutine(this, routine);

        public void Invoke(string methodName, float time) => Frames.AddInvoke(this, methodName, time, -1f);
        public void CancelInvoke() => Frames.CancelInvokesOf(this, null);
        public void CancelInvoke(string methodName) => Frames.CancelInvokesOf(this, methodName);
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Cloner.CreateInstance(type);
            Callbacks.Call(so, "Awake");
            Callbacks.Call(so, "OnEnable");
            return so;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            Callbacks.Call(this, "OnDisable");
            Callbacks.Call(this, "OnDestroy");
            m_destroyed = true;
        }
    }
}
