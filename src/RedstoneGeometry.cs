/*
 * Builds a torch mesh from a 16 by 16 opacity mask by copying the flat sprite four times around
 * the vertical axis, then adding two more quads.
 */
namespace MineKnuckle
{
    internal static class RedstoneGeometry
    {
        internal static PixelGeometry Torch(bool[] opaque)
        {
            PixelGeometry normal=PixelGeometry.Flat(opaque,16,16);
            PixelGeometry result=new PixelGeometry();
            for(int face=0; face<4; face++)
            {
                int first=result.Vertices.Count;
                foreach(PixelVertex source in normal.Vertices)
                {
                    // Faces 0 and 1 sit at z = ±0.0625 (1/16), and face 1 is mirrored in x. Faces
                    // 2 and 3 sit at x = ±0.0625 with the sprite's X moved onto z, so X = 0.2 on
                    // face 2 lands at (0.0625, Y, -0.2).
                    float x=face==0?source.X:face==1?-source.X:face==2?0.0625f:-0.0625f;
                    float z=face==0?0.0625f:face==1?-0.0625f:face==2?-source.X:source.X;
                    result.Vertices.Add(new PixelVertex(x,source.Y,z,source.U,source.V));
                }
                // Front indices are offset by first so each copy refers to its own vertices.
                foreach(int index in normal.Front) result.Front.Add(first+index);
            }
            // Minecraft redstone_torch model uses uv 0,0,16,16 => px ranges [7,9].
            result.Quad(0f,0.125f,0f,0.0625f,0f, 0f,0f,0f,-0.0625f, 0.4375f,0.5f,0.5625f,0.625f);
            result.Quad(0f,-0.5f,0f,0.0625f,0f, 0f,0f,0f,0.0625f, 0.4375f,0.0625f,0.5625f,0.1875f);
            return result;
        }
    }
}
