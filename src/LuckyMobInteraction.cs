/*
 * Handles a use press aimed at a friendly, pettable mob. TryUse runs once per frame and ticks one
 * UseGate per hand on every call, even when the player isn't ready, so releases and locks are
 * still seen. It then aims from the camera with reach capped at 3.5. An empty hand toggles the mob
 * between sitting and following and shows a status line. A hurt wolf offered food eats one item
 * and heals. Cancel resets both gates.
 */
using UnityEngine;
using HarmonyLib;

namespace MineKnuckle
{
    internal static class LuckyMobInteraction
    {
        /// <summary>
        /// Static gates, one per hand index, shared by every caller.
        /// </summary>
        private static readonly UseGate[] gates = new[] { new UseGate(), new UseGate() };
        private static readonly RaycastHit[] hits = new RaycastHit[64];

        internal static void Cancel()
        {
            foreach (UseGate g in gates) g.Cancel();
        }

        internal static bool TryUse(ENT_Player player, float reach)
        {
            MineKnucklePlugin main = MineKnucklePlugin.Instance;
            // main.World is used here without a null check, so TryUse expects a plugin with a
            // world.
            bool ready = player != null && !player.dead && player.hands != null &&
                main != null && main.World.Ready && MineKnucklePlugin.GameplayReady();
            for (int i = 0; i < gates.Length; i++)
            {
                ENT_Player.Hand h = ready && i < player.hands.Length ? player.hands[i] : null;
                InputManager.ButtonInput b = h != null && InputManager.instance != null
                    ? InputManager.GetButton(h.fireButton) : null;
                gates[i].Tick(b != null && b.Pressed, h != null && !h.IsLocked());
            }
            if (!ready || (!gates[0].Pressed && !gates[1].Pressed)) return false;
            LuckyMobEntity mob = Target(player, Mathf.Min(reach, 3.5f));
            if (mob == null || mob.dead || !mob.Friendly || !LuckyMobRules.Pet(mob.Kind)) return false;
            for (int i = 0; i < gates.Length && i < player.hands.Length; i++)
            {
                if (!gates[i].Pressed) continue;
                // A missing or destroyed item counts as an empty hand.
                Item item = player.hands[i] == null || player.hands[i].inventoryHand == null
                    ? null : player.hands[i].inventoryHand.currentItem;
                if (item == null || item.hasBeenDestroyed)
                {
                    if (mob.ToggleSitting())
                    {
                        // The message reflects the state after the toggle, in Russian or English.
                        main.Status(ModText.Russian ? mob.CommandSitting ? "Сидеть." : "За мной." :
                            mob.CommandSitting ? "Sit." : "Follow me.");
                        return true;
                    }
                    // If the toggle is refused, the other pressed hand still gets a turn.
                    continue;
                }
                int food = ResourceItems.WolfNutrition(item.prefabName);
                // Food is spent only when the wolf is below full health, and only if Spend
                // succeeds.
                if (mob.Kind == LuckyMobKind.Wolf && food > 0 && mob.health < mob.maxHealth - 0.0001f &&
                    StackData.Spend(item))
                {
                    // Heals food·maxHealth/HealthUnits, capped at the missing health. With food 2,
                    // max 20 and 10 units the heal is 4, or 3 if only 3 points are missing.
                    mob.Heal(Mathf.Min(mob.maxHealth - mob.health,
                        food * mob.maxHealth / LuckyMobRules.HealthUnits(LuckyMobKind.Wolf)));
                    StackData.DestroyIfEmpty(item);
                    if (mob.Owner != null) mob.Owner.PetHeart(mob);
                    LuckyMobAudio.Special(mob.Kind, "eat", mob.transform.position);
                    return true;
                }
            }
            return false;
        }

        private static LuckyMobEntity Target(ENT_Player player, float reach)
        {
            if (player.cam == null || reach <= 0f) return null;
            // The mask ~4 clears bit 2, Unity's Ignore Raycast layer, and the cast also reports
            // triggers.
            int count = Physics.SphereCastNonAlloc(player.cam.transform.position, 0.07f,
                player.cam.transform.forward, hits, reach, ~4, QueryTriggerInteraction.Collide);
            // A full buffer may have dropped hits, so no target is returned.
            if (count == hits.Length) return null;
            float closest = float.MaxValue;
            LuckyMobEntity found = null;
            for (int i = 0; i < count; i++)
            {
                Collider collider = hits[i].collider;
                if (collider == null || collider.transform.IsChildOf(player.transform) ||
                    collider.GetComponentInParent<HandItem>() != null ||
                    StoredItems.ColliderIsStored(collider)) continue;
                LuckyMobEntity mob = collider.GetComponentInParent<LuckyMobEntity>();
                // Triggers count only when they belong to a living mob. A nearer solid collider
                // leaves found null, which blocks the mob behind it.
                if (collider.isTrigger && (mob == null || mob.dead)) continue;
                if (hits[i].distance < closest)
                {
                    closest = hits[i].distance;
                    found = mob;
                }
            }
            RaycastHit validation;
            // If the combat trace finds an attackable hit, its mob replaces the first-pass result;
            // otherwise the nearest first-pass hit stands.
            if (LuckyMobCombatTrace.Find(player, player.cam.transform.position,
                player.cam.transform.forward, 0.07f, reach, ~4, closest, out validation))
                found = validation.collider.GetComponentInParent<LuckyMobEntity>();
            return found;
        }
    }
}
