/*
 * Limits how much damage a given DamageInfo may deal. Record attaches a ceiling to the object
 * without keeping it alive. A postfix on GameEntity.ProcessDamageInfo then clamps the processed
 * amount into 0..ceiling. A second patch around ENT_Player.Damage compares the player's health
 * before and after the call, and reports the source entity to LuckyEventRunner only when health
 * actually fell.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle
{
    internal static class LuckyMobDamage
    {
        internal const string Tag = "mineknuckle_mob";

        private sealed class Cap { internal float Amount; }
        /// <summary>
        /// A weak table drops an entry once its DamageInfo is collected, so recorded caps need no
        /// cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<Damageable.DamageInfo, Cap> caps =
            new ConditionalWeakTable<Damageable.DamageInfo, Cap>();

        internal static void Record(Damageable.DamageInfo info, float amount)
        {
            // ConditionalWeakTable.Add throws if the same DamageInfo is recorded twice.
            caps.Add(info, new Cap { Amount = amount });
        }

        internal static void Clamp(Damageable.DamageInfo info)
        {
            Cap cap;
            // Infos that were never recorded pass through unchanged. A recorded cap of 5 turns 12
            // into 5 and turns -3 into 0.
            if (info != null && caps.TryGetValue(info, out cap))
                info.amount = Mathf.Clamp(info.amount, 0f, cap.Amount);
        }
    }

    [HarmonyPatch(typeof(GameEntity), "ProcessDamageInfo")]
    internal static class LuckyMobDamagePatch
    {
        private static void Postfix(Damageable.DamageInfo __result)
        {
            LuckyMobDamage.Clamp(__result);
        }
    }

    /// <summary>Sees wolf self-defense without trusting a melee target.</summary>
    [HarmonyPatch(typeof(ENT_Player), "Damage", new System.Type[] { typeof(Damageable.DamageInfo) })]
    internal static class LuckyWolfDefensePatch
    {
        private static void Prefix(ENT_Player __instance, out float __state)
        {
            // The pre-damage health snapshot lets the postfix tell whether the hit actually
            // landed.
            __state = __instance.health;
        }

        private static void Postfix(ENT_Player __instance, Damageable.DamageInfo __0, float __state)
        {
            // Blocked or zero-damage hits leave health unchanged and report nothing.
            if (__0 != null && __instance.health < __state)
                LuckyEventRunner.MobOwnerAttacked(__instance, __0.sourceEntity);
        }
    }
}
