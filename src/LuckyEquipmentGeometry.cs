/*
 * Builds and caches what lucky events draw: unit-cube boxes with optional convex colliders, six
 * one-pixel confetti colour materials, and camera-facing bitmap text labels cut from the ui_font
 * atlas. LuckyEventGeometry keeps its shared materials and textures in static fields and records
 * each one it creates in a list, so that Dispose can destroy them together and reset the caches.
 * LuckyPixelLabel builds one quad per character against a 16-column glyph grid. For text that
 * ViewerNameInk.IsOwner accepts, it instead draws a single quad showing a texture that
 * OwnerLabelMaterial builds and TickOwner redraws. The fireball hitbox passes qualifying player
 * damage to its runner's ReflectFireball.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
namespace MineKnuckle
{
    internal static class LuckyEventGeometry
    {
        /// <summary>
        /// Shared by every plain label and created on the first Label call; OwnerLabelMaterial
        /// copies it, so Label must have run before the owner material is first requested.
        /// </summary>
        private static Material labelMaterial;
        private static Material ownerMaterial;
        /// <summary>
        /// ownerInk holds the pixel buffer that TickOwner uploads into ownerTexture; both are
        /// created together in OwnerLabelMaterial and stay null until then, which makes TickOwner
        /// do nothing beforehand.
        /// </summary>
        private static Texture2D ownerTexture;
        private static ViewerNameInk ownerInk;
        /// <summary>
        /// Only the materials and textures created here are tracked; Box game objects are not added
        /// and are left to their parent.
        /// </summary>
        private static readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// One cached material per palette slot, filled lazily by ColorMaterial.
        /// </summary>
        private static readonly Material[] colors = new Material[6];
        internal static GameObject Box(Transform parent, string name, Vector3 local, Vector3 size,
            Material material, int layer, bool solid)
        {
            // SetParent with worldPositionStays false makes the local position and scale below
            // relative to the parent; the scale stretches the shared unit cube to the requested
            // size.
            GameObject go = new GameObject(name); go.layer = layer; go.transform.SetParent(parent, false);
            go.transform.localPosition = local; go.transform.localScale = size;
            go.AddComponent<MeshFilter>().sharedMesh = BlockAssets.Cube();
            MeshRenderer renderer = go.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            // Only solid boxes get a collider, which is convex and reuses the cube mesh; the
            // others are render-only.
            if (solid) { MeshCollider c = go.AddComponent<MeshCollider>(); c.sharedMesh = BlockAssets.Cube(); c.convex = true; }
            return go;
        }

        internal static Material ColorMaterial(int index)
        {
            // Wraps any int into 0..5, negatives included: -1 gives ((-1 % 6) + 6) % 6 = 5 and 8
            // gives 2.
            index = ((index % 6) + 6) % 6;
            if (colors[index] != null) return colors[index];
            Color[] palette = { new Color(1f, .76f, .12f), new Color(.25f, .85f, 1f), new Color(.95f, .28f, .5f),
                               new Color(.4f, 1f, .3f), new Color(.8f, .4f, 1f), Color.white };
            // A 1x1 texture holding the palette colour; Apply with makeNoLongerReadable true drops
            // the CPU copy after upload.
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.SetPixel(0, 0, palette[index]); texture.Apply(false, true); owned.Add(texture);
            colors[index] = BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(), texture, Vector2.one, "Lucky confetti " + index);
            owned.Add(colors[index]); return colors[index];
        }

        internal static LuckyPixelLabel Label(Transform parent, Vector3 local, int layer, float scale)
        {
            if (labelMaterial == null)
            {
                // Tries a second transparent shader if the first is missing; if neither exists,
                // the throw stops the first label from being built with no material.
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent");
                if (shader == null) throw new InvalidOperationException("No transparent shader for Lucky bitmap labels.");
                labelMaterial = new Material(shader);
                labelMaterial.mainTexture = MinecraftAssets.Texture("ui_font"); owned.Add(labelMaterial);
            }
            return new LuckyPixelLabel(parent, local, layer, scale, labelMaterial);
        }

        /// <summary>
        /// Returns the shared owner material and its texture width in pixels. On the first call it
        /// builds the ink, an 18-pixel-high point-filtered texture and a copy of labelMaterial,
        /// then draws the first frame at once through TickOwner.
        /// </summary>
        internal static Material OwnerLabelMaterial(out int width)
        {
            if (ownerMaterial == null) {
                Texture2D glyphs = MinecraftAssets.Texture("ui_font");
                ownerInk = new ViewerNameInk(glyphs.GetPixels32(), glyphs.width, glyphs.height);
                // Point filtering and clamping keep glyph pixels sharp and stop edge texels
                // wrapping across the quad; DontSave keeps the texture out of scene saving.
                ownerTexture = new Texture2D(ownerInk.Width, 18, TextureFormat.RGBA32, false) {
                    name = "Community author glyphs", filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave
                };
                owned.Add(ownerTexture);
                ownerMaterial = new Material(labelMaterial) {
                    name = "Community author label", mainTexture = ownerTexture,
                    hideFlags = HideFlags.DontSave
                };
                owned.Add(ownerMaterial); TickOwner();
            }
            width = ownerInk.Width; return ownerMaterial;
        }

        /// <summary>
        /// Moves the owner texture to the frame for the current Time.time and uploads to the GPU
        /// only when Refresh returns true; Face calls this each frame while an owner label is
        /// visible.
        /// </summary>
        internal static void TickOwner() {
            if (ownerInk == null || !ownerInk.Refresh(ViewerNameInk.FrameAt(Time.time))) return;
            ownerTexture.SetPixels32(ownerInk.Pixels); ownerTexture.Apply(false, false);
        }

        internal static void Dispose()
        {
            // Unity's overloaded null check skips objects already destroyed elsewhere.
            foreach (UnityEngine.Object o in owned) if (o != null) UnityEngine.Object.Destroy(o);
            // Clearing the caches makes the next ColorMaterial, Label or OwnerLabelMaterial call
            // rebuild its objects rather than return destroyed ones.
            owned.Clear(); Array.Clear(colors, 0, colors.Length); labelMaterial = null; ownerMaterial = null;
            ownerTexture = null; ownerInk = null;
        }
    }

    /// <summary>
    /// Owns its mesh and game object, which Dispose destroys; the plain material is shared through
    /// LuckyEventGeometry and is left alone.
    /// </summary>
    internal sealed class LuckyPixelLabel : IDisposable
    {
        /// <summary>
        /// Order of the glyphs in the atlas: a character's index here is its cell, at column index
        /// % 16 and row index / 16.
        /// </summary>
        private const string Characters = " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~АБВГДЕЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдежзийклмнопрстуфхцчшщъыьэюяЁё×—−→«»…°№·§±↑↓←";
        private readonly Mesh mesh;
        private readonly MeshRenderer renderer;
        private readonly Material plain;
        private bool owner; internal readonly GameObject Object;
        private readonly float pixel; private string last;
        internal LuckyPixelLabel(Transform parent, Vector3 local, int layer, float scale, Material material)
        {
            Object = new GameObject("Lucky Minecraft label"); Object.layer = layer; Object.transform.SetParent(parent, false);
            Object.transform.localPosition = local;
            // One font pixel in world units; at scale 1 a 16-pixel cell is 0.288 units tall.
            pixel = 0.018f * scale; mesh = new Mesh { name = "Lucky bitmap label" };
            Object.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = Object.AddComponent<MeshRenderer>();
            plain = material;
            renderer.sharedMaterial = plain;
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
        }
        /// <summary>
        /// Maps a character to its atlas cell and uses '?' for any character not in the table. The
        /// en dash reuses the em dash cell but is drawn only 6 pixels wide with a 7-pixel advance;
        /// every other glyph draws its full 16-pixel cell and advances by
        /// MinecraftFontData.Advance.
        /// </summary>
        private static int Glyph(char c, out int pixels, out int advance)
        {
            int glyph = Characters.IndexOf(c == '\u2013' ? '—' : c);
            if (glyph < 0) glyph = Characters.IndexOf('?');
            pixels = c == '\u2013' ? 6 : 16;
            advance = c == '\u2013' ? 7 : MinecraftFontData.Advance[glyph];
            return glyph;
        }
        internal void SetText(string text) { SetLabel(text, false); }
        /// <summary>
        /// Whether the owner style is used depends only on ViewerNameInk.IsOwner applied to the
        /// text itself.
        /// </summary>
        internal void SetViewerName(string text) { SetLabel(text, ViewerNameInk.IsOwner(text)); }

        private void SetLabel(string text, bool asOwner)
        {
            // Skips the rebuild when both the text and the style match the last call, so callers
            // can set the same text every frame cheaply.
            if (Object == null || (last == text && owner == asOwner)) return;
            last = text; owner = asOwner;
            if (owner)
            {
                renderer.sharedMaterial = LuckyEventGeometry.OwnerLabelMaterial(out int ownerWidth);
                // The quad is ownerWidth pixels wide and 18 pixels tall (±9), matching the owner
                // texture's 18-pixel height so that one texel covers one font pixel.
                float half = ownerWidth * pixel * .5f, h = 9f * pixel;
                mesh.Clear(); mesh.vertices = new[] { new Vector3(-half, -h, 0), new Vector3(-half, h, 0), new Vector3(half, h, 0), new Vector3(half, -h, 0) };
                mesh.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
                mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
                mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 }; mesh.RecalculateBounds(); return;
            }
            renderer.sharedMaterial = plain;
            float width = 0f;
            // A first pass sums the advances so the line can be centred: drawing starts at minus
            // half the total width.
            foreach (char c in text) { Glyph(c, out _, out int adv); width += adv * pixel; }
            List<Vector3> vertices = new List<Vector3>(); List<Vector2> uvs = new List<Vector2>();
            List<int> indices = new List<int>(); List<Color> colors = new List<Color>();
            float x = -width * .5f;
            Texture2D glyphs = MinecraftAssets.Texture("ui_font");
            foreach (char c in text)
            {
                int glyph = Glyph(c, out int pixels, out int adv);
                // Atlas rows count from the top but UVs count from the bottom, hence 1 minus the
                // row's lower edge. For glyph 33 ('A') in a 256x256 atlas: column 1 and row 2, so
                // u = 16/256 = 0.0625 and v = 1 - 3*16/256 = 0.8125.
                float u = (glyph % 16) * 16f / glyphs.width, v = 1f - ((glyph / 16) + 1) * 16f / glyphs.height;
                // w covers only the drawn pixels, so the en dash samples just 6 pixels of its
                // cell.
                float w = pixels / (float)glyphs.width, h = 16f / glyphs.height; int start = vertices.Count;
                vertices.Add(new Vector3(x, -8f * pixel, 0f)); vertices.Add(new Vector3(x, 8f * pixel, 0f));
                vertices.Add(new Vector3(x + pixels * pixel, 8f * pixel, 0f)); vertices.Add(new Vector3(x + pixels * pixel, -8f * pixel, 0f));
                uvs.Add(new Vector2(u, v)); uvs.Add(new Vector2(u, v + h)); uvs.Add(new Vector2(u + w, v + h)); uvs.Add(new Vector2(u + w, v));
                // Two triangles per quad, over the vertices bottom-left, top-left, top-right and
                // bottom-right.
                indices.Add(start); indices.Add(start + 1); indices.Add(start + 2); indices.Add(start); indices.Add(start + 2); indices.Add(start + 3);
                // x moves by the advance, not the drawn width, so glyph spacing follows the font's
                // advance data.
                for (int i = 0; i < 4; i++) colors.Add(Color.white); x += adv * pixel;
            }
            mesh.Clear(); mesh.SetVertices(vertices); mesh.SetUVs(0, uvs); mesh.SetColors(colors); mesh.SetTriangles(indices, 0); mesh.RecalculateBounds();
        }
        internal void Face(Camera camera) {
            if (Object == null || camera == null) return;
            // Copying the camera's rotation keeps the label plane facing the view.
            Object.transform.rotation = camera.transform.rotation;
            if (owner && renderer.isVisible) LuckyEventGeometry.TickOwner();
        }
        /// <summary>
        /// The mesh is created by this label and used by no other, so it is destroyed here together
        /// with the object.
        /// </summary>
        public void Dispose() { if (Object != null) UnityEngine.Object.Destroy(Object); if (mesh != null) UnityEngine.Object.Destroy(mesh); }
    }

    public sealed class LuckyFireballHitbox : MonoBehaviour, Damageable
    {
        internal LuckyEventRunner Owner;
        public GameObject GetGameObject() { return gameObject; }
        public bool Damage(float amount) { return false; }
        /// <summary>
        /// Forwards to ReflectFireball only a hit with positive damage whose source entity is a
        /// player, on a hitbox that has an Owner, and returns its result; damage given as a plain
        /// float is always refused.
        /// </summary>
        public bool Damage(Damageable.DamageInfo info) { ENT_Player player = info == null ? null : info.sourceEntity as ENT_Player; return info != null && info.amount > 0f && player != null && Owner != null && Owner.ReflectFireball(gameObject, player); }
    }
}
