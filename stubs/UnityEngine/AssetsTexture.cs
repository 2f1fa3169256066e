// Stand-in for the Unity engine: Texture, Texture2D (pixels, PNG decoding through StbImageSharp), RenderTexture,
// ImageConversion, Font, Sprite and UnityEngine.Sprites.DataUtility.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpritePackingRotation { None = 0, FlipHorizontal = 1, FlipVertical = 2, Rotate180 = 3, Any = 15 }

    public class Texture : Object
    {
        protected int w, h;
        public int width => w;
        public int height => h;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapModeU, wrapModeV;
        public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = value; }
    }

    // Pixels are kept as 8-bit RGBA, row 0 at the bottom, as the engine lays them out.
    public sealed class Texture2D : Texture
    {
        Color32[] data;
        bool readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive");
            w = width; h = height;
            data = new Color32[w * h];
        }

        static Texture2D white;
        public static Texture2D whiteTexture => white != null ? white : white = Solid("UnityWhite", new Color32(255, 255, 255, 255));
        static Texture2D Solid(string name, Color32 c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < t.data.Length; i++) t.data[i] = c;
            return t;
        }

        Color32[] Data => readable ? data : throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");

        /// <summary>
        /// Coordinates outside the texture are dropped here, where Unity clamps or repeats them by
        /// the wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) Data[y * w + x] = color; }
        public Color[] GetPixels() => GetPixels(0, 0, w, h);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Check(x, y, blockWidth, blockHeight);
            var d = Data; var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = d[(y + j) * w + x + i];
            return r;
        }
        public Color32[] GetPixels32() => (Color32[])Data.Clone();
        public void SetPixels(Color[] colors) => SetPixels(0, 0, w, h, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            Check(x, y, blockWidth, blockHeight);
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            var d = Data;
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) d[(y + j) * w + x + i] = colors[j * blockWidth + i];
        }
        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, w, h, colors);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            Check(x, y, blockWidth, blockHeight);
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            var d = Data;
            for (int j = 0; j < blockHeight; j++) Array.Copy(colors, j * blockWidth, d, (y + j) * w + x, blockWidth);
        }
        void Check(int x, int y, int bw, int bh)
        {
            if (x < 0 || y < 0 || bw < 0 || bh < 0 || x + bw > w || y + bh > h) throw new ArgumentException("Texture rectangle is out of bounds (" + x + ", " + y + ", " + bw + ", " + bh + ") for " + w + "x" + h);
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
            // No copy to the GPU is made. The call only fails on a non-readable texture and, when
            // asked, releases the pixels so that later reads throw.
            _ = Data;
            if (makeNoLongerReadable) { readable = false; data = null; }
        }

        internal bool Decode(byte[] bytes, bool markNonReadable)
        {
            if (!readable || bytes == null || bytes.Length == 0) return false;
            ImageResult img;
            try { img = ImageResult.FromMemory(bytes, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            w = img.Width; h = img.Height; data = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    data[y * w + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            if (markNonReadable) { readable = false; data = null; }
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.Decode(data, markNonReadable);
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default) { w = width; h = height; }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// No GPU memory is allocated: Create always reports success and Release does nothing.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    // Referenced by GUIStyle and GUISkin; glyphs are not rasterised here.
    public sealed class Font : Object { }

    public sealed class Sprite : Object
    {
        Texture2D tex;
        Rect area;
        Vector2 pivotPx;
        float ppu;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
            { Debug.LogError("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height + ") from a " + texture.width + "x" + texture.height + " texture."); return null; }
            return new Sprite { tex = texture, area = rect, pivotPx = new Vector2(pivot.x * rect.width, pivot.y * rect.height), ppu = pixelsPerUnit };
        }

        public Texture2D texture => tex;
        public Rect rect => area;
        public Rect textureRect => area;
        /// <summary>
        /// Always false here, whereas Unity reports true for a sprite packed into an atlas.
        /// </summary>
        public bool packed => false;
        public SpritePackingRotation packingRotation => SpritePackingRotation.None;
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(area.width / ppu, area.height / ppu, 0f);
                var center = new Vector3((area.width * 0.5f - pivotPx.x) / ppu, (area.height * 0.5f - pivotPx.y) / ppu, 0f);
                return new Bounds(center, size);
            }
        }
    }
}

namespace UnityEngine.Sprites
{
    public static class DataUtility
    {
        public static Vector4 GetOuterUV(Sprite sprite)
        {
            var t = sprite.texture; var r = sprite.textureRect;
            return new Vector4(r.xMin / t.width, r.yMin / t.height, r.xMax / t.width, r.yMax / t.height);
        }
    }
}
