/*
 * Holds the data record and pure rule helpers for a batch of lucky events. It fixes spawn counts,
 * timings, particle budgets and sign text, and it says which event ids fall and which particle
 * visual each one uses. The numeric helpers return 0 when given NaN, infinite or non-positive
 * input rather than passing it on. LuckyStrikeGate is a one-shot latch, so that only the first
 * caller that commits goes ahead.
 */
using System;
using UnityEngine;

namespace MineKnuckle
{
    /// <summary>
    /// Immutable record of one event: bilingual name and description, a luck value, a selection
    /// weight and an Implemented flag. The constructor stores its arguments as given, without
    /// validation.
    /// </summary>
    internal sealed class LuckyEventDefinition
    {
        internal readonly string Id;
        internal readonly string RuName;
        internal readonly string EnName;
        internal readonly string RuDescription;
        internal readonly string EnDescription;
        internal readonly int Luck;
        internal readonly double Weight;
        internal readonly bool Implemented;

        internal LuckyEventDefinition(string id, string ruName, string enName, string ruDescription, string enDescription, int luck, double weight, bool implemented)
        {
            Id = id;
            RuName = ruName;
            EnName = enName;
            RuDescription = ruDescription;
            EnDescription = enDescription;
            Luck = luck;
            Weight = weight;
            Implemented = implemented;
        }
    }

    internal static class LuckyNextBatchRules
    {
        internal const int ObsidianCount = 14;
        internal const int HayCount = 8;
        internal const int CakeCount = 1;
        internal const int PumpkinMinimum = 8;
        internal const int PumpkinMaximum = 16;
        internal const float FallingHeight = 7f;
        internal const int ParticleLimit = 256;
        internal const int ParticlesPerBurst = 96;
        internal const float LightningHealthFraction = 0.25f;
        internal const float LightningFireSeconds = 0.75f;
        internal const int SignCount = 4;

        /// <summary>
        /// Divides the fixed lightning fire time by the multiplier, so 1.5 gives 0.75 / 1.5 = 0.5
        /// seconds. A zero, negative, NaN or infinite multiplier yields 0 instead of a division.
        /// </summary>
        internal static float FireDuration(float nativeMultiplier)
        {
            return nativeMultiplier > 0f && !float.IsNaN(nativeMultiplier) && !float.IsInfinity(nativeMultiplier) ? LightningFireSeconds / nativeMultiplier : 0f;
        }

        internal static string SignLine(int variant, int line, bool russian)
        {
            switch (variant)
            {
                case 1:
                    return line == 0 ? (russian ? "ОБЕРНИСЬ." : "TURN AROUND.") : "";
                case 2:
                    return line == 0 ? (russian ? "ПОЗДРАВЛЯЕМ!" : "CONGRATULATIONS!") : (russian ? "ХЕРОБРИН ЗАСПАВНЕН" : "HEROBRINE SPAWNED");
                case 3:
                    return line == 0 ? (russian ? "ТЕПЕРЬ РЕАЛЬНО ОБЕРНИСЬ" : "NOW REALLY TURN AROUND") : (russian ? "Я НЕ ШУЧУ." : "I'M NOT JOKING.");
                default:
                    return line == 0 ? (russian ? "ВОТ В ЧЁМ" : "Well, there's") : (russian ? "ПРОБЛЕМА." : "your problem.");
            }
        }

        internal static readonly string[] Ids =
        {
            "B015",
            "B022",
            "B031",
            "B037",
            "B081",
            "B082",
            "B083",
            "B084",
            "B085",
            "B096"
        };

        /// <summary>
        /// Exactly the five ids B081 to B085 count as falling. B083 is among them, but Visual gives
        /// it None.
        /// </summary>
        internal static bool IsFalling(string id)
        {
            return id == "B081" || id == "B082" || id == "B083" || id == "B084" || id == "B085";
        }

        internal static LuckyFallingVisual Visual(string id)
        {
            switch (id)
            {
                case "B081": return LuckyFallingVisual.Smoke;
                case "B082": return LuckyFallingVisual.Flame;
                case "B084": return LuckyFallingVisual.Happy;
                case "B085": return LuckyFallingVisual.Splash;
                default: return LuckyFallingVisual.None;
            }
        }

        /// <summary>
        /// Caps a new burst so that active plus burst stays within ParticleLimit. With 200 active
        /// it returns min(96, 56) = 56, with 300 active it returns 0, and a negative active count
        /// is treated as 0.
        /// </summary>
        internal static int BurstCount(int active) { return Math.Max(0, Math.Min(ParticlesPerBurst, ParticleLimit - Math.Max(0, active))); }
        /// <summary>
        /// Returns a quarter of the maximum, so 20 gives 5. A non-positive or non-finite maximum
        /// gives 0.
        /// </summary>
        internal static float LightningDamage(float maximum)
        {
            return maximum > 0f && !float.IsNaN(maximum) && !float.IsInfinity(maximum) ? maximum * LightningHealthFraction : 0f;
        }

        /// <summary>
        /// Maps 0–1 progress to a sprite frame: Splash has 4 frames, Smoke has 8 and every other
        /// kind stays on 0. A fraction of 0.6 gives Smoke frame 4 and Splash frame 2, and the Min
        /// keeps a fraction of exactly 1 from reaching frame 8 or 4.
        /// </summary>
        internal static int Frame(LuckyFallingVisual kind, float fraction)
        {
            if (float.IsNaN(fraction)) fraction = 0f;
            fraction = Math.Max(0f, Math.Min(1f, fraction));
            switch (kind) { case LuckyFallingVisual.Splash: return Math.Min(3, (int)(fraction * 4f)); case LuckyFallingVisual.Smoke: return Math.Min(7, (int)(fraction * 8f)); default: return 0; }
        }
    }

    /// <summary>
    /// TryCommit returns true only on the first call for each instance. After that, Committed stays
    /// true, because nothing resets it.
    /// </summary>
    internal sealed class LuckyStrikeGate
    {
        internal bool Committed { get; private set; }
        internal bool TryCommit()
        {
            if (Committed)
            {
                return false;
            }
            Committed = true;
            return true;
        }
    }
}
