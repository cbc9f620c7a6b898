// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemTrailMode { PerParticle = 0, Ribbon = 1 }
    public enum ParticleSystemTrailTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public enum ParticleSystemForceFieldShape { Sphere = 0, Hemisphere = 1, Cylinder = 2, Box = 3 }
    public enum ParticleSystemEmitterVelocityMode { Transform = 0, Rigidbody = 1, Customized = 2 }
    public enum ParticleSystemInheritVelocityMode { Initial = 0, Current = 1 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }

    /// <summary>Plain particle data: modules store what is set; Emit/GetParticles/SetParticles keep a particle list.</summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        [Serializable]
        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode m_Mode;
            public float m_CurveMultiplier;
            public AnimationCurve m_CurveMin;
            public AnimationCurve m_CurveMax;
            public float m_ConstantMin;
            public float m_ConstantMax;

            public MinMaxCurve(float constant) { m_Mode = ParticleSystemCurveMode.Constant; m_ConstantMin = 0f; m_ConstantMax = constant; m_CurveMultiplier = 1f; m_CurveMin = null; m_CurveMax = null; }
            public MinMaxCurve(float min, float max) { m_Mode = ParticleSystemCurveMode.TwoConstants; m_ConstantMin = min; m_ConstantMax = max; m_CurveMultiplier = 1f; m_CurveMin = null; m_CurveMax = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { m_Mode = ParticleSystemCurveMode.Curve; m_CurveMultiplier = multiplier; m_CurveMax = curve; m_CurveMin = null; m_ConstantMin = 0f; m_ConstantMax = 0f; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) { m_Mode = ParticleSystemCurveMode.TwoCurves; m_CurveMultiplier = multiplier; m_CurveMin = min; m_CurveMax = max; m_ConstantMin = 0f; m_ConstantMax = 0f; }

            public ParticleSystemCurveMode mode { get { return m_Mode; } set { m_Mode = value; } }
            public float constant { get { return m_ConstantMax; } set { m_ConstantMax = value; } }
            public float constantMin { get { return m_ConstantMin; } set { m_ConstantMin = value; } }
            public float constantMax { get { return m_ConstantMax; } set { m_ConstantMax = value; } }
            public float curveMultiplier { get { return m_CurveMultiplier; } set { m_CurveMultiplier = value; } }
            public AnimationCurve curve { get { return m_CurveMax; } set { m_CurveMax = value; } }
            public AnimationCurve curveMin { get { return m_CurveMin; } set { m_CurveMin = value; } }
            public AnimationCurve curveMax { get { return m_CurveMax; } set { m_CurveMax = value; } }

            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case ParticleSystemCurveMode.Constant: return m_ConstantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(m_ConstantMin, m_ConstantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (m_CurveMax?.Evaluate(time) ?? 0f) * m_CurveMultiplier;
                    default: return Mathf.Lerp(m_CurveMin?.Evaluate(time) ?? 0f, m_CurveMax?.Evaluate(time) ?? 0f, lerpFactor) * m_CurveMultiplier;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode m_Mode;
            public Gradient m_GradientMin;
            public Gradient m_GradientMax;
            public Color m_ColorMin;
            public Color m_ColorMax;

            public MinMaxGradient(Color color) { m_Mode = ParticleSystemGradientMode.Color; m_ColorMin = Color.black; m_ColorMax = color; m_GradientMin = null; m_GradientMax = null; }
            public MinMaxGradient(Color min, Color max) { m_Mode = ParticleSystemGradientMode.TwoColors; m_ColorMin = min; m_ColorMax = max; m_GradientMin = null; m_GradientMax = null; }
            public MinMaxGradient(Gradient gradient) { m_Mode = ParticleSystemGradientMode.Gradient; m_GradientMax = gradient; m_GradientMin = null; m_ColorMin = Color.black; m_ColorMax = Color.black; }
            public MinMaxGradient(Gradient min, Gradient max) { m_Mode = ParticleSystemGradientMode.TwoGradients; m_GradientMin = min; m_GradientMax = max; m_ColorMin = Color.black; m_ColorMax = Color.black; }

            public ParticleSystemGradientMode mode { get { return m_Mode; } set { m_Mode = value; } }
            public Color color { get { return m_ColorMax; } set { m_ColorMax = value; } }
            public Color colorMin { get { return m_ColorMin; } set { m_ColorMin = value; } }
            public Color colorMax { get { return m_ColorMax; } set { m_ColorMax = value; } }
            public Gradient gradient { get { return m_GradientMax; } set { m_GradientMax = value; } }
            public Gradient gradientMin { get { return m_GradientMin; } set { m_GradientMin = value; } }
            public Gradient gradientMax { get { return m_GradientMax; } set { m_GradientMax = value; } }

            public Color Evaluate(float time) => Evaluate(time, 1f);
            public Color Evaluate(float time, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case ParticleSystemGradientMode.Color: return m_ColorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(m_ColorMin, m_ColorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient: case ParticleSystemGradientMode.RandomColor: return m_GradientMax?.Evaluate(time) ?? Color.white;
                    default: return Color.Lerp(m_GradientMin?.Evaluate(time) ?? Color.white, m_GradientMax?.Evaluate(time) ?? Color.white, lerpFactor);
                }
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public partial struct Burst
        {
            public float m_Time;
            public MinMaxCurve m_Count;
            public int m_RepeatCount;
            public float m_RepeatInterval;
            public float m_Probability;

            public Burst(float _time, short _count) : this(_time, new MinMaxCurve(_count)) { }
            public Burst(float _time, short _minCount, short _maxCount) : this(_time, new MinMaxCurve(_minCount, _maxCount)) { }
            public Burst(float _time, short _minCount, short _maxCount, int _cycleCount, float _repeatInterval) : this(_time, new MinMaxCurve(_minCount, _maxCount), _cycleCount, _repeatInterval) { }
            public Burst(float _time, MinMaxCurve _count) : this(_time, _count, 1, 0.01f) { }
            public Burst(float _time, MinMaxCurve _count, int _cycleCount, float _repeatInterval)
            {
                m_Time = _time; m_Count = _count; m_RepeatCount = _cycleCount - 1; m_RepeatInterval = _repeatInterval; m_Probability = 1f;
            }

            public float time { get { return m_Time; } set { m_Time = value; } }
            public MinMaxCurve count { get { return m_Count; } set { m_Count = value; } }
            public short minCount { get { return (short)m_Count.constantMin; } set { m_Count.constantMin = value; } }
            public short maxCount { get { return (short)m_Count.constantMax; } set { m_Count.constantMax = value; } }
            public int cycleCount { get { return m_RepeatCount + 1; } set { m_RepeatCount = value - 1; } }
            public float repeatInterval { get { return m_RepeatInterval; } set { m_RepeatInterval = value; } }
            public float probability { get { return m_Probability; } set { m_Probability = value; } }
        }

        public partial struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Vector3 animatedVelocity => Vector3.zero;
            public Vector3 totalVelocity => velocity;
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public float rotation { get; set; }
            public Vector3 rotation3D { get; set; }
            public float angularVelocity { get; set; }
            public uint randomSeed { get; set; }
            public Vector3 axisOfRotation { get; set; }
            public Color32 GetCurrentColor(ParticleSystem system) => startColor;
            public float GetCurrentSize(ParticleSystem system) => startSize;
        }

        public partial struct EmitParams
        {
            public Vector3 position { get { return m_Position; } set { m_Position = value; m_PositionSet = true; } }
            public Vector3 velocity { get { return m_Velocity; } set { m_Velocity = value; m_VelocitySet = true; } }
            public float startLifetime { get { return m_Lifetime; } set { m_Lifetime = value; m_LifetimeSet = true; } }
            public float startSize { get { return m_Size; } set { m_Size = value; m_SizeSet = true; } }
            public Color32 startColor { get { return m_Color; } set { m_Color = value; m_ColorSet = true; } }
            public bool applyShapeToPosition { get; set; }
            internal Vector3 m_Position, m_Velocity;
            internal float m_Lifetime, m_Size;
            internal Color32 m_Color;
            internal bool m_PositionSet, m_VelocitySet, m_LifetimeSet, m_SizeSet, m_ColorSet;
        }

        [Serializable]
        public partial class MainModule
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool prewarm { get; set; }
            public MinMaxCurve startDelay { get; set; } = 0f;
            public float startDelayMultiplier { get; set; } = 1f;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public float startLifetimeMultiplier { get { return startLifetime.constant; } set { var c = startLifetime; c.constant = value; startLifetime = c; } }
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public float startSpeedMultiplier { get { return startSpeed.constant; } set { var c = startSpeed; c.constant = value; startSpeed = c; } }
            public bool startSize3D { get; set; }
            public MinMaxCurve startSize { get; set; } = 1f;
            public float startSizeMultiplier { get { return startSize.constant; } set { var c = startSize; c.constant = value; startSize = c; } }
            public MinMaxCurve startSizeX { get; set; } = 1f;
            public MinMaxCurve startSizeY { get; set; } = 1f;
            public MinMaxCurve startSizeZ { get; set; } = 1f;
            public bool startRotation3D { get; set; }
            public MinMaxCurve startRotation { get; set; } = 0f;
            public float startRotationMultiplier { get; set; } = 1f;
            public MinMaxCurve startRotationX { get; set; } = 0f;
            public MinMaxCurve startRotationY { get; set; } = 0f;
            public MinMaxCurve startRotationZ { get; set; } = 0f;
            public float flipRotation { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; } = 0f;
            public float gravityModifierMultiplier { get; set; } = 1f;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public Transform customSimulationSpace { get; set; }
            public float simulationSpeed { get; set; } = 1f;
            public bool useUnscaledTime { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
            public bool playOnAwake { get; set; } = true;
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemEmitterVelocityMode emitterVelocityMode { get; set; }
            public ParticleSystemStopAction stopAction { get; set; }
            public ParticleSystemCullingMode cullingMode { get; set; }
        }

        [Serializable]
        public partial class EmissionModule
        {
            public Burst[] m_bursts = new Burst[0];
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public float rateOverTimeMultiplier { get { return rateOverTime.constant; } set { var c = rateOverTime; c.constant = value; rateOverTime = c; } }
            public MinMaxCurve rateOverDistance { get; set; } = 0f;
            public float rateOverDistanceMultiplier { get { return rateOverDistance.constant; } set { var c = rateOverDistance; c.constant = value; rateOverDistance = c; } }
            public int burstCount { get { return m_bursts.Length; } set { Array.Resize(ref m_bursts, value); } }
            public void SetBursts(Burst[] bursts) { m_bursts = (Burst[])bursts.Clone(); }
            public void SetBursts(Burst[] bursts, int size) { m_bursts = new Burst[size]; Array.Copy(bursts, m_bursts, size); }
            public int GetBursts(Burst[] bursts) { int n = Math.Min(bursts.Length, m_bursts.Length); Array.Copy(m_bursts, bursts, n); return n; }
            public Burst GetBurst(int index) => m_bursts[index];
            public void SetBurst(int index, Burst burst) { m_bursts[index] = burst; }
        }

        [Serializable]
        public partial class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public float radiusThickness { get; set; } = 1f;
            public float angle { get; set; } = 25f;
            public float arc { get; set; } = 360f;
            public float length { get; set; } = 5f;
            public float donutRadius { get; set; } = 0.2f;
            public Vector3 position { get; set; }
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; } = Vector3.one;
            public Vector3 boxThickness { get; set; }
            public bool alignToDirection { get; set; }
            public float randomDirectionAmount { get; set; }
            public float sphericalDirectionAmount { get; set; }
            public float randomPositionAmount { get; set; }
            public Mesh mesh { get; set; }
            public MeshRenderer meshRenderer { get; set; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get; set; }
            public Sprite sprite { get; set; }
            public SpriteRenderer spriteRenderer { get; set; }
            public Texture2D texture { get; set; }
        }

        [Serializable]
        public partial class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
        }

        [Serializable]
        public partial class ColorBySpeedModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
            public Vector2 range { get; set; } = new Vector2(0f, 1f);
        }

        [Serializable]
        public partial class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
            public float sizeMultiplier { get; set; } = 1f;
            public bool separateAxes { get; set; }
            public MinMaxCurve x { get; set; } = 1f;
            public MinMaxCurve y { get; set; } = 1f;
            public MinMaxCurve z { get; set; } = 1f;
        }

        [Serializable]
        public partial class SizeBySpeedModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
            public Vector2 range { get; set; } = new Vector2(0f, 1f);
        }

        [Serializable]
        public partial class RotationOverLifetimeModule
        {
            public bool enabled { get; set; }
            public bool separateAxes { get; set; }
            public MinMaxCurve x { get; set; } = 0f;
            public MinMaxCurve y { get; set; } = 0f;
            public MinMaxCurve z { get; set; } = 0f;
            public float xMultiplier { get; set; } = 1f;
            public float yMultiplier { get; set; } = 1f;
            public float zMultiplier { get; set; } = 1f;
        }

        [Serializable]
        public partial class RotationBySpeedModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve z { get; set; } = 0f;
        }

        [Serializable]
        public partial class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; } = 0f;
            public MinMaxCurve y { get; set; } = 0f;
            public MinMaxCurve z { get; set; } = 0f;
            public float xMultiplier { get; set; } = 1f;
            public float yMultiplier { get; set; } = 1f;
            public float zMultiplier { get; set; } = 1f;
            public MinMaxCurve orbitalX { get; set; } = 0f;
            public MinMaxCurve orbitalY { get; set; } = 0f;
            public MinMaxCurve orbitalZ { get; set; } = 0f;
            public float orbitalXMultiplier { get { return orbitalX.constant; } set { var c = orbitalX; c.constant = value; orbitalX = c; } }
            public float orbitalYMultiplier { get { return orbitalY.constant; } set { var c = orbitalY; c.constant = value; orbitalY = c; } }
            public float orbitalZMultiplier { get { return orbitalZ.constant; } set { var c = orbitalZ; c.constant = value; orbitalZ = c; } }
            public MinMaxCurve orbitalOffsetX { get; set; } = 0f;
            public MinMaxCurve orbitalOffsetY { get; set; } = 0f;
            public MinMaxCurve orbitalOffsetZ { get; set; } = 0f;
            public MinMaxCurve radial { get; set; } = 0f;
            public float radialMultiplier { get; set; } = 1f;
            public MinMaxCurve speedModifier { get; set; } = 1f;
            public float speedModifierMultiplier { get; set; } = 1f;
        }

        [Serializable]
        public partial class LimitVelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve limit { get; set; } = 1f;
            public float dampen { get; set; }
            public MinMaxCurve drag { get; set; } = 0f;
        }

        [Serializable]
        public partial class ForceOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; } = 0f;
            public MinMaxCurve y { get; set; } = 0f;
            public MinMaxCurve z { get; set; } = 0f;
            public bool randomized { get; set; }
        }

        [Serializable]
        public partial class InheritVelocityModule
        {
            public bool enabled { get; set; }
            public ParticleSystemInheritVelocityMode mode { get; set; }
            public MinMaxCurve curve { get; set; } = 0f;
        }

        [Serializable]
        public partial class NoiseModule
        {
            public bool enabled { get; set; }
            public bool separateAxes { get; set; }
            public MinMaxCurve strength { get; set; } = 1f;
            public float strengthMultiplier { get; set; } = 1f;
            public MinMaxCurve strengthX { get; set; } = 1f;
            public MinMaxCurve strengthY { get; set; } = 1f;
            public MinMaxCurve strengthZ { get; set; } = 1f;
            public float frequency { get; set; } = 0.5f;
            public bool damping { get; set; } = true;
            public int octaveCount { get; set; } = 1;
            public float octaveMultiplier { get; set; } = 0.5f;
            public float octaveScale { get; set; } = 2f;
            public ParticleSystemNoiseQuality quality { get; set; } = ParticleSystemNoiseQuality.High;
            public MinMaxCurve scrollSpeed { get; set; } = 0f;
            public float scrollSpeedMultiplier { get; set; } = 1f;
            public MinMaxCurve positionAmount { get; set; } = 1f;
            public MinMaxCurve rotationAmount { get; set; } = 0f;
            public MinMaxCurve sizeAmount { get; set; } = 0f;
        }

        [Serializable]
        public partial class CollisionModule
        {
            public bool enabled { get; set; }
            public ParticleSystemCollisionType type { get; set; }
            public ParticleSystemCollisionMode mode { get; set; }
            public MinMaxCurve dampen { get; set; } = 0f;
            public MinMaxCurve bounce { get; set; } = 1f;
            public MinMaxCurve lifetimeLoss { get; set; } = 0f;
            public LayerMask collidesWith { get; set; } = -1;
            public bool sendCollisionMessages { get; set; }
        }

        [Serializable]
        public partial class TriggerModule
        {
            public bool enabled { get; set; }
        }

        [Serializable]
        public partial class SubEmittersModule
        {
            public bool enabled { get; set; }
            public int subEmittersCount => 0;
        }

        [Serializable]
        public partial class TextureSheetAnimationModule
        {
            public bool enabled { get; set; }
            public int numTilesX { get; set; } = 1;
            public int numTilesY { get; set; } = 1;
            public MinMaxCurve frameOverTime { get; set; } = 0f;
            public MinMaxCurve startFrame { get; set; } = 0f;
            public int cycleCount { get; set; } = 1;
        }

        [Serializable]
        public partial class LightsModule
        {
            public bool enabled { get; set; }
            public float ratio { get; set; }
            public bool useRandomDistribution { get; set; } = true;
            public Light light { get; set; }
            public bool useParticleColor { get; set; } = true;
            public bool sizeAffectsRange { get; set; } = true;
            public bool alphaAffectsIntensity { get; set; } = true;
            public MinMaxCurve range { get; set; } = 1f;
            public float rangeMultiplier { get; set; } = 1f;
            public MinMaxCurve intensity { get; set; } = 1f;
            public float intensityMultiplier { get; set; } = 1f;
            public int maxLights { get; set; } = 20;
        }

        [Serializable]
        public partial class TrailModule
        {
            public bool enabled { get; set; }
            public ParticleSystemTrailMode mode { get; set; }
            public float ratio { get; set; } = 1f;
            public MinMaxCurve lifetime { get; set; } = 1f;
            public float lifetimeMultiplier { get; set; } = 1f;
            public float minVertexDistance { get; set; } = 0.2f;
            public ParticleSystemTrailTextureMode textureMode { get; set; }
            public bool worldSpace { get; set; }
            public bool dieWithParticles { get; set; } = true;
            public bool sizeAffectsWidth { get; set; } = true;
            public bool sizeAffectsLifetime { get; set; }
            public bool inheritParticleColor { get; set; } = true;
            public MinMaxGradient colorOverLifetime { get; set; } = Color.white;
            public MinMaxCurve widthOverTrail { get; set; } = 1f;
            public float widthOverTrailMultiplier { get; set; } = 1f;
            public MinMaxGradient colorOverTrail { get; set; } = Color.white;
            public bool generateLightingData { get; set; }
            public int ribbonCount { get; set; } = 1;
        }

        [Serializable]
        public partial class ExternalForcesModule
        {
            public bool enabled { get; set; }
            public float multiplier { get; set; } = 1f;
        }

        public MainModule m_main = new MainModule();
        public EmissionModule m_emission = new EmissionModule();
        public ShapeModule m_shape = new ShapeModule();
        public ColorOverLifetimeModule m_colorOverLifetime = new ColorOverLifetimeModule();
        public ColorBySpeedModule m_colorBySpeed = new ColorBySpeedModule();
        public SizeOverLifetimeModule m_sizeOverLifetime = new SizeOverLifetimeModule();
        public SizeBySpeedModule m_sizeBySpeed = new SizeBySpeedModule();
        public RotationOverLifetimeModule m_rotationOverLifetime = new RotationOverLifetimeModule();
        public RotationBySpeedModule m_rotationBySpeed = new RotationBySpeedModule();
        public VelocityOverLifetimeModule m_velocityOverLifetime = new VelocityOverLifetimeModule();
        public LimitVelocityOverLifetimeModule m_limitVelocityOverLifetime = new LimitVelocityOverLifetimeModule();
        public ForceOverLifetimeModule m_forceOverLifetime = new ForceOverLifetimeModule();
        public InheritVelocityModule m_inheritVelocity = new InheritVelocityModule();
        public NoiseModule m_noise = new NoiseModule();
        public CollisionModule m_collision = new CollisionModule();
        public TriggerModule m_trigger = new TriggerModule();
        public SubEmittersModule m_subEmitters = new SubEmittersModule();
        public TextureSheetAnimationModule m_textureSheetAnimation = new TextureSheetAnimationModule();
        public LightsModule m_lights = new LightsModule();
        public TrailModule m_trails = new TrailModule();
        public ExternalForcesModule m_externalForces = new ExternalForcesModule();
        public List<Particle> m_particles = new List<Particle>();
        public bool m_playing;
        public bool m_emitting;
        public bool m_paused;
        public float m_time;
        public uint m_randomSeed;

        public MainModule main => m_main;
        public EmissionModule emission => m_emission;
        public ShapeModule shape => m_shape;
        public ColorOverLifetimeModule colorOverLifetime => m_colorOverLifetime;
        public ColorBySpeedModule colorBySpeed => m_colorBySpeed;
        public SizeOverLifetimeModule sizeOverLifetime => m_sizeOverLifetime;
        public SizeBySpeedModule sizeBySpeed => m_sizeBySpeed;
        public RotationOverLifetimeModule rotationOverLifetime => m_rotationOverLifetime;
        public RotationBySpeedModule rotationBySpeed => m_rotationBySpeed;
        public VelocityOverLifetimeModule velocityOverLifetime => m_velocityOverLifetime;
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => m_limitVelocityOverLifetime;
        public ForceOverLifetimeModule forceOverLifetime => m_forceOverLifetime;
        public InheritVelocityModule inheritVelocity => m_inheritVelocity;
        public NoiseModule noise => m_noise;
        public CollisionModule collision => m_collision;
        public TriggerModule trigger => m_trigger;
        public SubEmittersModule subEmitters => m_subEmitters;
        public TextureSheetAnimationModule textureSheetAnimation => m_textureSheetAnimation;
        public LightsModule lights => m_lights;
        public TrailModule trails => m_trails;
        public ExternalForcesModule externalForces => m_externalForces;

        public bool isPlaying => m_playing && !m_paused;
        public bool isEmitting => m_playing && m_emitting && !m_paused;
        public bool isStopped => !m_playing && m_particles.Count == 0;
        public bool isPaused => m_paused;
        public int particleCount => m_particles.Count;
        public float time { get { return m_time; } set { m_time = value; } }
        public uint randomSeed { get { return m_randomSeed; } set { m_randomSeed = value; } }
        public bool useAutoRandomSeed { get; set; } = true;
        public bool proceduralSimulationSupported => true;

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var ps in Systems(withChildren)) { ps.m_playing = true; ps.m_emitting = true; ps.m_paused = false; }
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.m_emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { ps.m_particles.Clear(); ps.m_playing = false; ps.m_time = 0f; }
                else if (ps.m_particles.Count == 0) ps.m_playing = false;
            }
        }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (var ps in Systems(withChildren)) ps.m_paused = true; }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var ps in Systems(withChildren)) ps.m_particles.Clear(); }
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren)
        {
            foreach (var ps in Systems(withChildren)) if (ps.m_emitting && ps.m_playing || ps.m_particles.Count > 0) return true;
            return false;
        }

        /// <summary>Ages the particles and drops the dead ones.</summary>
        public void Simulate(float t) => Simulate(t, true, true, true);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true, true);
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (restart) ps.m_time = 0f;
                ps.m_time += t;
                for (int i = ps.m_particles.Count - 1; i >= 0; i--)
                {
                    var p = ps.m_particles[i];
                    p.remainingLifetime -= t;
                    p.position += p.velocity * t;
                    if (p.remainingLifetime <= 0f) ps.m_particles.RemoveAt(i);
                    else ps.m_particles[i] = p;
                }
            }
        }

        public void Emit(int count)
        {
            for (int i = 0; i < count && m_particles.Count < m_main.maxParticles; i++)
            {
                float life = m_main.startLifetime.Evaluate(0f, Random.value);
                m_particles.Add(new Particle
                {
                    position = m_main.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero,
                    velocity = Vector3.zero,
                    startLifetime = life,
                    remainingLifetime = life,
                    startSize = m_main.startSize.Evaluate(0f, Random.value),
                    startColor = m_main.startColor.Evaluate(0f, Random.value),
                    randomSeed = (uint)Random.Range(0, int.MaxValue),
                });
            }
        }

        public void Emit(EmitParams emitParams, int count)
        {
            int start = m_particles.Count;
            Emit(count);
            for (int i = start; i < m_particles.Count; i++)
            {
                var p = m_particles[i];
                if (emitParams.m_PositionSet) p.position = emitParams.m_Position;
                if (emitParams.m_VelocitySet) p.velocity = emitParams.m_Velocity;
                if (emitParams.m_LifetimeSet) { p.startLifetime = emitParams.m_Lifetime; p.remainingLifetime = emitParams.m_Lifetime; }
                if (emitParams.m_SizeSet) p.startSize = emitParams.m_Size;
                if (emitParams.m_ColorSet) p.startColor = emitParams.m_Color;
                m_particles[i] = p;
            }
        }

        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length, 0);
        public int GetParticles(Particle[] particles, int size) => GetParticles(particles, size, 0);
        public int GetParticles(Particle[] particles, int size, int offset)
        {
            int n = Math.Max(0, Math.Min(Math.Min(size, particles.Length), m_particles.Count - offset));
            for (int i = 0; i < n; i++) particles[i] = m_particles[offset + i];
            return n;
        }

        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length, 0);
        public void SetParticles(Particle[] particles, int size) => SetParticles(particles, size, 0);
        public void SetParticles(Particle[] particles, int size, int offset)
        {
            size = Math.Min(size, particles.Length);
            if (offset == 0)
            {
                m_particles.Clear();
                for (int i = 0; i < size; i++) if (particles[i].remainingLifetime > 0f) m_particles.Add(particles[i]);
                return;
            }
            for (int i = 0; i < size; i++)
            {
                int k = offset + i;
                if (k < m_particles.Count) m_particles[k] = particles[i];
                else m_particles.Add(particles[i]);
            }
            m_particles.RemoveAll(p => p.remainingLifetime <= 0f);
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public float normalDirection { get; set; } = 1f;
        public float sortingFudge { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public Vector3 pivot { get; set; }
        public Vector3 flip { get; set; }
        public float shadowBias { get; set; }
        public bool allowRoll { get; set; } = true;
        public bool enableGPUInstancing { get; set; } = true;
        public Material trailMaterial { get; set; }
        public Mesh mesh { get; set; }
        public int meshCount => mesh != null ? 1 : 0;
    }

    public partial class ParticleSystemForceField : Behaviour
    {
        public ParticleSystemForceFieldShape shape { get; set; }
        public float startRange { get; set; }
        public float endRange { get; set; } = 1f;
        public float length { get; set; }
        public ParticleSystem.MinMaxCurve directionX { get; set; } = 0f;
        public ParticleSystem.MinMaxCurve directionY { get; set; } = 0f;
        public ParticleSystem.MinMaxCurve directionZ { get; set; } = 0f;
        public ParticleSystem.MinMaxCurve gravity { get; set; } = 0f;
        public float gravityFocus { get; set; }
        public ParticleSystem.MinMaxCurve rotationSpeed { get; set; } = 0f;
        public ParticleSystem.MinMaxCurve rotationAttraction { get; set; } = 0f;
        public Vector2 rotationRandomness { get; set; }
        public ParticleSystem.MinMaxCurve drag { get; set; } = 0f;
        public bool multiplyDragByParticleSize { get; set; } = true;
        public bool multiplyDragByParticleVelocity { get; set; } = true;
        public Texture3D vectorField { get; set; }
        public ParticleSystem.MinMaxCurve vectorFieldSpeed { get; set; } = 1f;
        public ParticleSystem.MinMaxCurve vectorFieldAttraction { get; set; } = 0f;
    }

    public partial class Texture3D : Texture { }
}
