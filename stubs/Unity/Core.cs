// Stand-in for the Unity engine's core: objects, game objects, transforms, components and their
// messages, the frame loop, time, random numbers and resources. Not the engine, only enough of it,
// done plainly, for the plug-in's own code to run here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None }
    public enum PrimitiveType { Cylinder = 2, Cube = 3, Quad = 5 }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }

    public class Object
    {
        // Every object not yet destroyed, assets and scene alike.
        internal static readonly List<Object> live = new();
        string ownName = "";
        internal bool destroyed, persistent;
        public HideFlags hideFlags;

        public Object() => live.Add(this);

        public string name
        {
            get => this is Component c ? c.gameObject.name : ownName;
            set { if (this is Component c) c.gameObject.name = value; else ownName = value; }
        }

        // A destroyed object tests false, as in the engine.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object o, float t = 0f) { if (o) Loop.Later(o, t); }
        public static void DestroyImmediate(Object o) { if (o) o.Gone(); }
        internal virtual void Gone() { destroyed = true; live.Remove(this); }

        // Kept through Loop.NewScene.
        public static void DontDestroyOnLoad(Object o) => (o is Component c ? c.transform.root.gameObject : o).persistent = true;

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
            => live.OfType<T>().Where(o => o is Component c ? c.gameObject.activeInHierarchy : o is not GameObject g || g.activeInHierarchy).ToArray();

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Copy(original, null, false, c => c.transform.SetPositionAndRotation(position, rotation));
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Copy(original, parent, worldPositionStays, null);

        // A copy as the engine makes one: new components whose initializers run, then their public and
        // [SerializeField] fields copied, references into the copied hierarchy pointed at the copies.
        static T Copy<T>(T original, Transform parent, bool stays, Action<GameObject> pose) where T : Object
        {
            var src = original as GameObject ?? (original as Component)?.gameObject ?? throw new NotSupportedException("Instantiate " + original);
            var map = new Dictionary<Object, Object>();
            var copy = Tree(src, map);
            foreach (var pair in map) if (pair.Key is Component from && from is not Transform) Fields(from, (Component)pair.Value, map);
            copy.name = src.name + "(Clone)";
            copy.transform.SetParent(parent, stays);
            pose?.Invoke(copy);
            copy.Wake();
            return (T)map[original];
        }

        static GameObject Tree(GameObject s, Dictionary<Object, Object> map)
        {
            var g = new GameObject(s.name) { layer = s.layer, tag = s.tag, hideFlags = s.hideFlags };
            g.active = s.active;
            map[s] = g;
            map[s.transform] = g.transform;
            g.transform.localPosition = s.transform.localPosition;
            g.transform.localRotation = s.transform.localRotation;
            g.transform.localScale = s.transform.localScale;
            foreach (var c in s.parts)
                if (c is not Transform) map[c] = g.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            foreach (var k in s.transform.kids) Tree(k.gameObject, map).transform.SetParent(g.transform, false);
            return g;
        }

        static void Fields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && !f.IsNotSerialized)
                        f.SetValue(to, Remap(f.GetValue(from), map));
        }

        /// <summary>
        /// Any other reference value, such as a dictionary or a plain serializable class, is handed
        /// over as the same instance here, so original and copy share it. Unity gives a
        /// serializable class its own instance and leaves unserialized types to the copy's
        /// initializers.
        /// </summary>
        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (v is Array a)
            {
                var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (var i = 0; i < a.Length; i++) copy.SetValue(Remap(a.GetValue(i), map), i);
                return copy;
            }
            if (v is IList list && v.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (var x in list) copy.Add(Remap(x, map));
                return copy;
            }
            return v;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);

        internal override void Gone()
        {
            if (this is MonoBehaviour b && b.awoken) Messages.Send(b, "OnDestroy");
            go.parts.Remove(this);
            base.Gone();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> parts = new();
        internal bool active = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = Attach(new Transform());
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Deactivating sends no OnDisable here, as Unity would; it only keeps the object's
        /// behaviours out of Start and Update in Loop.Frame.
        /// </summary>
        public void SetActive(bool value) { active = value; Wake(); }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = Attach(new T());
            Wake();
            return c;
        }

        internal T Attach<T>(T c) where T : Component { c.go = this; parts.Add(c); return c; }

        // Awake, once, for each behaviour that is now active in the hierarchy.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (var c in parts.ToArray())
                if (c is MonoBehaviour b && !b.awoken && b) { b.awoken = true; Messages.Send(b, "Awake"); }
            foreach (var k in transform.kids.ToArray()) k.gameObject.Wake();
        }

        public T GetComponent<T>() => parts.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => parts.OfType<T>().ToArray();
        /// <summary>
        /// Inactive parents are searched here too, while Unity's GetComponentInParent skips
        /// inactive game objects unless includeInactive is passed.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent)
                foreach (var c in t.gameObject.parts) if (c is T found) return found;
            return default;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(parts.OfType<T>());
            foreach (var k in transform.kids) k.gameObject.Collect(found, includeInactive);
        }

        // A unit shape with a renderer and a box collider (the engine gives some shapes other colliders).
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            g.AddComponent<BoxCollider>().size = type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f) : Vector3.one;
            return g;
        }

        internal override void Gone()
        {
            foreach (var k in transform.kids.ToArray()) k.gameObject.Gone();
            foreach (var c in parts.ToArray()) if (c is not Transform) c.Gone();
            transform.SetParent(null, false);
            transform.destroyed = true;
            live.Remove(transform);
            base.Gone();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> kids = new();
        Transform above;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => above; set => SetParent(value); }
        public Transform root => above ? above.root : this;
        public int childCount => kids.Count;
        public Transform GetChild(int i) => kids[i];

        public Vector3 position
        {
            get => above ? above.TransformPoint(localPosition) : localPosition;
            set => localPosition = above ? above.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => above ? above.rotation * localRotation : localRotation;
            set => localRotation = above ? Quaternion.Inverse(above.rotation) * value : value;
        }
        public Vector3 lossyScale => above ? Vector3.Scale(above.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return above ? above.TransformPoint(v) : v;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (above) p = above.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 p = position, s = lossyScale;
            var r = rotation;
            above?.kids.Remove(this);
            above = parent;
            parent?.kids.Add(this);
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
                var ps = parent ? parent.lossyScale : Vector3.one;
                localScale = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
            }
            gameObject.Wake();
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if (!(t = t.kids.FirstOrDefault(k => k.name == part))) return null;
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t; t = t.above) if (t == parent) return true;
            return false;
        }
    }

    // The messages the engine sends a behaviour by name: Awake, Start, Update, OnDestroy.
    static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> found = new();

        /// <summary>
        /// No other message is ever sent here; OnEnable, OnDisable, FixedUpdate, LateUpdate and the
        /// collision and trigger messages that Unity delivers never run.
        /// </summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!found.TryGetValue(key, out var m))
            {
                for (var t = b.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                found[key] = m;
            }
            // The engine logs what a message throws and goes on with the next.
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  :     Unity] " + e.InnerException); }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Random
    {
        static System.Random rng = new();
        /// <summary>
        /// The numbers come from System.Random, so a given seed yields a different sequence than it
        /// does in Unity.
        /// </summary>
        public static void InitState(int seed) => rng = new System.Random(seed);
        public static float value => (float)rng.NextDouble();
        /// <summary>
        /// The maximum is never returned here, since NextDouble stays below 1, while Unity's float
        /// Range and value both include their upper end.
        /// </summary>
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max > min ? rng.Next(min, max) : min;
    }

    // The host's frame loop: each frame, Start before a behaviour's first Update, then Update, then
    // what was destroyed goes.
    public static class Loop
    {
        static readonly List<(Object target, float at)> doomed = new();

        internal static void Later(Object o, float delay) => doomed.Add((o, Time.time + delay));

        public static void Frame(float dt = 1f / 30f)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.time += dt;
            foreach (var b in Object.live.OfType<MonoBehaviour>().ToArray())
            {
                if (!b || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                if (!b.started) { b.started = true; Messages.Send(b, "Start"); }
                if (b) Messages.Send(b, "Update");
            }
            foreach (var d in doomed.Where(d => d.at <= Time.time + 1e-4f).ToArray())
            {
                doomed.Remove(d);
                if (d.target) d.target.Gone();
            }
        }

        public static void Play(float seconds, float dt = 1f / 30f)
        {
            for (var t = dt; t <= seconds + 1e-4f; t += dt) Frame(dt);
        }

        // A new level: every object in the scene goes, but those kept with DontDestroyOnLoad.
        public static void NewScene()
        {
            foreach (var g in Object.live.OfType<GameObject>().Where(g => !g.transform.parent && !g.persistent).ToArray())
                if (g) g.Gone();
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> content = new();

        // The host's part: the game's content, under the paths it is loaded by.
        public static void Add(string path, Object asset) => content[path] = asset;

        public static T Load<T>(string path) where T : Object => content.TryGetValue(path, out var o) ? o as T : null;
        /// <summary>
        /// A path that names a single asset gives an empty array here, where Unity's LoadAll
        /// returns that asset.
        /// </summary>
        public static T[] LoadAll<T>(string path) where T : Object
            => content.Where(c => c.Key.StartsWith(path + "/")).Select(c => c.Value).OfType<T>().ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
    }
}
