/*
 * Builds a hint text for special items in the player's hands. Labels from each hand are joined
 * with " / ", and the result is null when no held item has a label or the player is missing or
 * dead. Text is Russian or English, following ModText.Russian.
 */
namespace MineKnuckle
{
    internal static class HeldEnchantmentLabel
    {
        internal static string Read(ENT_Player player)
        {
            if (player == null || player.dead || player.hands == null) return null;
            string result = null;
            foreach (ENT_Player.Hand hand in player.hands)
            {
                Item item = hand == null || hand.inventoryHand == null ? null : hand.inventoryHand.currentItem;
                if (item == null || item.hasBeenDestroyed) continue;
                string label = null;
                // Lucky equipment is checked first, so its label wins over any other check for the
                // same item.
                if (LuckyEquipmentItems.Read(item) != null)
                    label = LuckyEquipmentItems.Name(item, ModText.Russian) + " | " +
                        LuckyEquipmentItems.Description(item, ModText.Russian);
                else if (item.prefabName == "WK_MineKnuckleMace")
                {
                    MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
                    // A charged mace returns its text at once and drops every label gathered from
                    // other hands.
                    if (plugin != null && plugin.Adventure != null && plugin.Adventure.MaceCharge01(player) > 0f)
                        return ModText.Russian ? "Булава | Удар готов" : "Mace | Smash ready";
                    label = ModText.Russian ? "Булава | Приземлись на цель" : "Mace | Land on a target";
                }
                else if (item.prefabName == "WK_MineKnuckleWindCharge")
                    label = ModText.Russian ? "Заряд ветра | Брось под ноги" : "Wind Charge | Throw at your feet";
                else if (HeroItems.HasEnchantment(item)) label = HeroItems.Name(item, ModText.Russian);
                if (label != null) result = result == null ? label : result + " / " + label;
            }
            return result;
        }
    }
}
