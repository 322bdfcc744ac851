/*
 * Tests the express train: its arrival after the fourth lamp, what one run does to players,
 * monsters and valuables, and how Track.Choose picks a straight run. The choosing tests build
 * their own floor of two parallel point lines and seed Unity's Random so picks repeat.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ExpressTrainToHell.Tests;

public class TrainTests
{
    /// <summary>
    /// Ends of the test level's straight corridor at z = 12, 58 m apart; a run goes from one toward
    /// the other.
    /// </summary>
    static readonly Vector3 From = new(-4f, 0f, 12f), To = new(54f, 0f, 12f);

    [Fact]
    public void The_train_comes_the_interval_after_the_fourth_lamp_and_the_lamps_clear()
    {
        World.Level();
        Loop.Play(20.3f);
        Assert.Equal(4, Host.LampsLit);
        World.Said();
        // 20.3 s lights four lamps; five seconds more is the interval, after which the train is
        // placed and the lamps read 0.
        Loop.Play(5f);
        Assert.Equal(0, Host.LampsLit);
        var run = World.Named("ExpressTrain Run").transform;
        // Down the corridor, one way or the other.
        Assert.Contains(run.position, new[] { From, To });
        // Facing +x from From and −x from To, within 2 degrees.
        Assert.Equal(0f, Vector3.Angle(run.forward, run.position == From ? Vector3.right : -Vector3.right), 2);

        // With no straight run the host says so, and the lamps clear all the same.
        LevelGenerator.Instance.LevelPathPoints.RemoveRange(1, LevelGenerator.Instance.LevelPathPoints.Count - 1);
        // Only the first path point is left; 25.3 s covers lighting four lamps again plus the
        // interval.
        Loop.Play(25.3f);
        Assert.Equal(0, Host.LampsLit);
        Assert.Contains("no straight run for the train this time", World.Said());
    }

    [Fact]
    public void A_run_sounds_the_horn_then_drives_through_once_and_leaves_nothing()
    {
        World.Level();
        var player = Host.Player;
        player.transform.position = new Vector3(12f, 0f, 12f);
        // High health keeps both alive so the hit shows: the player goes 250 to 150, the monster
        // 400 to 250.
        player.playerHealth.maxHealth = player.playerHealth.health = 250;
        var monster = Host.Monster.GetComponentInChildren<EnemyHealth>();
        monster.health = 400;

        TrainRun.Start(From, To, false);
        Assert.Contains(Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None), s => s.clip.name == "train_horn");
        // The horn sounds first; the engine appears between 3.9 s and 5 s in.
        Loop.Play(3.9f);
        Assert.Null(World.Named("Engine"));
        Loop.Play(1.1f);
        var engine = World.Named("Engine").transform;
        var at = engine.position.x;
        Loop.Play(1f);
        // One second moves the engine Speed metres along x, compared to one decimal place.
        Assert.Equal(Plugin.Speed.Value, engine.position.x - at, 1);
        var run = World.Named("ExpressTrain Run").transform;
        Assert.Equal(Plugin.Cars.Value, Enumerable.Range(0, run.childCount).Count(i => run.GetChild(i).name.StartsWith("Car ")));

        Loop.Play(8f);
        Assert.Equal((150, 250), (player.playerHealth.health, monster.health));
        // Not found yet: the valuable stays.
        Assert.True(Host.Valuable);
        Assert.Null(World.Named("ExpressTrain Run"));
    }

    [Fact]
    public void Valuables_break_only_once_found_with_BreaksValuables_and_never_in_a_kept_stretch()
    {
        // Cases as (found, breaks, kept, smashed): with BreaksValuables off nothing breaks; on, an
        // extraction point at x 20 keeps its stretch, otherwise the valuable is smashed.
        foreach (var (found, breaks, kept, smashed) in new[] { (true, false, false, false), (true, true, true, false), (true, true, false, true) })
        {
            World.Level();
            Plugin.BreaksValuables.Value = breaks;
            if (kept) new GameObject("Extraction Point").AddComponent<ExtractionPoint>().transform.position = new Vector3(20f, 0f, 12f);
            Host.Player.transform.position = new Vector3(20f, 0f, 11.5f);
            TrainRun.Start(From, To, found);
            Loop.Play(12f);
            Plugin.BreaksValuables.Value = true;
            Assert.Equal(smashed, !Host.Valuable);
            // In a kept stretch the player keeps 60 health; otherwise health is 0 and the player
            // disabled.
            Assert.Equal(kept ? 60 : 0, Host.Player.playerHealth.health);
            Assert.Equal(!kept, Host.Player.isDisabled);
        }
    }

    // Two straight lines of points, far apart on one open floor: a along z = 0, b along z = 40.
    static (Vector3, Vector3) Lines(bool bTwoRooms)
    {
        World.Bare();
        // Line a puts points 0 to 2 in room 0 and 3 to 4 in room 1; line b does the same in rooms
        // 2 and 3, or stays in room 2 without bTwoRooms.
        var rooms = Enumerable.Range(0, 4).Select(i => new GameObject("Room " + i).AddComponent<RoomVolume>()).ToArray();
        LevelPoint a = null, b = null;
        for (var i = 0; i < 5; i++)
        {
            // Points 6 m apart from x 0 to 24, each given the previous point on its line.
            a = Host.Point(i * 6f, 0f, rooms[i / 3], a);
            b = Host.Point(i * 6f, 40f, rooms[bTwoRooms ? 2 + i / 3 : 2], b);
        }
        new GameObject("Game Director").AddComponent<GameDirector>();
        // The middle of each line, where tests put players.
        return (new Vector3(12f, 0f, 0f), new Vector3(12f, 0f, 40f));
    }

    static PlayerAvatar At(Vector3 p)
    {
        var avatar = new GameObject("Player").AddComponent<PlayerAvatar>();
        avatar.transform.position = p;
        GameDirector.instance.PlayerList.Add(avatar);
        return avatar;
    }

    /// <summary>
    /// Which line was picked, by the origin's z; Value throws if Choose returned null.
    /// </summary>
    static float LineZ((Vector3 origin, Vector3 target)? run) => run.Value.origin.z;

    // The line picked, under eight seeds.
    static float[] Picks(bool found)
        => Enumerable.Range(0, 8).Select(seed => { Random.InitState(seed); return LineZ(Track.Choose(found)); }).ToArray();

    [Fact]
    public void Choosing_before_found_takes_the_first_run_clear_of_players_else_the_farthest()
    {
        var (a, b) = Lines(true);
        var player = At(a);
        // With the player on line a, line b, 40 m away, is picked under every seed.
        Assert.All(Picks(false), z => Assert.Equal(40f, z));
        // 20 m from one line and 60 from the other: both are clear, and whichever comes first goes.
        player.transform.position = a - new Vector3(0f, 0f, 20f);
        Assert.Contains(0f, Picks(false));

        // Both within 14 m of a player: the one whose nearest player is farther.
        player.transform.position = a + new Vector3(0f, 0f, 5f);
        // Both lines have a player within 14 m (5 m from a, 10 m from b); b's nearest is farther,
        // so b always wins.
        At(b + new Vector3(0f, 0f, 10f));
        Assert.All(Picks(false), z => Assert.Equal(40f, z));
    }

    [Fact]
    public void Choosing_once_found_leans_to_runs_near_a_player_by_NearPlayerBias()
    {
        var (a, _) = Lines(true);
        At(a);
        int NearA(float bias)
        {
            Plugin.NearPlayerBias.Value = bias;
            Random.InitState(7);
            // Seed 7 makes the counts repeat: bias 0 picks line a about half of 300 times, bias 5
            // picks it 230 to 290.
            return Enumerable.Range(0, 300).Count(_ => LineZ(Track.Choose(true)) == 0f);
        }
        Assert.InRange(NearA(0f), 110, 190);
        Assert.InRange(NearA(5f), 230, 290);
        Plugin.NearPlayerBias.Value = 1f;
    }

    [Fact]
    public void Choosing_prefers_two_rooms_and_never_runs_by_the_truck_or_an_extraction_point()
    {
        Lines(false);
        // Line b sits in one room, so line a, spanning two, is always chosen.
        Assert.All(Picks(false), z => Assert.Equal(0f, z));

        var (a, _) = Lines(true);
        new GameObject("Extraction Point").AddComponent<ExtractionPoint>().transform.position = a;
        // The extraction point rules out line a and the truck on b's last point rules out b, so
        // nothing is chosen.
        LevelGenerator.Instance.LevelPathPoints[^1].Truck = true;
        Assert.Null(Track.Choose(true));

        World.Bare(Vector3.zero);
        // A level bared to one point has no run at all.
        Assert.Null(Track.Choose(true));
    }
}
