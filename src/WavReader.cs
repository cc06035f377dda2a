using System;
using System.IO;
using System.Text;

namespace PeakTTS
{
    internal static class WavReader
    {
        /// <summary>
        /// Reads a RIFF/WAVE file of 8-, 16-, 24- or 32-bit PCM or 32-bit float and averages its
        /// channels into one. Throws InvalidDataException for anything else.
        /// </summary>
        public static SpeechClip ReadMono(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length < 12 || Tag(bytes, 0) != "RIFF" || Tag(bytes, 8) != "WAVE")
                throw new InvalidDataException("Not a RIFF/WAVE file: " + path);

            int format = 0, channels = 0, sampleRate = 0, bits = 0, dataOffset = -1, dataLength = 0;
            for (int pos = 12; pos + 8 <= bytes.Length;)
            {
                string id = Tag(bytes, pos);
                long size = BitConverter.ToUInt32(bytes, pos + 4);
                int body = pos + 8;
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(bytes, body);
                    channels = BitConverter.ToUInt16(bytes, body + 2);
                    sampleRate = BitConverter.ToInt32(bytes, body + 4);
                    bits = BitConverter.ToUInt16(bytes, body + 14);
                    // WAVE_FORMAT_EXTENSIBLE keeps the real format at the start of its sub-format GUID.
                    if (format == 0xFFFE && size >= 26)
                        format = BitConverter.ToUInt16(bytes, body + 24);
                }
                else if (id == "data")
                {
                    // A streaming writer may leave the size unset, so it is cut to what the file holds.
                    dataOffset = body;
                    dataLength = (int)Math.Min(size, bytes.Length - body);
                    break;
                }
                pos = (int)Math.Min(bytes.Length, body + size + (size & 1));
            }

            bool isFloat = format == 3 && bits == 32;
            bool isPcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
            if (dataOffset < 0 || channels <= 0 || sampleRate <= 0)
                throw new InvalidDataException("WAV file has no fmt or data chunk: " + path);
            if (!isFloat && !isPcm)
                throw new InvalidDataException("Unsupported WAV encoding " + format + " with " + bits + " bits: " + path);

            int bytesPerSample = bits / 8;
            float[] samples = new float[dataLength / (bytesPerSample * channels)];
            for (int i = 0, offset = dataOffset; i < samples.Length; i++)
            {
                float sum = 0f;
                for (int c = 0; c < channels; c++, offset += bytesPerSample)
                    sum += ReadSample(bytes, offset, bits, isFloat);
                samples[i] = sum / channels;
            }

            return new SpeechClip { Samples = samples, SampleRate = sampleRate };
        }

        private static float ReadSample(byte[] bytes, int offset, int bits, bool isFloat)
        {
            if (isFloat)
                return BitConverter.ToSingle(bytes, offset);
            switch (bits)
            {
                case 8: return (bytes[offset] - 128) / 128f;
                case 16: return BitConverter.ToInt16(bytes, offset) / 32768f;
                case 24: return (bytes[offset] | bytes[offset + 1] << 8 | (sbyte)bytes[offset + 2] << 16) / 8388608f;
                default: return BitConverter.ToInt32(bytes, offset) / 2147483648f;
            }
        }

        private static string Tag(byte[] bytes, int offset)
        {
            return Encoding.ASCII.GetString(bytes, offset, 4);
        }
    }
}
