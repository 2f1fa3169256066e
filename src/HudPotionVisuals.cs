/*
 * Builds heart sprite names: a poisoned, full, non-blinking heart gives hud_heart_poisoned_full.
 * During regeneration, the heart whose index equals tick mod 25 is offset by -2.
 */
namespace MineKnuckle
{
    internal static class HudPotionVisuals
    {
        internal static string Heart(bool poisoned, bool half, bool blinking)
        {
            return "hud_heart_" + (poisoned ? "poisoned_" : "") + (half ? "half" : "full") + (blinking ? "_blinking" : "");
        }

        internal static int RegenerationOffset(int heart, int tick, bool regenerating)
        {
            return regenerating && heart >= 0 && heart < 10 && tick >= 0 && tick % 25 == heart ? -2 : 0;
        }
    }
}
