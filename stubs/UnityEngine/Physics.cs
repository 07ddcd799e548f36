// Stand-in for UnityEngine.Physics (Unity engine): queries answered from the enabled colliders' shapes, with layer masks and trigger rules; no simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        public static bool queriesHitTriggers { get; set; } = true;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        // ---- candidates -------------------------------------------------------------------

        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            bool triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide
                || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var list = new List<Collider>();
            lock (Collider.s_All)
            {
                Collider.s_All.RemoveAll(c => c.m_Destroyed);
                foreach (Collider c in Collider.s_All)
                {
                    if (!c.enabled || !c.InScene) continue;
                    if (c.isTrigger && !triggers) continue;
                    if (((1 << c.gameObject.layer) & layerMask) == 0) continue;
                    list.Add(c);
                }
            }
            return list;
        }

        // ---- casts ------------------------------------------------------------------------------

        // All hits along a cast; allowInside adds colliders the shape starts in (distance 0), as the *All casts do.
        private static List<RaycastHit> CastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction, Func<Collider, Vector3> inflate, float contactBack, bool allowInside)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1E-12f) return hits;
            Vector3 dir = direction.normalized;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (!c.Cast(origin, dir, inflate(c), out float distance, out Vector3 normal, out bool inside)) continue;
                if (inside)
                {
                    if (allowInside) hits.Add(new RaycastHit { m_Collider = c, distance = 0f, point = Vector3.zero, normal = -dir });
                    continue;
                }
                if (distance > maxDistance) continue;
                hits.Add(new RaycastHit
                {
                    m_Collider = c,
                    distance = distance,
                    normal = normal,
                    point = origin + dir * distance - normal * contactBack,
                });
            }
            return hits;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit h in hits)
            {
                if (!found || h.distance < hitInfo.distance)
                {
                    hitInfo = h;
                    found = true;
                }
            }
            return found;
        }

        private static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        private static readonly Func<Collider, Vector3> NoInflate = _ => Vector3.zero;

        private static Func<Collider, Vector3> Round(float radius) => _ => new Vector3(radius, radius, radius);

        // ---- rays --------------------------------------------------------------------------------

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(CastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction, NoInflate, 0f, false), out hitInfo);

        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        // ---- shape casts ---------------------------------------------------------------------

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(CastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction, Round(radius), radius, false), out hitInfo);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(CastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction, Round(radius), radius, true), results);

        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo,
            Quaternion orientation, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // The cast box grows each target by its extent along the target's own axes (boxes) or its widest reach (round shapes).
            Vector3 reach = Shapes.BoxBounds(Vector3.zero, halfExtents, orientation).extents;
            float round = Math.Max(reach.x, Math.Max(reach.y, reach.z));
            Func<Collider, Vector3> inflate = c =>
            {
                if (!(c is BoxCollider)) return c is SphereCollider || c is CapsuleCollider ? new Vector3(round, round, round) : reach;
                c.AsBox(out _, out _, out Quaternion rc);
                return Shapes.BoxBounds(Vector3.zero, halfExtents, Quaternion.Inverse(rc) * orientation).extents;
            };
            Vector3 dir = direction.normalized;
            bool found = Nearest(CastAll(center, direction, maxDistance, layerMask, queryTriggerInteraction, inflate, 0f, false), out hitInfo);
            // The hit point here is the target's closest point to the box centre moved along the
            // cast by the hit distance, not the true contact point that Unity's exact box sweep
            // reports. The ray-against-grown-target test above is likewise only an approximation
            // of that sweep.
            if (found) hitInfo.point = hitInfo.collider.ClosestPoint(center + dir * hitInfo.distance);
            return found;
        }

        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo) =>
            BoxCast(center, halfExtents, direction, out hitInfo, Quaternion.identity);

        // ---- overlaps ------------------------------------------------------------------------------

        private static bool SphereTouches(Collider c, Vector3 position, float radius) =>
            (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius;

        /// <summary>
        /// This stub tests spheres sampled along the segment instead of the exact capsule Unity
        /// tests, so a shape that touches only between samples can be missed. The samples are
        /// spaced about half a radius apart, with at most 64 steps. For example, length 10 and
        /// radius 1 gives 20 steps and 21 spheres, while length 100 and radius 1 hits the 64-step
        /// cap, so the spacing is about 1.56.
        /// </summary>
        private static bool CapsuleTouches(Collider c, Vector3 point0, Vector3 point1, float radius)
        {
            float length = (point1 - point0).magnitude;
            int steps = Math.Min(64, Math.Max(1, (int)Math.Ceiling(length / Math.Max(1E-3f, radius * 0.5f))));
            for (int i = 0; i <= steps; i++)
            {
                if (SphereTouches(c, Vector3.Lerp(point0, point1, (float)i / steps), radius)) return true;
            }
            return false;
        }

        private static bool BoxTouches(Collider c, Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            if (c is SphereCollider sphere)
            {
                sphere.World(out Vector3 sc, out float sr);
                return (Shapes.BoxClosest(center, halfExtents, orientation, sc) - sc).sqrMagnitude <= sr * sr;
            }
            if (c is CapsuleCollider capsule)
            {
                capsule.World(out Vector3 a, out Vector3 b, out float r);
                float length = (b - a).magnitude;
                // This uses the same sampling as CapsuleTouches, so overlaps between a box and a
                // capsule collider are approximate here, unlike Unity's exact test.
                int steps = Math.Min(64, Math.Max(1, (int)Math.Ceiling(length / Math.Max(1E-3f, r * 0.5f))));
                for (int i = 0; i <= steps; i++)
                {
                    Vector3 p = Vector3.Lerp(a, b, (float)i / steps);
                    if ((Shapes.BoxClosest(center, halfExtents, orientation, p) - p).sqrMagnitude <= r * r) return true;
                }
                return false;
            }
            c.AsBox(out Vector3 cc, out Vector3 ch, out Quaternion cr);
            return Shapes.BoxesOverlap(center, halfExtents, orientation, cc, ch, cr);
        }

        private static List<Collider> Overlapping(int layerMask, QueryTriggerInteraction queryTriggerInteraction, Func<Collider, bool> touches)
        {
            var found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (touches(c)) found.Add(c);
            }
            return found;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlapping(layerMask, queryTriggerInteraction, c => SphereTouches(c, position, radius)), results);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlapping(layerMask, queryTriggerInteraction, c => BoxTouches(c, center, halfExtents, orientation)).ToArray();

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => OverlapBox(center, halfExtents, Quaternion.identity);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlapping(mask, queryTriggerInteraction, c => BoxTouches(c, center, halfExtents, orientation)), results);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results) =>
            OverlapBoxNonAlloc(center, halfExtents, results, Quaternion.identity);

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlapping(layerMask, queryTriggerInteraction, c => CapsuleTouches(c, start, end, radius)).Count > 0;
    }
}
