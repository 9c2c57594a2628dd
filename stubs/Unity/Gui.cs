// Stand-in for Unity's IMGUI (GUI, GUILayout, GUIStyle, GUIContent, GUIUtility, Event), written
// from Controller Chords' calls and the configuration manager stand-in's. No pixels are drawn:
// a Repaint keeps the texts that labels, buttons and text fields drew, with their screen rects
// (PlayerLoop.Screen). Event.mousePosition is in GUI space, after GUI.matrix and BeginGroup;
// GUI.Button is true when a left mouse-down lands in it; a text field takes keyboard control on
// a left mouse-down and typed characters edit it while it holds it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout, Used }

    public class Event
    {
        public static Event current { get; internal set; }

        public EventType type;
        public int button;
        public Vector2 delta;
        public KeyCode keyCode;
        public char character;
        /// <summary>Screen pixels, origin top-left.</summary>
        internal Vector2 screenPosition;

        public Vector2 mousePosition { get { return GUI.ToLocal(screenPosition); } }

        public bool isMouse
        {
            get { return type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag; }
        }

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public class GUIContent
    {
        public static GUIContent none { get { return new GUIContent(); } }

        public string text;

        public GUIContent() { }

        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public static GUIStyle none { get { return new GUIStyle(); } }

        public int fontSize;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public bool richText;
        public bool wordWrap;
        public TextClipping clipping;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public RectOffset margin = new RectOffset(0, 0, 0, 0);
        public Font font;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            richText = other.richText;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            // Padding and margin are shared with the source style, so changing the offsets of one
            // changes both; Unity's copy constructor gives the new style offsets of its own.
            padding = other.padding;
            margin = other.margin;
            font = other.font;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        /// <summary>A plain estimate: about half the font size a character.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            int size = fontSize > 0 ? fontSize : 14;
            int length = content != null && content.text != null ? content.text.Length : 0;
            return new Vector2(length * size * 0.55f, size * 1.3f);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { fontSize = 14 };
        public GUIStyle button = new GUIStyle { fontSize = 14, alignment = TextAnchor.MiddleCenter };
        public GUIStyle textField = new GUIStyle { fontSize = 14 };
    }

    public static class GUIUtility
    {
        public static int keyboardControl;
        internal static int nextId;

        internal static int GetControlID()
        {
            return ++nextId;
        }
    }

    public static class GUI
    {
        public static int depth;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static Color color = Color.white;
        public static bool changed;
        public static GUISkin skin = new GUISkin();

        internal static List<DrawnText> Drawn;
        private static readonly List<Rect> Groups = new List<Rect>();

        internal static void BeginScript(int scriptDepth)
        {
            depth = scriptDepth;
            matrix = Matrix4x4.identity;
            color = Color.white;
            changed = false;
            Groups.Clear();
            GUIUtility.nextId = 1000;
        }

        /// <summary>Screen point (top-left origin) to the current GUI space.</summary>
        internal static Vector2 ToLocal(Vector2 screen)
        {
            var p = new Vector2((screen.x - matrix.m03) / matrix.m00, (screen.y - matrix.m13) / matrix.m11);
            foreach (Rect group in Groups)
            {
                p -= new Vector2(group.x, group.y);
            }
            return p;
        }

        private static Rect ToScreen(Rect rect)
        {
            foreach (Rect group in Groups)
            {
                rect.x += group.x;
                rect.y += group.y;
            }
            return new Rect(rect.x * matrix.m00 + matrix.m03, rect.y * matrix.m11 + matrix.m13, rect.width * matrix.m00, rect.height * matrix.m11);
        }

        /// <summary>Keeps a text drawn in a Repaint, with the screen rect its letters take in the given one.</summary>
        private static void Record(Rect position, string text, GUIStyle style)
        {
            if (Drawn == null || Event.current == null || Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text))
            {
                return;
            }
            Vector2 size = (style ?? skin.label).CalcSize(new GUIContent(text));
            int column = (int)(style ?? skin.label).alignment % 3;
            float width = Math.Min(size.x, Math.Max(position.width, 1f));
            float left = column == 0 ? position.x : column == 1 ? position.x + (position.width - width) / 2 : position.xMax - width;
            Drawn.Add(new DrawnText { Text = text, Rect = ToScreen(new Rect(left, position.y, width, position.height)) });
        }

        private static bool LeftDownIn(Rect position)
        {
            Event e = Event.current;
            return e != null && e.type == EventType.MouseDown && e.button == 0 && position.Contains(e.mousePosition);
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            Record(position, content != null ? content.text : null, style);
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Record(position, content != null ? content.text : null, style);
            // Unity's GUI.Button takes the mouse on the press and is true only when the left
            // button is released over it; here the press itself gives true.
            if (!LeftDownIn(position))
            {
                return false;
            }
            Event.current.Use();
            return true;
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
            Color color, float borderWidth, float borderRadius)
        {
        }

        public static void BeginGroup(Rect position)
        {
            Groups.Add(position);
        }

        public static void EndGroup()
        {
            Groups.RemoveAt(Groups.Count - 1);
        }

        public static string TextField(Rect position, string text)
        {
            var content = new GUIContent(text ?? string.Empty);
            DoTextField(position, GUIUtility.GetControlID(), content, false, -1, skin.textField, null, '\0');
            return content.text;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void DoTextField(Rect position, int id, GUIContent content, bool multiline, int maxLength, GUIStyle style, string secureText, char maskChar)
        {
            Event e = Event.current;
            if (LeftDownIn(position))
            {
                GUIUtility.keyboardControl = id;
                e.Use();
            }
            else if (e != null && e.type == EventType.KeyDown && GUIUtility.keyboardControl == id && e.character != '\0')
            {
                string text = content.text ?? string.Empty;
                if (e.character == '\b')
                {
                    content.text = text.Length > 0 ? text.Substring(0, text.Length - 1) : text;
                }
                else if (!char.IsControl(e.character) && (maxLength <= 0 || text.Length < maxLength))
                {
                    // Typed characters always go at the end and Backspace always drops the last
                    // one; Unity's text field edits at its cursor position.
                    content.text = text + e.character;
                }
                changed = true;
                e.Use();
            }
            Record(position, secureText != null ? new string(maskChar, (content.text ?? string.Empty).Length) : "[" + content.text + "]", style);
        }
    }

    public class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    /// <summary>
    /// Lays controls out one under another inside the area that BeginArea opens, and side by side
    /// between BeginHorizontal and EndHorizontal. Each control is as wide as its text.
    /// </summary>
    public static class GUILayout
    {
        public const float RowHeight = 24f;

        private static Rect area;
        private static float x;
        private static float y;
        private static bool horizontal;

        public static GUILayoutOption ExpandWidth(bool expand)
        {
            // The argument is ignored, and GUILayout's Label, Button and TextField below ignore
            // every option; in Unity these options set how a control is sized.
            return new GUILayoutOption();
        }

        public static void BeginArea(Rect screenRect)
        {
            area = screenRect;
            x = area.x;
            y = area.y;
        }

        public static void EndArea() { }

        public static void BeginHorizontal()
        {
            horizontal = true;
            x = area.x;
        }

        public static void EndHorizontal()
        {
            horizontal = false;
            x = area.x;
            y += RowHeight;
        }

        private static Rect Next(string text, GUIStyle style, float minWidth)
        {
            float width = Math.Max(minWidth, style.CalcSize(new GUIContent(text)).x + 16f);
            var rect = new Rect(x, y, horizontal ? width : area.width, RowHeight - 2f);
            if (horizontal)
            {
                x += width + 6f;
            }
            else
            {
                y += RowHeight;
            }
            return rect;
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            GUI.Label(Next(text, GUI.skin.label, 0f), new GUIContent(text), GUI.skin.label);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return GUI.Button(Next(text, GUI.skin.button, 60f), new GUIContent(text), GUI.skin.button);
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            return GUI.TextField(Next(text, GUI.skin.textField, 240f), text);
        }
    }
}
