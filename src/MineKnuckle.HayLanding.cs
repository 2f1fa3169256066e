/*
 * Cuts fall damage when the local player lands on hay bale blocks by patching three ENT_Player
 * methods. Around Movement, Begin records the grounded state, HayImpact sorts collider hits made
 * during the move, and Finish records a hay landing stamped with Time.fixedTime. FallingDamage, in
 * the same fixed step, applies the reduced hay damage instead of vanilla, and while the player
 * falls toward hay it tracks the fall distance itself. One static instance holds this state; For
 * returns null when any condition fails, and then every patch falls through to the game's own
 * code.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle
{
    // Tracks the local player's landing on hay bales during the vanilla
    // Movement call so that FallingDamage can apply the reduced hay damage.
    internal sealed class HayLanding
    {
        /// <summary>
        /// Read by reflection; if the field is not found, the grappled check is skipped.
        /// </summary>
        private static readonly FieldInfo grappled = AccessTools.Field(typeof(GameEntity), "grappled");
        private static readonly HayLanding current = new HayLanding();
        private readonly HayImpact impact = new HayImpact();
        /// <summary>
        /// A full buffer is treated as possibly missing the nearest hit, so FallingTowardHay gives
        /// up in that case.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[128];
        private ENT_Player moving, landedPlayer;
        private MineBlock contact;
        /// <summary>
        /// Negative infinity keeps JustLanded false until a landing is recorded.
        /// </summary>
        private float landedTick = float.NegativeInfinity;

        internal static HayLanding For(ENT_Player player)
        {
            MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
            // Only the current local player, moving normally on an enabled character controller
            // with the world and simulation ready, gets the shared instance.
            if (player == null || player.dead || plugin == null || !plugin.TintEnabled ||
                plugin.World == null || !plugin.World.Ready || !MineKnucklePlugin.SimulationReady() ||
                player != ENT_Player.GetPlayer() || player.noclip || player.IsMoveLocked() || player.isFrozen() ||
                player.IsHanging() || player.IsSwimming() || grappled != null && (bool)grappled.GetValue(player) ||
                player.cCon == null || !player.cCon.enabled) return null;
            return current;
        }

        internal static void Clear()
        {
            current.impact.Clear(); current.moving = current.landedPlayer = null;
            current.contact = null; current.landedTick = float.NegativeInfinity;
        }

        internal void Begin(ENT_Player player)
        {
            moving = player; contact = null; impact.Begin(player.cCon.isGrounded);
        }

        internal void Hit(ENT_Player player, ControllerColliderHit hit)
        {
            // Hits from a different mover, or from a controller other than the player's own, are
            // ignored.
            if (moving != player || hit == null || hit.controller != player.cCon) return;
            MineBlock block = hit.collider == null ? null : hit.collider.GetComponent<MineBlock>();
            // Move direction, not correctedVelocity, separates a side edge.
            if (impact.Hit(block != null && block.Kind == BlockKind.HayBale,
                hit.normal.y, hit.moveDirection.y, player.GetVelocity().y)) contact = block;
        }

        internal void Finish(ENT_Player player)
        {
            if (moving != player) return;
            moving = null;
            // A landing counts only if HayImpact confirms it and the hay block is still active.
            if (!impact.Finish(player.cCon.isGrounded) || contact == null || !contact.isActiveAndEnabled) return;
            landedPlayer = player; landedTick = Time.fixedTime;
        }

        internal bool JustLanded(ENT_Player player)
        {
            return landedPlayer == player && landedTick == Time.fixedTime;
        }

        internal bool FallingTowardHay(ENT_Player player)
        {
            Vector3 velocity = player.GetVelocity();
            // Rising, grounded or nearly still players (squared speed below 1e-7) are never
            // treated as falling toward hay.
            if (velocity.y >= 0f || player.cCon.isGrounded || velocity.sqrMagnitude < 1e-07f) return false;
            Bounds bounds = player.cCon.bounds;
            // The radius is the smaller horizontal extent minus half the skin width, at least
            // 0.01; extents of 0.5 and a skin of 0.08 give 0.46.
            float radius = Mathf.Max(0.01f,
                Mathf.Min(bounds.extents.x, bounds.extents.z) - player.cCon.skinWidth * 0.5f);
            // Offsetting the cap centres by half-height minus radius makes the capsule span the
            // controller's bounds.
            Vector3 vertical = Vector3.up * Mathf.Max(0f, bounds.extents.y - radius);
            int count = Physics.CapsuleCastNonAlloc(bounds.center + vertical, bounds.center - vertical,
                radius, velocity.normalized, hits, 1000f,
                -5, QueryTriggerInteraction.Ignore);
            if (count == hits.Length) return false;
            int best = -1; float distance = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                Collider collider = hits[i].collider;
                // The player's own colliders, held items and colliders the player ignores by layer
                // or by pair are skipped.
                if (collider == null || collider == player.cCon || collider == player.capsuleCollider ||
                    collider.transform.IsChildOf(player.transform) ||
                    collider.GetComponentInParent<HandItem>() != null ||
                    Physics.GetIgnoreLayerCollision(player.cCon.gameObject.layer, collider.gameObject.layer) ||
                    Physics.GetIgnoreCollision(player.cCon, collider)) continue;
                if (hits[i].distance < distance) { distance = hits[i].distance; best = i; }
            }
            // The nearest remaining surface must face almost straight up (normal y of at least
            // 0.9) and belong to an active hay bale.
            if (best < 0 || hits[best].normal.y < 0.9f) return false;
            MineBlock block = hits[best].collider.GetComponent<MineBlock>();
            return block != null && block.isActiveAndEnabled && block.Kind == BlockKind.HayBale;
        }
    }

    [HarmonyPatch(typeof(ENT_Player), "Movement")]
    internal static class HayMovementPatch
    {
        /// <summary>
        /// __state carries the same instance from Prefix to Postfix; null means this move is not
        /// tracked.
        /// </summary>
        private static void Prefix(ENT_Player __instance, out HayLanding __state)
        {
            __state = HayLanding.For(__instance);
            if (__state != null) __state.Begin(__instance);
        }
        private static void Postfix(ENT_Player __instance, HayLanding __state)
        {
            if (__state != null) __state.Finish(__instance);
        }
    }

    [HarmonyPatch(typeof(ENT_Player), "OnControllerColliderHit")]
    internal static class HayCollisionPatch
    {
        private static void Prefix(ENT_Player __instance, ControllerColliderHit __0)
        {
            HayLanding landing = HayLanding.For(__instance);
            if (landing != null) landing.Hit(__instance, __0);
        }
    }

    [HarmonyPatch(typeof(ENT_Player), "FallingDamage")]
    internal static class HayFallPatch
    {
        private static bool Prefix(ENT_Player __instance, Vector3 ___correctedVelocity,
            ref bool ___falling, ref float ___fallStartHeight, ref float ___curFallDistance,
            ref float ___fallHurtTime, ref float ___ignoreFallDamageTime)
        {
            HayLanding landing = HayLanding.For(__instance);
            if (landing == null) return true;
            float height = CL_GameManager.gMan.GetPlayerCorrectedHeight();
            // The landing branch runs only in the fixed step in which Finish recorded the hay
            // landing.
            if (landing.JustLanded(__instance))
            {
                bool wasFalling = ___falling;
                // Damage uses the drop from the fall start height to the current corrected height,
                // floored at zero, and only when the player was falling and no fall-damage
                // immunity is active.
                float damage = wasFalling && ___ignoreFallDamageTime <= 0f
                    ? HayLandingRules.Damage(Mathf.Max(0f, ___fallStartHeight - height),
                        __instance.GetCurrentMaxFallDistance())
                    : 0f;
                // Vanilla fall state is reset and the original is skipped, so the landing is never
                // charged twice.
                ___falling = false; ___curFallDistance = 0f; ___fallHurtTime = 0f;
                if (wasFalling) ___ignoreFallDamageTime = 0f;
                if (damage > 0f)
                {
                    Damageable.DamageInfo info = Damageable.DamageInfo.CreateDamageInfo(
                        damage, "falling", new List<string> { "fall-land" }, null);
                    info.position = __instance.transform.position;
                    __instance.Damage(info);
                }
                return false;
            }
            // Falls slower than 3 units per second, or falls not heading onto hay, are left to
            // vanilla.
            if (___correctedVelocity.y >= -3f || !landing.FallingTowardHay(__instance)) return true;
            // The fall start is recorded once, and the original is skipped so the hay branch alone
            // settles the landing.
            if (!___falling) { ___falling = true; ___fallStartHeight = height; }
            ___curFallDistance = Mathf.Max(0f, ___fallStartHeight - height);
            return false;
        }
    }
}
