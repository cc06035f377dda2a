// The mod loader's and the game's part, played on the stand-ins in stubs/: the game's objects as
// the plugin finds them, the loader's start of the plugin, and the frames that the engine runs.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using Photon.Voice;
using Photon.Voice.Unity;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PeakTTS.Example
{
    public enum MicrophoneMode { Microphone, None, Micless }

    public sealed class GameHost : IDisposable
    {
        /// <summary>The plugin's default key for its box.</summary>
        public const KeyCode OpenKey = KeyCode.F8;

        public readonly MicrophoneMode Mode;
        public readonly GUIManager Gui = new GUIManager();
        public readonly Recorder Recorder = new Recorder();
        public readonly LocalVoiceFramed<float> Voice = new LocalVoiceFramed<float>(new VoiceInfo { SamplingRate = 48000, Channels = 1, FrameSize = 960, FrameDurationUs = 20000 });
        public readonly AnimatedMouth Mouth = new AnimatedMouth { character = new Character { IsLocal = true } };
        /// <summary>What the other players heard, at 48 kHz.</summary>
        public readonly List<float> Received = new List<float>();
        public readonly GameObject PluginObject;
        public readonly MonoBehaviour Plugin;
        public TMP_FontAsset Font;
        private readonly string _configFolder;

        public GameHost(MicrophoneMode mode = MicrophoneMode.Microphone, bool withFont = true, string piperPath = null)
        {
            Mode = mode;
            GUIManager.instance = Gui;
            Recorder.voice = Voice;
            VoiceClientHandler.m_LocalRecorder = Recorder;
            MicrophoneSetting.Microphones.Clear();
            MicrophoneSetting.Microphones.Add(new DeviceInfo { id = "mic-0", name = "Built-in Microphone" });
            if (withFont)
                AddFont();

            // The user has pointed the plugin's settings at the engines and voices in stubs/.
            Type pluginType = Assembly.Load("PeakTTS").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            Paths.ConfigPath = _configFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "PeakTTS-host-" + Guid.NewGuid().ToString("N"))).FullName;
            string stubs = StubsFolder();
            File.WriteAllText(Path.Combine(Paths.ConfigPath, pluginType.GetCustomAttribute<BepInPlugin>().GUID + ".cfg"),
                "[Piper]\nPiperPath = " + (piperPath ?? Path.Combine(stubs, "piper")) +
                "\n[Coqui]\nCoquiTtsPath = " + Path.Combine(stubs, "tts") +
                "\n[General]\nVoicesFolder = " + Path.Combine(stubs, "voices") + "\n");

            PluginObject = new GameObject("BepInEx_Manager");
            Plugin = (MonoBehaviour)PluginObject.AddComponent(pluginType);
            if (mode == MicrophoneMode.Micless)
                Recorder.MicrophoneDevice = new MicrophoneSetting().GetChoices().First(d => d.name.Contains("Mic-less"));
        }

        public static string StubsFolder()
        {
            for (string dir = AppContext.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
                if (Directory.Exists(Path.Combine(dir, "stubs", "voices")))
                    return Path.Combine(dir, "stubs");
            throw new DirectoryNotFoundException("stubs/ was not found above " + AppContext.BaseDirectory);
        }

        /// <summary>The game's font asset, with the outline, underlay and glow of its own material.</summary>
        public void AddFont()
        {
            var material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "DarumaDropOne SDF Material" };
            foreach (string property in new[] { "_FaceDilate", "_OutlineWidth", "_OutlineSoftness", "_UnderlayOffsetX", "_UnderlayDilate", "_GlowOuter" })
                material.SetFloat(property, 0.3f);
            material.SetColor("_FaceColor", new Color(1f, 0.9f, 0.6f, 1f));
            material.SetColor("_OutlineColor", new Color(0.2f, 0.1f, 0f, 1f));
            material.EnableKeyword("OUTLINE_ON");
            material.EnableKeyword("UNDERLAY_ON");
            Font = new TMP_FontAsset { name = "DarumaDropOne-Regular SDF", material = material };
        }

        /// <summary>One frame: the game's window status, the plugin's Update and GUI, 20 ms of capture, the mouth.</summary>
        public void Frame()
        {
            Gui.UpdateWindowStatus();
            PluginObject.SendMessage("Update");
            Send(EventType.Layout);
            Send(EventType.Repaint);
            if (Mode == MicrophoneMode.Microphone)
                Recorder.Tick(new float[960]);
            else if (Mode == MicrophoneMode.Micless)
                Recorder.Tick(null);
            Mouth.Update();
            while (Voice.Transmitted.TryDequeue(out float[] frame))
                Received.AddRange(frame);
            Thread.Sleep(20);
        }

        /// <summary>Runs frames until the condition holds, or false after the timeout.</summary>
        public bool RunUntil(Func<bool> condition, double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds)
                    return false;
                Frame();
            }
            return true;
        }

        public void Send(EventType type, KeyCode key = KeyCode.None, char character = '\0')
        {
            Event.current = new Event { type = type, keyCode = key, character = character };
            PluginObject.SendMessage("OnGUI");
        }

        /// <summary>Opens the box, types the text and presses Enter, as a user would.</summary>
        public void TypeLine(string text)
        {
            Send(EventType.KeyDown, OpenKey);
            foreach (char c in text)
                Send(EventType.KeyDown, KeyCode.None, c);
            Send(EventType.KeyDown, KeyCode.Return);
        }

        /// <summary>The visible texts on the canvas, in slot order.</summary>
        public string[] Screen()
        {
            return Resources.FindObjectsOfTypeAll(typeof(TextMeshProUGUI)).Cast<TextMeshProUGUI>()
                .Where(t => t.gameObject.activeSelf && t.color.a > 0.01f).Select(t => t.text).ToArray();
        }

        public void Dispose()
        {
            Object.Destroy(PluginObject);
            Object.Destroy(Font?.material);
            Object.Destroy(Font);
            if (Directory.Exists(_configFolder))
                Directory.Delete(_configFolder, true);
        }
    }
}
