/*
 * Cedes two inventory inputs to the mod's hotbar while MineKnucklePlugin.OwnsHotbarInput is set.
 * SwapHands is suppressed while the hotbar swap control is down. Pocketing is suppressed entirely
 * while a hotbar command is pending; otherwise a valid pocket request first asks QuickPockets to
 * free room for that hand. The native pocketing then still runs.
 */
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle
{
    [HarmonyPatch(typeof(Inventory), "SwapHands")]
    internal static class HotbarSwapInputPatch
    {
        static bool Prefix()
        {
            // The native swap is skipped only when both hold: the mod owns hotbar input and the
            // swap control is down.
            return !MineKnucklePlugin.OwnsHotbarInput || !HotbarControls.SwapDown();
        }
    }

    [HarmonyPatch(typeof(Inventory), "TryPocketItemInHand")]
    internal static class HotbarPocketInputPatch
    {
        static bool Prefix(Inventory __instance, int __0)
        {
            if (!MineKnucklePlugin.OwnsHotbarInput) return true;
            if (HotbarControls.HasCommand()) return false;

            // Each guard returns true on an invalid pocket index, hand id, empty or unpocketable
            // slot, locked hand or inventory, or an item that can't be dropped. In each of those
            // cases the native method runs untouched and nothing is freed.
            if (__instance.pockets == null || __0 < 0 || __0 >= __instance.pockets.Count) return true;
            int handId = __instance.pockets[__0].targetHandID;
            if (__instance.itemHands == null || handId < 0 || handId >= __instance.itemHands.Length) return true;
            Inventory.ItemHand slot = __instance.itemHands[handId];
            if (slot == null || slot.currentItem == null || !slot.currentItem.pocketable ||
                slot.hand == null || slot.hand.lockHand || slot.hand.IsLocked() ||
                ENT_Player.GetPlayer().IsInventoryLocked()) return true;
            HandItem held = slot.currentItem.GetHandItem();
            if (held == null || held.IsCurrentlyInteracting() || !held.CanDrop(true)) return true;
            try { QuickPockets.Free(__instance, handId); }
            catch (System.Exception x) { MineKnucklePlugin.Instance.Error("quick pocket", x); }
            // Always true once past the command check, so native pocketing follows
            // QuickPockets.Free. A Free failure is only logged.
            return true;
        }
    }
}
