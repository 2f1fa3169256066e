/*
 * Loads PNG images embedded in the assembly by name into a cache of point-filtered, clamped
 * textures. It also builds per-block atlases from those images. BlockAtlas picks top, bottom and
 * side pixels for a block kind, then lays them out as four shaded 16×16 faces in one 64×16
 * texture. Cached textures live until Dispose destroys them. Atlases are never cached, so each
 * call returns a new texture that the caller must release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MineKnuckle
{
    internal static class MinecraftAssets
    {
        private static readonly Dictionary<string, Texture2D> textures =
            new Dictionary<string, Texture2D>();

        /// <summary>
        /// A cache hit returns at once. A missing resource throws. A PNG that fails to decode is
        /// destroyed before throwing, so nothing is cached for that name.
        /// </summary>
        internal static Texture2D Texture(string name)
        {
            Texture2D texture;
            if (textures.TryGetValue(name, out texture)) return texture;
            using (Stream stream = typeof(MinecraftAssets).Assembly.GetManifestResourceStream(
                "MineKnuckle.Minecraft." + name + ".png"))
            {
                if (stream == null) throw new InvalidOperationException(
                    "Missing Minecraft texture: " + name);
                using (MemoryStream memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    // The 2×2 size is a placeholder; LoadImage replaces it with the PNG's own
                    // dimensions.
                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(texture, memory.ToArray(), false))
                    {
                        UnityEngine.Object.Destroy(texture);
                        throw new InvalidOperationException("Invalid PNG: " + name);
                    }
                }
            }
            texture.name = (name.StartsWith("shop_", StringComparison.Ordinal)
                ? "MineKnuckle shop art "
                : "Minecraft 1.21.1 ") + name;
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            // Keeps Unity's unused-asset unload from removing cached textures. Only Dispose
            // destroys them.
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            textures.Add(name, texture);
            return texture;
        }

        /// <summary>
        /// Unity reads pixels from the bottom-left corner, so starting at height − 16 takes the
        /// top-left 16×16 tile. A 16×32 image yields its upper half.
        /// </summary>
        private static Color[] Tile(string name)
        {
            Texture2D image = Texture(name);
            return image.GetPixels(0, image.height - 16, 16, 16);
        }

        internal static Texture2D BlockAtlas(BlockKind kind, bool flash = false)
        {
            // Minecraft directional shading: top 1.0, north/south 0.8, east/west 0.6,
            // bottom 0.5. The generated game model is unlit, so bake it into pixels.
            Texture2D atlas = new Texture2D(64, 16, TextureFormat.RGBA32, false);
            atlas.name = "MineKnuckle Minecraft atlas " + kind;
            atlas.filterMode = FilterMode.Point;
            atlas.wrapMode = TextureWrapMode.Clamp;
            Color[] top, bottom, side;
            if (kind == BlockKind.Grass)
            {
                // These branches read whole textures, and the loop below indexes them as 16 pixels
                // per row.
                top = Texture("grass_block_top").GetPixels();
                bottom = Texture("dirt").GetPixels();
                side = Texture("grass_block_side").GetPixels();
                Color[] overlay = Texture("grass_block_side_overlay").GetPixels();
                // The top face is multiplied by the grass tint. The tinted overlay is blended onto
                // the side by the overlay's own alpha, so dirt shows wherever the overlay is
                // transparent.
                Color tint = new Color32(145, 189, 89, 255);
                for (int i = 0; i < top.Length; i++)
                {
                    top[i] *= tint;
                    Color overlayTint = overlay[i] * tint;
                    overlayTint.a = 1f;
                    side[i] = Color.Lerp(side[i], overlayTint, overlay[i].a);
                }
            }
            else if (kind == BlockKind.Sandstone || kind == BlockKind.SandstoneStairs)
            {
                top = Texture("sandstone_top").GetPixels();
                bottom = Texture("sandstone_bottom").GetPixels();
                side = Texture("sandstone").GetPixels();
            }
            else if (kind == BlockKind.QuartzBlock || kind == BlockKind.QuartzSlab ||
                     kind == BlockKind.QuartzStairs)
            {
                top = Tile("quartz_block_top");
                bottom = Tile("quartz_block_bottom");
                side = Tile("quartz_block_side");
            }
            else if (kind == BlockKind.Tnt)
            {
                top = Texture("tnt_top").GetPixels();
                bottom = Texture("tnt_bottom").GetPixels();
                side = Texture("tnt_side").GetPixels();
            }
            else
            {
                // Top and bottom share one pixel array; both read the same tile.
                top = bottom = Tile(BlockPalette.TopTexture(kind));
                side = Tile(BlockPalette.TextureNames[(int)kind]);
            }

            // Faces sit side by side: top, bottom, then two side columns.
            Color[] pixels = new Color[64 * 16];
            for (int row = 0; row < 16; row++)
            {
                for (int column = 0; column < 16; column++)
                {
                    for (int face = 0; face < 4; face++)
                    {
                        Color[] source = face == 0 ? top : face == 1 ? bottom : side;
                        // Faces 0 to 3 get shades 1.0, 0.5, 0.8 and 0.6. The two side columns
                        // reuse the same side pixels at different brightness.
                        float shade = face == 2 ? 0.8f : face == 1 ? 0.5f : face == 0 ? 1f : 0.6f;
                        Color color = source[row * 16 + column] * shade;
                        // The flash variant moves each channel 65% of the way to white; for
                        // example, 0.4 becomes 0.79.
                        if (flash) color = Color.Lerp(color, Color.white, 0.65f);
                        // Only slime keeps the side texture's alpha. Every other kind is written
                        // fully opaque.
                        color.a = kind == BlockKind.Slime ? side[row * 16 + column].a : 1f;
                        // Face f's pixel sits at column f·16 + column of a 64-wide row; for
                        // example, row 3, face 2, column 5 lands at index 229.
                        pixels[row * 64 + face * 16 + column] = color;
                    }
                }
            }
            atlas.SetPixels(pixels);
            // Builds no mipmaps and makes the texture non-readable, freeing its CPU-side pixel
            // copy.
            atlas.Apply(false, true);
            return atlas;
        }

        internal static void Dispose()
        {
            foreach (Texture2D texture in textures.Values)
                if (texture != null) UnityEngine.Object.Destroy(texture);
            textures.Clear();
        }
    }
}
