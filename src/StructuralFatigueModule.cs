using System;
using System.Collections.Generic;
using UnityEngine;

namespace StructuralFatigue
{
    // ======================================
    // PARTMODULE MAESTRO PARA PIEZAS KSP
    // ======================================
    public class StructuralFatigueModule : PartModule
    {
        /// <summary>
        /// Tuning values read from the part config. Once the kernel caches this part, it overwrites
        /// the thresholds from the material profile and sets the three rate fields to zero. The
        /// per-second damage computed in FixedUpdate then becomes zero, and the kernel is the only
        /// source of fatigue.
        /// </summary>
        [KSPField]
        public float geeThreshold = 4.5f;

        [KSPField]
        public float fatigueRatePerG = 0.35f;

        [KSPField]
        public float dynPressureThresholdkPa = 45f; // Límite de carga aerodinámica (kPa)

        [KSPField]
        public float fatigueRatePerKPa = 0.012f; // Fatiga por cada kPa de presión dinámica excedente

        [KSPField]
        public float jerkThreshold = 25f; // Límite de tirones o vibraciones súbitas en G/seg

        [KSPField]
        public float fatigueRatePerJerk = 0.04f; // Daño estructural por cada G/s de tirón

        [KSPField]
        public float maxFatigue = 100f; // Resistencia total / daño máximo permitido

        [KSPField]
        public float physicsWarpJerkDamping = 0.35f; // Amortigua picos de aceleracion en tiempo warp rapido

        /// <summary>
        /// Persistent, but OnStart recomputes it from currentFatigue, so currentFatigue is the
        /// value that counts. It runs from 0 to 100: a fatigue of 25 out of a maximum of 100 gives
        /// 75.
        /// </summary>
        [KSPField(guiName = "Integridad Estructural", isPersistant = true, guiActive = true, guiActiveEditor = false, guiFormat = "F1", guiUnits = "%")]
        [UI_ProgressBar(minValue = 0f, maxValue = 100f, scene = UI_Scene.Flight)]
        public float structuralIntegrity = 100f;

        [KSPField(guiName = "Estado", isPersistant = false, guiActive = true, guiActiveEditor = false)]
        public string structuralStatus = "<color=#4CAF50>Óptimo</color>";

        /// <summary>
        /// Accumulated damage, held between 0 and maxFatigue. Nothing shown lowers it except the
        /// clamp in OnStart.
        /// </summary>
        [KSPField(isPersistant = true)]
        public float currentFatigue = 0f;

        // Almacenar resistencias de quiebre originales de la pieza
        [KSPField(isPersistant = true)]
        public float originalPartBreakingForce = -1f;

        [KSPField(isPersistant = true)]
        public float originalPartBreakingTorque = -1f;

        /// <summary>
        /// -1 in the original fields means no valid value was captured. The flag is persistent so
        /// that a reload does not read part.breakingForce again, which by then holds the weakened
        /// value, and take it for the original.
        /// </summary>
        [KSPField(isPersistant = true)]
        public bool hasSavedPartStrength = false;

        // Almacenar resistencias de unión originales hacia la pieza padre
        [KSPField(isPersistant = true)]
        public float originalJointBreakForce = -1f;

        [KSPField(isPersistant = true)]
        public float originalJointBreakTorque = -1f;

        /// <summary>
        /// Unlike the part flag, this one is set only when at least one valid value was read.
        /// Capture is therefore retried on later events and in FixedUpdate.
        /// </summary>
        [KSPField(isPersistant = true)]
        public bool hasSavedJointStrength = false;

        // Control de alertas para evitar spam en pantalla
        [KSPField(isPersistant = true)]
        public bool warned50 = false;

        [KSPField(isPersistant = true)]
        public bool warned20 = false;

        /// <summary>
        /// Persistent. A part loaded after failing stays at zero integrity, does no damage work and
        /// is never weakened again.
        /// </summary>
        [KSPField(isPersistant = true)]
        public bool hasFailed = false;

        private float lastG = 0f;
        /// <summary>
        /// lastG is meaningful only while hasLastG is true. The flag is cleared whenever physics
        /// history breaks (rails, warp, settling), so the next sample seeds lastG instead of
        /// producing a jerk from a stale value.
        /// </summary>
        private bool hasLastG = false;
        private float physicsSettleTimer = 0f;
        /// <summary>
        /// -1 never matches a real multiplier (0 to 1), so the first non-forced call always
        /// applies.
        /// </summary>
        private float lastAppliedStrengthMultiplier = -1f;
        /// <summary>
        /// -1 makes the first UpdateStatusUI call always write the status text.
        /// </summary>
        private int lastStatusTier = -1;
        private bool eventsRegistered = false;
        /// <summary>
        /// Also used as the minimum settle time after going off rails.
        /// </summary>
        private const float AlertCooldownSeconds = 0.35f;

        /// <summary>
        /// Editor tooltip. It shows the fields from the part config, not a material profile.
        /// </summary>
        public override string GetInfo()
        {
            return $"<b>Tolerancia Estructural:</b>\n" +
                   $"• Límite de G: {geeThreshold:F1} G\n" +
                   $"• Límite Presión Dinámica: {dynPressureThresholdkPa:F0} kPa\n" +
                   $"• Límite Jerk (Tirones): {jerkThreshold:F0} G/s\n" +
                   $"• Fatiga Máxima: {maxFatigue:F0}";
        }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);

            // Capture and weakening only matter in flight; elsewhere the module only supplies
            // GetInfo.
            if (!HighLogic.LoadedSceneIsFlight)
                return;

            // Garantizar saneamiento del valor máximo
            if (maxFatigue <= 0f)
            {
                maxFatigue = 100f;
            }

            // Restaurar integridad visual y de fisicas en carga de vuelo/guardado
            if (hasFailed)
            {
                // A failed part is forced to zero integrity and full fatigue, whatever was saved.
                structuralIntegrity = 0f;
                currentFatigue = maxFatigue;
            }
            else
            {
                // Keeps a saved fatigue in range if maxFatigue changed. For example, 130 with a
                // maximum of 100 becomes 100, giving integrity 0.
                currentFatigue = Mathf.Clamp(currentFatigue, 0f, maxFatigue);
                structuralIntegrity = Mathf.Clamp((1f - (currentFatigue / maxFatigue)) * 100f, 0f, 100f);
            }

            // Capturar resistencias balísticas originales y joint antes de debilitar
            CaptureOriginalPartStrength();
            CaptureOriginalJointStrength();

            // Registro de eventos de bajo coste para invalidar cache/timers sin conteos per-frame
            RegisterFlightEvents();

            // Tras creacion/carga/separacion el vuelo necesita frames para estabilizar fuerzas joint
            physicsSettleTimer = 0.75f;
            // Drops any G sample, so the first jerk is measured only after settling.
            hasLastG = false;

            UpdateStatusUI();

            // Aplicar debilitamiento colapsable
            if (!hasFailed)
            {
                // Forced so the part's own limits are replaced by the scaled ones even when the
                // multiplier has not moved.
                ApplyStructuralWeakening(true);
            }
        }

        public void OnDestroy()
        {
            UnregisterFlightEvents();
        }

        /// <summary>
        /// The flag keeps repeated OnStart calls from adding the same handlers twice.
        /// </summary>
        private void RegisterFlightEvents()
        {
            if (eventsRegistered)
                return;

            GameEvents.onStageActivate.Add(OnStageActivate);
            GameEvents.onVesselGoOnRails.Add(OnVesselGoOnRails);
            GameEvents.onVesselGoOffRails.Add(OnVesselGoOffRails);
            GameEvents.onVesselWasModified.Add(OnVesselWasModified);
            GameEvents.onPartUnpack.Add(OnPartUnpack);
            GameEvents.onGameSceneLoadRequested.Add(OnGameSceneLoadRequested);

            eventsRegistered = true;
        }

        /// <summary>
        /// Reached from both OnDestroy and the scene-load request; the flag makes the second call
        /// do nothing.
        /// </summary>
        private void UnregisterFlightEvents()
        {
            if (!eventsRegistered)
                return;

            GameEvents.onStageActivate.Remove(OnStageActivate);
            GameEvents.onVesselGoOnRails.Remove(OnVesselGoOnRails);
            GameEvents.onVesselGoOffRails.Remove(OnVesselGoOffRails);
            GameEvents.onVesselWasModified.Remove(OnVesselWasModified);
            GameEvents.onPartUnpack.Remove(OnPartUnpack);
            GameEvents.onGameSceneLoadRequested.Remove(OnGameSceneLoadRequested);

            eventsRegistered = false;
        }

        private void OnStageActivate(int stage)
        {
            // Only the active vessel reacts to staging, and only parts with an attach joint are
            // reweakened.
            if (!HighLogic.LoadedSceneIsFlight || part == null || vessel == null || !vessel.isActiveVessel)
                return;

            if (!hasFailed && part.attachJoint != null)
            {
                ApplyStructuralWeakening(true);
            }
        }

        private void OnVesselGoOnRails(Vessel v)
        {
            if (v == null || vessel == null || v != vessel)
                return;

            // Jerk means nothing across a period on rails; the next off-rails sample starts a new
            // history.
            hasLastG = false;
        }

        private void OnVesselGoOffRails(Vessel v)
        {
            if (v == null || vessel == null || v != vessel)
                return;

            hasLastG = false;
            // Damage resumes after at least 0.35 s, or later if a longer settle period is already
            // running.
            physicsSettleTimer = Mathf.Max(physicsSettleTimer, AlertCooldownSeconds);

            if (!hasFailed)
            {
                // Reapplies the saved limits to whatever attach joint the part has after going off
                // rails.
                CaptureOriginalJointStrength();
                ApplyStructuralWeakening(true);
            }
        }

        private void OnPartUnpack(Part p)
        {
            if (p == null || part == null || p != part)
                return;

            hasLastG = false;

            if (!hasFailed)
            {
                CaptureOriginalJointStrength();
                ApplyStructuralWeakening(true);
            }
        }

        private void OnVesselWasModified(Vessel v)
        {
            if (v == null || vessel == null || v != vessel || part == null)
                return;

            if (!hasFailed && part.attachJoint != null)
            {
                CaptureOriginalJointStrength();
                ApplyStructuralWeakening(true);
            }
        }

        private void OnGameSceneLoadRequested(GameScenes scene)
        {
            // These are static game events; removing the handlers here stops them firing into a
            // module whose scene is being torn down.
            UnregisterFlightEvents();
        }

        /// <summary>
        /// Rejects NaN, infinities, zero and negatives. Only values passing this are captured or
        /// scaled.
        /// </summary>
        private static bool IsValidFinitePositive(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f;
        }

        /// <summary>
        /// Runs once per part, because the flag is persistent. An invalid reading leaves -1 in
        /// place, and that limit is then never scaled.
        /// </summary>
        private void CaptureOriginalPartStrength()
        {
            if (hasSavedPartStrength || part == null)
                return;

            if (IsValidFinitePositive(part.breakingForce))
            {
                originalPartBreakingForce = part.breakingForce;
            }

            if (IsValidFinitePositive(part.breakingTorque))
            {
                originalPartBreakingTorque = part.breakingTorque;
            }

            hasSavedPartStrength = true;
        }

        /// <summary>
        /// Uses the part's breaking values as the baseline for the joint.
        /// </summary>
        private void CaptureOriginalJointStrength()
        {
            if (hasSavedJointStrength || part == null)
                return;

            if (IsValidFinitePositive(part.breakingForce))
            {
                originalJointBreakForce = part.breakingForce;
            }

            if (IsValidFinitePositive(part.breakingTorque))
            {
                originalJointBreakTorque = part.breakingTorque;
            }

            if (IsValidFinitePositive(originalJointBreakForce) || IsValidFinitePositive(originalJointBreakTorque))
            {
                hasSavedJointStrength = true;
            }
        }

        public void FixedUpdate()
        {
            // hasFailed stops all work; failure is final.
            if (!HighLogic.LoadedSceneIsFlight || hasFailed)
                return;

            // Saltar si la pieza esta muerta o el vessel es inválido
            if (part == null || vessel == null || part.State == PartStates.DEAD)
                return;

            // Vessel fuera de riel o empacado no tiene jerk fisico real
            if (!vessel.loaded || vessel.packed)
            {
                // Unloaded or packed vessels have no physics, so the G history is dropped.
                hasLastG = false;
                return;
            }

            // Durante time warp el Time.fixedDeltaTime de KSP no esta amortiguado y produce falsos tirones.
            if (TimeWarp.fetch != null && TimeWarp.WarpMode == TimeWarp.Modes.HIGH && TimeWarp.CurrentRate > 1.01f)
            {
                // HIGH mode is on-rails warp and is skipped. LOW mode (physics warp) continues
                // below with damped jerk.
                hasLastG = false;
                return;
            }

            // Delta de tiempo seguro
            float fixedDeltaTime = TimeWarp.fixedDeltaTime;
            // Protects the jerk division below from a zero time step.
            if (fixedDeltaTime <= 0.00001f)
                return;

            // Estabilizador de fisicas post separacion o carga
            if (physicsSettleTimer > 0f)
            {
                // Counts down in physics time. Until it reaches zero there is no damage and no G
                // history. For example, 0.75 s at 0.02 s per step is about 38 steps.
                physicsSettleTimer -= fixedDeltaTime;
                hasLastG = false;
                return;
            }

            // Asegurar que las barreras tardias sobre joints que se conectaron posterior se capturen antes de aplicar fuerzas
            if (!hasSavedJointStrength && part.parent != null && part.attachJoint != null)
            {
                // A part attached after spawn may have had no valid values at OnStart.
                CaptureOriginalJointStrength();
            }

            // Obtener aceleración real de gravedad experimentada
            float currentG = (float)vessel.geeForce;

            // A bad G sample skips the step without touching lastG.
            if (float.IsNaN(currentG) || float.IsInfinity(currentG))
                return;

            // Obtener presión dinámica (kPa) de forma segura
            float dynPressurekPa = (float)vessel.dynamicPressurekPa;

            if (float.IsNaN(dynPressurekPa) || float.IsInfinity(dynPressurekPa))
            {
                // Bad pressure counts as zero instead of skipping the step, so G and jerk damage
                // still apply.
                dynPressurekPa = 0f;
            }

            // Calcular Jerk estructural (G/s)
            float jerk = 0f;
            if (!hasLastG)
            {
                lastG = currentG;
                hasLastG = true;
            }
            else
            {
                // Example: G going from 3.0 to 3.5 in a 0.02 s step gives 25 G/s, exactly the
                // default threshold, so there is no jerk damage.
                jerk = Mathf.Abs(currentG - lastG) / fixedDeltaTime;

                // Amortiguar picos por warp acelerado cuando seguimos en modo fisico
                if (TimeWarp.fetch != null && TimeWarp.WarpMode == TimeWarp.Modes.LOW && TimeWarp.CurrentRate > 1.01f)
                {
                    // With the default 0.35, a 100 G/s spike counts as 35.
                    jerk *= physicsWarpJerkDamping;
                }

                lastG = currentG;
            }

            // 1. Calcular Fatiga de G estática o sostenida
            float excessG = Mathf.Max(0f, currentG - geeThreshold);
            // Linear above the threshold: 6.5 G with a threshold of 4.5 and a rate of 0.35 gives
            // 0.7 per second.
            float gFatigue = excessG * fatigueRatePerG;

            // 2. Calcular Fatiga por Aerodinámica (Dynamic Pressure Load Factor)
            // Si la parte está bajo un escudo ShieldedFromAirstream, reducir el daño aerodinámico a 0
            float effectivePress = part.ShieldedFromAirstream ? 0f : dynPressurekPa;
            float excessPress = Mathf.Max(0f, effectivePress - dynPressureThresholdkPa);
            float pressureFatigue = excessPress * fatigueRatePerKPa;

            // 3. Calcular Fatiga por Tirones/Vibraciones (Structural Jerk Factor)
            float excessJerk = Mathf.Max(0f, jerk - jerkThreshold);
            float jerkFatigue = excessJerk * fatigueRatePerJerk;

            // Daño total asumido en esta física por segundo
            float totalDamagePerSecond = gFatigue + pressureFatigue + jerkFatigue;
            // Rates are per second and scaled by the step: 0.7 per second over 0.02 s adds 0.014
            // fatigue.
            float frameDamage = totalDamagePerSecond * fixedDeltaTime;

            // No damage means no UI update, alerts or weakening. This is the case once the kernel
            // has zeroed the three rates.
            if (frameDamage <= 0f)
                return;

            // Aplicar daño estructural
            currentFatigue = Mathf.Min(maxFatigue, currentFatigue + frameDamage);

            // Calcular Integridad Estructural como un porcentaje (100% a 0%)
            structuralIntegrity = Mathf.Clamp((1f - (currentFatigue / maxFatigue)) * 100f, 0f, 100f);

            // Actualizar interfaz de usuario
            UpdateStatusUI();

            // Advertencias y alertas visuales por hitos cruciales (50% y 20%)
            CheckAlertThresholds();

            // At zero integrity the part detaches; otherwise its breaking limits follow the new
            // integrity.
            if (structuralIntegrity <= 0f)
            {
                // Fallo catastrófico instantáneo
                TriggerCatastrophicFailure();
            }
            else
            {
                // Debilitar resistencias de quiebre gradualmente de forma colapsable
                ApplyStructuralWeakening(false);
            }
        }

        /// <summary>
        /// Maps integrity 0–100 to a strength factor 0–1 in three joined pieces: 100% gives 1.0,
        /// 75% gives 0.96, 50% gives 0.92, 40% about 0.82, 30% gives 0.65, 15% about 0.036, and 0
        /// gives 0. The pieces meet at 50% (0.92) and 30% (0.65), so there are no jumps.
        /// </summary>
        private static float CalculateStrengthMultiplier(float integrityPercent)
        {
            // Convertir integridad a fracción de salud (0.0 a 1.0)
            float healthFraction = Mathf.Clamp01(integrityPercent * 0.01f);

            if (healthFraction <= 0f)
                return 0f;

            float multiplier;

            // Tramo 1 (50% - 100% Salud): pérdida leve y lineal de hasta un 8%
            if (healthFraction >= 0.5f)
            {
                // t1 va de 0.0 (100%) a 1.0 (50%)
                float t1 = (1f - healthFraction) / 0.5f;
                multiplier = 1.0f - (0.08f * t1);
            }
            // Tramo 2 (30% - 50% Salud): caída acelerada de 0.92 a 0.65
            else if (healthFraction >= 0.3f)
            {
                // t2 va de 0.0 (50%) a 1.0 (30%)
                float t2 = (0.5f - healthFraction) / 0.2f;
                multiplier = 0.92f - (0.27f * Mathf.Pow(t2, 1.5f));
            }
            // Tramo 3 (0% - 30% Salud): colapso exponencial hacia 0
            else
            {
                // t3 va de 0.0 (0%) a 1.0 (30%)
                float t3 = healthFraction / 0.3f;
                // At t3 = 1 the exponential is 1, giving 0.65 to meet the middle piece. At t3 =
                // 0.5: 0.65 × 0.25 × e^-1.5 ≈ 0.036.
                multiplier = 0.65f * (t3 * t3) * Mathf.Exp(-3f * (1f - t3));
            }

            return multiplier;
        }

        /// <summary>
        /// forceUpdate bypasses the change threshold. Events use it because the joint may be new
        /// while the multiplier is unchanged.
        /// </summary>
        private void ApplyStructuralWeakening(bool forceUpdate)
        {
            if (part == null)
                return;

            // Uses integrity alone; the kernel's own weakening also applies thermal softening.
            float multiplier = CalculateStrengthMultiplier(structuralIntegrity);

            // Evitar llamadas repetitivas a SetBreakingForces joints si no hay un cambio mayor al 0.2%
            if (!forceUpdate && Mathf.Abs(multiplier - lastAppliedStrengthMultiplier) < 0.002f)
                return;

            // Clampear el multiplicador un mínimo pequeño para evitar divisiones por cero o valores NaN en Unity
            float safeMultiplier = Mathf.Max(0.002f, multiplier);

            // Reducir Resistencia de la Pieza en Vuelo
            if (hasSavedPartStrength && IsValidFinitePositive(originalPartBreakingForce))
            {
                // Limits are always scaled from the captured originals, never from the current
                // value, so repeated calls do not compound.
                part.breakingForce = originalPartBreakingForce * safeMultiplier;
            }

            if (hasSavedPartStrength && IsValidFinitePositive(originalPartBreakingTorque))
            {
                part.breakingTorque = originalPartBreakingTorque * safeMultiplier;
            }

            // Reducir Resistencia del Joint de Unión si existe
            if (part.attachJoint != null)
            {
                // Without a valid original the joint gets infinity, meaning no limit from this
                // module.
                float thisFrameForce = IsValidFinitePositive(originalJointBreakForce)
                    ? originalJointBreakForce * safeMultiplier
                    : float.PositiveInfinity;

                float thisFrameTorque = IsValidFinitePositive(originalJointBreakTorque)
                    ? originalJointBreakTorque * safeMultiplier
                    : float.PositiveInfinity;

                part.attachJoint.SetBreakingForces(thisFrameForce, thisFrameTorque);
            }

            // Stores the raw multiplier, not the 0.002 floor.
            lastAppliedStrengthMultiplier = multiplier;
        }

        /// <summary>
        /// Falls back from the part title, to the internal name, to fixed text.
        /// </summary>
        private string GetSafePartTitle()
        {
            if (part == null)
                return "Pieza desconocida";

            if (part.partInfo != null && !string.IsNullOrEmpty(part.partInfo.title))
            {
                return part.partInfo.title;
            }

            return !string.IsNullOrEmpty(part.name) ? part.name : "Componente estructural";
        }

        private void UpdateStatusUI()
        {
            int tier;
            string newStatus;

            // Indicadores cromáticos usando tags compatibles con Unity UI Text RichText
            if (hasFailed || structuralIntegrity <= 0f)
            {
                tier = 4;
                newStatus = "<color=#B71C1C>COLAPSADO</color>";
            }
            else if (structuralIntegrity <= 20f)
            {
                tier = 3;
                newStatus = "<color=#FF5252>CRÍTICO</color>";
            }
            else if (structuralIntegrity <= 50f)
            {
                tier = 2;
                newStatus = "<color=#FFD54F>Dañado</color>";
            }
            else if (structuralIntegrity <= 75f)
            {
                tier = 1;
                newStatus = "<color=#AEEA00>Fatigado</color>";
            }
            else
            {
                tier = 0;
                newStatus = "<color=#4CAF50>Óptimo</color>";
            }

            // Writes the field only when the tier changes, not every step.
            if (tier != lastStatusTier)
            {
                structuralStatus = newStatus;
                lastStatusTier = tier;
            }
        }

        // Control estático compartido de cooldown de alertas entre todas las piezas del vessel
        private static float lastYellowAlertTime = -10f;
        /// <summary>
        /// Static, so shared by every module instance: at most one yellow and one red message per
        /// 0.35 s across all parts.
        /// </summary>
        private static float lastRedAlertTime = -10f;

        private void CheckAlertThresholds()
        {
            // Solo emitir mensajes críticos al jugador si el vehículo es el activo en foco
            bool isActive = vessel != null && vessel.isActiveVessel;
            float now = Time.unscaledTime;

            // Alerta temprana al 50% de salud
            if (!warned50 && structuralIntegrity <= 50f && structuralIntegrity > 20f)
            {
                // Set before the cooldown check, so a message dropped by the cooldown is never
                // retried. Flags are also set on inactive vessels, so those parts stay silent
                // later even when focused.
                warned50 = true;
                if (isActive && (now - lastYellowAlertTime) >= AlertCooldownSeconds)
                {
                    lastYellowAlertTime = now;
                    ScreenMessages.PostScreenMessage(
                        $"<color=#FFD700>[Fatiga Estructural] Advertencia: {GetSafePartTitle()} al {structuralIntegrity:F0}% de integridad.</color>",
                        5.0f,
                        ScreenMessageStyle.UPPER_LEFT);
                }
            }

            // Alerta crítica al 20% de salud
            if (!warned20 && structuralIntegrity <= 20f && structuralIntegrity > 0f)
            {
                // A drop from above 50 straight to 20 or below posts only the red alert.
                warned50 = true; // Asegura que la alerta previa no salte luego
                warned20 = true;
                if (isActive && (now - lastRedAlertTime) >= AlertCooldownSeconds)
                {
                    lastRedAlertTime = now;
                    ScreenMessages.PostScreenMessage(
                        $"<color=#FF3B30>[Fatiga Estructural] ¡ALERTA CRÍTICA! {GetSafePartTitle()} al {structuralIntegrity:F0}% — Riesgo inminente de colapso.</color>",
                        6.0f,
                        ScreenMessageStyle.UPPER_LEFT);
                }
            }
        }

        /// <summary>
        /// The flags and integrity are set before any detaching, so a second call returns at once.
        /// </summary>
        private void TriggerCatastrophicFailure()
        {
            if (hasFailed)
                return;

            hasFailed = true;
            warned50 = true;
            warned20 = true;
            structuralIntegrity = 0f;
            currentFatigue = maxFatigue;
            UpdateStatusUI();

            string title = GetSafePartTitle();
            double stamp = vessel != null ? vessel.missionTime : 0.0;

            // Registrar evento en el log de telemetria de vuelo de KSP de forma segura
            if (FlightLogger.fetch != null)
            {
                string timeStr = FormatMissionTime(stamp);
                FlightLogger.fetch.LogEvent($"[{timeStr}] {title} sufrió un fallo estructural catastrófico por fatiga de materiales.");
            }

            // Mostrar notificación bloqueante en pantalla con estilo alerta roja
            if (vessel != null && vessel.isActiveVessel)
            {
                ScreenMessages.PostScreenMessage(
                    $"<color=#FF1744>[Fatiga Estructural] ¡COLAPSO TOTAL! {title} ha cedido por fatiga de materiales.</color>",
                    7.0f,
                    ScreenMessageStyle.UPPER_LEFT);
            }

            // Efectuar desprendimiento estructural y colapso forzado de la sección por KSP bajo protección estricta de excepciones
            try
            {
                if (part != null)
                {
                    if (part.attachJoint != null)
                    {
                        part.attachJoint.DestroyJoint();
                    }

                    // A root part has no parent to leave, so its children are detached instead.
                    if (part.parent != null)
                    {
                        // Decouple con motivo explosivo / desprendimiento forzado para que el vessel colapse súbitamente
                        part.decouple(0.5f);
                    }
                    else if (part.children != null && part.children.Count > 0)
                    {
                        // Copiar la lista hijos temporalmente para evitar cambios concurrentes si se separan al mismo tiempo
                        List<Part> childrenCopy = new List<Part>(part.children);
                        // The copy is iterated because decoupling changes part.children.
                        for (int i = 0; i < childrenCopy.Count; i++)
                        {
                            Part child = childrenCopy[i];
                            if (child != null)
                            {
                                if (child.attachJoint != null)
                                {
                                    child.attachJoint.DestroyJoint();
                                }
                                child.decouple(0.5f);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed; hasFailed stays true even if detaching failed.
                Debug.LogError($"[StructuralFatigue] Error al romper la unión de {title}: {e.Message}");
            }
        }

        /// <summary>
        /// Invalid or negative times show zero. Hours come from TotalHours, so they run past 24:
        /// 93784 s gives T+ 26:03:04.
        /// </summary>
        private static string FormatMissionTime(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0.0)
            {
                return "T+ 00:00:00";
            }

            TimeSpan time = TimeSpan.FromSeconds(seconds);
            int hours = (int)time.TotalHours;
            return $"T+ {hours:D2}:{time.Minutes:D2}:{time.Seconds:D2}";
        }
    }
}
