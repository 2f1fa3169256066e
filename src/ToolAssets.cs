/*
 * Builds and caches the meshes, sprites and materials that show pixel-art tools and mining cracks,
 * creating each once per texture key or crack stage. Generated assets pass through Keep, which
 * shields them from unused-asset unloading and records them so Dispose can destroy them all and
 * empty the caches. Later requests then rebuild from scratch. Tool meshes have two submeshes,
 * front faces and sides, matched by a two-entry material array.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MineKnuckle
{
    internal static class ToolAssets
    {
        private static readonly List<Object> owned = new List<Object>();
        private static readonly Dictionary<string,Mesh> meshes = new Dictionary<string,Mesh>();
        private static readonly Dictionary<string,Sprite> icons = new Dictionary<string,Sprite>();
        private static readonly Dictionary<string,Material[]> materials = new Dictionary<string,Material[]>();
        private static readonly Mesh[] cracks = new Mesh[10];
        private static readonly Material[] crackMaterials = new Material[10];

        /// <summary>
        /// An asset that skips this is never destroyed by Dispose.
        /// </summary>
        private static T Keep<T>(T asset) where T : Object
        {
            asset.hideFlags = HideFlags.DontUnloadUnusedAsset;
            owned.Add(asset);
            return asset;
        }

        /// <summary>
        /// A pixel counts as solid only when its alpha is above 127, so half-transparent pixels are
        /// dropped.
        /// </summary>
        internal static bool[] Mask(Texture2D texture)
        {
            Color32[] colors = texture.GetPixels32();
            bool[] mask = new bool[colors.Length];
            for (int i = 0; i < colors.Length; i++) mask[i] = colors[i].a > 127;
            return mask;
        }

        /// <summary>
        /// Submesh 0 always holds the front triangles. With twoParts the side triangles go into
        /// submesh 1, which lines up with the second material from Materials.
        /// </summary>
        internal static Mesh MakeMesh(PixelGeometry geometry, string name, bool twoParts = false)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            foreach (PixelVertex v in geometry.Vertices) { vertices.Add(new Vector3(v.X,v.Y,v.Z)); uvs.Add(new Vector2(v.U,v.V)); }
            Mesh mesh = Keep(new Mesh { name = name });
            mesh.SetVertices(vertices); mesh.SetUVs(0, uvs);
            mesh.subMeshCount = twoParts ? 2 : 1;
            mesh.SetTriangles(geometry.Front, 0);
            if (twoParts) mesh.SetTriangles(geometry.Sides, 1);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        internal static Mesh Pickaxe() { return Mesh(ToolKind.Pickaxe); }
        internal static Sprite PickIcon() { return Icon(ToolKind.Pickaxe); }
        internal static Material[] PickMaterials() { return Materials(ToolKind.Pickaxe); }
        internal static Mesh Mesh(ToolKind tool) { return Mesh(ToolRules.Texture(tool)); }

        internal static Mesh Mesh(string textureKey)
        {
            Mesh cached;
            if (meshes.TryGetValue(textureKey, out cached)) return cached;
            Texture2D texture = MinecraftAssets.Texture(textureKey);
            cached = MakeMesh(PixelGeometry.Extrude(Mask(texture), texture.width, texture.height, 1f/16f), textureKey, true);
            meshes.Add(textureKey, cached);
            return cached;
        }

        internal static Sprite Icon(ToolKind tool) { return Icon(ToolRules.Texture(tool)); }

        internal static Sprite Icon(string textureKey)
        {
            Sprite cached;
            if (icons.TryGetValue(textureKey, out cached)) return cached;
            Texture2D texture = MinecraftAssets.Texture(textureKey);
            // Pivot at the centre, 16 pixels per world unit.
            cached = Keep(Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f,.5f), 16f));
            icons.Add(textureKey, cached);
            return cached;
        }

        internal static Material[] Materials(ToolKind tool) { return Materials(ToolRules.Texture(tool)); }

        internal static Material[] Materials(string textureKey)
        {
            Material[] cached;
            if (materials.TryGetValue(textureKey, out cached)) return cached;
            Texture2D texture = MinecraftAssets.Texture(textureKey);
            Shader shader = BlockMaterialFactory.Resolve();
            Material front = Keep(BlockMaterialFactory.Create(shader, texture, Vector2.one, textureKey + " front"));
            Material faint = Keep(BlockMaterialFactory.Create(shader, texture, Vector2.one, textureKey + " edge"));
            // The edge material differs from the front only by a 0.62 grey, set as emission colour
            // for the standard shader, or as _Color when the shader has it.
            if (BlockMaterialFactory.IsStandard(shader)) faint.SetColor("_EmissionColor", new Color(.62f,.62f,.62f,1f));
            else if (faint.HasProperty("_Color")) faint.SetColor("_Color", new Color(.62f,.62f,.62f,1f));
            cached = new Material[] { front, faint };
            materials.Add(textureKey, cached);
            return cached;
        }

        internal static GameObject PickaxeVisual(Transform parent, int layer, ToolKind tool = ToolKind.Pickaxe, string textureKey = null)
        {
            // An explicit textureKey overrides the tool's own texture. Mesh and materials are
            // shared, so editing them would change every visual with the same key.
            textureKey = textureKey ?? ToolRules.Texture(tool);
            GameObject pick = new GameObject(textureKey) { layer = layer };
            pick.transform.SetParent(parent, false);
            pick.AddComponent<MeshFilter>().sharedMesh = Mesh(textureKey);
            MeshRenderer renderer = pick.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = Materials(textureKey);
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return pick;
        }

        /// <summary>
        /// Stages index ten-slot caches, so only 0 to 9 are valid.
        /// </summary>
        internal static Mesh CrackMesh(int stage)
        {
            if (cracks[stage] != null) return cracks[stage];
            Texture2D texture = MinecraftAssets.Texture("destroy_stage_" + stage);
            cracks[stage] = MakeMesh(PixelGeometry.Cracks(Mask(texture), texture.width, texture.height), "Minecraft cracks " + stage, false);
            return cracks[stage];
        }

        internal static Material CrackMaterial(int stage)
        {
            if (crackMaterials[stage] != null) return crackMaterials[stage];
            Shader shader = Shader.Find("Standard");
            if (shader == null || !shader.isSupported) shader = BlockMaterialFactory.Resolve();
            Material material = Keep(BlockMaterialFactory.Create(shader,
                MinecraftAssets.Texture("destroy_stage_" + stage), Vector2.one, "Mining cracks " + stage));
            if (BlockMaterialFactory.IsStandard(shader))
            {
                // In Unity's blend enum 2 is DstColor and 0 is Zero, giving multiplicative
                // blending over the surface beneath, with depth writes off; queue 2450 is the
                // AlphaTest queue.
                material.SetInt("_SrcBlend",2); material.SetInt("_DstBlend",0); material.SetInt("_ZWrite",0);
            }
            material.renderQueue = 2450;
            crackMaterials[stage] = material;
            return material;
        }

        /// <summary>
        /// Also clears ShapeCracks; entries already destroyed test as null and are skipped.
        /// </summary>
        internal static void Dispose()
        {
            ShapeCracks.Clear();
            foreach (Object item in owned) if (item != null) Object.Destroy(item);
            owned.Clear();
            meshes.Clear(); icons.Clear(); materials.Clear();
            System.Array.Clear(cracks,0,cracks.Length);
            System.Array.Clear(crackMaterials,0,crackMaterials.Length);
        }
    }
}
