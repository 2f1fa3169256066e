/*
 * Handles the use action for the fishing rod and the spawn egg, and gives control hints for those
 * items and the milk bucket. TryUse returns false only for other items, so the caller can pass
 * them on; for these two items it returns true even when nothing happens. The egg path traces from
 * the camera and spawns only on an upward-facing surface that is not a non-prop entity.
 */
using UnityEngine;

namespace MineKnuckle
{
    internal static class Lucky127Use
    {
        internal static bool TryUse(MineTool tool)
        {
            if (tool == null || tool.item == null) return false;
            string id = tool.item.prefabName;
            if (id != Lucky127ItemRules.FishingRod && id != Lucky127ItemRules.SpawnEgg) return false;
            // Returning true here still claims the input, so an unready tool does not fall through
            // to other use handling.
            if (!tool.Available || !tool.Gate.Pressed) return true;
            if (id == Lucky127ItemRules.FishingRod) { Lucky127Fishing.Use(tool); return true; }

            ENT_Player player = tool.hand.GetPlayer();
            MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
            if (player == null || player.cam == null || plugin == null || plugin.Lucky == null) return true;
            // Reach and trace radius scale with the world size, at 5 units and 0.015 units per
            // unit of size.
            float reach = 5f * plugin.World.Size;
            RaycastHit hit;
            // A normal y below 0.4 means a wall or ceiling more than about 66 degrees from
            // straight up. Hits on entities other than CL_Prop are also rejected.
            if (!Lucky127Fishing.Trace(player, player.cam.transform.position, player.cam.transform.forward * reach, 0.015f * plugin.World.Size, out hit)
                || hit.normal.y < 0.4f
                || (BlastCombat.Entity(hit.collider) != null && !(BlastCombat.Entity(hit.collider) is CL_Prop)))
            {
                plugin.Status(ModText.Russian ? "Наведись на пол или верх блока" : "Aim at the ground or a block's top");
                return true;
            }
            string failure;
            // The hand swings only on a successful spawn; otherwise the failure text is shown if
            // one was given.
            if (plugin.Lucky.SpawnEgg(tool.item, hit, player, out failure)) tool.Swing();
            else if (!string.IsNullOrEmpty(failure)) plugin.Status(failure);
            return true;
        }

        internal static string Hint(Item item)
        {
            if (item == null) return null;
            if (item.prefabName == Lucky127ItemRules.FishingRod) return ModText.Russian ? "ИСПОЛЬЗОВАТЬ: ЗАБРОСИТЬ / ПОДТЯНУТЬ" : "USE: CAST / REEL IN";
            if (item.prefabName == Lucky127ItemRules.SpawnEgg) return ModText.Russian ? "ИСПОЛЬЗОВАТЬ НА ПОЛУ: ПРИЗВАТЬ" : "USE ON GROUND: SPAWN";
            if (item.prefabName == Lucky127ItemRules.MilkBucket) return ModText.Russian ? "УДЕРЖИВАТЬ: ВЫПИТЬ И СНЯТЬ ЭФФЕКТЫ" : "HOLD USE: DRINK AND CLEAR EFFECTS";
            return null;
        }
    }
}
