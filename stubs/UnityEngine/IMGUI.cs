// Stand-in for the game engine (not the engine): the immediate-mode GUI, written from the
// game's calls. Nothing is drawn; controls follow the IMGUI rules plainly: each OnGUI pass has
// one Event.current, buttons and toggles answer a press and release inside their rect, text
// fields take KeyDown characters while they hold the keyboard focus, which a left press on no
// text field ends.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, ScrollWheel, Repaint, Layout, Used, Ignore }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, BackQuote, UpArrow, DownArrow, LeftArrow, RightArrow, KeypadEnter,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    /// <summary>The input or drawing step an OnGUI pass handles. The mouse position is kept in
    /// screen space (top-left origin) and read and written through GUI.matrix and the open
    /// groups, as OnGUI code sees it.</summary>
    public sealed class Event
    {
        internal Vector2 screenPoint;
        public EventType type, rawType;
        public int button;
        public KeyCode keyCode;
        public char character;
        public Vector2 delta;

        public static Event current { get; internal set; }

        /// <summary>Ctrl or Command held (read from the keyboard, which is set before the passes).</summary>
        public bool control => InputSystem.Keyboard.current.ctrlKey.isPressed;
        public bool command => InputSystem.Keyboard.current[InputSystem.Key.LeftMeta].isPressed || InputSystem.Keyboard.current[InputSystem.Key.RightMeta].isPressed;

        public Vector2 mousePosition
        {
            get
            {
                Matrix4x4 m = GUI.matrix;
                return new Vector2((screenPoint.x - m.m03) / m.m00, (screenPoint.y - m.m13) / m.m11) - GUI.offset;
            }
            set
            {
                Matrix4x4 m = GUI.matrix;
                Vector2 p = value + GUI.offset;
                screenPoint = new Vector2(p.x * m.m00 + m.m03, p.y * m.m11 + m.m13);
            }
        }

        /// <summary>Marks the event handled: later controls and behaviours see it as Used.</summary>
        public void Use() => type = EventType.Used;
    }

    public class GUIContent
    {
        public string text;
        public static GUIContent none => new("");
        public GUIContent(string text) => this.text = text;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    /// <summary>How a control looks. Text is measured with a plain fixed-width font: each
    /// character is 0.6 of the font size wide and a line is 1.25 font sizes high.</summary>
    public class GUIStyle
    {
        public GUIStyleState normal = new(), hover = new(), active = new(), focused = new(),
            onNormal = new(), onHover = new(), onActive = new(), onFocused = new();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public RectOffset padding = new(0, 0, 0, 0), margin = new(0, 0, 0, 0), border = new(0, 0, 0, 0);

        public GUIStyle() { }

        /// <summary>A copy of another style, with states and offsets of its own.</summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText;
            var s = new[] { other.normal, other.hover, other.active, other.focused, other.onNormal, other.onHover, other.onActive, other.onFocused };
            var c = Array.ConvertAll(s, x => new GUIStyleState { textColor = x.textColor, background = x.background });
            (normal, hover, active, focused, onNormal, onHover, onActive, onFocused) = (c[0], c[1], c[2], c[3], c[4], c[5], c[6], c[7]);
            padding = Copy(other.padding); margin = Copy(other.margin); border = Copy(other.border);
        }

        static RectOffset Copy(RectOffset o) => new(o.left, o.right, o.top, o.bottom);

        float Size => fontSize > 0 ? fontSize : 13f;

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content?.text ?? "").Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * Size * 0.6f + padding.horizontal, lines.Length * Size * 1.25f + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (!wordWrap) return CalcSize(content).y;
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / (Size * 0.6f))), lines = 0;
            foreach (var l in (content?.text ?? "").Split('\n')) lines += Math.Max(1, (l.Length + perLine - 1) / perLine);
            return lines * Size * 1.25f + padding.vertical;
        }
    }

    public sealed class GUISettings
    {
        public Color cursorColor = Color.white, selectionColor = new(0.24f, 0.49f, 0.91f, 0.65f);
        public float cursorFlashSpeed = -1f;
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label = new(), box = new(), window = new(), button = new(), toggle = new(), textField = new(),
            textArea = new(), horizontalSlider = new(), horizontalSliderThumb = new(), verticalSlider = new(),
            verticalSliderThumb = new(), horizontalScrollbar = new(), verticalScrollbar = new(), scrollView = new();
        public GUIStyle[] customStyles = Array.Empty<GUIStyle>();
        public GUISettings settings = new();

        /// <summary>The copy owns its styles.</summary>
        internal override Object Clone()
        {
            var s = (GUISkin)base.Clone();
            foreach (var f in typeof(GUISkin).GetFields())
                if (f.FieldType == typeof(GUIStyle)) f.SetValue(s, new GUIStyle((GUIStyle)f.GetValue(this)));
            s.customStyles = Array.ConvertAll(customStyles, x => new GUIStyle(x));
            s.settings = new GUISettings { cursorColor = settings.cursorColor, selectionColor = settings.selectionColor, cursorFlashSpeed = settings.cursorFlashSpeed };
            return s;
        }
    }

    /// <summary>A text field's editing state, kept per control. The stand-in's fields edit at
    /// the end of their text; with all selected, the next key replaces the whole text.</summary>
    public class TextEditor
    {
        internal bool allSelected;
        public string text = "";
        public void SelectAll() => allSelected = true;
        public void MoveTextEnd() => allSelected = false;
    }

    public static class GUI
    {
        static GUISkin _default;
        static readonly Stack<Vector2> Groups = new();
        static string _nextName, _focusName;
        static readonly Dictionary<string, int> Named = new();
        internal static bool fieldClicked;

        public static GUISkin skin { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        internal static Vector2 offset => Groups.Count > 0 ? Groups.Peek() : Vector2.zero;

        /// <summary>Each OnGUI call starts with the default skin, no matrix, colours or groups.</summary>
        internal static void BeginCall()
        {
            skin = _default ??= new GUISkin { name = "Default" };
            matrix = Matrix4x4.identity;
            color = backgroundColor = Color.white;
            enabled = true;
            Groups.Clear();
        }

        internal static void BeginPass() => Named.Clear();

        internal static void Reset()
        {
            _nextName = _focusName = null;
            Named.Clear();
        }

        /// <summary>A control's id comes from its place on the screen, so it stays the same from
        /// frame to frame while the control stays put, whatever is drawn before it.</summary>
        static int IdOf(Rect r)
        {
            Vector2 p = r.position + offset;
            int id = HashCode.Combine(p.x, p.y, r.width, r.height, matrix.m00) | 1;
            if (_nextName != null)
            {
                Named[_nextName] = id;
                if (_nextName == _focusName) GUIUtility.keyboardId = id;
                _nextName = null;
            }
            return id;
        }

        internal static string NameOf(int id)
        {
            foreach (var kv in Named) if (kv.Value == id) return kv.Key;
            return null;
        }

        static bool MouseIn(Rect r, Event e) => enabled && r.Contains(e.mousePosition);

        public static void SetNextControlName(string name) => _nextName = name;
        public static string GetNameOfFocusedControl() => _focusName ?? "";

        public static void FocusControl(string name)
        {
            _focusName = name;
            GUIUtility.keyboardId = Named.TryGetValue(name ?? "", out int id) ? id : 0;
        }

        internal static void FocusById(int id)
        {
            GUIUtility.keyboardId = id;
            _focusName = NameOf(id);
        }

        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { }
        public static void Box(Rect position, GUIContent content) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend = true) { }

        public static bool Button(Rect position, string text) => Button(position, text, skin.button);

        /// <summary>A press inside makes the button the hot control; its release inside clicks it.</summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            int id = IdOf(position);
            var e = Event.current;
            if (e.type == EventType.MouseDown && MouseIn(position, e)) { GUIUtility.hotControl = id; e.Use(); }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0;
                e.Use();
                return MouseIn(position, e);
            }
            return false;
        }

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Button(position, text, style) != value;

        /// <summary>A press or drag inside sets the value from the mouse's place along the rect.</summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            var e = Event.current;
            if ((e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && MouseIn(position, e))
            {
                e.Use();
                return Mathf.Lerp(leftValue, rightValue, (e.mousePosition.x - position.x) / position.width);
            }
            return value;
        }

        public static string TextField(Rect position, string text) => TextField(position, text, -1, skin.textField);
        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);
        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, -1, style);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = IdOf(position);
            var e = Event.current;
            text ??= "";
            if (e.type == EventType.MouseDown && MouseIn(position, e)) { FocusById(id); fieldClicked = true; e.Use(); }
            else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id && enabled)
            {
                var editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
                if (editor.allSelected && (e.keyCode == KeyCode.Backspace || e.character >= ' ')) { text = ""; editor.allSelected = false; }
                if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text[..^1]; e.Use(); }
                else if (e.character >= ' ' && e.character != '\x7f' && (maxLength < 0 || text.Length < maxLength))
                {
                    text += e.character;
                    e.Use();
                }
            }
            return text;
        }

        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style) =>
            TextField(position, password, maxLength, style);

        /// <summary>Controls inside a group place themselves from the group's corner.</summary>
        public static void BeginGroup(Rect position) => Groups.Push(offset + position.position);
        public static void EndGroup() => Groups.Pop();

        /// <summary>The view rect's corner shows at the position's corner, moved by the scroll.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            Groups.Push(offset + position.position - viewRect.position - scrollPosition);
            return scrollPosition;
        }

        public static void EndScrollView() => Groups.Pop();
    }

    public static class GUIUtility
    {
        internal static int keyboardId;
        static readonly Dictionary<(Type, int), object> States = new();

        public static int hotControl { get; set; }

        /// <summary>The id of the control with the keyboard focus; 0 for none.</summary>
        public static int keyboardControl { get => keyboardId; set => GUI.FocusById(value); }

        public static object GetStateObject(Type t, int controlID)
        {
            if (!States.TryGetValue((t, controlID), out var state)) States[(t, controlID)] = state = Activator.CreateInstance(t);
            return state;
        }

        internal static void Reset()
        {
            keyboardId = hotControl = 0;
            States.Clear();
            GUI.Reset();
        }

        /// <summary>The OnGUI passes of a frame: a Layout and an input pass for each queued
        /// event, then a Layout and a Repaint pass.</summary>
        internal static void RunPasses(List<MonoBehaviour> behaviours, List<Event> events)
        {
            Vector2 mouse = InputSystem.Mouse.current.position.ReadValue();
            events.Add(new Event { type = EventType.Repaint });
            foreach (var input in events)
            {
                GUI.fieldClicked = false;
                foreach (var e in new[] { new Event { type = EventType.Layout }, input })
                {
                    e.rawType = e.type;
                    e.screenPoint = new Vector2(mouse.x, Screen.height - mouse.y);
                    Event.current = e;
                    GUI.BeginPass();
                    foreach (var b in behaviours)
                    {
                        GUI.BeginCall();
                        EngineLoop.Call(b, "OnGUI");
                    }
                }
                // A left press that lands on no text field takes the keyboard focus away.
                if (input.rawType == EventType.MouseDown && input.button == 0 && !GUI.fieldClicked) GUI.FocusById(0);
            }
            Event.current = null;
        }
    }
}
