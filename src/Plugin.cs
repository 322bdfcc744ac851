/*
 * Sets up the plugin once at load in Awake: it keeps the logger, binds every setting under the
 * Booth, Tickets and Train sections, patches the game through Patches, builds and registers the
 * ticket booth, and adds a debug-only chat command. The settings are bound before the patching and
 * the booth build, so any code those steps reach finds them already set.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;

namespace ExpressTrainToHell;

/// <summary>
/// Guid also serves as the Harmony instance id in Awake.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "galletia.expresstraintohell";
    public const string Name = "ExpressTrainToHell";
    public const string Version = "1.0.2";

    /// <summary>
    /// Shared by the other classes for their log lines; it is set first in Awake, so anything
    /// logging before Awake would find it null.
    /// </summary>
    internal static ManualLogSource Log;
    internal static ConfigEntry<float> Chance, LampSeconds, WarningSeconds, Speed, NearbyRange,
                                       Volume, NearPlayerBias;
    internal static ConfigEntry<int> Cars, PlayerDamage, MonsterDamage, Heal1, Heal2, HealShared;
    internal static ConfigEntry<bool> BreaksValuables;

    void Awake()
    {
        Log = Logger;

        // The range clamps the setting to 0 to 1, where 0 means the booth never appears.
        Chance         = Config.Bind("Booth", "ChancePerLevel", 0.35f,
                             new ConfigDescription("Chance the ticket booth turns up in a level, in one of the first rooms past the truck.",
                                                   new AcceptableValueRange<float>(0f, 1f)));

        LampSeconds    = Config.Bind("Booth", "LampSeconds", 30f,
                             "Seconds between its lamps lighting (Lob Corp: 30). Four lit, and the next time the train comes instead.");

        Heal1          = Config.Bind("Tickets", "HealOneLamp", 20,
                             "Health a ticket gives the one who takes it, with one lamp lit.");
        Heal2          = Config.Bind("Tickets", "HealTwoLamps", 40,
                             "Health a ticket gives the one who takes it, with two lamps lit.");
        HealShared     = Config.Bind("Tickets", "HealThreeOrFourLamps", 25,
                             "Health a ticket gives, with three lamps lit, to everyone near the booth; with four, to every player.");
        NearbyRange    = Config.Bind("Tickets", "NearbyRange", 15f,
                             "How near the booth counts as near, for three lamps.");

        // The range clamps this to 0 to 8 cars; the default of 4 plus the engine makes five
        // pieces.
        Cars           = Config.Bind("Train", "Cars", 4,
                             new ConfigDescription("Cars behind the engine (Lob Corp: four, five pieces in all).",
                                                   new AcceptableValueRange<int>(0, 8)));
        Speed          = Config.Bind("Train", "Speed", 16f,
                             "How fast it runs, in metres a second.");
        WarningSeconds = Config.Bind("Train", "WarningSeconds", 4f,
                             "Seconds between its horn and the train itself.");
        PlayerDamage   = Config.Bind("Train", "PlayerDamage", 100,
                             "Damage to a player it runs through.");
        MonsterDamage  = Config.Bind("Train", "MonsterDamage", 150,
                             "Damage to a monster it runs through.");
        BreaksValuables = Config.Bind("Train", "BreaksValuables", true,
                             "Whether it smashes valuables it runs through (never before anyone has found the booth).");

        // The range keeps the bias between 0, meaning no preference, and 5.
        NearPlayerBias = Config.Bind("Train", "NearPlayerBias", 1f,
                             new ConfigDescription("Once the booth has been found: how much likelier the train picks a corridor passing right by a player (1 = twice as likely, fading to normal 25 m away; 0 = no preference).",
                                                   new AcceptableValueRange<float>(0f, 5f)));
        Volume         = Config.Bind("Train", "Volume", 1f,
                             new ConfigDescription("Loudness of its sounds.",
                                                   new AcceptableValueRange<float>(0f, 2f)));

        // Only the patch methods declared in Patches are applied.
        new Harmony(Guid).PatchAll(typeof(Patches));

        // A failed build is logged rather than thrown, so Awake still goes on to register the chat
        // command.
        try { Booth.BuildAndRegister(); }
        catch (System.Exception e) { Log.LogError("Could not add the ticket booth: " + e); }

        // Places a booth by hand, from chat; it says itself when there is no booth to place.
        Commands.RegisterCommand(new DebugCommandHandler.ChatCommand("ticketbooth",
            "Places the ticket booth on a bare wall near you.",
            (isDebugConsole, args) => Tell.Local(Booth.SpawnForTest()), suggest: null, debugOnly: true));
    }
}
