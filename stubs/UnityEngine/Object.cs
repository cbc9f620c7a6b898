// Plain stand-in of the Unity engine (written from the mod's callers).
#pragma warning disable SYSLIB0050
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Only None is defined, unlike Unity's HideFlags, which has further flags such as
    /// HideAndDontSave.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed partial class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type t) { m_Type0 = t; } }

    /// <summary>Base of every engine object: instance id, name, Unity-style null for destroyed objects.</summary>
    public partial class Object
    {
        static int s_nextId;
        static readonly List<WeakReference<Object>> s_assets = new List<WeakReference<Object>>();
        static int s_assetPruneAt = 1024;

        [NonSerialized] internal int m_instanceId;
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] internal string m_name = "";
        [NonSerialized] internal HideFlags m_hideFlags;

        public Object()
        {
            m_instanceId = NewId();
            RegisterAsset(this);
        }

        /// <summary>Assets (anything but GameObjects and components) are remembered weakly for Resources.FindObjectsOfTypeAll.</summary>
        internal static void RegisterAsset(Object o)
        {
            if (!(o is GameObject) && !(o is Component))
            {
                lock (s_assets)
                {
                    s_assets.Add(new WeakReference<Object>(o));
                    if (s_assets.Count > s_assetPruneAt)
                    {
                        s_assets.RemoveAll(w => !w.TryGetTarget(out var x) || x.m_destroyed);
                        s_assetPruneAt = Math.Max(1024, s_assets.Count * 2);
                    }
                }
            }
        }

        internal static int NewId() => System.Threading.Interlocked.Increment(ref s_nextId);

        public virtual string name { get { return m_name; } set { m_name = value ?? ""; } }
        public int GetInstanceID() => m_instanceId;

        /// <summary>True when the reference is null or the object was destroyed.</summary>
        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn && yn) return true;
            if (xn || yn) return false;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other)
        {
            if (other == null) return IsNull(this);
            if (other is Object o) return this == o;
            return false;
        }
        public override int GetHashCode() => m_instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // ---- destruction ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Frames.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored, so assets are destroyed too; Unity refuses to destroy
        /// an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }
        /// <summary>
        /// The body is empty, so this call has no effect here; Unity moves the object to the
        /// DontDestroyOnLoad scene so it survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
        }

        // ---- finding ----

        internal static List<Object> AllAssets()
        {
            var r = new List<Object>();
            lock (s_assets)
            {
                foreach (var w in s_assets)
                {
                    if (w.TryGetTarget(out var o) && !o.m_destroyed) r.Add(o);
                }
            }
            return r;
        }

        internal static List<T> FindAll<T>(bool includeInactive, bool includeAssets)
        {
            var r = new List<T>();
            if (typeof(GameObject).IsAssignableFrom(typeof(T)) || typeof(T).IsAssignableFrom(typeof(GameObject)))
            {
                foreach (var go in GameObject.s_all.ToArray())
                {
                    if (!go.m_destroyed && (includeInactive || go.activeInHierarchy) && go is T t) r.Add(t);
                }
            }
            if (!typeof(T).IsValueType && (typeof(T).IsInterface || typeof(T).IsAssignableFrom(typeof(Component)) || typeof(Component).IsAssignableFrom(typeof(T))))
            {
                foreach (var go in GameObject.s_all.ToArray())
                {
                    if (go.m_destroyed || !(includeInactive || go.activeInHierarchy)) continue;
                    foreach (var c in go.m_components)
                    {
                        if (c is T t && !c.m_destroyed) r.Add(t);
                    }
                }
            }
            if (includeAssets || !(typeof(Component).IsAssignableFrom(typeof(T)) || typeof(T) == typeof(GameObject)))
            {
                foreach (var o in AllAssets())
                {
                    if (o is T t) r.Add(t);
                }
            }
            return r;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var r = FindAll<T>(findObjectsInactive == FindObjectsInactive.Include, false);
            if (sortMode == FindObjectsSortMode.InstanceID) r.Sort((a, b) => a.m_instanceId.CompareTo(b.m_instanceId));
            return r.ToArray();
        }
        public static T FindFirstObjectByType<T>() where T : Object { var r = FindAll<T>(false, false); return r.Count > 0 ? r[0] : null; }
        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();

        // ---- instantiate ----

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, position, rotation);
    }

    /// <summary>Copies objects the way Instantiate does: hierarchies with their components, references inside remapped.</summary>
    internal static partial class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> s_plain = new Dictionary<Type, bool>();

        public static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var map0 = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                Object copy = (Object)CreateInstance(original.GetType());
                map0[original] = copy;
                CopyFields(original, copy, original.GetType(), map0);
                copy.m_name = original.m_name + "(Clone)";
                if (copy is ScriptableObject so)
                {
                    Callbacks.Call(so, "Awake");
                    Callbacks.Call(so, "OnEnable");
                }
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            var created = new List<GameObject>();
            GameObject root = CloneTree(srcGo, map, pairs, created);
            root.m_name = srcGo.m_name + "(Clone)";
            foreach (var p in pairs)
            {
                CopyFields(p.Key, p.Value, p.Key.GetType(), map);
                if (p.Key is Behaviour sb) ((Behaviour)p.Value).m_enabled = sb.m_enabled;
            }

            Transform st = srcGo.transform, rt = root.transform;
            if (parent != null)
            {
                rt.SetParentRaw(parent);
                if (position.HasValue) { rt.position = position.Value; rt.rotation = rotation.Value; }
                else if (worldStays) { rt.position = st.position; rt.rotation = st.rotation; }
            }
            else
            {
                rt.localPosition = position ?? st.position;
                rt.localRotation = rotation ?? st.rotation;
            }

            foreach (var go in created)
            {
                GameObject.Register(go);
            }
            if (root.activeInHierarchy) root.ActivateTree();
            return original is GameObject ? root : (Object)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs, List<GameObject> created)
        {
            var go = new GameObject(src.m_name, src.transform is RectTransform, false);
            created.Add(go);
            go.m_activeSelf = src.m_activeSelf;
            go.m_layer = src.m_layer;
            go.m_tag = src.m_tag;
            go.m_hideFlags = src.m_hideFlags;
            map[src] = go;
            Transform st = src.transform, dt = go.transform;
            map[st] = dt;
            dt.m_localPosition = st.m_localPosition;
            dt.m_localRotation = st.m_localRotation;
            dt.m_localScale = st.m_localScale;
            pairs.Add(new KeyValuePair<Component, Component>(st, dt));
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var copy = (Component)CreateInstance(c.GetType());
                copy.m_gameObject = go;
                go.m_components.Add(copy);
                copy.OnAttach();
                if (copy is MonoBehaviour mb) Frames.RegisterBehaviour(mb);
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (var child in st.m_children)
            {
                if (child.gameObject.m_destroyed) continue;
                var cc = CloneTree(child.gameObject, map, pairs, created);
                cc.transform.m_parent = dt;
                dt.m_children.Add(cc.transform);
            }
            return go;
        }

        internal static object CreateInstance(Type t)
        {
            try
            {
                return Activator.CreateInstance(t, true);
            }
            catch (MissingMethodException)
            {
                var o = RuntimeHelpers.GetUninitializedObject(t);
                if (o is Object uo)
                {
                    uo.m_name = "";
                    uo.m_instanceId = Object.NewId();
                    Object.RegisterAsset(uo);
                }
                return o;
            }
        }

        static FieldInfo[] Fields(Type t)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(t, out var f)) return f;
                var list = new List<FieldInfo>();
                for (Type x = t; x != null && x != typeof(object); x = x.BaseType)
                {
                    foreach (var fi in x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // like the engine: [NonSerialized] fields and delegates (events) keep the new object's own values
                        if (fi.IsNotSerialized || fi.IsLiteral || typeof(Delegate).IsAssignableFrom(fi.FieldType)) continue;
                        // Private fields are copied whether or not they carry [SerializeField],
                        // and so are fields whose types Unity cannot serialize. Unity's
                        // Instantiate copies only public or [SerializeField] fields of
                        // serializable types and leaves the rest at the new object's own values.
                        list.Add(fi);
                    }
                }
                f = list.ToArray();
                s_fields[t] = f;
                return f;
            }
        }

        /// <summary>A type whose values can be copied as they are (no references to fix).</summary>
        static bool IsPlain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (!t.IsValueType) return false;
            lock (s_plain)
            {
                if (s_plain.TryGetValue(t, out bool p)) return p;
                s_plain[t] = true;
            }
            bool plain = true;
            foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!IsPlain(fi.FieldType)) { plain = false; break; }
            }
            lock (s_plain) s_plain[t] = plain;
            return plain;
        }

        internal static void CopyFields(object src, object dst, Type t, Dictionary<object, object> map)
        {
            foreach (var fi in Fields(t))
            {
                object v = fi.GetValue(src);
                if (v != null && !IsPlain(fi.FieldType)) v = CloneValue(v, map);
                fi.SetValue(dst, v);
            }
        }

        static object CloneValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out var m) ? m : uo;
            Type t = v.GetType();
            if (IsPlain(t) || v is Type || v is MemberInfo) return v;
            if (t.IsValueType)
            {
                foreach (var fi in Fields(t))
                {
                    object fv = fi.GetValue(v);
                    if (fv != null && !IsPlain(fi.FieldType)) fi.SetValue(v, CloneValue(fv, map));
                }
                return v;
            }
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array arr)
            {
                var et = t.GetElementType();
                if (arr.Rank != 1)
                {
                    var c0 = (Array)arr.Clone();
                    map[v] = c0;
                    return c0;
                }
                var copy = Array.CreateInstance(et, arr.Length);
                map[v] = copy;
                if (IsPlain(et)) Array.Copy(arr, copy, arr.Length);
                else for (int i = 0; i < arr.Length; i++) copy.SetValue(CloneValue(arr.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var copy = (IList)Activator.CreateInstance(t, src.Count);
                map[v] = copy;
                bool plain = IsPlain(t.GetGenericArguments()[0]);
                foreach (var item in src) copy.Add(plain ? item : CloneValue(item, map));
                return copy;
            }
            if (t.Assembly == typeof(object).Assembly || t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal))
            {
                if (t.IsGenericType && v is IEnumerable && (t.Namespace == "System.Collections.Generic"))
                {
                    try
                    {
                        // A System.Collections.Generic collection such as a Dictionary or HashSet
                        // is copied through its constructor that takes the original. Unity does
                        // not serialize these types, so in Unity the copy keeps its own
                        // initializer value.
                        var copy = Activator.CreateInstance(t, v);
                        map[v] = copy;
                        return copy;
                    }
                    catch (Exception)
                    {
                    }
                }
                return v;
            }
            // Here a null field of such a class stays null in the copy, and an instance referenced
            // twice is copied once and shared. Unity serializes these classes by value, so null
            // fields come back as new instances and shared references become separate copies.
            if ((t.Attributes & TypeAttributes.Serializable) != 0)
            {
                object copy = CreateInstance(t);
                map[v] = copy;
                CopyFields(v, copy, t, map);
                return copy;
            }
            // A reference to a class without [Serializable] is shared between the original and the
            // copy. Unity skips such fields, so in Unity the copy keeps its own initializer value.
            return v;
        }
    }

    /// <summary>Finds and calls the engine's message methods (Awake, Start, Update...) whatever their visibility.</summary>
    internal static partial class Callbacks
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();

        public static MethodInfo Find(Type t, string name)
        {
            lock (s_cache)
            {
                if (s_cache.TryGetValue((t, name), out var mi)) return mi;
                for (Type x = t; x != null && x != typeof(object); x = x.BaseType)
                {
                    foreach (var m in x.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name == name && m.GetParameters().Length == 0 && !m.IsAbstract && !m.ContainsGenericParameters)
                        {
                            mi = m;
                            break;
                        }
                    }
                    if (mi != null) break;
                }
                s_cache[(t, name)] = mi;
                return mi;
            }
        }

        public static bool Has(object target, string name) => Find(target.GetType(), name) != null;

        /// <summary>Calls the method if present; exceptions are logged like the engine does.</summary>
        public static object Call(object target, string name)
        {
            var mi = Find(target.GetType(), name);
            if (mi == null) return null;
            try
            {
                return mi.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }
    }
}
