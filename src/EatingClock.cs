using System;

namespace MineKnuckle
{
    internal sealed class EatingClock
    {
        internal const float Duration = 1.6f;
        internal float Elapsed { get; private set; }

        // Returns true on the tick the portion completes. Releasing or losing the
        // craving discards partial progress.
        internal bool Advance(float delta, bool held, bool canEat)
        {
            if (!held || !canEat) { Elapsed = 0; return false; }
            // Each step is capped at 0.25 s so one hitch cannot finish a portion. The overshoot
            // carries into the next portion, and 1e-5 tolerates float sums.
            Elapsed += Math.Max(0f, Math.Min(0.25f, delta));
            if (Elapsed + 1e-5f < Duration) return false;
            Elapsed = Math.Max(0f, Elapsed - Duration);
            return true;
        }

        internal void Reset() => Elapsed = 0;
    }
}
