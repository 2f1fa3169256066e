/*
 * Draws non-negative integers in IMGUI using digit glyphs cut from the "ascii" font texture, read
 * as a 16-column grid. Ensure measures each digit's tight pixel bounds once and caches them.
 * DrawAligned lays the digits out right-aligned or centered along the bottom of an area, drawing a
 * black shadow under each tinted glyph. Reset drops the cache, so the next draw measures again.
 */
using UnityEngine;
using Rewired;

namespace MineKnuckle {
    internal static class PixelNumbers {
        private struct Glyph { internal Rect UV; internal int Width, Height; }
        private static Glyph[] digits;

        private static void Ensure() {
            if (digits != null) return;
            Texture2D font = MinecraftAssets.Texture("ascii");
            Color32[] pixels = font.GetPixels32();
            digits = new Glyph[10];
            // Cells are square, one sixteenth of the texture width. For '0' (code 48) the cell is
            // column 0, row 3 from the top. top counts from the bottom because GetPixels32 rows
            // start at the bottom of the image.
            int size = font.width / 16;
            for (int digit = 0; digit < 10; digit++) {
                int code = '0' + digit, left = code % 16 * size, top = font.height - (code / 16 + 1) * size;
                int minX = size, maxX = -1, minY = size, maxY = -1;
                // Pixels with alpha above 127 count as ink and widen the digit's bounding box.
                for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) if (pixels[(top + y) * font.width + left + x].a > 127) {
                    minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x);
                    minY = Mathf.Min(minY, y); maxY = Mathf.Max(maxY, y);
                }
                digits[digit] = new Glyph {
                    Width = maxX - minX + 1,
                    Height = maxY - minY + 1,
                    UV = new Rect((left + minX) / (float)font.width, (top + minY) / (float)font.height,
                        (maxX - minX + 1f) / font.width, (maxY - minY + 1f) / font.height)
                };
            }
        }

        internal static void Draw(Rect area, int count) { Draw(area, count, Color.white); }

        internal static void Draw(Rect area, int count, Color tint) { DrawAligned(area, count, tint, false); }

        internal static void DrawCentered(Rect area, int count, Color tint) { DrawAligned(area, count, tint, true); }

        private static void DrawAligned(Rect area, int count, Color tint, bool centered) {
            Ensure();
            // Negative counts are drawn as 0, so the text holds only digit characters.
            string text = Mathf.Max(0, count).ToString();
            float width = 0;
            // The total width adds a 1-pixel gap after each glyph, and the line below removes the
            // trailing gap.
            foreach (char c in text) width += digits[c - '0'].Width + 1;
            width -= 1;
            // Scale is at most 2 and shrinks to fit the area width less a 2-pixel margin. For
            // example, two 5-pixel digits give width 11; in a 30-wide area, 28/11 ≈ 2.5, so the
            // scale is 2.
            float scale = Mathf.Min(2, (area.width - 2) / width);
            // Right alignment leaves a 2-pixel right margin, and every glyph is bottom-aligned 2
            // pixels above the area's bottom.
            float x = centered ? area.x + (area.width - width * scale) / 2 : area.x + area.width - 2 - width * scale;
            Color color = GUI.color;
            try {
                foreach (char c in text) {
                    Glyph glyph = digits[c - '0'];
                    var position = new Rect(x, area.y + area.height - 2 - glyph.Height * scale,
                        glyph.Width * scale, glyph.Height * scale);
                    GUI.color = Color.black;
                    // The shadow is offset down and right by one scaled pixel.
                    GUI.DrawTextureWithTexCoords(new Rect(position.x + scale, position.y + scale, position.width, position.height),
                        MinecraftAssets.Texture("ascii"), glyph.UV, true);
                    GUI.color = tint;
                    GUI.DrawTextureWithTexCoords(position, MinecraftAssets.Texture("ascii"), glyph.UV, true);
                    x += (glyph.Width + 1) * scale;
                }
            } finally { GUI.color = color; }
        }

        internal static void Reset() { digits = null; }
    }
}
