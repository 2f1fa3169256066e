/*
 * Holds the item ids, tuning constants and pure rule math behind the custom items: the spawn egg
 * species tag kept in item data, the fishing rod pull strength, and the timed golden apple
 * effects. EggSpecies, EggBase and EggOverlay are parallel tables that share one index from
 * SpeciesIndex. The three pull functions scale with hook distance through one shared bonus curve.
 * Lucky127AppleState stacks effect timers in Apply, runs them down in Tick and filters incoming
 * harm in Damage, so a caller applies, ticks each frame and routes damage through it.
 */
using System;
using System.Collections.Generic;

namespace MineKnuckle
{
    internal static class Lucky127ItemRules
    {
        internal const string GoldenApple = "WK_MineKnuckleGoldenApple";
        internal const string EnchantedGoldenApple = "WK_MineKnuckleEnchantedGoldenApple";
        internal const string MilkBucket = "WK_MineKnuckleMilkBucket";
        internal const string Bucket = "WK_MineKnuckleBucket";
        internal const string SpawnEgg = "WK_MineKnuckleSpawnEgg";
        internal const string FishingRod = "WK_MineKnuckleFishingRod";
        internal const string EggKey = "mineknuckle_spawn_egg_v1=";
        internal const float CastSpeed = 22f;
        internal const float CastRange = 24f;
        internal const float HookLife = 30f;
        internal const float PullSpeed = 31.5f;
        internal const float PullUp = 5.4f;
        internal const float MaxPullImpulse = 36f;
        internal const float ReelSeconds = .35f;

        /// <summary>
        /// The three tables are read by the same index, so each needs 19 entries in matching order.
        /// Lucky127Eggs.Name passes these strings to Enum.Parse on LuckyMobKind, so every name must
        /// also be a member of that enum.
        /// </summary>
        internal static readonly string[] EggSpecies = {
            "Cow","Pig","Sheep","Chicken","Rabbit","Squid","Creeper","Witch","Bat","Slime",
            "MagmaCube","Wolf","Ghast","Villager","Horse","SkeletonHorse","ZombieHorse","Llama","Cat"
        };
        /// <summary>
        /// Packed 0xRRGGBB values, unpacked by Tint in Lucky127ItemVisuals; the base table tints
        /// the egg body.
        /// </summary>
        internal static readonly int[] EggBase = { 4470310,15771042,15198183,10592673,10051392,2243405,894731,3407872,4996656,5349438,
            3407872,14144467,16382457,5651507,12623485,6842447,3232308,12623485,15714446 };
        internal static readonly int[] EggOverlay = { 10592673,14377823,16758197,16711680,7555121,7375001,0,5349438,986895,8306542,16579584,
            13545366,12369084,12422002,15656192,15066584,9945732,10051392,9794134 };

        /// <summary>
        /// Uses ordinal, case-sensitive matching, and returns -1 for null or unknown names; callers
        /// treat any negative result as an unsupported species.
        /// </summary>
        internal static int SpeciesIndex(string name) { return Array.IndexOf(EggSpecies, name); }

        /// <summary>
        /// An egg is valid only with exactly one EggKey entry naming a known species. No entry, a
        /// second entry (even an identical one) or an unknown name all give null, and other data
        /// strings are ignored.
        /// </summary>
        internal static string EggSpeciesOf(IList<string> data)
        {
            string species = null;
            if (data == null) return null;
            foreach (string d in data)
            {
                if (d == null || !d.StartsWith(EggKey, StringComparison.Ordinal)) continue;
                string name = d.Substring(EggKey.Length);
                // Returning here instead of keeping the first match makes conflicting or
                // duplicated tags count as no species at all.
                if (species != null || SpeciesIndex(name) < 0) return null;
                species = name;
            }
            return species;
        }

        internal static bool Special(string id) { return id == GoldenApple || id == EnchantedGoldenApple || id == MilkBucket; }
        /// <summary>
        /// Ramps linearly from 1 at distance 1 to 1.5 at distance 24 (1 + 23), and is clamped
        /// outside that range. For example, distance 12.5 gives 1 + .5 * 11.5/23 = 1.25.
        /// </summary>
        private static float PullDistanceBonus(float distance)
        {
            return 1f + .5f * Math.Max(0f, Math.Min(1f, (distance - 1f) / 23f));
        }
        internal static float PullMagnitude(float distance)
        {
            if (!Finite(distance) || distance <= 1f) return 0f;
            // Example at distance 5: (5-1)*.65 = 2.6 stays inside [1,7], then 2.6*3 = 7.8, times a
            // bonus of about 1.087 gives about 8.48. At distance 24 it is 7*3*1.5 = 31.5, exactly
            // PullSpeed, so the cap binds only at the far end.
            return Math.Min(PullSpeed, Math.Min(7f, Math.Max(1f, (distance - 1f) * .65f)) * 3f * PullDistanceBonus(distance));
        }
        internal static float PullLift(float distance) { return Finite(distance) && distance > 1f ? PullUp * PullDistanceBonus(distance) : 0f; }
        /// <summary>
        /// CastRange times the bonus spans 24 to 36, so MaxPullImpulse limits the result only at
        /// full bonus.
        /// </summary>
        internal static float PullImpulseLimit(float distance) { return Finite(distance) && distance > 1f ? Math.Min(MaxPullImpulse, CastRange * PullDistanceBonus(distance)) : 0f; }
        internal static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
        /// <summary>
        /// Clamps a frame step to (0, 0.25]; NaN, infinite or non-positive steps become 0, so one
        /// long stall cannot apply a huge step.
        /// </summary>
        internal static float Delta(float dt) { return !Finite(dt) || dt <= 0f ? 0f : Math.Min(dt, .25f); }
    }

    internal sealed class Lucky127AppleState
    {
        internal float Regeneration;
        internal float AbsorptionTime;
        internal float AbsorptionUnits;
        internal float Resistance;
        internal float FireResistance;
        internal int AbsorptionLevel;
        private double regenPhase;

        /// <summary>
        /// Every field is raised with Math.Max, so eating again never shortens a running effect.
        /// Enchanted gives 20 s regeneration, 16 absorption units at level 4, and 300 s each of
        /// resistance and fire resistance. A plain apple gives 5 s, 4 units at level 1, and no
        /// resistance. Both set 120 s of absorption.
        /// </summary>
        internal void Apply(bool enchanted)
        {
            Regeneration = Math.Max(Regeneration, enchanted ? 20f : 5f);
            AbsorptionTime = Math.Max(AbsorptionTime, 120f);
            AbsorptionUnits = Math.Max(AbsorptionUnits, enchanted ? 16f : 4f);
            AbsorptionLevel = Math.Max(AbsorptionLevel, enchanted ? 4 : 1);
            if (enchanted) { Resistance = Math.Max(Resistance, 300f); FireResistance = Math.Max(FireResistance, 300f); }
        }

        internal void Tick(float delta, Action heal)
        {
            if (!Lucky127ItemRules.Finite(delta) || delta <= 0f) return;
            if (Regeneration > 0f)
            {
                // Only the regeneration time actually left counts toward the phase. With 5 s of
                // regeneration, 4 heals fire at 1.25 s steps; the 1e-7 slack stops float rounding
                // from losing the last one.
                regenPhase += Math.Min(Regeneration, delta); Regeneration = Math.Max(0f, Regeneration - delta);
                while (regenPhase + 1e-7 >= 1.25) { regenPhase -= 1.25; if (heal != null) heal(); }
                // Resetting the phase when regeneration ends stops leftover progress from speeding
                // the first heal of the next apple.
                if (Regeneration == 0f) regenPhase = 0;
            }
            AbsorptionTime = Math.Max(0f, AbsorptionTime - delta);
            // Absorption units and level are wiped together when the shared timer reaches zero.
            if (AbsorptionTime == 0f) { AbsorptionUnits = 0f; AbsorptionLevel = 0; }
            Resistance = Math.Max(0f, Resistance - delta); FireResistance = Math.Max(0f, FireResistance - delta);
        }

        /// <summary>
        /// Fire is fully blocked under fire resistance; otherwise resistance cuts damage by 20%
        /// unless bypassed, and absorption soaks the rest first. Example: 10 units with resistance
        /// and 4 absorption gives 8, absorbs 4 and returns 4.
        /// </summary>
        internal float Damage(float units, bool fire, bool bypassResistance)
        {
            if (!Lucky127ItemRules.Finite(units) || units <= 0f) return 0f;
            if (fire && FireResistance > 0f) return 0f;
            if (!bypassResistance && Resistance > 0f) units *= 0.8f;
            float absorbed = Math.Min(AbsorptionUnits, units);
            AbsorptionUnits -= absorbed;
            return units - absorbed;
        }

        internal void Clear() { Regeneration = AbsorptionTime = AbsorptionUnits = Resistance = FireResistance = 0f; AbsorptionLevel = 0; regenPhase = 0; }
    }
}
