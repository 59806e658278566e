using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace OnTogetherMods.Shared
{
    /// <summary>
    /// The row of mod icons at the bottom-right of the screen, drawn with IMGUI. Each mod draws its
    /// icon from OnGUI every frame, and slots go from right to left by order.
    /// </summary>
    public static class IconBar
    {
        public enum Click { None, Left, Right }

        public enum State { Off, Active }

        /// <summary>Width and height of an icon, in pixels.</summary>
        public const int Size = 32;
        private const float Margin = 8f;
        private const float Gap = 4f;

        private static readonly Dictionary<string, (int order, int frame)> Icons = new Dictionary<string, (int, int)>();
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        private static GUIStyle _style;
        private static bool _patched;

        /// <summary>True while the pointer is over an icon drawn in this frame or the last.</summary>
        public static bool MouseOver
        {
            get
            {
                var pointer = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
                return Icons.Keys.Any(id => Shown(id) && SlotRect(id).Contains(pointer));
            }
        }

        /// <summary>" (F9)" for F9, empty for an unset key.</summary>
        public static string KeyText(KeyCode key) => key == KeyCode.None ? "" : " (" + key + ")";

        /// <summary>
        /// Skips the game's EventSystem.Update while the pointer is over an icon, so a click on an icon
        /// doesn't also reach the game's UI. Applied once, however often it is called.
        /// </summary>
        public static void Patch()
        {
            if (_patched) return;
            _patched = true;
            new Harmony("OnTogetherMods.Shared.IconBar").Patch(AccessTools.Method(typeof(EventSystem), "Update"),
                prefix: new HarmonyMethod(typeof(IconBar), nameof(EventSystemPrefix)));
        }

        private static bool EventSystemPrefix() => !MouseOver;

        /// <summary>
        /// Draws the icon and, while the pointer is over it, a tooltip of the title, the key and the
        /// hint. Returns the click made on it in this event.
        /// </summary>
        public static Click Draw(string id, int order, Color32[] pixels, State state, string title, KeyCode key, string hint)
        {
            if (PanelStack.HiddenForCapture) return Click.None;
            Icons[id] = (order, Time.frameCount);
            var rect = SlotRect(id);
            var e = Event.current;
            bool over = rect.Contains(e.mousePosition);
            if (e.type == EventType.MouseDown && over && e.button <= 1)
            {
                var click = e.button == 0 ? Click.Left : Click.Right;
                e.Use();
                return click;
            }
            if (e.type != EventType.Repaint) return Click.None;

            if (!Textures.TryGetValue(id, out var texture))
            {
                texture = new Texture2D(Size, Size);
                texture.SetPixels32(pixels);
                texture.Apply();
                Textures[id] = texture;
            }
            if (_style == null) _style = PanelStack.MakeStyle(TextAnchor.MiddleCenter);
            // An active icon is highlighted by a frame drawn around its box.
            if (state == State.Active) GUI.Box(new Rect(rect.x - 2f, rect.y - 2f, Size + 4f, Size + 4f), "", _style);
            GUI.Box(rect, "", _style);
            GUI.DrawTexture(rect, texture);
            if (over)
            {
                string text = title + KeyText(key) + (hint != null ? "\n" + hint : "");
                var size = _style.CalcSize(new GUIContent(text));
                GUI.Box(new Rect(Screen.width - Margin - size.x, rect.y - Gap - size.y, size.x, size.y), text, _style);
            }
            return Click.None;
        }

        private static bool Shown(string id) => Icons[id].frame >= Time.frameCount - 1;

        private static Rect SlotRect(string id)
        {
            int order = Icons[id].order;
            int slot = Icons.Count(i => i.Key != id && Shown(i.Key) && PanelStack.Before(i.Value.order, i.Key, order, id));
            return new Rect(Screen.width - Margin - Size - slot * (Size + Gap), Screen.height - Margin - Size, Size, Size);
        }
    }
}
