/*
 * Builds and caches an iron bars mesh for each of the 16 values of a 4-bit connection mask, plus
 * one shared material. IronBarsGeometry assembles pieces from IronBarsModelData, and
 * IronBarsAssets turns each mask's geometry into a mesh on first request.
 */
using System;
using UnityEngine;

namespace MineKnuckle
{
    internal static class IronBarsGeometry
    {
        internal static PixelGeometry Build(int mask)
        {
            // Only the low four bits count. End pieces are always added, mask 0 adds the post, a
            // mask with exactly one bit set adds a cap, and each set bit adds its side piece; for
            // example, mask 5 gets Side and SideAlt without the flag and no cap.
            mask &= 15;
            var pieces = new PixelGeometry();
            AnvilGeometry.Append(pieces, IronBarsModelData.PostEnds, false);
            if (mask == 0) AnvilGeometry.Append(pieces, IronBarsModelData.Post, false);
            if (mask == 1) AnvilGeometry.Append(pieces, IronBarsModelData.Cap, false);
            if (mask == 2) AnvilGeometry.Append(pieces, IronBarsModelData.Cap, true);
            if (mask == 4) AnvilGeometry.Append(pieces, IronBarsModelData.CapAlt, false);
            if (mask == 8) AnvilGeometry.Append(pieces, IronBarsModelData.CapAlt, true);
            if ((mask & 1) != 0) AnvilGeometry.Append(pieces, IronBarsModelData.Side, false);
            if ((mask & 2) != 0) AnvilGeometry.Append(pieces, IronBarsModelData.Side, true);
            if ((mask & 4) != 0) AnvilGeometry.Append(pieces, IronBarsModelData.SideAlt, false);
            if ((mask & 8) != 0) AnvilGeometry.Append(pieces, IronBarsModelData.SideAlt, true);
            return pieces;
        }
    }

    internal static class IronBarsAssets
    {
        private static readonly Mesh[] meshes = new Mesh[16];
        private static Material material;

        internal static Mesh Mesh(int mask = 15)
        {
            // Any mask is reduced to 0..15 before indexing the cache, and the default of 15 sets
            // all four bits.
            mask &= 15;
            if (meshes[mask] == null) meshes[mask] = ToolAssets.MakeMesh(IronBarsGeometry.Build(mask), "Minecraft iron bars " + mask, false);
            return meshes[mask];
        }

        internal static Material Material()
        {
            if (material == null) material = BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(), MinecraftAssets.Texture("iron_bars"), Vector2.one, "Minecraft iron bars");
            return material;
        }

        /// <summary>
        /// Destroys the shared material and clears the cached mesh references so that the next
        /// request builds both again.
        /// </summary>
        internal static void Dispose()
        {
            if (material != null) UnityEngine.Object.Destroy(material);
            material = null;
            System.Array.Clear(meshes, 0, meshes.Length);
        }
    }
}
