// Stand-in for the Unity engine's audio: AudioClip (holds samples), AudioSource (tracks play state over time),
// AudioListener, UnityEngine.Audio mixers, and UnityEngine.Networking requests for local file URIs (.ogg decoded
// through NVorbis, .wav read directly). No sound is played.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    public sealed class AudioClip : Object
    {
        float[] data;
        int frames, chans, rate;
        AudioClipLoadType type = AudioClipLoadType.DecompressOnLoad;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip { name = name, frames = lengthSamples, chans = channels, rate = frequency, data = new float[lengthSamples * channels], type = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad };
        }
        internal static AudioClip FromSamples(string name, float[] interleaved, int channels, int frequency, bool stream)
        {
            var clip = Create(name, Math.Max(1, interleaved.Length / channels), channels, frequency, stream);
            Array.Copy(interleaved, clip.data, Math.Min(interleaved.Length, clip.data.Length));
            return clip;
        }

        public int samples => frames;
        public int channels => chans;
        public int frequency => rate;
        public float length => (float)frames / rate;
        public AudioClipLoadType loadType => type;
        /// <summary>
        /// loadState is fixed at Loaded and LoadAudioData always returns true in this stub, whereas
        /// Unity reports Unloaded or Loading for a clip whose data is not yet in memory.
        /// </summary>
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool LoadAudioData() => true;

        // Both wrap around the end of the clip, as the engine does. A streamed clip gives no data back.
        public bool GetData(float[] buffer, int offsetSamples)
        {
            if (type == AudioClipLoadType.Streaming || buffer == null) return false;
            int n = data.Length, start = (offsetSamples % frames + frames) % frames * chans;
            for (int i = 0; i < buffer.Length; i++) buffer[i] = data[(start + i) % n];
            return true;
        }
        public bool SetData(float[] buffer, int offsetSamples)
        {
            if (buffer == null || offsetSamples < 0 || offsetSamples >= frames) return false;
            int n = data.Length, start = offsetSamples * chans;
            for (int i = 0; i < buffer.Length; i++) data[(start + i) % n] = buffer[i];
            return true;
        }
    }

    // Play position is kept as a position at an anchor time and advanced lazily from Time.unscaledTime
    // (audio does not follow timeScale). AudioListener.pause holds the position of the sources that do not ignore it;
    // they still count as playing, as in the engine; only Pause() makes isPlaying false.
    public sealed class AudioSource : Behaviour
    {
        static readonly HashSet<AudioSource> running = new HashSet<AudioSource>();
        AudioClip clipRef;
        bool playing, paused;
        float position, anchor, oneShotsUntil = -1f, pitchValue = 1f;
        bool ignorePause;

        public float volume = 1f, spatialBlend;
        public bool loop, mute, playOnAwake = true;
        public AudioMixerGroup outputAudioMixerGroup;

        public AudioClip clip { get => clipRef; set { if (value != clipRef) { Stop(); clipRef = value; } } }
        public float pitch { get => pitchValue; set { Sync(); pitchValue = value; } }
        public bool ignoreListenerPause { get => ignorePause; set { Sync(); ignorePause = value; } }

        bool Held => paused || AudioListener.pause && !ignorePause;
        void Sync()
        {
            float now = Time.unscaledTime;
            if (playing && !Held) position += (now - anchor) * Math.Abs(pitchValue);
            anchor = now;
        }
        // Updates the position and ends a non-looping play that has run past the clip's end.
        void Advance()
        {
            Sync();
            if (!playing) return;
            if (clipRef == null || clipRef.length <= 0f) { playing = false; return; }
            if (loop) position %= clipRef.length;
            else if (position >= clipRef.length) { playing = false; position = 0f; running.Remove(this); }
        }

        public bool isPlaying
        {
            get
            {
                if (!isActiveAndEnabled) return false;
                Advance();
                return playing && !paused || Time.unscaledTime < oneShotsUntil;
            }
        }

        public void Play()
        {
            if (clipRef == null || !isActiveAndEnabled) return;
            Sync();
            playing = true; paused = false; position = 0f;
            running.Add(this);
        }
        /// <summary>
        /// volumeScale is ignored in this stub and nothing is mixed; a one-shot only keeps
        /// isPlaying true for the clip's length divided by the pitch, whereas Unity plays it at the
        /// source volume times volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || !isActiveAndEnabled) return;
            oneShotsUntil = Math.Max(oneShotsUntil, Time.unscaledTime + clip.length / Math.Max(0.01f, Math.Abs(pitchValue)));
        }
        public void Stop() { Sync(); playing = paused = false; position = 0f; oneShotsUntil = -1f; running.Remove(this); }
        public void Pause() { if (!playing || paused) return; Sync(); paused = true; }
        public void UnPause() { if (!paused) return; Sync(); paused = false; }

        internal static void ListenerPauseChanging() { foreach (var s in running) s.Sync(); }
    }

    public sealed class AudioListener : Behaviour
    {
        static bool paused;
        public static bool pause { get => paused; set { if (value == paused) return; AudioSource.ListenerPauseChanging(); paused = value; } }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object { }
    public class AudioMixerGroup : Object { public AudioMixer audioMixer { get; internal set; } }
}

namespace UnityEngine.AI
{
    // Only the namespace is imported by the project; nothing in it is called.
    public sealed class NavMeshAgent : Behaviour { }
}

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        // Returns an error message, or null when the bytes were taken.
        internal virtual string Receive(byte[] content, string uri) { bytes = content; return null; }
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType kind;
        AudioClip clip;
        public bool streamAudio;
        public DownloadHandlerAudioClip(string url, AudioType audioType) { kind = audioType; }
        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (!(www.downloadHandler is DownloadHandlerAudioClip h)) throw new InvalidOperationException("The UnityWebRequest has no DownloadHandlerAudioClip");
            return h.clip;
        }

        internal override string Receive(byte[] content, string uri)
        {
            bytes = content;
            var ext = Path.GetExtension(new Uri(uri).LocalPath).ToLowerInvariant();
            // Only Ogg Vorbis and WAV are decoded here, so other types such as MPEG give an
            // unsupported-type message, whereas Unity decodes them on platforms that support them;
            // an Ogg file is also decoded in full even when streamAudio is set.
            var type = kind != AudioType.UNKNOWN ? kind : ext == ".ogg" ? AudioType.OGGVORBIS : ext == ".wav" ? AudioType.WAV : AudioType.UNKNOWN;
            string name = Path.GetFileNameWithoutExtension(new Uri(uri).LocalPath);
            try
            {
                if (type == AudioType.OGGVORBIS)
                {
                    using var reader = new NVorbis.VorbisReader(new MemoryStream(content), true);
                    var samples = new List<float>();
                    var buffer = new float[4096 * Math.Max(1, reader.Channels)];
                    int read;
                    while ((read = reader.ReadSamples(buffer, 0, buffer.Length)) > 0) for (int i = 0; i < read; i++) samples.Add(buffer[i]);
                    clip = AudioClip.FromSamples(name, samples.ToArray(), reader.Channels, reader.SampleRate, streamAudio);
                }
                else if (type == AudioType.WAV) clip = Wave(name, content, streamAudio);
                else return "Unsupported audio type " + type;
            }
            catch (Exception e) { return "Failed to decode audio: " + e.Message; }
            return clip == null ? "Failed to decode audio" : null;
        }

        // RIFF WAVE with 8/16/24/32-bit integer PCM or 32-bit float samples.
        static AudioClip Wave(string name, byte[] b, bool stream)
        {
            if (b.Length < 12 || BitConverter.ToUInt32(b, 0) != 0x46464952 || BitConverter.ToUInt32(b, 8) != 0x45564157) return null;
            int channels = 0, rate = 0, bits = 0, format = 0;
            for (int p = 12; p + 8 <= b.Length;)
            {
                uint id = BitConverter.ToUInt32(b, p); int size = BitConverter.ToInt32(b, p + 4); p += 8;
                if (id == 0x20746d66) { format = BitConverter.ToUInt16(b, p); channels = BitConverter.ToUInt16(b, p + 2); rate = BitConverter.ToInt32(b, p + 4); bits = BitConverter.ToUInt16(b, p + 14); }
                else if (id == 0x61746164 && channels > 0)
                {
                    int width = bits / 8, count = Math.Min(size, b.Length - p) / width;
                    var s = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        int o = p + i * width;
                        s[i] = format == 3 && bits == 32 ? BitConverter.ToSingle(b, o)
                            : bits == 8 ? (b[o] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(b, o) / 32768f
                            : bits == 24 ? ((b[o] | b[o + 1] << 8 | (sbyte)b[o + 2] << 16)) / 8388608f
                            : BitConverter.ToInt32(b, o) / 2147483648f;
                    }
                    return AudioClip.FromSamples(name, s, channels, rate, stream);
                }
                p += size + (size & 1);
            }
            return null;
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public string url;
        public DownloadHandler downloadHandler;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequest(string url) { this.url = url; }

        // Only local file URIs are served; the request completes at once, so a coroutine yielding on it goes on next frame.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !uri.IsFile) Fail(Result.ConnectionError, "Cannot connect to destination host");
            else if (!File.Exists(uri.LocalPath)) Fail(Result.ConnectionError, "Cannot connect to destination host");
            else
            {
                string problem = downloadHandler?.Receive(File.ReadAllBytes(uri.LocalPath), url);
                if (problem != null) Fail(Result.DataProcessingError, "Data Processing Error, see Download Handler error: " + problem);
                else result = Result.Success;
            }
            op.isDone = true;
            return op;
        }
        void Fail(Result r, string message) { result = r; error = message; }
        public void Abort() { if (result == Result.InProgress) Fail(Result.ConnectionError, "Request aborted"); }

        public void Dispose() => downloadHandler?.Dispose();
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
