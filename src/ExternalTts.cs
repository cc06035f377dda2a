/*
 * Runs an external text-to-speech program as a child process and turns the WAV file it writes into
 * a SpeechClip. SynthesizePiper and SynthesizeCoqui first check the voice and the tool path. Each
 * then builds a command line with QuoteArg, points the tool at a fresh temp WAV path and hands a
 * ProcessStartInfo from CreateProcess to RunProcess. RunProcess feeds optional standard input,
 * collects output and throws on a nonzero exit code. The WAV is read with WavReader.ReadMono, and
 * the temp file is deleted in a finally block whether or not synthesis succeeded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace PeakTTS
{
    internal static class ExternalTts
    {
        /// <summary>
        /// The text goes to Piper on standard input, not on the command line. A speakerId below
        /// zero leaves out the --speaker flag.
        /// </summary>
        public static SpeechClip SynthesizePiper(string text, VoiceOption voice, string piperPath, int speakerId)
        {
            if (voice == null || voice.Backend != VoiceBackend.Piper)
                throw new ArgumentException("A Piper voice is required", "voice");
            if (!File.Exists(voice.ModelPath))
                throw new FileNotFoundException("Piper .onnx model was not found", voice.ModelPath);
            if (!File.Exists(voice.ConfigPath))
                throw new FileNotFoundException("Piper model config (.onnx.json) was not found", voice.ConfigPath);
            if (string.IsNullOrWhiteSpace(piperPath))
                throw new InvalidOperationException("PiperPath is empty");

            // Each call gets its own GUID-named file, so concurrent syntheses do not write to the
            // same output path.
            string wavPath = TempWavPath();
            try
            {
                StringBuilder args = new StringBuilder();
                args.Append("--model ").Append(QuoteArg(voice.ModelPath));
                args.Append(" --output_file ").Append(QuoteArg(wavPath));
                if (speakerId >= 0)
                    args.Append(" --speaker ").Append(speakerId);

                var psi = CreateProcess(piperPath, args.ToString(), Path.GetDirectoryName(voice.ModelPath));
                // Setting this is what makes RunProcess write the text to stdin; CreateProcess
                // leaves it off, which is why the Coqui path sends nothing on stdin.
                psi.RedirectStandardInput = true;
                RunProcess(psi, text ?? string.Empty, "Piper");
                if (!File.Exists(wavPath))
                    throw new FileNotFoundException("Piper did not produce a WAV file", wavPath);

                // ReadMono runs before the finally block deletes the file.
                return WavReader.ReadMono(wavPath);
            }
            finally
            {
                TryDelete(wavPath);
            }
        }

        /// <summary>
        /// Unlike Piper, Coqui receives the text as a quoted --text argument and nothing on stdin.
        /// A blank speaker, language or speakerWav drops the matching flag.
        /// </summary>
        public static SpeechClip SynthesizeCoqui(string text, VoiceOption voice, string coquiTtsPath, string speaker, string language, string speakerWav)
        {
            if (voice == null || voice.Backend != VoiceBackend.Coqui)
                throw new ArgumentException("A Coqui voice is required", "voice");
            if (!File.Exists(voice.ModelPath))
                throw new FileNotFoundException("Coqui .pth model was not found", voice.ModelPath);
            if (!File.Exists(voice.ConfigPath))
                throw new FileNotFoundException("Coqui model config (config.json) was not found", voice.ConfigPath);
            if (string.IsNullOrWhiteSpace(coquiTtsPath))
                throw new InvalidOperationException("CoquiTtsPath is empty");

            string wavPath = TempWavPath();
            try
            {
                StringBuilder args = new StringBuilder();
                args.Append("--text ").Append(QuoteArg(text ?? string.Empty));
                args.Append(" --model_path ").Append(QuoteArg(voice.ModelPath));
                args.Append(" --config_path ").Append(QuoteArg(voice.ConfigPath));
                args.Append(" --out_path ").Append(QuoteArg(wavPath));
                if (!string.IsNullOrWhiteSpace(speaker))
                    args.Append(" --speaker_idx ").Append(QuoteArg(speaker));
                if (!string.IsNullOrWhiteSpace(language))
                    args.Append(" --language_idx ").Append(QuoteArg(language));
                // A relative reference WAV is taken relative to the model's folder: ref.wav with
                // model D:\v\m.pth becomes D:\v\ref.wav.
                string resolvedSpeakerWav = ResolveOptionalPath(speakerWav, Path.GetDirectoryName(voice.ModelPath));
                if (!string.IsNullOrWhiteSpace(resolvedSpeakerWav))
                    args.Append(" --speaker_wav ").Append(QuoteArg(resolvedSpeakerWav));

                var psi = CreateProcess(coquiTtsPath, args.ToString(), Path.GetDirectoryName(voice.ModelPath));
                RunProcess(psi, null, "Coqui TTS");
                if (!File.Exists(wavPath))
                    throw new FileNotFoundException("Coqui TTS did not produce a WAV file", wavPath);

                return WavReader.ReadMono(wavPath);
            }
            finally
            {
                TryDelete(wavPath);
            }
        }

        /// <summary>
        /// Reads stdout and stderr asynchronously into buffers so neither pipe can fill and stall
        /// the child. It writes standardInput plus a newline only when stdin was redirected, then
        /// closes stdin to mark end of input. It waits with no timeout, and a nonzero exit code
        /// throws with stderr followed by stdout in the message.
        /// </summary>
        private static void RunProcess(ProcessStartInfo psi, string standardInput, string label)
        {
            StringBuilder stdout = new StringBuilder();
            StringBuilder stderr = new StringBuilder();
            using (var process = new Process { StartInfo = psi })
            {
                process.OutputDataReceived += (_, e) => { if (e.Data != null) stdout.AppendLine(e.Data); };
                process.ErrorDataReceived += (_, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };
                if (!process.Start())
                    throw new InvalidOperationException("Could not start " + label);
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (psi.RedirectStandardInput)
                {
                    process.StandardInput.Write(standardInput ?? string.Empty);
                    process.StandardInput.WriteLine();
                    process.StandardInput.Close();
                }

                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"{label} exited with code {process.ExitCode}: {stderr}\n{stdout}");
            }
        }

        /// <summary>
        /// UseShellExecute must be false for stream redirection to work. A blank working directory,
        /// as from a model path with no folder, falls back to the current directory.
        /// </summary>
        private static ProcessStartInfo CreateProcess(string executable, string arguments, string workingDirectory)
        {
            return new ProcessStartInfo
            {
                FileName = executable,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = string.IsNullOrWhiteSpace(workingDirectory) ? Environment.CurrentDirectory : workingDirectory
            };
        }

        /// <summary>
        /// Creates the PeakTTS subfolder of the temp directory on demand; CreateDirectory does
        /// nothing when it already exists.
        /// </summary>
        private static string TempWavPath()
        {
            string dir = Path.Combine(Path.GetTempPath(), "PeakTTS");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, Guid.NewGuid().ToString("N") + ".wav");
        }

        /// <summary>
        /// Blank input yields an empty string, which the caller treats as no value; rooted paths
        /// pass through unchanged.
        /// </summary>
        private static string ResolveOptionalPath(string value, string baseDirectory)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;
            if (Path.IsPathRooted(value))
                return value;
            return Path.Combine(baseDirectory ?? Environment.CurrentDirectory, value);
        }

        /// <summary>CreateProcess-style quoting. It intentionally preserves spaces in paths.</summary>
        private static string QuoteArg(string value)
        {
            // Null becomes an empty quoted argument. An empty string also falls through to the
            // quoting path below and yields the same two quotes.
            if (value == null)
                return "\"\"";
            // Values with no whitespace or double quote are returned bare.
            if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
                return value;

            StringBuilder sb = new StringBuilder();
            sb.Append('"');
            // Backslashes are counted, not written, until the next character shows whether they
            // precede a quote.
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Backslashes before a quote are doubled and one more escapes the quote
                    // itself, so a"b becomes "a\"b".
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                    backslashes = 0;
                    continue;
                }
                if (backslashes > 0)
                {
                    sb.Append('\\', backslashes);
                    backslashes = 0;
                }
                sb.Append(c);
            }
            // Trailing backslashes are doubled so they do not escape the closing quote: C:\My Dir\
            // becomes "C:\My Dir\\".
            if (backslashes > 0)
                sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        private static void TryDelete(string path)
        {
            // Errors are swallowed so cleanup inside a finally block does not replace an exception
            // already in flight.
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
