/*
 * Builds and caches the potion art and sound, stores a per-item duration, hooks player movement,
 * jump and melee timing through Harmony, runs the held-potion throw, and draws the effect HUD.
 * PotionAssets derives every texture, sprite, mesh and material from the shared MinecraftAssets
 * textures and keeps them in static dictionaries until Dispose destroys them. The movement and
 * jump patches scale the game's values by factors from PotionRuntime. Melee patches slow a
 * weapon's animator through leases that remember its original speed. PotionHand counts a windup
 * after a press, then asks PotionRuntime to throw. PotionHud shows active timed effects plus
 * hunger and a label for held potions.
 */
using System.IO;
using System.Collections.Generic;
using HarmonyLib;
using Rewired;
using UnityEngine;

namespace MineKnuckle
{
    internal static class PotionAssets
    {
        /// <summary>
        /// Holds bottle textures under the bare potion id and particle textures under
        /// "base/id/shade" keys built in ParticleFrame.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Keyed by potion id for bottle meshes, by particle base name such as "spell_3", and by
        /// "potion_shard/id/tile" for glass fragments.
        /// </summary>
        private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        /// <summary>
        /// Keyed by potion id or by particle key; Material looks up only the key, so the texture
        /// passed with a key that is already cached is ignored.
        /// </summary>
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Keyed by glass sample number, 1 to 3.
        /// </summary>
        private static readonly Dictionary<int, AudioClip> sounds = new Dictionary<int, AudioClip>();

        /// <summary>
        /// Unpacks a 0xRRGGBB integer into an opaque colour; bits above the low 24 are dropped. For
        /// example, 0xFF8000 gives r = 1, g = 128/255 ≈ 0.502, b = 0.
        /// </summary>
        internal static Color ColorOf(PotionDefinition definition)
        {
            int rgb = definition.ColorRgb;
            return new Color(((rgb >> 16) & 255) / 255f,
                ((rgb >> 8) & 255) / 255f,
                (rgb & 255) / 255f,
                1f);
        }

        /// <summary>
        /// Returns the bottle texture for a potion id, composing it once and reusing it afterwards.
        /// An unknown id throws before any pixels are read.
        /// </summary>
        internal static Texture2D Texture(string id)
        {
            Texture2D cached;
            if (textures.TryGetValue(id, out cached)) return cached;
            var definition = PotionRules.Find(id);
            if (definition == null) throw new System.ArgumentException("Unknown potion", "id");

            var bottle = MinecraftAssets.Texture("splash_potion");
            Color[] source = MinecraftAssets.Texture("potion_overlay").GetPixels();
            Color[] bottleColors = bottle.GetPixels();
            Color colorFilter = ColorOf(definition);
            // Indexes the bottle pixels with the overlay's index, so both source textures must
            // have the same pixel count.
            for (int i = 0; i < source.Length; i++)
            {
                // Only the overlay's RGB is tinted; its alpha is kept, so transparent overlay
                // pixels stay transparent.
                Color overlay = source[i];
                overlay.r *= colorFilter.r;
                overlay.g *= colorFilter.g;
                overlay.b *= colorFilter.b;
                Color underlay = bottleColors[i];
                // Composites the bottle over the tinted overlay: out alpha = bottle alpha +
                // overlay alpha × (1 − bottle alpha). With a bottle alpha of 0.5 and an overlay
                // alpha of 1, the output alpha is 1 and each channel is 0.5 × bottle + 0.5 ×
                // overlay.
                float alpha = underlay.a + overlay.a * (1f - underlay.a);
                // A fully transparent result becomes Color.clear, which avoids dividing by zero
                // alpha.
                source[i] = alpha > 0f
                    ? new Color((underlay.r * underlay.a + overlay.r * overlay.a * (1f - underlay.a)) / alpha,
                        (underlay.g * underlay.a + overlay.g * overlay.a * (1f - underlay.a)) / alpha,
                        (underlay.b * underlay.a + overlay.b * overlay.a * (1f - underlay.a)) / alpha,
                        alpha)
                    : Color.clear;
            }
            // Point filtering keeps the pixel-art edges. HideAndDontSave keeps Unity from
            // unloading the texture on its own, so Dispose has to destroy it.
            cached = new Texture2D(bottle.width, bottle.height, TextureFormat.RGBA32, false)
            {
                name = definition.En,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            cached.SetPixels(source);
            // Passing false as the second argument leaves the pixels readable on the CPU. The
            // particle textures below pass true and drop their CPU copy instead.
            cached.Apply(false, false);
            textures.Add(id, cached);
            return cached;
        }

        /// <summary>
        /// With 16 pixels per unit and a centred pivot, a 16-pixel-wide bottle becomes a sprite one
        /// world unit wide.
        /// </summary>
        internal static Sprite Icon(string id)
        {
            Sprite cached;
            if (icons.TryGetValue(id, out cached)) return cached;
            var texture = Texture(id);
            cached = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), 16f);
            cached.hideFlags = HideFlags.HideAndDontSave;
            icons.Add(id, cached);
            return cached;
        }

        /// <summary>
        /// Extrudes the bottle's pixel mask into a mesh and caches it per id. Because it goes
        /// through Texture, an unknown id throws here as well.
        /// </summary>
        internal static Mesh Mesh(string id)
        {
            Mesh cached;
            if (meshes.TryGetValue(id, out cached)) return cached;
            var texture = Texture(id);
            cached = ToolAssets.MakeMesh(PixelGeometry.Extrude(
                    ToolAssets.Mask(texture), texture.width, texture.height, 1f / 16),
                "Minecraft splash potion", true);
            meshes.Add(id, cached);
            return cached;
        }

        /// <summary>
        /// Creates the block-style material for a key only the first time that key is seen; later
        /// calls return the cached one unchanged.
        /// </summary>
        private static Material Material(string key, Texture2D texture)
        {
            Material cached;
            if (materials.TryGetValue(key, out cached)) return cached;
            cached = BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(), texture,
                Vector2.one, "Minecraft " + key);
            cached.hideFlags = HideFlags.HideAndDontSave;
            materials.Add(key, cached);
            return cached;
        }

        /// <summary>
        /// Creates a new GameObject on every call, and the caller owns it. Its mesh and material
        /// come from the shared caches, so the caller must not destroy those.
        /// </summary>
        internal static GameObject Visual(Transform parent, int layer, string id)
        {
            var root = new GameObject("Minecraft splash potion");
            root.layer = layer;
            root.transform.SetParent(parent, false);
            root.AddComponent<MeshFilter>().sharedMesh = Mesh(id);
            var renderer = root.AddComponent<MeshRenderer>();
            var material = Material(id, Texture(id));
            // Both material slots get the same bottle material.
            renderer.sharedMaterials = new[] { material, material };
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return root;
        }

        /// <summary>
        /// Shows one particle frame on the given renderer. The mesh is shared by every potion that
        /// uses the same frame; the tinted texture and material are unique per frame, potion and
        /// shade.
        /// </summary>
        internal static void ParticleFrame(MeshFilter filter, MeshRenderer renderer,
            PotionDefinition definition, bool instant, int frame, int shade)
        {
            // Clamps frame to 0–7, so for example frame 9 reuses "spell_7" or "effect_7".
            string baseName = (instant ? "spell_" : "effect_") + Mathf.Clamp(frame, 0, 7);
            string key = baseName + "/" + definition.Id + "/" + shade;
            var texture = MinecraftAssets.Texture(baseName);
            Mesh mesh;
            if (!meshes.TryGetValue(baseName, out mesh))
            {
                mesh = ToolAssets.MakeMesh(PixelGeometry.Flat(
                    ToolAssets.Mask(texture), texture.width, texture.height), "Minecraft " + baseName, false);
                meshes.Add(baseName, mesh);
            }
            Texture2D sprite;
            if (!textures.TryGetValue(key, out sprite))
            {
                Color color = ColorOf(definition);
                // Shade scales brightness from 0.75 to 1: shade 0 gives 0.75, shade 1 gives about
                // 0.833, and shade 3 or more gives 1. A negative shade clamps to 0.75.
                float light = 0.75f + 0.25f * Mathf.Clamp01(shade / 3f);
                Color[] colors = texture.GetPixels();
                for (int i = 0; i < colors.Length; i++)
                {
                    colors[i].r *= color.r * light;
                    colors[i].g *= color.g * light;
                    colors[i].b *= color.b * light;
                }
                sprite = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false)
                {
                    name = key,
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp
                };
                sprite.SetPixels(colors);
                // Passing true as the second argument frees the CPU copy, so this texture cannot
                // be read back later.
                sprite.Apply(false, true);
                textures.Add(key, sprite);
            }
            filter.sharedMesh = mesh;
            renderer.sharedMaterial = Material(key, sprite);
        }

        /// <summary>
        /// Shows one 4×4-pixel piece of the bottle as a flat shard. The tile number picks a column
        /// with tile % 4 and a row with tile / 4, so tile 6 starts at x = 8, y = 4.
        /// </summary>
        internal static void GlassFragment(MeshFilter filter, MeshRenderer renderer,
            string id, int tile)
        {
            string key = "potion_shard/" + id + "/" + tile;
            Mesh mesh;
            var bottle = Texture(id);
            if (!meshes.TryGetValue(key, out mesh))
            {
                int x = (tile % 4) * 4, y = (tile / 4) * 4;
                // The mask is read row-major with row length bottle.width, and the 16 bits of the
                // chosen block are copied into tileMask.
                bool[] mask = ToolAssets.Mask(bottle), tileMask = new bool[16];
                for (int yy = 0; yy < 4; yy++)
                    for (int xx = 0; xx < 4; xx++)
                        tileMask[yy * 4 + xx] = mask[(y + yy) * bottle.width + x + xx];
                var geometry = PixelGeometry.Flat(tileMask, 4, 4);
                // Remaps the tile-local UVs onto the full bottle texture. On a 16-pixel-wide
                // bottle, tile 6 with U = 0.5 gives (8 + 2) / 16 = 0.625.
                for (int i = 0; i < geometry.Vertices.Count; i++)
                {
                    var v = geometry.Vertices[i];
                    v.U = (x + v.U * 4f) / bottle.width;
                    v.V = (y + v.V * 4f) / bottle.height;
                    geometry.Vertices[i] = v;
                }
                mesh = ToolAssets.MakeMesh(geometry, "Minecraft splash bottle fragment", false);
                meshes.Add(key, mesh);
            }
            filter.sharedMesh = mesh;
            // Uses the same material key as Visual, so shards and the held bottle share one
            // material.
            renderer.sharedMaterial = Material(id, bottle);
        }

        /// <summary>
        /// Plays one of three glass samples at a position. Each WAV is loaded from an embedded
        /// resource on first use and then kept. Any failure is reported to the plugin and no sound
        /// plays.
        /// </summary>
        internal static void BreakSound(Vector3 position)
        {
            try
            {
                // The integer overload of Random.Range excludes its upper bound, so the sample is
                // 1, 2 or 3.
                int sample = UnityEngine.Random.Range(1, 4);
                AudioClip clip;
                if (!sounds.TryGetValue(sample, out clip))
                {
                    using (Stream stream = typeof(PotionAssets).Assembly.GetManifestResourceStream(
                        "MineKnuckle.Minecraft.Audio.potion_glass" + sample + ".wav"))
                    {
                        if (stream == null) throw new InvalidDataException("Missing potion glass audio");
                        PcmWave wave = PcmWave.Read(stream);
                        // The clip length is counted in frames, meaning samples divided by
                        // channels; 88200 stereo samples give 44100 frames.
                        clip = AudioClip.Create("Minecraft potion glass",
                            wave.Samples.Length / wave.Channels, wave.Channels, wave.Rate, false);
                        if (!clip.SetData(wave.Samples, 0))
                        {
                            // A clip that could not be filled is destroyed before throwing, so it
                            // never reaches the cache.
                            UnityEngine.Object.Destroy(clip);
                            throw new InvalidDataException("Could not fill potion sound");
                        }
                        clip.hideFlags = HideFlags.HideAndDontSave;
                        sounds.Add(sample, clip);
                    }
                }
                MinecraftAudio.PlayNative(clip, position, 1f,
                    UnityEngine.Random.Range(0.9f, 1f), 1f);
            }
            catch (System.Exception ex)
            {
                if (MineKnucklePlugin.Instance != null)
                    MineKnucklePlugin.Instance.Error("potion glass sound", ex);
            }
        }

        /// <summary>
        /// Destroys everything in every cache and empties them, and the getters rebuild on their
        /// next call. Objects still using shared meshes or materials lose them. The null checks
        /// skip entries Unity has already destroyed.
        /// </summary>
        internal static void Dispose()
        {
            foreach (var item in icons.Values)
                if (item != null) Object.Destroy(item);
            icons.Clear();

            foreach (var item in materials.Values)
                if (item != null) Object.Destroy(item);
            materials.Clear();

            foreach (var item in textures.Values)
                if (item != null) Object.Destroy(item);
            textures.Clear();

            foreach (var item in meshes.Values)
                if (item != null) Object.Destroy(item);
            meshes.Clear();

            foreach (var item in sounds.Values)
                if (item != null) Object.Destroy(item);
            sounds.Clear();
        }
    }

    internal static class PotionGameplayDuration
    {
        internal const string Key = "mineknuckle.potion.seconds=";

        /// <summary>
        /// Returns the lifetime in seconds stored on a potion item, creating one when needed. It
        /// returns 0 for a null item, for a potion without a duration, and for the asset's own
        /// template data, so the template never gets a value.
        /// </summary>
        internal static int Ensure(Item item)
        {
            if (item == null || !PotionRules.HasDuration(PotionRules.Find(item.prefabName))) return 0;
            if (item.itemAsset != null && item.itemAsset.itemData == item) return 0;
            if (item.data != null)
                foreach (string value in item.data)
                {
                    int seconds;
                    // NumberStyles.None accepts digits only, with no sign or spaces. The first
                    // entry inside the rule's minimum-to-maximum range wins; for example
                    // "mineknuckle.potion.seconds=180" returns 180 when 180 is in range.
                    if (value != null && value.StartsWith(Key, System.StringComparison.Ordinal) &&
                        int.TryParse(value.Substring(Key.Length), System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out seconds) &&
                        seconds >= PotionRules.MinimumDuration && seconds <= PotionRules.MaximumDuration) return seconds;
                }
            // Picks 60 to 300 seconds, since the integer Random.Range excludes 301.
            int generated = Random.Range(60, 301);
            var data = item.data == null ? new List<string>() : new List<string>(item.data);
            // Removes every older entry with this key, valid or not, then assigns a new list, so
            // the item ends up with exactly one entry.
            data.RemoveAll(value => value != null && value.StartsWith(Key, System.StringComparison.Ordinal));
            data.Add(Key + generated.ToString(System.Globalization.CultureInfo.InvariantCulture));
            item.data = data;
            return generated;
        }
    }

    [HarmonyPatch(typeof(ENT_Player), "Movement")]
    internal static class PotionMovementPatch
    {
        /// <summary>
        /// Adds two hooks to ENT_Player.Movement. Before each Transform.set_position call, it
        /// pushes the player and calls NoclipPosition, which replaces the Vector3 on the stack.
        /// After the multiplication that follows the ldfld of Footsteps.moveSpeed, it calls Drive
        /// on the product.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            int drive = 0, noclip = 0;
            bool multiply = false;
            foreach (var code in instructions)
            {
                var method = code.operand as System.Reflection.MethodInfo;
                if (method != null && method.DeclaringType == typeof(Transform) &&
                    method.Name == "set_position")
                {
                    var marked = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    // Moving labels and exception blocks to the inserted instruction means jumps
                    // that targeted the set_position call also run the hook.
                    code.MoveLabelsTo(marked);
                    code.MoveBlocksTo(marked);
                    yield return marked;
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                        AccessTools.Method(typeof(PotionMovementPatch), "NoclipPosition"));
                    noclip++;
                }
                yield return code;
                if (multiply)
                {
                    // The instruction right after the moveSpeed load must be mul; any other shape
                    // throws instead of hooking the wrong value.
                    if (code.opcode != System.Reflection.Emit.OpCodes.Mul)
                        throw new System.InvalidOperationException("WK potion final movement multiplication changed.");
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                        AccessTools.Method(typeof(PotionMovementPatch), "Drive"));
                    drive++;
                    multiply = false;
                }
                var field = code.operand as System.Reflection.FieldInfo;
                if (code.opcode == System.Reflection.Emit.OpCodes.Ldfld && field != null &&
                    field.Name == "moveSpeed" && field.DeclaringType.Name == "Footsteps")
                    multiply = true;
            }
            // Each hook must be applied exactly once; otherwise the iterator throws when it
            // finishes, so the patch fails instead of running half-applied.
            if (drive != 1 || noclip != 1)
                throw new System.InvalidOperationException("WK potion movement hooks changed.");
        }

        /// <summary>
        /// Squares the speed factor, so 1.2 gives ×1.44 and 0.85 gives ×0.7225.
        /// </summary>
        internal static float Drive(float nativeDrive, ENT_Player player)
        {
            float speed = PotionRuntime.Speed(player);
            return nativeDrive * speed * speed;
        }

        /// <summary>
        /// Scales the step from the current position to the new one. With the player at (0,0,0), a
        /// target of (1,0,0) and speed 1.5, the result is (1.5,0,0); speed 1 leaves the target
        /// unchanged.
        /// </summary>
        internal static Vector3 NoclipPosition(Vector3 nativePosition, ENT_Player player)
        {
            return player.transform.position + (nativePosition - player.transform.position) * PotionRuntime.Speed(player);
        }
    }

    [HarmonyPatch(typeof(ENT_Player), "Jump", typeof(bool), typeof(float))]
    internal static class PotionLatchJumpPatch
    {
        /// <summary>
        /// __1 is the float second parameter of Jump(bool, float), scaled by the latch-jump factor.
        /// </summary>
        private static void Prefix(ENT_Player __instance, ref float __1)
        {
            __1 *= PotionRuntime.LatchJump(__instance);
        }
    }

    [HarmonyPatch(typeof(HandItem_Melee), "StartUse")]
    internal static class PotionNativeAttackPatch
    {
        private static void Prefix(HandItem_Melee __instance)
        {
            PotionGameplayAttacks.Begin(__instance);
        }
        /// <summary>
        /// Releases the lease only when StartUse threw, and returns the same exception so it still
        /// propagates.
        /// </summary>
        private static System.Exception Finalizer(HandItem_Melee __instance, System.Exception __exception)
        {
            if (__exception != null) PotionGameplayAttacks.Release(__instance);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(HandItem_Melee), "Ready")]
    internal static class PotionNativeAttackReadyPatch
    {
        /// <summary>
        /// Ready ends the attack, so the animator gets its original speed back.
        /// </summary>
        private static void Postfix(HandItem_Melee __instance)
        {
            PotionGameplayAttacks.Release(__instance);
        }
    }

    internal static class PotionGameplayAttacks
    {
        /// <summary>
        /// Records the animator that was changed, its speed before the change, and the speed this
        /// code set.
        /// </summary>
        private sealed class Lease
        {
            internal Animator Animator;
            internal float Original, Applied;
        }
        private static readonly Dictionary<HandItem_Melee, Lease> active =
            new Dictionary<HandItem_Melee, Lease>();

        /// <summary>
        /// Slows a melee animator by the attack-rate factor. A rate of 1 or more applies nothing
        /// and drops any existing lease.
        /// </summary>
        internal static void Begin(HandItem_Melee item)
        {
            if (item == null || item.anim == null || item.hand == null) return;
            float rate = PotionRuntime.AttackRate(item.hand.GetPlayer());
            if (rate >= 1f) { Release(item); return; }
            Lease lease;
            // If the weapon's animator was replaced, the old one is restored before a new lease is
            // taken.
            if (active.TryGetValue(item, out lease) && lease.Animator != item.anim) Release(item);
            if (!active.TryGetValue(item, out lease))
            {
                lease = new Lease { Animator = item.anim, Original = item.anim.speed };
                active.Add(item, lease);
            }
            // Scales the recorded original, not the current speed, so repeated calls do not
            // compound: with an original of 1 and a rate of 0.5, the speed stays 0.5 instead of
            // 0.25.
            lease.Applied = lease.Original * rate;
            lease.Animator.speed = lease.Applied;
        }

        internal static void Release(HandItem_Melee item)
        {
            if (item == null) return;
            Lease lease;
            if (!active.TryGetValue(item, out lease)) return;
            Restore(lease);
            active.Remove(item);
        }

        private static void Restore(Lease lease)
        {
            // Restores the speed only if it still matches what was applied, so a speed change made
            // by other code since then is kept.
            if (lease.Animator != null && Mathf.Approximately(lease.Animator.speed, lease.Applied)) lease.Animator.speed = lease.Original;
        }

        /// <summary>
        /// Iterates over a copy because Release removes entries. A lease is dropped when its item
        /// is gone, inactive, no longer in use, no longer the hand's item, not held by the local
        /// live player, or using a different animator.
        /// </summary>
        internal static void Tick()
        {
            foreach (var pair in new List<KeyValuePair<HandItem_Melee, Lease>>(active))
            {
                var item = pair.Key;
                if (item == null || !item.isActiveAndEnabled || !item.used || item.hand == null ||
                    item.hand.GetHandItem() != (HandItem)item || item.hand.GetPlayer() != ENT_Player.GetPlayer() ||
                    item.hand.GetPlayer() == null || item.hand.GetPlayer().dead || item.anim != pair.Value.Animator)
                    Release(item);
            }
        }

        /// <summary>
        /// Restores every lease and then empties the map in one step, so it iterates the live map
        /// without removing entries one at a time.
        /// </summary>
        internal static void Clear()
        {
            foreach (var lease in active.Values) Restore(lease);
            active.Clear();
        }
    }

    /// <summary>
    /// An execution order of 1050 makes this run after scripts that use the default order.
    /// </summary>
    [DefaultExecutionOrder(1050)]
    public sealed class PotionHand : HandItem
    {
        /// <summary>
        /// Must name a known potion when Initialize runs, because the PotionAssets lookups throw
        /// for unknown ids.
        /// </summary>
        public string potionId;
        private Transform model;
        private AdventureHeldView view;
        private readonly UseGate gate = new UseGate();
        /// <summary>
        /// Seconds elapsed in the current throw windup.
        /// </summary>
        private float throwAge;
        private bool throwing;

        internal Transform PortraitRoot { get { return model; } }
        /// <summary>
        /// True only while this component is active and the hand's inventory slot still holds this
        /// exact, undestroyed item.
        /// </summary>
        private bool StillHolding
        {
            get
            {
                return isActiveAndEnabled && item != null && !item.hasBeenDestroyed &&
                    hand != null && hand.inventoryHand != null && hand.inventoryHand.currentItem == item;
            }
        }
        /// <summary>
        /// Adds the checks that gameplay is ready, the hand is unlocked, no interaction is in
        /// progress, and the item is not tagged "unpurchased".
        /// </summary>
        private bool Available
        {
            get
            {
                return StillHolding && MineKnucklePlugin.GameplayReady() && !hand.IsLocked() &&
                    !IsCurrentlyInteracting() && !item.HasTag("unpurchased");
            }
        }

        /// <summary>
        /// Re-initialising cancels any windup and tears down the previous view and model before
        /// building new ones, so nothing is left behind.
        /// </summary>
        public override void Initialize(Item i, ENT_Player.Hand h)
        {
            base.Initialize(i, h);
            Cancel();
            if (view != null) view.Dispose();
            // The model is hidden before Destroy because Destroy takes effect only at the end of
            // the frame.
            if (model != null) { model.gameObject.SetActive(false); Destroy(model.gameObject); }
            var root = new GameObject("MineKnuckle potion hand view");
            root.layer = LayerMask.NameToLayer("Player");
            // NameToLayer returns -1 when no "Player" layer exists; in that case the component's
            // own layer is used.
            if (root.layer < 0) root.layer = gameObject.layer;
            model = root.transform;
            var visual = PotionAssets.Visual(model, root.layer, potionId);
            view = new AdventureHeldView(visual.GetComponent<MeshFilter>(),
                PotionAssets.Mesh(potionId));
        }

        public override void Use()
        {
            if (Available) base.Use();
        }

        public override void StopUse()
        {
            base.StopUse();
        }

        public override void Update()
        {
            if (item != null && hand != null) base.Update();
        }


        /// <summary>
        /// Reads Rewired player 0 directly and counts both positive and negative input on the main
        /// and alternate actions. It falls back to button.Pressed when Rewired is not ready or the
        /// button has no action.
        /// </summary>
        private bool Held()
        {
            if (hand == null || InputManager.instance == null) return false;
            var button = InputManager.GetButton(hand.fireButton);
            if (button == null) return false;
            if (!ReInput.isReady || button.action == null) return button.Pressed;
            Player input = ReInput.players.GetPlayer(0);
            bool held = input.GetButton(button.action.id) ||
                input.GetNegativeButton(button.action.id);
            if (button.altAction != null)
                held |= input.GetButton(button.altAction.id) ||
                    input.GetNegativeButton(button.altAction.id);
            return held;
        }

        public override void LateUpdate()
        {
            if (item == null || hand == null) return;
            base.LateUpdate();
            bool available = Available;
            // The gate is ticked every frame, even when the potion is unavailable, so it keeps
            // seeing the button state.
            gate.Tick(Held(), available);
            if (model == null) return;
            model.gameObject.SetActive(StillHolding);
            // Losing availability cancels any windup in progress.
            if (!available)
            {
                throwing = false;
                throwAge = 0f;
            }
            else
            {
                if (gate.Pressed && !throwing)
                {
                    throwing = true;
                    throwAge = 0f;
                }
                if (throwing)
                {
                    throwAge += Time.deltaTime;
                    // When the windup reaches ThrowWindup, the potion is thrown. On success the
                    // model is hidden and posing stops; on failure the windup resets, and a new
                    // press is needed because throwing is already false.
                    if (throwAge >= PotionRules.ThrowWindup)
                    {
                        throwing = false;
                        if (PotionRuntime.Throw(hand.GetPlayer(), item))
                        {
                            model.gameObject.SetActive(false);
                            return;
                        }
                        throwAge = 0f;
                    }
                }
            }
            if (!StillHolding) { model.gameObject.SetActive(false); return; }
            var camera = HeldToolView.RenderingCamera(hand.GetPlayer(), model.gameObject.layer);
            if (camera == null || view == null) return;
            // Hand id 0 is the left hand (side −1); any other id counts as the right hand (side
            // +1).
            int side = hand.id == 0 ? -1 : 1;
            // Motion goes from 0 to 1 over the windup. At 0.5 it gives −27.5° on axis 0 and ±6° on
            // axis 2.
            float motion = throwing ? Mathf.Clamp01(throwAge / PotionRules.ThrowWindup) : 0f;
            HandPose pose = AdventureMotion.Small(side, motion);
            pose = pose.Rotate(-55f * motion, 0);
            pose = pose.Rotate(side * 12 * motion, 2);
            view.Pose(camera, model, pose, 0f, 1, 0f);
        }

        private void Cancel()
        {
            gate.Cancel();
            throwAge = 0f;
            throwing = false;
        }

        private void OnDisable()
        {
            Cancel();
            if (model != null) model.gameObject.SetActive(false);
        }

        /// <summary>
        /// Destroys only this component's own model and view; the meshes and materials belong to
        /// the PotionAssets caches.
        /// </summary>
        private void OnDestroy()
        {
            Cancel();
            if (view != null) view.Dispose();
            if (model != null) { model.gameObject.SetActive(false); Destroy(model.gameObject); }
        }

        public override void OnDrop()
        {
            Cancel();
            if (model != null) model.gameObject.SetActive(false);
            base.OnDrop();
        }
        /// <summary>
        /// The potion can be dropped in every case, including into a pocket.
        /// </summary>
        public override bool CanDrop(bool pocket = false) { return true; }
    }

    internal static class PotionHud
    {
        /// <summary>
        /// Height divided by 540 is clamped to 1–3, then capped by width divided by 270. At
        /// 1920×1080 this gives 2; at 400×1080 it gives about 1.48.
        /// </summary>
        private static float Scale()
        {
            return Mathf.Min(Mathf.Clamp(Screen.height / 540f, 1f, 3f), Screen.width / 270f);
        }

        /// <summary>
        /// Must match Draw's layout: 32-pixel panels on a 34-pixel step, starting at (8,8) and 120
        /// wide. Two rows at scale 2 give the rect (16,16,240,132). It returns an empty rect when
        /// there is nothing to show.
        /// </summary>
        internal static Rect OccupiedArea(ENT_Player player)
        {
            if (player == null || player.dead) return new Rect();
            int rows = 0;
            foreach (var effect in PotionRules.TimedEffects)
                if (PotionRuntime.Remaining(player, effect) > 0f) rows++;
            if (MineKnucklePlugin.Instance != null && MineKnucklePlugin.Instance.Survival.FoodHungerSeconds > 0f) rows++;
            if (rows == 0) return new Rect();
            float scale = Scale();
            return new Rect(8 * scale, 8 * scale, 120 * scale, (rows * 34 - 2) * scale);
        }

        /// <summary>
        /// Draws the timed effects in TimedEffects order with hunger last, in unscaled units under
        /// a scale matrix. The finally block restores GUI state even if drawing throws.
        /// </summary>
        internal static void Draw(ENT_Player player)
        {
            if (player == null || player.dead) return;
            var oldMatrix = GUI.matrix;
            var oldColor = GUI.color;
            int oldDepth = GUI.depth;
            try
            {
                float scale = Scale();
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
                GUI.color = Color.white;
                GUI.depth = -21;
                float y = 8f;
                foreach (var effect in PotionRules.TimedEffects)
                {
                    float seconds = PotionRuntime.Remaining(player, effect);
                    if (seconds <= 0f) continue;
                    MinecraftUi.Sprite(new Rect(8, y, 120, 32), "status_panel");
                    MinecraftUi.Sprite(new Rect(14, y + 7, 18, 18), PotionRules.EffectIcon(effect));
                    MinecraftUi.Text(new Rect(36, y + 5, 86, 10), PotionRules.EffectName(effect, ModText.Russian), 1f, false, null);
                    MinecraftUi.Text(new Rect(36, y + 17, 86, 10), PotionRules.DurationText(seconds), 1f, false, new Color(0.67f, 0.67f, 0.67f));
                    y += 34f;
                }
                float hunger = MineKnucklePlugin.Instance == null ? 0f : MineKnucklePlugin.Instance.Survival.FoodHungerSeconds;
                if (hunger > 0f)
                {
                    MinecraftUi.Sprite(new Rect(8, y, 120, 32), "status_panel");
                    MinecraftUi.Sprite(new Rect(14, y + 7, 18, 18), "effect_hunger");
                    MinecraftUi.Text(new Rect(36, y + 5, 86, 10), ModText.Russian ? "Голод" : "Hunger", 1f, false, null);
                    MinecraftUi.Text(new Rect(36, y + 17, 86, 10), PotionRules.DurationText(hunger), 1f, false, new Color(0.67f, 0.67f, 0.67f));
                }
            }
            finally { GUI.matrix = oldMatrix; GUI.color = oldColor; GUI.depth = oldDepth; }
        }

        /// <summary>
        /// Builds the held-potion label; hand id 0 is treated as left. Both sides are listed only
        /// when the two potions differ by definition reference or duration, so two identical
        /// potions give a single name.
        /// </summary>
        internal static string HeldLabel(ENT_Player player)
        {
            if (player == null || player.dead || player.hands == null) return null;
            PotionDefinition left = null, right = null;
            float leftSeconds = 0f, rightSeconds = 0f;
            foreach (var hand in player.hands)
            {
                if (hand == null || !(hand.GetHandItem() is PotionHand) || hand.inventoryHand == null) continue;
                var item = hand.inventoryHand.currentItem;
                if (item == null || item.hasBeenDestroyed) continue;
                var definition = PotionRules.Find(item.prefabName);
                if (definition == null) continue;
                if (hand.id == 0) { left = definition; leftSeconds = PotionRuntime.Duration(item); }
                else { right = definition; rightSeconds = PotionRuntime.Duration(item); }
            }
            if (left == null && right == null) return null;
            bool russian = ModText.Russian;
            string detail = left != null && right != null && ((object)left != (object)right || leftSeconds != rightSeconds) ?
                (russian ? "Левая: " : "Left: ") + PotionRules.HeldName(left, russian, leftSeconds) + "  |  " +
                (russian ? "Правая: " : "Right: ") + PotionRules.HeldName(right, russian, rightSeconds) :
                PotionRules.HeldName(left ?? right, russian, left != null ? leftSeconds : rightSeconds);
            // Appends the hint that using the item throws it.
            return detail + (russian ? "  |  ИСПОЛЬЗОВАТЬ: БРОСИТЬ" : "  |  USE: THROW");
        }
    }
}
