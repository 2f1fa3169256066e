using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    /// <summary>
    /// What a pearl, and every sweep that borrows its rules, treats as solid: only colliders that
    /// would stop the owner's own body.
    /// </summary>
    internal static class PearlCollision
    {
        internal static bool Blocks(GameEntity owner, Collider c)
        {
            if (c == null || !c.enabled || c.isTrigger || !c.gameObject.activeInHierarchy) return false;
            // The owner's own colliders, held items and stored items never block.
            if (c.GetComponentInParent<HandItem>() != null || StoredItems.ColliderIsStored(c)) return false;
            if (owner == null) return true;
            if (c.transform.IsChildOf(owner.transform) || BlastCombat.Entity(c) == owner) return false;
            ENT_Player player = owner as ENT_Player;
            Collider body = player != null && player.cCon != null ? player.cCon : owner.GetComponent<Collider>();
            int layer = body != null ? body.gameObject.layer : owner.gameObject.layer;
            // Pairs that physics would not collide, by layer or by an ignored pair, let it through.
            return !Physics.GetIgnoreLayerCollision(layer, c.gameObject.layer) && (body == null || !Physics.GetIgnoreCollision(body, c));
        }

        /// <summary>
        /// A sphere sweep that starts inside a collider reports distance 0 and a zero point. Any
        /// hit whose point lies farther than the radius from the sphere's centre at that distance
        /// is rebuilt from the collider's nearest point, facing back towards the centre (or back
        /// along the move when the centre lies inside).
        /// </summary>
        internal static RaycastHit Contact(RaycastHit hit, Vector3 origin, Vector3 move, float radius)
        {
            if (hit.collider == null) return hit;
            float length = move.magnitude;
            Vector3 direction = length > 0.000001f ? move / length : Vector3.forward;
            Vector3 centre = origin + direction * hit.distance;
            float reach = radius * 1.01f + 0.001f;
            if (hit.distance > 0f && (hit.point - centre).sqrMagnitude <= reach * reach) return hit;
            Collider c = hit.collider; MeshCollider mesh = c as MeshCollider;
            // ClosestPoint takes only box, sphere, capsule and convex mesh colliders.
            Vector3 point = c is BoxCollider || c is SphereCollider || c is CapsuleCollider || (mesh != null && mesh.convex)
                ? c.ClosestPoint(centre) : c.bounds.ClosestPoint(centre);
            Vector3 away = centre - point;
            hit.point = point;
            hit.normal = away.sqrMagnitude > 0.0000001f ? away.normalized : -direction;
            return hit;
        }
    }

    /// <summary>
    /// Picks where a pearl's thrower lands: with the body resting against the struck surface,
    /// then backed off along the flight, then at the pearl's last free position.
    /// </summary>
    internal static class PearlLanding
    {
        private static readonly Collider[] overlaps = new Collider[64];

        internal static bool Find(ENT_Player player, RaycastHit hit, Vector3 position, Vector3 velocity, out Vector3 target)
        {
            target = player.transform.position;
            CharacterController controller = player.cCon;
            if (controller == null) return false;
            Bounds body = controller.bounds;
            Vector3 offset = body.center - player.transform.position;
            float radius = Mathf.Min(body.extents.x, body.extents.z), half = Mathf.Max(body.extents.y, radius);
            float skin = controller.skinWidth + 0.01f;
            Vector3 normal = hit.normal.sqrMagnitude > 0.0001f ? hit.normal.normalized : Vector3.up;
            Vector3 back = velocity.sqrMagnitude > 0.0001f ? -velocity.normalized : normal;
            // The capsule's reach along the normal: the half height on a floor or ceiling, the
            // radius against a wall. So a floor puts the feet on it and a ceiling hangs the head
            // under it.
            Vector3 centre = hit.point + normal * (radius + (half - radius) * Mathf.Abs(normal.y) + skin);
            for (int step = 0; step <= 4; step++)
            {
                Vector3 candidate = step < 4 ? centre + back * (radius * step) : position;
                if (Free(player, candidate, radius, half)) { target = candidate - offset; return true; }
            }
            return false;
        }

        /// <summary>
        /// A full overlap buffer counts as blocked.
        /// </summary>
        private static bool Free(ENT_Player player, Vector3 centre, float radius, float half)
        {
            Vector3 axis = Vector3.up * Mathf.Max(0f, half - radius);
            int count = Physics.OverlapCapsuleNonAlloc(centre - axis, centre + axis, radius, overlaps, ~0, QueryTriggerInteraction.Ignore);
            if (count == overlaps.Length) return false;
            for (int i = 0; i < count; i++) if (PearlCollision.Blocks(player, overlaps[i])) return false;
            return true;
        }
    }

    /// <summary>
    /// A pearl landing costs 5 of Minecraft's 20 health points, a quarter of max health, as the
    /// "enderpearl" type that shields never block. Landings within Minecraft's half-second hurt
    /// window count once.
    /// </summary>
    internal sealed class PearlDamage
    {
        private float last = float.NegativeInfinity;

        internal void Apply(ENT_Player player, float time)
        {
            if (player == null || player.dead || !player.damageable || player.GetGodmode() || time - last < 0.5f) return;
            last = time;
            var info = Damageable.DamageInfo.CreateDamageInfo(player.maxHealth * 5f / 20f, "enderpearl", new List<string>());
            info.position = player.transform.position;
            info.direction = Vector3.down;
            info.force = Vector3.zero;
            player.Damage(info);
        }

        internal void Reset() { last = float.NegativeInfinity; }
    }
}
