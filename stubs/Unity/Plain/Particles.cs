// Stand-in for Unity (ParticleSystem): not Unity's code; only what ALLATRO's scripts call. Keeps values and a count
// of live particles (each lives its start lifetime); draws nothing. Modules are classes: a copy writes through, as in Unity.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemAnimationTimeMode { Lifetime, Speed, FPS }
    public enum ParticleSystemAnimationRowMode { Custom, Random, MeshIndex }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curve = null; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = ParticleSystemCurveMode.Curve; constantMin = constantMax = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public partial struct Particle
        {
            public Vector3 position, rotation3D;
            public float rotation, startSize, startLifetime, remainingLifetime;
            public Color32 startColor;
        }

        public partial struct EmitParams
        {
            bool _hasLifetime; float _lifetime;
            public Vector3 position, velocity;
            public float startSize, rotation;
            public Color32 startColor;
            public bool applyShapeToPosition;
            public float startLifetime { get => _lifetime; set { _lifetime = value; _hasLifetime = true; } }
            internal bool HasLifetime => _hasLifetime;
        }

        public partial class MainModule
        {
            public bool playOnAwake = true, loop = true, prewarm, useUnscaledTime;
            public float duration = 5f;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        }
        public partial class EmissionModule { public bool enabled = true; public MinMaxCurve rateOverTime = 10f; }
        public partial class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 position, scale = Vector3.one;
        }
        public partial class VelocityOverLifetimeModule { public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve x, y, z; }
        public partial class RotationOverLifetimeModule { public bool enabled; public MinMaxCurve z; }
        public partial class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color = Color.white; }
        public partial class NoiseModule
        {
            public bool enabled, damping = true;
            public MinMaxCurve strength = 1f, scrollSpeed = 0f;
            public float frequency = 0.5f;
            public ParticleSystemNoiseQuality quality = ParticleSystemNoiseQuality.High;
        }
        public partial class TextureSheetAnimationModule
        {
            public bool enabled;
            public int numTilesX = 1, numTilesY = 1, cycleCount = 1;
            public ParticleSystemAnimationType animation;
            public ParticleSystemAnimationRowMode rowMode;
            public ParticleSystemAnimationTimeMode timeMode;
            public float fps = 30f;
            public MinMaxCurve frameOverTime = 1f, startFrame = 0f;
        }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public NoiseModule noise { get; } = new NoiseModule();
        public TextureSheetAnimationModule textureSheetAnimation { get; } = new TextureSheetAnimationModule();
        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get; set; }
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }

        // Death time of each live particle, on the module's clock.
        readonly List<float> _deaths = new List<float>();
        float Now => main.useUnscaledTime ? Time.unscaledTime : Time.time;
        /// <summary>
        /// Particles expire by the clock even while paused, whereas Unity freezes them.
        /// </summary>
        public int particleCount { get { float now = Now; _deaths.RemoveAll(d => d <= now); return _deaths.Count; } }

        void Awake() { if (main.playOnAwake) Play(); }

        /// <summary>
        /// Starts nothing: no particles come from the emission rate, so particleCount grows only
        /// through Emit or SetParticles, unlike Unity.
        /// </summary>
        public void Play() { isPlaying = true; isPaused = false; }
        public void Pause(bool withChildren = true) { isPaused = true; isPlaying = false; }
        /// <summary>
        /// The time t is ignored, and restart only empties the live particles, while Unity advances
        /// the simulation by t.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep = true) { if (restart) _deaths.Clear(); }
        public void Emit(EmitParams p, int count)
        {
            // Without an explicit start lifetime, the upper bound is used instead of a random
            // value in the range as in Unity; for example, 1 to 3 seconds always lives 3.
            float life = p.HasLifetime ? p.startLifetime : main.startLifetime.constantMax;
            for (int i = 0; i < count && particleCount < main.maxParticles; i++) _deaths.Add(Now + life);
        }
        public void SetParticles(Particle[] particles, int size)
        {
            _deaths.Clear();
            for (int i = 0; i < size && i < particles.Length; i++) _deaths.Add(Now + particles[i].remainingLifetime);
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public Vector3 pivot;
        public float maxParticleSize = 0.5f;
    }
}
