/*
 * Checks how queued speech is mixed into Photon Voice frames. Speech must be resampled into float
 * frames and into short stereo frames, and sent while transmit is off. With no microphone frames a
 * paced worker sends it instead. Frames of another size and second processing passes must be left
 * alone. Tones at 0.5 are counted by samples above 0.25, so a second of speech at 48 kHz should
 * give about 48000, within one 960-sample frame.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Photon.Voice;
using PeakTTS;
using PeakTTS.Example;
using Xunit;

namespace PeakTTS.Tests
{
    public class VoiceMixTests : MixerTestBase
    {
        /// <summary>
        /// The log line written when the worker takes over; the paced test expects it exactly once.
        /// </summary>
        private const string FallbackNotice = "No microphone frames; speech goes out on paced silent frames";

        /// <summary>A voice whose processing runs the processor twice on one push.</summary>
        private sealed class TwoPassVoice : LocalVoiceFramed<float>
        {
            public TwoPassVoice(VoiceInfo info) : base(info) { }
            /// <summary>
            /// Running the base processor on its own output shows whether the mixer adds speech
            /// again on a second pass.
            /// </summary>
            protected override float[] processFrame(float[] buf) => base.processFrame(base.processFrame(buf));
        }

        [Fact]
        public void QueuedSpeechIsResampledIntoFloatFramesAndIntoBothChannelsOfShortFrames()
        {
            using (var host = new GameHost())
            {
                host.Frame();
                TtsMixer.Enqueue(Tone(0.5f, 1.0));
                Assert.True(host.RunUntil(() => !TtsMixer.HasAudio, 5));
                host.Frame();
                Assert.InRange(host.Received.Count(s => s > 0.25f), 48000 - 960, 48000 + 960);

                // A 24 kHz stereo voice of shorts gets 960 values per frame, 480 per channel.
                var stereo = new LocalVoiceFramed<short>(new VoiceInfo { SamplingRate = 24000, Channels = 2, FrameSize = 960, FrameDurationUs = 20000 });
                host.Recorder.voice = stereo;
                host.Frame();
                TtsMixer.Enqueue(Tone(0.5f, 0.1));
                stereo.PushData(new short[960]);
                Assert.True(stereo.Transmitted.TryDequeue(out short[] frame));
                // 0.5 as 16-bit is about 16384, so every value in both channels must land in
                // 16000–16500.
                Assert.All(frame, v => Assert.InRange(v, 16000, 16500));

                // VoiceInfo says 48 kHz, but 480 values per 20 ms frame carry 24 kHz.
                var halfRate = new LocalVoiceFramed<float>(new VoiceInfo { SamplingRate = 48000, Channels = 1, FrameSize = 480, FrameDurationUs = 20000 });
                host.Recorder.voice = halfRate;
                host.Frame();
                Drain();
                TtsMixer.Enqueue(Tone(0.5f, 0.1));
                int sent = 0;
                // 0.1 s at 24 kHz is 2400 samples, five 480-value frames, so 20 pushes leave ample
                // room.
                for (int i = 0; i < 20 && TtsMixer.HasAudio; i++)
                {
                    halfRate.PushData(new float[480]);
                    Assert.True(halfRate.Transmitted.TryDequeue(out float[] half));
                    sent += half.Count(s => s > 0.25f);
                }
                // About 2400 loud values must come out, within one frame.
                Assert.InRange(sent, 2400 - 480, 2400 + 480);
            }
        }

        [Fact]
        public void QueuedSpeechIsSentWhileTransmitIsOffAndNothingElseIs()
        {
            using (var host = new GameHost())
            {
                // With transmit off and nothing queued, frames carry nothing.
                host.Voice.TransmitEnabled = false;
                host.Frame();
                host.Frame();
                Assert.Empty(host.Received);

                TtsMixer.Enqueue(Tone(0.5f, 0.2));
                host.Frame();
                // One frame carries 960 loud samples of the tone, and transmit stays off.
                Assert.Equal(960, host.Received.Count(s => s > 0.25f));
                Assert.False(host.Voice.TransmitEnabled);
            }
        }

        [Fact]
        public void WithoutMicrophoneFramesAPacedWorkerSendsTheSpeechUntilTheQueueDrainsOrAMicrophonePushes()
        {
            using (var log = new LogCapture())
            using (var host = new GameHost(MicrophoneMode.None))
            {
                host.Voice.TransmitEnabled = false;
                host.Frame();
                TtsMixer.Enqueue(Tone(0.5f, 1.0));
                bool transmitting = false;
                var clock = Stopwatch.StartNew();
                // The worker turns transmit on while sending, spreads one second of speech over at
                // least 0.9 s, then turns it off after the queue drains.
                Assert.True(host.RunUntil(() => (transmitting |= host.Voice.TransmitEnabled) && !TtsMixer.HasAudio, 5));
                Assert.True(clock.Elapsed.TotalSeconds > 0.9);
                Assert.True(host.RunUntil(() => !host.Voice.TransmitEnabled, 1));
                Assert.InRange(host.Received.Count(s => s > 0.25f), 48000 - 960, 48000 + 960);
                Assert.Equal(1, log.Count(FallbackNotice));

                TtsMixer.Enqueue(Tone(0.5f, 5.0));
                Assert.True(host.RunUntil(() => host.Voice.TransmitEnabled, 2));
                // A real microphone push stops the worker at once: transmit goes off and no frames
                // are added between the two later counts.
                host.Recorder.Tick(new float[960]);
                Assert.False(host.Voice.TransmitEnabled);
                Thread.Sleep(20);
                int sent = host.Voice.Transmitted.Count;
                Thread.Sleep(60);
                Assert.Equal(sent, host.Voice.Transmitted.Count);
            }
        }

        [Fact]
        public void AFrameOfAnotherSizeIsLeftAloneAndASecondPassIsNotMixedAgain()
        {
            using (var host = new GameHost(MicrophoneMode.None))
            {
                host.Frame();
                TtsMixer.Enqueue(Tone(0.5f, 1.0));
                // A 480-value frame on the 960-sample voice stays all zero although speech is
                // queued.
                host.Voice.PushData(new float[480]);
                Assert.True(host.Voice.Transmitted.TryDequeue(out float[] odd));
                Assert.All(odd, s => Assert.Equal(0f, s));

                // The two-pass voice reuses the host voice's info so its frame size matches.
                var twoPass = new TwoPassVoice(host.Voice.Info);
                host.Recorder.voice = twoPass;
                host.Frame();
                twoPass.PushData(new float[960]);
                Assert.True(twoPass.Transmitted.TryDequeue(out float[] frame));
                // After two passes each value is 0.5 to three decimals, not 1.0, so the speech was
                // mixed only once.
                Assert.All(frame, s => Assert.Equal(0.5f, s, 3));
            }
        }
    }
}
