using UnityEngine;

namespace ExpressTrainToHell;

internal static partial class Loot
{
    // The preset Feel's table holds under that key, or null, so that Feel keeps the one there is.
    static T FindPreset<T>(string key, GameObject go) where T : Object
    {
        if (presets.TryGetValue(key, out var found) && found is T preset) return preset;
        Plugin.Log.LogWarning(go.name + ": no \"" + key + "\" in the game, keeping its own.");
        return null;
    }
}
