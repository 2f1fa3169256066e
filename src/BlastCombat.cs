/*
 * Resolves explosion and fire effects against everything inside a sphere around a point. Explode
 * gathers colliders by overlap and maps each one to a game entity or a damageable. It keeps the
 * most exposed hit per target, applies damage and push to each, and then pushes the exploding
 * player on its own. Burn sets a fire effect once per visible entity. Visible is the line-of-sight
 * test that both use, and Entity maps a collider to its entity.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    internal static class BlastCombat
    {
        internal static GameEntity Entity(Collider collider)
        {
            Hitbox hitbox = collider.GetComponent<Hitbox>();
            return hitbox != null ? hitbox.GetGameEntity() : collider.GetComponentInParent<GameEntity>();
        }

        internal static bool Visible(Vector3 origin, Vector3 point, Collider target, GameEntity owner, bool ignoreBlocks = false)
        {
            Vector3 delta = point - origin;
            float distance = delta.magnitude;
            if (distance < 0.06f) return true;
            // Mask ~4 leaves out layer 2, Unity's Ignore Raycast layer, and triggers are ignored.
            foreach (RaycastHit hit in Physics.RaycastAll(origin + delta.normalized * 0.02f, delta.normalized,
                distance - 0.04f, ~4, QueryTriggerInteraction.Ignore))
            {
                Collider collider = hit.collider;
                // Held items, primed explosives, stored items and the target itself never block.
                // With ignoreBlocks, mine blocks and players also never block. Any other hit ends
                // the test as not visible.
                if (collider == null || collider == target || collider.GetComponentInParent<HandItem>() != null ||
                    collider.GetComponentInParent<PrimedExplosive>() != null || StoredItems.ColliderIsStored(collider)) continue;
                if (ignoreBlocks && collider.GetComponentInParent<MineBlock>() != null) continue;
                GameEntity entity = Entity(collider);
                if (entity != null && entity == owner) continue;
                if (ignoreBlocks && entity is ENT_Player) continue;
                return false;
            }
            return true;
        }

        internal static void Explode(Vector3 origin, ENT_Player player, float radius, float strikeDamage)
        {
            // Keyed by entity when there is one, otherwise by the damageable, so an entity with
            // several colliders is hit once, through its most exposed collider.
            Dictionary<object, Target> targets = new Dictionary<object, Target>();
            // This query includes triggers, unlike Visible, so trigger hitboxes are found too.
            foreach (Collider collider in Physics.OverlapSphere(origin, radius, ~0, QueryTriggerInteraction.Collide))
            {
                if (collider == null || collider.GetComponentInParent<HandItem>() != null ||
                    collider.GetComponentInParent<MineBlock>() != null || StoredItems.ColliderIsStored(collider)) continue;
                GameEntity entity = Entity(collider);
                // The exploding player is never damaged here; it only gets the knockback at the
                // end.
                if (entity != null && (entity == player || !entity.damageable || entity.dead)) continue;
                // Falls back from the entity itself to a Damageable on the collider, then to one
                // on its parents.
                Damageable damageable = entity as Damageable ?? collider.GetComponent<Damageable>() ??
                    collider.GetComponentInParent<Damageable>();
                if (damageable == null) continue;
                Vector3 point = collider.ClosestPoint(origin);
                float exposure = ExplosiveRules.Exposure(Vector3.Distance(origin, point), radius);
                // Exposure at or below zero means out of range.
                if (exposure <= 0f || !Visible(origin, point, collider, entity, false)) continue;
                object key = entity ?? damageable;
                Target existing;
                if (!targets.TryGetValue(key, out existing) || existing.Exposure < exposure)
                    targets[key] = new Target { Damageable = damageable,
                        Entity = entity, Point = point, Exposure = exposure };
            }
            foreach (Target target in targets.Values)
            {
                // Entities that died after collection are skipped.
                if (target.Entity != null && target.Entity.dead) continue;
                Vector3 direction = (target.Point - origin).normalized;
                // A target point at the origin has no direction, so straight up is used.
                if (direction.sqrMagnitude < 0.001f) direction = Vector3.up;
                // Push scales with exposure: at 1 it is 140 outward plus 35 up, and at 0.5 it is
                // 70 and 17.5.
                Vector3 push = (direction * 140f + Vector3.up * 35f) * target.Exposure;
                float damage = ExplosiveRules.Damage(target.Exposure, strikeDamage);
                Damageable.DamageInfo info = Damageable.DamageInfo.CreateDamageInfo(damage, "explosion",
                    new List<string> { "explosion", "explosive", "player" }, player);
                info.position = target.Point; info.direction = direction; info.force = push;
                info.sourceObject = player != null ? player.gameObject : null;
                target.Damageable.Damage(info);
                // Force is applied only if the entity survived the damage. Props get force at the
                // hit point plus breaking velocity; other entities get a plain force.
                if (target.Entity != null && !target.Entity.dead)
                {
                    CL_Prop prop = target.Entity as CL_Prop;
                    if (prop != null)
                    {
                        prop.AddForceAtPosition(push, target.Point);
                        prop.AddBreakingVelocity(direction * target.Exposure * 4f);
                    }
                    else target.Entity.AddForce(push);
                }
            }
            if (player == null || player.dead) return;
            // Measured from the centre of the character controller's bounds, or from the transform
            // when there is no controller.
            Vector3 bodyPoint = player.cCon != null ? player.cCon.bounds.center : player.transform.position;
            float bodyExposure = ExplosiveRules.Exposure(Vector3.Distance(origin, bodyPoint), radius);
            if (bodyExposure <= 0f || !Visible(origin, bodyPoint, player.cCon, player, false)) return;
            Vector3 away = (bodyPoint - origin).normalized;
            if (away.sqrMagnitude < 0.001f) away = Vector3.up;
            // Above 0.25 exposure, each unlocked hand that is holding something drops it.
            if (bodyExposure > 0.25f && player.hands != null)
                foreach (ENT_Player.Hand hand in player.hands)
                    if (hand != null && hand.IsHolding() && !hand.IsLocked()) hand.DropHand();
            // For example, with the body straight above the blast at exposure 0.5: (16 + 5) × 0.5
            // × 10 = 105 upward.
            player.AddForce((away * 16f + Vector3.up * 5f) * bodyExposure * 10f);
        }

        internal static void Burn(Vector3 point, float radius)
        {
            HashSet<GameEntity> entities = new HashSet<GameEntity>();
            foreach (Collider collider in Physics.OverlapSphere(point, radius, ~0, QueryTriggerInteraction.Collide))
            {
                if (collider == null || collider.GetComponentInParent<HandItem>() != null ||
                    StoredItems.ColliderIsStored(collider)) continue;
                GameEntity entity = Entity(collider);
                if (entity == null || entity.dead || !Visible(point, collider.ClosestPoint(point),
                    collider, entity, false)) continue;
                // The set gives an entity with several colliders only one fire effect per call.
                if (entities.Add(entity)) entity.AddEffect("fire", 1.5f);
            }
        }

        /// <summary>
        /// Best hit found for one target: the collider's closest point and its exposure.
        /// </summary>
        private sealed class Target
        {
            internal Damageable Damageable;
            internal GameEntity Entity;
            internal Vector3 Point;
            internal float Exposure;
        }

    }

    /// <summary>
    /// Marker component; colliders under an object that carries it never block Visible.
    /// </summary>
    public sealed class PrimedExplosive : MonoBehaviour {}
}
