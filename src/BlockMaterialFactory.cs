/*
 * Creates the opaque textured materials used for blocks. It uses the first supported shader from a
 * fixed list of unlit and Standard shaders. With the Standard shader, Create sets black albedo,
 * uses the texture as white emission, and turns off gloss and reflections, so blocks look unlit
 * with either kind of shader. On any failure the half-built material is destroyed before the
 * exception is rethrown.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace MineKnuckle
{
    internal static class BlockMaterialFactory
    {
        internal static bool IsStandard(Shader shader)
        {
            return shader.name == "Standard" || shader.name == "Standard (Specular setup)";
        }

        internal static Shader Resolve()
        {
            string[] names = { "Unlit/Texture", "Legacy Shaders/Unlit/Texture",
                "Standard", "Standard (Specular setup)"};
            foreach (string name in names)
            {
                Shader shader = Shader.Find(name);
                if (shader != null && shader.isSupported) return shader;
            }
            throw new InvalidOperationException("MineKnuckle: no supported unlit or emissive block shader is available.");
        }

        internal static Material Create(Shader shader, Texture2D texture, Vector2 scale, string name)
        {
            Material material = new Material(shader);
            try
            {
                material.name = name;
                material.hideFlags = HideFlags.DontSave;
                // Clears keywords so the only shader variants enabled are the ones set below.
                material.shaderKeywords = new string[0];
                if (!material.HasProperty("_MainTex"))
                    throw new InvalidOperationException("Surface shader has no _MainTex: " + shader.name);
                material.SetTexture("_MainTex", texture);
                material.SetTextureScale("_MainTex", scale);
                material.SetTextureOffset("_MainTex", Vector2.zero);
                material.renderQueue = (int)RenderQueue.Geometry;
                if (IsStandard(shader))
                {
                    if (!material.HasProperty("_EmissionMap") || !material.HasProperty("_EmissionColor"))
                        throw new InvalidOperationException("Standard fallback has no emission texture support.");
                    // Black albedo removes lit colour, leaving the emission map to supply all of
                    // it.
                    material.SetColor("_Color", new Color(0f, 0f, 0f, 1f));
                    material.SetTexture("_EmissionMap", texture);
                    material.SetTextureScale("_EmissionMap", scale);
                    material.SetTextureOffset("_EmissionMap", Vector2.zero);
                    material.SetColor("_EmissionColor", Color.white);
                    material.EnableKeyword("_EMISSION");
                    SetFloat(material, "_Metallic", 0f);
                    SetFloat(material, "_Glossiness", 0f);
                    SetFloat(material, "_GlossMapScale", 0f);
                    SetFloat(material, "_SpecularHighlights", 0f);
                    SetFloat(material, "_GlossyReflections", 0f);
                    if (material.HasProperty("_SpecColor")) material.SetColor("_SpecColor", Color.black);
                    material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                    material.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
                    material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                    // _Mode 0 with One/Zero blending and depth writes is the Standard shader's
                    // opaque setup.
                    SetFloat(material, "_Mode", 0f);
                    SetFloat(material, "_SrcBlend", (float)BlendMode.One);
                    SetFloat(material, "_DstBlend", (float)BlendMode.Zero);
                    SetFloat(material, "_ZWrite", 1f);
                    material.SetOverrideTag("RenderType", "Opaque");
                }
                else if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                return material;
            }
            catch { UnityEngine.Object.Destroy(material); throw; }
        }

        private static void SetFloat(Material material, string name, float value)
        {
            if (material.HasProperty(name)) material.SetFloat(name, value);
        }
    }

}
