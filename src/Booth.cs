/*
 * Builds, places and runs a fixed ticket-booth object for a Photon-networked Unity game.
 * BuildAndRegister turns a cloned large valuable into a non-valuable fixture. It assembles a
 * scaled model of mesh parts, a dark window, bars, four lamps and a point light, and registers it
 * as a network prefab. On each level, the host may spawn one booth at a wall spot or open floor
 * spot. Candidate points are searched outward from the truck by path hops. The host lights lamps
 * on a timer, and clients report sightings and ask for tickets by RPC; Send calls the RPC methods
 * directly when there is no network.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace ExpressTrainToHell
{
    /// <summary>
    /// One instance runs on each spawned booth. Static fields hold the prefab and shared materials
    /// set once by BuildAndRegister; instance fields hold this booth's lamp count, found flag and
    /// timers.
    /// </summary>
    internal class Booth : MonoBehaviour
    {
        internal const string PrefabName = "Valuable ExpressTrainBooth";
        internal const string DisplayName = "Express Train to Hell";

        /// <summary>
        /// Asset keys handed to Assets.LoadMesh and Assets.LoadSound.
        /// </summary>
        private const string BoothMesh = "train_booth";
        private const string EyesMesh = "train_eyes";
        private const string LampMesh = "train_lamp";
        private const string SellSound = "train_sell";

        // Where the four lamps sit along the front, in model units.
        private const float LY = 0.731f;
        /// <summary>
        /// Index i is the object named "Lamp i+1", and ShowLamps lights indices below the lamp
        /// count, so the lamp at x 0.4515 lights first and the one at -0.4881 last.
        /// </summary>
        private static readonly float[] LX = { 0.4515f, 0.1462f, -0.1699f, -0.4881f };
        /// <summary>
        /// Shared by the lamp materials, the glow light and the map marker.
        /// </summary>
        internal static readonly Color LampLit = new Color(1f, 0.72f, 0.24f);

        /// <summary>
        /// Stays null until BuildAndRegister runs; LevelReady and SpawnForTest return early while
        /// it is null.
        /// </summary>
        private static PrefabRef prefab;
        private static Material boothMat, eyesMat;
        /// The cloned valuable's base material.
        internal static Material baseMaterial;
        /// <summary>
        /// BW, BH and BD are the x, y and z extents, in model units, of the box given to FitBox. BH
        /// also caps the floor ray in WallSpot, and BD puts the front face in Look.
        /// </summary>
        private const float BW = 1.88f, BD = 0.85f, BH = 2.5f;
        private const float WX = -0.0086f, WY = 1.3932f;   // centre of the booth's opening, in model units
        private const float S = 1.1f;                       // the model's scale
        /// <summary>
        /// WW and WH are the x and y scale of the dark quad over the opening.
        /// </summary>
        private const float WW = 0.9f, WH = 0.79f;

        /// <summary>
        /// Start fills these from each lamp renderer's material, which gives this booth its own
        /// copies; OnDestroy destroys them.
        /// </summary>
        private Material[] lampMats = new Material[4];
        private PhysGrabObject grab;
        private PhotonView view;
        private Collider[] ownColliders;
        /// <summary>
        /// Spawn pose captured in Start; on the host, Update snaps the booth back to it.
        /// </summary>
        private Vector3 anchor;
        private Quaternion anchorRot;

        private Light glow;
        /// <summary>
        /// Lit count, kept between 0 and 4 by LampsRPC. Once found is true, it stays true, because
        /// LampsRPC only ORs it in.
        /// </summary>
        private int lamps;
        private bool found;

        private float lampTimer;
        private float lookTimer;
        /// <summary>
        /// Starts at -10 so the 0.5 s just-held window in AtWindow is not open when the booth first
        /// appears.
        /// </summary>
        private float heldAt = -10f;
        private float lastAsk;
        private float flicker;
        /// <summary>
        /// Per-client flag, so this client sends SeenRPC at most once even before the host's found
        /// state comes back.
        /// </summary>
        private bool reportedSeen;

        /// <summary>
        /// Created in Start with autoAdd off; Mark adds it once the booth is found. mapIcon is
        /// built once and shared by all booths.
        /// </summary>
        private MapCustom marker;
        private static Sprite mapIcon;

        // ---------------------------------------------------------------- registration

        internal static void BuildAndRegister()
        {
            // Besides the new object, CloneValuable hands back the base material reused for the
            // booth's materials and the box collider that is refitted below.
            var go = Loot.CloneValuable(Loot.Big, PrefabName, out var baseMat, out var box);
            Loot.Feel(go, "Very Heavy", "Strong+");

            // A ticket booth is not loot: swap the valuable for a non-valuable with
            // the same presets.
            var valuable = go.GetComponent<ValuableObject>();
            // The presets are copied before the valuable is removed. If the clone has no
            // ValuableObject, the fixture keeps its own defaults. DestroyImmediate takes the
            // component off the prefab at once, rather than at the end of the frame.
            var fixture = go.AddComponent<NotValuableObject>();
            if (valuable)
            {
                fixture.physAttributePreset = valuable.physAttributePreset;
                fixture.audioPreset = valuable.audioPreset;
                fixture.durabilityPreset = valuable.durabilityPreset;
                UnityEngine.Object.DestroyImmediate(valuable);
            }
            fixture.hasHealth = false;
            baseMaterial = baseMat;

            boothMat = Assets.Metal(
                Assets.MakeMaterial(baseMat, "Express Train to Hell Booth", Assets.LoadCompressed("train_booth_albedo", false), 0.15f),
                Assets.LoadCompressed("booth_normal", true), 0f, 0.05f);
            // The normal strength is set to 0.5 under whichever of the two property names the
            // shader exposes; a shader with neither is left as it is.
            foreach (var prop in new[] { "_NormalStrength", "_BumpScale" })
            {
                if (boothMat.HasProperty(prop)) boothMat.SetFloat(prop, 0.5f);
            }

            eyesMat = Glowing("Clerk's Eyes", new Color(1f, 0.82f, 0.35f), 2.2f);

            // Every part hangs under this scaled root, so parts are placed in model units.
            // Anything parented straight to go, such as the glow light, must multiply by S itself.
            var root = new GameObject("Booth Model") { layer = go.layer };
            root.transform.SetParent(go.transform, false);
            root.transform.localScale = Vector3.one * S;

            Part(root.transform, "Booth", BoothMesh, boothMat, go.layer);
            Part(root.transform, "Eyes", EyesMesh, eyesMat, go.layer);

            // A matt-black plane closes the opening, so there is no see-through hole.
            var dark = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The primitive's own collider is removed, so the quad adds nothing to collision; the
            // slabs and bars below do the same.
            UnityEngine.Object.DestroyImmediate(dark.GetComponent<Collider>());
            dark.name = "Window Dark";
            dark.layer = go.layer;
            dark.transform.SetParent(root.transform, false);
            dark.transform.localPosition = new Vector3(WX, WY, 0.41f);
            dark.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);  // facing out, toward the customer
            dark.transform.localScale = new Vector3(WW, WH, 1f);
            // The first shader that Shader.Find returns is used. The debug log records which one
            // that was.
            var darkShader = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default")
                          ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            var darkMat = new Material(darkShader) { name = "Express Train to Hell Window Dark", color = Color.black };
            Plugin.Log.LogDebug("Booth window dark: " + darkShader.name);
            var dr = dark.GetComponent<MeshRenderer>();
            dr.sharedMaterial = darkMat;
            dr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Four thin slabs around it, so the inside reads as a room behind the counter.
            const float lipX = 0.4f, lipY = 0.345f, lipZ = 0.61f;
            // With the values above, the top and bottom slabs sit at y 1.3932 ± 0.345 (1.7382 and
            // 1.0482) and the side slabs at x -0.0086 ± 0.4. All four are 0.4 deep at z 0.61,
            // between the dark plane at 0.41 and the bars.
            foreach (var (pos, sca) in new[]
            {
                (new Vector3(WX, WY + lipY, lipZ), new Vector3(lipX * 2f, 0.01f, 0.4f)),
                (new Vector3(WX, WY - lipY, lipZ), new Vector3(lipX * 2f, 0.01f, 0.4f)),
                (new Vector3(WX - lipX, WY, lipZ), new Vector3(0.01f, lipY * 2f, 0.4f)),
                (new Vector3(WX + lipX, WY, lipZ), new Vector3(0.01f, lipY * 2f, 0.4f)),
            })
            {
                var side = GameObject.CreatePrimitive(PrimitiveType.Cube);
                UnityEngine.Object.DestroyImmediate(side.GetComponent<Collider>());
                side.name = "Window Dark Side";
                side.layer = go.layer;
                side.transform.SetParent(root.transform, false);
                side.transform.localPosition = pos;
                side.transform.localScale = sca;
                var r = side.GetComponent<MeshRenderer>();
                r.sharedMaterial = darkMat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            // The bars: dark metal rods in front of the opening.
            var barMat = new Material(Shader.Find("Standard")) { name = "Express Train to Hell Bars" };
            barMat.color = new Color(0.36f, 0.31f, 0.26f);   // brassy rods in front of the black behind them
            if (barMat.HasProperty("_Metallic")) barMat.SetFloat("_Metallic", 0.6f);
            if (barMat.HasProperty("_Glossiness")) barMat.SetFloat("_Glossiness", 0.3f);
            // Three rods, 0.225 apart, are centred on the opening at z 0.78, in front of the dark
            // plane. The cylinder primitive is 2 units tall, so a y scale of 0.425 makes each rod
            // 0.85 model units long.
            foreach (var x in new[] { -0.225f, 0f, 0.225f })
            {
                var bar = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                UnityEngine.Object.DestroyImmediate(bar.GetComponent<Collider>());
                bar.name = "Bar";
                bar.layer = go.layer;
                bar.transform.SetParent(root.transform, false);
                bar.transform.localPosition = new Vector3(WX + x, WY, 0.78f);
                bar.transform.localScale = new Vector3(0.045f, 0.425f, 0.045f);
                bar.GetComponent<MeshRenderer>().sharedMaterial = barMat;
            }

            // The four lamps, each with its own material, and the light that goes with them.
            for (int i = 0; i < 4; i++)
            {
                // Each lamp gets its own material from Glowing with zero emission, so it starts
                // dark until ShowLamps. Start finds these objects by the path "Booth Model/Lamp
                // n", so the names must stay in step.
                int n = i + 1;
                Part(root.transform, "Lamp " + n, LampMesh, Glowing("Lamp", LampLit, 0f), go.layer)
                    .transform.localPosition = new Vector3(LX[i], LY, 0.82f);
            }
            // Start looks this light up by the name "Lamp Glow". Its intensity starts at 0 and
            // ShowLamps and Flicker drive it.
            var light = new GameObject("Lamp Glow").AddComponent<Light>();
            light.transform.SetParent(go.transform, false);
            // The same height as LY, scaled by S, because the light sits on go and not under the
            // scaled root.
            light.transform.localPosition = new Vector3(0f, LY * S, 1.435f);
            light.type = LightType.Point;
            light.color = LampLit;
            light.range = 4f;
            light.intensity = 0f;
            light.shadows = LightShadows.None;

            // Fit the cloned collider box to the booth.
            Loot.FitBox(box, new Bounds(new Vector3(0f, BH / 2f, BD / 2f) * S,
                                        new Vector3(BW, BH, BD) * S));

            // The box fitted above is centred at (0, 1.375, 0.4675) and sized 2.068 × 2.75 ×
            // 0.935, so it rises from the pivot and reaches forward along +z. Booth is added
            // before Register so every spawned copy carries it.
            go.AddComponent<Booth>();
            prefab = Loot.Register(go);
        }

        /// <summary>
        /// Albedo is 35% of the colour and emission is the colour times emit. An emit of 0 gives
        /// black emission while keeping the _EMISSION keyword on, so the lamps can be lit later
        /// just by setting _EmissionColor.
        /// </summary>
        internal static Material Glowing(string name, Color c, float emit)
        {
            var m = new Material(Shader.Find("Standard")) { name = "Express Train to Hell " + name };
            m.color = c * 0.35f;
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", c * emit);
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.4f);
            return m;
        }

        /// <summary>
        /// Makes a child at the parent's origin with the loaded mesh and a shared material; callers
        /// move it afterward if needed.
        /// </summary>
        internal static GameObject Part(Transform parent, string name, string mesh, Material mat, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(mesh);
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        // ----------------------------------------------------------------- placement

        /// Host, on each level: maybe put this level's booth somewhere.
        internal static void LevelReady()
        {
            // Skips missing points and truck points, then tries 8 directions 45° apart, each
            // jittered by up to ±15°; for example, i = 2 tries 75° to 105°. The first direction
            // that yields a spot spawns the booth, and no later direction or point is tried.
            bool Try(LevelPoint lp, bool wall, string where)
            {
                if (!lp || AtTruck(lp)) return false;
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * 45f + UnityEngine.Random.Range(-15f, 15f);
                    var dir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                    Vector3 at;
                    Quaternion facing;
                    bool ok = wall ? WallSpot(lp.transform.position, dir, out at, out facing)
                                   : OpenSpot(lp.transform.position, dir, out at, out facing);
                    if (!ok) continue;
                    NetworkPrefabs.SpawnNetworkPrefab(prefab, at, facing, 0, null);
                    Plugin.Log.LogInfo("Express Train to Hell: the booth turned up, " + where + ".");
                    return true;
                }
                return false;
            }

            // Only the host or a singleplayer game places a booth, only in a level, and only once
            // the prefab is registered.
            if (prefab == null || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;

            // The booth is placed only when the roll is below Chance. For example, with Chance
            // 0.25, a roll of 0.31 logs and returns.
            var roll = UnityEngine.Random.value;
            if (roll >= Plugin.Chance.Value)
            {
                Plugin.Log.LogInfo("Express Train to Hell: the booth isn't in this level (rolled "
                    + roll.ToString("0.00") + ", needs under " + Plugin.Chance.Value.ToString("0.00") + ").");
                return;
            }

            // Raycasts and overlaps below use the physics scene, so this updates it to any
            // transforms moved since the last physics step.
            Physics.SyncTransforms();
            var points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
            if (points == null || points.Count == 0) return;

            // Hops out from the truck over the level's own points, so the booth is
            // tried close to the truck first.
            var hops = new Dictionary<LevelPoint, int>();
            // A breadth-first search seeds every truck point at 0 hops. Each connected point first
            // reached gets its parent's count plus 1; points never reached get no entry.
            var frontier = new Queue<LevelPoint>();
            foreach (var lp in points)
            {
                if (!lp) continue;
                // The truck, by any of the ways it shows.
                if (lp.inStartRoom || lp.Truck || (lp.Room && lp.Room.Truck))
                { hops[lp] = 0; frontier.Enqueue(lp); }
            }
            while (frontier.Count > 0)
            {
                var lp = frontier.Dequeue();
                if (lp.ConnectedPoints == null) continue;
                foreach (var c in lp.ConnectedPoints)
                    if (c && !hops.ContainsKey(c)) { hops[c] = hops[lp] + 1; frontier.Enqueue(c); }
            }

            var all = new List<LevelPoint>();
            foreach (var lp in points) if (lp) all.Add(lp);
            // The sort key is the hop count plus a jitter below 0.9, so points with equal hops are
            // shuffled but never overtake a smaller hop count. For example, 2 hops gives a key in
            // [2, 2.9). Unreached points get 100000 and come last.
            var order = new Dictionary<LevelPoint, float>();
            foreach (var p in all)
                order[p] = (hops.TryGetValue(p, out var h) ? h : 100000) + UnityEngine.Random.value * 0.9f;
            all.Sort((a, b) => order[a].CompareTo(order[b]));

            string DescribeHops(LevelPoint p)
            {
                return hops.TryGetValue(p, out var n)
                    ? n + " steps from the truck's room"
                    : "somewhere the paths don't reach";
            }

            // All points get a wall pass first; the open-floor pass runs only if no wall spot was
            // found anywhere.
            foreach (var p in all)
                if (Try(p, true, DescribeHops(p))) return;

            foreach (var p in all)
                if (Try(p, false, DescribeHops(p) + ", standing on its own (no bare wall for it in the level)"))
                    return;

            Plugin.Log.LogInfo("Express Train to Hell: no room for the booth anywhere this level.");
        }

        /// Level geometry: not a trigger, a grabbable object, a player or an enemy.
        internal static bool Solid(Collider c)
        {
            // Triggers, and anything under a grabbable object, a player or an enemy, do not count
            // as geometry for the placement rays.
            return c && !c.isTrigger
                && !c.GetComponentInParent<PhysGrabObject>()
                && !c.GetComponentInParent<PlayerAvatar>()
                && !c.GetComponentInParent<EnemyParent>();
        }

        /// <summary>
        /// The same truck test that seeds hop 0 in LevelReady.
        /// </summary>
        private static bool AtTruck(LevelPoint p)
            => p.inStartRoom || p.Truck || (p.Room && p.Room.Truck);

        // Not a wall spot this time: a bare floor patch with nothing over it.
        private static bool OpenSpot(Vector3 from, Vector3 dir, out Vector3 at, out Quaternion facing)
        {
            // The floor under the point must be found within 3 m of a start 0.5 m above it, be
            // Solid and be flat (normal y ≥ 0.9). The booth's spot is 0.6 m back along -dir and
            // must be within 0.15 m of that height. A box whose centre is 1.1 m along dir and 1.5
            // m up, with half-height 1.45, clears the floor by 5 cm. Any non-trigger collider of
            // any layer inside that box rejects the spot.
            at = default; facing = default;
            dir.y = 0f; dir.Normalize();

            if (!Physics.Raycast(from + Vector3.up * 0.5f, Vector3.down, out var floor, 3f, -1, QueryTriggerInteraction.Ignore)
                || !Solid(floor.collider) || floor.normal.y < 0.9f) return false;

            // The spot's own floor, level with the first.
            var spot = floor.point - dir * 0.6f;
            if (!Physics.Raycast(spot + Vector3.up * 0.5f, Vector3.down, out var under, 1f, -1, QueryTriggerInteraction.Ignore)
                || Mathf.Abs(under.point.y - floor.point.y) > 0.15f) return false;
            spot.y = under.point.y;

            // Nothing over it, and clear of everything it fights for room with.
            foreach (var c in Physics.OverlapBox(spot + dir * S + Vector3.up * 1.5f,
                                                 new Vector3(1.2f, 1.45f, 1.05f), Quaternion.LookRotation(dir),
                                                 -1, QueryTriggerInteraction.Ignore))
            {
                if (c) return false;
            }

            at = spot;
            facing = Quaternion.LookRotation(dir);
            return true;
        }

        /// <summary>
        /// The search ray runs 1.2 m above the start along dir for up to 4 m. The hit must be Solid
        /// and near vertical, with |normal y| at most 0.08; the normal is then flattened. The floor
        /// below a point 0.5 m out from the wall must be Solid, flat and within 0.2 m of the floor
        /// under the start.
        /// </summary>
        private static bool WallSpot(Vector3 from, Vector3 dir, out Vector3 at, out Quaternion facing)
        {
            at = default; facing = default;

            // Triggers are ignored throughout.
            if (!Physics.Raycast(from + Vector3.up * 1.2f, dir, out var wall, 4f, -1, QueryTriggerInteraction.Ignore)
                || !Solid(wall.collider)) return false;

            var normal = wall.normal;
            if (Mathf.Abs(normal.y) > 0.08f) return false;          // a ramp or a ceiling
            normal.y = 0f; normal.Normalize();

            // A real floor in front of this surface, at the height the search started
            // from -- not a stairwell or out over a drop.
            if (!Physics.Raycast(wall.point + normal * 0.5f, Vector3.down, out var floor,
                                 BH, -1, QueryTriggerInteraction.Ignore)
                || !Solid(floor.collider)) return false;

            // The floor must be flat.
            if (floor.normal.y < 0.9f) return false;

            float standY;
            if (Physics.Raycast(from + Vector3.up * 0.5f, Vector3.down, out var feet, 3f,
                                -1, QueryTriggerInteraction.Ignore))
            {
                standY = feet.point.y;
            }
            else
            {
                // If nothing lies below the start within 3 m, the start's own height stands in for
                // the floor.
                standY = from.y;
            }
            if (Mathf.Abs(floor.point.y - standY) > 0.2f) return false;

            // The wall must be flat behind the whole booth: three rays across, four up.
            var topPoint = new Vector3(wall.point.x, floor.point.y, wall.point.z);
            // The grid sits at -0.85, 0 and 0.85 m across the wall and at 0.45, 1.15, 1.85 and
            // 2.55 m above the floor. Each ray starts 0.5 m out and must meet Solid wall 0.38 to
            // 0.62 m away, with a normal within about 26° of the first. A surface that bends or
            // has gaps within that 1.7 m × 2.55 m patch fails.
            var rightSide = Vector3.Cross(Vector3.up, normal);
            for (int i = -1; i <= 1; i++)
                for (int j = 0; j < 4; j++)
                {
                    var ray = topPoint + rightSide * (i * 0.85f) + Vector3.up * (0.45f + j * 0.7f) + normal * 0.5f;
                    if (!Physics.Raycast(ray, -normal, out var face, 0.8f, -1, QueryTriggerInteraction.Ignore)
                        || !Solid(face.collider)) return false;
                    if (Mathf.Abs(face.distance - 0.5f) > 0.12f || Vector3.Dot(face.normal, normal) < 0.9f)
                        return false;
                }

            // And nothing already standing there for it to sink into.
            foreach (var c in Physics.OverlapBox(topPoint + normal * S + Vector3.up * 1.5f,
                                                 new Vector3(1.2f, 1.45f, 1.05f), Quaternion.LookRotation(normal),
                                                 -1, QueryTriggerInteraction.Ignore))
            {
                // The box's centre is 1.1 m out from the wall with a half-depth of 1.05, so it
                // clears the wall by 5 cm; anything else in it rejects the spot.
                if (c) return false;
            }

            // Facing along the wall normal turns the booth's front (+z) away from the wall, with
            // its back against it.
            at = topPoint + normal * 0.01f;                         // a centimetre off the wall
            facing = Quaternion.LookRotation(normal);
            return true;
        }

        /// <summary>
        /// A host-only helper that returns a message to show. It tries wall spots only, with no
        /// open-floor fallback, and rounds the reported distance to whole metres.
        /// </summary>
        internal static string SpawnForTest()
        {
            if (prefab == null) return "the ticket booth isn't registered";
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return "Only the host can place the ticket booth";
            var me = PlayerAvatar.instance;
            if (!me) return "Join a level first";

            Physics.SyncTransforms();
            // The way you're looking, not the body: that's the way a wall you can SEE is.
            var dir = (Camera.main ? Camera.main.transform : me.transform).forward;
            dir.y = 0f;
            // When looking almost straight up or down, the flattened camera direction is near
            // zero, so the body's forward is used instead.
            if (dir.sqrMagnitude < 0.0001f) dir = me.transform.forward;
            dir.Normalize();

            var starts = new List<Vector3> { me.transform.position };
            // Nearby level points as further starting spots, closest ones first.
            var points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
            if (points != null)
            {
                var near = new List<LevelPoint>();
                foreach (var p in points)
                    if (p && (p.transform.position - me.transform.position).sqrMagnitude < 15f * 15f) near.Add(p);
                near.Sort((a, b) => (a.transform.position - me.transform.position).sqrMagnitude
                            .CompareTo((b.transform.position - me.transform.position).sqrMagnitude));
                foreach (var p in near) starts.Add(p.transform.position);
            }

            // For each start, the player's position first and then level points within 15 m
            // nearest first, 16 angles are tried in turn: 0, -22.5, 22.5, -45, 45 and so on, down
            // to 157.5 and then -180. The first wall spot found spawns the booth.
            foreach (var start in starts)
                for (int i = 0; i < 16; i++)
                {
                    // Fan out: straight ahead first, then left and right by 22.5° a step.
                    float a = (i % 2 == 0 ? 1 : -1) * ((i + 1) / 2) * 22.5f;
                    var d = Quaternion.Euler(0f, a, 0f) * dir;
                    if (WallSpot(start, d, out var at, out var facing))
                    {
                        NetworkPrefabs.SpawnNetworkPrefab(prefab, at, facing, 0, null);
                        return "Placed the ticket booth " + Vector3.Distance(at, me.transform.position).ToString("0") + " m away";
                    }
                }

            return "No bare wall near you for the ticket booth";
        }

        private static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

        // ------------------------------------------------------------------- sync net

        private void Send(string rpc, RpcTarget to, params object[] args)
        {
            // Over Photon when in multiplayer with a view. Otherwise the call is made locally by
            // name, and the casts must match the argument order each caller passes; an unknown
            // name does nothing. Local calls pass a default PhotonMessageInfo, which is why the
            // RPCs test IsMultiplayer before MasterOnlyRPC.
            if (SemiFunc.IsMultiplayer() && view)
            {
                view.RPC(rpc, to, args);
                return;
            }

            // Singleplayer has no network to talk over, so the same messages go
            // straight to the booth that would have received them.
            switch (rpc)
            {
                case "LampsRPC": LampsRPC((int)args[0], (bool)args[1]); break;
                case "SeenRPC": SeenRPC(); break;
                case "TicketRPC": TicketRPC((int)args[0]); break;
                case "SoldRPC": SoldRPC((int)args[0], (int)args[1]); break;
                case "TrainRPC": TrainRPC((Vector3)args[0], (Vector3)args[1], (bool)args[2]); break;
            }
        }

        // ------------------------------------------------------------- build & life

        private void Start()
        {
            // Runs once per spawned booth. It caches components and all child colliders, including
            // inactive ones, for AtWindow, and takes the spawn pose as the anchor. A failure in
            // TrainRun.Warm is only logged. The lamp timer starts at a full interval, and
            // ShowLamps with 0 lamps darkens every lamp.
            grab = GetComponent<PhysGrabObject>();
            view = GetComponent<PhotonView>();
            ownColliders = GetComponentsInChildren<Collider>(true);
            anchor = transform.position;
            anchorRot = transform.rotation;
            try { TrainRun.Warm(); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not load the train ahead of time: " + e.Message); }

            for (int i = 0; i < 4; i++)
            {
                var r = transform.Find("Booth Model/Lamp " + (i + 1))?.GetComponent<MeshRenderer>();
                if (r) lampMats[i] = r.material;
            }
            glow = transform.Find("Lamp Glow")?.GetComponent<Light>();
            lampTimer = Plugin.LampSeconds.Value;
            ShowLamps();

            marker = gameObject.AddComponent<MapCustom>();
            marker.autoAdd = false;
            marker.sprite = MapIcon();
            marker.color = LampLit;
            marker.fadeAlpha = 0.35f;
        }

        /// Once this booth has been found: put it on the in-game map.
        private void Mark()
        {
            // Does nothing until found, and nothing once the marker already has a map entity. It
            // is called from every LampsRPC, so it retries until the map and the generated level
            // exist.
            if (!found || !marker || marker.mapCustomEntity
                || !Map.Instance || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated) return;
            try { marker.Add(); }
            catch (Exception e) { Plugin.Log.LogWarning("Express Train to Hell: couldn't put the booth on the map: " + e.Message); }
        }

        /// A sprite of the booth for the in-game map: a wide rounded shape with a
        /// dark inset and a row of dashes.
        private static Sprite MapIcon()
        {
            // Built on first use and cached in mapIcon for every later booth.
            if (mapIcon) return mapIcon;
            const int size = 64;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { name = "Train Ticket Map Icon", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[size * size];
            const float halfW = 29f, halfH = 18f, corner = 7f, window = 3.2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - size / 2f, dy = y + 0.5f - size / 2f;
                    // f is a signed distance to the rounded outline, negative inside.
                    float d = Mathf.Max(Mathf.Abs(dx) - halfW, Mathf.Abs(dy) - halfH);
                    float c = corner - Mathf.Sqrt((Mathf.Abs(dx) - halfW) * (Mathf.Abs(dx) - halfW) + dy * dy);
                    float f = Mathf.Max(d, c);
                    // The alpha ramps over about one pixel at the edge. For example, f = 0 gives
                    // 127, and f ≤ -0.5 gives 255.
                    byte cover = (byte)(Mathf.Clamp01(0.5f - f) * 255f);
                    // Pixels within 3.2 px of the edge are drawn dark grey (25). So are the
                    // dashes: a 2.6 px column about 12 px right of centre, on for 4.5 px of every
                    // 8. Everything else inside is white.
                    bool inWindow = f > -window;
                    bool printed = Mathf.Abs(dx - 12f) < 1.3f && Mathf.Repeat(dy + 2f, 8f) < 4.5f && !inWindow;
                    byte v = (byte)((inWindow || printed) ? 25 : 255);
                    px[y * size + x] = new Color32(v, v, v, cover);
                }
            tex.SetPixels32(px);
            tex.Apply();

            // Size it in map units, from a map icon the game already has.
            float mapUnits = 0.5f;
            // The width is taken as the larger side of the first existing MapCustom sprite, times
            // S; with none found it stays 0.5.
            foreach (var mc in Resources.FindObjectsOfTypeAll<MapCustom>())
                if (mc && mc.sprite)
                { mapUnits = Mathf.Max(mc.sprite.bounds.size.x, mc.sprite.bounds.size.y) * S; break; }

            // Pixels per unit is 64 / mapUnits, so the icon spans mapUnits. For example, a 0.4
            // sprite gives 0.44 units and about 145.5 pixels per unit.
            mapIcon = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f),
                size / mapUnits);
            Plugin.Log.LogDebug("Booth map icon: " + mapUnits.ToString("0.###") + " map units across.");
            return mapIcon;
        }

        private void Update()
        {
            Tell.Tick();

            // Nobody picks the booth up, and on the host it is held kinematic,
            // indestructible and at its anchor every frame.
            if (grab)
            {
                // Renewed every frame on every client, so the booth cannot be grabbed.
                grab.OverrideGrabDisable(0.2f);
                if (IsHost)
                {
                    grab.OverrideKinematic(0.2f);
                    grab.OverrideIndestructible(0.2f);
                    if (grab.rb && !grab.rb.isKinematic)
                    {
                        grab.rb.linearVelocity = Vector3.zero;
                        grab.rb.angularVelocity = Vector3.zero;
                        grab.rb.isKinematic = true;
                    }
                    // The booth is snapped back when it drifts more than 1 mm (0.000001 squared)
                    // or turns more than 0.1° from its anchor.
                    if ((transform.position - anchor).sqrMagnitude > 0.000001f
                        || Quaternion.Angle(transform.rotation, anchorRot) > 0.1f)
                        transform.SetPositionAndRotation(anchor, anchorRot);
                }
            }

            // Nothing below runs outside a level. The lamp clock runs on the host only, while the
            // stare, window and flicker checks run on each client.
            if (!SemiFunc.RunIsLevel()) return;

            if (IsHost) HostTick();
            Look();
            AtWindow();
            Flicker();
        }

        // ------------------------------------------------------------------ the lamps

        private void HostTick()
        {
            // Each LampSeconds interval adds one lamp, up to 4. The interval after the fourth
            // resets the lamps to 0 and starts a train if Track finds a run. For example, with 30
            // s, lamps light at 30, 60, 90 and 120 s, and the reset comes at 150 s.
            if ((lampTimer -= Time.deltaTime) > 0f) return;
            lampTimer = Plugin.LampSeconds.Value;

            if (lamps >= 4)
            {
                var run = Track.Choose(found);
                Send("LampsRPC", RpcTarget.All, 0, found);
                if (run.HasValue)
                {
                    Send("TrainRPC", RpcTarget.All, run.Value.Item1, run.Value.Item2, found);
                }
                else Plugin.Log.LogInfo("Express Train to Hell: no straight run for the train this time.");
            }
            else Send("LampsRPC", RpcTarget.All, lamps + 1, found);
        }

        /// <summary>
        /// Sets the lit count and found state on every client. In multiplayer, only calls from the
        /// master client are accepted.
        /// </summary>
        [PunRPC]
        public void LampsRPC(int lit, bool isFound, PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            lamps = Mathf.Clamp(lit, 0, 4);
            found |= isFound;
            ShowLamps();
            Mark();
        }

        [PunRPC]
        public void SeenRPC(PhotonMessageInfo info = default)
        {
            // Only the host acts, and only on the first report. It then broadcasts found with the
            // current lamp count, which makes every client mark the map.
            if (!IsHost || found) return;
            found = true;
            Plugin.Log.LogInfo("Express Train to Hell: the booth has been found.");
            Send("LampsRPC", RpcTarget.All, lamps, true);
        }

        /// <summary>
        /// The host sells only while at least one lamp is lit. In singleplayer, the default info
        /// has no sender, so the log names "this game".
        /// </summary>
        [PunRPC]
        public void TicketRPC(int playerViewID, PhotonMessageInfo info = default)
        {
            if (!IsHost) return;
            Plugin.Log.LogInfo("Express Train to Hell: a ticket asked for by "
                + (info.Sender != null ? info.Sender.NickName : "this game")
                + " (view " + playerViewID + "), " + lamps + " lit"
                + (lamps <= 0 ? ": none to sell" : "") + ".");
            if (lamps <= 0) return;

            // The count is taken before LampsRPC zeroes the lamps, because a local or All-target
            // call runs at once and would otherwise pass 0 to SoldRPC.
            int bought = lamps;
            lampTimer = Plugin.LampSeconds.Value;     // the count starts over after a sale
            Send("LampsRPC", RpcTarget.All, 0, true);
            Send("SoldRPC", RpcTarget.All, bought, playerViewID);
        }

        [PunRPC]
        public void TrainRPC(Vector3 from, Vector3 to, bool isFound, PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            TrainRun.Start(from, to, isFound);
        }

        // ----------------------------------------------------------------- the stare

        private void Look()
        {
            // Runs every 0.3 s until the booth is found or this client has reported it.
            if (found || reportedSeen || (lookTimer -= Time.deltaTime) > 0f) return;
            lookTimer = 0.3f;

            var me = PlayerAvatar.instance;
            var cam = CameraT;
            if (!me || me.isDisabled || !cam) return;

            // The opening's centre, on the booth's front face.
            var target = transform.TransformPoint(new Vector3(WX, WY, BD) * S);
            // The target is the opening's centre on the front face, (WX, WY, BD) × S, which is
            // about (-0.0095, 1.5325, 0.935) in local space. It must be within 14 m and on screen,
            // and any vision-blocking hit that is not the booth or the player cancels the check.
            var from = cam.position;
            var ray = target - from;
            if (ray.magnitude > 14f || !SemiFunc.OnScreen(target, 0f, 0f)) return;
            foreach (var h in Physics.RaycastAll(from, ray, ray.magnitude,
                                                 SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
                if (!h.transform.IsChildOf(transform) && !h.transform.IsChildOf(me.transform)) return;

            reportedSeen = true;
            Send("SeenRPC", RpcTarget.MasterClient);
        }

        /// <summary>
        /// Prefers the game's own main camera, then Camera.main, and is otherwise null, which makes
        /// Look and AtWindow return.
        /// </summary>
        private static Transform CameraT
            => CameraUtils.Instance && CameraUtils.Instance.MainCamera
                ? CameraUtils.Instance.MainCamera.transform : (Camera.main ? Camera.main.transform : null);

        /// <summary>
        /// The current interact binding in white brackets, underlined and bold, for the prompt.
        /// </summary>
        private static string Key => "<color=#FFFFFF>[" + SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>") + "]</color>";

        private void AtWindow()
        {
            var me = PlayerAvatar.instance;
            var cam = CameraT;
            if (!me || me.isDisabled || !cam) return;

            var held = PhysGrabber.instance;
            // heldAt is refreshed each frame something is grabbed, so presses within 0.5 s of
            // letting go are ignored.
            if (held && held.grabbed) heldAt = Time.time;
            bool pressed = SemiFunc.InputDown(InputKey.Interact);
            // Within 4 m (16 squared); used only to decide whether a failed press is worth
            // logging.
            bool near = (cam.position - transform.position).sqrMagnitude < 16f;

            // Shortly after holding something, a press is not meant for the booth.
            if (Time.time - heldAt < 0.5f)
            {
                if (pressed && near) Why("you're holding something (or just let go)");
                return;
            }

            // The 2.6 m view ray must first hit one of the booth's own cached colliders. Any other
            // hit, or none, ends the check.
            if (!Physics.Raycast(cam.position, cam.forward, out var ray, 2.6f, -1, QueryTriggerInteraction.Ignore)
                || Array.IndexOf(ownColliders, ray.collider) < 0)
            {
                if (pressed && near)
                    Why(ray.collider ? "looking at " + ray.collider.name + " (layer "
                        + LayerMask.LayerToName(ray.collider.gameObject.layer) + "), not the booth" : "nothing in reach in front of you");
                return;
            }

            if (pressed) Why(lamps > 0 ? "asking the host for a ticket (" + lamps + " lit)" : "the lamps are out here");

            // The prompt only shows while no Tell message is on screen.
            if (ItemInfoUI.instance && Tell.ShowingNow == null)
                ItemInfoUI.instance.ItemInfoText(null, lamps > 0
                    ? "Take a ticket " + Key
                    : "The clerk stares back. The lamps are out.", false);

            // At most one request a second, sent with this player's view ID. The host checks its
            // own lamp count again before selling.
            if (lamps > 0 && pressed && Time.time - lastAsk > 1f && me.photonView)
            {
                lastAsk = Time.time;
                Send("TicketRPC", RpcTarget.MasterClient, me.photonView.ViewID);
            }
        }

        private static void Why(string what)
            => Plugin.Log.LogInfo("Express Train to Hell: [E] at the booth: " + what + ".");

        /// <summary>
        /// Runs on every client, accepting only the master in multiplayer. Each client plays the
        /// sell sound and works out its own heal. One or two lamps heal only the buyer, by Heal1 or
        /// Heal2. Three heal the buyer and anyone within NearbyRange, and four heal everyone, by
        /// HealShared. For example, with three lamps and a range of 5, a non-buyer 6 m away gets
        /// nothing.
        /// </summary>
        [PunRPC]
        public void SoldRPC(int lit, int playerViewID, PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;

            Plugin.Log.LogInfo("Express Train to Hell: the booth sold a ticket (" + lit + " lit) to view " + playerViewID + ".");
            Assets.Play(Assets.LoadSound(SellSound), transform, 0.9f * Plugin.Volume.Value);

            var me = PlayerAvatar.instance;
            if (!me || me.isDisabled || !me.playerHealth || !me.photonView) return;

            bool mine = me.photonView.ViewID == playerViewID;
            int amount = 0;
            if (lit == 1 && mine) amount = Plugin.Heal1.Value;
            else if (lit == 2 && mine) amount = Plugin.Heal2.Value;
            else if (lit == 3 && (mine || Vector3.Distance(me.transform.position, transform.position) <= Plugin.NearbyRange.Value))
                amount = Plugin.HealShared.Value;
            else if (lit >= 4) amount = Plugin.HealShared.Value;

            // Heal by the game's own method.
            if (amount > 0) me.playerHealth.Heal(amount, true);

            // The buyer gets a line either way; anyone else gets one only when healed by a
            // four-lamp sale.
            if (mine) Tell.Local(lit >= 4
                ? "Far off, a train's horn. Everyone feels better."
                : "A ticket for a train with no final destination.");
            else if (amount > 0 && lit >= 4)
                Tell.Local("Far off, a train's horn. You feel better.");
        }

        /// <summary>
        /// A lamp at index i is lit when i is below the count, with a dim brown albedo otherwise.
        /// The glow is 0.35 per lamp, so 3 lamps give 1.05.
        /// </summary>
        private void ShowLamps()
        {
            for (int i = 0; i < 4; i++)
            {
                var m = lampMats[i];
                if (!m) continue;
                bool on = i < lamps;
                m.color = on ? LampLit * 0.5f : new Color(0.12f, 0.09f, 0.05f);
                m.SetColor("_EmissionColor", on ? LampLit * 2.4f : Color.black);
            }
            if (glow) glow.intensity = lamps * 0.35f;
        }

        private void Flicker()
        {
            if (lamps < 4 || !glow) return;
            flicker += Time.deltaTime;
            // At four lamps, f swings between 0.5 and 1.0, so the glow moves between 0.7 and 1.4
            // and the lamp emission scales with it. This overrides what ShowLamps set.
            var f = 0.75f + 0.25f * Mathf.Sin(flicker * 9f) * Mathf.Sin(flicker * 2.3f);
            glow.intensity = 1.4f * f;
            for (int i = 0; i < 4; i++)
                if (lampMats[i]) lampMats[i].SetColor("_EmissionColor", LampLit * 2.4f * f);
        }

        /// <summary>
        /// Only the per-booth lamp copies are destroyed; the static shared materials stay for later
        /// booths.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var m in lampMats) if (m) UnityEngine.Object.Destroy(m);
        }
    }
}
