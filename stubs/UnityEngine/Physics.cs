// Plain stand-in for the Unity engine's physics queries, written for the KatanaMod plug-in: overlap, ray and sphere-cast
// queries computed against the sphere and box colliders that exist in the stand-in scene. No simulation runs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }

        /// <summary>
        /// AddForce does nothing in this stub, whatever the mode. Unity adds the force to a
        /// non-kinematic body.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) { }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // Closest point on (or in) the collider to p, in world space.
        public abstract Vector3 ClosestPoint(Vector3 p);

        public abstract Bounds bounds { get; }

        internal float MaxScale { get { var s = transform.lossyScale; return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private Vector3 WorldCenter => transform.TransformPoint(center);
        private float WorldRadius => radius * MaxScale;

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 c = WorldCenter, d = p - c;
            float r = WorldRadius;
            return d.sqrMagnitude <= r * r ? p : c + d.normalized * r;
        }

        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p) - center, h = size * 0.5f;
            l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return transform.TransformPoint(l + center);
        }

        public override Bounds bounds
        {
            get
            {
                Vector3 h = size * 0.5f;
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
                return b;
            }
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public static class Physics
    {
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = Vector3.Dot(ab, ab);
            if (len < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Object.FindObjectsByType<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger));
        }

        private static int Fill<T>(IEnumerable<T> found, T[] results)
        {
            int n = 0;
            foreach (var f in found)
            {
                if (n >= results.Length) break;
                results[n++] = f;
            }
            return n;
        }

        private static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, q).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask) =>
            Fill(OverlapSphere(position, radius, layerMask), results);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q) =>
            Fill(OverlapSphere(position, radius, layerMask, q), results);

        // The closest pair between a convex collider and the segment, found by alternating projections.
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Candidates(layerMask, q).Where(c =>
            {
                Vector3 s = (point0 + point1) * 0.5f;
                for (int i = 0; i < 8; i++) s = ClosestOnSegment(point0, point1, c.ClosestPoint(s));
                return (c.ClosestPoint(s) - s).sqrMagnitude <= radius * radius;
            });
            return Fill(hits, results);
        }

        // Sphere tracing against the exact distance to each collider; a collider that already holds the start of a
        // ray is not hit, as in the engine.
        private static bool Trace(Collider c, Vector3 origin, Vector3 dir, float radius, float maxDistance, bool skipStartOverlap, out RaycastHit hit)
        {
            hit = default;
            float t = 0f;
            Vector3 lastAway = -dir;
            for (int i = 0; i < 128 && t <= maxDistance; i++)
            {
                Vector3 p = origin + dir * t, cp = c.ClosestPoint(p), away = p - cp;
                float d = away.magnitude - radius;
                if (d <= 1e-4f)
                {
                    if (i == 0 && skipStartOverlap) return false;
                    if (away.sqrMagnitude > 1e-10f) lastAway = away;
                    hit = new RaycastHit { collider = c, distance = t, point = i == 0 && radius > 0f ? cp : p - lastAway.normalized * radius, normal = lastAway.normalized };
                    // When a sphere cast starts already overlapping a collider, this stub gives
                    // distance zero, the collider's closest point as the hit point, and a normal
                    // pointing from that point toward the origin. Unity also gives distance zero,
                    // but returns a zero point and a normal opposite the cast direction.
                    if (i == 0) hit.point = cp;
                    return true;
                }
                lastAway = away;
                t += d;
            }
            return false;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default;
            bool any = false;
            Vector3 dir = direction.normalized;
            foreach (var c in Candidates(layerMask, q))
                if (Trace(c, origin, dir, 0f, maxDistance, true, out var h) && (!any || h.distance < hitInfo.distance))
                {
                    hitInfo = h;
                    any = true;
                }
            return any;
        }


        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask) =>
            SphereCastNonAlloc(origin, radius, direction, results, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, q))
                if (Trace(c, origin, dir, radius, maxDistance, false, out var h)) hits.Add(h);
            return Fill(hits, results);
        }
    }
}
