/*
 * Runs the Piper and Coqui wrappers against the engine executables in the test folder and checks
 * the WAV reader. Piper output is judged by rate, length and speaker. Coqui output must match
 * espeak-ng sample for sample, which shows that the text and language reach the engine unchanged.
 * Failure cases check the exception types and that no temporary WAV is left in the PeakTTS temp
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PeakTTS;
using PeakTTS.Example;
using Xunit;

namespace PeakTTS.Tests
{
    public class SynthesisTests
    {
        /// <summary>
        /// Engine executables and voice models are looked up in the folder the game host reports.
        /// </summary>
        private static readonly string Stubs = GameHost.StubsFolder();
        private static readonly string PiperPath = Path.Combine(Stubs, "piper");
        private static readonly string TtsPath = Path.Combine(Stubs, "tts");
        /// <summary>
        /// WAVs left in this folder are counted to check cleanup after failures.
        /// </summary>
        private static readonly string TempFolder = Path.Combine(Path.GetTempPath(), "PeakTTS");

        private static VoiceOption PiperVoice(string model = null)
        {
            model = model ?? Path.Combine(Stubs, "voices", "en_US-stub-medium.onnx");
            // The config path is the model path plus .json, which the failure test relies on when
            // it writes a config beside a bad model.
            return new VoiceOption { Backend = VoiceBackend.Piper, Name = "piper", ModelPath = model, ConfigPath = model + ".json", Languages = new[] { "en_US" } };
        }

        private static VoiceOption CoquiVoice()
        {
            string folder = Path.Combine(Stubs, "voices", "coqui-multi");
            // The voice lists en and ko, the two languages the Coqui test speaks.
            return new VoiceOption { Backend = VoiceBackend.Coqui, Name = "coqui", ModelPath = Path.Combine(folder, "model.pth"), ConfigPath = Path.Combine(folder, "config.json"), Languages = new[] { "en", "ko" } };
        }

        /// <summary>espeak-ng run directly on the text, which the stand-in engines speak with.</summary>
        private static float[] Espeak(string text, string voice)
        {
            string wav = Path.GetTempFileName();
            // Text goes in through standard input and each argument is added separately, so
            // nothing needs quoting.
            var start = new ProcessStartInfo("espeak-ng") { RedirectStandardInput = true };
            foreach (string arg in new[] { "-v", voice, "-w", wav, "--stdin" })
                start.ArgumentList.Add(arg);
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(text);
                // Closing stdin ends the text; espeak-ng reading with --stdin waits until then.
                process.StandardInput.Close();
                process.WaitForExit();
            }
            float[] samples = WavReader.ReadMono(wav).Samples;
            File.Delete(wav);
            return samples;
        }

        /// <summary>
        /// Zero when the folder does not exist yet.
        /// </summary>
        private static int TempWavCount() => Directory.Exists(TempFolder) ? Directory.GetFiles(TempFolder, "*.wav").Length : 0;

        [Fact]
        public void PiperSpeaksEachTextAtTheEngineRateAndTheSpeakerChangesTheVoice()
        {
            SpeechClip hello = ExternalTts.SynthesizePiper("Hello.", PiperVoice(), PiperPath, -1);
            SpeechClip longer = ExternalTts.SynthesizePiper("Hello. This sentence is a good deal longer than the first one.", PiperVoice(), PiperPath, -1);
            SpeechClip speaker = ExternalTts.SynthesizePiper("Hello.", PiperVoice(), PiperPath, 3);

            // The clip keeps the engine's 22050 Hz rate, a longer text gives more than twice the
            // samples, and speaker 3 must sound different from -1.
            Assert.Equal(22050, hello.SampleRate);
            Assert.Contains(hello.Samples, s => Math.Abs(s) > 0.05f);
            Assert.True(longer.Samples.Length > 2 * hello.Samples.Length);
            Assert.NotEqual(hello.Samples, speaker.Samples);
        }

        [Fact]
        public void CoquiGetsTheTextAsOneUnchangedArgumentAndTheLanguageFlag()
        {
            // Quotes, escaped quotes and backslashes, including a trailing one, would change if
            // the text were split or re-escaped, so an exact sample match shows they pass as one
            // argument.
            const string text = "He said \"stop \\\"now\\\"\" and left \\ slowly \\";
            Assert.Equal(Espeak(text, "en"), ExternalTts.SynthesizeCoqui(text, CoquiVoice(), TtsPath, "", "", "").Samples);
            // With an empty language the output matches espeak-ng's en voice; with ko it matches
            // ko.
            Assert.Equal(Espeak("안녕하세요", "ko"), ExternalTts.SynthesizeCoqui("안녕하세요", CoquiVoice(), TtsPath, "", "ko", "").Samples);
        }

        [Fact]
        public void EachFailureThrowsItsExceptionAndLeavesNoTemporaryWav()
        {
            int before = TempWavCount();
            // A uniquely named folder keeps the bad model apart from other runs.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "PeakTTS-bad-" + Guid.NewGuid().ToString("N"))).FullName;
            string model = Path.Combine(folder, "bad.onnx");
            File.WriteAllText(model, "");

            // A voice of the other backend gives ArgumentException; a missing model, or a model
            // with no config beside it, gives FileNotFoundException; a blank engine path gives
            // InvalidOperationException.
            Assert.Throws<ArgumentException>(() => ExternalTts.SynthesizePiper("Hi", CoquiVoice(), PiperPath, -1));
            Assert.Throws<ArgumentException>(() => ExternalTts.SynthesizeCoqui("Hi", PiperVoice(), TtsPath, "", "", ""));
            Assert.Throws<FileNotFoundException>(() => ExternalTts.SynthesizePiper("Hi", PiperVoice(Path.Combine(folder, "missing.onnx")), PiperPath, -1));
            Assert.Throws<FileNotFoundException>(() => ExternalTts.SynthesizePiper("Hi", PiperVoice(model), PiperPath, -1));
            Assert.Throws<InvalidOperationException>(() => ExternalTts.SynthesizeCoqui("Hi", CoquiVoice(), " ", "", "", ""));

            // The config exists but names no language, so the engine exits non-zero.
            File.WriteAllText(model + ".json", "{}");
            var failed = Assert.Throws<InvalidOperationException>(() => ExternalTts.SynthesizePiper("Hi", PiperVoice(model), PiperPath, -1));
            Assert.Contains("Piper exited with code 1", failed.Message);
            // A successful run is included so the final count covers the normal path too.
            ExternalTts.SynthesizePiper("Hi", PiperVoice(), PiperPath, -1);

            // Every failing and succeeding call must leave the temp WAV count as it was.
            Assert.Equal(before, TempWavCount());
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Builds a minimal RIFF file at 16 kHz with the given format code, channel count and bits
        /// per sample, followed by the raw data.
        /// </summary>
        private static string WriteWav(short format, short channels, short bits, byte[] data)
        {
            string path = Path.GetTempFileName();
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write("RIFF".ToCharArray());
                // The RIFF size counts the 36 header bytes after this field plus the data.
                writer.Write(36 + data.Length);
                writer.Write("WAVEfmt ".ToCharArray());
                writer.Write(16);
                writer.Write(format);
                writer.Write(channels);
                writer.Write(16000);
                // Byte rate is rate times channels times bytes per sample; 16-bit stereo gives
                // 16000 × 2 × 2 = 64000.
                writer.Write(16000 * channels * bits / 8);
                writer.Write((short)(channels * bits / 8));
                writer.Write(bits);
                writer.Write("data".ToCharArray());
                writer.Write(data.Length);
                writer.Write(data);
            }
            return path;
        }

        [Fact]
        public void WavReaderAveragesChannelsReadsFloatsAndRejectsOtherFiles()
        {
            // Stereo frames (16384, 0) and (-8192, -8192) average to 8192 and -8192, which over
            // 32768 are 0.25 and -0.25.
            byte[] stereo = new short[] { 16384, 0, -8192, -8192 }.SelectMany(BitConverter.GetBytes).ToArray();
            SpeechClip mono = WavReader.ReadMono(WriteWav(1, 2, 16, stereo));
            Assert.Equal(16000, mono.SampleRate);
            Assert.Equal(new[] { 0.25f, -0.25f }, mono.Samples);

            // Format 3 marks 32-bit floats, which come back unchanged.
            byte[] floats = new[] { 0.5f, -0.125f }.SelectMany(BitConverter.GetBytes).ToArray();
            Assert.Equal(new[] { 0.5f, -0.125f }, WavReader.ReadMono(WriteWav(3, 1, 32, floats)).Samples);

            string text = Path.GetTempFileName();
            File.WriteAllText(text, "not a wave file");
            Assert.Throws<InvalidDataException>(() => WavReader.ReadMono(text));
        }
    }
}
