// The host's part, and no more: BepInEx's chainloader loads the plug-in, the game loads a lobby, and
// the Unity player runs one frame per line of standard input ("LINE*N" repeats it N times), printing
// Engine.Screen whenever it changes. At the end of input the player quits.
using System;
using System.Threading;
using PhotoMode;
using UnityEngine;

var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<Plugin>();

Lobby.Load();

string shown = null;
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.StartsWith('#')) continue;
    int star = line.LastIndexOf('*');
    int repeat = star < 0 ? 1 : int.Parse(line[(star + 1)..]);
    for (int i = 0; i < repeat; i++)
    {
        Engine.Frame(star < 0 ? line : line[..star]);
        if (Engine.Screen != shown) Console.WriteLine(shown = Engine.Screen);
        Thread.Sleep(16);
    }
}
Application.Quit();
