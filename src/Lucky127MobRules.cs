/*
 * Holds the stats, names and spawn plans for the extra mob kinds. The stat methods are switches
 * whose default case covers every kind not named in them. Plan turns an event id into a list of
 * LuckyMobSpawn entries: two ids give fixed groups, one rolls a random horde placed on a ring, and
 * any other id gives an empty list. Large hordes are trimmed down to LuckyMobRules.ActiveLimit
 * while keeping at least one mob of each kind chosen.
 */
using System;
using System.Collections.Generic;

namespace MineKnuckle
{
    internal static class Lucky127MobRules
    {
        /// <summary>
        /// Depends on enum order: every kind declared from Wither through Zombie counts. Hostile
        /// is the same set.
        /// </summary>
        internal static bool IsExtra(LuckyMobKind k) { return k >= LuckyMobKind.Wither && k <= LuckyMobKind.Zombie; }
        internal static bool Hostile(LuckyMobKind k) { return IsExtra(k); }
        /// <summary>
        /// Width, height, health, speed and damage all fall back to their default values for
        /// Zombie, Skeleton and any kind not listed.
        /// </summary>
        internal static float Width(LuckyMobKind k)
        {
            switch (k) { case LuckyMobKind.Wither: return 1.25f; case LuckyMobKind.Spider: return 1.4f; case LuckyMobKind.CaveSpider: return .7f;
                case LuckyMobKind.Silverfish: case LuckyMobKind.Endermite: return .4f; case LuckyMobKind.Guardian: return .85f; default: return .6f; }
        }
        internal static float Height(LuckyMobKind k)
        {
            switch (k) { case LuckyMobKind.Wither: return 3.5f; case LuckyMobKind.Spider: return .9f; case LuckyMobKind.CaveSpider: return .5f;
                case LuckyMobKind.Silverfish: case LuckyMobKind.Endermite: return .35f; case LuckyMobKind.Guardian: return .85f; default: return 1.95f; }
        }
        internal static float HealthUnits(LuckyMobKind k)
        {
            switch (k) { case LuckyMobKind.Wither: return 300f; case LuckyMobKind.Spider: return 16f; case LuckyMobKind.CaveSpider: return 12f;
                case LuckyMobKind.Silverfish: case LuckyMobKind.Endermite: return 8f; case LuckyMobKind.Guardian: return 30f; default: return 20f; }
        }
        internal static float Speed(LuckyMobKind k)
        {
            switch (k) { case LuckyMobKind.Wither: return 3.6f; case LuckyMobKind.Spider: case LuckyMobKind.CaveSpider: return 3.4f;
                case LuckyMobKind.Guardian: return 1.1f; default: return 2.4f; }
        }
        internal static float DamageUnits(LuckyMobKind k)
        {
            switch (k) { case LuckyMobKind.Wither: return 8f; case LuckyMobKind.Guardian: return 6f; case LuckyMobKind.Silverfish: case LuckyMobKind.Endermite: return 1f; default: return 3f; }
        }
        /// <summary>
        /// Skeleton is shown as a horseman, and any kind without its own case falls through to the
        /// Zombie name.
        /// </summary>
        internal static string Name(LuckyMobKind k, bool ru)
        {
            switch (k)
            {
                case LuckyMobKind.Wither: return ru ? "Визер" : "Wither"; case LuckyMobKind.Skeleton: return ru ? "Призрачный всадник" : "Ghostly Horseman";
                case LuckyMobKind.Spider: return ru ? "Паук" : "Spider"; case LuckyMobKind.CaveSpider: return ru ? "Пещерный паук" : "Cave Spider";
                case LuckyMobKind.Silverfish: return ru ? "Чешуйница" : "Silverfish"; case LuckyMobKind.Endermite: return ru ? "Эндермит" : "Endermite";
                case LuckyMobKind.Guardian: return ru ? "Страж" : "Guardian"; default: return ru ? "Зомби" : "Zombie";
            }
        }

        internal static List<LuckyMobSpawn> Plan(string id, System.Random random)
        {
            List<LuckyMobSpawn> p = new List<LuckyMobSpawn>();
            if (id == "B064") { p.Add(new LuckyMobSpawn(LuckyMobKind.Wither, 0, 2, 0, 1, 0, false, -1)); return p; }
            if (id == "B069")
            {
                p.Add(new LuckyMobSpawn(LuckyMobKind.Bat, 0, 2, 0, 1, -69, false, -1));
                p.Add(new LuckyMobSpawn(LuckyMobKind.SkeletonHorse, 0, 2, 0, 1, 0, false, -1));
                p.Add(new LuckyMobSpawn(LuckyMobKind.Skeleton, 0, 3, 0, 1, 1, false, -1)); return p;
            }
            if (id != "B089") return p;
            // Values 0 to 4 each pick one group and 5 adds all of them. Next(20, 51) gives 20 to
            // 50 inclusive, so choice 5 can reach 50+30+45+10+45+10+30 = 220 entries before
            // trimming.
            int choice = random.Next(6);
            if (choice == 0 || choice == 5) Add(p, LuckyMobKind.Zombie, random.Next(20, 51), random);
            if (choice == 1 || choice == 5) Add(p, LuckyMobKind.Creeper, random.Next(10, 31), random);
            if (choice == 2 || choice == 5) { Add(p, LuckyMobKind.Spider, random.Next(15, 46), random); Add(p, LuckyMobKind.CaveSpider, random.Next(5, 11), random); }
            if (choice == 3 || choice == 5) { Add(p, LuckyMobKind.Silverfish, random.Next(15, 46), random); Add(p, LuckyMobKind.Endermite, random.Next(5, 11), random); }
            if (choice == 4 || choice == 5) Add(p, LuckyMobKind.Guardian, random.Next(10, 31), random);

            // Trimming removes random entries but never the last one of a kind, so it ends once
            // the count reaches ActiveLimit only if that limit is at least the number of kinds
            // present, which is at most seven.
            if (p.Count > LuckyMobRules.ActiveLimit)
            {
                Dictionary<LuckyMobKind, int> totals = new Dictionary<LuckyMobKind, int>();
                foreach (LuckyMobSpawn s in p) { int n; totals.TryGetValue(s.Kind, out n); totals[s.Kind] = n + 1; }
                while (p.Count > LuckyMobRules.ActiveLimit)
                {
                    int i = random.Next(p.Count); LuckyMobKind k = p[i].Kind;
                    // A draw that lands on a kind's last entry is redrawn without removing
                    // anything.
                    if (totals[k] <= 1) continue; totals[k]--; p.RemoveAt(i);
                }
            }
            return p;
        }
        private static void Add(List<LuckyMobSpawn> plan, LuckyMobKind kind, int count, Random r)
        {
            for (int i = 0; i < count; i++)
            {
                // The angle is uniform over a full turn and the radius falls between 8 and 10,
                // placing the horde on a ring around the spawn point.
                double a = r.NextDouble() * Math.PI * 2, d = 8 + r.NextDouble() * 2;
                plan.Add(new LuckyMobSpawn(kind, (float)(Math.Sin(a) * d), 0, (float)(Math.Cos(a) * d), 1, kind == LuckyMobKind.Creeper ? -1 : 0, false, -1));
            }
        }
    }
}
