// Stand-in for Unity's particle systems: they keep their settings, play state, emission rate and a
// count of the particles emitted, and simulate and draw nothing.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public enum ParticleSystemSimulationSpace
    {
        Local,
        World
    }

    public enum ParticleSystemShapeType
    {
        Sphere
    }

    public enum ParticleSystemRenderMode
    {
        Billboard
    }

    public class ParticleSystemRenderer : Renderer
    {
        public Material sharedMaterial;
        public ParticleSystemRenderMode renderMode;
    }

    public class ParticleSystem : Component
    {
        public readonly MainModule main = new MainModule();
        public readonly EmissionModule emission = new EmissionModule();
        public readonly ShapeModule shape = new ShapeModule();
        public readonly SizeOverLifetimeModule sizeOverLifetime = new SizeOverLifetimeModule();
        public bool isPlaying;
        /// <summary>
        /// Particles emitted since the system was last cleared.
        /// </summary>
        public int emittedCount;

        public void Play()
        {
            isPlaying = true;
        }

        /// <summary>
        /// withChildren is ignored here, whereas Unity also stops child systems. A clear here only
        /// zeroes emittedCount, a field Unity's class does not have.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) emittedCount = 0;
        }

        public void Emit(int count)
        {
            emittedCount += count;
        }

        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;
            public AnimationCurve curve;

            public MinMaxCurve(float constant)
            {
                constantMin = constant;
                constantMax = constant;
                curve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
                curve = null;
            }

            /// <summary>
            /// In Unity this constructor stores the multiplier as curveMultiplier in curve mode,
            /// not as constantMin and constantMax.
            /// </summary>
            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                constantMin = multiplier;
                constantMax = multiplier;
                this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        public struct MinMaxGradient
        {
            public Color colorMin;
            public Color colorMax;

            public MinMaxGradient(Color min, Color max)
            {
                colorMin = min;
                colorMax = max;
            }
        }

        public class MainModule
        {
            public bool playOnAwake;
            public bool loop;
            public float duration;
            public MinMaxCurve startLifetime;
            public MinMaxCurve startSpeed;
            public MinMaxCurve startSize;
            public MinMaxGradient startColor;
            public float gravityModifier;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles;
        }

        public class EmissionModule
        {
            public bool enabled;
            public MinMaxCurve rateOverTime;
        }

        public class ShapeModule
        {
            public bool enabled;
            public ParticleSystemShapeType shapeType;
            public float radius;
        }

        public class SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size;
        }
    }
}
