// Stand-in for UnityEngine.Collider, BoxCollider, SphereCollider, CapsuleCollider (Unity engine): shapes the stand-in's Physics queries read.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        internal static readonly List<Collider> s_All = new List<Collider>();

        public Collider()
        {
            lock (s_All) s_All.Add(this);
        }

        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => (object)m_GameObject == null ? null : GetComponentInParent<Rigidbody>();

        /// <summary>World-space axis-aligned bounds (empty when disabled or inactive, as Unity's).</summary>
        public Bounds bounds => InScene ? WorldBounds() : default;

        internal bool InScene => enabled && !m_Destroyed && (object)m_GameObject != null && m_GameObject.activeInHierarchy;

        /// <summary>
        /// Without an override this gives a zero-size box at the transform position, whereas
        /// Unity's collider bounds always cover the collider's actual shape.
        /// </summary>
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        /// <summary>Closest point on the collider to a world position (the position itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 position) => ClosestPointInternal(position);

        internal virtual Vector3 ClosestPointInternal(Vector3 p) => WorldBounds().ClosestPoint(p);

        // Cast of a point against the shape grown by inflate (per axis of the shape's own frame for boxes, x for round shapes) along a unit direction: true on a hit ahead, or with startsInside and distance 0 when the origin is inside.
        internal virtual bool Cast(Vector3 origin, Vector3 dir, Vector3 inflate, out float distance, out Vector3 normal, out bool startsInside)
        {
            Bounds b = WorldBounds();
            b.extents += inflate;
            return Shapes.BoxCast(b.center, b.extents, Quaternion.identity, origin, dir, out distance, out normal, out startsInside);
        }

        // This collider as an oriented box (centre, half extents, rotation) for box overlaps.
        internal virtual void AsBox(out Vector3 centre, out Vector3 half, out Quaternion rot)
        {
            Bounds b = WorldBounds();
            centre = b.center;
            half = b.extents;
            rot = Quaternion.identity;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override void AsBox(out Vector3 centre, out Vector3 half, out Quaternion rot)
        {
            Transform t = transform;
            centre = t.TransformPoint(center);
            Vector3 s = t.lossyScale;
            half = new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * 0.5f;
            rot = t.rotation;
        }

        internal override Bounds WorldBounds()
        {
            AsBox(out Vector3 c, out Vector3 h, out Quaternion r);
            return Shapes.BoxBounds(c, h, r);
        }

        internal override Vector3 ClosestPointInternal(Vector3 p)
        {
            AsBox(out Vector3 c, out Vector3 h, out Quaternion r);
            return Shapes.BoxClosest(c, h, r, p);
        }

        internal override bool Cast(Vector3 origin, Vector3 dir, Vector3 inflate, out float distance, out Vector3 normal, out bool startsInside)
        {
            AsBox(out Vector3 c, out Vector3 h, out Quaternion r);
            return Shapes.BoxCast(c, h + inflate, r, origin, dir, out distance, out normal, out startsInside);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal void World(out Vector3 c, out float r)
        {
            c = transform.TransformPoint(center);
            Vector3 s = transform.lossyScale;
            r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        }

        internal override Bounds WorldBounds()
        {
            World(out Vector3 c, out float r);
            return new Bounds(c, new Vector3(r, r, r) * 2f);
        }

        internal override Vector3 ClosestPointInternal(Vector3 p)
        {
            World(out Vector3 c, out float r);
            Vector3 d = p - c;
            return d.magnitude <= r ? p : c + d.normalized * r;
        }

        internal override bool Cast(Vector3 origin, Vector3 dir, Vector3 inflate, out float distance, out Vector3 normal, out bool startsInside)
        {
            World(out Vector3 c, out float r);
            return Shapes.SphereCast(c, r + inflate.x, origin, dir, out distance, out normal, out startsInside);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal void World(out Vector3 a, out Vector3 b, out float r)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float axisScale = Math.Abs(direction == 0 ? s.x : direction == 2 ? s.z : s.y);
            float side = direction == 0 ? Math.Max(Math.Abs(s.y), Math.Abs(s.z))
                : direction == 2 ? Math.Max(Math.Abs(s.x), Math.Abs(s.y)) : Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            r = radius * side;
            float halfLine = Math.Max(0f, height * axisScale * 0.5f - r);
            Vector3 c = t.TransformPoint(center);
            Vector3 worldAxis = t.rotation * axis;
            a = c - worldAxis * halfLine;
            b = c + worldAxis * halfLine;
        }

        internal override Bounds WorldBounds()
        {
            World(out Vector3 a, out Vector3 b, out float r);
            var bounds = new Bounds(a, Vector3.zero);
            bounds.Encapsulate(b);
            bounds.Expand(r * 2f);
            return bounds;
        }

        internal override Vector3 ClosestPointInternal(Vector3 p)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            Vector3 q = Shapes.SegmentClosest(a, b, p);
            Vector3 d = p - q;
            return d.magnitude <= r ? p : q + d.normalized * r;
        }

        internal override bool Cast(Vector3 origin, Vector3 dir, Vector3 inflate, out float distance, out Vector3 normal, out bool startsInside)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            return Shapes.CapsuleCast(a, b, r + inflate.x, origin, dir, out distance, out normal, out startsInside);
        }
    }
}
