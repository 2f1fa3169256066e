/*
 * Derives HUD heart and food effects from time accumulated at 20 ticks per second. These are a
 * damage blink, a lagging DisplayHealth, and per-tick jitter for 10 hearts and 10 food icons.
 * Advance is expected once per frame with current values.
 */
using System;

namespace MineKnuckle
{
    internal sealed class HudVitals
    {
        double elapsed;
        double changed;
        int blinkUntil;
        bool initialized;
        long random;

        internal int TickCount { get; private set; }
        internal int Health { get; private set; } = 20;
        internal int DisplayHealth { get; private set; } = 20;
        internal readonly int[] HeartOffsets = new int[10];
        internal readonly int[] FoodOffsets = new int[10];
        /// <summary>
        /// The blink alternates in 3-tick phases and is visible while the remaining ticks divided
        /// by 3 are odd.
        /// </summary>
        internal bool Blink => blinkUntil > TickCount && (blinkUntil - TickCount) / 3 % 2 == 1;

        internal void Advance(float delta, int health, int food, float saturation)
        {
            elapsed += Math.Max(0f, delta);
            TickCount = (int)Math.Floor(elapsed * 20f + 1e-5);
            if (!initialized) { Health = DisplayHealth = health; initialized = true; }
            if (health != Health)
            {
                // Damage starts a 20-tick blink. Healing during a blink cuts it to at most 10 more
                // ticks, and healing otherwise updates DisplayHealth at once.
                if (health < Health) blinkUntil = TickCount + 20;
                else if (blinkUntil > TickCount) blinkUntil = Math.Min(blinkUntil, TickCount + 10);
                else DisplayHealth = health;
                changed = elapsed;
                Health = health;
            }
            // One second after the last change, DisplayHealth catches up with Health.
            if (elapsed - changed > 1.0) { DisplayHealth = Health; changed = elapsed; }

            // Reseeding from the tick count gives the same offsets on every frame within a tick.
            random = ((long)TickCount * 312871L ^ 0x5DEECE66DL) & ((1L << 48) - 1);
            for (var i = 10 - 1; i >= 0; i--) HeartOffsets[i] = health <= 4 ? Next(2) : 0;
            // Food icons jitter by -1, 0 or 1 only when saturation is empty, and then only on
            // ticks that are multiples of food × 3 + 1; at 0 food that is every tick.
            for (var i = 0; i < 10; i++) FoodOffsets[i] = saturation <= 0f && TickCount % (Math.Max(0, food) * 3 + 1) == 0 ? Next(3) - 1 : 0;
        }

        int Next(int bound)
        {
            random = (random * 0x5DEECE66DL + 0xBL) & ((1L << 48) - 1);
            var value = (int)(random >> 17);
            if (bound == 2) return (int)((bound * (long)value) >> 31);
            var result = value % bound;
            // Draws are retried while the modulo lands in the uneven tail at the top of the range.
            while (value - result + (bound - 1) < 0) { random = (random * 0x5DEECE66DL + 0xBL) & ((1L << 48) - 1); value = (int)(random >> 17); result = value % bound; }
            return result;
        }
    }
}
