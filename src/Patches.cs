using HarmonyLib;
using UnityEngine;

namespace PhotoMode
{
    /// <summary>
    /// Stops the player movement controller from turning the main camera while photo mode is on.
    /// </summary>
    [HarmonyPatch(typeof(PlayerMovementController), "SetScreenCameraRotation")]
    internal static class PlayerCameraPatch
    {
        /// <summary>
        /// Returning false skips the game's method, so it can't turn the camera while photo mode is
        /// on.
        /// </summary>
        private static bool Prefix() => !PhotoModeController.IsActive;
    }

    /// <summary>
    /// Clears the Enter key state each frame while photo mode is on and the chat box is hidden.
    /// </summary>
    [HarmonyPatch(typeof(InputManager), "Update")]
    internal static class EnterKeyPatch
    {
        private static void Postfix(InputManager __instance)
        {
            // With the chat box hidden, Enter would open chat where it can't be seen, so its state
            // is cleared after the game's Update.
            if (PhotoModeController.IsActive && !PhotoModeController.ChatShown)
            {
                SetEnterKeyDown(__instance, false);
                SetEnterKeyUp(__instance, false);
            }
        }

        private static System.Action<InputManager, bool> Setter(string property)
        {
            // The setters are bound once into delegates, so the patch doesn't use reflection every
            // frame. A missing property fails when the class is first used.
            return (System.Action<InputManager, bool>)System.Delegate.CreateDelegate(
                typeof(System.Action<InputManager, bool>),
                AccessTools.PropertySetter(typeof(InputManager), property));
        }

        private static readonly System.Action<InputManager, bool> SetEnterKeyDown = Setter("EnterKeyDown");
        private static readonly System.Action<InputManager, bool> SetEnterKeyUp = Setter("EnterKeyUp");
    }
}
