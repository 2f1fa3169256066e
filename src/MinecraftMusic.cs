/*
 * Plays menu and in-game tracks from a music catalog through the game's soundtrack mixer while
 * silencing the game's own music. Tick is told whether the mod is active and whether a menu is
 * showing. From that it picks a context, loads a random OGG track in a coroutine, fades it in,
 * pauses it with the game and schedules another when it ends. While this class owns the music,
 * MuteNative mutes soundtrack sources and records their earlier state. RestoreNative puts that
 * state back when a track fails or playback stops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace MineKnuckle
{
    internal sealed class MinecraftMusic : IDisposable
    {
        private readonly MineKnucklePlugin plugin;
        private readonly ConfigEntry<bool> enabled;
        private readonly ConfigEntry<string> directory;
        private readonly ConfigEntry<float> volume;
        /// <summary>
        /// Maps each muted source to its mute state before the first mute, so RestoreNative can put
        /// back what was there.
        /// </summary>
        private readonly Dictionary<AudioSource, bool> muted = new Dictionary<AudioSource, bool>();
        /// <summary>
        /// Reflected static source list inside AudioManager; if the field is not found this stays
        /// null and only the scene scan finds sources.
        /// </summary>
        private static readonly FieldInfo nativeSources = AccessTools.Field(typeof(AudioManager), "auds");
        private MusicCatalog catalog;
        private AudioSource source;
        private UnityWebRequest request;
        private Coroutine loading;
        /// <summary>
        /// context is -1 for silence, 0 for menu and 1 for game. generation rises on each Stop, so
        /// an older Load coroutine throws away its result.
        /// </summary>
        private int context = -1, generation;
        private string lastMenu, lastGame, lastDirectory;
        private float nextTrack, fade, startingUntil, nextSourceScan;
        private bool paused, ownsMusic, started;

        internal MinecraftMusic(MineKnucklePlugin plugin)
        {
            this.plugin = plugin;
            enabled = plugin.Config.Bind("Music", "Enabled", true,
                "Play the Music folder supplied with the mod in WK menu/game. Legacy installed Minecraft music is a fallback.");
            directory = plugin.Config.Bind("Music", "MinecraftDirectory", "",
                "Legacy fallback only if no bundled Music/Menu or Music/Game OGG tracks exist. Not needed for a complete music pack. No music is downloaded.");
            volume = plugin.Config.Bind("Music", "Volume", 0.45f,
                new ConfigDescription("Music level before WK's music/master mixer.", new AcceptableValueRange<float>(0f, 1f)));
        }

        internal void Tick(bool active, bool menu)
        {
            int desired = !active || !enabled.Value ? -1 : menu ? 0 : CL_GameManager.IsInGame() ? 1 : -1;
            // A changed directory setting forces a rebuilt catalog and a clean restart of the
            // current context.
            if(lastDirectory != directory.Value) { lastDirectory = directory.Value; catalog = null; Stop(); context = -1; }
            // Any context change stops the current track and waits 1.5 seconds before loading one
            // for the new context.
            if(desired != context) { Stop(); context = desired; nextTrack = Time.unscaledTime + 1.5f; }
            if(context < 0) return;
            if(catalog == null)
            {
                catalog = MusicCatalog.WithBundle(Path.GetDirectoryName(typeof(MinecraftMusic).Assembly.Location), directory.Value, plugin.Log);
                plugin.Log("Music: " + catalog.Menu.Count + " menu / " + catalog.Game.Count + " game tracks; source=" + (catalog.Bundled ? "bundled, autonomous" : "legacy local assets") + "." + (catalog.Menu.Count + catalog.Game.Count == 0 ? " This release contains no licensed soundtrack. WK music remains active." : ""));
            }
            if(ownsMusic) MuteNative();
            bool shouldPause = context == 1 && (CL_GameManager.gMan == null || CL_GameManager.IsLoading() || CL_GameManager.gMan.isPaused);
            if(source != null)
            {
                if(shouldPause && !paused) { source.Pause(); paused = true; }
                else if(!shouldPause && paused) { source.UnPause(); paused = false; }
                Route();
                if(source.clip != null && (source.isPlaying || paused))
                {
                    if(source.isPlaying) started = true;
                    // Fades from the 0.05 set at start toward full volume at one third per second
                    // of unscaled time.
                    if(!paused) fade = Mathf.MoveTowards(fade, 1f, Time.unscaledDeltaTime / 3f);
                    source.volume = volume.Value * fade;
                    MuteNative();
                    return;
                }
                // Gives a newly started clip five seconds to report playing before it is treated
                // as failed.
                if(source.clip != null && Time.unscaledTime < startingUntil) return;
                if(source.clip != null && !started) { plugin.Log("Minecraft music did not start; restoring WK soundtrack and retrying."); RestoreNative(); }
                // The clip ended or failed, so it is freed and the next one waits a random whole
                // number of seconds. The integer Random.Range excludes its maximum, so that is 10
                // to 29 in the menu or 30 to 89 in game.
                if(source.clip != null) { UnityEngine.Object.Destroy(source.clip); source.clip = null; nextTrack = Time.unscaledTime + UnityEngine.Random.Range(context == 0 ? 10 : 30, context == 0 ? 30 : 90); }
            }
            if(shouldPause || loading != null || Time.unscaledTime < nextTrack) return;
            List<string> tracks = context == 0 ? catalog.Menu : catalog.Game;
            if(tracks.Count == 0) return;
            string last = context == 0 ? lastMenu : lastGame;
            int next = UnityEngine.Random.Range(0, tracks.Count);
            // Shifting by 1 to Count-1 modulo Count never lands on the same index; with three
            // tracks, a repeat of index 1 becomes 2 or 0.
            if(tracks.Count > 1 && tracks[next] == last) next = (next + UnityEngine.Random.Range(1, tracks.Count)) % tracks.Count;
            if(context == 0) lastMenu = tracks[next]; else lastGame = tracks[next];
            loading = plugin.StartCoroutine(Load(tracks[next], generation));
        }

        private IEnumerator Load(string path, int token)
        {
            yield return null;
            AudioClip clip = null;
            try
            {
                using(var www = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS))
                {
                    request = www;
                    ((DownloadHandlerAudioClip)www.downloadHandler).streamAudio = true;
                    yield return www.SendWebRequest();
                    // Stop ran while this request was in flight, so the result belongs to an old
                    // context and is dropped.
                    if(token != generation) yield break;
                    if(www.result != UnityWebRequest.Result.Success) { plugin.Log("Minecraft music could not load: " + www.error); RestoreNative(); }
                    else clip = DownloadHandlerAudioClip.GetContent(www);
                    request = null;
                }
                if(clip != null)
                {
                    // Created once and kept across scene loads. Loop stays off so the end of a
                    // track shows in Tick as isPlaying turning false.
                    if(source == null) { var host = new GameObject("MineKnuckle music"); UnityEngine.Object.DontDestroyOnLoad(host); source = host.AddComponent<AudioSource>(); source.playOnAwake = false; source.spatialBlend = 0f; source.loop = false; }
                    source.clip = clip; source.volume = volume.Value * 0.05f; fade = 0.05f; paused = false; started = false; startingUntil = Time.unscaledTime + 5f; Route(); source.Play(); nextSourceScan = 0f; MuteNative();
                    plugin.Log("Minecraft music started: " + (context == 0 ? "menu" : "game") + " / " + Path.GetFileName(path));
                    // The source now holds the clip, so the finally block must not destroy it.
                    clip = null;
                }
                // Reached after both success and failure, so a failed load is retried after 30
                // seconds.
                nextTrack = Time.unscaledTime + 30f;
            }
            finally
            {
                if(clip != null) UnityEngine.Object.Destroy(clip);
                request = null;
                loading = null;
            }
        }

        private void Route()
        {
            if(source == null) return;
            // Menu music ignores a paused AudioListener; routing through the soundtrack mixer
            // makes the game's mixer settings apply to it.
            source.ignoreListenerPause = context == 0;
            if(AudioManager.instance != null && AudioManager.instance.soundtrackMixer != null) source.outputAudioMixerGroup = AudioManager.instance.soundtrackMixer;
        }
        internal void LateTick() { if(ownsMusic) MuteNative(); }
        private void Mute(AudioSource audio)
        {
            if(audio == null || audio == source) return;
            // Only the first state seen is recorded, so later calls do not overwrite the original
            // with the mute this class set.
            if(!muted.ContainsKey(audio)) muted.Add(audio, audio.mute);
            audio.mute = true;
        }
        private void MuteNative()
        {
            ownsMusic = true;
            var sources = nativeSources == null ? null : nativeSources.GetValue(null) as List<AudioSource>;
            if(sources != null) foreach(var audio in sources) Mute(audio);
            // The reflected list is muted on every call, but the scene, inactive objects included,
            // is scanned at most every half second.
            if(Time.unscaledTime >= nextSourceScan && AudioManager.instance != null)
            {
                nextSourceScan = Time.unscaledTime + 0.5f;
                var manager = AudioManager.instance;
                foreach(var audio in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    if(audio != source && (MusicRouting.IsSoundtrack(audio, source, manager.soundtrackMixer, manager.gameMixer, manager.UIMixer) || KnownTrack(audio))) Mute(audio);
            }
            // Mute is set again on every recorded source in case anything unmuted it since the
            // last call.
            foreach(var pair in muted) if(pair.Key != null) pair.Key.mute = true;
        }
        private static bool KnownTrack(AudioSource audio)
        {
            if(audio == null || audio.clip == null || AudioManager.instance == null || AudioManager.instance.music == null) return false;
            foreach(var track in AudioManager.instance.music) if(track != null && track.clip == audio.clip) return true;
            return false;
        }
        private void RestoreNative() { foreach(var pair in muted) if(pair.Key != null) pair.Key.mute = pair.Value; muted.Clear(); ownsMusic = false; }
        private void Stop()
        {
            // Invalidates any Load still running before its request is aborted.
            generation++;
            if(request != null) request.Abort();
            if(loading != null) { plugin.StopCoroutine(loading); loading = null; }
            request = null;
            if(source != null) { source.Stop(); if(source.clip != null) UnityEngine.Object.Destroy(source.clip); source.clip = null; }
            paused = false; RestoreNative();
        }
        public void Dispose()
        {
            Stop();
            if(source != null) UnityEngine.Object.Destroy(source.gameObject);
            source = null; context = -1;
        }
    }
}
