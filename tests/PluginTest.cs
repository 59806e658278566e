using System;
using System.IO;
using UnityEngine;
using Xunit;

// The engine stand-in is global state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhotoMode.Tests
{
    /// <summary>
    /// Loads the plug-in as BepInEx does, with a fresh settings file and the log captured, and quits
    /// the player after each test.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        protected static readonly string ConfigPath =
            Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", Plugin.PluginGuid + ".cfg");

        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();

        protected PluginTest()
        {
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            Console.SetOut(TextWriter.Synchronized(_log));
        }

        protected string Log => _log.ToString();

        protected static void LoadPlugin()
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<Plugin>();
        }

        protected static void LoadLobby()
        {
            LoadPlugin();
            Lobby.Load();
            Engine.Frame("");
        }

        /// <summary>A frame with nothing held, so each key goes down anew, then a frame of the input; returns its screen.</summary>
        protected static string Press(string input)
        {
            Engine.Frame("");
            Engine.Frame(input);
            return Engine.Screen;
        }

        protected static void Hold(string input, int frames)
        {
            for (int i = 0; i < frames; i++) Engine.Frame(input);
        }

        /// <summary>Line 0: camera, 1: ui, 2: gui.</summary>
        protected static string Line(int line) => Engine.Screen.Split('\n')[line];

        public void Dispose()
        {
            Application.Quit();
            Console.SetOut(_console);
        }
    }
}
