/*
 * Forces the weight of this mod's items to zero and recomputes inventory encumbrance only when
 * something changed or a refresh is requested.
 */
using UnityEngine;

namespace MineKnuckle
{
    internal static class InventoryWeight
    {
        /// <summary>
        /// Returns true only when it actually changed a weight, so repeated calls report false.
        /// </summary>
        internal static bool Normalize(Item item)
        {
            if (item == null || item.hasBeenDestroyed || !ItemCatalog.IsMine(item.prefabName) || item.itemWeight == 0f) return false;
            item.itemWeight = 0f;
            return true;
        }

        internal static Item Clone(Item template)
        {
            var item = template.GetClone(null, false);
            Normalize(item);
            return item;
        }

        internal static void Repair(Inventory inventory, bool refresh = false)
        {
            if (inventory == null) return;
            // Any item it normalizes sets refresh; passing refresh as true forces a recalculation
            // even when nothing changed.
            foreach (var item in inventory.GetItems(true, true, true)) refresh |= Normalize(item);
            if (refresh) inventory.CalculateEncumberance(false);
        }
    }
}
