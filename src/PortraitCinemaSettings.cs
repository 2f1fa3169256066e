/*
 * Reads player-portrait layout options from another BepInEx plugin's config section, found by its
 * id in the Chainloader. Read first checks game state, then rediscovers plugins at most once per
 * real-time second. It declines while a second plugin reports through a static PortraitActive
 * property that it owns the frame. It returns clamped values in a PortraitOptions. Clear drops all
 * cached plugins, entries and probe state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace MineKnuckle {
    internal static class PortraitCinemaSettings {
        private const string CinemaId = "melrator.whiteknuckle.cinema";
        private const string PrivateId = "melrator.whiteknuckle.mineknuckle.cinema";
        private const string Section = "PlayerPortrait";
        private static BaseUnityPlugin cinema, privateCinema;
        private static ConfigEntry<bool> enabled, center, hideLeft, hideRight;
        private static ConfigEntry<float> size, spacing, height, leftHeight, rightHeight;
        private static Func<bool> privateActive;
        private static bool privateProbeFailed;
        private static bool discovered;
        private static float nextDiscovery;

        private static void ReadEntries(BaseUnityPlugin owner) {
            // All entries are reset first, so a null owner or a missing entry leaves them null,
            // and Read treats null as absent.
            hideRight = hideLeft = center = enabled = null;
            rightHeight = leftHeight = height = spacing = size = null;
            if (owner == null || owner.Config == null) return;
            ConfigFile config = owner.Config;
            config.TryGetEntry(Section, "Enabled", out enabled);
            config.TryGetEntry(Section, "CenterHands", out center);
            config.TryGetEntry(Section, "HideLeft", out hideLeft);
            config.TryGetEntry(Section, "HideRight", out hideRight);
            config.TryGetEntry(Section, "SpacingPercent", out spacing);
            config.TryGetEntry(Section, "HandsHeightPercent", out height);
            config.TryGetEntry(Section, "LeftHeightPercent", out leftHeight);
            config.TryGetEntry(Section, "RightHeightPercent", out rightHeight);
            config.TryGetEntry(Section, "HandSizePercent", out size);
        }

        private static void Discover(float now) {
            discovered = true;
            // Throttles rediscovery to once per real-time second.
            nextDiscovery = now + 1f;
            Dictionary<string, PluginInfo> plugins = Chainloader.PluginInfos;
            BaseUnityPlugin nextCinema = plugins != null && plugins.TryGetValue(CinemaId, out PluginInfo cinemaInfo) && cinemaInfo != null ? cinemaInfo.Instance : null;
            // Entries are reread when the plugin instance changes or Enabled was not found, so
            // entries the owner binds later are picked up on a later pass.
            if (nextCinema != cinema || enabled == null) {
                cinema = nextCinema; ReadEntries(nextCinema);
            }
            BaseUnityPlugin nextPrivate = plugins != null && plugins.TryGetValue(PrivateId, out PluginInfo privateInfo) && privateInfo != null ? privateInfo.Instance : null;
            // The reflection probe runs again only when the second plugin's instance changes.
            if (nextPrivate == privateCinema) return;
            privateCinema = nextPrivate; privateActive = null; privateProbeFailed = false;
            if (nextPrivate == null) return;
            try {
                PropertyInfo property = nextPrivate.GetType().GetProperty("PortraitActive", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                MethodInfo getter = property == null ? null : property.GetGetMethod(true);
                // A delegate is made only for a static, parameterless getter returning bool;
                // otherwise privateActive stays null.
                if (getter != null && getter.IsStatic && getter.ReturnType == typeof(bool) && getter.GetParameters().Length == 0)
                    privateActive = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), getter);
            } catch (Exception) { privateProbeFailed = true; }
        }

        private static bool PrivateOwnsFrame() {
            if (privateCinema == null || !privateCinema.isActiveAndEnabled) return false;
            // Once the probe has failed, the second plugin is assumed to own every frame until its
            // instance changes or Clear runs.
            if (privateProbeFailed) return true;
            if (privateActive == null) return false;
            try { return privateActive(); }
            catch (Exception) { privateProbeFailed = true; return true; }
        }

        private static float Value(ConfigEntry<float> entry, float fallback, float lo, float hi) {
            if (entry == null) return fallback;
            float value = entry.Value;
            // NaN or infinity gives the fallback, and other values are clamped. For example, a
            // spacing of 250 becomes 200.
            return float.IsNaN(value) || float.IsInfinity(value) ? fallback : Mathf.Clamp(value, lo, hi);
        }

        internal static bool Read(out PortraitOptions result) {
            result = default;
            MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
            CL_GameManager manager = CL_GameManager.gMan;
            if (plugin == null || !plugin.ModEnabled || manager == null || manager.freecam || !CL_GameManager.IsInGame() ||
                CL_GameManager.IsLoading() || Inventory.instance == null || Inventory.IsShowingInventory()) return false;
            ENT_Player player = ENT_Player.GetPlayer();
            if (player == null || player.dead || player.cam == null) return false;
            float now = Time.realtimeSinceStartup;
            if (!discovered || now >= nextDiscovery) Discover(now);
            // Without an active cinema plugin and an Enabled entry, nothing is returned.
            if (cinema == null || !cinema.isActiveAndEnabled || enabled == null || PrivateOwnsFrame()) return false;
            bool show = enabled.Value;
            bool left = hideLeft != null && hideLeft.Value;
            bool right = hideRight != null && hideRight.Value;
            // Returns true even with Enabled off as long as a hide flag is set, so hiding hands
            // works without the portrait.
            if (!show && !left && !right) return false;
            result = new PortraitOptions {
                Enabled = show, Center = center == null || center.Value, HideLeft = left, HideRight = right,
                Size = Value(size, 100f, 25f, 100f), Spacing = Value(spacing, 100f, 0f, 200f), Height = Value(height, 0f, -80f, 80f),
                LeftHeight = Value(leftHeight, 0f, -80f, 80f), RightHeight = Value(rightHeight, 0f, -80f, 80f)
            };
            return true;
        }

        internal static void Clear() {
            privateCinema = cinema = null;
            // ReadEntries(null) nulls every config entry.
            ReadEntries(null);
            privateActive = null;
            discovered = privateProbeFailed = false;
            nextDiscovery = 0f;
        }
    }
}
