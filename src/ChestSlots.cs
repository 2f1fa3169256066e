using System;

namespace MineKnuckle {
    // One fixed slot stores one item. Insert removes from the player inventory under a guard so
    // the normal remove path cannot re-enter chest placement and duplicate the item.
    internal sealed class ChestSlots {
        internal readonly Item[] Items = new Item[27];
        private bool busy;
        internal int Empty() {
            // Destroyed items count as empty. -1 means all 27 slots are full.
            for (int i = 0; i < Items.Length; i++) if (Items[i] == null || Items[i].hasBeenDestroyed) return i;
            return -1;
        }
        internal bool Put(Item item, Action<Item> remove, Func<Item, bool> inInventory) {
            int slot = Empty(); if (busy || slot < 0 || item == null || item.hasBeenDestroyed || !inInventory(item)) return false;
            // The slot is filled before removal and undone if the item is still in the inventory
            // or has been destroyed afterwards.
            busy = true; Items[slot] = item;
            try {
                // Exceptions are swallowed. Success is judged only by whether the item left the
                // inventory.
                try { remove(item); } catch { }
                if (inInventory(item) || item.hasBeenDestroyed) { Items[slot] = null; return false; }
                return true;
            } finally { busy = false; }
        }
        internal bool Take(int at, Action<Item> give, Func<Item, bool> inInventory) {
            if (busy || at < 0 || at >= Items.Length) return false;
            Item item = Items[at]; if (item == null || item.hasBeenDestroyed) {
                Items[at] = null; return false;
            }
            if (inInventory(item)) { Items[at] = null; return true; }  // already back in the inventory
            busy = true;
            try {
                try { give(item); } catch { }
                // On failure the item stays in its slot. An item destroyed during give still frees
                // the slot.
                if (!inInventory(item) && !item.hasBeenDestroyed) return false;
                Items[at] = null; return true;
            } finally { busy = false; }
        }
        // Empties every slot and destroys the items it still held.
        internal void Discard() {
            for (int i = 0; i < Items.Length; i++) {
                Item item = Items[i]; Items[i] = null;
                if (item != null && !item.hasBeenDestroyed) { item.Destroy(true); }
            }
        }
    }
}
