/*
 * Lazily builds and caches the slab mesh, the dragon egg mesh and the dragon egg material, each on
 * its first request. Reset clears all three caches and destroys the material, so the next request
 * builds fresh ones.
 */
using System;
using UnityEngine;

namespace MineKnuckle
{
    internal static class DecorBlockAssets
    {
        private static Mesh slab;
        private static Mesh egg;
        private static Material eggMaterial;

        internal static Mesh SlabMesh()
        {
            if(slab==null) slab=ToolAssets.MakeMesh(DecorBlockGeometry.Slab(),"Minecraft bottom quartz slab",false);
            return slab;
        }

        internal static Mesh DragonEggMesh()
        {
            if(egg==null) egg=ToolAssets.MakeMesh(DecorBlockGeometry.DragonEgg(),"Minecraft dragon egg",false);
            return egg;
        }

        internal static Material DragonEggMaterial()
        {
            if(eggMaterial==null) eggMaterial=BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(),MinecraftAssets.Texture("dragon_egg"),Vector2.one,"Minecraft dragon egg");
            return eggMaterial;
        }

        internal static void Reset()
        {
            egg=null;
            slab=null;
            // Object.Destroy takes effect at the end of the current frame in Unity.
            if(eggMaterial!=null) UnityEngine.Object.Destroy(eggMaterial);
            eggMaterial=null;
        }
    }
}
