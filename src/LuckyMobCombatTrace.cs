/*
 * Picks the target of a melee swing along a swept sphere. A sphere cast first finds the nearest
 * hit that counts. An overlap pass then catches mobs or fireball hitboxes whose bounds already
 * enclose the origin, because the cast cannot report those. Both passes share static buffers and
 * the Skip filter, so calls must not overlap. The result is true only when the chosen hit is on a
 * living, damageable mob or a fireball hitbox.
 */
using System;
using UnityEngine;

namespace MineKnuckle
{
    internal static class LuckyMobCombatTrace
    {
        private static readonly RaycastHit[] hits = new RaycastHit[96];
        private static readonly Collider[] overlaps = new Collider[48];

        internal static bool Find(ENT_Player player, Vector3 origin, Vector3 direction, float radius,
            float range, int mask, float existingDistance, out RaycastHit selected)
        {
            MineKnucklePlugin main = MineKnucklePlugin.Instance;
            // The world's own layer is always added to the caller's mask, so world colliders can
            // block a swing.
            if (main != null && main.World != null) mask |= 1 << main.World.Layer;
            selected = new RaycastHit();
            bool found = false;
            // Starting just beyond range lets any hit within range become the first candidate.
            float closest = range + 0.001f;
            int count = Physics.SphereCastNonAlloc(origin, radius, direction, hits,
                range, mask, QueryTriggerInteraction.Collide);
            // A full buffer may have dropped hits, so the trace reports nothing rather than choose
            // from a partial list.
            if (count == hits.Length) return false;
            for (int i = 0; i < count; i++)
            {
                Collider collider = hits[i].collider;
                if (Skip(collider, player)) continue;
                LuckyMobEntity mob = collider.GetComponentInParent<LuckyMobEntity>();
                bool attackable = (mob != null && !mob.dead && mob.damageable)
                    || collider.GetComponent<LuckyFireballHitbox>() != null;
                // Triggers that are not attackable are passed through. Solid colliders still
                // compete as the nearest hit, and if one wins it sets found to false, so a wall
                // blocks the mob behind it.
                if (collider.isTrigger && !attackable) continue;
                // The tolerance lets a later hit at the same distance replace an earlier one. For
                // example, a wall at 1.2 reported before a mob at 1.2 yields the mob.
                if (hits[i].distance <= closest + 0.0001f)
                {
                    closest = hits[i].distance;
                    found = attackable;
                    selected = hits[i];
                }
            }

            count = Physics.OverlapSphereNonAlloc(origin, radius, overlaps, mask,
                QueryTriggerInteraction.Collide);
            if (count == overlaps.Length) return false;
            for (int i = 0; i < count; i++)
            {
                Collider collider = overlaps[i];
                if (Skip(collider, player)) continue;
                LuckyMobEntity mob = collider.GetComponentInParent<LuckyMobEntity>();
                if (!(mob != null && !mob.dead && mob.damageable)
                    && collider.GetComponent<LuckyFireballHitbox>() == null) continue;
                // Only colliders whose axis-aligned bounds contain the origin are treated as
                // already touching.
                if (collider.bounds.Contains(origin))
                {
                    // SphereCast ignores a sphere that has already overlapped a collider.
                    float reach = collider.bounds.extents.magnitude + range + radius;
                    RaycastHit contact;
                    // The ray starts far enough behind the origin to enter the collider from
                    // outside. That guarantees a surface hit, which is then rewritten as
                    // point-blank contact 0.02 ahead of the origin.
                    if (collider.Raycast(new Ray(origin - direction * reach, direction),
                        out contact, reach * 2f))
                    {
                        contact.distance = 0f;
                        contact.point = origin + direction * 0.02f;
                        contact.normal = -direction;
                        selected = contact;
                        found = true;
                        closest = 0f;
                        // The first enclosing target found wins and replaces any result from the
                        // cast, however near that result was.
                        break;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Excludes the player's own hierarchy, held hand items and stored items, so a swing never
        /// selects the swinger's own gear.
        /// </summary>
        private static bool Skip(Collider c, ENT_Player player)
        {
            return c == null || c.transform.IsChildOf(player.transform)
                || c.GetComponentInParent<HandItem>() != null
                || StoredItems.ColliderIsStored(c);
        }
    }
}
