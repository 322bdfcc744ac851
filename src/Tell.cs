using HarmonyLib;
using UnityEngine;

namespace ExpressTrainToHell;

// The on-screen texts, all through one channel.
internal static class Tell
{
    /// <summary>
    /// The held text and the Time.time at which its hold ends.
    /// </summary>
    static string showing;
    static float until;

    // The text on screen right now, while it is still being held.
    internal static string ShowingNow =>
        showing != null && Time.time < until ? showing : null;

    // Say something and hold it for a while; Patches.HoldToldText keeps the channel on this
    // text until it runs out.
    internal static void Local(string text, float seconds = 3f)
    {
        // With no UI instance nothing is stored, so no hold is set.
        if (!ItemInfoUI.instance) return;
        showing = text;
        until = Time.time + seconds;
        ItemInfoUI.instance.ItemInfoText(null, text);
    }

    // Re-write a text that is still meant to be on screen.
    internal static void Tick()
    {
        // The held text only stays on screen if this runs regularly.
        var now = ShowingNow;
        if (now != null && ItemInfoUI.instance)
            ItemInfoUI.instance.ItemInfoText(null, now);
    }

}
