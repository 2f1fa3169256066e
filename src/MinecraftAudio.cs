/*
 * Plays block, combat, item and creature sounds decoded from WAV files embedded in the assembly.
 * Each public method builds a clip name from a sound group and often a variant number, then
 * chooses volume, pitch and spatial blend. Play loads the clip through a cache (decoding with
 * PcmWave) and hands it to the game's AudioManager, logging any failure instead of throwing. The
 * last map holds each group's previous variant so that consecutive picks differ. Dispose destroys
 * cached clips and clears that state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MineKnuckle
{
    internal static class MinecraftAudio
    {
        private static readonly Dictionary<string, AudioClip> clips =
            new Dictionary<string, AudioClip>();
        private static readonly Dictionary<string, int> last = new Dictionary<string, int>();
        private static float nextPickup;

        /// <summary>
        /// Wool maps to cloth; grass, hay bales and TNT map to grass. Remaining kinds map to stone
        /// when the palette calls them stone, and to wood otherwise.
        /// </summary>
        private static string Material(BlockKind kind)
        {
            if (BlockPalette.IsWool(kind)) return "cloth";
            if (kind == BlockKind.Grass ||
                kind == BlockKind.HayBale || kind == BlockKind.Tnt) return "grass";
            return BlockPalette.IsStone(kind) ? "stone" : "wood";
        }

        /// <summary>
        /// Returns a 1-based variant that differs from the group's previous pick whenever count
        /// exceeds 1. With count 4, previous 2 and a draw of 2, an offset of 1 to 3 turns it into
        /// 3, 0 or 1. With count 2, this always alternates.
        /// </summary>
        private static int Variant(string group, int count)
        {
            int previous;
            int value = UnityEngine.Random.Range(0, count);
            if (count > 1 && last.TryGetValue(group, out previous) && value == previous)
                value = (value + UnityEngine.Random.Range(1, count)) % count;
            last[group] = value;
            return value + 1;
        }

        internal static void Place(BlockKind kind, Vector3 position)
        {
            if (kind == BlockKind.Slime) SlimeSound(position, false, 1f, 0.8f);
            else MaterialSound("dig_", kind, 4, position, 1f, 0.8f);
        }

        internal static void Break(BlockKind kind, Vector3 position)
        {
            if (kind == BlockKind.SeaLantern)
                Play("potion_glass" + Variant("sea_lantern_glass", 3), position, 1f, 1f, 1f);
            else if (kind == BlockKind.Slime)
                SlimeSound(position, false, 1f, 0.8f);
            else MaterialSound("dig_", kind, 4, position, 1f, 0.8f);
        }

        /// <summary>
        /// Mining hits use the step sounds, with six variants, at a quarter of the volume and half
        /// the pitch.
        /// </summary>
        internal static void MineHit(BlockKind kind, Vector3 position)
        {
            if (kind == BlockKind.Slime) SlimeSound(position, true, 0.25f, 0.5f);
            else MaterialSound("step_", kind, 6, position, 0.25f, 0.5f);
        }

        internal static void SlimeBounce(Vector3 position)
        {
            SlimeSound(position, true, 0.7f, 1f);
        }

        private static void SlimeSound(Vector3 position, bool small,
            float volume, float pitch)
        {
            string prefix = "mob_slime_" + (small ? "small" : "big");
            Play(prefix + Variant(prefix, small ? 5 : 4), position, volume, pitch, 1f);
        }

        private static void MaterialSound(string prefix, BlockKind kind, int variants,
            Vector3 position, float volume, float pitch)
        {
            string material = prefix + Material(kind);
            // Wool is capped at four variants for any prefix.
            if (BlockPalette.IsWool(kind)) variants = Math.Min(variants, 4);
            Play(material + Variant(material, variants), position, volume, pitch, 1f);
        }

        internal static void Pickup(Vector3 position)
        {
            // Reduce double-tick skipping only; repeated random indexes remain allowed.
            if (Time.unscaledTime < nextPickup) return;
            // Pickups within 45 ms of the last played one are dropped.
            nextPickup = Time.unscaledTime + 0.045f;
            // The difference of two uniform values lies between −1 and 1, which gives a pitch
            // between 0.6 and 3.4, centred on 2.
            float pitch = ((UnityEngine.Random.value - UnityEngine.Random.value) * 0.7f + 1f) * 2f;
            Play("random_pop", position, 0.2f, pitch, 0f);
        }

        internal static void Attack(Vector3 position, bool hit)
        {
            string prefix = "entity_player_attack_" + (hit ? "strong" : "weak");
            int value = Variant(prefix, hit ? 6 : 4);
            // Strong variants 1 to 4 play at 0.6 and 5 and 6 at 0.7. Weak swings play at 0.7,
            // non-spatially.
            Play(prefix + value, position,
                hit && value <= 4 ? 0.6f : 0.7f, 1f, hit ? 1f : 0f);
        }
        internal static void Hurt(Vector3 position)
        {
            Play("damage_hit" + Variant("hurt", 3), position, 0.55f, 1f, 0f);
        }

        internal static void Eat(Vector3 position)
        {
            Play("random_eat" + Variant("eat", 3), position, 0.35f, UnityEngine.Random.Range(0.9f, 1.1f), 0f);
        }

        internal static void Burp(Vector3 position)
        {
            Play("random_burp", position, 0.35f, 1f, 0f);
        }

        internal static void Ignite(Vector3 position)
        {
            Play("fire_ignite", position, 1f, UnityEngine.Random.Range(0.8f, 1.2f), 1f);
        }

        internal static void Fuse(Vector3 position)
        {
            Play("random_fuse", position, 1f, 1f, 1f);
        }

        internal static void Bow(Vector3 position, float power)
        {
            // The base pitch falls between 0.625 and about 0.833, and half the power is added on
            // top.
            Play("random_bow", position, 1f, 1f / (UnityEngine.Random.value * 0.4f + 1.2f) + power * 0.5f, 1f);
        }

        internal static void ArrowHit(Vector3 position)
        {
            Play("random_bowhit" + Variant("bowhit", 4), position, 1f, 1f, 1f);
        }

        internal static void Shield(Vector3 position, bool broken)
        {
            // The ternary binds first, so Variant runs, and advances the shield group, only when
            // the shield isn't broken.
            Play(broken ? "random_break" : "item_shield_block" + Variant("shield", 5),
                position, 0.7f, 1f, 0f);
        }

        internal static void Pearl(Vector3 position, bool impact = false)
        {
            // An impact alternates between the two portal clips through the two-variant rule. A
            // throw reuses the bow clip with a pitch of about 0.33 to 0.5.
            Play(impact ? Variant("portal", 2) == 1
                    ? "mob_endermen_portal" : "mob_endermen_portal2"
                    : "random_bow",
                position, 0.5f,
                impact ? 1f : 0.4f / (UnityEngine.Random.value * 0.4f + 0.8f), 1f);
        }

        internal static void Explosion(Vector3 position)
        {
            Play("random_explode" + Variant("explode", 4), position,
                4f, (1f + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f) * 0.7f, 1f);
        }

        internal static void Fire(Vector3 position)
        {
            Play("fire_fire", position, 0.45f, UnityEngine.Random.Range(0.8f, 1.2f), 1f);
        }

        internal static void Extinguish(Vector3 position)
        {
            Play("random_fizz", position, 0.35f, UnityEngine.Random.Range(0.8f, 1.2f), 1f);
        }

        internal static void AnvilLand(Vector3 position)
        {
            Play("anvil_land", position, 0.8f,
                UnityEngine.Random.Range(0.95f, 1.05f), 1f);
        }

        internal static void Creature(string asset, Vector3 position,
            float volume, float pitch = 1f)
        {
            Play(asset, position, volume, pitch, 1f);
        }

        private static AudioClip Clip(string name)
        {
            AudioClip clip;
            if (clips.TryGetValue(name, out clip)) return clip;
            using (Stream stream = typeof(MinecraftAudio).Assembly.GetManifestResourceStream(
                "MineKnuckle.Minecraft.Audio." + name + ".wav"))
            {
                if (stream == null) throw new InvalidDataException("Missing Minecraft sound: " + name);
                PcmWave wave = PcmWave.Read(stream);
                // AudioClip counts frames, so the interleaved sample total is divided by the
                // channel count; 88200 stereo samples make 44100 frames.
                clip = AudioClip.Create("Minecraft " + name, wave.Samples.Length / wave.Channels,
                    wave.Channels, wave.Rate, false);
                // A clip that can't be filled is destroyed before throwing, so the cache never
                // holds it.
                if (!clip.SetData(wave.Samples, 0))
                {
                    UnityEngine.Object.Destroy(clip);
                    throw new InvalidDataException("Could not fill sound: " + name);
                }
                clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                clips.Add(name, clip);
            }
            return clip;
        }

        private static void Play(string name, Vector3 position,
            float volume, float pitch, float spatial)
        {
            // Errors are only reported while the plugin instance exists; otherwise the sound is
            // silently skipped.
            try { PlayNative(Clip(name), position, volume, pitch, spatial); }
            catch (Exception x) { if (MineKnucklePlugin.Instance != null) MineKnucklePlugin.Instance.Error("sound " + name, x); }
        }

        internal static void PlayNative(AudioClip clip, Vector3 position,
            float volume, float pitch, float spatial = 1f)
        {
            if (clip == null || AudioManager.instance == null) return;
            AudioManager.PlaySound(clip, position, volume, pitch, spatial, false, 0f, null, "");
        }

        internal static void Dispose()
        {
            foreach (AudioClip clip in clips.Values)
                if (clip != null) UnityEngine.Object.Destroy(clip);
            clips.Clear();
            last.Clear();
            // Clearing this lets the first pickup after Dispose play immediately.
            nextPickup = 0f;
        }
    }
}
