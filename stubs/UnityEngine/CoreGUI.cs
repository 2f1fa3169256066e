// Stand-in for the Unity engine: immediate-mode GUI (GUI, GUIUtility, GUIStyle, GUISkin, TextEditor) and GL.
// Nothing is drawn; state, control ids, clicks under GUI.matrix and typed text are real.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FocusType { Native, Keyboard, Passive }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public RectOffset padding = new RectOffset();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public static GUIStyle none => new GUIStyle();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; clipping = other.clipping;
        }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle label = new GUIStyle { normal = { textColor = Color.white } }, textField = new GUIStyle { normal = { textColor = Color.white } };
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            foreach (var message in new[] { "Awake", "OnEnable" }) MonoBehaviour.Find(type, message)?.Invoke(so, null);
            return so;
        }
    }

    public class TextEditor
    {
        public string text = "";
        public int cursorIndex, selectIndex;
    }

    public static class GUI
    {
        static GUISkin defaultSkin;
        static readonly Dictionary<MonoBehaviour, int> depths = new Dictionary<MonoBehaviour, int>();
        internal static readonly Dictionary<int, string> controlNames = new Dictionary<int, string>();
        static string nextControlName;

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get => defaultSkin ??= ScriptableObject.CreateInstance<GUISkin>(); set => defaultSkin = value; }

        // Event points are kept in screen GUI space; controls see them under GUI.matrix.
        internal static Vector2 ToLocal(Vector2 screen) { var p = matrix.inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0f)); return new Vector2(p.x, p.y); }
        internal static Vector2 ToScreen(Vector2 local) { var p = matrix.MultiplyPoint3x4(new Vector3(local.x, local.y, 0f)); return new Vector2(p.x, p.y); }

        internal static void Dispatch(Event e, List<MonoBehaviour> receivers)
        {
            bool repaint = e.type == EventType.Repaint;
            var ordered = repaint ? receivers.OrderByDescending(Depth).ToList() : receivers.OrderBy(Depth).ToList();
            Event.current = e;
            foreach (var mb in ordered)
            {
                if (!mb.isActiveAndEnabled) continue;
                color = backgroundColor = contentColor = Color.white;
                enabled = true; changed = false; matrix = Matrix4x4.identity; nextControlName = null;
                depth = Depth(mb);
                GUIUtility.BeginBehaviour(mb);
                mb.Message("OnGUI");
                depths[mb] = depth;
            }
            if (e.type == EventType.MouseDown) GUIUtility.keyboardControl = 0;
            Event.current = null;
            matrix = Matrix4x4.identity;
        }
        static int Depth(MonoBehaviour mb) => depths.TryGetValue(mb, out var d) ? d : 0;
        internal static void Reset()
        {
            depths.Clear(); controlNames.Clear(); defaultSkin = null;
            GUIUtility.hotControl = GUIUtility.keyboardControl = 0; GUIUtility.states.Clear();
            color = backgroundColor = contentColor = Color.white; enabled = true; matrix = Matrix4x4.identity; depth = 0;
        }

        internal static int NewControl(FocusType focus)
        {
            int id = GUIUtility.GetControlID(focus);
            if (nextControlName != null) { controlNames[id] = nextControlName; nextControlName = null; }
            return id;
        }
        public static void SetNextControlName(string name) => nextControlName = name;
        public static string GetNameOfFocusedControl() => controlNames.TryGetValue(GUIUtility.keyboardControl, out var n) ? n : "";

        // Fires when a mouse button goes down and comes up inside the rectangle.
        static bool Clicked(Rect position)
        {
            int id = NewControl(FocusType.Passive);
            var e = Event.current;
            if (e == null || !enabled) return false;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (position.Contains(e.mousePosition)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) break;
                    GUIUtility.hotControl = 0;
                    e.Use();
                    if (position.Contains(e.mousePosition)) { changed = true; return true; }
                    break;
            }
            return false;
        }
        public static bool Button(Rect position, string text, GUIStyle style) => Clicked(position);

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            text ??= "";
            int id = NewControl(FocusType.Keyboard);
            var e = Event.current;
            if (e == null || !enabled) return text;
            var ed = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
            if (ed.text != text) { ed.text = text; ed.cursorIndex = ed.selectIndex = text.Length; }
            if (e.type == EventType.MouseDown && position.Contains(e.mousePosition))
            {
                GUIUtility.keyboardControl = id; ed.cursorIndex = ed.selectIndex = text.Length; e.Use();
            }
            else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                // Only backspace, delete, the left and right arrows, home, end and typed
                // characters are handled in this stub; Unity's text editing also extends
                // selections with shift and handles copy, paste and select-all.
                int a = Math.Min(ed.cursorIndex, ed.selectIndex), b = Math.Max(ed.cursorIndex, ed.selectIndex);
                a = Math.Clamp(a, 0, text.Length); b = Math.Clamp(b, 0, text.Length);
                string s = text;
                int caret = a;
                if (e.keyCode == KeyCode.Backspace) { if (a != b) s = s.Remove(a, b - a); else if (a > 0) { s = s.Remove(a - 1, 1); caret = a - 1; } }
                else if (e.keyCode == KeyCode.Delete) { if (a != b) s = s.Remove(a, b - a); else if (a < s.Length) s = s.Remove(a, 1); }
                else if (e.keyCode == KeyCode.LeftArrow) caret = a == b ? Math.Max(0, a - 1) : a;
                else if (e.keyCode == KeyCode.RightArrow) caret = a == b ? Math.Min(s.Length, b + 1) : b;
                else if (e.keyCode == KeyCode.Home) caret = 0;
                else if (e.keyCode == KeyCode.End) caret = s.Length;
                else if (e.character < ' ' || e.character == 127) return text;
                else if (maxLength < 0 || s.Length - (b - a) < maxLength) { s = s.Remove(a, b - a).Insert(a, e.character.ToString()); caret = a + 1; }
                ed.cursorIndex = ed.selectIndex = caret;
                e.Use();
                if (s != text) { changed = true; ed.text = s; }
                return s;
            }
            return text;
        }

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
    }

    public static class GUIUtility
    {
        static int counter, idBase;
        internal static readonly Dictionary<(Type, int), object> states = new Dictionary<(Type, int), object>();
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        static string copyBuffer = "";
        /// <summary>
        /// systemCopyBuffer is only an in-memory string in this stub; Unity reads and writes the
        /// operating system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get => copyBuffer; set => copyBuffer = value ?? ""; }

        internal static void BeginBehaviour(MonoBehaviour mb) { counter = 0; idBase = (-mb.GetInstanceID() % 100000 + 1) * 10000; }
        public static int GetControlID(FocusType focus) => idBase + ++counter;
        /// <summary>
        /// hint and position are ignored in this stub, so an id depends only on call order within
        /// one behaviour's OnGUI; Unity also uses the hint to tell controls apart.
        /// </summary>
        public static int GetControlID(int hint, FocusType focus, Rect position) => GetControlID(focus);
        public static object GetStateObject(Type t, int controlID)
        {
            if (!states.TryGetValue((t, controlID), out var s)) states[(t, controlID)] = s = Activator.CreateInstance(t);
            return s;
        }
    }

    public static class GL
    {
        public const int QUADS = 7;
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex3(float x, float y, float z) { }
    }
}
