// Stand-in for the Unity engine: colliders (box, sphere, capsule, mesh by its bounds, character
// controller), Rigidbody, RaycastHit, ControllerColliderHit and the physics enums.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        internal bool atStart;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform { get { var b = rigidbody; return b != null ? b.transform : collider != null ? collider.transform : null; } }
    }

    public class ControllerColliderHit
    {
        public CharacterController controller { get; internal set; }
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Vector3 moveDirection { get; internal set; }
        public float moveLength { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        bool m_enabled = true;
        public Collider() { Physics.Register(this); }
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>() : null;
        internal bool Live => this != null && m_enabled && gameObject != null && gameObject.activeInHierarchy;
        internal virtual Shape ShapeAt(Vector3 position, Quaternion rotation, Vector3 scale) => Shape.None;
        internal Shape WorldShape() { var t = transform; return ShapeAt(t.position, t.rotation, t.lossyScale); }
        internal static Vector3 Offset(Vector3 center, Quaternion rotation, Vector3 scale) => rotation * Vector3.Scale(center, scale);
        public Bounds bounds { get { var s = Live ? WorldShape() : Shape.None; return s.kind < 0 ? default : s.Aabb; } }
        public Vector3 ClosestPoint(Vector3 position) { var s = WorldShape(); return s.kind < 0 ? position : s.ClosestPoint(position); }
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            var hits = Live ? Physics.Sweep(Shape.Point(ray.origin, 0f), ray.direction, maxDistance, new[] { this }, true) : new List<RaycastHit>();
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Shape ShapeAt(Vector3 p, Quaternion q, Vector3 s)
        {
            var h = Vector3.Scale(size, s) * 0.5f;
            return Shape.Box(p + Offset(center, q, s), q, new Vector3(MathF.Abs(h.x), MathF.Abs(h.y), MathF.Abs(h.z)));
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Shape ShapeAt(Vector3 p, Quaternion q, Vector3 s) =>
            Shape.Point(p + Offset(center, q, s), radius * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z))));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Shape ShapeAt(Vector3 p, Quaternion q, Vector3 s) => Shape.Capsule(p + Offset(center, q, s), q, s, radius, height, direction);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        /// <summary>
        /// The mesh is treated as the oriented box of its bounds, whether or not convex is set.
        /// Unity instead collides against the mesh's triangles, or their convex hull when convex is
        /// set.
        /// </summary>
        internal override Shape ShapeAt(Vector3 p, Quaternion q, Vector3 s)
        {
            if (sharedMesh == null) return Shape.None;
            var b = sharedMesh.bounds; var h = Vector3.Scale(b.extents, s);
            return Shape.Box(p + Offset(b.center, q, s), q, new Vector3(MathF.Abs(h.x), MathF.Abs(h.y), MathF.Abs(h.z)));
        }
    }

    // Moves by collide-and-slide: the capsule is swept along the motion, stops a skin width short of
    // what it meets and slides along that surface; overlaps at the start are pushed out first.
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float skinWidth { get; set; } = 0.08f;
        public bool enableOverlapRecovery { get; set; } = true;
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }
        bool grounded;
        public bool isGrounded => grounded;
        internal override Shape ShapeAt(Vector3 p, Quaternion q, Vector3 s) => Shape.Capsule(p + Offset(center, q, s), q, s, radius, height, 1);

        /// <summary>
        /// Only the capsule sweep and slide is done here: there is no step-up onto ledges and no
        /// slope limit. Unity's CharacterController climbs steps up to its stepOffset and treats
        /// slopes steeper than slopeLimit as walls.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            var t = transform; var start = t.position; var flags = CollisionFlags.None;
            if (!Live) return flags;
            var blockers = Physics.Blockers(this, t);
            if (enableOverlapRecovery) Recover(t, blockers);
            var hits = new List<ControllerColliderHit>();
            var rest = motion;
            for (int i = 0; i < 4 && rest.sqrMagnitude > 1e-12f; i++)
            {
                float len = rest.magnitude; var dir = rest / len;
                var shape = WorldShape();
                var found = Physics.Sweep(shape, dir, len + skinWidth, blockers, false);
                int k = found.FindIndex(h => !h.atStart);
                if (k < 0) { t.position += rest; break; }
                var hit = found[k];
                float go = MathF.Max(0f, MathF.Min(len, hit.distance - skinWidth));
                t.position += dir * go;
                Vector3 low = shape.a.y < shape.b.y ? shape.a : shape.b, high = shape.a.y < shape.b.y ? shape.b : shape.a;
                low += dir * go; high += dir * go;
                flags |= hit.point.y < low.y - 1e-3f ? CollisionFlags.Below : hit.point.y > high.y + 1e-3f ? CollisionFlags.Above : CollisionFlags.Sides;
                hits.Add(new ControllerColliderHit { controller = this, collider = hit.collider, point = hit.point, normal = hit.normal, moveDirection = motion.normalized, moveLength = go });
                rest = Vector3.ProjectOnPlane(dir * (len - go), hit.normal);
            }
            if (Time.deltaTime > 0f) velocity = (t.position - start) / Time.deltaTime;
            collisionFlags = flags;
            grounded = (flags & CollisionFlags.Below) != 0;
            foreach (var h in hits) gameObject.SendMessage("OnControllerColliderHit", h, SendMessageOptions.DontRequireReceiver);
            return flags;
        }

        void Recover(Transform t, List<Collider> blockers)
        {
            for (int pass = 0; pass < 4; pass++)
            {
                bool moved = false;
                foreach (var c in blockers)
                {
                    Shape own = WorldShape(), other = c.WorldShape();
                    if (other.kind < 0 || !own.Aabb.Intersects(other.Aabb) || !Geo.Penetration(own, other, out var dir, out float depth) || depth < 1e-4f) continue;
                    t.position += dir * depth; moved = true;
                }
                if (!moved) break;
            }
        }
    }

    public class Rigidbody : Component
    {
        public Rigidbody() { Physics.bodies.Add(this); }
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        Vector3 acceleration;
        bool sleeping;
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: acceleration += force / mass; break;
                case ForceMode.Acceleration: acceleration += force; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                default: linearVelocity += force; break;
            }
        }

        internal void Step(float dt)
        {
            // Bodies never go to sleep in this stub, since nothing in the class sets sleeping to
            // true. Unity puts slow bodies to sleep.
            if (isKinematic || sleeping || dt <= 0f) { acceleration = Vector3.zero; return; }
            var v = linearVelocity + (acceleration + (useGravity ? Physics.gravity : Vector3.zero)) * dt;
            acceleration = Vector3.zero;
            v *= 1f / (1f + drag * dt);
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            var t = transform; var rest = v * dt;
            // Other bodies are met as fixed obstacles and are never pushed. The body stops along
            // the contact normal with no bounce or friction, whereas in Unity contacts exchange
            // momentum.
            Collider body = null;
            foreach (var c in GetComponentsInChildren<Collider>()) if (c.Live && !c.isTrigger && c.attachedRigidbody == this) { body = c; break; }
            var blockers = body != null ? Physics.Blockers(body, t) : null;
            for (int i = 0; i < 3 && rest.sqrMagnitude > 1e-14f; i++)
            {
                if (body == null) { t.position += rest; break; }
                float len = rest.magnitude; var dir = rest / len;
                var found = Physics.Sweep(body.WorldShape(), dir, len, blockers, false);
                int k = found.FindIndex(h => !h.atStart);
                if (k < 0) { t.position += rest; break; }
                var hit = found[k];
                float go = MathF.Max(0f, hit.distance - 1e-3f);
                t.position += dir * go;
                if (Vector3.Dot(v, hit.normal) < 0f) v -= Vector3.Project(v, hit.normal);
                rest = Vector3.ProjectOnPlane(dir * (len - go), hit.normal);
            }
            linearVelocity = v;
            var w = angularVelocity;
            // Rotation is frozen only when all three rotation flags are set, so a lone
            // FreezeRotationX, Y or Z has no effect here. Unity locks each axis on its own.
            if ((constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation) w = Vector3.zero;
            if (w.sqrMagnitude > 1e-12f)
            {
                t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * t.rotation;
                angularVelocity = w / (1f + angularDrag * dt);
            }
        }
    }
}
