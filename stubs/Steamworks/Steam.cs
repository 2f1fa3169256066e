// Stand-in for the Steamworks platform library: no Steam client runs here, so it is never valid.
using System;

namespace Steamworks
{
    public static class SteamClient
    {
        public static bool IsValid => false;
    }

    public static class SteamApps
    {
        /// <summary>As with an uninitialised client, asking for the language fails.</summary>
        public static string GameLanguage => throw new InvalidOperationException("Steam is not running");
    }
}
