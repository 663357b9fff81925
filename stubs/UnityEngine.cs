// Stand-in for UnityEngine (core, IMGUI and JsonUtility). The engine is not rebuilt: objects
// carry an instance id and a name, GameObject.AddComponent creates the component and calls its
// Awake, and HostLoop lets a host run frames (Update, then OnGUI, on every live component; each
// frame advances the clock by 0.1 s). IMGUI draws nothing: GUIRecorder keeps, for each frame, what
// the OnGUI pass drew, and feeds the host's clicks and typing into the next frame. JsonUtility
// hands on to Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the UnityEngine types the editor uses, driven from HostLoop. AddComponent adds each
    /// component to the shared Live list and calls its Awake by reflection. RunFrame walks a copy
    /// of that list, so a component added during a frame does not break the loop. GUI and GUILayout
    /// calls draw nothing; they hand text and control details to GUIRecorder. GUIRecorder's static
    /// state (control counter, layout stack, queued click or typing, focus and modal flags) is
    /// reset by BeginFrame and passed on by EndFrame, so these calls only make sense inside an
    /// OnGUI pass.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum SystemLanguage { English, Portuguese, Unknown }
    public enum CursorLockMode { None, Locked }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4 }
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow, Clip }
    public enum EventType { KeyDown = 4, Repaint = 7 }
    public enum KeyCode { None = 0, Return = 13 }

    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        // There are no scenes to unload here, so every object already survives.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class ScriptableObject : Object { }
    public class Component : Object { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    public class GameObject : Object
    {
        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.name = name;
            HostLoop.Live.Add(c);
            HostLoop.Call(c, "Awake");
            return c;
        }
    }

    /// <summary>What the engine does around scripts: run a frame on every live component.</summary>
    public static class HostLoop
    {
        internal static readonly List<Component> Live = new List<Component>();

        /// <summary>A new game: no live objects, the GUI back at its start (the clock goes on).</summary>
        public static void Reset()
        {
            Live.Clear();
            GUIRecorder.Reset();
        }

        public static void RunFrame()
        {
            Time.frameCount++;
            Time.realtimeSinceStartup += 0.1f;
            foreach (Component c in Live.ToList()) Call(c, "Update");
            GUIRecorder.BeginFrame();
            foreach (Component c in Live.ToList()) Call(c, "OnGUI");
            GUIRecorder.EndFrame();
        }

        internal static void Call(Component c, string method)
        {
            c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(c, null);
        }
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, where Unity reports the real window size, so any
        /// size derived from the screen comes out the same on every run.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Application
    {
        public static SystemLanguage systemLanguage =>
            CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
            {
                "pt" => SystemLanguage.Portuguese,
                "en" => SystemLanguage.English,
                _ => SystemLanguage.Unknown,
            };
    }

    public static class Mathf
    {
        public static int Abs(int v) => Math.Abs(v);
        public static float Abs(float v) => Math.Abs(v);
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int RoundToInt(float v) => (int)Math.Round(v);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public float sqrMagnitude => x * x + y * y;
        public Vector2 normalized { get { float m = (float)Math.Sqrt(sqrMagnitude); return m > 0 ? new Vector2(x / m, y / m) : zero; } }
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a - b).sqrMagnitude);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    /// <summary>Only the scale part is kept; nothing is rendered.</summary>
    public struct Matrix4x4
    {
        public Vector3 scale;
        public static Matrix4x4 Scale(Vector3 v) => new Matrix4x4 { scale = v };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new Color(0, 0, 0);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public FilterMode filterMode { get; set; }
        public Texture2D(int width, int height) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
        /// <summary>
        /// SetPixel and Apply store nothing here, unlike Unity, which writes the pixel and uploads
        /// the texture.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public static class JsonUtility
    {
        // Like Unity's serializer: public fields only.
        private class PublicFields : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type t) =>
                t.GetFields(BindingFlags.Public | BindingFlags.Instance).Cast<MemberInfo>().ToList();
        }
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { ContractResolver = new PublicFields() };

        public static string ToJson(object obj, bool prettyPrint) =>
            JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
    }

    // ------------------------------------------------------------------ IMGUI

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public RectOffset padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0), border = new RectOffset(0, 0, 0, 0);
        public bool richText, wordWrap;
        public int fontSize;
        public float fixedHeight;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public TextClipping clipping;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(),
                             onNormal = new GUIStyleState(), onHover = new GUIStyleState(), focused = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            foreach (FieldInfo f in typeof(GUIStyle).GetFields())
            {
                object v = f.GetValue(other);
                f.SetValue(this, v is GUIStyleState s ? new GUIStyleState { background = s.background, textColor = s.textColor } : v);
            }
        }

        /// <summary>
        /// A fixed formula in this stub, where Unity measures the text with the style's font and
        /// padding. For example, "Save" at fontSize 14 gives 4 × 14 × 0.5 = 28 wide and 14 + 20 =
        /// 34 high.
        /// </summary>
        public Vector2 CalcSize(GUIContent content) => new Vector2((content.text ?? "").Length * fontSize * 0.5f, fontSize + 20);
    }

    public class GUISkin
    {
        public GUIStyle window = new GUIStyle(), box = new GUIStyle(), label = new GUIStyle(),
                        button = new GUIStyle(), textField = new GUIStyle(), toggle = new GUIStyle();
    }

    public class GUIContent
    {
        public string text;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none => new GUIContent();
    }

    public class GUILayoutOption { }

    public class Event
    {
        public EventType type = EventType.Repaint;
        public KeyCode keyCode;
        // Input reaches the window through GUIRecorder, so every pass is a repaint.
        public static Event current { get; } = new Event();
    }

    public static class GUIUtility
    {
        /// <summary>The number of the text field with keyboard focus, 0 for none; setting 0 drops the focus.</summary>
        public static int keyboardControl
        {
            get => GUIRecorder.focusedName != null ? GUIRecorder.focusedNumber : 0;
            // Only 0 has an effect in this stub; Unity moves keyboard focus to any control id that
            // is assigned.
            set { if (value == 0) GUIRecorder.focusedName = null; }
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Color color { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.Scale(new Vector3(1, 1, 1));
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// Content and style are ignored, and the rect comes back unchanged, whereas Unity returns
        /// the position after the user drags the window.
        /// </summary>
        public static Rect Window(int id, Rect rect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            GUIRecorder.Window("window", rect);
            func(id);
            GUIRecorder.Flush();
            return rect;
        }

        public static Rect ModalWindow(int id, Rect rect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            GUIRecorder.Window("modal window", rect);
            GUIRecorder.inModal = GUIRecorder.modalThisFrame = true;
            try { func(id); }
            finally { GUIRecorder.inModal = false; }
            GUIRecorder.Flush();
            return rect;
        }

        /// <summary>
        /// Both overloads do nothing in this stub, where Unity lets the user drag the window by
        /// that area.
        /// </summary>
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) => GUIRecorder.Label(content.text);
        public static void SetNextControlName(string name) => GUIRecorder.nextName = name;
        public static string GetNameOfFocusedControl() => GUIRecorder.focusedName ?? "";
    }

    public static class GUILayout
    {
        /// <summary>
        /// These option builders ignore their argument in this stub, where Unity's options fix or
        /// free the control's size.
        /// </summary>
        public static GUILayoutOption Width(float w) => new GUILayoutOption();
        public static GUILayoutOption Height(float h) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();

        public static void BeginHorizontal(params GUILayoutOption[] options) => GUIRecorder.Begin(true);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GUIRecorder.Begin(true);
        public static void EndHorizontal() => GUIRecorder.End();
        public static void BeginVertical(params GUILayoutOption[] options) => GUIRecorder.Begin(false);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUIRecorder.Begin(false);
        public static void EndVertical() => GUIRecorder.End();
        // Nothing is clipped, so a scroll view shows all it holds and keeps its position.
        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] options) { GUIRecorder.Begin(false); return scroll; }
        public static void EndScrollView() => GUIRecorder.End();
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUIRecorder.Label(text);
        public static void Label(Texture image, GUIStyle style, params GUILayoutOption[] options) { }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUIRecorder.Control("[" + GUIRecorder.Plain(text) + "]", text, true, out _);

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUIRecorder.Control((value ? "[x]" : "[ ]") + GUIRecorder.Plain(text), text, true, out _) ? !value : value;

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            string name = GUIRecorder.nextName ?? "";
            GUIRecorder.nextName = null;
            int n = GUIRecorder.Number + 1;
            if (GUIRecorder.Typed(n, name, out string typed))
            {
                text = typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
                GUIRecorder.focusedName = name;
                GUIRecorder.focusedNumber = n;
            }
            GUIRecorder.Control("(" + name + ")\"" + text + "\"", text, false, out _);
            return text;
        }

        /// <summary>
        /// Always returns the value it was given, whereas in Unity dragging the slider returns a
        /// new value between leftValue and rightValue.
        /// </summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            GUIRecorder.Control("<" + value.ToString(CultureInfo.InvariantCulture) + ">", "", false, out _);
            return value;
        }
    }

    /// <summary>
    /// The renderer's place: records each OnGUI pass as text, one line per horizontal group,
    /// interactive controls numbered from 1 in drawing order, and hands the host's input to the
    /// next frame. While a modal window was open in the last frame, only its controls take input.
    /// </summary>
    public static class GUIRecorder
    {
        /// <summary>The lines drawn by the last frame.</summary>
        public static IReadOnlyList<string> Lines => last;
        /// <summary>True when the input queued for the last frame reached no enabled control.</summary>
        public static bool Unmatched { get; private set; }

        private static List<string> last = new List<string>(), building = new List<string>();
        private static readonly List<string> line = new List<string>();
        private static readonly Stack<bool> horizontal = new Stack<bool>();
        private static int number;
        private static string clickTarget, typeTarget, typeText;
        private static bool modalLastFrame;
        internal static bool modalThisFrame, inModal;
        internal static string nextName, focusedName;
        internal static int focusedNumber;

        internal static int Number => number;

        /// <summary>Next frame, click control N (a number) or the first enabled button or toggle whose text contains target.</summary>
        public static void Click(string target) => clickTarget = target;
        /// <summary>Next frame, type text into text field N (a number) or the field with that control name; it takes keyboard focus.</summary>
        public static void Type(string target, string text) { typeTarget = target; typeText = text ?? ""; }

        internal static void Reset()
        {
            last = new List<string>();
            clickTarget = typeTarget = nextName = focusedName = null;
            modalLastFrame = Unmatched = false;
            GUI.enabled = true;
        }

        internal static void BeginFrame()
        {
            building = new List<string>();
            line.Clear();
            horizontal.Clear();
            number = 0;
            modalThisFrame = inModal = false;
        }

        internal static void EndFrame()
        {
            Flush();
            // As the engine does when a GUI pass leaves layout groups open.
            if (horizontal.Count > 0) Console.WriteLine("GUI Error: Invalid GUILayout state. Verify that all layout Begin/End calls match.");
            last = building;
            modalLastFrame = modalThisFrame;
            Unmatched = clickTarget != null || typeTarget != null;
            clickTarget = typeTarget = null;
        }

        internal static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "").Replace("\n", "  ");

        internal static void Window(string kind, Rect r)
        {
            Flush();
            building.Add(string.Format(CultureInfo.InvariantCulture, "== {0} {1}x{2} at {3},{4}, scale {5} ==", kind, r.width, r.height, r.x, r.y, GUI.matrix.scale.x));
        }

        internal static void Begin(bool isHorizontal) { Flush(); horizontal.Push(isHorizontal); }
        internal static void End() { Flush(); if (horizontal.Count > 0) horizontal.Pop(); }

        internal static void Flush()
        {
            if (line.Count > 0) building.Add(string.Join(" | ", line));
            line.Clear();
        }

        private static void Add(string item)
        {
            bool inRow = horizontal.Count > 0 && horizontal.Peek();
            if (!inRow) Flush();
            line.Add(item);
            if (!inRow) Flush();
        }

        internal static void Label(string text)
        {
            string plain = Plain(text);
            if (plain.Trim().Length > 0) Add(plain);
        }

        private static bool TakesInput => GUI.enabled && (!modalLastFrame || inModal);

        /// <summary>Records a numbered control; true when the queued click lands on it.</summary>
        internal static bool Control(string shown, string text, bool clickable, out int n)
        {
            n = ++number;
            Add(n + shown + (GUI.enabled ? "" : " (disabled)"));
            if (!clickable || clickTarget == null || !TakesInput) return false;
            bool hit = int.TryParse(clickTarget, out int target)
                ? target == n
                : Plain(text).IndexOf(clickTarget, StringComparison.OrdinalIgnoreCase) >= 0;
            if (hit) clickTarget = null;
            return hit;
        }

        internal static bool Typed(int n, string name, out string text)
        {
            text = typeText;
            if (typeTarget == null || !TakesInput || (typeTarget != n.ToString() && typeTarget != name)) return false;
            typeTarget = null;
            return true;
        }
    }
}
