/*
 * Drives torch lights and trial effects for the mod. TorchLight owns one lamp object that it
 * builds on its first visible Set call, hides when not visible and destroys on Dispose;
 * PlacedTorchLight, NativeTorchLight and held-item code each keep their own instance and call Set
 * every frame. Harmony patches reset or take over the local player's fall handling and add
 * firework tracking to flare shots. TrialFx is the static entry point that plays sound variants
 * and forwards visuals to one TrialFxView under the world's effect parent.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle {
    /// <summary>
    /// Create one instance per light. A later Set after Dispose builds a fresh lamp because both
    /// fields are cleared.
    /// </summary>
    internal sealed class TorchLight : IDisposable {
        private GameObject root;
        private CL_Lamp lamp;
        /// <summary>
        /// Lights stay off outside a running, loaded game and while the mod is disabled.
        /// </summary>
        internal static bool Enabled {
            get {
                MineKnucklePlugin mod = MineKnucklePlugin.Instance;
                return mod != null && mod.ModEnabled && CL_GameManager.IsInGame() && !CL_GameManager.IsLoading();
            }
        }

        /// <summary>
        /// The hide path keeps the object so it can be reused on the next visible call. The lamp is
        /// added while its object is inactive, so its setup is applied before it is first enabled.
        /// </summary>
        internal void Set(Vector3 position, bool visible, float strength = 1f, float range = 7f) {
            if (!visible) {
                if (lamp != null) lamp.lampActive = false;
                if (root != null) root.SetActive(false);
                return;
            }
            if (root == null) {
                root = new GameObject("MineKnuckle torch light");
                root.SetActive(false);
                lamp = root.AddComponent<CL_Lamp>();
                lamp.SetRange(7.0f);
                lamp.SetColor(new Color(1.0f, 0.86f, 0.68f, 1.0f));
                lamp.angle = 0.0f;
                lamp.attentuation = 1;
                lamp.bypassLightmap = 1.0f;
                lamp.prioritizeOnEnable = true;
                lamp.isEffector = false;
            }
            root.transform.position = position;
            lamp.lampActive = true;
            lamp.SetRange(range);
            // Two slow sine waves give a flicker between about 0.877 and 0.923, which is then
            // scaled by strength.
            lamp.intensity = (0.9f + 0.016f * Mathf.Sin(Time.time * 1.4f) + 0.007f * Mathf.Sin(Time.time * 2.3f)) * strength;
            if (!root.activeSelf) root.SetActive(true);
        }

        /// <summary>
        /// The light goes to a point 0.125 up in the hand pose, turned by the camera rotation. A
        /// ray from the eye pulls the light back to 0.06 short of any blocking hit, so it does not
        /// sit inside a surface. For example, a point 0.5 away with a hit at 0.3 ends up 0.24 away.
        /// The extra 0.04 of ray length also catches surfaces just past the point, and the clamp to
        /// zero covers hits closer than 0.06.
        /// </summary>
        internal void Held(ENT_Player player, HandPose pose, bool visible) {
            if (!visible || player == null || player.cam == null) {
                Set(Vector3.zero, false); return;
            }
            ToolPoint local = pose.Transform(new ToolPoint(0.0f, 0.125f, 0.0f));
            Vector3 eye = player.cam.transform.position;
            Vector3 world = eye + player.cam.transform.rotation * new Vector3(local.X, local.Y, local.Z);
            Vector3 delta = world - eye;
            float limit = delta.magnitude;
            RaycastHit[] hits = Physics.RaycastAll(eye, delta.normalized, limit + 0.04f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++) if (PearlCollision.Blocks(player, hits[i].collider))
                    limit = Mathf.Min(limit, Mathf.Max(0.0f, hits[i].distance - 0.06f));
            Set(eye + delta.normalized * limit, true);
        }

        /// <summary>
        /// Repeat calls change nothing further.
        /// </summary>
        public void Dispose() {
            if (lamp != null) lamp.lampActive = false;
            if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
            root = null; lamp = null;
        }
    }

    /// <summary>
    /// Lights a point 0.125 above the object's origin each frame. Disabling the component destroys
    /// the lamp, and a later LateUpdate rebuilds it.
    /// </summary>
    public sealed class PlacedTorchLight : MonoBehaviour {
        internal float Strength = 1f;
        internal float Range = 7f;
        private readonly TorchLight source = new TorchLight();
        private void LateUpdate() {
            source.Set(transform.TransformPoint(new Vector3(0f, 0.125f, 0f)),
                TorchLight.Enabled && isActiveAndEnabled,
                Strength,
                Range);
        }
        private void OnDisable() { source.Dispose(); }
        private void OnDestroy() { source.Dispose(); }
    }
    /// <summary>
    /// Lights the tip only while the owning item still exists, has not been destroyed and is not
    /// held in StoredItems. Otherwise the lamp is hidden.
    /// </summary>
    public sealed class NativeTorchLight : MonoBehaviour {
        public Item_Object owner;
        public Transform tip;
        internal float Strength = 1f;
        internal float Range = 7f;
        private readonly TorchLight lightSource = new TorchLight();
        private void LateUpdate() {
            bool active = TorchLight.Enabled && owner != null && tip != null && owner.itemData != null &&
                          !owner.itemData.hasBeenDestroyed && !StoredItems.Contains(owner.itemData);
            lightSource.Set(active ? tip.TransformPoint(new Vector3(0f, 0.125f, 0f)) : Vector3.zero,
                active, Strength, Range);
        }
        private void OnDisable() { lightSource.Dispose(); }
        private void OnDestroy() { lightSource.Dispose(); }
    }

    /// <summary>
    /// Clears the trial fall state after the local player teleports, so the jump in position is not
    /// counted as a fall.
    /// </summary>
    [HarmonyPatch(typeof(ENT_Player), "Teleport", new[] { typeof(Vector3), typeof(Quaternion), typeof(bool) })]
    internal static class TrialTeleportPatch {
        private static void Postfix(ENT_Player __instance) {
            MineKnucklePlugin mod = MineKnucklePlugin.Instance;
            if (mod != null && __instance == ENT_Player.GetPlayer()) mod.Adventure.ResetTrialFall();
        }
    }

    /// <summary>
    /// Runs ahead of other prefixes. It returns true, letting the game's fall damage run, unless
    /// the mod, world and simulation are ready and the instance is the local player. In that case
    /// BeforeTrialFall decides, and may rewrite the fall fields through the ref parameters before
    /// choosing whether to skip the original.
    /// </summary>
    [HarmonyPatch(typeof(ENT_Player), "FallingDamage")]
    internal static class TrialFallPatch {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ENT_Player __instance, Vector3 ___correctedVelocity, ref bool ___falling,
            ref float ___fallStartHeight, ref float ___curFallDistance, ref float ___fallHurtTime,
            float ___ignoreFallDamageTime) {
            MineKnucklePlugin mod = MineKnucklePlugin.Instance;
            if (mod == null || !mod.ModEnabled || mod.World == null || !mod.World.Ready || __instance != ENT_Player.GetPlayer() || !MineKnucklePlugin.SimulationReady()) return true;
            return mod.Adventure.BeforeTrialFall(__instance, ___correctedVelocity, ref ___falling,
                ref ___fallStartHeight, ref ___curFallDistance, ref ___fallHurtTime, ___ignoreFallDamageTime);
        }
    }

    /// <summary>
    /// One random source and a record of the last variant played per key are shared by all callers.
    /// </summary>
    internal static class TrialFx {
        private static TrialFxView view;
        private static readonly System.Random rng = new System.Random();
        private static readonly Dictionary<string, int> lastSounds = new Dictionary<string, int>();
        internal static float Range(float a, float b) { return a + (b - a) * (float)rng.NextDouble(); }
        internal static int Index(int max) { return rng.Next(max); }
        /// <summary>
        /// Falls back to 1 when no world is ready, so distance scaling stays finite.
        /// </summary>
        internal static float Size { get { MineKnucklePlugin mod = MineKnucklePlugin.Instance; return mod != null && mod.World != null && mod.World.Ready ? mod.World.Size : 1.0f; } }
        internal static bool Enabled { get { MineKnucklePlugin mod = MineKnucklePlugin.Instance; return mod != null && mod.ModEnabled && mod.World != null && mod.World.Ready; } }
        /// <summary>
        /// The view is rebuilt when the world's effect parent changes, or when the old view has
        /// been destroyed, since Unity's null check treats destroyed objects as null.
        /// </summary>
        private static TrialFxView GetView() {
            if (!Enabled || !MineKnucklePlugin.SimulationReady()) return null;
            BlockWorld world = MineKnucklePlugin.Instance.World;
            if (view != null && view.transform.parent == world.TrialFxParent) return view;
            GameObject host = new GameObject("Minecraft trials: effects"){layer = world.Layer};
            host.transform.SetParent(world.TrialFxParent, false);
            view = host.AddComponent<TrialFxView>();
            return view;
        }
        /// <summary>
        /// Variants are numbered from 1 to count. A repeat of the previous variant is replaced by
        /// one of the others: with count 3 and raw equal to the previous 2, Index(2) gives
        /// (2+0)%3+1 = 3 or (2+1)%3+1 = 1, never 2.
        /// </summary>
        internal static void Sound(string key, Vector3 position) {
            if (!Enabled) return;
            int count = TrialFxRules.Variants(key); if (count == 0) return;
            int raw = Index(count) + 1; int variant = raw;
            int previous; if (count > 1 && lastSounds.TryGetValue(key, out previous) && previous == raw) variant = (raw + Index(count - 1)) % count + 1;
            lastSounds[key] = variant;
            float volume = 0.72f; float pitch = Range(0.96f, 1.04f);
            // wind_burst fades with camera distance measured in world-size units: full volume at 5
            // or closer, half at 6.5, silent from 8. The exact firework_launch key and the
            // firework_twinkle prefix are tested before the general firework_ prefix so they keep
            // their own volumes. wind_throw pitch falls between about 0.33 and 0.5.
            if (key == "wind_burst") { ENT_Player p = ENT_Player.GetPlayer(); if (p != null && p.cam != null) { float d = Vector3.Distance(p.cam.transform.position, position)/Mathf.Max(.05f,Size); volume *= Mathf.Clamp01((8f-d)/3f); } pitch = 1.25f; }
            else if (key == "wind_throw") { volume = 0.5f; pitch = .4f/(Range(0f,.4f)+.8f); }
            else if (key == "firework_launch") volume = 0.56f;
            else if (key.StartsWith("firework_twinkle", StringComparison.Ordinal)) volume = 0.65f;
            else if (key.StartsWith("firework_", StringComparison.Ordinal)) volume = 0.85f;
            // Near-silent sounds, such as a distant wind burst, are skipped. The clip name has the
            // form trial_<key>_<variant>.
            if (volume > 0.001f) MinecraftAudio.Creature("trial_" + key + "_" + variant, position, volume, pitch);
        }
        internal static void WindTrail(Vector3 position, float scale) { TrialFxView v = GetView(); if (v != null) v.Gust(position, scale, true); }
        internal static void Gust(Vector3 position, float scale) { TrialFxView v = GetView(); if (v != null) v.Gust(position, scale, false); }
        /// <summary>
        /// Increments on every call, even when no view exists to draw the strike.
        /// </summary>
        internal static int MaceStrikeSequence { get; private set; }
        internal static void MaceStrike(Vector3 position, float scale, float blocks) {
            MaceStrikeSequence++;
            TrialFxView impact = GetView(); if (impact != null) impact.Strike(position, scale, blocks);
        }
        internal static void Fire(Projectile shot) { TrialFxView v = GetView(); if (v != null) v.Track(shot); }
    }

    /// <summary>
    /// After the game creates a projectile, flare rounds are handed to the firework tracker. Errors
    /// are logged so they do not escape from the game's CreateProjectile.
    /// </summary>
    [HarmonyPatch(typeof(HandItem_Shoot), "CreateProjectile")]
    internal static class TrialFlarePatch {
        private static void Postfix(HandItem_Shoot __instance, Projectile __result) {
            if (__result == null || __instance == null || __instance.item == null || !TrialFx.Enabled) return;
            if (!NativeFlare(__instance.item, __result)) return;
            try { TrialFx.Fire(__result); } catch (Exception e) { MineKnucklePlugin.Instance.Error("flare firework", e); }
        }
        /// <summary>
        /// TrialFxRules decides this from the gun's prefab name and the shot's damage type.
        /// </summary>
        internal static bool NativeFlare(Item gun, Projectile shot) {
            return TrialFxRules.IsFlareRound(gun.prefabName, shot.damageType);
        }
    }
}
