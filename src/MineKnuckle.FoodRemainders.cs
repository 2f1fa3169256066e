/*
 * Delivers leftover items into a player's inventory and keeps retrying until the exact Item it
 * created is found there or has been destroyed. Give queues an entry and tries at once; Tick has
 * to be called again for the same owner, and each unconfirmed entry waits one second of unscaled
 * time between attempts. Entries for every player share one static list, and KeepOwner removes all
 * entries of other players, destroying the world items already made for them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    internal static class FoodRemainders
    {
        private sealed class Pending
        {
            internal ENT_Player Owner;
            internal string Texture;
            internal Item Item;
            internal float Retry;
            internal bool Reported;
        }

        private static readonly List<Pending> pending = new List<Pending>();

        internal static void Give(ENT_Player owner, string texture)
        {
            if (owner == null || string.IsNullOrEmpty(texture)) return;
            pending.Add(new Pending { Owner = owner, Texture = texture });
            Tick(owner);
        }

        internal static void KeepOwner(ENT_Player owner)
        {
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                // Only entries for the given owner survive; a world item still alive for another
                // owner is destroyed before its entry is removed.
                if (pending[i].Owner == owner) continue;
                if (pending[i].Item != null && !pending[i].Item.hasBeenDestroyed)
                    pending[i].Item.Destroy(true);
                pending.RemoveAt(i);
            }
        }

        // The world instance remains possessed until the exact backpack
        // instance is confirmed.
        internal static void Tick(ENT_Player owner)
        {
            var plugin = MineKnucklePlugin.Instance;
            var inventory = Inventory.instance;
            if (owner == null || owner.dead || plugin == null || plugin.Registry == null ||
                !plugin.Registry.Ready || inventory == null) return;
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                Pending entry = pending[i];
                if (entry.Owner != owner || Time.unscaledTime < entry.Retry) continue;
                // An entry whose item is already in the backpack or destroyed is done, so no
                // second item is made for it.
                if (entry.Item != null && (entry.Item.hasBeenDestroyed || Contains(inventory, entry.Item)))
                {
                    pending.RemoveAt(i);
                    continue;
                }
                try
                {
                    // The world item is created only once; later attempts add the same instance
                    // again instead of making new ones.
                    if (entry.Item == null)
                        entry.Item = plugin.Registry.CreateWorldItem(ResourceItems.Id(entry.Texture), 1);
                    if (entry.Item == null) throw new System.InvalidOperationException("Food remainder prefab is unavailable.");
                    inventory.AddItemToInventoryCenter(entry.Item);
                }
                catch (System.Exception ex)
                {
                    entry.Retry = Time.unscaledTime + 1f;
                    // Reported makes a failing entry log its first error only, even though it is
                    // retried every second.
                    if (!entry.Reported) { entry.Reported = true; plugin.Error("food bowl delivery", ex); }
                }
                // Delivery counts only when the same instance is found in the inventory; otherwise
                // the entry waits one more second.
                if (entry.Item != null && (entry.Item.hasBeenDestroyed || Contains(inventory, entry.Item)))
                    pending.RemoveAt(i);
                else entry.Retry = Time.unscaledTime + 1f;
            }
        }

        private static bool Contains(Inventory inventory, Item item)
        {
            // Compares by reference with every item that GetItems returns.
            foreach (Item possessed in inventory.GetItems(true, true, true))
                if (item == possessed) return true;
            return false;
        }
    }
}
