/*
 * Builds menu and in-game music playlists as lists of audio file paths, and decides which audio
 * sources count as soundtrack. WithBundle first looks for .ogg files shipped beside the plugin.
 * Otherwise it falls back to Discover, which searches local Minecraft installs and resolves tracks
 * through ReadIndex, using each install's asset index JSON and hashed object folders. When one
 * playlist ends up empty and the other has tracks, the empty one is filled with copies of the
 * other. MusicRouting classifies an AudioSource by comparing its output mixer group with the
 * music, game and UI groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;

namespace MineKnuckle
{
    internal sealed class MusicCatalog
    {
        /// <summary>
        /// Captures a menu or game track name ending in .ogg, plus the 40-hex-digit hash from the
        /// same entry. The lazy [^}]*? keeps the hash search inside that entry's braces.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Entry = new System.Text.RegularExpressions.Regex(
            "\"(minecraft/sounds/music/(?:menu|game)/[^\"\\\\]+\\.ogg)\"\\s*:\\s*\\{[^}]*?\"hash\"\\s*:\\s*\"([0-9a-f]{40})\"",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        internal readonly List<string> Menu = new List<string>();
        internal readonly List<string> Game = new List<string>();
        internal bool Bundled { get; private set; }

        internal static MusicCatalog WithBundle(string pluginDirectory, string legacyDirectory,
            Action<string> report)
        {
            MusicCatalog catalog = new MusicCatalog();
            string root = Path.Combine(pluginDirectory, "Music");
            try
            {
                // Reads Music/Menu and Music/Game under the plugin directory; a missing folder
                // leaves its list empty.
                ReadPlaylist(Path.Combine(root, "Menu"), catalog.Menu);
                ReadPlaylist(Path.Combine(root, "Game"), catalog.Game);
                if (catalog.Menu.Count + catalog.Game.Count > 0)
                {
                    if (catalog.Menu.Count == 0) catalog.Menu.AddRange(catalog.Game);
                    if (catalog.Game.Count == 0) catalog.Game.AddRange(catalog.Menu);
                    catalog.Bundled = true;
                    return catalog;
                }
            }
            catch (Exception ex) { report("Bundled music scan: " + ex.Message); }
            // Reached when there is no bundled track or the scan threw. Discover starts a fresh
            // catalog, so any partial bundled results are dropped.
            return Discover(legacyDirectory, report);
        }

        private static void ReadPlaylist(string directory, List<string> target)
        {
            if (!Directory.Exists(directory)) return;
            // Keeps only non-empty files with an .ogg extension in any letter case, stored as full
            // paths and sorted ordinally so playlist order is stable.
            foreach (string path in Directory.GetFiles(directory))
                if (string.Equals(Path.GetExtension(path), ".ogg", StringComparison.OrdinalIgnoreCase)
                    && new FileInfo(path).Length > 0) target.Add(Path.GetFullPath(path));
            target.Sort(StringComparer.Ordinal);
        }

        // Parses Minecraft's asset index without taking a JSON dependency.
        internal void ReadIndex(string json, string objects)
        {
            foreach (System.Text.RegularExpressions.Match match in Entry.Matches(json))
            {
                string name = match.Groups[1].Value;
                string hash = match.Groups[2].Value;
                bool menu = name.StartsWith("minecraft/sounds/music/menu/", StringComparison.Ordinal);
                // Game tracks must sit directly in the game folder; names in deeper subfolders are
                // skipped.
                bool overworld = name.StartsWith("minecraft/sounds/music/game/", StringComparison.Ordinal)
                    && !name.Substring("minecraft/sounds/music/game/".Length).Contains("/");
                if (!menu && !overworld) continue;
                // Objects are stored under a folder named by the first two hash characters. Only
                // files present on disk are added, and each path only once.
                string path = Path.Combine(objects, hash.Substring(0, 2), hash);
                List<string> target = menu ? Menu : Game;
                if (File.Exists(path) && !target.Contains(path)) target.Add(path);
            }
        }

        internal static MusicCatalog Discover(string custom, Action<string> report)
        {
            MusicCatalog catalog = new MusicCatalog();
            List<string> roots = new List<string>();
            if (!string.IsNullOrWhiteSpace(custom))
                roots.Add(Environment.ExpandEnvironmentVariables(custom.Trim()));

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            roots.Add(Path.Combine(appData, ".minecraft"));
            roots.Add(Path.Combine(home, ".minecraft"));
            roots.Add(Path.Combine(home, "Library", "Application Support", "minecraft"));
            foreach (string launcher in new[] { "PrismLauncher", "PolyMC", "ATLauncher", "MultiMC" })
            {
                roots.Add(Path.Combine(appData, launcher));
                roots.Add(Path.Combine(home, ".local", "share", launcher));
            }

            foreach (string root in roots)
            {
                try
                {
                    // A root may be the assets folder itself or the folder that contains it.
                    string assets = Directory.Exists(Path.Combine(root, "indexes")) ? root : Path.Combine(root, "assets");
                    string indexes = Path.Combine(assets, "indexes");
                    string objects = Path.Combine(assets, "objects");
                    if (!Directory.Exists(indexes) || !Directory.Exists(objects)) continue;
                    List<string> files = new List<string>(Directory.GetFiles(indexes, "*.json"));
                    // Sorts index files newest first, by last write time.
                    files.Sort(delegate(string a, string b)
                    { return File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)); });
                    foreach (string index in files)
                    {
                        // Index files of 32 MiB or more are skipped. Reading stops once there is
                        // menu music and at least 12 game tracks.
                        if (new FileInfo(index).Length < 32 * 1024 * 1024)
                            catalog.ReadIndex(File.ReadAllText(index), objects);
                        if (catalog.Menu.Count > 0 && catalog.Game.Count >= 12) break;
                    }
                    // Later roots are searched only while a playlist is still empty; a root that
                    // throws is reported and the next root is tried.
                    if (catalog.Menu.Count > 0 && catalog.Game.Count > 0) break;
                }
                catch (Exception ex) { report("Minecraft music scan: " + ex.Message); }
            }

            if (catalog.Menu.Count == 0 && catalog.Game.Count > 0)
            {
                catalog.Menu.AddRange(catalog.Game);
                report("Menu playlist uses available local Minecraft Overworld tracks.");
            }
            if (catalog.Game.Count == 0 && catalog.Menu.Count > 0) catalog.Game.AddRange(catalog.Menu);
            return catalog;
        }
    }

    internal static class MusicRouting
    {
        internal static bool IsSoundtrack(AudioSource audio, AudioSource own, AudioMixerGroup music,
            AudioMixerGroup game, AudioMixerGroup ui)
        {
            // A null source, the caller's own source, an unset music group or a source with no
            // output group is never soundtrack.
            if (audio == null || audio == own || music == null || audio.outputAudioMixerGroup == null)
                return false;

            AudioMixerGroup output = audio.outputAudioMixerGroup;
            if (output == game || output == ui) return false;
            if (output == music) return true;
            // For any other group, the source counts as soundtrack only if it shares the music
            // group's mixer and neither the game nor the UI group uses that mixer.
            return output.audioMixer == music.audioMixer
                && (game == null || game.audioMixer != music.audioMixer)
                && (ui == null || ui.audioMixer != music.audioMixer);
        }
    }
}
