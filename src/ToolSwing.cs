/*
 * Computes a first-person swing pose from elapsed time and hand side, and times swings with
 * ToolSwingClock. The clock's age runs from 0 to Tick + Duration: during the first Tick seconds
 * the pose returns to the swing start, then Phase advances from 0 to 1 over Duration.
 */
using System;

namespace MineKnuckle
{
    internal static class ToolSwing
    {
        internal const float Duration = .30f, RepeatDelay = .20f, Tick = .05f, PlaceDuration = .30f, BlockScale = .80f, ImpactTime = .125f;
        internal static SwingPose Sample(float elapsed, int side)
        {
            return Sample(elapsed, side, Duration);
        }
        /// <summary>
        /// Time is normalized to [0,1], and the square root front-loads the motion. At clamped
        /// 0.25, raw is 0.5 and eased is sin(π/2) = 1, so Pitch peaks at 80 and X is side × 0.16.
        /// </summary>
        internal static SwingPose Sample(float elapsed, int side, float duration)
        {
            float clamped = Math.Max(0f, Math.Min(1f, elapsed / duration));
            double raw = Math.Sqrt(clamped);
            double eased = Math.Sin(raw * Math.PI);
            return new SwingPose { X = side * (.56f - .40f * (float)eased), Y = -.52f + RepeatDelay * (float)Math.Sin(raw * Math.PI * 2d),
                Z = .72f + RepeatDelay * (float)Math.Sin(clamped * Math.PI),
                YawBefore = -side * (45f - 20f * (float)Math.Sin(clamped * clamped * Math.PI)), Roll = -side * 20 * (float)eased,
                Pitch = 80f * (float)eased, YawAfter = side * 45 };
        }
    }
    internal sealed class ToolSwingClock
    {
        private float age = ToolSwing.Duration + ToolSwing.Tick, returnFrom;
        private bool wrapping;
        internal float ImpactDelay
        {
            get { return ToolSwing.ImpactTime; }
        }
        internal float Phase
        {
            get
            {
                // During the first Tick, an interrupted swing keeps moving from returnFrom toward
                // 1; with returnFrom 0.6 at age 0.025 this gives 0.8. A swing that was not
                // interrupted stays at 0.
                if (age < ToolSwing.Tick) return wrapping ? returnFrom + (1f - returnFrom) * age / ToolSwing.Tick : 0f;
                return Math.Max(0f, Math.Min(1f, (age - ToolSwing.Tick) / ToolSwing.Duration));
            }
        }
        internal bool Start()
        {
            // A new swing is refused until about 0.2 seconds have passed since the last one. It is
            // marked as wrapping only when the current phase lies strictly between 0 and 1.
            if (age < .19999f) return false;
            float current = Phase;
            wrapping = current > 0f && current < 1f;
            returnFrom = current;
            age = 0f;
            return true;
        }
        internal void Advance(float dt)
        {
            // Negative dt is ignored, and age is capped where Phase reaches 1.
            age = Math.Min(ToolSwing.Tick + ToolSwing.Duration, age + Math.Max(0f, dt));
        }
        internal void Reset()
        {
            age = ToolSwing.Duration + ToolSwing.Tick;
            returnFrom = 0f;
            wrapping = false;
        }
    }
    internal sealed class ToolTier
    {
        internal readonly string Id;
        internal readonly ToolKind Tool;
        internal readonly int MaterialRank;
        internal readonly string Texture, RuName, EnName;
        internal readonly float DamageMultiplier;
        internal readonly double MiningSpeed;
        internal ToolTier(string id, ToolKind tool, int rank, string texture,
            string ru, string en, float damage, double mining)
        {
            Id = id; Tool = tool; MaterialRank = rank; Texture = texture;
            RuName = ru; EnName = en; DamageMultiplier = damage; MiningSpeed = mining;
        }
    }
}
