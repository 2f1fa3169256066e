/*
 * Harmony prefix on UI_GamemodeScreen.LoadGamemode that lets the plugin veto loading a game mode;
 * returning false skips the original method.
 */
using BepInEx;
using HarmonyLib;
using Rewired;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Steamworks;

namespace MineKnuckle
{
    [HarmonyPatch(typeof(UI_GamemodeScreen),"LoadGamemode")]
    internal static class RunStartPatch
    {
        [HarmonyPriority(800)]
        [HarmonyBefore("example.whiteknuckle.onehand")]
        static bool Prefix(UI_GamemodeScreen __instance)
        {
            var plugin=MineKnucklePlugin.Instance;
            return plugin==null || plugin.BeforeStart(__instance);
        }
    }
}
