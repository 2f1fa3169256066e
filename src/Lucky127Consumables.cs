/*
 * Handles eating and drinking of the mod's special food items. CanConsume lets special items skip
 * the hunger check. Consume spends one unit, then either clears effects for the milk bucket or
 * feeds the player and applies the golden apple buff. Chew adds sounds, and FishEffects adds the
 * pufferfish hunger effect.
 */
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle
{
    internal static class Lucky127Consumables
    {
        internal static bool IsSpecial(Item item)
        {
            return item != null && Lucky127ItemRules.Special(item.prefabName);
        }

        internal static bool IsDrink(Item item)
        {
            return item != null && item.prefabName == "WK_MineKnuckleMilkBucket";
        }

        internal static bool CanConsume(Item item, Survival survival)
        {
            return item != null && !item.hasBeenDestroyed && StackData.Count(item) > 0 && survival != null &&
                (IsSpecial(item) || survival.Hunger.CanEat);
        }

        internal static bool Consume(Item item, ENT_Player player, Survival survival)
        {
            // Only special items are consumed here, and nothing happens unless one unit can be
            // spent.
            if (player == null || player.dead || !IsSpecial(item) || !CanConsume(item, survival) ||
                !StackData.Spend(item)) return false;
            bool drink = IsDrink(item);
            if (drink)
            {
                survival.ClearEffects(player);
            }
            else
            {
                survival.Hunger.Eat(4, 9.6f);
                Lucky127AppleBuffRuntime.Apply(player, item.prefabName ==
                    "WK_MineKnuckleEnchantedGoldenApple");
            }
            if (!drink) MinecraftAudio.Burp(player.transform.position);
            player.OnEat("food");
            // The emptied stack is destroyed before the bucket remainder is given.
            StackData.DestroyIfEmpty(item);
            if (drink) FoodRemainders.Give(player, "bucket");
            return true;
        }

        internal static void Chew(Item item, Vector3 point)
        {
            if (IsDrink(item)) MinecraftAudio.Creature("random_drink", point, .35f, Random.Range(.9f, 1.1f));
            else MinecraftAudio.Eat(point);
        }

        internal static void FishEffects(Item item, ENT_Player player, Survival survival)
        {
            // Skipped for other items and for a player in god mode.
            if (item == null || item.prefabName != "WK_MineKnucklePufferfish" ||
                player == null || player.GetGodmode()) return;
            survival.ApplyFoodHunger(player, 15);
        }
    }
}
