// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCullingMode { AlwaysSimulate = 3 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemNoiseQuality { Medium = 1, High = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, None = 5 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopAction { None = 0, Destroy = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemTrailMode { PerParticle = 0 }
    public enum ParticleSystemForceFieldShape { Sphere = 0, Cylinder = 2 }
    public enum ParticleSystemInheritVelocityMode { }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { }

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

            public ParticleSystemCurveMode mode { get { return m_Mode; } set { m_Mode = value; } }
            public float constant { get { return m_ConstantMax; } set { m_ConstantMax = value; } }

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
            public Burst(float _time, short _minCount, short _maxCount, int _cycleCount, float _repeatInterval) : this(_time, new MinMaxCurve(_minCount, _maxCount), _cycleCount, _repeatInterval) { }
            public Burst(float _time, MinMaxCurve _count) : this(_time, _count, 1, 0.01f) { }
            public Burst(float _time, MinMaxCurve _count, int _cycleCount, float _repeatInterval)
            {
                m_Time = _time; m_Count = _count; m_RepeatCount = _cycleCount - 1; m_RepeatInterval = _repeatInterval; m_Probability = 1f;
            }

            public MinMaxCurve count { get { return m_Count; } set { m_Count = value; } }
            public float probability { get { return m_Probability; } set { m_Probability = value; } }
        }

        public partial struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float startSize { get; set; }
            public uint randomSeed { get; set; }
        }

        [Serializable]
        public partial class MainModule
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool prewarm { get; set; }
            public MinMaxCurve startDelay { get; set; } = 0f;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public float startSizeMultiplier { get { return startSize.constant; } set { var c = startSize; c.constant = value; startSize = c; } }
            public bool startRotation3D { get; set; }
            public MinMaxCurve startRotation { get; set; } = 0f;
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; } = 0f;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
            /// <summary>
            /// Nothing in this stub reads playOnAwake, so a system stays stopped until Play is
            /// called, unlike Unity, which starts a system that has playOnAwake set when it
            /// awakens.
            /// </summary>
            public bool playOnAwake { get; set; } = true;
            public int maxParticles { get; set; } = 1000;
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
            public void SetBursts(Burst[] bursts) { m_bursts = (Burst[])bursts.Clone(); }
        }

        [Serializable]
        public partial class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public float radiusThickness { get; set; } = 1f;
            public float angle { get; set; } = 25f;
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; } = Vector3.one;
            public Mesh mesh { get; set; }
            public Sprite sprite { get; set; }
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
            public MinMaxCurve x { get; set; } = 0f;
            public MinMaxCurve y { get; set; } = 0f;
            public MinMaxCurve z { get; set; } = 0f;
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
            public MinMaxCurve orbitalX { get; set; } = 0f;
            public MinMaxCurve orbitalY { get; set; } = 0f;
            public MinMaxCurve orbitalZ { get; set; } = 0f;
            public float orbitalYMultiplier { get { return orbitalY.constant; } set { var c = orbitalY; c.constant = value; orbitalY = c; } }
            public MinMaxCurve radial { get; set; } = 0f;
        }

        [Serializable]
        public partial class LimitVelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
        }

        [Serializable]
        public partial class ForceOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; } = 0f;
            public MinMaxCurve y { get; set; } = 0f;
            public MinMaxCurve z { get; set; } = 0f;
        }

        [Serializable]
        public partial class InheritVelocityModule
        {
            public bool enabled { get; set; }
            public ParticleSystemInheritVelocityMode mode { get; set; }
        }

        [Serializable]
        public partial class NoiseModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve strength { get; set; } = 1f;
            public float frequency { get; set; } = 0.5f;
            public ParticleSystemNoiseQuality quality { get; set; } = ParticleSystemNoiseQuality.High;
            public MinMaxCurve scrollSpeed { get; set; } = 0f;
        }

        [Serializable]
        public partial class CollisionModule
        {
            public bool enabled { get; set; }
            public ParticleSystemCollisionType type { get; set; }
            public ParticleSystemCollisionMode mode { get; set; }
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
        }

        [Serializable]
        public partial class TextureSheetAnimationModule
        {
            public bool enabled { get; set; }
        }

        [Serializable]
        public partial class LightsModule
        {
            public bool enabled { get; set; }
            public float ratio { get; set; }
            public Light light { get; set; }
            public bool useParticleColor { get; set; } = true;
            public bool sizeAffectsRange { get; set; } = true;
            public MinMaxCurve range { get; set; } = 1f;
            public float rangeMultiplier { get; set; } = 1f;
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
            public float minVertexDistance { get; set; } = 0.2f;
            public bool dieWithParticles { get; set; } = true;
            public bool sizeAffectsWidth { get; set; } = true;
            public bool inheritParticleColor { get; set; } = true;
            public MinMaxCurve widthOverTrail { get; set; } = 1f;
            public MinMaxGradient colorOverTrail { get; set; } = Color.white;
        }

        [Serializable]
        public partial class ExternalForcesModule
        {
            public bool enabled { get; set; }
        }

        public MainModule m_main = new MainModule();
        public EmissionModule m_emission = new EmissionModule();
        public ShapeModule m_shape = new ShapeModule();
        public ColorOverLifetimeModule m_colorOverLifetime = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule m_sizeOverLifetime = new SizeOverLifetimeModule();
        public RotationOverLifetimeModule m_rotationOverLifetime = new RotationOverLifetimeModule();
        public VelocityOverLifetimeModule m_velocityOverLifetime = new VelocityOverLifetimeModule();
        public NoiseModule m_noise = new NoiseModule();
        public LightsModule m_lights = new LightsModule();
        public TrailModule m_trails = new TrailModule();
        public List<Particle> m_particles = new List<Particle>();
        public bool m_playing;
        public bool m_emitting;
        public bool m_paused;
        public float m_time;

        public MainModule main => m_main;
        public EmissionModule emission => m_emission;
        public ShapeModule shape => m_shape;
        public ColorOverLifetimeModule colorOverLifetime => m_colorOverLifetime;
        public SizeOverLifetimeModule sizeOverLifetime => m_sizeOverLifetime;
        public RotationOverLifetimeModule rotationOverLifetime => m_rotationOverLifetime;
        public VelocityOverLifetimeModule velocityOverLifetime => m_velocityOverLifetime;
        public NoiseModule noise => m_noise;
        public LightsModule lights => m_lights;
        public TrailModule trails => m_trails;

        public bool isPlaying => m_playing && !m_paused;
        public bool isEmitting => m_playing && m_emitting && !m_paused;
        public int particleCount => m_particles.Count;

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            // Only the state flags change here. No frame update in this stub ages, moves or
            // removes particles, and nothing reads rateOverTime or the bursts, so nothing is
            // spawned except by Emit. Unity, by contrast, simulates and emits every frame while
            // the system plays.
            foreach (var ps in Systems(withChildren)) { ps.m_playing = true; ps.m_emitting = true; ps.m_paused = false; }
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.m_emitting = false;
                // Because particles never die on their own in this stub, StopEmitting leaves
                // isPlaying true if any particles remain at the time of the call, and nothing
                // later turns it off. Unity stops playing once those remaining particles have
                // expired.
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { ps.m_particles.Clear(); ps.m_playing = false; ps.m_time = 0f; }
                else if (ps.m_particles.Count == 0) ps.m_playing = false;
            }
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var ps in Systems(withChildren)) ps.m_particles.Clear(); }

        public void Emit(int count)
        {
            for (int i = 0; i < count && m_particles.Count < m_main.maxParticles; i++)
            {
                float life = m_main.startLifetime.Evaluate(0f, Random.value);
                // Each new particle gets zero velocity and sits at the transform's position, or at
                // the origin in local space. This stub ignores startSpeed, startRotation and the
                // shape module, unlike Unity's Emit, which places particles on the emitter shape
                // and launches them at the start speed.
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

        public int GetParticles(Particle[] particles, int size) => GetParticles(particles, size, 0);
        public int GetParticles(Particle[] particles, int size, int offset)
        {
            int n = Math.Max(0, Math.Min(Math.Min(size, particles.Length), m_particles.Count - offset));
            for (int i = 0; i < n; i++) particles[i] = m_particles[offset + i];
            return n;
        }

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
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public Vector3 pivot { get; set; }
        public Material trailMaterial { get; set; }
        public Mesh mesh { get; set; }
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
    }
}
