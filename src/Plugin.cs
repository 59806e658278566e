/*
 * Loads the BepInEx plugin: Awake fills the static Log and Settings, applies the Harmony patches,
 * and creates a hidden host object that persists across scenes and carries the
 * PhotoModeController. Settings binds every config entry once, grouped into Keys, Camera, Photos
 * and Display sections, and the controller reads them through Value each time it needs one.
 * Destroying the plugin destroys the host, which runs the controller's OnDestroy and ends any
 * active session.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using OnTogetherMods.Shared;
using UnityEngine;

namespace PhotoMode
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id.
        /// </summary>
        public const string PluginGuid = "cylatec.ontogether.photomode";
        public const string PluginName = "Photo Mode";
        public const string PluginVersion = "0.4.0";

        /// <summary>
        /// Static so the controller and its helpers can reach them without a reference. Both are
        /// null until Awake has run.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Settings Settings;

        private GameObject _host;

        private void Awake()
        {
            Log = Logger;
            // Settings must exist before the controller is added, because its first Update reads
            // keys through Plugin.Settings.
            Settings = new Settings(Config);

            // PatchAll applies every HarmonyPatch class in this assembly.
            new Harmony(PluginGuid).PatchAll();
            IconBar.Patch();

            _host = new GameObject("PhotoMode");
            // HideAndDontSave keeps the object out of the hierarchy and out of scene saving, and
            // DontDestroyOnLoad keeps it through scene loads.
            _host.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(_host);
            _host.AddComponent<PhotoModeController>();

            Log.LogInfo(PluginName + " " + PluginVersion +
                        " loaded. Press " + Settings.ToggleKey.Value + " in a lobby to start.");
        }

        private void OnDestroy()
        {
            if (_host != null) Destroy(_host);
        }
    }

    /// <summary>
    /// Holds the bound entries. Callers read Value where needed instead of caching it.
    /// </summary>
    internal sealed class Settings
    {
        public readonly ConfigEntry<KeyCode> ToggleKey;
        public readonly ConfigEntry<KeyCode> CaptureKey;
        public readonly ConfigEntry<KeyCode> NameTagsKey;
        public readonly ConfigEntry<KeyCode> ChatKey;
        public readonly ConfigEntry<KeyCode> ResetKey;
        public readonly ConfigEntry<KeyCode> HelpKey;

        public readonly ConfigEntry<float> MoveSpeed;
        public readonly ConfigEntry<float> FastMultiplier;
        public readonly ConfigEntry<float> SlowMultiplier;
        public readonly ConfigEntry<float> LookSensitivity;
        public readonly ConfigEntry<float> MaxDistance;

        public readonly ConfigEntry<bool> HideNameTags;
        public readonly ConfigEntry<bool> ShowChat;
        public readonly ConfigEntry<bool> ShowHelp;
        public readonly ConfigEntry<bool> ShutterSound;
        public readonly ConfigEntry<int> ResolutionMultiplier;
        public readonly ConfigEntry<string> SaveFolder;
        public readonly ConfigEntry<bool> ShowIcon;

        public Settings(ConfigFile config)
        {
            // Every key can be rebound. Escape also exits, and is checked separately in Update.
            ToggleKey = config.Bind("Keys", "ToggleKey", KeyCode.F9,
                "Turns photo mode on and off. Escape also turns it off.");
            CaptureKey = config.Bind("Keys", "CaptureKey", KeyCode.P,
                "Takes a photo. Only works while photo mode is on.");
            NameTagsKey = config.Bind("Keys", "NameTagsKey", KeyCode.H,
                "Shows or hides name tags and chat bubbles while photo mode is on.");
            ChatKey = config.Bind("Keys", "ChatKey", KeyCode.T,
                "Shows or hides the chat box while photo mode is on. While it's showing, press Enter or click the chat box to type, and Esc to stop typing. Photo mode keys pause while you type.");
            ResetKey = config.Bind("Keys", "ResetKey", KeyCode.R,
                "Moves the camera back to where photo mode started.");
            HelpKey = config.Bind("Keys", "HelpKey", KeyCode.F1,
                "Shows or hides the controls panel while photo mode is on.");

            // AcceptableValueRange limits the values BepInEx accepts for an entry. 3 m/s with
            // Shift gives 9, and with Ctrl 0.75.
            MoveSpeed = config.Bind("Camera", "MoveSpeed", 3f,
                new ConfigDescription("Camera speed in metres per second. For comparison, players walk at 4.",
                                      new AcceptableValueRange<float>(0.1f, 50f)));
            FastMultiplier = config.Bind("Camera", "FastMultiplier", 3f,
                new ConfigDescription("Speed multiplier while holding Shift.",
                                      new AcceptableValueRange<float>(1f, 20f)));
            SlowMultiplier = config.Bind("Camera", "SlowMultiplier", 0.25f,
                new ConfigDescription("Speed multiplier while holding Ctrl.",
                                      new AcceptableValueRange<float>(0.01f, 1f)));
            LookSensitivity = config.Bind("Camera", "LookSensitivity", 2f,
                new ConfigDescription("How fast the camera turns when you hold the right mouse button.",
                                      new AcceptableValueRange<float>(0.1f, 20f)));
            // UpdateMove treats 0 as no limit, because it only clamps when the value is above 0.
            MaxDistance = config.Bind("Camera", "MaxDistance", 30f,
                new ConfigDescription("How far the camera can fly from your character, in metres. 0 means no limit.",
                                      new AcceptableValueRange<float>(0f, 1000f)));

            HideNameTags = config.Bind("Photos", "HideNameTagsByDefault", true,
                "Hide name tags and chat bubbles when photo mode starts. Toggle with NameTagsKey.");
            ShowChat = config.Bind("Photos", "ShowChatByDefault", false,
                "Keep the chat box visible when photo mode starts. Toggle with ChatKey. When shown, it appears in photos too.");
            ShowHelp = config.Bind("Photos", "ShowHelpByDefault", true,
                "Show the controls panel when photo mode starts. It is never included in photos.");
            ShutterSound = config.Bind("Photos", "ShutterSound", true,
                "Play a click when a photo is saved. Only you hear it.");
            // Passed as the supersize factor of the screenshot, so 2 on a 1920×1080 screen gives
            // 3840×2160.
            ResolutionMultiplier = config.Bind("Photos", "ResolutionMultiplier", 1,
                new ConfigDescription("Saves photos at this multiple of your screen resolution. 2 on a 1080p screen gives 4K photos.",
                                      new AcceptableValueRange<int>(1, 4)));
            // Empty or whitespace falls through to the default folder in PhotoFolder.
            SaveFolder = config.Bind("Photos", "SaveFolder", "",
                "Folder for photos. Leave empty to use Pictures\\On-Together.");
            // When off, OnGUI skips the icon, and clicking it can no longer toggle photo mode.
            ShowIcon = config.Bind("Display", "ShowIcon", true,
                "Show a camera icon in the row of mod icons at the bottom-right. Clicking it does what ToggleKey does, and right-clicking it while photo mode is on does what HelpKey does. It's never in photos.");
        }
    }
}
