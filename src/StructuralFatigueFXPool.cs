/*
 * Supplies the particle emitters and renderer tint used to show structural stress. Shared
 * resources are created on first use and reused by every emitter: a procedurally drawn soft round
 * texture, an additive material and an alpha-blended material. Spark and smoke emitters live in
 * two separate stacks. Acquire pops a pooled emitter or builds a new one, parents it to the given
 * transform and activates it. Release stops, clears, detaches and deactivates it before pooling or
 * destroying it. Each Acquire must be paired with a Release of the same kind, and DisposeAll tears
 * down the pools and shared resources.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StructuralFatigue
{
    public static class StructuralFatigueFXPool
    {
        /// <summary>
        /// Limits how many emitters of each kind are built between DisposeAll calls and how many
        /// are kept on each stack. Past the limit, Acquire returns null and callers carry on
        /// without effects.
        /// </summary>
        private const int MaxPooledEmitters = 16;

        private static readonly Stack<ParticleSystem> _sparkPool = new Stack<ParticleSystem>(MaxPooledEmitters);
        private static readonly Stack<ParticleSystem> _smokePool = new Stack<ParticleSystem>(MaxPooledEmitters);

        private static Texture2D _softParticleTex;
        private static Material _sparkMaterial;
        private static Material _smokeMaterial;
        /// <summary>
        /// One property block is reused for every tint call; it is cleared before each use so no
        /// colour from a previous call carries over.
        /// </summary>
        private static readonly MaterialPropertyBlock _sharedPropBlock = new MaterialPropertyBlock();
        private static readonly int _rimColorPropId = Shader.PropertyToID("_RimColor");

        /// <summary>
        /// These count emitters built since the last DisposeAll, not emitters currently alive;
        /// DisposeAll resets them to zero.
        /// </summary>
        private static int _createdSparkCount = 0;
        private static int _createdSmokeCount = 0;

        /// <summary>
        /// Safe to call repeatedly: each resource is built only while its field is null, and
        /// Unity's null check also catches ones destroyed elsewhere. The texture is created before
        /// the materials because both materials use it as their main texture.
        /// </summary>
        private static void EnsureSharedResources()
        {
            if (_softParticleTex == null)
            {
                _softParticleTex = CreateSoftRadialTexture(32);
            }

            if (_sparkMaterial == null)
            {
                // Material Additive optimizado para destellos mecánicos calientes
                Shader additiveShader = Shader.Find("Legacy Shaders/Particles/Additive");
                if (additiveShader == null) additiveShader = Shader.Find("Particles/Additive");
                if (additiveShader == null) additiveShader = Shader.Find("Sprites/Default");

                _sparkMaterial = new Material(additiveShader);
                _sparkMaterial.hideFlags = HideFlags.HideAndDontSave;
                _sparkMaterial.mainTexture = _softParticleTex;
            }

            if (_smokeMaterial == null)
            {
                // Material AlphaBlended para humo de fatiga/pérdida de eficiencia material
                Shader alphaShader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
                if (alphaShader == null) alphaShader = Shader.Find("Particles/Alpha Blended");
                if (alphaShader == null) alphaShader = Shader.Find("Sprites/Default");

                _smokeMaterial = new Material(alphaShader);
                _smokeMaterial.hideFlags = HideFlags.HideAndDontSave;
                _smokeMaterial.mainTexture = _softParticleTex;
            }
        }

        /// <summary>
        /// Draws white pixels whose alpha falls with the square of the distance from the centre,
        /// reaching zero at the edge of the inscribed circle. For size 32 the centre is 15.5. Pixel
        /// (15,15) lies about 0.05 of a radius away and gets alpha near 0.91, while every corner
        /// pixel is beyond one radius and gets 0.
        /// </summary>
        private static Texture2D CreateSoftRadialTexture(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp
            };

            float halfSize = (size - 1) * 0.5f;
            // The Max guard keeps sizes 1 and 2 from dividing by zero or by a tiny half-size.
            float invHalf = 1.0f / Mathf.Max(1f, halfSize);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - halfSize) * invHalf;
                    float dy = (y - halfSize) * invHalf;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha = Mathf.Clamp01(1.0f - dist);
                    alpha = alpha * alpha; // Drop-off cuadrático suave

                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            // Uploads the pixels without mipmaps and marks the texture as no longer readable, so
            // SetPixel cannot be used on it afterwards.
            tex.Apply(false, true);
            return tex;
        }

        public static ParticleSystem AcquireSparkEmitter(Transform parent)
        {
            if (parent == null) return null;
            EnsureSharedResources();

            ParticleSystem ps = null;
            // Popping skips entries that Unity reports as null, such as emitters destroyed along
            // with a former parent, so a dead object is not handed out.
            while (_sparkPool.Count > 0 && ps == null)
            {
                ps = _sparkPool.Pop();
            }

            if (ps == null)
            {
                // The limit compares creations, not live emitters, so once sixteen have been
                // built, a request with an empty stack gets null.
                if (_createdSparkCount >= MaxPooledEmitters) return null;
                ps = CreateSparkEmitter();
                _createdSparkCount++;
            }

            Transform psTransform = ps.transform;
            // Parenting without keeping the world position, then zeroing local position and
            // rotation, places the emitter at the part's origin wherever it was last used.
            psTransform.SetParent(parent, false);
            psTransform.localPosition = Vector3.zero;
            psTransform.localRotation = Quaternion.identity;

            ps.gameObject.SetActive(true);
            return ps;
        }

        public static ParticleSystem AcquireSmokeEmitter(Transform parent)
        {
            if (parent == null) return null;
            EnsureSharedResources();

            ParticleSystem ps = null;
            while (_smokePool.Count > 0 && ps == null)
            {
                ps = _smokePool.Pop();
            }

            if (ps == null)
            {
                if (_createdSmokeCount >= MaxPooledEmitters) return null;
                ps = CreateSmokeEmitter();
                _createdSmokeCount++;
            }

            Transform psTransform = ps.transform;
            psTransform.SetParent(parent, false);
            psTransform.localPosition = Vector3.zero;
            psTransform.localRotation = Quaternion.identity;

            ps.gameObject.SetActive(true);
            return ps;
        }

        public static void ReleaseSparkEmitter(ParticleSystem ps)
        {
            if (ps == null) return;

            // Stopping with clear removes particles still in flight, so a reused emitter does not
            // carry old sparks to its next part. Detaching keeps the emitter from being destroyed
            // along with its former parent.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ps.transform.SetParent(null, false);
            ps.gameObject.SetActive(false);

            // Once sixteen emitters are pooled, a further released one is destroyed instead of
            // kept.
            if (_sparkPool.Count < MaxPooledEmitters)
            {
                _sparkPool.Push(ps);
            }
            else
            {
                UnityEngine.Object.Destroy(ps.gameObject);
            }
        }

        public static void ReleaseSmokeEmitter(ParticleSystem ps)
        {
            if (ps == null) return;

            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ps.transform.SetParent(null, false);
            ps.gameObject.SetActive(false);

            if (_smokePool.Count < MaxPooledEmitters)
            {
                _smokePool.Push(ps);
            }
            else
            {
                UnityEngine.Object.Destroy(ps.gameObject);
            }
        }

        /// <summary>
        /// Sparks come only from these explicit bursts, because the emitter's emission module is
        /// left disabled.
        /// </summary>
        public static void EmitSparks(ParticleSystem ps, int count)
        {
            if (ps == null || count <= 0) return;
            ps.Emit(count);
        }

        /// <summary>
        /// Rates at or below 0.01 per second switch emission off and stop emitting without
        /// clearing, so existing smoke drifts out rather than vanishing. Higher rates re-enable
        /// emission, set the rate and start playback if needed. Checking the current state first
        /// avoids redundant writes on every physics step.
        /// </summary>
        public static void SetSmokeEmissionRate(ParticleSystem ps, float particlesPerSecond)
        {
            if (ps == null) return;

            ParticleSystem.EmissionModule emission = ps.emission;
            if (particlesPerSecond <= 0.01f)
            {
                if (emission.enabled) emission.enabled = false;
                if (ps.isPlaying) ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
            else
            {
                if (!emission.enabled) emission.enabled = true;
                emission.rateOverTime = particlesPerSecond;
                if (!ps.isPlaying) ps.Play();
            }
        }

        /// <summary>
        /// Scales a fixed colour by intensity and writes it to the _RimColor property of every
        /// renderer: orange for thermal stress, red for plain fatigue. For example, intensity 0.5
        /// with isThermal gives (0.5, 0.19, 0.04). Intensity at or below 0.01 removes the property
        /// block instead, returning the renderers to their material's values.
        /// </summary>
        public static void ApplyVisualStressTint(Renderer[] renderers, float intensity, bool isThermal)
        {
            if (renderers == null || renderers.Length == 0) return;

            if (intensity <= 0.01f)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer r = renderers[i];
                    if (r != null) r.SetPropertyBlock(null);
                }
                return;
            }

            // Color falso de estrés térmico (naranja/ámbar) o fatiga pura (rojo metálico)
            Color stressColor = isThermal
                ? new Color(1.0f * intensity, 0.38f * intensity, 0.08f * intensity, 1.0f)
                : new Color(0.95f * intensity, 0.15f * intensity, 0.12f * intensity, 1.0f);

            _sharedPropBlock.Clear();
            _sharedPropBlock.SetColor(_rimColorPropId, stressColor);

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r != null)
                {
                    r.SetPropertyBlock(_sharedPropBlock);
                }
            }
        }

        /// <summary>
        /// Destroys only emitters sitting in the pools, so emitters still held by a caller must be
        /// released first; the kernel does this by clearing its cache before calling here.
        /// Resetting the creation counts lets the next Acquire build new emitters. Destroying the
        /// shared texture and materials makes EnsureSharedResources rebuild them on demand.
        /// </summary>
        public static void DisposeAll()
        {
            while (_sparkPool.Count > 0)
            {
                ParticleSystem ps = _sparkPool.Pop();
                if (ps != null) UnityEngine.Object.Destroy(ps.gameObject);
            }

            while (_smokePool.Count > 0)
            {
                ParticleSystem ps = _smokePool.Pop();
                if (ps != null) UnityEngine.Object.Destroy(ps.gameObject);
            }

            _createdSparkCount = 0;
            _createdSmokeCount = 0;

            if (_sparkMaterial != null)
            {
                UnityEngine.Object.Destroy(_sparkMaterial);
                _sparkMaterial = null;
            }

            if (_smokeMaterial != null)
            {
                UnityEngine.Object.Destroy(_smokeMaterial);
                _smokeMaterial = null;
            }

            if (_softParticleTex != null)
            {
                UnityEngine.Object.Destroy(_softParticleTex);
                _softParticleTex = null;
            }
        }

        /// <summary>
        /// Builds an inactive, non-looping emitter with emission off, so it produces particles only
        /// through EmitSparks. World simulation space lets sparks follow their own path instead of
        /// moving with the part, and at most 48 are alive at once. The renderer takes the shared
        /// spark material, so EnsureSharedResources must run first.
        /// </summary>
        private static ParticleSystem CreateSparkEmitter()
        {
            GameObject go = new GameObject("SF_SparkEmitter")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            ParticleSystem ps = go.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = 1.0f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.18f, 0.42f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2.2f, 5.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.85f, 0.35f, 1f), new Color(1f, 0.45f, 0.12f, 1f));
            main.gravityModifier = 0.65f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 48;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = false;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.35f;

            ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
            if (rend != null)
            {
                rend.sharedMaterial = _sparkMaterial;
                rend.renderMode = ParticleSystemRenderMode.Billboard;
            }

            go.SetActive(false);
            return ps;
        }

        /// <summary>
        /// Built like the spark emitter, but looping on a 2 second cycle, with a slight upward
        /// drift from negative gravity and up to 64 particles. Emission stays off until
        /// SetSmokeEmissionRate turns it on. The size curve scales the start size from 0.5 to 1.8
        /// over each particle's life, so a 0.3 puff grows from 0.15 to 0.54.
        /// </summary>
        private static ParticleSystem CreateSmokeEmitter()
        {
            GameObject go = new GameObject("SF_SmokeEmitter")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            ParticleSystem ps = go.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.duration = 2.0f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.75f, 1.35f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.3f, 0.75f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.85f, 0.88f, 0.9f, 0.35f), new Color(0.35f, 0.35f, 0.38f, 0.25f));
            main.gravityModifier = -0.1f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 64;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = false;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.45f;

            ParticleSystem.SizeOverLifetimeModule sizeLife = ps.sizeOverLifetime;
            sizeLife.enabled = true;
            AnimationCurve curve = new AnimationCurve();
            curve.AddKey(0f, 0.5f);
            curve.AddKey(1f, 1.8f);
            sizeLife.size = new ParticleSystem.MinMaxCurve(1f, curve);

            ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
            if (rend != null)
            {
                rend.sharedMaterial = _smokeMaterial;
                rend.renderMode = ParticleSystemRenderMode.Billboard;
            }

            go.SetActive(false);
            return ps;
        }
    }
}
