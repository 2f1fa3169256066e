/*
 * Tracks the fall apex, and after a wind boost or a mace smash it keeps a guard that changes which
 * height fall damage is measured from. Observe runs each step to update the apex and the guard.
 * Descent turns apex minus height into fall units. FloorForStep supplies a baseline while guarded
 * and clears the guard on landing. Boost and Smashed each restart the apex at the current height,
 * and Reset clears all state.
 */
using System;

namespace MineKnuckle
{
    // Tracks the highest point of the current fall for fall-distance damage,
    // with a temporary guard after a wind boost or a mace smash.
    internal sealed class TrialFallState
    {
        private bool havePeak, spent, wind;
        private bool smashGuard;
        private bool airborneSinceBoost, guardLanded, reboundPending, comboSwing;
        private float peak, floor, boostTime, reboundFrom;

        internal float Peak { get { return peak; } }
        internal bool Spent { get { return spent; } }
        internal bool Protected { get { return wind || smashGuard; } }
        internal bool ComboSwing { get { return comboSwing; } }
        internal void UseComboSwing() { comboSwing = false; }

        internal void Reset()
        {
            havePeak = spent = wind = smashGuard = airborneSinceBoost =
                guardLanded = reboundPending = comboSwing = false;
            peak = floor = boostTime = reboundFrom = 0f;
        }

        internal void Observe(float height, bool grounded)
        {
            // The first observation, or any grounded one, restarts the apex at the current height.
            // Being grounded also re-arms damage and drops an unused combo swing.
            if (!havePeak || grounded)
            {
                peak = height;
                if (grounded) { spent = false; comboSwing = false; }
            }
            else
            {
                peak = Math.Max(peak, height);
            }

            if (wind || smashGuard)
            {
                // The guard lasts until the body leaves the ground again
                // after having landed.
                if (grounded && airborneSinceBoost) guardLanded = true;
                else if (!grounded && guardLanded) wind = smashGuard = airborneSinceBoost = guardLanded = false;
                else if (!grounded) airborneSinceBoost = true;
            }

            // A rebound counts only after rising more than 0.002 above the smash height while
            // airborne. Dropping more than 0.002 below it instead cancels the pending rebound for
            // good.
            if (reboundPending && !grounded && height > reboundFrom + 0.002f)
            {
                // A smash can rebound once; the smash guard is consumed and a
                // combo swing becomes available.
                spent = smashGuard = reboundPending = false; comboSwing = true;
                // With a wind guard still active, its landing bookkeeping is kept.
                if (!wind) airborneSinceBoost = guardLanded = false;
            }
            else if (reboundPending && height < reboundFrom - 0.002f) reboundPending = false;
            havePeak = true;
        }

        /// <summary>
        /// Returns zero while not descending, after a smash has spent the fall, before any
        /// observation, or when unit is 0.001 or less. For example, an apex of 10, a height of 4
        /// and a unit of 2 give 3.
        /// </summary>
        internal float Descent(float height, float unit, bool descending)
        {
            if (!descending || spent || !havePeak || !(unit > 0.001f)) return 0f;
            return Math.Max(0f, (peak - height) / unit);
        }

        internal void Boost(float height, float floorHeight, bool airborne, float time)
        {
            wind = true; smashGuard = guardLanded = reboundPending = comboSwing = false;
            floor = floorHeight; boostTime = time;
            airborneSinceBoost = airborne;
            spent = false; peak = height; havePeak = true;
        }

        /// <summary>
        /// Marks the fall as spent, so Descent stays zero until the body touches the ground or a
        /// rebound clears it. The smash height becomes the new apex, floor and rebound reference.
        /// </summary>
        internal void Smashed(float height, float time)
        {
            peak = floor = reboundFrom = height;
            havePeak = spent = smashGuard = reboundPending = true;
            guardLanded = comboSwing = false;
            boostTime = time; airborneSinceBoost = true;
        }

        // Baseline for guarded steps. Once landed and past the short
        // protection window, the caller reevaluates its normal rules.
        internal bool FloorForStep(float height, bool grounded, float now, out float baseline)
        {
            // A wind guard measures from the current height, so the step adds no fall, while a
            // smash guard measures from the stored floor.
            baseline = wind ? height : floor;
            if (!wind && !smashGuard) return false;
            if (!grounded) airborneSinceBoost = true;
            if (grounded)
            {
                // Landing after being airborne ends the guard, but this step is still reported as
                // guarded. A grounded body that has not yet left the ground keeps the guard for
                // 0.35 s after the boost or smash.
                if (airborneSinceBoost)
                {
                    wind = smashGuard = airborneSinceBoost = guardLanded = false;
                    return true;
                }
                if (now - boostTime > 0.35f) wind = smashGuard = false;
                return false;
            }
            return true;
        }
    }
}
