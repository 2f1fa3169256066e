/*
 * Drives pickaxe hammering of pitons, one call per frame. Tick sphere-casts from the camera and
 * takes the nearest hit that is not the player or a hand item. If that hit is a hammerable
 * handhold, Tick runs a swing, then a delayed impact, then HammerIn, and sets Status for display.
 * Tick returns false, after calling Cancel, when no such handhold is aimed at.
 */
using UnityEngine;

namespace MineKnuckle {
    internal sealed class PitonHammer {
        /// <summary>
        /// A reused buffer for the cast, so the query allocates nothing. A full buffer is handled
        /// below.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[64];
        private CL_Handhold aimed;
        private CL_Handhold pending;
        private float impactAt, nextSwing;
        internal string Status { get; private set; }

        internal bool Tick(ENT_Player player, MineTool tool, ToolRegistry registry) {
            int n = Physics.SphereCastNonAlloc(player.cam.transform.position, registry.HammerRadius,
                player.cam.transform.forward, hits, registry.HammerRange, registry.HammerMask, QueryTriggerInteraction.Ignore);
            int hit = -1;
            float nearest = float.MaxValue;
            // When the cast fills all 64 slots, no hit is chosen, so hit stays -1 and the aim is
            // cancelled.
            if (n < hits.Length) {
                for (int j = 0; j < n; j++) {
                    Collider collider = hits[j].collider;
                    // Skips held items and every collider belonging to the player, so the cast
                    // never picks the player's own body.
                    if (collider == null || collider.GetComponentInParent<HandItem>() != null || collider == player.cCon
                        || collider == player.capsuleCollider || collider.transform == player.transform
                        || collider.transform.IsChildOf(player.transform)) continue;
                    if (hits[j].distance < nearest) { nearest = hits[j].distance; hit = j; }
                }
            }
            CL_Handhold handhold = hit < 0 ? null : hits[hit].collider.GetComponentInParent<CL_Handhold>();
            // Handholds that also carry a MineBlock are excluded here, along with inactive or
            // non-hammerable ones.
            if (handhold == null || !handhold.active || !handhold.canHammer || handhold.GetComponent<MineBlock>() != null) {
                Cancel();
                return false;
            }
            // Changing target drops any pending impact. A swing started on one handhold therefore
            // never lands on another.
            if (handhold != aimed) { Cancel(); aimed = handhold; }
            Status = handhold.secure ? "PITON SECURED" : "USE PICKAXE TO HAMMER PITON";
            if (handhold.secure) { pending = null; return true; }
            // The impact lands only once ImpactDelay has passed since the swing. Its strength is
            // HammerAmount plus the addHammer buff, clamped at zero, and a zero amount does
            // nothing.
            if (pending != null && Time.time >= impactAt) {
                pending = null;
                float amount = Mathf.Max(0f, registry.HammerAmount + player.curBuffs.GetBuff("addHammer"));
                if (amount > 0f) { handhold.HammerIn(amount); registry.PlayPiton(hits[hit].point, handhold.secure); }
                if (handhold.secure) { Status = "PITON SECURED"; return true; }
            }
            // A new swing needs the button held, no impact in flight, 0.2 s since the last swing
            // started, and tool.Swing() to accept it.
            if (tool.Gate.Held && pending == null && Time.time >= nextSwing && tool.Swing()) {
                pending = handhold;
                impactAt = Time.time + tool.ImpactDelay;
                nextSwing = Time.time + 0.2f;
            }
            return true;
        }

        internal void Cancel() {
            aimed = pending = null;
            impactAt = nextSwing = 0f;
            Status = null;
        }
    }
}
