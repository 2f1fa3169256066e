/*
 * Shows a pulsing, tilted yellow splash line with a drop shadow on the main menu. MenuSplash.Tick
 * runs repeatedly: it finds the menu manager and hides the splash outside the menu. Otherwise it
 * creates a MenuSplashGraphic once under the menu root, behind the menu screens, and marks its
 * vertices dirty every tick. On each rebuild the graphic lays out glyph quads from the font atlas
 * in screen pixels and converts them into its own rect.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace MineKnuckle
{
    internal static class SplashCatalog
    {
        /// <summary>
        /// Keys passed to ModText.Get; the chosen entry is looked up again on every tick.
        /// </summary>
        internal static readonly string[] Texts =
        {
            "Falling with style!",
            "Falling off cliffs!",
            "The sky is the limit!",
            "Finally with ladders!",
            "Don't look directly at the bugs!",
            "Big Pointy Teeth!",
            "Stop, hammertime!",
            "Run, coward! I hunger!",
            "Something's not quite right...",
            "Survive!"
        };
    }

    public sealed class MenuSplashGraphic : MaskableGraphic
    {
        internal string Text = "";

        public override Texture mainTexture => MinecraftAssets.Texture("ui_font");

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            // Without a canvas there is no screen-to-local conversion, so nothing is drawn.
            if (string.IsNullOrEmpty(Text) || canvas == null)
            {
                return;
            }
            // Screen-size factor; taking the smaller ratio keeps the layout within both
            // dimensions.
            float scale = Mathf.Min(Screen.width / 1857f, Screen.height / 1041f);
            Vector2 pivot = new Vector2(Screen.width * .5f + 235 * scale, Screen.height * .5f - 10 * scale);
            // Shrinks the size by up to 5%, twice per second. Unscaled time keeps it moving while
            // the game is paused.
            float pulse = 1 - Mathf.Abs(Mathf.Sin(Time.unscaledTime * Mathf.PI * 2)) * .05f;
            // Long texts shrink to fit about 400 text units and short ones cap at 4.5; for
            // example, a text width of 100 gives 4.
            float size = Mathf.Min(4.5f, 400 / MinecraftUi.TextWidth(Text, 1)) * scale * pulse;
            // Overlay canvases need a null camera for screen-to-local conversion.
            Camera camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            // Starts half the scaled text width left of the pivot, so the line is centred on it.
            float x = -MinecraftUi.TextWidth(Text, 1) * size * .5f;
            foreach (char raw in Text)
            {
                // The glyph index is the character's position in the atlas order string; unlisted
                // characters fall back to '?'.
                int c = " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~АБВГДЕЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдежзийклмнопрстуфхцчшщъыьэюяЁё×—−→«»…°№·§±↑↓←".IndexOf(raw);
                if (c < 0) c = " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~АБВГДЕЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдежзийклмнопрстуфхцчшщъыьэюяЁё×—−→«»…°№·§±↑↓←".IndexOf('?');
                // The shadow is emitted first, one size unit right and one down, so the main glyph
                // draws over it.
                AddGlyph(mesh, c, x + size, -5 * size, size, pivot, camera, new Color(.25f, .25f, 0, 1));
                AddGlyph(mesh, c, x, -4 * size, size, pivot, camera, new Color(1, 1, 0, 1));
                x += MinecraftFontData.Advance[c] * size;
            }
        }

        /// <summary>
        /// Adds one 16x16 atlas cell as a quad. Atlas rows run from the top, 16 glyphs per row, so
        /// v is measured down from the top. Corners go bottom-left, top-left, top-right,
        /// bottom-right. Each corner is rotated about the pivot by a fixed angle, then converted
        /// into the rect's local space.
        /// </summary>
        private void AddGlyph(VertexHelper mesh, int c, float x, float y, float scale, Vector2 pivot,
            Camera camera, Color32 tint)
        {
            int start = mesh.currentVertCount;
            Texture2D font = MinecraftAssets.Texture("ui_font");
            float u = (c % 16) * 16f / font.width;
            float v = 1 - ((c / 16 + 1) * 16f / font.height);
            for (int corner = 0; corner < 4; corner++)
            {
                float px = x + (corner == 2 || corner == 3 ? 16f * scale : 0);
                float py = y + (corner == 1 || corner == 2 ? 16f * scale : 0);
                Vector2 screen = pivot + new Vector2(px * .9396926f - py * .34202015f,
                    px * .34202015f + py * .9396926f);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, screen, camera, out Vector2 local);
                mesh.AddVert(new Vector3(local.x, local.y, 0), tint, new Vector2(
                    u + (corner == 2 || corner == 3 ? 16f / font.width : 0),
                    v + (corner == 1 || corner == 2 ? 16f / font.height : 0)));
            }
            // Two triangles over the four corners just added.
            mesh.AddTriangle(start, start + 1, start + 2);
            mesh.AddTriangle(start + 2, start + 3, start);
        }
    }

    internal sealed class MenuSplash
    {
        private readonly SplashSession session = new SplashSession();
        private MenuManager menu;
        private MenuSplashGraphic graphic;

        internal void Tick()
        {
            if (menu == null)
            {
                // Looked up on every tick until found.
                menu = UnityEngine.Object.FindAnyObjectByType<MenuManager>();
            }
            if (!InMenu)
            {
                if (graphic != null)
                {
                    graphic.gameObject.SetActive(false);
                }
                return;
            }
            if (menu.menu == null)
            {
                return;
            }
            // The session receives the catalog size and a random picker; Choice is read
            // afterwards.
            session.SelectOnce(SplashCatalog.Texts.Length, n => UnityEngine.Random.Range(0, n));
            if (graphic == null)
            {
                GameObject go = new GameObject("MineKnuckle menu splash", typeof(RectTransform));
                go.layer = menu.menu.gameObject.layer;
                go.transform.SetParent(menu.menu.transform, false);
                // Starts as the last sibling, then moves in front of the top-level ancestor, under
                // the menu root, of the earliest menu screen. Later siblings draw on top, so the
                // splash ends up behind every such screen.
                go.transform.SetAsLastSibling();
                foreach (UI_MenuScreen screen in UnityEngine.Object.FindObjectsByType<UI_MenuScreen>(
                    UnityEngine.FindObjectsInactive.Include, UnityEngine.FindObjectsSortMode.None))
                {
                    Transform top = screen.transform;
                    while (top.parent != null && top.parent != menu.menu.transform)
                    {
                        top = top.parent;
                    }
                    if (top.parent == menu.menu.transform && top.GetSiblingIndex() < go.transform.GetSiblingIndex())
                    {
                        go.transform.SetSiblingIndex(top.GetSiblingIndex());
                    }
                }
                graphic = go.AddComponent<MenuSplashGraphic>();
                // Not a raycast target, so it never blocks clicks on the menu.
                graphic.raycastTarget = false;
                graphic.Text = ModText.Get(SplashCatalog.Texts[session.Choice]);
                RectTransform rect = graphic.rectTransform;
                // Stretching over the parent rect lets screen pixels map across the whole menu
                // area.
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = rect.offsetMax = Vector2.zero;
            }
            graphic.Text = ModText.Get(SplashCatalog.Texts[session.Choice]);
            graphic.gameObject.SetActive(true);
            // The pulse depends on time, so the mesh is rebuilt on every tick.
            graphic.SetVerticesDirty();
        }

        /// <summary>
        /// True when the manager exists, is active and enabled, and no game is running.
        /// </summary>
        internal bool InMenu => menu != null && menu.isActiveAndEnabled && !CL_GameManager.IsInGame();

        internal void Dispose()
        {
            if (graphic != null)
            {
                UnityEngine.Object.Destroy(graphic.gameObject);
            }
            // Cleared so that the next Tick builds a new graphic.
            graphic = null;
        }
    }
}
