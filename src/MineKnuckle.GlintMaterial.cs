/*
 * Makes an additive glint material from the built-in Standard shader, or returns null when that
 * shader is missing or unsupported or the project is not in gamma color space, so callers have to
 * handle null. SrcColor/One blending adds the texture's color, weighted by itself, on top of what
 * is already drawn. Depth writes are off, and queue Geometry + 1 draws it right after the opaque
 * geometry.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MineKnuckle
{
    // A non-writing additive copy of the item material.
    internal static class GlintMaterial
    {
        internal static Material TryCreate(Texture2D texture)
        {
            Shader shader = Shader.Find("Standard");
            if (shader == null || !shader.isSupported || QualitySettings.activeColorSpace != ColorSpace.Gamma)
                return null;
            Material material = BlockMaterialFactory.Create(shader, texture, Vector2.one,
                "Minecraft entity glint: SrcColor One");
            material.SetColor("_EmissionColor", new Color(1.15f, 1.15f, 1.15f, 1f));
            material.SetInt("_SrcBlend", (int)BlendMode.SrcColor);
            material.SetInt("_DstBlend", (int)BlendMode.One);
            material.SetInt("_ZWrite", 0);
            material.renderQueue = (int)RenderQueue.Geometry + 1;
            return material;
        }
    }
}
