/*
 * Builds and caches the meshes, materials, icons and outline previews used to draw blocks. Special
 * kinds get their mesh and material from dedicated asset classes. Ordinary blocks share one cube
 * mesh and get a material per kind, built from the block atlas. Objects created through Keep are
 * pinned against unused-asset unloading and recorded, so Dispose can destroy them. Dispose also
 * resets every cache here and in the delegated classes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    internal static class BlockAssets
    {
        /// <summary>
        /// Every object passed through Keep; Dispose destroys these.
        /// </summary>
        private static readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Indexed by (int)BlockKind, so kinds must lie in 0..BlockCount-1. A null slot means the
        /// entry is not built yet.
        /// </summary>
        private static readonly Material[] materials = new Material[ItemCatalog.BlockCount];
        private static readonly Sprite[] icons = new Sprite[ItemCatalog.BlockCount];
        private static Mesh cube, redstoneTorch, torch;
        private static Material green, red, gold;
        internal static readonly string[] Names = BlockPalette.Names;

        /// <summary>
        /// Sets the flag that stops Unity from unloading the object as unused and records it for
        /// Dispose.
        /// </summary>
        private static T Keep<T>(T obj) where T : UnityEngine.Object
        {
            obj.hideFlags = HideFlags.DontUnloadUnusedAsset;
            owned.Add(obj);
            return obj;
        }

        internal static Material Material(BlockKind kind)
        {
            if (BlockPalette.IsChest(kind) || kind == BlockKind.Furnace ||
                kind == BlockKind.CraftingTable) return UtilityBlockAssets.Material(kind);
            if (kind == BlockKind.DragonEgg) return DecorBlockAssets.DragonEggMaterial();
            if (kind == BlockKind.Cake) return CakeAssets.Material();
            if (kind == BlockKind.Pumpkin || kind == BlockKind.JackOLantern)
                return PumpkinAssets.Material(kind);
            if (kind == BlockKind.Anvil) return AnvilAssets.Material();
            if (kind == BlockKind.IronBars) return IronBarsAssets.Material();
            if (kind == BlockKind.Slime) return SlimeAssets.Material();
            if (BlockPalette.IsTorch(kind))
                return AdventureAssets.Material(kind == BlockKind.Torch ? "torch" : "redstone_torch");
            int index = (int)kind;
            if (materials[index] != null) return materials[index];
            // The atlas texture is kept too, so Dispose destroys it along with its material.
            Texture2D texture = Keep(MinecraftAssets.BlockAtlas(kind));
            Shader shader = BlockMaterialFactory.Resolve();
            Material material = Keep(BlockMaterialFactory.Create(shader, texture, Vector2.one,
                "MineKnuckle " + kind));
            // Logs which shader was resolved, since Resolve may fall back to a Standard shader.
            if (MineKnucklePlugin.Instance != null)
                MineKnucklePlugin.Instance.Log("Block material " + kind + ": " + shader.name);
            materials[index] = material;
            return material;
        }

        internal static Mesh Cube()
        {
            if (cube != null) return cube;
            cube = ToolAssets.MakeMesh(PixelGeometry.Cube(), "MineKnuckle cube");
            return cube;
        }

        internal static Mesh Mesh(BlockKind kind)
        {
            if (kind == BlockKind.DragonEgg) return DecorBlockAssets.DragonEggMesh();
            if (kind == BlockKind.QuartzSlab) return DecorBlockAssets.SlabMesh();
            if (BlockPalette.IsStairs(kind)) return SandstoneStairsAssets.Mesh();
            if (kind == BlockKind.Cake) return CakeAssets.Mesh();
            if (kind == BlockKind.Pumpkin || kind == BlockKind.JackOLantern)
                return PumpkinAssets.Mesh();
            if (kind == BlockKind.Anvil) return AnvilAssets.Mesh();
            if (kind == BlockKind.IronBars) return IronBarsAssets.Mesh();
            if (kind == BlockKind.Torch)
            {
                if (torch == null) torch = ToolAssets.MakeMesh(RedstoneGeometry.Torch(
                    ToolAssets.Mask(MinecraftAssets.Texture("torch"))), "Minecraft placed torch");
                return torch;
            }
            if (kind == BlockKind.RedstoneTorch)
            {
                if (redstoneTorch == null) redstoneTorch = ToolAssets.MakeMesh(RedstoneGeometry.Torch(
                    ToolAssets.Mask(MinecraftAssets.Texture("redstone_torch"))), "Minecraft redstone torch");
                return redstoneTorch;
            }
            return BlockPalette.IsChest(kind) || kind == BlockKind.Furnace ||
                kind == BlockKind.CraftingTable ? UtilityBlockAssets.Mesh(kind) :
                kind == BlockKind.Slime ? SlimeAssets.Mesh() : Cube();
        }

        internal static GameObject Visual(Transform parent, string name, BlockKind kind, int layer)
        {
            GameObject root = new GameObject(name);
            root.layer = layer;
            if (parent != null) root.transform.SetParent(parent, false);
            root.AddComponent<MeshFilter>().sharedMesh = Mesh(kind);
            root.AddComponent<MeshRenderer>().sharedMaterial = Material(kind);
            return root;
        }

        internal static Sprite Icon(BlockKind kind = BlockKind.Grass)
        {
            if (kind == BlockKind.Cake) return CakeAssets.Icon();
            int index = (int)kind;
            if (icons[index] != null) return icons[index];
            Texture2D texture = (Texture2D)Material(kind).mainTexture;
            icons[index] = Keep(Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 16f));
            return icons[index];
        }

        internal static Material OutlineMaterial(int state)
        {
            if (green == null) { green = Flat("Valid", new Color(0.25f, 1f, 0.35f)); red = Flat("Invalid", new Color(1f, 0.22f, 0.17f)); gold = Flat("Mining", new Color(1f, 0.78f, 0.2f)); }
            if (state == 1) return red;
            return state == 0 ? green : gold;
        }

        private static Material Flat(string name, Color color)
        {
            // Tries each shader in turn and throws if none is found.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            if (shader == null) throw new InvalidOperationException("No outline shader available.");
            Material material = Keep(new Material(shader));
            material.name = "MineKnuckle " + name;
            material.color = color;
            return material;
        }

        internal static GameObject Outline(Transform parent)
        {
            GameObject root = new GameObject("MineKnuckle preview");
            // Layer 2 keeps the preview and its edges out of raycasts that use the ~4 mask.
            root.layer = 2;
            root.transform.SetParent(parent, false);
            for (int axis = 0; axis < 3; axis++)
                for (int sign = -1; sign <= 1; sign += 2)
                    for (int other = -1; other <= 1; other += 2)
                    {
                        GameObject edge = new GameObject("edge");
                        edge.layer = 2;
                        edge.transform.SetParent(root.transform, false);
                        Vector3 start = Vector3.zero, end = Vector3.zero;
                        start[axis] = -0.503f; end[axis] = 0.503f;
                        start[(axis + 1) % 3] = end[(axis + 1) % 3] = sign * 0.503f;
                        start[(axis + 2) % 3] = end[(axis + 2) % 3] = other * 0.503f;
                        LineRenderer line = edge.AddComponent<LineRenderer>();
                        line.useWorldSpace = false; line.positionCount = 2;
                        line.SetPosition(0, start); line.SetPosition(1, end);
                        line.startWidth = line.endWidth = 0.012f;
                        line.sharedMaterial = OutlineMaterial(0);
                        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        line.receiveShadows = false;
                    }
            return root;
        }

        internal static void Dispose()
        {
            foreach (UnityEngine.Object obj in owned) if (obj != null) UnityEngine.Object.Destroy(obj);
            owned.Clear();
            CakeAssets.Dispose();
            PumpkinAssets.Dispose();
            AnvilAssets.Dispose();
            IronBarsAssets.Dispose();
            SlimeAssets.Dispose();
            UtilityBlockAssets.Dispose();
            Array.Clear(materials, 0, materials.Length);
            DecorBlockAssets.Reset();
            torch = null; redstoneTorch = null; cube = null;
            Array.Clear(icons, 0, icons.Length);
            gold = red = green = null;
        }
    }

}
