using System.Collections.Generic;
using UnityEngine;

namespace OnTogetherMods.Shared
{
    /// <summary>
    /// Mods' IMGUI panels, stacked down the top-left corner in the units of a 1080-pixel-high screen.
    /// </summary>
    public static class PanelStack
    {
        private const float Margin = 10f;
        private const float Gap = 6f;

        private static readonly Dictionary<string, (int order, float height, int frame)> Panels =
            new Dictionary<string, (int, float, int)>();
        private static int _hiddenFrame = -1;

        internal static bool HiddenForCapture => _hiddenFrame == Time.frameCount;

        /// <summary>Hides every panel and icon for the rest of the current frame, so a capture leaves them out.</summary>
        public static void HideForCapture() => _hiddenFrame = Time.frameCount;

        /// <summary>A canvas under an object that a mod keeps out of the scene, never the game's.</summary>
        public static bool IsModCanvas(Canvas canvas) =>
            (canvas.transform.root.gameObject.hideFlags & HideFlags.DontSave) == HideFlags.DontSave;

        public static GUIStyle MakeStyle(TextAnchor anchor) =>
            new GUIStyle(GUI.skin.box) { alignment = anchor, richText = true };

        /// <summary>Scales the GUI to the screen's height (never below 1) and returns the old matrix for End.</summary>
        public static Matrix4x4 Begin(out float screenWidth)
        {
            var old = GUI.matrix;
            float scale = Mathf.Max(1f, Screen.height / 1080f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            screenWidth = Screen.width / scale;
            return old;
        }

        public static void End(Matrix4x4 old) => GUI.matrix = old;

        /// <summary>Whether a panel or icon comes before another: lower order first, then by id.</summary>
        internal static bool Before(int order, string id, int otherOrder, string otherId) =>
            order < otherOrder || order == otherOrder && string.CompareOrdinal(id, otherId) < 0;

        /// <summary>The panel's rectangle, below the panels of lower order placed in the last frame.</summary>
        public static Rect Place(string id, int order, Vector2 size)
        {
            float y = Margin;
            foreach (var other in Panels)
            {
                if (other.Key != id && other.Value.frame >= Time.frameCount - 1 && Before(other.Value.order, other.Key, order, id))
                    y += other.Value.height + Gap;
            }
            Panels[id] = (order, size.y, Time.frameCount);
            return new Rect(Margin, y, size.x, size.y);
        }
    }
}
