/*
 * Runs a free-flying screenshot camera: Update reads hotkeys and icon clicks and turns them into
 * state changes, while LateUpdate applies look, movement and zoom to the main camera. TryEnter
 * saves the camera pose and disables its CinemachineBrain, and Exit restores both, so a session
 * must always end through Exit. IsActive and ChatShown are static so the Harmony patches can read
 * them. Exit requests from Update are only flagged and carried out in LateUpdate. Capture reads
 * pixels on the main thread and hands encoding to a worker thread, which reports back through
 * _saveResult, and Update turns that into a toast.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using Cinemachine;
using OnTogetherMods.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PhotoMode
{
    /// <summary>
    /// Plugin adds one of these to its hidden host object, but its static flags are shared by the
    /// whole assembly.
    /// </summary>
    internal sealed class PhotoModeController : MonoBehaviour
    {
        /// <summary>
        /// Seconds between _ui.Refresh calls, counted down in unscaled time so a paused time scale
        /// still refreshes.
        /// </summary>
        private const float RefreshInterval = 0.5f;
        /// <summary>
        /// Each scroll notch changes the field of view by this many degrees, e.g. 60 with one notch
        /// forward gives 57, clamped to MinFov..MaxFov.
        /// </summary>
        private const float ZoomStepDegrees = 3f;
        private const float MinFov = 10f;
        private const float MaxFov = 100f;

        /// <summary>
        /// PlayerCameraPatch and EnterKeyPatch read this flag, and only TryEnter and Exit write it.
        /// </summary>
        internal static bool IsActive { get; private set; }
        /// <summary>
        /// Copy of _ui.ChatShown, taken only after a successful change. EnterKeyPatch clears the
        /// Enter key only while this is false.
        /// </summary>
        internal static bool ChatShown { get; private set; }

        private static Settings S => Plugin.Settings;

        private readonly UiHider _ui = new UiHider();

        private Camera _camera;
        private CinemachineBrain _brain;
        /// <summary>
        /// Lets Exit return the brain to its earlier state instead of forcing it on.
        /// </summary>
        private bool _brainWasEnabled;
        private Transform _player;
        /// <summary>
        /// Start pose, used by the reset key and restored by Exit.
        /// </summary>
        private Vector3 _startPosition;
        private Quaternion _startRotation;
        private float _startFov;
        /// <summary>
        /// Yaw and pitch in degrees rebuild the camera rotation every LateUpdate, so anything that
        /// moves the camera must reseed them through SetCamera.
        /// </summary>
        private float _yaw;
        private float _pitch;

        private TMP_InputField _chatField;
        /// <summary>
        /// Written in LateUpdate, so Update still ignores photo mode keys on the frame the chat
        /// field stops being typed in.
        /// </summary>
        private bool _typingLastFrame;
        /// <summary>
        /// Set when ClickToType switches off the field's select-all, so it gets switched back on
        /// later.
        /// </summary>
        private bool _restoreSelectAll;

        private bool _looking;
        /// <summary>
        /// A right-button press that began over the icon bar does not start looking until the
        /// button is released.
        /// </summary>
        private bool _rightPressOnIcons;
        /// <summary>
        /// Set in OnGUI and used up by the next Update, keeping the last click that was not None.
        /// </summary>
        private IconBar.Click _iconClick = IconBar.Click.None;
        /// <summary>
        /// Blocks a second capture and keeps OnGUI from drawing panels during a capture.
        /// </summary>
        private bool _capturing;
        private bool _exitRequested;
        private bool _showHelp;
        private float _refreshTimer;
        private string _toastText;
        private float _toastUntil;
        /// <summary>
        /// Volatile because SavePhoto writes it on a worker thread and Update reads and clears it
        /// on the main thread.
        /// </summary>
        private volatile string _saveResult;
        /// <summary>
        /// Photos taken within the same second share a stamp, and this counter gives them distinct
        /// names.
        /// </summary>
        private string _lastPhotoStamp;
        private int _photoStampCount;

        private void Update()
        {
            // This check runs before the IsActive check, so a save that finishes after exit still
            // shows its toast.
            string saveResult = _saveResult;
            if (saveResult != null)
            {
                _saveResult = null;
                Toast(saveResult);
            }

            var iconClick = _iconClick;
            _iconClick = IconBar.Click.None;

            if (!IsActive)
            {
                if (Input.GetKeyDown(S.ToggleKey.Value) || iconClick == IconBar.Click.Left)
                    TryEnter();
                return;
            }

            // A left click on the icon while active exits, ending any typing first so the game's
            // writing state is not left on.
            if (iconClick == IconBar.Click.Left)
            {
                if (IsTyping()) StopTyping();
                _exitRequested = true;
                return;
            }
            if (iconClick == IconBar.Click.Right)
            {
                _showHelp = !_showHelp;
            }

            // Unity's overloaded equality reports a destroyed camera as null, and without a camera
            // the session cannot go on.
            if (_camera == null)
            {
                Exit();
                return;
            }

            _refreshTimer -= Time.unscaledDeltaTime;
            if (_refreshTimer <= 0f)
            {
                _refreshTimer = RefreshInterval;
                _ui.Refresh();
            }

            bool typing = IsTyping() || _typingLastFrame;
            if (typing)
            {
                // While typing, Escape only stops typing. Returning here keeps typed letters from
                // firing photo mode keys.
                if (Input.GetKeyDown(KeyCode.Escape)) StopTyping();
                return;
            }

            if (Input.GetKeyDown(S.ToggleKey.Value) || Input.GetKeyDown(KeyCode.Escape))
            {
                _exitRequested = true;
                return;
            }
            if (Input.GetKeyDown(S.ResetKey.Value))
            {
                // The field of view is reset first, and SetCamera then reseeds yaw and pitch so
                // the next UpdateLook keeps the restored rotation.
                _camera.fieldOfView = _startFov;
                SetCamera(_startPosition, _startRotation);
            }
            if (Input.GetKeyDown(S.NameTagsKey.Value))
            {
                _ui.SetNameTagsHidden(!_ui.NameTagsHidden);
                Toast(_ui.NameTagsHidden ? "Name tags hidden" : "Name tags shown");
            }
            if (Input.GetKeyDown(S.ChatKey.Value))
                SetChatShown(!_ui.ChatShown, quiet: false);
            if (Input.GetKeyDown(S.HelpKey.Value))
                _showHelp = !_showHelp;
            if (Input.GetKeyDown(S.CaptureKey.Value) && !_capturing)
                StartCoroutine(Capture());
        }

        /// <summary>
        /// Camera changes are applied here, after every Update call, and ClickToType runs before
        /// IsTyping so a click on the chat box stops movement on the same frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!IsActive) return;

            if (_exitRequested || _camera == null)
            {
                Exit();
                return;
            }

            ClickToType();

            bool typing = IsTyping();
            _typingLastFrame = typing;

            float dt = Time.unscaledDeltaTime;
            UpdateLook();
            // Look and zoom still work while typing, but WASD is skipped because those keys are
            // going into the chat box.
            if (!typing) UpdateMove(dt);
            UpdateZoom();
        }

        /// <summary>
        /// A field that is the EventSystem's selected object but not yet focused also counts as
        /// typing.
        /// </summary>
        private bool IsTyping()
        {
            if (_chatField == null) return false;
            if (_chatField.isFocused) return true;

            var eventSystem = EventSystem.current;
            return eventSystem != null
                   && eventSystem.currentSelectedGameObject == _chatField.gameObject;
        }

        private void StopTyping()
        {
            var eventSystem = EventSystem.current;
            if (eventSystem != null && _chatField != null
                && eventSystem.currentSelectedGameObject == _chatField.gameObject)
            {
                eventSystem.SetSelectedGameObject(null);
            }

            // Also tells the game's TaskManager to stop writing if it reports that it is writing.
            var taskManager = MonoSingleton<TaskManager>.I;
            if (taskManager != null && taskManager.IsWriting)
                taskManager.OnWritingDeactive();
        }

        private void ClickToType()
        {
            // Select-all is switched back on once the field is focused or no longer being typed
            // in.
            if (_restoreSelectAll)
            {
                if (_chatField == null || _chatField.isFocused || !IsTyping())
                {
                    if (_chatField != null) _chatField.onFocusSelectAll = true;
                    _restoreSelectAll = false;
                }
            }

            if (!_ui.ChatShown || _chatField == null || !Input.GetMouseButtonDown(0)
                || !_chatField.gameObject.activeInHierarchy || _chatField.isFocused)
                return;

            var canvas = _chatField.GetComponentInParent<Canvas>();
            var rootCanvas = canvas != null ? canvas.rootCanvas : null;
            // RectangleContainsScreenPoint needs a null camera for overlay canvases and the
            // canvas's world camera for the other render modes.
            var camera = rootCanvas == null || rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null
                : rootCanvas.worldCamera;
            if (!RectTransformUtility.RectangleContainsScreenPoint(
                    (RectTransform)_chatField.transform, Input.mousePosition, camera))
                return;

            // Selecting again a field that was already being typed in would otherwise select all
            // of its text.
            if (_typingLastFrame && _chatField.onFocusSelectAll)
            {
                _chatField.onFocusSelectAll = false;
                _restoreSelectAll = true;
            }
            _chatField.Select();
        }

        private void OnDestroy()
        {
            if (IsActive) Exit();
        }

        /// <summary>
        /// Each failed precondition returns before any field changes, so a refused entry leaves
        /// nothing to undo.
        /// </summary>
        private void TryEnter()
        {
            var channelManager = NetworkSingleton<TextChannelManager>.I;
            if (channelManager == null || channelManager.MainPlayer == null
                || MonoSingleton<MainSceneManager>.I == null)
                return;

            var taskManager = MonoSingleton<TaskManager>.I;
            if (taskManager != null && taskManager.IsWriting) return;

            var overlays = MonoSingleton<OverlayManager>.I;
            if (overlays != null && overlays.ResolutionMode != ResolutionMode.Normal)
            {
                Toast("Photo mode only works in the normal window mode.");
                return;
            }

            var swan = NetworkSingleton<SwanManager>.I;
            if (swan != null && swan.IsPlayerOnSwan())
            {
                Toast("Photo mode isn't available on the swan.");
                return;
            }

            var settings = MonoSingleton<SettingsController>.I;
            if (settings != null && settings.GetCanvas != null && settings.GetCanvas.enabled)
            {
                Toast("Close the settings menu first.");
                return;
            }

            var camera = Camera.main;
            if (camera == null)
            {
                Plugin.Log.LogWarning("No main camera found, so photo mode can't start.");
                return;
            }

            _camera = camera;
            _player = channelManager.MainPlayer;
            var uiManager = MonoSingleton<UIManager>.I;
            _chatField = uiManager != null ? uiManager.MessageInputField : null;
            _typingLastFrame = false;

            _brain = camera.GetComponent<CinemachineBrain>();
            _brainWasEnabled = _brain != null && _brain.enabled;
            // With the brain off, Cinemachine stops driving the camera transform, so the free
            // camera keeps control.
            if (_brain != null) _brain.enabled = false;
            else Plugin.Log.LogWarning(
                "Main camera has no CinemachineBrain. The game may fight the free camera.");

            _startPosition = camera.transform.position;
            _startRotation = camera.transform.rotation;
            _startFov = camera.fieldOfView;
            // Passes the current pose only to seed _yaw and _pitch from it.
            SetCamera(_startPosition, _startRotation);

            _showHelp = S.ShowHelp.Value;
            _exitRequested = false;
            _refreshTimer = RefreshInterval;
            // IsActive turns on before the UI is hidden and the chat is set, and the patches take
            // effect from here.
            IsActive = true;

            _ui.Hide(S.HideNameTags.Value);
            if (S.ShowChat.Value) SetChatShown(true, quiet: true);

            Plugin.Log.LogInfo("Photo mode on.");
        }

        private void SetChatShown(bool shown, bool quiet)
        {
            var uiManager = MonoSingleton<UIManager>.I;
            // The game's minimised chat panel cannot be shown. The quiet flag hides this toast and
            // the success toast, but not the failure toast.
            if (shown && uiManager != null && uiManager.IsMessagePanelHidden)
            {
                if (!quiet)
                    Toast("Chat is minimised. Open it in the game first, then start photo mode.");
                return;
            }

            if (!shown && IsTyping()) StopTyping();

            if (!_ui.SetChatShown(shown))
            {
                Toast("Couldn't find the chat box. See the BepInEx log.");
                return;
            }

            ChatShown = _ui.ChatShown;
            if (!quiet) Toast(shown ? "Chat shown" : "Chat hidden");
        }

        /// <summary>
        /// IsActive is cleared first so the patches stop at once. Select-all is restored before
        /// _chatField is dropped, and the camera pose before the brain is switched back on.
        /// </summary>
        private void Exit()
        {
            IsActive = false;
            ChatShown = false;
            _exitRequested = false;
            _ui.RestoreAll();

            if (_restoreSelectAll && _chatField != null) _chatField.onFocusSelectAll = true;
            _restoreSelectAll = false;
            _typingLastFrame = false;
            _chatField = null;

            if (_camera != null)
            {
                _camera.transform.SetPositionAndRotation(_startPosition, _startRotation);
                _camera.fieldOfView = _startFov;
            }
            if (_brain != null) _brain.enabled = _brainWasEnabled;
            StopLooking();
            _camera = null;
            _brain = null;
            _player = null;
            Plugin.Log.LogInfo("Photo mode off.");
        }

        private void UpdateLook()
        {
            // Where the right-button press began is recorded on the press frame and cleared once
            // the button is up.
            if (Input.GetMouseButtonDown(1))
                _rightPressOnIcons = IconBar.MouseOver;
            else if (!Input.GetMouseButton(1))
                _rightPressOnIcons = false;

            bool wantLook = Input.GetMouseButton(1) && !_rightPressOnIcons;

            if (wantLook && !_looking)
            {
                _looking = true;
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
            else if (!wantLook && _looking)
            {
                StopLooking();
            }

            if (_looking)
            {
                // Zooming shouldn't change how quickly the screen moves under the cursor.
                float sensitivity = S.LookSensitivity.Value * (_camera.fieldOfView / 60f);
                _yaw += Input.GetAxisRaw("Mouse X") * sensitivity;
                _pitch -= Input.GetAxisRaw("Mouse Y") * sensitivity;
                // Clamped short of ±90 so the view never flips over the vertical.
                _pitch = Mathf.Clamp(_pitch, -89f, 89f);
            }

            // The rotation is written every frame, even when not looking, which overrides any
            // other writer.
            _camera.transform.rotation = Quaternion.Euler(_pitch, _yaw, 0f);
        }

        private void StopLooking()
        {
            _looking = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// W/S follow the camera's pitched forward axis, so the camera flies where it looks, while
        /// Q/E move along world up.
        /// </summary>
        private void UpdateMove(float dt)
        {
            var input = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) input.z += 1f;
            if (Input.GetKey(KeyCode.S)) input.z -= 1f;
            if (Input.GetKey(KeyCode.D)) input.x += 1f;
            if (Input.GetKey(KeyCode.A)) input.x -= 1f;
            if (Input.GetKey(KeyCode.E)) input.y += 1f;
            if (Input.GetKey(KeyCode.Q)) input.y -= 1f;
            if (input == Vector3.zero) return;

            float speed = S.MoveSpeed.Value;
            // Both multipliers apply when both keys are held: 3 × 3 × 0.25 gives 2.25 with the
            // defaults.
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                speed *= S.FastMultiplier.Value;
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                speed *= S.SlowMultiplier.Value;

            var t = _camera.transform;
            var move = t.forward * input.z + t.right * input.x + Vector3.up * input.y;
            // ClampMagnitude keeps diagonals from being faster: W+D gives length about 1.41, cut
            // down to 1.
            var pos = t.position + Vector3.ClampMagnitude(move, 1f) * speed * dt;

            float maxDistance = S.MaxDistance.Value;
            // With a limit of 30 and the camera 40 m from the player, it is pulled back to 30 m
            // along the same direction. A limit of 0 turns this off.
            if (maxDistance > 0f && _player != null)
            {
                var offset = pos - _player.position;
                if (offset.magnitude > maxDistance)
                    pos = _player.position + offset.normalized * maxDistance;
            }
            t.position = pos;
        }

        private void UpdateZoom()
        {
            float scroll = Input.mouseScrollDelta.y;
            // Orthographic cameras are skipped because field of view does not affect them.
            if (Mathf.Abs(scroll) > 0.01f && !_camera.orthographic)
                _camera.fieldOfView = Mathf.Clamp(
                    _camera.fieldOfView - scroll * ZoomStepDegrees, MinFov, MaxFov);
        }

        private void SetCamera(Vector3 position, Quaternion rotation)
        {
            _camera.transform.SetPositionAndRotation(position, rotation);
            var e = rotation.eulerAngles;
            _yaw = e.y;
            // eulerAngles gives x in 0..360, so 350 becomes -10 to match the signed range
            // UpdateLook clamps to.
            _pitch = Mathf.Clamp(e.x > 180f ? e.x - 360f : e.x, -89f, 89f);
        }

        /// <summary>
        /// _capturing is set before hiding, so OnGUI skips its panels, and waiting for the end of
        /// the frame lets the capture read the finished frame.
        /// </summary>
        private IEnumerator Capture()
        {
            // Hide our panels before the frame is captured.
            _capturing = true;
            PanelStack.HideForCapture();
            _ui.Refresh();

            yield return new WaitForEndOfFrame();

            Texture2D tex = null;
            try
            {
                // The multiplier is clamped again here, whatever value the config holds.
                tex = ScreenCapture.CaptureScreenshotAsTexture(
                    Mathf.Clamp(S.ResolutionMultiplier.Value, 1, 4));

                int width = tex.width;
                int height = tex.height;

                // Reading the pixels has to happen this frame. Encoding and writing the PNG
                // runs on a worker thread so it doesn't stall the game.
                var pixels = tex.GetPixels32();
                // The file name is chosen on the main thread because it updates the stamp counter
                // fields.
                string path = NextPhotoPath();
                // The task is not awaited. Its outcome reaches the player only through
                // _saveResult.
                Task.Run(() => SavePhoto(path, pixels, width, height));
                PlayShutter();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Couldn't take a photo: " + e);
                Toast("Couldn't take the photo. See the BepInEx log.");
            }
            finally
            {
                // The texture is destroyed whether or not capture failed, and _capturing is
                // cleared so capturing can start again.
                if (tex != null) Destroy(tex);
                _capturing = false;
            }
        }

        /// <summary>
        /// Runs on a worker thread and uses only its arguments, the log and _saveResult. Alpha is
        /// dropped and each pixel packed as 3 bytes, so 1920×1080 gives 6,220,800 bytes.
        /// </summary>
        private void SavePhoto(string path, Color32[] pixels, int width, int height)
        {
            try
            {
                var rgb = new byte[pixels.Length * 3];
                for (int i = 0, j = 0; i < pixels.Length; i++, j += 3)
                {
                    rgb[j] = pixels[i].r;
                    rgb[j + 1] = pixels[i].g;
                    rgb[j + 2] = pixels[i].b;
                }

                byte[] png = ImageConversion.EncodeArrayToPNG(rgb,
                    UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8_SRGB,
                    (uint)width, (uint)height);
                File.WriteAllBytes(path, png);

                Plugin.Log.LogInfo($"Saved {width}x{height} photo to {path}");
                _saveResult = "Saved " + Path.GetFileName(path);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Couldn't save photo to " + path + ": " + e);
                _saveResult = "Couldn't save the photo. See the BepInEx log.";
            }
        }

        /// <summary>
        /// The first photo in a second gets the plain stamp and later ones get _2, _3 and so on.
        /// The loop also steps past any file already on disk.
        /// </summary>
        private string NextPhotoPath()
        {
            string folder = PhotoFolder();
            Directory.CreateDirectory(folder);
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            _photoStampCount = stamp == _lastPhotoStamp ? _photoStampCount + 1 : 1;
            _lastPhotoStamp = stamp;
            while (true)
            {
                string count = _photoStampCount > 1 ? $"_{_photoStampCount}" : "";
                string path = Path.Combine(folder, "OnTogether_" + stamp + count + ".png");
                if (!File.Exists(path)) return path;
                _photoStampCount++;
            }
        }

        /// <summary>
        /// A configured folder is trimmed and has environment variables expanded. Otherwise
        /// On-Together under Pictures is used, or under persistentDataPath when Pictures is
        /// unavailable.
        /// </summary>
        private static string PhotoFolder()
        {
            string configured = S.SaveFolder.Value?.Trim();
            if (!string.IsNullOrEmpty(configured))
                return Environment.ExpandEnvironmentVariables(configured);

            string pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if (string.IsNullOrEmpty(pictures)) pictures = Application.persistentDataPath;
            return Path.Combine(pictures, "On-Together");
        }

        /// <summary>
        /// Called once the save has been handed to the worker, before the file is written.
        /// </summary>
        private static void PlayShutter()
        {
            if (!S.ShutterSound.Value) return;
            var sfx = MonoSingleton<SFXManager>.I;
            if (sfx != null) sfx.PlayUIClick();
        }

        /// <summary>
        /// A new toast replaces the current one and lasts 3 seconds of unscaled time.
        /// </summary>
        private void Toast(string text)
        {
            _toastText = text;
            _toastUntil = Time.unscaledTime + 3f;
        }

        private GUIStyle _panelStyle;

        /// <summary>
        /// The icon is drawn even when inactive. Clicks are only stored here and handled in Update.
        /// </summary>
        private void OnGUI()
        {
            if (S.ShowIcon.Value)
            {
                var click = IconBar.Draw("PhotoMode", 0, Icon.Pixels,
                    IsActive ? IconBar.State.Active : IconBar.State.Off, "Photo Mode",
                    S.ToggleKey.Value,
                    IsActive ? "Right-click: controls" + IconBar.KeyText(S.HelpKey.Value) : null);
                if (click != IconBar.Click.None) _iconClick = click;
            }

            if (_capturing) return;

            // Help shows only while active, and a toast only until it expires.
            bool showHelp = IsActive && _showHelp;
            bool showToast = _toastText != null && Time.unscaledTime < _toastUntil;
            if (!showHelp && !showToast) return;

            if (_panelStyle == null) _panelStyle = PanelStack.MakeStyle(TextAnchor.UpperLeft);

            Matrix4x4 guiMatrix = PanelStack.Begin(out float screenWidth);
            if (showHelp)
            {
                string text =
                    "<b>PHOTO MODE</b>\n" +
                    "Hold right mouse: look      WASD: move      Q / E: down / up\n" +
                    "Shift: faster      Ctrl: slower      Scroll: zoom\n" +
                    S.CaptureKey.Value + ": take photo      " + S.NameTagsKey.Value + ": name tags      " +
                    S.ChatKey.Value + ": chat      " + S.ResetKey.Value + ": reset camera\n" +
                    (_ui.ChatShown ? "Enter or click the chat box: type      Esc: stop typing\n" : string.Empty) +
                    S.HelpKey.Value + ": hide this panel      " +
                    S.ToggleKey.Value + " or Esc: exit";

                Vector2 size = _panelStyle.CalcSize(new GUIContent(text));
                GUI.Box(PanelStack.Place("PhotoMode", 0, size), text, _panelStyle);
            }
            if (showToast)
            {
                Vector2 size = _panelStyle.CalcSize(new GUIContent(_toastText));
                // The toast is centred using the width that PanelStack.Begin reports, 40 units
                // from the top.
                GUI.Box(new Rect((screenWidth - size.x) / 2f, 40f, size.x, size.y),
                        _toastText, _panelStyle);
            }
            PanelStack.End(guiMatrix);
        }
    }
}
