/*
 * Pins down single rules of the plug-in with small configs run through Harness: settling, each
 * wear driver, ties between drivers, the integrity mean, the strength curve, status tiers,
 * classification, config clamping, saved fatigue, mission time and the effects pool. Expected
 * values are computed from the formulas in the comments, with one step taken as 0.02 s and the
 * Settle steps passing before any wear. Config wraps lines in a STRUCTURAL_FATIGUE_CONFIG node
 * that a test appends after its vessel text.
 */
using System;
using System.Linq;
using Xunit;
using static StructuralFatigue.Tests.Harness;

namespace StructuralFatigue.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on, with numbers worked out from the
    /// code's constants and formulas.
    /// </summary>
    public class RuleTests
    {
        private const string Second = "step 50";

        /// <summary>
        /// Several nodes may be appended; values in a later node override earlier ones, as the
        /// refresh interval test shows.
        /// </summary>
        private static string Config(string lines)
        {
            return "STRUCTURAL_FATIGUE_CONFIG\n{\n" + lines + "\n}\n";
        }

        [Fact]
        public void NothingWearsWhileThePhysicsSettle()
        {
            using (Harness h = new Harness(VesselCfg(PartCfg("Pod"))))
            {
                StructuralFatigueModule module = h.Module(1);
                // After exactly Settle steps nothing has worn; the next step is the first to
                // count.
                h.Run("g 6.5", "step " + Settle);
                Assert.Equal(100f, module.structuralIntegrity);
                h.Run("step 1");
                Assert.True(module.structuralIntegrity < 100f);

                // Off rails the kernel settles for at least 0.35 s: 18 steps.
                h.Run("rails on", "rails off");
                float integrity = module.structuralIntegrity;
                h.Run("step 18");
                Assert.Equal(integrity, module.structuralIntegrity);
                h.Run("step 1");
                Assert.True(module.structuralIntegrity < integrity);
            }
        }

        [Fact]
        public void JerkWearsAndPhysicsWarpDampsIt()
        {
            using (Harness h = new Harness(VesselCfg(PartCfg("Pod"))))
            {
                StructuralFatigueModule module = h.Module(1);
                h.Run("g 2", "step " + (Settle + 1), "g 2.7", "step 1");
                // 0.7 G in 0.02 s is 35 G/s: (35 − 25)^1.3 × 0.04 per second, for one step.
                Assert.Equal(100 - Math.Pow(10, 1.3) * 0.04 * 0.02, module.structuralIntegrity, 1e-4);

                // Under physics warp it counts 35 × 0.35 = 12.25 G/s, below the threshold.
                float integrity = module.structuralIntegrity;
                // Dropping from 2.7 back to 2 G is the same 0.7 G step, so only the warp factor
                // keeps it below the 25 G/s threshold.
                h.Run("warp 4 low", "g 2", "step 1");
                Assert.Equal(integrity, module.structuralIntegrity);
            }
        }

        [Fact]
        public void AShieldedPartIsSparedFromDynamicPressure()
        {
            using (Harness h = new Harness(VesselCfg(PartCfg("Open"), PartCfg("Covered", body: "shielded = True"))))
            {
                h.Run("q 60", "step " + Settle, Second);
                // 15^1.25 ≈ 29.52, so Open loses about 0.354 in a second, leaving 99.646.
                Assert.Equal(100 - Math.Pow(15, 1.25) * 0.012, h.Module(1).structuralIntegrity, 1e-3);
                Assert.Equal(100f, h.Module(2).structuralIntegrity);
            }
        }

        [Fact]
        public void AFullTankTakesMoreGDamageThanAnEmptyOne()
        {
            string cfg = VesselCfg(
                PartCfg("Full", body: "RESOURCE { name = LiquidFuel\namount = 100\nmaxAmount = 100 }"),
                PartCfg("Empty", body: "RESOURCE { name = LiquidFuel\namount = 0\nmaxAmount = 100 }"));
            using (Harness h = new Harness(cfg))
            {
                h.Run("g 6.5", "step " + Settle, Second);
                // PressurizedTank: (6.5 − 4)^1.5 × 0.38, times 1 + 0.45 × fill.
                double damage = Math.Pow(2.5, 1.5) * 0.38;
                // 2.5^1.5 ≈ 3.953, so the empty tank loses about 1.502 and the full one 1.502 ×
                // 1.45 ≈ 2.178.
                Assert.Equal(100 - damage * 1.45, h.Module(1).structuralIntegrity, 1e-3);
                Assert.Equal(100 - damage, h.Module(2).structuralIntegrity, 1e-3);
            }
        }

        [Fact]
        public void EnginesVibrateAbove5PercentThrustWithDensityCappedAt1()
        {
            using (Harness h = new Harness(VesselCfg(PartCfg("Motor", body: "MODULE { name = ModuleEngines\nmaxThrust = 200 }"))))
            {
                // 4% throttle is below the 5% cut-off, so the engine adds no wear.
                h.Run("throttle 0.04", "step " + Settle, Second);
                Assert.Equal(100f, h.Module(1).structuralIntegrity);

                // Full thrust: 1^1.85 × 0.055 × (1 + 0.45 × 1), for 1 s.
                h.Run("throttle 1", "density 2", Second);
                // Density 2 counts as 1, so the loss is 0.055 × 1.45 ≈ 0.0798.
                Assert.Equal(100 - 0.055 * 1.45, h.Module(1).structuralIntegrity, 1e-4);
            }
        }

        [Fact]
        public void ATieForTheDominantDriverGoesToTheEarlierOne()
        {
            string profile = "MATERIAL_PROFILE { name = MetalAlloy\ngeeThreshold = 4\nfatigueRatePerG = 0.5\ngeeExponent = 1\n"
                + "dynPressureThresholdkPa = 40\nfatigueRatePerKPa = 0.5\nqExponent = 1 }";
            using (Harness h = new Harness(VesselCfg(PartCfg("Pod")) + Config(profile)))
            {
                // 1 G and 1 kPa over their thresholds both give 0.5 per second.
                h.Run("toolbar", "g 5", "q 41", "step " + (Settle + 1));
                Assert.EndsWith("% G", h.Row("Pod"));
                h.Run("q 42", "step 1");
                // 2 kPa over gives 1.0 a second, beating G's 0.5.
                Assert.EndsWith("% Max-Q", h.Row("Pod"));
            }
        }

        [Fact]
        public void FailedPartsPullTheMeanDownAndAreTheWorst()
        {
            string cfg = VesselCfg(PartCfg("Ninety", "currentFatigue = 10"), PartCfg("Sixty", "currentFatigue = 40"), PartCfg("Failed", "hasFailed = True"));
            using (Harness h = new Harness(cfg))
            {
                h.Run("toolbar", "step 45");
                // (90 + 60 + 0) / 3 = 50.0, and the failed part counts at 0% and is the minimum.
                Assert.Contains("Integridad Media: 50.0%   |   Mínima: 0.0% (Failed)", h.Run("window"));
            }
        }

        [Fact]
        public void StrengthCurvePiecesMeetAtTheirJoins()
        {
            string[] fatigue = { "25", "50", "60", "70", "85", "100" };
            using (Harness h = new Harness(VesselCfg(fatigue.Select(f => PartCfg("P" + f, "currentFatigue = " + f, "breakingForce = 1000")).ToArray())))
            {
                // Integrities of 75, 50, 40, 30, 15 and 0; the middle piece runs from 0.92 at 50%
                // to 0.92 − 0.27 = 0.65 at 30%, meeting both neighbours. The 15% case is 0.65 ×
                // 0.25 × 0.2231 ≈ 0.0363, so 36.26.
                double[] expected =
                {
                    960,
                    920,
                    1000 * (0.92 - 0.27 * Math.Pow(0.5, 1.5)),
                    650,
                    1000 * 0.65 * 0.25 * Math.Exp(-1.5),
                    // Zero strength is floored at 0.002.
                    2
                };
                for (int i = 0; i < expected.Length; i++) Assert.Equal(expected[i], h.Part(i + 1).breakingForce, 1e-2);
            }
        }

        [Fact]
        public void StatusBoundariesFallIntoTheLowerTierAndTheDamagedFilterIsStrict()
        {
            string cfg = VesselCfg(PartCfg("P75", "currentFatigue = 25"), PartCfg("P50", "currentFatigue = 50"), PartCfg("P20", "currentFatigue = 80"), PartCfg("P0", "currentFatigue = 100"));
            using (Harness h = new Harness(cfg))
            {
                // Exactly 75, 50, 20 and 0 each fall into the lower tier.
                Assert.Equal(new[] { "Fatigado", "Dañado", "CRÍTICO", "COLAPSADO" }, h.Flight.Parts.Select(StatusText).ToArray());
                h.Run("toolbar", "step 1", "click Dañadas (<75%)");
                // The filter is strictly below 75, so P75 is left out.
                Assert.Equal(new[] { "P50", "P20", "P0" }, h.Rows());
            }
        }

        private static string StatusText(Part part)
        {
            string status = part.Modules.OfType<StructuralFatigueModule>().Single().structuralStatus;
            // Strips markup tags from structuralStatus, leaving only the tier word.
            return System.Text.RegularExpressions.Regex.Replace(status, "<[^>]*>", string.Empty);
        }

        [Fact]
        public void ClassificationFollowsItsOrderAndExactNames()
        {
            string cfg = VesselCfg(
                PartCfg("EngineTank", body: "MODULE { name = ModuleEngines }\nRESOURCE { name = LiquidFuel\nmaxAmount = 10 }"),
                PartCfg("NoCapacity", body: "RESOURCE { name = LiquidFuel\nmaxAmount = 0 }"),
                PartCfg("LowerCase", body: "RESOURCE { name = liquidfuel\nmaxAmount = 10 }"),
                PartCfg("Booster", body: "category = Propulsion"),
                PartCfg("Unknown", body: "category = Aero\nstructuralMaterial = Titanium"));
            using (Harness h = new Harness(cfg))
            {
                h.Run("toolbar", "step 1");
                // The engine check comes before the tank check, a zero-capacity tank and a
                // lower-case resource name do not count as tanks, Propulsion makes a tank, and
                // Unknown ends up as COMP.
                Assert.Equal(new[] { "MOT", "MET", "MET", "TANQ", "COMP" }, h.Tags());
            }
        }

        [Fact]
        public void ConfigValuesAreClampedAndUnknownProfilesSkipped()
        {
            string cfg = VesselCfg(PartCfg("Pod"))
                + Config("globalDifficultyMultiplier = 50\ntelemetryRefreshInterval = 0\nMATERIAL_PROFILE { name = Titanium\ngeeThreshold = 1 }\nMATERIAL_PROFILE { name = 9\ngeeThreshold = 1 }")
                + Config("telemetryRefreshInterval = 9");
            using (Harness h = new Harness(cfg))
            {
                StructuralFatigueProfileAsset asset = StructuralFatigueConfigManager.ProfileAsset;
                // Difficulty is clamped to 0.1 to 5 and the refresh interval to 0.05 to 1 s; 9
                // from the second node gives 1.
                Assert.Equal(5f, asset.globalDifficultyMultiplier);
                Assert.Equal(1f, asset.telemetryRefreshInterval);
                // Profiles named Titanium and 9 are skipped, so no profile takes their 1 G
                // threshold.
                Assert.DoesNotContain(asset.materialProfiles, p => p.geeThreshold == 1f);
            }
            using (Harness h = new Harness(VesselCfg(PartCfg("Pod")) + Config("globalDifficultyMultiplier = 0\ntelemetryRefreshInterval = 0")))
            {
                Assert.Equal(0.1f, StructuralFatigueConfigManager.ProfileAsset.globalDifficultyMultiplier);
                Assert.Equal(0.05f, StructuralFatigueConfigManager.ProfileAsset.telemetryRefreshInterval);
            }
        }

        [Fact]
        public void SavedFatigueIsClampedToMaxFatigue()
        {
            using (Harness h = new Harness(VesselCfg(PartCfg("Over", "maxFatigue = 50\ncurrentFatigue = 80"), PartCfg("Zero", "maxFatigue = 0\ncurrentFatigue = 40"))))
            {
                // 80 is clamped to the maximum of 50, which leaves 0% integrity.
                Assert.Equal(50f, h.Module(1).currentFatigue);
                Assert.Equal(0f, h.Module(1).structuralIntegrity);
                // A maximum of zero is taken as 100.
                Assert.Equal(100f, h.Module(2).maxFatigue);
                Assert.Equal(60f, h.Module(2).structuralIntegrity, 1e-3);
            }
        }

        [Fact]
        public void MissionTimeShowsHoursPastADayAndZeroForABadTime()
        {
            // 93784 s is 26 h, 3 min and 4 s; a NaN mission time prints as zero.
            string cfg = VesselCfg(PartCfg("Lead")) + VesselCfg(PartCfg("Old", "currentFatigue = 99.99")) + VesselCfg(PartCfg("Lost", "currentFatigue = 99.99"));
            using (Harness h = new Harness(cfg))
            {
                FlightGlobals.Vessels[1].missionTime = 93784;
                FlightGlobals.Vessels[2].missionTime = double.NaN;
                string output = h.Run("g 6.5 2", "g 6.5 3", "step " + (Settle + 1));
                Assert.Contains("[T+ 26:03:04] Old sufrió", output);
                Assert.Contains("[T+ 00:00:00] Lost sufrió", output);
            }
        }

        [Fact]
        public void TheEffectsPoolCreatesAtMost16EmittersOfEachKind()
        {
            using (Harness h = new Harness(VesselCfg(Enumerable.Range(1, 17).Select(i => PartCfg("P" + i, "currentFatigue = 75")).ToArray())))
            {
                h.Run("g 6.5", "step " + (Settle + 1));
                // Seventeen parts at 25% all call for effects, but only 16 of each kind are
                // created.
                Assert.Equal(16, h.Flight.Parts.Count(p => Emitter(p, "SF_SparkEmitter") != null));
                Assert.Equal(16, h.Flight.Parts.Count(p => Emitter(p, "SF_SmokeEmitter") != null));
            }
        }
    }
}
