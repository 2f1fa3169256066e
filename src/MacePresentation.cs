/*
 * Computes held-mace geometry: the hand pose while charging, the screen-space halo around the mace
 * head, four orbiting wind wisps, and the size of a ground wave. Pose tilts and lifts the base
 * swing pose about the grip and pulls the head back horizontally. FitHead then pushes the pose
 * away from the viewer until the head outline fits the view. HeadHalo and SampleWisp place the
 * wisps on an ellipse around that outline. No state is kept between calls.
 */
using System;
using UnityEngine;

namespace MineKnuckle
{
    internal static class MacePresentation
    {
        internal struct Wisp { internal ToolPoint Center; internal float Half, Angle, Alpha; internal int Frame; internal bool Wide; }
        internal struct Halo { internal ToolPoint Center; internal float RX, RY; }
        internal const int Wisps = 4;
        internal static readonly ToolPoint Head = new ToolPoint(.17f, .17f, 0);
        private static readonly ToolPoint Grip = new ToolPoint(-.22f, -.22f, 0);
        /// <summary>
        /// Clamps to [0,1]; NaN and non-positive inputs give 0.
        /// </summary>
        private static float Unit(float n) { return !(n > 0) ? 0 : Math.Min(n, 1); }

        internal static HandPose Pose(int side, float swing, float charge, float aspect, float rise = 1)
        {
            ToolRigidPose raw = ToolMotion.Pose(swing, side, new ToolPoint(0, .1875f, -.05f));
            // Shrinks all three axes to 90% and keeps the origin.
            HandPose basePose = new HandPose { X = raw.XAxis * .9f, Y = raw.YAxis * .9f, Z = raw.ZAxis * .9f, Origin = raw.Origin };
            if (!(charge > 0) || !(rise > 0)) return basePose;
            rise = Unit(rise);
            // Any positive charge gives at least 0.24 of the full lift; for example, charge 0.5 at
            // full rise gives 0.24 + 0.38 = 0.62.
            float amount = (.24f + .76f * Unit(charge)) * rise;
            HandPose add = HandPose.Identity.Rotate(side * 22 * amount, 2).Rotate(-side * 32 * amount, 1).Rotate(-14f * amount, 0);
            ToolPoint pivot = basePose.Transform(Grip);
            ToolPoint swayed = pivot + new ToolPoint(-side * .075f * amount, .095f * amount, .07f * amount);
            // Rotates the tool about its grip, then moves the grip by the sway offset, so the hand
            // drifts while the head tilts.
            basePose.Origin = swayed + add.Vector(basePose.Origin + pivot * -1f);
            basePose.X = add.Vector(basePose.X); basePose.Y = add.Vector(basePose.Y); basePose.Z = add.Vector(basePose.Z);
            ToolPoint head = basePose.Transform(Head);
            // Sets the allowed horizontal head offset at the head's depth. It is narrower when
            // aspect is below 1, and aspect is floored at 0.15.
            float width = Math.Max(.15f, aspect) * head.Z * 0.70020753f * (aspect < 1 ? .38f : .52f);
            float ascent = aspect < 1 ? 1f : rise;
            // Aspects below 1 clamp fully; otherwise the correction grows with rise.
            if (head.X > width) basePose.Origin.X += (width - head.X) * ascent;
            else if (head.X < -width) basePose.Origin.X += (-width - head.X) * ascent;
            FitHead(ref basePose, aspect, ascent);
            return basePose;
        }

        /// <summary>
        /// Eight x,y pairs on a 16-unit grid that outline the head, mapped to -0.5..0.5 in tool
        /// space.
        /// </summary>
        private static readonly int[] HeadHull = { 5, 5, 12, 5, 16, 9, 16, 11, 15, 15, 11, 16, 9, 16, 5, 12 };

        /// <summary>
        /// Moves the pose along the ray through the head centre, which keeps the head's x/z and y/z
        /// while shrinking it, until every hull point lies within limitX and limitY. Each term
        /// solves p.X + t*x = limitX*(p.Z + t) for t, the move that puts that point on the bound.
        /// The early return leaves heads near the edge alone and keeps every denominator positive.
        /// The move is capped by depth and scaled by blend.
        /// </summary>
        private static void FitHead(ref HandPose pose, float aspect, float blend)
        {
            float limitX = 0.6581951f * Math.Max(.15f, aspect);
            float limitY = 0.66519713f;
            ToolPoint head = pose.Transform(Head);
            float x = head.X / head.Z, y = head.Y / head.Z;
            if (Math.Abs(x) >= limitX * .9f || Math.Abs(y) >= limitY * .9f) return;
            float lift = 0;
            for (int i = 0; i < HeadHull.Length; i += 2)
            {
                ToolPoint rest = pose.Transform(new ToolPoint(HeadHull[i] / 16f - .5f, HeadHull[i + 1] / 16f - .5f, 0));
                for (int side = -1; side <= 1; side += 2)
                {
                    // Offsetting by 1/32 along the pose Z axis in both directions gives the front
                    // and back faces of the head.
                    ToolPoint p = rest + pose.Z * (side / 32f);
                    lift = Math.Max(lift, (p.X - p.Z * limitX) / (limitX - x));
                    lift = Math.Max(lift, (-p.X - p.Z * limitX) / (limitX + x));
                    lift = Math.Max(lift, (p.Y - p.Z * limitY) / (limitY - y));
                    lift = Math.Max(lift, (-p.Y - p.Z * limitY) / (limitY + y));
                }
            }
            if (lift > 0)
            {
                float world = Math.Min(lift, (.12f + 2.3f * blend) * head.Z);
                pose.Origin = pose.Origin + new ToolPoint(x, y, 1) * (world * blend);
            }
        }

        /// <summary>
        /// Scales every hull point onto the plane at the head centre's depth and returns the centre
        /// and half-extents of their bounding box. Depths below 0.12 are floored, which avoids huge
        /// or flipped scales.
        /// </summary>
        internal static Halo HeadHalo(HandPose pose)
        {
            float minX = float.PositiveInfinity, maxX = float.NegativeInfinity, minY = minX, maxY = maxX;
            float z = pose.Transform(Head).Z;
            for (int i = 0; i < HeadHull.Length; i += 2)
            {
                ToolPoint rest = pose.Transform(new ToolPoint(HeadHull[i] / 16f - .5f, HeadHull[i + 1] / 16f - .5f, 0));
                for (int side = -1; side <= 1; side += 2)
                {
                    ToolPoint p = rest + pose.Z * (side / 32f);
                    float distance = z / Math.Max(.12f, p.Z);
                    minX = Math.Min(minX, p.X * distance);
                    maxX = Math.Max(maxX, p.X * distance);
                    minY = Math.Min(minY, p.Y * distance);
                    maxY = Math.Max(maxY, p.Y * distance);
                }
            }
            ToolPoint center = new ToolPoint((minX + maxX) * .5f, (minY + maxY) * .5f, z);
            return new Halo { Center = center, RX = (maxX - minX) * .5f, RY = (maxY - minY) * .5f };
        }

        internal static Wisp SampleWisp(int i, float clock, float charge, int side, Halo halo)
        {
            float amount = Unit(charge);
            // Offsetting by i/4 spreads the four wisps a quarter cycle apart. Each wisp completes
            // one orbit and one animation per unit of clock, and side mirrors the direction.
            double life = clock + i / 4.0;
            float progress = (float)(life - Math.Floor(life));
            ToolPoint centre = halo.Center;
            double angle = side * (2 * Math.PI * life + .13);
            // Even wisps use the large gust row and odd ones the small row.
            bool large = i % 2 == 0;
            // The orbit radius shrinks as a wisp ages, from 1.14 RX at birth towards 0.97 RX, plus
            // a small margin scaled by depth.
            float rx = halo.RX * (.97f + .17f * (1 - progress)) + .017f * centre.Z;
            float ry = halo.RY * (.88f + .15f * (1 - progress)) + .015f * centre.Z;
            float depth = centre.Z * ((large ? .093f : .065f) + .026f * amount);
            float lift = .017f * centre.Z;
            // Alpha peaks at mid-life through sin(pi*progress). Frame maps progress to 0..6; for
            // example, progress 0.5 gives frame 3.
            return new Wisp
            {
                Center = new ToolPoint(centre.X + (float)Math.Cos(angle) * rx, centre.Y + (float)Math.Sin(angle) * ry + lift, centre.Z),
                Half = depth,
                Angle = (float)angle - .7f,
                Wide = large,
                Alpha = (.66f + .31f * amount) * (.76f + .24f * (float)Math.Sin(Math.PI * progress)),
                Frame = Math.Min(6, (int)(progress * 7f))
            };
        }

        /// <summary>
        /// Maps blocks to [0,1]: 1.5 or less gives 0, and 8.5 or more gives 1.
        /// </summary>
        internal static float Weight(float blocks) { return Unit((blocks - 1.5f) / 7f); }
        /// <summary>
        /// Returns 14 to 18 waves; because of truncation, 18 comes only at full weight.
        /// </summary>
        internal static int WaveCount(float blocks) { return 14 + (int)(4f * Weight(blocks)); }
        /// <summary>
        /// Ease-out growth from 0.28 at progress 0 to 3.30 at 1; progress 0.5 gives 0.28 +
        /// 3.02*0.75, about 2.55.
        /// </summary>
        internal static float WaveRadius(float progress)
        {
            float remaining = 1 - Unit(progress);
            return .28f + 3.02f * (1 - remaining * remaining);
        }
    }
}
