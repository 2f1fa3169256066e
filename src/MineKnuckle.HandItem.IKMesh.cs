/*
 * Transforms a TridentGeometry by a HandPose, then clips every triangle against the plane z = Near
 * and fan-triangulates what is left into Vertices and Triangles. Each Build clears both output
 * lists before filling them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    internal sealed class HandMeshClip
    {
        internal const float Near = 0.05f;
        private readonly TridentVertex[] transformed = new TridentVertex[120];
        /// <summary>
        /// Clipping a triangle against one plane leaves at most four corners.
        /// </summary>
        private readonly TridentVertex[] polygon = new TridentVertex[4];
        internal readonly List<TridentVertex> Vertices = new List<TridentVertex>(240);
        internal readonly List<int> Triangles = new List<int>(360);

        internal void Build(TridentGeometry source, HandPose pose)
        {
            Vertices.Clear(); Triangles.Clear();
            for (int i = 0; i < source.Vertices.Count; i++)
            {
                TridentVertex v = source.Vertices[i];
                ToolPoint p = pose.Transform(new ToolPoint(v.X, v.Y, v.Z));
                transformed[i] = new TridentVertex(p.X, p.Y, p.Z, v.U, v.V);
            }
            for (int i = 0; i < source.Triangles.Count; i += 3)
            {
                // Starting from the last corner makes the loop visit each edge (a, b) exactly
                // once, closing the triangle.
                int n = 0; TridentVertex a = transformed[source.Triangles[i + 2]];
                for (int k = 0; k < 3; k++)
                {
                    TridentVertex b = transformed[source.Triangles[i + k]];
                    bool insideA = a.Z >= Near, insideB = b.Z >= Near;
                    if (insideA != insideB)
                    {
                        // f is the share of edge a→b where z reaches Near; for a.Z = 0.01 and b.Z
                        // = 0.09, f = 0.5, and UV is blended by the same share.
                        float f = (Near - a.Z) / (b.Z - a.Z);
                        polygon[n++] = new TridentVertex(a.X + (b.X - a.X) * f,
                            a.Y + (b.Y - a.Y) * f, Near, a.U + (b.U - a.U) * f, a.V + (b.V - a.V) * f);
                    }
                    if (insideB) polygon[n++] = b;
                    a = b;
                }
                int start = Vertices.Count;
                for (int k = 0; k < n; k++) Vertices.Add(polygon[k]);
                // A fan from the first corner: three corners give one triangle, four give two, and
                // a triangle entirely in front of Near gives none.
                for (int k = 1; k < n - 1; k++)
                { Triangles.Add(start); Triangles.Add(start + k); Triangles.Add(start + k + 1); }
            }
        }
    }
}
