/*
 * Harmony patches that let the player's melee weapon hit lucky mobs. Both patches call Find, which
 * gives up unless the plugin, world and simulation are ready and the item belongs to the local
 * player. It then traces from the camera with LuckyMobCombatTrace and keeps only hits on a
 * Damageable. The HitCast postfix writes a found hit into the item's private hit fields. When Find
 * succeeds, the Hit prefix computes and applies the damage itself, plays the effects and returns
 * false so the game's own Hit does not run; when Find fails, both patches leave the original
 * behaviour in place.
 */
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle
{
    [HarmonyPatch(typeof(HandItem_Melee), "HitCast")]
    internal static class LuckyMobMeleePatch
    {
        /// <summary>
        /// Harmony injects the item's private fields as ___hit, ___hasHit and ___hitTagger. They
        /// are overwritten only when Find returns true; otherwise whatever the original HitCast
        /// produced stays.
        /// </summary>
        private static void Postfix(HandItem_Melee __instance, ref RaycastHit ___hit,
            ref bool ___hasHit, ref ObjectTagger ___hitTagger)
        {
            RaycastHit found;
            if (!LuckyMobNativeHitPatch.Find(__instance, out found)) return;
            ___hit = found;
            ___hasHit = true;
            ___hitTagger = found.collider.GetComponent<ObjectTagger>();
        }
    }

    [HarmonyPatch(typeof(HandItem_Melee), "Hit")]
    internal static class LuckyMobNativeHitPatch
    {
        /// <summary>
        /// Any failed guard returns false with a default hit, so callers fall back to the game's
        /// own melee path.
        /// </summary>
        internal static bool Find(HandItem_Melee item, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
            ENT_Player player = ENT_Player.GetPlayer();
            if (plugin == null || !plugin.ModEnabled || !plugin.World.Ready || plugin.LoadoutOpen
                || !MineKnucklePlugin.SimulationReady() || player == null || item.hand == null
                || item.hand.GetPlayer() != player) return false;
            Camera camera = player.cam;
            if (camera == null) return false;
            // Size and range are floored at 0.01, so a zero or negative setting still traces a
            // small sphere.
            float size = Mathf.Max(0.01f, item.sphereCastSize);
            float range = Mathf.Max(0.01f, item.range);
            // The mask ORs the plugin world's layer bit into the item's own hit mask (layer 9 adds
            // 512), so colliders on that layer are traced too.
            if (!LuckyMobCombatTrace.Find(player, camera.transform.position, camera.transform.forward,
                size, range, item.hitMask.value | (1 << plugin.World.Layer), float.MaxValue,
                out hit)) return false;
            if (hit.collider == null || hit.collider.GetComponent<Damageable>() == null) return false;
            // Before returning, the hit is replaced by PearlCollision.Contact, which is given the
            // camera origin and the full-range sweep vector.
            hit = PearlCollision.Contact(hit, camera.transform.position,
                camera.transform.forward * range, size);
            return true;
        }

        private static bool Prefix(HandItem_Melee __instance, ref RaycastHit ___hit,
            ref bool ___hasHit, ref bool ___isChargedAttack)
        {
            RaycastHit found;
            // Returning true lets the original Hit run when no lucky target is found.
            if (!Find(__instance, out found)) return true;
            // Because Find succeeded, plugin, player and player.cam are non-null below.
            ENT_Player player = ENT_Player.GetPlayer();
            MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
            Damageable tagged = found.collider.GetComponent<Damageable>();
            // Base damage is the larger of the item's damage and the registry's melee damage. A
            // charged hit takes the larger of chargeAttackDamage and 2.5 times the base, so a base
            // of 4 gives at least 10. The addStrike buff is then added and the total floored at 0.
            float baseDamage = Mathf.Max(__instance.damage, plugin.Registry.MeleeDamage);
            float damage = ___isChargedAttack
                ? Mathf.Max(__instance.chargeAttackDamage, baseDamage * 2.5f) : baseDamage;
            damage = Mathf.Max(0f, damage + (player.curBuffs != null
                ? player.curBuffs.GetBuff("addStrike") : 0f));
            // The tags are copied so that adding player leaves the item's own damageTags
            // untouched. player is added only once.
            System.Collections.Generic.List<string> tags = __instance.damageTags == null
                ? new System.Collections.Generic.List<string>()
                : new System.Collections.Generic.List<string>(__instance.damageTags);
            if (!tags.Contains("player")) tags.Add("player");
            Damageable.DamageInfo info = Damageable.DamageInfo.CreateDamageInfo(damage, "Melee", tags, player);
            info.position = found.point;
            info.direction = player.cam.transform.forward;
            info.sourceObject = player.gameObject;
            ___hit = found;
            ___hasHit = true;
            // This runs before the charge flag is cleared, because both this call and the sound
            // choice below read that flag.
            if (___isChargedAttack) __instance.OnChargeAttackHit(found);
            LuckyMobEntity lucky = found.collider.GetComponent<LuckyMobEntity>();
            // A LuckyMobEntity on the collider takes the damage through its own Damage. Any other
            // target goes through its Damageable.
            if (lucky != null) lucky.Damage(info); else tagged.Damage(info);
            Survival.ExhaustAction(0.1f);
            if (__instance.aud != null)
                __instance.aud.PlaySound(___isChargedAttack ? "hit:charged" : "hit");
            __instance.used = true;
            ___isChargedAttack = false;
            CL_CameraControl.Shake?.Invoke(0.015f);
            // Returning false skips the original Hit, so the damage is applied only once.
            return false;
        }
    }
}
