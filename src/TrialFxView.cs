/*
 * Simulates and draws flare-shot fireworks, wind gusts and mace strikes as one batched mesh of
 * camera-facing quads. Track subscribes to a projectile and records a Flight. Each LateUpdate lays
 * trails along its path and bursts it when its fuse runs out, while a hit bursts it at once
 * through Hit. Gust, Strike and Burst write Fleck structs into a fixed array. After flights,
 * queued twinkle sounds and movement are updated, Draw rebuilds the mesh. Setup builds the atlas,
 * material and renderer on first draw. Positions are kept in this object's local space.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    internal sealed class TrialFxView : MonoBehaviour
    {
        /// <summary>
        /// The atlas is a 16 by 8 grid of 32-pixel cells. Slots 0-71 hold eight spark frames for
        /// each of nine dyes at tint*Rows+frame, 72-83 the gust frames, 84-90 the small gust
        /// frames, and 91-99 one flash per dye.
        /// </summary>
        private const int GustSlot = 72, SmallSlot = 84, FlashSlot = 91, Cell = 32, Cols = 16, Rows = 8;
        /// <summary>
        /// Only the first used entries are live. A removal copies the last live entry into the gap,
        /// so order is not kept.
        /// </summary>
        private readonly Fleck[] particles = new Fleck[TrialFxRules.Capacity];
        private readonly List<Flight> flights = new List<Flight>(TrialFxRules.ShotLimit);
        private readonly List<Twinkle> tails = new List<Twinkle>(TrialFxRules.ShotLimit);
        /// <summary>
        /// Reused every frame, with four vertices and six indices per drawn particle.
        /// </summary>
        private readonly List<Vector3> verts = new List<Vector3>(TrialFxRules.Capacity * 4);
        private readonly List<Vector2> uvs = new List<Vector2>(TrialFxRules.Capacity * 4);
        private readonly List<Color32> colors = new List<Color32>(TrialFxRules.Capacity * 4);
        private readonly List<int> faces = new List<int>(TrialFxRules.Capacity * 6);
        private int used;
        /// <summary>
        /// Once a drawing error sets this, drawing stays off for this component's life while
        /// simulation goes on.
        /// </summary>
        private bool drawingFailed;
        private Mesh mesh;
        private MeshRenderer render;
        private Material material;
        private Texture2D atlas;
        /// <summary>
        /// Index 0 is plain white and is used for the untinted gust tiles.
        /// </summary>
        private static readonly Color32[] dye = new Color32[] {
            new Color32(255,255,255,255), new Color32(179,49,44,255), new Color32(235,136,68,255),
            new Color32(222,207,42,255), new Color32( 37,49,146,255), new Color32(102,137,211,255),
            new Color32(195, 84,205,255), new Color32(216,129,152,255), new Color32( 65,205, 52,255)
        };
        /// <summary>
        /// Each firework palette is a row of two dye indices. Sparks pick either column, and column
        /// 1 is also the fade and flash tint.
        /// </summary>
        private static readonly int[,] pairs = new int[,] {
            {1,2}, {2,3}, {4,5}, {6,7}, {8,3}, {5,0} };

        private static float Rand(float a, float b) { return TrialFx.Range(a, b); }
        private Vector3 Local(Vector3 world) { return transform.InverseTransformPoint(world); }

        /// <summary>
        /// Silently drops the particle when the array is full.
        /// </summary>
        private void Add(Fleck p) { if (used < particles.Length) particles[used++] = p; }

        /// <summary>
        /// Frees n slots by swapping out trail and small-gust particles from the end. If that is
        /// not enough, used is cut, dropping the newest entries of any kind. With 640 live and n
        /// 65, up to 65 such particles go first.
        /// </summary>
        private void Reserve(int n)
        {
            if (used + n <= particles.Length) return;
            for (int i = used - 1; i >= 0 && used + n > particles.Length; i--)
                if (particles[i].Type == Kind.Trail || particles[i].Type == Kind.SmallGust) particles[i] = particles[--used];
            if (used + n > particles.Length) used = particles.Length - n;
        }

        internal void Track(Projectile shot)
        {
            // At the limit the oldest flight is dropped before the duplicate check. A shot already
            // tracked returns without a second subscription or launch sound.
            if (flights.Count >= TrialFxRules.ShotLimit) Forget(0);
            foreach (Flight f in flights) if (f.Shot == shot) return;
            Vector3 pos = shot.transform.position;
            float unit = TrialFx.Size;
            // The fuse is capped by the shot's own lifetime. The palette row is picked once and
            // kept for the later burst.
            flights.Add(new Flight{Shot=shot, Last=Local(pos), Unit=unit, Fuse=TrialFxRules.Fuse(Rand(0f,1f), shot.lifetime), Palette=TrialFx.Index(pairs.GetLength(0))});
            shot._OnProjectileHit += Hit;
            Trail(Local(pos), unit, true);
            TrialFx.Sound("firework_launch", pos);
        }

        private void Forget(int i)
        {
            Projectile shot = flights[i].Shot;
            // The cast skips Unity's overloaded null test, so a destroyed projectile still gets
            // unsubscribed.
            if ((object)shot != null) shot._OnProjectileHit -= Hit;
            flights.RemoveAt(i);
        }

        private void Hit(Projectile shot, RaycastHit hit, ObjectTagger tag)
        {
            for (int i = flights.Count - 1; i >= 0; i--)
            {
                // Matched by reference. Forgetting first stops LateUpdate from bursting the same
                // shot again; when effects are off, no burst follows.
                if ((object)flights[i].Shot != (object)shot) continue;
                Flight f = flights[i];
                Forget(i);
                if (!TrialFx.Enabled || !MineKnucklePlugin.SimulationReady()) return;
                try
                {
                    Vector3 p = hit.point;
                    // A zero-distance hit at the origin, while the shot last sat over half a unit
                    // away, has no real point, so the burst goes where the shot last was.
                    if (hit.distance <= 0.0001f && p.sqrMagnitude < 0.000001f && (shot.lastPos - p).sqrMagnitude > 0.25f) p = shot.lastPos;
                    // Without a usable normal, the burst is pushed back against the direction of
                    // travel. Either way it sits 0.13 units off the surface.
                    Vector3 n = hit.normal.sqrMagnitude > 0.00001f ? hit.normal : -(shot.transform.position - shot.lastPos).normalized;
                    Burst(Local(p + n * 0.13f * f.Unit), f.Unit, f.Palette);
                }
                catch (Exception e) { if (MineKnucklePlugin.Instance != null) MineKnucklePlugin.Instance.Error("flare impact visual", e); }
                return;
            }
        }

        private void Trail(Vector3 pos, float unit, bool muzzle = false)
        {
            // Trails leave the last 64 slots free for other effects.
            if (used >= particles.Length - 64) return;
            Add(new Fleck{Type=Kind.Trail, Pos=pos,
                Vel=new Vector3(Rand(-0.28f,0.28f), Rand(-0.32f,0.15f), Rand(-0.28f,0.28f))*unit,
                Size=(muzzle ? 0.26f : Rand(0.12f,0.21f))*unit, Unit=unit, Life=Rand(0.22f,0.47f), Tint=0});
        }

        internal void Gust(Vector3 pos, float unit, bool small)
        {
            if (small && used >= particles.Length - 64) return;
            unit = Mathf.Clamp(unit, 0.15f, 3f);
            Vector3 center = Local(pos);
            int count = small ? 1 : 7;
            if (!small) Reserve(count);
            for (int i = 0; i < count; i++)
            {
                // The first puff of a large gust sits at the centre and starts at once. The other
                // six are scattered and drift outward with their offset. A negative Age starts
                // them up to 0.17 s late, and Advance and Draw treat that as not yet started.
                Vector3 offset = small || i == 0 ? Vector3.zero : new Vector3(Rand(-0.75f,0.75f), Rand(-0.5f,0.68f), Rand(-0.75f,0.75f))*unit;
                Add(new Fleck{Type=small ? Kind.SmallGust : Kind.Gust, Pos=center+offset, Vel=offset*0.34f + Vector3.up*0.12f*unit,
                    Size=(small ? 0.38f : Rand(1.05f,1.75f))*unit,
                    Age=small || i == 0 ? 0f : -Rand(0.02f, 0.17f),
                    Life=small ? 0.27f : Rand(0.37f,0.6f), Unit=unit});
            }
        }

        internal void Strike(Vector3 position, float scale, float blocks)
        {
            float unit = Mathf.Clamp(scale, 0.15f, 3f);
            float blocksNorm = MacePresentation.Weight(blocks);
            int waveCount = MacePresentation.WaveCount(blocks);
            // Makes room for every wave plus the four small gusts.
            Reserve(waveCount + 4);
            Vector3 seed = Local(position) + Vector3.up * (0.13f * unit);
            float phase = Rand(0f, 6.2831855f);
            float life = 0.4f + 0.12f * blocksNorm;
            for (int i = 0; i < waveCount; i++)
            {
                // Waves are spaced evenly round the circle from a random phase. MaceWave keeps Vel
                // as a unit direction that Draw scales by WaveRadius, and Advance never moves it.
                // Every other wave starts 0.012 s late.
                float angle = phase + i * (6.2831855f / waveCount);
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Add(new Fleck{Type=Kind.MaceWave, Pos=seed, Vel=direction, Size=(0.55f + 0.3f * blocksNorm)*unit,
                    Unit=unit, Age=-0.012f * (i % 2), Life=life, Seed=i % 3});
            }
            for (int i = 0; i < 4; i++)
            {
                float angle = phase + i * Mathf.PI * 0.5f;
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0.6f, Mathf.Sin(angle));
                Add(new Fleck{Type=Kind.SmallGust, Pos=seed + direction*0.19f*unit, Vel=direction*0.85f*unit,
                    Size=(0.6f + 0.22f*blocksNorm)*unit, Life=0.24f + 0.025f*i, Unit=unit});
            }
        }

        private void Burst(Vector3 pos, float unit, int palette)
        {
            // Two independent draws: one burst in four is large, with 110 faster sparks, and three
            // in four glitter, blinking late in life and queueing a twinkle sound.
            bool large = TrialFx.Index(4) == 0;
            bool glitter = TrialFx.Index(4) != 0;
            int count = large ? 110 : 64;
            // The extra slot is for the flash.
            Reserve(count + 1);
            float phase=Rand(0f,6.28f);
            for (int i = 0; i < count; i++)
            {
                float nx, ny, nz;
                TrialFxRules.Shell(i, count, phase, out nx, out ny, out nz);
                int tint = pairs[palette, TrialFx.Index(2)];
                float speed=(large ? Rand(6.2f,8.1f) : Rand(4f,5.65f))*unit;
                // Every third spark is a streak that sheds trails in Advance, starting After
                // seconds in.
                Add(new Fleck{Type=Kind.Spark, Pos=pos, Vel=new Vector3(nx,ny,nz)*speed,
                    Size=Rand(0.14f,0.22f)*unit, Life=Rand(0.77f,1.52f), Unit=unit, Tint=tint, Fade=pairs[palette,1],
                    Seed=TrialFx.Index(7), Glitter=glitter, Streak=i%3==0, After=Rand(0.09f,0.17f)});
            }
            Add(new Fleck{Type=Kind.Flash, Pos=pos, Size=(large ? 2.4f : 1.75f)*unit, Unit=unit,
                Life=0.16f, Tint=pairs[palette,1]});
            Vector3 world=transform.TransformPoint(pos);
            TrialFx.Sound(Far(world, unit) ? (large ? "firework_large_far" : "firework_blast_far")
                : (large ? "firework_large" : "firework_blast"), world);
            // Twinkles beyond ShotLimit are not queued, so that sound is skipped.
            if (glitter && tails.Count < TrialFxRules.ShotLimit)
                tails.Add(new Twinkle{Pos=pos, Delay=Rand(0.65f,0.87f)});
        }

        private static bool Far(Vector3 p, float unit)
        {
            ENT_Player player=ENT_Player.GetPlayer();
            // Far means more than 16 units from the camera; with no player or camera, nothing
            // counts as far.
            return player!=null && player.cam!=null && (player.cam.transform.position-p).sqrMagnitude>256f*unit*unit;
        }

        private void LateUpdate()
        {
            ENT_Player player = ENT_Player.GetPlayer();
            // Disabled effects, a dead player or loading wipe all state. A simulation that is not
            // ready only pauses.
            if (!TrialFx.Enabled || player == null || player.dead || CL_GameManager.IsLoading()) { Clear(); return; }
            if (!MineKnucklePlugin.SimulationReady()) return;
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            for (int i = flights.Count - 1; i >= 0; i--)
            {
                Flight f = flights[i];
                if (f.Shot == null || !f.Shot.gameObject.activeInHierarchy) { Forget(i); continue; }
                Vector3 now = Local(f.Shot.transform.position);
                float old = f.Age; f.Age += dt;
                // Capping at Fuse stops trails once the fuse is spent. Each due trail sits evenly
                // between the last and current positions, so ageing from 0.04 to 0.14 places two,
                // at halfway and at the current point.
                int steps = TrialFxRules.DueTrails(old, Mathf.Min(f.Fuse, f.Age));
                for (int s = 1; s <= steps; s++) Trail(Vector3.Lerp(f.Last, now, s/(float)steps), f.Unit);
                // Bursts at fuse end, or when the shot would expire this frame. Flight is a
                // struct, so changes are written back.
                if (f.Age >= f.Fuse || f.Shot.lifetime <= dt) { Forget(i); Burst(now, f.Unit, f.Palette); }
                else { f.Last = now; flights[i] = f; }
            }
            for (int i = tails.Count - 1; i >= 0; i--)
            {
                // Counts down each queued twinkle and plays its near or far sound once the delay
                // is up.
                Twinkle t = tails[i]; t.Delay -= dt;
                if (t.Delay <= 0f) { Vector3 o=transform.TransformPoint(t.Pos); TrialFx.Sound(Far(o,TrialFx.Size)?"firework_twinkle_far":"firework_twinkle", o); tails.RemoveAt(i); }
                else tails[i] = t;
            }
            Advance(dt);
            if (used == 0) { if (render != null) render.enabled = false; return; }
            if (drawingFailed) return;
            // Any drawing error disables rendering for good through drawingFailed.
            try { if (mesh == null) Setup(); Draw(player.cam); }
            catch (Exception e) { drawingFailed = true; if (render != null) render.enabled = false; MineKnucklePlugin.Instance.Error("Minecraft trial particle renderer", e); }
        }

        private void Advance(float dt)
        {
            // Walks backwards, so an entry swapped in by a removal has already been advanced.
            // Trails added here land past the current index and are not advanced this frame.
            for (int i = used - 1; i >= 0; i--)
            {
                Fleck p = particles[i]; p.Age += dt;
                if (p.Age >= p.Life) { particles[i] = particles[--used]; continue; }
                // Pending particles only age.
                if (p.Age >= 0f)
                {
                    if (p.Type != Kind.MaceWave) p.Pos += p.Vel * dt;
                    if (p.Type == Kind.Spark || p.Type == Kind.Trail)
                    {
                        // Drag is 0.91 per twentieth of a second, so it does not depend on frame
                        // rate; gravity then pulls 2.45 units per second squared.
                        p.Vel *= Mathf.Pow(0.91f, dt * 20f);
                        p.Vel.y -= 2.45f * p.Unit * dt;
                        // A streak emits a motionless trail every 0.14 s from After until 0.56 s
                        // of age, while 64 slots stay free.
                        if (p.Streak && p.Age < 0.56f && p.Age >= p.After && used < particles.Length - 64)
                        {
                            p.After += 0.14f;
                            Add(new Fleck{Type=Kind.Trail, Pos=p.Pos, Life=0.36f, Size=p.Size*0.78f,
                                Unit=p.Unit, Tint=p.Tint, Seed=p.Seed, Glitter=p.Glitter});
                        }
                    }
                }
                particles[i] = p;
            }
        }

        private void Setup()
        {
            Shader shader = null;
            // Uses the first supported shader in the list.
            foreach (string name in new[] {
                "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Unlit/Transparent" }) {
                Shader candidate = Shader.Find(name);
                if (candidate != null && candidate.isSupported) { shader = candidate; break; }
            }
            if (shader == null) throw new InvalidOperationException("No supported transparent particle shader.");
            atlas = new Texture2D(Cell*Cols, Cell*Rows,
                TextureFormat.RGBA32, false){name="Minecraft trial particle atlas", filterMode=FilterMode.Point,
                    wrapMode=TextureWrapMode.Clamp, hideFlags=HideFlags.DontSave};
            // Each spark texture is one frame; it is tinted by every dye into slot tint*Rows+row.
            for (int rowIndex=0; rowIndex<Rows; rowIndex++)
            {
                Texture2D source=MinecraftAssets.Texture("trial_spark_"+rowIndex);
                for (int tint=0; tint<dye.Length; tint++) Tile(tint*Rows+rowIndex, source, dye[tint]);
            }
            for (int i = 0; i < TrialFxRules.GustFrames; i++) Tile(GustSlot + i, MinecraftAssets.Texture("trial_gust_" + i), dye[0]);
            for (int i = 0; i < TrialFxRules.SmallGustFrames; i++) Tile(SmallSlot + i, MinecraftAssets.Texture("trial_small_gust_" + i), dye[0]);
            Texture2D flash=MinecraftAssets.Texture("trial_flash");
            for (int t=0; t<dye.Length; t++) Tile(FlashSlot+t, flash, dye[t]);
            // Uploads the atlas and frees its CPU-side copy, so pixels cannot be read back
            // afterwards.
            atlas.Apply(false, true);
            material=new Material(shader){name="Minecraft trials (point sampled, unlit)", mainTexture=atlas,
                hideFlags=HideFlags.DontSave};
            // 3050 falls in Unity's transparent queue range.
            material.renderQueue=3050;
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            MeshFilter filter=gameObject.AddComponent<MeshFilter>();
            render=gameObject.AddComponent<MeshRenderer>();
            render.sharedMaterial=material;
            render.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            render.receiveShadows=false; render.lightProbeUsage=UnityEngine.Rendering.LightProbeUsage.Off;
            render.reflectionProbeUsage=UnityEngine.Rendering.ReflectionProbeUsage.Off;
            mesh=new Mesh{name="Minecraft trials: batched billboards", hideFlags=HideFlags.DontSave};
            mesh.MarkDynamic();
            filter.sharedMesh=mesh;
        }

        private void Tile(int slot, Texture2D source, Color32 tint)
        {
            // Nearest-neighbour resamples the source to 32 by 32 and multiplies RGB by the tint,
            // keeping alpha; a 16-pixel source repeats each pixel twice. Slot 91 lands in column
            // 11, row 5.
            Color32[] src = source.GetPixels32();
            Color32[] dst = new Color32[Cell*Cell];
            for (int y=0; y<Cell; y++) for (int x=0; x<Cell; x++)
            {
                Color32 c = src[(y*source.height/Cell)*source.width + x*source.width/Cell];
                dst[y*Cell+x] = new Color32((byte)(c.r*tint.r/255), (byte)(c.g*tint.g/255), (byte)(c.b*tint.b/255), c.a);
            }
            atlas.SetPixels32((slot%Cols)*Cell, (slot/Cols)*Cell,
                Cell, Cell, dst);
        }

        private void Draw(Camera cam)
        {
            verts.Clear(); uvs.Clear(); colors.Clear(); faces.Clear();
            // Camera axes in local space make each quad face the camera.
            Vector3 right = transform.InverseTransformVector(cam.transform.right);
            Vector3 up = transform.InverseTransformVector(cam.transform.up);
            Vector3 eye = Local(cam.transform.position);
            for (int i=0;i<used;i++)
            {
                // Skips pending particles and glitter in the off phase of its blink.
                Fleck p = particles[i]; if (p.Age < 0f) continue;
                if (p.Glitter && !TrialFxRules.TwinkleVisible(p.Age, p.Life, p.Seed)) continue;
                float n = p.Age/p.Life, alpha=1f, size=p.Size;
                int slot; Vector3 center = p.Pos;
                if (p.Type == Kind.MaceWave)
                {
                    // Waves travel out by WaveRadius with a small hop peaking mid-life. They use
                    // the first 11 gust frames, shifted by Seed%2 and capped at the last frame.
                    center += p.Vel*(MacePresentation.WaveRadius(n)*p.Unit) + Vector3.up*(0.08f*p.Unit*Mathf.Sin(n*Mathf.PI));
                    slot = GustSlot + Mathf.Min(TrialFxRules.GustFrames-1, TrialFxRules.Frame(n, TrialFxRules.GustFrames-1, false) + p.Seed%2);
                    alpha=1f-n*0.66f; size*=0.82f + 0.3f*n;
                }
                else if (p.Type == Kind.Flash) { slot=FlashSlot+p.Tint; alpha=(1f-n)*0.65f;
                    size *= Mathf.Sin(n*Mathf.PI)*0.75f + 0.24f;
                    // Flashes swell along a sine, then shrink when close to the eye: down to 32%
                    // at the eye, full size from 1.55 units.
                    size *= Mathf.Lerp(0.32f, 1f, Mathf.Clamp01((center-eye).magnitude/(1.55f*p.Unit)));
                }
                else if (p.Type == Kind.Gust) { slot=GustSlot+TrialFxRules.Frame(n,TrialFxRules.GustFrames,false); size*=0.7f + 0.35f*n; }
                else if (p.Type == Kind.SmallGust) slot=SmallSlot+TrialFxRules.Frame(n,TrialFxRules.SmallGustFrames,false);
                else
                {
                    // Sparks switch to their Fade dye after 72% of life, and frames play in
                    // reverse. Alpha falls from 1 at 60% of life to 0 at the end, and size shrinks
                    // to 73%.
                    slot=(p.Type==Kind.Spark && n>0.72f ? p.Fade : p.Tint)*Rows+TrialFxRules.Frame(n,Rows,true);
                    alpha = n > 0.6f ? Mathf.InverseLerp(1f, 0.6f, n) : 1f; size *= 1f - 0.27f*n;
                }
                Vector3 right2 = right*(size*0.5f), up2 = up*(size*0.5f);
                int v=verts.Count;
                verts.Add(center-right2-up2); verts.Add(center-right2+up2); verts.Add(center+right2+up2); verts.Add(center+right2-up2);
                // UVs match Tile's cell placement, with rows counted from the bottom as
                // SetPixels32 does.
                float u=(slot%Cols)/(float)Cols, w=(slot/Cols)/(float)Rows;
                float u2=1/(float)Cols, v2=1/(float)Rows;
                uvs.Add(new Vector2(u,w)); uvs.Add(new Vector2(u,w+v2)); uvs.Add(new Vector2(u+u2,w+v2)); uvs.Add(new Vector2(u+u2,w));
                // Only alpha varies; colour comes from the tinted tile.
                Color32 color = new Color32(255,255,255,(byte)(255f*Mathf.Clamp01(alpha)));
                for (int k=0;k<4;k++) colors.Add(color);
                faces.Add(v); faces.Add(v+1); faces.Add(v+2); faces.Add(v); faces.Add(v+2); faces.Add(v+3);
            }
            mesh.Clear(); mesh.SetVertices(verts); mesh.SetUVs(0, uvs); mesh.SetColors(colors); mesh.SetTriangles(faces, 0, true);
            // Hidden when every particle was skipped.
            render.enabled = faces.Count != 0;
        }

        /// <summary>
        /// Releases subscriptions and all particles but keeps the mesh, material and atlas for
        /// reuse.
        /// </summary>
        private void Clear() { for (int i=flights.Count-1;i>=0;i--) Forget(i); tails.Clear(); used=0; if (render!=null) render.enabled=false; }
        /// <summary>
        /// Frees what Setup created.
        /// </summary>
        private void OnDestroy() { Clear(); if (mesh != null) Destroy(mesh); if (material != null) Destroy(material); if (atlas != null) Destroy(atlas); }

        private struct Fleck
        {
            internal Kind Type;
            internal Vector3 Pos, Vel;
            /// <summary>
            /// An Age below 0 means not yet started; After is the age of a streak's next trail.
            /// </summary>
            internal float Age, Life, Size, Unit, After;
            /// <summary>
            /// Tint and Fade are dye indices; Seed is a frame offset for waves and a blink phase
            /// for glitter.
            /// </summary>
            internal int Tint, Fade, Seed;
            internal bool Glitter, Streak;
        }

        private struct Flight
        {
            internal Projectile Shot;
            /// <summary>
            /// Last local position, the start point for the next interpolated trails.
            /// </summary>
            internal Vector3 Last;
            internal float Age, Fuse, Unit;
            /// <summary>
            /// Row of pairs used for this shot's burst.
            /// </summary>
            internal int Palette;
        }

        private enum Kind { Spark, Trail, Flash, Gust, SmallGust, MaceWave }

        private struct Twinkle
        {
            internal Vector3 Pos;
            /// <summary>
            /// Seconds left before the twinkle sound plays.
            /// </summary>
            internal float Delay;
        }
    }
}
