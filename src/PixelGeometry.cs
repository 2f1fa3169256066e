/*
 * Builds meshes from axis-aligned quads kept in plain lists: vertices carry position and UV, and
 * triangle indices are split into Front and Sides. Cube makes a textured unit cube. Extrude turns
 * an opacity mask into a per-pixel slab. Flat merges horizontal pixel runs into double-sided
 * quads. Fire, FireWall and FireCeiling bend Flat's output into position, and Cracks lays merged
 * runs on all six cube faces. Masks are row-major with index y * width + x.
 */
using System.Collections.Generic;
using UnityEngine;
using Rewired;

namespace MineKnuckle {
    internal struct PixelVertex {
        internal float X, Y, Z, U, V;
        internal PixelVertex(float x, float y, float z, float u, float v) {
            X = x;
            Y = y;
            Z = z;
            U = u;
            V = v;
        }
    }

    internal sealed class PixelGeometry {
        internal readonly List<PixelVertex> Vertices = new List<PixelVertex>();
        internal readonly List<int> Front = new List<int>();
        internal readonly List<int> Sides = new List<int>();

        /// <summary>
        /// c is the quad's center, and u and v are half-extent vectors. The corners go c-u-v,
        /// c+u-v, c+u+v, c-u+v with UVs (u0,v0) to (u1,v1), and the triangles are 0-1-2 and 0-2-3.
        /// With edge set, the indices go to Sides instead of Front.
        /// </summary>
        internal void Quad(float cx, float cy, float cz, float ux, float uy, float uz,
                           float vx, float vy, float vz,
                           float u0, float v0, float u1, float v1, bool edge = false) {
            int i = Vertices.Count;
            Vertices.Add(new PixelVertex { X = cx - ux - vx, Y = cy - uy - vy, Z = cz - uz - vz, U = u0, V = v0 });
            Vertices.Add(new PixelVertex { X = cx + ux - vx, Y = cy + uy - vy, Z = cz + uz - vz, U = u1, V = v0 });
            Vertices.Add(new PixelVertex { X = cx + ux + vx, Y = cy + uy + vy, Z = cz + uz + vz, U = u1, V = v1 });
            Vertices.Add(new PixelVertex { X = cx - ux + vx, Y = cy - uy + vy, Z = cz - uz + vz, U = u0, V = v1 });
            (edge ? Sides : Front).AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }

        internal static PixelGeometry Cube() {
            var result = new PixelGeometry();
            // Each row holds a face center (first three values), a u axis, a v axis and, last, a
            // band index into the texture.
            var sides = new[] {
                new[] { 0f, 1f, 0f, 1f, 0f, 0f, 0f, 0f, -1f, 0f },
                new[] { 0f, -1f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 1f },
                new[] { 0f, 0f, 1f, 1f, 0f, 0f, 0f, 1f, 0f, 2f },
                new[] { 0f, 0f, -1f, -1f, 0f, 0f, 0f, 1f, 0f, 2f },
                new[] { 1f, 0f, 0f, 0f, 0f, -1f, 0f, 1f, 0f, 3f },
                new[] { -1f, 0f, 0f, 0f, 0f, 1f, 0f, 1f, 0f, 3f }
            };
            foreach (float[] s in sides) {
                // The band index picks a 16-pixel band of a 64-pixel span, inset by 0.01 pixel.
                // For example, band 2 gives 32.01/64 to 47.99/64. These values are passed as the U
                // range in reverse order, while V spans .001 to .999.
                float v0 = (s[9] * 16f + 0.01f) / 64f;
                float v1 = (s[9] * 16f + 15.99f) / 64f;
                result.Quad(s[0] * .5f, s[1] * .5f, s[2] * .5f, s[3] * .5f, s[4] * .5f, s[5] * .5f,
                    s[6] * .5f, s[7] * .5f, s[8] * .5f, v1, .001f, v0, .999f, false);
            }
            return result;
        }

        internal static PixelGeometry Extrude(bool[] opaque, int width, int height, float depth) {
            var result = new PixelGeometry();
            // pw and ph are half a pixel in unit space, and half is half the slab depth.
            float pw = .5f / width, ph = .5f / height, half = depth * .5f;
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) {
                if (!opaque[y * width + x]) continue;
                // Every face of a pixel samples the pixel's center UV, so each cell renders as one
                // flat color.
                float u = (x + .5f) / width, v = (y + .5f) / height;
                float cx = u - .5f, cy = v - .5f;
                result.Quad(cx, cy, half, pw, 0, 0, 0, ph, 0, u, v, u, v, false);
                // The back face sits at -half with its u axis negated, which flips its facing.
                result.Quad(cx, cy, -half, -pw, 0, 0, 0, ph, 0, u, v, u, v, false);
                // Side walls are emitted only where the neighbor is transparent or outside the
                // image, so no faces are built between solid pixels.
                if (x == 0 || !opaque[y * width + x - 1])
                    result.Quad(cx - pw, cy, 0, 0, 0, half, 0, ph, 0, u, v, u, v, true);
                if (x == width - 1 || !opaque[y * width + x + 1])
                    result.Quad(cx + pw, cy, 0, 0, 0, -half, 0, ph, 0, u, v, u, v, true);
                if (y == 0 || !opaque[(y - 1) * width + x])
                    result.Quad(cx, cy - ph, 0, pw, 0, 0, 0, 0, half, u, v, u, v, true);
                if (y == height - 1 || !opaque[(y + 1) * width + x])
                    result.Quad(cx, cy + ph, 0, pw, 0, 0, 0, 0, -half, u, v, u, v, true);
            }
            return result;
        }

        internal static PixelGeometry Flat(bool[] opaque, int width, int height) {
            var result = new PixelGeometry();
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) {
                if (!opaque[y * width + x]) continue;
                int x0 = x, y0 = y;
                while (x + 1 < width && opaque[y * width + x + 1]) x++;
                float u0 = (float)x0 / width, v0 = (float)y0 / height;
                float u1 = (float)(x + 1) / width, v1 = (float)(y + 1) / height;
                // Maps the run into -0.5..0.5. For example, with width 16 and a run from x 2 to 5,
                // u0 = 0.125 and u1 = 0.375, giving center x -0.25 and half-width 0.125.
                result.Quad((u0 + u1 - 1) * .5f, (v0 + v1 - 1) * .5f, 0, (u1 - u0) * .5f, 0, 0,
                    0, (v1 - v0) * .5f, 0, u0, v0, u1, v1, false);
                int front = result.Vertices.Count - 4;
                // Copies the four vertices just added and indexes them with reversed winding, so
                // the run is visible from both sides.
                for (int i = 0; i < 4; i++) result.Vertices.Add(result.Vertices[front + i]);
                front += 4;
                result.Front.AddRange(new[] { front, front + 2, front + 1, front, front + 3, front + 2 });
            }
            return result;
        }

        internal static PixelGeometry Fire(bool[] opaque, int width, int height, bool side) {
            PixelGeometry flat = Flat(opaque, width, height), result = new PixelGeometry();
            for (int copy = 0; copy < 4; copy++) {
                int first = result.Vertices.Count;
                foreach (PixelVertex source in flat.Vertices) {
                    PixelVertex v = source;
                    // Height is rescaled from 0..1 to 0..1.4. With side set, the plane sits at a
                    // fixed .499375; otherwise its distance shrinks as y rises, and y is raised
                    // slightly.
                    float span = v.X, y = (v.Y + .5f) * 1.4f;
                    float wall = side ? .499375f : .05f - (y - .5f) * 0.41421357f;
                    if (!side) y += 0.41421357f / 20f;
                    // Four copies are placed around the vertical axis, each turned 90 degrees.
                    // span runs along the face, and wall is its distance from the center.
                    switch (copy) {
                        case 0: v.X = span; v.Z = wall; break;
                        case 1: v.X = -span; v.Z = -wall; break;
                        case 2: v.X = wall; v.Z = -span; break;
                        default: v.X = -wall; v.Z = span; break;
                    }
                    v.Y = y;
                    result.Vertices.Add(v);
                }
                // Indices are shifted by this copy's first vertex so they point into the combined
                // list.
                foreach (int i in flat.Front) result.Front.Add(first + i);
            }
            return result;
        }

        internal static PixelGeometry FireWall(bool[] opaque, int width, int height) {
            PixelGeometry flat = Flat(opaque, width, height);
            for (int i = 0; i < flat.Vertices.Count; i++) {
                PixelVertex v = flat.Vertices[i];
                // Stretches the single copy vertically by 1.4 and flattens it onto the plane z =
                // -.499375.
                v.Y = (v.Y + .5f) * 1.4f;
                v.Z = -.499375f;
                flat.Vertices[i] = v;
            }
            return flat;
        }

        internal static PixelGeometry FireCeiling(bool[] opaque, int width, int height) {
            PixelGeometry flat = Flat(opaque, width, height), result = new PixelGeometry();
            // Builds two mirrored copies, for sign -1 and +1. Flat's Y becomes horizontal X, its X
            // becomes Z, and height falls with a slope. For sign 1, X = .5 gives Y = 1, and X =
            // -.5 gives about 0.586.
            for (int sign = -1; sign <= 1; sign += 2) {
                int first = result.Vertices.Count;
                foreach (PixelVertex source in flat.Vertices) {
                    PixelVertex v = source;
                    float span = v.Y;
                    v.X = -span * sign;
                    v.Z = source.X * sign;
                    v.Y = 1f + (v.X - sign * .5f) * sign * 0.41421357f;
                    result.Vertices.Add(v);
                }
                foreach (int i in flat.Front) result.Front.Add(first + i);
            }
            return result;
        }

        internal static PixelGeometry Cracks(bool[] opaque, int width, int height) {
            var result = new PixelGeometry();
            // Every face reuses the same merged runs. x restarts per row because the inner loops
            // reinitialize it.
            for (int face = 0; face < 6; face++) for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) {
                if (!opaque[y * width + x]) continue;
                int x0 = x;
                while (x + 1 < width && opaque[y * width + x + 1]) x++;
                float u0 = (float)x0 / width, v0 = (float)y / height;
                float u1 = (float)(x + 1) / width, v1 = (float)(y + 1) / height;
                float cx = (u0 + u1) * .5f - .5f, cy = (v0 + v1) * .5f - .5f;
                float ux = (u1 - u0) * .5f, vy = (v1 - v0) * .5f;
                switch (face) {
                    case 0: result.Quad(cx, cy, .5f, ux, 0, 0, 0, vy, 0, u0, v0, u1, v1, false); break;
                    // On mirrored faces the center and u axis are negated, so the texture reads
                    // the same way seen from outside.
                    case 1: result.Quad(-cx, cy, -.5f, -ux, 0, 0, 0, vy, 0, u0, v0, u1, v1, false); break;
                    case 2: result.Quad(.5f, cy, -cx, 0, 0, -ux, 0, vy, 0, u0, v0, u1, v1, false); break;
                    case 3: result.Quad(-.5f, cy, cx, 0, 0, ux, 0, vy, 0, u0, v0, u1, v1, false); break;
                    case 4: result.Quad(cx, .5f, -cy, ux, 0, 0, 0, 0, -vy, u0, v0, u1, v1, false); break;
                    default: result.Quad(cx, -.5f, cy, ux, 0, 0, 0, 0, vy, u0, v0, u1, v1, false); break;
                }
            }
            return result;
        }
    }
}
