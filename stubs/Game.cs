// Stand-in for the game, Kerbal Space Program (Assembly-CSharp), which no package registry serves:
// the parts, vessels, modules, events, config nodes and flight services that the plug-in calls,
// doing the plain work it relies on. The host (example/) plays the game and sets their state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

public delegate void Callback();

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup
    {
        Flight = 7
    }

    public readonly Startup startup;

    /// <summary>
    /// once is ignored in this stub; in the game, an addon marked once is created only the first
    /// time its scene loads.
    /// </summary>
    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
    }
}

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public string guiName;
    public bool isPersistant;
    public bool guiActive;
    public bool guiActiveEditor;
    public string guiFormat;
    public string guiUnits;
}

[Flags]
public enum UI_Scene
{
    Flight = 2
}

[AttributeUsage(AttributeTargets.Field)]
public class UI_ProgressBar : Attribute
{
    public float minValue;
    public float maxValue;
    public UI_Scene scene;
}

public enum StartState
{
    Flying = 32
}

public enum GameScenes
{
    LOADING = 0,
    SPACECENTER = 5,
    FLIGHT = 7
}

public enum PartStates
{
    IDLE = 0,
    DEAD = 5
}

public enum PartCategories
{
    none = -1,
    Propulsion = 0,
    Control = 1,
    Structural = 2,
    Aero = 3,
    Pods = 6,
    Coupling = 14
}

public enum ScreenMessageStyle
{
    UPPER_LEFT
}

/// <summary>
/// The game's cfg text: NAME { key = value }, nested, with // comments.
/// </summary>
public class ConfigNode
{
    public string name;
    public readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name)
    {
        this.name = name;
    }

    /// <summary>
    /// Returns an unnamed root holding the text's top-level nodes and values.
    /// </summary>
    public static ConfigNode Parse(string text)
    {
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(new ConfigNode(string.Empty));
        string pendingName = string.Empty;
        foreach (string rawLine in text.Split('\n'))
        {
            int comment = rawLine.IndexOf("//", StringComparison.Ordinal);
            string line = comment >= 0 ? rawLine.Substring(0, comment) : rawLine;
            foreach (string piece in System.Text.RegularExpressions.Regex.Split(line, "([{}])"))
            {
                string token = piece.Trim();
                if (token == "{")
                {
                    ConfigNode child = new ConfigNode(pendingName);
                    open.Peek().nodes.Add(child);
                    open.Push(child);
                    pendingName = string.Empty;
                }
                else if (token == "}")
                {
                    if (open.Count > 1) open.Pop();
                }
                else if (token.Contains("="))
                {
                    int eq = token.IndexOf('=');
                    open.Peek().values.Add(new KeyValuePair<string, string>(token.Substring(0, eq).Trim(), token.Substring(eq + 1).Trim()));
                }
                else if (token.Length > 0)
                {
                    pendingName = token;
                }
            }
        }
        while (open.Count > 1) open.Pop();
        return open.Pop();
    }

    public ConfigNode[] GetNodes(string nodeName)
    {
        return nodes.FindAll(n => n.name == nodeName).ToArray();
    }

    /// <summary>
    /// The first value of that key, or null.
    /// </summary>
    public string GetValue(string key)
    {
        foreach (KeyValuePair<string, string> kv in values)
        {
            if (kv.Key == key) return kv.Value;
        }
        return null;
    }

    public bool TryGetValue(string key, ref string value)
    {
        string found = GetValue(key);
        if (found == null) return false;
        value = found;
        return true;
    }

    public bool TryGetValue(string key, ref float value)
    {
        float parsed;
        if (!float.TryParse(GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) return false;
        value = parsed;
        return true;
    }

    public bool TryGetValue(string key, ref bool value)
    {
        bool parsed;
        if (!bool.TryParse(GetValue(key), out parsed)) return false;
        value = parsed;
        return true;
    }
}

public class GameDatabase
{
    public static readonly GameDatabase Instance = new GameDatabase();
    /// <summary>
    /// The top-level config nodes the host has loaded.
    /// </summary>
    public readonly List<ConfigNode> Nodes = new List<ConfigNode>();

    public ConfigNode[] GetConfigNodes(string typeName)
    {
        return Nodes.FindAll(n => n.name == typeName).ToArray();
    }
}

/// <summary>
/// A game event's handlers, called in the order they were added; one may remove itself while
/// called.
/// </summary>
public class EventBase<THandler> where THandler : Delegate
{
    private readonly List<THandler> _handlers = new List<THandler>();

    public void Add(THandler handler)
    {
        _handlers.Add(handler);
    }

    public void Remove(THandler handler)
    {
        _handlers.Remove(handler);
    }

    protected THandler[] Handlers()
    {
        return _handlers.ToArray();
    }
}

public class EventData<T> : EventBase<Action<T>>
{
    public void Fire(T data)
    {
        foreach (Action<T> handler in Handlers()) handler(data);
    }
}

public class EventVoid : EventBase<Callback>
{
    public void Fire()
    {
        foreach (Callback handler in Handlers()) handler();
    }
}

public static class GameEvents
{
    public static readonly EventData<Vessel> onVesselChange = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselLoaded = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselWasModified = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselGoOnRails = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselGoOffRails = new EventData<Vessel>();
    public static readonly EventData<Part> onPartDie = new EventData<Part>();
    public static readonly EventData<Part> onPartUnpack = new EventData<Part>();
    public static readonly EventData<int> onStageActivate = new EventData<int>();
    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
    public static readonly EventData<GameScenes> onGUIApplicationLauncherUnreadifying = new EventData<GameScenes>();
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
}

public static class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static GUISkin Skin = new GUISkin();

    public static bool LoadedSceneIsFlight
    {
        get { return LoadedScene == GameScenes.FLIGHT; }
    }
}

public static class FlightGlobals
{
    public static readonly List<Vessel> Vessels = new List<Vessel>();
    public static Vessel ActiveVessel;
}

public class TimeWarp
{
    public enum Modes
    {
        HIGH,
        LOW
    }

    public static TimeWarp fetch = new TimeWarp();
    public static Modes WarpMode = Modes.HIGH;
    public static float CurrentRate = 1f;
    public static float fixedDeltaTime = 0.02f;
}

/// <summary>
/// Prints each message on a line of standard output, marked as shown on screen.
/// </summary>
public static class ScreenMessages
{
    /// <summary>
    /// duration and style are ignored here; the game shows the message on screen at that position
    /// for that many seconds.
    /// </summary>
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        Console.WriteLine("[screen] " + message);
    }
}

/// <summary>
/// Prints each entry on a line of standard output, marked as written to the flight log.
/// </summary>
public class FlightLogger
{
    public static FlightLogger fetch = new FlightLogger();

    public void LogEvent(string message)
    {
        Console.WriteLine("[flight log] " + message);
    }
}

public class AvailablePart
{
    public string title;
    public PartCategories category = PartCategories.none;
    public ConfigNode partConfig;
}

public class PartResource
{
    public string resourceName;
    public double amount;
    public double maxAmount;
}

/// <summary>
/// The joint to the parent part. Once destroyed it compares equal to null.
/// </summary>
public class PartJoint : MonoBehaviour
{
    public float breakForce;
    public float breakTorque;

    public void SetBreakingForces(float force, float torque)
    {
        breakForce = force;
        breakTorque = torque;
    }

    public void DestroyJoint()
    {
        Destroy(this);
    }
}

public class Vessel
{
    public string vesselName;
    public readonly List<Part> Parts = new List<Part>();
    public double geeForce;
    public double dynamicPressurekPa;
    public double atmDensity;
    public double missionTime;
    public bool loaded;
    public bool packed;

    public bool isActiveVessel
    {
        get { return this == FlightGlobals.ActiveVessel; }
    }
}

public class Part : MonoBehaviour
{
    public AvailablePart partInfo;
    public Part parent;
    public readonly List<Part> children = new List<Part>();
    public Vessel vessel;
    public readonly List<PartModule> Modules = new List<PartModule>();
    public readonly List<PartResource> Resources = new List<PartResource>();
    public PartStates State = PartStates.IDLE;
    public double skinTemperature = 288.0;
    public double skinMaxTemp = 2000.0;
    public bool ShieldedFromAirstream;
    public float breakingForce = 22f;
    public float breakingTorque = 22f;
    public PartJoint attachJoint;
    public bool HighlightActive;
    public Color highlightColor;

    public Transform partTransform
    {
        get { return transform; }
    }

    /// <summary>
    /// recursive is ignored in this stub; in the game, a recursive highlight also applies to the
    /// part's children.
    /// </summary>
    public void SetHighlight(bool active, bool recursive)
    {
        HighlightActive = active;
    }

    public void SetHighlightColor(Color color)
    {
        highlightColor = color;
    }

    public void SetHighlightDefault()
    {
        HighlightActive = false;
        highlightColor = new Color(0f, 0f, 0f, 0f);
    }

    /// <summary>
    /// In the game this searches the part's model transform hierarchy; this stub returns only the
    /// components on the part's own GameObject.
    /// </summary>
    public List<T> FindModelComponents<T>() where T : Component
    {
        return gameObject.GetComponents<T>();
    }

    /// <summary>
    /// Moves this part and the parts below it from their vessel into a new loaded vessel, then
    /// tells that the old vessel was modified.
    /// </summary>
    public void decouple(float breakForce = 0f)
    {
        if (parent == null) return;
        Vessel oldVessel = vessel;
        parent.children.Remove(this);
        parent = null;
        attachJoint = null;

        Vessel debris = new Vessel { vesselName = partInfo.title, loaded = true, missionTime = oldVessel.missionTime };
        MoveToVessel(this, oldVessel, debris);
        FlightGlobals.Vessels.Add(debris);
        GameEvents.onVesselWasModified.Fire(oldVessel);
    }

    private static void MoveToVessel(Part p, Vessel from, Vessel to)
    {
        from.Parts.Remove(p);
        to.Parts.Add(p);
        p.vessel = to;
        foreach (Part child in p.children) MoveToVessel(child, from, to);
    }
}

/// <summary>
/// One of a part's field values as its part window shows it.
/// </summary>
public class BaseField
{
    public string name;
    public string guiName;
    public bool guiActive;
    public string guiFormat;
    public string guiUnits;
    public object value;
}

public class PartModule : MonoBehaviour
{
    public Part part;

    public Vessel vessel
    {
        get { return part != null ? part.vessel : null; }
    }

    public List<BaseField> Fields
    {
        get
        {
            List<BaseField> fields = new List<BaseField>();
            foreach (FieldInfo f in GetType().GetFields())
            {
                KSPField a = (KSPField)Attribute.GetCustomAttribute(f, typeof(KSPField));
                if (a == null) continue;
                fields.Add(new BaseField { name = f.Name, guiName = a.guiName, guiActive = a.guiActive, guiFormat = a.guiFormat, guiUnits = a.guiUnits, value = f.GetValue(this) });
            }
            return fields;
        }
    }

    /// <summary>
    /// Sets every [KSPField] field that the node holds a value for.
    /// </summary>
    public void Load(ConfigNode node)
    {
        foreach (FieldInfo f in GetType().GetFields())
        {
            string text = node.GetValue(f.Name);
            if (text == null || !Attribute.IsDefined(f, typeof(KSPField))) continue;
            f.SetValue(this, Convert.ChangeType(text, f.FieldType, CultureInfo.InvariantCulture));
        }
    }

    public virtual void OnStart(StartState state)
    {
    }

    public virtual string GetInfo()
    {
        return string.Empty;
    }
}

public class ModuleEngines : PartModule
{
    [KSPField]
    public float maxThrust;
    public bool EngineIgnited;
    public bool isOperational;
    public float finalThrust;
}

public class ModuleAblator : PartModule
{
}
