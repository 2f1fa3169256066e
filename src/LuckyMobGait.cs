/*
 * Tracks a walk-cycle phase from distance travelled on the ground, and eases a 0..1 speed value
 * toward the current step rate.
 */
using System;

namespace MineKnuckle
{
    /// <summary>Walk cycle phase and finite velocity easing.</summary>
    internal sealed class LuckyMobGait
    {
        internal float Phase { get; private set; }
        internal float Speed { get; private set; }

        internal void Tick(float horizontalDistance, float delta, float unit, float scale,
            bool grounded)
        {
            if (delta <= 0f || float.IsNaN(horizontalDistance) || float.IsInfinity(horizontalDistance))
                return;
            float applied = grounded ? Math.Max(0f, horizontalDistance) : 0f;
            // Phase advances 4 per unit·scale of ground distance; at unit 1, scale 1, moving 0.5
            // adds 2. Movement while airborne adds nothing.
            Phase += applied / Math.Max(0.01f, unit * scale) * 4f;
            float normalized = Math.Min(1f, applied / Math.Max(0.001f, delta * unit));
            float rate = 8f * delta;
            // Speed moves by at most 8 per second toward its target, so a delta of 0.05 allows a
            // change of up to 0.4.
            Speed += Math.Max(-rate, Math.Min(rate, normalized - Speed));
        }
    }
}
