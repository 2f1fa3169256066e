/*
 * Deals falling damage to the local player from an anvil, tagged so that a Harmony postfix on
 * GameEntity.ProcessDamageInfo recognises it. After the game processes the damage, the postfix
 * resets the amount from AnvilDamageRules and zeroes the force.
 */
using HarmonyLib;

namespace MineKnuckle;

static class AnvilDamage
{
    internal const string Tag = "mineknuckle_anvil";

    internal static void Apply(ENT_Player player, UnityEngine.Vector3 point)
    {
        if (player == null || player != ENT_Player.GetPlayer() || player.dead || player.GetGodmode()) return;
        if (!player.damageable) return;
        float amount = AnvilDamageRules.Amount(player.maxHealth);
        // A non-positive rule amount means no damage is sent.
        if (amount <= 0f) return;
        // Tag is what lets the postfix find this damage.
        var tags = new System.Collections.Generic.List<string> { Tag, "bypass_shield", "LightAttack" };
        var info = Damageable.DamageInfo.CreateDamageInfo(amount, "falling", tags, null);
        info.position = point;
        info.direction = UnityEngine.Vector3.down;
        info.force = UnityEngine.Vector3.zero;
        player.Damage(info);
    }
}

[HarmonyPatch(typeof(GameEntity), "ProcessDamageInfo")]
static class AnvilDamagePatch
{
    static void Postfix(GameEntity __instance, Damageable.DamageInfo __result)
    {
        var player = __instance as ENT_Player;
        if (player == null || player != ENT_Player.GetPlayer() || __result == null
            || !__result.HasTag(AnvilDamage.Tag)) return;
        // Overwrites whatever amount processing produced with the rule amount for the player's
        // maximum health.
        __result.amount = AnvilDamageRules.Amount(player.maxHealth);
        __result.force = UnityEngine.Vector3.zero;
    }
}
