/*
 * Builds and caches the textures, meshes and materials used to draw mobs, and animates them over
 * time. Texture composites layered images for two special names and passes every other name on to
 * MinecraftAssets. Material derives a tinted or translucent copy of a texture, keeps it in a
 * Surface, and can add a hit-flash variant. Tick then rewrites each enchanted Surface's texture
 * from its untouched source pixels and scrolls the creeper charge. Every Unity object created
 * through Keep is destroyed by Dispose, which also empties all caches so that later calls rebuild
 * from scratch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MineKnuckle
{
    internal static class LuckyMobAssets
    {
        /// <summary>
        /// Per-variant state shared by Material and Tick. Source holds the tinted pixels and is
        /// never changed after creation, Output is a reusable buffer of the same length, and
        /// Composite is the texture that Tick overwrites each band.
        /// </summary>
        private sealed class Surface
        {
            internal Texture2D Original, Composite;
            internal Color32[] Source, Output;
            internal Material Material, Flash;
            internal bool Enchanted, Scrolling;
        }
        /// <summary>
        /// Caches keyed by caller-chosen strings: meshes by mesh key, surfaces by Key(), and masks
        /// by texture name.
        /// </summary>
        private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        private static readonly Dictionary<string, Surface> surfaces = new Dictionary<string, Surface>();
        private static readonly Dictionary<string, bool[]> masks = new Dictionary<string, bool[]>();
        /// <summary>
        /// Every object registered through Keep, destroyed in Dispose.
        /// </summary>
        private static readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Last 12 Hz band processed by Tick; -1 means none yet, so the first Tick always runs.
        /// </summary>
        private static int lastGlint = -1;

        // Villager body overlaid with biome and profession textures; the drink
        // texture is tinted before its overlay is applied.
        private static readonly Dictionary<string, Texture2D> composites = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Only the two names below are built here, and each is composited once and cached. All
        /// other names go straight to MinecraftAssets.
        /// </summary>
        internal static Texture2D Texture(string name)
        {
            if (name != "mob_villager_complete" && name != "mob_drink") return MinecraftAssets.Texture(name);
            if (composites.TryGetValue(name, out Texture2D composite)) return composite;
            string[] layers = name == "mob_drink"
                ? new[] { "potion_overlay", "mob_potion" }
                : new[] { "mob_villager", "mob_villager_plains", "mob_villager_nitwit" };
            // The first layer is the base, and later layers are drawn over it in order. Each
            // overlay must have at least as many pixels as the base, because it is indexed by the
            // base's pixel index.
            Texture2D body = MinecraftAssets.Texture(layers[0]);
            Color[] pixels = body.GetPixels();
            if (name == "mob_drink")
                for (int i = 0; i < pixels.Length; i++)
                {
                    // The tint multiplies each channel, so a white base pixel becomes (0.97, 0.15,
                    // 0.14) before the next layer is laid over it.
                    pixels[i].r *= 0.97f;
                    pixels[i].g *= 0.15f;
                    pixels[i].b *= 0.14f;
                }
            for (int layer = 1; layer < layers.Length; layer++)
            {
                Color[] over = MinecraftAssets.Texture(layers[layer]).GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color b = pixels[i], o = over[i];
                    // Non-premultiplied "over" blending. For example, a red overlay at alpha 0.5
                    // over an opaque blue pixel gives alpha 1 and colour (0.5, 0, 0.5).
                    float alpha = o.a + b.a * (1f - o.a);
                    // A fully transparent result is set to clear rather than divided by zero
                    // alpha.
                    pixels[i] = alpha <= 0f ? Color.clear : new Color(
                        (o.r * o.a + b.r * b.a * (1f - o.a)) / alpha,
                        (o.g * o.a + b.g * b.a * (1f - o.a)) / alpha,
                        (o.b * o.a + b.b * b.a * (1f - o.a)) / alpha, alpha);
                }
            }
            // Point filtering and clamping keep the pixel-art texels sharp and stop them from
            // bleeding at the edges.
            composite = Keep(new Texture2D(body.width, body.height, TextureFormat.RGBA32, false) { name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp });
            composite.SetPixels(pixels);
            composite.Apply(false, false);
            composites.Add(name, composite);
            return composite;
        }

        /// <summary>
        /// Creates a fresh object for each call, but all of them share one cached mesh. It is
        /// extruded from the drink composite's mask to a depth of 1/16.
        /// </summary>
        internal static GameObject DrinkingBottle(Transform parent, int layer)
        {
            const string key = "drink";
            if (!meshes.TryGetValue(key, out Mesh mesh))
            {
                Texture2D texture = Texture("mob_drink");
                mesh = ToolAssets.MakeMesh(PixelGeometry.Extrude(ToolAssets.Mask(texture), texture.width, texture.height, 1f / 16f), "Minecraft drinkable potion", true);
                meshes.Add(key, mesh);
            }
            GameObject v = new GameObject("Witch drinking potion");
            v.layer = layer;
            v.transform.SetParent(parent, false);
            v.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = v.AddComponent<MeshRenderer>();
            Material material = Material("mob_drink");
            // Both material slots get the same cached drink material from Material().
            renderer.sharedMaterials = new[] { material, material };
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return v;
        }

        internal static Mesh Mesh(string key, LuckyMobPart part, int width, int height, string texture)
        {
            // A cache hit returns the stored mesh whatever the other arguments are. The key must
            // therefore already identify the part, size and texture.
            if (meshes.TryGetValue(key, out Mesh mesh)) return mesh;
            if (!masks.TryGetValue(texture, out bool[] mask))
            {
                Color32[] pixels = Texture(texture).GetPixels32();
                mask = new bool[pixels.Length];
                // A texel counts as solid when its alpha is above zero. The mask is cached per
                // texture and reused by every mesh built from that texture.
                for (int i = 0; i < mask.Length; i++) mask[i] = pixels[i].a > 0;
                masks.Add(texture, mask);
            }
            // The creeper charge is built with no mask, and the two collar textures pass 0.025
            // instead of 0 as the last argument.
            mesh = ToolAssets.MakeMesh(LuckyMobGeometry.Build(part, width, height, texture == "mob_creeper_charge" ? null : mask,
                                                              texture == "mob_wolf_collar" || texture == "mob_cat_collar" ? 0.025f : 0f),
                                       "Minecraft mob " + key, false);
            meshes.Add(key, mesh);
            return mesh;
        }

        private static readonly int[] dye = { 0xf9fffe, 0xf9801d, 0xc74ebd, 0x3ab3da, 0xfed83d, 0x80c71f, 0xf38baa, 0x474f52,
                                              0x9d9d97, 0x169c9c, 0x8932b8, 0x3c44aa, 0x835432, 0x5e7c16, 0xb02e26, 0x1d1d21 };
        internal static Color Dye(int index)
        {
            // Double modulo wraps any index, including negatives, into 0–15. For example, -1
            // becomes 15 and 17 becomes 1.
            int color = dye[((index % 16) + 16) % 16];
            // Unpacks 0xRRGGBB into channels from 0 to 1. For example, 0xf9801d gives about
            // (0.976, 0.502, 0.114).
            return new Color(((color >> 16) & 255) / 255f, ((color >> 8) & 255) / 255f, (color & 255) / 255f);
        }
        // Composite variant key.
        internal static string Key(string texture, int dye, bool enchanted, bool translucent)
        {
            // For example, ("mob_sheep", 3, false, false) gives "mob_sheep:3:False:False", and dye
            // -1 means untinted. The flash flag is not part of the key, because the flash material
            // lives on the same Surface.
            return texture + ":" + dye + ":" + enchanted + ":" + translucent;
        }
        /// <summary>
        /// Builds each key variant once and returns the cached material after that. When flash is
        /// requested, the flash material is created lazily on first use.
        /// </summary>
        internal static Material Material(string texture, int dye = -1, bool enchanted = false, bool translucent = false, bool flash = false)
        {
            string key = Key(texture, dye, enchanted, translucent);
            if (!surfaces.TryGetValue(key, out Surface surface))
            {
                Texture2D original = Texture(texture);
                Color32[] source = original.GetPixels32();
                if (dye >= 0)
                {
                    Color tint = Dye(dye);
                    for (int i = 0; i < source.Length; i++)
                    {
                        Color32 p = source[i];
                        // Each channel is multiplied by the dye and truncated. For example, 200 ×
                        // 0.5 gives 100.
                        p.r = (byte)(p.r * tint.r);
                        p.g = (byte)(p.g * tint.g);
                        p.b = (byte)(p.b * tint.b);
                        source[i] = p;
                    }
                }
                if (translucent)
                {
                    for (int i = 0; i < source.Length; i++)
                    {
                        Color32 p = source[i];
                        // Alpha is scaled to 45 percent, so a fully opaque texel (255) becomes
                        // 114.
                        p.a = (byte)(p.a * 0.45f);
                        source[i] = p;
                    }
                }
                Texture2D result = Keep(new Texture2D(original.width, original.height, TextureFormat.RGBA32, false)
                    { name = "Lucky " + key, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp });
                result.SetPixels32(source);
                result.Apply(false, false);
                // Translucent variants use the slime material, and all others use the block
                // material.
                Material material = translucent
                    ? SlimeMaterial.Create(result)
                    : BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(), result, Vector2.one, "Minecraft " + key);
                // Queue 2001 draws collars just after the default geometry queue (2000).
                if (texture == "mob_wolf_collar" || texture == "mob_cat_collar") material.renderQueue = 2001;
                // Scrolling is enabled only for the creeper charge texture.
                surface = new Surface { Original = original, Composite = result, Source = source, Output = new Color32[source.Length],
                                        Material = Keep(material), Enchanted = enchanted, Scrolling = texture == "mob_creeper_charge" };
                surfaces.Add(key, surface);
            }
            if (!flash) return surface.Material;
            if (surface.Flash == null)
            {
                // Starts from the tinted Source, not the glinting Composite, so the flash shows no
                // enchantment animation.
                Color32[] pixels = (Color32[])surface.Source.Clone();
                bool creeper = texture == "mob_creeper";
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color c = pixels[i];
                    // Moves each pixel 65 percent of the way toward white for the creeper and
                    // toward a light red for other textures. Alpha is moved too, because
                    // Color.Lerp includes it.
                    pixels[i] = (Color32)Color.Lerp(c, creeper ? Color.white : new Color(1f, .24f, .24f), .65f);
                }
                Texture2D flashTexture = Keep(new Texture2D(surface.Original.width, surface.Original.height, TextureFormat.RGBA32, false)
                    { name = "Lucky hit flash", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp });
                flashTexture.SetPixels32(pixels);
                // Passing true makes the texture no longer readable. This frees its CPU copy,
                // which is possible because the flash pixels are never rewritten.
                flashTexture.Apply(false, true);
                surface.Flash = Keep(BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(), flashTexture, Vector2.one, "Minecraft mob hurt"));
            }
            return surface.Flash;
        }

        // Updates at 12 Hz regardless of frame rate. Glint mapping and Blend
        // come from EnchantmentGlint; scrolling surfaces advance on the same band.
        internal static void Tick()
        {
            // For example, 2.5 s gives band 30, and nothing runs again until band 31 begins at
            // about 2.583 s.
            int band = (int)(Time.unscaledTime * 12f);
            if (band == lastGlint) return;
            lastGlint = band;
            var mapping = EnchantmentGlint.Transform(Time.realtimeSinceStartupAsDouble, true);
            // The glint pixels are fetched lazily, at most once per band, and only if some surface
            // is enchanted.
            Color32[] glint = null;
            int glintW = 0, glintH = 0;
            foreach (Surface surface in surfaces.Values)
            {
                if (surface.Scrolling)
                {
                    surface.Composite.wrapMode = TextureWrapMode.Repeat;
                    // The offset grows 0.2 per second on both axes, so at 5 s it is (1, 1). Repeat
                    // wrapping makes that offset loop.
                    Vector2 offset = Vector2.one * (Time.unscaledTime * .2f);
                    surface.Material.SetTextureOffset("_MainTex", offset);
                    if (BlockMaterialFactory.IsStandard(surface.Material.shader)) surface.Material.SetTextureOffset("_EmissionMap", offset);
                }
                if (!surface.Enchanted) continue;
                if (glint == null)
                {
                    Texture2D source = MinecraftAssets.Texture("enchanted_glint_item");
                    glint = source.GetPixels32();
                    glintW = source.width;
                    glintH = source.height;
                }
                int width = surface.Composite.width, height = surface.Composite.height;
                for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
                {
                    int index = y * width + x;
                    // Reading from the unchanged Source means the glint never builds up across
                    // bands. Transparent texels are copied through unchanged.
                    Color32 p = surface.Source[index];
                    if (p.a != 0)
                    {
                        // Samples the glint transform at the pixel's centre, with the row axis
                        // flipped.
                        mapping.Map((x + .5f) / width, 1f - (y + .5f) / height, out float u, out float v);
                        // Subtracting the floor wraps the mapped coordinate into [0, 1). For
                        // example, u = 1.3 becomes 0.3, which gives column floor(0.3 × glintW).
                        int gx = Mathf.FloorToInt((u - Mathf.Floor(u)) * glintW);
                        int gy = Mathf.FloorToInt((1f - v - Mathf.Floor(1f - v)) * glintH);
                        Color g = glint[gy * glintW + gx];
                        // Nearly transparent glint texels (alpha below 0.1) leave the pixel as it
                        // is.
                        if (g.a >= .1f)
                        {
                            p.r = EnchantmentGlint.Blend(p.r, g.r);
                            p.g = EnchantmentGlint.Blend(p.g, g.g);
                            p.b = EnchantmentGlint.Blend(p.b, g.b);
                        }
                    }
                    surface.Output[index] = p;
                }
                // Every pixel of Output is written above, so the whole buffer is uploaded in one
                // call.
                surface.Composite.SetPixels32(surface.Output);
                surface.Composite.Apply(false, false);
            }
        }

        /// <summary>
        /// Destroys everything that Keep registered and empties all caches. After this, later calls
        /// rebuild new objects.
        /// </summary>
        internal static void Dispose()
        {
            foreach (UnityEngine.Object o in owned) if (o != null) UnityEngine.Object.Destroy(o);
            owned.Clear();
            // Resetting lastGlint makes the next Tick run even if it falls within the same band.
            surfaces.Clear(); masks.Clear(); meshes.Clear(); composites.Clear(); lastGlint = -1;
        }
        /// <summary>
        /// Returns its argument so that creation and registration can happen in one expression.
        /// </summary>
        private static T Keep<T>(T value) where T : UnityEngine.Object { owned.Add(value); return value; }
    }
}
