/*
 * Runs the photo mode plug-in through whole frames and checks what the player would see. Each test
 * loads the plug-in, and usually a lobby, through the PluginTest base. It then feeds Engine.Frame
 * input strings made of key names, "mouse=x,y", "look=dx,dy" and "scroll=n", either once with
 * Press or repeatedly with Hold. It asserts on the three-line screen text (camera, ui, gui), the
 * captured log, the settings file and the scene objects. Plug-in state carries over from frame to
 * frame within a test, so each step relies on the ones before it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Cinemachine;
using HarmonyLib;
using OnTogetherMods.Shared;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace PhotoMode.Tests
{
    public class PhotoModeTests : PluginTest
    {
        /// <summary>
        /// Pointer position over the plug-in's icon; hovering there alone puts the icon's label on
        /// the gui line.
        /// </summary>
        private const string OnIcon = "mouse=616,24";

        /// <summary>
        /// Read afresh on every use, so it follows whichever camera is main at that moment.
        /// </summary>
        private static Transform Camera => UnityEngine.Camera.main.transform;

        /// <summary>The click is seen in OnGUI and acted on in the next frame's Update.</summary>
        private static string ClickIcon(string button)
        {
            Press(OnIcon + " " + button);
            // The pointer stays on the icon with no button held, so the Update that acts on the
            // click sees the same position.
            Engine.Frame(OnIcon);
            return Engine.Screen;
        }

        /// <summary>
        /// A tolerance is needed because positions are built up from many per-frame float steps.
        /// </summary>
        private static void AssertNear(Vector3 expected, Vector3 actual) =>
            Assert.True((expected - actual).magnitude < 0.01f, $"expected {expected}, was {actual}");

        [Fact]
        public void Load_WritesEverySettingAndReadsHandEditsBackClamped()
        {
            LoadPlugin();
            string config = File.ReadAllText(ConfigPath);
            // Counts setting entries only; the "##" description lines never contain " = ", so 18
            // means 18 settings were written.
            Assert.Equal(18, config.Split('\n').Count(l => l.Contains(" = ")));
            Assert.Contains("[Camera]\n\n## Camera speed in metres per second. For comparison, players walk at 4.\nMoveSpeed = 3\n",
                            config.Replace("\r", ""));
            Assert.Contains("[Info   :Photo Mode] Photo Mode 0.4.0 loaded. Press F9 in a lobby to start.", Log);

            // Quits before the file is edited, so the second LoadPlugin reads the hand-edited file
            // into a fresh instance.
            Application.Quit();
            File.WriteAllText(ConfigPath, config.Replace("MoveSpeed = 3", "MoveSpeed = 500").Replace("ToggleKey = F9", "ToggleKey = F1"));
            LoadPlugin();
            // 500 lies outside the allowed range and is clamped to 50, and the clamped value is
            // then written back to the file.
            Assert.Equal(50f, Plugin.Settings.MoveSpeed.Value);
            Assert.Contains("MoveSpeed = 50", File.ReadAllText(ConfigPath));
            // The changed ToggleKey shows up in the load message, so that message is built from
            // the setting.
            Assert.Contains("Press F1 in a lobby to start.", Log);
        }

        [Fact]
        public void ToggleKey_HidesTheGameAndEscapeGivesItBack()
        {
            LoadLobby();
            // A non-default field of view, so the Escape check below also proves the FOV is
            // restored.
            UnityEngine.Camera.main.fieldOfView = 50f;
            string before = Press("");
            Assert.Contains("Clock", Line(1));

            Press("F9");
            Assert.Equal("ui: ", Line(1));
            Assert.Contains("[<b>PHOTO MODE</b>]", Line(2));
            Assert.False(Camera.GetComponent<CinemachineBrain>().enabled);
            // Moves, turns and zooms the camera, so matching `before` afterwards shows that
            // position, rotation and FOV all come back.
            Hold("Mouse1 look=20,5 W scroll=1", 10);

            Press("Escape");
            Assert.Equal(before, Engine.Screen);
            Assert.True(Camera.GetComponent<CinemachineBrain>().enabled);
            Assert.Contains("Photo mode on.", Log);
            Assert.Contains("Photo mode off.", Log);

            // A lobby reload while on leaves photo mode, and it starts again in the new lobby.
            Press("F9");
            Lobby.Load();
            // An empty frame gives the plug-in a chance to notice the reload before IsActive is
            // read.
            Press("");
            Assert.False(PhotoModeController.IsActive);
            Assert.Contains("Clock", Line(1));
            Press("F9");
            Assert.Equal("ui: ", Line(1));
        }

        [Fact]
        public void ToggleKey_IsRefusedOutsideALobbyWhileTypingAndWhereTheGameForbidsIt()
        {
            LoadPlugin();
            // Before any lobby has loaded, F9 is refused; the final DoesNotContain covers this
            // attempt along with all the later ones.
            Press("F9");
            Lobby.Load();

            Press("Return");
            Press("F9");
            // F9 typed while chatting goes into the chat box, and the game stays in writing mode.
            Assert.True(MonoSingleton<TaskManager>.I.IsWriting);
            Press("Return");

            MonoSingleton<OverlayManager>.I.ResolutionMode = ResolutionMode.Compact;
            Assert.Contains("[Photo mode only works in the normal window mode.]", Press("F9"));
            MonoSingleton<OverlayManager>.I.ResolutionMode = ResolutionMode.Normal;

            var player = NetworkSingleton<TextChannelManager>.I.MainPlayer;
            player.parent = NetworkSingleton<SwanManager>.I.transform;
            Assert.Contains("[Photo mode isn't available on the swan.]", Press("F9"));
            player.parent = null;

            MonoSingleton<SettingsController>.I.GetCanvas.enabled = true;
            Assert.Contains("[Close the settings menu first.]", Press("F9"));
            MonoSingleton<SettingsController>.I.GetCanvas.enabled = false;

            // Disabling the main camera leaves no main camera, which is the last refusal case.
            UnityEngine.Camera.main.enabled = false;
            Press("F9");
            Assert.Contains("[Warning:Photo Mode] No main camera found, so photo mode can't start.", Log);
            Assert.DoesNotContain("Photo mode on.", Log);
        }

        [Fact]
        public void FreeCamera_MovesTurnsZoomsResetsAndStaysNearThePlayer()
        {
            LoadLobby();
            Press("F9");
            var start = Camera.position;
            var forward = Camera.forward;

            Hold("W", 60);
            // With MoveSpeed 3, sixty frames covering one second give 3 m; Shift adds 9 m more (9
            // m/s, three times faster), and Control adds 0.75 m (a quarter of the speed).
            AssertNear(start + forward * 3f, Camera.position);
            Hold("LeftShift W", 60);
            AssertNear(start + forward * 12f, Camera.position);
            Hold("LeftControl W", 60);
            AssertNear(start + forward * 12.75f, Camera.position);
            var moved = Camera.position;
            Hold("E", 60);
            AssertNear(moved + Vector3.up * 3f, Camera.position);

            // The game turns the camera towards the player in its LateUpdate; while on, it must not.
            Press("Mouse1 look=15,-100");
            // The pitch is clamped at 89 degrees, so a large downward look cannot flip the camera
            // over.
            Assert.Equal(89f, Camera.rotation.eulerAngles.x, 2);
            Assert.Equal(30f, Camera.rotation.eulerAngles.y, 2);
            Press("scroll=100");
            // Scrolling is clamped to a field of view between 10 and 100.
            Assert.Equal(10f, UnityEngine.Camera.main.fieldOfView);
            Press("scroll=-100");
            Assert.Equal(100f, UnityEngine.Camera.main.fieldOfView);

            // R restores the pose from when photo mode started and sets the field of view to 60.
            Press("R");
            AssertNear(start, Camera.position);
            AssertNear(forward, Camera.forward);
            Assert.Equal(60f, UnityEngine.Camera.main.fieldOfView);

            Plugin.Settings.MaxDistance.Value = 5f;
            // At 3 m/s, 120 frames would carry the camera 6 m back; it stops on the 5 m sphere
            // around the player instead.
            Hold("S", 120);
            Assert.Equal(5f, (Camera.position - NetworkSingleton<TextChannelManager>.I.MainPlayer.position).magnitude, 3);
        }

        [Fact]
        public void NameTagsKey_ShowsAndHidesBothPlayersTags()
        {
            LoadLobby();
            Press("F9");
            // Index 1 is the ui line; H lists both players' tags there, and pressing it again
            // empties the line.
            Assert.Equal("ui: PlayerNameTag, FriendNameTag", Press("H").Split('\n')[1]);
            Assert.Contains("[Name tags shown]", Line(2));
            Assert.Equal("ui: ", Press("H").Split('\n')[1]);
            Assert.Contains("[Name tags hidden]", Line(2));
        }

        [Fact]
        public void ChatKey_ShowsTheChatAloneToTypeIn()
        {
            LoadLobby();
            var tasks = MonoSingleton<TaskManager>.I;
            // The first GraphicRaycaster found; it is disabled while the chat is shown and enabled
            // again once the chat is hidden.
            var raycaster = UnityEngine.Object.FindObjectsByType<GraphicRaycaster>(FindObjectsInactive.Include, FindObjectsSortMode.None)[0];
            Press("F9");
            // While photo mode is on and the chat is hidden, Return does not start typing.
            Press("Return");
            Assert.False(tasks.IsWriting);

            Press("T");
            Assert.Equal("ui: MessageInputField, GlobalMessages, LocalMessages", Line(1));
            Assert.Contains("[Chat shown]", Line(2));
            Assert.False(raycaster.enabled);

            Press("Return");
            Assert.Equal("ui: MessageInputField (selected), GlobalMessages, LocalMessages", Line(1));
            // P and F9 typed into the chat neither take a photo (no shutter click is counted) nor
            // leave photo mode.
            Press("P");
            Press("F9");
            Assert.True(PhotoModeController.IsActive);
            Assert.Equal(0, MonoSingleton<SFXManager>.I.Clicks);
            // Escape ends typing only; photo mode stays on.
            Press("Escape");
            Assert.False(tasks.IsWriting);
            Assert.True(PhotoModeController.IsActive);

            // Clicking the input field selects it again, and the Escape below deselects it while
            // leaving it shown.
            Press("mouse=20,20 Mouse0");
            Assert.Contains("MessageInputField (selected)", Line(1));
            Press("Escape");
            Assert.Contains("MessageInputField,", Line(1));

            Press("T");
            Assert.Equal("ui: ", Line(1));
            Assert.Contains("[Chat hidden]", Line(2));
            Assert.True(raycaster.enabled);

            MonoSingleton<UIManager>.I.IsMessagePanelHidden = true;
            Assert.Contains("[Chat is minimised. Open it in the game first, then start photo mode.]", Press("T"));
            MonoSingleton<UIManager>.I.IsMessagePanelHidden = false;
            // Destroying the panel the plug-in reads through reflection triggers the "couldn't
            // find" path.
            UnityEngine.Object.Destroy((GameObject)AccessTools.Field(typeof(UIManager), "_messagePanelParent").GetValue(MonoSingleton<UIManager>.I));
            Assert.Contains("[Couldn't find the chat box. See the BepInEx log.]", Press("T"));
        }

        [Fact]
        public void HelpKey_AndRightClickOnTheIcon_ShowAndHideTheControls()
        {
            LoadLobby();
            Press("F9");
            // The controls panel starts shown, so the first F1 hides it and the second shows it
            // again.
            Assert.DoesNotContain("PHOTO MODE", Press("F1"));
            Assert.Contains("PHOTO MODE", Press("F1"));

            float yaw = Camera.rotation.eulerAngles.y;
            Press(OnIcon + " Mouse1");
            // A right-drag that starts on the icon must not turn the camera, so the yaw stays the
            // same.
            Hold(OnIcon + " Mouse1 look=30,0", 3);
            Assert.DoesNotContain("PHOTO MODE", Engine.Screen);
            Assert.Equal(yaw, Camera.rotation.eulerAngles.y);
            Assert.Contains("PHOTO MODE", ClickIcon("Mouse1"));
        }

        [Fact]
        public void CaptureKey_SavesNumberedPngsWithoutPanelsInTheShot()
        {
            string folder = Path.Combine(Path.GetTempPath(), "photomode-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("PHOTOMODE_TEST", folder);
            LoadLobby();
            // The leading and trailing spaces are trimmed and %PHOTOMODE_TEST% is expanded to the
            // temporary folder.
            Plugin.Settings.SaveFolder.Value = " %PHOTOMODE_TEST% ";
            Plugin.Settings.ResolutionMultiplier.Value = 2;
            Press("F9");

            // A photo name already on disk is skipped, and a second photo in the same second counts on.
            while (DateTime.Now.Millisecond > 500) Thread.Sleep(10);
            string stamp = Path.Combine(folder, "OnTogether_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
            Directory.CreateDirectory(folder);
            // An empty file takes the plain name, so the two photos must be saved as _2 and _3.
            File.WriteAllBytes(stamp + ".png", new byte[0]);
            // The gui line is empty in the capture frame, so no panels appear in the shot.
            Assert.Equal("gui: ", Press("P").Split('\n')[2]);
            Press("P");
            // Saving finishes after the frame; this polls for up to about 5 s until both files are
            // logged.
            for (int i = 0; i < 500 && !(Log.Contains(stamp + "_2.png") && Log.Contains(stamp + "_3.png")); i++) Thread.Sleep(10);
            Assert.Contains("[Saved OnTogether_", Press(""));
            var png = File.ReadAllBytes(stamp + "_2.png");
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
            // The PNG header stores width and height as big-endian integers at bytes 16–23: 0x0500
            // is 1280 and 0x02D0 is 720. With a multiplier of 2, that is twice a 640x360 screen.
            Assert.Equal(new byte[] { 0, 0, 5, 0, 0, 0, 2, 208 }, png.Skip(16).Take(8)); // 1280 x 720
            Assert.Contains($"Saved 1280x720 photo to {stamp}_3.png", Log);
            Assert.Equal(2, MonoSingleton<SFXManager>.I.Clicks);

            Plugin.Settings.ShutterSound.Value = false;
            Press("P");
            // Splitting on the message gives 4 parts once three saves have been logged.
            for (int i = 0; i < 500 && Log.Split("Saved 1280x720").Length < 4; i++) Thread.Sleep(10);
            Assert.Equal(2, MonoSingleton<SFXManager>.I.Clicks);

            // The folder path now points to an existing file, so saving fails with an IOException,
            // and photo mode stays on.
            Plugin.Settings.SaveFolder.Value = stamp + ".png";
            Press("P");
            Assert.Contains("[Couldn't take the photo. See the BepInEx log.]", Press(""));
            Assert.Contains("Couldn't take a photo: System.IO.IOException", Log);
            Assert.True(PhotoModeController.IsActive);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void Icon_ClickTogglesPhotoModeAndLeavesTheGamesSelection()
        {
            LoadLobby();
            Assert.Equal("gui: [] [Photo Mode (F9)]", Press(OnIcon).Split('\n')[2]);
            var eventSystem = EventSystem.current;
            var clock = UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .First(t => t.gameObject.name == "Clock").gameObject;
            // A game selection set here must still be selected after photo mode has been toggled
            // on and off by clicks.
            eventSystem.SetSelectedGameObject(clock);

            ClickIcon("Mouse0");
            Assert.True(PhotoModeController.IsActive);
            Assert.Equal("gui: [] [] [Photo Mode (F9)] [<b>PHOTO MODE</b>]", Line(2));
            ClickIcon("Mouse0");
            Assert.False(PhotoModeController.IsActive);
            Assert.Same(clock, eventSystem.currentSelectedGameObject);
            // A click elsewhere afterwards still reaches the game's EventSystem and clears the
            // selection.
            Press("mouse=300,200 Mouse0");
            Assert.Null(eventSystem.currentSelectedGameObject);

            Plugin.Settings.ToggleKey.Value = KeyCode.None;
            // With no toggle key, the label leaves out the key name.
            Assert.Equal("gui: [] [Photo Mode]", Press(OnIcon).Split('\n')[2]);
            Plugin.Settings.ShowIcon.Value = false;
            // With ShowIcon off, nothing is drawn and a click at the icon's spot does nothing.
            Assert.Equal("gui: ", ClickIcon("Mouse0").Split('\n')[2]);
            Assert.False(PhotoModeController.IsActive);
        }

        [Fact]
        public void ModCanvases_StayWhileTheGamesAreHidden()
        {
            LoadLobby();
            // A canvas flagged HideAndDontSave counts as another mod's UI; it stays shown while
            // the game's UI is hidden.
            var mod = new GameObject("ModPanel", typeof(RectTransform)) { hideFlags = HideFlags.HideAndDontSave };
            mod.AddComponent<Canvas>();
            new GameObject("ModButton", typeof(RectTransform)).transform.parent = mod.transform;
            Press("F9");
            Assert.Equal("ui: ModButton", Line(1));
        }

        [Fact]
        public void PanelStack_PlacesPanelsBelowThoseOfLowerOrder()
        {
            Hold("", 2);
            var size = new Vector2(100f, 40f);
            // Within one frame, both panels are placed at the top, y = 10.
            Assert.Equal(10f, PanelStack.Place("B", 1, size).y);
            Assert.Equal(10f, PanelStack.Place("A", 0, size).y);
            Engine.Frame("");
            // After a frame has passed, B (order 1) is placed below A: 10 + 40 height + 6 = 56.
            Assert.Equal(56f, PanelStack.Place("B", 1, size).y);
            Assert.Equal(10f, PanelStack.Place("A", 0, size).y);
        }
    }
}
