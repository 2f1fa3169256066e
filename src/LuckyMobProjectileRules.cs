/*
 * Tuning constants and pure formulas for mob projectiles: how long a spit flies, how far it drops
 * per step and how much blast damage a target takes by distance. NaN, infinite or non-positive
 * inputs give 0 instead of propagating.
 */
using System;

namespace MineKnuckle
{
    internal static class LuckyMobProjectileRules
    {
        internal const int Limit = 24;
        internal const float FireballSpeed = 9f;
        internal const float SpitSpeed = 30f;
        internal const float Lifetime = 8f;
        internal const float BlastRadius = 2f;
        internal const float FireballHealthUnits = 0.6f;
        internal const float SpitHealthUnits = 1f;
        internal const float FireballForce = 1f;
        internal const float SpitGravity = 3f;

        internal static float SpitFlightTime(float horizontal, float unit)
        {
            // Flight time is distance over SpitSpeed scaled by unit, clamped to 0.02–0.8. A
            // distance of 12 with unit 1 gives 0.4, while 60 gives 2 and is cut to 0.8. unit is
            // floored at 0.01 so the division never hits zero.
            return Math.Max(0.02f, Math.Min(0.8f, horizontal / (SpitSpeed * Math.Max(0.01f, unit))));
        }

        internal static float SpitFallStep(float delta, float unit)
        {
            // 1.5 is half of SpitGravity, so this is ½·g·t² with g = 3·unit. Delta 0.1 with unit 1
            // gives 0.015.
            return 1.5f * unit * delta * delta;
        }

        internal static float Exposure(float distance, float radius)
        {
            // Linear falloff: distance 0.5 within radius 2 gives 0.75, and anything at or beyond
            // the radius gives 0.
            return float.IsNaN(distance) || float.IsInfinity(distance) || float.IsNaN(radius)
                || float.IsInfinity(radius) || radius <= 0f ? 0f
                : Math.Max(0f, Math.Min(1f, 1f - distance / radius));
        }

        internal static float Damage(bool fireball, float maximum, float exposure)
        {
            // The result is maximum/20, times 0.6 for fireballs or 1 for spit, times exposure
            // clamped to 0–1. Maximum 100 for a fireball at exposure 0.75 gives 2.25.
            return maximum <= 0f || float.IsNaN(maximum) || float.IsInfinity(maximum)
                || float.IsNaN(exposure) || float.IsInfinity(exposure) ? 0f
                : maximum / 20f * (fireball ? FireballHealthUnits : SpitHealthUnits)
                * Math.Max(0f, Math.Min(1f, exposure));
        }
    }
}
