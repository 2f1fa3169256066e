using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle {
    /// <summary>
    /// A held tool's strike at a creature when no block is aimed, shaped like PitonHammer: the
    /// aimed creature is found every frame, a swing schedules one impact, and the impact lands
    /// ImpactDelay later on the creature still aimed.
    /// </summary>
    internal sealed class PickaxeCombat {
        private readonly RaycastHit[] hits = new RaycastHit[64];
        private Damageable aimed;
        private bool pending;
        private float impactAt, nextSwing;

        /// <summary>
        /// True while a creature is aimed, so the caller shows the strike hint instead of mining.
        /// </summary>
        internal bool Tick(ENT_Player player, MineTool tool, ToolRegistry registry, bool noBlockAimed) {
            RaycastHit hit;
            Damageable target;
            if (!noBlockAimed || !Find(player, registry, out hit, out target)) { Cancel(); return false; }
            // Changing target drops any pending impact, so a swing started on one creature never
            // lands on another.
            if (target != aimed) { Cancel(); aimed = target; }
            if (pending && Time.time >= impactAt) { pending = false; Strike(player, tool, registry, hit, target); }
            // Only one impact may be pending at a time, and swings start at least 0.2 s apart.
            if (tool.Gate.Held && !pending && Time.time >= nextSwing && tool.Swing()) {
                pending = true;
                impactAt = Time.time + tool.ImpactDelay;
                nextSwing = Time.time + 0.2f;
            }
            return true;
        }

        internal void Cancel() {
            aimed = null;
            pending = false;
            impactAt = nextSwing = 0f;
        }

        /// <summary>
        /// Sweeps the native melee reach and radius from the camera, with the world layer added so
        /// mobs there are found. Only the nearest hit decides: a wall in front leaves nothing
        /// aimed. Triggers count only when they belong to a living creature, and a full buffer
        /// counts as aiming at nothing.
        /// </summary>
        private bool Find(ENT_Player player, ToolRegistry registry, out RaycastHit hit, out Damageable target) {
            hit = default(RaycastHit); target = null;
            if (player == null || player.cam == null) return false;
            Vector3 origin = player.cam.transform.position, direction = player.cam.transform.forward;
            MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
            int mask = registry.HammerMask | (plugin != null && plugin.World != null ? 1 << plugin.World.Layer : 0);
            int n = Physics.SphereCastNonAlloc(origin, registry.HammerRadius, direction, hits, registry.HammerRange, mask, QueryTriggerInteraction.Collide);
            if (n >= hits.Length) return false;
            float nearest = float.MaxValue;
            for (int i = 0; i < n; i++) {
                Collider c = hits[i].collider;
                if (c == null || c == player.cCon || c == player.capsuleCollider || c.transform.IsChildOf(player.transform)
                    || c.GetComponentInParent<HandItem>() != null || StoredItems.ColliderIsStored(c)) continue;
                Damageable d = Receiver(c, player);
                if (c.isTrigger && d == null) continue;
                if (hits[i].distance < nearest) { nearest = hits[i].distance; hit = hits[i]; target = d; }
            }
            if (target == null) return false;
            hit = PearlCollision.Contact(hit, origin, direction * registry.HammerRange, registry.HammerRadius);
            return true;
        }

        /// <summary>
        /// The part that takes the hit, when the collider belongs to a living, damageable creature
        /// other than the player. Props are items and physics objects, not creatures.
        /// </summary>
        private static Damageable Receiver(Collider c, ENT_Player player) {
            GameEntity e = BlastCombat.Entity(c);
            if (e == null || e == player || e is ENT_Player || e is CL_Prop || !e.damageable || e.dead) return null;
            return c.GetComponent<Damageable>() ?? c.GetComponentInParent<Damageable>() ?? e;
        }

        /// <summary>
        /// Damage is the native melee base times the tool's multiplier (its tier's, else its
        /// kind's), times the enchantment's melee bonus, plus any addStrike buff, never below 0.
        /// A diamond sword at MeleeDamage 5 gives 7, as in Minecraft.
        /// </summary>
        private static void Strike(ENT_Player player, MineTool tool, ToolRegistry registry, RaycastHit hit, Damageable target) {
            string id = tool.item != null ? tool.item.prefabName : null;
            float kind = ToolTiers.Find(id) != null ? ToolTiers.Damage(id) : ToolRules.DamageMultiplier(tool.Tool);
            float amount = Mathf.Max(0f, registry.MeleeDamage * kind * HeroItems.MeleeMultiplier(tool.item)
                + (player.curBuffs != null ? player.curBuffs.GetBuff("addStrike") : 0f));
            // The registry tags are copied, so adding "player" leaves the registry list unchanged.
            var tags = new List<string>(registry.MeleeTags);
            if (!tags.Contains("player")) tags.Add("player");
            var info = Damageable.DamageInfo.CreateDamageInfo(amount, "Melee", tags, player);
            info.position = hit.point; info.direction = player.cam.transform.forward; info.sourceObject = player.gameObject;
            HeroItems.EnchantDamage(tool.item, info);
            GameEntity e = BlastCombat.Entity(hit.collider);
            float before = e != null ? e.health : 0f;
            bool landed = target.Damage(info) || info.hasKilled || (e != null && (e.dead || e.health < before));
            // A hit plays the strong attack sound; a blow that did nothing plays the weak one.
            MinecraftAudio.Attack(hit.point, landed);
            if (!landed) return;
            Survival.ExhaustAction(0.1f);
            CL_CameraControl.Shake?.Invoke(0.015f);
        }
    }
}
