/*
 * Gives sandstone stair objects a cached mesh, a rotation and matching box colliders. Configure
 * must run first to attach SandstoneStairsState and its two colliders. SetPose then rotates the
 * object, swaps the shared mesh and reshapes the colliders from the box table, and it can be
 * called again to change the pose.
 */
using HarmonyLib;
using System;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Steamworks;

namespace MineKnuckle
{
    internal static class SandstoneStairsAssets
    {
        /// <summary>
        /// Each variant is built on first request and then shared by every stair that uses it.
        /// </summary>
        private static Mesh straight;
        private static Mesh outer;
        internal static Mesh Mesh(bool outerCorner = false)
        {
            if(outerCorner)
            {
                if(outer==null) outer=ToolAssets.MakeMesh(SandstoneStairsGeometry.Build(true),
                    "Minecraft outer sandstone stairs",false);
                return outer;
            }
            if(straight==null) straight=ToolAssets.MakeMesh(SandstoneStairsGeometry.Build(false),
                "Minecraft sandstone stairs",false);
            return straight;
        }
        internal static void Configure(GameObject obj,BoxCollider defaultBox)
        {
            SandstoneStairsState state=obj.GetComponent<SandstoneStairsState>()??
                obj.AddComponent<SandstoneStairsState>();
            // Shapes is created only once, so later Configure calls reuse the colliders and do not
            // need defaultBox. Both box tables hold two boxes, matching these two colliders.
            if(state.Shapes==null)
            {
                if(defaultBox==null) throw new ArgumentException("Sandstone stairs require a base collider.");
                state.Shapes=new[]{defaultBox,obj.AddComponent<BoxCollider>()};
            }
            // A newly added state starts at zero turns with the straight shape.
            SetPose(obj,state.QuarterTurns,state.OuterCorner);
        }
        internal static void SetPose(GameObject obj,int quarterTurns,bool outerCorner)
        {
            SandstoneStairsState state=obj.GetComponent<SandstoneStairsState>();
            // The object also needs a MeshFilter, because the next steps assign its sharedMesh.
            if(state==null || state.Shapes==null) throw new InvalidOperationException("Sandstone stair shape was not initialized.");
            // Wraps any integer into 0..3, so -1 becomes 3 and 5 becomes 1.
            state.QuarterTurns=((quarterTurns%4)+4)%4;
            state.OuterCorner=outerCorner;
            obj.GetComponent<MeshFilter>().sharedMesh=Mesh(outerCorner);
            obj.transform.localRotation=Quaternion.Euler(0f,90f*state.QuarterTurns,0f);
            float[][] boxes=outerCorner?SandstoneStairsModelData.OuterBoxes:
                SandstoneStairsModelData.StraightBoxes;
            for(int index=0; index<boxes.Length; index++)
            {
                float[] box=boxes[index];
                // Boxes are in sixteenths measured from a corner, and the result is recentered on
                // the object. For {0,0,0,16,8,16}, the center is (0,-0.25,0) and the size is
                // (1,0.5,1).
                state.Shapes[index].center=new Vector3((box[0]+box[3])/32f-.5f,
                    (box[1]+box[4])/32f-.5f,(box[2]+box[5])/32f-.5f);
                state.Shapes[index].size=new Vector3((box[3]-box[0])/16f,
                    (box[4]-box[1])/16f,(box[5]-box[2])/16f);
                state.Shapes[index].isTrigger=false;
                state.Shapes[index].enabled=true;
            }
        }
    }

}
