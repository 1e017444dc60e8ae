// Stand-in for the engine's particle system: modules as data; Play, Stop, Clear and Emit draw nothing here.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Keeps each system's settings in one Data object. Every module property returns a small
    /// struct that reads and writes that shared Data, so a change made through a copied module
    /// still reaches the system.
    /// </summary>
    public enum ParticleSystemSimulationSpace
    {
        Local,
        World,
        Custom
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        [Serializable]
        internal sealed class Data
        {
            internal ParticleSystemSimulationSpace SimulationSpace;
            internal int MaxParticles = 1000;
            internal bool PlayOnAwake = true;
            internal bool Loop = true;
            internal MinMaxCurve StartSpeed = 5f;
            internal bool EmissionEnabled = true;
            internal bool ShapeEnabled = true;
            internal bool ColorEnabled;
            internal MinMaxGradient LifetimeColor = UnityEngine.Color.white;
            internal bool SizeEnabled;
            internal MinMaxCurve Size = 1f;
            internal bool LimitEnabled;
            internal MinMaxCurve Limit = 1f;
            internal float Dampen;
        }

        internal readonly Data D = new Data();

        public MainModule main => new MainModule(this);

        public EmissionModule emission => new EmissionModule(this);

        public ShapeModule shape => new ShapeModule(this);

        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);

        /// <summary>
        /// Play has an empty body in this stub, so nothing is simulated or drawn, whereas Unity
        /// starts emitting and simulating the system.
        /// </summary>
        public void Play()
        {
        }

        /// <summary>
        /// Stop ignores both arguments and changes nothing here, while Unity halts emission. With
        /// StopEmittingAndClear it also removes live particles, and it applies to child systems
        /// when withChildren is true.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
        }

        /// <summary>
        /// Clear has an empty body here; in Unity it removes all live particles from the system.
        /// </summary>
        public void Clear()
        {
        }

        /// <summary>
        /// Emit ignores emitParams and count in this stub, so no particles appear, whereas Unity
        /// spawns count particles with the given overrides.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
        }

        public struct EmitParams
        {
            private Vector3 pos;
            private Vector3 vel;
            private Color32 color;
            private float size;
            private float lifetime;

            public Vector3 position
            {
                get { return pos; }
                set { pos = value; }
            }

            public Vector3 velocity
            {
                get { return vel; }
                set { vel = value; }
            }

            public Color32 startColor
            {
                get { return color; }
                set { color = value; }
            }

            public float startSize
            {
                get { return size; }
                set { size = value; }
            }

            public float startLifetime
            {
                get { return lifetime; }
                set { lifetime = value; }
            }
        }

        public struct MinMaxCurve
        {
            internal float constant;
            internal AnimationCurve curve;

            public MinMaxCurve(float constant)
            {
                this.constant = constant;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                constant = multiplier;
                this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        public struct MinMaxGradient
        {
            internal Color color;
            internal Gradient gradient;

            public MinMaxGradient(Color color)
            {
                this.color = color;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                color = Color.white;
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }

            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient(gradient);
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystem ps;

            internal MainModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get { return ps.D.SimulationSpace; }
                set { ps.D.SimulationSpace = value; }
            }

            public int maxParticles
            {
                get { return ps.D.MaxParticles; }
                set { ps.D.MaxParticles = value; }
            }

            public bool playOnAwake
            {
                get { return ps.D.PlayOnAwake; }
                set { ps.D.PlayOnAwake = value; }
            }

            public bool loop
            {
                get { return ps.D.Loop; }
                set { ps.D.Loop = value; }
            }

            public MinMaxCurve startSpeed
            {
                get { return ps.D.StartSpeed; }
                set { ps.D.StartSpeed = value; }
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem ps;

            internal EmissionModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled
            {
                get { return ps.D.EmissionEnabled; }
                set { ps.D.EmissionEnabled = value; }
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem ps;

            internal ShapeModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled
            {
                get { return ps.D.ShapeEnabled; }
                set { ps.D.ShapeEnabled = value; }
            }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem ps;

            internal ColorOverLifetimeModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled
            {
                get { return ps.D.ColorEnabled; }
                set { ps.D.ColorEnabled = value; }
            }

            public MinMaxGradient color
            {
                get { return ps.D.LifetimeColor; }
                set { ps.D.LifetimeColor = value; }
            }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem ps;

            internal SizeOverLifetimeModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled
            {
                get { return ps.D.SizeEnabled; }
                set { ps.D.SizeEnabled = value; }
            }

            public MinMaxCurve size
            {
                get { return ps.D.Size; }
                set { ps.D.Size = value; }
            }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem ps;

            internal LimitVelocityOverLifetimeModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled
            {
                get { return ps.D.LimitEnabled; }
                set { ps.D.LimitEnabled = value; }
            }

            public MinMaxCurve limit
            {
                get { return ps.D.Limit; }
                set { ps.D.Limit = value; }
            }

            public float dampen
            {
                get { return ps.D.Dampen; }
                set { ps.D.Dampen = value; }
            }
        }
    }
}
