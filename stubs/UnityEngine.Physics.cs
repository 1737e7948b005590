// Stand-in for Unity's physics module (UnityEngine.PhysicsModule). Every collider is an
// axis-aligned box (its world bounds); queries test the enabled colliders of active scene objects
// by layer mask and trigger rule. Rays that start inside a box do not hit it, as in Unity.
// Rigidbodies only hold their values. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        public bool isTrigger;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        /// <summary>World-space box of the collider; a plain Collider is a point at its transform.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>The local box's eight corners through the transform, enclosed in an axis-aligned box.</summary>
        internal Bounds WorldBox(Vector3 center, Vector3 size)
        {
            var t = transform;
            var b = new Bounds(t.TransformPoint(center - size * 0.5f), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(t.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public override Bounds bounds => WorldBox(center, size);
    }

    /// <summary>An upright capsule, taken as its enclosing box.</summary>
    public class CharacterController : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public override Bounds bounds => WorldBox(center, new Vector3(2f * radius, Math.Max(height, 2f * radius), 2f * radius));
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        /// <summary>
        /// This is always the collider's transform here; in Unity it is the attached Rigidbody's
        /// transform when the collider has one.
        /// </summary>
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            // UseGlobal follows Unity's default setting, under which queries hit triggers.
            bool triggers = q != QueryTriggerInteraction.Ignore;
            return Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger));
        }

        static bool HitBox(Collider c, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var b = c.bounds;
            var dir = direction.normalized;
            if (dir.sqrMagnitude == 0f || b.Contains(origin)) return false;
            if (!b.IntersectRay(new Ray(origin, dir), out float d) || d > maxDistance) return false;
            var point = origin + dir * d;
            var normal = Vector3.zero;
            Vector3 lo = b.min, hi = b.max;
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float dl = Math.Abs(point[i] - lo[i]), dh = Math.Abs(point[i] - hi[i]);
                // The normal is the world axis of the box face nearest the hit point, so a rotated
                // BoxCollider gives an axis normal where Unity gives the rotated face's normal.
                if (dl < best) { best = dl; normal = Vector3.zero; normal[i] = -1f; }
                if (dh < best) { best = dh; normal = Vector3.zero; normal[i] = 1f; }
            }
            hit = new RaycastHit { m_Collider = c, point = point, normal = normal, distance = d };
            return true;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (HitBox(c, origin, direction, maxDistance, out var hit)) hits.Add(hit);
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        /// <summary>Distance from the segment to the box, found by ternary search (it is convex along the segment).</summary>
        static float SegmentDistance(Bounds b, Vector3 start, Vector3 end)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 60; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (b.SqrDistance(Vector3.Lerp(start, end, m1)) <= b.SqrDistance(Vector3.Lerp(start, end, m2))) hi = m2; else lo = m1;
            }
            return Mathf.Sqrt(b.SqrDistance(Vector3.Lerp(start, end, (lo + hi) / 2f)));
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, queryTriggerInteraction).Any(c => SegmentDistance(c.bounds, start, end) <= radius);
    }
}
