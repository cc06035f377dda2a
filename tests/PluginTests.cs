/*
 * Drives the plugin end to end through the game host. It covers typing a line, the lines shown on
 * screen and language stepping saved to the config file. It also checks input blocking and the
 * notices for missing microphone frames, a missing voice and an engine failure.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Photon.Voice.Unity;
using PeakTTS;
using PeakTTS.Example;
using UnityEngine;
using Xunit;

namespace PeakTTS.Tests
{
    public class PluginTests : MixerTestBase
    {
        /// <summary>
        /// Any received sample above 0.05 in magnitude counts as speech, so silent frames do not.
        /// </summary>
        private static bool Spoke(GameHost host) => host.Received.Any(s => Math.Abs(s) > 0.05f);

        [Fact]
        public void ATypedLineIsSpokenIntoTheVoiceAndABlankLineSendsNothing()
        {
            using (var host = new GameHost())
            {
                // Whitespace-only input is ignored: nothing audible arrives and the screen still
                // shows just the header, with the voice model and Auto, and the input line.
                host.TypeLine("   ");
                // A condition that never holds makes RunUntil simply wait out its half-second
                // limit.
                host.RunUntil(() => false, 0.5);
                Assert.False(Spoke(host));
                Assert.Equal(new[] { "PeakTTS  en_US-stub-medium  Auto", "_" }, host.Screen());

                host.TypeLine("Hello there, how are you?");
                Assert.True(host.RunUntil(() => Spoke(host), 10));
            }
        }

        [Fact]
        public void KoreanGoesToTheVoiceWithKoreanAndUpStepsTheLanguage()
        {
            using (var host = new GameHost())
            {
                host.TypeLine("안녕하세요");
                // Hangul text in auto mode goes to the multilingual coqui voice with ko, although
                // the default voice is the en_US one.
                Assert.True(host.RunUntil(() => host.Screen().Contains("Speaking with coqui-multi (ko)"), 10));

                // Up steps backward through the list, so from Auto it lands on fi, and the choice
                // is written straight into the plugin's config file.
                host.Send(EventType.KeyDown, KeyCode.UpArrow);
                host.Frame();
                Assert.Equal("PeakTTS  en_US-stub-medium  Finnish (fi)", host.Screen()[0]);
                Assert.Contains("Language = fi", File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg")));
            }
        }

        [Fact]
        public void TheOpenBoxBlocksGameInputAndDoesNotOpenWhileTheGameBlocksIt()
        {
            using (var host = new GameHost())
            {
                var plugin = (Plugin)host.Plugin;
                // Opening the box sets the GUI's input-blocking flag, and Escape clears it.
                host.Send(EventType.KeyDown, GameHost.OpenKey);
                host.Frame();
                Assert.True(host.Gui.windowBlockingInput);

                host.Send(EventType.KeyDown, KeyCode.Escape);
                host.Frame();
                Assert.False(host.Gui.windowBlockingInput);

                // With another window reported open, the open key leaves the box closed.
                host.Gui.openWindows = 1;
                host.Frame();
                host.Send(EventType.KeyDown, GameHost.OpenKey);
                Assert.False(plugin.IsInputOpen);
            }
        }

        [Fact]
        public void WithoutMicrophoneFramesTheFallbackNoticeShowsAndTheSpeechIsSent()
        {
            using (var host = new GameHost(MicrophoneMode.None))
            {
                host.TypeLine("Hello there");
                // With no microphone pushes, speech still arrives; the notice is on screen one
                // frame after the queue drains.
                Assert.True(host.RunUntil(() => Spoke(host) && !TtsMixer.HasAudio, 10));
                host.Frame();
                Assert.Contains("No microphone frames; speech goes out on paced silent frames", host.Screen());
            }
        }

        [Fact]
        public void WithoutAnyVoiceAWarningShowsUntilMiclessIsChosen()
        {
            using (var host = new GameHost(MicrophoneMode.None))
            {
                // Clearing the local recorder and the primary voice leaves nothing to send
                // through, so the warning appears; picking the last device choice removes it on
                // the next frame.
                VoiceClientHandler.m_LocalRecorder = null;
                ForgetPrimaryVoice();
                host.TypeLine("Hello there");
                Func<bool> warned = () => host.Screen().Any(t => t.StartsWith("Speech is not being sent"));
                Assert.True(host.RunUntil(warned, 10));

                host.Recorder.MicrophoneDevice = new MicrophoneSetting().GetChoices().Last();
                host.Frame();
                Assert.False(warned());
            }
        }

        [Fact]
        public void AnEngineFailureShowsItsMessageInTheBox()
        {
            // An empty engine path reaches the box as the engine's own error message.
            using (var host = new GameHost(piperPath: ""))
            {
                host.TypeLine("Hello there");
                Assert.True(host.RunUntil(() => host.Screen().Contains("PiperPath is empty"), 10));
            }
        }
    }
}
