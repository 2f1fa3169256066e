/*
 * Squashes a picked-up hotbar icon. At elapsed 0 the scale is 2, giving x 0.5 and y 1.5, and it
 * returns to 1 and 1 at 0.25 seconds.
 */
using System;

namespace MineKnuckle
{
    internal static class HotbarPickupMotion
    {
        internal const float Duration = 0.25f;

        internal static void Scale(float elapsed, out float x, out float y)
        {
            var grow = Math.Max(0f, Math.Min(5f, 5f - elapsed * 20f));
            var scale = 1f + grow / 5f;
            x = 1f / scale;
            y = (scale + 1f) / 2f;
        }
    }
}
