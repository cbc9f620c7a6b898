// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum IndexFormat { UInt32 = 1 }
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4 }
    public enum CullMode { Off = 0, Back = 2 }
    public enum TextureDimension { None = 0, Tex2D = 2, Cube = 4, Tex2DArray = 5 }
}

namespace UnityEngine
{
    public enum LightType { Directional = 1, Point = 2 }
    public enum LightShadows { None = 0 }
    public enum LineAlignment { View = 0 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    /// <summary>A named shader with the list of properties it declares.</summary>
    public sealed partial class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly List<string> s_idNames = new List<string>();
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        public readonly List<KeyValuePair<string, ShaderPropertyType>> m_properties = new List<KeyValuePair<string, ShaderPropertyType>>();

        /// <summary>
        /// Fixed at 2000 unless code sets it. In Unity this property is read-only and comes from
        /// the shader's Queue tag.
        /// </summary>
        public int renderQueue { get; set; } = 2000;

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id))
                {
                    id = s_idNames.Count + 1;
                    s_ids[name] = id;
                    s_idNames.Add(name);
                }
                return id;
            }
        }

        internal static string IDToName(int id)
        {
            lock (s_ids) return id >= 1 && id <= s_idNames.Count ? s_idNames[id - 1] : "";
        }

        /// <summary>Stand-in: declares (or extends) a shader that Shader.Find then returns.</summary>
        public static Shader Define(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            lock (s_shaders)
            {
                if (!s_shaders.TryGetValue(name, out var sh) || sh.m_destroyed)
                {
                    sh = new Shader { name = name };
                    s_shaders[name] = sh;
                }
                foreach (var p in properties)
                {
                    if (!sh.m_properties.Exists(x => x.Key == p.name)) sh.m_properties.Add(new KeyValuePair<string, ShaderPropertyType>(p.name, p.type));
                }
                return sh;
            }
        }

        static bool Builtin(string name)
        {
            switch (name)
            {
                case "Standard":
                    Define(name, ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_Cutoff", ShaderPropertyType.Range),
                        ("_Glossiness", ShaderPropertyType.Range), ("_Metallic", ShaderPropertyType.Range), ("_BumpScale", ShaderPropertyType.Float),
                        ("_BumpMap", ShaderPropertyType.Texture), ("_EmissionColor", ShaderPropertyType.Color), ("_EmissionMap", ShaderPropertyType.Texture),
                        ("_Mode", ShaderPropertyType.Float), ("_SrcBlend", ShaderPropertyType.Float), ("_DstBlend", ShaderPropertyType.Float), ("_ZWrite", ShaderPropertyType.Float));
                    return true;
                case "Sprites/Default":
                case "UI/Default":
                case "Unlit/Texture":
                case "Unlit/Transparent":
                case "Unlit/Color":
                case "Legacy Shaders/Particles/Additive":
                case "Legacy Shaders/Particles/Alpha Blended":
                case "Particles/Additive":
                case "Particles/Standard Unlit":
                case "GUI/Text Shader":
                case "Hidden/Internal-Colored":
                    Define(name, ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color), ("_TintColor", ShaderPropertyType.Color));
                    return true;
            }
            return false;
        }

        /// <summary>Built-in shaders and those declared with Define; null otherwise, as in the engine.</summary>
        public static Shader Find(string name)
        {
            // Only shaders made with Define and the names listed in Builtin are found. Unity finds
            // any shader that is included in the build.
            if (name == null) return null;
            lock (s_shaders)
            {
                if (s_shaders.TryGetValue(name, out var sh) && !sh.m_destroyed) return sh;
            }
            return Builtin(name) ? s_shaders[name] : null;
        }

        public int GetPropertyCount() => m_properties.Count;
        public string GetPropertyName(int propertyIndex) => m_properties[propertyIndex].Key;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_properties[propertyIndex].Value;
        internal bool Declares(string n) => m_properties.Exists(p => p.Key == n);
    }

    /// <summary>Property values by name (colors, floats, vectors, textures, offsets/scales) and keywords.</summary>
    public partial class Material : Object
    {
        public Shader m_shader;
        public Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        public Dictionary<string, float> m_floats = new Dictionary<string, float>();
        public Dictionary<string, Vector4> m_vectors = new Dictionary<string, Vector4>();
        public Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        public Dictionary<string, Vector2> m_offsets = new Dictionary<string, Vector2>();
        public Dictionary<string, Vector2> m_scales = new Dictionary<string, Vector2>();
        public List<string> m_keywords = new List<string>();
        public Dictionary<string, string> m_tags = new Dictionary<string, string>();
        public int m_renderQueue = -1;

        public Material(Shader shader)
        {
            m_shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            if (IsNull(source)) return;
            CopyPropertiesFromMaterial(source);
            m_shader = source.m_shader;
            name = source.name;
        }

        public Shader shader { get { return m_shader; } set { m_shader = value; } }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } set { SetTextureOffset("_MainTex", value); } }
        public int renderQueue { get { return m_renderQueue >= 0 ? m_renderQueue : m_shader != null ? m_shader.renderQueue : 2000; } set { m_renderQueue = value; } }
        public string[] shaderKeywords { get { return m_keywords.ToArray(); } set { m_keywords = new List<string>(value ?? new string[0]); } }
        public bool doubleSidedGI { get; set; }

        static string N(int id) => Shader.IDToName(id);

        /// <summary>
        /// In this stub a value set on the material counts even when the shader does not declare
        /// that property. Unity's HasProperty asks only the shader.
        /// </summary>
        public bool HasProperty(string n) => (m_shader != null && m_shader.Declares(n)) || m_colors.ContainsKey(n) || m_floats.ContainsKey(n) || m_vectors.ContainsKey(n) || m_textures.ContainsKey(n);
        public bool HasProperty(int id) => HasProperty(N(id));

        public void SetColor(string n, Color value) { m_colors[n] = value; }
        public void SetColor(int id, Color value) => SetColor(N(id), value);
        public Color GetColor(string n) => m_colors.TryGetValue(n, out var c) ? c : m_vectors.TryGetValue(n, out var v) ? (Color)v : (n == "_Color" ? Color.white : default);
        public Color GetColor(int id) => GetColor(N(id));
        public void SetFloat(string n, float value) { m_floats[n] = value; }
        /// <summary>
        /// An unset property gives 0 here, and GetColor gives white only for _Color. In Unity a
        /// material starts out with the default values its shader declares, so unset properties
        /// read back as those defaults.
        /// </summary>
        public float GetFloat(string n) => m_floats.TryGetValue(n, out var f) ? f : 0f;
        public void SetVector(string n, Vector4 value) { m_vectors[n] = value; }
        public Vector4 GetVector(string n) => m_vectors.TryGetValue(n, out var v) ? v : m_colors.TryGetValue(n, out var c) ? (Vector4)c : default;
        public void SetTexture(string n, Texture value) { m_textures[n] = value; }
        public void SetTexture(int id, Texture value) => SetTexture(N(id), value);
        public Texture GetTexture(string n) => m_textures.TryGetValue(n, out var t) && !IsNull(t) ? t : null;
        public Texture GetTexture(int id) => GetTexture(N(id));
        public void SetTextureOffset(string n, Vector2 value) { m_offsets[n] = value; }
        public Vector2 GetTextureOffset(string n) => m_offsets.TryGetValue(n, out var v) ? v : Vector2.zero;
        public void SetTextureScale(string n, Vector2 value) { m_scales[n] = value; }

        public string[] GetTexturePropertyNames()
        {
            var r = new List<string>();
            if (m_shader != null) foreach (var p in m_shader.m_properties) if (p.Value == ShaderPropertyType.Texture) r.Add(p.Key);
            foreach (var k in m_textures.Keys) if (!r.Contains(k)) r.Add(k);
            return r.ToArray();
        }

        public void EnableKeyword(string keyword) { if (!m_keywords.Contains(keyword)) m_keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (IsNull(mat)) return;
            m_colors = new Dictionary<string, Color>(mat.m_colors);
            m_floats = new Dictionary<string, float>(mat.m_floats);
            m_vectors = new Dictionary<string, Vector4>(mat.m_vectors);
            m_textures = new Dictionary<string, Texture>(mat.m_textures);
            m_offsets = new Dictionary<string, Vector2>(mat.m_offsets);
            m_scales = new Dictionary<string, Vector2>(mat.m_scales);
            m_keywords = new List<string>(mat.m_keywords);
            m_tags = new Dictionary<string, string>(mat.m_tags);
            m_renderQueue = mat.m_renderQueue;
        }
    }

    public sealed partial class MaterialPropertyBlock
    {
        public Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        public Dictionary<string, float> m_floats = new Dictionary<string, float>();
        public Dictionary<string, Vector4> m_vectors = new Dictionary<string, Vector4>();
        public Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();

        public void Clear() { m_colors.Clear(); m_floats.Clear(); m_vectors.Clear(); m_textures.Clear(); }
        public void SetColor(string n, Color value) { m_colors[n] = value; }
        public void SetColor(int id, Color value) => SetColor(Shader.IDToName(id), value);
        public void SetFloat(string n, float value) { m_floats[n] = value; }

        internal void CopyFrom(MaterialPropertyBlock o)
        {
            m_colors = new Dictionary<string, Color>(o.m_colors);
            m_floats = new Dictionary<string, float>(o.m_floats);
            m_vectors = new Dictionary<string, Vector4>(o.m_vectors);
            m_textures = new Dictionary<string, Texture>(o.m_textures);
        }
    }

    public partial class Renderer : Component
    {
        public Material[] m_materials = new Material[0];
        public bool m_enabled = true;
        [NonSerialized] public MaterialPropertyBlock m_block;
        [NonSerialized] public bool m_instanced;

        public bool enabled { get { return m_enabled; } set { m_enabled = value; } }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get { return m_materials.Length > 0 ? m_materials[0] : null; }
            set
            {
                if (m_materials.Length == 0) m_materials = new Material[1];
                else m_materials = (Material[])m_materials.Clone();
                m_materials[0] = value;
            }
        }
        public Material[] sharedMaterials { get { return (Material[])m_materials.Clone(); } set { m_materials = value == null ? new Material[0] : (Material[])value.Clone(); } }

        /// <summary>Like the engine: the first access gives this renderer its own copies of the materials.</summary>
        public Material material
        {
            get { Instance(); return sharedMaterial; }
            set { sharedMaterial = value; m_instanced = true; }
        }
        public Material[] materials
        {
            get { Instance(); return sharedMaterials; }
            set { sharedMaterials = value; m_instanced = true; }
        }
        void Instance()
        {
            if (m_instanced) return;
            m_instanced = true;
            var copy = new Material[m_materials.Length];
            for (int i = 0; i < copy.Length; i++)
            {
                copy[i] = IsNull(m_materials[i]) ? m_materials[i] : new Material(m_materials[i]) { name = m_materials[i].name + " (Instance)" };
            }
            m_materials = copy;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (m_block != null) properties.CopyFrom(m_block);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_block = null; return; }
            m_block = new MaterialPropertyBlock();
            m_block.CopyFrom(properties);
        }

        internal virtual Bounds LocalMeshBounds()
        {
            var mf = GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null) return mf.sharedMesh.bounds;
            return new Bounds(Vector3.zero, Vector3.zero);
        }

        public Bounds localBounds { get { return m_localBounds ?? LocalMeshBounds(); } set { m_localBounds = value; } }
        Bounds? m_localBounds;

        /// <summary>World axis-aligned box of the local bounds.</summary>
        public Bounds bounds
        {
            get { return m_worldBounds ?? Physics.TransformBounds(transform, localBounds); }
            set { m_worldBounds = value; }
        }
        Bounds? m_worldBounds;
    }

    public partial class MeshRenderer : Renderer
    {
    }

    public partial class MeshFilter : Component
    {
        public Mesh m_mesh;
        [NonSerialized] public bool m_instanced;

        public Mesh sharedMesh { get { return m_mesh; } set { m_mesh = value; m_instanced = false; } }
        public Mesh mesh
        {
            get
            {
                if (!m_instanced && !IsNull(m_mesh))
                {
                    m_mesh = Instantiate(m_mesh);
                    m_mesh.name = m_mesh.name.Replace("(Clone)", " Instance");
                    m_instanced = true;
                }
                return m_mesh;
            }
            set { m_mesh = value; m_instanced = true; }
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public SkinQuality quality { get; set; }

        internal override Bounds LocalMeshBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>No skinning in the stand-in: the bind pose is copied.</summary>
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) return;
            mesh.Clear();
            if (sharedMesh == null) return;
            mesh.CopyFrom(sharedMesh);
        }
    }

    public partial class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public Vector2 size { get; set; } = Vector2.one;
        internal override Bounds LocalMeshBounds() => sprite != null ? sprite.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public partial class LineRenderer : Renderer
    {
        public List<Vector3> m_positions = new List<Vector3>();

        public int positionCount
        {
            get { return m_positions.Count; }
            set
            {
                while (m_positions.Count < value) m_positions.Add(Vector3.zero);
                if (m_positions.Count > value) m_positions.RemoveRange(value, m_positions.Count - value);
            }
        }
        public void SetPosition(int index, Vector3 position) { m_positions[index] = position; }
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < positions.Length && i < m_positions.Count; i++) m_positions[i] = positions[i]; }

        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public float widthMultiplier { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
    }

    public partial class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public float widthMultiplier { get; set; } = 1f;
        public LineAlignment alignment { get; set; }
        /// <summary>
        /// Empty here, since the stub keeps no trail points. Unity removes every point the trail
        /// has emitted so far.
        /// </summary>
        public void Clear() { }
    }

    public partial struct LOD
    {
        public Renderer[] renderers;
    }

    public partial class LODGroup : Component
    {
        public LOD[] m_lods = new LOD[0];

        public bool enabled { get; set; } = true;
        public float size { get; set; } = 1f;
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
    }

    public partial struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public partial class Camera : Behaviour
    {
        internal static Camera s_main;

        /// <summary>The first enabled camera tagged MainCamera on an active object.</summary>
        public static Camera main
        {
            get
            {
                if (s_main != null && s_main.isActiveAndEnabled && s_main.CompareTag("MainCamera")) return s_main;
                s_main = null;
                foreach (var c in Object.FindAll<Camera>(false, false))
                {
                    if (c.m_enabled && c.CompareTag("MainCamera")) { s_main = c; break; }
                }
                return s_main;
            }
        }
        /// <summary>
        /// This stub always gives the main camera. In Unity, Camera.current is the camera that is
        /// rendering at that moment and is null outside rendering.
        /// </summary>
        public static Camera current => main;

        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        /// <summary>
        /// These ignore rect and give the full screen or target size. In Unity, pixelWidth and
        /// pixelHeight are the size of the camera's viewport, so a rect smaller than the whole view
        /// shrinks them and the aspect derived from them.
        /// </summary>
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get { return m_aspect ?? (float)pixelWidth / Math.Max(1, pixelHeight); } set { m_aspect = value; } }
        float? m_aspect;
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public Flare flare { get; set; }
    }

    public sealed partial class Flare : Object { }

    public static partial class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static Material skybox { get; set; }
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>(true, true).ToArray();

        /// <summary>Built-in meshes (Cube.fbx, Sphere.fbx, ...), fonts and the default material.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => GetBuiltinResource(typeof(T), path) as T;
        public static Object GetBuiltinResource(Type type, string path)
        {
            if (type == typeof(Mesh))
            {
                switch (path)
                {
                    case "Cube.fbx": return Primitives.Get(PrimitiveType.Cube);
                    case "Sphere.fbx": return Primitives.Get(PrimitiveType.Sphere);
                    case "Cylinder.fbx": return Primitives.Get(PrimitiveType.Cylinder);
                    case "Capsule.fbx": return Primitives.Get(PrimitiveType.Capsule);
                    case "Plane.fbx": return Primitives.Get(PrimitiveType.Plane);
                    case "Quad.fbx": return Primitives.Get(PrimitiveType.Quad);
                }
                return null;
            }
            if (type == typeof(Font)) return Font.Builtin(path);
            // Any path gives the one default material in this stub. Unity looks the path up and
            // returns a different built-in material for each known name.
            if (type == typeof(Material)) return Primitives.DefaultMaterial;
            return null;
        }
    }
}
