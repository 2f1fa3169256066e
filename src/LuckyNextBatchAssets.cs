/*
 * Lazily builds particle meshes, tinted materials and decoded sound clips, and caches each one by
 * name for every caller until Dispose runs. ParticleFrame assigns the cached mesh and material to
 * a renderer. LightningMaterial builds a one-pixel material, and Sound decodes an embedded WAV
 * once and then plays it. Dispose destroys the materials, textures and clips created here and
 * empties all four caches, so the next call rebuilds from scratch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MineKnuckle
{
    internal static class LuckyNextBatchAssets
    {
        private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        /// <summary>
        /// Holds the textures created here so that Dispose can destroy them along with their
        /// materials.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> tinted = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, AudioClip> sounds = new Dictionary<string, AudioClip>();

        /// <summary>
        /// Frames are clamped, so an out-of-range frame reuses an end sprite, for example Splash
        /// frame 5 becomes lucky_splash_3. Flame and Happy ignore the frame, and None throws, so
        /// callers must check the visual first.
        /// </summary>
        private static string Key(LuckyFallingVisual kind, int frame)
        {
            switch (kind)
            {
                case LuckyFallingVisual.Smoke: return "lucky_smoke_" + Mathf.Clamp(frame, 0, 7);
                case LuckyFallingVisual.Flame: return "lucky_flame";
                case LuckyFallingVisual.Happy: return "lucky_happy";
                case LuckyFallingVisual.Splash: return "lucky_splash_" + Mathf.Clamp(frame, 0, 3);
                default: throw new ArgumentException("This falling event has no particle sprite.");
            }
        }

        /// <summary>
        /// The tint scales only RGB. Flame's white leaves the source colours unchanged.
        /// </summary>
        private static Color Tint(LuckyFallingVisual kind)
        {
            switch (kind)
            {
                case LuckyFallingVisual.Splash: return new Color(0.30f, 0.55f, 1.00f, 1f);
                case LuckyFallingVisual.Happy: return new Color(0.35f, 1.00f, 0.25f, 1f);
                case LuckyFallingVisual.Smoke: return new Color(0.55f, 0.55f, 0.55f, 1f);
                default: return Color.white;
            }
        }

        internal static void ParticleFrame(MeshFilter filter, MeshRenderer renderer, LuckyFallingVisual kind, int frame)
        {
            string name = Key(kind, frame);
            Texture2D source = MinecraftAssets.Texture(name);
            Mesh mesh;
            // Each sprite name gets one mesh, built from the source texture's mask and dimensions.
            if (!meshes.TryGetValue(name, out mesh))
            {
                mesh = ToolAssets.MakeMesh(PixelGeometry.Flat(ToolAssets.Mask(source), source.width, source.height), "Lucky original particle " + name, false);
                meshes.Add(name, mesh);
            }
            Material material;
            if (!materials.TryGetValue(name, out material))
            {
                // Tints a copy of the pixels into a new point-filtered texture. Apply(false, true)
                // uploads it and releases the CPU-side copy.
                Color[] pixels = source.GetPixels();
                Color color = Tint(kind);
                for (int i = 0; i < pixels.Length; i++) { pixels[i].r *= color.r; pixels[i].g *= color.g; pixels[i].b *= color.b; }
                Texture2D drawable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false) { name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                drawable.SetPixels(pixels);
                drawable.Apply(false, true);
                tinted.Add(name, drawable);
                material = BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(), drawable, Vector2.one, "Lucky " + name);
                materials.Add(name, material);
            }
            // Shared assignments make all renderers use the cached assets instead of creating a
            // copy for each renderer.
            filter.sharedMesh = mesh;
            renderer.sharedMaterial = material;
        }

        internal static Material LightningMaterial()
        {
            Material material;
            if (materials.TryGetValue("lightning", out material)) return material;
            // A single pale blue-white pixel serves as the lightning texture, cached under the key
            // "lightning".
            Texture2D drawable = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "Lucky lightning light" };
            drawable.SetPixel(0, 0, new Color(0.8f, 0.88f, 1f, 1f));
            drawable.Apply(false, true);
            tinted.Add("lightning", drawable);
            material = BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(), drawable, Vector2.one, "Lucky lightning");
            materials.Add("lightning", material);
            return material;
        }

        internal static void Sound(string name, Vector3 position, float volume)
        {
            try
            {
                AudioClip clip;
                if (!sounds.TryGetValue(name, out clip))
                {
                    // Resource names follow MineKnuckle.Minecraft.Audio.<name>.wav. The clip
                    // length in frames is the sample count divided by the channel count.
                    using (Stream audio = typeof(LuckyNextBatchAssets).Assembly.GetManifestResourceStream("MineKnuckle.Minecraft.Audio." + name + ".wav"))
                    {
                        if (audio == null) throw new InvalidDataException("Missing Lucky event audio: " + name);
                        PcmWave wave = PcmWave.Read(audio);
                        clip = AudioClip.Create("Minecraft " + name, wave.Samples.Length / wave.Channels, wave.Channels, wave.Rate, false);
                        // A clip that fails to fill is destroyed and never cached, so the next
                        // call for that name tries again.
                        if (!clip.SetData(wave.Samples, 0))
                        {
                            UnityEngine.Object.Destroy(clip);
                            throw new InvalidDataException("Could not fill Lucky event audio.");
                        }
                        sounds.Add(name, clip);
                    }
                }
                MinecraftAudio.PlayNative(clip, position, volume, 1f, 1f);
            }
            catch (Exception exception) { if (MineKnucklePlugin.Instance != null) MineKnucklePlugin.Instance.Error("Lucky event sound", exception); }
        }

        internal static void Dispose()
        {
            foreach (Material material in materials.Values) if (material != null) UnityEngine.Object.Destroy(material);
            materials.Clear();
            foreach (Texture2D texture in tinted.Values) if (texture != null) UnityEngine.Object.Destroy(texture);
            tinted.Clear();
            foreach (AudioClip clip in sounds.Values) if (clip != null) UnityEngine.Object.Destroy(clip);
            sounds.Clear();
            meshes.Clear();
        }
    }
}
