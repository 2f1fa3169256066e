/*
 * Detects a stalled mob. Each stretch of at least 0.65 s in which actual movement stays at or
 * below 20% of the expected movement returns true once and increments Attempts.
 */
namespace MineKnuckle
{
    /// <summary>Shared enemy/pet stuck detection with Minecraft's 0.65 s cadence.</summary>
    internal sealed class LuckyMobProgress
    {
        private float blocked;
        internal int Attempts { get; private set; }

        internal void Reset()
        {
            blocked = 0f;
            Attempts = 0;
        }

        internal bool Observe(float expected, float actual, float delta)
        {
            if (delta <= 0f) return false;
            // Expected movement below 0.001 means the mob isn't trying to move, so the timer
            // resets. With expected 1, actual 0.15 counts as blocked and 0.25 resets.
            if (expected < .001f || actual > expected * 0.2f)
            {
                blocked = 0f;
                return false;
            }
            blocked += delta;
            if (blocked < .65f) return false;
            blocked = 0f;
            Attempts++;
            return true;
        }
    }
}
