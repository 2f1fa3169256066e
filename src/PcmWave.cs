using System;
using System.IO;
using System.Text;

namespace MineKnuckle
{
    /// <summary>
    /// A decoded WAV file: interleaved samples in -1..1, the channel count and the sample rate.
    /// Reads 16-bit PCM, as WaveExport writes it and as the embedded sounds are stored.
    /// </summary>
    internal sealed class PcmWave
    {
        internal float[] Samples;
        internal int Channels, Rate;

        /// <summary>
        /// Chunks are walked until "data", skipping any others with their pad byte. A malformed
        /// or truncated stream throws InvalidDataException. The stream is left open.
        /// </summary>
        internal static PcmWave Read(Stream stream)
        {
            using (var reader = new BinaryReader(stream, Encoding.ASCII, true))
            {
                try
                {
                    if (Tag(reader) != "RIFF") throw new InvalidDataException("Not a RIFF file.");
                    reader.ReadUInt32();
                    if (Tag(reader) != "WAVE") throw new InvalidDataException("Not a WAVE file.");
                    int format = 0, channels = 0, rate = 0, bits = 0;
                    while (true)
                    {
                        string id = Tag(reader);
                        long size = reader.ReadUInt32();
                        if (id == "data")
                        {
                            if (channels == 0) throw new InvalidDataException("WAV data comes before its format.");
                            return Decode(Bytes(reader, size), format, channels, rate, bits);
                        }
                        byte[] body = Bytes(reader, size);
                        if ((size & 1) != 0) Bytes(reader, 1);
                        if (id != "fmt ") continue;
                        if (size < 16) throw new InvalidDataException("WAV format chunk is too short.");
                        format = BitConverter.ToUInt16(body, 0); channels = BitConverter.ToUInt16(body, 2);
                        rate = BitConverter.ToInt32(body, 4); bits = BitConverter.ToUInt16(body, 14);
                    }
                }
                catch (EndOfStreamException error) { throw new InvalidDataException("Truncated WAV stream.", error); }
            }
        }

        private static string Tag(BinaryReader reader) { return Encoding.ASCII.GetString(Bytes(reader, 4)); }

        private static byte[] Bytes(BinaryReader reader, long count)
        {
            if (count > int.MaxValue) throw new InvalidDataException("WAV chunk is too large.");
            byte[] bytes = reader.ReadBytes((int)count);
            if (bytes.Length != count) throw new EndOfStreamException();
            return bytes;
        }

        /// <summary>
        /// A trailing partial frame is dropped. Example: 176400 bytes of 16-bit stereo give 88200
        /// samples, 44100 frames.
        /// </summary>
        private static PcmWave Decode(byte[] data, int format, int channels, int rate, int bits)
        {
            if (rate <= 0) throw new InvalidDataException("WAV sample rate must be positive.");
            if (format != 1 || bits != 16) throw new InvalidDataException("Unsupported WAV encoding " + format + " at " + bits + " bits.");
            var samples = new float[data.Length / (2 * channels) * channels];
            for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(data, i * 2) / 32768f;
            return new PcmWave { Samples = samples, Channels = channels, Rate = rate };
        }
    }
}
