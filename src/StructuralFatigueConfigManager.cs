/*
 * Defines how each of six material classes accumulates fatigue, and builds the single table that
 * the rest of the mod reads. EnsureInitialized fills a six-slot array with hardcoded defaults. It
 * then lets every STRUCTURAL_FATIGUE_CONFIG node in the GameDatabase overwrite the global settings
 * and individual MATERIAL_PROFILE rows, and publishes the array through a hidden ScriptableObject.
 * ClassifyPart maps a part to a class, and GetMaterialProfile returns a copy of that class's row,
 * so callers classify first and look up second. Every public entry point initializes on demand, so
 * no separate setup call is needed.
 */
using System;
using UnityEngine;

namespace StructuralFatigue
{
    /// <summary>
    /// The numeric values double as indices into the profile table, so they must stay contiguous
    /// from 0 to MaterialClassCount - 1. ClassifyPart and config overrides parse these member names
    /// without regard to case.
    /// </summary>
    public enum StructuralMaterialClass
    {
        MetalAlloy         = 0,
        CarbonComposite    = 1,
        PressurizedTank    = 2,
        HighVibrationEngine= 3,
        PureStructural     = 4,
        ThermalShielded    = 5
    }

    /// <summary>
    /// One tuning row per material class. The kernel treats each stress source the same way: the
    /// amount above a threshold is raised to an exponent and scaled by a rate, giving fatigue per
    /// second. For example, a 2.0 G excess with exponent 1.45 and rate 0.35 gives about 0.96 per
    /// second.
    /// </summary>
    [Serializable]
    public struct MaterialProfileData
    {
        public StructuralMaterialClass materialClass;
        public string displayTag;

        public float geeThreshold;
        public float fatigueRatePerG;
        public float geeExponent;

        public float dynPressureThresholdkPa;
        public float fatigueRatePerKPa;
        public float qExponent;

        public float jerkThreshold;
        public float fatigueRatePerJerk;
        public float jerkExponent;

        /// <summary>
        /// The excess over thermalStartKelvin, taken as a fraction of the span up to the part's
        /// skin limit (at least 200 K), also scales thermalSofteningMaxPenalty. That penalty is
        /// then removed from the strength multiplier.
        /// </summary>
        public float thermalStartKelvin;
        public float fatigueRatePerKelvin;
        public float thermalExponent;
        public float thermalSofteningMaxPenalty;

        /// <summary>
        /// G fatigue is multiplied by 1 + tankFillAmplifier × fill fraction, but only for
        /// PressurizedTank parts. The vibration pair applies to any part whose cached engine is
        /// running.
        /// </summary>
        public float tankFillAmplifier;
        public float vibrationRate;
        public float vibrationExponent;

        /// <summary>
        /// maxFatigue is the fatigue total at which integrity reaches 0%. The kernel copies it and
        /// the warp damping value onto each part module when it builds its cache.
        /// </summary>
        public float maxFatigue;
        public float physicsWarpJerkDamping;
    }

    /// <summary>
    /// Runtime holder for the global settings plus the profile table; the manager creates it in
    /// code rather than loading it. The FX thresholds are integrity percentages, and the cooldown
    /// and refresh interval are in seconds.
    /// </summary>
    public class StructuralFatigueProfileAsset : ScriptableObject
    {
        public MaterialProfileData[] materialProfiles;
        /// <summary>
        /// Multiplies the summed fatigue rate of every part; config values are clamped to the range
        /// 0.1 to 5.
        /// </summary>
        public float globalDifficultyMultiplier = 1f;
        public float fxSparkIntegrityThreshold = 50f;
        public float fxSmokeIntegrityThreshold = 30f;
        public float fxSparkCooldownSeconds = 0.45f;
        public float telemetryRefreshInterval = 0.2f;
        public bool enableParticleFX = true;
        public bool enableThermalVisualTint = true;
    }

    public static class StructuralFatigueConfigManager
    {
        /// <summary>
        /// All three fields are static, so one table is shared by every caller until
        /// ReloadConfiguration, or a destroyed asset, forces a rebuild.
        /// </summary>
        private static StructuralFatigueProfileAsset _profileAsset;
        private static MaterialProfileData[] _cachedProfilesByIndex;
        private static bool _isInitialized = false;

        /// <summary>
        /// Must equal the number of StructuralMaterialClass members, because
        /// PopulateDefaultProfiles writes indices 0 through 5 directly.
        /// </summary>
        private const int MaterialClassCount = 6;

        /// <summary>
        /// The getter initializes on demand, so callers get a built asset without a separate setup
        /// step.
        /// </summary>
        public static StructuralFatigueProfileAsset ProfileAsset
        {
            get
            {
                EnsureInitialized();
                return _profileAsset;
            }
        }

        public static void EnsureInitialized()
        {
            // Unity's overloaded null check also treats a destroyed asset as null, so a destroyed
            // instance triggers a full rebuild instead of being reused.
            if (_isInitialized && _profileAsset != null && _cachedProfilesByIndex != null)
                return;

            // HideAndDontSave keeps the instance out of saves and from being unloaded on scene
            // changes, so the one being replaced is destroyed here.
            if (_profileAsset != null) UnityEngine.Object.Destroy(_profileAsset);
            _profileAsset = ScriptableObject.CreateInstance<StructuralFatigueProfileAsset>();
            _profileAsset.hideFlags = HideFlags.HideAndDontSave;
            // Defaults are written first so that any field a config node omits keeps a usable
            // value; the override pass only reads keys that are present.
            _cachedProfilesByIndex = new MaterialProfileData[MaterialClassCount];

            // Generar defaults hardcodeados de seguridad
            PopulateDefaultProfiles(_cachedProfilesByIndex);

            // Cargar overrides del GameDatabase KSPAPI
            LoadFromGameDatabase(_profileAsset, _cachedProfilesByIndex);
            // The asset's array and the cached array are the same object, so later writes through
            // one are visible through the other.
            _profileAsset.materialProfiles = _cachedProfilesByIndex;

            _isInitialized = true;
        }

        /// <summary>
        /// Clearing the flag forces EnsureInitialized past its early return, so defaults are
        /// rebuilt and the GameDatabase is read again. Profiles already copied into kernel entries
        /// keep their old values until those entries are rebuilt.
        /// </summary>
        public static void ReloadConfiguration()
        {
            _isInitialized = false;
            EnsureInitialized();
        }

        /// <summary>
        /// Out-of-range values such as (StructuralMaterialClass)9 fall back to row 0, the
        /// MetalAlloy profile. Because MaterialProfileData is a struct, the out parameter is a
        /// copy, and editing it leaves the table unchanged.
        /// </summary>
        public static void GetMaterialProfile(StructuralMaterialClass matClass, out MaterialProfileData profile)
        {
            EnsureInitialized();
            int idx = (int)matClass;
            if (idx < 0 || idx >= _cachedProfilesByIndex.Length)
            {
                idx = 0;
            }
            profile = _cachedProfilesByIndex[idx];
        }

        /// <summary>
        /// Array slots follow the enum values. All six rows use maxFatigue 100 and warp damping
        /// 0.35. Only the tank row has a non-zero tankFillAmplifier, and only the engine row a
        /// non-zero vibrationRate, so for the other classes those terms add nothing.
        /// </summary>
        private static void PopulateDefaultProfiles(MaterialProfileData[] profiles)
        {
            // 0 MetalAlloy
            profiles[0] = new MaterialProfileData
            {
                materialClass           = StructuralMaterialClass.MetalAlloy,
                displayTag              = "MET",
                geeThreshold            = 4.5f,
                fatigueRatePerG         = 0.35f,
                geeExponent             = 1.45f,
                dynPressureThresholdkPa = 45f,
                fatigueRatePerKPa       = 0.012f,
                qExponent               = 1.25f,
                jerkThreshold           = 25f,
                fatigueRatePerJerk      = 0.04f,
                jerkExponent            = 1.30f,
                thermalStartKelvin      = 850f,
                fatigueRatePerKelvin    = 0.0045f,
                thermalExponent         = 1.50f,
                thermalSofteningMaxPenalty = 0.25f,
                tankFillAmplifier       = 0f,
                vibrationRate           = 0f,
                vibrationExponent       = 1f,
                maxFatigue              = 100f,
                physicsWarpJerkDamping  = 0.35f
            };

            // 1 CarbonComposite
            profiles[1] = new MaterialProfileData
            {
                materialClass           = StructuralMaterialClass.CarbonComposite,
                displayTag              = "COMP",
                geeThreshold            = 5.8f,
                fatigueRatePerG         = 0.28f,
                geeExponent             = 1.75f,
                dynPressureThresholdkPa = 55f,
                fatigueRatePerKPa       = 0.010f,
                qExponent               = 1.45f,
                jerkThreshold           = 20f,
                fatigueRatePerJerk      = 0.065f,
                jerkExponent            = 2.15f,
                thermalStartKelvin      = 680f,
                fatigueRatePerKelvin    = 0.0075f,
                thermalExponent         = 1.75f,
                thermalSofteningMaxPenalty = 0.32f,
                tankFillAmplifier       = 0f,
                vibrationRate           = 0f,
                vibrationExponent       = 1f,
                maxFatigue              = 100f,
                physicsWarpJerkDamping  = 0.35f
            };

            // 2 PressurizedTank
            profiles[2] = new MaterialProfileData
            {
                materialClass           = StructuralMaterialClass.PressurizedTank,
                displayTag              = "TANQ",
                geeThreshold            = 4.0f,
                fatigueRatePerG         = 0.38f,
                geeExponent             = 1.50f,
                dynPressureThresholdkPa = 42f,
                fatigueRatePerKPa       = 0.013f,
                qExponent               = 1.30f,
                jerkThreshold           = 22f,
                fatigueRatePerJerk      = 0.045f,
                jerkExponent            = 1.35f,
                thermalStartKelvin      = 620f,
                fatigueRatePerKelvin    = 0.0080f,
                thermalExponent         = 1.65f,
                thermalSofteningMaxPenalty = 0.30f,
                tankFillAmplifier       = 0.45f,
                vibrationRate           = 0f,
                vibrationExponent       = 1f,
                maxFatigue              = 100f,
                physicsWarpJerkDamping  = 0.35f
            };

            // 3 HighVibrationEngine
            profiles[3] = new MaterialProfileData
            {
                materialClass           = StructuralMaterialClass.HighVibrationEngine,
                displayTag              = "MOT",
                geeThreshold            = 5.5f,
                fatigueRatePerG         = 0.30f,
                geeExponent             = 1.40f,
                dynPressureThresholdkPa = 55f,
                fatigueRatePerKPa       = 0.009f,
                qExponent               = 1.20f,
                jerkThreshold           = 30f,
                fatigueRatePerJerk      = 0.035f,
                jerkExponent            = 1.30f,
                thermalStartKelvin      = 1250f,
                fatigueRatePerKelvin    = 0.0030f,
                thermalExponent         = 1.40f,
                thermalSofteningMaxPenalty = 0.18f,
                tankFillAmplifier       = 0f,
                vibrationRate           = 0.055f,
                vibrationExponent       = 1.85f,
                maxFatigue              = 100f,
                physicsWarpJerkDamping  = 0.35f
            };

            // 4 PureStructural
            profiles[4] = new MaterialProfileData
            {
                materialClass           = StructuralMaterialClass.PureStructural,
                displayTag              = "ESTR",
                geeThreshold            = 6.5f,
                fatigueRatePerG         = 0.24f,
                geeExponent             = 1.25f,
                dynPressureThresholdkPa = 65f,
                fatigueRatePerKPa       = 0.008f,
                qExponent               = 1.15f,
                jerkThreshold           = 32f,
                fatigueRatePerJerk      = 0.030f,
                jerkExponent            = 1.20f,
                thermalStartKelvin      = 1050f,
                fatigueRatePerKelvin    = 0.0028f,
                thermalExponent         = 1.35f,
                thermalSofteningMaxPenalty = 0.15f,
                tankFillAmplifier       = 0f,
                vibrationRate           = 0f,
                vibrationExponent       = 1f,
                maxFatigue              = 100f,
                physicsWarpJerkDamping  = 0.35f
            };

            // 5 ThermalShielded
            profiles[5] = new MaterialProfileData
            {
                materialClass           = StructuralMaterialClass.ThermalShielded,
                displayTag              = "TERM",
                geeThreshold            = 6.0f,
                fatigueRatePerG         = 0.26f,
                geeExponent             = 1.35f,
                dynPressureThresholdkPa = 70f,
                fatigueRatePerKPa       = 0.007f,
                qExponent               = 1.20f,
                jerkThreshold           = 28f,
                fatigueRatePerJerk      = 0.032f,
                jerkExponent            = 1.25f,
                thermalStartKelvin      = 1650f,
                fatigueRatePerKelvin    = 0.0012f,
                thermalExponent         = 1.30f,
                thermalSofteningMaxPenalty = 0.10f,
                tankFillAmplifier       = 0f,
                vibrationRate           = 0f,
                vibrationExponent       = 1f,
                maxFatigue              = 100f,
                physicsWarpJerkDamping  = 0.35f
            };
        }

        /// <summary>
        /// Runs after the defaults are in place. Nodes are applied in the order the GameDatabase
        /// returns them, so when two nodes set the same key the later one wins. With no
        /// GameDatabase or no matching nodes, the defaults stand.
        /// </summary>
        private static void LoadFromGameDatabase(StructuralFatigueProfileAsset asset, MaterialProfileData[] profiles)
        {
            if (GameDatabase.Instance == null) return;

            ConfigNode[] configs = GameDatabase.Instance.GetConfigNodes("STRUCTURAL_FATIGUE_CONFIG");
            if (configs == null || configs.Length == 0) return;

            for (int i = 0; i < configs.Length; i++)
            {
                ConfigNode node = configs[i];
                if (node == null) continue;

                // Leer valores globales de configuración globales con clamp defensivo
                node.TryGetValue("globalDifficultyMultiplier", ref asset.globalDifficultyMultiplier);
                node.TryGetValue("fxSparkIntegrityThreshold", ref asset.fxSparkIntegrityThreshold);
                node.TryGetValue("fxSmokeIntegrityThreshold", ref asset.fxSmokeIntegrityThreshold);
                node.TryGetValue("fxSparkCooldownSeconds", ref asset.fxSparkCooldownSeconds);
                node.TryGetValue("telemetryRefreshInterval", ref asset.telemetryRefreshInterval);
                node.TryGetValue("enableParticleFX", ref asset.enableParticleFX);
                node.TryGetValue("enableThermalVisualTint", ref asset.enableThermalVisualTint);

                // The clamps run after every node, so an out-of-range value is pulled back even if
                // no later node mentions the key. For example, a multiplier of 0.02 becomes 0.1
                // and 8 becomes 5. The FX thresholds and spark cooldown are taken as given.
                asset.globalDifficultyMultiplier = Mathf.Clamp(asset.globalDifficultyMultiplier, 0.1f, 5f);
                asset.telemetryRefreshInterval = Mathf.Clamp(asset.telemetryRefreshInterval, 0.05f, 1f);

                // Procesar sub-bloques de materiales
                ConfigNode[] matNodes = node.GetNodes("MATERIAL_PROFILE");
                // A node holding only global settings is valid; without MATERIAL_PROFILE children
                // the per-material pass is simply skipped.
                if (matNodes == null) continue;

                for (int m = 0; m < matNodes.Length; m++)
                {
                    ConfigNode matNode = matNodes[m];
                    if (matNode == null) continue;

                    string matNameStr = string.Empty;
                    // Each MATERIAL_PROFILE block must name its class; blocks without a name are
                    // ignored.
                    if (!matNode.TryGetValue("name", ref matNameStr) || string.IsNullOrEmpty(matNameStr)) continue;

                    // Parsing ignores case, so pressurizedtank selects the tank row. A numeric
                    // name also parses: "2" selects the tank row, while "9" yields a value outside
                    // the table, which the bounds check below skips.
                    if (!Enum.TryParse<StructuralMaterialClass>(matNameStr, true, out StructuralMaterialClass matEnum)) continue;

                    int profIdx = (int)matEnum;
                    if (profIdx < 0 || profIdx >= profiles.Length) continue;

                    // The row is edited as a local copy, so the assignment after the reads is what
                    // stores the overrides; without it, every material override would be
                    // discarded.
                    MaterialProfileData profile = profiles[profIdx];

                    // Actualizar campos si existen (garantizando mutabilidad de valores)
                    matNode.TryGetValue("displayTag", ref profile.displayTag);
                    matNode.TryGetValue("geeThreshold", ref profile.geeThreshold);
                    matNode.TryGetValue("fatigueRatePerG", ref profile.fatigueRatePerG);
                    matNode.TryGetValue("geeExponent", ref profile.geeExponent);
                    matNode.TryGetValue("dynPressureThresholdkPa", ref profile.dynPressureThresholdkPa);
                    matNode.TryGetValue("fatigueRatePerKPa", ref profile.fatigueRatePerKPa);
                    matNode.TryGetValue("qExponent", ref profile.qExponent);
                    matNode.TryGetValue("jerkThreshold", ref profile.jerkThreshold);
                    matNode.TryGetValue("fatigueRatePerJerk", ref profile.fatigueRatePerJerk);
                    matNode.TryGetValue("jerkExponent", ref profile.jerkExponent);
                    matNode.TryGetValue("thermalStartKelvin", ref profile.thermalStartKelvin);
                    matNode.TryGetValue("fatigueRatePerKelvin", ref profile.fatigueRatePerKelvin);
                    matNode.TryGetValue("thermalExponent", ref profile.thermalExponent);
                    matNode.TryGetValue("thermalSofteningMaxPenalty", ref profile.thermalSofteningMaxPenalty);
                    matNode.TryGetValue("tankFillAmplifier", ref profile.tankFillAmplifier);
                    matNode.TryGetValue("vibrationRate", ref profile.vibrationRate);
                    matNode.TryGetValue("vibrationExponent", ref profile.vibrationExponent);
                    matNode.TryGetValue("maxFatigue", ref profile.maxFatigue);
                    matNode.TryGetValue("physicsWarpJerkDamping", ref profile.physicsWarpJerkDamping);

                    profiles[profIdx] = profile;
                }
            }
        }

        /// <summary>
        /// Picks a class by the first rule that matches. The order is: an explicit
        /// structuralMaterial value in the part config, an engine module, an ablator or a skin
        /// limit of at least 2500 K, a tank resource, the part category, and finally MetalAlloy.
        /// For example, a part carrying both an engine and LiquidFuel is classed as
        /// HighVibrationEngine because the engine check comes first.
        /// </summary>
        public static StructuralMaterialClass ClassifyPart(Part part)
        {
            if (part == null) return StructuralMaterialClass.MetalAlloy;

            // 1. Override explicito del config del part
            if (part.partInfo != null && part.partInfo.partConfig != null)
            {
                string overrideVal = string.Empty;
                if (part.partInfo.partConfig.TryGetValue("structuralMaterial", ref overrideVal) && !string.IsNullOrEmpty(overrideVal))
                {
                    // An unrecognised override value is ignored, and the heuristics below decide
                    // instead.
                    if (Enum.TryParse<StructuralMaterialClass>(overrideVal, true, out StructuralMaterialClass parsedMat))
                    {
                        return parsedMat;
                    }
                }
            }

            // 2. Clasificacion heuristica por modulos y recursos
            bool hasEngine = false;
            bool hasAblator = false;
            if (part.Modules != null)
            {
                int len = part.Modules.Count;
                for (int i = 0; i < len; i++)
                {
                    PartModule pm = part.Modules[i];
                    if (pm == null) continue;

                    if (pm is ModuleEngines)
                    {
                        hasEngine = true;
                        // Stopping at the first engine is enough, because an engine outranks an
                        // ablator in the checks below; an ablator listed after the engine is never
                        // looked at.
                        break;
                    }
                    if (pm is ModuleAblator)
                    {
                        hasAblator = true;
                    }
                }
            }

            if (hasEngine) return StructuralMaterialClass.HighVibrationEngine;
            if (hasAblator || part.skinMaxTemp >= 2500.0) return StructuralMaterialClass.ThermalShielded;

            // 3. Recursos propelentes
            if (part.Resources != null && part.Resources.Count > 0)
            {
                int resLen = part.Resources.Count;
                for (int r = 0; r < resLen; r++)
                {
                    PartResource res = part.Resources[r];
                    // Resources with no capacity are skipped, so an empty resource slot does not
                    // turn a part into a tank.
                    if (res == null || res.maxAmount <= 0.0) continue;

                    string rName = res.resourceName;
                    // Only these five resource names count as tank contents; any other resource
                    // leaves the part to the category rules.
                    if (rName == "LiquidFuel" || rName == "Oxidizer" || rName == "MonoPropellant" || rName == "XenonGas" || rName == "Ore")
                    {
                        return StructuralMaterialClass.PressurizedTank;
                    }
                }
            }

            // 4. Categoria
            if (part.partInfo != null)
            {
                // Aero and control parts count as composite, and structural and coupling parts as
                // pure structure. Propulsion parts that failed the resource test still count as
                // tanks, and any other category falls through to MetalAlloy.
                if (part.partInfo.category == PartCategories.Aero || part.partInfo.category == PartCategories.Control)
                {
                    return StructuralMaterialClass.CarbonComposite;
                }
                else if (part.partInfo.category == PartCategories.Structural || part.partInfo.category == PartCategories.Coupling)
                {
                    return StructuralMaterialClass.PureStructural;
                }
                else if (part.partInfo.category == PartCategories.Propulsion)
                {
                    return StructuralMaterialClass.PressurizedTank;
                }
            }

            return StructuralMaterialClass.MetalAlloy;
        }
    }
}
