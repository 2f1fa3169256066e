/*
 * Draws the swirling wind around a held mace while it charges, and adds two Harmony hooks that
 * route player collisions and movement into the adventure logic. MaceChargeView owns one dynamic
 * four-quad mesh under a parent transform. All views share one atlas texture and material, which
 * are built on first use and freed when the last counted owner is disposed. Each frame the caller
 * either calls Pose, which gets the head halo and four wisp samples from MacePresentation and
 * rewrites the quads, or calls Hide. The movement patch carries its target from prefix to postfix,
 * so every BeginMaceMove is matched by a FinishMaceMove.
 */
using System;
using UnityEngine;

namespace MineKnuckle
{
    internal sealed class MaceChargeView : IDisposable
    {
        /// <summary>
        /// Atlas cells are 32 pixels square and Cols splits the atlas width into eight columns.
        /// Count is the number of wisp quads, with four vertices each.
        /// </summary>
        private const int Cell = 32, Cols = 8, Count = 4;
        private static Texture2D atlas;
        private static Material shared;
        /// <summary>
        /// Counts the views that hold the shared atlas and material; Dispose frees both when it
        /// drops to zero.
        /// </summary>
        private static int owners;
        private GameObject obj;
        private Mesh mesh;
        private MeshRenderer renderer;
        /// <summary>
        /// True only while this view has added itself to owners, so a view built without a shader,
        /// or one disposed twice, never decrements the count.
        /// </summary>
        private bool retained;
        /// <summary>
        /// Per-vertex buffers reused on every Pose call; quad i occupies entries i*4 to i*4+3.
        /// </summary>
        private readonly Vector3[] xyz = new Vector3[Count * 4];
        private readonly Vector2[] uv = new Vector2[Count * 4];
        private readonly Color32[] colors = new Color32[Count * 4];

        internal MaceChargeView(Transform parent)
        {
            EnsureMaterial();
            // When no listed shader is supported, the view stays empty: renderer stays null, so
            // Pose and Hide do nothing and Dispose leaves the owner count alone.
            if (shared == null)
            {
                return;
            }
            retained = true;
            owners++;
            obj = new GameObject("Minecraft mace: gathering wind");
            obj.layer = parent.gameObject.layer;
            obj.transform.SetParent(parent, false);
            renderer = obj.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = shared;
            // Starts hidden; only Pose enables it, and only once there is a positive charge to
            // show.
            renderer.enabled = false;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            mesh = new Mesh { name = "Held mace: four gusts", hideFlags = HideFlags.DontSave };
            mesh.MarkDynamic();
            int[] tri = new int[Count * 6];
            // Each quad is two triangles sharing the diagonal from its first to its third vertex;
            // for example, quad 1 uses vertices 4,5,6 and 4,6,7.
            for (int i = 0; i < Count; i++)
            {
                int v = i * 4, t = i * 6;
                tri[t] = v;
                tri[t + 1] = v + 1;
                tri[t + 2] = v + 2;
                tri[t + 3] = v;
                tri[t + 4] = v + 2;
                tri[t + 5] = v + 3;
            }
            // The vertices must exist before triangles that index them are assigned, so the zeroed
            // buffer is set first.
            mesh.vertices = xyz;
            mesh.triangles = tri;
            obj.AddComponent<MeshFilter>().sharedMesh = mesh;
        }

        /// <summary>
        /// Builds the shared atlas and material only when shared is null. If shared is still null
        /// afterwards, no supported shader was found and nothing was allocated.
        /// </summary>
        private static void EnsureMaterial()
        {
            if (shared != null)
            {
                return;
            }
            Shader shader = null;
            // Tried in order; the first shader that exists and is supported on this device wins.
            string[] names = { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Unlit/Transparent" };
            for (int i = 0; i < names.Length; i++)
            {
                Shader s = Shader.Find(names[i]);
                if (s != null && s.isSupported)
                {
                    shader = s;
                    break;
                }
            }
            if (shader == null)
            {
                return;
            }
            atlas = new Texture2D(256, 64, TextureFormat.RGBA32, false)
            { name = "Held mace: Minecraft gust and small gust",
              filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
            // Source frame numbers for the large-gust row, one per atlas column, so some frames
            // repeat.
            int[] large = { 7, 7, 8, 8, 9, 8, 7 };
            for (int f = 0; f < 7; f++)
            {
                // Row 0, the lower half of the texture, holds small gusts and row 1 holds large
                // ones, which matches the vTop choice in Pose.
                Tile(f, 0, MinecraftAssets.Texture("trial_small_gust_" + f));
                Tile(f, 1, MinecraftAssets.Texture("trial_gust_" + large[f]));
            }
            // Uploads without mipmaps and discards the CPU copy, so the atlas cannot be edited
            // after this call.
            atlas.Apply(false, true);
            // Render queue 3060 sorts after the default transparent queue of 3000, so the wind
            // draws over ordinary transparent geometry.
            shared = new Material(shader)
            { name = "Held mace wind, unlit", mainTexture = atlas, hideFlags = HideFlags.DontSave, renderQueue = 3060 };
            if (shared.HasProperty("_Color"))
            {
                shared.SetColor("_Color", Color.white);
            }
        }

        /// <summary>
        /// Copies one source frame into an atlas cell: a nearest-neighbour resample to 32x32, then
        /// a one-pixel dark outline.
        /// </summary>
        private static void Tile(int frame, int row, Texture2D source)
        {
            Color32[] s = source.GetPixels32();
            Color32[] cell = new Color32[Cell * Cell];
            for (int y = 0; y < Cell; y++)
            {
                for (int x = 0; x < Cell; x++)
                {
                    // Integer maths picks the source pixel. For a 16x16 source, cell (5,5) reads
                    // source (2,2), so each source pixel fills a 2x2 block.
                    cell[y * Cell + x] = s[y * source.height / Cell * source.width + x * source.width / Cell];
                }
            }
            // Outline pixels are written to a copy while neighbours are read from cell, so newly
            // outlined pixels never spread the outline further.
            Color32[] dark = (Color32[])cell.Clone();
            // Edge rows and columns are skipped, which keeps every neighbour index inside the
            // cell.
            for (int y = 1; y < Cell - 1; y++)
            {
                for (int x = 1; x < Cell - 1; x++)
                {
                    int i = y * Cell + x;
                    // A transparent pixel that touches any non-transparent pixel on one of its
                    // four sides becomes outline.
                    if (cell[i].a == 0 && (cell[i - 1].a | cell[i + 1].a | cell[i - Cell].a | cell[i + Cell].a) != 0)
                    {
                        dark[i] = new Color32(65, 95, 142, 212);
                    }
                }
            }
            // SetPixels32 counts rows from the bottom, so row 0 lands in the lower half of the
            // atlas.
            atlas.SetPixels32(frame * Cell, row * Cell, Cell, Cell, dark);
        }

        internal void Hide()
        {
            if (renderer != null && renderer.enabled)
            {
                renderer.enabled = false;
            }
        }

        internal void Pose(ToolProjection projection, HandPose pose, float charge, int side, float clock)
        {
            if (renderer == null)
            {
                return;
            }
            ToolPoint head = pose.Transform(MacePresentation.Head);
            // The negated comparison also hides the wind when charge is NaN. A head at depth 0.14
            // or less also hides it.
            if (!(charge > 0f) || head.Z <= 0.14f)
            {
                Hide();
                return;
            }
            MacePresentation.Halo halo = MacePresentation.HeadHalo(pose);
            for (int i = 0; i < Count; i++)
            {
                MacePresentation.Wisp w = MacePresentation.SampleWisp(i, clock, charge, side, halo);
                // c and s form the rotated half-size axes. The corners are the centre plus or
                // minus right and up: a square with side 2*Half, turned by Angle.
                float c = (float)Math.Cos(w.Angle) * w.Half, s = (float)Math.Sin(w.Angle) * w.Half;
                ToolPoint right = new ToolPoint(c, s, 0f), up = new ToolPoint(-s, c, 0f);
                int v = i * 4;
                // Picks the column for the wisp's frame out of eight; frames run 0 to 6, so the
                // last column is never sampled.
                float u0 = w.Frame / (float)Cols, u1 = (w.Frame + 1) / (float)Cols;
                xyz[v] = Project(projection, w.Center + right * -1f + up * -1f);
                xyz[v + 1] = Project(projection, w.Center + right * -1f + up);
                xyz[v + 2] = Project(projection, w.Center + right + up);
                xyz[v + 3] = Project(projection, w.Center + right + up * -1f);
                // Large wisps sample the upper half of the atlas (row 1) and small ones the lower
                // half.
                float vTop = w.Wide ? 0.5f : 0f, vBot = vTop + 0.5f;
                uv[v] = new Vector2(u0, vTop);
                uv[v + 1] = new Vector2(u0, vBot);
                uv[v + 2] = new Vector2(u1, vBot);
                uv[v + 3] = new Vector2(u1, vTop);
                // Only alpha varies; white leaves the texture colours as they are.
                Color32 tint = new Color32(255, 255, 255, (byte)(255f * w.Alpha));
                colors[v] = colors[v + 1] = colors[v + 2] = colors[v + 3] = tint;
            }
            mesh.SetVertices(xyz);
            mesh.SetUVs(0, uv);
            mesh.SetColors(colors);
            // Bounds are recomputed because the quads move every frame, and stale bounds could let
            // the renderer cull them.
            mesh.RecalculateBounds();
            renderer.enabled = true;
        }

        /// <summary>
        /// Scales a point along its line from the origin until its depth is 0.073, then projects
        /// it. For example, (0.1, 0, 0.5) becomes (0.0146, 0, 0.073): same direction, fixed depth.
        /// </summary>
        private static Vector3 Project(ToolProjection projection, ToolPoint v)
        {
            ToolPoint p = projection.Project(v * (0.073f / v.Z));
            return new Vector3(p.X, p.Y, p.Z);
        }

        public void Dispose()
        {
            if (obj != null)
            {
                // Destroy takes effect at the end of the frame, so deactivating first hides the
                // object right away.
                obj.SetActive(false);
                UnityEngine.Object.Destroy(obj);
            }
            if (mesh != null)
            {
                UnityEngine.Object.Destroy(mesh);
            }
            // Only a counted owner decrements. The last one frees the atlas and material and
            // clears the statics, so the next view rebuilds them.
            if (retained && --owners == 0)
            {
                if (shared != null)
                {
                    UnityEngine.Object.Destroy(shared);
                }
                if (atlas != null)
                {
                    UnityEngine.Object.Destroy(atlas);
                }
                shared = null;
                atlas = null;
            }
            retained = false;
        }
    }

    /// <summary>
    /// Harmony prefix that passes each controller collision of the player to the adventure logic
    /// while the mod is enabled; __0 is the hit argument, taken by position.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ENT_Player), "OnControllerColliderHit")]
    internal static class MaceSurfacePatch
    {
        private static void Prefix(ENT_Player __instance, ControllerColliderHit __0)
        {
            MineKnucklePlugin ownerInstance = MineKnucklePlugin.Instance;
            if (ownerInstance != null && ownerInstance.ModEnabled)
            {
                ownerInstance.Adventure.MaceSurface(__instance, __0);
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ENT_Player), "Movement")]
    internal static class MaceMovementPatch
    {
        /// <summary>
        /// Harmony hands the out __state to the postfix. It is set only for the local player, and
        /// only once the world and simulation are ready, so the postfix finishes exactly the moves
        /// the prefix began.
        /// </summary>
        private static void Prefix(ENT_Player __instance, out AdventureWorld __state)
        {
            MineKnucklePlugin ownerInstance = MineKnucklePlugin.Instance;
            __state = ownerInstance != null && ownerInstance.ModEnabled && ownerInstance.World != null &&
                      ownerInstance.World.Ready && __instance == ENT_Player.GetPlayer() &&
                      MineKnucklePlugin.SimulationReady()
                ? ownerInstance.Adventure
                : null;
            if (__state != null)
            {
                __state.BeginMaceMove(__instance);
            }
        }

        private static void Postfix(ENT_Player __instance, AdventureWorld __state)
        {
            if (__state != null)
            {
                __state.FinishMaceMove(__instance);
            }
        }
    }
}
