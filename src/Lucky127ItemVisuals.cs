/*
 * Makes the art for the custom items and applies it to their icons, world models, held models and
 * hotbar slots through Harmony postfixes on game methods. Lucky127Eggs reads and writes the
 * species tag in item data and builds the localized egg name. Lucky127ItemVisuals picks a texture
 * per item, composites a tinted egg texture per species, and caches textures, sprites and
 * materials keyed by texture name until Dispose destroys them. Lucky127ItemSurface then swaps the
 * materials on a model each frame when the one wanted changes, such as a fishing rod switching to
 * its cast texture.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle
{
    internal static class Lucky127Eggs
    {
        internal static string Species(Item item)
        {
            return item == null || item.prefabName != Lucky127ItemRules.SpawnEgg ? null : Lucky127ItemRules.EggSpeciesOf(item.data);
        }

        /// <summary>
        /// Throws for non-eggs and unknown species. It removes every existing EggKey entry before
        /// adding one, so EggSpeciesOf always finds exactly one tag; it then refreshes the sprite
        /// and name to match.
        /// </summary>
        internal static void Configure(Item item, string species)
        {
            if (item == null || item.prefabName != Lucky127ItemRules.SpawnEgg || Lucky127ItemRules.SpeciesIndex(species) < 0) throw new ArgumentException("Unsupported spawn egg species.");
            List<string> data = item.data == null ? new List<string>() : new List<string>(item.data);
            data.RemoveAll(delegate(string s) { return s != null && s.StartsWith(Lucky127ItemRules.EggKey, StringComparison.Ordinal); });
            data.Add(Lucky127ItemRules.EggKey + species); item.data = data; Lucky127ItemVisuals.Refresh(item);
        }

        /// <summary>
        /// Unknown species get a generic name. Known ones go through Enum.Parse, so the species
        /// string must match a LuckyMobKind member exactly.
        /// </summary>
        internal static string Name(string species, bool ru)
        {
            if (Lucky127ItemRules.SpeciesIndex(species) < 0) return ru ? "Неизвестное яйцо появления" : "Unknown Spawn Egg";
            LuckyMobKind kind = (LuckyMobKind)Enum.Parse(typeof(LuckyMobKind), species);
            return ru ? "Яйцо появления: " + LuckyMobRules.Name(kind, true) : LuckyMobRules.Name(kind, false) + " Spawn Egg";
        }
    }

    internal static class Lucky127ItemVisuals
    {
        private static readonly Dictionary<string, Texture2D> eggTextures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

        /// <summary>
        /// Splits a 0xRRGGBB integer into channels with alpha fixed at 1; for example, 0x00FF00
        /// gives (0, 1, 0, 1).
        /// </summary>
        private static Color Tint(int rgb) { return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f); }
        /// <summary>
        /// Results are cached per species. An unknown species returns the shared base egg texture
        /// without caching it. SetPixels on the 16 by 16 result needs exactly 256 colours, so the
        /// base texture must be 16 by 16 and the overlay at least that size.
        /// </summary>
        private static Texture2D Egg(string species)
        {
            Texture2D result;
            if (eggTextures.TryGetValue(species, out result)) return result;
            int index = Lucky127ItemRules.SpeciesIndex(species); if (index < 0) return MinecraftAssets.Texture("spawn_egg");
            Color[] bg = MinecraftAssets.Texture("spawn_egg").GetPixels(), spots = MinecraftAssets.Texture("spawn_egg_overlay").GetPixels();
            Color egg = Tint(Lucky127ItemRules.EggBase[index]), spotTint = Tint(Lucky127ItemRules.EggOverlay[index]);
            for (int i = 0; i < bg.Length; i++)
            {
                // Standard "over" compositing of the tinted spots onto the tinted body. Where the
                // spot alpha is 0, the tinted body pixel comes through unchanged, and where both
                // alphas are 0 the pixel becomes clear.
                Color b = bg[i] * egg, s = spots[i] * spotTint; float a = s.a + b.a * (1f - s.a);
                // Dividing the whole colour by a also scales its alpha channel, so the alpha is
                // set back to a afterwards.
                bg[i] = a > 0f ? (s * s.a + b * (b.a * (1f - s.a))) / a : Color.clear; bg[i].a = a;
            }
            // The texture name is also the cache key for sprites in Refresh and for materials in
            // Material, so each species needs a distinct name.
            result = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = "Minecraft spawn egg " + species, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
            result.SetPixels(bg); result.Apply(false, false); eggTextures.Add(species, result); return result;
        }
        /// <summary>
        /// Returns null for any item this code does not restyle; callers use that null to leave an
        /// item alone. Only the fishing rod looks at cast.
        /// </summary>
        internal static Texture2D Texture(Item item, bool cast = false)
        {
            if (item == null) return null;
            if (item.prefabName == Lucky127ItemRules.EnchantedGoldenApple) return HeroGlint.Texture("golden_apple");
            if (item.prefabName == Lucky127ItemRules.FishingRod) return MinecraftAssets.Texture(cast ? "fishing_rod_cast" : "fishing_rod");
            string species = Lucky127Eggs.Species(item); return species == null ? null : Egg(species);
        }

        internal static void Refresh(Item item)
        {
            Texture2D texture = Texture(item); if (texture == null) return;
            Sprite sprite; string key = texture.name;
            // The pixels-per-unit value equals the texture width, so each sprite is one unit wide
            // with a centred pivot.
            if (!icons.TryGetValue(key, out sprite)) { sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), texture.width); icons.Add(key, sprite); }
            item.normalSprite = sprite;
            if (item.prefabName == Lucky127ItemRules.SpawnEgg) item.itemName = Lucky127Eggs.Name(Lucky127Eggs.Species(item), ModText.Russian);
        }

        internal static void Apply(GameObject target, Item item)
        {
            if (target == null || Texture(item) == null) return;
            // An existing surface component is reused, and Bind resets it so it applies the new
            // item right away.
            Refresh(item); (target.GetComponent<Lucky127ItemSurface>() ?? target.AddComponent<Lucky127ItemSurface>()).Bind(item);
        }

        internal static Material Material(Item item, bool cast)
        {
            Texture2D texture = Texture(item, cast); if (texture == null) return null;
            // The enchanted apple's glint material comes from HeroGlint on every call and is not
            // stored in the local cache.
            if (item.prefabName == Lucky127ItemRules.EnchantedGoldenApple) return HeroGlint.Material("golden_apple");
            Material result;
            if (materials.TryGetValue(texture.name, out result)) return result;
            // The rod's normal and cast textures have different names, so they get two separate
            // cached materials.
            result = BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(), texture, Vector2.one, texture.name);
            materials.Add(texture.name, result); return result;
        }

        internal static void Dispose()
        {
            // After the caches are cleared, the next request rebuilds textures, materials and
            // sprites from scratch.
            foreach (Texture2D t in eggTextures.Values) UnityEngine.Object.Destroy(t);
            foreach (Material m in materials.Values) UnityEngine.Object.Destroy(m);
            foreach (Sprite s in icons.Values) UnityEngine.Object.Destroy(s);
            eggTextures.Clear(); materials.Clear(); icons.Clear();
        }
    }

    /// <summary>
    /// The high execution order runs this LateUpdate after scripts with a lower order, so its
    /// material swap is applied after theirs.
    /// </summary>
    [DefaultExecutionOrder(1500)]
    public sealed class Lucky127ItemSurface : MonoBehaviour
    {
        private Item item;
        private Renderer[] renderers;
        private Material applied;
        /// <summary>
        /// Collects inactive MeshRenderers as well. Clearing applied forces the next pass to
        /// reapply, and the direct LateUpdate call updates the model at once instead of waiting a
        /// frame.
        /// </summary>
        internal void Bind(Item value) { item = value; renderers = GetComponentsInChildren<MeshRenderer>(true); applied = null; LateUpdate(); }
        private void LateUpdate()
        {
            if (item == null) return;
            bool cast = Lucky127Fishing.IsCast(item);
            Material material = Lucky127ItemVisuals.Material(item, cast); if (material == null) return;
            // The glint is advanced every frame, before the unchanged-material early return below.
            if (item.prefabName == Lucky127ItemRules.EnchantedGoldenApple) HeroGlint.Tick();
            if (ReferenceEquals(material, applied)) return; applied = material;
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null) continue;
                Material[] mats = renderer.sharedMaterials; bool changed = false;
                // Replaces every textured slot except those using the outline shader, so outlines
                // survive the swap.
                for (int i = 0; i < mats.Length; i++) if (mats[i] != null && mats[i].mainTexture != null && mats[i].shader.name != "Dark Machine/SHDR_Outline") { mats[i] = material; changed = true; }
                if (changed) renderer.sharedMaterials = mats;
            }
        }
    }

    [HarmonyPatch(typeof(GameLanguage), "Refresh")] internal static class Lucky127ItemNamePatch { private static void Postfix(Item item) { Lucky127ItemVisuals.Refresh(item); } }
    /// <summary>
    /// Skips the item's own itemAsset, so only spawned world copies get the surface component.
    /// </summary>
    [HarmonyPatch(typeof(Item), "InitializeItemData")] internal static class Lucky127ItemWorldPatch { private static void Postfix(Item __instance, Item_Object __0) { if (__0 != null && !ReferenceEquals(__0, __instance.itemAsset)) Lucky127ItemVisuals.Apply(__0.gameObject, __instance); } }
    [HarmonyPatch(typeof(MineTool), "Initialize")] internal static class Lucky127ItemHeldPatch { private static void Postfix(MineTool __instance) { Lucky127ItemVisuals.Apply(__instance.modelRoot == null ? null : __instance.modelRoot.gameObject, __instance.item); } }
    [HarmonyPatch(typeof(InventoryModels), "Refresh")]
    internal static class Lucky127ItemInventoryPatch
    {
        private static void Postfix(HotbarSlot[] slots)
        {
            if (slots == null) return;
            foreach (HotbarSlot slot in slots)
            {
                if (slot == null || slot.Item == null) continue;
                Texture2D texture = Lucky127ItemVisuals.Texture(slot.Item); if (texture == null) continue;
                // The slot name and preview are copied after Refresh, so they show the current egg
                // species and language.
                Lucky127ItemVisuals.Refresh(slot.Item); slot.Name = slot.Item.itemName; slot.Preview = texture;
            }
        }
    }
    [HarmonyPatch(typeof(ToolRegistry), "Dispose")]
    internal static class Lucky127ItemDisposePatch
    {
        private static void Postfix()
        {
            Lucky127ItemVisuals.Dispose(); Lucky127Fishing.Dispose();
        }
    }
    /// <summary>
    /// Runs before Compatible, so each egg's name already matches its species tag when the two
    /// items are compared.
    /// </summary>
    [HarmonyPatch(typeof(StackMerge), "Compatible")] internal static class Lucky127EggStackNamePatch { private static void Prefix(Item a, Item b) { if (a != null && a.prefabName == Lucky127ItemRules.SpawnEgg) Lucky127ItemVisuals.Refresh(a); if (b != null && b.prefabName == Lucky127ItemRules.SpawnEgg) Lucky127ItemVisuals.Refresh(b); } }
}
