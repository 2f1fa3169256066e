/*
 * Maps texture coordinates through a scaled, rotated and time-scrolled transform to animate the
 * glint, and adds the glint onto a colour channel. The transform is built once per time value and
 * then applied to many UVs, and Blend brightens a base byte and clamps it.
 */
using System;
using UnityEngine;

namespace MineKnuckle
{
    // Scrolling, rotated UV transform and additive blend for the
    // enchantment glint.
    internal static class EnchantmentGlint
    {
        internal const float Strength = 1.15f, Speed = .5f;
        internal static void UV(float u, float v, double seconds, bool entity, out float x, out float y)
        {
            Transform(seconds, entity).Map(u, v, out x, out y);
        }
        internal static GlintTransform Transform(double seconds, bool entity)
        {
            // Time is turned into 4000 ticks per second, with negative time treated as zero. At 10
            // s this gives 40000 ticks, so the offsets are -(40000 % 110000)/110000 ≈ -0.364 and
            // (40000 % 30000)/30000 ≈ 0.333, and both offsets wrap on their own periods.
            long total = (long)(Math.Max(0, seconds) * 1000.0 * Speed * 8.0);
            return new GlintTransform(entity ? .5f : 8f, -(total % 110000) / 110000f, (total % 30000) / 30000f);
        }
        // Additive; the channel cannot exceed 255.
        internal static byte Blend(byte basis, float glint)
        {
            float light = glint * Strength;
            // The glint value is squared after scaling, and the result is rounded and clamped to
            // 0..255. A full glint of 1 adds about 337, so any base saturates at 255.
            return (byte)Math.Min(255, Math.Max(0, (int)Math.Round(basis + 255f * light * light)));
        }
    }

    internal struct GlintTransform
    {
        private readonly float cosine, sine, tx, ty;
        internal GlintTransform(float scale, float tx, float ty)
        {
            // Rotation coefficients are premultiplied by the scale, and the translation is added
            // after rotating and scaling.
            cosine = .9848077f * scale; sine = .17364818f * scale; this.tx = tx; this.ty = ty;
        }
        internal void Map(float u, float v, out float x, out float y)
        { x = cosine * u - sine * v + tx; y = sine * u + cosine * v + ty; }
    }
}
