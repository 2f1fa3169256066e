/*
 * Overrides stamina shader properties on sprite renderers through property blocks, and remembers
 * each renderer's block from its first override so Restore can put it back. Restore reapplies
 * those saved blocks to renderers that still exist and forgets them all, so the next Apply takes a
 * fresh snapshot.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    internal sealed class HandTint
    {
        private sealed class Binding
        {
            internal readonly MaterialPropertyBlock Original = new MaterialPropertyBlock();
            internal readonly MaterialPropertyBlock Current = new MaterialPropertyBlock();
        }

        private readonly Dictionary<SpriteRenderer, Binding> bindings = new Dictionary<SpriteRenderer, Binding>();

        internal void Apply(SpriteRenderer renderer, bool customColors, Color color, Color outline, Color mask, float amount)
        {
            // Disabled, inactive or material-less renderers are skipped and get no saved original.
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy || renderer.sharedMaterial == null)
                return;
            Binding binding;
            if (!bindings.TryGetValue(renderer, out binding))
            {
                binding = new Binding();
                renderer.GetPropertyBlock(binding.Original);
                bindings.Add(renderer, binding);
            }
            // Reading the current block first keeps properties this code does not set.
            renderer.GetPropertyBlock(binding.Current);
            // The renderer's own alpha is kept, whatever color is passed in.
            color.a = renderer.color.a;
            // Restore the game's red default toggles rather than preserving stale RGB.
            if (!customColors) { color = Color.red; outline = Color.red; }
            Material material = renderer.sharedMaterial;
            // Each property is written only if the material defines it.
            if (material.HasProperty("_StaminaAmount")) binding.Current.SetFloat("_StaminaAmount", amount);
            if (material.HasProperty("_StaminaColor")) binding.Current.SetColor("_StaminaColor", color);
            if (material.HasProperty("_StaminaOutlineColor")) binding.Current.SetColor("_StaminaOutlineColor", outline);
            if (material.HasProperty("_OutlineMaskColor"))
                binding.Current.SetColor("_OutlineMaskColor", mask != Color.clear ? mask : material.GetColor("_OutlineMaskColor"));
            renderer.SetPropertyBlock(binding.Current);
        }

        internal void Restore()
        {
            foreach (KeyValuePair<SpriteRenderer, Binding> entry in bindings)
                if (entry.Key != null) entry.Key.SetPropertyBlock(entry.Value.Original);
            bindings.Clear();
        }
    }
}
