// Stand-in for Unity (UnityEngine), which no package registry serves: the objects, maths, time and
// logging that the plug-in calls, doing the plain work it relies on. Nothing is rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    /// <summary>
    /// As in Unity, an object compares equal to null once it has been destroyed.
    /// </summary>
    public class Object
    {
        private bool _destroyed;
        public string name;
        public HideFlags hideFlags;

        /// <summary>
        /// Destroying a GameObject destroys its components too.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Destruction here takes effect at once, including the components of a destroyed
            // GameObject, whereas Unity defers it until the end of the current frame.
            if (ReferenceEquals(obj, null)) return;
            obj._destroyed = true;
            GameObject go = obj as GameObject;
            if (!ReferenceEquals(go, null))
            {
                foreach (Component c in go.components) Destroy(c);
            }
        }

        private static bool IsNull(Object obj)
        {
            return ReferenceEquals(obj, null) || obj._destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            return IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf = true;
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public T GetComponent<T>() where T : Component
        {
            return components.Find(c => c is T) as T;
        }

        public List<T> GetComponents<T>() where T : Component
        {
            return components.FindAll(c => c is T).ConvertAll(c => (T)c);
        }

        /// <summary>
        /// Only the flag changes in this stub; Unity also makes the hierarchy below the object
        /// inactive and sends OnDisable to its scripts.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform
        {
            get { return gameObject != null ? gameObject.transform : null; }
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        public Transform parent;
        public Vector3 localPosition;
        public Quaternion localRotation;

        public int childCount
        {
            get { return _children.Count; }
        }

        public Transform GetChild(int index)
        {
            return _children[index];
        }

        /// <summary>
        /// worldPositionStays is ignored and local values are never adjusted, unlike Unity, which
        /// with true recomputes the local position and rotation so the world pose is kept.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null) parent._children.Remove(this);
            parent = newParent;
            if (newParent != null) newParent._children.Add(this);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T();
        }
    }

    /// <summary>
    /// Keeps the colours of the last block set, so a tint can be read back with GetPropertyBlock.
    /// </summary>
    public class Renderer : Component
    {
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.CopyFrom(_block);
        }
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();

        public void Clear()
        {
            _colors.Clear();
        }

        public void SetColor(int nameID, Color value)
        {
            _colors[nameID] = value;
        }

        /// <summary>
        /// A colour never set reads as transparent black.
        /// </summary>
        public Color GetColor(int nameID)
        {
            Color value;
            return _colors.TryGetValue(nameID, out value) ? value : new Color(0f, 0f, 0f, 0f);
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _colors.Clear();
            if (other == null) return;
            foreach (KeyValuePair<int, Color> kv in other._colors) _colors[kv.Key] = kv.Value;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> _propertyIds = new Dictionary<string, int>();

        /// <summary>
        /// With no renderer every shader name is found.
        /// </summary>
        public static Shader Find(string name)
        {
            return new Shader { name = name };
        }

        public static int PropertyToID(string name)
        {
            int id;
            if (!_propertyIds.TryGetValue(name, out id))
            {
                id = _propertyIds.Count + 1;
                _propertyIds[name] = id;
            }
            return id;
        }
    }

    public class Material : Object
    {
        public Texture mainTexture;

        public Material(Shader shader)
        {
            name = shader.name;
        }
    }

    public class Texture : Object
    {
        public int width;
        public int height;
        public TextureWrapMode wrapMode;
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        /// <summary>
        /// Its pixels stay at their default zeros here, so it is transparent black, while Unity's
        /// whiteTexture is white.
        /// </summary>
        public static readonly Texture2D whiteTexture = new Texture2D(4, 4, TextureFormat.RGBA32, false);

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            _pixels[y * width + x] = color;
        }

        /// <summary>
        /// An empty body, unlike Unity, where Apply uploads the pixels set so far to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
        }
    }

    public struct Vector2
    {
        public static readonly Vector2 zero = new Vector2();
    }

    public struct Vector3
    {
        public static readonly Vector3 zero = new Vector3();
    }

    public struct Quaternion
    {
        public static readonly Quaternion identity = new Quaternion();
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class AnimationCurve
    {
        private readonly List<KeyValuePair<float, float>> _keys = new List<KeyValuePair<float, float>>();

        /// <summary>
        /// Keys are appended in call order and a repeated time is accepted, unlike Unity, which
        /// keeps keys sorted by time and returns -1 when a key already sits at that time.
        /// </summary>
        public int AddKey(float time, float value)
        {
            _keys.Add(new KeyValuePair<float, float>(time, value));
            return _keys.Count - 1;
        }
    }

    public static class Mathf
    {
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
        public static float Exp(float power) { return (float)Math.Exp(power); }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : (value > max ? max : value);
        }
    }

    /// <summary>
    /// Set by the host, which plays the engine's clock.
    /// </summary>
    public static class Time
    {
        public static float unscaledTime;
    }

    /// <summary>
    /// Prints to standard error.
    /// </summary>
    public static class Debug
    {
        public static void LogError(object message)
        {
            Console.Error.WriteLine("ERROR: " + message);
        }
    }
}
