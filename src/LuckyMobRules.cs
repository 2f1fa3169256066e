/*
 * Static rules for lucky mobs: spawn plans per lucky id, plus per-kind stats such as size, health,
 * speed, damage, hostility and display name. Plan builds a list of LuckyMobSpawn offsets and
 * passes unknown ids to LuckyMobMorePlans. Width, Height, HealthUnits, Speed, DamageUnits, Hostile
 * and Name first ask Lucky127MobRules.IsExtra and delegate extra kinds to it; otherwise they
 * switch over the base kinds with a default for the rest. The remaining members are small pure
 * functions over time, health and scale, such as the creeper fuse and slime splitting.
 */
using System;
using System.Collections.Generic;

namespace MineKnuckle
{
    /// <summary>
    /// Describes one mob to spawn: its offset from the plan origin, scale, variant, collar and
    /// whether it starts friendly.
    /// </summary>
    internal struct LuckyMobSpawn
    {
        internal LuckyMobKind Kind;
        internal float X, Y, Z, Scale;
        internal int Variant, Collar;
        internal bool Friendly;

        /// <summary>
        /// The defaults give an unscaled, unfriendly mob at the origin with variant 0 and collar
        /// -1.
        /// </summary>
        internal LuckyMobSpawn(LuckyMobKind kind, float x = 0f, float y = 0f,
            float z = 0f, float scale = 1f, int variant = 0, bool friendly = false, int collar = -1)
        {
            Kind = kind; X = x; Y = y; Z = z; Scale = scale;
            Variant = variant; Friendly = friendly; Collar = collar;
        }
    }

    internal static class LuckyMobRules
    {
        internal const int ActiveLimit = 160;
        internal const int ProjectileLimit = 24;
        /// <summary>
        /// MeleeReady requires a mob to be at least InitialGrace old. StepFuse clamps the fuse to
        /// CreeperFuse.
        /// </summary>
        internal const float InitialGrace = 1.25f;
        internal const float AttackPeriod = 1.2f;
        internal const float WitchPeriod = 3f;
        internal const float CreeperFuse = 1.5f;
        internal const float PanicSeconds = 4f;
        internal const float WitchDrinkSeconds = 1.6f;
        internal const float WitchHealCooldown = 12f;
        internal const float SquidAirGrace = 6f;
        internal const float SquidAirPulse = 1f;
        internal const float PursuitRange = 200f;
        internal const float WolfTeleportDistance = 100f;

        /// <summary>
        /// The last five ids are served by LuckyMobMorePlans through Plan's default case.
        /// </summary>
        internal static readonly string[] Ids = { "B057", "B058", "B062", "B063", "B067",
            "B068", "B073", "B074", "B075", "B077", "B065", "B070", "B071", "B072", "B076" };

        internal static readonly LuckyMobKind[] Passive = { LuckyMobKind.Pig,
            LuckyMobKind.Cow, LuckyMobKind.Chicken, LuckyMobKind.Sheep,
            LuckyMobKind.Rabbit, LuckyMobKind.Squid };

        /// <summary>
        /// Builds the spawns for one lucky id. Unknown ids end up in LuckyMobMorePlans, which
        /// returns an empty list for ids it does not know either. A null random throws
        /// ArgumentNullException.
        /// </summary>
        internal static List<LuckyMobSpawn> Plan(string id, Random random)
        {
            List<LuckyMobSpawn> plan = new List<LuckyMobSpawn>();
            if (random == null) throw new ArgumentNullException("random");
            switch (id)
            {
                // One random passive kind with variant 0 to 5.
                case "B057": plan.Add(new LuckyMobSpawn(Passive[random.Next(Passive.Length)],
                        variant: random.Next(6))); break;
                // Sixteen sheep on a radius-4 ring, with variants 0 to 15.
                case "B058": Ring(plan, LuckyMobKind.Sheep, 16, 4f, random, 16); break;
                case "B062": plan.Add(new LuckyMobSpawn(LuckyMobKind.Creeper)); break;
                case "B063": plan.Add(new LuckyMobSpawn(LuckyMobKind.GiantZombie, 0f, 0f, 0f, 6f)); break;
                case "B067": plan.Add(new LuckyMobSpawn(LuckyMobKind.KillerRabbit)); break;
                case "B068": plan.Add(new LuckyMobSpawn(LuckyMobKind.Bob)); break;
                case "B073":
                    plan.Add(new LuckyMobSpawn(LuckyMobKind.Witch));
                    // Sixty-four bats scattered in a box 4 wide and 4 deep around the witch, 0.5
                    // to 2.5 up, at scale 0.7. Each bat's variant is its loop index, 0 to 63.
                    for (int i = 0; i < 64; i++)
                        plan.Add(new LuckyMobSpawn(LuckyMobKind.Bat,
                            (float)(random.NextDouble() * 4.0 - 2.0),
                            (float)(0.5 + random.NextDouble() * 2.0),
                            (float)(random.NextDouble() * 4.0 - 2.0), 0.7f, i)); break;
                // Even odds of a slime or a magma cube at scale 5.72, the size that SplitHealth
                // maps to 30.25 health units.
                case "B074": plan.Add(new LuckyMobSpawn(random.Next(2) == 0 ? LuckyMobKind.Slime : LuckyMobKind.MagmaCube,
                        scale: 5.72f)); break;
                case "B075":
                    // Five to ten friendly wolves on a radius-3 ring, with variants 0 to 15.
                    Ring(plan, LuckyMobKind.Wolf, random.Next(5, 11), 3f, random, 16, true);
                    break;
                case "B077":
                    Ring(plan, LuckyMobKind.Rabbit, random.Next(5, 11), 3f, random, 6);
                    break;
                default: return LuckyMobMorePlans.Plan(id, random);
            }
            return plan;
        }

        /// <summary>
        /// Uses the same even angle spacing as LuckyMobMorePlans.AddRing. Each mob sits at height 0
        /// and scale 1, with a variant from 0 to variants - 1.
        /// </summary>
        private static void Ring(List<LuckyMobSpawn> target, LuckyMobKind kind, int count,
            float radius, Random random, int variants, bool friendly = false)
        {
            for (int i = 0; i < count; i++)
            {
                double angle = i * Math.PI * 2.0 / count;
                target.Add(new LuckyMobSpawn(kind, (float)Math.Sin(angle) * radius,
                    0f, (float)Math.Cos(angle) * radius, 1f, random.Next(variants), friendly));
            }
        }

        internal static bool Hostile(LuckyMobKind kind)
        {
            // Extra kinds defer to Lucky127MobRules. Among the base kinds, only these eight count
            // as hostile.
            return Lucky127MobRules.IsExtra(kind) ? Lucky127MobRules.Hostile(kind) : kind
                == LuckyMobKind.Creeper || kind == LuckyMobKind.GiantZombie
                || kind == LuckyMobKind.KillerRabbit || kind == LuckyMobKind.Bob
                || kind == LuckyMobKind.Witch || kind == LuckyMobKind.Slime
                || kind == LuckyMobKind.MagmaCube || kind == LuckyMobKind.Ghast;
        }

        internal static bool Panics(LuckyMobKind kind)
        {
            // Every non-hostile base kind except wolves and llamas panics, so bats, villagers,
            // horses and cats panic too.
            return !Hostile(kind) && kind != LuckyMobKind.Wolf
                && kind != LuckyMobKind.Llama;
        }

        internal static bool Pet(LuckyMobKind kind)
        {
            return kind == LuckyMobKind.Wolf || kind == LuckyMobKind.Cat;
        }

        internal static bool Hops(LuckyMobKind kind)
        {
            return kind == LuckyMobKind.Rabbit || kind == LuckyMobKind.KillerRabbit
                || kind == LuckyMobKind.Slime || kind == LuckyMobKind.MagmaCube;
        }

        internal static float Width(LuckyMobKind kind)
        {
            // Base kinds not listed, such as Creeper, GiantZombie, Bob and Witch, fall to the 0.6
            // default.
            if (Lucky127MobRules.IsExtra(kind)) return Lucky127MobRules.Width(kind);
            switch (kind)
            {
                case LuckyMobKind.Rabbit:
                case LuckyMobKind.KillerRabbit: return 0.4f;
                case LuckyMobKind.Bat: case LuckyMobKind.Chicken: return 0.4f;
                case LuckyMobKind.Wolf: return 0.6f;
                case LuckyMobKind.Cow: case LuckyMobKind.Pig: case LuckyMobKind.Sheep: return 0.9f;
                case LuckyMobKind.Slime: case LuckyMobKind.MagmaCube: case LuckyMobKind.Ghast: return 1f;
                case LuckyMobKind.Squid: return 0.9f;
                case LuckyMobKind.Horse: case LuckyMobKind.SkeletonHorse:
                case LuckyMobKind.ZombieHorse: return 1.25f;
                case LuckyMobKind.Llama: return 0.9f;
                case LuckyMobKind.Cat: return 0.5f;
                default: return 0.6f;
            }
        }

        internal static float Height(LuckyMobKind kind)
        {
            // Base kinds not listed, such as GiantZombie, Bob, Witch and Villager, get 1.95.
            if (Lucky127MobRules.IsExtra(kind)) return Lucky127MobRules.Height(kind);
            switch (kind)
            {
                case LuckyMobKind.Rabbit:
                case LuckyMobKind.KillerRabbit: return 0.5f;
                case LuckyMobKind.Bat: return 0.5f;
                case LuckyMobKind.Chicken: return 0.7f;
                case LuckyMobKind.Pig: return 0.9f;
                case LuckyMobKind.Wolf: return 0.85f;
                case LuckyMobKind.Cow: return 1.4f;
                case LuckyMobKind.Sheep: return 1.3f;
                case LuckyMobKind.Squid: return 1.5f;
                case LuckyMobKind.Creeper: return 1.8f;
                case LuckyMobKind.Slime: case LuckyMobKind.MagmaCube:
                case LuckyMobKind.Ghast: return 1f;
                case LuckyMobKind.Horse: case LuckyMobKind.SkeletonHorse:
                case LuckyMobKind.ZombieHorse: return 1.6f;
                case LuckyMobKind.Llama: return 1.85f;
                case LuckyMobKind.Cat: return 0.7f;
                default: return 1.95f;
            }
        }

        internal static float HealthUnits(LuckyMobKind kind)
        {
            // Base kinds not listed, such as Cow, Pig and Ghast, get 10.
            if (Lucky127MobRules.IsExtra(kind)) return Lucky127MobRules.HealthUnits(kind);
            switch (kind)
            {
                case LuckyMobKind.Bat: return 2f;
                case LuckyMobKind.Rabbit: return 6f;
                case LuckyMobKind.KillerRabbit: return 4f;
                case LuckyMobKind.Chicken: return 4f;
                case LuckyMobKind.GiantZombie: return 100f;
                case LuckyMobKind.Witch: return 26f;
                case LuckyMobKind.Slime: case LuckyMobKind.MagmaCube: return 30.25f;
                case LuckyMobKind.Creeper: case LuckyMobKind.Bob: case LuckyMobKind.Wolf: return 20f;
                case LuckyMobKind.Sheep: return 8f;
                default: return 10f;
            }
        }

        /// <summary>
        /// The number of pickaxe blows that kill the kind. 0 means InitialHealth uses HealthUnits
        /// instead.
        /// </summary>
        internal static int PickaxeHits(LuckyMobKind kind)
        {
            switch (kind)
            {
                case LuckyMobKind.Rabbit: return 3;
                case LuckyMobKind.Chicken:
                case LuckyMobKind.KillerRabbit: return 2;
                case LuckyMobKind.Bat: return 1;
                case LuckyMobKind.Cow: return 5;
                case LuckyMobKind.Pig:
                case LuckyMobKind.Sheep:
                case LuckyMobKind.Squid: return 4;
                case LuckyMobKind.Horse: return 8;
                case LuckyMobKind.Wolf:
                case LuckyMobKind.Villager:
                case LuckyMobKind.SkeletonHorse:
                case LuckyMobKind.ZombieHorse: return 6;
                case LuckyMobKind.Llama: return 7;
                case LuckyMobKind.Cat: return 3;
                default: return 0;
            }
        }

        /// <summary>
        /// A kind with pickaxe hits gets pickaxeDamage × hits, which does not depend on unit: a cow
        /// with pickaxeDamage 2.5 gets 12.5, so five blows kill it. Other kinds get HealthUnits ×
        /// unit, so a creeper with unit 0.5 gets 10. Both factors are floored at 0.01.
        /// </summary>
        internal static float InitialHealth(LuckyMobKind kind, float unit, float pickaxeDamage)
        {
            int hits = PickaxeHits(kind);
            return hits <= 0 ? HealthUnits(kind) * Math.Max(0.01f, unit)
                : Math.Max(0.01f, pickaxeDamage) * hits;
        }

        /// <summary>
        /// Squares the scale relative to the smallest split size 0.52, floors that at 1, then takes
        /// a quarter unit per step. Scale 5.72 gives 11² × 0.25 = 30.25 units, 2.86 gives 7.5625,
        /// and 0.52 or less gives 0.25.
        /// </summary>
        internal static float SplitHealth(float scale, float unit)
        {
            return Math.Max(1f, (float)Math.Pow(scale / 0.52f, 2.0)) * 0.25f * Math.Max(0.01f, unit);
        }

        internal static float AttackForceMultiplier(LuckyMobKind kind)
        {
            return kind == LuckyMobKind.Bob ? 0.5f : 1f;
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so every non-slime kind passes, and slimes pass only
        /// above scale 1.05.
        /// </summary>
        internal static bool CanContactAttack(LuckyMobKind kind, float scale)
        {
            return kind != LuckyMobKind.Slime && kind != LuckyMobKind.MagmaCube || scale > 1.05f;
        }

        /// <summary>
        /// Slime force grows linearly with scale, full at 5.72 and 0.5 at 2.86. Slimes too small
        /// for contact get 0. Other kinds use the one-argument overload.
        /// </summary>
        internal static float AttackForceMultiplier(LuckyMobKind kind, float scale)
        {
            if (kind != LuckyMobKind.Slime && kind != LuckyMobKind.MagmaCube)
                return AttackForceMultiplier(kind);
            return CanContactAttack(kind, scale) ? Math.Max(0f, scale / 5.72f) : 0f;
        }

        internal static float Speed(LuckyMobKind kind)
        {
            if (Lucky127MobRules.IsExtra(kind)) return Lucky127MobRules.Speed(kind);
            switch (kind)
            {
                case LuckyMobKind.Creeper: return 2.4f;
                case LuckyMobKind.KillerRabbit: return 4f;
                case LuckyMobKind.Bob: return 2.3f;
                case LuckyMobKind.GiantZombie: return 2.5f;
                case LuckyMobKind.Witch: return 1.8f;
                case LuckyMobKind.Wolf: case LuckyMobKind.Cat: return 3f;
                case LuckyMobKind.Slime: case LuckyMobKind.MagmaCube: return 2.2f;
                case LuckyMobKind.Squid: return 0.4f;
                case LuckyMobKind.Ghast: return 2f;
                case LuckyMobKind.Horse:
                case LuckyMobKind.SkeletonHorse: case LuckyMobKind.ZombieHorse: return 1.5f;
                default: return 1f;
            }
        }

        /// <summary>
        /// Base kinds not listed get 3. GiantZombie is the highest at 8.
        /// </summary>
        internal static float DamageUnits(LuckyMobKind kind)
        {
            if (Lucky127MobRules.IsExtra(kind)) return Lucky127MobRules.DamageUnits(kind);
            switch (kind)
            {
                case LuckyMobKind.Bob: return 6f;
                case LuckyMobKind.KillerRabbit: return 6f;
                case LuckyMobKind.Slime: return 6f;
                case LuckyMobKind.GiantZombie: return 8f;
                case LuckyMobKind.Wolf: return 4f;
                case LuckyMobKind.MagmaCube: return 6f;
                default: return 3f;
            }
        }

        internal static float ReceiveMultiplier(LuckyMobKind kind)
        {
            return kind == LuckyMobKind.Bob ? 0.3f : 1f;
        }

        /// <summary>
        /// Hostile kinds and friendly wolves can melee, except creepers, witches and ghasts. The
        /// mob must also be alive, visible, at least 1.25 old and off cooldown, with the target
        /// horizontally inside reach and vertically inside height. Both comparisons are strict, so
        /// a target exactly at reach fails.
        /// </summary>
        internal static bool MeleeReady(LuckyMobKind kind, bool friendly, bool alive,
            bool visible, float age, float cooldown, float horizontal, float vertical,
            float reach, float height)
        {
            return (Hostile(kind) || friendly && kind == LuckyMobKind.Wolf)
                && kind != LuckyMobKind.Creeper
                && kind != LuckyMobKind.Witch
                && kind != LuckyMobKind.Ghast && alive && visible
                && age >= InitialGrace && cooldown <= 0f && horizontal < reach
                && Math.Abs(vertical) < height;
        }

        /// <summary>
        /// NaN, infinite or non-positive deltas give 0, and anything above 0.2 is capped, so a long
        /// stall advances a timer by at most 0.2.
        /// </summary>
        internal static float ClampedDelta(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) || value <= 0f ? 0f
                : Math.Min(value, 0.2f);
        }

        /// <summary>
        /// The fuse fills at delta while the target is near and visible, and drains at twice delta
        /// otherwise, held within 0 to 1.5. From 0.9, a 0.2 step out of sight leaves 0.5.
        /// </summary>
        internal static float StepFuse(float current, float delta, bool near, bool visible)
        {
            return Math.Max(0f, Math.Min(CreeperFuse,
                current + (near & visible ? delta : -delta * 2f)));
        }

        /// <summary>
        /// Only slimes and magma cubes above scale 1.05 split, and always into two. If each child
        /// takes SplitScale of its parent, 5.72 goes to 2.86, then 1.43, then 0.715, which neither
        /// splits nor contact-attacks.
        /// </summary>
        internal static int SplitCount(LuckyMobKind kind, float modelScale)
        {
            return (kind == LuckyMobKind.Slime || kind == LuckyMobKind.MagmaCube)
                && modelScale > 1.05f ? 2 : 0;
        }

        internal static float SplitScale(float modelScale)
        {
            return Math.Max(0.52f, modelScale * 0.5f);
        }

        private static readonly string[] namesRu = { "Корова", "Свинья", "Овца", "Курица", "Кролик",
            "Кальмар", "Заряженный крипер", "Гигант", "Кролик-убийца", "Боб", "Ведьма", "Летучая мышь",
            "Огромный слизень", "Магмовый куб", "Волк", "Гаст", "Житель", "Лошадь",
            "Лошадь-скелет", "Лошадь-зомби", "Лама", "Кошка" };
        private static readonly string[] namesEn = { "Cow", "Pig", "Sheep", "Chicken", "Rabbit",
            "Squid", "Charged creeper", "Giant", "Killer rabbit", "Bob", "Witch", "Bat", "Giant slime",
            "Magma cube", "Wolf", "Ghast", "Villager", "Horse", "Skeleton horse", "Zombie horse",
            "Llama", "Cat" };
        /// <summary>
        /// Base names are looked up by the enum's numeric value, so both arrays must list the 22
        /// base kinds in enum order.
        /// </summary>
        internal static string Name(LuckyMobKind kind, bool ru)
        {
            return Lucky127MobRules.IsExtra(kind) ? Lucky127MobRules.Name(kind, ru)
                : (ru ? namesRu : namesEn)[(int)kind];
        }
    }
}
