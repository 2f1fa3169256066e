/*
 * Keeps a container's supply of one item id at a target amount and splits stacks that are too
 * large. Apply counts the matching items, tops up existing stacks, then creates new items through
 * the caller's create and deposit delegates. Clear destroys items, and NormalizeStacks splits
 * stacks above their limit. Each method first copies the contents into a HashSet, so a duplicate
 * is visited once and items deposited during the loop are not revisited.
 */
using System;
using System.Collections.Generic;

namespace MineKnuckle
{
    internal static class LoadoutInventory
    {
        internal static Item Apply(IEnumerable<Item> contents, string id, int target,
            bool enabled, Func<string, int, Item> create, Action<Item> deposit)
        {
            HashSet<Item> seen = new HashSet<Item>(contents);
            List<Item> owned = new List<Item>();
            Item first = null;
            int current = 0;
            foreach (Item item in seen)
            {
                // Items named WK_MineKnuckleKit also count as matches when the requested id is the
                // grass block id.
                if (item == null || item.hasBeenDestroyed || item.prefabName != id &&
                    !(id == ItemCatalog.BlockId(BlockKind.Grass) && item.prefabName == "WK_MineKnuckleKit")) continue;
                if (!enabled) { item.Destroy(true); continue; }
                if (first == null) first = item;
                owned.Add(item);
                current += ItemCatalog.IsStack(id) ? StackData.Count(item) : 1;
            }
            if (!enabled) return null;

            // Example: target 100, limit 64 and one owned stack of 10 give missing 90; the top-up
            // raises that stack to 64 (missing 36), and the loop below creates one new stack of
            // 36.
            int missing = Math.Max(0, target - current);
            int limit = ItemCatalog.StackLimit(id);
            if (ItemCatalog.IsStack(id))
                foreach (Item item in owned)
                {
                    int count = StackData.Count(item);
                    int add = Math.Min(missing, limit - count);
                    if (add <= 0) continue;
                    StackData.Set(item, count + add);
                    missing -= add;
                }
            while (missing > 0)
            {
                int add = Math.Min(limit, missing);
                Item equipped = create(id, add);
                deposit(equipped);
                if (first == null) first = equipped;
                missing -= add;
            }
            // Returns the first matching item found, or else the first one created; null when
            // nothing matched and nothing was missing.
            return first;
        }

        internal static void Clear(IEnumerable<Item> contents, bool all)
        {
            foreach (Item item in new HashSet<Item>(contents))
                if (item != null && !item.hasBeenDestroyed && (all || ItemCatalog.IsMine(item.prefabName)))
                    item.Destroy(true);
        }

        internal static void NormalizeStacks(IEnumerable<Item> contents,
            Func<string, int, Item> create, Action<Item> deposit)
        {
            foreach (Item item in new HashSet<Item>(contents))
            {
                if (item == null || item.hasBeenDestroyed || !ItemCatalog.IsStack(item.prefabName)) continue;
                int limit = ItemCatalog.StackLimit(item.prefabName);
                // Example: a count of 150 with limit 64 splits off 64 (leaving 86), then 22,
                // leaving 64.
                while (StackData.Count(item) > limit)
                {
                    int extra = Math.Min(limit, StackData.Count(item) - limit);
                    Item overflow = create(item.prefabName, extra);
                    if (item.data != null) overflow.data = new List<string>(item.data);
                    StackData.Set(overflow, extra);
                    deposit(overflow);
                    StackData.Set(item, StackData.Count(item) - extra);
                }
            }
        }
    }
}
