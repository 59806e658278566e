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
        private const string OnIcon = "mouse=616,24";

        private static Transform Camera => UnityEngine.Camera.main.transform;

        /// <summary>The click is seen in OnGUI and acted on in the next frame's Update.</summary>
        private static string ClickIcon(string button)
        {
            Press(OnIcon + " " + button);
            Engine.Frame(OnIcon);
            return Engine.Screen;
        }

        private static void AssertNear(Vector3 expected, Vector3 actual) =>
            Assert.True((expected - actual).magnitude < 0.01f, $"expected {expected}, was {actual}");

        [Fact]
        public void ToggleKey_HidesTheGameAndEscapeGivesItBack()
        {
            LoadLobby();
            string before = Press("");
            Assert.Contains("Clock", Line(1));

            Press("F9");
            Assert.Equal("ui: ", Line(1));
            Assert.Contains("[<b>PHOTO MODE</b>]", Line(2));
            Assert.False(Camera.GetComponent<CinemachineBrain>().enabled);
            Hold("Mouse1 look=20,5 W scroll=1", 10);

            Press("Escape");
            Assert.Equal(before, Engine.Screen);
            Assert.True(Camera.GetComponent<CinemachineBrain>().enabled);
            Assert.Contains("Photo mode on.", Log);
            Assert.Contains("Photo mode off.", Log);

            // A lobby reload while on leaves photo mode, and it starts again in the new lobby.
            Press("F9");
            Lobby.Load();
            Press("");
            Assert.False(PhotoModeController.IsActive);
            Assert.Contains("Clock", Line(1));
            Press("F9");
            Assert.Equal("ui: ", Line(1));
        }
    }
}
