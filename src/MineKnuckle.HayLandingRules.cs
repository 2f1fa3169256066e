/*
 * Holds the rules for hay landings: a damage formula, and HayImpact, which decides from one
 * movement step's hits whether the player landed on hay. HayImpact must see Begin, then any Hit
 * calls, then Finish, in that order.
 */
using System;

namespace MineKnuckle
{
    internal static class HayLandingRules
    {
        internal const float DamageMultiplier = 0.2f;
        internal static float Damage(float distance, float safeDistance)
        {
            if (float.IsNaN(distance) || float.IsInfinity(distance) ||
                float.IsNaN(safeDistance) || distance <= safeDistance) return 0f;
            // Distance 30 with safe distance 5 gives ceil(15 / 15) + 1 = 2, so 0.4; distance 6
            // gives ceil(-0.6) + 1 = 1, so 0.2.
            return Math.Max(0f, (float)Math.Ceiling((distance - (safeDistance + 10f)) / 15f) + 1f) * DamageMultiplier;
        }
    }

    internal sealed class HayImpact
    {
        private bool open, wasGrounded, hay, solid;

        internal void Begin(bool grounded)
        {
            open = true; wasGrounded = grounded; hay = solid = false;
        }

        internal bool Hit(bool isHay, float normalY, float moveY, float velocityY)
        {
            // Only hits on a surface facing almost straight up, made while moving down with a
            // finite, non-rising velocity, are counted.
            if (!open || normalY < 0.9f || moveY >= 0f || velocityY > 0f ||
                float.IsNaN(velocityY) || float.IsInfinity(velocityY)) return false;
            // Any other floor touched in the same move marks the landing as solid and cancels the
            // hay result.
            if (!isHay) { solid = true; return false; }
            hay = true; return true;
        }

        internal bool Finish(bool grounded)
        {
            // A hay landing needs the player airborne at Begin, grounded at Finish, a hay floor
            // hit and no other floor hit.
            bool landed = open && !wasGrounded && grounded && hay && !solid;
            open = false;
            return landed;
        }

        internal void Clear() { open = wasGrounded = hay = solid = false; }
    }
}
