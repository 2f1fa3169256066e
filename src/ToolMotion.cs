/*
 * Computes the held tool's rigid pose for a swing phase and projects its points to screen space
 * using plain floats. Pose samples ToolSwing, tilts the unit axes by a fixed item rotation and
 * then by the sampled arm rotations. ToolRigidPose.Transform then maps model points through those
 * axes, scaled by ModelScale.
 */
using System;
namespace MineKnuckle{
struct ToolPoint{internal float X,Y,Z;internal ToolPoint(float x,float y,float z){X=x;Y=y;Z=z;}public static ToolPoint operator+(ToolPoint a,ToolPoint b){return new ToolPoint(a.X+b.X,a.Y+b.Y,a.Z+b.Z);}public static ToolPoint operator*(ToolPoint a,float b){return new ToolPoint(a.X*b,a.Y*b,a.Z*b);}}
struct ToolRigidPose{internal ToolPoint XAxis,YAxis,ZAxis,Origin;internal ToolPoint Transform(ToolPoint p){return Origin+(XAxis*p.X+YAxis*p.Y+ZAxis*p.Z)*ToolMotion.ModelScale;}}
static class ToolMotion{
internal const float ModelScale=.68f,TanHalfFov=.70020753f;
/// <summary>
/// The x offset is mirrored by side, so side -1 gives x = -0.070625.
/// </summary>
internal static ToolRigidPose Pose(float phase,int side){return Pose(phase,side,new ToolPoint(side*1.13f/16f,.2f,-.070625f));}
/// <summary>
/// The phase is scaled by .3 before sampling. The origin is the arm-rotated translation plus the
/// sampled offset.
/// </summary>
internal static ToolRigidPose Pose(float phase,int side,ToolPoint itemTranslation){var s=ToolSwing.Sample(phase*.3f,side);return new ToolRigidPose{XAxis=Arm(Item(new ToolPoint(1f,0f,0f)),s),YAxis=Arm(Item(new ToolPoint(0f,1f,0f)),s),ZAxis=Arm(Item(new ToolPoint(0f,0f,1f)),s),Origin=Arm(itemTranslation,s)+new ToolPoint(s.X,s.Y,s.Z)};}
static ToolPoint Item(ToolPoint p){return Rotate(Rotate(p,25f,2),90f,1);}
/// <summary>
/// Applied innermost first: YawAfter about Y, then Pitch about X, Roll about Z, and finally
/// YawBefore about Y.
/// </summary>
static ToolPoint Arm(ToolPoint p,SwingPose s){return Rotate(Rotate(Rotate(Rotate(p,s.YawAfter,1),s.Pitch,0),s.Roll,2),s.YawBefore,1);}
/// <summary>
/// Axis 0 is X, 1 is Y, and any other value is Z.
/// </summary>
static ToolPoint Rotate(ToolPoint p,float degrees,int axis){var a=degrees*Math.PI/180.0;var c=(float)Math.Cos(a);var sn=(float)Math.Sin(a);if(axis==0)return new ToolPoint(p.X,c*p.Y-sn*p.Z,sn*p.Y+c*p.Z);if(axis==1)return new ToolPoint(c*p.X+sn*p.Z,p.Y,-sn*p.X+c*p.Z);return new ToolPoint(c*p.X-sn*p.Y,sn*p.X+c*p.Y,p.Z);}
}
/// <summary>
/// SafeDepthScale is at least 1: near .3 gives 1.4, near .1 gives 1. In perspective mode the screen
/// coordinates are multiplied by the scaled depth.
/// </summary>
struct ToolProjection{internal float Width,Height,CenterX,CenterY,Aspect,DepthScale;internal bool Orthographic;internal static float SafeDepthScale(float near){return Math.Max(1f,(near+.05f)/.25f);}internal ToolPoint Project(ToolPoint p){var z=p.Z*DepthScale;var x=p.X/(p.Z*2f*ToolMotion.TanHalfFov*Aspect);var y=p.Y/(p.Z*2f*ToolMotion.TanHalfFov);var divisor=Orthographic?1f:z;return new ToolPoint((CenterX+x*Width)*divisor,(CenterY+y*Height)*divisor,z);}}
}
