// Stand-in for the Unity player's frame loop. Engine.Frame(input) runs one frame: Update, then
// LateUpdate, then OnGUI (a MouseDown event for each button that went down, then Repaint), then the
// coroutines waiting for the end of the frame. Engine.Screen tells what that frame showed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<Component> Components = new List<Component>();
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> Waiting =
            new List<(MonoBehaviour, IEnumerator)>();
        internal static readonly List<string> Boxes = new List<string>();
        internal static HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> WasHeld = new HashSet<KeyCode>();
        internal static Vector3 Mouse;
        internal static Vector2 Look;
        internal static Vector2 Scroll;

        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Three lines: the main camera's pose and field of view; "ui:" the UI objects drawn; "gui:"
        /// the first line of each IMGUI box drawn, in brackets.
        /// </summary>
        public static string Screen { get; private set; } = "";

        /// <summary>
        /// One frame. Words split by spaces: a KeyCode name held this frame (Mouse0 and Mouse1 are the
        /// mouse buttons), mouse=X,Y (the pointer, bottom-left origin, kept until changed), look=DX,DY
        /// (mouse movement) and scroll=N (wheel notches).
        /// </summary>
        public static void Frame(string input)
        {
            WasHeld = Held;
            Held = new HashSet<KeyCode>();
            Look = Scroll = default;
            foreach (var word in input.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = word.Split('=');
                if (parts.Length == 1)
                {
                    Held.Add((KeyCode)Enum.Parse(typeof(KeyCode), word));
                    continue;
                }
                var n = parts[1].Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                if (parts[0] == "mouse") Mouse = new Vector3(n[0], n[1], 0f);
                else if (parts[0] == "look") Look = new Vector2(n[0], n[1]);
                else if (parts[0] == "scroll") Scroll = new Vector2(0f, n[0]);
                else throw new ArgumentException("Unknown input: " + word);
            }

            Time.frameCount++;
            Time.unscaledTime += Time.unscaledDeltaTime;
            Run("Update");
            Run("LateUpdate");

            var pointer = new Vector2(Mouse.x, UnityEngine.Screen.height - Mouse.y);
            for (int button = 0; button < 2; button++)
            {
                if (!Input.GetMouseButtonDown(button)) continue;
                Event.current = new Event { type = EventType.MouseDown, button = button, mousePosition = pointer };
                Run("OnGUI");
            }
            Boxes.Clear();
            Event.current = new Event { type = EventType.Repaint, mousePosition = pointer };
            Run("OnGUI");

            var waiting = Waiting.ToArray();
            Waiting.Clear();
            foreach (var (owner, routine) in waiting)
                if (owner && routine.MoveNext()) Waiting.Add((owner, routine));

            Screen = Describe();
        }

        private static void Run(string method)
        {
            foreach (var component in Components.ToArray())
                if (component is Behaviour b && b && b.enabled && b.gameObject.activeInHierarchy) Call(b, method);
        }

        /// <summary>Calls a message method such as Update, private ones too, as Unity does.</summary>
        internal static void Call(Component target, string method)
        {
            var type = target.GetType();
            if (!Methods.TryGetValue((type, method), out var info))
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (var t = type; info == null && t != null; t = t.BaseType) info = t.GetMethod(method, flags);
                Methods[(type, method)] = info;
            }
            info?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        internal static void DestroyRoots(bool keepKept)
        {
            foreach (var t in Components.OfType<Transform>().ToArray())
                if (t && t.parent == null && !(keepKept && t.gameObject.kept)) Object.Destroy(t.gameObject);
        }

        private static string Describe()
        {
            var camera = Camera.main;
            string view = "camera: none";
            if (camera != null)
            {
                var e = camera.transform.rotation.eulerAngles;
                view = FormattableString.Invariant(
                    $"camera: {camera.transform.position} pitch {(e.x > 180f ? e.x - 360f : e.x):0.#} yaw {e.y:0.#} fov {camera.fieldOfView:0.#}");
            }
            // Leaves under a canvas, drawn when every canvas from them up to the outermost is enabled;
            // the event system's selection is marked.
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            var ui = Components.OfType<Transform>()
                .Where(t => t.gameObject.activeInHierarchy && !t.Cast<Transform>().Any())
                .Where(t => t.GetComponentsInParent<Canvas>(true) is var canvases && canvases.Length > 0 && canvases.All(c => c.enabled))
                .Select(t => t.gameObject.name + (t.gameObject == selected ? " (selected)" : ""));
            return view + "\nui: " + string.Join(", ", ui) + "\ngui: " + string.Join(" ", Boxes.Select(b => "[" + b + "]"));
        }
    }
}
