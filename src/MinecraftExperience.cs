/*
 * Keeps an experience point total and the level it reaches, plus progress toward the next level.
 * Total and level are only set in Load, which finds the level by binary search over the AtLevel
 * thresholds, so Reset, Add and TrySpendLevel all keep the two in step.
 */
using System;

namespace MineKnuckle
{
    public static class MinecraftExperience
    {
        private static int total;
        private static int level;
        public static int Total { get { return total; } }
        public static int Level { get { return level; } }
        public static float Fraction { get { return (float)((total - AtLevel(level)) / (AtLevel(level + 1) - AtLevel(level))); } }

        public static void Reset() { Load(0); }
        public static void Load(int points)
        {
            total = Math.Max(0, points);
            int low = 0, high = 32768;
            // Holds AtLevel(low) <= total throughout; a total of 20 gives AtLevel(2)=16 <= 20 <
            // AtLevel(3)=27, so level 2.
            while(low + 1 < high) { int mid = (low + high) / 2; if(AtLevel(mid) <= total) low = mid; else high = mid; }
            level = low;
        }
        public static bool Add(int points)
        {
            if(points <= 0) return false;
            int before = level;
            // Sums in long and caps at int.MaxValue so a large gain cannot overflow.
            Load((int)Math.Min((long)int.MaxValue, (long)total + points));
            return level > before;
        }
        public static bool TrySpendLevel()
        {
            if(level < 1) return false;
            double fraction = (total - AtLevel(level)) / (AtLevel(level + 1) - AtLevel(level));
            int target = level - 1;
            // Keeps the same fraction one level lower: 20 points, 4/11 into level 2, become
            // floor(7 + 4/11 * 9) = 10, which is level 1.
            Load((int)Math.Floor(AtLevel(target) + fraction * (AtLevel(target + 1) - AtLevel(target))));
            return true;
        }
        internal static double AtLevel(int value)
        {
            double x = Math.Max(0, value);
            if(x <= 16) return x * x + 6 * x;
            if(x <= 31) return 2.5 * x * x - 40.5 * x + 360;
            return 4.5 * x * x - 162.5 * x + 2220;
        }
    }
}
