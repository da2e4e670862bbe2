// Stand-in for the Unity engine: particle systems keep their settings; no particle is simulated or drawn.
namespace UnityEngine
{
    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0
    }

    /// <summary>
    /// A particle system. Its modules are views onto the system, as in Unity: setting a value on
    /// a module copy sets it on the system. Nothing is simulated; Play, Stop and Emit only change
    /// what the system reports.
    /// </summary>
    public class ParticleSystem : Component
    {
        // Main module.
        internal bool loop = true;
        internal bool playOnAwake = true;
        internal float duration = 5f;
        internal int maxParticles = 1000;
        internal MinMaxCurve gravityModifier;
        internal MinMaxCurve startLifetime = 5f;
        internal MinMaxCurve startRotation;
        internal MinMaxCurve startSize = 1f;
        internal MinMaxCurve startSpeed = 5f;
        internal MinMaxGradient startColor = Color.white;
        internal ParticleSystemSimulationSpace simulationSpace;

        // Emission module.
        internal MinMaxCurve rateOverTime = 10f;
        internal Burst[] bursts = new Burst[0];

        // Shape module.
        internal float shapeAngle = 25f;
        internal float shapeRadius = 1f;
        internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        internal Vector3 shapeRotation;

        // Colour and size over lifetime.
        internal bool colorOverLifetimeEnabled;
        internal MinMaxGradient colorOverLifetimeColor = Color.white;
        internal bool sizeOverLifetimeEnabled;
        internal MinMaxCurve sizeOverLifetimeSize = 1f;

        /// <summary>Playing, as set by Play and Stop (and playOnAwake when added).</summary>
        internal bool playing = true;

        /// <summary>Particles emitted by Emit since the last clearing Stop; none is ever simulated.</summary>
        internal int emitted;

        public MainModule main
        {
            get { return new MainModule(this); }
        }

        public EmissionModule emission
        {
            get { return new EmissionModule(this); }
        }

        public ShapeModule shape
        {
            get { return new ShapeModule(this); }
        }

        public ColorOverLifetimeModule colorOverLifetime
        {
            get { return new ColorOverLifetimeModule(this); }
        }

        public SizeOverLifetimeModule sizeOverLifetime
        {
            get { return new SizeOverLifetimeModule(this); }
        }

        public void Emit(int count)
        {
            // This only adds to a counter, with no limit from maxParticles. Unity spawns real
            // particles and caps the live count at maxParticles.
            emitted += count;
        }

        public void Play()
        {
            // Only this system's flag is set here. Unity's Play() also plays child systems by
            // default, since withChildren defaults to true.
            playing = true;
        }

        public void Stop()
        {
            // Child systems are left playing and the Emit count is kept. Unity's Stop() defaults
            // to withChildren true and StopEmitting, which stops the children as well and lets
            // live particles finish.
            playing = false;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                emitted = 0;
            if (withChildren)
            {
                foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>())
                {
                    if (child != this)
                        child.Stop(false, stopBehavior);
                }
            }
        }

        /// <summary>As in Unity, a particle system brings its renderer along.</summary>
        internal override void Attached()
        {
            if (gameObject.GetComponent<ParticleSystemRenderer>() == null)
                gameObject.AddComponent<ParticleSystemRenderer>();
        }

        /// <summary>One burst of particles at a time in the cycle.</summary>
        public struct Burst
        {
            internal readonly float time;
            internal readonly short count;

            public Burst(float _time, short _count)
            {
                time = _time;
                count = _count;
            }
        }

        /// <summary>A number that may be a constant, a random range or a curve.</summary>
        public struct MinMaxCurve
        {
            internal readonly float min;
            internal readonly float max;
            internal readonly AnimationCurve curve;

            public MinMaxCurve(float constant)
            {
                min = constant;
                max = constant;
                curve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                this.min = min;
                this.max = max;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                min = multiplier;
                max = multiplier;
                this.curve = curve;
            }

            /// <summary>The constant value (the upper one for a range, the multiplier for a curve).</summary>
            public float constant
            {
                get { return max; }
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        /// <summary>A colour that may be a constant, a random pick between two, or a gradient.</summary>
        public struct MinMaxGradient
        {
            internal readonly Color min;
            internal readonly Color max;
            internal readonly Gradient gradient;

            public MinMaxGradient(Color min, Color max)
            {
                this.min = min;
                this.max = max;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                min = Color.white;
                max = Color.white;
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color, color);
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool loop { get { return system.loop; } set { system.loop = value; } }

            public bool playOnAwake { get { return system.playOnAwake; } set { system.playOnAwake = value; } }

            public float duration { get { return system.duration; } set { system.duration = value; } }

            public int maxParticles { get { return system.maxParticles; } set { system.maxParticles = value; } }

            public MinMaxCurve gravityModifier { get { return system.gravityModifier; } set { system.gravityModifier = value; } }

            public MinMaxCurve startLifetime { get { return system.startLifetime; } set { system.startLifetime = value; } }

            public MinMaxCurve startRotation { get { return system.startRotation; } set { system.startRotation = value; } }

            public MinMaxCurve startSize { get { return system.startSize; } set { system.startSize = value; } }

            public MinMaxCurve startSpeed { get { return system.startSpeed; } set { system.startSpeed = value; } }

            public MinMaxGradient startColor { get { return system.startColor; } set { system.startColor = value; } }

            public ParticleSystemSimulationSpace simulationSpace { get { return system.simulationSpace; } set { system.simulationSpace = value; } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system)
            {
                this.system = system;
            }

            public MinMaxCurve rateOverTime { get { return system.rateOverTime; } set { system.rateOverTime = value; } }

            public void SetBursts(Burst[] bursts)
            {
                system.bursts = bursts == null ? new Burst[0] : (Burst[])bursts.Clone();
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem system;

            internal ShapeModule(ParticleSystem system)
            {
                this.system = system;
            }

            public float angle { get { return system.shapeAngle; } set { system.shapeAngle = value; } }

            public float radius { get { return system.shapeRadius; } set { system.shapeRadius = value; } }

            public ParticleSystemShapeType shapeType { get { return system.shapeType; } set { system.shapeType = value; } }

            public Vector3 rotation { get { return system.shapeRotation; } set { system.shapeRotation = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem system;

            internal ColorOverLifetimeModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled { get { return system.colorOverLifetimeEnabled; } set { system.colorOverLifetimeEnabled = value; } }

            public MinMaxGradient color { get { return system.colorOverLifetimeColor; } set { system.colorOverLifetimeColor = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem system;

            internal SizeOverLifetimeModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled { get { return system.sizeOverLifetimeEnabled; } set { system.sizeOverLifetimeEnabled = value; } }

            public MinMaxCurve size { get { return system.sizeOverLifetimeSize; } set { system.sizeOverLifetimeSize = value; } }
        }
    }

    /// <summary>Draws a particle system; kept, not drawn.</summary>
    public class ParticleSystemRenderer : Renderer
    {
    }
}
