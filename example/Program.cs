// The start: the plug-in in one small level, played by the lines typed on standard input:
//   wait SECONDS | look | use | /NAME ARGS
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

Host.Boot(Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"));
Host.BuildLevel();
new GameObject("Watcher").AddComponent<Watcher>();
LevelGenerator.Instance.GenerateDoneApply();
Loop.Frame();

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    var words = line.Split(' ', 2);
    if (words[0] == "") continue;
    Console.WriteLine("> " + line);
    if (words[0] == "wait" && words.Length > 1 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)) Loop.Play(seconds);
    else if (words[0] == "look" && Host.Booth) Host.FaceBooth();
    else if (words[0] == "look") Console.WriteLine("There is no booth in this level.");
    else if (words[0] == "use") SemiFunc.Press(InputKey.Interact);
    else if (words[0].StartsWith("/")) { if (!DebugCommandHandler.instance.Run(line)) Console.WriteLine("No such command."); }
    else Console.WriteLine("Say: wait SECONDS, look, use or /NAME ARGS.");
    Loop.Play(0.2f);
}

// Prints what the player would see change: the lamps, the player's health, the booth on the map.
class Watcher : MonoBehaviour
{
    int lamps, health = -1;
    bool mapped;

    void Update()
    {
        var lit = Host.LampsLit;
        if (lit != lamps) Console.WriteLine("[booth] lamps lit: " + (lamps = lit));
        if (Host.Player.playerHealth.health != health)
            Console.WriteLine("[player] health " + (health = Host.Player.playerHealth.health) + (Host.Player.isDisabled ? ", dead" : ""));
        if (!mapped && Map.Instance.transform.childCount > 0) { mapped = true; Console.WriteLine("[map] the booth is on the map"); }
    }
}
