/*
 * Builds the trident model as five textured cuboids in model pixels, converted to units and 32×32
 * texture coordinates. Harmony patches hide the held trident visual once a shot starts or a
 * trident-tagged projectile spawns, and let returning tridents skip collision checks. A
 * MonoBehaviour keeps the native renderers forced off each frame after Capture records them.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle
{
    internal struct TridentVertex
    {
        internal float X, Y, Z, U, V;
        /// <summary>
        /// Corner vertices leave U and V at zero, and Face assigns the real texture coordinates
        /// when it emits them.
        /// </summary>
        internal TridentVertex(float x, float y, float z, float u = 0f, float v = 0f)
        { X = x; Y = y; Z = z; U = u; V = v; }
    }

    // The five cuboids and their texture origins:
    // pole (0,6), crossbar (4,0), side prongs (4,3; the right one mirrored)
    // and centre prong (0,0).
    internal sealed class TridentGeometry
    {
        internal const float Length = 31f / 16f;
        internal const float HalfLength = Length / 2f;

        /// <summary>
        /// Arguments are texture origin, minimum corner and size in pixels. The pole, for example,
        /// spans y 2..27.
        /// </summary>
        internal static TridentGeometry Create()
        {
            TridentGeometry geometry = new TridentGeometry();
            geometry.Box(0, 6, -.5f, 2f, -.5f, 1, 25, 1, false);
            geometry.Box(4, 0, -1.5f, 0f, -.5f, 3, 2, 1, false);
            geometry.Box(4, 3, -2.5f, -3f, -.5f, 1, 4, 1, false);
            geometry.Box(0, 0, -.5f, -4f, -.5f, 1, 4, 1, false);
            geometry.Box(4, 3, 1.5f, -3f, -.5f, 1, 4, 1, true);
            return geometry;
        }

        internal readonly List<TridentVertex> Vertices = new List<TridentVertex>();
        internal readonly List<int> Triangles = new List<int>();

        private void Box(float u, float v, float x, float y, float z, float w, float h, float d, bool mirror)
        {
            // Mirroring swaps the X extents, so the box flips horizontally while sharing texture
            // space with the unmirrored prong.
            float maxX = x + w, maxY = y + h, maxZ = z + d;
            if (mirror) { float t = x; x = maxX; maxX = t; }
            TridentVertex a = new TridentVertex(x, y, z), b = new TridentVertex(maxX, y, z),
                c = new TridentVertex(maxX, maxY, z), dd = new TridentVertex(x, maxY, z),
                e = new TridentVertex(x, y, maxZ), f = new TridentVertex(maxX, y, maxZ),
                g = new TridentVertex(maxX, maxY, maxZ), i = new TridentVertex(x, maxY, maxZ);
            // Follows the usual cuboid unwrap with the first two faces in the top strip v..v+d and
            // the four side faces in the band v+d..v+d+h. For the pole, the first face spans u
            // 1..2 and v 6..7.
            Face(f, e, a, b, u + d, v, u + d + w, v + d, mirror);
            Face(c, dd, i, g, u + d + w, v + d, u + d + w + w, v, mirror);
            Face(a, e, i, dd, u, v + d, u + d, v + d + h, mirror);
            Face(b, a, dd, c, u + d, v + d, u + d + w, v + d + h, mirror);
            Face(f, b, c, g, u + d + w, v + d, u + d + w + d, v + d + h, mirror);
            Face(e, f, g, i, u + d + w + d, v + d, u + d + w + d + w, v + d + h, mirror);
        }

        private void Face(TridentVertex a, TridentVertex b, TridentVertex c, TridentVertex d,
            float u0, float v0, float u1, float v1, bool mirror)
        {
            TridentVertex[] values = { a, b, c, d };
            float[] u = { u1, u0, u0, u1 }, v = { v0, v0, v1, v1 };
            int first = Vertices.Count;
            for (int i = 0; i < 4; i++)
            {
                // Mirroring reverses handedness, so the emit order is reversed to keep the
                // winding. Each vertex still keeps its own UV because both arrays use the same
                // index.
                int final = mirror ? 3 - i : i;
                TridentVertex value = values[final];
                // Model pixels become units, Y flipped about 11.5 pixels; UVs
                // are normalised to the 32x32 texture.
                Vertices.Add(new TridentVertex(value.X / 16f, (11.5f - value.Y) / 16f, value.Z / 16f, u[final] / 32f, v[final] / 32f));
            }
            // Two triangles per quad, 0-2-1 and 0-3-2, offset to this face's first vertex.
            foreach (int index in new[] { 0, 2, 1, 0, 3, 2 }) Triangles.Add(first + index);
        }
    }

    [HarmonyPatch(typeof(HandItem_Shoot), "StartShoot")]
    internal static class TridentLaunchPatch
    {
        private static void Postfix(HandItem_Shoot __instance)
        {
            // Only a shot that ran through and set used releases the visual.
            if (!__instance.used) return;
            TridentHandVisual visual = __instance.GetComponentInChildren<TridentHandVisual>(true);
            if (visual != null) visual.Released();
        }
    }

    // Only a projectile tagged as a trident releases the held visual.
    [HarmonyPatch(typeof(HandItem_Shoot), "CreateProjectile")]
    internal static class TridentSpawnPatch
    {
        private static void Postfix(HandItem_Shoot __instance, Projectile __result)
        {
            if (__result == null || __result.GetComponent<TridentProjectileTag>() == null) return;
            TridentHandVisual visual = __instance.GetComponentInChildren<TridentHandVisual>(true);
            if (visual != null) visual.Released();
        }
    }

    [HarmonyPatch(typeof(Projectile), "CollisionCheck")]
    internal static class TridentReturningCollisionPatch
    {
        // A trident returning to its owner skips collision checks.
        private static bool Prefix(Projectile __instance)
        {
            Projectile_ReturnRebar rebar = __instance as Projectile_ReturnRebar;
            // Returning false skips the original check only for a returning Projectile_ReturnRebar
            // that carries the trident tag, and every other projectile runs normally.
            return rebar == null || !rebar.returning || rebar.GetComponent<TridentProjectileTag>() == null;
        }
    }

    /// <summary>
    /// Execution order 1600 makes this LateUpdate run after scripts with lower order values, so the
    /// renderers are forced off again after they might have been re-enabled.
    /// </summary>
    [DefaultExecutionOrder(1600)]
    public sealed class TridentNativeVisuals : MonoBehaviour
    {
        // Filled by Capture once the native prefab's renderers exist.
        [SerializeField] private Renderer[] nativeRenderers;

        internal void Capture() { nativeRenderers = GetComponentsInChildren<Renderer>(true); Suppress(); }
        private void Awake() { Suppress(); }
        private void OnEnable() { Suppress(); }
        private void LateUpdate() { Suppress(); }
        internal void Suppress()
        {
            // Until Capture runs there is nothing to suppress.
            if (nativeRenderers == null) return;
            foreach (Renderer renderer in nativeRenderers) if (renderer != null) renderer.forceRenderingOff = true;
        }
    }
}
