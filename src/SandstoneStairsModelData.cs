/*
 * Raw geometry for the two stair variants: collider boxes read by SandstoneStairsAssets.SetPose
 * and quad tables read by SandstoneStairsGeometry.Build.
 */
using UnityEngine;

namespace MineKnuckle
{
    internal static class SandstoneStairsModelData
    {
        /// <summary>
        /// Each box is min x, y, z followed by max x, y, z in sixteenths of the block. The straight
        /// variant has a full slab 8 high, plus an upper block covering x 8..16 across the full z
        /// range. SetPose places that upper block at center (0.25,0.25,0) with size (0.5,0.5,1).
        /// </summary>
        internal static readonly float[][] StraightBoxes={
        new float[]{0,0,0,16,8,16},new float[]{8,8,0,16,16,16}};
/// <summary>
/// Eleven quads of 20 floats, each holding four vertices with a position in -0.5..0.5 followed by u
/// and v in 0..1. The first row's first vertex is (-0.5,-0.5,0.5) with uv (0.25015625,0.999375).
/// Vertex order sets the winding of the triangles Build makes.
/// </summary>
internal static readonly float[][] StraightFaces={
        new float[]{-0.5f,-0.5f,0.5f,0.25015625f,0.999375f,-0.5f,-0.5f,-0.5f,0.25015625f,0.000625f,0.5f,-0.5f,-0.5f,0.49984375f,0.000625f,0.5f,-0.5f,0.5f,0.49984375f,0.999375f},
        new float[]{-0.5f,0f,-0.5f,0.00015625f,0.999375f,-0.5f,0f,0.5f,0.00015625f,0.000625f,0.5f,0f,0.5f,0.24984375f,0.000625f,0.5f,0f,-0.5f,0.24984375f,0.999375f},
        new float[]{0.5f,0f,-0.5f,0.5001562f,0.5f,0.5f,-0.5f,-0.5f,0.5001562f,0.000625f,-0.5f,-0.5f,-0.5f,0.7498438f,0.000625f,-0.5f,0f,-0.5f,0.7498438f,0.5f},
        new float[]{-0.5f,0f,0.5f,0.5001562f,0.5f,-0.5f,-0.5f,0.5f,0.5001562f,0.000625f,0.5f,-0.5f,0.5f,0.7498438f,0.000625f,0.5f,0f,0.5f,0.7498438f,0.5f},
        new float[]{-0.5f,0f,-0.5f,0.7501562f,0.5f,-0.5f,-0.5f,-0.5f,0.7501562f,0.000625f,-0.5f,-0.5f,0.5f,0.9998438f,0.000625f,-0.5f,0f,0.5f,0.9998438f,0.5f},
        new float[]{0.5f,0f,0.5f,0.7501562f,0.5f,0.5f,-0.5f,0.5f,0.7501562f,0.000625f,0.5f,-0.5f,-0.5f,0.9998438f,0.000625f,0.5f,0f,-0.5f,0.9998438f,0.5f},
        new float[]{0f,0.5f,-0.5f,0.125f,0.999375f,0f,0.5f,0.5f,0.125f,0.000625f,0.5f,0.5f,0.5f,0.24984375f,0.000625f,0.5f,0.5f,-0.5f,0.24984375f,0.999375f},
        new float[]{0.5f,0.5f,-0.5f,0.5001562f,0.999375f,0.5f,0f,-0.5f,0.5001562f,0.5f,0f,0f,-0.5f,0.625f,0.5f,0f,0.5f,-0.5f,0.625f,0.999375f},
        new float[]{0f,0.5f,0.5f,0.625f,0.999375f,0f,0f,0.5f,0.625f,0.5f,0.5f,0f,0.5f,0.7498438f,0.5f,0.5f,0.5f,0.5f,0.7498438f,0.999375f},
        new float[]{0f,0.5f,-0.5f,0.7501562f,0.999375f,0f,0f,-0.5f,0.7501562f,0.5f,0f,0f,0.5f,0.9998438f,0.5f,0f,0.5f,0.5f,0.9998438f,0.999375f},
        new float[]{0.5f,0.5f,0.5f,0.7501562f,0.999375f,0.5f,0f,0.5f,0.7501562f,0.5f,0.5f,0f,-0.5f,0.9998438f,0.5f,0.5f,0.5f,-0.5f,0.9998438f,0.999375f}};
/// <summary>
/// Same slab as the straight variant, but the upper block is also limited to z 8..16. SetPose
/// therefore gives it center (0.25,0.25,0.25) and size 0.5 on every axis.
/// </summary>
internal static readonly float[][] OuterBoxes={
        new float[]{0,0,0,16,8,16},new float[]{8,8,8,16,16,16}};
/// <summary>
/// Also eleven quads. The first six rows match StraightFaces and lie at y from -0.5 to 0. The
/// remaining five keep z within 0..0.5, matching the narrower upper box.
/// </summary>
internal static readonly float[][] OuterFaces={
        new float[]{-0.5f,-0.5f,0.5f,0.25015625f,0.999375f,-0.5f,-0.5f,-0.5f,0.25015625f,0.000625f,0.5f,-0.5f,-0.5f,0.49984375f,0.000625f,0.5f,-0.5f,0.5f,0.49984375f,0.999375f},
        new float[]{-0.5f,0f,-0.5f,0.00015625f,0.999375f,-0.5f,0f,0.5f,0.00015625f,0.000625f,0.5f,0f,0.5f,0.24984375f,0.000625f,0.5f,0f,-0.5f,0.24984375f,0.999375f},
        new float[]{0.5f,0f,-0.5f,0.5001562f,0.5f,0.5f,-0.5f,-0.5f,0.5001562f,0.000625f,-0.5f,-0.5f,-0.5f,0.7498438f,0.000625f,-0.5f,0f,-0.5f,0.7498438f,0.5f},
        new float[]{-0.5f,0f,0.5f,0.5001562f,0.5f,-0.5f,-0.5f,0.5f,0.5001562f,0.000625f,0.5f,-0.5f,0.5f,0.7498438f,0.000625f,0.5f,0f,0.5f,0.7498438f,0.5f},
        new float[]{-0.5f,0f,-0.5f,0.7501562f,0.5f,-0.5f,-0.5f,-0.5f,0.7501562f,0.000625f,-0.5f,-0.5f,0.5f,0.9998438f,0.000625f,-0.5f,0f,0.5f,0.9998438f,0.5f},
        new float[]{0.5f,0f,0.5f,0.7501562f,0.5f,0.5f,-0.5f,0.5f,0.7501562f,0.000625f,0.5f,-0.5f,-0.5f,0.9998438f,0.000625f,0.5f,0f,-0.5f,0.9998438f,0.5f},
        new float[]{0f,0.5f,0f,0.125f,0.5f,0f,0.5f,0.5f,0.125f,0.000625f,0.5f,0.5f,0.5f,0.24984375f,0.000625f,0.5f,0.5f,0f,0.24984375f,0.5f},
        new float[]{0.5f,0.5f,0f,0.5001562f,0.999375f,0.5f,0f,0f,0.5001562f,0.5f,0f,0f,0f,0.625f,0.5f,0f,0.5f,0f,0.625f,0.999375f},
        new float[]{0f,0.5f,0.5f,0.625f,0.999375f,0f,0f,0.5f,0.625f,0.5f,0.5f,0f,0.5f,0.7498438f,0.5f,0.5f,0.5f,0.5f,0.7498438f,0.999375f},
        new float[]{0f,0.5f,0f,0.875f,0.999375f,0f,0f,0f,0.875f,0.5f,0f,0f,0.5f,0.9998438f,0.5f,0f,0.5f,0.5f,0.9998438f,0.999375f},
        new float[]{0.5f,0.5f,0.5f,0.7501562f,0.999375f,0.5f,0f,0.5f,0.7501562f,0.5f,0.5f,0f,0f,0.875f,0.5f,0.5f,0.5f,0f,0.875f,0.999375f}};

    }
}
