// Stand-in for the Unity 6 engine (UnityEngine), which no registry serves here: the members that
// Photo Mode, its shared code and the lobby call, each doing its plain job. No renderer is rebuilt:
// a screenshot is a blank texture of the screen's size. The frame loop is in Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using StbImageWriteSharp;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None }
    public enum CursorLockMode { None, Locked }
    public enum RenderMode { ScreenSpaceOverlay = 0, WorldSpace = 2 }
    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum EventType { MouseDown = 0, Repaint = 7, Used = 12 }

    /// <summary>
    /// Only these keys exist here; Unity's KeyCode has many more.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Return = 13, Escape = 27,
        A = 97, D = 100, E = 101, H = 104, P = 112, Q = 113, R = 114, S = 115, T = 116, W = 119,
        F1 = 282, F9 = 290, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        Mouse0 = 323, Mouse1 = 324
    }

    public class Object
    {
        internal bool destroyed;
        internal bool kept;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        // Unity's null semantics: a destroyed object equals null.
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destroys at once, running OnDestroy before returning; Unity waits until the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform) Destroy(child.gameObject);
                foreach (var component in gameObject.components.ToArray()) Destroy(component);
                gameObject.transform.parent = null;
            }
            else if (o is Component component)
            {
                component.gameObject.components.Remove(component);
                Engine.Components.Remove(component);
                if (component is MonoBehaviour) Engine.Call(component, "OnDestroy");
            }
            o.destroyed = true;
        }

        /// <summary>
        /// Marks any object, root or not; Unity keeps only root objects and warns for a child.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) =>
            (target as GameObject ?? ((Component)target).gameObject).kept = true;

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            where T : Object =>
            Engine.Components.OfType<T>()
                .Where(c => findObjectsInactive == FindObjectsInactive.Include
                            || (c as Component).gameObject.activeInHierarchy)
                .ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;

        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            transform = (Transform)AddComponent(rect ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components.Where(t => t != typeof(RectTransform))) AddComponent(type);
        }

        public bool activeInHierarchy =>
            _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Only Awake runs here, even on an inactive object; Unity delays Awake until the object is
        /// active and also calls OnEnable and Start.
        /// </summary>
        private Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            Engine.Components.Add(component);
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() => GetComponentsInParent<T>(false).FirstOrDefault();

        /// <summary>Nearest first.</summary>
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var found = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.components.OfType<T>());
            return found.ToArray();
        }
    }

    /// <summary>Holds the world pose; a child keeps its own pose when its parent moves.</summary>
    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Transform root => _parent == null ? this : _parent.root;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?._children.Remove(this);
                _parent = value;
                value?._children.Add(this);
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public bool IsChildOf(Transform other) => this == other || (_parent != null && _parent.IsChildOf(other));

        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>Where the element is on screen, bottom-left origin, as the lobby lays it out.</summary>
        internal Rect screenRect;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine to its first yield; Engine.Frame resumes it at the end of each frame.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // Resumes the routine at every frame end, whatever it yields, and returns nothing;
            // Unity returns a Coroutine and waits as each yielded value asks.
            if (routine.MoveNext()) Engine.Waiting.Add((this, routine));
        }
    }

    public sealed class WaitForEndOfFrame { }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }

        /// <summary>
        /// Takes the first enabled camera in creation order; Unity takes one tagged MainCamera, and
        /// there are no tags here.
        /// </summary>
        public static Camera main =>
            FindObjectsByType<Camera>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault(c => c.enabled);
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public Canvas rootCanvas => GetComponentsInParent<Canvas>(true).Last();
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => default;
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;

        public static Vector3 ClampMagnitude(Vector3 v, float maxLength) => v.magnitude > maxLength ? v.normalized * maxLength : v;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        // Approximate, as in Unity.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        /// <summary>
        /// Trailing zeros are dropped, so this prints (0, 2, -4) where Unity's default two-decimal
        /// format prints (0.00, 2.00, -4.00).
        /// </summary>
        public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##}, {z:0.##})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Unity's order: z first, then x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            Axis(new Vector3(0f, 1f, 0f), y) * Axis(new Vector3(1f, 0f, 0f), x) * Axis(new Vector3(0f, 0f, 1f), z);

        private static Quaternion Axis(Vector3 axis, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            var s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        /// <summary>Back from the rotation matrix, each angle in 0..360.</summary>
        public Vector3 eulerAngles
        {
            get
            {
                double m02 = 2 * (x * z + w * y), m12 = 2 * (y * z - w * x), m22 = 1 - 2 * (x * x + y * y);
                double m10 = 2 * (x * y + w * z), m11 = 1 - 2 * (x * x + z * z);
                return new Vector3(Degrees(Math.Asin(Math.Max(-1, Math.Min(1, -m12)))),
                                   Degrees(Math.Atan2(m02, m22)), Degrees(Math.Atan2(m10, m11)));
            }
        }

        private static float Degrees(double radians) => (float)((radians * 180.0 / Math.PI % 360.0 + 360.0) % 360.0);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            float xx = q.x * q.x, yy = q.y * q.y, zz = q.z * q.z, xy = q.x * q.y, xz = q.x * q.z, yz = q.y * q.z;
            float wx = q.w * q.x, wy = q.w * q.y, wz = q.w * q.z;
            return new Vector3((1 - 2 * (yy + zz)) * v.x + 2 * (xy - wz) * v.y + 2 * (xz + wy) * v.z,
                               2 * (xy + wz) * v.x + (1 - 2 * (xx + zz)) * v.y + 2 * (yz - wx) * v.z,
                               2 * (xz - wy) * v.x + 2 * (yz + wx) * v.y + (1 - 2 * (xx + yy)) * v.z);
        }
    }

    /// <summary>Only the scaling that the GUI matrix is given.</summary>
    public struct Matrix4x4
    {
        public float m00, m11, m22;

        public static Matrix4x4 identity => Scale(new Vector3(1f, 1f, 1f));
        public static Matrix4x4 Scale(Vector3 v) => new Matrix4x4 { m00 = v.x, m11 = v.y, m22 = v.z };
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }

    public struct Color32
    {
        public byte r, g, b, a;
    }

    public static class Input
    {
        public static Vector3 mousePosition => Engine.Mouse;
        public static Vector2 mouseScrollDelta => Engine.Scroll;

        public static bool GetKey(KeyCode key) => Engine.Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => GetKey(key) && !Engine.WasHeld.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !GetKey(key) && Engine.WasHeld.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        /// <summary>
        /// An unknown axis name gives 0 here; Unity throws for an axis that isn't set up.
        /// </summary>
        public static float GetAxisRaw(string axisName) =>
            axisName == "Mouse X" ? Engine.Look.x : axisName == "Mouse Y" ? Engine.Look.y : 0f;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Fixed at one sixtieth of a second, whatever time really passed; Unity measures it.
        /// </summary>
        public static float unscaledDeltaTime => 1f / 60f;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 640 by 360 screen, not the window's size as in Unity.
        /// </summary>
        public static int width => 640;
        public static int height => 360;
    }

    public static class Application
    {
        /// <summary>
        /// Under the program's own folder, not Unity's per-user data folder.
        /// </summary>
        public static string persistentDataPath => Path.Combine(AppContext.BaseDirectory, "PersistentData");

        /// <summary>Destroys every object, so each OnDestroy runs.</summary>
        public static void Quit() => Engine.DestroyRoots(keepKept: false);
    }

    public static class GUI
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// Draws nothing; on a repaint it records the text's first line for Engine.Screen.
        /// </summary>
        public static void Box(Rect position, string text, GUIStyle style)
        {
            if (Event.current.type == EventType.Repaint) Engine.Boxes.Add(text.Split('\n')[0]);
        }

        public static void DrawTexture(Rect position, Texture2D image) { }
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle();
    }

    public sealed class GUIStyle
    {
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            richText = other.richText;
        }

        /// <summary>A plain measure: about 7 px a character and 17 px a line, rich text tags not counted.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = (richText ? Regex.Replace(content.text, "<[^>]*>", "") : content.text).Split('\n');
            return new Vector2(lines.Max(l => l.Length) * 7f + 8f, lines.Length * 17f + 6f);
        }
    }

    public sealed class GUIContent
    {
        public readonly string text;

        public GUIContent(string text) => this.text = text;
    }

    public sealed class Event
    {
        public static Event current { get; internal set; }

        public EventType type;
        public int button;
        /// <summary>Top-left origin.</summary>
        public Vector2 mousePosition;

        public void Use() => type = EventType.Used;
    }

    public sealed class Texture2D : Object
    {
        private Color32[] _pixels;

        public int width { get; }
        public int height { get; }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        /// <summary>
        /// Takes an array of any length; Unity rejects one whose length isn't width times height.
        /// </summary>
        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        /// <summary>
        /// Does nothing; Unity uploads the pixels to the GPU here.
        /// </summary>
        public void Apply() { }
    }

    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture(int superSize) =>
            new Texture2D(Screen.width * superSize, Screen.height * superSize);
    }

    public static class ImageConversion
    {
        /// <summary>
        /// The format argument is ignored and the array is always written as 8-bit red, green,
        /// blue; Unity encodes by the given format.
        /// </summary>
        public static byte[] EncodeArrayToPNG(byte[] array, GraphicsFormat format, uint width, uint height)
        {
            using (var stream = new MemoryStream())
            {
                new ImageWriter().WritePng(array, (int)width, (int)height, ColorComponents.RedGreenBlue, stream);
                return stream.ToArray();
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera argument is ignored and the lobby's laid-out rectangle is tested; Unity
        /// projects through the camera for canvases not in overlay mode.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            rect.screenRect.Contains(screenPoint);
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8_SRGB = 5 }
}
