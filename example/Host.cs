// The host's part, done as the game and its mod loader would: the plug-in loaded, one small level
// built from the stand-ins, and the player moved about in it.
using System.Linq;
using UnityEngine;

public static class Host
{
    public static PlayerAvatar Player;
    public static GameObject Monster, Valuable;

    // Loads the plug-in as the loader does, with its settings file in that folder.
    public static void Boot(string configFolder)
    {
        BepInEx.Paths.ConfigPath = configFolder;
        GameContent.Load();
        var manager = new GameObject("BepInEx Manager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<ExpressTrainToHell.Plugin>();
    }

    public static GameObject Box(string name, Vector3 min, Vector3 max, bool trigger = false)
    {
        var g = new GameObject(name);
        g.transform.position = (min + max) * 0.5f;
        var box = g.AddComponent<BoxCollider>();
        box.size = max - min;
        box.isTrigger = trigger;
        return g;
    }

    // A room's volume, and its floor with walls around it; each gap is a doorway (side, from, to).
    public static RoomVolume Room(string name, float x0, float z0, float x1, float z1, params (char side, float from, float to)[] doors)
    {
        Box(name + " Floor", new Vector3(x0 - 0.5f, -0.5f, z0 - 0.5f), new Vector3(x1 + 0.5f, 0f, z1 + 0.5f));
        // Each wall runs the length of its side, broken by the doorways on that side.
        void Wall(char side, float a, float b)
        {
            var from = a;
            foreach (var d in doors.Where(d => d.side == side).OrderBy(d => d.from).Append((side: side, from: b, to: b)))
            {
                if (d.from > from)
                    Box(name + " Wall", side switch
                    {
                        'S' => new Vector3(from, 0f, z0 - 0.5f), 'N' => new Vector3(from, 0f, z1),
                        'W' => new Vector3(x0 - 0.5f, 0f, from), _ => new Vector3(x1, 0f, from),
                    }, side switch
                    {
                        'S' => new Vector3(d.from, 4f, z0), 'N' => new Vector3(d.from, 4f, z1 + 0.5f),
                        'W' => new Vector3(x0, 4f, d.from), _ => new Vector3(x1 + 0.5f, 4f, d.from),
                    });
                from = d.to;
            }
        }
        Wall('S', x0 - 0.5f, x1 + 0.5f); Wall('N', x0 - 0.5f, x1 + 0.5f); Wall('W', z0, z1); Wall('E', z0, z1);
        var volume = Box(name, new Vector3(x0, 0f, z0), new Vector3(x1, 4f, z1), true).AddComponent<RoomVolume>();
        volume.Module = volume.gameObject.AddComponent<Module>();
        return volume;
    }

    public static LevelPoint Point(float x, float z, RoomVolume room, LevelPoint joined = null)
    {
        var p = new GameObject("Level Point").AddComponent<LevelPoint>();
        p.transform.position = new Vector3(x, 0f, z);
        p.Room = room;
        if (joined) { p.ConnectedPoints.Add(joined); joined.ConnectedPoints.Add(p); }
        LevelGenerator.Instance.LevelPathPoints.Add(p);
        return p;
    }

    // The level, unfinished: the truck's room, a hall, a long straight corridor east, a room at its
    // end and the extraction room off that; a monster and a valuable in the corridor; the player in
    // the truck with a camera and less than full health.
    public static void BuildLevel()
    {
        Loop.NewScene();
        new GameObject("Level Generator").AddComponent<LevelGenerator>();
        new GameObject("Game Director").AddComponent<GameDirector>();
        new GameObject("Map").AddComponent<Map>();
        new GameObject("Item Info UI").AddComponent<ItemInfoUI>();

        var truck = Room("Truck", -5f, -5f, 5f, 5f, ('N', -1.5f, 1.5f));
        truck.Truck = true;
        new GameObject("Truck Healer").AddComponent<TruckHealer>().transform.position = new Vector3(-3f, 0f, -3f);
        var hall = Room("Hall", -1.5f, 5.5f, 1.5f, 9f, ('S', -1.5f, 1.5f), ('N', -1.5f, 1.5f));
        var lobby = Room("Lobby", -4f, 9.5f, 4f, 14.5f, ('S', -1.5f, 1.5f), ('E', 10.5f, 13.5f));
        var corridor = Room("Corridor", 4.5f, 10.5f, 44f, 13.5f, ('W', 10.5f, 13.5f), ('E', 10.5f, 13.5f));
        var end = Room("End Room", 44.5f, 4f, 54f, 20f, ('W', 10.5f, 13.5f), ('S', 47f, 51f));
        var extraction = Room("Extraction", 46f, -3f, 52f, 3.5f, ('N', 47f, 51f));
        extraction.Extraction = true;
        new GameObject("Extraction Point").AddComponent<ExtractionPoint>().transform.position = new Vector3(49f, 0f, 0f);

        var p = Point(0f, 0f, truck);
        p.Truck = p.inStartRoom = true;
        p = Point(0f, 12f, lobby, Point(0f, 7f, hall, p));
        for (var x = 9f; x < 44f; x += 6f) p = Point(x, 12f, corridor, p);
        Point(49f, 0f, extraction, Point(49f, 6f, end, Point(49f, 12f, end, p)));

        Monster = new GameObject("Monster");
        Monster.AddComponent<EnemyParent>();
        var body = Box("Monster Body", new Vector3(29.6f, 0f, 11.6f), new Vector3(30.4f, 1.8f, 12.4f));
        body.AddComponent<EnemyHealth>();
        body.transform.SetParent(Monster.transform, true);
        Valuable = Object.Instantiate(Resources.Load<GameObject>("Valuables/04 Big/Valuable Manor Television"), new Vector3(20f, 0f, 12.5f), Quaternion.identity);

        var player = new GameObject("Player");
        player.transform.position = new Vector3(0f, 0f, -2f);
        var size = player.AddComponent<BoxCollider>();
        size.center = new Vector3(0f, 0.9f, 0f);
        size.size = new Vector3(0.6f, 1.8f, 0.6f);
        Player = player.AddComponent<PlayerAvatar>();
        Player.photonView = player.AddComponent<Photon.Pun.PhotonView>();
        Player.playerHealth = player.AddComponent<PlayerHealth>();
        Player.playerHealth.health = 60;
        player.AddComponent<PhysGrabber>().playerAvatar = Player;
        GameDirector.instance.PlayerList.Add(Player);
        var eye = new GameObject("Camera") { tag = "MainCamera" };
        eye.transform.SetParent(player.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        eye.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        Player.localCamera = eye.AddComponent<PlayerLocalCamera>();
        new GameObject("Camera Utils").AddComponent<CameraUtils>().MainCamera = eye.AddComponent<Camera>();
    }

    public static GameObject Booth => Object.FindObjectsByType<NotValuableObject>(FindObjectsSortMode.None).FirstOrDefault()?.gameObject;

    // Walks up to the booth's window and faces it.
    public static void FaceBooth()
    {
        var booth = Booth.transform;
        var eye = Player.localCamera.transform;
        Player.transform.SetPositionAndRotation(booth.position + booth.forward * 1.9f, Quaternion.LookRotation(-booth.forward));
        eye.localRotation = Quaternion.identity;
        eye.rotation = Quaternion.LookRotation(booth.position + Vector3.up * 1.53f - eye.position);
    }

    // How many of the booth's lamps glow.
    public static int LampsLit
    {
        get
        {
            var booth = Booth;
            return booth ? Enumerable.Range(1, 4).Count(i =>
                booth.transform.Find("Booth Model/Lamp " + i).GetComponent<MeshRenderer>().sharedMaterial.GetColor("_EmissionColor").r > 0f) : 0;
        }
    }
}
