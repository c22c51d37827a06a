// Stand-in for Unity (IMGUI: GUI, GUILayout, GUIStyle, Event ...): not Unity's code; only what ALLATRO's scripts call.
// Each call records what it draws this frame in GUI.StandInDrawn ("label: text", "button: text", "slider: value", "field: text");
// the player answers through GUI.StandInClick (a button whose text it is returns true once) and GUI.StandInTyped (the first text field takes it once).
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    public static partial class GUI
    {
        public static readonly List<string> StandInDrawn = new List<string>();
        public static string StandInClick;
        public static string StandInTyped;

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; set; } = new GUISkin();

        /// <summary>Called by the host after LateUpdate, before the frame's OnGUI calls; the marked layouts are rebuilt here too.</summary>
        public static void StandInBeginFrame()
        {
            UI.LayoutRebuilder.RebuildPending();
            StandInDrawn.Clear();
            color = Color.white;
            enabled = true;
            GUILayout.StandInReset();
            Event.StandInBeginFrame();
        }

        internal static string Plain(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf('<') < 0) return s ?? "";
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                int close = s[i] == '<' ? s.IndexOf('>', i) : -1;
                if (close > i) i = close; else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        internal static void Record(string kind, string text)
        {
            var plain = Plain(text);
            if (plain.Length > 0) StandInDrawn.Add(kind + (enabled ? "" : " (off)") + ": " + plain);
        }

        internal static bool Clicked(string text)
        {
            Record("button", text);
            if (!enabled || StandInClick == null || string.IsNullOrEmpty(text)) return false;
            if (StandInClick != text && StandInClick != Plain(text)) return false;
            StandInClick = null;
            return true;
        }

        public static void Label(Rect position, string text) => Record("label", text);
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", text);
        public static bool Button(Rect position, string text, GUIStyle style) => Clicked(text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Clicked(content?.text);

        /// <summary>
        /// Draws and records nothing, where Unity draws the texture; the other two overloads do the
        /// same.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }

        /// <summary>
        /// The slider never moves and ignores leftValue and rightValue; in Unity it returns the
        /// value the user drags it to.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            StandInDrawn.Add("slider: " + value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            return value;
        }
    }

    public sealed partial class GUILayoutOption
    {
        internal readonly bool Width;
        internal readonly float Value;
        internal GUILayoutOption(bool width, float value) { Width = width; Value = value; }
    }

    /// <summary>Lays out top to bottom in the current area, one line per control.</summary>
    public static partial class GUILayout
    {
        static readonly Stack<Rect> _areas = new Stack<Rect>();
        static Rect _area;
        static float _y;

        internal static void StandInReset() { _areas.Clear(); _area = new Rect(0f, 0f, Screen.width, Screen.height); _y = 0f; }

        internal static Rect Next(float width, float height, GUILayoutOption[] options)
        {
            foreach (var o in options ?? new GUILayoutOption[0]) if (o.Width) width = o.Value; else height = o.Value;
            var r = new Rect(_area.x, _area.y + _y, width > 0f ? width : _area.width, height);
            _y += height;
            return r;
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption(true, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(false, height);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { Next(0f, LineHeight(style), options); GUI.Record("label", text); }
        public static bool Button(string text, params GUILayoutOption[] options) { Next(0f, 22f, options); return GUI.Clicked(text); }
        public static void Space(float pixels) => _y += pixels;

        public static void BeginArea(Rect screenRect) { _areas.Push(_area); _area = screenRect; _y = 0f; }
        public static void EndArea() { if (_areas.Count > 0) _area = _areas.Pop(); _y = 0f; }
        /// <summary>
        /// Returns the position unchanged and neither clips nor scrolls the controls inside, unlike
        /// Unity's scroll view.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        /// <summary>
        /// Does nothing, so controls inside still stack one under another, while Unity places them
        /// side by side in a row.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }

        /// <summary>
        /// A line's height is 1.5 times the font size (13 when unset), not Unity's measured text
        /// height; with fontSize 20 a label takes 30 pixels.
        /// </summary>
        static float LineHeight(GUIStyle style) => (style != null && style.fontSize > 0 ? style.fontSize : 13) * 1.5f;
    }

    public static partial class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUILayout.Next(width, height, options);
    }

    public sealed partial class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public sealed partial class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize; richText = other.richText; wordWrap = other.wordWrap;
            alignment = other.alignment; fontStyle = other.fontStyle; clipping = other.clipping;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal.textColor = other.normal.textColor; hover.textColor = other.hover.textColor;
            active.textColor = other.active.textColor; focused.textColor = other.focused.textColor;
        }

        public int fontSize { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();

        /// <summary>About half the font size per narrow character, a full one per wide (CJK) one, plus padding.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13f, w = 0f;
            foreach (char c in GUI.Plain(content?.text)) w += (c >= 0x1100 ? 1f : 0.5f) * size;
            return new Vector2(w + padding.horizontal, size * 1.5f + padding.vertical);
        }
    }

    public partial class GUIContent
    {
        public static GUIContent none { get; } = new GUIContent("");
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; }
    }

    public sealed partial class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
    }

    /// <summary>One event per frame: a MouseDown when the mouse's left button went down this frame, else a Repaint.</summary>
    public sealed partial class Event
    {
        public static Event current { get; private set; } = new Event();
        public EventType type { get; set; } = EventType.Repaint;
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public void Use() => type = EventType.Used;

        internal static void StandInBeginFrame()
        {
            var mouse = InputSystem.Mouse.current;
            var e = new Event();
            if (mouse != null)
            {
                var p = mouse.position.ReadValue();
                e.mousePosition = new Vector2(p.x, Screen.height - p.y);
                // Only left presses become MouseDown; Unity also sends MouseUp, key and Layout
                // events, which never occur here.
                if (mouse.leftButton.wasPressedThisFrame) e.type = EventType.MouseDown;
            }
            current = e;
        }
    }
}
