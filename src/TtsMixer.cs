using System;
using System.Collections.Generic;

namespace PeakTTS
{
    /// <summary>
    /// Queue of synthesized speech that the voice patches add to the outgoing frames. Mix runs on
    /// the voice's encoder thread, Enqueue on a synthesis thread and HasAudio on the main thread,
    /// so all state is read and written under Sync.
    /// </summary>
    internal static class TtsMixer
    {
        private const int MouthBufferLength = 128;

        private static readonly object Sync = new object();
        private static readonly Queue<SpeechClip> Clips = new Queue<SpeechClip>();
        /// <summary>Read position in the clip at the head of the queue, in its own samples.</summary>
        private static double _position;
        /// <summary>The latest mixed speech samples, a ring written at _mouthWrite.</summary>
        private static readonly float[] MouthRing = new float[MouthBufferLength];
        private static int _mouthWrite;
        private static bool _mixedSinceQueued;

        public static bool HasAudio
        {
            get { lock (Sync) return Clips.Count > 0; }
        }

        public static void Enqueue(SpeechClip clip)
        {
            if (clip?.Samples == null || clip.Samples.Length == 0 || clip.SampleRate <= 0)
                return;
            lock (Sync) Clips.Enqueue(clip);
        }

        public static void Mix(float[] frame, int sampleRate, int channels)
        {
            AddSpeech(frame?.Length ?? 0, sampleRate, channels,
                (index, speech) => frame[index] = Math.Max(-1f, Math.Min(1f, frame[index] + speech)));
        }

        public static void Mix(short[] frame, int sampleRate, int channels)
        {
            AddSpeech(frame?.Length ?? 0, sampleRate, channels,
                (index, speech) => frame[index] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, frame[index] + speech * short.MaxValue)));
        }

        /// <summary>Adds each of the next length / channels speech samples to every channel of an interleaved frame.</summary>
        private static void AddSpeech(int length, int sampleRate, int channels, Action<int, float> add)
        {
            if (length == 0 || channels <= 0)
                return;
            float[] speech = Take(length / channels, sampleRate);
            for (int i = 0; i < speech.Length; i++)
                for (int c = 0; c < channels; c++)
                    add(i * channels + c, speech[i]);
        }

        /// <summary>
        /// While speech is being mixed, gives a new array of the latest 128 mixed speech samples,
        /// oldest first. False once the queue is empty.
        /// </summary>
        public static bool TryGetLatestMouthBuffer(out float[] buffer)
        {
            lock (Sync)
            {
                if (Clips.Count == 0 || !_mixedSinceQueued)
                {
                    buffer = null;
                    return false;
                }
                buffer = new float[MouthBufferLength];
                for (int i = 0; i < MouthBufferLength; i++)
                    buffer[i] = MouthRing[(_mouthWrite + i) % MouthBufferLength];
                return true;
            }
        }

        /// <summary>
        /// Consumes up to count samples of queued speech at sampleRate, resampling each clip
        /// linearly from its own rate. One clip follows the next without a gap; the result is
        /// shorter than count when the queue runs dry.
        /// </summary>
        private static float[] Take(int count, int sampleRate)
        {
            if (sampleRate <= 0 || count <= 0)
                return new float[0];

            var taken = new List<float>(count);
            lock (Sync)
            {
                while (taken.Count < count && Clips.Count > 0)
                {
                    SpeechClip clip = Clips.Peek();
                    float[] samples = clip.Samples;
                    if (_position >= samples.Length)
                    {
                        Clips.Dequeue();
                        _position = 0;
                        continue;
                    }

                    int index = (int)_position;
                    float next = index + 1 < samples.Length ? samples[index + 1] : samples[index];
                    float value = samples[index] + (next - samples[index]) * (float)(_position - index);
                    taken.Add(value);
                    MouthRing[_mouthWrite] = value;
                    _mouthWrite = (_mouthWrite + 1) % MouthBufferLength;
                    _position += (double)clip.SampleRate / sampleRate;
                }

                // A clip whose last sample was just mixed leaves now, so HasAudio turns false
                // with the last frame that carries speech.
                if (Clips.Count > 0 && _position >= Clips.Peek().Samples.Length)
                {
                    Clips.Dequeue();
                    _position = 0;
                }
                _mixedSinceQueued = Clips.Count > 0 && (_mixedSinceQueued || taken.Count > 0);
            }
            return taken.ToArray();
        }
    }
}
