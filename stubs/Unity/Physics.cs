// Stand-in for Unity's physics queries, on box colliders oriented by their transforms: rays and
// overlapping boxes, with layer masks and triggers. Nothing moves by physics here; Rigidbody is data.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class PhysicsMaterial : Object { }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public float mass = 1f;
        public Vector3 linearVelocity, angularVelocity;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public PhysicsMaterial sharedMaterial;
        public abstract Bounds bounds { get; }
        internal abstract bool Cast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal);
        internal abstract bool Overlaps(Vector3 centre, Vector3[] axes, Vector3 half);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;

        Vector3 Centre => transform.TransformPoint(center);
        Vector3[] Axes { get { var r = transform.rotation; return new[] { r * Vector3.right, r * Vector3.up, r * Vector3.forward }; } }
        Vector3 Half { get { var s = transform.lossyScale; return new Vector3(Mathf.Abs(s.x) * size.x, Mathf.Abs(s.y) * size.y, Mathf.Abs(s.z) * size.z) * 0.5f; } }

        public override Bounds bounds
        {
            get
            {
                Vector3[] a = Axes; var h = Half;
                var e = Vector3.zero;
                for (var i = 0; i < 3; i++) e += new Vector3(Mathf.Abs(a[i].x), Mathf.Abs(a[i].y), Mathf.Abs(a[i].z)) * h[i];
                return new Bounds(Centre, e * 2f);
            }
        }

        // Slabs along the box's own axes. A ray that starts inside the box doesn't hit it.
        internal override bool Cast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            Vector3[] a = Axes; var h = Half; var c = Centre;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            distance = 0f; normal = Vector3.zero;
            for (var i = 0; i < 3; i++)
            {
                float e = Vector3.Dot(c - origin, a[i]), f = Vector3.Dot(dir, a[i]);
                if (Mathf.Abs(f) < 1e-9f) { if (Mathf.Abs(e) > h[i]) return false; continue; }
                float t1 = (e - h[i] * Mathf.Sign(f)) / f, t2 = (e + h[i] * Mathf.Sign(f)) / f;
                if (t1 > near) { near = t1; normal = a[i] * -Mathf.Sign(f); }
                far = Mathf.Min(far, t2);
                if (near > far) return false;
            }
            distance = near;
            return near >= 0f;
        }

        // Separating axes: the two boxes' own and their crossings. Touching is not overlapping.
        internal override bool Overlaps(Vector3 centre, Vector3[] axes, Vector3 half)
        {
            Vector3[] a = Axes; var h = Half; var t = centre - Centre;
            var tests = new List<Vector3>(a.Concat(axes));
            foreach (var x in a) foreach (var y in axes) { var n = Vector3.Cross(x, y); if (n.sqrMagnitude > 1e-6f) tests.Add(n.normalized); }
            foreach (var l in tests)
            {
                float r = 0f;
                for (var i = 0; i < 3; i++) r += h[i] * Mathf.Abs(Vector3.Dot(a[i], l)) + half[i] * Mathf.Abs(Vector3.Dot(axes[i], l));
                if (Mathf.Abs(Vector3.Dot(t, l)) >= r) return false;
            }
            return true;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        // Positions are read straight from the transforms, so there is nothing to bring up to date.
        public static void SyncTransforms() { }

        static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q)
            => Object.live.OfType<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy
                && (mask & 1 << c.gameObject.layer) != 0 && (!c.isTrigger || q != QueryTriggerInteraction.Ignore));

        // Nearest first.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
                                              int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Live(layerMask, q))
                if (c.Cast(origin, dir, out var d, out var n) && d <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + dir * d, normal = n, distance = d, collider = c });
            // Unity's RaycastAll returns hits in no guaranteed order, so code that relies on this
            // sorting works here but may not in the engine.
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
                                   int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hitInfo = hits.FirstOrDefault();
            return hits.Length > 0;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
                                            int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var axes = new[] { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            return Live(layerMask, q).Where(c => c.Overlaps(center, axes, halfExtents)).ToArray();
        }
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new() { value = v };
        /// <summary>
        /// Layers 1 and 4 give an empty name here, unlike Unity, which names them TransparentFX and
        /// Water, and Unity also returns names set in the project for user layers.
        /// </summary>
        public static string LayerToName(int layer) => layer switch { 0 => "Default", 2 => "Ignore Raycast", 5 => "UI", _ => "" };
    }
}
