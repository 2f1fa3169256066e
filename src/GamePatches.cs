/*
 * Harmony hooks tie the mod into the game. They replace the stamina tint on the local player's
 * hand, register content after the asset manager initializes, and block the native flashlight
 * action for the mod's own items. They also pass world-offset shifts to the mod's position-holding
 * systems, and prepare or reset per-run state around save loading. Each hook first reads
 * MineKnucklePlugin.Instance and does nothing when it is null. Each hook except the flashlight one
 * wraps its work in a try block that reports through runtime.Error, so a failure never escapes
 * into the game's own call.
 */
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle
{
    [HarmonyPatch(typeof(Hand_SpriteController), "SetStaminaInfo")]
    internal static class IndependentHandTintPatch
    {
        /// <summary>
        /// Returning false skips the native SetStaminaInfo, and true lets it run. __0 to __3 are
        /// its four arguments in order, and ___sprite is the controller's sprite field. Every early
        /// exit and the exception path return true, so the hand still gets the game's own tint.
        /// </summary>
        static bool Prefix(Hand_SpriteController __instance,
            SpriteRenderer ___sprite, Color __0, Color __1, Color __2, float __3)
        {
            var runtime = MineKnucklePlugin.Instance;
            if (runtime == null || !runtime.TintEnabled || ___sprite == null) return true;

            Hand_Base owner = __instance.GetComponentInParent<Hand_Base>();
            // Only a hand owned by the current local player is retinted. Any other hand keeps the
            // native coloring.
            if (owner == null || owner.hand == null ||
                owner.hand.GetPlayer() != ENT_Player.GetPlayer()) return true;

            try
            {
                runtime.HandTints.Apply(
                    ___sprite, __instance.allowCustomStaminaColor, __0, __1, __2, __3);
                return false;
            }
            catch (System.Exception x)
            {
                runtime.Error("independent hand tint", x);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(CL_AssetManager), "InitializeAssetManager")]
    internal static class RegistrationPatch
    {
        static void Postfix()
        {
            var runtime = MineKnucklePlugin.Instance;
            if (runtime == null || runtime.Registry == null) return;
            try { runtime.Registry.EnsureRegistered(); }
            catch (System.Exception x) { runtime.Error("registration", x); }
        }
    }

    [HarmonyPatch(typeof(Item_Object_Flashlight), "Execute")]
    internal static class BatteryPatch
    {
        static bool Prefix(Item_Object_Flashlight __instance)
        {
            // False skips the native Execute, but only for an item whose prefab name the catalog
            // claims. A null instance or item data lets the game handle the call.
            return __instance == null || __instance.itemData == null ||
                !ItemCatalog.IsMine(__instance.itemData.prefabName);
        }
    }

    [HarmonyPatch(typeof(CL_GameManager), "SetWorldOffset")]
    internal static class FloatingOriginPatch
    {
        static void Postfix(float amount)
        {
            var runtime = MineKnucklePlugin.Instance;
            if (runtime == null || runtime.World == null) return;
            try
            {
                // Every system is shifted by the same amount. Because they share one try block, an
                // exception in an earlier call leaves the later systems unshifted.
                runtime.World.Offset(amount);
                runtime.Adventure.Offset(amount);
                PotionRuntime.Offset(amount);
                Lucky127Fishing.Offset(amount);
                if (runtime.Lucky != null) runtime.Lucky.Offset(amount);
            }
            catch (System.Exception x) { runtime.Error("world offset", x); }
        }
    }

    [HarmonyPatch(typeof(CL_SaveManager), "LoadSave")]
    internal static class LoadedRunPatch
    {
        static void Prefix(CL_SaveManager.SaveState __0, CL_SaveManager.SessionSave __1)
        {
            var runtime = MineKnucklePlugin.Instance;
            if (runtime == null) return;
            try
            {
                // Prepared hunger is delivered before Awake restores anything;
                // the rest of Minecraft's per-life runtime is cleared here.
                if (Survival.Enabled) HungerSave.Prepare(__0, __1);
                MinecraftExperienceSave.Prepare(__0, __1);
                runtime.ResetRun();
            }
            catch (System.Exception x) { runtime.Error("load reset", x); }
        }

        /// <summary>
        /// Runs after LoadSave has finished, so the marker flag is written on top of whatever the
        /// load produced.
        /// </summary>
        static void Postfix()
        {
            var runtime = MineKnucklePlugin.Instance;
            if (runtime == null || CL_GameManager.gMan == null) return;
            try {
                // Loading never receives the beginning-of-run kit.
                CL_GameManager.SetGameFlag(
                    "mineknuckle.v1.starter_granted", true, "loaded", false, false);
            }
            catch (System.Exception x) { runtime.Error("loaded kit marker", x); }
        }
    }
}
