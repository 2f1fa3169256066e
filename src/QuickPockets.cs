/*
 * Moves every live item out of the pouches of pockets bound to one hand into the inventory center,
 * taking each item out of its pouch before adding it to the inventory. If a move throws, the item
 * goes back to its pouch unless the inventory already lists it. The exception then propagates, and
 * items not yet reached stay in their pouches.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    internal static class QuickPockets
    {
        internal static void Free(Inventory inventory, int hand)
        {
            if(inventory==null || inventory.pockets==null) return;
            foreach(Inventory.Pocket pocket in inventory.pockets)
            {
                if(pocket==null || pocket.targetHandID!=hand || pocket.pouch==null) continue;
                // Iterates a copy so removals from the pouch cannot disturb the loop.
                foreach(Item item in new List<Item>(pocket.pouch.pouchItems))
                {
                    if(item==null || item.hasBeenDestroyed) continue;
                    try
                    {
                        pocket.pouch.RemoveItemFromPouch(item);
                        inventory.AddItemToInventoryCenter(item);
                    }
                    catch
                    {
                        bool moved=false;
                        // Searches GetItems(true,true,true) to learn whether
                        // AddItemToInventoryCenter got far enough to place the item before it
                        // failed.
                        foreach(Item candidate in inventory.GetItems(true,true,true))
                        {
                            if(candidate==item)
                            {
                                moved=true;
                                break;
                            }
                        }
                        if(!moved) pocket.pouch.AddItemToPouch(item,false);
                        throw;
                    }
                }
            }
        }
    }
}
