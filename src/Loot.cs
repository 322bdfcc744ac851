using System;
using System.Collections.Generic;
using REPOLib.Modules;
using UnityEngine;

namespace ExpressTrainToHell;

// Making an item out of what REPO already has.
internal static partial class Loot
{
    // Frames a prefab's icon: the "SemiIcon Maker" rig is moved (and, with `pitch` in degrees,
    // tilted) so that every corner of the bounds fits the icon camera's view, centred, with
    // `margin` to spare.
    internal static void FrameIcon(GameObject root, Bounds local, float pitch = 0f, float margin = 1.15f)
    {
        // A prefab without the rig is left untouched.
        var maker = root.transform.Find("SemiIcon Maker");
        if (!maker) return;

        var semi = maker.GetComponent<SemiIconMaker>();
        // Without a SemiIconMaker camera, any child camera is used. Without any camera, the rig's
        // own transform stands in as the eye.
        var cam = semi && semi.iconCamera ? semi.iconCamera : maker.GetComponentInChildren<Camera>(true);
        var eye = cam ? cam.transform : maker;

        if (pitch != 0f)
            maker.rotation = Quaternion.AngleAxis(pitch, eye.right) * maker.rotation;

        // With no camera, a 30° vertical field of view is assumed.
        var tanV = Mathf.Tan((cam ? cam.fieldOfView : 30f) * 0.5f * Mathf.Deg2Rad);
        // For example, a 256×128 render texture gives an aspect of 2, so tanH is twice tanV.
        var aspect = semi && semi.renderTexture
            ? (float)semi.renderTexture.width / semi.renderTexture.height
            : 1f;
        var tanH = tanV * aspect;

        var t = root.transform;
        // The bounds are in root space, so the eye's axes are turned into that space. Directions
        // carry no scale.
        var fwd   = t.InverseTransformDirection(eye.forward);
        var right = t.InverseTransformDirection(eye.right);
        var up    = t.InverseTransformDirection(eye.up);

        // The distance each corner needs, measured at that corner's own depth.
        float dist = 0f, behind = 0f;
        // The bits of i pick each axis's sign. i = 5 (binary 101) gives (+x, −y, +z).
        for (var i = 0; i < 8; i++)
        {
            var corner = Vector3.Scale(local.extents,
                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            var x = Vector3.Dot(corner, right);
            var y = Vector3.Dot(corner, up);
            var z = Vector3.Dot(corner, fwd);
            // A corner at lateral offset x and depth z fits when margin·|x| ≤ tanH·(dist + z). For
            // example, x = 0.5, tanH = 0.5, margin 1.15 and z = 0 need dist ≥ 1.15.
            dist = Mathf.Max(dist, margin * Mathf.Abs(x) / tanH - z, margin * Mathf.Abs(y) / tanV - z);
            behind = Mathf.Max(behind, -z);
        }
        // This keeps the corner nearest the camera 0.02 past the near clip plane.
        if (cam) dist = Mathf.Max(dist, behind + cam.nearClipPlane + 0.02f);

        var want = t.TransformPoint(local.center - fwd * dist);
        // The rig is shifted by the eye's offset, so the eye lands on the target point and the rig
        // origin does not.
        maker.position += want - eye.position;
    }

    // A hidden, inactive holder for a prefab template.
    internal static GameObject Holder(string name)
    {
        var h = new GameObject("ExpressTrain Prefabs " + name);
        // Clones made under this inactive parent stay inactive, so their Awake does not run.
        h.SetActive(false); // a template must never run on its own
        h.hideFlags = HideFlags.HideAndDontSave;
        // The holder survives scene loads and stays out of the hierarchy.
        UnityEngine.Object.DontDestroyOnLoad(h);
        return h;
    }

    internal static readonly string[] Small = { "Valuables/02 Small/Valuable Wizard Love Potion",
                                                "Valuables/02 Small/Valuable Museum Car" };
    internal static readonly string[] Big   = { "Valuables/04 Big/Valuable Manor Television",
                                                "Valuables/04 Big/Valuable Museum Boombox" };

    internal const string SolidSmall = "Valuables/02 Small/Valuable Museum Car";

    // What a cloned valuable keeps: its network identity, its physics, its impact check and
    // its room check. Every other behaviour comes off.
    static readonly HashSet<string> Keep = new()
    {
        "PhotonView", "PhotonTransformView", "PhotonRigidbodyView",
        "ValuableObject", "PhysGrabObject", "PhysGrabObjectImpactDetector",
        "RoomVolumeCheck",
        "PhysGrabObjectBoxCollider", "PhysGrabObjectCollider", "PhysGrabObjectMeshCollider",
        "NotValuableObject",
    };

    /// <summary>
    /// Uses the first base that loads with a ValuableObject and a BoxCollider, and throws if none
    /// does. baseMat is the first MeshRenderer's material and may be null.
    /// </summary>
    internal static GameObject CloneValuable(string[] bases, string name,
                                             out Material baseMat, out BoxCollider box)
    {
        GameObject src = null;
        foreach (var b in bases)
        {
            src = Resources.Load<GameObject>(b);
            // A base that is missing, or lacks a valuable or a box collider, is skipped for
            // the next.
            if (src && src.GetComponent<ValuableObject>() && src.GetComponentInChildren<BoxCollider>(true)) break;
            src = null;
        }
        if (!src)
            throw new Exception("No vanilla valuable to build on (looked for "
                                + string.Join(", ", bases) + ").");

        // Parented under the inactive holder before any component can run.
        var go = UnityEngine.Object.Instantiate(src, Holder(name).transform);
        go.name = name;

        // The original behaviour comes off, and its sounds with it.
        foreach (var c in go.GetComponentsInChildren<MonoBehaviour>(true))
            if (c && !Keep.Contains(c.GetType().Name))
                UnityEngine.Object.DestroyImmediate(c);

        foreach (var a in go.GetComponentsInChildren<AudioSource>(true))
            UnityEngine.Object.DestroyImmediate(a);

        baseMat = null;
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            // The material is taken before every renderer is hidden.
            if (!baseMat && r is MeshRenderer) baseMat = r.sharedMaterial;
            r.enabled = false;
        }
        foreach (var l in go.GetComponentsInChildren<Light>(true))
            l.enabled = false;

        box = null;
        foreach (var c in go.GetComponentsInChildren<Collider>(true))
        {
            // Only the first BoxCollider found is kept. Every other collider, later boxes
            // included, is disabled.
            if (!box && c is BoxCollider bc) { box = bc; continue; }
            c.enabled = false;      // re-enabled with the right shape by FitBox / AddBox
        }

        if (!box)
            throw new Exception("\"" + src.name + "\" has no box collider to reuse.");

        // FitBox resets the box's own transform. On the root that would reset the whole clone, so
        // the box moves to a child.
        if (box.gameObject == go)
        {
            // A box on the root itself is replaced by one on a child of its own.
            var child = new GameObject("Valuable Box Collider");
            // The layer and tag are copied so the child collides and is tagged like the root.
            child.layer = go.layer; child.tag = go.tag;
            child.transform.SetParent(go.transform, false);

            var childBox = child.AddComponent<BoxCollider>();
            childBox.sharedMaterial = box.sharedMaterial;

            box.enabled = false;
            box = childBox;
        }
        else
            box.transform.SetParent(go.transform, false);

        return go;
    }

    // Borrow another vanilla valuable's opaque material and its sounds.
    internal static void LookLike(GameObject go, string path, ref Material baseMat)
    {
        var src = Resources.Load<GameObject>(path);
        // With no such prefab, both the material and the sound stay as they were.
        if (!src) { Plugin.Log.LogWarning(go.name + ": no \"" + path + "\" to borrow a look from."); return; }

        foreach (var r in src.GetComponentsInChildren<MeshRenderer>(true))
            if (r.sharedMaterial && r.sharedMaterial.renderQueue < 2500)
            {
                // This is the first material below queue 2500, which is Unity's opaque and
                // alpha-test range.
                baseMat = r.sharedMaterial;
                break;
            }

        var sv = src.GetComponent<ValuableObject>();
        var gv = go.GetComponent<ValuableObject>();
        // The sound is only taken when both objects carry a ValuableObject.
        if (sv && gv && sv.audioPreset) gv.audioPreset = sv.audioPreset;
    }

    // Fit a box collider to bounds in its parent's space.
    internal static void FitBox(BoxCollider box, Bounds b)
    {
        // The local transform is cleared so the bounds are read in the parent's space.
        box.transform.localPosition = Vector3.zero;
        box.transform.localRotation = Quaternion.identity;
        box.transform.localScale = Vector3.one;
        box.center = b.center;
        box.size = b.size;
    }

    internal static BoxCollider AddBox(BoxCollider like, Bounds b)
    {
        // The copy keeps the layer, tag and physic material of `like` and sits beside it.
        var go = UnityEngine.Object.Instantiate(like.gameObject, like.transform.parent, false);
        go.name = like.gameObject.name + " (extra)";
        var box = go.GetComponent<BoxCollider>();
        FitBox(box, b);
        return box;
    }

    // A value preset of its own, so the original prefab's preset is left untouched.
    internal static void SetValue(GameObject go, ValuableVolume.Type volume, int min, int max, string label)
    {
        var v = go.GetComponent<ValuableObject>();
        v.volumeType = volume;
        // A new preset is made on every call.
        var val = ScriptableObject.CreateInstance<Value>();
        val.name = "Value - " + label;
        val.valueMin = min;
        // A max below min is raised to it, so min 500 with max 300 gives 500–500.
        val.valueMax = Mathf.Max(min, max);
        UnityEngine.Object.DontDestroyOnLoad(val);
        v.valuePreset = val;
    }

    // Mass, durability and sound presets, looked up by the game's own asset names. A null
    // argument leaves that preset as it is.
    internal static void Feel(GameObject go, string mass, string durability, string sound = null)
    {
        var v = go.GetComponent<ValuableObject>();
        // Without a ValuableObject nothing happens, and the preset table is not built either.
        if (!v) return;

        if (presets == null)
        {
            presets = new Dictionary<string, UnityEngine.Object>();
            // All valuables are loaded so their presets are in memory for FindObjectsOfTypeAll.
            Resources.LoadAll<GameObject>("Valuables");   // pull them all in
            foreach (var p in Resources.FindObjectsOfTypeAll<PhysAttribute>())
                presets["PhysAttribute " + p.name.Replace("PhysAttribute ", "")] = p;
            foreach (var d in Resources.FindObjectsOfTypeAll<Durability>())
                presets["Durability " + d.name.Replace("Durability ", "").Trim()] = d;
            foreach (var a in Resources.FindObjectsOfTypeAll<PhysAudio>())
                presets["PhysAudio " + a.name.Replace("PhysAudio - ", "")] = a;
        }

        if (mass != null)
        {
            var preset = FindPreset<PhysAttribute>("PhysAttribute " + mass, go);
            // When no preset is found, the existing one is kept.
            if (preset) v.physAttributePreset = preset;
        }
        if (durability != null)
        {
            var preset = FindPreset<Durability>("Durability " + durability, go);
            if (preset) v.durabilityPreset = preset;
        }
        if (sound != null)
        {
            var preset = FindPreset<PhysAudio>("PhysAudio " + sound, go);
            if (preset) v.audioPreset = preset;
        }
    }

    static Dictionary<string, UnityEngine.Object> presets;

    // Registers with REPOLib: as loot that turns up in levels, or as a network prefab that
    // is only ever spawned.
    internal static PrefabRef Register(GameObject loot, bool inLevels = false)
    {
        var r = inLevels
            ? Valuables.RegisterValuable(loot)
            : NetworkPrefabs.RegisterNetworkPrefab("Valuables/" + loot.name, loot);
        // Callers must handle the exception. Nothing is logged here on failure.
        if (r == null)
            throw new Exception("REPOLib refused to register " + loot.name + ".");

        Plugin.Log.LogInfo("Registered " + loot.name + (inLevels ? " (level loot)." : " (spawned only)."));
        return r;
    }

    // While held, turns the object to face its holder upright. A rotating grab is left to
    // the player and only gets a weaker torque.
    internal static void HoldUpright(PhysGrabObject pgo, float torque = 6f, float massWhileHeld = -1f)
    {
        if (!pgo || !pgo.grabbed) return;

        var rotating = false;
        // One rotating grabber lowers the torque for the whole object.
        foreach (var gr in pgo.playerGrabbing)
        {
            if (!gr || !gr.playerAvatar || !gr.playerAvatar.localCamera) continue;

            if (gr.isRotating)
            {
                rotating = true;
                continue;
            }
            var cam = gr.playerAvatar.localCamera.GetOverrideTransform();
            if (!cam) continue;

            var fwd = cam.forward; fwd.y = 0f;         // the camera's view of "toward the player"
            // Looking straight up or down leaves no horizontal forward, so the camera's up is used
            // instead.
            if (fwd.sqrMagnitude < 0.001f) fwd = cam.up;   // head nearly vertical
            // Negated so the object's front turns toward the holder.
            fwd.y = 0f; fwd = -fwd.normalized;

            // The grab targets are stored relative to the grab's physRotation.
            var inv = Quaternion.Inverse(gr.physRotation);
            gr.cameraRelativeGrabbedForward = inv * cam.InverseTransformDirection(fwd);
            gr.cameraRelativeGrabbedUp      = inv * cam.InverseTransformDirection(Vector3.up);
        }

        // These overrides last 0.1 s, so this has to run every frame while held.
        pgo.OverrideTorqueStrength(rotating ? 2f : torque, 0.1f);
        pgo.OverrideAngularDrag(20f, 0.1f);

        // The default of -1, or any value of 0 or less, leaves the mass alone.
        if (massWhileHeld > 0f)
            pgo.OverrideMass(massWhileHeld, 0.1f);
    }
}
