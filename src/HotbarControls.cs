/*
 * Turns key presses and the mouse wheel into hotbar actions on the player's two item hands: index
 * 1 is the hand the hotbar selects, and index 0 is the other. Tick runs inside a HotbarAudio
 * window so that inventory sounds raised meanwhile are muted. It first reconciles Selected with
 * what hand 1 holds, then handles a number key, then the swap key, then the wheel. Each change
 * checks the hands with CanChange before Stow drops the current item and Equip pulls the new one
 * from any pouch into the hand.
 */
using System;
using UnityEngine;

namespace MineKnuckle
{
    internal sealed class HotbarControls
    {
        /// <summary>
        /// When KeyLookup is set it replaces every default binding, and a lookup that returns
        /// KeyCode.None disables that action.
        /// </summary>
        internal static Func<string, UnityEngine.KeyCode> KeyLookup;
        internal static Func<bool> WheelAllowed;

        static KeyCode Key(string action, KeyCode fallback)
        {
            return KeyLookup == null ? fallback : KeyLookup(action);
        }

        internal static bool SwapDown()
        {
            var key = Key("swap", UnityEngine.KeyCode.F);
            return key != KeyCode.None && Input.GetKeyDown(key);
        }

        static bool NumberKey(string action, UnityEngine.KeyCode original, UnityEngine.KeyCode keypad)
        {
            var key = Key(action, original);
            // The keypad key is accepted only while the action keeps its default key; rebinding
            // slot 1 to Q, for example, also stops Keypad1 from selecting it.
            return key != KeyCode.None && (Input.GetKeyDown(key) || key == original && Input.GetKeyDown(keypad));
        }

        /// <summary>
        /// With no WheelAllowed delegate the wheel is always read; when the delegate returns false
        /// the wheel reads as 0.
        /// </summary>
        static float Wheel => WheelAllowed != null && !WheelAllowed() ? 0f : Input.mouseScrollDelta.y;

        internal static int NumberDown()
        {
            // Slots are tested from 1 to 9, so the lowest pressed number wins. The zero key maps
            // to the empty-hand position, index 9.
            for (var i = 0; i < 9; i++)
                if (NumberKey("slot" + (i + 1), UnityEngine.KeyCode.Alpha1 + i, UnityEngine.KeyCode.Keypad1 + i)) return i;
            if (NumberKey("empty", UnityEngine.KeyCode.Alpha0, UnityEngine.KeyCode.Keypad0)) return InventoryHotbar.EmptyHand;
            return -1;
        }

        /// <summary>
        /// Reports whether any hotbar input is pressed this frame without acting on it.
        /// </summary>
        internal static bool HasCommand() => SwapDown() || NumberDown() >= 0 || Mathf.Abs(Wheel) > 0.01f;

        internal int Selected { get; private set; } = -1;

        internal bool Tick(Inventory inventory, InventoryHotbar bar)
        {
            HotbarAudio.Begin();
            try { return TickCore(inventory, bar); }
            finally { HotbarAudio.End(); }
        }

        bool TickCore(Inventory inventory, InventoryHotbar bar)
        {
            if (inventory == null || inventory.itemHands == null || inventory.itemHands.Length < 2
                || ENT_Player.GetPlayer() == null || ENT_Player.GetPlayer().IsInventoryLocked()) return false;
            // Selected follows hand 1 when it holds a hotbar item. If hand 1 is empty and the
            // selection is unset or points at a slot that still holds an item, Selected moves to
            // the empty-hand position.
            var current = bar.IndexOf(inventory.itemHands[1].currentItem);
            if (current >= 0) Selected = current;
            else if (inventory.itemHands[1].currentItem == null && (Selected < 0 || (Selected < InventoryHotbar.EmptyHand && bar.Slots[Selected] != null)))
                Selected = InventoryHotbar.EmptyHand;

            var number = NumberDown();
            if (number >= 0) return Select(inventory, bar, number);
            if (SwapDown()) return Exchange(inventory, bar);

            var wheel = Wheel;
            if (Mathf.Abs(wheel) > 0.01f)
            {
                // A positive scroll moves one slot left and a negative scroll one slot right.
                // Occupied slots that CanEquip rejects are skipped.
                var next = bar.Next(Selected, wheel > 0 ? -1 : 1, CanEquip);
                if (next >= 0) return Select(inventory, bar, next);
            }
            return false;
        }

        bool Select(Inventory inventory, InventoryHotbar bar, int index)
        {
            var selected = index == InventoryHotbar.EmptyHand || bar.Slots[index] == null ? null : bar.Slots[index].Item;
            if (selected != null && !CanEquip(selected)) return false;
            // This is true when the target item sits in hand 0, or when choosing the empty hand
            // while hand 0 holds something; in either case hand 0 must be emptied as well.
            var selectedHolds = (selected != null && inventory.itemHands[0].currentItem == selected) || (index == InventoryHotbar.EmptyHand && inventory.itemHands[0].currentItem != null);
            // Hand 1 already shows the target and nothing else needs clearing, so only the
            // selection moves, and false reports that no hand changed.
            if (inventory.itemHands[1].currentItem == selected && !selectedHolds)
            { Selected = index; return false; }
            // All permission checks run before the first drop.
            if ((selected != null || inventory.itemHands[1].currentItem != null) && !CanChange(inventory, 1)) return false;
            if (selectedHolds && !CanChange(inventory, 0)) return false;
            if (!Stow(inventory, 1)) return false;
            if (selectedHolds && !Stow(inventory, 0)) return false;
            QuickPockets.Free(inventory, 1);
            if (selectedHolds) QuickPockets.Free(inventory, 0);
            if (selected != null) Equip(inventory, selected, 1);
            Selected = index;
            return true;
        }

        bool Exchange(Inventory inventory, InventoryHotbar bar)
        {
            // Both hands must be changeable even if one is empty. Each item then moves to the
            // opposite hand, and Selected follows the former primary item into hand 1 if that item
            // is on the bar.
            if (!CanChange(inventory, 0) || !CanChange(inventory, 1)) return false;
            var primary = inventory.itemHands[0].currentItem;
            var offhand = inventory.itemHands[1].currentItem;
            if (primary == null && offhand == null) return false;
            // Hand 0 is stowed only after hand 1 has been stowed successfully.
            if (!Stow(inventory, 1) || !Stow(inventory, 0)) return false;
            QuickPockets.Free(inventory, 0);
            QuickPockets.Free(inventory, 1);
            if (offhand != null) Equip(inventory, offhand, 0);
            if (primary != null) Equip(inventory, primary, 1);
            var index = bar.IndexOf(primary);
            if (index >= 0) Selected = index;
            return true;
        }

        static bool CanEquip(Item item)
            => InventoryHotbar.Eligible(item) && !item.HasTag("unpurchased") && item.handItemAsset != null;

        internal static bool EquipFromLoadout(Inventory inventory, Item item)
        {
            if (item == null || !CanEquip(item) || inventory == null || inventory.itemHands == null
                || inventory.itemHands.Length < 2) return false;
            // Hand 1 is preferred, and hand 0 is used only when hand 1 cannot change. If the
            // chosen hand already holds the item, the call counts as a success.
            var destination = CanChange(inventory, 1) ? 1 : CanChange(inventory, 0) ? 0 : -1;
            if (destination < 0) return false;
            if (inventory.itemHands[destination].currentItem == item) return true;
            var other = 1 - destination;
            // An item held in the other hand is dropped from there first, so that it does not end
            // up in both hands.
            if (inventory.itemHands[other].currentItem == item && (!CanChange(inventory, other) || !Stow(inventory, other)))
                return false;
            if (!Stow(inventory, destination)) return false;
            QuickPockets.Free(inventory, destination);
            Equip(inventory, item, destination);
            return true;
        }

        internal static int FindFreeHand(Inventory inventory)
        {
            var player = ENT_Player.GetPlayer();
            if (inventory == null || inventory.itemHands == null || player == null || player.IsInventoryLocked())
                return -1;
            // The scan runs from the last hand down, so with two hands an empty hand 1 is returned
            // before hand 0.
            for (var i = inventory.itemHands.Length - 1; i >= 0; i--)
                if (inventory.itemHands[i] != null && inventory.itemHands[i].currentItem == null
                    && CanChange(inventory, i)) return i;
            return -1;
        }

        static bool CanChange(Inventory inventory, int side)
        {
            var hand = inventory.itemHands[side];
            // A missing or locked hand cannot change. An empty hand also needs no interaction in
            // progress, and a held item must not be mid-interaction and must allow dropping.
            if (hand == null || hand.hand == null || hand.hand.lockHand || hand.hand.IsLocked()) return false;
            if (hand.currentItem == null)
                return hand.hand.interactState == global::ENT_Player.InteractType.None;
            var handItem = hand.currentItem.GetHandItem();
            return handItem != null && !handItem.IsCurrentlyInteracting() && handItem.CanDrop(false);
        }

        static bool Stow(Inventory inventory, int side)
        {
            if (inventory.itemHands[side].currentItem == null) return true;
            var player = ENT_Player.GetPlayer();
            // The item is dropped one unit in front of the camera; an empty hand counts as already
            // stowed.
            return inventory.DropItemFromHand(player.cam.transform.position + player.cam.transform.forward, side, true, false, false);
        }

        static void Equip(Inventory inventory, Item item, int side)
        {
            // The item is removed from every pouch that lists it before it is added to the hand.
            foreach (var pouch in inventory.GetAllPouches())
                if (pouch.pouchItems.Contains(item)) pouch.RemoveItemFromPouch(item);
            inventory.itemHands[side].hand.HideInteractionSprite();
            inventory.AddItemToHand(item, side);
        }

        internal void Reset() => Selected = -1;
    }
}
