// Stand-in for the game (the host): the types and members that the plug-in calls, each with its plain
// effect, and the few pieces of its content that the plug-in builds on. Not the game itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

public class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    public string shown;
    void Awake() => instance = this;

    // The item info line; the host prints each new text.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemInfoText(object item, string message, bool enemy = false)
    {
        if (message == shown) return;
        shown = message;
        Console.WriteLine("[screen] " + message);
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public List<LevelPoint> LevelPathPoints = new();
    public bool Generated;
    void Awake() => Instance = this;

    // Finishes the level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateDoneApply() => Generated = true;
}

public class LevelPoint : MonoBehaviour
{
    public bool inStartRoom, Truck;
    public RoomVolume Room;
    public List<LevelPoint> ConnectedPoints = new();
}

public class RoomVolume : MonoBehaviour
{
    public bool Truck, Extraction;
    public Module Module;
}

public class Module : MonoBehaviour { }
public class ExtractionPoint : MonoBehaviour { }

public class TruckHealer : MonoBehaviour
{
    public static TruckHealer instance;
    void Awake() => instance = this;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new();
    void Awake() => instance = this;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isDisabled;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerLocalCamera localCamera;
    void Awake() => instance = this;
}

public class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100, maxHealth = 100;
    public void Heal(int healAmount, bool effect = true) => health = Mathf.Min(maxHealth, health + healAmount);

    // At 0 the player is dead.
    public void Hurt(int damage, bool savingGrace)
    {
        health = Mathf.Max(0, health - damage);
        if (health == 0) GetComponent<PlayerAvatar>().isDisabled = true;
    }
}

public class EnemyParent : MonoBehaviour { }

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;

    // At 0 the monster is gone.
    public void Hurt(int damage, Vector3 hurtDirection)
    {
        health -= damage;
        if (health <= 0) Destroy(GetComponentInParent<EnemyParent>().gameObject);
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public bool grabbed;
    public List<PhysGrabber> playerGrabbing = new();
    float grabDisabledUntil = -1f, indestructibleUntil = -1f;

    void Awake() => rb = GetComponent<Rigidbody>();

    public bool grabDisabled => Time.time < grabDisabledUntil;
    public bool indestructible => Time.time < indestructibleUntil;
    public void OverrideGrabDisable(float time) => grabDisabledUntil = Time.time + time;
    public void OverrideIndestructible(float time) => indestructibleUntil = Time.time + time;
    /// <summary>
    /// The time is ignored in this stub: the rigidbody stays kinematic from then on, while the
    /// game's override lasts only for the time given.
    /// </summary>
    public void OverrideKinematic(float time) { if (rb) rb.isKinematic = true; }
    /// <summary>
    /// These three do nothing in this stub, while the game applies the given torque strength,
    /// angular drag or mass for the time given.
    /// </summary>
    public void OverrideTorqueStrength(float strength, float time) { }
    public void OverrideAngularDrag(float drag, float time) { }
    public void OverrideMass(float mass, float time) { }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    // Breaks the object, unless it is held indestructible.
    public void DestroyObject()
    {
        var grab = GetComponent<PhysGrabObject>();
        if (!grab || !grab.indestructible) Destroy(gameObject);
    }
}

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public bool grabbed, isRotating;
    public PlayerAvatar playerAvatar;
    public Quaternion physRotation = Quaternion.identity;
    public Vector3 cameraRelativeGrabbedForward, cameraRelativeGrabbedUp;
    void Awake() => instance = this;

    // The player's grab: refused while the object has grabbing disabled.
    public bool Grab(PhysGrabObject target)
    {
        if (!target || target.grabDisabled) return false;
        grabbed = target.grabbed = true;
        target.playerGrabbing.Add(this);
        return true;
    }
}

public class ValuableObject : MonoBehaviour
{
    public PhysAttribute physAttributePreset;
    public PhysAudio audioPreset;
    public Durability durabilityPreset;
    public Value valuePreset;
    public ValuableVolume.Type volumeType;
}

public class NotValuableObject : MonoBehaviour
{
    public PhysAttribute physAttributePreset;
    public PhysAudio audioPreset;
    public Durability durabilityPreset;
    public bool hasHealth = true;
}

public class PhysAttribute : ScriptableObject { }
public class Durability : ScriptableObject { }
public class PhysAudio : ScriptableObject { }
public class Value : ScriptableObject { public float valueMin, valueMax; }
public class ValuableVolume : MonoBehaviour { public enum Type { Small, Medium, Big } }

public enum InputKey { Interact }

public static class SemiFunc
{
    static readonly Dictionary<InputKey, int> pressedOn = new();

    // This stand-in runs the game singleplayer, where the one player is the host.
    public static bool IsMultiplayer() => false;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer();
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => info.Sender == null || info.Sender.IsMasterClient;
    public static bool RunIsLevel() => LevelGenerator.Instance && LevelGenerator.Instance.Generated;

    // Inside the main camera's view, give or take the padding.
    public static bool OnScreen(Vector3 position, float paddWidth, float paddHeight)
    {
        var cam = CameraUtils.Instance && CameraUtils.Instance.MainCamera ? CameraUtils.Instance.MainCamera : Camera.main;
        if (!cam) return false;
        var v = cam.WorldToViewportPoint(position);
        return v.z > 0f && v.x >= -paddWidth && v.x <= 1f + paddWidth && v.y >= -paddHeight && v.y <= 1f + paddHeight;
    }

    public static LayerMask LayerMaskGetVisionObstruct() => ~(1 << 2);
    public static string InputDisplayReplaceTags(string text, string prefix, string suffix) => text.Replace("[interact]", prefix + "E" + suffix);

    // The host's part: the key goes down on the next frame.
    public static void Press(InputKey key) => pressedOn[key] = Time.frameCount + 1;
    public static bool InputDown(InputKey key) => pressedOn.TryGetValue(key, out var frame) && frame == Time.frameCount;
}

public class MapCustom : MonoBehaviour
{
    public bool autoAdd = true;
    public Sprite sprite;
    public Color color = Color.white;
    public float fadeAlpha;
    public GameObject mapCustomEntity;
    void Start() { if (autoAdd) Add(); }
    public void Add() => Map.Instance.Add(this);
}

public class Map : MonoBehaviour
{
    public static Map Instance;
    void Awake() => Instance = this;

    // An icon on the map for it.
    internal void Add(MapCustom custom)
    {
        custom.mapCustomEntity = new GameObject("Map Custom " + custom.name);
        custom.mapCustomEntity.transform.SetParent(transform, false);
    }
}

public class CameraUtils : MonoBehaviour
{
    public static CameraUtils Instance;
    public Camera MainCamera;
    void Awake() => Instance = this;
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup;
    void Awake() => instance = this;
}

public class SemiIconMaker : MonoBehaviour
{
    public Camera iconCamera;
    public RenderTexture renderTexture;
}

public class ItemGun : MonoBehaviour
{
    public GameObject muzzleFlashPrefab, bulletPrefab;
}

public class DebugCommandHandler
{
    public static DebugCommandHandler instance { get; } = new();
    readonly Dictionary<string, ChatCommand> commands = new();

    public class ChatCommand
    {
        public string Name, Description;
        public Action<bool, string[]> Execute;
        public bool DebugOnly;
        public ChatCommand(string name, string description, Action<bool, string[]> execute,
                           Func<bool, string, string[], List<string>> suggest = null, bool debugOnly = false)
        { Name = name; Description = description; Execute = execute; DebugOnly = debugOnly; }
    }

    public void Register(ChatCommand command) => commands[command.Name.ToLowerInvariant()] = command;

    // A typed line such as "/name arg": false when no command has that name.
    public bool Run(string line)
    {
        var words = line.TrimStart('/').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !commands.TryGetValue(words[0].ToLowerInvariant(), out var c)) return false;
        c.Execute(false, words.Skip(1).ToArray());
        return true;
    }
}

// The game's content that the plug-in loads: a valuable, the presets under the game's names, and a
// gun with a textured particle material.
public static class GameContent
{
    public static void Load()
    {
        if (Resources.Load<GameObject>("Valuables/04 Big/Valuable Manor Television")) return;
        // Prefabs wait on an inactive shelf, so none of them runs.
        var shelf = new GameObject("Game Content");
        shelf.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(shelf);
        GameObject Prefab(string path)
        {
            var g = new GameObject(path.Split('/').Last());
            g.transform.SetParent(shelf.transform, false);
            Resources.Add(path, g);
            return g;
        }
        T Preset<T>(string name) where T : ScriptableObject, new() { var p = ScriptableObject.CreateInstance<T>(); p.name = name; return p; }

        var tv = Prefab("Valuables/04 Big/Valuable Manor Television");
        tv.AddComponent<PhotonView>();
        tv.AddComponent<Rigidbody>().mass = 2f;
        tv.AddComponent<PhysGrabObject>();
        tv.AddComponent<PhysGrabObjectImpactDetector>();
        var v = tv.AddComponent<ValuableObject>();
        v.physAttributePreset = Preset<PhysAttribute>("PhysAttribute Medium");
        v.durabilityPreset = Preset<Durability>("Durability Fragile");
        v.audioPreset = Preset<PhysAudio>("PhysAudio - Medium");
        v.volumeType = ValuableVolume.Type.Big;
        Preset<PhysAttribute>("PhysAttribute Very Heavy");
        Preset<Durability>("Durability Strong+");
        var body = new GameObject("Television");
        body.transform.SetParent(tv.transform, false);
        body.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Television" };
        body.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Valuable Television" };
        var box = body.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.4f, 0f);
        box.size = new Vector3(1f, 0.8f, 0.6f);

        var gun = Prefab("Items/Item Gun Handgun");
        var flash = Prefab("Items/Effects/Muzzle Flash");
        gun.AddComponent<ItemGun>().muzzleFlashPrefab = flash;
        var fx = new Material(Shader.Find("Particles/Standard Unlit")) { name = "Muzzle Flash", renderQueue = 3000 };
        fx.SetTexture("_MainTex", new Texture2D(1, 1) { name = "Muzzle Flash" });
        fx.SetColor("_Color", new Color(1f, 0.8f, 0.4f));
        fx.SetFloat("_DstBlend", 1f);
        flash.AddComponent<ParticleSystemRenderer>().sharedMaterial = fx;
    }
}
