// Stand-in for Unity's immediate-mode GUI: nothing is drawn. While the host runs OnGUI, a window is
// recorded as lines of text, and the host can click a button by its text.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal,
        Bold
    }

    public enum TextClipping
    {
        Overflow,
        Clip
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize;
        public bool wordWrap;
        public FontStyle fontStyle;
        public TextClipping clipping;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            fontStyle = other.fontStyle;
            clipping = other.clipping;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin
    {
        public GUIStyle window = new GUIStyle();
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Color color = new Color(1f, 1f, 1f, 1f);

        /// <summary>
        /// Recorded as the texture's width in pixels and the current colour.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image)
        {
            GUILayout.Record(string.Format(CultureInfo.InvariantCulture, "{{{0:F1}px {1}}}", position.width, color));
        }

        public static void DragWindow()
        {
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            return new Rect(0f, 0f, width, height);
        }
    }

    public static class GUILayout
    {
        /// <summary>
        /// The lines recorded since the host last cleared them: a window's title, then each
        /// control on a line of its own, or each horizontal group on one line.
        /// </summary>
        public static readonly List<string> Recorded = new List<string>();
        /// <summary>
        /// Text of the button that returns true, once, the next time it is laid out; null for none.
        /// </summary>
        public static string PendingClick;
        private static List<string> _row;

        internal static void Record(string item)
        {
            if (_row != null) _row.Add(item);
            else Recorded.Add(item);
        }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style)
        {
            Recorded.Add("== " + text + " ==");
            func(id);
            return screenRect;
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            _row = new List<string>();
        }

        public static void EndHorizontal()
        {
            Recorded.Add(string.Join(" ", _row));
            _row = null;
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            return scrollPosition;
        }

        public static void EndScrollView()
        {
        }

        public static void Space(float pixels)
        {
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Record(text);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Record("[" + text + "]");
            if (text != PendingClick) return false;
            PendingClick = null;
            return true;
        }

        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption ExpandWidth(bool expand)
        {
            return new GUILayoutOption();
        }
    }
}
