// Starts the plugin in the stand-in game, types each text given on the command line into its box,
// prints what the screen shows while the last one is spoken, and writes what the voice sent.
// Usage: dotnet run --project example -- [--no-mic | --micless] [--out FILE.wav] TEXT...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PeakTTS.Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var mode = MicrophoneMode.Microphone;
            string output = "transmitted.wav";
            var texts = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--no-mic") mode = MicrophoneMode.None;
                else if (args[i] == "--micless") mode = MicrophoneMode.Micless;
                else if (args[i] == "--out" && i + 1 < args.Length) output = args[++i];
                else texts.Add(args[i]);
            }
            if (texts.Count == 0)
                texts.Add("Hello from the stand-in game.");

            using (var host = new GameHost(mode))
            {
                host.RunUntil(() => false, 0.2);
                for (int i = 0; i < texts.Count; i++)
                {
                    host.TypeLine(texts[i]);
                    if (!host.RunUntil(() => host.Screen().Any(t => t.StartsWith("Speaking")), 30))
                    {
                        Console.WriteLine("Nothing was spoken. Screen: " + string.Join(" | ", host.Screen()));
                        return 1;
                    }
                    if (i == texts.Count - 1)
                        Console.WriteLine("Screen: " + string.Join(" | ", host.Screen()));
                    host.RunUntil(() => !host.Screen().Any(t => t.StartsWith("Speaking")), 60);
                }
                host.RunUntil(() => false, 0.2);
                WriteWav(output, host.Received, 48000);
                float peak = host.Received.Count == 0 ? 0f : host.Received.Max(Math.Abs);
                Console.WriteLine("Wrote " + output + ": " + (host.Received.Count / 48000.0).ToString("0.00") + " s, peak " + peak.ToString("0.000"));
            }
            return 0;
        }

        private static void WriteWav(string path, List<float> samples, int sampleRate)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write("RIFF".ToCharArray());
                writer.Write(36 + samples.Count * 2);
                writer.Write("WAVEfmt ".ToCharArray());
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(sampleRate);
                writer.Write(sampleRate * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write("data".ToCharArray());
                writer.Write(samples.Count * 2);
                foreach (float sample in samples)
                    writer.Write((short)(Math.Max(-1f, Math.Min(1f, sample)) * short.MaxValue));
            }
        }
    }
}
