/*
 * Merges item stacks of the same kind that are spread over an inventory. Two items are compatible
 * when prefab, effective name and identity data match, ignoring data strings that only record a
 * quantity or a grant marker. Apply pours later stacks into earlier ones up to each prefab's stack
 * limit and destroys emptied donors. SplashSession holds one choice made once by a caller-supplied
 * selector.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace MineKnuckle
{
    internal sealed class SplashSession
    {
        /// <summary>
        /// -1 means no choice has been made yet.
        /// </summary>
        internal int Choice { get; private set; } = -1;

        /// <summary>
        /// select is called only while Choice is negative, so a negative result means the next call
        /// selects again.
        /// </summary>
        internal void SelectOnce(int count, Func<int, int> select)
        {
            if (Choice < 0)
            {
                Choice = select(count);
            }
        }
    }

    internal static class StackMerge
    {
        /// <summary>
        /// Data values matching these markers are dropped from identity, so stacks that differ only
        /// in count or grant markers can still merge.
        /// </summary>
        private static bool QuantityOrGrant(string value)
        {
            return value != null && (value.StartsWith("mineknuckle-count=", StringComparison.Ordinal)
                || value == "mineknuckle-building-0140" || value == "mineknuckle-adventure-0130"
                || value == "mineknuckle-slime-0100" || value == "mineknuckle-food-080"
                || value == "mineknuckle-explosives-060");
        }

        /// <summary>
        /// The list is sorted ordinally so the order of data entries does not matter. Duplicates
        /// are kept and must match in number.
        /// </summary>
        private static List<string> Identity(Item item)
        {
            List<string> result = new List<string>();
            if (item.data != null)
            {
                foreach (string value in item.data)
                {
                    if (!QuantityOrGrant(value))
                    {
                        result.Add(value);
                    }
                }
            }
            result.Sort(StringComparer.Ordinal);
            return result;
        }

        /// <summary>
        /// True when the item carries its prefab's default display name: the loadout entry name
        /// with or without the suffix shown, either language name of a resource, a block's palette
        /// name with or without " BLOCKS", or the fixed arrow and pearl names.
        /// </summary>
        private static bool StandardName(Item item)
        {
            string name = item.itemName;
            LoadoutEntry entry = LoadoutCatalog.Find(item.prefabName);
            if (entry != null && (name == entry.Name || name == entry.Name + " БЛОКИ")) return true;
            ResourceDefinition resource = ResourceItems.Find(item.prefabName);
            if (resource != null) return name == resource.Ru || name == resource.En;
            BlockKind kind;
            if (ItemCatalog.TryKind(item.prefabName, out kind)) return name == BlockPalette.Names[(int)kind] || name == BlockPalette.Names[(int)kind] + " BLOCKS";
            return item.prefabName == "WK_MineKnuckleArrow" && (name == "ARROW" || name == "ARROWS")
                || item.prefabName == "WK_MineKnuckleEnderPearl" && name == "ENDER PEARL";
        }

        private static bool SameName(Item a, Item b)
        {
            // A renamed stack merges only with an identically named one, while different forms of
            // the default name still merge.
            return a.itemName == b.itemName || StandardName(a) && StandardName(b);
        }

        internal static bool Compatible(Item a, Item b)
        {
            // Destroyed, unpurchased or non-stacking items never merge, and neither do items with
            // different prefabs.
            if (a == null || b == null || a.hasBeenDestroyed || b.hasBeenDestroyed || a.prefabName != b.prefabName || !SameName(a, b)
                || !ItemCatalog.IsStack(a.prefabName) || a.HasTag("unpurchased") || b.HasTag("unpurchased")) return false;
            List<string> first = Identity(a), second = Identity(b);
            if (first.Count != second.Count) return false;
            for (int index = 0; index < first.Count; index++) if (first[index] != second[index]) return false;
            return true;
        }

        // Merges compatible generated stacks only. Earlier stacks are kept as
        // survivors; held stacks come first and never donate.
        internal static int Apply(IEnumerable<Item> contents, Action<Item> changed = null, IEnumerable<Item> heldItems = null)
        {
            // held is a set, so repeats in heldItems change nothing; seenStacks drops repeats in
            // contents.
            HashSet<Item> held = heldItems == null ? new HashSet<Item>() : new HashSet<Item>(heldItems);
            List<Item> available = new List<Item>(), unheld = new List<Item>();
            HashSet<Item> seenStacks = new HashSet<Item>();
            int result;
            foreach (Item item in contents)
            {
                if (item == null || item.hasBeenDestroyed || !ItemCatalog.IsStack(item.prefabName) || !seenStacks.Add(item)) continue;
                if (held.Contains(item)) available.Add(item);
                else unheld.Add(item);
            }
            available.AddRange(unheld);
            result = 0;
            for (int survivor = 0; survivor < available.Count; survivor++)
            {
                Item surviving = available[survivor];
                // Count and limit are read once per survivor. Stacks that are empty or already
                // full are skipped as survivors but can still donate to an earlier one.
                int stored = StackData.Count(surviving), limit = ItemCatalog.StackLimit(surviving.prefabName);
                if (surviving.hasBeenDestroyed || stored <= 0 || stored >= limit) continue;
                for (int later = survivor + 1; later < available.Count && stored < limit; later++)
                {
                    Item donor = available[later];
                    int donorCount = StackData.Count(donor);
                    if (donorCount <= 0 || held.Contains(donor) || !Compatible(surviving, donor)) continue;
                    // Example: limit 64, survivor 50, donor 20 moves 14. The survivor becomes 64,
                    // and the donor keeps 6 and remains available to later survivors.
                    int moved = Math.Min(limit - stored, donorCount);
                    StackData.Set(surviving, stored + moved);
                    StackData.Set(donor, donorCount - moved);
                    stored += moved;
                    result += moved;
                    // Only a fully drained donor is destroyed. changed fires after every transfer,
                    // so one survivor may be reported several times. The result totals all units
                    // moved.
                    if (donorCount == moved) donor.Destroy(true);
                    if (changed != null) changed(surviving);
                }
            }
            return result;
        }
    }
}
