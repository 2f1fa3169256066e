/*
 * Exports announcement audio clips as WAV files into a Recordings folder under the BepInEx root
 * and logs each one in a tab-separated index. Tick is called repeatedly and starts at most one
 * export coroutine at a time. It starts one on a keybind press, or, while the automatic setting is
 * on, at most once every 20 seconds of unscaled time. It stops the worker whenever developer
 * access is off. Discover gathers the clips, and Export writes each one through a temporary file,
 * yielding between chunks so the game keeps running. Dispose stops the worker and blocks any
 * further runs.
 */
namespace MineKnuckle;

sealed class AnnouncementExport : System.IDisposable
{
    readonly MineKnucklePlugin plugin;
    readonly BepInEx.Configuration.ConfigEntry<bool> automatic;
    /// <summary>
    /// Instance IDs of clips already tried; automatic scans skip them, and a manual request clears
    /// the set.
    /// </summary>
    readonly System.Collections.Generic.HashSet<int> attempted = new System.Collections.Generic.HashSet<int>();
    /// <summary>
    /// The running export coroutine; while it is non-null, Tick never starts a second one.
    /// </summary>
    UnityEngine.Coroutine worker;
    float nextScan;
    /// <summary>
    /// Set by Dispose; once true, Tick never starts another export.
    /// </summary>
    bool stopped;

    internal AnnouncementExport(MineKnucklePlugin plugin)
    {
        this.plugin = plugin;
        automatic = plugin.Config.Bind("Recordings", "ExportAnnouncements", true, new BepInEx.Configuration.ConfigDescription("Reserved internal state.", null, new InternalConfigVisibility()));
    }

    internal void Tick()
    {
        if (!DeveloperAccess.Enabled)
        {
            if (worker != null) plugin.StopCoroutine(worker);
            worker = null;
            return;
        }
        bool request = !plugin.LoadoutOpen && ModKeybinds.DownOrDefault("recordings", UnityEngine.KeyCode.None);
        // A manual request bypasses both the automatic setting and the 20-second interval, but not
        // a running worker or a disposed exporter.
        if (stopped || worker != null || (!request && (!automatic.Value || UnityEngine.Time.unscaledTime < nextScan))) return;
        nextScan = UnityEngine.Time.unscaledTime + 20f;
        // A manual request retries every clip, including ones that failed or were skipped earlier.
        if (request) attempted.Clear();
        worker = plugin.StartCoroutine(Export(request));
    }

    sealed class Entry
    {
        internal UnityEngine.AudioClip Clip;
        internal string Category;
        internal string Subtitle;
    }

    /// <summary>
    /// Collects clips in this order: category announcements with their subtitles, plain category
    /// clips, each category's tone, event clips, and finally any loaded clip whose name starts with
    /// ANN_. The seen set keeps only the first category for a clip found twice.
    /// </summary>
    static System.Collections.Generic.List<Entry> Discover()
    {
        var entries = new System.Collections.Generic.List<Entry>();
        var seen = new System.Collections.Generic.HashSet<UnityEngine.AudioClip>();
        System.Action<UnityEngine.AudioClip, string, string> add = (clip, category, subtitle) =>
        {
            if (clip != null && seen.Add(clip)) entries.Add(new Entry { Clip = clip, Category = category, Subtitle = subtitle });
        };
        var announcer = AnnouncementController.instance;
        if (announcer != null)
        {
            if (announcer.announcementCategories != null)
                foreach (var category in announcer.announcementCategories)
                {
                    if (category == null) continue;
                    if (category.announcements != null)
                        foreach (var item in category.announcements)
                            if (item != null) add(item.clip, category.name, item.subtitle);
                    if (category.clips != null)
                        foreach (var clip in category.clips) add(clip, category.name, "");
                    add(category.tone, "tones", "");
                }
            if (announcer.eventClips != null)
                foreach (var clip in announcer.eventClips) add(clip, "events", "");
        }
        foreach (var clip in UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.AudioClip>())
            if (clip.name.StartsWith("ANN_", System.StringComparison.Ordinal)) add(clip, "ANN", "");
        return entries;
    }

    static string Clean(string value)
    {
        // Tabs and line breaks would split TSV columns and rows, so they become spaces; null
        // becomes empty.
        return (value ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
    }

    System.Collections.IEnumerator Export(bool manual)
    {
        // StartCoroutine runs synchronously up to the first yield, so this yield lets Tick assign
        // worker before the finally below can clear it.
        yield return null;
        int written = 0, failed = 0;
        string folder = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "MineKnuckle", "Recordings");
        // The outer finally clears worker even if an exception ends the export, so Tick can start
        // a new one later.
        try
        {
            System.IO.Directory.CreateDirectory(folder);
            string index = System.IO.Path.Combine(folder, "index.tsv");
            // The header is written only when the index is new, so rows appended across runs share
            // one header.
            if (!System.IO.File.Exists(index))
                System.IO.File.WriteAllText(index, "file\tclip\tcategory\tseconds\tchannels\trate\tsubtitle\n", System.Text.Encoding.UTF8);
            foreach (var entry in Discover())
            {
                var clip = entry.Clip;
                if (clip == null || clip.samples <= 0 || clip.channels <= 0 || clip.frequency <= 0
                    || !attempted.Add(clip.GetInstanceID())) continue;
                // Sample count, rate and channels go into the file name, so differently shaped
                // clips with the same name get separate files.
                string name = WaveExport.SafeName(clip.name) + "_" + clip.samples + "_" + clip.frequency + "_" + clip.channels + ".wav";
                string path = System.IO.Path.Combine(folder, name), temp = path + ".part";
                // Expected size is a 44-byte header plus 2 bytes per sample; 48000 frames × 2
                // channels gives 44 + 192000 = 192044 bytes.
                long bytes = 44L + clip.samples * clip.channels * 2L;
                // A file with the expected size counts as already exported and is skipped without
                // being counted.
                if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length == bytes) continue;
                // Only DecompressOnLoad clips are read here; other load types are counted as
                // unavailable.
                if (clip.loadType != UnityEngine.AudioClipLoadType.DecompressOnLoad)
                {
                    failed++;
                    yield return null;
                    continue;
                }
                if (clip.loadState == UnityEngine.AudioDataLoadState.Unloaded) clip.LoadAudioData();
                // Waits up to 10 real-time seconds for loading, checking once per frame.
                float deadline = UnityEngine.Time.realtimeSinceStartup + 10f;
                while (clip != null && clip.loadState == UnityEngine.AudioDataLoadState.Loading
                    && UnityEngine.Time.realtimeSinceStartup < deadline) yield return null;
                // Unity's null check catches a clip destroyed during the wait.
                if (clip == null) continue;
                bool ok = false;
                string failure = null;
                try
                {
                    if (clip.loadState != UnityEngine.AudioDataLoadState.Loaded)
                        failure = "audio data unavailable";
                    else
                    {
                        using (var stream = System.IO.File.Create(temp))
                        using (var writer = new System.IO.BinaryWriter(stream))
                        {
                            WaveExport.Header(writer, clip.samples, clip.channels, clip.frequency);
                            // The buffer holds up to 16384 interleaved frames; the last chunk gets
                            // a smaller buffer. For example, 40000 frames are read as 16384, 16384
                            // and 7232.
                            float[] data = new float[System.Math.Min(16384, clip.samples) * clip.channels];
                            int offset = 0;
                            while (offset < clip.samples)
                            {
                                int frames = System.Math.Min(16384, clip.samples - offset);
                                if (data.Length != frames * clip.channels) data = new float[frames * clip.channels];
                                if (!clip.GetData(data, offset))
                                {
                                    failure = "GetData unavailable (compressed/streaming clip)";
                                    break;
                                }
                                WaveExport.Samples(writer, data);
                                offset += frames;
                                // Yields one frame per chunk to spread the work.
                                yield return null;
                            }
                            ok = failure == null;
                        }
                    }
                    if (ok)
                    {
                        // Writing to a .part file and then moving it means the final name only
                        // ever holds a complete file; a wrong-sized old file is replaced.
                        if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                        System.IO.File.Move(temp, path);
                        written++;
                        System.IO.File.AppendAllText(index,
                            name + "\t" + Clean(clip.name) + "\t" + Clean(entry.Category) + "\t"
                            + clip.length.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)
                            + "\t" + clip.channels + "\t" + clip.frequency + "\t" + Clean(entry.Subtitle) + "\n",
                            System.Text.Encoding.UTF8);
                    }
                }
                finally { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); }
                if (!ok) { failed++; plugin.Log("PA export skipped " + clip.name + ": " + failure); }
            }
            // Status is shown only if something was written or the user asked for the export.
            if (written > 0 || manual)
                plugin.Status("PA RECORDINGS: " + written + " exported, " + failed + " unavailable | " + folder);
        }
        finally { worker = null; }
    }

    /// <summary>
    /// Stops the worker and blocks all later Tick calls from starting exports.
    /// </summary>
    public void Dispose()
    {
        stopped = true;
        if (worker != null) plugin.StopCoroutine(worker);
        worker = null;
    }
}
