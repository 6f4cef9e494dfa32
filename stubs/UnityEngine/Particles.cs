// Plain stand-in for the Unity engine's particle system, written for the KatanaMod plug-in: only the members it uses.
// Module structs write through to their system's settings, as in the engine; emitted particles move and age each frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemAnimationMode { Grid = 0, Sprites = 1 }
    public enum ParticleSystemAnimationRowMode { Custom = 0, Random = 1, MeshIndex = 2 }
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemEmitterVelocityMode { Transform = 0, Rigidbody = 1, Custom = 2 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemInheritVelocityMode { Initial = 0, Current = 1 }
    public enum ParticleSystemMeshShapeType { Vertex = 0, Edge = 1, Triangle = 2 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, MeshRenderer = 13, Circle = 10 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSubEmitterProperties { InheritNothing = 0, InheritEverything = 31 }
    public enum ParticleSystemSubEmitterType { Birth = 0, Collision = 1, Death = 2 }
    public enum ParticleSystemTrailMode { PerParticle = 0, Ribbon = 1 }
    public enum ParticleSystemTrailTextureMode { Stretch = 0, Tile = 1 }

    public class ParticleSystem : Component
    {
        // Settings of every module, keyed "module.property".
        internal Dictionary<string, object> settings = new Dictionary<string, object>();
        private List<Particle> particles = new List<Particle>();
        private bool stopped;
        private float emitAccumulator;

        internal override void OnCloned()
        {
            settings = new Dictionary<string, object>(settings);
            particles = new List<Particle>(particles);
        }

        internal T Get<T>(string key, T fallback) => settings.TryGetValue(key, out var v) ? (T)v : fallback;
        internal void Set(string key, object value) => settings[key] = value;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TrailModule trails => new TrailModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);

        public int particleCount => particles.Count;
        /// <summary>
        /// A new system reports playing even when playOnAwake is false in this stub, unlike Unity,
        /// where isPlaying stays false until Play is called.
        /// </summary>
        public bool isPlaying => !stopped;

        /// <summary>
        /// Only this system starts playing here, unlike Unity, whose Play() also plays child
        /// systems by default.
        /// </summary>
        public void Play() => stopped = false;

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            stopped = true;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particles.Clear();
            if (withChildren)
                foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
                    if (!ReferenceEquals(ps, this)) ps.Stop(false, stopBehavior);
        }

        /// <summary>
        /// Only this system's particles are cleared in this stub, unlike Unity, whose Clear()
        /// clears child systems too by default.
        /// </summary>
        public void Clear() => particles.Clear();

        /// <summary>
        /// Directions come from a random unit sphere, and the shape module is ignored in this stub,
        /// unlike Unity, which emits from the configured shape.
        /// </summary>
        public void Emit(int count)
        {
            var m = main;
            for (int i = 0; i < count; i++)
                Spawn(new EmitParams { startLifetime = m.startLifetime.Sample(), startSize = m.startSize.Sample(), startColor = m.startColor.color,
                    velocity = Random.onUnitSphere * m.startSpeed.Sample() });
        }

        public void Emit(EmitParams emitParams, int count)
        {
            var m = main;
            for (int i = 0; i < count; i++)
            {
                var p = emitParams;
                if (!p.lifetimeSet) p.startLifetime = m.startLifetime.Sample();
                if (!p.sizeSet) p.startSize = m.startSize.Sample();
                if (!p.colorSet) p.startColor = m.startColor.color;
                Spawn(p);
            }
        }

        private void Spawn(EmitParams p)
        {
            if (particles.Count >= main.maxParticles) return;
            bool world = main.simulationSpace == ParticleSystemSimulationSpace.World;
            particles.Add(new Particle
            {
                position = p.positionSet ? p.position : world ? transform.position : Vector3.zero,
                velocity = p.velocity,
                startLifetime = p.startLifetime,
                remainingLifetime = p.startLifetime,
                startSize = p.startSize,
                startColor = p.startColor,
                rotation = p.rotation,
            });
        }

        public int GetParticles(Particle[] dest, int size)
        {
            int n = Math.Min(Math.Min(size, dest.Length), particles.Count);
            for (int i = 0; i < n; i++) dest[i] = particles[i];
            return n;
        }

        public int GetParticles(Particle[] dest) => GetParticles(dest, dest.Length);

        public void SetParticles(Particle[] src, int size)
        {
            particles.Clear();
            for (int i = 0; i < Math.Min(size, src.Length); i++)
                if (src[i].remainingLifetime > 0f) particles.Add(src[i]);
        }

        // One simulation step: emission by rate, motion under gravity, ageing.
        internal void Step(float dt)
        {
            if (!stopped && emission.enabled)
            {
                emitAccumulator += emission.rateOverTime.Sample() * dt;
                int n = (int)emitAccumulator;
                emitAccumulator -= n;
                if (n > 0) Emit(n);
            }
            Vector3 g = Physics.gravity * main.gravityModifier.Sample();
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { particles.RemoveAt(i); continue; }
                p.velocity += g * dt;
                p.position += p.velocity * dt;
                particles[i] = p;
            }
        }

        internal static void StepAll(float dt)
        {
            foreach (var ps in FindObjectsByType<ParticleSystem>()) ps.Step(dt);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
        }

        public struct EmitParams
        {
            private Vector3 m_Position;
            private float m_Lifetime;
            private float m_Size;
            private Color32 m_Color;
            internal bool positionSet, lifetimeSet, sizeSet, colorSet;

            public Vector3 position { get => m_Position; set { m_Position = value; positionSet = true; } }
            public Vector3 velocity { get; set; }
            public float startLifetime { get => m_Lifetime; set { m_Lifetime = value; lifetimeSet = true; } }
            public float startSize { get => m_Size; set { m_Size = value; sizeSet = true; } }
            public Color32 startColor { get => m_Color; set { m_Color = value; colorSet = true; } }
            public float rotation { get; set; }
        }

        public struct Burst
        {
            public Burst(float time, short minCount, short maxCount) { this.time = time; this.minCount = minCount; this.maxCount = maxCount; }

            public float time { get; set; }
            public short minCount { get; set; }
            public short maxCount { get; set; }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }

            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant { get => constantMax; set { constantMin = constantMax = value; } }
            public float curveMultiplier { get; set; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }

            public float Evaluate(float time)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return (constantMin + constantMax) * 0.5f;
                    case ParticleSystemCurveMode.Curve: return (curveMax?.Evaluate(time) ?? 0f) * curveMultiplier;
                    default: return ((curveMin?.Evaluate(time) ?? 0f) + (curveMax?.Evaluate(time) ?? 0f)) * 0.5f * curveMultiplier;
                }
            }

            internal float Sample() => mode == ParticleSystemCurveMode.TwoConstants ? Random.Range(constantMin, constantMax) : Evaluate(0f);

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; colorMin = colorMax = Color.white; }

            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Color color { get => colorMax; set { colorMin = colorMax = value; } }
            public Gradient gradientMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            public Color Evaluate(float time) => mode == ParticleSystemGradientMode.Gradient && gradientMax != null ? gradientMax.Evaluate(time) :
                mode == ParticleSystemGradientMode.TwoColors ? Color.Lerp(colorMin, colorMax, 0.5f) : colorMax;

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        // Base of the module views: each property reads and writes its system's settings.
        public struct MainModule
        {
            private readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            private T G<T>(string k, T d) => ps.Get("main." + k, d);
            private void S(string k, object v) => ps.Set("main." + k, v);

            public float duration { get => G("duration", 5f); set => S("duration", value); }
            public bool loop { get => G("loop", true); set => S("loop", value); }
            public bool prewarm { get => G("prewarm", false); set => S("prewarm", value); }
            public bool playOnAwake { get => G("playOnAwake", true); set => S("playOnAwake", value); }
            public int maxParticles { get => G("maxParticles", 1000); set => S("maxParticles", value); }
            public MinMaxCurve startLifetime { get => G("startLifetime", new MinMaxCurve(5f)); set => S("startLifetime", value); }
            public float startLifetimeMultiplier { get => startLifetime.curveMultiplier == 0f ? startLifetime.constantMax : startLifetime.constantMax; set { var c = startLifetime; c.constantMax = value; if (c.mode == ParticleSystemCurveMode.Constant) c.constantMin = value; c.curveMultiplier = value; startLifetime = c; } }
            public MinMaxCurve startSpeed { get => G("startSpeed", new MinMaxCurve(5f)); set => S("startSpeed", value); }
            public MinMaxCurve startSize { get => G("startSize", new MinMaxCurve(1f)); set => S("startSize", value); }
            public MinMaxCurve startRotation { get => G("startRotation", new MinMaxCurve(0f)); set => S("startRotation", value); }
            public bool startRotation3D { get => G("startRotation3D", false); set => S("startRotation3D", value); }
            public MinMaxCurve startRotationX { get => G("startRotationX", new MinMaxCurve(0f)); set => S("startRotationX", value); }
            public MinMaxCurve startRotationY { get => G("startRotationY", new MinMaxCurve(0f)); set => S("startRotationY", value); }
            public MinMaxCurve startRotationZ { get => G("startRotationZ", new MinMaxCurve(0f)); set => S("startRotationZ", value); }
            public MinMaxGradient startColor { get => G("startColor", new MinMaxGradient(Color.white)); set => S("startColor", value); }
            public MinMaxCurve gravityModifier { get => G("gravityModifier", new MinMaxCurve(0f)); set => S("gravityModifier", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => G("simulationSpace", ParticleSystemSimulationSpace.Local); set => S("simulationSpace", value); }
            public ParticleSystemScalingMode scalingMode { get => G("scalingMode", ParticleSystemScalingMode.Local); set => S("scalingMode", value); }
            public ParticleSystemCullingMode cullingMode { get => G("cullingMode", ParticleSystemCullingMode.Automatic); set => S("cullingMode", value); }
            public ParticleSystemEmitterVelocityMode emitterVelocityMode { get => G("emitterVelocityMode", ParticleSystemEmitterVelocityMode.Rigidbody); set => S("emitterVelocityMode", value); }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.Get("emission.enabled", true); set => ps.Set("emission.enabled", value); }
            public MinMaxCurve rateOverTime { get => ps.Get("emission.rateOverTime", new MinMaxCurve(10f)); set => ps.Set("emission.rateOverTime", value); }
            /// <summary>
            /// Bursts are stored but never read by Step, so they never fire in this stub, unlike
            /// Unity, which emits each burst at its time.
            /// </summary>
            public void SetBursts(Burst[] bursts) => ps.Set("emission.bursts", (Burst[])bursts.Clone());
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            private void S(string k, object v) => ps.Set("shape." + k, v);

            public bool enabled { get => ps.Get("shape.enabled", true); set => S("enabled", value); }
            public ParticleSystemShapeType shapeType { get => ps.Get("shape.shapeType", ParticleSystemShapeType.Cone); set => S("shapeType", value); }
            public float radius { get => ps.Get("shape.radius", 1f); set => S("radius", value); }
            public float radiusThickness { get => ps.Get("shape.radiusThickness", 1f); set => S("radiusThickness", value); }
            public Vector3 position { get => ps.Get("shape.position", Vector3.zero); set => S("position", value); }
            public Vector3 scale { get => ps.Get("shape.scale", Vector3.one); set => S("scale", value); }
            public Mesh mesh { get => ps.Get<Mesh>("shape.mesh", null); set => S("mesh", value); }
            public MeshRenderer meshRenderer { get => ps.Get<MeshRenderer>("shape.meshRenderer", null); set => S("meshRenderer", value); }
            public ParticleSystemMeshShapeType meshShapeType { get => ps.Get("shape.meshShapeType", ParticleSystemMeshShapeType.Vertex); set => S("meshShapeType", value); }
            public float normalOffset { get => ps.Get("shape.normalOffset", 0f); set => S("normalOffset", value); }
            public float randomDirectionAmount { get => ps.Get("shape.randomDirectionAmount", 0f); set => S("randomDirectionAmount", value); }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.Get("col.enabled", false); set => ps.Set("col.enabled", value); }
            public MinMaxGradient color { get => ps.Get("col.color", new MinMaxGradient(Color.white)); set => ps.Set("col.color", value); }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.Get("sol.enabled", false); set => ps.Set("sol.enabled", value); }
            public MinMaxCurve size { get => ps.Get("sol.size", new MinMaxCurve(1f)); set => ps.Set("sol.size", value); }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            private MinMaxCurve C(string k) => ps.Get("rol." + k, new MinMaxCurve(0f));

            public bool enabled { get => ps.Get("rol.enabled", false); set => ps.Set("rol.enabled", value); }
            public bool separateAxes { get => ps.Get("rol.separateAxes", false); set => ps.Set("rol.separateAxes", value); }
            public MinMaxCurve x { get => C("x"); set => ps.Set("rol.x", value); }
            public MinMaxCurve y { get => C("y"); set => ps.Set("rol.y", value); }
            public MinMaxCurve z { get => C("z"); set => ps.Set("rol.z", value); }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            private MinMaxCurve C(string k) => ps.Get("vol." + k, new MinMaxCurve(0f));
            private void S(string k, object v) => ps.Set("vol." + k, v);

            public bool enabled { get => ps.Get("vol.enabled", false); set => S("enabled", value); }
            public ParticleSystemSimulationSpace space { get => ps.Get("vol.space", ParticleSystemSimulationSpace.Local); set => S("space", value); }
            public MinMaxCurve x { get => C("x"); set => S("x", value); }
            public MinMaxCurve y { get => C("y"); set => S("y", value); }
            public MinMaxCurve z { get => C("z"); set => S("z", value); }
            public MinMaxCurve orbitalX { get => C("orbitalX"); set => S("orbitalX", value); }
            public MinMaxCurve orbitalY { get => C("orbitalY"); set => S("orbitalY", value); }
            public MinMaxCurve orbitalZ { get => C("orbitalZ"); set => S("orbitalZ", value); }
            public MinMaxCurve orbitalOffsetX { get => C("orbitalOffsetX"); set => S("orbitalOffsetX", value); }
            public MinMaxCurve orbitalOffsetY { get => C("orbitalOffsetY"); set => S("orbitalOffsetY", value); }
            public MinMaxCurve orbitalOffsetZ { get => C("orbitalOffsetZ"); set => S("orbitalOffsetZ", value); }
            public MinMaxCurve radial { get => C("radial"); set => S("radial", value); }
            public MinMaxCurve speedModifier { get => ps.Get("vol.speedModifier", new MinMaxCurve(1f)); set => S("speedModifier", value); }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.Get("lvol.enabled", false); set => ps.Set("lvol.enabled", value); }
            public bool separateAxes { get => ps.Get("lvol.separateAxes", false); set => ps.Set("lvol.separateAxes", value); }
            public MinMaxCurve limit { get => ps.Get("lvol.limit", new MinMaxCurve(1f)); set => ps.Set("lvol.limit", value); }
            public float dampen { get => ps.Get("lvol.dampen", 0f); set => ps.Set("lvol.dampen", value); }
        }

        public struct ForceOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal ForceOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.Get("fol.enabled", false); set => ps.Set("fol.enabled", value); }
            public ParticleSystemSimulationSpace space { get => ps.Get("fol.space", ParticleSystemSimulationSpace.Local); set => ps.Set("fol.space", value); }
            public MinMaxCurve x { get => ps.Get("fol.x", new MinMaxCurve(0f)); set => ps.Set("fol.x", value); }
            public MinMaxCurve y { get => ps.Get("fol.y", new MinMaxCurve(0f)); set => ps.Set("fol.y", value); }
            public MinMaxCurve z { get => ps.Get("fol.z", new MinMaxCurve(0f)); set => ps.Set("fol.z", value); }
        }

        public struct InheritVelocityModule
        {
            private readonly ParticleSystem ps;
            internal InheritVelocityModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.Get("iv.enabled", false); set => ps.Set("iv.enabled", value); }
            public ParticleSystemInheritVelocityMode mode { get => ps.Get("iv.mode", ParticleSystemInheritVelocityMode.Initial); set => ps.Set("iv.mode", value); }
            public MinMaxCurve curve { get => ps.Get("iv.curve", new MinMaxCurve(0f)); set => ps.Set("iv.curve", value); }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem ps;
            internal NoiseModule(ParticleSystem ps) { this.ps = ps; }
            private void S(string k, object v) => ps.Set("noise." + k, v);

            public bool enabled { get => ps.Get("noise.enabled", false); set => S("enabled", value); }
            public MinMaxCurve strength { get => ps.Get("noise.strength", new MinMaxCurve(1f)); set => S("strength", value); }
            public float frequency { get => ps.Get("noise.frequency", 0.5f); set => S("frequency", value); }
            public MinMaxCurve scrollSpeed { get => ps.Get("noise.scrollSpeed", new MinMaxCurve(0f)); set => S("scrollSpeed", value); }
            public bool damping { get => ps.Get("noise.damping", true); set => S("damping", value); }
            public int octaveCount { get => ps.Get("noise.octaveCount", 1); set => S("octaveCount", value); }
            public ParticleSystemNoiseQuality quality { get => ps.Get("noise.quality", ParticleSystemNoiseQuality.High); set => S("quality", value); }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem ps;
            internal TrailModule(ParticleSystem ps) { this.ps = ps; }
            private void S(string k, object v) => ps.Set("trail." + k, v);

            public bool enabled { get => ps.Get("trail.enabled", false); set => S("enabled", value); }
            public ParticleSystemTrailMode mode { get => ps.Get("trail.mode", ParticleSystemTrailMode.PerParticle); set => S("mode", value); }
            public float ratio { get => ps.Get("trail.ratio", 1f); set => S("ratio", value); }
            public MinMaxCurve lifetime { get => ps.Get("trail.lifetime", new MinMaxCurve(1f)); set => S("lifetime", value); }
            public float lifetimeMultiplier { get => lifetime.constantMax; set { var c = lifetime; c.constantMax = value; if (c.mode == ParticleSystemCurveMode.Constant) c.constantMin = value; c.curveMultiplier = value; lifetime = c; } }
            public float minVertexDistance { get => ps.Get("trail.minVertexDistance", 0.2f); set => S("minVertexDistance", value); }
            public ParticleSystemTrailTextureMode textureMode { get => ps.Get("trail.textureMode", ParticleSystemTrailTextureMode.Stretch); set => S("textureMode", value); }
            public bool worldSpace { get => ps.Get("trail.worldSpace", false); set => S("worldSpace", value); }
            public bool dieWithParticles { get => ps.Get("trail.dieWithParticles", true); set => S("dieWithParticles", value); }
            public bool sizeAffectsWidth { get => ps.Get("trail.sizeAffectsWidth", true); set => S("sizeAffectsWidth", value); }
            public bool sizeAffectsLifetime { get => ps.Get("trail.sizeAffectsLifetime", false); set => S("sizeAffectsLifetime", value); }
            public bool inheritParticleColor { get => ps.Get("trail.inheritParticleColor", true); set => S("inheritParticleColor", value); }
            public MinMaxGradient colorOverTrail { get => ps.Get("trail.colorOverTrail", new MinMaxGradient(Color.white)); set => S("colorOverTrail", value); }
            public MinMaxCurve widthOverTrail { get => ps.Get("trail.widthOverTrail", new MinMaxCurve(1f)); set => S("widthOverTrail", value); }
            public int ribbonCount { get => ps.Get("trail.ribbonCount", 1); set => S("ribbonCount", value); }
        }

        public struct TextureSheetAnimationModule
        {
            private readonly ParticleSystem ps;
            internal TextureSheetAnimationModule(ParticleSystem ps) { this.ps = ps; }
            private void S(string k, object v) => ps.Set("tsa." + k, v);

            public bool enabled { get => ps.Get("tsa.enabled", false); set => S("enabled", value); }
            public ParticleSystemAnimationMode mode { get => ps.Get("tsa.mode", ParticleSystemAnimationMode.Grid); set => S("mode", value); }
            public int numTilesX { get => ps.Get("tsa.numTilesX", 1); set => S("numTilesX", value); }
            public int numTilesY { get => ps.Get("tsa.numTilesY", 1); set => S("numTilesY", value); }
            public ParticleSystemAnimationType animation { get => ps.Get("tsa.animation", ParticleSystemAnimationType.WholeSheet); set => S("animation", value); }
            public ParticleSystemAnimationRowMode rowMode { get => ps.Get("tsa.rowMode", ParticleSystemAnimationRowMode.Custom); set => S("rowMode", value); }
            public int rowIndex { get => ps.Get("tsa.rowIndex", 0); set => S("rowIndex", value); }
            public MinMaxCurve frameOverTime { get => ps.Get("tsa.frameOverTime", new MinMaxCurve(0f)); set => S("frameOverTime", value); }
            public int cycleCount { get => ps.Get("tsa.cycleCount", 1); set => S("cycleCount", value); }
        }

        public struct SubEmittersModule
        {
            private readonly ParticleSystem ps;
            internal SubEmittersModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.Get("sub.enabled", false); set => ps.Set("sub.enabled", value); }

            /// <summary>
            /// The type, properties and probability are ignored, and sub-emitters never spawn in
            /// this stub, unlike Unity, which triggers them on birth, collision or death.
            /// </summary>
            public void AddSubEmitter(ParticleSystem subEmitter, ParticleSystemSubEmitterType type, ParticleSystemSubEmitterProperties properties, float emitProbability)
            {
                var list = ps.Get("sub.list", new List<ParticleSystem>());
                list.Add(subEmitter);
                ps.Set("sub.list", list);
            }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public Material trailMaterial { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }
}
