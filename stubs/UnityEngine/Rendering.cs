// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum OpaqueSortMode { Default = 0, FrontToBack = 1, NoDistanceSort = 2 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
}

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum LineAlignment { View = 0, Local = 1, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public enum SpriteDrawMode { Simple = 0, Sliced = 1, Tiled = 2 }
    public enum LODFadeMode { None = 0, CrossFade = 1, SpeedTree = 2 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    /// <summary>A named shader with the list of properties it declares.</summary>
    public sealed partial class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly List<string> s_idNames = new List<string>();
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        public readonly List<KeyValuePair<string, ShaderPropertyType>> m_properties = new List<KeyValuePair<string, ShaderPropertyType>>();

        public int maximumLOD { get; set; } = 600;
        public bool isSupported => true;
        public int renderQueue { get; set; } = 2000;
        public static int globalMaximumLOD { get; set; } = 600;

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
        public int GetPropertyNameId(int propertyIndex) => PropertyToID(m_properties[propertyIndex].Key);
        public int FindPropertyIndex(string propertyName) => m_properties.FindIndex(p => p.Key == propertyName);
        internal bool Declares(string n) => m_properties.Exists(p => p.Key == n);

        public static void EnableKeyword(string keyword) { }
        public static void DisableKeyword(string keyword) { }
        public static void SetGlobalFloat(string name, float value) { s_globals[name] = value; }
        public static void SetGlobalFloat(int id, float value) { s_globals[IDToName(id)] = value; }
        public static float GetGlobalFloat(string name) => s_globals.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public static void SetGlobalColor(string name, Color value) { s_globals[name] = value; }
        public static void SetGlobalVector(string name, Vector4 value) { s_globals[name] = value; }
        public static void SetGlobalTexture(string name, Texture value) { s_globals[name] = value; }
        static readonly Dictionary<string, object> s_globals = new Dictionary<string, object>();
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
        public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }
        public int renderQueue { get { return m_renderQueue >= 0 ? m_renderQueue : m_shader != null ? m_shader.renderQueue : 2000; } set { m_renderQueue = value; } }
        public string[] shaderKeywords { get { return m_keywords.ToArray(); } set { m_keywords = new List<string>(value ?? new string[0]); } }
        public bool doubleSidedGI { get; set; }
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public int passCount => 1;

        static string N(int id) => Shader.IDToName(id);

        public bool HasProperty(string n) => (m_shader != null && m_shader.Declares(n)) || m_colors.ContainsKey(n) || m_floats.ContainsKey(n) || m_vectors.ContainsKey(n) || m_textures.ContainsKey(n);
        public bool HasProperty(int id) => HasProperty(N(id));
        public bool HasFloat(string n) => HasProperty(n);
        public bool HasColor(string n) => HasProperty(n);
        public bool HasTexture(string n) => HasProperty(n);

        public void SetColor(string n, Color value) { m_colors[n] = value; }
        public void SetColor(int id, Color value) => SetColor(N(id), value);
        public Color GetColor(string n) => m_colors.TryGetValue(n, out var c) ? c : m_vectors.TryGetValue(n, out var v) ? (Color)v : (n == "_Color" ? Color.white : default);
        public Color GetColor(int id) => GetColor(N(id));
        public void SetFloat(string n, float value) { m_floats[n] = value; }
        public void SetFloat(int id, float value) => SetFloat(N(id), value);
        public float GetFloat(string n) => m_floats.TryGetValue(n, out var f) ? f : 0f;
        public float GetFloat(int id) => GetFloat(N(id));
        public void SetInt(string n, int value) => SetFloat(n, value);
        public void SetInt(int id, int value) => SetFloat(N(id), value);
        public int GetInt(string n) => (int)GetFloat(n);
        public int GetInt(int id) => (int)GetFloat(N(id));
        public void SetInteger(string n, int value) => SetFloat(n, value);
        public int GetInteger(string n) => (int)GetFloat(n);
        public void SetVector(string n, Vector4 value) { m_vectors[n] = value; }
        public void SetVector(int id, Vector4 value) => SetVector(N(id), value);
        public Vector4 GetVector(string n) => m_vectors.TryGetValue(n, out var v) ? v : m_colors.TryGetValue(n, out var c) ? (Vector4)c : default;
        public Vector4 GetVector(int id) => GetVector(N(id));
        public void SetTexture(string n, Texture value) { m_textures[n] = value; }
        public void SetTexture(int id, Texture value) => SetTexture(N(id), value);
        public Texture GetTexture(string n) => m_textures.TryGetValue(n, out var t) && !IsNull(t) ? t : null;
        public Texture GetTexture(int id) => GetTexture(N(id));
        public void SetTextureOffset(string n, Vector2 value) { m_offsets[n] = value; }
        public void SetTextureOffset(int id, Vector2 value) => SetTextureOffset(N(id), value);
        public Vector2 GetTextureOffset(string n) => m_offsets.TryGetValue(n, out var v) ? v : Vector2.zero;
        public Vector2 GetTextureOffset(int id) => GetTextureOffset(N(id));
        public void SetTextureScale(string n, Vector2 value) { m_scales[n] = value; }
        public void SetTextureScale(int id, Vector2 value) => SetTextureScale(N(id), value);
        public Vector2 GetTextureScale(string n) => m_scales.TryGetValue(n, out var v) ? v : Vector2.one;
        public Vector2 GetTextureScale(int id) => GetTextureScale(N(id));
        public void SetMatrix(string n, Matrix4x4 value) { }
        public void SetColorArray(string n, Color[] values) { }
        public void SetFloatArray(string n, float[] values) { }

        public string[] GetTexturePropertyNames()
        {
            var r = new List<string>();
            if (m_shader != null) foreach (var p in m_shader.m_properties) if (p.Value == ShaderPropertyType.Texture) r.Add(p.Key);
            foreach (var k in m_textures.Keys) if (!r.Contains(k)) r.Add(k);
            return r.ToArray();
        }
        public void GetTexturePropertyNames(List<string> outNames) { outNames.Clear(); outNames.AddRange(GetTexturePropertyNames()); }
        public int[] GetTexturePropertyNameIDs() => Array.ConvertAll(GetTexturePropertyNames(), Shader.PropertyToID);

        public void EnableKeyword(string keyword) { if (!m_keywords.Contains(keyword)) m_keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string val) { m_tags[tag] = val; }
        public string GetTag(string tag, bool searchFallbacks) => m_tags.TryGetValue(tag, out var v) ? v : "";
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => m_tags.TryGetValue(tag, out var v) ? v : defaultValue;
        public void SetPass(int pass) { }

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
        public void CopyMatchingPropertiesFromMaterial(Material mat) => CopyPropertiesFromMaterial(mat);
        public void Lerp(Material start, Material end, float t)
        {
            foreach (var k in start.m_colors.Keys) if (end.m_colors.ContainsKey(k)) m_colors[k] = Color.Lerp(start.m_colors[k], end.m_colors[k], t);
            foreach (var k in start.m_floats.Keys) if (end.m_floats.ContainsKey(k)) m_floats[k] = Mathf.Lerp(start.m_floats[k], end.m_floats[k], t);
        }
    }

    public sealed partial class MaterialPropertyBlock
    {
        public Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        public Dictionary<string, float> m_floats = new Dictionary<string, float>();
        public Dictionary<string, Vector4> m_vectors = new Dictionary<string, Vector4>();
        public Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();

        public bool isEmpty => m_colors.Count + m_floats.Count + m_vectors.Count + m_textures.Count == 0;
        public void Clear() { m_colors.Clear(); m_floats.Clear(); m_vectors.Clear(); m_textures.Clear(); }
        public void SetColor(string n, Color value) { m_colors[n] = value; }
        public void SetColor(int id, Color value) => SetColor(Shader.IDToName(id), value);
        public Color GetColor(string n) => m_colors.TryGetValue(n, out var c) ? c : default;
        public Color GetColor(int id) => GetColor(Shader.IDToName(id));
        public void SetFloat(string n, float value) { m_floats[n] = value; }
        public void SetFloat(int id, float value) => SetFloat(Shader.IDToName(id), value);
        public float GetFloat(string n) => m_floats.TryGetValue(n, out var f) ? f : 0f;
        public float GetFloat(int id) => GetFloat(Shader.IDToName(id));
        public void SetInt(string n, int value) => SetFloat(n, value);
        public void SetVector(string n, Vector4 value) { m_vectors[n] = value; }
        public void SetVector(int id, Vector4 value) => SetVector(Shader.IDToName(id), value);
        public Vector4 GetVector(string n) => m_vectors.TryGetValue(n, out var v) ? v : default;
        public void SetTexture(string n, Texture value) { m_textures[n] = value; }
        public void SetTexture(int id, Texture value) => SetTexture(Shader.IDToName(id), value);
        public Texture GetTexture(string n) => m_textures.TryGetValue(n, out var t) ? t : null;
        public bool HasProperty(string n) => m_colors.ContainsKey(n) || m_floats.ContainsKey(n) || m_vectors.ContainsKey(n) || m_textures.ContainsKey(n);
        public bool HasFloat(string n) => m_floats.ContainsKey(n);
        public bool HasColor(string n) => m_colors.ContainsKey(n);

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
        public bool isVisible => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int rendererPriority { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Transform probeAnchor { get; set; }
        public bool isPartOfStaticBatch => false;
        public bool motionVectors { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }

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
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_materials); }
        public void GetMaterials(List<Material> m) { m.Clear(); m.AddRange(materials); }
        public void SetSharedMaterials(List<Material> m) { m_materials = m.ToArray(); }
        public void SetMaterials(List<Material> m) { m_materials = m.ToArray(); m_instanced = true; }

        public bool HasPropertyBlock() => m_block != null && !m_block.isEmpty;
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (m_block != null) properties.CopyFrom(m_block);
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => GetPropertyBlock(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_block = null; return; }
            m_block = new MaterialPropertyBlock();
            m_block.CopyFrom(properties);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);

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
        public void ResetBounds() { m_worldBounds = null; }
        public void ResetLocalBounds() { m_localBounds = null; }
    }

    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }

    public partial class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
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
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        public bool skinnedMotionVectors { get; set; }
        public float GetBlendShapeWeight(int index) => 0f;
        public void SetBlendShapeWeight(int index, float value) { }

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
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
        public SpriteDrawMode drawMode { get; set; }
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
        public int numPositions { get { return positionCount; } set { positionCount = value; } }
        public void SetPosition(int index, Vector3 position) { m_positions[index] = position; }
        public Vector3 GetPosition(int index) => m_positions[index];
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < positions.Length && i < m_positions.Count; i++) m_positions[i] = positions[i]; }
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, m_positions.Count); for (int i = 0; i < n; i++) positions[i] = m_positions[i]; return n; }
        public void SetVertexCount(int count) { positionCount = count; }
        public void SetWidth(float start, float end) { startWidth = start; endWidth = end; }
        public void SetColors(Color start, Color end) { startColor = start; endColor = end; }

        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool generateLightingData { get; set; }
    }

    public partial class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int positionCount => 0;
        public void Clear() { }
        public void AddPosition(Vector3 position) { }
    }

    public partial struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
            fadeTransitionWidth = 0f;
        }
    }

    public partial class LODGroup : Component
    {
        public LOD[] m_lods = new LOD[0];

        public bool enabled { get; set; } = true;
        public int lodCount => m_lods.Length;
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
        public void SetLODs(LOD[] lods) { m_lods = lods == null ? new LOD[0] : (LOD[])lods.Clone(); }
        public void RecalculateBounds() { }
        public void ForceLOD(int index) { }
    }

    public partial struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
        public Vector4 lightmapScaleOffset { get; set; }
        public Vector4 realtimeLightmapScaleOffset { get; set; }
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
        public static Camera current => main;
        public static Camera[] allCameras => Object.FindAll<Camera>(false, false).FindAll(c => c.m_enabled).ToArray();
        public static int allCamerasCount => allCameras.Length;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }
        public float[] layerCullDistances { get; set; } = new float[32];
        public bool layerCullSpherical { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public Rect pixelRect => new Rect(0f, 0f, pixelWidth, pixelHeight);
        public float aspect { get { return m_aspect ?? (float)pixelWidth / Math.Max(1, pixelHeight); } set { m_aspect = value; } }
        float? m_aspect;
        public void ResetAspect() { m_aspect = null; }
        public Matrix4x4 worldToCameraMatrix => transform.worldToLocalMatrix;
        public Matrix4x4 cameraToWorldMatrix => transform.localToWorldMatrix;
        public void Render() { }
        public void CopyFrom(Camera other) { fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; orthographic = other.orthographic; orthographicSize = other.orthographicSize; }

        Vector3 ToCamera(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 c = ToCamera(position);
            if (orthographic)
                return new Vector3(c.x / (orthographicSize * aspect) * 0.5f + 0.5f, c.y / orthographicSize * 0.5f + 0.5f, c.z);
            float t = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Math.Abs(c.z) < 1e-6f ? 1e-6f : c.z;
            return new Vector3(c.x / (z * t * aspect) * 0.5f + 0.5f, c.y / (z * t) * 0.5f + 0.5f, c.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f;
            Vector3 c;
            if (orthographic) c = new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, position.z);
            else
            {
                float t = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                c = new Vector3(nx * t * aspect * position.z, ny * t * position.z, position.z);
            }
            return transform.position + transform.rotation * c;
        }
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));
        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);
        public Vector3 ViewportToScreenPoint(Vector3 position) => new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z);
        public Ray ViewportPointToRay(Vector3 position)
        {
            float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f;
            if (orthographic)
                return new Ray(transform.position + transform.rotation * new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, nearClipPlane), transform.forward);
            float t = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Ray(transform.position, transform.rotation * new Vector3(nx * t * aspect, ny * t, 1f));
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
    }

    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float bounceIntensity { get; set; } = 1f;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
        public Flare flare { get; set; }
    }

    public sealed partial class Flare : Object { }

    public static partial class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Color ambientSkyColor { get { return ambientLight; } set { ambientLight = value; } }
        public static Color ambientEquatorColor { get; set; } = new Color(0.11f, 0.13f, 0.13f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.05f, 0.04f, 0.04f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Flat;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>(true, true).ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindAll<Object>(true, true).FindAll(type.IsInstanceOfType).ToArray();
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;
        public static Object Load(string path, Type systemTypeInstance) => null;
        public static T[] LoadAll<T>(string path) where T : Object => new T[0];
        public static void UnloadAsset(Object assetToUnload) { }
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();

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
            if (type == typeof(Material)) return Primitives.DefaultMaterial;
            return null;
        }
    }
}
