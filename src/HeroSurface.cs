/*
 * Swaps a held item's model materials for glint materials when the item is enchanted or carries
 * lucky equipment data, and puts the originals back when it no longer does or the component is
 * destroyed. Apply adds the component only for special items, but it reconfigures an existing one
 * either way, so a stale glint is cleared. Configure always restores first, then records each
 * changed renderer in bindings so that Restore can undo it. RefreshHeld finds every tool and hand
 * showing a given item and reapplies it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    /// <summary>
    /// The positive execution order runs these callbacks after components that keep the default
    /// order of 0.
    /// </summary>
    [DefaultExecutionOrder(1400)]
    public sealed class HeroSurface : MonoBehaviour
    {
        readonly List<Binding> bindings = new List<Binding>();

        internal static void Apply(GameObject target, Item item)
        {
            if (target == null) return;
            var special = HeroItems.HasEnchantment(item) || LuckyEquipmentItems.Read(item) != null;
            var current = target.GetComponent<HeroSurface>();
            if (current == null && !special) return;
            if (current == null) current = target.AddComponent<HeroSurface>();
            // A special item with no texture key passes the empty string, which makes Configure
            // derive a key from each material's own texture. A non-special item passes null, which
            // only restores.
            current.Configure(special ? HeroItems.TextureKey(item) ?? "" : null);
        }

        internal static void RefreshHeld(Item item)
        {
            foreach (var tool in UnityEngine.Object.FindObjectsByType<MineTool>(FindObjectsSortMode.None))
                if (tool.item == item && tool.modelRoot != null) Apply(tool.modelRoot.gameObject, item);
            // The hand's model is read through reflection from a non-public field named visual. If
            // that field is not found, hands are skipped.
            var field = AccessTools.Field(typeof(AdventureHand), "visual");
            foreach (var hand in UnityEngine.Object.FindObjectsByType<AdventureHand>(FindObjectsSortMode.None))
                if (hand.item == item && field != null) Apply(field.GetValue(hand) as GameObject, item);
        }

        void Configure(string textureKey)
        {
            Restore();
            // Restore has already run here, so a null key or the trident key leaves the original
            // materials in place.
            if (textureKey == null || textureKey == "trident") return;
            foreach (var renderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                // Disabled or force-hidden renderers are neither changed nor recorded.
                if (!renderer.enabled || renderer.forceRenderingOff) continue;
                var materials = renderer.sharedMaterials;
                var replaced = (Material[])materials.Clone();
                var changed = false;
                for (var i = 0; i < replaced.Length; i++)
                {
                    var source = materials[i];
                    // Skipped materials keep their original entry in the cloned array.
                    if (source == null || source.mainTexture == null || source.shader.name == "Dark Machine/SHDR_Outline") continue;
                    var key = textureKey;
                    Texture2D potionIcon = null;
                    if (key == "bow")
                    {
                        var textureName = source.mainTexture.name;
                        var pull = textureName.IndexOf("bow_pulling_", StringComparison.OrdinalIgnoreCase);
                        // A texture named item_bow_pulling_1, for example, yields the key
                        // bow_pulling_1, so each draw stage gets its own glint.
                        if (pull >= 0) key = textureName.Substring(pull); // partially drawn string
                    }
                    if (key.Length == 0)
                    {
                        potionIcon = source.mainTexture as Texture2D;
                        if (potionIcon == null) continue;
                        key = "Lucky potion " + potionIcon.name;
                    }
                    replaced[i] = HeroGlint.Material(key, source.name.Contains(" edge"), potionIcon);
                    changed = true;
                }
                if (!changed) continue;
                // Only renderers that actually changed are recorded. Each one keeps the array read
                // before replacement so that Restore can reinstate it.
                bindings.Add(new Binding { Renderer = renderer, Original = materials });
                renderer.sharedMaterials = replaced;
            }
        }

        void LateUpdate() => HeroGlint.Tick();

        /// <summary>
        /// Renderers destroyed in the meantime are skipped. Clearing the list makes a second
        /// Restore do nothing.
        /// </summary>
        void Restore()
        {
            foreach (var binding in bindings)
                if (binding.Renderer != null) binding.Renderer.sharedMaterials = binding.Original;
            bindings.Clear();
        }

        void OnDestroy() => Restore();

        private sealed class Binding
        {
            internal Renderer Renderer;
            internal Material[] Original;
        }
    }
}
