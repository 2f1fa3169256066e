/*
 * Keeps nine hotbar slots in step with the player's inventory, plus a tenth position, EmptyHand,
 * that stands for holding no item. Refresh clears slots whose item is gone, ineligible or already
 * slotted, fills free slots with new items in inventory order, then marks which hands hold each
 * slot's item. The present and assigned sets are scratch state reused by each Refresh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    internal sealed class HotbarSlot
    {
        internal Item Item;
        internal Texture Preview;
        internal Sprite Icon;
        internal string Name;
        internal float PickupAt = float.NegativeInfinity;
        internal int Count;
        /// <summary>
        /// Bit n is set when hand n holds this slot's item.
        /// </summary>
        internal int HandMask;
        internal bool Blocks;
        internal bool Pickaxe;
        internal BlockKind Kind;
    }

    internal sealed class InventoryHotbar
    {
        internal const int Capacity = 9;
        /// <summary>
        /// EmptyHand is one past the last slot, so positions 0–9 form the cycle that Next walks.
        /// </summary>
        internal const int EmptyHand = Capacity;
        internal const int PositionCount = Capacity + 1;
        internal readonly HotbarSlot[] Slots = new HotbarSlot[Capacity];
        readonly HashSet<Item> present = new HashSet<Item>();
        readonly HashSet<Item> assigned = new HashSet<Item>();

        internal static bool Eligible(Item item)
            => item != null && !item.hasBeenDestroyed && !item.HasTag("trinket") && !StackData.IsEmptyBlock(item);

        internal int IndexOf(Item item)
        {
            if (item != null)
                for (var i = 0; i < Capacity; i++)
                    if (Slots[i] != null && Slots[i].Item == item) return i;
            return -1;
        }

        internal int Next(int current, int direction, Predicate<Item> selectable = null)
        {
            // From no selection, a forward walk starts at slot 0 and a backward walk at the
            // empty-hand position.
            var position = current < 0 ? direction > 0 ? -1 : 0 : current;
            for (var step = 0; step < PositionCount; step++)
            {
                position = (position + direction + PositionCount) % PositionCount;
                var slot = position == EmptyHand ? null : Slots[position];
                // The empty-hand position and empty slots are always accepted; the predicate tests
                // occupied slots only.
                if (position == EmptyHand || slot == null || selectable == null || selectable(slot.Item)) return position;
            }
            return -1;
        }

        internal void Refresh(Inventory inventory)
        {
            if (inventory == null || inventory.itemHands == null) { Clear(); return; }
            var original = inventory.GetItems(true, true, true);
            if (original == null) { Clear(); return; }

            present.Clear();
            assigned.Clear();
            foreach (var item in original)
                if (Eligible(item)) present.Add(item);

            for (var i = 0; i < Capacity; i++)
            {
                var slot = Slots[i];
                // A slot is cleared when its item has left or become ineligible, or when an
                // earlier slot already holds that item, so each item occupies at most one slot.
                if (slot != null && (!present.Contains(slot.Item) || !assigned.Add(slot.Item))) Slots[i] = null;
            }
            foreach (var item in original)
            {
                // New items take the lowest free slot in the order the inventory returns them, and
                // once all nine slots are full the rest get none.
                if (!present.Contains(item) || assigned.Contains(item)) continue;
                var open = Array.FindIndex(Slots, slot => slot == null);
                if (open < 0) break;
                assigned.Add(item);
                BlockKind kind;
                // Block items take their icon and name from the block assets, the diamond pickaxe
                // prefab uses the tool icon, and anything else uses its own sprite and name.
                var block = ItemCatalog.TryKind(item.prefabName, out kind);
                var pickaxe = item.prefabName == "WK_MineKnuckleDiamondPickaxe";
                Slots[open] = new HotbarSlot { Item = item,
                    Icon = block ? BlockAssets.Icon(kind) : pickaxe ? ToolAssets.PickIcon() : item.normalSprite, Name = block ? BlockAssets.Names[(int)kind] : item.itemName,
                    Blocks = block, Pickaxe = pickaxe, Kind = kind };
            }

            foreach (var slot in Slots)
            {
                if (slot == null) continue;
                slot.HandMask = 0;
                for (var side = 0; side < inventory.itemHands.Length; side++)
                    if (inventory.itemHands[side] != null && inventory.itemHands[side].currentItem == slot.Item) slot.HandMask |= 1 << side;
            }
            UpdateCounts();
        }

        internal void UpdateCounts()
        {
            for (var i = 0; i < Capacity; i++)
            {
                var slot = Slots[i];
                if (slot == null) continue;
                if (!Eligible(slot.Item)) Slots[i] = null;
                else if (ItemCatalog.IsStack(slot.Item.prefabName)) slot.Count = StackData.Count(slot.Item);
            }
        }

        internal void Clear()
        {
            Array.Clear(Slots, 0, Slots.Length);
            present.Clear();
            assigned.Clear();
        }
    }
}
