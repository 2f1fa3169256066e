/*
 * Draws the crosshair as screen-space quads that invert the colors beneath it. The first Draw
 * builds a blending material and reads the crosshair texture once into a list of opaque texel
 * offsets centered on the texture. Each call then scales those offsets to the screen and emits one
 * quad per texel. Dispose clears both so that the next Draw rebuilds them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MineKnuckle
{
    internal sealed class InverseCrosshair : IDisposable
    {
        private readonly List<Vector2> pixels = new List<Vector2>();
        private Material material;

        internal void Draw()
        {
            if (material == null)
            {
                var shader = Shader.Find("Hidden/Internal-Colored");
                if (shader == null || !shader.isSupported) throw new InvalidOperationException("Inverting crosshair shader unavailable");
                material = new Material(shader);
                material.name = "MineKnuckle inverse crosshair";
                material.hideFlags = HideFlags.HideAndDontSave;
                // With a white source color, a OneMinusDstColor source factor and a zero
                // destination factor, the result is 1 minus the background, which is its inverse.
                material.SetInt("_SrcBlend", (int)BlendMode.OneMinusDstColor);
                material.SetInt("_DstBlend", (int)BlendMode.Zero);
                material.SetInt("_Cull", (int)CullMode.Off);
                material.SetInt("_ZWrite", 0);
                material.SetInt("_ZTest", (int)CompareFunction.Always);
                material.SetColor("_Color", Color.white);
                var texture = MinecraftAssets.Texture("crosshair");
                var samples = texture.GetPixels32();
                // Texels with alpha above 127 count as opaque. Offsets are relative to the texture
                // center, and row 0 is the bottom, which matches the upward y of the pixel matrix.
                for (int y = 0; y < texture.height; y++)
                    for (int x = 0; x < texture.width; x++)
                        if (samples[(y * texture.width) + x].a > 127)
                            pixels.Add(new Vector2(x - (texture.width / 2), y - (texture.height / 2)));
            }
            if (!material.SetPass(0)) return;
            // One texel covers a whole number of screen pixels, at least 1; at 1080 pixels high it
            // is round(2.7) = 3.
            float size = Mathf.Max(1f, Mathf.Round(Screen.height / 400f));
            // Flooring keeps the quad edges on whole pixels.
            float left = Mathf.Floor((Screen.width * 0.5f) - (size * 0.5f));
            float bottom = Mathf.Floor((Screen.height * 0.5f) - (size * 0.5f));
            GL.PushMatrix();
            try
            {
                GL.LoadPixelMatrix(0f, Screen.width, 0f, Screen.height);
                GL.Begin(GL.QUADS);
                GL.Color(Color.white);
                foreach (var pixel in pixels)
                {
                    float x = left + (pixel.x * size), y = bottom + (pixel.y * size);
                    GL.Vertex3(x, y, 0f);
                    GL.Vertex3(x + size, y, 0f);
                    GL.Vertex3(x + size, y + size, 0f);
                    GL.Vertex3(x, y + size, 0f);
                }
                GL.End();
            }
            finally { GL.PopMatrix(); }
        }

        public void Dispose()
        {
            if (material != null) UnityEngine.Object.Destroy(material);
            material = null;
            pixels.Clear();
        }
    }
}
