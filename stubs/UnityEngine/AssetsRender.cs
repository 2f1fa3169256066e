// Stand-in for the Unity engine: renderers, MeshFilter, Camera (plain perspective and orthographic projection), Light
// and Animator. They hold their settings; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public bool enabled = true;
        public bool forceRenderingOff;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block.CopyFrom(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(block);

        internal virtual Bounds? LocalBounds => null;
        internal virtual bool WorldSpace => false;
        public Bounds bounds
        {
            get
            {
                var local = LocalBounds;
                if (local == null) return new Bounds(transform.position, Vector3.zero);
                return WorldSpace ? local.Value : Transformed(local.Value, transform.localToWorldMatrix);
            }
        }
        internal static Bounds Transformed(Bounds b, Matrix4x4 m)
        {
            var r = new Bounds(m.MultiplyPoint3x4(b.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                r.Encapsulate(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return r;
        }

        // Seen when some enabled camera draws its layer and the bounds reach into that camera's view.
        public bool isVisible
        {
            get
            {
                if (!enabled || forceRenderingOff || gameObject == null || !gameObject.activeInHierarchy || LocalBounds == null) return false;
                var b = bounds;
                foreach (var cam in Camera.Live)
                {
                    if (!cam.isActiveAndEnabled || (cam.cullingMask & (1 << gameObject.layer)) == 0) continue;
                    // Only the eight corners and the centre are tested, so a box that crosses the
                    // view while all nine points lie outside it reads as not visible. Unity tests
                    // the whole box against the frustum.
                    for (int i = 0; i < 9; i++)
                    {
                        var p = i == 8 ? b.center : b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        var v = cam.WorldToViewportPoint(p);
                        if (v.x >= 0 && v.x <= 1 && v.y >= 0 && v.y <= 1 && v.z >= cam.nearClipPlane && v.z <= cam.farClipPlane) return true;
                    }
                }
                return false;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds? LocalBounds { get { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : (Bounds?)null; } }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        internal override Bounds? LocalBounds => sharedMesh != null ? sharedMesh.bounds : (Bounds?)null;

        // Without bones the baked pose is the bind pose: the shared mesh's data.
        public void BakeMesh(Mesh mesh)
        {
            mesh.Clear();
            if (sharedMesh == null) return;
            mesh.vertices = sharedMesh.vertices; mesh.normals = sharedMesh.normals; mesh.tangents = sharedMesh.tangents;
            mesh.colors = sharedMesh.colors; mesh.uv = sharedMesh.uv; mesh.uv2 = sharedMesh.uv2;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i), i, false);
            mesh.bounds = sharedMesh.bounds;
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        internal override Bounds? LocalBounds => sprite != null ? sprite.bounds : (Bounds?)null;
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = { Vector3.zero, new Vector3(0, 0, 1) };
        public bool useWorldSpace = true;
        public float startWidth = 1f, endWidth = 1f;
        public int numCapVertices, numCornerVertices;
        public LineTextureMode textureMode;

        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, points.Length); Array.Copy(points, positions, n); return n; }

        internal override bool WorldSpace => useWorldSpace;
        internal override Bounds? LocalBounds
        {
            get
            {
                if (points.Length == 0) return null;
                var b = new Bounds(points[0], Vector3.zero);
                foreach (var p in points) b.Encapsulate(p);
                b.Expand(Math.Max(startWidth, endWidth));
                return b;
            }
        }
    }

    public sealed class Light : Behaviour { }

    public sealed class Animator : Behaviour
    {
        public float speed = 1f;
        public AnimatorCullingMode cullingMode;
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPostRender;
        internal static readonly List<Camera> Live = new List<Camera>();

        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, orthographicSize = 5f, depth;
        public bool orthographic, allowHDR = true, allowMSAA = true, useOcclusionCulling = true;
        public int cullingMask = -1;
        public RenderTexture targetTexture;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;
        float aspectSet = -1f;
        readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        public Camera() { Live.Add(this); }

        /// <summary>
        /// Unity scales pixel size by the camera's viewport rect, but this stub always uses the
        /// full target texture or screen.
        /// </summary>
        public int pixelWidth => targetTexture != null ? targetTexture.width : Math.Max(1, Screen.width);
        public int pixelHeight => targetTexture != null ? targetTexture.height : Math.Max(1, Screen.height);
        public float aspect { get => aspectSet > 0f ? aspectSet : (float)pixelWidth / pixelHeight; set => aspectSet = value; }

        // Camera space looks down -z, as in the engine; scale of the transform is ignored.
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * Matrix4x4.Inverse(Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one));
        public Matrix4x4 projectionMatrix => orthographic
            ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
            : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var half = HalfSize(local.z);
            return new Vector3(half.x == 0 ? 0.5f : local.x / half.x * 0.5f + 0.5f, half.y == 0 ? 0.5f : local.y / half.y * 0.5f + 0.5f, local.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            var half = HalfSize(position.z);
            return transform.position + transform.rotation * new Vector3((position.x * 2f - 1f) * half.x, (position.y * 2f - 1f) * half.y, position.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) { var v = WorldToViewportPoint(position); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Ray ScreenPointToRay(Vector3 position)
        {
            var near = ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, nearClipPlane));
            return new Ray(near, orthographic ? transform.forward : near - transform.position);
        }
        // Half width and height of the view at a distance along the view axis.
        Vector2 HalfSize(float distance)
        {
            float h = orthographic ? orthographicSize : distance * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector2(h * aspect, h);
        }

        /// <summary>
        /// Buffers are only stored and Render never runs them, where Unity executes them at the
        /// chosen camera event.
        /// </summary>
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(evt, out var list)) buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { if (buffers.TryGetValue(evt, out var list)) list.Remove(buffer); }

        // One render: the callbacks run around it; nothing is drawn.
        public void Render()
        {
            onPreCull?.Invoke(this);
            onPostRender?.Invoke(this);
        }

        // The frame loop renders after LateUpdate: canvases are placed, then every enabled camera renders, lowest depth first.
        internal static void RenderAll()
        {
            Canvas.PlaceAll();
            Live.RemoveAll(c => c.destroyed);
            var order = Live.FindAll(c => c.isActiveAndEnabled);
            order.Sort((a, b) => a.depth.CompareTo(b.depth));
            foreach (var c in order) if (c.isActiveAndEnabled) c.Render();
        }
    }
}
