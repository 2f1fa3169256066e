/*
 * Builds the drop list for a killed lucky mob. Roll switches on the mob kind, draws counts from
 * the caller's Random and appends MobLoot entries through two helpers. Add turns a texture name
 * into an item id with ResourceItems.Id and drops zero counts. Meat picks the cooked name when the
 * mob was burning. Sheep wool and slime blocks use ItemCatalog block ids instead, while Bob's
 * sword and skeleton arrows use fixed item ids. Kinds with no case, such as Bat, Wolf or Villager,
 * return an empty list.
 */
using System;
using System.Collections.Generic;

namespace MineKnuckle
{
    internal static class LuckyMobLoot
    {
        /// <summary>
        /// variant matters only for Sheep, where it selects the wool block. leaf matters only for
        /// Slime and MagmaCube. killedByPlayer gates the rabbit foot, Bob's rare item and the
        /// spider eye. Each call returns a new list.
        /// </summary>
        internal static List<MobLoot> Roll(LuckyMobKind kind, int variant, bool burning,
            bool leaf, Random random, bool killedByPlayer = true)
        {
            if (random == null) throw new ArgumentNullException("random");
            List<MobLoot> result = new List<MobLoot>();
            switch (kind)
            {
                // random.Next(3) gives 0 to 2 leather, and a 0 adds nothing because Add skips
                // non-positive counts. Next(1, 4) gives 1 to 3 beef, so a cow always drops meat.
                case LuckyMobKind.Cow: Add(result, "leather", random.Next(3)); Meat(result, "beef", "cooked_beef", burning, random.Next(1, 4)); break;
                case LuckyMobKind.Pig: Meat(result, "porkchop", "cooked_porkchop", burning, random.Next(1, 4)); break;
                // Feathers may be zero, but chicken meat is fixed at one.
                case LuckyMobKind.Chicken: Add(result, "feather", random.Next(3)); Meat(result, "chicken", "cooked_chicken", burning, 1); break;
                case LuckyMobKind.Rabbit:
                case LuckyMobKind.KillerRabbit:
                    Add(result, "rabbit_hide", random.Next(2));
                    Meat(result, "rabbit", "cooked_rabbit", burning, 1);
                    // This is a 10% chance on player kills only. Because && short-circuits, other
                    // kills skip the NextDouble call, so they consume one fewer random value.
                    if (killedByPlayer && random.NextDouble() < 0.1) Add(result, "rabbit_foot");
                    break;
                case LuckyMobKind.Sheep:
                    // Always exactly one wool block with no random draw, so it follows the spawn
                    // variant.
                    result.Add(new MobLoot(ItemCatalog.BlockId(BlockPalette.Wool(variant)), 1));
                    Meat(result, "mutton", "cooked_mutton", burning, random.Next(1, 3));
                    break;
                case LuckyMobKind.Squid: Add(result, "ink_sac", random.Next(1, 4)); break;
                case LuckyMobKind.Bob:
                    Add(result, "rotten_flesh", random.Next(3));
                    // A 2.5% chance on a player kill, then one of three items with equal odds. The
                    // potato comes out baked when the mob was burning.
                    if (killedByPlayer && random.NextDouble() < 0.025)
                    {
                        int pick = random.Next(3);
                        Add(result, pick == 0 ? "iron_ingot"
                            : pick == 1 ? "carrot" : burning ? "baked_potato" : "potato");
                    }
                    // A 50% chance that does not depend on killedByPlayer. The sword id is used as
                    // is, without going through ResourceItems.Id.
                    if (kind == LuckyMobKind.Bob && random.NextDouble() < 0.5)
                        result.Add(new MobLoot("WK_MineKnuckleDiamondSword", 1));
                    break;
                case LuckyMobKind.Creeper: Add(result, "gunpowder", random.Next(3)); break;
                case LuckyMobKind.Witch:
                {
                    string[] drops = { "glowstone_dust", "sugar", "spider_eye", "glass_bottle",
                        "gunpowder", "stick", "stick" };
                    // One to three draws, each taking an item and a count of 0 to 2. stick appears
                    // twice in the array, so it comes up with 2/7 odds per draw. Repeated picks
                    // add separate entries instead of merging. Redstone always follows with 4 to
                    // 8.
                    int steps = random.Next(1, 4);
                    for (int i = 0; i < steps; i++) Add(result, drops[random.Next(drops.Length)], random.Next(3));
                    Add(result, "redstone", random.Next(4, 9));
                    break;
                }
                case LuckyMobKind.Slime:
                // Slimes drop nothing unless leaf is set, and then a single slime block with no
                // random draw.
                case LuckyMobKind.MagmaCube: if (leaf) result.Add(new MobLoot(ItemCatalog.BlockId(BlockKind.Slime), 1)); break;
                case LuckyMobKind.Horse:
                case LuckyMobKind.Llama:
                    Add(result, "leather", random.Next(3));
                    break;
                case LuckyMobKind.SkeletonHorse: Add(result, "bone", random.Next(3)); break;
                case LuckyMobKind.ZombieHorse: Add(result, "rotten_flesh", random.Next(3)); break;
                case LuckyMobKind.Cat: Add(result, "string", random.Next(3)); break;
                case LuckyMobKind.Ghast: Add(result, "gunpowder", random.Next(3)); Add(result, "ghast_tear", random.Next(2)); break;
                case LuckyMobKind.Skeleton:
                    Add(result, "bone", random.Next(3));
                    // Arrows bypass Add and use their own id, so the zero check is done here.
                    int arrows = random.Next(3);
                    if (arrows > 0) result.Add(new MobLoot("WK_MineKnuckleArrow", arrows));
                    break;
                case LuckyMobKind.Spider:
                case LuckyMobKind.CaveSpider:
                    Add(result, "string", random.Next(3));
                    if (killedByPlayer && random.Next(3) == 0) Add(result, "spider_eye");
                    break;
                case LuckyMobKind.Zombie: Add(result, "rotten_flesh", random.Next(3)); break;
                case LuckyMobKind.Guardian: Add(result, "prismarine_shard", random.Next(3)); break;
            }
            return result;
        }

        /// <summary>
        /// Counts of zero or below are dropped, so random zero rolls leave no empty entries in the
        /// list.
        /// </summary>
        private static void Add(List<MobLoot> result, string texture, int count = 1)
        {
            if (count > 0) result.Add(new MobLoot(ResourceItems.Id(texture), count));
        }

        private static void Meat(List<MobLoot> result, string raw, string cooked, bool burning, int count)
        {
            Add(result, burning ? cooked : raw, count);
        }
    }
}
