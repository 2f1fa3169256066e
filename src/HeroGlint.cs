/*
 * Keeps one cached 64x64 RGBA texture per texture key and fills it with the item's base texture
 * plus an animated enchantment glint. It hands that texture out directly, as a sprite, or as a
 * plain or edge material. Get creates an entry the first time a key is seen, then calls Tick. Tick
 * redraws every cached texture at most once per frame, using a transform from EnchantmentGlint and
 * a wrapping bilinear sample of the glint texture. The entries, the glint pixels and lastTick are
 * static state shared by all callers. Dispose destroys the Unity objects and resets that state, so
 * the next Get rebuilds from scratch.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    static class HeroGlint
    {
        /// <summary>
        /// Any kind not listed here, including the pickaxe, falls through to the pickaxe texture
        /// key.
        /// </summary>
        internal static string Key(HeroKind kind)
        {
            switch (kind)
            {
                case HeroKind.Sword: return "diamond_sword";
                case HeroKind.Bow: return "bow";
                case HeroKind.Trident: return "trident";
                case HeroKind.Axe: return "diamond_axe";
                case HeroKind.Shovel: return "diamond_shovel";
                default: return "diamond_pickaxe";
            }
        }
        /// <summary>
        /// The source texture passed to Get is used only when a key is first added; later calls
        /// with another source still get the cached entry.
        /// </summary>
        static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        static Color32[] glint;
        /// <summary>
        /// lastTick starts at -1 so it can never equal Time.frameCount, which starts at 0; the
        /// first Tick therefore always draws.
        /// </summary>
        static int glintSize, lastTick = -1;
        sealed class Entry
        {
            internal Texture2D Texture;
            internal Color32[] Basis;
            internal Color32[] Output;
            internal int Width, Height;
            internal Material Material, Edge;
            internal Sprite Icon;
        }
        static Entry Get(string key, Texture2D source = null)
        {
            Entry e;
            if (!entries.TryGetValue(key, out e))
            {
                Texture2D basis = source ?? MinecraftAssets.Texture(key);
                // The output is always 64x64, whatever the basis size; Tick resamples the basis to
                // fit.
                const int size = 64;
                e = new Entry
                {
                    Basis = basis.GetPixels32(),
                    Width = basis.width,
                    Height = basis.height,
                    Output = new Color32[size * size],
                    Texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
                };
                e.Texture.name = "Hero glint " + key;
                e.Texture.filterMode = FilterMode.Point;
                e.Texture.wrapMode = TextureWrapMode.Clamp;
                e.Texture.hideFlags = HideFlags.DontSave;
                entries.Add(key, e);
                // Resetting lastTick forces the Tick below to redraw even if it already ran this
                // frame, so a new entry is filled before it is returned.
                lastTick = -1;
            }
            // Every texture, sprite or material request calls Tick, so any access keeps all cached
            // textures animated.
            Tick();
            return e;
        }
        internal static Texture2D Texture(string key, Texture2D source = null)
        {
            return Get(key, source).Texture;
        }
        internal static Sprite Icon(string key, Texture2D source = null)
        {
            Entry e = Get(key, source);
            // The sprite is built once over the whole texture, with a centred pivot; at 64 pixels
            // per unit the 64-pixel texture spans one unit.
            if (e.Icon == null)
                e.Icon = Sprite.Create(e.Texture, new Rect(0f, 0f, e.Texture.width, e.Texture.height),
                    new Vector2(0.5f, 0.5f), 64f);
            return e.Icon;
        }
        internal static Material Material(string key, bool edge = false, Texture2D source = null)
        {
            Entry e = Get(key, source);
            if (!edge)
            {
                if (e.Material == null)
                    e.Material = BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(),
                        e.Texture, Vector2.one, "Hero glint " + key);
                return e.Material;
            }
            if (e.Edge == null)
            {
                e.Edge = BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(), e.Texture, Vector2.one,
                    "Hero glint edge " + key);
                // The edge material is tinted 0.62 grey, through the emission colour on the
                // standard shader and through _Color otherwise.
                e.Edge.SetColor(BlockMaterialFactory.IsStandard(e.Edge.shader) ? "_EmissionColor" : "_Color",
                    new Color(0.62f, 0.62f, 0.62f, 1f));
            }
            return e.Edge;
        }
        internal static void Tick()
        {
            int frame = Time.frameCount;
            // Returns early when this frame is already drawn or nothing is cached, so the glint
            // asset is not loaded until an entry exists.
            if (frame == lastTick || entries.Count == 0) return;
            lastTick = frame;
            if (glint == null)
            {
                Texture2D source = MinecraftAssets.Texture("enchanted_glint_item");
                glint = source.GetPixels32();
                // Only the width is kept, so Sample treats the glint texture as square.
                glintSize = source.width;
            }
            GlintTransform transform = EnchantmentGlint.Transform(Time.realtimeSinceStartupAsDouble, false);
            foreach (Entry e in entries.Values)
            {
                int size = e.Texture.width;
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        // Nearest-neighbour lookup with integer division. For a 16x16 basis at x =
                        // 37: 37 * 16 / 64 = 9, so column 9 is read.
                        Color32 pixel = e.Basis[(y * e.Height / size) * e.Width + x * e.Width / size];
                        // Pixels with alpha 25 or less are copied unchanged, so transparent
                        // background never picks up the glint.
                        if (pixel.a > 25)
                        {
                            float u, v;
                            // The transform is given pixel centres in 0..1 with the row axis
                            // flipped, and v is flipped back before sampling.
                            transform.Map((x + 0.5f) / size, 1f - (y + 0.5f) / size, out u, out v);
                            Color sample = Sample(u, 1f - v);
                            // Glint samples with alpha under 0.1 leave the base pixel untouched.
                            if (sample.a >= 0.1f)
                            {
                                pixel.r = EnchantmentGlint.Blend(pixel.r, sample.r);
                                pixel.g = EnchantmentGlint.Blend(pixel.g, sample.g);
                                pixel.b = EnchantmentGlint.Blend(pixel.b, sample.b);
                            }
                        }
                        e.Output[y * size + x] = pixel;
                    }
                e.Texture.SetPixels32(e.Output);
                // The texture stays readable and has no mipmaps, so it can be rewritten on the
                // next frame.
                e.Texture.Apply(false, false);
            }
        }
        static Color Sample(float u, float v)
        {
            // Wraps u into [0,1) and moves to texel space offset by half a texel. With glintSize
            // 64 and u = 1.25: 0.25 * 64 - 0.5 = 15.5, so x0 = 15 and tx = 0.5.
            float fu = (u - Mathf.Floor(u)) * glintSize - 0.5f;
            float fv = (v - Mathf.Floor(v)) * glintSize - 0.5f;
            int x0 = Mathf.FloorToInt(fu), y0 = Mathf.FloorToInt(fv);
            float tx = fu - x0, ty = fv - y0;
            // Adding glintSize before the modulo wraps -1 to the last texel. At u = 0, fu = -0.5
            // and x0 = -1, so x1 = 63 and x2 = 0.
            int x1 = (x0 + glintSize) % glintSize;
            int x2 = (x0 + 1 + glintSize) % glintSize;
            int y1 = (y0 + glintSize) % glintSize;
            int y2 = (y0 + 1 + glintSize) % glintSize;
            Color top = Color.Lerp(glint[y1 * glintSize + x1], glint[y1 * glintSize + x2], tx);
            Color bottom = Color.Lerp(glint[y2 * glintSize + x1], glint[y2 * glintSize + x2], tx);
            return Color.Lerp(top, bottom, ty);
        }
        internal static void Dispose()
        {
            // Materials, sprites and textures are destroyed, and the glint pixels are dropped, so
            // the next Get reloads everything.
            foreach (Entry e in entries.Values)
            {
                if (e.Material != null) UnityEngine.Object.Destroy(e.Material);
                if (e.Edge != null) UnityEngine.Object.Destroy(e.Edge);
                if (e.Icon != null) UnityEngine.Object.Destroy(e.Icon);
                if (e.Texture != null) UnityEngine.Object.Destroy(e.Texture);
            }
            entries.Clear();
            glint = null;
            lastTick = -1;
        }
    }
}
