/*
 * Random wander timing. When Remaining runs out, Tick chooses walking with 75% odds or idling
 * otherwise, a random heading in radians, and a new duration. Because Remaining starts at 0, the
 * first valid Tick decides at once.
 */
using System;

namespace MineKnuckle
{
    /// <summary>Instance-owned Minecraft-style random walk timing.</summary>
    internal sealed class LuckyMobWander
    {
        internal float Remaining { get; private set; }
        internal float Angle { get; private set; }
        internal bool Walking { get; private set; }
        internal int Decisions { get; private set; }

        internal void Tick(float delta, Random random)
        {
            if (delta <= 0 || float.IsNaN(delta) || float.IsInfinity(delta)) return;
            Remaining -= delta;
            if (Remaining > 0) return;
            Walking = random.NextDouble() > .25;
            Angle = (float)(random.NextDouble() * Math.PI * 2);
            // Walks last 2..5 s and idle spells 1.2..3 s; Decisions counts every choice made.
            Remaining = Walking ? 2f + (float)random.NextDouble() * 3f :
                1.2f + (float)random.NextDouble() * 1.8f;
            Decisions++;
        }
    }
}
