/*
 * Lazily builds the shared trident mesh, the materials, the 64-pixel icon and a 256-pixel
 * composite texture, and registers each in an owned list that Dispose destroys. Visual builds
 * scene objects from those shared assets. Tick runs at most once per frame, triggered by rendering
 * objects, the icon and the composite material. It scrolls the glint mesh UVs or recomposites the
 * textures on the CPU. Resetting lastFrame to -1 whenever a new buffer appears makes the next Tick
 * refresh it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MineKnuckle
{
    // Builds and animates the enchanted trident's mesh, materials, software
    // glint composite and inventory icon.
    internal static class TridentAssets
    {
        /// <summary>
        /// Every asset made by Keep is listed here so that Dispose can destroy it, and the flag
        /// keeps Unity from unloading unused assets on its own.
        /// </summary>
        private static readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        private static TridentGeometry geometry;
        private static Mesh mesh, foilMesh;
        private static Material surface, foil, compositeMaterial;
        private static Vector2[] foilUV;
        private static Texture2D iconTexture, composite;
        private static Color32[] iconPixels, entityPixels, entityGlint, itemGlint;
        private static Color32[] iconOutput, compositeOutput;
        private static int entityWidth, itemWidth, lastFrame = -1;
        private static Sprite icon;

        private static T Keep<T>(T value) where T : UnityEngine.Object
        {
            value.hideFlags = HideFlags.DontUnloadUnusedAsset;
            owned.Add(value);
            return value;
        }

        /// <summary>
        /// Built on first access from the five-cuboid geometry. The geometry instance is kept
        /// because Tick reads the same vertex list for glint UVs.
        /// </summary>
        internal static Mesh Mesh
        {
            get
            {
                if (mesh != null) return mesh;
                geometry = TridentGeometry.Create();
                List<Vector3> vertices = new List<Vector3>();
                List<Vector2> uvs = new List<Vector2>();
                foreach (TridentVertex v in geometry.Vertices)
                {
                    vertices.Add(new Vector3(v.X, v.Y, v.Z));
                    // V is flipped into Unity's bottom-up UV convention.
                    uvs.Add(new Vector2(v.U, 1f - v.V));
                }
                mesh = Keep(new Mesh { name = "Minecraft trident: five original cuboids" });
                mesh.SetVertices(vertices);
                mesh.SetUVs(0, uvs);
                mesh.SetTriangles(geometry.Triangles, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        /// <summary>
        /// Each call makes new GameObjects but shares one mesh and one set of materials. A glint
        /// child is added only when a glint material could be made.
        /// </summary>
        internal static GameObject Visual(Transform parent, int layer)
        {
            GameObject root = new GameObject("Enchanted trident");
            root.layer = layer;
            root.transform.SetParent(parent, false);
            root.AddComponent<MeshFilter>().sharedMesh = Mesh;
            EnsureMaterials();
            MeshRenderer renderer = root.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = surface;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            if (foil != null)
            {
                if (foilMesh == null)
                {
                    // The second mesh carries the glint material with its own
                    // scrolling UVs on top of the base surface.
                    foilMesh = Keep(UnityEngine.Object.Instantiate(Mesh));
                    foilMesh.name = "Trident entity glint UVs";
                    // Sized to the vertex count, because Tick rewrites one UV per geometry vertex.
                    foilUV = new Vector2[geometry.Vertices.Count];
                    // A reset after Dispose must refresh the new UV buffer
                    // during its same frame.
                    lastFrame = -1;
                }
                GameObject glintObject = new GameObject("Minecraft entity glint") { layer = layer };
                glintObject.transform.SetParent(root.transform, false);
                glintObject.AddComponent<MeshFilter>().sharedMesh = foilMesh;
                MeshRenderer glint = glintObject.AddComponent<MeshRenderer>();
                glint.sharedMaterial = foil;
                glint.shadowCastingMode = ShadowCastingMode.Off;
                glint.receiveShadows = false;
            }
            root.AddComponent<TridentVisible>();
            // Runs immediately so that a new glint mesh or texture has current content before its
            // first render.
            Tick();
            return root;
        }

        /// <summary>
        /// Runs once, guarded by surface. If no glint material can be made, the surface instead
        /// samples the CPU composite texture, and on the Standard shader that texture is also used
        /// as the emission map.
        /// </summary>
        private static void EnsureMaterials()
        {
            if (surface != null) return;
            surface = Keep(BlockMaterialFactory.Create(
                BlockMaterialFactory.Resolve(), MinecraftAssets.Texture("trident_entity"),
                Vector2.one, "Minecraft trident"));
            Texture2D glintMask = MinecraftAssets.Texture("enchanted_glint_item");
            glintMask.filterMode = FilterMode.Bilinear;
            glintMask.wrapMode = TextureWrapMode.Repeat;
            foil = GlintMaterial.TryCreate(glintMask);
            if (foil != null)
            {
                Keep(foil);
                return;
            }

            // Fallback when no glint material is available: the surface
            // shows the software-composited texture instead.
            EnsureComposite();
            surface.SetTexture("_MainTex", composite);
            if (BlockMaterialFactory.IsStandard(surface.shader))
                surface.SetTexture("_EmissionMap", composite);
        }

        /// <summary>
        /// Creates the 256×256 composite and its pixel buffer once. The lastFrame reset forces the
        /// next Tick to fill it even if a Tick already ran this frame.
        /// </summary>
        private static void EnsureComposite()
        {
            if (composite != null) return;
            composite = NewTexture(256, "Trident software glint");
            compositeOutput = new Color32[256 * 256];
            lastFrame = -1;
        }

        /// <summary>
        /// Each access also calls Tick, so the composite is current when the material is fetched.
        /// </summary>
        internal static Material CompositeMaterial
        {
            get
            {
                if (compositeMaterial == null)
                {
                    EnsureComposite();
                    compositeMaterial = Keep(BlockMaterialFactory.Create(
                        BlockMaterialFactory.Resolve(), composite, Vector2.one, "Charged trident glint"));
                }
                Tick();
                return compositeMaterial;
            }
        }

        private static Texture2D NewTexture(int size, string name)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            return Keep(texture);
        }

        internal static Sprite Icon()
        {
            if (icon == null)
                icon = Keep(Sprite.Create(
                    IconTexture(), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f));
            return icon;
        }

        internal static Texture2D IconTexture()
        {
            if (iconTexture == null)
            {
                iconTexture = NewTexture(64, "Enchanted trident inventory icon");
                iconOutput = new Color32[4096];
                lastFrame = -1;
            }
            Tick();
            return iconTexture;
        }

        /// <summary>
        /// The frameCount check makes repeated calls in one frame cheap, whether they come from
        /// many renderers, the icon or the held view.
        /// </summary>
        internal static void Tick()
        {
            if (lastFrame == Time.frameCount) return;
            lastFrame = Time.frameCount;
            double t = Time.realtimeSinceStartupAsDouble;
            // Glint UVs use the entity scale of 0.5, so the pattern is stretched over the model.
            if (foilMesh != null)
            {
                GlintTransform transform = EnchantmentGlint.Transform(t, true);
                for (int i = 0; i < foilUV.Length; i++)
                {
                    TridentVertex source = geometry.Vertices[i];
                    float u, v; transform.Map(source.U, source.V, out u, out v);
                    foilUV[i] = new Vector2(u, 1f - v);
                }
                foilMesh.uv = foilUV;
            }
            // Software compositing is skipped until the icon or the composite texture has been
            // requested.
            if (iconTexture == null && composite == null) return;
            // Source pixels are read once and kept until Dispose clears them.
            if (itemGlint == null)
            {
                Texture2D s = MinecraftAssets.Texture("enchanted_glint_item"); itemGlint = s.GetPixels32(); itemWidth = s.width;
                Texture2D e = MinecraftAssets.Texture("enchanted_glint_item"); entityGlint = e.GetPixels32(); entityWidth = e.width;
                iconPixels = MinecraftAssets.Texture("trident").GetPixels32();
                entityPixels = MinecraftAssets.Texture("trident_entity").GetPixels32();
            }
            if (iconTexture != null)
            {
                // The 16-pixel item texture is upscaled to 64 pixels with the glint at scale 8.
                // The composite below upscales the 32-pixel entity texture to 256 pixels.
                Compose(iconOutput, 64, iconPixels, 16, itemGlint, itemWidth, t, false);
                iconTexture.SetPixels32(iconOutput); iconTexture.Apply(false, false);
            }
            if (composite != null)
            {
                Compose(compositeOutput, 256, entityPixels, 32, entityGlint, entityWidth, t, true);
                composite.SetPixels32(compositeOutput); composite.Apply(false, false);
            }
        }

        // Upscales the base texture by nearest neighbour and adds the
        // bilinearly sampled, scrolling glint to every visible pixel.
        private static void Compose(Color32[] output, int size, Color32[] basis, int basisSize,
            Color32[] glint, int glintSize, double seconds, bool entity)
        {
            GlintTransform transform = EnchantmentGlint.Transform(seconds, entity);
            for (int y = 0; y < size; y++)
            {
                // Nearest-neighbour source row. With size 64 and basisSize 16, row 37 maps to
                // 37*16/64 = 9, and the Min clamps rounding at the last row.
                int sourceY = Math.Min(basisSize - 1, y * basisSize / size);
                for (int x = 0; x < size; x++)
                {
                    Color32 c = basis[sourceY * basisSize + Math.Min(basisSize - 1, x * basisSize / size)];
                    // Only pixels with alpha above 25 get glint, so transparent areas stay
                    // unchanged.
                    if (c.a > 25)
                    {
                        float u, v;
                        // The pixel centre is mapped through the transform, with V flipped for the
                        // sample and then flipped back.
                        transform.Map((x + .5f) / size, 1f - (y + .5f) / size, out u, out v);
                        // Glint texels below 10% alpha leave the pixel unchanged.
                        Color g = Sample(glint, glintSize, u, 1f - v);
                        if (g.a >= .1f)
                        {
                            c.r = EnchantmentGlint.Blend(c.r, g.r);
                            c.g = EnchantmentGlint.Blend(c.g, g.g);
                            c.b = EnchantmentGlint.Blend(c.b, g.b);
                        }
                    }
                    output[y * size + x] = c;
                }
            }
        }

        /// <summary>
        /// Bilinear sample with wrap on both axes, with texel centres at half-pixel offsets. For u
        /// = 1.25 and size 16, the fraction is 0.25, so sx = 3.5, which mixes texels 3 and 4
        /// equally. Since sx is never below -0.5, x0 is at least -1, and adding size before the
        /// modulo wraps it to size-1.
        /// </summary>
        private static Color Sample(Color32[] p, int size, float u, float v)
        {
            float sx = (u - Mathf.Floor(u)) * size - .5f, sy = (v - Mathf.Floor(v)) * size - .5f;
            int x0 = Mathf.FloorToInt(sx), y0 = Mathf.FloorToInt(sy);
            float fx = sx - x0, fy = sy - y0;
            int x1 = (x0 + size) % size, x2 = (x0 + 1 + size) % size, y1 = (y0 + size) % size, y2 = (y0 + 1 + size) % size;
            return Color.Lerp(Color.Lerp(p[y1 * size + x1], p[y1 * size + x2], fx),
                              Color.Lerp(p[y2 * size + x1], p[y2 * size + x2], fx), fy);
        }

        /// <summary>
        /// Destroys every kept asset and clears the caches so that the next access rebuilds them.
        /// The cached geometry and the UV array stay, but a new glint mesh gets a fresh UV array in
        /// Visual.
        /// </summary>
        internal static void Dispose()
        {
            foreach (UnityEngine.Object value in owned) if (value != null) UnityEngine.Object.Destroy(value);
            owned.Clear();
            foilMesh = null; mesh = null; compositeMaterial = null; foil = null; surface = null;
            composite = null; iconTexture = null; icon = null; lastFrame = -1;
            compositeOutput = null; iconOutput = null; itemGlint = null; entityGlint = null;
            entityPixels = null; iconPixels = null;
        }
    }

    /// <summary>
    /// Calls Tick just before this object is rendered by any camera, so glint animation advances
    /// only while something is visible.
    /// </summary>
    public sealed class TridentVisible : MonoBehaviour
    {
        private void OnWillRenderObject() { TridentAssets.Tick(); }
    }
}
