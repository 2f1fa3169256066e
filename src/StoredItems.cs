/*
 * Separates stored items and their colliders from world drops. The collider test tries the cheap
 * layer check first, then falls back to the owning Item_Object's data and the item test.
 */
using UnityEngine;

namespace MineKnuckle {
/// <summary>Items held in the bag, hand or inventory are stored items, not world drops.</summary>
internal static class StoredItems {
    internal static bool Contains(Item item) {
        if(item==null)return false;
        if(item.inBag||item.GetHandItem()!=null)return true;
        Inventory inventory=Inventory.instance;
        if(inventory==null)return false;
        foreach(Item candidate in inventory.GetItems(true,true,true))
            if(candidate==item)return true;
        return false;
    }
    internal static bool ColliderIsStored(Collider collider) {
        if(collider==null)return false;
        // NameToLayer returns -1 when no Inventory layer exists, so the layer shortcut is skipped
        // then.
        int inventoryLayer=LayerMask.NameToLayer("Inventory");
        if(inventoryLayer>=0&&collider.gameObject.layer==inventoryLayer)return true;
        Item_Object itemObject=collider.GetComponentInParent<Item_Object>();
        return itemObject!=null&&Contains(itemObject.itemData);
    }
}}
