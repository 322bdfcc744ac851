using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExpressTrainToHell.Tests;

// The plug-in loaded once, as the loader does, with a settings file of its own; a new level per test.
static class World
{
    static StringWriter log;

    internal static void Level(bool finish = true, int seed = 1)
    {
        if (log == null)
        {
            var dir = Directory.CreateTempSubdirectory("ettH").FullName;
            File.WriteAllText(Path.Combine(dir, Plugin.Guid + ".cfg"), "[Booth]\nChancePerLevel = 1\nLampSeconds = 5\n");
            Console.SetOut(log = new StringWriter());
            Host.Boot(dir);
        }
        UnityEngine.Random.InitState(seed);
        Host.BuildLevel();
        if (finish) LevelGenerator.Instance.GenerateDoneApply();
        Loop.Frame();
    }

    // What was logged or shown since the last call.
    internal static string Said()
    {
        var s = log.ToString();
        log.GetStringBuilder().Clear();
        return s;
    }

    // A bare level: only a floor, and the given points in a line joined to each other.
    internal static void Bare(params Vector3[] points)
    {
        Loop.NewScene();
        new GameObject("Level Generator").AddComponent<LevelGenerator>();
        new GameObject("Item Info UI").AddComponent<ItemInfoUI>();
        Host.Box("Floor", new Vector3(-100f, -0.5f, -100f), new Vector3(100f, 0f, 100f));
        LevelPoint last = null;
        foreach (var p in points) last = Host.Point(p.x, p.z, null, last);
    }

    internal static int Booths => UnityEngine.Object.FindObjectsByType<Booth>(FindObjectsSortMode.None).Length;
    internal static GameObject Named(string name)
        => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == name)?.gameObject;
}
