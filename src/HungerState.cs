/*
 * Models hunger with Food in 0–20, Saturation capped at Food and Exhaustion capped at 40. Exhaust
 * accumulates effort, and each Tick turns 4 exhaustion into the loss of one saturation point, or
 * one food point once saturation is empty. Tick then returns the health gained or lost, with one
 * timer shared by all three cases. Save and Load round-trip the four values as text separated by
 * |, clamping them on load.
 */
using System;
using System.Globalization;

namespace MineKnuckle
{
    internal sealed class HungerState
    {
        int timer;

        internal int Food { get; private set; } = 20;
        internal float Saturation { get; private set; } = 5f;
        internal float Exhaustion { get; private set; }
        internal bool CanSprint => Food > 6;
        internal bool CanEat => Food < 20;

        internal void Exhaust(float amount)
        {
            if (!float.IsNaN(amount) && amount > 0f)
                Exhaustion = Math.Min(40f, Exhaustion + amount);
        }

        internal bool EatSteak() => Eat(8, 12.8f);

        internal bool Eat(int nutrition, float saturation)
        {
            if (!CanEat || nutrition <= 0 || float.IsNaN(saturation) || float.IsInfinity(saturation)) return false;
            Food = Math.Min(20, Food + nutrition);
            // Saturation is capped at the new food; for example, food 15 and saturation 2 after a
            // steak become food 20 and saturation min(20, 14.8) = 14.8.
            Saturation = Math.Min(Food, Saturation + Math.Max(0f, saturation));
            return true;
        }

        internal bool EatCake()
        {
            if (!CanEat) return false;
            Food = Math.Min(20, Food + 2);
            Saturation = Math.Min(Food, Saturation + 0.4f);
            return true;
        }

        // One tick. The return value is the health paid out this tick, either
        // regeneration or starvation damage; it is 0 when neither applies. With
        // spendFood off, healing proceeds free and there is no starvation.
        internal float Tick(float healthUnits, bool spendFood = true)
        {
            if (spendFood && Exhaustion > 4f)
            {
                // Only one 4-point chunk is removed per tick, even when exhaustion is well above
                // 4.
                Exhaustion -= 4f;
                if (Saturation > 0) Saturation = Math.Max(0, Saturation - 1);
                else Food = Math.Max(0, Food - 1);
            }

            // Fast regeneration every 10th tick heals spent / 6, at most 1 unit, and charges the
            // spent saturation as exhaustion; for example, saturation 3 heals 0.5.
            if (healthUnits > 0 && healthUnits < 20f && Food >= 20 && Saturation > 0)
            {
                if (++timer < 10) return 0;
                timer = 0;
                var spent = Math.Min(Saturation, 6f);
                if (spendFood) Exhaust(spent);
                return Math.Min(20f - healthUnits, spent / 6f);
            }
            // Slow regeneration at 18 or more food heals one unit every 80 ticks for 6 exhaustion.
            if (healthUnits > 0 && healthUnits < 20f && Food >= 18)
            {
                if (++timer < 80) return 0;
                timer = 0;
                if (spendFood) Exhaust(6f);
                return Math.Min(20f - healthUnits, 1);
            }
            // Starvation costs one unit every 80 ticks but never takes health below 1.
            if (spendFood && Food == 0 && healthUnits > 0)
            {
                if (++timer < 80) return 0;
                timer = 0;
                return healthUnits > 1f ? -Math.Min(1f, healthUnits - 1f) : 0;
            }

            // When no case applies the shared timer restarts, so the next case counts its full
            // interval.
            timer = 0;
            return 0;
        }

        /// <summary>
        /// Floats use round-trip format and the invariant culture so Load parses them back exactly
        /// under any locale.
        /// </summary>
        internal string Save() => Food.ToString() + "|"
            + Saturation.ToString("R", CultureInfo.InvariantCulture) + "|"
            + Exhaustion.ToString("R", CultureInfo.InvariantCulture) + "|" + timer;

        internal static HungerState Load(string data)
        {
            var value = new HungerState();
            var parts = (data ?? "").Split('|');
            int food, ticks;
            float saturation, exhaustion;
            // A field count other than four, an unparsable field or a non-finite float leaves the
            // defaults of 20 food, 5 saturation and 0 exhaustion.
            if (parts.Length != 4 || !int.TryParse(parts[0], out food)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out saturation)
                || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out exhaustion)
                || !int.TryParse(parts[3], out ticks) || float.IsNaN(saturation) || float.IsInfinity(saturation)
                || float.IsNaN(exhaustion) || float.IsInfinity(exhaustion)) return value;
            value.Food = Math.Max(0, Math.Min(20, food));
            value.Saturation = Math.Max(0f, Math.Min(value.Food, saturation));
            value.Exhaustion = Math.Max(0f, Math.Min(40f, exhaustion));
            // The timer is clamped to 79, one below the longest interval.
            value.timer = Math.Max(0, Math.Min(79, ticks));
            return value;
        }

        /// <summary>
        /// Rounds up so any remaining health shows at least one unit; for example, 33 of 100 gives
        /// ceil(6.6) = 7.
        /// </summary>
        internal static int HeartUnits(float health, float maximum)
        {
            return maximum <= 0 || health <= 0 || float.IsNaN(health) ? 0
                : Math.Min(20, (int)Math.Ceiling(health / maximum * 20f));
        }
    }
}
