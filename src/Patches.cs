using System;
using HarmonyLib;
using UnityEngine;

namespace ExpressTrainToHell;

[HarmonyPatch]
internal static class Patches
{
    // While a text of ours is held, every other text for the item info line is dropped.
    [HarmonyPatch(typeof(ItemInfoUI), "ItemInfoText")]
    [HarmonyPrefix]
    static bool HoldToldText(string message)
    {
        // Returning false skips the original call. Tell's own rewrites of the held text still
        // pass.
        var held = Tell.ShowingNow;
        return held == null || message == held;
    }

    // The booth reads the level once the level has been generated.
    [HarmonyPatch(typeof(LevelGenerator), "GenerateDoneApply")]
    [HarmonyPostfix]
    static void LevelReady()
    {
        // A booth failure is logged and does not escape into level generation.
        try { Booth.LevelReady(); }
        catch (Exception e) { Plugin.Log.LogError("Booth: " + e); }
    }
}
