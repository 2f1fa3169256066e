/*
 * Holds the player's item choices as a set of disabled ids plus per-id quantities, each serialized
 * as a comma-separated, ordinally sorted string. Any id absent from the disabled set counts as
 * enabled, so newly added catalog items default to on.
 */
using System.Collections.Generic;

namespace MineKnuckle
{
    internal sealed class LoadoutSelection
    {
        private readonly HashSet<string> disabled = new HashSet<string>(System.StringComparer.Ordinal);
        private readonly Dictionary<string, int> quantities = new Dictionary<string, int>(System.StringComparer.Ordinal);

        /// <summary>
        /// Blank entries are skipped and ids are trimmed. Amount pairs split at the last '='; the
        /// id before it must be non-empty and the amount positive, capped at 512. So
        /// "a=5,b=0,c=900" keeps a=5 and c=512.
        /// </summary>
        internal LoadoutSelection(string saved, string amounts = "")
        {
            foreach (string id in (saved ?? "").Split(','))
                if (!string.IsNullOrWhiteSpace(id)) disabled.Add(id.Trim());
            foreach (string pair in (amounts ?? "").Split(','))
            {
                int split = pair.LastIndexOf('=');
                int amount;
                if (split > 0 && int.TryParse(pair.Substring(split + 1), out amount) && amount > 0)
                    quantities[pair.Substring(0, split)] = System.Math.Min(512, amount);
            }
        }

        /// <summary>
        /// Non-stack items are always 1. A stored count overrides the catalog default from
        /// LoadoutEntry.Count.
        /// </summary>
        internal int Count(LoadoutEntry entry, int supply)
        {
            if (!ItemCatalog.IsStack(entry.Id)) return 1;
            int selected;
            return quantities.TryGetValue(entry.Id, out selected) ? selected : entry.Count(supply);
        }

        internal void SetCount(string id, int count)
        {
            // Stack items are clamped to 1..512, and non-stack items always store 1.
            quantities[id] = ItemCatalog.IsStack(id) ? System.Math.Max(1, System.Math.Min(512, count)) : 1;
        }

        internal string SaveCounts()
        {
            List<string> keys = new List<string>(quantities.Keys);
            keys.Sort(System.StringComparer.Ordinal);
            List<string> pairs = new List<string>();
            foreach (string id in keys) pairs.Add(id + "=" + quantities[id]);
            return string.Join(",", pairs.ToArray());
        }

        /// <summary>
        /// The copy is made by round-tripping through the saved strings.
        /// </summary>
        internal LoadoutSelection Copy()
        {
            return new LoadoutSelection(Save(), SaveCounts());
        }

        /// <summary>
        /// Replaces both collections with the other selection's contents.
        /// </summary>
        internal void CopyFrom(LoadoutSelection other)
        {
            disabled.Clear();
            foreach (string id in other.disabled) disabled.Add(id);
            quantities.Clear();
            foreach (KeyValuePair<string, int> pair in other.quantities) quantities.Add(pair.Key, pair.Value);
        }

        internal bool Enabled(string id)
        {
            return !disabled.Contains(id);
        }

        internal void Set(string id, bool enabled)
        {
            if (enabled) disabled.Remove(id);
            else disabled.Add(id);
        }

        internal string Save()
        {
            List<string> values = new List<string>(disabled);
            values.Sort(System.StringComparer.Ordinal);
            return string.Join(",", values.ToArray());
        }
    }
}
