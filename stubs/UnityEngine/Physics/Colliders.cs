// Stand-in for Unity's colliders: box, sphere, capsule and mesh shapes in world space (bounds and the
// overlap test the physics step uses), and the 2D colliders the code switches on and off.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        protected Collider() => PhysicsWorld.Register(this);

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    var rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        public Bounds bounds => Shape().Bounds;

        // The world-space shape: a box (an AABB) or a segment swept by a radius (sphere, capsule).
        internal abstract WorldShape Shape();

        internal static Bounds WorldAabb(Transform t, Vector3 center, Vector3 size)
        {
            var b = new Bounds(t.TransformPoint(center), Vector3.zero);
            var e = size * 0.5f;
            for (int i = 0; i < 8; i++)
            {
                var corner = center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                b.Encapsulate(t.TransformPoint(corner));
            }
            return b;
        }

        internal static float MaxAbs(Vector3 v) => Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override WorldShape Shape() => WorldShape.Box(WorldAabb(transform, center, size));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override WorldShape Shape()
        {
            var c = transform.TransformPoint(center);
            return WorldShape.Capsule(c, c, radius * MaxAbs(transform.lossyScale));
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis of the capsule: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        internal override WorldShape Shape()
        {
            var s = transform.lossyScale;
            float along = Mathf.Abs(s[direction]);
            float across = Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            float r = radius * across;
            float half = Mathf.Max(0f, height * along * 0.5f - r);
            var axis = Vector3.zero;
            axis[direction] = 1f;
            var c = transform.TransformPoint(center);
            var d = transform.rotation * axis * half;
            return WorldShape.Capsule(c - d, c + d, r);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        // The mesh's vertices in world space; without any, the transform's own box.
        internal override WorldShape Shape()
        {
            var verts = sharedMesh?.vertices;
            if (verts == null || verts.Length == 0) return WorldShape.Box(WorldAabb(transform, Vector3.zero, Vector3.one));
            var b = new Bounds(transform.TransformPoint(verts[0]), Vector3.zero);
            foreach (var v in verts) b.Encapsulate(transform.TransformPoint(v));
            return WorldShape.Box(b);
        }
    }

    /// <summary>
    /// 2D colliders are never registered with the physics step and have no shape or bounds, so they
    /// raise no trigger or collision messages. Unity sends OnTriggerEnter2D and the other 2D
    /// messages for them.
    /// </summary>
    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>A collider's world shape: an axis-aligned box, or the points within a radius of a segment.</summary>
    internal readonly struct WorldShape
    {
        public readonly bool IsBox;
        public readonly Bounds Aabb;
        public readonly Vector3 A, B;
        public readonly float Radius;

        private WorldShape(bool isBox, Bounds aabb, Vector3 a, Vector3 b, float radius) { IsBox = isBox; Aabb = aabb; A = a; B = b; Radius = radius; }

        public static WorldShape Box(Bounds b) => new WorldShape(true, b, default, default, 0f);

        public static WorldShape Capsule(Vector3 a, Vector3 b, float r)
        {
            var aabb = new Bounds(a, Vector3.zero);
            aabb.Encapsulate(b);
            aabb.Expand(2f * r);
            return new WorldShape(false, aabb, a, b, r);
        }

        public Bounds Bounds => Aabb;

        public bool Overlaps(in WorldShape o)
        {
            if (!Aabb.Intersects(o.Aabb)) return false;
            // A box here is always a world-axis-aligned Bounds: the enclosing box of a rotated
            // BoxCollider, or of a MeshCollider's vertices. So two boxes count as touching
            // wherever those enclosing boxes meet, while Unity tests the oriented box or the mesh
            // itself.
            if (IsBox && o.IsBox) return true;
            if (!IsBox && !o.IsBox) return SegmentDistanceSqr(A, B, o.A, o.B) <= (Radius + o.Radius) * (Radius + o.Radius);
            var box = IsBox ? this : o;
            var cap = IsBox ? o : this;
            return BoxSegmentDistanceSqr(box.Aabb, cap.A, cap.B) <= cap.Radius * cap.Radius;
        }

        // The segment's distance to the box, sampled along the segment (close enough for triggers).
        private static float BoxSegmentDistanceSqr(Bounds box, Vector3 a, Vector3 b)
        {
            int steps = (a - b).sqrMagnitude < 1e-8f ? 0 : 16;
            float best = float.MaxValue;
            for (int i = 0; i <= steps; i++)
            {
                var p = steps == 0 ? a : Vector3.Lerp(a, b, i / (float)steps);
                best = Math.Min(best, box.SqrDistance(p));
            }
            return best;
        }

        // Closest distance between two segments (Ericson, Real-Time Collision Detection 5.1.9).
        private static float SegmentDistanceSqr(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            const float eps = 1e-8f;
            if (a <= eps && e <= eps) return r.sqrMagnitude;
            if (a <= eps) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= eps) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom != 0f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            return ((p1 + d1 * s) - (p2 + d2 * t)).sqrMagnitude;
        }
    }
}
