/*
 * Builds hard-coded box models for a fixed set of mob names and returns a new LuckyMobModel tree
 * on each call to Get. Get selects one literal definition by name and assembles it with three
 * helpers. v pads a pose to six floats. Box packs a box's corner, size, uniform inflate and mirror
 * flag into arrays. Part sorts its mixed arguments into boxes and child parts, so the nesting of
 * the argument lists becomes the part hierarchy. Every model hangs under a part named "root" with
 * an all-zero pose, and nothing is cached, so no two calls return shared objects.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace MineKnuckle
{
    /// <summary>
    /// Holds no fields; every model lives in the literals of Get, so adding a mob means adding a
    /// case there and nothing else.
    /// </summary>
    internal static class LuckyMobVisualData
    {
        /// <summary>
        /// Looks up name with an exact, case-sensitive string match, so "Ghast" or a name with a
        /// trailing space reaches the default case. Each call allocates a full tree of parts, boxes
        /// and float arrays, so two calls with the same name never return the same instance.
        /// </summary>
        internal static LuckyMobModel Get(string name)
        {
            // A null name matches no case and falls through to default, so it throws the same
            // ArgumentOutOfRangeException as an unknown name.
            switch (name)
            {
                // The body is a 16x16x16 box centred on its pivot at y 17.6. Nine 2-wide tentacles
                // pivot at y 24.6 in three rows at z -5, 0 and 5. The outer rows sit at x -3.75,
                // 1.25 and 6.25, and the middle row is shifted 2.5 toward -x, to -6.25, -1.25 and
                // 3.75. Each tentacle box starts at y 0 and runs its own height, from 8 up to 13.
                case "ghast": return new LuckyMobModel(64, 32, Part("root", v(0f,0f,0f), Part("body", v(0f, 17.6f, 0f), Box(0, 0, -8f, -8f, -8f, 16f, 16f, 16f)), Part("tentacle0", v(-3.75f, 24.6f, -5f), Box(0, 0, -1f, 0f, -1f, 2f, 8f, 2f)), Part("tentacle1", v(1.25f, 24.6f, -5f), Box(0, 0, -1f, 0f, -1f, 2f, 13f, 2f)), Part("tentacle2", v(6.25f, 24.6f, -5f), Box(0, 0, -1f, 0f, -1f, 2f, 9f, 2f)), Part("tentacle3", v(-6.25f, 24.6f, 0f), Box(0, 0, -1f, 0f, -1f, 2f, 11f, 2f)), Part("tentacle4", v(-1.25f, 24.6f, 0f), Box(0, 0, -1f, 0f, -1f, 2f, 11f, 2f)), Part("tentacle5", v(3.75f, 24.6f, 0f), Box(0, 0, -1f, 0f, -1f, 2f, 10f, 2f)), Part("tentacle6", v(-3.75f, 24.6f, 5f), Box(0, 0, -1f, 0f, -1f, 2f, 12f, 2f)), Part("tentacle7", v(1.25f, 24.6f, 5f), Box(0, 0, -1f, 0f, -1f, 2f, 9f, 2f)), Part("tentacle8", v(6.25f, 24.6f, 5f), Box(0, 0, -1f, 0f, -1f, 2f, 12f, 2f))));
                // The hat box has the same extents as the head box, inflated by 0.51. hat_rim is
                // nested under hat and carries -1.5707964 (-π/2) in its fourth pose slot. One arms
                // part holds all three arm boxes. Only the left leg sets mirror, which lets it
                // reuse the right leg's texture offset 0,22.
                case "villager": return new LuckyMobModel(64, 64, Part("root", v(0f,0f,0f), Part("head", v(0f,0f,0f), Box(0, 0, -4f, -10f, -4f, 8f, 10f, 8f), Part("hat", v(0f,0f,0f), Box(32, 0, -4f, -10f, -4f, 8f, 10f, 8f, 0.51f), Part("hat_rim", v(0f,0f,0f,-1.5707964f,0f,0f), Box(30, 47, -8f, -8f, -6f, 16f, 16f, 1f))), Part("nose", v(0f,-2f,0f), Box(24, 0, -1f, -1f, -6f, 2f, 4f, 2f))), Part("body", v(0f,0f,0f), Box(16, 20, -4f, 0f, -3f, 8f, 12f, 6f), Part("jacket", v(0f,0f,0f), Box(0, 38, -4f, 0f, -3f, 8f, 20f, 6f, 0.5f))), Part("arms", v(0f,3f,-1f,-0.75f,0f,0f), Box(44, 22, -8f, -2f, -2f, 4f, 8f, 4f), Box(44, 22, 4f, -2f, -2f, 4f, 8f, 4f), Box(40, 38, -4f, 2f, -2f, 8f, 4f, 4f)), Part("right_leg", v(-2f,12f,0f), Box(0, 22, -2f, 0f, -2f, 4f, 12f, 4f)), Part("left_leg", v(2f,12f,0f), Box(0, 22, -2f, 0f, -2f, 4f, 12f, 4f, 0f, true))));
                // head_parts has 0.5235988 (π/6) in its fourth slot and groups the head, mane,
                // mouth and saddle pieces as children. The two saddle_line boxes have width 0,
                // which makes them flat. The four *_baby_leg parts repeat the adult legs' pivots
                // and boxes exactly. Tiny inflates such as 0.05, 0.2 and -0.001 nudge overlapping
                // boxes apart.
                case "horse": return new LuckyMobModel(64, 64, Part("root", v(0f,0f,0f), Part("body", v(0f,11f,5f), Box(0, 32, -5f, -8f, -17f, 10f, 10f, 22f, 0.05f), Part("tail", v(0f,-5f,2f,0.5235988f,0f,0f), Box(42, 36, -1.5f, 0f, 0f, 3f, 14f, 4f)), Part("saddle", v(0f,0f,0f), Box(26, 0, -5f, -8f, -9f, 10f, 9f, 9f, 0.5f))), Part("head_parts", v(0f,4f,-12f,0.5235988f,0f,0f), Box(0, 35, -2.05f, -6f, -2f, 4f, 12f, 7f), Part("head", v(0f,0f,0f), Box(0, 13, -3f, -11f, -2f, 6f, 5f, 7f), Part("left_ear", v(0f,0f,0f), Box(19, 16, 0.55f, -13f, 4f, 2f, 3f, 1f, -0.001f)), Part("right_ear", v(0f,0f,0f), Box(19, 16, -2.55f, -13f, 4f, 2f, 3f, 1f, -0.001f))), Part("mane", v(0f,0f,0f), Box(56, 36, -1f, -11f, 5.01f, 2f, 16f, 2f)), Part("upper_mouth", v(0f,0f,0f), Box(0, 25, -2f, -11f, -7f, 4f, 5f, 5f)), Part("left_saddle_mouth", v(0f,0f,0f), Box(29, 5, 2f, -9f, -6f, 1f, 2f, 2f)), Part("right_saddle_mouth", v(0f,0f,0f), Box(29, 5, -3f, -9f, -6f, 1f, 2f, 2f)), Part("left_saddle_line", v(0f,0f,0f,-0.5235988f,0f,0f), Box(32, 2, 3.1f, -6f, -8f, 0f, 3f, 16f)), Part("right_saddle_line", v(0f,0f,0f,-0.5235988f,0f,0f), Box(32, 2, -3.1f, -6f, -8f, 0f, 3f, 16f)), Part("head_saddle", v(0f,0f,0f), Box(1, 1, -3f, -11f, -1.9f, 6f, 5f, 6f, 0.22f)), Part("mouth_saddle_wrap", v(0f,0f,0f), Box(19, 0, -2f, -11f, -4f, 4f, 5f, 2f, 0.2f))), Part("left_hind_leg", v(4f,14f,7f), Box(48, 21, -3f, -1.01f, -1f, 4f, 11f, 4f, 0f, true)), Part("right_hind_leg", v(-4f,14f,7f), Box(48, 21, -1f, -1.01f, -1f, 4f, 11f, 4f)), Part("left_front_leg", v(4f,14f,-12f), Box(48, 21, -3f, -1.01f, -1.9f, 4f, 11f, 4f, 0f, true)), Part("right_front_leg", v(-4f,14f,-12f), Box(48, 21, -1f, -1.01f, -1.9f, 4f, 11f, 4f)), Part("left_hind_baby_leg", v(4f,14f,7f), Box(48, 21, -3f, -1.01f, -1f, 4f, 11f, 4f, 0f, true)), Part("right_hind_baby_leg", v(-4f,14f,7f), Box(48, 21, -1f, -1.01f, -1f, 4f, 11f, 4f)), Part("left_front_baby_leg", v(4f,14f,-12f), Box(48, 21, -3f, -1.01f, -1.9f, 4f, 11f, 4f, 0f, true)), Part("right_front_baby_leg", v(-4f,14f,-12f), Box(48, 21, -1f, -1.01f, -1.9f, 4f, 11f, 4f))));
                // This is the only case that passes 128 as the first LuckyMobModel argument. The
                // head holds four boxes in one part. body has π/2 in the fourth slot, and both
                // chest parts have π/2 in the fifth.
                case "llama": return new LuckyMobModel(128, 64, Part("root", v(0f,0f,0f), Part("head", v(0f,7f,-6f), Box(0, 0, -2f, -14f, -10f, 4f, 4f, 9f), Box(0, 14, -4f, -16f, -6f, 8f, 18f, 6f), Box(17, 0, -4f, -19f, -4f, 3f, 3f, 2f), Box(17, 0, 1f, -19f, -4f, 3f, 3f, 2f)), Part("body", v(0f,5f,2f,1.5707964f,0f,0f), Box(29, 0, -6f, -10f, -7f, 12f, 18f, 10f)), Part("right_chest", v(-8.5f,3f,3f,0f,1.5707964f,0f), Box(45, 28, -3f, 0f, 0f, 8f, 8f, 3f)), Part("left_chest", v(5.5f,3f,3f,0f,1.5707964f,0f), Box(45, 41, -3f, 0f, 0f, 8f, 8f, 3f)), Part("right_hind_leg", v(-3.5f,10f,6f), Box(29, 29, -2f, 0f, -2f, 4f, 14f, 4f)), Part("left_hind_leg", v(3.5f,10f,6f), Box(29, 29, -2f, 0f, -2f, 4f, 14f, 4f)), Part("right_front_leg", v(-3.5f,10f,-5f), Box(29, 29, -2f, 0f, -2f, 4f, 14f, 4f)), Part("left_front_leg", v(3.5f,10f,-5f), Box(29, 29, -2f, 0f, -2f, 4f, 14f, 4f))));
                // tail2 is a sibling of tail1 under root rather than its child, with its own pivot
                // at (0,20,14) and an inflate of -0.02. Only tail1 has a fourth-slot value, 0.9.
                // The hind legs pivot at x ±1.1 and the front legs at ±1.2.
                case "cat": return new LuckyMobModel(64, 32, Part("root", v(0f,0f,0f), Part("head", v(0f,15f,-9f), Box(0, 0, -2.5f, -2f, -3f, 5f, 4f, 5f), Box(0, 24, -1.5f, -0.001f, -4f, 3f, 2f, 2f), Box(0, 10, -2f, -3f, 0f, 1f, 1f, 2f), Box(6, 10, 1f, -3f, 0f, 1f, 1f, 2f)), Part("body", v(0f,12f,-10f,1.5707964f,0f,0f), Box(20, 0, -2f, 3f, -8f, 4f, 16f, 6f)), Part("tail1", v(0f,15f,8f,0.9f,0f,0f), Box(0, 15, -0.5f, 0f, 0f, 1f, 8f, 1f)), Part("tail2", v(0f,20f,14f), Box(4, 15, -0.5f, 0f, 0f, 1f, 8f, 1f, -0.02f)), Part("left_hind_leg", v(1.1f,18f,5f), Box(8, 13, -1f, 0f, 1f, 2f, 6f, 2f)), Part("right_hind_leg", v(-1.1f,18f,5f), Box(8, 13, -1f, 0f, 1f, 2f, 6f, 2f)), Part("left_front_leg", v(1.2f,14.1f,-5f), Box(40, 0, -1f, 0f, 0f, 2f, 10f, 2f)), Part("right_front_leg", v(-1.2f,14.1f,-5f), Box(40, 0, -1f, 0f, 0f, 2f, 10f, 2f))));
                // Follows the shared quadruped layout: body has π/2 in the fourth slot, and four
                // legs use one identical box at pivots mirrored across x.
                case "pig": return new LuckyMobModel(64, 32, Part("root", v(0f,0f,0f), Part("head", v(0f,12f,-6f), Box(0, 0, -4f, -4f, -8f, 8f, 8f, 8f), Box(16, 16, -2f, 0f, -9f, 4f, 3f, 1f)), Part("body", v(0f,11f,2f,1.5707964f,0f,0f), Box(28, 8, -5f, -10f, -7f, 10f, 16f, 8f)), Part("right_hind_leg", v(-3f,18f,7f), Box(0, 16, -2f, 0f, -2f, 4f, 6f, 4f)), Part("left_hind_leg", v(3f,18f,7f), Box(0, 16, -2f, 0f, -2f, 4f, 6f, 4f)), Part("right_front_leg", v(-3f,18f,-5f), Box(0, 16, -2f, 0f, -2f, 4f, 6f, 4f)), Part("left_front_leg", v(3f,18f,-5f), Box(0, 16, -2f, 0f, -2f, 4f, 6f, 4f))));
                // The head carries two 1x3x1 side boxes at x -5 and 4. The body part holds a
                // second, smaller box alongside its main one.
                case "cow": return new LuckyMobModel(64, 32, Part("root", v(0f,0f,0f), Part("head", v(0f,4f,-8f), Box(0, 0, -4f, -4f, -6f, 8f, 8f, 6f), Box(22, 0, -5f, -5f, -4f, 1f, 3f, 1f), Box(22, 0, 4f, -5f, -4f, 1f, 3f, 1f)), Part("body", v(0f,5f,2f,1.5707964f,0f,0f), Box(18, 4, -6f, -10f, -7f, 12f, 18f, 10f), Box(52, 0, -2f, 2f, -8f, 4f, 6f, 1f)), Part("right_hind_leg", v(-4f,12f,7f), Box(0, 16, -2f, 0f, -2f, 4f, 12f, 4f)), Part("left_hind_leg", v(4f,12f,7f), Box(0, 16, -2f, 0f, -2f, 4f, 12f, 4f)), Part("right_front_leg", v(-4f,12f,-6f), Box(0, 16, -2f, 0f, -2f, 4f, 12f, 4f)), Part("left_front_leg", v(4f,12f,-6f), Box(0, 16, -2f, 0f, -2f, 4f, 12f, 4f))));
                // head, beak and red_thing share the pivot (0,15,-4) as siblings rather than
                // nesting. The two legs use the same box but pivot at x -2 and 1, which is not a
                // mirror pair.
                case "chicken": return new LuckyMobModel(64, 32, Part("root", v(0f,0f,0f), Part("head", v(0f,15f,-4f), Box(0, 0, -2f, -6f, -2f, 4f, 6f, 3f)), Part("beak", v(0f,15f,-4f), Box(14, 0, -2f, -4f, -4f, 4f, 2f, 2f)), Part("red_thing", v(0f,15f,-4f), Box(14, 4, -1f, -2f, -3f, 2f, 2f, 2f)), Part("body", v(0f,16f,0f,1.5707964f,0f,0f), Box(0, 9, -3f, -4f, -3f, 6f, 8f, 6f)), Part("right_leg", v(-2f,19f,1f), Box(26, 0, -1f, 0f, -3f, 3f, 5f, 3f)), Part("left_leg", v(1f,19f,1f), Box(26, 0, -1f, 0f, -3f, 3f, 5f, 3f)), Part("right_wing", v(-4f,13f,0f), Box(24, 13, 0f, 0f, -3f, 1f, 4f, 6f)), Part("left_wing", v(4f,13f,0f), Box(24, 13, -1f, 0f, -3f, 1f, 4f, 6f))));
                case "sheep": return new LuckyMobModel(64, 32, Part("root", v(0f,0f,0f), Part("head", v(0f,6f,-8f), Box(0, 0, -3f, -4f, -6f, 6f, 6f, 8f)), Part("body", v(0f,5f,2f,1.5707964f,0f,0f), Box(28, 8, -4f, -10f, -7f, 8f, 16f, 6f)), Part("right_hind_leg", v(-3f,12f,7f), Box(0, 16, -2f, 0f, -2f, 4f, 12f, 4f)), Part("left_hind_leg", v(3f,12f,7f), Box(0, 16, -2f, 0f, -2f, 4f, 12f, 4f)), Part("right_front_leg", v(-3f,12f,-5f), Box(0, 16, -2f, 0f, -2f, 4f, 12f, 4f)), Part("left_front_leg", v(3f,12f,-5f), Box(0, 16, -2f, 0f, -2f, 4f, 12f, 4f))));
                // Uses the same pivots as sheep, but every box is inflated: head 0.6, body 1.75,
                // legs 0.5. The legs are 6 tall instead of 12, and the head box is 6 deep starting
                // at z -4 rather than 8 deep at -6.
                case "sheep_fur": return new LuckyMobModel(64, 32, Part("root", v(0f,0f,0f), Part("head", v(0f,6f,-8f), Box(0, 0, -3f, -4f, -4f, 6f, 6f, 6f, 0.6f)), Part("body", v(0f,5f,2f,1.5707964f,0f,0f), Box(28, 8, -4f, -10f, -7f, 8f, 16f, 6f, 1.75f)), Part("right_hind_leg", v(-3f,12f,7f), Box(0, 16, -2f, 0f, -2f, 4f, 6f, 4f, 0.5f)), Part("left_hind_leg", v(3f,12f,7f), Box(0, 16, -2f, 0f, -2f, 4f, 6f, 4f, 0.5f)), Part("right_front_leg", v(-3f,12f,-5f), Box(0, 16, -2f, 0f, -2f, 4f, 6f, 4f, 0.5f)), Part("left_front_leg", v(3f,12f,-5f), Box(0, 16, -2f, 0f, -2f, 4f, 6f, 4f, 0.5f))));
                // Every part is a direct child of root. head, nose and both ears share the pivot
                // (0,16,-1), and the ears differ only by ±0.2617994 (π/12) in the fifth slot.
                case "rabbit": return new LuckyMobModel(64, 32, Part("root", v(0f,0f,0f), Part("left_hind_foot", v(3f,17.5f,3.7f), Box(26, 24, -1f, 5.5f, -3.7f, 2f, 1f, 7f)), Part("right_hind_foot", v(-3f,17.5f,3.7f), Box(8, 24, -1f, 5.5f, -3.7f, 2f, 1f, 7f)), Part("left_haunch", v(3f,17.5f,3.7f,-0.34906584f,0f,0f), Box(30, 15, -1f, 0f, 0f, 2f, 4f, 5f)), Part("right_haunch", v(-3f,17.5f,3.7f,-0.34906584f,0f,0f), Box(16, 15, -1f, 0f, 0f, 2f, 4f, 5f)), Part("body", v(0f,19f,8f,-0.34906584f,0f,0f), Box(0, 0, -3f, -2f, -10f, 6f, 5f, 10f)), Part("left_front_leg", v(3f,17f,-1f,-0.17453292f,0f,0f), Box(8, 15, -1f, 0f, -1f, 2f, 7f, 2f)), Part("right_front_leg", v(-3f,17f,-1f,-0.17453292f,0f,0f), Box(0, 15, -1f, 0f, -1f, 2f, 7f, 2f)), Part("head", v(0f,16f,-1f), Box(32, 0, -2.5f, -4f, -5f, 5f, 4f, 5f)), Part("right_ear", v(0f,16f,-1f,0f,-0.2617994f,0f), Box(52, 0, -2.5f, -9f, -1f, 2f, 5f, 1f)), Part("left_ear", v(0f,16f,-1f,0f,0.2617994f,0f), Box(58, 0, 0.5f, -9f, -1f, 2f, 5f, 1f)), Part("tail", v(0f,20f,7f,-0.3490659f,0f,0f), Box(52, 6, -1.5f, -1.5f, 0f, 3f, 3f, 2f)), Part("nose", v(0f,16f,-1f), Box(32, 9, -0.5f, -2.5f, -5.5f, 1f, 1f, 1f))));
                // The tentacles sit on a circle of radius 5 at y 15. Tentacle k is at 5·(cos kπ/4,
                // sin kπ/4), and its fifth slot is π/2 − kπ/4. For example, k=1 gives (3.535534,
                // 3.535534) with 0.7853982, and k=7 gives (3.535534, -3.535534) with -3.9269907.
                // Values like 3.061617E-16 are float residue of a zero coordinate.
                case "squid": return new LuckyMobModel(64, 32, Part("root", v(0f,0f,0f), Part("body", v(0f,8f,0f), Box(0, 0, -6f, -8f, -6f, 12f, 16f, 12f, 0.02f)), Part("tentacle0", v(5f,15f,0f,0f,1.5707964f,0f), Box(48, 0, -1f, 0f, -1f, 2f, 18f, 2f)), Part("tentacle1", v(3.535534f,15f,3.535534f,0f,0.7853982f,0f), Box(48, 0, -1f, 0f, -1f, 2f, 18f, 2f)), Part("tentacle2", v(3.061617E-16f,15f,5f), Box(48, 0, -1f, 0f, -1f, 2f, 18f, 2f)), Part("tentacle3", v(-3.535534f,15f,3.535534f,0f,-0.7853982f,0f), Box(48, 0, -1f, 0f, -1f, 2f, 18f, 2f)), Part("tentacle4", v(-5f,15f,6.123234E-16f,0f,-1.5707964f,0f), Box(48, 0, -1f, 0f, -1f, 2f, 18f, 2f)), Part("tentacle5", v(-3.535534f,15f,-3.535534f,0f,-2.3561945f,0f), Box(48, 0, -1f, 0f, -1f, 2f, 18f, 2f)), Part("tentacle6", v(-9.18485E-16f,15f,-5f,0f,-3.1415927f,0f), Box(48, 0, -1f, 0f, -1f, 2f, 18f, 2f)), Part("tentacle7", v(3.535534f,15f,-3.535534f,0f,-3.9269907f,0f), Box(48, 0, -1f, 0f, -1f, 2f, 18f, 2f))));
                // Each leg pivots 4 units ahead of or behind the centre, and every part uses an
                // unrotated pose.
                case "creeper": return new LuckyMobModel(64, 32, Part("root", v(0f,0f,0f), Part("head", v(0f,6f,0f), Box(0, 0, -4f, -8f, -4f, 8f, 8f, 8f)), Part("body", v(0f,6f,0f), Box(16, 16, -4f, 0f, -2f, 8f, 12f, 4f)), Part("right_hind_leg", v(-2f,18f,4f), Box(0, 16, -2f, 0f, -2f, 4f, 6f, 4f)), Part("left_hind_leg", v(2f,18f,4f), Box(0, 16, -2f, 0f, -2f, 4f, 6f, 4f)), Part("right_front_leg", v(-2f,18f,-4f), Box(0, 16, -2f, 0f, -2f, 4f, 6f, 4f)), Part("left_front_leg", v(2f,18f,-4f), Box(0, 16, -2f, 0f, -2f, 4f, 6f, 4f))));
                // Has exactly the creeper's geometry, except every box is inflated by 2.
                case "creeper_charge": return new LuckyMobModel(64, 32, Part("root", v(0f,0f,0f), Part("head", v(0f,6f,0f), Box(0, 0, -4f, -8f, -4f, 8f, 8f, 8f, 2f)), Part("body", v(0f,6f,0f), Box(16, 16, -4f, 0f, -2f, 8f, 12f, 4f, 2f)), Part("right_hind_leg", v(-2f,18f,4f), Box(0, 16, -2f, 0f, -2f, 4f, 6f, 4f, 2f)), Part("left_hind_leg", v(2f,18f,4f), Box(0, 16, -2f, 0f, -2f, 4f, 6f, 4f, 2f)), Part("right_front_leg", v(-2f,18f,-4f), Box(0, 16, -2f, 0f, -2f, 4f, 6f, 4f, 2f)), Part("left_front_leg", v(2f,18f,-4f), Box(0, 16, -2f, 0f, -2f, 4f, 6f, 4f, 2f))));
                // hat is a sibling of head, not a child, with the same extents and an inflate of
                // 0.5. The left arm and left leg set mirror to reuse the right-side texture
                // offsets.
                case "zombie": return new LuckyMobModel(64, 64, Part("root", v(0f,0f,0f), Part("head", v(0f,0f,0f), Box(0, 0, -4f, -8f, -4f, 8f, 8f, 8f)), Part("hat", v(0f,0f,0f), Box(32, 0, -4f, -8f, -4f, 8f, 8f, 8f, 0.5f)), Part("body", v(0f,0f,0f), Box(16, 16, -4f, 0f, -2f, 8f, 12f, 4f)), Part("right_arm", v(-5f,2f,0f), Box(40, 16, -3f, -2f, -2f, 4f, 12f, 4f)), Part("left_arm", v(5f,2f,0f), Box(40, 16, -1f, -2f, -2f, 4f, 12f, 4f, 0f, true)), Part("right_leg", v(-1.9f,12f,0f), Box(0, 16, -2f, 0f, -2f, 4f, 12f, 4f)), Part("left_leg", v(1.9f,12f,0f), Box(0, 16, -2f, 0f, -2f, 4f, 12f, 4f, 0f, true))));
                // Mirrors the zombie layout with an inflate of 1 on every box and 1.5 on the hat.
                // The first two LuckyMobModel arguments are 64,32 here, against the zombie's
                // 64,64.
                case "armor": return new LuckyMobModel(64, 32, Part("root", v(0f,0f,0f), Part("head", v(0f,0f,0f), Box(0, 0, -4f, -8f, -4f, 8f, 8f, 8f, 1f)), Part("hat", v(0f,0f,0f), Box(32, 0, -4f, -8f, -4f, 8f, 8f, 8f, 1.5f)), Part("body", v(0f,0f,0f), Box(16, 16, -4f, 0f, -2f, 8f, 12f, 4f, 1f)), Part("right_arm", v(-5f,2f,0f), Box(40, 16, -3f, -2f, -2f, 4f, 12f, 4f, 1f)), Part("left_arm", v(5f,2f,0f), Box(40, 16, -1f, -2f, -2f, 4f, 12f, 4f, 1f, true)), Part("right_leg", v(-1.9f,12f,0f), Box(0, 16, -2f, 0f, -2f, 4f, 12f, 4f, 1f)), Part("left_leg", v(1.9f,12f,0f), Box(0, 16, -2f, 0f, -2f, 4f, 12f, 4f, 1f, true))));
                // Has the same layout as armor but with smaller inflates: 0.5 on every box and 1
                // on the hat.
                case "armor_legs": return new LuckyMobModel(64, 32, Part("root", v(0f,0f,0f), Part("head", v(0f,0f,0f), Box(0, 0, -4f, -8f, -4f, 8f, 8f, 8f, 0.5f)), Part("hat", v(0f,0f,0f), Box(32, 0, -4f, -8f, -4f, 8f, 8f, 8f, 1f)), Part("body", v(0f,0f,0f), Box(16, 16, -4f, 0f, -2f, 8f, 12f, 4f, 0.5f)), Part("right_arm", v(-5f,2f,0f), Box(40, 16, -3f, -2f, -2f, 4f, 12f, 4f, 0.5f)), Part("left_arm", v(5f,2f,0f), Box(40, 16, -1f, -2f, -2f, 4f, 12f, 4f, 0.5f, true)), Part("right_leg", v(-1.9f,12f,0f), Box(0, 16, -2f, 0f, -2f, 4f, 12f, 4f, 0.5f)), Part("left_leg", v(1.9f,12f,0f), Box(0, 16, -2f, 0f, -2f, 4f, 12f, 4f, 0.5f, true))));
                // Shares the villager's body, jacket, arms and legs data exactly. The hat is a
                // chain nested four deep, hat → hat2 → hat3 → hat4, with hat_rim also under hat.
                // Each link carries its own small fourth- and sixth-slot values. mole is nested
                // under nose with an inflate of -0.25. This is the only case whose second argument
                // is 128.
                case "witch": return new LuckyMobModel(64, 128, Part("root", v(0f,0f,0f), Part("head", v(0f,0f,0f), Box(0, 0, -4f, -10f, -4f, 8f, 10f, 8f), Part("hat", v(-5f,-10.03125f,-5f), Box(0, 64, 0f, 0f, 0f, 10f, 2f, 10f), Part("hat_rim", v(0f,0f,0f,-1.5707964f,0f,0f), Box(30, 47, -8f, -8f, -6f, 16f, 16f, 1f)), Part("hat2", v(1.75f,-4f,2f,-0.05235988f,0f,0.02617994f), Box(0, 76, 0f, 0f, 0f, 7f, 4f, 7f), Part("hat3", v(1.75f,-4f,2f,-0.10471976f,0f,0.05235988f), Box(0, 87, 0f, 0f, 0f, 4f, 4f, 4f), Part("hat4", v(1.75f,-2f,2f,-0.20943952f,0f,0.10471976f), Box(0, 95, 0f, 0f, 0f, 1f, 2f, 1f, 0.25f))))), Part("nose", v(0f,-2f,0f), Box(24, 0, -1f, -1f, -6f, 2f, 4f, 2f), Part("mole", v(0f,-2f,0f), Box(0, 0, 0f, 3f, -6.75f, 1f, 1f, 1f, -0.25f)))), Part("body", v(0f,0f,0f), Box(16, 20, -4f, 0f, -3f, 8f, 12f, 6f), Part("jacket", v(0f,0f,0f), Box(0, 38, -4f, 0f, -3f, 8f, 20f, 6f, 0.5f))), Part("arms", v(0f,3f,-1f,-0.75f,0f,0f), Box(44, 22, -8f, -2f, -2f, 4f, 8f, 4f), Box(44, 22, 4f, -2f, -2f, 4f, 8f, 4f), Box(40, 38, -4f, 2f, -2f, 8f, 4f, 4f)), Part("right_leg", v(-2f,12f,0f), Box(0, 22, -2f, 0f, -2f, 4f, 12f, 4f)), Part("left_leg", v(2f,12f,0f), Box(0, 22, -2f, 0f, -2f, 4f, 12f, 4f, 0f, true))));
                // The wings, wing tips, feet and ears all have depth 0. The wing tips are children
                // of the wings, and the ears are children of the head, so they sit under their
                // parents' pivots.
                case "bat": return new LuckyMobModel(32, 32, Part("root", v(0f,0f,0f), Part("body", v(0f,17f,0f), Box(0, 0, -1.5f, 0f, -1f, 3f, 5f, 2f), Part("right_wing", v(-1.5f,0f,0f), Box(12, 0, -2f, -2f, 0f, 2f, 7f, 0f), Part("right_wing_tip", v(-2f,0f,0f), Box(16, 0, -6f, -2f, 0f, 6f, 8f, 0f))), Part("left_wing", v(1.5f,0f,0f), Box(12, 7, 0f, -2f, 0f, 2f, 7f, 0f), Part("left_wing_tip", v(2f,0f,0f), Box(16, 8, 0f, -2f, 0f, 6f, 8f, 0f))), Part("feet", v(0f,5f,0f), Box(16, 16, -1.5f, 0f, 0f, 3f, 2f, 0f))), Part("head", v(0f,17f,0f), Box(0, 7, -2f, -3f, -1f, 4f, 3f, 2f), Part("right_ear", v(-1.5f,-2f,0f), Box(1, 15, -2.5f, -4f, 0f, 3f, 5f, 0f)), Part("left_ear", v(1.1f,-3f,0f), Box(8, 15, -0.1f, -3f, 0f, 3f, 5f, 0f)))));
                // A single 8x8x8 cube spans y 16 to 24.
                case "slime": return new LuckyMobModel(64, 32, Part("root", v(0f,0f,0f), Part("cube", v(0f,0f,0f), Box(0, 0, -4f, 16f, -4f, 8f, 8f, 8f))));
                // A 6x6x6 cube spans y 17 to 23, plus two eye boxes and a mouth box that lie
                // within that range at z -3.5.
                case "slime_outer": return new LuckyMobModel(64, 32, Part("root", v(0f,0f,0f), Part("cube", v(0f,0f,0f), Box(0, 16, -3f, 17f, -3f, 6f, 6f, 6f)), Part("right_eye", v(0f,0f,0f), Box(32, 0, -3.25f, 18f, -3.5f, 2f, 2f, 2f)), Part("left_eye", v(0f,0f,0f), Box(32, 4, 1.25f, 18f, -3.5f, 2f, 2f, 2f)), Part("mouth", v(0f,0f,0f), Box(32, 8, 0f, 21f, -3.5f, 1f, 1f, 1f))));
                // Eight 8x1x8 slabs stack one unit apart from y 16 to 23, each in its own part
                // with its own texture offset. inside_cube is a 4x4x4 box in their middle.
                case "magma": return new LuckyMobModel(64, 32, Part("root", v(0f,0f,0f), Part("cube0", v(0f,0f,0f), Box(0, 0, -4f, 16f, -4f, 8f, 1f, 8f)), Part("cube1", v(0f,0f,0f), Box(0, 1, -4f, 17f, -4f, 8f, 1f, 8f)), Part("cube2", v(0f,0f,0f), Box(24, 10, -4f, 18f, -4f, 8f, 1f, 8f)), Part("cube3", v(0f,0f,0f), Box(24, 19, -4f, 19f, -4f, 8f, 1f, 8f)), Part("cube4", v(0f,0f,0f), Box(0, 4, -4f, 20f, -4f, 8f, 1f, 8f)), Part("cube5", v(0f,0f,0f), Box(0, 5, -4f, 21f, -4f, 8f, 1f, 8f)), Part("cube6", v(0f,0f,0f), Box(0, 6, -4f, 22f, -4f, 8f, 1f, 8f)), Part("cube7", v(0f,0f,0f), Box(0, 7, -4f, 23f, -4f, 8f, 1f, 8f)), Part("inside_cube", v(0f,0f,0f), Box(0, 16, -2f, 18f, -2f, 4f, 4f, 4f))));
                // head and tail hold no boxes, only a child (real_head, real_tail), so their boxes
                // arrays come out empty. Each leg box spans x 0 to 2 from a pivot 1 unit left of
                // centre, which lines up with the -1 x offset of the head and tail pivots.
                case "wolf": return new LuckyMobModel(64, 32, Part("root", v(0f,0f,0f), Part("head", v(-1f,13.5f,-7f), Part("real_head", v(0f,0f,0f), Box(0, 0, -2f, -3f, -2f, 6f, 6f, 4f), Box(16, 14, -2f, -5f, 0f, 2f, 2f, 1f), Box(16, 14, 2f, -5f, 0f, 2f, 2f, 1f), Box(0, 10, -0.5f, -0.001f, -5f, 3f, 3f, 4f))), Part("body", v(0f,14f,2f,1.5707964f,0f,0f), Box(18, 14, -3f, -2f, -3f, 6f, 9f, 6f)), Part("upper_body", v(-1f,14f,-3f,1.5707964f,0f,0f), Box(21, 0, -3f, -3f, -3f, 8f, 6f, 7f)), Part("right_hind_leg", v(-2.5f,16f,7f), Box(0, 18, 0f, 0f, -1f, 2f, 8f, 2f)), Part("left_hind_leg", v(0.5f,16f,7f), Box(0, 18, 0f, 0f, -1f, 2f, 8f, 2f)), Part("right_front_leg", v(-2.5f,16f,-4f), Box(0, 18, 0f, 0f, -1f, 2f, 8f, 2f)), Part("left_front_leg", v(0.5f,16f,-4f), Box(0, 18, 0f, 0f, -1f, 2f, 8f, 2f)), Part("tail", v(-1f,12f,8f,0.62831855f,0f,0f), Part("real_tail", v(0f,0f,0f), Box(9, 18, 0f, 0f, -1f, 2f, 8f, 2f)))));
                // The parameter name "name" is passed as the exception's paramName.
                default: throw new ArgumentOutOfRangeException("name");
            }
        }

        /// <summary>
        /// Normalises any argument list to exactly six floats. Missing entries stay zero, so
        /// v(0f,11f,2f) yields {0,11,2,0,0,0} and v(0f,0f,0f) yields all zeros. In the cases, the
        /// last three slots hold radian values such as π/2.
        /// </summary>
        private static float[] v(params float[] values)
        {
            // A new array is allocated on every call, so no two parts share a pose array.
            float[] pose = new float[6];
            // Taking the minimum keeps Array.Copy from throwing when more than six values are
            // given; anything past the sixth is dropped.
            Array.Copy(values, pose, Math.Min(values.Length, pose.Length));
            return pose;
        }

        /// <summary>
        /// The optional inflate defaults to 0 and mirror to false, so most calls omit both. To pass
        /// mirror, a call must also spell out inflate, as the left legs do with 0f, true.
        /// </summary>
        private static LuckyMobBox Box(int textureU, int textureV, float x, float y, float z, float width, float height, float depth, float inflate = 0f, bool mirror = false)
        {
            // Geometry is stored in the fixed order x, y, z, width, height, depth. The single
            // inflate value is copied into all three axes, so this helper can only express uniform
            // inflation.
            return new LuckyMobBox(textureU, textureV, new float[] { x, y, z, width, height, depth }, new float[] { inflate, inflate, inflate }, mirror);
        }

        /// <summary>
        /// Accepts boxes and child parts in any order after the pose. This is what lets the cases
        /// write a part's boxes and its children inline in one argument list.
        /// </summary>
        private static LuckyMobPart Part(string name, float[] pose, params object[] items)
        {
            List<LuckyMobBox> boxes = new List<LuckyMobBox>();
            List<LuckyMobPart> children = new List<LuckyMobPart>();
            // A part with no items, or only children, gets an empty boxes array rather than null;
            // the wolf's head and tail take this path.
            foreach (object item in items)
            {
                // The type test decides the bucket. Only LuckyMobBox goes to boxes; everything
                // else is assumed to be a part.
                if (item is LuckyMobBox)
                {
                    boxes.Add((LuckyMobBox)item);
                }
                else
                {
                    // Any item that is neither a box nor a part, such as a float[] passed by
                    // mistake, throws InvalidCastException at this cast.
                    children.Add((LuckyMobPart)item);
                }
            }
            // Boxes and children each keep their argument order, but the interleaving between the
            // two lists is lost. For the witch hat, Box, hat_rim, hat2 becomes boxes [Box] and
            // children [hat_rim, hat2].
            return new LuckyMobPart(name, pose, boxes.ToArray(), children.ToArray());
        }
    }
}
