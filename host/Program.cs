// The host's part and no more, as the game and the mod loader do it: start the stand-in game with
// its base content, load the plug-in the way BepInEx does (a GameObject and AddComponent), raise
// Jotunn's vanilla-prefabs event once the base content exists, put the local player in the world,
// then hand each line of standard input to the game's console with the frame loop running between
// lines. It ends at the end of input.
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

GameWorld.Start();

var mod = Assembly.Load("GreydwarfSorter");
var pluginType = mod.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract);
new GameObject("BepInEx_Manager").AddComponent(pluginType);

PrefabManager.Instance.RaiseVanillaPrefabsAvailable();
GameWorld.SpawnLocalPlayer(GameWorld.PlayerStart);
FrameLoop.Run(1f);

string line;
while ((line = System.Console.In.ReadLine()) != null)
{
    if (line.Trim().Length == 0) continue;
    Console.instance.TryRunCommand(line);
    FrameLoop.Run(1f);
}
