/*
 * Exercises the ticket booth from level load to use: each test builds a level with World.Level,
 * advances time with Loop.Play or Loop.Frame, and reads the results through Host, World.Said and
 * the item info text. Settings are Plugin config entries, and a test that changes one sets it back
 * afterwards, so the next test still sees a chance of 1 and five seconds per lamp.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ExpressTrainToHell.Tests;

public class BoothTests
{
    /// <summary>
    /// The text on the item info panel, where booth prompts and told text end up.
    /// </summary>
    static string Shown => ItemInfoUI.instance.shown;

    /// <summary>
    /// Presses interact, then plays a tenth of a second so the booth has reacted before the caller
    /// asserts.
    /// </summary>
    static void Press()
    {
        SemiFunc.Press(InputKey.Interact);
        Loop.Play(0.1f);
    }

    [Fact]
    public void Loading_reads_the_settings_file_patches_and_registers_a_fixture()
    {
        World.Level(finish: false);
        Assert.Equal(1f, Plugin.Chance.Value);
        Assert.Equal(5f, Plugin.LampSeconds.Value);
        // Harmony must have prefixed ItemInfoText and postfixed GenerateDoneApply; the told-text
        // and placement tests below rely on these hooks.
        Assert.NotEmpty(Harmony.GetPatchInfo(typeof(ItemInfoUI).GetMethod("ItemInfoText")).Prefixes);
        Assert.NotEmpty(Harmony.GetPatchInfo(typeof(LevelGenerator).GetMethod("GenerateDoneApply")).Postfixes);

        // Single fails the test unless exactly one Booth is inactive, which is taken to be the
        // template.
        var template = Resources.FindObjectsOfTypeAll<Booth>().Single(b => !b.gameObject.activeInHierarchy).gameObject;
        // The template is set up as NotValuableObject and never as ValuableObject.
        Assert.Null(template.GetComponent<ValuableObject>());
        var fixture = template.GetComponent<NotValuableObject>();
        Assert.Equal("PhysAttribute Very Heavy", fixture.physAttributePreset.name);
        Assert.Equal("Durability Strong+", fixture.durabilityPreset.name);
        Assert.Equal("PhysAudio - Medium", fixture.audioPreset.name);
        Assert.False(fixture.hasHealth);
    }

    [Fact]
    public void Placing_puts_the_booth_on_a_bare_wall_nearest_the_truck_or_none_on_a_miss()
    {
        World.Level();
        var booth = Host.Booth.transform;
        // One step from the truck's room, in the hall, its back to a wall.
        Assert.Contains("1 steps from the truck's room", World.Said());
        Assert.InRange(booth.position.z, 5.5f, 9.5f);
        // A ray cast backward from 0.3 m up must hit a non-trigger collider within 0.1 m, so the
        // booth's back stands flush against a wall.
        Assert.True(Physics.Raycast(booth.position + Vector3.up * 0.3f, -booth.forward, out var wall, 0.1f, -1, QueryTriggerInteraction.Ignore));
        Assert.Contains("Hall Wall", wall.collider.name);

        // At a chance of 0 the roll never passes; the finally block puts 1 back even if the level
        // load throws.
        Plugin.Chance.Value = 0f;
        try { World.Level(); }
        finally { Plugin.Chance.Value = 1f; }
        Assert.Contains("isn't in this level (rolled 0.", World.Said());
        Assert.Equal(0, World.Booths);
    }

    [Fact]
    public void Placing_falls_back_to_standing_alone_and_says_when_there_is_no_room()
    {
        World.Level();
        // Placement is rerun by calling GenerateDoneApply directly on a bared level whose first
        // path point is flagged as the truck.
        World.Bare(new Vector3(0f, 0f, 0f), new Vector3(10f, 0f, 0f));
        LevelGenerator.Instance.LevelPathPoints[0].Truck = true;
        // The result is thrown away so the assertion after the next apply sees only what that run
        // said.
        World.Said();
        LevelGenerator.Instance.GenerateDoneApply();
        Assert.Contains("standing on its own", World.Said());
        Assert.Equal(1, World.Booths);

        World.Bare(new Vector3(0f, 0f, 0f), new Vector3(10f, 0f, 0f));
        // With the floor gone as well, there is nowhere to stand and the booth count must be 0.
        Object.DestroyImmediate(World.Named("Floor"));
        LevelGenerator.Instance.GenerateDoneApply();
        Assert.Contains("no room for the booth anywhere", World.Said());
        Assert.Equal(0, World.Booths);
    }

    [Fact]
    public void Standing_fast_nobody_lifts_moves_or_breaks_it()
    {
        World.Level();
        var booth = Host.Booth;
        var grab = booth.GetComponent<PhysGrabObject>();
        // Grab returns false and the rigidbody is kinematic, so players and physics can't shift
        // it.
        Assert.False(Host.Player.GetComponent<PhysGrabber>().Grab(grab));
        Assert.True(grab.rb.isKinematic);

        var at = booth.transform.position;
        // A hand-made move must be undone by the next frame.
        booth.transform.position += new Vector3(0.3f, 1f, 0f);
        Loop.Frame();
        Assert.Equal(at, booth.transform.position);

        booth.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject();
        Loop.Frame();
        // Unity's bool conversion is false for a destroyed object, so this asserts DestroyObject
        // left the booth in place.
        Assert.True(booth);
    }

    [Fact]
    public void Lamps_light_one_a_LampSeconds_and_four_flicker()
    {
        World.Level();
        var glow = Host.Booth.GetComponentInChildren<Light>();
        Assert.Equal(0, Host.LampsLit);
        // At five seconds a lamp, 5.2 s lights one, with the glow at 0.35; 15.3 s more (20.5 s in
        // all) lights the fourth, after which the intensity changes each frame.
        Loop.Play(5.2f);
        Assert.Equal(1, Host.LampsLit);
        Assert.Equal(0.35f, glow.intensity, 3);
        Loop.Play(15.3f);
        Assert.Equal(4, Host.LampsLit);
        var before = glow.intensity;
        Loop.Frame();
        Assert.NotEqual(before, glow.intensity);
    }

    [Fact]
    public void Found_by_a_player_who_sees_the_window_unless_a_wall_is_between()
    {
        World.Level();
        Host.FaceBooth();
        var booth = Host.Booth.transform;
        // Opposite corners of a box 1.3 to 1.4 m in front of the booth, 4 m wide and 3 m tall,
        // screening the window from the player.
        Vector3 a = booth.position + booth.forward * 1.3f - booth.right * 2f, b = booth.position + booth.forward * 1.4f + booth.right * 2f + Vector3.up * 3f;
        var wall = Host.Box("Screen", Vector3.Min(a, b), Vector3.Max(a, b));
        Loop.Play(1f);
        // While screened, no marker is added under the map.
        Assert.Equal(0, Map.Instance.transform.childCount);

        Object.DestroyImmediate(wall);
        Loop.Play(1f);
        Assert.Contains("the booth has been found", World.Said());
        Assert.Equal(1, Map.Instance.transform.childCount);
        Assert.NotNull(Host.Booth.GetComponent<MapCustom>().sprite);
    }

    [Fact]
    public void Tickets_heal_by_the_lamps_lit_and_clear_them()
    {
        World.Level();
        Host.FaceBooth();
        // With no lamp lit the prompt is the clerk's stare, and a press leaves health at 60.
        Loop.Play(0.2f);
        Assert.StartsWith("The clerk stares back", Shown);
        var health = Host.Player.playerHealth;
        Press();
        Assert.Equal(60, health.health);

        Loop.Play(5f);
        Assert.StartsWith("Take a ticket", Shown);
        // Just after holding something, a press is not for the booth.
        PhysGrabber.instance.grabbed = true;
        Loop.Frame();
        PhysGrabber.instance.grabbed = false;
        Press();
        Assert.Equal((60, 1), (health.health, Host.LampsLit));
        // The one lamp lit at 137 is still lit here, since the ignored press cleared nothing.
        Loop.Play(0.5f);

        // Heal by lamps lit, each case starting at 10 health: waits of 0, 10.3, 15.3 and 20.3 s
        // give 1 to 4 lamps, and the ticket clears them to 0.
        foreach (var (lit, heal) in new[] { (1, 20), (2, 40), (3, 25), (4, 25) })
        {
            health.health = 10;
            Loop.Play(lit == 1 ? 0f : lit * 5f + 0.3f);
            Assert.Equal(lit, Host.LampsLit);
            Press();
            Assert.Equal(10 + heal, health.health);
            Assert.Equal(0, Host.LampsLit);
            Assert.Equal(lit == 4 ? "Far off, a train's horn. Everyone feels better." : "A ticket for a train with no final destination.", Shown);
            Assert.Contains(Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None), s => s.clip.name == "train_sell");
        }
    }

    [Fact]
    public void Told_text_is_held_for_its_seconds_and_other_texts_dropped_meanwhile()
    {
        World.Level();
        // For 2 s other ItemInfoText calls are dropped; after 2.1 s one shows normally.
        Tell.Local("held", 2f);
        ItemInfoUI.instance.ItemInfoText(null, "other");
        Assert.Equal("held", Shown);
        Loop.Play(2.1f);
        ItemInfoUI.instance.ItemInfoText(null, "other");
        Assert.Equal("other", Shown);
    }

    [Fact]
    public void The_chat_command_places_a_booth_on_a_wall_near_the_player_or_says_there_is_none()
    {
        World.Level();
        Assert.True(DebugCommandHandler.instance.Run("/ticketbooth"));
        Assert.Matches(@"^Placed the ticket booth \d+ m away$", Shown);
        // The command's booth joins the level's own, making two.
        Assert.Equal(2, World.Booths);

        World.Bare(Vector3.zero);
        new GameObject("Player").AddComponent<PlayerAvatar>();
        // After baring the level and adding a fresh player, the command finds no wall and no booth
        // remains.
        Loop.Play(3.1f);
        DebugCommandHandler.instance.Run("/ticketbooth");
        Assert.Equal("No bare wall near you for the ticket booth", Shown);
        Assert.Equal(0, World.Booths);
    }
}
