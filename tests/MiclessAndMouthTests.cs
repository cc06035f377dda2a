/*
 * Checks the mic-less choice that the microphone setting adds, and the mouth animation driven by
 * queued speech. Choosing mic-less swaps the recorder to a looping silent clip. Choosing a real
 * device or disposing the host restores the earlier microphone and clip. Speech moves only the
 * local character's mouth, and only while audio is being mixed.
 */
using System.Linq;
using Photon.Voice;
using Photon.Voice.Unity;
using PeakTTS;
using PeakTTS.Example;
using UnityEngine;
using Xunit;

namespace PeakTTS.Tests
{
    public class MiclessAndMouthTests : MixerTestBase
    {
        /// <summary>
        /// The device name and id both carry this string, which tells the mic-less entry apart from
        /// real microphones.
        /// </summary>
        private const string Micless = "PeakTTS Mic-less mode";

        [Fact]
        public void TheMiclessChoiceIsListedOnce()
        {
            using (new GameHost())
            {
                // A first listing is made so the second can show that repeated listing does not
                // add the entry twice.
                new MicrophoneSetting().GetChoices();
                var choices = new MicrophoneSetting().GetChoices();
                Assert.Single(choices, d => d.name == Micless && d.id == Micless);
                Assert.Contains(choices, d => d.name == "Built-in Microphone");
            }
        }

        [Fact]
        public void ChoosingMiclessSwitchesToASilentLoopingClipUntilARealDeviceOrShutdown()
        {
            var host = new GameHost();
            Recorder recorder = host.Recorder;
            // A distinct clip is set first so the test can check that it comes back once mic-less
            // mode ends.
            AudioClip microphoneClip = AudioClip.Create("previous", 10, 1, 48000, false);
            recorder.AudioClip = microphoneClip;
            DeviceInfo micless = new MicrophoneSetting().GetChoices().First(d => d.name == Micless);
            DeviceInfo microphone = new MicrophoneSetting().GetChoices().First(d => d.name != Micless);

            recorder.MicrophoneDevice = micless;
            AudioClip silence = recorder.AudioClip;
            // Choosing mic-less a second time must keep the same silent clip instead of building
            // another.
            recorder.MicrophoneDevice = micless;
            Assert.Equal(Recorder.InputSourceType.AudioClip, recorder.SourceType);
            Assert.True(recorder.LoopAudioClip);
            Assert.Same(silence, recorder.AudioClip);
            // At 48 kHz the clip holds 48000 samples, one second of silence.
            Assert.Equal(48000, silence.frequency);
            Assert.Equal(48000, silence.samples);

            recorder.MicrophoneDevice = microphone;
            Assert.Equal(Recorder.InputSourceType.Microphone, recorder.SourceType);
            Assert.Same(microphoneClip, recorder.AudioClip);
            Assert.False(recorder.LoopAudioClip);
            Assert.Equal(microphone.id, recorder.MicrophoneDevice.id);

            // A 96 kHz recorder rate does not carry over: the silent clip comes out at 24 kHz.
            recorder.SamplingRate = 96000;
            recorder.MicrophoneDevice = micless;
            Assert.Equal(24000, recorder.AudioClip.frequency);
            // Disposing the host must undo mic-less mode even without a device change, restoring
            // the microphone source, the earlier clip and non-looping playback.
            host.Dispose();
            Assert.Equal(Recorder.InputSourceType.Microphone, recorder.SourceType);
            Assert.Same(microphoneClip, recorder.AudioClip);
            Assert.False(recorder.LoopAudioClip);
        }

        [Fact]
        public void SpeechMovesTheLocalMouthOnlyWhileItIsMixed()
        {
            using (var host = new GameHost())
            {
                float[] gameBuffer = new float[128];
                // The remote mouth holds a game buffer so the test can see that speech leaves
                // non-local characters untouched.
                var remote = new AnimatedMouth { character = new Character { IsLocal = false }, m_lastSentLocalBuffer = gameBuffer };
                host.Frame();
                TtsMixer.Enqueue(Tone(0.5f, 0.5));
                host.Frame();
                remote.Update();
                // A 0.5 tone drives the local mouth amplitude past 0.25 within one frame.
                Assert.True(host.Mouth.amplitude > 0.25f);
                Assert.Same(gameBuffer, remote.m_lastSentLocalBuffer);

                // Once the queue drains, the next frame clears the local buffer and zeroes the
                // amplitude, so the mouth stops with the speech.
                Assert.True(host.RunUntil(() => !TtsMixer.HasAudio, 3));
                host.Frame();
                Assert.Null(host.Mouth.m_lastSentLocalBuffer);
                Assert.Equal(0f, host.Mouth.amplitude);
            }
        }
    }
}
