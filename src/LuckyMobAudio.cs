/*
 * Plays mob sounds for creature events by choosing one clip from the catalogue entry for a kind
 * and action. Each public entry point supplies an action name and base volume to Play, which
 * enforces a shared cap of voices per 0.1 s window. Play then makes a weighted random pick that
 * avoids repeating the last clip and jitters the pitch before passing it to MinecraftAudio.
 * Ambient and Step also apply their own cooldowns, and all timing state is static until Clear
 * resets it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    /// <summary>
    /// Immutable catalogue entry. Weight is relative to the other clips under the same key.
    /// </summary>
    internal sealed class LuckyMobAudioClip
    {
        internal readonly string Asset;
        internal readonly float Volume, Pitch, Weight;
        internal LuckyMobAudioClip(string asset, float volume, float pitch, float weight)
        {
            Asset = asset; Volume = volume; Pitch = pitch; Weight = weight;
        }
    }
    internal static class LuckyMobAudio
    {
        /// <summary>
        /// Index of the last clip played for each catalogue key.
        /// </summary>
        private static readonly Dictionary<string, int> previous = new Dictionary<string, int>();
        // Rate limiter and source cap. 8 is an overlap ceiling; once exceeded,
        // new creature events are skipped for the rest of this window.
        private static float nextAmbient, nextStep, budgetStart;
        private static int voices;
        internal static void Ambient(LuckyMobKind kind, Vector3 point)
        {
            if (Time.time < nextAmbient) return;
            // The cooldown starts only when a sound actually played. A skipped attempt can
            // therefore retry on the next call.
            if (Play(kind, "ambient", point, .35f)) nextAmbient = Time.time + .45f;
        }
        internal static void Hurt(LuckyMobKind kind, Vector3 point) { Play(kind, "hurt", point, .55f); }
        internal static void Death(LuckyMobKind kind, Vector3 point) { Play(kind, "death", point, .65f); }
        internal static void Step(LuckyMobKind kind, Vector3 point)
        {
            if (Time.time < nextStep) return;
            if (Play(kind, "step", point, .12f)) nextStep = Time.time + .12f;
        }
        internal static void Special(LuckyMobKind kind, string action, Vector3 point)
        { Play(kind, action, point, action == "drink" ? .45f : .55f); }
        private static bool Play(LuckyMobKind kind, string action, Vector3 point, float volume)
        {
            string key = LuckyMobAudioCatalog.Key(kind, action);
            LuckyMobAudioClip[] candidates = LuckyMobAudioCatalog.Find(key);
            if (candidates == null || candidates.Length == 0) return false;
            // Starts a new window once 0.1 s has passed or the clock reads earlier than the window
            // start. Both cases reset the voice count.
            if (Time.time < budgetStart || Time.time - budgetStart >= .1f) { budgetStart = Time.time; voices = 0; }
            if (voices >= 8) return false;
            // Weighted choice that avoids repeating the previous clip, plus a
            // small random pitch variation.
            float total = 0f;
            foreach (LuckyMobAudioClip candidate in candidates) total += candidate.Weight;
            float roll = UnityEngine.Random.value * total;
            // Defaults to the last clip in case float rounding leaves roll just above zero.
            int chosen = candidates.Length - 1;
            for (int i = 0; i < candidates.Length; i++)
            {
                roll -= candidates[i].Weight;
                // Subtracts weights until the roll is used up. For example, weights 1 and 3 (total
                // 4) with roll 2.0 pick index 1.
                if (roll <= 0f) { chosen = i; break; }
            }
            if (candidates.Length > 1 && previous.TryGetValue(key, out int last) && last == chosen)
                chosen = (chosen + UnityEngine.Random.Range(1, candidates.Length)) % candidates.Length;
            previous[key] = chosen;
            voices++;
            LuckyMobAudioClip clip = candidates[chosen];
            // The final volume is the event's base volume times the clip's volume, and pitch
            // varies by up to ±6 percent.
            MinecraftAudio.Creature(clip.Asset, point, volume * clip.Volume,
                                    clip.Pitch * UnityEngine.Random.Range(.94f, 1.06f));
            return true;
        }
        internal static void Clear()
        { previous.Clear(); budgetStart = nextStep = nextAmbient = 0f; voices = 0; }
    }
}
