using UnityEngine;

namespace MineKnuckle
{
    /// <summary>
    /// A picked-up drop's flight to the player, in its parent's local space. Like Minecraft's
    /// pickup it lasts three ticks (0.15 s) and eases in with the square of its progress; the
    /// target is passed every step, so the drop follows a moving player.
    /// </summary>
    internal sealed class PickupFlight
    {
        private const float Duration = 0.15f;
        private Vector3 start;
        private float elapsed;

        internal bool Active { get; private set; }
        /// <summary>
        /// Stays true, with Step holding the drop at the target, until Cancel or a new Begin.
        /// </summary>
        internal bool Arrived { get { return Active && elapsed >= Duration; } }

        internal void Begin(Vector3 local) { start = local; elapsed = 0f; Active = true; }

        internal Vector3 Step(Vector3 localTarget, float dt)
        {
            elapsed = Mathf.Min(Duration, elapsed + Mathf.Max(0f, dt));
            float t = elapsed / Duration;
            return Vector3.Lerp(start, localTarget, t * t);
        }

        internal void Cancel() { Active = false; elapsed = 0f; }
    }

    /// <summary>
    /// Where drops fly to, and whether they may: the player's body centre, within a radius of the
    /// body and with nothing solid between.
    /// </summary>
    internal static class PickupPath
    {
        private static readonly RaycastHit[] hits = new RaycastHit[32];

        internal static Vector3 Target(ENT_Player player) { return player.cCon.bounds.center; }

        /// <summary>
        /// The radius is measured to the nearest point of the body's bounds.
        /// </summary>
        internal static bool Close(Vector3 point, ENT_Player player, float radius)
        {
            return (player.cCon.bounds.ClosestPoint(point) - point).sqrMagnitude <= radius * radius;
        }

        /// <summary>
        /// Solid means what would stop the player (PearlCollision.Blocks). The drop's own colliders
        /// under ignore never count, and a full hit buffer counts as blocked.
        /// </summary>
        internal static bool Clear(Vector3 from, Vector3 to, ENT_Player player, Transform ignore)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            if (distance < 0.001f) return true;
            int count = Physics.RaycastNonAlloc(from, delta / distance, hits, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            if (count == hits.Length) return false;
            for (int i = 0; i < count; i++)
            {
                Collider c = hits[i].collider;
                if (c == null || ignore != null && c.transform.IsChildOf(ignore)) continue;
                if (PearlCollision.Blocks(player, c)) return false;
            }
            return true;
        }
    }
}
