/*
 * Runs each plug-in job end to end: a test builds vessel text from VesselCfg and PartCfg,
 * sometimes with a STRUCTURAL_FATIGUE_CONFIG node after it, and drives a Harness with text
 * commands such as "g", "q", "skin", "step", "toolbar" and "click". The tests then assert on
 * module fields, part and joint limits, emitters, highlight colours, window text and the printed
 * output. Wear begins only after the Settle steps, so a damaging run steps Settle first and then
 * counts the steps that matter. Each Harness sits in a using block, so it is disposed at the end
 * of its test.
 */
using System;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;
using static StructuralFatigue.Tests.Harness;

namespace StructuralFatigue.Tests
{
    /// <summary>
    /// One test a job, driving the plug-in as the game joins it, through example/'s Flight.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Fifty steps, which the expected values count as one second, so a per-second rate applies
        /// exactly once.
        /// </summary>
        private const string Step = "step 50";

        [Fact]
        public void KernelWearsAnActivePartAtSixAndAHalfG()
        {
            using (Harness h = new Harness(VesselCfg(PartCfg("Pod"))))
            {
                // Settle steps pass with no wear, so only the 50 steps of Step count; 2^1.45 is
                // about 2.732, so the part ends near 100 − 0.956 = 99.044.
                h.Run("g 6.5", "step " + Settle, Step);
                // MetalAlloy: (6.5 − 4.5)^1.45 × 0.35 × difficulty 1, for 1 s.
                Assert.Equal(100 - Math.Pow(2, 1.45) * 0.35, h.Module(1).structuralIntegrity, 1e-3);
            }
        }

        [Fact]
        public void PartsGetTheirMaterialClasses()
        {
            // One part per classification rule, in the order the tags are expected: an explicit
            // structuralMaterial, an engine module, an ablator module, a 2500 K skin limit, an
            // oxidizer resource, the Structural category alone, and nothing at all.
            string cfg = VesselCfg(
                PartCfg("Marked", body: "category = Structural\nstructuralMaterial = CarbonComposite"),
                PartCfg("Engine", body: "MODULE { name = ModuleEngines }"),
                PartCfg("Shield", body: "MODULE { name = ModuleAblator }"),
                PartCfg("Hot", body: "skinMaxTemp = 2500"),
                PartCfg("Tank", body: "RESOURCE { name = Oxidizer\nmaxAmount = 10 }"),
                PartCfg("Beam", body: "category = Structural"),
                PartCfg("Plain"));
            using (Harness h = new Harness(cfg))
            {
                // Opening the toolbar window and stepping once fills the rows that h.Tags reads,
                // in part order.
                h.Run("toolbar", "step 1");
                // Marked has both the Structural category and CarbonComposite, and the explicit
                // material wins, giving COMP rather than ESTR; the ablator and the hot skin both
                // give TERM.
                Assert.Equal(new[] { "COMP", "MOT", "TERM", "TERM", "TANQ", "ESTR", "MET" }, h.Tags());
            }
        }

        [Fact]
        public void ConfigNodesOverrideAndReloadRestoresDefaults()
        {
            string vessel = VesselCfg(PartCfg("Pod"));
            // The node doubles every rate through globalDifficultyMultiplier and moves only
            // MetalAlloy's geeThreshold; the exponent 1.45 and rate 0.35 used below show the
            // profile's other fields keep their defaults.
            string config = "STRUCTURAL_FATIGUE_CONFIG\n{\nglobalDifficultyMultiplier = 2\nMATERIAL_PROFILE { name = MetalAlloy\ngeeThreshold = 5.5 }\n}\n";
            using (Harness h = new Harness(vessel + config))
            {
                h.Run("g 6.5", "step " + Settle, Step);
                // 1 G over 5.5: 1^1.45 × 0.35 × 2, for 1 s.
                Assert.Equal(99.3, h.Module(1).structuralIntegrity, 1e-3);
                Assert.Contains("Límite de G: 5.5 G", h.Run("info 1"));

                // With Cfg holding the vessel alone, reload drops the node and defaults return:
                // difficulty 1 and a 4.5 G threshold. Switching back and settling again comes
                // before the next second of wear is counted.
                h.Cfg = vessel;
                h.Run("reload", "switch 1", "step " + Settle, Step);
                // The second second adds the default 2^1.45 × 0.35 ≈ 0.956 on top of the earlier
                // 0.7, leaving about 98.344.
                Assert.Equal(99.3 - Math.Pow(2, 1.45) * 0.35, h.Module(1).structuralIntegrity, 1e-3);
                Assert.Contains("Límite de G: 4.5 G", h.Run("info 1"));
            }
        }

        [Fact]
        public void WeakeningScalesTheOriginalLimitsAndHeatSoftensThem()
        {
            // fatigueRatePerKelvin is 0 so the hot skin below changes only the limits and never
            // integrity, keeping the ratios exact. Strut starts at 50% integrity with limits of
            // 100 and 60.
            string cfg = VesselCfg(PartCfg("Pod"), PartCfg("Strut", "currentFatigue = 50", "breakingForce = 100\nbreakingTorque = 60\nskinMaxTemp = 1350"))
                + "STRUCTURAL_FATIGUE_CONFIG\n{\nMATERIAL_PROFILE { name = MetalAlloy\nfatigueRatePerKelvin = 0 }\n}\n";
            using (Harness h = new Harness(cfg))
            {
                Part strut = h.Part(2);
                // 50% integrity gives 0.92.
                Assert.Equal(92f, strut.breakingForce, 1e-3);
                // The same 0.92 applies to torque, 60 × 0.92 = 55.2, and the attach joint carries
                // the part's weakened values.
                Assert.Equal(55.2f, strut.breakingTorque, 1e-3);
                Assert.Equal(92f, strut.attachJoint.breakForce, 1e-3);
                Assert.Equal(55.2f, strut.attachJoint.breakTorque, 1e-3);

                // 1100 K is half the span from 850 K to 1350 K: softening 0.25 × 0.5, so 0.92 × 0.875.
                h.Run("skin 1100 2", "step " + (Settle + 1));
                // 92 × 0.875 = 80.5 and 55.2 × 0.875 = 48.3: the heat factor multiplies the
                // already weakened limits, for the part and its joint alike.
                Assert.Equal(80.5f, strut.breakingForce, 1e-3);
                Assert.Equal(48.3f, strut.breakingTorque, 1e-3);
                Assert.Equal(80.5f, strut.attachJoint.breakForce, 1e-3);
                Assert.Equal(48.3f, strut.attachJoint.breakTorque, 1e-3);
            }
        }

        [Fact]
        public void PartWindowFieldsChangeTierAsIntegrityFalls()
        {
            // currentFatigue 24.5 leaves 75.5%, just above the 75% boundary, so the part starts in
            // the top tier.
            using (Harness h = new Harness(VesselCfg(PartCfg("Pod", "currentFatigue = 24.5"))))
            {
                Assert.Contains("Integridad Estructural 75.5% | Estado Óptimo", h.Run("parts"));
                // Thirty damaging steps are 0.6 s at about 0.956 a second, taking off roughly
                // 0.574 and leaving 74.926, shown as 74.9% and one tier lower.
                h.Run("g 6.5", "step " + Settle, "step 30");
                Assert.Contains("Integridad Estructural 74.9% | Estado Fatigado", h.Run("parts"));
            }
        }

        [Fact]
        public void AlertsShowOnceAt50And20AndNotWithinTheCooldown()
        {
            // Integrities start at 50.1%, 20.1% and 50.05%, and each loses about 0.956 × 0.02 ≈
            // 0.0191 a step. Beta's warned50 is already set, so it can only raise the critical
            // alert.
            string cfg = VesselCfg(
                PartCfg("Alfa", "currentFatigue = 49.9"),
                PartCfg("Beta", "currentFatigue = 79.9\nwarned50 = True"),
                PartCfg("Gamma", "currentFatigue = 49.95"));
            using (Harness h = new Harness(cfg))
            {
                // Gamma crosses 50% on the third damaging step and Alfa on the sixth, within
                // 0.35 s, so only Gamma's warning shows; Beta crosses 20% on the sixth.
                string output = h.Run("g 6.5", "step " + Settle, "step 100");
                string[] warnings = output.Split('\n').Where(l => l.Contains("Advertencia")).ToArray();
                string[] criticals = output.Split('\n').Where(l => l.Contains("ALERTA CRÍTICA")).ToArray();
                // One warning line, since Alfa's crossing falls within the cooldown after Gamma's.
                Assert.Single(warnings);
                Assert.Contains("Gamma [MET] al 50%", warnings[0]);
                Assert.Single(criticals);
                Assert.Contains("Beta al 20%", criticals[0]);
                // Alfa's warned50 is set even though its message was held back.
                Assert.True(h.Module(1).warned50);
            }
        }

        [Fact]
        public void AFailedPartBreaksOffAndARootShedsItsChildren()
        {
            using (Harness h = new Harness(VesselCfg(PartCfg("Pod"), PartCfg("Strut", "currentFatigue = 99.99"), PartCfg("Tip"))))
            {
                // Settle + 1 gives a single damaging step, enough to take Strut's remaining 0.01%
                // to zero.
                string output = h.Run("g 6.5", "step " + (Settle + 1));
                Assert.Contains("[flight log] [T+ 00:00:00] Strut sufrió un colapso estructural (MET).", output);
                Assert.Contains("[screen] <color=#FF1744>[Fatiga Estructural] ¡COLAPSO TOTAL! Strut ha cedido por fatiga.</color>", output);
                // The failed part leaves Pod's vessel, and Tip, its child, goes with it onto the
                // new vessel.
                Assert.NotSame(h.Part(1).vessel, h.Part(2).vessel);
                Assert.Same(h.Part(2).vessel, h.Part(3).vessel);
                Assert.Empty(h.Part(1).children);
                Assert.Equal(0f, h.Module(2).structuralIntegrity);
            }
            // When the failing part is the root, its children are cut away instead: Core stays
            // alone on its vessel while Arm and Hand share another.
            using (Harness h = new Harness(VesselCfg(PartCfg("Core", "currentFatigue = 99.99"), PartCfg("Arm"), PartCfg("Hand"))))
            {
                Assert.Contains("Core sufrió un colapso estructural", h.Run("g 6.5", "step " + (Settle + 1)));
                Assert.Empty(h.Part(1).children);
                Assert.Single(h.Part(1).vessel.Parts);
                Assert.Same(h.Part(2).vessel, h.Part(3).vessel);
            }
        }

        [Fact]
        public void SparksSmokeAndTintFollowStressAndRailsReleaseThem()
        {
            // Integrities of 100%, 49% and 10%, one in each effects band.
            string cfg = VesselCfg(PartCfg("Sound"), PartCfg("Worn", "currentFatigue = 51"), PartCfg("Wrecked", "currentFatigue = 90"));
            using (Harness h = new Harness(cfg))
            {
                h.Run("g 6.5", "step " + (Settle + 1));
                Assert.Equal(0, h.Part(1).partTransform.childCount);
                // Sound stays above 50%, so nothing is parented to its transform and its tint
                // reads as the block's default transparent black.
                Assert.Equal(default(Color), Tint(h.Part(1)));

                // Below 50%: a burst of 4 sparks, no smoke above 30%.
                Assert.Equal(4, Emitter(h.Part(2), "SF_SparkEmitter").emittedCount);
                Assert.Null(Emitter(h.Part(2), "SF_SmokeEmitter"));

                // Below 20%: bursts of 9, smoke at 6 + 18 × (30 − I) / 30, and the fatigue tint.
                float integrity = h.Module(3).structuralIntegrity;
                Assert.Equal(9, Emitter(h.Part(3), "SF_SparkEmitter").emittedCount);
                ParticleSystem smoke = Emitter(h.Part(3), "SF_SmokeEmitter");
                Assert.True(smoke.isPlaying);
                // With integrity near 9.98, the rate works out to about 6 + 18 × 20.02 / 30 ≈
                // 18.0.
                Assert.Equal(6f + 18f * (30f - integrity) / 30f, smoke.emission.rateOverTime.constantMax, 1e-3);
                // Near 9.98% the red channel is about 0.95 × (1 − 0.399) × 0.35 ≈ 0.200.
                Assert.Equal(0.95f * (1f - integrity / 25f) * 0.35f, Tint(h.Part(3)).r, 1e-4);

                // Going on rails takes the emitters off both part transforms and stops the smoke
                // system held in smoke.
                h.Run("rails on");
                Assert.Equal(0, h.Part(2).partTransform.childCount);
                Assert.Equal(0, h.Part(3).partTransform.childCount);
                Assert.False(smoke.isPlaying);
            }
        }

        [Fact]
        public void HeatMapPaintsIntegrityColoursAndTurnsOff()
        {
            // Integrities of 100, 75, 50 and 20, each sitting on a colour bucket's upper bound.
            string cfg = VesselCfg(PartCfg("Full"), PartCfg("Three", "currentFatigue = 25"), PartCfg("Half", "currentFatigue = 50"), PartCfg("Fifth", "currentFatigue = 80"));
            using (Harness h = new Harness(cfg))
            {
                // The button label reads OFF before the first click and ON after it, so the first
                // click turns the map on and the second turns it off.
                h.Run("toolbar", "step " + (Settle + 1), "click Mapa de Calor 3D: OFF", "step 1");
                // Each bucket holds its upper bound: 75 is yellow-green, 50 amber, 20 red.
                Assert.Equal(new Color(0.20f, 0.85f, 0.35f, 1f), h.Part(1).highlightColor);
                Assert.Equal(new Color(0.75f, 0.92f, 0.10f, 1f), h.Part(2).highlightColor);
                Assert.Equal(new Color(1.0f, 0.68f, 0.10f, 1f), h.Part(3).highlightColor);
                Assert.Equal(new Color(1.0f, 0.15f, 0.15f, 1f), h.Part(4).highlightColor);
                Assert.All(h.Flight.Parts, p => Assert.True(p.HighlightActive));

                h.Run("click Mapa de Calor 3D: ON");
                Assert.All(h.Flight.Parts, p => Assert.False(p.HighlightActive));
            }
        }

        [Fact]
        public void TelemetryWindowShowsTheVesselRefreshedAtItsInterval()
        {
            // Nose at 100% and Body at 60%.
            using (Harness h = new Harness(VesselCfg(PartCfg("Nose"), PartCfg("Body", "currentFatigue = 40"))))
            {
                Assert.Contains("(no window open)", h.Run("window"));
                // 3 G and 30 kPa sit under MetalAlloy's 4.5 G and 45 kPa thresholds, so neither
                // part wears; before any step there is no telemetry to show.
                h.Run("g 3", "q 30", "skin 500 1", "toolbar");
                Assert.Contains("Sin telemetría", h.Run("window"));

                h.Run("step 45");
                string window = h.Run("window");
                // The mean is (100 + 60) / 2 = 80.0 and the minimum is Body's 60.
                Assert.Contains("Integridad Media: 80.0%   |   Mínima: 60.0% (Body)", window);
                Assert.Contains("Carga G: 3.00 G   |   Max-Q: 30.0 kPa   |   Piel Máx: 500 K   |   Piezas: 2", window);

                // The header was last refreshed about step 41, and waits 0.2 s for the next.
                h.Run("g 4", "step 3");
                // Only about 7 steps, 0.14 s, have passed since the refresh, so the header still
                // shows 3 G; ten more steps take it past 0.2 s and the next refresh shows 4 G.
                Assert.Contains("Carga G: 3.00 G", h.Run("window"));
                h.Run("step 10");
                Assert.Contains("Carga G: 4.00 G", h.Run("window"));

                // A second toolbar press closes the window.
                h.Run("toolbar");
                Assert.Contains("(no window open)", h.Run("window"));
            }
        }

        [Fact]
        public void PartListFiltersPinsAndCloses()
        {
            string cfg = VesselCfg(
                PartCfg("Plain"),
                PartCfg("Dented", "currentFatigue = 40"),
                PartCfg("Hot"),
                PartCfg("Engine", body: "MODULE { name = ModuleEngines }"),
                PartCfg("Tank", body: "RESOURCE { name = LiquidFuel\namount = 10\nmaxAmount = 10 }"));
            using (Harness h = new Harness(cfg))
            {
                // skin 900 3 heats only the third part, so only Hot counts as thermal.
                h.Run("toolbar", "skin 900 3", "step " + (Settle + 1));
                // Dented, at 60%, is the only part below 75%.
                h.Run("click Dañadas (<75%)");
                Assert.Equal(new[] { "Dented" }, h.Rows());
                h.Run("click Térmicas");
                Assert.Equal(new[] { "Hot" }, h.Rows());
                h.Run("click Motor/Tanque");
                Assert.Equal(new[] { "Engine", "Tank" }, h.Rows());
                h.Run("click Todas");
                Assert.Equal(new[] { "Plain", "Dented", "Hot", "Engine", "Tank" }, h.Rows());

                Part tank = h.Part(5);
                // Clicking a row pins the part with a cyan highlight, and clicking it again clears
                // it.
                h.Run("click Tank");
                Assert.True(tank.HighlightActive);
                Assert.Equal(new Color(0.2f, 0.9f, 1.0f, 1.0f), tank.highlightColor);
                h.Run("click Tank");
                Assert.False(tank.HighlightActive);

                // Closing the window with a part pinned clears its highlight too, and the next
                // toolbar press opens the telemetry window again.
                h.Run("click Tank", "click Cerrar");
                Assert.False(tank.HighlightActive);
                Assert.Contains("(no window open)", h.Run("window"));
                h.Run("toolbar");
                Assert.Contains("Telemetría y Mapa de Calor", h.Run("window"));
            }
        }

        [Fact]
        public void ModuleWearsAnInactiveVesselOnItsOwnAndLogsItsFailure()
        {
            // Lead is the active vessel; Drone starts at 50.1% and Antenna at 0.5%.
            string cfg = VesselCfg(PartCfg("Lead")) + VesselCfg(PartCfg("Drone", "currentFatigue = 49.9"), PartCfg("Antenna", "currentFatigue = 99.5"));
            using (Harness h = new Harness(cfg))
            {
                string output = h.Run("g 6.5 2", "step " + Settle, Step);
                // Linear: (6.5 − 4.5) × 0.35 per second, for 1 s, past 50% without a warning.
                Assert.Equal(49.4, h.Module(2).structuralIntegrity, 1e-3);
                // Antenna fails on the 36th damaging step, 74 steps into the mission.
                Assert.Contains("[flight log] [T+ 00:00:01] Antenna sufrió un fallo estructural catastrófico por fatiga de materiales.", output);
                // At 0.7 a second Antenna loses 0.014 a step; 74 steps at 0.02 s are 1.48 s, shown
                // as 00:00:01. An inactive vessel's failure and its 50% crossing put nothing on
                // screen.
                Assert.DoesNotContain("[screen]", output);
                Assert.NotSame(h.Part(2).vessel, h.Part(3).vessel);
            }
        }

        [Fact]
        public void ModuleStartRestoresSavedStateAndEventsReapplyLimits()
        {
            string saved = "currentFatigue = 30\nhasSavedPartStrength = True\noriginalPartBreakingForce = 80\noriginalPartBreakingTorque = 80\n"
                + "hasSavedJointStrength = True\noriginalJointBreakForce = 80\noriginalJointBreakTorque = 80";
            // Saved is at 70% with saved original limits of 80 that differ from its config's 50;
            // Broken is already failed.
            string cfg = VesselCfg(PartCfg("Root"), PartCfg("Saved", saved, "breakingForce = 50"), PartCfg("Broken", "hasFailed = True\ncurrentFatigue = 10", "breakingForce = 50"));
            using (Harness h = new Harness(cfg))
            {
                Part part = h.Part(2);
                // 70% gives 0.952, applied to the saved originals, not to the part's 50.
                const float Weakened = 80f * 0.952f;
                Assert.Equal(70f, h.Module(2).structuralIntegrity, 1e-3);
                Assert.Equal(Weakened, part.breakingForce, 1e-3);
                Assert.Equal(0f, h.Module(3).structuralIntegrity);
                Assert.Equal(100f, h.Module(3).currentFatigue);
                // A failed part keeps the config's limit untouched.
                Assert.Equal(50f, h.Part(3).breakingForce);

                // Staging, going off rails, unpacking and a vessel change must each restore the
                // weakened limits.
                Action[] events =
                {
                    () => h.Run("stage"),
                    () => GameEvents.onVesselGoOffRails.Fire(part.vessel),
                    () => GameEvents.onPartUnpack.Fire(part),
                    () => GameEvents.onVesselWasModified.Fire(part.vessel)
                };
                foreach (Action fire in events)
                {
                    // The joint is raised to 999 before each event, so only the event can bring it
                    // back to 76.16.
                    part.attachJoint.SetBreakingForces(999f, 999f);
                    fire();
                    Assert.Equal(Weakened, part.attachJoint.breakForce, 1e-3);
                    Assert.Equal(Weakened, part.attachJoint.breakTorque, 1e-3);
                }
            }
        }

        [Fact]
        public void InfoShowsThePartsThresholds()
        {
            string saved = "geeThreshold = 7.5\ndynPressureThresholdkPa = 60\njerkThreshold = 30\nmaxFatigue = 150";
            using (Harness h = new Harness(VesselCfg(PartCfg("Pod", saved))))
            {
                string info = h.Run("info 1");
                // The part's own saved thresholds are shown, not the material profile's.
                Assert.Contains("• Límite de G: 7.5 G\n• Límite Presión Dinámica: 60 kPa\n• Límite Jerk (Tirones): 30 G/s\n• Fatiga Máxima: 150", info);
            }
        }

        [Fact]
        public void KernelEventsRebuildTheListStopFatigueAndEndTheScene()
        {
            // Vessel A has three parts at 100%; vessel B has B1 at 40% and B2 at 100%.
            string cfg = VesselCfg(PartCfg("A1"), PartCfg("A2"), PartCfg("A3")) + VesselCfg(PartCfg("B1", "currentFatigue = 60"), PartCfg("B2"));
            using (Harness h = new Harness(cfg))
            {
                // explode 3 removes A3, and the next step rebuilds the list without it.
                h.Run("toolbar", "step 1", "explode 3", "step 1");
                Assert.Equal(new[] { "A1", "A2" }, h.Rows());

                Vessel first = h.Part(1).vessel;
                // Editing the part list directly fires no event, so the rows stay at two until
                // onVesselWasModified is fired.
                first.Parts.Remove(h.Part(2));
                h.Run("step 1");
                Assert.Equal(2, h.Rows().Count);
                GameEvents.onVesselWasModified.Fire(first);
                h.Run("step 1");
                Assert.Equal(new[] { "A1" }, h.Rows());

                // Switching to B and stepping damages B1 below 40%.
                h.Run("switch 2", "g 6.5 2", "step " + (Settle + 1));
                Assert.Equal(new[] { "B1", "B2" }, h.Rows());
                StructuralFatigueModule module = h.Module(4);
                float integrity = module.structuralIntegrity;
                Assert.True(integrity < 40f);
                // Time warp at rate 5 and going on rails both stop wear entirely.
                h.Run("warp 5 high", "step 20");
                Assert.Equal(integrity, module.structuralIntegrity);
                h.Run("warp 1 high", "rails on", "step 20");
                Assert.Equal(integrity, module.structuralIntegrity);

                // Back off rails, B1 is below 50%, so a spark emitter is attached again.
                h.Run("rails off", "step 20");
                ParticleSystem sparks = Emitter(h.Part(4), "SF_SparkEmitter");
                Assert.NotNull(sparks);
                h.Flight.Dispose();
                Assert.Empty(ApplicationLauncher.Instance.Buttons);
                // == null, not Assert.Null, because the destroyed emitter is still a live
                // reference and only Object's equality reports it as gone.
                Assert.True(sparks == null);
            }
        }
    }
}
