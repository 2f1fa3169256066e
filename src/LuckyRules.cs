/*
 * Keeps track of which Lucky event is selected and picks one, either fixed or by a luck-weighted
 * roll over LuckyCatalog.Available. Selections are made canonical by TryValidateSelection, and any
 * unknown or unimplemented id falls back to RandomId. Next and Previous step through the catalog
 * in a wrapping cycle, with an optional filter. The Choose overloads return a valid fixed
 * selection before they read any roll. Otherwise ChooseRandom maps one roll in [0,1] onto the
 * cumulative EffectiveWeight of the candidates.
 */
using System;
using System.Collections.Generic;

namespace MineKnuckle
{
    internal static class LuckyRules
    {
        internal const string RandomId = "Random";

        /// <summary>
        /// Matches RandomId after trimming and ignoring case, but catalog ids go to
        /// LuckyCatalog.Find as given. On failure canonicalId is still RandomId, so a caller that
        /// ignores the bool falls back to Random.
        /// </summary>
        internal static bool TryValidateSelection(string id, out string canonicalId)
        {
            canonicalId = RandomId;
            if (id != null && string.Equals(id.Trim(), RandomId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            LuckyEventDefinition entry = LuckyCatalog.Find(id);
            if (entry == null || !entry.Implemented)
            {
                return false;
            }

            canonicalId = entry.Id;
            return true;
        }

        /// <summary>
        /// Discards the success flag, so invalid ids come back as RandomId rather than failing.
        /// </summary>
        internal static string ValidateSelection(string id)
        {
            string canonicalId;
            TryValidateSelection(id, out canonicalId);
            return canonicalId;
        }

        internal static string Next(string id)
        {
            return Step(id, 1);
        }

        internal static string Previous(string id)
        {
            return Step(id, -1);
        }

        internal static string Next(string id, Func<string, bool> include)
        {
            return Step(id, 1, include);
        }

        internal static string Previous(string id, Func<string, bool> include)
        {
            return Step(id, -1, include);
        }

        /// <summary>
        /// The first loop finds the current position. The second loop tries each entry once,
        /// wrapping around, and returns the first one that include accepts. If none is accepted, it
        /// returns RandomId.
        /// </summary>
        private static string Step(string id, int direction, Func<string, bool> include = null)
        {
            string current = ValidateSelection(id);
            int itemCount = LuckyCatalog.Available.Count;
            if (itemCount == 0)
            {
                return RandomId;
            }

            int index = -1;
            for (int i = 0; i < LuckyCatalog.Available.Count; i++)
            {
                if (LuckyCatalog.Available[i].Id == current)
                {
                    index = i;
                    break;
                }
            }

            // With no match (for example Random), the first step lands on an end. With 3 items
            // going forward, index becomes 2, then (2+1+3)%3 = 0, the first entry. Going back,
            // index becomes 0, then (0-1+3)%3 = 2, the last entry.
            if (index < 0)
            {
                index = direction > 0 ? itemCount - 1 : 0;
            }

            for (int offset = 0; offset < itemCount; offset++)
            {
                // Adding itemCount keeps the value non-negative when direction is -1. When the
                // current entry is found, the last try wraps back onto it.
                index = (index + direction + itemCount) % itemCount;
                string candidateId = LuckyCatalog.Available[index].Id;
                if (include == null || include(candidateId))
                {
                    return candidateId;
                }
            }

            return RandomId;
        }

        internal static LuckyEventDefinition Choose(string selectedId, int luck, double unitRoll)
        {
            LuckyEventDefinition selected = FixedSelection(selectedId);
            if (selected != null)
            {
                return selected;
            }

            return ChooseRandom(luck, unitRoll);
        }

        internal static LuckyEventDefinition Choose(string selectedId, int luck, Func<double> nextUnitRoll)
        {
            LuckyEventDefinition selected = FixedSelection(selectedId);
            if (selected != null)
            {
                return selected;
            }

            if (nextUnitRoll == null)
            {
                throw new ArgumentNullException("nextUnitRoll");
            }

            return ChooseRandom(luck, nextUnitRoll());
        }

        /// <summary>
        /// A fixed selection skips the include filter. When the filter leaves nothing, this
        /// overload returns null, while the other overloads reach ChooseRandom and throw.
        /// nextUnitRoll is checked only after both of those cases.
        /// </summary>
        internal static LuckyEventDefinition Choose(string selectedId, int luck, Func<double> nextUnitRoll,
            Func<string, bool> include)
        {
            LuckyEventDefinition selected = FixedSelection(selectedId);
            if (selected != null)
            {
                return selected;
            }

            IReadOnlyList<LuckyEventDefinition> candidates = Candidates(include);
            if (candidates.Count == 0)
            {
                return null;
            }

            if (nextUnitRoll == null)
            {
                throw new ArgumentNullException("nextUnitRoll");
            }

            return ChooseRandom(luck, nextUnitRoll(), candidates);
        }

        /// <summary>
        /// A null filter returns the catalog list itself, not a copy.
        /// </summary>
        internal static IReadOnlyList<LuckyEventDefinition> Candidates(Func<string, bool> include)
        {
            if (include == null)
            {
                return LuckyCatalog.Available;
            }

            var candidates = new List<LuckyEventDefinition>();
            foreach (LuckyEventDefinition entry in LuckyCatalog.Available)
            {
                if (include(entry.Id))
                {
                    candidates.Add(entry);
                }
            }

            return candidates.AsReadOnly();
        }

        private static LuckyEventDefinition FixedSelection(string selectedId)
        {
            LuckyEventDefinition selected = LuckyCatalog.Find(selectedId);
            return selected != null && selected.Implemented ? selected : null;
        }

        internal static double EffectiveWeight(LuckyEventDefinition entry, int luck)
        {
            if (entry == null)
            {
                throw new ArgumentNullException("entry");
            }

            // Luck is clamped to [-100,100]. At 0 the multiplier is 1 and the result is
            // Weight*100. At ±100 the multiplier is 1/0.23 ≈ 4.35.
            int clampedLuck = Math.Max(-100, Math.Min(100, luck));
            double perPointMultiplier = 1d / (1d - Math.Abs(clampedLuck) * 0.77d / 100d);
            // Positive luck favours entries with high Luck, and negative luck favours entries with
            // low Luck. Example: luck 50 gives a multiplier of 1/0.615 ≈ 1.626. An entry with Luck
            // 1 then has distance 4, which gives 1.626^4 ≈ 6.99, so Weight 1 becomes about 699.
            int distance = clampedLuck >= 0 ? entry.Luck + 3 : 3 - entry.Luck;
            return entry.Weight * (float)Math.Pow(perPointMultiplier, distance) * 100d;
        }

        private static LuckyEventDefinition ChooseRandom(int luck, double unitRoll)
        {
            return ChooseRandom(luck, unitRoll, LuckyCatalog.Available);
        }

        private static LuckyEventDefinition ChooseRandom(int luck, double unitRoll,
            IReadOnlyList<LuckyEventDefinition> entries)
        {
            if (entries.Count == 0)
            {
                throw new InvalidOperationException("No Lucky events are implemented.");
            }

            // A NaN roll counts as 0. A roll of 1 or more returns the last entry.
            double bounded = double.IsNaN(unitRoll) ? 0d : Math.Max(0d, Math.Min(1d, unitRoll));
            if (bounded >= 1d)
            {
                return entries[entries.Count - 1];
            }

            double total = 0d;
            for (int i = 0; i < entries.Count; i++)
            {
                total += EffectiveWeight(entries[i], luck);
            }

            // Example: weights 100 and 300 give a total of 400. A roll of 0.3 gives point 120,
            // which is not below 100 but is below 400, so the second entry wins.
            double point = bounded * total;
            double accumulated = 0d;
            for (int i = 0; i < entries.Count; i++)
            {
                accumulated += EffectiveWeight(entries[i], luck);
                if (point < accumulated)
                {
                    return entries[i];
                }
            }

            // Reached only if rounding leaves point at or above the final accumulated sum.
            return entries[entries.Count - 1];
        }
    }
}
