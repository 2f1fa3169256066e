/*
 * Mutes inventory sounds while hotbar input is being handled. Begin and End raise and lower a
 * nesting depth, and a Harmony prefix on the audio set's Play, PlaySound and PlayAtPoint skips the
 * original call while Suppress matches a name starting with "inventory".
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MineKnuckle
{
    internal static class HotbarAudio
    {
        static int depth;

        internal static void Begin() => depth++;
        /// <summary>
        /// An unmatched End leaves the depth at zero.
        /// </summary>
        internal static void End() { if (depth > 0) depth--; }
        internal static bool Suppress(string name)
            => depth > 0 && name != null && name.StartsWith("inventory", StringComparison.OrdinalIgnoreCase);
    }

    [HarmonyPatch]
    internal static class SilentHotbarAudioPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var method in AccessTools.GetDeclaredMethods(typeof(UT_AudioClipHandler.AudioSet)))
                if (method.Name == "Play" || method.Name == "PlaySound" || method.Name == "PlayAtPoint")
                    yield return method;
        }

        static bool Prefix(UT_AudioClipHandler.AudioSet __instance)
            => !HotbarAudio.Suppress(__instance.name);
    }
}
