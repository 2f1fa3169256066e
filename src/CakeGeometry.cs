/*
 * Builds the cake mesh for a bite count as six quads in 16-pixel units. It scales them into a unit
 * block centered on the origin, with UVs pointing into the seven-tile atlas. Each bite moves the
 * left edge two pixels inward.
 */
using System;

namespace MineKnuckle {
    // Pixel coordinates for bites 0..6, mapped to a 1/16 block centered at the origin.
    internal static class CakeGeometry {
        internal const int Servings = 7;
        internal static int ClampBites(int bites) { return Math.Max(0, Math.Min(6, bites)); }
        /// <summary>
        /// Left edge in pixels: 0 bites gives 1, 3 bites give 7, and 6 bites give 13, which leaves
        /// a slice 2 pixels wide against the edge at 15.
        /// </summary>
        internal static float LeftPixel(int bites) { return 1 + 2 * ClampBites(bites); }
        internal static PixelGeometry Build(int bites) {
            bites = ClampBites(bites);
            float left = LeftPixel(bites), bottom = 0, truncTop = 1, top = 15, back = 8, front = 15;
            var geom = new PixelGeometry();
            Face(geom, 0, new float[]{left,bottom,front, left,bottom,truncTop, top,bottom,truncTop, top,bottom,front }, left,16-front,top,16-truncTop);
            Face(geom, 1, new float[]{left,back,truncTop, left,back,front, top,back,front, top,back,truncTop }, left,truncTop,top,front);
            Face(geom, 2, new float[]{top,back,truncTop, top,bottom,truncTop, left,bottom,truncTop, left,back,truncTop }, 16-top,16-back,16-left,16-bottom);
            Face(geom, 3, new float[]{left,back,front, left,bottom,front, top,bottom,front, top,back,front }, left,16-back,top,16-bottom);
            // The cut face shows the side tile while the cake is whole, and tile 6, the inside,
            // once at least one bite is taken.
            Face(geom, bites == 0 ? 4 : 6, new float[]{left,back,truncTop, left,bottom,truncTop, left,bottom,front, left,back,front }, truncTop,16-back,front,16-bottom);
            Face(geom, 5, new float[]{top,back,front, top,bottom,front, top,bottom,truncTop, top,back,truncTop }, 16-front,16-back,16-truncTop,16-bottom);
            return geom;
        }
        private static void Face(PixelGeometry result, int tile, float[] xyz, float u, float v, float U, float V) {
            int first = result.Vertices.Count; float[] uu = {u,u,U,U}, vv = {v,V,V,v};
            // Pixel positions are divided by 16 and shifted by 0.5 into -0.5..0.5. U adds the
            // tile's 16-pixel offset and divides by the 112-pixel atlas width, and V is flipped so
            // pixel row 0 lands at the top.
            for (int i = 0; i < 4; i++) result.Vertices.Add(new PixelVertex(xyz[i*3]/16-.5f, xyz[i*3+1]/16-.5f, xyz[i*3+2]/16-.5f, (tile*16+uu[i])/112, 1-vv[i]/16));
            // Each quad becomes two triangles, 0-1-2 and 0-2-3.
            result.Front.AddRange(new[] { first, first+1, first+2, first, first+2, first+3 });
        }
    }
}
