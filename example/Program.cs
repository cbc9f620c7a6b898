// The host's part: starts the stand-in game, loads Selnovia as BepInEx does, starts a world
// and passes each line of standard input to the game console until the input ends.
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

Chainloader.LoadPlugin(typeof(Selnovia.Plugin));
GameHost.Boot();
PrefabManager.RaiseVanillaPrefabsAvailable();
GameHost.StartWorld();
Frames.Run(10);
string line;
while ((line = System.Console.In.ReadLine()) != null)
{
    Console.instance.TryRunCommand(line);
    Frames.Run(5);
}
