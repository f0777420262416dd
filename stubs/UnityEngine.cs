// A plain stand-in of the Unity engine: no rendering, no physics. It holds game objects with
// their components and transforms, runs the player loop (Awake on AddComponent, then Update,
// LateUpdate and OnGUI each frame), gives key presses to the next frame, and records what the
// immediate-mode GUI draws as lines of text, with clicks and slider values given for the next frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>A copy of the game object with its children and components, named "(Clone)".</summary>
        public static GameObject Instantiate(GameObject original)
        {
            // Attach is called with false, so the copies get no Awake; Unity runs Awake on the
            // components of an instantiated active object.
            GameObject copy = CloneTree(original);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>A copy under the parent, keeping the original's local position, rotation and scale.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = Instantiate(original);
            copy.transform.parent = parent;
            return copy;
        }

        public static void Destroy(Object obj)
        {
            // This takes effect at once and only unparents the object and drops its behaviours
            // from the loop, and a component passed alone stays attached. Unity destroys either
            // kind at the end of the current update loop, after which such references compare
            // equal to null, which never happens here.
            if (obj is GameObject go)
            {
                go.transform.parent = null;
                foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>())
                    PlayerLoop.Behaviours.Remove(b);
            }
        }

        private static GameObject CloneTree(GameObject src)
        {
            GameObject copy = new GameObject(src.name);
            copy.transform.localPosition = src.transform.localPosition;
            copy.transform.localRotation = src.transform.localRotation;
            copy.transform.localScale = src.transform.localScale;
            foreach (Component c in src.Components)
            {
                if (c is Transform)
                    continue;
                Component cc = (Component)CopyValue(c, true);
                copy.Attach(cc, false);
            }
            foreach (Transform child in src.transform.Children)
                CloneTree(child.gameObject).transform.parent = copy.transform;
            return copy;
        }

        // As Unity serializes a copy: plain [Serializable] objects, arrays and lists are copied
        // deeply, while references to other engine objects (sprites, effects) are shared.
        private static object CopyValue(object value, bool own)
        {
            // Every field is carried over, private ones too, and references into the copied tree
            // keep pointing at the originals. Unity's Instantiate copies only serialized fields
            // and points references within the copied hierarchy at the new copies.
            if (value == null || value is string || value.GetType().IsValueType)
                return value;
            if (value is Object && !own)
                return value;
            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                    copy.SetValue(CopyValue(copy.GetValue(i), false), i);
                return copy;
            }
            if (value is IList list)
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list)
                    copy.Add(CopyValue(item, false));
                return copy;
            }
            if (!own && !value.GetType().IsDefined(typeof(SerializableAttribute), false))
                return value;
            object clone = MemberwiseCloneMethod.Invoke(value, null);
            for (Type t = value.GetType(); t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(clone, CopyValue(f.GetValue(clone), false));
            }
            return clone;
        }

        private static readonly MethodInfo MemberwiseCloneMethod =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform(), false);
        }

        public Transform transform
        {
            get { return (Transform)Components[0]; }
        }

        public T AddComponent<T>() where T : Component
        {
            T c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c, true);
            return c;
        }

        internal void Attach(Component c, bool awake)
        {
            c.gameObject = this;
            Components.Add(c);
            if (c is MonoBehaviour b)
            {
                PlayerLoop.Behaviours.Add(b);
                if (awake)
                    PlayerLoop.Call(b, "Awake");
            }
        }

        public T GetComponent<T>()
        {
            return Components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentsInChildren<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>()
        {
            List<T> found = new List<T>(Components.OfType<T>());
            foreach (Transform child in transform.Children)
                found.AddRange(child.gameObject.GetComponentsInChildren<T>());
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return gameObject.GetComponentInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return gameObject.GetComponentsInChildren<T>();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get { return _parent; }
            set
            {
                if (_parent != null)
                    _parent.Children.Remove(this);
                _parent = value;
                if (value != null)
                    value.Children.Add(this);
            }
        }

        /// <summary>World position; a plain stand-in that ignores the parents' rotation and scale.</summary>
        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.position + localPosition; }
            set { localPosition = parent == null ? value : value - parent.position; }
        }

        /// <summary>The direct child of that name, or null.</summary>
        public Transform Find(string n)
        {
            // Only an exact direct child name matches; Unity's Find also follows paths such as
            // "a/b".
            return Children.FirstOrDefault(c => c.name == n);
        }
    }

    public class Renderer : Component
    {
        public Bounds bounds { get; set; }
    }

    public class Sprite : Object
    {
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public static Vector3 one
        {
            get { return new Vector3(1f, 1f, 1f); }
        }

        public float magnitude
        {
            get { return (float)Math.Sqrt(x * x + y * y + z * z); }
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (a - b).magnitude;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }

        // As in Unity: equal when closer than about 1e-5.
        public static bool operator ==(Vector3 a, Vector3 b) { return (a - b).magnitude < 1e-5f; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }

        public override bool Equals(object other) { return other is Vector3 v && this == v; }
        public override int GetHashCode() { return HashCode.Combine(x, y, z); }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.#####}, {1:0.#####}, {2:0.#####})", x, y, z);
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity
        {
            get { return new Quaternion(0f, 0f, 0f, 1f); }
        }

        /// <summary>Degrees about z, then x, then y, as Unity turns them.</summary>
        public static Quaternion Euler(Vector3 euler)
        {
            return Axis(0f, 1f, 0f, euler.y) * Axis(1f, 0f, 0f, euler.x) * Axis(0f, 0f, 1f, euler.z);
        }

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.#####}, {1:0.#####}, {2:0.#####}, {3:0.#####})", x, y, z, w);
        }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public void Encapsulate(Bounds other)
        {
            Vector3 min = Pick(center - size * 0.5f, other.center - other.size * 0.5f, Math.Min);
            Vector3 max = Pick(center + size * 0.5f, other.center + other.size * 0.5f, Math.Max);
            center = (min + max) * 0.5f;
            size = max - min;
        }

        private static Vector3 Pick(Vector3 a, Vector3 b, Func<float, float, float> pick)
        {
            return new Vector3(pick(a.x, b.x), pick(a.y, b.y), pick(a.z, b.z));
        }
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

    public static class Mathf
    {
        public static float Max(params float[] values) { return values.Max(); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        // Rounds halves to even, as Unity does.
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
    }

    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// NextDouble stays below 1, so this never returns max, whereas Unity's float Range can
        /// return max.
        /// </summary>
        public static float Range(float min, float max) { return min + (float)Rng.NextDouble() * (max - min); }
        public static int Range(int min, int max) { return min >= max ? min : Rng.Next(min, max); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
    }

    public enum KeyCode
    {
        None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _down = new HashSet<KeyCode>();

        /// <summary>True in the one frame after the key was pressed.</summary>
        public static bool GetKeyDown(KeyCode key) { return _down.Contains(key); }

        /// <summary>The host presses a key; the next frame sees it.</summary>
        public static void Press(KeyCode key) { Pressed.Add(key); }

        internal static void NextFrame()
        {
            _down = new HashSet<KeyCode>(Pressed);
            Pressed.Clear();
        }
    }

    /// <summary>The engine's frames: each runs Update, then LateUpdate, then OnGUI of every live behaviour.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        public static void RunFrame()
        {
            Input.NextFrame();
            GUI.NextFrame();
            // Each message runs once per frame. Unity calls OnGUI several times a frame, once per
            // GUI event such as layout and repaint, so a control there is evaluated more than
            // once.
            foreach (string message in new[] { "Update", "LateUpdate", "OnGUI" })
                foreach (MonoBehaviour b in Behaviours.ToArray())
                    Call(b, message);
        }

        // Unity calls these by name, private or not, on the behaviour's class or a base class.
        internal static void Call(MonoBehaviour b, string message)
        {
            for (Type t = b.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(b, null);
                    return;
                }
            }
        }
    }

    public class GUIStyle
    {
        public bool richText;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            richText = other.richText;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public class GUILayoutOption
    {
    }

    /// <summary>
    /// The immediate-mode GUI, recorded as text: each control adds what it shows to the frame's
    /// lines, and the controls of one horizontal group share a line.
    /// </summary>
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static bool enabled = true;
        public static GUISkin skin = new GUISkin();

        private static List<string> _lines = new List<string>();
        private static StringBuilder _row;
        private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        private static int _sliders;
        private static readonly List<(int n, string text, float value)> Pending = new List<(int, string, float)>();
        private static List<(int n, string text, float value)> _now = new List<(int, string, float)>();

        /// <summary>What the last frame showed, a line each.</summary>
        public static IReadOnlyList<string> Shown
        {
            get { return _lines; }
        }

        /// <summary>A click for the next frame on the n-th button or toggle with that text.</summary>
        public static void Click(int n, string text) { Pending.Add((n, text.Trim(), 0f)); }

        /// <summary>A value for the next frame on the n-th slider.</summary>
        public static void Slide(int n, float value) { Pending.Add((n, null, value)); }

        /// <summary>
        /// The body is empty here; in Unity it makes the given area of the window a drag handle.
        /// </summary>
        public static void DragWindow(Rect position)
        {
        }

        internal static void NextFrame()
        {
            _lines = new List<string>();
            _row = null;
            Counts.Clear();
            _sliders = 0;
            _now = new List<(int, string, float)>(Pending);
            Pending.Clear();
        }

        internal static void Show(string text)
        {
            if (!enabled)
                text = "(disabled) " + text;
            if (_row == null)
                _lines.Add(text);
            else
                _row.Append(_row.Length > 0 ? "  " : "").Append(text);
        }

        internal static void BeginRow() { _row = new StringBuilder(); }

        internal static void EndRow()
        {
            if (_row != null)
                _lines.Add(_row.ToString());
            _row = null;
        }

        // Whether this frame has a click on the control with that text, counting controls of
        // the same text in the order they are drawn; a disabled control takes no click.
        internal static bool Clicked(string text)
        {
            text = text.Trim();
            int n;
            Counts.TryGetValue(text, out n);
            Counts[text] = ++n;
            return enabled && _now.Any(c => c.text == text && c.n == n);
        }

        internal static float Slid(float value)
        {
            int n = ++_sliders;
            foreach (var c in _now)
                if (c.text == null && c.n == n && enabled)
                    value = c.value;
            return value;
        }
    }

    public static class GUILayout
    {
        /// <summary>
        /// The width is not kept, so layout options have no effect here.
        /// </summary>
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            // The window function runs at once and the rect comes back unchanged. Unity's
            // GUILayout.Window fits the window to its contents and returns where it ends up, moved
            // if dragged.
            GUI.Show("== " + text + " ==");
            func(id);
            return screenRect;
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            // Rich-text tags are stripped so that only the words are recorded; Unity draws them as
            // formatting.
            GUI.Show(style != null && style.richText ? Regex.Replace(text, "<[^>]*>", "") : text);
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            Label(text, GUI.skin.label, options);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            if (GUI.Clicked(text))
                value = !value;
            GUI.Show((value ? "[x] " : "[ ] ") + text.Trim());
            return value;
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            bool clicked = GUI.Clicked(text);
            GUI.Show("[" + text + "]");
            return clicked;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            // leftValue and rightValue are ignored, so a value from Slide comes back as given even
            // outside them; a Unity slider keeps a dragged value between the two.
            value = GUI.Slid(value);
            GUI.Show("<" + value.ToString("0.###", CultureInfo.InvariantCulture) + ">");
            return value;
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) { GUI.BeginRow(); }
        public static void EndHorizontal() { GUI.EndRow(); }

        public static void Space(float pixels)
        {
        }
    }
}
