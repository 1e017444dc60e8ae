// Stand-in for the engine's immediate-mode GUI (GUI, GUILayout, styles, Event): texts drawn are recorded, buttons answer queued clicks.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public enum ScaleMode
    {
        StretchToFill,
        ScaleAndCrop,
        ScaleToFit
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8
    }

    public sealed class Event
    {
        private static readonly Event repaint = new Event { type = EventType.Repaint };

        public EventType type { get; set; }

        /// <summary>
        /// In this stub this is always the same shared Repaint event, so OnGUI code never sees
        /// layout or input events, and setting type changes it for every later read. In Unity it is
        /// the event being processed, and OnGUI runs once for each event.
        /// </summary>
        public static Event current
        {
            get { return repaint; }
        }
    }

    public class RectOffset
    {
        public int left { get; set; }

        public int right { get; set; }

        public int top { get; set; }

        public int bottom { get; set; }

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;

        public Texture2D background { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            normal = Copy(other.normal);
            active = Copy(other.active);
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
        }

        private static GUIStyleState Copy(GUIStyleState s)
        {
            return new GUIStyleState { textColor = s.textColor, background = s.background };
        }

        public string name { get; set; } = "";

        public GUIStyleState normal { get; set; } = new GUIStyleState();

        public GUIStyleState active { get; set; } = new GUIStyleState();

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }

        public bool wordWrap { get; set; }

        public bool richText { get; set; } = true;

        public RectOffset padding { get; set; } = new RectOffset();

        public RectOffset margin { get; set; } = new RectOffset();

        public RectOffset border { get; set; } = new RectOffset();

        public static GUIStyle none
        {
            get { return new GUIStyle(); }
        }

        /// <summary>
        /// This stub builds a new style that carries only the name and keeps every other setting at
        /// its default. Unity instead looks the name up in the current GUI.skin and uses the style
        /// it finds there.
        /// </summary>
        public static implicit operator GUIStyle(string str)
        {
            return new GUIStyle { name = str };
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", normal = { textColor = new Color(0.9f, 0.9f, 0.9f) }, wordWrap = true };

        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };

        public GUIStyle box { get; set; } = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter, normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };

        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield", normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };
    }

    public class GUIContent
    {
        public string text { get; set; } = "";

        public Texture image { get; set; }

        public GUIContent()
        {
        }

        public GUIContent(string text)
        {
            this.text = text;
        }

        public GUIContent(string text, Texture image)
        {
            this.text = text;
            this.image = image;
        }

        public GUIContent(Texture image)
        {
            this.image = image;
        }

        public static GUIContent none
        {
            get { return new GUIContent(""); }
        }
    }

    public static class GUI
    {
        private static readonly List<string> drawn = new List<string>();
        private static readonly List<string> drawnButtons = new List<string>();
        private static List<string> lastDrawn = new List<string>();
        private static List<string> lastButtons = new List<string>();
        private static readonly Dictionary<string, int> buttonCounts = new Dictionary<string, int>();
        private static string queuedClick;
        private static int queuedIndex;
        private static string clickText;
        private static int clickIndex;
        private static readonly Queue<string> typed = new Queue<string>();
        private static GUISkin skinValue;

        public static GUISkin skin
        {
            get { return skinValue ?? (skinValue = ScriptableObject.CreateInstance<GUISkin>()); }
            set { skinValue = value; }
        }

        /// <summary>
        /// Stored only: recorded text carries no tint here, while Unity tints what it draws with
        /// this colour.
        /// </summary>
        public static Color color { get; set; } = Color.white;

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static bool enabled { get; set; } = true;

        public static int depth { get; set; }

        internal static IReadOnlyList<string> Drawn
        {
            get { return lastDrawn; }
        }

        internal static IReadOnlyList<string> DrawnButtons
        {
            get { return lastButtons; }
        }

        // Picks the button of the last frame that `label` means (exact, else case-insensitive, else
        // contained; the index-th such button) and arms it for the next frame. Without a match in the
        // last frame, the first button drawn with exactly `label` is armed; returns false then.
        internal static bool QueueClick(string label, int index)
        {
            var tests = new Func<string, bool>[]
            {
                b => b == label,
                b => string.Equals(b, label, StringComparison.OrdinalIgnoreCase),
                b => b.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0
            };
            foreach (Func<string, bool> test in tests)
            {
                int seen = 0;
                for (int i = 0; i < lastButtons.Count; i++)
                {
                    if (!test(lastButtons[i]) || seen++ != index)
                    {
                        continue;
                    }
                    queuedClick = lastButtons[i];
                    queuedIndex = 0;
                    for (int j = 0; j < i; j++)
                    {
                        if (lastButtons[j] == queuedClick)
                        {
                            queuedIndex++;
                        }
                    }
                    return true;
                }
            }
            queuedClick = label;
            queuedIndex = index;
            return false;
        }

        internal static void QueueType(string text)
        {
            typed.Enqueue(text);
        }

        internal static void BeginFrame()
        {
            drawn.Clear();
            drawnButtons.Clear();
            buttonCounts.Clear();
            clickText = queuedClick;
            clickIndex = queuedIndex;
            queuedClick = null;
        }

        // Each script's OnGUI starts with the default colour, matrix, enabled flag and layout.
        internal static void ResetState()
        {
            color = Color.white;
            matrix = Matrix4x4.identity;
            enabled = true;
            GUILayout.Reset();
        }

        internal static void EndFrame()
        {
            lastDrawn = new List<string>(drawn);
            lastButtons = new List<string>(drawnButtons);
            clickText = null;
        }

        internal static void Record(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                drawn.Add(text);
            }
        }

        internal static bool DoButton(string text)
        {
            text = text ?? "";
            Record(text);
            drawnButtons.Add(text);
            buttonCounts.TryGetValue(text, out int n);
            buttonCounts[text] = n + 1;
            if (clickText != null && text == clickText && n == clickIndex && enabled)
            {
                clickText = null;
                return true;
            }
            return false;
        }

        internal static string DoTextField(string text)
        {
            if (typed.Count > 0 && enabled)
            {
                text = typed.Dequeue();
            }
            Record(text);
            return text;
        }

        /// <summary>
        /// Position and style are ignored by this and the other Label and Box overloads, and only
        /// non-empty text is recorded. Unity draws the text into position with the style.
        /// </summary>
        public static void Label(Rect position, string text)
        {
            Record(text);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Record(text);
        }

        public static void Label(Rect position, GUIContent content)
        {
            Record(content?.text);
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            Record(content?.text);
        }

        /// <summary>
        /// Draws and records nothing in this stub, whereas Unity draws the texture in position.
        /// </summary>
        public static void Label(Rect position, Texture image)
        {
        }

        public static void Box(Rect position, string text)
        {
            Record(text);
        }

        public static void Box(Rect position, string text, GUIStyle style)
        {
            Record(text);
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            Record(content?.text);
        }

        /// <summary>
        /// Position and style are ignored. The result is true only for a click queued earlier that
        /// names this button's text and its occurrence number in the frame, and only while
        /// GUI.enabled is set. Unity answers real mouse clicks inside position.
        /// </summary>
        public static bool Button(Rect position, string text)
        {
            return DoButton(text);
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return DoButton(text);
        }

        public static bool Button(Rect position, GUIContent content)
        {
            return DoButton(content?.text);
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            return DoButton(content?.text);
        }

        /// <summary>
        /// The value becomes the next queued typed string when one is waiting and GUI.enabled is
        /// set; otherwise it comes back unchanged. Unity edits it from keyboard input while the
        /// field has focus.
        /// </summary>
        public static string TextField(Rect position, string text)
        {
            return DoTextField(text);
        }

        public static string TextField(Rect position, string text, int maxLength)
        {
            return Limit(DoTextField(text), maxLength);
        }

        public static string TextField(Rect position, string text, GUIStyle style)
        {
            return DoTextField(text);
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            return Limit(DoTextField(text), maxLength);
        }

        internal static string Limit(string text, int maxLength)
        {
            return text != null && maxLength > 0 && text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }

        /// <summary>
        /// This and the other DrawTexture overloads draw and record nothing here; Unity draws the
        /// image into position.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
        }

        /// <summary>
        /// Returns scrollPosition unchanged, as GUILayout.BeginScrollView does, because nothing
        /// scrolls in this stub. In Unity the returned value follows the user's dragging or wheel
        /// scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            return scrollPosition;
        }

        public static void EndScrollView()
        {
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string Kind;
        internal readonly object Value;

        internal GUILayoutOption(string kind, object value)
        {
            Kind = kind;
            Value = value;
        }
    }

    // Layout calls draw like GUI (texts recorded, buttons answer clicks); begin/end calls only pair up.
    public static class GUILayout
    {
        private static int open;

        internal static void Reset()
        {
            open = 0;
        }

        /// <summary>
        /// The options are kept but never read, so widths and heights shape nothing here, unlike
        /// Unity's layout.
        /// </summary>
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);

        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);

        public static void Label(string text, params GUILayoutOption[] options)
        {
            GUI.Record(text);
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Record(text);
        }

        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Record(content?.text);
        }

        public static void Box(string text, params GUILayoutOption[] options)
        {
            GUI.Record(text);
        }

        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Record(text);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return GUI.DoButton(text);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.DoButton(text);
        }

        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.DoButton(content?.text);
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            return GUI.DoTextField(text);
        }

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            return GUI.Limit(GUI.DoTextField(text), maxLength);
        }

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.DoTextField(text);
        }

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.Limit(GUI.DoTextField(text), maxLength);
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            open++;
        }

        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options)
        {
            open++;
        }

        public static void EndHorizontal()
        {
            End("EndHorizontal");
        }

        public static void BeginArea(Rect screenRect)
        {
            open++;
        }

        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
            open++;
        }

        public static void EndArea()
        {
            End("EndArea");
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            open++;
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            End("EndScrollView");
        }

        private static void End(string call)
        {
            if (open == 0)
            {
                throw new ArgumentException("GUILayout: " + call + " without a matching Begin call.");
            }
            open--;
        }
    }
}
