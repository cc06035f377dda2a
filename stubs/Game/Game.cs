// Stand-in for the game's code and the Photon Voice library it ships (one assembly here): the
// types and members that PeakTTS looks up by name, with plain behaviour. A voice's transmitted
// frames are kept in a queue that the host reads as what the other players receive. Methods that
// Harmony patches are NoInlining, so that callers compiled before the patch still reach it.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;

namespace Photon.Voice
{
    public class VoiceInfo
    {
        public int SamplingRate { get; set; }
        public int Channels { get; set; }
        /// <summary>Values per frame, all channels together.</summary>
        public int FrameSize { get; set; }
        public int FrameDurationUs { get; set; }
    }

    public struct DeviceInfo
    {
        public string id;
        public string name;
    }

    public class LocalVoiceFramed<T>
    {
        public LocalVoiceFramed(VoiceInfo info) { Info = info; }

        public VoiceInfo Info { get; }
        public bool TransmitEnabled { get; set; } = true;
        public bool PushDataAsyncReady => true;

        /// <summary>What the other players receive, frame by frame.</summary>
        public readonly ConcurrentQueue<T[]> Transmitted = new ConcurrentQueue<T[]>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PushData(T[] buf)
        {
            if (!TransmitEnabled) return;
            T[] frame = processFrame(buf);
            if (frame != null) Transmitted.Enqueue(frame);
        }

        /// <summary>Pushes on the calling thread (Photon queues the frame for its encoder thread).</summary>
        public void PushDataAsync(T[] buf) => PushData(buf);

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual T[] processFrame(T[] buf) => buf;
    }
}

namespace Photon.Voice.Unity
{
    public class Recorder
    {
        public enum InputSourceType { Microphone, AudioClip }

        private int _clipPosition;

        public object voice;
        public InputSourceType SourceType { get; set; }
        public AudioClip AudioClip { get; set; }
        public bool LoopAudioClip { get; set; }
        public int SamplingRate { get; set; } = 48000;
        public DeviceInfo MicrophoneDevice { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        /// <summary>
        /// One frame of capture: a microphone source pushes the host's frame (none when null); an
        /// AudioClip source pushes the clip's next frame, looping.
        /// </summary>
        public void Tick(float[] microphoneFrame)
        {
            if (!(voice is LocalVoiceFramed<float> framed)) return;
            if (SourceType == InputSourceType.Microphone)
            {
                if (microphoneFrame != null) framed.PushData(microphoneFrame);
                return;
            }
            if (AudioClip == null || (!LoopAudioClip && _clipPosition >= AudioClip.samples)) return;
            var frame = new float[framed.Info.FrameSize];
            AudioClip.GetData(frame, _clipPosition % AudioClip.samples);
            _clipPosition += frame.Length / AudioClip.channels;
            framed.PushData(frame);
        }
    }

    public class VoiceConnection
    {
        public Recorder PrimaryRecorder { get; set; }
    }
}

public static class VoiceClientHandler
{
    public static Recorder m_LocalRecorder;
    public static VoiceConnection m_VoiceConnection;
}

public class MicrophoneSetting
{
    /// <summary>The host's microphones.</summary>
    public static readonly List<DeviceInfo> Microphones = new List<DeviceInfo>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<DeviceInfo> GetChoices() => Microphones;
}

public class Character
{
    public bool IsLocal { get; set; }
}

public class AnimatedMouth
{
    public Character character;
    public float[] m_lastSentLocalBuffer;
    public float[] outgoingAudio;

    /// <summary>How far the mouth is open, from the loudest sample of the last buffer.</summary>
    public float amplitude;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        float peak = 0f;
        if (m_lastSentLocalBuffer != null)
            foreach (float sample in m_lastSentLocalBuffer) peak = Mathf.Max(peak, sample < 0f ? -sample : sample);
        amplitude = peak;
    }
}

public class GUIManager
{
    public static GUIManager instance;

    /// <summary>The game's own windows that are open (pause menu, chat and the like).</summary>
    public int openWindows;

    public bool windowBlockingInput { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWindowStatus()
    {
        windowBlockingInput = openWindows > 0;
    }
}
