/*
 * Supplies spawn layouts for five more lucky ids; LuckyMobRules.Plan reaches them through its
 * default case. Each case fills a list of LuckyMobSpawn offsets from the block origin. The ring
 * layouts go through AddRing, which places each spawn on a circle. An id outside Ids yields an
 * empty list.
 */
using System;
using System.Collections.Generic;

namespace MineKnuckle
{
    internal static class LuckyMobMorePlans
    {
        internal static readonly string[] Ids = { "B065", "B070", "B071", "B072", "B076" };
        internal static readonly string[] LlamaNames = { "Llaura", "Llauretta",
            "Llavender", "Llinda", "Llisa", "Llouise", "Llucy", "Llydia" };

        internal static List<LuckyMobSpawn> Plan(string id, Random random)
        {
            List<LuckyMobSpawn> plan = new List<LuckyMobSpawn>();
            if (random == null) throw new ArgumentNullException("random");
            switch (id)
            {
                case "B065":
                    // One ghast, 4 above the origin, at scale 4.5.
                    plan.Add(new LuckyMobSpawn(LuckyMobKind.Ghast, 0f, 4f, 0f, 4.5f)); break;
                case "B070":
                    // Eight pigs stacked 0.675 apart, from 0 up to 4.725. The villager at 5.4
                    // takes the next slot on top.
                    for (int i = 0; i < 8; i++)
                        plan.Add(new LuckyMobSpawn(LuckyMobKind.Pig, 0f, i * 0.675f, 0f));
                    plan.Add(new LuckyMobSpawn(LuckyMobKind.Villager, 0f, 5.4f, 0f));
                    break;
                case "B071":
                    LuckyMobKind[] mounts = { LuckyMobKind.Horse, LuckyMobKind.SkeletonHorse,
                        LuckyMobKind.ZombieHorse };
                    // Twelve mounts on a radius-4 ring. Each kind is picked at random, with a
                    // variant of 0 to 6.
                    for (int i = 0; i < 12; i++)
                        AddRing(plan, new LuckyMobSpawn(mounts[random.Next(mounts.Length)],
                            variant: random.Next(7)), i, 12, 4f);
                    break;
                case "B072":
                    for (int i = 0; i < 8; i++)
                        AddRing(plan, new LuckyMobSpawn(LuckyMobKind.Llama,
                            variant: random.Next(4)), i, 8, 4f);
                    break;
                case "B076":
                    // Five to ten friendly cats on a radius-3 ring, each with variant 0 to 10 and
                    // collar 0 to 15.
                    int cats = random.Next(5, 11);
                    for (int i = 0; i < cats; i++)
                        AddRing(plan, new LuckyMobSpawn(LuckyMobKind.Cat, variant: random.Next(11),
                            friendly: true, collar: random.Next(16)), i, cats, 3f);
                    break;
            }
            return plan;
        }

        /// <summary>
        /// spawn is a struct copy, so setting X and Z changes only the copy that is added. Angles
        /// are spaced evenly from 0: with count 4 and radius 3, i = 0 sits at (0, 3) and i = 1 at
        /// (3, 0).
        /// </summary>
        private static void AddRing(List<LuckyMobSpawn> plan, LuckyMobSpawn spawn,
            int i, int count, float radius)
        {
            double angle = i * Math.PI * 2.0 / count;
            spawn.X = (float)Math.Sin(angle) * radius;
            spawn.Z = (float)Math.Cos(angle) * radius;
            plan.Add(spawn);
        }
    }
}
