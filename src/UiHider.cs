/*
 * Hides the game's screen-space UI by disabling each enabled Canvas and recording it, so every
 * canvas turned off here can be turned back on; name-tag canvases read from TextBubbleController
 * get their own list. Showing the chat resolves chat transforms from UIManager fields by
 * reflection, re-enables any chat canvas already hidden, then covers every other branch between
 * the chat and its outermost canvas with a disabled Canvas added as a blocker. Refresh repeats the
 * passes to catch canvases enabled since the last one. RestoreAll removes blockers, re-enables
 * raycasters and turns every recorded canvas back on.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using OnTogetherMods.Shared;

namespace PhotoMode
{
    // Hides the game's screen-space canvases and, optionally, the name tags over the players.
    // The chat box can be kept on screen while everything around it stays hidden.
    internal sealed class UiHider
    {
        /// <summary>
        /// Getter delegate for the private _textBubbleCanvas field, built once and reused for every
        /// bubble.
        /// </summary>
        private static readonly AccessTools.FieldRef<TextBubbleController, Canvas> BubbleCanvas =
            AccessTools.FieldRefAccess<TextBubbleController, Canvas>("_textBubbleCanvas");

        /// <summary>
        /// Only canvases that were enabled get added, so a repeat pass never records the same
        /// canvas twice while it stays disabled.
        /// </summary>
        private readonly List<Canvas> _hiddenScreenCanvases = new List<Canvas>();
        private readonly List<Canvas> _hiddenBubbleCanvases = new List<Canvas>();
        /// <summary>
        /// Chat canvases left on while everything else is hidden; when the chat is hidden again,
        /// those still enabled move back into the hidden list.
        /// </summary>
        private readonly List<Canvas> _chatCanvases = new List<Canvas>();
        /// <summary>
        /// Canvas components this class added at runtime; StopShowingChat destroys them.
        /// </summary>
        private readonly List<Canvas> _blockers = new List<Canvas>();
        /// <summary>
        /// Raycasters turned off on shown chat canvases, switched back on in StopShowingChat.
        /// </summary>
        private readonly List<GraphicRaycaster> _disabledRaycasters = new List<GraphicRaycaster>();
        private readonly List<Transform> _chatRoots = new List<Transform>();
        /// <summary>
        /// Each chat root plus all of its ancestors up to the scene root, used to tell which
        /// children lead toward the chat.
        /// </summary>
        private readonly HashSet<Transform> _chatPath = new HashSet<Transform>();

        // UIManager fields that may hold a part of the chat box.
        private static readonly string[] ChatFields =
        {
            "_messagePanelParent", "_messagePanel", "_messagePanelTransform",
            "_messageInputField", "_globalPanel", "_localPanel",
            "_globalMessagePanel", "_localMessagePanel"
        };

        public bool ChatShown { get; private set; }

        public bool NameTagsHidden { get; private set; }

        public void Hide(bool hideNameTags)
        {
            NameTagsHidden = hideNameTags;
            Refresh();
        }

        public void Refresh()
        {
            HideScreenCanvases();
            if (NameTagsHidden) HideBubbleCanvases();
            // Running this again adds no duplicate blockers, because HideNonChatChildren skips
            // children that already carry a Canvas.
            if (ChatShown) HideAllButChat();
        }

        public void SetNameTagsHidden(bool hidden)
        {
            NameTagsHidden = hidden;
            if (hidden) HideBubbleCanvases();
            else Restore(_hiddenBubbleCanvases);
        }

        public bool SetChatShown(bool shown)
        {
            // Returns true when already in the requested state; false only when no chat field
            // could be resolved.
            if (shown == ChatShown) return true;
            if (shown)
            {
                if (!FindChat()) return false;
                ChatShown = true;
                // HideScreenCanvases() may already have taken the chat. Keep it by moving it from
                // ours over to the chat's own list.
                for (var i = _hiddenScreenCanvases.Count - 1; i >= 0; i--)
                {
                    // The loop runs backward so RemoveAt(i) does not shift entries not yet
                    // visited.
                    var canvas = _hiddenScreenCanvases[i];
                    if (canvas != null && IsChat(canvas.transform))
                    {
                        canvas.enabled = true;
                        _chatCanvases.Add(canvas);
                        _hiddenScreenCanvases.RemoveAt(i);
                        DisableRaycaster(canvas);
                    }
                }
                HideAllButChat();
            }
            else
            {
                ChatShown = false;
                // Blockers and raycasters are undone first; the chat canvases are then disabled
                // and recorded so RestoreAll can bring them back.
                StopShowingChat();
                foreach (var canvas in _chatCanvases)
                {
                    if (canvas != null && canvas.enabled)
                    {
                        canvas.enabled = false;
                        _hiddenScreenCanvases.Add(canvas);
                    }
                }
                _chatCanvases.Clear();
                // Also catches any canvas the chat exemption had been skipping.
                HideScreenCanvases();
            }
            return true;
        }

        public void RestoreAll()
        {
            ChatShown = false;
            StopShowingChat();
            // Chat canvases are enabled already, so the list is only dropped.
            _chatCanvases.Clear();
            Restore(_hiddenScreenCanvases);
            Restore(_hiddenBubbleCanvases);
        }

        private void HideScreenCanvases()
        {
            foreach (var canvas in Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Disabled canvases are left untracked, since they were not turned off here;
                // world-space and mod canvases stay visible.
                if (!canvas.enabled || IsInWorld(canvas) || PanelStack.IsModCanvas(canvas)) continue;
                if (ChatShown && IsChat(canvas.transform)) continue;
                canvas.enabled = false;
                _hiddenScreenCanvases.Add(canvas);
            }
        }

        private void HideBubbleCanvases()
        {
            foreach (var bubble in Object.FindObjectsByType<TextBubbleController>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                var canvas = BubbleCanvas(bubble);
                if (canvas == null || !canvas.enabled) continue;
                canvas.enabled = false;
                _hiddenBubbleCanvases.Add(canvas);
            }
        }

        private bool FindChat()
        {
            _chatRoots.Clear();
            _chatPath.Clear();
            var ui = MonoSingleton<UIManager>.I;
            if (ui == null) return false;
            foreach (var name in ChatFields)
            {
                // A missing field makes AccessTools.Field return null, the ?. yields null, and
                // AsTransform passes that through to the warning.
                var t = AsTransform(AccessTools.Field(typeof(UIManager), name)?.GetValue(ui));
                if (t == null)
                {
                    Plugin.Log.LogWarning("Couldn't find UIManager." + name + ". The game may have changed its chat box.");
                    continue;
                }
                _chatRoots.Add(t);
                // The path includes the root itself.
                for (var node = t; node != null; node = node.parent) _chatPath.Add(node);
            }
            return _chatRoots.Count > 0;
        }

        // Disabling the canvas the chat box lives on would take the chat box with it, so instead
        // every non-chat branch on the way from each chat box up to its canvas is covered.
        private void HideAllButChat()
        {
            foreach (var root in _chatRoots)
            {
                var canvas = root != null ? OutermostCanvas(root) : null;
                // When the chat root is itself the canvas, nothing lies between them to cover.
                if (canvas == null || canvas.transform == root) continue;
                // Walks from the root's parent up to and including the outermost canvas. Example:
                // canvas C > panel P > {chat X, button B}: at P, B gets a blocker; at C, P is on
                // the path and kept, its siblings are blocked.
                for (var node = root.parent; node != null; node = node.parent)
                {
                    if (!IsInsideChat(node)) HideNonChatChildren(node);
                    if (node == canvas.transform) break;
                }
            }
        }

        // Hides each child off the chat path under a disabled canvas of its own.
        private void HideNonChatChildren(Transform node)
        {
            foreach (Transform child in node)
            {
                // Only RectTransform children are covered.
                if (_chatPath.Contains(child) || !(child is RectTransform)) continue;
                // Covers both existing nested canvases and blockers added by an earlier pass.
                if (child.GetComponent<Canvas>() != null) continue;
                // A disabled nested Canvas stops drawing the child's whole subtree, while the
                // chat's parent canvas stays on.
                var canvas = child.gameObject.AddComponent<Canvas>();
                if (canvas != null)
                {
                    canvas.enabled = false;
                    _blockers.Add(canvas);
                }
            }
        }

        private void DisableRaycaster(Canvas canvas)
        {
            var raycaster = canvas.GetComponent<GraphicRaycaster>();
            if (raycaster == null || !raycaster.enabled) return;
            raycaster.enabled = false;
            _disabledRaycasters.Add(raycaster);
        }

        private void StopShowingChat()
        {
            foreach (var canvas in _blockers)
            {
                // Destroy takes effect at the end of the frame, not immediately.
                if (canvas != null) Object.Destroy(canvas);
            }
            _blockers.Clear();
            foreach (var raycaster in _disabledRaycasters)
            {
                if (raycaster != null) raycaster.enabled = true;
            }
            _disabledRaycasters.Clear();
            _chatRoots.Clear();
            _chatPath.Clear();
        }

        private bool IsChat(Transform t)
        {
            return _chatPath.Contains(t) || IsInsideChat(t);
        }

        private bool IsInsideChat(Transform t)
        {
            foreach (var root in _chatRoots)
            {
                // IsChildOf is also true when t is the root itself.
                if (root != null && t.IsChildOf(root)) return true;
            }
            return false;
        }

        private static Transform AsTransform(object value)
        {
            // The != null checks use Unity's overloaded comparison, so destroyed objects yield
            // null.
            if (value is GameObject obj) return obj != null ? obj.transform : null;
            if (value is Component c) return c != null ? c.transform : null;
            return null;
        }

        private static void Restore(List<Canvas> canvases)
        {
            foreach (var canvas in canvases)
            {
                // Canvases destroyed meanwhile are skipped; the list is cleared either way.
                if (canvas != null) canvas.enabled = true;
            }
            canvases.Clear();
        }

        private static bool IsInWorld(Canvas canvas)
        {
            var root = OutermostCanvas(canvas.transform);
            // A canvas counts as in-world when the top canvas above it renders in world space,
            // even if it uses another mode itself.
            return root != null && root.renderMode == RenderMode.WorldSpace;
        }

        // The canvas nearest the root sits highest in the hierarchy, so it has no canvas above it.
        private static Canvas OutermostCanvas(Transform t)
        {
            // Passing true includes inactive parents; results start at t, so the last entry is the
            // outermost.
            var canvases = t.GetComponentsInParent<Canvas>(true);
            return canvases.Length > 0 ? canvases[canvases.Length - 1] : null;
        }
    }
}
