/*
 * Draws Minecraft-looking immediate-mode UI with Unity's GUI calls: bitmap text from a 16-column
 * font atlas, nine-sliced buttons, sprites, solid fills and an experience bar. Each character is
 * looked up in Glyphs, and that index picks both the atlas cell and the advance width in
 * MinecraftFontData.Advance, so the two tables must stay in step. The drawing methods save
 * GUI.color, apply their tint and restore it afterwards, so the caller's colour is left unchanged.
 * ModalActive and FilmingMode are plain settable flags with no logic in this class.
 */
using UnityEngine;

namespace MineKnuckle
{
    /// <summary>Minecraft-styled drawing layer for mod-owned immediate-mode UI.</summary>
    public static class MinecraftUi
    {
        /// <summary>
        /// A character's position in this string is its glyph number: cell (index % 16, index / 16)
        /// in the font atlas and its entry in MinecraftFontData.Advance.
        /// </summary>
        const string Glyphs = " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~АБВГДЕЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдежзийклмнопрстуфхцчшщъыьэюяЁё×—−→«»…°№·§±↑↓←";

        public static bool ModalActive { get; set; }
        public static bool FilmingMode { get; set; }

        public static void Experience(Rect area, float fraction)
        {
            Sprite(area, "hud_xp_background");
            // Out-of-range values clamp to an empty or full bar. For example, 0.4 draws the left
            // 40% of the progress texture, cropped through texcoords rather than stretched.
            fraction = Mathf.Clamp01(fraction);
            if (fraction > 0f)
                GUI.DrawTextureWithTexCoords(new Rect(area.x, area.y, area.width * fraction, area.height), MinecraftAssets.Texture("hud_xp_progress"),
                    new Rect(0f, 0f, fraction, 1f), true);
        }

        public static float TextWidth(string text, float scale = 1f)
        {
            float width = 0f;
            string value = text ?? "";
            for (int i = 0; i < value.Length; i++)
            {
                int index = Glyphs.IndexOf(value[i]);
                // A character missing from Glyphs counts as 6 units times scale.
                width += (index >= 0 ? MinecraftFontData.Advance[index] : 6) * scale;
            }
            return width;
        }

        public static void Text(Rect area, string text, float scale = 1f, bool center = false, Color? tint = null)
        {
            text = ModText.Get(text);
            if (string.IsNullOrEmpty(text)) return;
            // Scale only ever shrinks to fit the width. A string 120 units wide in a 60-wide area
            // at scale 1 drops to scale 0.5. A width of zero or less skips fitting.
            if (area.width > 0f) scale = Mathf.Min(scale, area.width / Mathf.Max(1f, TextWidth(text)));
            float x = center ? area.x + (area.width - TextWidth(text, scale)) * .5f : area.x;
            // Glyphs are 8 units tall, so this centres them vertically. Each quad is 16*scale
            // square and shifted up 3*scale so that it holds the 16-pixel atlas cell around the
            // glyph.
            float y = area.y + (area.height - 8f * scale) * .5f;
            Color old = GUI.color;
            try
            {
                Texture2D font = MinecraftAssets.Texture("ui_font");
                Color color = tint ?? Color.white;
                // Pass 0 draws a drop shadow at quarter brightness, offset one scale unit right
                // and down. Pass 1 draws the real text over it.
                for (int pass = 0; pass < 2; pass++)
                {
                    GUI.color = pass == 0 ? new Color(color.r * .25f, color.g * .25f, color.b * .25f, color.a) : color;
                    float cursor = x + (pass == 0 ? scale : 0f), top = y + (pass == 0 ? scale : 0f);
                    foreach (char character in text)
                    {
                        int index = Glyphs.IndexOf(character);
                        if (index < 0) index = Glyphs.IndexOf('?');
                        float u = (index % 16) * 16f / font.width;
                        // Unity texcoords start at the bottom, so the row is flipped. With a
                        // 256-pixel atlas, index 33 gives u = 1*16/256 = 0.0625 and v = 1 -
                        // 3*16/256 = 0.8125.
                        float v = 1f - ((index / 16) + 1) * 16f / font.height;
                        GUI.DrawTextureWithTexCoords(new Rect(cursor, top - 3f * scale, 16f * scale, 16f * scale), font,
                            new Rect(u, v, 16f / font.width, 16f / font.height), true);
                        cursor += MinecraftFontData.Advance[index] * scale;
                    }
                }
            }
            finally { GUI.color = old; }
        }

        /// <summary>Draws bitmap text snapped to whole pixels of the scaled canvas;
        /// <paramref name="canvasScale"/> converts GUI units to those pixels and back.</summary>
        public static void PlainText(Rect area, string text, int pixelScale = 1, bool center = false, Color? tint = null, float canvasScale = 1f)
        {
            text = ModText.Get(text);
            if (string.IsNullOrEmpty(text)) return;
            // Unlike Text, this draws no shadow and does not shrink to fit. pixelScale is a whole
            // number of at least 1, and canvasScale is floored at 0.001 so the later divisions
            // never divide by zero.
            pixelScale = Mathf.Max(1, pixelScale);
            canvasScale = Mathf.Max(0.001f, canvasScale);
            float width = TextWidth(text, pixelScale);
            // Positions are worked out in canvas pixels (GUI units times canvasScale), rounded,
            // then divided back when drawing. For example, canvasScale 2 and area.x 10.3 give
            // 20.6, which rounds to 21 pixels and is drawn at 10.5 units.
            float left = (float)System.Math.Round(area.x * canvasScale + (center ? (area.width * canvasScale - width) * .5f : 0f));
            float top = (float)System.Math.Round(area.y * canvasScale + (area.height * canvasScale - 8 * pixelScale) * .5f);
            Color old = GUI.color;
            try
            {
                GUI.color = tint ?? Color.white;
                Texture2D font = MinecraftAssets.Texture("ui_font");
                float cursor = left;
                foreach (char character in text)
                {
                    int index = Glyphs.IndexOf(character);
                    if (index < 0) index = Glyphs.IndexOf('?');
                    float u = (index % 16) * 16f / font.width, v = 1f - ((index / 16) + 1) * 16f / font.height;
                    GUI.DrawTextureWithTexCoords(new Rect(cursor / canvasScale, (top - 3 * pixelScale) / canvasScale, 16f * pixelScale / canvasScale, 16f * pixelScale / canvasScale),
                        font, new Rect(u, v, 16f / font.width, 16f / font.height), true);
                    cursor += MinecraftFontData.Advance[index] * pixelScale;
                }
            }
            finally { GUI.color = old; }
        }

        public static void Fill(Rect area, Color color)
        {
            Color old = GUI.color; GUI.color = color;
            // Unity's white texture tinted by GUI.color gives a solid rectangle.
            GUI.DrawTexture(area, Texture2D.whiteTexture);
            GUI.color = old;
        }

        public static void Sprite(Rect area, string asset)
        {
            GUI.DrawTextureWithTexCoords(area, MinecraftAssets.Texture(asset), new Rect(0f, 0f, 1f, 1f), true);
        }

        public static void LanguageButton(Rect area)
        {
            // The button is drawn only while GameLanguage owns it, and a click toggles the
            // language.
            if (GameLanguage.OwnsButton && Button(area, GameLanguage.ButtonLabel)) GameLanguage.Toggle();
        }

        public static bool Button(Rect area, string label, bool selected = false, bool primary = false)
        {
            bool hover = area.Contains(Event.current.mousePosition);
            // An invisible GUI.Button handles the click, and the visuals are then drawn over the
            // same area. Hover is read from the mouse position before this.
            bool pressed = GUI.Button(area, "", GUIStyle.none);
            string asset = !GUI.enabled ? "ui_button_disabled" : hover || selected ? "ui_button_highlighted" : "ui_button";
            Color old = GUI.color;
            // Enabled primary buttons are tinted red, lighter on hover. Disabled buttons keep the
            // caller's colour.
            if (primary && GUI.enabled) GUI.color = hover ? new Color(1f, .48f, .42f) : new Color(.94f, .32f, .27f);
            try { NineSlice(area, MinecraftAssets.Texture(asset)); }
            finally { GUI.color = old; }
            // The label is drawn after the colour has been restored, in grey while the GUI is
            // disabled.
            Text(area, label, 1f, true, GUI.enabled ? Color.white : new Color(.6f, .6f, .6f));
            return pressed;
        }

        private static void NineSlice(Rect r, Texture2D t)
        {
            // Splits the rect and the texture into a 3×3 grid with 3-unit and 3-pixel borders.
            // Corners keep their size, edges stretch in one direction and the centre stretches in
            // both. v runs from 1 down to 0 because texcoords start at the bottom.
            float[] x = {r.x, r.x + 3, r.x + r.width - 3, r.x + r.width};
            float[] y = {r.y, r.y + 3, r.y + r.height - 3, r.y + r.height};
            float[] u = {0, 3f / t.width, 1 - 3f / t.width, 1};
            float[] v = {1, 1 - 3f / t.height, 3f / t.height, 0};
            for (int row = 0; row < 3; row++) for (int col = 0; col < 3; col++)
                GUI.DrawTextureWithTexCoords(new Rect(x[col], y[row], x[col + 1] - x[col], y[row + 1] - y[row]), t,
                    new Rect(u[col], v[row + 1], u[col + 1] - u[col], v[row] - v[row + 1]), true);
        }
    }
}
