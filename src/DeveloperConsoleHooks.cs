/*
 * Harmony postfixes re-run DeveloperAccess.RefreshRegistration after the console's Awake and after
 * every command context push or pop, so the command follows the current first context.
 */
using HarmonyLib;

namespace MineKnuckle
{
    [HarmonyPatch(typeof(CommandConsole), "Awake")]
    internal static class DeveloperConsoleAwakePatch
    {
        private static void Postfix() { DeveloperAccess.RefreshRegistration(); }
    }

    [HarmonyPatch(typeof(CommandConsole), "CommandContextPush")]
    internal static class DeveloperConsolePushPatch
    {
        private static void Postfix() { DeveloperAccess.RefreshRegistration(); }
    }

    [HarmonyPatch(typeof(CommandConsole), "CommandContextPop")]
    internal static class DeveloperConsolePopPatch
    {
        private static void Postfix() { DeveloperAccess.RefreshRegistration(); }
    }
}
