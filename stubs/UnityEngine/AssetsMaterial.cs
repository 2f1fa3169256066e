// Stand-in for the Unity engine: Shader, Material, MaterialPropertyBlock and the UnityEngine.Rendering enums and CommandBuffer.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer, BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque }

    // Records its draws; nothing is drawn.
    public class CommandBuffer : IDisposable
    {
        internal struct MeshDraw { internal Mesh mesh; internal Matrix4x4 matrix; internal Material material; internal int submesh; }
        public string name = "";
        internal readonly List<MeshDraw> draws = new List<MeshDraw>();
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0) => draws.Add(new MeshDraw { mesh = mesh, matrix = matrix, material = material, submesh = submeshIndex });
        public void Release() => draws.Clear();
        public void Dispose() => Release();
    }
}

namespace UnityEngine
{
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        static readonly string[] standard = { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_SmoothnessTextureChannel", "_SpecularHighlights", "_GlossyReflections", "_BumpScale", "_BumpMap", "_Parallax", "_ParallaxMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMapScale", "_DetailNormalMap", "_UVSec", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" };
        // Properties the built-in shaders declare; any other shader declares _MainTex, _Color and whatever its materials set.
        static readonly Dictionary<string, string[]> builtIn = new Dictionary<string, string[]>
        {
            ["Standard"] = Concat(standard, "_Metallic", "_MetallicGlossMap"),
            ["Standard (Specular setup)"] = Concat(standard, "_SpecColor", "_SpecGlossMap"),
            ["Unlit/Texture"] = new[] { "_MainTex" },
            ["Legacy Shaders/Unlit/Texture"] = new[] { "_MainTex" },
            ["Unlit/Transparent"] = new[] { "_MainTex" },
            ["Unlit/Transparent Cutout"] = new[] { "_MainTex", "_Cutoff" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color", "_RendererColor", "_Flip", "PixelSnap", "_AlphaTex", "_EnableExternalAlpha" },
            ["UI/Default"] = new[] { "_MainTex", "_Color", "_StencilComp", "_Stencil", "_StencilOp", "_StencilWriteMask", "_StencilReadMask", "_ColorMask", "_UseUIAlphaClip" },
            ["Hidden/Internal-Colored"] = new[] { "_Color", "_SrcBlend", "_DstBlend", "_ZWrite", "_ZBias", "_ZTest", "_Cull" },
            ["Legacy Shaders/Particles/Alpha Blended"] = new[] { "_TintColor", "_MainTex", "_InvFade" },
        };
        static string[] Concat(string[] a, params string[] b) { var r = new string[a.Length + b.Length]; a.CopyTo(r, 0); b.CopyTo(r, a.Length); return r; }

        internal readonly HashSet<string> properties;
        internal readonly bool open;
        Shader(string name)
        {
            this.name = name;
            open = !builtIn.TryGetValue(name, out var declared);
            properties = new HashSet<string>(declared ?? new[] { "_MainTex", "_Color" });
        }

        /// <summary>
        /// Unlike Unity, where Find gives null for a shader it cannot locate, this stub makes and
        /// caches a shader for any non-empty name, so only a null or empty name gives null.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!shaders.TryGetValue(name, out var s) || s == null) shaders[name] = s = new Shader(name);
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) { idNames.Add(name); ids[name] = id = idNames.Count; }
            return id;
        }
        internal static string NameOf(int id) => id > 0 && id <= idNames.Count ? idNames[id - 1] : null;
        public bool isSupported => true;
        /// <summary>
        /// Unity takes the queue from the shader's own Queue tag, but this stub guesses it from the
        /// name. It gives 3000 when the name holds Transparent or Particles or starts with Sprites/
        /// or UI/, and 2000 otherwise.
        /// </summary>
        public int renderQueue => name.Contains("Transparent") || name.StartsWith("Sprites/") || name.StartsWith("UI/") || name.Contains("Particles") ? 3000 : 2000;
    }

    // Named property values shared by Material and MaterialPropertyBlock.
    internal class PropertyValues
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal T Get<T>(string name, T fallback) => values.TryGetValue(name, out var v) && v is T t ? t : fallback;
        internal void Set(string name, object value) => values[name] = value;
        internal static string N(int id) => Shader.NameOf(id) ?? "";
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyValues props = new PropertyValues();
        public void Clear() => props.values.Clear();
        public void SetFloat(string name, float value) => props.Set(name, value);
        public void SetFloat(int id, float value) => props.Set(PropertyValues.N(id), value);
        public void SetInt(string name, int value) => props.Set(name, (float)value);
        public void SetColor(string name, Color value) => props.Set(name, value);
        public void SetVector(int id, Vector4 value) => props.Set(PropertyValues.N(id), value);
        public Texture GetTexture(string name) => props.Get<Texture>(name, null);
        internal void CopyFrom(MaterialPropertyBlock other) { Clear(); if (other != null) foreach (var p in other.props.values) props.values[p.Key] = p.Value; }
    }

    public class Material : Object
    {
        internal readonly PropertyValues props = new PropertyValues();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        Shader shaderRef;
        int queue = -1;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public bool enableInstancing;

        public Material(Shader shader) { shaderRef = shader; }
        public Material(Material source)
        {
            shaderRef = source.shaderRef; queue = source.queue; globalIlluminationFlags = source.globalIlluminationFlags;
            name = source.name; enableInstancing = source.enableInstancing;
            foreach (var p in source.props.values) props.values[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
            foreach (var t in source.tags) tags[t.Key] = t.Value;
        }

        public Shader shader { get => shaderRef; set => shaderRef = value; }
        public int renderQueue { get => queue >= 0 ? queue : shaderRef != null ? shaderRef.renderQueue : 2000; set => queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public string[] shaderKeywords { get { var a = new string[keywords.Count]; keywords.CopyTo(a); return a; } set { keywords.Clear(); if (value != null) keywords.UnionWith(value); } }

        public bool HasProperty(string name) => shaderRef != null && shaderRef.properties.Contains(name);
        void Set(string name, object value)
        {
            props.Set(name, value);
            // In Unity, HasProperty answers only from what the shader declares. Here, setting a
            // value on a shader outside the built-in table adds that name, so HasProperty then
            // reports it.
            if (shaderRef != null && shaderRef.open) shaderRef.properties.Add(name);
        }
        public void SetColor(string name, Color value) => Set(name, value);
        public Color GetColor(string name) => props.Get(name, name == "_Color" || name == "_TintColor" ? Color.white : name == "_EmissionColor" ? Color.black : default(Color));
        public void SetFloat(string name, float value) => Set(name, value);
        public float GetFloat(string name) => props.Get(name, name == "_Cutoff" ? 0.5f : name == "_SrcBlend" ? 1f : name == "_ZWrite" ? 1f : 0f);
        public void SetInt(string name, int value) => Set(name, (float)value);
        public void SetTexture(string name, Texture value) => Set(name, value);
        public Texture GetTexture(string name) => props.Get<Texture>(name, null);
        public void SetTextureOffset(string name, Vector2 value) { var st = ST(name); Set(name + "_ST", new Vector4(st.x, st.y, value.x, value.y)); }
        public void SetTextureScale(string name, Vector2 value) { var st = ST(name); Set(name + "_ST", new Vector4(value.x, value.y, st.z, st.w)); }
        public Vector2 GetTextureOffset(string name) { var st = ST(name); return new Vector2(st.z, st.w); }
        public Vector2 GetTextureScale(string name) { var st = ST(name); return new Vector2(st.x, st.y); }
        Vector4 ST(string name) => props.Get(name + "_ST", new Vector4(1, 1, 0, 0));

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string value) { if (string.IsNullOrEmpty(value)) tags.Remove(tag); else tags[tag] = value; }
        /// <summary>
        /// This stub reads only tags set through SetOverrideTag and ignores searchFallbacks, while
        /// Unity also returns the shader's own tags such as RenderType.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => tags.TryGetValue(tag, out var v) ? v : defaultValue;
        /// <summary>
        /// Nothing is bound for drawing here. The call reports success only for pass 0 of a
        /// material that has a shader, whereas Unity checks the pass index against the shader's
        /// passes.
        /// </summary>
        public bool SetPass(int pass) => shaderRef != null && pass == 0;
    }
}
