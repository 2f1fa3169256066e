/*
 * Lazily builds and caches the cake's render assets: one mesh per bite count, a seven-tile atlas
 * material and an icon sprite. Dispose destroys the material, atlas and icon and empties the mesh
 * cache, so the next call rebuilds everything.
 */
using System;
using UnityEngine;

namespace MineKnuckle {
    // Atlas tiles in order: bottom, top, four sides, inside.
    internal static class CakeAssets {
        private static readonly Mesh[] meshes = new Mesh[7]; private static Material material;
        private static Texture2D atlas; private static Sprite icon;
        /// <summary>
        /// Bites are clamped to 0..6 first, so they always index the seven-slot cache, and each
        /// mesh is built only on its first request.
        /// </summary>
        internal static Mesh Mesh(int bites = 0) {
            bites = CakeGeometry.ClampBites(bites);
            if (meshes[bites] == null) meshes[bites] = ToolAssets.MakeMesh(CakeGeometry.Build(bites), "Minecraft cake bites " + bites, false);
            return meshes[bites];
        }
        internal static Material Material() {
            if (material != null) return material;
            // Seven 16-pixel tiles side by side give the 112-pixel width that CakeGeometry divides
            // U by.
            atlas = new Texture2D(16 * 7, 16, TextureFormat.RGBA32, false) { name = "Minecraft cake original faces", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var names = new[] { "cake_bottom", "cake_top", "cake_side", "cake_side", "cake_side", "cake_side", "cake_inner" };
            var shade = new[] { .5f, 1f, .8f, .8f, .6f, .6f, .6f };
            // The shade factor also scales alpha, so alpha is reset to 1 afterwards. The first two
            // side tiles get 0.8, the other two sides and the inside get 0.6, and the bottom gets
            // 0.5.
            for (int i = 0; i < names.Length; i++) { var pixels = MinecraftAssets.Texture(names[i]).GetPixels(); for (int p = 0; p < pixels.Length; p++) { pixels[p] *= shade[i]; pixels[p].a = 1f; } atlas.SetPixels(i * 16, 0, 16, 16, pixels); }
            // Passing makeNoLongerReadable as true drops the CPU copy, so the atlas pixels cannot
            // be read back after this.
            atlas.Apply(false, true);
            material = BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(), atlas, Vector2.one, "Minecraft cake"); return material;
        }
        internal static Sprite Icon() {
            if (icon == null) icon = Sprite.Create(MinecraftAssets.Texture("cake"), new Rect(0, 0, 16, 16), new Vector2(.5f, .5f), 16);
            return icon;
        }
        internal static void Dispose() {
            if (material != null) UnityEngine.Object.Destroy(material); if (atlas != null) UnityEngine.Object.Destroy(atlas); if (icon != null) UnityEngine.Object.Destroy(icon);
            material = null; atlas = null; icon = null; Array.Clear(meshes, 0, meshes.Length);
        }
    }
}
