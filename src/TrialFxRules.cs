/*
 * Stateless rules for the trial effects and mace moves: frame and blink timing, flare fuses, trail
 * pacing, spark directions and per-key counts, plus mace reach, wind-burst launch speed, smash
 * bonus, charge and splash falloff. Callers may use them in any order.
 */
using System;

namespace MineKnuckle
{
    internal static class TrialFxRules
    {
        internal const int SparkFrames=8, GustFrames=12, SmallGustFrames=7, Capacity=640, ShotLimit=16;
        internal const float TrailStep=0.05f;

        /// <summary>
        /// Clamps progress, scales it by count and caps the result at count-1, so progress 1 still
        /// lands on the last frame; with count 8, progress 0.5 gives 4, or 3 when reversed.
        /// </summary>
        internal static int Frame(float progress, int count, bool reverse)
        {
            int index=(int)(Math.Max(0f,Math.Min(1f,progress))*count);
            index=Math.Min(count-1,index);
            return reverse ? count-1-index : index;
        }

        /// <summary>
        /// The fuse runs 0.72 to 1.12 s. A positive nativeLife caps it 0.035 s short of that life,
        /// never below 0.012, so nativeLife 0.5 with randomUnit 1 gives 0.465.
        /// </summary>
        internal static float Fuse(float randomUnit, float nativeLife)
        {
            float fuse=0.72f+0.4f*Math.Max(0f,Math.Min(1f,randomUnit));
            return nativeLife>0f ? Math.Max(0.012f,Math.Min(fuse,nativeLife-0.035f)) : fuse;
        }
        /// <summary>
        /// Counts the 0.05 s boundaries crossed, from 0 to 5; the epsilon stops exact multiples
        /// from rounding down. From 0.04 to 0.11 that is 2 minus 0, so 2.
        /// </summary>
        internal static int DueTrails(float before, float after)
        {
            return Math.Max(0, Math.Min(5,(int)((after)/TrailStep+0.0001f)-(int)(before/TrailStep+0.0001f)));
        }
        // Evenly distributed on a unit sphere.
        internal static void Shell(int index, int count, float phase, out float x, out float y, out float z)
        {
            y=1f-(2f*index+1f)/count;
            float ring=(float)Math.Sqrt(Math.Max(0f,1f-y*y));
            float angle=phase+index*2.3999631f; // golden angle
            x=ring*(float)Math.Cos(angle); z=ring*(float)Math.Sin(angle);
        }

        internal static bool TwinkleVisible(float age, float life, int phase)
        {
            // Steady for the first 52% of life; after that age*20 counts 0.05 s ticks and the
            // halving toggles visibility every 0.1 s, offset by phase.
            return age<life*0.52f || (((int)(age*20f)+phase)/2)%2==0;
        }
        internal static bool IsFlareRound(string itemPrefab, string damageType)
        {
            return string.Equals(itemPrefab, "Item_Flaregun", StringComparison.Ordinal)
                && string.Equals(damageType, "flare", StringComparison.Ordinal);
        }
        internal static int Variants(string key)
        {
            switch (key)
            {
                case "wind_burst": case "mace_hit": return 3;
                case "mace_smash": return 4;
                case "wind_throw": case "mace_heavy": case "firework_launch": case "firework_blast":
                case "firework_large": case "firework_blast_far": case "firework_large_far":
                case "firework_twinkle": case "firework_twinkle_far": return 1;
                default: return 0;
            }
        }
    }

    internal static class TrialRules
    {
        internal const float WindCooldown=0.5f, MaceCooldown=5f/3f, WindRadius=2.4f, SmashRadius=3.5f;
        internal const int MaceWindBurstLevel=3;

        internal static float MaceReach(float unit, float hammerRange)
        {
            return Math.Max(5f*unit, hammerRange + unit);
        }

        internal static float BurstVelocity(int level, float unit, float gravity, float drag,
            float lateral, float dt)
        {
            // Levels below 1, non-positive step inputs, or NaN or infinite values give 0.
            if (level<1 || !(unit>0f) || !(gravity>0f) || !(dt>0f) || float.IsInfinity(unit)
                || float.IsInfinity(gravity) || float.IsInfinity(dt) || float.IsNaN(drag)
                || float.IsInfinity(drag) || float.IsNaN(lateral) || float.IsInfinity(lateral)) return 0f;
            // 7 units per level, counting at most 3 levels, so level 3 and above aim at 21.
            float goal=7*Math.Min(3,level)*unit;
            drag=Math.Max(0f,drag);
            lateral=Math.Abs(lateral);
            // Starts from a drag-free guess plus one gravity step and doubles it until it reaches
            // the goal or hits the 6 cap. The 19 halvings then narrow the gap, and high only ever
            // moves to values that reach, otherwise it stays 6.
            float low=0f, high=Math.Min(6f,Math.Max(0.001f,
                (float)Math.Sqrt(2f*gravity*goal/175f)+gravity*dt));
            while (high<6f && !Reaches(high, lateral, goal, gravity, drag, dt)) high=Math.Min(6f,2f*high);
            for (int step=0; step<19; step++)
            {
                float guess=(low+high)*0.5f;
                if (Reaches(guess, lateral, goal, gravity, drag, dt)) high=guess; else low=guess;
            }
            return high;
        }
        /// <summary>
        /// Each tick applies gravity first and fails once upward speed is gone. Drag then scales
        /// both components by one factor floored at 0.5, and height gains 175*dt*vy, for at most
        /// 2048 ticks.
        /// </summary>
        private static bool Reaches(float vy, float horizontal, float goal, float gravity, float drag, float dt)
        {
            float height=0f;
            for (int sample=0; sample<2048; sample++)
            {
                vy-=gravity*dt;
                if (vy<=0f) return false;
                float speed=(float)Math.Sqrt(vy*vy+horizontal*horizontal);
                float keep=Math.Max(0.5f,1f-drag*speed*dt);
                vy*=keep; horizontal*=keep;
                height+=175f*dt*vy;
                if (height>=goal) return true;
            }
            return false;
        }

        internal static float SmashBonus(float descent)
        {
            // NaN fails the first test. Per block the bonus is 4 up to 3, 2 from 3 to 8, and 1
            // beyond, so a descent of 10 gives 12+10+2 = 24.
            if (!(descent>1.5f) || float.IsInfinity(descent)) return 0f;
            return Math.Min(3f,descent)*4f+Math.Max(0f,Math.Min(5f,descent-3f))*2f+Math.Max(0f,descent-8f);
        }
        internal static float Charge(float descent)
        {
            // Linear from 0.5 just above 1.5 blocks to 1 at 8; a descent of 4.75 gives 0.75.
            return SmashBonus(descent)>0f ? 0.5f+0.5f*Math.Min(1f,(descent-1.5f)/6.5f) : 0f;
        }
        internal static float SplashDamage(float directDamage, float distanceBlocks)
        {
            // 45% of non-negative damage times the falloff; at 1.75 blocks that is 22.5%.
            return Math.Max(0f,directDamage)*0.45f*Strength(distanceBlocks,SmashRadius);
        }
        internal static string SmashSound(float descent, bool targetGrounded)
        {
            // Null without a bonus. Airborne targets get mace_hit; grounded ones get mace_heavy
            // past 5 blocks, else mace_smash.
            return SmashBonus(descent)<=0f ? null : !targetGrounded ? "mace_hit" : descent>5f ? "mace_heavy" : "mace_smash";
        }
        // 1 at the centre falling to 0 at the radius.
        internal static float Strength(float distance, float radius)
        {
            // A non-positive radius or NaN distance gives 0; a negative distance clamps to 1.
            return radius<=0f || float.IsNaN(distance) ? 0f : Math.Max(0f,Math.Min(1f,1f-distance/radius));
        }
    }
}
