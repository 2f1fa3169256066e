/*
 * Makes a charge collider solid and moves it to a layer that the player's own queries skip but
 * that still collides with the world. It then tells physics to ignore the player's controller and
 * capsule.
 */
using UnityEngine;

namespace MineKnuckle {
    internal static class ChargeCollision {
        internal static void Configure(Collider charge, ENT_Player player, int worldLayer) {
            charge.isTrigger = false;
            if (player == null) return;
            int supports = player.jumpMask.value | player.stepMask.value | player.parentMask.value | 1 << worldLayer;
            int layer = SelectLayer(supports | player.interactMask.value, worldLayer, supports);
            charge.gameObject.layer = layer; Refresh(charge, player);
        }
        // Picks a layer outside the player's query masks that still collides with the world and every support layer.
        internal static int SelectLayer(int queries, int worldLayer, int supports = 0) {
            for (int n = 0; n < 32; n++) {
                // Layers are tried in the order 2, 0, 1, then 3 to 31.
                int l = n == 0 ? 2 : n <= 2 ? n - 1 : n;
                if ((queries & 1 << l) == 0 && !UnityEngine.Physics.GetIgnoreLayerCollision(l, worldLayer)) {
                    bool solid = true;
                    for (int s = 0; s < 32; s++) if ((supports & 1 << s) != 0 && UnityEngine.Physics.GetIgnoreLayerCollision(l, s)) { solid = false; break; }
                    if (solid) return l;
                }
            }
            // When no layer qualifies, the charge stays on the world layer.
            return worldLayer;
        }
        internal static void Refresh(Collider charge, ENT_Player player) {
            if (charge == null || player == null) return;
            // Ignore acts only on enabled player colliders, so a collider that is enabled later
            // needs another Refresh.
            Ignore(charge, player.cCon); Ignore(charge, player.capsuleCollider);
        }
        private static void Ignore(Collider charge, Collider player) {
            if (player != null && player.enabled && !Physics.GetIgnoreCollision(charge, player)) Physics.IgnoreCollision(charge, player, true);
        }
    }
}
