using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    /// <summary>
    /// Gives smoke, explosion and portal particles their flat mesh and tinted material. Meshes are
    /// cached by texture name, built from the untinted texture's mask; materials by texture and
    /// tint. Both live until Dispose.
    /// </summary>
    internal static class ParticleAssets
    {
        private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Texture2D> tinted = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Explosions use Minecraft's 16 explosion frames, smoke its 8 generic frames. Shade is a
        /// grey level in tenths: 1–3 dark smoke, 7–10 white smoke, 4–10 explosions.
        /// </summary>
        internal static void Frame(MeshFilter filter, MeshRenderer renderer, bool explosion, int frame, int shade)
        {
            shade = Mathf.Clamp(shade, 0, 10);
            float grey = shade / 10f;
            Apply(filter, renderer, explosion ? "explosion_" + Mathf.Clamp(frame, 0, 15) : "generic_" + Mathf.Clamp(frame, 0, 7),
                new Color(grey, grey, grey, 1f), "shade " + shade);
        }

        /// <summary>
        /// Portal particles reuse the generic frames in Minecraft's purple: the 32 shades run the
        /// brightness from 0.4 to 1, times (0.9, 0.3, 1).
        /// </summary>
        internal static void Portal(MeshFilter filter, MeshRenderer renderer, int frame, int shade)
        {
            shade = Mathf.Clamp(shade, 0, 31);
            float light = 0.4f + 0.6f * shade / 31f;
            Apply(filter, renderer, "generic_" + Mathf.Clamp(frame, 0, 7), new Color(0.9f * light, 0.3f * light, light, 1f), "portal " + shade);
        }

        private static void Apply(MeshFilter filter, MeshRenderer renderer, string name, Color tint, string variant)
        {
            Texture2D source = MinecraftAssets.Texture(name);
            Mesh mesh;
            // A mesh that ToolAssets has destroyed meanwhile compares equal to null and is rebuilt.
            if (!meshes.TryGetValue(name, out mesh) || mesh == null)
            {
                mesh = ToolAssets.MakeMesh(PixelGeometry.Flat(ToolAssets.Mask(source), source.width, source.height), "Minecraft particle " + name, false);
                meshes[name] = mesh;
            }
            string key = name + " " + variant;
            Material material;
            if (!materials.TryGetValue(key, out material))
            {
                // Only RGB is multiplied, so the tinted copy keeps the source's transparent shape.
                Color[] pixels = source.GetPixels();
                for (int i = 0; i < pixels.Length; i++) { pixels[i].r *= tint.r; pixels[i].g *= tint.g; pixels[i].b *= tint.b; }
                Texture2D drawable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false) { name = "Minecraft particle " + key, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                drawable.SetPixels(pixels);
                drawable.Apply(false, true);
                tinted.Add(key, drawable);
                material = BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(), drawable, Vector2.one, "Minecraft particle " + key);
                materials.Add(key, material);
            }
            filter.sharedMesh = mesh;
            renderer.sharedMaterial = material;
        }

        /// <summary>
        /// Meshes belong to ToolAssets, which destroys them; here they are only forgotten.
        /// </summary>
        internal static void Dispose()
        {
            foreach (Material material in materials.Values) if (material != null) Object.Destroy(material);
            materials.Clear();
            foreach (Texture2D texture in tinted.Values) if (texture != null) Object.Destroy(texture);
            tinted.Clear();
            meshes.Clear();
        }
    }
}
