/*
 * Builds a flight scene from cfg text, then plays a command script against it. The constructor
 * builds vessels and parts, fills GameDatabase, creates every flight-startup addon found in the
 * plug-in assembly, and walks everything through the game's start order. Run strips comments from
 * a line and hands it to Execute. Execute either sets game state directly or drives the plug-in
 * through Step, Rails, OnGUI passes and game events. All of this goes through static state that
 * the plug-in also reads (FlightGlobals, GameDatabase, HighLogic, TimeWarp, ApplicationLauncher),
 * so only one Flight should be live at a time, and Dispose ends it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using KSP.UI.Screens;
using UnityEngine;

namespace StructuralFatigue.Example
{
    /// <summary>
    /// Does the game's part for the plug-in: builds a flight from cfg text, starts the flight scene
    /// as the game does, drives it with commands, one a line, and leaves the scene when disposed.
    /// Parts are numbered from 1 in load order, across all vessels; vessels in FlightGlobals'
    /// order, so a vessel made by a part breaking off takes the next number.
    /// </summary>
    public sealed class Flight : IDisposable
    {
        /// <summary>
        /// Property id read back from each part's first Renderer in Describe, to show the rim tint
        /// the plug-in set.
        /// </summary>
        private static readonly int RimColorId = Shader.PropertyToID("_RimColor");

        private readonly Func<string> _readCfg;
        /// <summary>
        /// Loaded by name when the Flight is constructed. It is searched for addon and module
        /// types, and "info" reads its first module from it.
        /// </summary>
        private readonly Assembly _plugin = Assembly.Load("StructuralFatigue");
        /// <summary>
        /// Every part built, in cfg order across all vessels; a part's number is its index plus 1.
        /// The list never changes after construction, so a part that decouples keeps its number.
        /// </summary>
        private readonly List<Part> _parts = new List<Part>();
        /// <summary>
        /// Addons in the order GetTypes returned their types; every message is sent to them in this
        /// order.
        /// </summary>
        private readonly List<MonoBehaviour> _addons = new List<MonoBehaviour>();
        private bool _ended;

        /// <summary>
        /// readCfg gives the cfg text, at the start and again for each reload.
        /// </summary>
        public Flight(Func<string> readCfg)
        {
            _readCfg = readCfg;
            ConfigNode cfg = ConfigNode.Parse(readCfg());
            // FlightGlobals is static, so vessels left over from an earlier Flight in the process
            // are dropped first.
            FlightGlobals.Vessels.Clear();
            foreach (ConfigNode vesselNode in cfg.GetNodes("VESSEL"))
            {
                Vessel vessel = new Vessel { vesselName = vesselNode.GetValue("name"), loaded = true };
                FlightGlobals.Vessels.Add(vessel);
                // Each part is attached to the part listed just before it in the same vessel, so a
                // vessel is one chain rooted at its first part; for PART nodes A, B, C, B hangs
                // from A and C from B.
                Part previous = null;
                foreach (ConfigNode partNode in vesselNode.GetNodes("PART"))
                {
                    previous = BuildPart(partNode, vessel, previous);
                }
            }
            // With no VESSEL node this indexing throws, so the cfg needs at least one; the first
            // becomes the active vessel.
            FlightGlobals.ActiveVessel = FlightGlobals.Vessels[0];
            // The cfg's nodes are put in GameDatabase ahead of the configuration reload, the same
            // order "reload" uses.
            LoadDatabase(cfg);
            // Each Flight is a new game, so a configuration cached by an earlier one in this
            // process is not kept.
            StructuralFatigueConfigManager.ReloadConfiguration();

            // Scene, warp rate and toolbar readiness are set before any addon exists, so Awake and
            // Start already see a flight at normal speed.
            HighLogic.LoadedScene = GameScenes.FLIGHT;
            TimeWarp.CurrentRate = 1f;
            ApplicationLauncher.Ready = true;
            // Start order: Awake on every addon, then OnStart on every module, then Start on every
            // addon, then onVesselLoaded for each vessel, then toolbar ready.
            foreach (Type type in _plugin.GetTypes())
            {
                KSPAddon addon = type.GetCustomAttribute<KSPAddon>();
                // Only the startup value is read; the attribute's once flag plays no part here.
                if (addon == null || addon.startup != KSPAddon.Startup.Flight) continue;
                // The cast requires every Flight-startup addon type to be a MonoBehaviour.
                MonoBehaviour behaviour = (MonoBehaviour)new GameObject(type.Name).AddComponent(type);
                _addons.Add(behaviour);
                Send(behaviour, "Awake");
            }
            foreach (PartModule module in _parts.SelectMany(p => p.Modules)) module.OnStart(StartState.Flying);
            foreach (MonoBehaviour addon in _addons) Send(addon, "Start");
            foreach (Vessel vessel in FlightGlobals.Vessels) GameEvents.onVesselLoaded.Fire(vessel);
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }

        public IReadOnlyList<Part> Parts
        {
            get { return _parts; }
        }

        private Part BuildPart(ConfigNode node, Vessel vessel, Part parent)
        {
            Part part = new GameObject(node.GetValue("name")).AddComponent<Part>();
            part.name = node.GetValue("name");
            part.partInfo = new AvailablePart { title = node.GetValue("title"), partConfig = node };
            string category = node.GetValue("category");
            if (category != null) part.partInfo.category = (PartCategories)Enum.Parse(typeof(PartCategories), category, true);
            // Part.skinMaxTemp is a double but only a float overload is used, so the value passes
            // through a float; with no key or an unparseable one the default of 2000 stays.
            float skinMaxTemp = (float)part.skinMaxTemp;
            node.TryGetValue("skinMaxTemp", ref skinMaxTemp);
            part.skinMaxTemp = skinMaxTemp;
            // Read before the joint is made below, so the joint's starting limits equal the cfg's
            // part limits (22 when not given).
            node.TryGetValue("breakingForce", ref part.breakingForce);
            node.TryGetValue("breakingTorque", ref part.breakingTorque);
            // The cfg key is "shielded"; bool.TryParse accepts True or false in any case and
            // leaves the field false otherwise.
            node.TryGetValue("shielded", ref part.ShieldedFromAirstream);

            part.vessel = vessel;
            vessel.Parts.Add(part);
            // The root part gets no parent and no attachJoint.
            if (parent != null)
            {
                part.parent = parent;
                parent.children.Add(part);
                part.attachJoint = new PartJoint { breakForce = part.breakingForce, breakTorque = part.breakingTorque };
            }
            // Describe reads the first Renderer on each part, so every part gets one here.
            part.gameObject.AddComponent<Renderer>();

            foreach (ConfigNode moduleNode in node.GetNodes("MODULE"))
            {
                string moduleName = moduleNode.GetValue("name");
                // The plug-in's types come first, so on a simple-name clash its module wins over
                // the game's. An unknown module name makes First throw, which aborts construction.
                Type type = _plugin.GetTypes().Concat(typeof(PartModule).Assembly.GetTypes())
                    .First(t => t.Name == moduleName && typeof(PartModule).IsAssignableFrom(t));
                PartModule module = (PartModule)part.gameObject.AddComponent(type);
                // Set before Load so a module already knows its part when its fields are filled.
                module.part = part;
                part.Modules.Add(module);
                module.Load(moduleNode);
            }
            foreach (ConfigNode resourceNode in node.GetNodes("RESOURCE"))
            {
                // A missing amount or maxAmount counts as 0.
                float amount = 0f;
                float maxAmount = 0f;
                resourceNode.TryGetValue("amount", ref amount);
                resourceNode.TryGetValue("maxAmount", ref maxAmount);
                part.Resources.Add(new PartResource { resourceName = resourceNode.GetValue("name"), amount = amount, maxAmount = maxAmount });
            }
            // Appended after its modules are loaded; cfg order fixes the part numbers.
            _parts.Add(part);
            return part;
        }

        /// <summary>
        /// Replaces rather than merges, so on reload a node deleted from the cfg is gone.
        /// </summary>
        private static void LoadDatabase(ConfigNode cfg)
        {
            GameDatabase.Instance.Nodes.Clear();
            GameDatabase.Instance.Nodes.AddRange(cfg.GetNodes("STRUCTURAL_FATIGUE_CONFIG"));
        }

        /// <summary>
        /// Calls a Unity message, such as Awake or FixedUpdate, where the object has it.
        /// </summary>
        private static void Send(object target, string message)
        {
            // Only parameterless instance methods are found: private ones declared on the type
            // itself, and public or protected ones inherited; a private method of a base class is
            // not. Invoke wraps anything the method throws in a TargetInvocationException, which
            // Run does not catch, so it ends the program.
            MethodInfo method = target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method != null) method.Invoke(target, null);
        }

        /// <summary>
        /// Echoes the line, then runs it; a wrong command or number is answered with one line.
        /// </summary>
        public void Run(string line)
        {
            // The echo comes before parsing, so blank and comment-only lines also show in the
            // transcript.
            Console.WriteLine("> " + line);
            int hash = line.IndexOf('#');
            string command = (hash >= 0 ? line.Substring(0, hash) : line).Trim();
            string[] words = command.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            try
            {
                // rest is the command without its first word; only click uses it, so a label may
                // hold spaces ("click Reset all" gives "Reset all").
                Execute(words, command.Substring(words[0].Length).Trim());
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException)
            {
                // Only format and argument errors become an error line; any other exception leaves
                // Run.
                Console.WriteLine("error: " + e.Message);
            }
        }

        private void Execute(string[] words, string rest)
        {
            switch (words[0])
            {
                case "g":
                    // "g 3 2" sets vessel 2 to 3 g, and "g 3" sets the active vessel. The vessel
                    // is resolved before the number, so a bad vessel is reported first.
                    VesselAt(words, 2).geeForce = Number(words, 1);
                    break;
                case "q":
                    VesselAt(words, 2).dynamicPressurekPa = Number(words, 1);
                    break;
                case "density":
                    VesselAt(words, 2).atmDensity = Number(words, 1);
                    break;
                case "skin":
                    // With a part number only that part is heated; otherwise every part of the
                    // active vessel is set to the same skin temperature.
                    IEnumerable<Part> heated = words.Length > 2 ? new[] { PartAt(words, 2) } : FlightGlobals.ActiveVessel.Parts;
                    double kelvin = Number(words, 1);
                    foreach (Part p in heated) p.skinTemperature = kelvin;
                    break;
                case "throttle":
                    float throttle = (float)Number(words, 1);
                    // Every engine on the active vessel is ignited and made operational.
                    // finalThrust is throttle times maxThrust with no clamp, so 0.5 on 200 gives
                    // 100 and 1.5 gives 300.
                    foreach (ModuleEngines engine in FlightGlobals.ActiveVessel.Parts.SelectMany(p => p.Modules).OfType<ModuleEngines>())
                    {
                        engine.EngineIgnited = true;
                        engine.isOperational = true;
                        engine.finalThrust = throttle * engine.maxThrust;
                    }
                    break;
                case "fuel":
                    double fill = Number(words, 1);
                    // The fill fraction applies to every resource of every part in all vessels:
                    // 0.25 of a 400 maxAmount gives 100.
                    foreach (PartResource resource in _parts.SelectMany(p => p.Resources)) resource.amount = fill * resource.maxAmount;
                    break;
                case "warp":
                    TimeWarp.CurrentRate = (float)Number(words, 1);
                    // OneOf is true for "low", so "warp 4 low" picks LOW and "warp 4 high" picks
                    // HIGH. The rate is stored before the mode word is checked, so a bad or
                    // missing mode still leaves the new rate in place.
                    TimeWarp.WarpMode = OneOf(words, 2, "low", "high") ? TimeWarp.Modes.LOW : TimeWarp.Modes.HIGH;
                    break;
                case "rails":
                    Rails(OneOf(words, 1, "on", "off"));
                    break;
                case "step":
                    // The cast truncates, so "step 2.9" runs 2 steps; zero or a negative count
                    // runs none.
                    Step((int)Number(words, 1));
                    break;
                case "stage":
                    GameEvents.onStageActivate.Fire(0);
                    break;
                case "switch":
                    FlightGlobals.ActiveVessel = VesselAt(words, 1);
                    GameEvents.onVesselChange.Fire(FlightGlobals.ActiveVessel);
                    break;
                case "explode":
                    Part dying = PartAt(words, 1);
                    // The part is marked DEAD before the event so handlers see the state; it stays
                    // in its vessel and in the numbering.
                    dying.State = PartStates.DEAD;
                    GameEvents.onPartDie.Fire(dying);
                    break;
                case "toolbar":
                    if (ApplicationLauncher.Instance.Buttons.Count == 0) throw new ArgumentException("no toolbar button");
                    ApplicationLauncher.Instance.Buttons[0].Toggle();
                    break;
                case "click":
                    // A button drawn with this label during the OnGUI pass is expected to consume
                    // PendingClick. If it is still set afterwards, nothing matched, and it is
                    // cleared so no later pass clicks.
                    GUILayout.PendingClick = rest;
                    RunOnGUI();
                    if (GUILayout.PendingClick != null)
                    {
                        GUILayout.PendingClick = null;
                        throw new ArgumentException("no button '" + rest + "' in the window");
                    }
                    break;
                case "window":
                    List<string> lines = RunOnGUI();
                    Console.WriteLine(lines.Count > 0 ? string.Join(Environment.NewLine, lines) : "(no window open)");
                    break;
                case "parts":
                    for (int i = 0; i < _parts.Count; i++) Console.WriteLine(Describe(i + 1, _parts[i]));
                    break;
                case "info":
                    // First throws InvalidOperationException when the part has no plug-in module;
                    // Run does not catch that.
                    Console.WriteLine(PartAt(words, 1).Modules.First(m => m.GetType().Assembly == _plugin).GetInfo());
                    break;
                case "reload":
                    // Only the config database is reread; vessels, parts and modules are kept.
                    LoadDatabase(ConfigNode.Parse(_readCfg()));
                    StructuralFatigueConfigManager.ReloadConfiguration();
                    break;
                default:
                    throw new ArgumentException("unknown command '" + words[0] + "'");
            }
        }

        private static double Number(string[] words, int index)
        {
            if (index >= words.Length) throw new FormatException("'" + words[0] + "' needs a number");
            // Invariant culture, so "1.5" parses and "1,5" raises FormatException, which Run
            // reports.
            return double.Parse(words[index], NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True for the first word, false for the second; anything else is an error.
        /// </summary>
        private static bool OneOf(string[] words, int index, string first, string second)
        {
            // A missing word becomes empty, which matches neither choice and so raises the error.
            string word = index < words.Length ? words[index] : string.Empty;
            if (word != first && word != second) throw new ArgumentException("'" + words[0] + "' takes " + first + " or " + second);
            return word == first;
        }

        /// <summary>
        /// Vessel number words[index], or the active vessel when there is no such word.
        /// </summary>
        private static Vessel VesselAt(string[] words, int index)
        {
            if (index >= words.Length) return FlightGlobals.ActiveVessel;
            // Truncated like every number: "2.7" picks vessel 2, matching the v numbers in the
            // parts listing.
            int n = (int)Number(words, index);
            if (n < 1 || n > FlightGlobals.Vessels.Count) throw new ArgumentException("no vessel " + words[index]);
            return FlightGlobals.Vessels[n - 1];
        }

        private Part PartAt(string[] words, int index)
        {
            // The same numbers that the "parts" listing prints.
            int n = (int)Number(words, index);
            if (n < 1 || n > _parts.Count) throw new ArgumentException("no part " + words[index]);
            return _parts[n - 1];
        }

        private static void Rails(bool on)
        {
            // The list is snapshotted, so a handler that adds a vessel (a decouple does) cannot
            // break the loop; unloaded vessels are skipped.
            foreach (Vessel vessel in FlightGlobals.Vessels.Where(v => v.loaded).ToList())
            {
                // packed is set before the event fires so handlers see the new state.
                vessel.packed = on;
                if (on)
                {
                    GameEvents.onVesselGoOnRails.Fire(vessel);
                    continue;
                }
                GameEvents.onVesselGoOffRails.Fire(vessel);
                // Going off rails, the vessel's event comes first, then one unpack event per part,
                // over a snapshot of its parts.
                foreach (Part p in vessel.Parts.ToList()) GameEvents.onPartUnpack.Fire(p);
            }
        }

        /// <summary>
        /// Physics steps: the clocks advance, then FixedUpdate runs on the loaded vessels' modules
        /// and on the addons, then Update on the addons.
        /// </summary>
        private void Step(int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Each step adds fixedDeltaTime (0.02 by default) whatever the warp rate, so "step
                // 50" moves the clocks by 1 s.
                Time.unscaledTime += TimeWarp.fixedDeltaTime;
                foreach (Vessel vessel in FlightGlobals.Vessels) vessel.missionTime += TimeWarp.fixedDeltaTime;
                // Rebuilt every step from loaded vessels, so parts moved to a new vessel by a
                // decouple keep getting FixedUpdate, and a decouple inside FixedUpdate cannot
                // break the loop.
                List<PartModule> modules = FlightGlobals.Vessels.Where(v => v.loaded).SelectMany(v => v.Parts).SelectMany(p => p.Modules).ToList();
                foreach (PartModule module in modules) Send(module, "FixedUpdate");
                foreach (MonoBehaviour addon in _addons) Send(addon, "FixedUpdate");
                foreach (MonoBehaviour addon in _addons) Send(addon, "Update");
            }
        }

        private List<string> RunOnGUI()
        {
            // Cleared first so only this pass's lines are returned; a copy is returned because the
            // next pass clears the list again.
            GUILayout.Recorded.Clear();
            foreach (MonoBehaviour addon in _addons) Send(addon, "OnGUI");
            return new List<string>(GUILayout.Recorded);
        }

        /// <summary>
        /// One line: number, vessel, title, the part window's fields, the part's and the joint's
        /// limits, highlight, tint and the particle emitters attached to the part.
        /// </summary>
        private static string Describe(int number, Part p)
        {
            // The vessel number is the current index in FlightGlobals, so after a decouple the
            // part shows its new vessel.
            List<string> columns = new List<string> { number + " v" + (FlightGlobals.Vessels.IndexOf(p.vessel) + 1) + " " + p.partInfo.title };
            foreach (BaseField field in p.Modules.SelectMany(m => m.Fields).Where(f => f.guiActive))
            {
                IFormattable formattable = field.value as IFormattable;
                // IFormattable values use the field's guiFormat with the invariant culture. A
                // float 0.456 with "F1" gives "0.5"; after tags are removed the units are appended
                // directly, as in "Stress 0.5%".
                string value = formattable != null ? formattable.ToString(field.guiFormat, CultureInfo.InvariantCulture) : Convert.ToString(field.value);
                columns.Add(field.guiName + " " + Regex.Replace(value, "<[^>]*>", string.Empty) + field.guiUnits);
            }
            columns.Add(string.Format(CultureInfo.InvariantCulture, "part {0:F2}/{1:F2}", p.breakingForce, p.breakingTorque));
            // Root parts and decoupled parts have no joint and print "joint -".
            columns.Add(p.attachJoint != null ? string.Format(CultureInfo.InvariantCulture, "joint {0:F2}/{1:F2}", p.attachJoint.breakForce, p.attachJoint.breakTorque) : "joint -");
            columns.Add(p.HighlightActive ? "highlight " + p.highlightColor : "highlight off");
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            p.FindModelComponents<Renderer>()[0].GetPropertyBlock(block);
            Color tint = block.GetColor(RimColorId);
            // A zero alpha is printed as no tint.
            columns.Add(tint.a > 0f ? "tint " + tint : "tint -");
            // Only direct children that carry a ParticleSystem are listed; the rate is 0 while
            // emission is disabled, else constantMax.
            for (int c = 0; c < p.partTransform.childCount; c++)
            {
                ParticleSystem ps = p.partTransform.GetChild(c).gameObject.GetComponent<ParticleSystem>();
                if (ps == null) continue;
                float rate = ps.emission.enabled ? ps.emission.rateOverTime.constantMax : 0f;
                columns.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1} emitted {2:F1}/s", ps.gameObject.name, ps.emittedCount, rate));
            }
            return string.Join(" | ", columns);
        }

        /// <summary>
        /// Leaves the scene as the game does: the scene change is announced, the toolbar
        /// unreadied, then the addons and modules are destroyed.
        /// </summary>
        public void Dispose()
        {
            // A second Dispose does nothing.
            if (_ended) return;
            _ended = true;
            // Scene-leave order: the load request, then toolbar unreadying, then addon OnDestroy,
            // then module OnDestroy, then the scene switch.
            GameEvents.onGameSceneLoadRequested.Fire(GameScenes.SPACECENTER);
            GameEvents.onGUIApplicationLauncherUnreadifying.Fire(GameScenes.SPACECENTER);
            ApplicationLauncher.Ready = false;
            foreach (MonoBehaviour addon in _addons) Send(addon, "OnDestroy");
            foreach (PartModule module in _parts.SelectMany(p => p.Modules)) Send(module, "OnDestroy");
            HighLogic.LoadedScene = GameScenes.SPACECENTER;
            // The count is read after the addons' OnDestroy, so it shows the buttons still
            // registered at that point.
            Console.WriteLine("scene ended; toolbar buttons left: " + ApplicationLauncher.Instance.Buttons.Count);
        }
    }
}
