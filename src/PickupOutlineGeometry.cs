/*
 * Builds an outline shell for a mesh. Expand pushes every vertex outward along the average of the
 * distinct normals found at its exact position, so vertices that are split at seams stay together.
 * Reverse copies a triangle list with opposite winding and shifted indices, so the shell can use
 * vertices appended after the originals.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle {
    internal static class PickupOutlineGeometry {
        internal const float NativeThickness = 0.01f;
        internal const float Thickness = 0.014f;
        internal static Vector3[] Expand(Vector3[] vertices, Vector3[] normals, float thickness = Thickness) {
            // Vertices are grouped by exact position. Each group keeps a set of distinct normals,
            // so a repeated normal counts once. The three split vertices at a cube corner
            // therefore get one shared offset.
            var normalsByPosition = new Dictionary<Vector3, HashSet<Vector3>>();
            for (int v = 0; v < vertices.Length; v++) {
                if (!normalsByPosition.TryGetValue(vertices[v], out HashSet<Vector3> values)) {
                    values = new HashSet<Vector3>();
                    normalsByPosition.Add(vertices[v], values);
                }
                values.Add(normals[v]);
            }

            var offsets = new Dictionary<Vector3, Vector3>();
            foreach (KeyValuePair<Vector3, HashSet<Vector3>> pair in normalsByPosition) {
                Vector3 sum = Vector3.zero;
                foreach (Vector3 normal in pair.Value) sum += normal;
                // Example: normals (1,0,0) and (0,1,0) sum to (1,1,0), which normalizes to about
                // (0.707,0.707,0) and is then scaled by thickness. If the normals cancel to zero,
                // the offset is zero and the vertex stays put.
                offsets.Add(pair.Key, sum.normalized * thickness);
            }
            var result = new Vector3[vertices.Length];
            for (int v = 0; v < result.Length; v++) result[v] = vertices[v] + offsets[vertices[v]];
            return result;
        }

        internal static int[] Reverse(int[] triangles, int vertexOffset) {
            var result = new int[triangles.Length];
            for (int t = 0; t < triangles.Length; t += 3) {
                result[t] = triangles[t] + vertexOffset;
                // Swapping the second and third index reverses each triangle's winding. The input
                // length is read in steps of three.
                result[t + 1] = triangles[t + 2] + vertexOffset;
                result[t + 2] = triangles[t + 1] + vertexOffset;
            }
            return result;
        }
    }
}
