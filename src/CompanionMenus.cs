/*
 * Reports whether another plugin's menu is open by binding through reflection to a static bool
 * MenuOpen getter. It returns false when that type or getter is absent or unsuitable.
 */
using HarmonyLib; using System; using System.Reflection;

namespace MineKnuckle {
    internal static class CompanionMenus {
        private static Func<bool> cinema; private static bool resolved;
        internal static bool CameraOpen { get {
            // The resolved flag is set before the lookup, so a failed lookup is never retried.
            if (!resolved) { resolved = true; var type = AccessTools.TypeByName("WhiteKnuckle.Cinema.CinemaPlugin"); var getter = type == null ? null : AccessTools.PropertyGetter(type, "MenuOpen"); if (getter != null && getter.IsStatic && getter.ReturnType == typeof(bool)) cinema = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), getter); }
            return cinema != null && cinema();
        } }
    }
}
