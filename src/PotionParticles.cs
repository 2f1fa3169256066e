/*
 * Spawns and animates a short burst of effect sprites and glass shards where a bottle breaks. Emit
 * builds the GameObjects under a parent and keeps them all in one shared list. Tick is called with
 * the elapsed time and moves, ages and re-frames each entry, turns it toward the camera, and
 * destroys it once its life is over. Clear destroys whatever is left.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    internal sealed class PotionParticles
    {
        /// <summary>
        /// Per-object simulation state. Position is kept in the parent's local space and is copied
        /// to the transform on each tick.
        /// </summary>
        private sealed class Particle
        {
            internal GameObject Object;
            internal MeshFilter Filter;
            internal MeshRenderer Renderer;
            internal PotionDefinition Definition;
            internal Vector3 Position;
            internal Vector3 Velocity;
            internal float Age;
            internal float Life;
            internal float Size;
            /// <summary>
            /// Starts at -1 so the first SetFrame call always builds a mesh, because no real frame
            /// equals it.
            /// </summary>
            internal int Frame = -1;
            internal int Shade;
            internal bool Instant;
            internal bool Shard;
        }

        /// <summary>
        /// The oldest entries sit at index 0, which the trimming in Emit relies on.
        /// </summary>
        private readonly List<Particle> particles = new List<Particle>();

        internal void Emit(Transform parent, Vector3 impact, int layer, PotionDefinition definition)
        {
            bool instant = false;
            // A bottle with either instant effect is flagged, so its sprites are drawn with the
            // instant look; bottles with only timed effects are not.
            foreach (PotionEffect effect in definition.Effects) instant |= effect == PotionEffect.Healing || effect == PotionEffect.Harming;
            for (int i = 0; i < 100; i++)
            {
                // Keeps the list at 400 entries by destroying and removing the oldest one before
                // each new sprite.
                if (particles.Count >= 400)
                {
                    UnityEngine.Object.Destroy(particles[0].Object);
                    particles.RemoveAt(0);
                }
                GameObject gameObject = new GameObject("Minecraft potion effect");
                gameObject.layer = layer;
                gameObject.transform.SetParent(parent, false);
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                // The radius, between 0 and 4, sets both the spawn offset (a tenth of it, so at
                // most 0.4 from the impact) and the outward speed. Sprites that start farther out
                // therefore also fly faster.
                float radius = UnityEngine.Random.value * 4f;
                Vector3 horizontal = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // Random.Range with int arguments excludes the maximum, so Life is 8 to 17
                // twentieths of a second (0.4 to 0.85 s) and Shade is 0 to 3.
                Particle p = new Particle { Object = gameObject, Filter = gameObject.AddComponent<MeshFilter>(), Renderer = gameObject.AddComponent<MeshRenderer>(), Definition = definition, Position = parent.InverseTransformPoint(impact) + horizontal * (radius * 0.1f), Velocity = horizontal * radius + Vector3.up * UnityEngine.Random.Range(0.4f, 2.8f), Life = UnityEngine.Random.Range(8, 18) / 20f, Size = UnityEngine.Random.Range(0.1f, 0.18f), Shade = UnityEngine.Random.Range(0, 4), Instant = instant };
                p.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                p.Renderer.receiveShadows = false;
                gameObject.transform.localPosition = p.Position;
                gameObject.transform.localScale = Vector3.one * p.Size;
                SetFrame(p, 7);
                particles.Add(p);
            }
            for (int i = 0; i < 8; i++)
            {
                GameObject gameObject = new GameObject("Minecraft splash bottle fragment");
                gameObject.layer = layer;
                gameObject.transform.SetParent(parent, false);
                // Shards start exactly at the impact, have a fixed size and live 0.3 to 0.65 s.
                // Their mesh is set once, from one of 16 random fragment variants, and is never
                // animated.
                Particle p = new Particle { Object = gameObject, Filter = gameObject.AddComponent<MeshFilter>(), Renderer = gameObject.AddComponent<MeshRenderer>(), Definition = definition, Position = parent.InverseTransformPoint(impact), Velocity = new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), UnityEngine.Random.Range(0.5f, 2f), UnityEngine.Random.Range(-1.5f, 1.5f)), Life = UnityEngine.Random.Range(0.3f, 0.65f), Size = 0.12f, Shard = true };
                p.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                p.Renderer.receiveShadows = false;
                PotionAssets.GlassFragment(p.Filter, p.Renderer, definition.Id, UnityEngine.Random.Range(0, 16));
                gameObject.transform.localPosition = p.Position;
                gameObject.transform.localScale = Vector3.one * p.Size;
                particles.Add(p);
            }
        }

        // Frame 7 is the start and 0 the end; an unchanged frame is not rebuilt.
        private static void SetFrame(Particle p, int frame)
        {
            if (p.Frame == frame) return;
            PotionAssets.ParticleFrame(p.Filter, p.Renderer, p.Definition, p.Instant, frame, p.Shade);
            p.Frame = frame;
        }

        internal void Tick(Camera camera, float delta)
        {
            // Walks backwards so that RemoveAt does not shift entries that are still to be
            // visited.
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                Particle p = particles[i];
                p.Age += Mathf.Max(0f, delta);
                // Also drops entries whose GameObject has already been destroyed elsewhere.
                if (p.Object == null || p.Age >= p.Life)
                {
                    if (p.Object != null) UnityEngine.Object.Destroy(p.Object);
                    particles.RemoveAt(i);
                    continue;
                }
                p.Position += p.Velocity * delta;
                // Damping is 0.96 per twentieth of a second whatever the frame rate: a 0.05 s step
                // multiplies the velocity by 0.96, a 0.1 s step by 0.9216.
                p.Velocity *= Mathf.Pow(0.96f, delta * 20f);
                // Shards fall under gravity, while effect sprites drift slowly upward.
                p.Velocity += Vector3.up * (p.Shard ? -9.8f : 0.12f) * delta;
                p.Object.transform.localPosition = p.Position;
                // Maps the fraction of life used to frames 7 down to 0 in eight equal slices. At
                // half its life a sprite has floor(0.5*8)=4, giving frame 3. The Min keeps the
                // frame from going below 0 if the ratio reaches 1.
                if (!p.Shard) SetFrame(p, 7 - Mathf.Min(7, Mathf.FloorToInt(p.Age / p.Life * 8f)));
                p.Object.transform.localScale = Vector3.one * p.Size;
                // Copying the camera's world rotation makes each quad face the view like a
                // billboard.
                if (camera != null) p.Object.transform.rotation = camera.transform.rotation;
            }
        }

        internal void Clear()
        {
            // Only GameObjects that still exist are destroyed; the list is emptied either way.
            foreach (Particle p in particles) if (p.Object != null) UnityEngine.Object.Destroy(p.Object);
            particles.Clear();
        }
    }
}
