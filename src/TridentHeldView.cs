/*
 * Rebuilds the trident mesh each charging frame by posing the model for the charge time, clipping
 * it against the hand and projecting it for the rendering camera. The mesh is then shown on a root
 * that follows the camera. It uses the shared CPU composite material from TridentAssets. Hide
 * zeroes the exposed charge value, and Dispose destroys the root and the mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MineKnuckle
{
    // Draws the charging trident in front of the rendering camera, clipped
    // against the hand and kept beyond the camera's near clip plane.
    internal sealed class TridentHeldView : IDisposable
    {
        private readonly HandMeshClip clip = new HandMeshClip();
        private readonly TridentGeometry geometry = TridentGeometry.Create();
        private readonly List<Vector3> vertices = new List<Vector3>(240);
        private readonly List<Vector2> uv = new List<Vector2>(240);
        private readonly GameObject root;
        private readonly Mesh mesh;
        internal float PortraitCharge01 { get; private set; }
        internal Transform PortraitRoot { get { return root == null ? null : root.transform; } }

        internal TridentHeldView(int layer)
        {
            root = new GameObject("MineKnuckle trident charge view");
            // The root stays inactive until the first Draw. Fetching CompositeMaterial here also
            // creates the composite texture, so Tick starts compositing it.
            root.layer = layer; root.SetActive(false);
            mesh = new Mesh { name = "Clipped Minecraft trident charge", hideFlags = HideFlags.DontSave };
            mesh.MarkDynamic(); root.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = root.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = TridentAssets.CompositeMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
        }

        internal void Draw(Camera camera, float seconds, int side)
        {
            PortraitCharge01 = ItemUseMotion.TridentCharge01(seconds);
            clip.Build(geometry, ItemUseMotion.Trident(seconds, side));
            ToolProjection projection = HeldToolView.Projection(camera);
            // Raises the depth scale to at least (nearClipPlane + 0.01) / HandMeshClip.Near so the
            // clipped model is not cut by the camera's near plane.
            projection.DepthScale = Mathf.Max(projection.DepthScale, (camera.nearClipPlane + .01f) / HandMeshClip.Near);
            vertices.Clear(); uv.Clear();
            foreach (TridentVertex vertex in clip.Vertices)
            {
                ToolPoint point = projection.Project(new ToolPoint(vertex.X, vertex.Y, vertex.Z));
                vertices.Add(new Vector3(point.X, point.Y, point.Z));
                uv.Add(new Vector2(vertex.U, 1f - vertex.V));
            }
            mesh.Clear(); mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(clip.Triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            // Positioned and rotated to match the camera.
            root.transform.SetPositionAndRotation(camera.transform.position, camera.transform.rotation);
            // Tick runs before activation so the composite texture is current on the first visible
            // frame.
            TridentAssets.Tick(); root.SetActive(true);
        }

        internal void Hide()
        {
            PortraitCharge01 = 0f;
            if (root != null) root.SetActive(false);
        }
        /// <summary>
        /// This mesh is not in TridentAssets' owned list, so it has to be destroyed here.
        /// </summary>
        public void Dispose() { if (root != null) UnityEngine.Object.Destroy(root); if (mesh != null) UnityEngine.Object.Destroy(mesh); }
    }
}
