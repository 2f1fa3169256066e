/*
 * Makes each held hand item render as if the camera's image were rescaled and shifted, without
 * changing the camera itself. Begin runs on each camera's pre-cull. For the player's cameras it
 * measures each held item's on-screen bounds, fits them into a portrait-shaped region, and turns
 * that screen-space mapping into a world-space rotate–scale–shear transform. Each item root is
 * temporarily parented under that transform, and fishing lines are shifted or hidden. End runs
 * after the render and restores everything. Passes stack so that a camera rendering while another
 * camera's pass is open first undoes the outer pass and later puts it back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineKnuckle
{
    /// <summary>
    /// Viewport mapping v' = Scale * v + Offset, applied to both axes with one scale; Identity
    /// leaves every point where it is.
    /// </summary>
    internal struct PortraitMap
    {
        internal float Scale, OffsetX, OffsetY;
        internal static PortraitMap Identity { get { return new PortraitMap { Scale = 1f }; } }
    }

    internal static class PortraitShear
    {
        /// <summary>
        /// Singular value decomposition of the 2×2 matrix [[scale, k], [0, 1]] into rotation, axis
        /// scales, rotation. first and last are the singular values, and their product always
        /// equals scale. Angles come back in degrees.
        /// </summary>
        internal static void Factor(float scale, float k, out float first, out float last,
            out float leftDegrees, out float rightDegrees)
        {
            double s = scale, h = k;
            // Angle of the right singular vectors, from the eigenvectors of AᵀA = [[s², sh], [sh,
            // h²+1]].
            double phi = 0.5 * Math.Atan2(2 * s * h, s * s - h * h - 1);
            double c = Math.Cos(phi), t = Math.Sin(phi), diagonal = s * c + h * t;
            double sigma = Math.Sqrt(diagonal * diagonal + t * t);
            // first is the length of A·(cos phi, sin phi), and that vector's direction gives the
            // left rotation. It is negated to match a rotation about Unity's up axis.
            first = (float)sigma;
            last = (float)(s / sigma);
            leftDegrees = (float)(-Math.Atan2(t, diagonal) * 180 / Math.PI);
            rightDegrees = (float)(phi * 180 / Math.PI);
        }
    }

    internal static class PortraitItemLayout
    {
        /// <summary>
        /// Portrait is a 9:16 region's width over height; Reference is the 16:9 aspect that pan is
        /// measured against.
        /// </summary>
        const float Portrait = 9f / 16f, Reference = 16f / 9f;
        static float Clamp(float x, float lo, float hi) { return Math.Max(lo, Math.Min(hi, x)); }
        /// <summary>
        /// Centres the span on the range when it cannot fit, otherwise clamps x so a span centred
        /// on x stays inside [lo, hi].
        /// </summary>
        static float Anchor(float x, float lo, float hi, float span)
        { return span >= hi - lo ? (lo + hi) * 0.5f : Clamp(x, lo + span * 0.5f, hi - span * 0.5f); }
        internal static bool Finite(float x) { return !float.IsInfinity(x) && !float.IsNaN(x); }
        /// <summary>
        /// Smoothstep of the clamped charge, with NaN or infinity treated as 0. For example, 0.5
        /// gives 0.5 and 0.25 gives 0.15625.
        /// </summary>
        static float DrawEase(float strength)
        {
            float k = Finite(strength) ? Clamp(strength, 0f, 1f) : 0f;
            return k * k * (3f - 2f * k);
        }
        internal static float BowOutset(float strength)
        {
            return 0.15f * DrawEase(strength);
        }
        internal static float TridentOutset(float strength)
        {
            return 0.2f * DrawEase(strength);
        }

        /// <summary>
        /// Builds the viewport map for one item from its viewport bounds. Without center it scales
        /// about the bounds' centre. With center it places the item inside a 9:16 column in the
        /// middle of the screen.
        /// </summary>
        internal static PortraitMap Fit(float aspect, int side, float minX, float maxX,
            float minY, float maxY, float size, float spacing, float height, bool center, float drawOutset = 0f)
        {
            // Invalid or inverted bounds leave the item unchanged rather than producing a NaN map.
            if (!Finite(aspect) || aspect <= 0 || !Finite(minX) || !Finite(maxX) ||
                !Finite(minY) || !Finite(maxY) || maxX < minX || maxY < minY) return PortraitMap.Identity;
            // Size is a percentage, default 65. Spacing is a percentage of the sideways spread,
            // default 100. Height is a vertical shift in percent of the viewport.
            size = Finite(size) ? Clamp(size, 25f, 100f) : 65f;
            spacing = Finite(spacing) ? Clamp(spacing, 0f, 200f) : 100f;
            height = Finite(height) ? height : 0f;
            if (!center)
            {
                // The centre x maps to itself. With size 50 and bounds 0.6–0.8, the offset is
                // 0.35, and 0.5·0.7 + 0.35 = 0.7. Vertically the clamped centre stays fixed before
                // the height shift is added.
                float scale = size * 0.01f;
                return new PortraitMap { Scale = scale,
                    OffsetX = (minX + maxX) * 0.5f * (1f - scale),
                    OffsetY = Clamp((minY + maxY) * 0.5f, 0f, 1f) *
                        (1f - scale) + height * 0.01f };
            }
            // Fraction of the screen a 9:16 column covers. At 16:9 the width is 0.5625/1.778 ≈
            // 0.316 and the height is 1. The margins on either side are then (1 − 0.316)/2 ≈
            // 0.342.
            float widthFull = Math.Min(1f, Portrait / aspect), heightFull = Math.Min(1f, aspect / Portrait);
            float pan = aspect / Reference, widthX = (1f - widthFull) * 0.5f, heightY = (1f - heightFull) * 0.5f;
            // The bounds' edges are stretched about 0.5 by pan, so at 16:9 (pan 1) they are
            // unchanged. They are clamped so far off-screen items stay bounded.
            float cx = Clamp(0.5f + (minX - 0.5f) * pan, -0.32f, 1.32f), gx = Clamp(0.5f + (maxX - 0.5f) * pan, -0.32f, 1.32f);
            float bottom = Clamp(minY, -0.1f, 1.08f), top = Clamp(maxY, -0.1f, 1.08f);
            float acx = (cx + gx) * 0.5f, acy = (bottom + top) * 0.5f;
            // At size 65 the zoom is 0.92, so at 16:9 the item is scaled by about 0.92 · 0.316 ≈
            // 0.291 of its viewport size.
            float zoom = 0.92f * (size / 65f), scaledHeight = zoom * widthFull * pan;
            // Target centre inside the column. The horizontal distance from screen centre is
            // damped to 62%, capped at ±0.3, then scaled by spacing. Vertically the column's 31%
            // line is the base.
            float projectedX = widthX + widthFull * (0.5f + Clamp((acx - 0.5f) * 0.62f, -0.3f, 0.3f) * spacing * 0.01f);
            float projectedY = heightY + heightFull * (0.31f + Clamp(acy - 0.28f, -0.4f, 0.65f) * 0.49f);
            // The span is the item's scaled width, so Anchor keeps it between 3.5% and 96.5% of
            // the column, or centres it when it is wider than that.
            float x = Anchor(projectedX, widthX + 0.035f * widthFull, widthX + 0.965f * widthFull, zoom * widthFull * (gx - cx));
            float y = Anchor(projectedY, heightY + 0.105f * heightFull, heightY + 0.96f * heightFull,
                scaledHeight * (top - bottom));
            // Charging items move outward by the outset: left hands move left and right hands move
            // right. Spacing below 100 reduces the push.
            if (drawOutset > 0f && Finite(drawOutset)) x += (side < 0 ? -1f : 1f) * widthFull * drawOutset *
                Math.Min(1f, spacing * 0.01f);
            // Offsets are chosen so the point at 0.5 + (acx − 0.5)/pan lands on x and acy lands on
            // y, before the height shift.
            return new PortraitMap { Scale = scaledHeight, OffsetX = x - scaledHeight * (0.5f + (acx - 0.5f) / pan),
                OffsetY = y - scaledHeight * acy + height * 0.01f };
        }
    }

    /// <summary>
    /// Needs Connect to hook the camera callbacks. Disconnect or Clear restores the scene and
    /// releases pooled objects.
    /// </summary>
    internal sealed class PortraitHeldItems
    {
        /// <summary>
        /// Open passes in render-nesting order; the last entry is the one currently applied to the
        /// scene.
        /// </summary>
        readonly List<Pass> open = new List<Pass>(3);
        readonly Stack<Pass> pool = new Stack<Pass>(3);
        readonly List<MeshFilter> filters = new List<MeshFilter>(8);
        readonly List<Vector3> vertices = new List<Vector3>(512);
        /// <summary>
        /// Once fault is set by an exception, Begin does nothing until Connect or Clear resets it.
        /// </summary>
        bool connected, fault;

        /// <summary>
        /// One camera render's changes, one Lease per hand slot. Undo runs in reverse order of
        /// Apply so the slots unwind in mirror order.
        /// </summary>
        sealed class Pass
        {
            internal Camera Camera; internal int Frame;
            internal readonly Lease[] Slots = new Lease[] { new Lease(), new Lease() };
            internal void Apply() { for (int i = 0; i < Slots.Length; i++) Slots[i].Apply(); }
            internal void Undo() { for (int i = Slots.Length - 1; i >= 0; i--) Slots[i].Undo(); }
            internal void Forget() { foreach (Lease s in Slots) s.Forget(); Camera = null; }
            internal void Dispose() { foreach (Lease s in Slots) s.Dispose(); }
        }

        /// <summary>
        /// Holds everything one hand item needs to apply and later restore: pose, hidden renderers
        /// and line positions. The optics transforms are kept across Forget for reuse.
        /// </summary>
        sealed class Lease
        {
            Transform root, outer, inner; Vector3 originalPosition, originalScale, relativePosition;
            Quaternion originalRotation, relativeRotation; LineRenderer line; Scene originalScene;
            Vector3[] originalLine, shiftedLine; int lineCount;
            bool pose, applied, hideLine, lineWas;
            struct Hidden { internal Renderer R; internal bool Was; }
            readonly List<Renderer> renderers = new List<Renderer>(8);
            readonly List<Hidden> visibility = new List<Hidden>(8);

            /// <summary>
            /// Records each renderer's current forceRenderingOff so Undo can restore it rather than
            /// simply turning them back on.
            /// </summary>
            internal void Hide(Transform owned)
            {
                owned.GetComponentsInChildren<Renderer>(true, renderers);
                foreach (Renderer r in renderers) if (r != null)
                    visibility.Add(new Hidden { R = r, Was = r.forceRenderingOff });
                renderers.Clear();
            }

            /// <summary>
            /// Computes a transform under the camera that reproduces the viewport map in world
            /// space, and records the root's pose. It only applies to top-level roots.
            /// </summary>
            internal void Prepare(Transform owned, Camera camera, PortraitMap map)
            {
                if (owned.parent != null || map.Scale <= 0f) return;
                // The outer/inner pair is created once per lease and marked DontDestroyOnLoad, so
                // it persists across scene loads until Dispose.
                if (outer == null)
                {
                    GameObject o = new GameObject("MineKnuckle portrait optics");
                    o.hideFlags = HideFlags.HideAndDontSave;
                    GameObject i = new GameObject("Optical basis");
                    i.hideFlags = HideFlags.HideAndDontSave;
                    outer = o.transform; inner = i.transform;
                    inner.SetParent(outer, false);
                    UnityEngine.Object.DontDestroyOnLoad(o);
                }
                Transform eyeTransform = camera.transform;
                Quaternion basis = Quaternion.Inverse(eyeTransform.rotation);
                Matrix4x4 projection = camera.projectionMatrix, inverse = projection.inverse;
                // The map's offset is linear in depth, so samples on the view axis at depths 1 and
                // 2 give the per-depth slope (delta) and the intercept at depth 0 (translation).
                Vector3 zero = AxisOffset(projection, inverse, map, 1f),
                        one = AxisOffset(projection, inverse, map, 2f);
                if (!Finite(zero) || !Finite(one)) return;
                Vector3 delta = one - zero, translation = zero - delta;
                // Shear strength per unit depth. The roll below turns its direction onto the local
                // x axis.
                float angle = Mathf.Sqrt(delta.x * delta.x + delta.y * delta.y);
                Quaternion yaw = Quaternion.identity, inverseYaw = Quaternion.identity;
                Vector3 factors = new Vector3(map.Scale, map.Scale, 1f);
                // Without shear the map is a plain lateral scale (Scale, Scale, 1). With shear,
                // the rolled frame applies x' = sx + kz, y' = sy, z' = z, split into rotations
                // around scales because transforms cannot hold a shear directly.
                if (angle > 0.000001f)
                {
                    float first, last, left, right;
                    PortraitShear.Factor(map.Scale, angle, out first, out last, out left, out right);
                    Quaternion roll = Quaternion.AngleAxis(Mathf.Atan2(delta.y, delta.x) * 57.29578f, Vector3.forward);
                    yaw = roll * Quaternion.AngleAxis(left, Vector3.up);
                    inverseYaw = Quaternion.AngleAxis(right, Vector3.up) * Quaternion.Inverse(roll);
                    factors = new Vector3(first, map.Scale, last);
                }
                outer.SetPositionAndRotation(eyeTransform.position +
                    eyeTransform.rotation * new Vector3(translation.x, translation.y, 0f),
                    eyeTransform.rotation * yaw);
                outer.localScale = factors;
                inner.localPosition = Vector3.zero; inner.localRotation = inverseYaw; inner.localScale = Vector3.one;
                // Local values and the scene are saved because reparenting under a
                // DontDestroyOnLoad object moves the root out of its scene.
                root = owned; originalScene = root.gameObject.scene; originalPosition = root.localPosition; originalRotation = root.localRotation;
                originalScale = root.localScale;
                // Pose relative to the camera, stored in camera axes so it can be reused as the
                // local pose under inner.
                relativePosition = basis * (root.position - eyeTransform.position);
                relativeRotation = basis * root.rotation;
                pose = true;
            }

            /// <summary>
            /// Maps one view-axis point through the projection, applies v' = s·v + o in clip space,
            /// and unprojects it back to view space. In NDC form that is s·ndc + s + 2o − 1,
            /// multiplied by w. A w of zero gives NaN, so Prepare rejects it.
            /// </summary>
            static Vector3 AxisOffset(Matrix4x4 projection, Matrix4x4 back, PortraitMap m, float z)
            {
                Vector4 clip = projection * new Vector4(0f, 0f, -z, 1f);
                clip.x = m.Scale * clip.x + (m.Scale + 2 * m.OffsetX - 1) * clip.w;
                clip.y = m.Scale * clip.y + (m.Scale + 2 * m.OffsetY - 1) * clip.w;
                Vector4 v = back * clip;
                return Mathf.Abs(v.w) < 1e-8f ? new Vector3(float.NaN, 0f, 0f) :
                    new Vector3(v.x / v.w, v.y / v.w, 0f);
            }

            /// <summary>
            /// Only world-space, enabled, visible lines with at least two points are touched.
            /// Hiding needs no position data.
            /// </summary>
            internal void PrepareLine(LineRenderer value, Camera eye, PortraitMap map, bool hide)
            {
                if (value == null || eye == null) return;
                if (!value.useWorldSpace || value.positionCount < 2) return;
                if (!value.enabled || value.forceRenderingOff) return;
                line = value; lineWas = line.forceRenderingOff; hideLine = hide;
                if (hide) return;
                lineCount = value.positionCount; if (originalLine == null || originalLine.Length != lineCount)
                { originalLine = new Vector3[lineCount]; shiftedLine = new Vector3[lineCount]; }
                value.GetPositions(originalLine);
                Vector3 viewport = eye.WorldToViewportPoint(originalLine[0]);
                // Points at or behind the near plane cannot be remapped, so a line count of 0
                // makes Apply and Undo leave the positions alone.
                if (viewport.z <= eye.nearClipPlane) { lineCount = 0; return; }
                // World shift that moves the first point to where the map sends it, at the same
                // depth.
                Vector3 before = eye.ViewportToWorldPoint(new Vector3(
                    map.Scale * viewport.x + map.OffsetX,
                    map.Scale * viewport.y + map.OffsetY,
                    viewport.z)) - originalLine[0];
                if (!Finite(before)) { lineCount = 0; return; }
                // The shift tapers to zero at the far end. With three points the factors are 1,
                // 0.5 and 0, so the line stays attached at its last point.
                for (int i = 0; i < lineCount; i++)
                    shiftedLine[i] = originalLine[i] + before * (1f - i / (float)(lineCount - 1));
            }

            /// <summary>
            /// The applied flag makes repeated calls harmless and pairs each change with one Undo.
            /// </summary>
            internal void Apply()
            {
                if (applied) return; applied = true;
                // Skipped if the root gained a parent since Prepare, so nothing already parented
                // is moved.
                if (pose && root != null && inner != null && root.parent == null)
                {
                    root.SetParent(inner, false); root.SetLocalPositionAndRotation(relativePosition, relativeRotation);
                    root.localScale = originalScale;
                }
                foreach (Hidden item in visibility) if (item.R != null) item.R.forceRenderingOff = true;
                if (line != null)
                {
                    // Positions are written only if the point count is unchanged since
                    // PrepareLine, since the arrays were sized to the old count.
                    if (hideLine) line.forceRenderingOff = true;
                    else if (lineCount == line.positionCount && lineCount > 0) line.SetPositions(shiftedLine);
                }
            }

            internal void Undo()
            {
                if (!applied) return; applied = false;
                // Restores only if the root is still under inner, then moves it back to its saved
                // scene if that scene is still loaded.
                if (pose && root != null && root.parent == inner)
                { root.SetParent(null, false);
                  if (originalScene.IsValid() && originalScene.isLoaded) SceneManager.MoveGameObjectToScene(root.gameObject, originalScene);
                  root.SetLocalPositionAndRotation(originalPosition, originalRotation); root.localScale = originalScale; }
                foreach (Hidden item in visibility) if (item.R != null) item.R.forceRenderingOff = item.Was;
                if (line != null)
                {
                    if (hideLine) line.forceRenderingOff = lineWas;
                    else if (lineCount == line.positionCount && lineCount > 0) line.SetPositions(originalLine);
                }
            }
            /// <summary>
            /// Drops references between renders but keeps the arrays and optics objects for reuse.
            /// </summary>
            internal void Forget() { root = null; pose = applied = false; visibility.Clear(); renderers.Clear(); line = null; lineCount = 0; hideLine = false; }
            /// <summary>
            /// Destroying outer also removes inner, its child.
            /// </summary>
            internal void Dispose()
            { Undo(); Forget(); if (outer != null) UnityEngine.Object.Destroy(outer.gameObject); outer = inner = null; }
        }

        internal void Connect()
        {
            if (connected) return; connected = true; fault = false;
            Camera.onPreCull += Begin; Camera.onPostRender += End;
        }
        internal void Disconnect()
        {
            if (connected) { Camera.onPreCull -= Begin; Camera.onPostRender -= End; connected = false; }
            Clear();
        }
        /// <summary>
        /// Restores the scene if a render left passes open.
        /// </summary>
        internal void Recover() { if (open.Count > 0) Unwind(); }
        internal void Clear()
        {
            Unwind(); while (pool.Count > 0) pool.Pop().Dispose();
            vertices.Clear(); filters.Clear(); fault = false;
            PortraitCinemaSettings.Clear();
        }
        void Unwind() { while (open.Count > 0) Pop(false); }
        /// <summary>
        /// Removes the top pass and returns it to the pool. With resume, the pass beneath it is
        /// reapplied, since it was undone when this one began.
        /// </summary>
        void Pop(bool resume)
        {
            int slot = open.Count - 1; Pass pass = open[slot]; pass.Undo(); pass.Forget();
            open.RemoveAt(slot); pool.Push(pass); if (resume && slot > 0) open[slot - 1].Apply();
        }
        static bool Finite(Vector3 p) { return PortraitItemLayout.Finite(p.x) && PortraitItemLayout.Finite(p.y) && PortraitItemLayout.Finite(p.z); }

        /// <summary>
        /// Picks the transform to reposition (root) and the one whose meshes are measured (primary)
        /// for each supported item type. Bow and trident charge add an outward push.
        /// </summary>
        static bool Parts(HandItem item, out Transform root, out Transform primary, out float outset)
        {
            primary = null; root = null; outset = 0f; AdventureHand hand = item as AdventureHand;
            if (hand != null) { root = hand.PortraitRoot; primary = hand.PortraitPrimary;
                outset = PortraitItemLayout.BowOutset(hand.PortraitBowCharge01); return true; }
            MineTool tool = item as MineTool;
            if (tool != null) { root = tool.modelRoot;
                GameObject model = tool.isPickaxe ? tool.pickModel : (tool.isFlint ? tool.flintModel :
                    (tool.isFood || tool.isResource ? tool.foodModel : tool.cubeModel));
                primary = model == null ? null : model.transform; return true; }
            PotionHand potion = item as PotionHand;
            if (potion != null) { root = primary = potion.PortraitRoot; return true; }
            if (item is HandItem_Shoot)
            {
                TridentHandVisual trident = item.GetComponentInChildren<TridentHandVisual>(true);
                if (trident != null)
                {
                    root = primary = trident.PortraitChargeRoot;
                    outset = PortraitItemLayout.TridentOutset(trident.PortraitCharge01);
                }
            }
            // For shooting items without a trident visual, the root stays null and the item is
            // skipped.
            return root != null;
        }

        /// <summary>
        /// Measures the active, visible meshes under primary in viewport space and fits them. It
        /// returns false when no point lies in front of the near plane.
        /// </summary>
        bool Map(Camera c, Transform primary, PortraitOptions options, bool left,
            float outset, out PortraitMap map)
        {
            map = PortraitMap.Identity; float minX = float.PositiveInfinity, maxX = float.NegativeInfinity;
            float minY = minX, maxY = maxX;
            primary.GetComponentsInChildren(false, filters);
            foreach (MeshFilter filter in filters)
            {
                if (filter == null || filter.sharedMesh == null) continue;
                Renderer visual = filter.GetComponent<Renderer>(); if (visual == null ||
                    !visual.enabled || visual.forceRenderingOff) continue;
                Mesh mesh = filter.sharedMesh;
                Matrix4x4 eye = c.worldToCameraMatrix * filter.transform.localToWorldMatrix;
                Matrix4x4 clip = c.projectionMatrix * eye;
                // Readable meshes use every vertex. Others fall back to the eight corners of their
                // local bounds, which can overestimate the extent.
                if (mesh.isReadable)
                {
                    mesh.GetVertices(vertices);
                    foreach (Vector3 v in vertices) Measure(v, eye, clip, c.nearClipPlane, ref minX, ref maxX, ref minY, ref maxY);
                }
                else
                {
                    Bounds b = mesh.bounds; Vector3 mn = b.min, mx = b.max;
                    for (int i = 0; i < 8; i++)
                        Measure(new Vector3((i & 1) == 0 ? mn.x : mx.x, (i & 2) == 0 ? mn.y : mx.y,
                            (i & 4) == 0 ? mn.z : mx.z), eye, clip, c.nearClipPlane,
                            ref minX, ref maxX, ref minY, ref maxY);
                }
            }
            filters.Clear(); if (!PortraitItemLayout.Finite(minX)) return false;
            // The screen's aspect is preferred over the camera's. The camera's is used when the
            // screen height is zero.
            float aspect = Screen.height > 0 ? (float)Screen.width / Screen.height : c.aspect;
            map = PortraitItemLayout.Fit(aspect, left ? -1 : 1, minX, maxX, minY, maxY,
                options.Size, options.Spacing, options.Height + (left ? options.LeftHeight : options.RightHeight), options.Center, outset);
            return true;
        }
        static void Measure(Vector3 v, Matrix4x4 eye, Matrix4x4 clip, float near,
            ref float minX, ref float maxX, ref float minY, ref float maxY)
        {
            // View-space depth is the negated z from the eye matrix's third row. Points nearer
            // than the near plane are skipped so they cannot flip or blow up the bounds.
            if (-(eye.m20 * v.x + eye.m21 * v.y + eye.m22 * v.z + eye.m23) < near) return;
            Vector4 p = clip * new Vector4(v.x, v.y, v.z, 1f);
            if (p.w <= 0.00000001f) return;
            // NDC converted to viewport coordinates: −1..1 becomes 0..1.
            float x = 0.5f + 0.5f * p.x / p.w, y = 0.5f + 0.5f * p.y / p.w;
            if (!PortraitItemLayout.Finite(x) || !PortraitItemLayout.Finite(y)) return;
            minX = Math.Min(x, minX); maxX = Math.Max(x, maxX);
            minY = Math.Min(y, minY); maxY = Math.Max(y, maxY);
        }

        /// <summary>
        /// Closes the most recent pass for this camera. Any passes opened after it are dropped
        /// first, then the enclosing pass is resumed.
        /// </summary>
        void End(Camera c)
        {
            for (int i = open.Count - 1; i >= 0; i--) if (open[i].Camera == c)
            { while (open.Count > i + 1) Pop(false); Pop(true); return; }
        }

        void Begin(Camera c)
        {
            if (fault) return;
            try
            {
                // A pass left open from an earlier frame means End never ran, so it is unwound
                // before building a new one.
                if (open.Count > 0 && open[0].Frame != Time.frameCount) Unwind();
                // A nested camera first sees the scene without the outer camera's changes.
                bool nested = open.Count > 0; if (nested) open[open.Count - 1].Undo();
                ENT_Player player = ENT_Player.playerObject;
                PortraitOptions options = default(PortraitOptions);
                bool active = c != null && player != null && player.hands != null &&
                    (c == player.cam || c == player.inventoryCam || c == player.overlayCam) &&
                    MineKnucklePlugin.Instance != null && MineKnucklePlugin.Instance.ModEnabled &&
                    PortraitCinemaSettings.Read(out options);
                // When nested, an empty pass is still pushed even if inactive, so this camera's
                // End can pop it and resume the outer pass.
                if (!nested && !active) return;
                Pass pass = pool.Count > 0 ? pool.Pop() : new Pass();
                pass.Frame = Time.frameCount; pass.Camera = c; open.Add(pass);
                if (!active) return;
                // At most two hands are handled, matching the two lease slots per pass.
                int limit = 2;
                for (int side = 0; side < player.hands.Length && side < limit; side++)
                {
                    ENT_Player.Hand hand = player.hands[side];
                    if (hand == null || hand.inventoryHand == null || hand.inventoryHand.currentItem == null) continue;
                    HandItem item = hand.GetHandItem(); if (item == null) continue;
                    Transform root, primary; float outset; if (!Parts(item, out root, out primary, out outset))
                        continue;
                    if (root == null || primary == null ||
                        root.parent != null || !root.gameObject.activeInHierarchy) continue;
                    Lease lease = pass.Slots[side];
                    // Slot comes from the array index, while left or right comes from the hand's
                    // id, with 0 meaning left.
                    bool left = hand.id == 0;
                    bool hidden = left ? options.HideLeft : options.HideRight;
                    MineTool tool = item as MineTool;
                    LineRenderer line = null;
                    // Fishing lines are handled only for the main player camera.
                    bool hasLine = c == player.cam && tool != null &&
                        Lucky127Fishing.TryGetPortraitLine(tool, out line);
                    // The item counts only if this camera's culling mask includes the primary
                    // object's layer.
                    bool hasPart = (c.cullingMask & (1 << primary.gameObject.layer)) != 0;
                    if (!hasPart && !hasLine) continue;
                    // Hidden hands are suppressed even when the portrait layout is disabled.
                    if (hidden)
                    {
                        if (hasPart) lease.Hide(root);
                        if (hasLine) lease.PrepareLine(line, c, PortraitMap.Identity, true);
                        continue;
                    }
                    if (!options.Enabled) continue;
                    // The line's map is measured from the camera that actually draws the tool's
                    // layer, without any outset.
                    Camera eye = hasLine ? HeldToolView.RenderingCamera(player, primary.gameObject.layer) : null;
                    PortraitMap map;
                    if (hasPart && Map(c, primary, options, left, outset, out map)) lease.Prepare(root, c, map);
                    if (hasLine && eye != null && Map(eye, primary, options, left, 0f, out map))
                        lease.PrepareLine(line, c, map, false);
                }
                // All slots are applied together after every one has been prepared.
                pass.Apply();
            }
            catch (Exception problem)
            {
                // Any failure restores the scene and stops further passes until reset, so an error
                // does not repeat every render.
                Unwind(); fault = true; MineKnucklePlugin p = MineKnucklePlugin.Instance;
                if (p != null) p.Error("portrait item rendering", problem);
            }
        }
    }
}
