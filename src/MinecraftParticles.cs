/*
 * Spawns and animates smoke and explosion billboards under a parent transform, each one its own
 * GameObject with a mesh. Burst sprays 36 smoke puffs at once and registers an emitter, stored in
 * parent-local space. In Tick, the emitter's clock spawns later waves of explosion sprites. Smoke
 * adds one rising puff. Tick then ages, moves, scales and re-frames every particle, destroying
 * those past their life. Animation frames come from ExplosiveRules and are only re-applied through
 * ParticleAssets when they change. Emitters are capped at 24 and particles at 512.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MineKnuckle
{
    internal sealed class MinecraftParticles
    {
        private sealed class Particle
        {
            internal GameObject Object;
            internal MeshFilter Mesh;
            internal MeshRenderer Renderer;
            internal Vector3 Velocity;
            internal float Age, Life, Size;
            internal bool Explosion;
            /// <summary>
            /// Frame starts at -1 so the first SetFrame call always applies a mesh.
            /// </summary>
            internal int Shade, Frame = -1;
        }
        private sealed class Emitter
        {
            internal Vector3 Local;
            internal float Scale;
            internal readonly ExplosionEmitterClock Clock = new ExplosionEmitterClock();
        }
        private readonly List<Particle> particles = new List<Particle>();
        private readonly List<Emitter> emitters = new List<Emitter>();
        internal void Burst(Transform parent, Vector3 position, int layer, float scale)
        {
            // Past 24 emitters a burst still spawns its smoke but gets no later explosion waves.
            // The local point keeps the waves attached if the parent moves.
            if (emitters.Count < 24)
                emitters.Add(new Emitter { Local = parent.InverseTransformPoint(position), Scale = scale });
            for (int i = 0; i < 36; i++)
            {
                Vector3 offset = UnityEngine.Random.insideUnitSphere * (scale * 3.5f);
                // Puffs alternate between light and dark shades and are pushed outward along their
                // offset at 1 to 4 units per second.
                Smoke(parent, position + offset, layer, scale, i % 2 == 0, offset.normalized * UnityEngine.Random.Range(1f, 4f));
            }
        }
        internal void Smoke(Transform parent, Vector3 position, int layer, float scale, bool white = false, Vector3 velocity = default(Vector3))
        {
            // Size is 0.12 to 0.35 times scale and life 0.8 to 1.8 s. Shade is 7 to 10 when white
            // and 1 to 3 otherwise, because the integer Range excludes its maximum. An upward
            // drift of 0.4 to 0.9 times scale is always added.
            Add(parent, position, layer, false, UnityEngine.Random.Range(.12f, .35f) * scale,
                UnityEngine.Random.Range(.8f, 1.8f), white ? UnityEngine.Random.Range(7, 11) : UnityEngine.Random.Range(1, 4),
                velocity + Vector3.up * UnityEngine.Random.Range(.4f, 0.9f) * scale);
        }
        private void Add(Transform parent, Vector3 position, int layer, bool explosion, float size, float life, int shade, Vector3 velocity)
        {
            // Spawns are dropped silently once 512 particles exist.
            if (particles.Count >= 512) return;
            var go = new GameObject(explosion ? "Minecraft explosion" : "Minecraft smoke");
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            var filter = go.AddComponent<MeshFilter>();
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            var particle = new Particle
            {
                Object = go, Mesh = filter, Renderer = renderer, Explosion = explosion,
                Size = size, Life = life, Shade = shade, Velocity = velocity
            };
            particles.Add(particle);
            SetFrame(particle, 0);
        }
        private static void SetFrame(Particle p, int ageTick)
        {
            // Age and life are counted in ticks of 1/20 s. The +0.01 keeps a product such as 7
            // that lands just below it from truncating to 6.
            int desired = ExplosiveRules.ParticleFrame(ageTick, (int)(p.Life * 20f + .01f), p.Explosion);
            if (desired == p.Frame) return;
            p.Frame = desired;
            ParticleAssets.Frame(p.Mesh, p.Renderer, p.Explosion, desired, p.Shade);
        }
        internal void Tick(Transform parent, Camera camera, int layer, float delta)
        {
            // Emitters are walked backwards so RemoveAt does not skip the next one.
            for (int i = emitters.Count - 1; i >= 0; i--)
            {
                Emitter emitter = emitters[i];
                // The count is read before Advance so later waves get smaller sprites.
                int before = emitter.Clock.Emitted;
                int burst = emitter.Clock.Advance(delta);
                for (int step = 0; step < burst; step++)
                {
                    for (int n = 0; n < 6; n++)
                    {
                        Vector3 offset = new Vector3(UnityEngine.Random.value - UnityEngine.Random.value,
                            UnityEngine.Random.value - UnityEngine.Random.value,
                            UnityEngine.Random.value - UnityEngine.Random.value) * (4f * emitter.Scale);
                        // With Scale 1, wave 0 gives size 4, wave 8 gives 2, and wave 16 gives 0.
                        float size = 4f * (1f - (before + step) / 16f) * emitter.Scale;
                        Add(parent, parent.TransformPoint(emitter.Local + offset), layer, true,
                            size, UnityEngine.Random.Range(6, 10) / 20f, UnityEngine.Random.Range(4, 11), Vector3.zero);
                    }
                }
                if (emitter.Clock.Finished) emitters.RemoveAt(i);
            }
            for (int index = particles.Count - 1; index >= 0; index--)
            {
                Particle p = particles[index];
                p.Age += delta;
                // A particle whose GameObject was destroyed elsewhere is just dropped from the
                // list.
                if (p.Object == null || p.Age >= p.Life)
                {
                    if (p.Object != null) UnityEngine.Object.Destroy(p.Object);
                    particles.RemoveAt(index);
                    continue;
                }
                if (!p.Explosion)
                {
                    // Smoke moves in parent-local space. Velocity keeps 0.9 per 1/20 s tick,
                    // written with Pow so the damping does not depend on frame rate, and gains a
                    // slight upward pull.
                    p.Object.transform.localPosition += p.Velocity * delta;
                    p.Velocity *= Mathf.Pow(.9f, delta * 20f);
                    p.Velocity += Vector3.up * (.08f * delta);
                }
                // Copying the camera rotation makes each quad face the camera.
                p.Object.transform.rotation = camera.transform.rotation;
                // Smoke grows from 25% to full size by 0.075 s of age. Explosion sprites appear at
                // full size.
                p.Object.transform.localScale = Vector3.one * p.Size * (p.Explosion ? 1f : Mathf.Min(1f, p.Age * 10f + .25f));
                SetFrame(p, (int)(p.Age * 20f));
            }
        }
        internal void Clear() { particles.Clear(); emitters.Clear(); }
    }
}
