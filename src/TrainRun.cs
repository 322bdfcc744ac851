using System.Collections.Generic;
using UnityEngine;

namespace ExpressTrainToHell;

// The train that the booth sends down a straight run: the horn, then the engine and its cars.
internal static class TrainRun
{
    private const string EngineMesh = "train_engine";
    private const string CarMesh = "train_car";
    private const string GlowMesh = "train_glow";
    private const string HornSound = "train_horn";
    private const string RunSound = "train_run";

    /// <summary>
    /// Lengths along the run and the gap between pieces, and the space every piece fills, in
    /// metres. With four cars the train is 7 + 4 × (0.6 + 6) = 33.4 long.
    /// </summary>
    internal const float EngineLength = 7f, CarLength = 6f, Gap = 0.6f, Width = 1.8f, Height = 2.6f;

    internal static Material bodyMat, glowMat, smokeMat;
    internal static AudioClip horn, rumble;

    // Loads what a run needs once, so that a run only puts the pieces together.
    internal static void Warm()
    {
        // A destroyed material fails the test, and everything is loaded again.
        if (bodyMat && glowMat) return;
        Assets.LoadMesh(EngineMesh);
        Assets.LoadMesh(CarMesh);
        Assets.LoadMesh(GlowMesh);
        bodyMat = Assets.Metal(
            Assets.MakeMaterial(Booth.baseMaterial, "Express Train to Hell Train", Assets.LoadCompressed("train_albedo"), 0.3f),
            Assets.LoadCompressed("train_normal", true), 0.6f, 0.3f);
        // The windows and lamps take their colours from the palette and glow with them.
        glowMat = Assets.GlowingPalette(Booth.baseMaterial, "Express Train to Hell Windows", Assets.LoadPalette("train_palette"), 2f);
        smokeMat = EffectMaterials.GetEffectMaterial("train_smoke");
        horn = Assets.LoadSound(HornSound);
        rumble = Assets.LoadSound(RunSound);
    }

    // On every client: the horn at once, the train itself WarningSeconds later.
    internal static void Start(Vector3 from, Vector3 to, bool isFound)
    {
        Warm();
        var run = new GameObject("ExpressTrain Run");
        var dir = to - from;
        dir.y = 0f;
        run.transform.SetPositionAndRotation(from, Quaternion.LookRotation(dir));
        Assets.Play(horn, run.transform, Plugin.Volume.Value, 60f);
        run.AddComponent<Train>().Set(dir.magnitude, isFound);
        Plugin.Log.LogInfo("Express Train to Hell: a horn down the corridor; the train follows in "
            + Plugin.WarningSeconds.Value.ToString("0.#") + " s.");
    }

    internal static GameObject Piece(Transform run, int i)
    {
        var piece = new GameObject(i == 0 ? "Engine" : "Car " + i);
        piece.transform.SetParent(run, false);
        Booth.Part(piece.transform, "Body", i == 0 ? EngineMesh : CarMesh, bodyMat, 0);
        Booth.Part(piece.transform, "Windows", GlowMesh, glowMat, 0);
        return piece;
    }
}

/// <summary>
/// One run, on the run's own object: it stands at 'from' facing 'to', so the pieces move along
/// its forward. Destroyed with everything on it once the last car is past 'to'.
/// </summary>
internal class Train : MonoBehaviour
{
    private float length, wait, nose;
    private bool isFound;
    /// The stretch of the run inside kept places, where the train harms nothing.
    private float keptFrom, keptTo;
    private readonly List<(Transform piece, float front, float length)> pieces = new();
    private readonly HashSet<Object> struck = new();

    internal void Set(float runLength, bool found)
    {
        length = runLength;
        isFound = found;
        wait = Plugin.WarningSeconds.Value;
        Track.Across(Track.Keep(), transform.position, transform.forward, 0f, length, out keptFrom, out keptTo);
    }

    private void Update()
    {
        if (pieces.Count == 0)
        {
            if ((wait -= Time.deltaTime) <= 0f) Arrive();
            return;
        }

        nose += Plugin.Speed.Value * Time.deltaTime;
        var (_, lastFront, lastLength) = pieces[pieces.Count - 1];
        if (nose - lastFront - lastLength > length)
        {
            Plugin.Log.LogInfo("Express Train to Hell: the train has gone by.");
            Destroy(gameObject);
            return;
        }
        foreach (var (piece, front, pieceLength) in pieces)
        {
            piece.localPosition = Vector3.forward * (nose - front - pieceLength / 2f);
            Strike(piece, nose - front, pieceLength);
        }
    }

    private void Arrive()
    {
        // The engine's nose starts at 'from'; each car follows a gap behind the piece before it.
        var front = 0f;
        for (int i = 0; i <= Plugin.Cars.Value; i++)
        {
            var pieceLength = i == 0 ? TrainRun.EngineLength : TrainRun.CarLength;
            pieces.Add((TrainRun.Piece(transform, i).transform, front, pieceLength));
            front += pieceLength + TrainRun.Gap;
        }
        var engine = pieces[0].piece;
        var smoke = new GameObject("Smoke");
        smoke.transform.SetParent(engine, false);
        smoke.transform.localPosition = new Vector3(0f, TrainRun.Height, TrainRun.EngineLength / 3f);
        smoke.AddComponent<ParticleSystemRenderer>().sharedMaterial = TrainRun.smokeMat;
        // The rumble rides on the engine and goes with it.
        Assets.Loop(TrainRun.rumble, engine, Plugin.Volume.Value, 30f);
        Plugin.Log.LogInfo("Express Train to Hell: the train is coming, an engine and " + Plugin.Cars.Value + " cars.");
    }

    // Whatever the piece's space holds now: each client hurts its own player, the host the
    // monsters and, once the booth is found, the valuables. Each only once a run.
    private void Strike(Transform piece, float head, float pieceLength)
    {
        if (head > keptFrom && head - pieceLength < keptTo) return;
        var centre = piece.position + Vector3.up * (TrainRun.Height / 2f);
        var half = new Vector3(TrainRun.Width, TrainRun.Height, pieceLength) / 2f;
        foreach (var c in Physics.OverlapBox(centre, half, transform.rotation, ~0, QueryTriggerInteraction.Collide))
        {
            var player = c.GetComponentInParent<PlayerAvatar>();
            if (player && player == PlayerAvatar.instance && !player.isDisabled && player.playerHealth && struck.Add(player))
            {
                Plugin.Log.LogInfo("Express Train to Hell: the train ran through you.");
                player.playerHealth.Hurt(Plugin.PlayerDamage.Value, false);
            }
            if (!SemiFunc.IsMasterClientOrSingleplayer()) continue;

            var monster = c.GetComponentInParent<EnemyParent>();
            var health = monster ? monster.GetComponentInChildren<EnemyHealth>() : null;
            if (health && struck.Add(monster))
            {
                Plugin.Log.LogInfo("Express Train to Hell: the train ran through " + monster.name + ".");
                health.Hurt(Plugin.MonsterDamage.Value, transform.forward);
            }

            var loot = c.GetComponentInParent<ValuableObject>();
            var impact = loot ? loot.GetComponent<PhysGrabObjectImpactDetector>() : null;
            if (isFound && Plugin.BreaksValuables.Value && impact && struck.Add(loot))
            {
                Plugin.Log.LogInfo("Express Train to Hell: the train smashed " + loot.name + ".");
                impact.DestroyObject();
            }
        }
    }
}
