/*
 * Spawns short-lived crumb particles in front of a camera and rebuilds one dynamic mesh of small
 * textured quads from them on every draw. Emit places new crumbs in world space, offset from the
 * eye camera's position and rotation. Draw ages, moves and drops crumbs, converts each into
 * eye-local coordinates, and projects its four corners through HeldToolView's projection for the
 * render camera. The vertex, UV and triangle lists are reused between calls, so crumbs move and
 * expire only as often as Draw is called.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MineKnuckle
{
    // Tiny textured bites falling away from the food while it is eaten.
    // Camera-space quads keep the fragments inside the visible hand.
    internal sealed class FoodCrumbs : IDisposable
    {
        /// <summary>
        /// A struct, so Draw copies each crumb out of the list, changes the copy and must write it
        /// back, or the update is lost.
        /// </summary>
        private struct Crumb
        {
            internal Vector3 Position;
            internal Vector3 Velocity;
            internal float Age, Life, U, V, Size;
        }
        private readonly GameObject root;
        private readonly Mesh mesh;
        /// <summary>
        /// The capacity of 48 matches the cap in Emit.
        /// </summary>
        private readonly List<Crumb> particles = new List<Crumb>(48);
        /// <summary>
        /// Four vertices per crumb: 48 × 4 = 192, and six triangle indices per crumb give the 288
        /// below.
        /// </summary>
        private readonly List<Vector3> vertices = new List<Vector3>(192);
        private readonly List<Vector2> uv = new List<Vector2>(192);
        private readonly List<int> triangles = new List<int>(288);

        internal FoodCrumbs(Transform parent, int layer, Material material)
        {
            root = new GameObject("Minecraft eating crumbs");
            root.layer = layer;
            root.transform.SetParent(parent, false);
            // MarkDynamic marks the mesh for frequent rewrites, because Draw replaces its contents
            // on each call.
            mesh = new Mesh { name = "Eating particles", hideFlags = HideFlags.DontSave };
            mesh.MarkDynamic();
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = root.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        internal void Emit(Camera eye, int count)
        {
            if (eye == null) return;
            // Adding stops once 48 crumbs are alive, so any part of count beyond the free room is
            // dropped; a count of zero or less adds nothing.
            for (int i = 0; i < count && particles.Count < 48; i++)
                particles.Add(new Crumb
                {
                    Position = eye.transform.position + eye.transform.rotation *
                        new Vector3(UnityEngine.Random.Range(-0.15f, 0.15f), UnityEngine.Random.Range(-0.9f, -0.3f), 0.6f),
                    Velocity = eye.transform.rotation * new Vector3(UnityEngine.Random.Range(-1f, 1f),
                        UnityEngine.Random.Range(2f, 4f), 0f) + Vector3.up,
                    Life = UnityEngine.Random.Range(0.25f, 0.5f),
                    Size = UnityEngine.Random.Range(0.025f, 0.045f),
                    U = UnityEngine.Random.Range(4, 10) / 16f,
                    V = UnityEngine.Random.Range(4, 10) / 16f
                });
        }

        internal void Draw(Camera eye, Camera render, float delta)
        {
            if (eye == null || render == null) return;
            vertices.Clear(); uv.Clear(); triangles.Clear();
            ToolProjection projection = HeldToolView.Projection(render);
            Quaternion inverse = Quaternion.Inverse(eye.transform.rotation);
            // Walks backwards so RemoveAt does not shift crumbs that have not been visited yet.
            for (int idx = particles.Count - 1; idx >= 0; idx--)
            {
                Crumb crumb = particles[idx];
                crumb.Age += delta;
                if (crumb.Age >= crumb.Life) { particles.RemoveAt(idx); continue; }
                crumb.Position += crumb.Velocity * delta;
                // Gravity of 12 units per second squared is added after the position step, so the
                // first step uses the launch velocity unchanged.
                crumb.Velocity += Vector3.down * (12f * delta);
                particles[idx] = crumb;
                Vector3 local = inverse * (crumb.Position - eye.transform.position);
                // Crumbs behind the eye or closer than 0.1 in front of it are not drawn but stay
                // alive.
                if (local.z < 0.1f) continue;
                int start = vertices.Count;
                for (int v = 0; v < 4; v++)
                {
                    // Corners run (-1,-1), (1,-1), (1,1), (-1,1) in units of Size around the crumb
                    // centre.
                    float x = v == 0 || v == 3 ? -1f : 1f, y = v < 2 ? -1f : 1f;
                    ToolPoint p = projection.Project(new ToolPoint(
                        local.x + x * crumb.Size, local.y + y * crumb.Size, local.z));
                    vertices.Add(new Vector3(p.X, p.Y, p.Z));
                    // (x + 1) / 8 runs from 0 to 0.25, so each quad shows a quarter-wide patch of
                    // the texture starting at U, V.
                    uv.Add(new Vector2(crumb.U + (x + 1f) / 8f, crumb.V + (y + 1f) / 8f));
                }
                foreach (int index in new[] { 0, 2, 1, 0, 3, 2 }) triangles.Add(start + index);
            }
            // Clearing first drops the old triangles before fewer vertices are set, so no index
            // can point past the new vertex list.
            mesh.Clear();
            mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
        }

        public void Dispose()
        {
            if (root != null) UnityEngine.Object.Destroy(root);
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
        }
    }
}
