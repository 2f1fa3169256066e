/*
 * Client-side puff particles for mob deaths and despawns. Emit either spawns a burst of 20 puffs
 * at once or queues it with a delay. Tick, called each frame with the camera, releases due bursts,
 * pushes each puff upward with drag, advances its sprite frame and turns it to face the camera.
 * Puffs are destroyed when their age reaches their lifetime. The eight frame meshes and materials
 * are built lazily and shared by all instances. Clear frees one instance's puffs, and
 * DisposeAssets frees the shared assets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    /// <summary>Client-local Minecraft death/despawn puff sprites.</summary>
    internal sealed class LuckyMobDeathVisual
    {
        /// <summary>
        /// Frame starts at -1 so the first Frame call always assigns a mesh and material.
        /// </summary>
        private sealed class Poof
        {
            internal GameObject Object;
            internal MeshFilter Filter;
            internal MeshRenderer Renderer;
            internal int Frame = -1;
            internal Vector3 Velocity;
            internal float Age;
            internal float Life;
            internal float Scale;
        }
        /// <summary>
        /// The position is kept in the parent's local space, so a delayed burst still fires at the
        /// right spot if the parent moves while it waits.
        /// </summary>
        private sealed class Pending
        {
            internal Transform Parent;
            internal Vector3 Local;
            internal float Scale;
            internal float Delay;
        }
        private readonly List<Poof> particles = new List<Poof>();
        private readonly List<Pending> pending = new List<Pending>();
        private static readonly Mesh[] meshes = new Mesh[8];
        private static readonly Material[] materials = new Material[8];
        /// <summary>
        /// At most this many live puffs per instance.
        /// </summary>
        private const int Maximum = 160;

        /// <summary>
        /// Builds a frame's mesh and material on first use and caches both in the static arrays.
        /// The frame index must be 0..7 to fit those arrays.
        /// </summary>
        private static void Frame(Poof p, int frame)
        {
            if (meshes[frame] == null)
            {
                Texture2D texture = MinecraftAssets.Texture("mob_death_" + frame);
                PixelGeometry g = PixelGeometry.Flat(ToolAssets.Mask(texture), texture.width, texture.height);
                meshes[frame] = ToolAssets.MakeMesh(g, "Minecraft poof " + frame, false);
                materials[frame] = BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(), texture,
                    Vector2.one, "Minecraft white death poof " + frame);
            }
            p.Filter.sharedMesh = meshes[frame];
            p.Renderer.sharedMaterial = materials[frame];
            p.Frame = frame;
        }

        internal void Emit(Transform parent, Vector3 position, float scale, float delay = 0f)
        {
            if (parent == null || scale <= 0f || float.IsNaN(scale) || float.IsInfinity(scale)) return;
            if (delay > 0f)
            {
                // At most 16 queued bursts are kept; when full, the oldest is dropped.
                if (pending.Count >= 16) pending.RemoveAt(0);
                pending.Add(new Pending { Parent = parent, Local = parent.InverseTransformPoint(position),
                    Scale = scale, Delay = delay });
                return;
            }
            Spawn(parent, position, scale);
        }

        private void Spawn(Transform parent, Vector3 position, float scale)
        {
            // Keep a rolling pool and retire the oldest poof when it is full.
            for (int n = 0; n < 20; n++)
            {
                // With a cap of 160 and 20 puffs per burst, eight bursts fill the pool. A ninth
                // burst retires the 20 oldest puffs, one per new spawn.
                if (particles.Count >= Maximum)
                {
                    Destroy(particles[0]);
                    particles.RemoveAt(0);
                }
                GameObject o = new GameObject("Minecraft death poof");
                o.layer = parent.gameObject.layer;
                o.transform.SetParent(parent, false);
                // The offset spans ±0.5 sideways and 0..1 upward, times scale. At scale 2, puffs
                // spread over a 2×2 footprint up to 2 high.
                o.transform.position = position + new Vector3(
                    UnityEngine.Random.Range(-0.5f, 0.5f),
                    UnityEngine.Random.Range(0f, 1f),
                    UnityEngine.Random.Range(-0.5f, 0.5f)) * scale;
                o.transform.localScale = Vector3.one * LuckyMobVisualMotion.PoofWidth(
                    UnityEngine.Random.value, UnityEngine.Random.value) * scale;
                Poof p = new Poof { Object = o, Filter = o.AddComponent<MeshFilter>(),
                    Renderer = o.AddComponent<MeshRenderer>(), Velocity = UnityEngine.Random.insideUnitSphere * scale,
                    Life = LuckyMobVisualMotion.PoofLifetime(UnityEngine.Random.value), Scale = scale };
                p.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                p.Renderer.receiveShadows = false;
                Frame(p, 0);
                particles.Add(p);
            }
        }

        internal void Tick(float delta, Camera camera)
        {
            if (float.IsNaN(delta) || float.IsInfinity(delta) || delta <= 0f) return;
            // NaN, infinite and non-positive deltas skip the whole update, including pending
            // delays. A delta above 0.2 s is clamped so a long hitch cannot fling puffs.
            delta = Mathf.Min(delta, 0.2f);
            // The loop runs backwards so RemoveAt does not skip the next entry.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                Pending p = pending[i];
                p.Delay -= delta;
                // If the parent was destroyed, the queued burst is dropped without spawning.
                if (p.Parent == null) pending.RemoveAt(i);
                else if (p.Delay <= 0f)
                {
                    Spawn(p.Parent, p.Parent.TransformPoint(p.Local), p.Scale);
                    pending.RemoveAt(i);
                }
            }

            for (int i = particles.Count - 1; i >= 0; i--)
            {
                Poof p = particles[i];
                p.Age += delta;
                if (p.Object == null || p.Age >= p.Life)
                {
                    Destroy(p);
                    particles.RemoveAt(i);
                    continue;
                }
                // Puffs accelerate upward at 1.6·scale per second. The decay factor 0.9^(delta·20)
                // equals ×0.9 per twentieth of a second: a delta of 0.05 gives ×0.9, and 0.1 gives
                // ×0.81.
                p.Velocity += Vector3.up * (1.6f * p.Scale * delta);
                p.Object.transform.localPosition += p.Velocity * delta;
                p.Velocity *= Mathf.Pow(0.9f, delta * 20f);
                int frame = LuckyMobVisualMotion.PoofFrame(p.Age, p.Life);
                // The mesh and material are swapped only when the frame index changes.
                if (frame != p.Frame) Frame(p, frame);
                if (camera != null) p.Object.transform.rotation = camera.transform.rotation;
            }
        }

        private static void Destroy(Poof p)
        {
            if (p.Object != null)
            {
                // Deactivating first hides the puff at once, because Object.Destroy only takes
                // effect at the end of the frame.
                p.Object.SetActive(false);
                UnityEngine.Object.Destroy(p.Object);
            }
        }

        internal void Clear()
        {
            foreach (Poof p in particles) Destroy(p);
            particles.Clear();
            pending.Clear();
        }

        /// <summary>
        /// Destroys the shared materials and clears both static arrays, so the next Frame call
        /// rebuilds them.
        /// </summary>
        internal static void DisposeAssets()
        {
            for (int i = 0; i < 8; i++)
            {
                if (materials[i] != null) UnityEngine.Object.Destroy(materials[i]);
                materials[i] = null; meshes[i] = null;
            }
        }
    }
}
