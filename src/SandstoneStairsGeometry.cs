/*
 * Turns the flat face tables into PixelGeometry, reading each 20-float row as one quad of four
 * vertices given as x, y, z, u, v.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    internal static class SandstoneStairsGeometry
    {
        internal static PixelGeometry Build(bool outerCorner)
        {
            var result=new PixelGeometry();
            var faces=outerCorner?SandstoneStairsModelData.OuterFaces:SandstoneStairsModelData.StraightFaces;
            foreach(float[] face in faces)
            {
                int first=result.Vertices.Count;
                for(int index=0; index<4; index++)
                {
                    int offset=index*5;
                    result.Vertices.Add(new PixelVertex(face[offset],face[offset+1],face[offset+2],
                        face[offset+3],face[offset+4]));
                }
                // Two triangles per quad, (0,1,2) and (0,2,3), offset by first so they use only
                // this quad's vertices.
                result.Front.AddRange(new[]{first,first+1,first+2,first,first+2,first+3});
            }
            return result;
        }
    }

    /// <summary>
    /// Per-object pose: the colliders from Configure, the turn count (0..3 after SetPose) and the
    /// corner flag.
    /// </summary>
    public sealed class SandstoneStairsState : MonoBehaviour { internal BoxCollider[] Shapes; internal int QuarterTurns; internal bool OuterCorner; }

}
