/*
 * Builds pixel-based geometry for two decorative blocks: the dragon egg as a stack of boxes from
 * EggBoxes, and a bottom slab made by squashing the standard cube.
 */
namespace MineKnuckle
{
    internal static class DecorBlockGeometry
    {
        // Dragon egg boxes in pixels: min x,y,z, max x,y,z, then the V range.
        internal static readonly float[][] EggBoxes=new float[][]
        {
            new float[]{6,15,6,10,16,10,6,10},
            new float[]{5,14,5,11,15,11,5,11},
            new float[]{5,13,5,11,14,11,4,12},
            new float[]{3,11,3,13,13,13,3,13},
            new float[]{2,8,2,14,11,14,2,14},
            new float[]{1,3,1,15,8,15,1,15},
            new float[]{2,1,2,14,3,14,2,14},
            new float[]{3,0,3,13,1,13,3,13}
        };

        internal static PixelGeometry DragonEgg()
        {
            PixelGeometry geometry=new PixelGeometry();
            foreach(float[] b in EggBoxes)
            {
                // Pixel coordinates become block units centred on the origin, with sizes as
                // half-extents. The first row's x 6..10 gives centre 0 and half-size 0.125, and
                // its y 15..16 gives centre 0.46875 and half-size 0.03125.
                float x=(b[0]+b[3])/32f-.5f;
                float y=(b[1]+b[4])/32f-.5f;
                float z=(b[2]+b[5])/32f-.5f;
                float sx=(b[3]-b[0])/32f,sy=(b[4]-b[1])/32f,sz=(b[5]-b[2])/32f;
                float v0=b[6]/16f,v1=b[7]/16f,bottom=1f-b[4]/16f,top=1f-b[1]/16f;
                // Six quads per box, top and bottom first, then the four sides; the side faces
                // take their texture rows from one minus the box's pixel heights over 16.
                geometry.Quad(x,y+sy,z,sx,0,0,0,0,-sz,v1,1-v1,v0,1-v0);
                geometry.Quad(x,y-sy,z,sx,0,0,0,0,sz,v1,1-v1,v0,1-v0);
                geometry.Quad(x,y,z+sz,sx,0,0,0,sy,0,v1,top,v0,bottom);
                geometry.Quad(x,y,z-sz,-sx,0,0,0,sy,0,v1,top,v0,bottom);
                geometry.Quad(x+sx,y,z,0,0,-sz,0,sy,0,v1,top,v0,bottom);
                geometry.Quad(x-sx,y,z,0,0,sz,0,sy,0,v1,top,v0,bottom);
            }
            return geometry;
        }

        internal static PixelGeometry Slab()
        {
            PixelGeometry geometry=PixelGeometry.Cube();
            for (int i=0;i<geometry.Vertices.Count;i++)
            {
                PixelVertex v=geometry.Vertices[i];
                // Halves and lowers each vertex: Y 0.5 becomes 0 and Y -0.5 stays -0.5, so the
                // bottom face keeps its place.
                v.Y=v.Y*.5f-.25f;
                if(i>=8) v.V*=.5f; // sample the bottom half of the Minecraft texture
                geometry.Vertices[i]=v;
            }
            return geometry;
        }
    }
}
