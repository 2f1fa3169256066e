/*
 * Pure functions that turn elapsed time or progress into mob animation values: death tilt, creeper
 * swell and flash, and poof frame, lifetime and width. Unit clamps its input to 0–1 and maps NaN
 * or infinity to 0.
 */
using System;
using UnityEngine;

namespace MineKnuckle
{
    internal static class LuckyMobVisualMotion
    {
        internal static float Unit(float value) { return float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(0f, Math.Min(1f, value)); }
        /// <summary>
        /// The tilt starts after a 0.05 s delay and eases in. At 0.3 s, sqrt(0.25 × 1.6) ≈ 0.632,
        /// which gives about 57°, and it reaches 90° at 0.675 s.
        /// </summary>
        internal static float DeathAngle(float seconds) { return seconds <= 0f || float.IsNaN(seconds) ? 0f : Math.Min(1f, (float)Math.Sqrt(Math.Max(0f, (seconds - 0.05f) * 1.6f))) * 90f; }

        internal static void CreeperScale(float progress, out float horizontal, out float vertical)
        {
            float p = Unit(progress);
            float wobble = 1f + (float)Math.Sin(p * 100f) * p * 0.01f;
            // Squaring twice gives p to the fourth power, so the swell stays small until late in
            // the progress.
            p *= p; p *= p;
            horizontal = (1f + p * 0.4f) * wobble;
            vertical = (1f + p * 0.1f) / wobble;
        }

        internal static bool CreeperFlash(float progress) { return (int)(Unit(progress) * 10f) % 2 != 0; }
        internal static int PoofFrame(float age, float lifetime) { return Math.Min(7, (int)(Unit(lifetime > 0f ? age / lifetime : 1f) * 8f)); }
        /// <summary>
        /// A random value of 1 gives (16 + 2) / 20 = 0.9 s, and smaller values give longer
        /// lifetimes.
        /// </summary>
        internal static float PoofLifetime(float random) { return ((int)(16f / (Unit(random) * 0.8f + 0.2f)) + 2) / 20f; }
        internal static float PoofWidth(float a, float b) { return 0.2f * (1f + Unit(a) * Unit(b) * 6f); }
    }
}
