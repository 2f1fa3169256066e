/*
 * Turns a mob model part into pixel geometry. Each box becomes six faces, textured from a box UV
 * layout that starts at the box's U,V origin. A face whose sampled texels are all opaque, or that
 * has no alpha mask, becomes one quad. Other faces are split into runs of opaque cells along each
 * row, and these runs are emitted two-sided so the cutouts show from behind. Quad scales model
 * units by 1/16, negates y and z, flips v, and appends triangles to Front.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    /// <summary>Minecraft-compatible visible faces with separate UV boxes.</summary>
    internal static class LuckyMobGeometry
    {
        internal static PixelGeometry Build(LuckyMobPart part, int width, int height, bool[] alpha = null,
            float shell = 0f)
        {
            // When given, alpha must hold one flag per texel, with rows stored bottom row first as
            // Visible reads them.
            if (width <= 0 || height <= 0 || alpha != null && alpha.Length != width * height)
                throw new ArgumentException("Invalid mob texture dimensions.");
            PixelGeometry g = new PixelGeometry();
            foreach (LuckyMobBox box in part.Boxes) Add(g, box, width, height, alpha, shell);
            return g;
        }

        private static void Add(PixelGeometry g, LuckyMobBox b, int tw, int th, bool[] alpha, float shell)
        {
            float[] s = b.Shape;
            // Shape holds the origin x,y,z followed by the size along x,y,z. Deform inflates each
            // side, and shell inflates every side evenly. Shape [0,0,0,8,8,8] with shell 0.5 spans
            // -0.5..8.5 on each axis.
            float x0 = s[0] - b.Deform[0] - shell, x1 = s[0] + s[3] + b.Deform[0] + shell;
            float y0 = s[1] - b.Deform[1] - shell, y1 = s[1] + s[4] + b.Deform[1] + shell;
            float z0 = s[2] - b.Deform[2] - shell, z1 = s[2] + s[5] + b.Deform[2] + shell;
            // Swapping x flips the box's handedness, so Quad also reverses winding when Mirror is
            // set.
            if (b.Mirror) { var swap = x0; x0 = x1; x1 = swap; }
            var a = new V(x0, y0, z0); var c = new V(x1, y0, z0);
            var d = new V(x1, y1, z0); var e = new V(x0, y1, z0);
            var f = new V(x0, y0, z1); var h = new V(x1, y0, z1);
            var i = new V(x1, y1, z1); var j = new V(x0, y1, z1);

            float u = b.U, tv = b.V;
            // Column layout for depth d and width w: the two faces at constant y take u1..u2 and
            // u2..u3 over v..v1, and the four sides take u..u1, u1..u2, u2..u4 and u4..u5 over
            // v1..v2. For an 8×8×8 box at U=0, V=0, this gives 8..16 and 16..24 on top, and 0..8,
            // 8..16, 16..24 and 24..32 below.
            float u1 = u + s[5], u2 = u1 + s[3], u3 = u2 + s[3], u4 = u2 + s[5], u5 = u4 + s[3];
            float v1 = tv + s[5], v2 = v1 + s[4];
            Face(g, h, f, a, c, u1, tv, u2, v1, tw, th, alpha, b.Mirror);
            // This face is passed v1 then tv, so its texture is flipped vertically compared with
            // the other constant-y face.
            Face(g, d, e, j, i, u2, v1, u3, tv, tw, th, alpha, b.Mirror);
            Face(g, a, f, j, e, u, v1, u1, v2, tw, th, alpha, b.Mirror);
            Face(g, c, a, e, d, u1, v1, u2, v2, tw, th, alpha, b.Mirror);
            Face(g, h, c, d, i, u2, v1, u4, v2, tw, th, alpha, b.Mirror);
            Face(g, f, h, i, j, u4, v1, u5, v2, tw, th, alpha, b.Mirror);
        }

        private struct V
        {
            internal float X;
            internal float Y;
            internal float Z;
            internal V(float x, float y, float z) { X = x; Y = y; Z = z; }
            /// <summary>
            /// Returns the point reached from a by moving u along a→b and v along a→c; on a
            /// rectangular face this lands exactly on the surface.
            /// </summary>
            internal static V At(V a, V b, V c, float u, float v)
            {
                return new V(a.X + (b.X - a.X) * u + (c.X - a.X) * v,
                    a.Y + (b.Y - a.Y) * u + (c.Y - a.Y) * v,
                    a.Z + (b.Z - a.Z) * u + (c.Z - a.Z) * v);
            }
        }

        private static bool Visible(bool[] alpha, int width, int height, float u, float v)
        {
            if (alpha == null) return true;
            // Clamping keeps samples on the edge of the texture inside the image.
            int x = Math.Max(0, Math.Min(width - 1, (int)Math.Floor(u)));
            int y = Math.Max(0, Math.Min(height - 1, (int)Math.Floor(v)));
            // v counts from the top of the texture while the alpha rows run bottom first, so the
            // row index is flipped.
            return alpha[(height - 1 - y) * width + x];
        }

        private static void Face(PixelGeometry g, V p0, V p1, V p2, V p3, float u0, float v0, float u1, float v1,
            int width, int height, bool[] alpha, bool mirror)
        {
            // There is one cell per texel, and Ceiling covers fractional spans. A face with no
            // width or height emits nothing.
            int cellsX = (int)Math.Ceiling(Math.Abs(u1 - u0)), cellsY = (int)Math.Ceiling(Math.Abs(v1 - v0));
            if (cellsX == 0 || cellsY == 0) return;
            bool allVisible = true;
            // Samples texel centres and stops at the first transparent one.
            for (int y = 0; y < cellsY && allVisible; y++)
                for (int x = 0; x < cellsX; x++)
                    if (!Visible(alpha, width, height, u0 + (x + .5f) / cellsX * (u1 - u0), v0 + (y + .5f) / cellsY * (v1 - v0)))
                    { allVisible = false; break; }
            if (allVisible)
            {
                Quad(g, p0, p1, p2, p3, u0, v0, u1, v1, width, height, mirror);
                return;
            }
            for (int y = 0; y < cellsY; y++)
                for (int x = 0; x < cellsX; x++)
                {
                    // Opaque cells are merged into runs along a row only; rows are never merged
                    // with each other.
                    if (!Visible(alpha, width, height, u0 + (x + .5f) / cellsX * (u1 - u0), v0 + (y + .5f) / cellsY * (v1 - v0))) continue;
                    int start = x;
                    // Greedy meshing keeps long solid faces from becoming a dense grid of quads.
                    while (x + 1 < cellsX && Visible(alpha, width, height, u0 + (x + 1.5f) / cellsX * (u1 - u0), v0 + (y + .5f) / cellsY * (v1 - v0))) x++;
                    float s0 = (float)start / cellsX, s1 = (float)(x + 1) / cellsX;
                    float t0 = (float)y / cellsY, t1 = (float)(y + 1) / cellsY;
                    // The full quad's corner p1 carries (u0,v0). Measuring s toward p0 and t
                    // toward p2 therefore keeps each sub-quad's corners in the same order as the
                    // UVs passed to Quad.
                    Quad(g, V.At(p1, p0, p2, s1, t0), V.At(p1, p0, p2, s0, t0), V.At(p1, p0, p2, s0, t1), V.At(p1, p0, p2, s1, t1),
                        u0 + s0 * (u1 - u0), v0 + t0 * (v1 - v0), u0 + s1 * (u1 - u0), v0 + t1 * (v1 - v0), width, height, mirror, true);
                }
        }

        private static void Quad(PixelGeometry g, V a, V b, V c, V d, float u0, float v0, float u1, float v1,
            int w, int h, bool reverse, bool twoSided = false)
        {
            int start = g.Vertices.Count;
            // Dividing by 16 converts texels to world units, and v becomes 1 - v/h because Unity's
            // texture origin is at the bottom.
            g.Vertices.Add(new PixelVertex(a.X/16, -a.Y/16, -a.Z/16, u1/w, 1-v0/h));
            g.Vertices.Add(new PixelVertex(b.X/16, -b.Y/16, -b.Z/16, u0/w, 1-v0/h));
            g.Vertices.Add(new PixelVertex(c.X/16, -c.Y/16, -c.Z/16, u0/w, 1-v1/h));
            g.Vertices.Add(new PixelVertex(d.X/16, -d.Y/16, -d.Z/16, u1/w, 1-v1/h));
            // reverse selects the opposite triangle winding for mirrored boxes.
            g.Front.AddRange(reverse ? new[] { start, start + 2, start + 1, start, start + 3, start + 2 } :
                new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            if (twoSided)
            {
                // The back-facing triangles get their own copies of the four vertices, wound
                // opposite to the front ones.
                for (int i = 0; i < 4; i++)
                    g.Vertices.Add(g.Vertices[start + i]);
                start += 4;
                g.Front.AddRange(reverse ? new[] { start, start + 1, start + 2, start, start + 2, start + 3 } :
                    new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
            }
        }
    }
}
