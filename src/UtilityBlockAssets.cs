/*
 * Lazily builds and caches block meshes and materials per block kind and per chest half, and
 * Dispose destroys the owned objects and empties the caches so the next request rebuilds. Cube
 * blocks use a generated 96x16 atlas of six 16-pixel faces with per-face shading baked in. Chest
 * meshes are assembled from boxes whose UVs follow a 64x64 unfolded-box layout. ViewerNameInk
 * draws the owner name from a font atlas into an outlined pixel buffer and recolors each letter
 * per frame along a color wheel. WaveExport writes 16-bit PCM WAV headers and samples and turns
 * names into filename-safe text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle {
// Resource-bound chest/cube meshes and one-draw multi-face texture atlases.
internal static class UtilityBlockAssets {
    static readonly Dictionary<BlockKind, Mesh> meshes = new Dictionary<BlockKind, Mesh>();
    static readonly Dictionary<BlockKind, Material> materials = new Dictionary<BlockKind, Material>();
    /// <summary>
    /// Everything Dispose destroys.
    /// </summary>
    static readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
    static readonly Mesh[] chestMeshes = new Mesh[2]; static readonly Material[] chestMaterials = new Material[2];
    internal static Mesh ChestMesh(ChestHalf half) {
        if (half == ChestHalf.Single) return Mesh(BlockKind.Chest);
        // Slot 0 holds the left half; any other non-single half uses slot 1.
        int i = half == ChestHalf.Left ? 0 : 1; if (chestMeshes[i] == null)
            chestMeshes[i] = ToolAssets.MakeMesh(UtilityBlockGeometry.DoubleChest(i == 0), "Minecraft double chest " + half, false);
        return chestMeshes[i];
    }
    internal static Material ChestMaterial(ChestHalf half) {
        if (half == ChestHalf.Single) return Material(BlockKind.Chest);
        int i = half == ChestHalf.Left ? 0 : 1; if (chestMaterials[i] == null) {
            var tex = MinecraftAssets.Texture(i == 0 ? "chest_normal_left" : "chest_normal_right");
            chestMaterials[i] = BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(), tex, Vector2.one, "Minecraft double chest " + half);
            owned.Add(chestMaterials[i]);
        }
        return chestMaterials[i];
    }
    internal static Mesh Mesh(BlockKind kind) {
        Mesh mesh;
        if (meshes.TryGetValue(kind, out mesh)) return mesh;
        // Every chest kind shares the chest geometry; all other kinds get the cube.
        mesh = ToolAssets.MakeMesh(BlockPalette.IsChest(kind) ? UtilityBlockGeometry.Chest() : UtilityBlockGeometry.Cube(), "Minecraft " + kind, false);
        meshes.Add(kind, mesh); return mesh;
    }
    internal static Material Material(BlockKind kind) {
        Material material;
        if (materials.TryGetValue(kind, out material)) return material;
        Texture2D tex;
        if (BlockPalette.IsChest(kind)) {
            tex = MinecraftAssets.Texture(kind == BlockKind.EnderChest ? "chest_ender" : "chest_normal");
        } else {
            var names = UtilityBlockGeometry.Textures(kind);
            // Face i fills atlas columns 16i to 16i+15, matching the slots the cube UVs sample.
            const int c = 16;
            var atlas = new Texture2D(c * 6, c, TextureFormat.RGBA32, false) { name = "Minecraft " + kind + " faces", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            for (int face = 0; face < 6; face++) {
                var src = MinecraftAssets.Texture(names[face]).GetPixels();
                // Shading per face: 1 for face 0, 0.5 for face 1, 0.8 for faces 2 and 3, 0.6 for
                // faces 4 and 5; alpha is reset because multiplying the Color scales alpha too. A
                // 0.5 grey texel on face 4 becomes 0.3.
                float k = face == 0 ? 1f : face == 1 ? 0.5f : face < 4 ? 0.8f : 0.6f;
                for (int pi = 0; pi < src.Length; pi++) { src[pi] *= k; src[pi].a = 1f; }
                atlas.SetPixels(face * c, 0, c, c, src);
            }
            // No mipmaps, and the texture is made unreadable, which frees its CPU-side pixel copy.
            atlas.Apply(false, true);
            tex = atlas; owned.Add(tex);
        }
        material = BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(), tex, Vector2.one, "Minecraft " + kind);
        owned.Add(material); materials.Add(kind, material); return material;
    }
    internal static void Dispose() {
        foreach (var o in owned) if (o != null) UnityEngine.Object.Destroy(o); owned.Clear(); materials.Clear(); meshes.Clear();
        Array.Clear(chestMeshes, 0, chestMeshes.Length); Array.Clear(chestMaterials, 0, chestMaterials.Length);
    }
}
internal static class UtilityBlockGeometry {
    internal static string[] Textures(BlockKind kind) { return kind == BlockKind.Furnace
        ? new[] { "furnace_top", "furnace_top", "furnace_side", "furnace_front", "furnace_side", "furnace_side" }
        : new[] { "crafting_table_top", "oak_planks", "crafting_table_side", "crafting_table_front", "crafting_table_side", "crafting_table_front" }; }
    internal static PixelGeometry Cube() {
        var g = new PixelGeometry();
        // The first three numbers of each row point out of one face: up, down, +z, -z, +x, -x, the
        // same order as Textures and the atlas slots; all nine values are halved before Quad.
        var setup = new[] { new float[] { 0,1,0, 1,0,0, 0,0,-1 }, new float[] { 0,-1,0, 1,0,0, 0,0,1 }, new float[] { 0,0,1, 1,0,0, 0,1,0 }, new float[] { 0,0,-1, -1,0,0, 0,1,0 }, new float[] { 1,0,0, 0,0,-1, 0,1,0 }, new float[] { -1,0,0, 0,0,1, 0,1,0 } };
        // The UVs are inset slightly inside each 16-pixel slot; face 2 spans 32.01/96 to 47.99/96,
        // keeping point sampling off the neighbouring slot.
        for (int i = 0; i < 6; i++) { var s = setup[i]; float u0 = (i * 16 + 0.01f) / 96, u1 = (i * 16 + 15.99f) / 96, v0 = 0.001f, v1 = 0.999f;
            g.Quad(s[0]*0.5f, s[1]*0.5f, s[2]*0.5f, s[3]*0.5f, s[4]*0.5f, s[5]*0.5f, s[6]*0.5f, s[7]*0.5f, s[8]*0.5f, u1, v0, u0, v1, false); }
        return g;
    }
    internal static PixelGeometry Chest() {
        // Sizes are in sixteenths of a block: a 14x10x14 body, a 14x5x14 lid at height 9, and a
        // 2x4x1 latch on the +z side, each with its UV origin.
        var g = new PixelGeometry(); Box(g,0,19,1,0,1,14,10,14,0); Box(g,0,0,1,9,1,14,5,14,0); Box(g,0,0,7,7,15,2,4,1,0); return g;
    }
    internal static PixelGeometry DoubleChest(bool left) {
        // Each half is 15 wide, the left starting at x 0 and the right at x 1; the left half omits
        // its lowest-x side and the right half its highest-x side.
        var g = new PixelGeometry(); float o = left ? 0f : 1f; int m = left ? -1 : 1;
        Box(g,0,19,o,0,1,15,10,14,m); Box(g,0,0,o,9,1,15,5,14,m); Box(g,0,0,left?0:15,7,15,1,4,1,m); return g;
    }
    static void Box(PixelGeometry g, float u, float v, float x, float y, float z, float w, float h, float d, int hiddenSide = 0) {
        Vector3 a = new Vector3(x,y,z), b = new Vector3(x+w,y,z), c = new Vector3(x+w,y+h,z), e = new Vector3(x,y+h,z), f = new Vector3(x,y,z+d), i = new Vector3(x+w,y,z+d), k = new Vector3(x+w,y+h,z+d), m = new Vector3(x,y+h,z+d);
        // Standard unfolded-box UVs: top and bottom lie in the strip v..v+d, and the four sides
        // sit below it at v+d..v+d+h with widths d, w, d, w from u. For the body (u 0, v 19, w 14,
        // d 14), the first face spans u 14..28, v 19..33.
        Face(g,i,f,a,b,u+d,v,u+d+w,v+d);
        Face(g,c,e,m,k,u+d+w,v+d,u+d+w+w,v);
        if (hiddenSide != -1) Face(g,a,f,m,e,u,v+d,u+d,v+d+h);
        Face(g,b,a,e,c,u+d,v+d,u+d+w,v+d+h);
        if (hiddenSide != 1) Face(g,i,b,c,k,u+d+w,v+d,u+d+w+d,v+d+h);
        Face(g,f,i,k,m,u+d+w+d,v+d,u+d+w+d+w,v+d+h);
    }
    static void Face(PixelGeometry g, Vector3 a, Vector3 b, Vector3 c, Vector3 d, float u0, float v0, float u1, float v1) {
        int s = g.Vertices.Count; var p = new[] { a,b,c,d }; var u = new[] { u1,u0,u0,u1 }; var v = new[] { v0,v0,v1,v1 };
        // Pixel units map to a block centered on the origin, so (16,16,16) becomes (0.5,0.5,0.5);
        // UVs are divided by 64 and v is flipped because texture rows run bottom-up.
        for (int i = 0; i < 4; i++) g.Vertices.Add(new PixelVertex(p[i].x/16-.5f, p[i].y/16-.5f, p[i].z/16-.5f, u[i]/64, 1-v[i]/64));
        foreach (int i in new[] { 0,1,2,0,2,3 }) g.Front.Add(s+i);
    }
}
internal sealed class ViewerNameInk {
    /// <summary>
    /// Height is 16 glyph rows plus one border row on each side; 180 frames at 30 Hz make the
    /// six-second cycle that FrameAt wraps at.
    /// </summary>
    internal const int Border = 1; internal const int Height = 18, Hz = 30, Frames = 180; internal readonly int Width; internal readonly Color32[] Pixels;
    internal static bool IsOwner(string text) { return string.Equals(CommunityMobRoster.Owner, text, StringComparison.Ordinal); }
    /// <summary>
    /// letters holds one color per character; strokes has one entry per opaque atlas texel,
    /// recording its buffer index, its character and its alpha.
    /// </summary>
    readonly Color32[] letters; readonly Stroke[] strokes; int previousFrame = -1;
    static readonly Color32[] wheel = { new Color32(255,102,124,255), new Color32(255,170,83,255), new Color32(255,228,99,255), new Color32(126,249,125,255), new Color32(82,238,221,255), new Color32(100,198,255,255), new Color32(148,151,255,255), new Color32(224,133,255,255) };
    struct Stroke { internal int Pixel; internal int Glyph; internal byte Alpha; }
    internal ViewerNameInk(Color32[] atlas, int atlasWidth, int atlasHeight) {
        letters = new Color32[CommunityMobRoster.Owner.Length];
        string text = CommunityMobRoster.Owner; Width = 2 * Border;
        foreach (char c in text) {
            // Every owner character must exist in the font, or construction throws.
            int i = MinecraftFontData.Chars.IndexOf(c); if (i < 0) throw new InvalidOperationException("Missing owner glyph " + c);
            Width += MinecraftFontData.Advance[i];
        }
        Pixels = new Color32[Width * Height];
        var glyphs = new List<Stroke>(); int x = Border;
        for (int n = 0; n < text.Length; n++) {
            int i = MinecraftFontData.Chars.IndexOf(text[n]); int advance = MinecraftFontData.Advance[i];
            // The atlas holds 16 glyph cells of 16 pixels per row, so glyph 17 starts at column 16
            // in atlas row 1.
            int column = i % 16 * 16;
            // Texture rows run bottom-up, so atlas glyph row r starts (r+1)*16 pixels below the
            // top.
            int row = atlasHeight - (i / 16 + 1) * 16;
            for (int y = 0; y < 16; y++) for (int dx = 0; dx < Math.Min(16, advance); dx++) {
                byte a = atlas[(row + y) * atlasWidth + column + dx].a;
                if (a != 0) glyphs.Add(new Stroke { Pixel = (y + Border) * Width + x + dx, Glyph = n, Alpha = a });
            }
            x += advance;
        }
        strokes = glyphs.ToArray();
        var outline = new Color32(21, 17, 33, 215);
        // Paints the 3x3 neighbourhood of every stroke pixel; the one-pixel border keeps those
        // indices inside the buffer, and Refresh later overwrites the stroke pixels themselves.
        foreach (Stroke stroke in strokes) for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) Pixels[stroke.Pixel + dx * Width + dy] = outline;
    }
    internal static int FrameAt(float seconds) {
        if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds < 0f) return 0;
        // Invalid or negative times give 0; 7.5 seconds wraps to 1.5, times 30 gives frame 45.
        return (int)((seconds % 6f) * Hz) % Frames;
    }
    internal bool Refresh(int frame) {
        // An unchanged frame returns false and leaves Pixels untouched.
        if (previousFrame == frame) return false; previousFrame = frame;
        int scale = Frames * letters.Length;
        for (int n = 0; n < letters.Length; n++) {
            // Letter n runs n/length of a cycle ahead. s is the wheel slot and f the blend toward
            // the next slot. With 4 letters, scale is 720, and frame 0 with n 1 gives m 1440, so s
            // is 2, f is 0, and the color is wheel[2].
            int m = (frame * letters.Length + n * Frames) % scale * wheel.Length;
            int s = m / scale, f = m % scale; Color32 a = wheel[s], b = wheel[(s + 1) % wheel.Length];
            letters[n] = new Color32(Blend(a.r,b.r,f,scale), Blend(a.g,b.g,f,scale), Blend(a.b,b.b,f,scale), 255);
        }
        // Every stroke pixel takes its letter's color, with the glyph's own alpha for antialiased
        // edges.
        foreach (Stroke stroke in strokes) { Color32 c = letters[stroke.Glyph]; c.a = stroke.Alpha; Pixels[stroke.Pixel] = c; }
        return true;
    }
    /// <summary>
    /// Rounded linear blend: f 0 returns a, and adding scale/2 rounds to nearest.
    /// </summary>
    static byte Blend(int a, int b, int f, int scale) { return (byte)((a * (scale - f) + b * f + scale / 2) / scale); }
}
static class WaveExport {
    internal static string SafeName(string name) { var sb = new System.Text.StringBuilder(); string n = name ?? "recording";
        // Null or an empty result becomes "recording"; every character other than a letter, digit,
        // underscore or hyphen becomes an underscore, and the result is capped at 100 characters.
        for (int i = 0; i < n.Length; i++) { char ch = n[i]; sb.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : '_'); } return sb.Length == 0 ? "recording" : sb.ToString(0, Math.Min(100, sb.Length)); }
    /// <summary>
    /// Writes the standard 44-byte PCM header, where n is the data size in bytes; checked
    /// arithmetic throws on overflow. For 44100 stereo frames, n is 176400 and the RIFF size is
    /// 176436.
    /// </summary>
    internal static void Header(System.IO.BinaryWriter w, int frames, int channels, int rate) { int n = checked(frames*channels*2);
        w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); w.Write(checked(36+n)); w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
        w.Write((short)1); w.Write((short)channels); w.Write(rate); w.Write(checked(rate*channels*2)); w.Write((short)(channels*2)); w.Write((short)16);
        w.Write(System.Text.Encoding.ASCII.GetBytes("data")); w.Write(n); }
    internal static void Samples(System.IO.BinaryWriter w, float[] samples) { var b = new byte[samples.Length*2]; for (int i = 0; i < samples.Length; i++) {
        // Samples are clamped to [-1, 1], with NaN turned into 0, scaled by 32767 and rounded,
        // then written low byte first; 0.5 gives 16384.
        float f = samples[i]; short v = (short)Math.Round(Math.Max(-1f, Math.Min(1f, float.IsNaN(f) ? 0f : f)) * 32767f); b[i*2] = (byte)v; b[i*2+1] = (byte)(v >> 8); } w.Write(b); }
}
}
