/*
 * Hides every renderer of one player hand by forcing rendering off. It remembers each renderer's
 * prior setting so Restore can put it back.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle {
    internal sealed class ChargingHandMask {
        private readonly Dictionary<Renderer, bool> saved = new Dictionary<Renderer, bool>();
        private ENT_Player.Hand owner;

        internal void Hide(ENT_Player.Hand hand) {
            // Switching to a different hand, or to null, first restores the hand hidden before.
            if (!ReferenceEquals(owner, hand)) { Restore(); owner = hand; }
            if (hand == null) return;
            Hide(hand.handSprite); Hide(hand.handForegroundSprite);
            if (hand.handBase != null) foreach (var renderer in hand.handBase.GetComponentsInChildren<Renderer>(true)) Hide(renderer);
            if (hand.accessoryBase != null) foreach (var renderer in hand.accessoryBase.GetComponentsInChildren<Renderer>(true)) Hide(renderer);
        }
        private void Hide(Renderer renderer) {
            if (renderer == null) return;
            // Only the first hide records the original value, so repeated calls never save the
            // forced state as the one to restore.
            if (!saved.ContainsKey(renderer)) saved.Add(renderer, renderer.forceRenderingOff);
            renderer.forceRenderingOff = true;
        }
        internal void Restore() {
            foreach (var pair in saved) if (pair.Key != null) pair.Key.forceRenderingOff = pair.Value;
            saved.Clear(); owner = null;
        }
    }
}
