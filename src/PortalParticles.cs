/*
 * Animates portal-style particles as small mesh GameObjects. PortalParticleMotion holds pure
 * functions of age, giving each particle's offset and size on a 20-per-second tick clock.
 * PortalParticles spawns bursts under a parent and caps how many live at once. Its Tick moves,
 * scales and faces each particle toward the camera, and removes expired ones. Clear destroys them
 * all.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Rewired;

namespace MineKnuckle {
    internal static class PortalParticleMotion {
        internal static float Size(float age, float life) {
            // Ease-out growth from 0 to 1 over the life. For example, half the life gives 1 - 0.25
            // = 0.75.
            float time = Math.Max(0f, Math.Min(1f, age / life));
            return 1f - (1f - time) * (1f - time);
        }

        /// <summary>
        /// The horizontal factor 1 + t - 2t² is 1 at t = 0, peaks at 1.125 at t = 0.25, and reaches
        /// 0 at t = 1, while height falls from 1 to 0. Tick 0 and earlier return a zero offset.
        /// </summary>
        internal static ToolPoint Tick(int tick, int life, float x, float z) {
            if (tick <= 0) return default;
            float time = Math.Min(1f, tick / (float)life);
            float horizontal = 1f + time - 2f * time * time;
            return new ToolPoint(x * horizontal, 1f - time, z * horizontal);
        }

        internal static ToolPoint Position(float seconds, int life, float x, float z) {
            // Blends the two whole ticks around the age. For example, 0.13 s is tick 2.6, so the
            // result is 0.4 of tick 2 plus 0.6 of tick 3.
            float tick = Math.Max(0f, seconds * 20f);
            int first = (int)tick;
            float blend = tick - first;
            return Tick(first, life, x, z) * (1f - blend) + Tick(first + 1, life, x, z) * blend;
        }
    }

    internal sealed class PortalParticles {
        private sealed class Particle {
            internal GameObject Object;
            internal Vector3 Start;
            internal float X, Z, Age, HalfSize, Scale;
            internal int Ticks;
        }
        private readonly List<Particle> particles = new List<Particle>();

        private static float Gaussian() {
            // Box-Muller standard normal sample. The clamp keeps Log away from zero.
            return Mathf.Sqrt(-2f * Mathf.Log(Mathf.Max(0.000001f, UnityEngine.Random.value))) * Mathf.Cos(2f * Mathf.PI * UnityEngine.Random.value);
        }

        internal void Emit(Transform parent, Vector3 impact, int layer, float scale) {
            for (int i = 0; i < 32; i++) {
                // Once 256 particles exist, the oldest is destroyed before each new one is added.
                if (particles.Count >= 256) { UnityEngine.Object.Destroy(particles[0].Object); particles.RemoveAt(0); }
                var go = new GameObject("Minecraft portal particle") { layer = layer };
                go.transform.SetParent(parent, false);
                // Start is converted to the parent's local space and raised by a random 0 to 2 ×
                // scale.
                Vector3 start = parent.InverseTransformPoint(impact) + Vector3.up * (UnityEngine.Random.value * 2f * scale);
                go.transform.localPosition = start;
                // Stays invisible until the first Tick sets its scale.
                go.transform.localScale = Vector3.zero;
                var filter = go.AddComponent<MeshFilter>();
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                ParticleAssets.Portal(filter, renderer, UnityEngine.Random.Range(0, 8), UnityEngine.Random.Range(0, 32));
                particles.Add(new Particle {
                    Object = go, Start = start, X = Gaussian(), Z = Gaussian(),
                    Ticks = UnityEngine.Random.Range(40, 50), HalfSize = .1f * (UnityEngine.Random.value * .2f + .5f), Scale = scale
                });
            }
        }

        internal void Tick(Camera camera, float delta) {
            // Iterates backward so RemoveAt does not skip the next particle.
            for (int i = particles.Count - 1; i >= 0; i--) {
                Particle particle = particles[i];
                particle.Age += Mathf.Max(0f, delta);
                float life = particle.Ticks / 20f;
                // Objects destroyed elsewhere are dropped here too.
                if (particle.Object == null || particle.Age >= life) {
                    if (particle.Object != null) UnityEngine.Object.Destroy(particle.Object);
                    particles.RemoveAt(i);
                    continue;
                }
                ToolPoint offset = PortalParticleMotion.Position(particle.Age, particle.Ticks, particle.X, particle.Z);
                particle.Object.transform.localPosition = particle.Start + new Vector3(offset.X, offset.Y, offset.Z) * particle.Scale;
                particle.Object.transform.localScale = Vector3.one * (2f * particle.HalfSize * particle.Scale *
                    PortalParticleMotion.Size(particle.Age, life));
                // Copying the camera's rotation keeps each quad facing the view.
                if (camera != null) particle.Object.transform.rotation = camera.transform.rotation;
            }
        }

        internal void Clear() {
            foreach (Particle particle in particles) if (particle.Object != null) UnityEngine.Object.Destroy(particle.Object);
            particles.Clear();
        }
    }
}
