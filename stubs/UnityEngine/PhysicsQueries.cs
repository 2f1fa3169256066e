// Stand-in for the Unity engine: Physics (ray, sphere, box and capsule casts, overlaps, penetration,
// ignore pairs and layers, and a plain rigid-body step) computed against the registered colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers = true;
        static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();
        static readonly bool[,] ignoredLayers = new bool[32, 32];

        internal static void Register(Collider c) => colliders.Add(c);

        static List<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            colliders.RemoveAll(c => c == null);
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            var list = new List<Collider>();
            foreach (var c in colliders)
                if (c.Live && (triggers || !c.isTrigger) && (mask & (1 << c.gameObject.layer)) != 0) list.Add(c);
            return list;
        }

        internal static List<RaycastHit> Sweep(Shape m, Vector3 dir, float max, IEnumerable<Collider> targets, bool ray)
        {
            var hits = new List<RaycastHit>();
            if (dir.sqrMagnitude < 1e-12f) return hits;
            dir = dir.normalized;
            var mb = m.Aabb; var probe = new Ray(mb.center, dir); var grow = mb.extents + new Vector3(1e-4f, 1e-4f, 1e-4f);
            foreach (var c in targets)
            {
                var s = c.WorldShape();
                if (s.kind < 0) continue;
                var tb = s.Aabb; tb.extents += grow;
                if (!tb.IntersectRay(probe, out float enter) || enter > max) continue;
                if (!Geo.Cast(m, dir, max, s, out float dist, out var point, out var normal, out bool start) || start && ray) continue;
                hits.Add(new RaycastHit { collider = c, point = point, normal = normal, distance = dist, atStart = start });
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }
        static RaycastHit[] All(Shape m, Vector3 dir, float max, int mask, QueryTriggerInteraction q, bool ray) => Sweep(m, dir, max, Candidates(mask, q), ray).ToArray();
        /// <summary>
        /// Hits are copied nearest first, and any beyond the length of results are dropped. Unity
        /// gives no ordering for these arrays, so code that relies on the sort here would not see
        /// it in the engine.
        /// </summary>
        static int NonAlloc(Shape m, Vector3 dir, RaycastHit[] results, float max, int mask, QueryTriggerInteraction q, bool ray)
        {
            var hits = Sweep(m, dir, max, Candidates(mask, q), ray);
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }
        static bool One(Shape m, Vector3 dir, out RaycastHit hit, float max, int mask, QueryTriggerInteraction q, bool ray)
        {
            var hits = Sweep(m, dir, max, Candidates(mask, q), ray);
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => One(Shape.Point(origin, 0f), direction, out _, maxDistance, layerMask, q, true);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => One(Shape.Point(origin, 0f), direction, out hitInfo, maxDistance, layerMask, q, true);
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => All(Shape.Point(origin, 0f), direction, maxDistance, layerMask, q, true);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, q);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => NonAlloc(Shape.Point(origin, 0f), direction, results, maxDistance, layerMask, q, true);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, q);

        /// <summary>
        /// A collider the sphere already overlaps at the origin can come back here as the hit,
        /// because only ray queries drop starting overlaps. Unity's SphereCast skips such
        /// colliders.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => One(Shape.Point(origin, radius), direction, out hitInfo, maxDistance, layerMask, q, false);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, q);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => All(Shape.Point(origin, radius), direction, maxDistance, layerMask, q, false);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => NonAlloc(Shape.Point(origin, radius), direction, results, maxDistance, layerMask, q, false);
        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => SphereCastNonAlloc(ray.origin, radius, ray.direction, results, maxDistance, layerMask, q);
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => NonAlloc(Shape.Segment(point1, point2, radius), direction, results, maxDistance, layerMask, q, false);
        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation = default, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => NonAlloc(BoxShape(center, halfExtents, orientation), direction, results, maxDistance, layerMask, q, false);
        // A default (all-zero) quaternion means no rotation, as Unity's optional orientation does.
        static Shape BoxShape(Vector3 c, Vector3 half, Quaternion q) => Shape.Box(c, Quaternion.Dot(q, q) < 1e-6f ? Quaternion.identity : q.normalized, new Vector3(MathF.Abs(half.x), MathF.Abs(half.y), MathF.Abs(half.z)));

        static List<Collider> Overlap(Shape s, int mask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>(); var sb = s.Aabb;
            foreach (var c in Candidates(mask, q))
            {
                var t = c.WorldShape();
                if (t.kind >= 0 && sb.Intersects(t.Aabb) && Geo.Gap(s, t) <= 0f) list.Add(c);
            }
            return list;
        }
        static int Fill(List<Collider> found, Collider[] results) { int n = Math.Min(found.Count, results.Length); found.CopyTo(0, results, 0, n); return n; }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Overlap(Shape.Point(position, radius), layerMask, q).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(Overlap(Shape.Point(position, radius), layerMask, q), results);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Overlap(BoxShape(center, halfExtents, orientation), layerMask, q).ToArray();
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(Overlap(BoxShape(center, halfExtents, orientation), layerMask, q), results);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(Overlap(Shape.Segment(point0, point1, radius), layerMask, q), results);

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            if (colliderA == null || colliderB == null) return false;
            Shape a = colliderA.ShapeAt(positionA, rotationA, colliderA.transform.lossyScale), b = colliderB.ShapeAt(positionB, rotationB, colliderB.transform.lossyScale);
            if (a.kind < 0 || b.kind < 0 || !Geo.Penetration(a, b, out var dir, out float depth)) return false;
            direction = dir; distance = depth; return true;
        }

        static (int, int) Pair(Collider a, Collider b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) ignoredPairs.Add(Pair(collider1, collider2)); else ignoredPairs.Remove(Pair(collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => collider1 != null && collider2 != null && ignoredPairs.Contains(Pair(collider1, collider2));
        /// <summary>
        /// This gives false for every pair, as nothing in this class ever sets the table apart from
        /// clearing it. In Unity it reports the layer collision matrix set by IgnoreLayerCollision.
        /// </summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignoredLayers[layer1, layer2];
        /// <summary>
        /// This has an empty body, because every query here reads shapes straight from the
        /// transforms. Unity's SyncTransforms pushes pending transform changes into the physics
        /// scene.
        /// </summary>
        public static void SyncTransforms() { }
        internal static void Reset()
        {
            ignoredPairs.Clear(); Array.Clear(ignoredLayers); gravity = new Vector3(0f, -9.81f, 0f); queriesHitTriggers = true;
        }

        // Solid colliders that stop a moving body (its own ones, ignored pairs and ignored layers left out).
        internal static List<Collider> Blockers(Collider self, Transform root)
        {
            var list = new List<Collider>();
            foreach (var c in Candidates(AllLayers, QueryTriggerInteraction.Ignore))
                if (c != self && !c.transform.IsChildOf(root) && !GetIgnoreCollision(self, c) && !GetIgnoreLayerCollision(self.gameObject.layer, c.gameObject.layer)) list.Add(c);
            return list;
        }

        // Advances every awake, non-kinematic body by one step: gravity, forces, damping, then a sweep
        // of its first solid collider that stops it on what it meets and lets it slide along.
        public static void Simulate(float step)
        {
            bodies.RemoveAll(b => b == null);
            // No collision or trigger messages such as OnCollisionEnter or OnTriggerEnter are
            // sent, and bodies do not push one another. Unity's Physics.Simulate does both.
            foreach (var b in bodies.ToArray()) if (b != null && b.gameObject.activeInHierarchy) b.Step(step);
        }
    }
}
