/*
 * Lazily builds and caches one anvil mesh and one material for all callers. Dispose destroys the
 * material and atlas and clears all three caches, so the next call rebuilds them.
 */
namespace MineKnuckle;

static class AnvilAssets
{
    static UnityEngine.Mesh mesh;
    static UnityEngine.Material material;
    static UnityEngine.Texture2D atlas;

    internal static UnityEngine.Mesh Mesh()
    {
        if (mesh == null) mesh = ToolAssets.MakeMesh(AnvilGeometry.Build(), "Minecraft vanilla anvil", false);
        return mesh;
    }

    internal static UnityEngine.Material Material()
    {
        if (material != null) return material;
        // The atlas is seven 16×16 tiles side by side: tiles 0–5 use the side texture and tile 6
        // uses the top texture.
        atlas = new UnityEngine.Texture2D(112, 16, UnityEngine.TextureFormat.RGBA32, false) { name = "Minecraft anvil original faces" };
        atlas.filterMode = UnityEngine.FilterMode.Point;
        atlas.wrapMode = UnityEngine.TextureWrapMode.Clamp;
        // Per-tile brightness; tile 0 is halved, tiles 2 and 3 are scaled to 0.8, and tiles 1 and
        // 6 keep full brightness.
        float[] shade = { .5f, 1f, .8f, .8f, .6f, .6f, 1f };
        for (int i = 0; i < 7; i++)
        {
            var pixels = MinecraftAssets.Texture(i == 6 ? "anvil_top" : "anvil").GetPixels();
            // Alpha is forced to 1 after scaling, so every tile stays opaque.
            for (int j = 0; j < pixels.Length; j++) { pixels[j] *= shade[i]; pixels[j].a = 1f; }
            atlas.SetPixels(i * 16, 0, 16, 16, pixels);
        }
        atlas.Apply(false, true);
        material = BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(), atlas,
            UnityEngine.Vector2.one, "Minecraft anvil");
        return material;
    }

    internal static void Dispose()
    {
        if (material != null) UnityEngine.Object.Destroy(material);
        if (atlas != null) UnityEngine.Object.Destroy(atlas);
        mesh = null; material = null; atlas = null;
    }
}
