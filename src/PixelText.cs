/*
 * Measures and draws text from a bitmap font laid out as a 16x16 grid of cells, using
 * immediate-mode GUI calls. Glyph widths are measured once from the texture's opaque pixels and
 * cached until Reset. Width and Draw use the same cached widths, so centring and spacing agree.
 */
using UnityEngine;

namespace MineKnuckle
{
    internal static class PixelText
    {
        private static int[] widths;

        /// <summary>
        /// A glyph's width is its rightmost column with alpha above 127, plus one, floored at 1;
        /// space is fixed at 3. Rows are addressed from the bottom, which is how GetPixels32 orders
        /// them.
        /// </summary>
        private static void Ensure()
        {
            if (widths != null)
            {
                return;
            }
            Texture2D ascii = MinecraftAssets.Texture("ascii");
            Color32[] pixels = ascii.GetPixels32();
            int c = ascii.width / 16;
            widths = new int[128];
            for (int ch = 32; ch < 128; ch++)
            {
                int last = -1, x0 = (ch % 16) * c, y0 = ascii.height - (ch / 16 + 1) * c;
                for (int x = 0; x < c; x++)
                {
                    for (int y = 0; y < c; y++)
                    {
                        if (pixels[(y0 + y) * ascii.width + x0 + x].a > 127)
                        {
                            last = Mathf.Max(last, x);
                        }
                    }
                }
                widths[ch] = ch == 32 ? 3 : Mathf.Max(1, last + 1);
            }
        }

        internal static int Advance(int c)
        {
            Ensure();
            // Adds one unit of spacing after each glyph.
            return widths[c] + 1;
        }

        internal static float Width(string text)
        {
            Ensure();
            float result = 0;
            foreach (char c in text)
            {
                // Characters outside ASCII use the width of '?'.
                result += widths[c < 128 ? c : '?'] + 1;
            }
            // Drops the trailing gap, and never returns less than 1.
            return Mathf.Max(1, result - 1);
        }

        internal static void Draw(string text, Vector2 center, float scale, Color tint)
        {
            float x = center.x - Width(text) * scale * .5f;
            // Glyphs are 8 units tall, so subtracting 4*scale centres them vertically.
            float y = center.y - 4 * scale;
            foreach (char c in text)
            {
                int i = c < 128 ? c : '?';
                Rect uv = new Rect((i % 16) / 16f, 1f - (i / 16 + 1) / 16f, .0625f, .0625f);
                Rect at = new Rect(x, y, 8 * scale, 8 * scale);
                // The shadow is drawn first, one scale unit right and one down.
                GUI.color = new Color(.25f, .25f, 0);
                GUI.DrawTextureWithTexCoords(new Rect(at.x + scale, at.y + scale, at.width, at.height),
                    MinecraftAssets.Texture("ascii"), uv, true);
                GUI.color = tint;
                GUI.DrawTextureWithTexCoords(at, MinecraftAssets.Texture("ascii"), uv, true);
                x += (widths[i] + 1) * scale;
            }
        }

        internal static void Reset()
        {
            // The next call measures the widths again.
            widths = null;
        }
    }
}
