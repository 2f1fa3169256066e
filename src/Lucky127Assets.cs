/*
 * Builds and caches meshes for the Lucky127 wither effects: aura shells keyed by string, plus one
 * shared skull cube. Skull creates a renderer object that uses the skull mesh and picks the normal
 * or invulnerable wither material.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle;

internal static class Lucky127Assets {
    private static Mesh skull;
    private static readonly Dictionary<string,Mesh> aura=new();

    /// <summary>
    /// Width and height are used only the first time a key is built. Later calls with the same key
    /// return the cached mesh.
    /// </summary>
    internal static Mesh AuraMesh(string key,LuckyMobPart part,int width,int height){
        if(!aura.TryGetValue(key,out var mesh)){
            mesh=ToolAssets.MakeMesh(LuckyMobGeometry.Build(part,width,height),"Original wither energy shell "+key);
            aura.Add(key,mesh);
        }
        return mesh;
    }

    /// <summary>
    /// Only drops the references, so the next calls rebuild the meshes.
    /// </summary>
    internal static void Dispose(){skull=null;aura.Clear();}

    internal static GameObject Skull(Transform parent,int layer,bool blue){
        // Built on first use as an 8-unit cube centred on the origin, using 64x64 texture
        // dimensions, and shared by every skull object.
        if(skull==null)skull=ToolAssets.MakeMesh(LuckyMobGeometry.Build(new LuckyMobPart("wither skull",new float[6],
            new[]{new LuckyMobBox(0,0,new[]{-4f,-4,-4,8,8,8},new float[3])}),64,64),"Original wither skull cuboid");
        var go=new GameObject("Minecraft wither skull"){layer=layer};go.transform.SetParent(parent,false);
        go.AddComponent<MeshFilter>().sharedMesh=skull;var renderer=go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial=LuckyMobAssets.Material(blue?"lucky127_wither_invulnerable":"lucky127_wither",-1);
        renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;
        return go;
    }
}
