// Stand-in for Unity's physics queries (UnityEngine.Physics, colliders, CharacterController, LayerMask):
// no simulation; queries test rays and boxes against the world-space bounds of the enabled colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Each collider is reduced to an axis-aligned world box, built from its local box and its
    /// transform. A cast widens each such box by the caster's half extents and intersects one ray
    /// with it. CharacterController.Move moves by the result of one such cast. Every query first
    /// filters colliders by layer and trigger setting.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        internal Collider hitCollider;
        public Collider collider { get { return hitCollider; } }
        public Transform transform { get { return hitCollider != null ? hitCollider.transform : null; } }
    }

    public struct LayerMask
    {
        // Unity's built-in layers; a project layer gets the next free slot the first time its name is used.
        private static readonly List<string> names = new List<string>
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", ""
        };

        private int mask;
        public int value { get { return mask; } set { mask = value; } }

        public static implicit operator int(LayerMask m) { return m.mask; }
        public static implicit operator LayerMask(int i) { return new LayerMask { mask = i }; }

        /// <summary>
        /// Unlike Unity, where NameToLayer gives -1 for a name that is not a defined layer, this
        /// stub defines such a name instead.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            int i = names.IndexOf(layerName);
            if (i < 0 && !string.IsNullOrEmpty(layerName) && names.Count < 32)
            {
                names.Add(layerName);
                i = names.Count - 1;
            }
            return i;
        }

        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames)
            {
                int i = NameToLayer(n);
                if (i >= 0)
                {
                    m |= 1 << i;
                }
            }
            return m;
        }
    }

    public static class SortingLayer
    {
        /// <summary>
        /// Returns the string's hash code, rather than, as in Unity, the ID of a sorting layer
        /// defined in the project.
        /// </summary>
        public static int NameToID(string name) { return name.GetHashCode(); }
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public GameObject gameObject { get { return collider != null ? collider.gameObject : null; } }
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    public class Collider : Component
    {
        private bool enabledFlag = true;
        public bool enabled { get { return enabledFlag; } set { enabledFlag = value; } }
        public bool isTrigger { get; set; }

        // The collider's box in its own space.
        internal virtual Bounds LocalBounds { get { return new Bounds(Vector3.zero, Vector3.one); } }

        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Transform t = transform;
                Vector3 c = t.TransformPoint(local.center);
                Bounds b = new Bounds(c, Vector3.zero);
                Vector3 e = local.extents;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    b.Encapsulate(t.TransformPoint(corner));
                }
                return b;
            }
        }

        // The point of the collider's bounds nearest to position.
        public Vector3 ClosestPoint(Vector3 position) { return Vector3.Min(Vector3.Max(position, bounds.min), bounds.max); }

    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds { get { return new Bounds(center, size); } }
    }

    /// <summary>
    /// Unlike Unity, which tests the real sphere, this stub tests a sphere, like every collider
    /// here, as its box.
    /// </summary>
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds { get { return new Bounds(center, Vector3.one * radius * 2f); } }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override Bounds LocalBounds { get { return new Bounds(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f)); } }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds { get { return sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero); } }
    }

    public class CharacterController : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public float minMoveDistance { get; set; } = 0.001f;
        public bool isGrounded { get; private set; }

        internal override Bounds LocalBounds { get { return new Bounds(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f)); } }

        // Moves by motion, stopping on the first collider in the way; grounded when a collider is just below.
        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || motion.magnitude < minMoveDistance)
            {
                return CollisionFlags.None;
            }
            Vector3 start = transform.position;
            Vector3 half = bounds.extents;
            RaycastHit hit;
            float distance = motion.magnitude;
            CollisionFlags flags = CollisionFlags.None;
            // Unity's Move slides along what it hits and uses slopeLimit and stepOffset to climb.
            // This stub stops short instead and never reads those two.
            if (Physics.Cast(start + center, half, motion.normalized, distance, Physics.AllLayers, QueryTriggerInteraction.Ignore, this, out hit))
            {
                motion = motion.normalized * Mathf.Max(0f, hit.distance - skinWidth);
                flags = hit.normal.y > 0.5f ? CollisionFlags.Below : hit.normal.y < -0.5f ? CollisionFlags.Above : CollisionFlags.Sides;
            }
            transform.position = start + motion;
            RaycastHit below;
            isGrounded = (flags & CollisionFlags.Below) != 0
                || Physics.Cast(transform.position + center, half, Vector3.down, skinWidth * 2f, Physics.AllLayers, QueryTriggerInteraction.Ignore, this, out below);
            return flags;
        }

    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;

        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Object.FindObjectsOfType<Collider>()
                .Where(c => c.enabled && ((1 << c.gameObject.layer) & layerMask) != 0 && (triggers || !c.isTrigger));
        }

        internal static bool Hit(Collider c, Bounds b, Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = new RaycastHit();
            float d;
            if (!b.IntersectRay(ray, out d) || d > maxDistance)
            {
                return false;
            }
            Vector3 p = ray.origin + ray.direction * d;
            Vector3 n = Vector3.zero;
            Vector3 rel = p - b.center;
            float best = -1f;
            for (int i = 0; i < 3; i++)
            {
                float f = b.extents[i] > 0 ? Mathf.Abs(rel[i]) / b.extents[i] : 1f;
                if (f > best)
                {
                    best = f;
                    n = Vector3.zero;
                    n[i] = Mathf.Sign(rel[i]);
                }
            }
            hit.point = p;
            hit.normal = d == 0f ? -ray.direction : n;
            hit.distance = d;
            hit.hitCollider = c;
            return true;
        }

        // Sweeps a box (or a point, when halfExtents is zero) along direction against the colliders' bounds.
        internal static bool Cast(Vector3 origin, Vector3 halfExtents, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, Collider ignore, out RaycastHit nearest)
        {
            nearest = new RaycastHit();
            bool any = false;
            foreach (RaycastHit h in CastAll(origin, halfExtents, direction, maxDistance, layerMask, q, ignore))
            {
                // As in Unity, a ray or a box does not detect a collider that it starts inside (or touching).
                Bounds b = h.collider.bounds;
                b.extents += halfExtents;
                if (b.Contains(origin))
                {
                    continue;
                }
                if (!any || h.distance < nearest.distance)
                {
                    nearest = h;
                    any = true;
                }
            }
            return any;
        }

        private static List<RaycastHit> CastAll(Vector3 origin, Vector3 halfExtents, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, Collider ignore)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Ray ray = new Ray(origin, direction);
            foreach (Collider c in Colliders(layerMask, q).ToList())
            {
                if (c == ignore || (ignore != null && c.transform.IsChildOf(ignore.transform)))
                {
                    continue;
                }
                Bounds b = c.bounds;
                b.extents += halfExtents;
                RaycastHit h;
                if (Hit(c, b, ray, maxDistance, out h))
                {
                    h.point -= Vector3.Scale(h.normal, halfExtents);
                    hits.Add(h);
                }
            }
            return hits;
        }

        private static Vector3 OrientedExtents(Vector3 halfExtents, Quaternion orientation)
        {
            Vector3 r = orientation * new Vector3(halfExtents.x, 0, 0);
            Vector3 u = orientation * new Vector3(0, halfExtents.y, 0);
            Vector3 f = orientation * new Vector3(0, 0, halfExtents.z);
            return new Vector3(
                Mathf.Abs(r.x) + Mathf.Abs(u.x) + Mathf.Abs(f.x),
                Mathf.Abs(r.y) + Mathf.Abs(u.y) + Mathf.Abs(f.y),
                Mathf.Abs(r.z) + Mathf.Abs(u.z) + Mathf.Abs(f.z));
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, Vector3.zero, direction, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Unity sweeps the rotated box itself, while here it is widened to the axis-aligned
            // box that holds it.
            return Cast(center, OrientedExtents(halfExtents, orientation), direction, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Unity sweeps a sphere, while this stub sweeps a cube with half size radius.
            return CastAll(origin, Vector3.one * radius, direction, maxDistance, layerMask, queryTriggerInteraction, null).ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Colliders(layerMask, queryTriggerInteraction).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Bounds box = new Bounds(center, OrientedExtents(halfExtents, orientation) * 2f);
            return Colliders(layerMask, queryTriggerInteraction).Where(c => c.bounds.Intersects(box)).ToArray();
        }

    }
}
