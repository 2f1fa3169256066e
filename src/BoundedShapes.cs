/*
 * Builds and caches mining-crack overlays for blocks whose shape is not a full cube. For each
 * axis-aligned quad of the block's model, it places one small quad per set pixel of the crack
 * texture, clipped to that face's extent, so the cracks follow the real outline. ShapeCracks picks
 * the model from the block kind and its state components. It builds each mesh once per key and
 * reuses it until Clear.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    internal static class ShapeCrackGeometry
    {
        /// <summary>
        /// Vertices are read four at a time as quads; trailing vertices that do not fill a quad are
        /// ignored. The mask is indexed row * width + column, so it needs at least width * height
        /// entries.
        /// </summary>
        internal static PixelGeometry Build(PixelGeometry model, bool[] mask, int width, int height)
        {
            PixelGeometry result = new PixelGeometry();
            for (int face = 0; face + 3 < model.Vertices.Count; face += 4)
            {
                PixelVertex vertex0 = model.Vertices[face];
                PixelVertex vertex1 = model.Vertices[face + 1];
                PixelVertex vertex2 = model.Vertices[face + 2];
                float[] a = { vertex0.X, vertex0.Y, vertex0.Z };
                float[] b = { vertex1.X, vertex1.Y, vertex1.Z };
                float[] c = { vertex2.X, vertex2.Y, vertex2.Z };
                // Cross product of the two edges from vertex0. The first component that is not
                // near zero is taken as the face axis, which fits axis-aligned faces.
                float[] normal =
                {
                    (b[1] - a[1]) * (c[2] - a[2]) - (b[2] - a[2]) * (c[1] - a[1]),
                    (b[2] - a[2]) * (c[0] - a[0]) - (b[0] - a[0]) * (c[2] - a[2]),
                    (b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0])
                };
                int normalAxis = Math.Abs(normal[0]) > 0.0000001f ? 0 : Math.Abs(normal[1]) > 0.0000001f ? 1 : 2;
                // A quad whose first three vertices are collinear has a zero normal and is
                // skipped.
                if (Math.Abs(normal[normalAxis]) < 0.0000001f)
                {
                    continue;
                }
                int tangentAxis = (normalAxis + 1) % 3;
                int bitangentAxis = (normalAxis + 2) % 3;
                // The starting bounds are inverted, so the four vertices set the face's extent on
                // the two in-plane axes, for coordinates within -1 to 1.
                float minTangent = 1f;
                float maxTangent = -1f;
                float minBitangent = 1f;
                float maxBitangent = -1f;
                for (int vertex = 0; vertex < 4; vertex++)
                {
                    PixelVertex candidate = model.Vertices[face + vertex];
                    float[] value = { candidate.X, candidate.Y, candidate.Z };
                    minTangent = Math.Min(minTangent, value[tangentAxis]);
                    maxTangent = Math.Max(maxTangent, value[tangentAxis]);
                    minBitangent = Math.Min(minBitangent, value[bitangentAxis]);
                    maxBitangent = Math.Max(maxBitangent, value[bitangentAxis]);
                }
                for (int row = 0; row < height; row++)
                {
                    for (int column = 0; column < width; column++)
                    {
                        if (!mask[row * width + column])
                        {
                            continue;
                        }

                        // Pixel cells are mapped onto a unit square centred at zero, then clipped
                        // to the face. Example: with width 16, column 0 spans -0.5 to -0.4375; on
                        // a face spanning -0.25 to 0.25 that cell clips to nothing and is skipped.
                        float left = Math.Max(minTangent, column / (float)width - 0.5f);
                        float right = Math.Min(maxTangent, (column + 1) / (float)width - 0.5f);
                        float bottom = Math.Max(minBitangent, row / (float)height - 0.5f);
                        float top = Math.Min(maxBitangent, (row + 1) / (float)height - 0.5f);
                        if (right - left < 0.000001f || top - bottom < 0.000001f)
                        {
                            continue;
                        }
                        float[] center = new float[3];
                        float[] tangent = new float[3];
                        float[] bitangent = new float[3];
                        // The quad sits 0.0008 off the face, in the direction of the normal's
                        // sign, so it does not share a plane with the block surface.
                        center[normalAxis] = a[normalAxis] + Math.Sign(normal[normalAxis]) * 0.0008f;
                        center[tangentAxis] = (left + right) * 0.5f;
                        center[bitangentAxis] = (bottom + top) * 0.5f;
                        // The tangent half-extent takes the normal's sign, so faces pointing
                        // opposite ways get mirrored tangents and each quad is oriented to match
                        // its face.
                        tangent[tangentAxis] = (right - left) * 0.5f * Math.Sign(normal[normalAxis]);
                        bitangent[bitangentAxis] = (top - bottom) * 0.5f;
                        // u and v are the texel centre and are passed for both UV pairs, so each
                        // quad samples a single crack pixel.
                        float u = (column + 0.5f) / width;
                        float v = (row + 0.5f) / height;
                        result.Quad(
                            center[0], center[1], center[2],
                            tangent[0], tangent[1], tangent[2],
                            bitangent[0], bitangent[1], bitangent[2],
                            u, v, u, v);
                    }
                }
            }
            return result;
        }
    }

    internal static class ShapeCracks
    {
        private static readonly Dictionary<int, Mesh> cache = new Dictionary<int, Mesh>();

        /// <summary>
        /// The state mask comes from iron bars, then stairs (1 for an outer corner), then cake
        /// bites. Each later component overrides the earlier one.
        /// </summary>
        internal static Mesh Mesh(MineBlock block, int stage)
        {
            IronBarsState bars = block.GetComponent<IronBarsState>();
            int mask = bars != null ? bars.Mask : 0;
            SandstoneStairsState stairs = block.GetComponent<SandstoneStairsState>();
            if (stairs != null)
            {
                mask = stairs.OuterCorner ? 1 : 0;
            }
            CakeState cake = block.GetComponent<CakeState>();
            if (cake != null)
            {
                mask = cake.Bites;
            }
            // The key is (kind * 16 + mask) * 10 + stage, which stays distinct while mask is under
            // 16 and stage under 10. Example: kind 5, mask 3, stage 7 gives 837.
            int key = ((int)block.Kind * 16 + mask) * 10 + stage;
            Mesh cached;
            // A cached mesh that Unity has destroyed compares equal to null and is rebuilt.
            if (cache.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }

            Texture2D crack = MinecraftAssets.Texture("destroy_stage_" + stage);
            // The model is chosen in priority order: dragon egg, quartz slab, cake, stairs, anvil,
            // and iron bars with the mask for anything else.
            cached = ToolAssets.MakeMesh(ShapeCrackGeometry.Build(
                block.Kind == BlockKind.DragonEgg ? DecorBlockGeometry.DragonEgg()
                : block.Kind == BlockKind.QuartzSlab ? DecorBlockGeometry.Slab()
                : cake != null ? CakeGeometry.Build(mask)
                : stairs != null ? SandstoneStairsGeometry.Build(stairs.OuterCorner)
                : block.Kind == BlockKind.Anvil ? AnvilGeometry.Build()
                : IronBarsGeometry.Build(mask),
                ToolAssets.Mask(crack), crack.width, crack.height), "Shaped mining cracks " + key);
            cache[key] = cached;
            return cached;
        }

        /// <summary>
        /// Only the references are dropped; the meshes themselves are not destroyed here.
        /// </summary>
        internal static void Clear()
        {
            cache.Clear();
        }
    }
}
