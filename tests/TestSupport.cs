using System;
using System.IO;
using System.Linq;
using System.Reflection;
using PeakTTS;
using Xunit;

// The bridge, the patches and the mixer hold static state, and Harmony patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeakTTS.Tests
{
    /// <summary>Starts and ends each test with an empty speech queue.</summary>
    public abstract class MixerTestBase : IDisposable
    {
        protected MixerTestBase() { Drain(); }

        public void Dispose() { Drain(); }

        internal static SpeechClip Tone(float value, double seconds, int sampleRate = 22050)
        {
            return new SpeechClip { Samples = Enumerable.Repeat(value, (int)(seconds * sampleRate)).ToArray(), SampleRate = sampleRate };
        }

        internal static void Drain()
        {
            while (TtsMixer.HasAudio)
                TtsMixer.Mix(new float[48000], 48000, 1);
        }

        /// <summary>The bridge keeps its last voice when none is found; a test without any voice drops it.</summary>
        internal static void ForgetPrimaryVoice()
        {
            typeof(PhotonVoiceBridge).GetField("_primaryVoice", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }

    /// <summary>Collects what is written to the console, where the loader's log goes.</summary>
    internal sealed class LogCapture : IDisposable
    {
        private readonly TextWriter _previous = Console.Out;
        private readonly StringWriter _log = new StringWriter();

        public LogCapture() { Console.SetOut(TextWriter.Synchronized(_log)); }

        public int Count(string text)
        {
            Console.Out.Flush();
            string log;
            lock (Console.Out) log = _log.ToString();
            return log.Split('\n').Count(line => line.Contains(text));
        }

        public void Dispose() { Console.SetOut(_previous); }
    }
}
