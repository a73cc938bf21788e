using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using StructuralFatigue.Example;
using UnityEngine;

// The plug-in and the stand-ins keep static state, as in the game.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace StructuralFatigue.Tests
{
    /// <summary>
    /// A flight of example/'s Flight from cfg text, fed commands, with what they print captured.
    /// </summary>
    internal sealed class Harness : IDisposable
    {
        /// <summary>
        /// Physics steps of 0.02 s that the 0.75 s settle period takes; damage starts on the next.
        /// </summary>
        public const int Settle = 38;

        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _console = Console.Out;
        public readonly Flight Flight;
        public string Cfg;

        public Harness(string cfg)
        {
            Cfg = cfg;
            Console.SetOut(_output);
            Flight = new Flight(() => Cfg);
        }

        /// <summary>
        /// Runs the commands and returns what they printed.
        /// </summary>
        public string Run(params string[] commands)
        {
            _output.GetStringBuilder().Clear();
            foreach (string command in commands) Flight.Run(command);
            return _output.ToString();
        }

        public Part Part(int number)
        {
            return Flight.Parts[number - 1];
        }

        public StructuralFatigueModule Module(int number)
        {
            return Part(number).Modules.OfType<StructuralFatigueModule>().Single();
        }

        /// <summary>
        /// The titles of the part rows the telemetry window lists.
        /// </summary>
        public List<string> Rows()
        {
            return RowColumn(2);
        }

        /// <summary>
        /// The material tags of the part rows the telemetry window lists.
        /// </summary>
        public List<string> Tags()
        {
            return RowColumn(1);
        }

        private List<string> RowColumn(int group)
        {
            return Regex.Matches(Run("window"), @"^\[(\w+)\] \[(.+?)\] \{", RegexOptions.Multiline).Select(m => m.Groups[group].Value).ToList();
        }

        /// <summary>
        /// The window's row for a part, or null when the list does not show it.
        /// </summary>
        public string Row(string title)
        {
            return Run("window").Split('\n').FirstOrDefault(l => l.Contains("] [" + title + "] {"));
        }

        public static ParticleSystem Emitter(Part part, string name)
        {
            for (int i = 0; i < part.partTransform.childCount; i++)
            {
                ParticleSystem ps = part.partTransform.GetChild(i).gameObject.GetComponent<ParticleSystem>();
                if (ps != null && ps.gameObject.name == name) return ps;
            }
            return null;
        }

        public static Color Tint(Part part)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            part.FindModelComponents<Renderer>()[0].GetPropertyBlock(block);
            return block.GetColor(Shader.PropertyToID("_RimColor"));
        }

        public static string VesselCfg(params string[] parts)
        {
            return "VESSEL\n{\nname = V\n" + string.Concat(parts) + "}\n";
        }

        /// <summary>
        /// A part with the fatigue module; saved holds the module's saved values, body the part's
        /// other lines, each "key = value" or a node, one a line.
        /// </summary>
        public static string PartCfg(string title, string saved = "", string body = "")
        {
            return "PART\n{\ntitle = " + title + "\n" + body + "\nMODULE\n{\nname = StructuralFatigueModule\n" + saved + "\n}\n}\n";
        }

        public void Dispose()
        {
            Flight.Dispose();
            Console.SetOut(_console);
        }
    }
}
