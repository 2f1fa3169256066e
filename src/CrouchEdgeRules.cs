/*
 * Computes how much of a horizontal move can be kept while a supplied test says the feet stay
 * supported. Limit walks the move in small equal steps. When a full step fails, Axis slides along
 * each axis separately with a binary search, so the player can move along an edge without crossing
 * it.
 */
using System;

namespace MineKnuckle
{
    internal struct EdgeStep
    {
        internal float X;
        internal float Z;
        internal EdgeStep(float x,float z){X=x;Z=z;}
    }

    internal static class CrouchEdgeRules
    {
        private const float Step=.04f;
        /// <summary>
        /// Steps are at most 0.04 long on the larger axis and at most 128 are taken, so a move
        /// longer than 5.12 is covered only for its first 128 steps.
        /// </summary>
        private const int MaximumSteps=128;

        internal static EdgeStep Limit(float x, float z, Func<float,float,bool> supported)
        {
            // Non-finite motion is returned unchanged without calling the test.
            if(float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(z) || float.IsInfinity(z)) return new EdgeStep(x,z);
            float distance=Math.Max(Math.Abs(x),Math.Abs(z));
            if(distance<.000001f) return new EdgeStep(x,z);
            // Example: x 0.1 and z 0.03 give ceil(2.5)=3 steps of 0.0333 and 0.01.
            double steps=Math.Ceiling(distance/Step);
            float dx=(float)(x/steps), dz=(float)(z/steps);
            int count=(int)Math.Min(MaximumSteps,steps);
            float allowX=0f, allowZ=0f;
            for(int i=0;i<count;i++)
            {
                float nextX=allowX+dx, nextZ=allowZ+dz;
                if(supported(nextX,nextZ)) { allowX=nextX; allowZ=nextZ; continue; }
                float beforeX=allowX, beforeZ=allowZ;
                // The axis with the larger step is tried first, then the other from that result,
                // so the motion slides along the blocking edge.
                if(Math.Abs(dx)>=Math.Abs(dz))
                {
                    allowX=Axis(allowX,allowZ,dx,true,supported);
                    allowZ=Axis(allowX,allowZ,dz,false,supported);
                }
                else
                {
                    allowZ=Axis(allowX,allowZ,dz,false,supported);
                    allowX=Axis(allowX,allowZ,dx,true,supported);
                }
                // Stops as soon as a step gains nothing on either axis.
                if(Math.Abs(allowX-beforeX)+Math.Abs(allowZ-beforeZ)<.000001f) break;
            }
            return new EdgeStep(allowX,allowZ);
        }

        private static float Axis(float x,float z,float delta,bool horizontal,Func<float,float,bool> supported)
        {
            float at=horizontal ? x : z;
            if(Math.Abs(delta)<.000001f) return at;
            if(supported(horizontal ? x+delta : x, horizontal ? z : z+delta)) return at+delta;
            // Ten halvings find the largest supported fraction of delta to within 1/1024; if no
            // fraction is supported, low stays 0 and the position does not change.
            float low=0f, high=1f;
            for(int i=0;i<10;i++)
            {
                float middle=(low+high)*.5f;
                float tx=horizontal ? x+delta*middle : x, tz=horizontal ? z : z+delta*middle;
                if(supported(tx,tz)) low=middle; else high=middle;
            }
            return at+delta*low;
        }
    }
}
