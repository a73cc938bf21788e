/*
 * Runs the fatigue simulation for the active vessel from a flight-scene component that other code
 * reaches through Instance. Each physics step it reads the vessel's G load, dynamic pressure and
 * air density, and derives jerk from the change in G. For every cached part it then computes G,
 * pressure, jerk, thermal and engine-vibration fatigue rates from that part's material profile.
 * The summed rate accumulates into the part module's fatigue and integrity, which drive status
 * text, screen alerts, reduced break forces, particle and tint effects, heatmap highlights and, at
 * zero integrity, detachment. The per-part cache is rebuilt lazily whenever game events mark it
 * dirty, entries are recycled through a static pool, and vessel-wide figures are published as
 * properties for the telemetry window.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StructuralFatigue
{
    /// <summary>
    /// Names the term with the largest fatigue rate on a part in the last step; None means no term
    /// was positive.
    /// </summary>
    public enum StressDriverType
    {
        None          = 0,
        GeeLoad       = 1,
        DynamicPressure= 2,
        Jerk          = 3,
        ThermalReentry= 4,
        EngineVibration= 5
    }

    /// <summary>
    /// Per-part state kept between steps. It holds references resolved once at cache build, plus
    /// last-applied values used to skip writes to joints, renderers and highlights when nothing has
    /// changed enough. Instances are recycled, so Reset must return every field to its unused
    /// state.
    /// </summary>
    public sealed class CachedPartFatigueEntry
    {
        public Part part;
        public StructuralFatigueModule module;
        public StructuralMaterialClass materialClass;
        public MaterialProfileData profile;

        public ModuleEngines cachedEngine;
        public PartResource[] cachedTankResources;
        public int cachedTankResourceCount;
        public Renderer[] cachedRenderers;
        public string cachedTitle;

        /// <summary>
        /// A value of -1 in lastAppliedMultiplier, lastStatusTier or lastHighlightBucket means
        /// nothing has been applied yet, so the next comparison differs and the value is written.
        /// </summary>
        public float lastAppliedMultiplier;
        public float lastThermalSoftening;
        public int lastStatusTier;
        public int lastHighlightBucket;
        public float lastTintIntensity;
        public bool lastTintWasThermal;

        public float lastInstantStressRate;
        public float lastThermalStressRate;
        public StressDriverType dominantDriver;
        public ParticleSystem activeSparkPS;
        public ParticleSystem activeSmokePS;
        public float nextSparkAllowedTime;

        /// <summary>
        /// Effects are released and visuals undone before the references are cleared, because
        /// restoring the highlight needs the part. The -1 sentinels force the next use to apply
        /// fresh values rather than match stale ones.
        /// </summary>
        public void Reset()
        {
            if (activeSparkPS != null)
            {
                StructuralFatigueFXPool.ReleaseSparkEmitter(activeSparkPS);
                activeSparkPS = null;
            }
            if (activeSmokePS != null)
            {
                StructuralFatigueFXPool.ReleaseSmokeEmitter(activeSmokePS);
                activeSmokePS = null;
            }

            if (cachedRenderers != null && lastTintIntensity > 0.01f)
            {
                StructuralFatigueFXPool.ApplyVisualStressTint(cachedRenderers, 0f, false);
            }

            if (part != null && lastHighlightBucket >= 0)
            {
                part.SetHighlightDefault();
            }

            part = null;
            module = null;
            cachedEngine = null;
            cachedTankResources = null;
            cachedTankResourceCount = 0;
            cachedRenderers = null;
            cachedTitle = string.Empty;

            lastAppliedMultiplier = -1f;
            lastThermalSoftening = 0f;
            lastStatusTier = -1;
            lastHighlightBucket = -1;
            lastTintIntensity = 0f;
            lastTintWasThermal = false;
            lastInstantStressRate = 0f;
            lastThermalStressRate = 0f;
            dominantDriver = StressDriverType.None;
            nextSparkAllowedTime = 0f;
        }
    }

    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class StructuralFatigueKernel : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this instance, so
        /// destroying an older kernel does not unset a newer one.
        /// </summary>
        public static StructuralFatigueKernel Instance { get; private set; }

        // Estado Global del Vessel
        public float VesselCurrentG { get; private set; }
        public float VesselDynamicPressureKPa { get; private set; }
        public float VesselPeakSkinTempK { get; private set; }
        public float VesselMeanIntegrity { get; private set; }
        public float VesselWorstIntegrity { get; private set; }
        public string VesselWorstPartTitle { get; private set; }
        public int ActivePartCount { get { return _activeEntries.Count; } }

        /// <summary>
        /// Turning the heatmap off restores default highlights at once. Turning it on takes effect
        /// on the next physics step, when each entry's bucket differs from the -1 left by the
        /// clear.
        /// </summary>
        public bool Heatmap3DEnabled
        {
            get { return _heatmap3DEnabled; }
            set
            {
                if (_heatmap3DEnabled == value) return;
                _heatmap3DEnabled = value;
                if (!_heatmap3DEnabled) ClearAllPartHighlights();
            }
        }

        /// <summary>
        /// Returns the live list rather than a copy, so readers such as the telemetry window must
        /// not modify it and should expect it to be rebuilt.
        /// </summary>
        public List<CachedPartFatigueEntry> ActiveEntries { get { return _activeEntries; } }

        /// <summary>
        /// Both collections are static, so they outlive a single kernel; ClearCache returns entries
        /// to the pool on destroy and on scene change.
        /// </summary>
        private static readonly List<CachedPartFatigueEntry> _activeEntries = new List<CachedPartFatigueEntry>(256);
        private static readonly Stack<CachedPartFatigueEntry> _entryPool = new Stack<CachedPartFatigueEntry>(256);

        private Vessel _trackedVessel;
        private bool _cacheDirty = true;
        private bool _eventsRegistered = false;

        private float _lastVesselG = 0f;
        private bool _hasLastVesselG = false;
        /// <summary>
        /// Seconds of physics steps to skip after a vessel switch, load or unpack; during this time
        /// no fatigue accrues and no jerk history is kept.
        /// </summary>
        private float _physicsSettleTimer = 0.75f;
        private bool _heatmap3DEnabled = false;

        // Constantes estáticas del shared alert cooldown
        private const float AlertCooldownSeconds = 0.35f;
        /// <summary>
        /// Alert timestamps start ten seconds in the past, so the first alert of each colour is
        /// never held back by the cooldown.
        /// </summary>
        private static float _lastYellowAlertTime = -10f;
        private static float _lastRedAlertTime = -10f;

        // Strings cacheados para UI zero-alloc
        private const string StatusOptimal = "<color=#4CAF50>Óptimo</color>";
        private const string StatusFatigued = "<color=#AEEA00>Fatigado</color>";
        private const string StatusDamaged = "<color=#FFD54F>Dañado</color>";
        private const string StatusCritical = "<color=#FF5252>CRÍTICO</color>";
        private const string StatusCollapsed = "<color=#B71C1C>COLAPSADO</color>";

        /// <summary>
        /// Loads configuration before anything reads ProfileAsset, seeds the integrity readouts at
        /// 100% so the UI shows a healthy vessel before the first step, and subscribes to game
        /// events.
        /// </summary>
        public void Awake()
        {
            Instance = this;
            StructuralFatigueConfigManager.EnsureInitialized();
            VesselMeanIntegrity = 100f;
            VesselWorstIntegrity = 100f;
            VesselWorstPartTitle = "-";
            RegisterEvents();
        }

        /// <summary>
        /// Order matters: clearing the cache releases each entry's emitters back into the pool, and
        /// only then does DisposeAll destroy the pooled emitters and shared effect resources.
        /// </summary>
        public void OnDestroy()
        {
            UnregisterEvents();
            ClearCache();
            StructuralFatigueFXPool.DisposeAll();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// The flag prevents double subscription, which would make each handler run twice per
        /// event.
        /// </summary>
        private void RegisterEvents()
        {
            if (_eventsRegistered) return;

            GameEvents.onVesselChange.Add(OnVesselChanged);
            GameEvents.onVesselLoaded.Add(OnVesselLoaded);
            GameEvents.onVesselWasModified.Add(OnVesselWasModified);
            GameEvents.onVesselGoOffRails.Add(OnVesselGoOffRails);
            GameEvents.onVesselGoOnRails.Add(OnVesselGoOnRails);
            GameEvents.onPartDie.Add(OnPartDie);
            GameEvents.onGameSceneLoadRequested.Add(OnSceneLoadRequested);

            _eventsRegistered = true;
        }

        private void UnregisterEvents()
        {
            if (!_eventsRegistered) return;

            GameEvents.onVesselChange.Remove(OnVesselChanged);
            GameEvents.onVesselLoaded.Remove(OnVesselLoaded);
            GameEvents.onVesselWasModified.Remove(OnVesselWasModified);
            GameEvents.onVesselGoOffRails.Remove(OnVesselGoOffRails);
            GameEvents.onVesselGoOnRails.Remove(OnVesselGoOnRails);
            GameEvents.onPartDie.Remove(OnPartDie);
            GameEvents.onGameSceneLoadRequested.Remove(OnSceneLoadRequested);

            _eventsRegistered = false;
        }

        /// <summary>
        /// A vessel switch rebuilds the cache, forgets the last G so no false jerk is computed
        /// across vessels, and restarts the settle delay.
        /// </summary>
        private void OnVesselChanged(Vessel v)
        {
            _trackedVessel = v;
            _cacheDirty = true;
            _hasLastVesselG = false;
            _physicsSettleTimer = 0.75f;
        }

        /// <summary>
        /// Loads of other vessels are ignored; only the active vessel resets tracking.
        /// </summary>
        private void OnVesselLoaded(Vessel v)
        {
            if (v != null && v == FlightGlobals.ActiveVessel)
            {
                _trackedVessel = v;
                _cacheDirty = true;
                _hasLastVesselG = false;
                _physicsSettleTimer = 0.75f;
            }
        }

        private void OnVesselWasModified(Vessel v)
        {
            if (v != null && v == _trackedVessel)
            {
                _cacheDirty = true;
            }
        }

        private void OnVesselGoOffRails(Vessel v)
        {
            if (v != null && v == _trackedVessel)
            {
                _hasLastVesselG = false;
                // Keeps any longer delay already running, otherwise waits at least
                // AlertCooldownSeconds (0.35 s) of physics before fatigue resumes. The cache is
                // rebuilt on the next step.
                _physicsSettleTimer = Mathf.Max(_physicsSettleTimer, AlertCooldownSeconds);
                _cacheDirty = true;
            }
        }

        private void OnVesselGoOnRails(Vessel v)
        {
            if (v != null && v == _trackedVessel)
            {
                _hasLastVesselG = false;
                // Packed vessels get no fatigue updates, so their running sparks and smoke are
                // returned to the pool rather than left emitting.
                ReleaseAllActiveFX();
            }
        }

        /// <summary>
        /// Any part death on the tracked vessel schedules a rebuild, so dead parts leave the cache.
        /// </summary>
        private void OnPartDie(Part p)
        {
            if (p != null && p.vessel == _trackedVessel)
            {
                _cacheDirty = true;
            }
        }

        /// <summary>
        /// Tears down entries and effects before the scene changes, since both refer to parts and
        /// objects of the flight scene.
        /// </summary>
        private void OnSceneLoadRequested(GameScenes scene)
        {
            ClearCache();
            StructuralFatigueFXPool.DisposeAll();
        }

        /// <summary>
        /// Each entry is reset before being pooled, which releases its emitters, clears its tint
        /// and highlight, and drops its part references.
        /// </summary>
        private static void ClearCache()
        {
            for (int i = 0; i < _activeEntries.Count; i++)
            {
                CachedPartFatigueEntry entry = _activeEntries[i];
                if (entry != null)
                {
                    entry.Reset();
                    _entryPool.Push(entry);
                }
            }
            _activeEntries.Clear();
        }

        /// <summary>
        /// Releases effects without discarding entries, so the cache itself stays valid while the
        /// vessel is on rails.
        /// </summary>
        private static void ReleaseAllActiveFX()
        {
            for (int i = 0; i < _activeEntries.Count; i++)
            {
                CachedPartFatigueEntry entry = _activeEntries[i];
                if (entry == null) continue;

                if (entry.activeSparkPS != null)
                {
                    StructuralFatigueFXPool.ReleaseSparkEmitter(entry.activeSparkPS);
                    entry.activeSparkPS = null;
                }
                if (entry.activeSmokePS != null)
                {
                    StructuralFatigueFXPool.ReleaseSmokeEmitter(entry.activeSmokePS);
                    entry.activeSmokePS = null;
                }
            }
        }

        /// <summary>
        /// Setting the bucket back to -1 lets the heatmap reapply colours if it is switched on
        /// again.
        /// </summary>
        private static void ClearAllPartHighlights()
        {
            for (int i = 0; i < _activeEntries.Count; i++)
            {
                CachedPartFatigueEntry entry = _activeEntries[i];
                if (entry != null && entry.part != null && entry.lastHighlightBucket >= 0)
                {
                    entry.part.SetHighlightDefault();
                    entry.lastHighlightBucket = -1;
                }
            }
        }

        /// <summary>
        /// Builds an entry for every live part on the tracked vessel that carries a
        /// StructuralFatigueModule; parts without one are not simulated. For each part it
        /// classifies the material and copies the profile into the entry and onto the module. It
        /// then caches the engine, tank resources, renderers and title, records the original break
        /// strengths, and applies the current weakening so the joints match the saved integrity at
        /// once. The dirty flag is cleared at the start, so the rebuild runs once per dirty mark.
        /// </summary>
        private void RebuildVesselCache()
        {
            ClearCache();
            _cacheDirty = false;

            if (_trackedVessel == null)
                _trackedVessel = FlightGlobals.ActiveVessel;

            if (_trackedVessel == null || _trackedVessel.Parts == null)
                return;

            List<Part> parts = _trackedVessel.Parts;
            int len = parts.Count;
            for (int i = 0; i < len; i++)
            {
                Part p = parts[i];
                if (p == null || p.State == PartStates.DEAD) continue;

                StructuralFatigueModule module = FindFatigueModuleNoAlloc(p);
                if (module == null) continue;

                // Recycled entries are reset again even though ClearCache already reset them,
                // because a newly constructed entry starts with zero-valued fields and Reset
                // brings it to the -1 sentinels.
                CachedPartFatigueEntry entry = _entryPool.Count > 0 ? _entryPool.Pop() : new CachedPartFatigueEntry();
                entry.Reset();

                entry.part = p;
                entry.module = module;
                entry.materialClass = StructuralFatigueConfigManager.ClassifyPart(p);

                MaterialProfileData profile;
                StructuralFatigueConfigManager.GetMaterialProfile(entry.materialClass, out profile);
                entry.profile = profile;

                // Configurar umbrales base en el module KSP manteniendo compatibilidad legacy
                module.geeThreshold = profile.geeThreshold;
                module.dynPressureThresholdkPa = profile.dynPressureThresholdkPa;
                module.jerkThreshold = profile.jerkThreshold;
                module.maxFatigue = profile.maxFatigue;
                module.physicsWarpJerkDamping = profile.physicsWarpJerkDamping;

                // Suprimir control ingenuo heredado para no duplicar fatiga G/Max-Q/Jerk en el kernel central
                module.fatigueRatePerG = 0f;
                module.fatigueRatePerKPa = 0f;
                module.fatigueRatePerJerk = 0f;

                // Referencias de vibración de motor
                if (p.Modules != null)
                {
                    // Only the first engine module is cached; later engine modules on the same
                    // part add no vibration.
                    for (int moduleCount = p.Modules.Count, k = 0; k < moduleCount; k++)
                    {
                        ModuleEngines e = p.Modules[k] as ModuleEngines;
                        if (e != null)
                        {
                            entry.cachedEngine = e;
                            break;
                        }
                    }
                }

                // Recursos de tanque
                if (entry.materialClass == StructuralMaterialClass.PressurizedTank && p.Resources != null && p.Resources.Count > 0)
                {
                    int resCount = p.Resources.Count;
                    // The array is sized for all resources, but only resources with capacity are
                    // stored, and the count records how many slots are filled. For example, three
                    // resources of which one has zero capacity give a count of 2.
                    entry.cachedTankResources = new PartResource[resCount];
                    int count = 0;
                    for (int r = 0; r < resCount; r++)
                    {
                        PartResource res = p.Resources[r];
                        if (res != null && res.maxAmount > 0.0)
                        {
                            entry.cachedTankResources[count++] = res;
                        }
                    }
                    entry.cachedTankResourceCount = count;
                }

                // Renderers de visualización (incluyendo hijos)
                List<Renderer> rendList = p.FindModelComponents<Renderer>();
                if (rendList != null && rendList.Count > 0)
                {
                    // Includes renderers on child model objects; a part with none gets no tint.
                    entry.cachedRenderers = rendList.ToArray();
                }

                // Título cacheado seguro
                if (p.partInfo != null && !string.IsNullOrEmpty(p.partInfo.title))
                {
                    entry.cachedTitle = p.partInfo.title;
                }
                else
                {
                    entry.cachedTitle = !string.IsNullOrEmpty(p.name) ? p.name : "Componente";
                }

                // Capturar resistencias de ruptura balística originales
                CaptureOriginalStrengthsIfNeeded(entry);
                // Forced, so break forces are written from the saved integrity straight away. For
                // example, a part loaded at 40% integrity starts at about 0.82 of its original
                // strength.
                ApplyStrengthWeakening(entry, true);

                SyncStatusTier(entry);
                _activeEntries.Add(entry);
            }
        }

        /// <summary>
        /// Returns the first StructuralFatigueModule on the part, or null; the indexed loop avoids
        /// allocating a result list.
        /// </summary>
        private static StructuralFatigueModule FindFatigueModuleNoAlloc(Part p)
        {
            if (p.Modules == null) return null;
            int len = p.Modules.Count;
            for (int i = 0; i < len; i++)
            {
                StructuralFatigueModule m = p.Modules[i] as StructuralFatigueModule;
                if (m != null) return m;
            }
            return null;
        }

        /// <summary>
        /// First follows any change of active vessel and rebuilds the cache if dirty. It then skips
        /// packed vessels, high time warp, zero-length steps and the settle delay, each of which
        /// also discards the last G so jerk is not measured across a gap. Only after that are
        /// vessel readings taken, each entry updated, and vessel-wide statistics published.
        /// </summary>
        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            Vessel activeVessel = FlightGlobals.ActiveVessel;
            if (activeVessel == null) return;

            if (_trackedVessel != activeVessel)
            {
                _trackedVessel = activeVessel;
                _cacheDirty = true;
                _hasLastVesselG = false;
                _physicsSettleTimer = 0.75f;
            }

            if (_cacheDirty)
            {
                RebuildVesselCache();
            }

            if (!_trackedVessel.loaded || _trackedVessel.packed)
            {
                _hasLastVesselG = false;
                return;
            }

            // On-rails warp provides no usable physics, so fatigue pauses entirely while it runs.
            if (TimeWarp.fetch != null && TimeWarp.WarpMode == TimeWarp.Modes.HIGH && TimeWarp.CurrentRate > 1.01f)
            {
                _hasLastVesselG = false;
                return;
            }

            float dt = TimeWarp.fixedDeltaTime;
            if (dt <= 0.00001f) return;

            if (_physicsSettleTimer > 0f)
            {
                _physicsSettleTimer -= dt;
                _hasLastVesselG = false;
                return;
            }

            float currentG = (float)_trackedVessel.geeForce;
            // A non-finite G aborts the step, while non-finite pressure or density falls back to 0
            // and the step continues.
            if (float.IsNaN(currentG) || float.IsInfinity(currentG)) return;

            float currentQkPa = (float)_trackedVessel.dynamicPressurekPa;
            if (float.IsNaN(currentQkPa) || float.IsInfinity(currentQkPa)) currentQkPa = 0f;

            float atmDensity = (float)_trackedVessel.atmDensity;
            if (float.IsNaN(atmDensity) || float.IsInfinity(atmDensity)) atmDensity = 0f;

            // Jerk is the change in G per second between consecutive steps: 3.0 G then 3.5 G with
            // a 0.02 s step gives 25 G/s, and during physics warp it is scaled by 0.35 to 8.75.
            // The first step after a reset only stores G and reports zero jerk.
            float jerk = 0f;
            if (!_hasLastVesselG)
            {
                _lastVesselG = currentG;
                _hasLastVesselG = true;
            }
            else
            {
                jerk = Mathf.Abs(currentG - _lastVesselG) / dt;
                if (TimeWarp.fetch != null && TimeWarp.WarpMode == TimeWarp.Modes.LOW && TimeWarp.CurrentRate > 1.01f)
                {
                    jerk *= 0.35f;
                }
                _lastVesselG = currentG;
            }

            VesselCurrentG = currentG;
            VesselDynamicPressureKPa = currentQkPa;

            // Reading ProfileAsset also initializes configuration if needed.
            StructuralFatigueProfileAsset settings = StructuralFatigueConfigManager.ProfileAsset;
            float globalDiff = settings.globalDifficultyMultiplier;

            // Unscaled time drives FX and alert timing, so cooldowns follow real time regardless
            // of warp.
            float nowUnscaled = Time.unscaledTime;
            float sumIntegrity = 0f;
            int countedParts = 0;
            // Starts at 100 and "-" so a vessel with no cached parts reports a healthy worst part.
            float worstIntegrity = 100f;
            string worstTitle = "-";
            float maxSkinTemp = 0f;

            int entryCount = _activeEntries.Count;
            for (int ei = 0; ei < entryCount; ei++)
            {
                CachedPartFatigueEntry entry = _activeEntries[ei];
                if (entry == null || entry.part == null || entry.module == null) continue;
                if (entry.part.State == PartStates.DEAD) continue;

                StructuralFatigueModule module = entry.module;
                Part pPart = entry.part;

                // Joint save para piezas acopladas post-spawn
                if (!module.hasSavedJointStrength && pPart.parent != null && pPart.attachJoint != null)
                {
                    // Parts attached after the cache was built get their joint strength captured
                    // on the first step that has both a parent and an attach joint.
                    CaptureOriginalStrengthsIfNeeded(entry);
                }

                float skinTemp = (float)pPart.skinTemperature;
                if (skinTemp > maxSkinTemp) maxSkinTemp = skinTemp;

                // Failed parts accrue no further fatigue. They count toward the average as 0 and
                // set the worst integrity to 0, so the reported worst part is the last failed
                // entry in list order.
                if (module.hasFailed)
                {
                    countedParts++;
                    worstIntegrity = 0f;
                    worstTitle = entry.cachedTitle;
                    entry.lastInstantStressRate = 0f;
                    entry.lastThermalStressRate = 0f;
                    entry.dominantDriver = StressDriverType.None;

                    UpdateEntryVisuals(entry, settings, nowUnscaled, 0f, 0f);
                    continue;
                }

                MaterialProfileData profile = entry.profile;

                // 1. Factor de llenado de tanques
                float fillMultiplier = 1f;
                // Only tanks with cached resources are amplified. For example, amplifier 0.45 at
                // half fill gives 1 + 0.45 × 0.5 = 1.225.
                if (entry.materialClass == StructuralMaterialClass.PressurizedTank && entry.cachedTankResourceCount > 0)
                {
                    fillMultiplier = 1f + (profile.tankFillAmplifier * ComputeTankFillRatioNoAlloc(entry));
                }

                // 2. G Fatigue = max(0, G - UmbralG)^gExp * rateG * mult
                float excessG = currentG - profile.geeThreshold;
                float gFatigue = 0f;
                // For a full tank (threshold 4.0 G, exponent 1.5, rate 0.38, fill multiplier 1.45)
                // at 6.5 G: 2.5^1.5 ≈ 3.95, × 0.38 ≈ 1.50, × 1.45 ≈ 2.18 fatigue per second before
                // the difficulty multiplier.
                if (excessG > 0f)
                {
                    gFatigue = Mathf.Pow(excessG, profile.geeExponent) * profile.fatigueRatePerG * fillMultiplier;
                }

                // 3. Q Fatigue = max(0, Q - UmbralQ)^qExp * rateQ
                float effectivePress = pPart.ShieldedFromAirstream ? 0f : currentQkPa;
                // Parts shielded from the airstream take no pressure fatigue, whatever the
                // vessel's dynamic pressure.
                float excessQ = effectivePress - profile.dynPressureThresholdkPa;
                float qFatigue = 0f;
                if (excessQ > 0f)
                {
                    qFatigue = Mathf.Pow(excessQ, profile.qExponent) * profile.fatigueRatePerKPa;
                }

                // 4. Jerk Fatigue = max(0, Jerk - UmbralJerk)^jerkExp * rateJerk
                float excessJerk = jerk - profile.jerkThreshold;
                float jerkFatigue = 0f;
                if (excessJerk > 0f)
                {
                    jerkFatigue = Mathf.Pow(excessJerk, profile.jerkExponent) * profile.fatigueRatePerJerk;
                }

                // 5. Térmico Fatigue = max(0, T - TempInicio)^tExp * rateT
                float excessT = skinTemp - profile.thermalStartKelvin;
                float thermalFatigue = 0f;
                float thermalSoftening = 0f;
                // For MetalAlloy (start 850 K) at 1100 K skin with a 1200 K limit, the 250 K
                // excess gives 250^1.5 × 0.0045 ≈ 17.8 fatigue per second, and softening is 0.25 ×
                // 250 / 350 ≈ 0.18. The span is never under 200 K, so a limit close to or below
                // the start temperature does not give full softening at once.
                if (excessT > 0f)
                {
                    thermalFatigue = Mathf.Pow(excessT, profile.thermalExponent) * profile.fatigueRatePerKelvin;
                    float spanK = Mathf.Max(200f, (float)pPart.skinMaxTemp - profile.thermalStartKelvin);
                    float normT = Mathf.Clamp01(excessT / spanK);
                    thermalSoftening = profile.thermalSofteningMaxPenalty * normT;
                }

                // 6. Vibracion Fatigue = pow(fuerzaMotor/maxEmpuje, vExp) * vRate * (1 + airDensity)
                float vibrationFatigue = 0f;
                // Vibration needs an ignited, operational engine above 5% of its maximum thrust.
                // With exponent 1.85 and rate 0.055, at 80% thrust in air of density 1 or more:
                // 0.8^1.85 ≈ 0.66, × 0.055 ≈ 0.036, × 1.45 ≈ 0.053 per second.
                if (entry.cachedEngine != null && entry.cachedEngine.EngineIgnited && entry.cachedEngine.isOperational)
                {
                    float maxThrust = Mathf.Max(0.01f, entry.cachedEngine.maxThrust);
                    float normThrust = Mathf.Clamp01(entry.cachedEngine.finalThrust / maxThrust);
                    if (normThrust > 0.05f)
                    {
                        float densityAmp = 1f + (Mathf.Clamp01(atmDensity) * 0.45f);
                        vibrationFatigue = Mathf.Pow(normThrust, profile.vibrationExponent) * profile.vibrationRate * densityAmp;
                    }
                }

                // Determinar driver dominante
                StressDriverType driver = StressDriverType.None;
                // Strict comparisons mean a tie keeps the earlier term in the order G, pressure,
                // jerk, thermal, vibration; if every term is zero the driver stays None.
                float maxDriverVal = 0f;
                if (gFatigue > maxDriverVal) { maxDriverVal = gFatigue; driver = StressDriverType.GeeLoad; }
                if (qFatigue > maxDriverVal) { maxDriverVal = qFatigue; driver = StressDriverType.DynamicPressure; }
                if (jerkFatigue > maxDriverVal) { maxDriverVal = jerkFatigue; driver = StressDriverType.Jerk; }
                if (thermalFatigue > maxDriverVal) { maxDriverVal = thermalFatigue; driver = StressDriverType.ThermalReentry; }
                if (vibrationFatigue > maxDriverVal) { maxDriverVal = vibrationFatigue; driver = StressDriverType.EngineVibration; }

                // The difficulty multiplier scales the total and the stored thermal rate, but it
                // cannot change the driver choice because every term is scaled equally.
                float totalInstantDamage = (gFatigue + qFatigue + jerkFatigue + thermalFatigue + vibrationFatigue) * globalDiff;
                // Computed before lastThermalSoftening is overwritten. It lets strength recover as
                // a part cools even when no fatigue is accruing.
                bool softeningChanged = Mathf.Abs(thermalSoftening - entry.lastThermalSoftening) > 0.005f;
                entry.lastInstantStressRate = totalInstantDamage;
                entry.lastThermalStressRate = thermalFatigue * globalDiff;
                entry.dominantDriver = driver;
                entry.lastThermalSoftening = thermalSoftening;

                // Fatigue only grows here, and integrity is the remaining fraction: 37.5 of 100
                // gives 62.5%. A non-positive maxFatigue is treated as 100 to avoid dividing by
                // zero.
                if (totalInstantDamage > 0f)
                {
                    float maxFatigueVal = module.maxFatigue > 0f ? module.maxFatigue : 100f;
                    module.currentFatigue = Mathf.Min(maxFatigueVal, module.currentFatigue + totalInstantDamage * dt);
                    module.structuralIntegrity = Mathf.Clamp((1f - (module.currentFatigue / maxFatigueVal)) * 100f, 0f, 100f);

                    SyncStatusTier(entry);
                    CheckAlerts(entry, nowUnscaled);

                    // Reaching zero detaches the part instead of weakening it further. Otherwise
                    // joints are rewritten only when the multiplier has moved by at least 0.002.
                    if (module.structuralIntegrity <= 0f)
                    {
                        TriggerCatastrophicFailure(entry);
                    }
                    else
                    {
                        ApplyStrengthWeakening(entry, false);
                    }
                }
                else if (softeningChanged)
                {
                    // Ablandamiento térmico variable incluso si no hay daño instantáneo (enfriamiento)
                    ApplyStrengthWeakening(entry, false);
                }

                UpdateEntryVisuals(entry, settings, nowUnscaled, totalInstantDamage, thermalFatigue);

                // Integrity is read after the update, so the statistics reflect this step's
                // damage.
                float currentIntegrity = module.structuralIntegrity;
                sumIntegrity += currentIntegrity;
                countedParts++;
                if (currentIntegrity < worstIntegrity)
                {
                    worstIntegrity = currentIntegrity;
                    worstTitle = entry.cachedTitle;
                }
            }

            VesselPeakSkinTempK = maxSkinTemp;
            // With no counted parts, the mean defaults to 100%.
            VesselMeanIntegrity = countedParts > 0 ? (sumIntegrity / countedParts) : 100f;
            VesselWorstIntegrity = worstIntegrity;
            VesselWorstPartTitle = worstTitle;
        }

        /// <summary>
        /// Fill is total amount over total capacity across the cached resources: 180 of 360 plus
        /// 220 of 440 gives 400 of 800 = 0.5. Zero total capacity gives 0, so the amplifier then
        /// has no effect.
        /// </summary>
        private static float ComputeTankFillRatioNoAlloc(CachedPartFatigueEntry entry)
        {
            double totalAmt = 0.0;
            double totalMax = 0.0;
            for (int i = 0; i < entry.cachedTankResourceCount; i++)
            {
                PartResource res = entry.cachedTankResources[i];
                if (res == null) continue;
                totalAmt += res.amount;
                totalMax += res.maxAmount;
            }
            if (totalMax <= 0.00001) return 0f;
            return Mathf.Clamp01((float)(totalAmt / totalMax));
        }

        /// <summary>
        /// Records the part's current breaking force and torque once per module as the baseline for
        /// weakening. Both the part and joint baselines come from the part's values. The flags are
        /// persistent module fields, so a reloaded part keeps its original values instead of
        /// capturing already-weakened ones. The part flag is set even when neither value was
        /// usable, while the joint flag waits until one usable value has been stored.
        /// </summary>
        private static void CaptureOriginalStrengthsIfNeeded(CachedPartFatigueEntry entry)
        {
            StructuralFatigueModule module = entry.module;
            Part p = entry.part;

            if (!module.hasSavedPartStrength)
            {
                if (!float.IsNaN(p.breakingForce) && !float.IsInfinity(p.breakingForce) && p.breakingForce > 0f)
                    module.originalPartBreakingForce = p.breakingForce;
                if (!float.IsNaN(p.breakingTorque) && !float.IsInfinity(p.breakingTorque) && p.breakingTorque > 0f)
                    module.originalPartBreakingTorque = p.breakingTorque;
                module.hasSavedPartStrength = true;
            }

            if (!module.hasSavedJointStrength)
            {
                if (!float.IsNaN(p.breakingForce) && !float.IsInfinity(p.breakingForce) && p.breakingForce > 0f)
                    module.originalJointBreakForce = p.breakingForce;
                if (!float.IsNaN(p.breakingTorque) && !float.IsInfinity(p.breakingTorque) && p.breakingTorque > 0f)
                    module.originalJointBreakTorque = p.breakingTorque;

                if (module.originalJointBreakForce > 0f || module.originalJointBreakTorque > 0f)
                    module.hasSavedJointStrength = true;
            }
        }

        /// <summary>
        /// Maps integrity to a strength multiplier in three pieces that meet at 50% and 30%. Above
        /// 50% there is a gentle linear drop from 1.0 to 0.92, down to 30% a steeper fall to 0.65,
        /// and below that a collapse towards 0. For example, 75% gives 0.96, 40% about 0.82 and 15%
        /// about 0.036. Thermal softening then removes its fraction, and the result is floored at
        /// 0.002.
        /// </summary>
        private static void ApplyStrengthWeakening(CachedPartFatigueEntry entry, bool force)
        {
            StructuralFatigueModule module = entry.module;
            Part p = entry.part;
            if (p == null || module == null) return;

            float healthFraction = Mathf.Clamp01(module.structuralIntegrity * 0.01f);

            float integrityMult;
            if (healthFraction <= 0f)
            {
                integrityMult = 0f;
            }
            else if (healthFraction >= 0.5f)
            {
                float t = (1f - healthFraction) / 0.5f;
                integrityMult = 1f - (0.08f * t);
            }
            else if (healthFraction >= 0.3f)
            {
                float t2 = (0.5f - healthFraction) / 0.2f;
                integrityMult = 0.92f - (0.27f * Mathf.Pow(t2, 1.5f));
            }
            else
            {
                float t3 = healthFraction / 0.3f;
                integrityMult = 0.65f * (t3 * t3) * Mathf.Exp(-3f * (1f - t3));
            }

            // Multiplicador térmico de ablandamiento material
            float finalMultiplier = Mathf.Max(0.002f, integrityMult * (1f - entry.lastThermalSoftening));

            // Unless forced, changes smaller than 0.002 are skipped, so joint limits are not reset
            // on every step.
            if (!force && Mathf.Abs(finalMultiplier - entry.lastAppliedMultiplier) < 0.002f)
                return;

            if (module.hasSavedPartStrength && module.originalPartBreakingForce > 0f)
                p.breakingForce = module.originalPartBreakingForce * finalMultiplier;
            if (module.hasSavedPartStrength && module.originalPartBreakingTorque > 0f)
                p.breakingTorque = module.originalPartBreakingTorque * finalMultiplier;

            if (p.attachJoint != null)
            {
                // A missing baseline sets that joint limit to infinity rather than scaling an
                // unknown value.
                float jointForce = module.originalJointBreakForce > 0f ? (module.originalJointBreakForce * finalMultiplier) : float.PositiveInfinity;
                float jointTorque = module.originalJointBreakTorque > 0f ? (module.originalJointBreakTorque * finalMultiplier) : float.PositiveInfinity;
                p.attachJoint.SetBreakingForces(jointForce, jointTorque);
            }

            entry.lastAppliedMultiplier = finalMultiplier;
        }

        /// <summary>
        /// Maps integrity to five tiers with bounds at 0, 20, 50 and 75 percent; each bound is
        /// inclusive in the worse tier, so exactly 50% is Damaged. The status string is written
        /// only when the tier changes.
        /// </summary>
        private static void SyncStatusTier(CachedPartFatigueEntry entry)
        {
            StructuralFatigueModule module = entry.module;
            int newTier;
            string newText;

            if (module.hasFailed || module.structuralIntegrity <= 0f)
            {
                newTier = 4;
                newText = StatusCollapsed;
            }
            else if (module.structuralIntegrity <= 20f)
            {
                newTier = 3;
                newText = StatusCritical;
            }
            else if (module.structuralIntegrity <= 50f)
            {
                newTier = 2;
                newText = StatusDamaged;
            }
            else if (module.structuralIntegrity <= 75f)
            {
                newTier = 1;
                newText = StatusFatigued;
            }
            else
            {
                newTier = 0;
                newText = StatusOptimal;
            }

            if (newTier != entry.lastStatusTier)
            {
                module.structuralStatus = newText;
                entry.lastStatusTier = newTier;
            }
        }

        /// <summary>
        /// Each alert fires at most once per part, because the warned flags are set even when the
        /// shared cooldown suppresses the message. A part dropping in one step from above 50%
        /// straight to 15% gets only the red alert, which also marks the yellow one as done. The
        /// flags are persistent module fields, so alerts already shown do not repeat after a
        /// reload.
        /// </summary>
        private static void CheckAlerts(CachedPartFatigueEntry entry, float nowUnscaled)
        {
            StructuralFatigueModule module = entry.module;

            if (!module.warned50 && module.structuralIntegrity <= 50f && module.structuralIntegrity > 20f)
            {
                module.warned50 = true;
                if ((nowUnscaled - _lastYellowAlertTime) >= AlertCooldownSeconds)
                {
                    _lastYellowAlertTime = nowUnscaled;
                    ScreenMessages.PostScreenMessage(
                        $"<color=#FFD700>[Fatiga Estructural] Advertencia: {entry.cachedTitle} [{entry.profile.displayTag}] al {module.structuralIntegrity:F0}%.</color>",
                        5.0f,
                        ScreenMessageStyle.UPPER_LEFT);
                }
            }

            if (!module.warned20 && module.structuralIntegrity <= 20f && module.structuralIntegrity > 0f)
            {
                module.warned50 = true;
                module.warned20 = true;
                if ((nowUnscaled - _lastRedAlertTime) >= AlertCooldownSeconds)
                {
                    _lastRedAlertTime = nowUnscaled;
                    ScreenMessages.PostScreenMessage(
                        $"<color=#FF3B30>[Fatiga Estructural] ¡ALERTA CRÍTICA! {entry.cachedTitle} al {module.structuralIntegrity:F0}% — Riesgo inminente de colapso.</color>",
                        6.0f,
                        ScreenMessageStyle.UPPER_LEFT);
                }
            }
        }

        /// <summary>
        /// Runs only once per part, guarded by hasFailed. It marks the module failed at full
        /// fatigue, fires a 22-spark burst if effects are enabled, logs the event stamped with
        /// mission time (3725 s becomes T+ 01:02:05) and posts a screen message. It then breaks the
        /// structure: a part with a parent is detached from it, and a root part detaches each of
        /// its children instead. Exceptions during the breakup are logged so the physics step
        /// continues.
        /// </summary>
        private void TriggerCatastrophicFailure(CachedPartFatigueEntry entry)
        {
            StructuralFatigueModule module = entry.module;
            if (module.hasFailed) return;

            module.hasFailed = true;
            module.warned50 = true;
            module.warned20 = true;
            module.structuralIntegrity = 0f;
            module.currentFatigue = module.maxFatigue;

            SyncStatusTier(entry);

            if (StructuralFatigueConfigManager.ProfileAsset.enableParticleFX)
            {
                if (entry.activeSparkPS == null)
                    entry.activeSparkPS = StructuralFatigueFXPool.AcquireSparkEmitter(entry.part.partTransform);
                StructuralFatigueFXPool.EmitSparks(entry.activeSparkPS, 22);
            }

            double stamp = _trackedVessel != null ? _trackedVessel.missionTime : 0.0;
            if (FlightLogger.fetch != null)
            {
                TimeSpan t = TimeSpan.FromSeconds(Math.Max(0.0, stamp));
                string tStr = $"T+ {(int)t.TotalHours:D2}:{t.Minutes:D2}:{t.Seconds:D2}";
                FlightLogger.fetch.LogEvent($"[{tStr}] {entry.cachedTitle} sufrió un colapso estructural ({entry.profile.displayTag}).");
            }

            ScreenMessages.PostScreenMessage(
                $"<color=#FF1744>[Fatiga Estructural] ¡COLAPSO TOTAL! {entry.cachedTitle} ha cedido por fatiga.</color>",
                7.0f,
                ScreenMessageStyle.UPPER_LEFT);

            try
            {
                Part p = entry.part;
                if (p.attachJoint != null) p.attachJoint.DestroyJoint();

                if (p.parent != null)
                {
                    p.decouple(0.5f);
                }
                else if (p.children != null && p.children.Count > 0)
                {
                    // Iterating from the end keeps the remaining indices valid if decoupling
                    // removes a child from the list.
                    for (int i = p.children.Count - 1; i >= 0; i--)
                    {
                        Part child = p.children[i];
                        if (child != null)
                        {
                            if (child.attachJoint != null) child.attachJoint.DestroyJoint();
                            child.decouple(0.5f);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[StructuralFatigue] Error al colapsar {entry.cachedTitle}: {e.Message}");
            }
        }
        /// <summary>
        /// Runs every step for each entry, failed ones included. Sparks fire in bursts limited by
        /// the cooldown, while smoke runs continuously at a rate tied to damage and heat. Tint and
        /// highlight are rewritten only when they change enough. Emitters are acquired when first
        /// wanted and released once no longer wanted.
        /// </summary>
        private void UpdateEntryVisuals(CachedPartFatigueEntry entry, StructuralFatigueProfileAsset settings, float nowUnscaled, float totalStressRate, float thermalStressRate)
        {
            float integrity = entry.module.structuralIntegrity;

            // 1. Partículas de Chispas (térmicas / fricción)
            if (settings.enableParticleFX && !entry.module.hasFailed)
            {
                // Sparks need integrity at or below the configured threshold (50% by default) and
                // at least 0.15 fatigue per second. Bursts are 9 particles at 20% integrity or
                // less, otherwise 4.
                bool wantsSpark = integrity <= settings.fxSparkIntegrityThreshold && totalStressRate > 0.15f;
                if (wantsSpark && nowUnscaled >= entry.nextSparkAllowedTime)
                {
                    if (entry.activeSparkPS == null)
                    {
                        entry.activeSparkPS = StructuralFatigueFXPool.AcquireSparkEmitter(entry.part.partTransform);
                    }

                    if (entry.activeSparkPS != null)
                    {
                        int burst = integrity <= 20f ? 9 : 4;
                        StructuralFatigueFXPool.EmitSparks(entry.activeSparkPS, burst);
                    }
                    entry.nextSparkAllowedTime = nowUnscaled + settings.fxSparkCooldownSeconds;
                }
                else if (!wantsSpark && entry.activeSparkPS != null && nowUnscaled > (entry.nextSparkAllowedTime + 1.0f))
                {
                    // The emitter is kept for one second beyond the cooldown after sparks stop
                    // being wanted, so brief dips in stress do not churn the pool.
                    StructuralFatigueFXPool.ReleaseSparkEmitter(entry.activeSparkPS);
                    entry.activeSparkPS = null;
                }

                // Smoke appears when a damaged part is still taking fatigue, or when thermal
                // fatigue alone exceeds 0.08 per second.
                bool wantsSmoke = (integrity <= settings.fxSmokeIntegrityThreshold && totalStressRate > 0.02f) || thermalStressRate > 0.08f;
                if (wantsSmoke)
                {
                    if (entry.activeSmokePS == null)
                    {
                        entry.activeSmokePS = StructuralFatigueFXPool.AcquireSmokeEmitter(entry.part.partTransform);
                    }

                    if (entry.activeSmokePS != null)
                    {
                        float smokeNorm = Mathf.Clamp01((settings.fxSmokeIntegrityThreshold - integrity) / settings.fxSmokeIntegrityThreshold);
                        // With a 30% threshold, 15% integrity and a thermal rate of 0.5, smokeNorm
                        // is 0.5, giving 6 + 9 plus 6 from heat, so 21 particles per second. The
                        // heat term is capped at 20, so the rate stays between 6 and 44.
                        float rate = 6.0f + (smokeNorm * 18.0f) + Mathf.Clamp(thermalStressRate * 12f, 0f, 20f);
                        StructuralFatigueFXPool.SetSmokeEmissionRate(entry.activeSmokePS, rate);
                    }
                }
                else if (entry.activeSmokePS != null)
                {
                    StructuralFatigueFXPool.ReleaseSmokeEmitter(entry.activeSmokePS);
                    entry.activeSmokePS = null;
                }
            }

            // 2. Heat Tint térmico superficial y tinte de fatiga crítica
            if (settings.enableThermalVisualTint && entry.cachedRenderers != null)
            {
                // Thermal tint takes priority: softening above 0.02 gives intensity
                // clamp(softening × 2.5) × 0.55, so 0.18 gives about 0.25. Otherwise, parts at 25%
                // or below get a red tint growing to 0.35 at 0% (10% gives 0.21), and failed parts
                // get none.
                bool isActiveThermal = entry.lastThermalSoftening > 0.02f;
                float desiredIntensity = 0f;

                if (isActiveThermal)
                {
                    desiredIntensity = Mathf.Clamp01(entry.lastThermalSoftening * 2.5f) * 0.55f;
                }
                else if (integrity <= 25f && !entry.module.hasFailed)
                {
                    desiredIntensity = (1f - (integrity / 25f)) * 0.35f;
                }

                // Renderers are updated only when intensity moves by more than 0.04 or the tint
                // switches between thermal and fatigue.
                if (Mathf.Abs(desiredIntensity - entry.lastTintIntensity) > 0.04f || isActiveThermal != entry.lastTintWasThermal)
                {
                    StructuralFatigueFXPool.ApplyVisualStressTint(entry.cachedRenderers, desiredIntensity, isActiveThermal);
                    entry.lastTintIntensity = desiredIntensity;
                    entry.lastTintWasThermal = isActiveThermal;
                }
            }

            // 3. Highlight Heatmap 3D en el Flight Scene (acumulado por fatiga)
            if (_heatmap3DEnabled && entry.part != null)
            {
                // Buckets use the same bounds as the status tiers (above 75, above 50, above 20,
                // otherwise red), so failed parts at 0% fall in the red bucket.
                int bucket = integrity > 75f ? 0 : (integrity > 50f ? 1 : (integrity > 20f ? 2 : 3));
                if (bucket != entry.lastHighlightBucket)
                {
                    Color hc;
                    switch (bucket)
                    {
                        case 3: hc = new Color(1.0f, 0.15f, 0.15f, 1f); break;
                        case 2: hc = new Color(1.0f, 0.68f, 0.10f, 1f); break;
                        case 1: hc = new Color(0.75f, 0.92f, 0.10f, 1f); break;
                        default: hc = new Color(0.20f, 0.85f, 0.35f, 1f); break;
                    }

                    // Colour is set only on a bucket change, so any other highlight applied to the
                    // part in between stays until the next change.
                    entry.part.SetHighlightColor(hc);
                    entry.part.SetHighlight(true, false);
                    entry.lastHighlightBucket = bucket;
                }
            }
        }
    }
}
