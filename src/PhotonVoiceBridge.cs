/*
 * Tracks the local Photon voice that carries microphone audio, records its frame format, and keeps
 * it fed with zero-filled frames when queued TTS audio is waiting but no real microphone frames
 * arrive. RefreshPrimaryVoice and ObservePush capture the voice and its format through reflection,
 * and ObservePush also notes each real push, which cancels any fallback. ServiceQueuedSpeech,
 * called repeatedly, allows a 100 ms grace period after audio is queued and after the last real
 * push, then starts one background worker. That worker calls PushDataAsync at the frame rate while
 * TransmitEnabled is forced on. TryGetFormat gives callers the stored format and a sample rate
 * derived from actual buffer lengths, and all shared state except one thread-local flag sits
 * behind Sync.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Threading;
using UnityEngine;

namespace PeakTTS
{
    internal static class PhotonVoiceBridge
    {
        /// <summary>
        /// Guards every static field below except the ThreadStatic flag; reflection writes and
        /// logging are mostly done after releasing it.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// The voice frames are pushed to; it and the format fields are only stored together once
        /// they pass validation.
        /// </summary>
        private static object _primaryVoice;
        private static int _sampleRate;
        private static int _channels;
        private static int _frameSize;
        private static int _frameDurationUs;
        private static Type _sampleType;
        private static System.Reflection.MethodInfo _pushDataAsync;
        private static System.Reflection.PropertyInfo _pushDataAsyncReady;
        /// <summary>
        /// These three record which voice EnableSyntheticTransmit touched and whether it actually
        /// flipped TransmitEnabled from false, so StopSyntheticTransmit reverts only its own
        /// change.
        /// </summary>
        private static object _syntheticTransmitVoice;
        private static System.Reflection.PropertyInfo _syntheticTransmitProperty;
        private static bool _syntheticTransmitChanged;

        /// <summary>
        /// Stopwatch timestamps where 0 means unset: last real push, when queued audio was first
        /// seen, and the earliest time a failed worker may be retried (two seconds later).
        /// </summary>
        private static long _lastRealPush;
        private static long _queueSeenAt;
        private static bool _loggedSyntheticPump;
        private static bool _loggedEffectiveRate;
        private static long _retryPumpAt;
        /// <summary>
        /// Thread-local, so only pushes made on the worker thread are flagged; a real push on
        /// another thread at the same moment still counts.
        /// </summary>
        [ThreadStatic] private static bool _insideSyntheticPush;

        private static Thread _fallbackThread;
        private static bool _fallbackStopRequested;
        /// <summary>
        /// Set by StopFallbackWorker to cut short the worker's waits; as an AutoResetEvent it stays
        /// signalled until the next WaitOne consumes it.
        /// </summary>
        private static readonly AutoResetEvent FallbackWake = new AutoResetEvent(false);

        /// <summary>
        /// Snapshot taken under the lock so the worker never rereads fields a refresh may change;
        /// the worker instead exits when the primary voice reference changes.
        /// </summary>
        private sealed class FallbackSession
        {
            public object Voice;
            public System.Reflection.MethodInfo PushDataAsync;
            public System.Reflection.PropertyInfo PushDataAsyncReady;
            public Type SampleType;
            public int FrameSize;
            public int FrameDurationUs;
        }

        /// <summary>
        /// Looks up the game's recorder, takes its "voice" field, and reads the format from its
        /// Info. If FrameDurationUs is missing it is derived, e.g. 48000 Hz, 1 channel, 960 values
        /// gives 20000 µs. An invalid result leaves the previous primary voice untouched.
        /// </summary>
        public static void RefreshPrimaryVoice()
        {
            object recorder = null;
            int sampleRate = 0;
            int channels = 0;
            int frameSize = 0;
            int frameDurationUs = 0;
            System.Reflection.MethodInfo push = null;
            System.Reflection.PropertyInfo ready = null;
            Type sampleType = null;

            try
            {
                object existing = FindExistingRecorder();

                recorder = existing == null
                    ? null
                    : AccessTools.Field(existing.GetType(), "voice")?.GetValue(existing);

                object info = recorder == null
                    ? null
                    : AccessTools.Property(recorder.GetType(), "Info")?.GetValue(recorder, null);

                if (info != null)
                {
                    sampleRate = ReadIntProperty(info, "SamplingRate");
                    channels = ReadIntProperty(info, "Channels");
                    frameSize = ReadIntProperty(info, "FrameSize");
                    frameDurationUs = ReadIntProperty(info, "FrameDurationUs");
                    if (frameDurationUs <= 0)
                        frameDurationUs = CalculateFrameDurationUs(sampleRate, channels, frameSize);
                }

                if (recorder != null)
                {
                    // Only float or short frames get a push method; any other sample type leaves
                    // push null, so ServiceQueuedSpeech does nothing for that voice.
                    sampleType = FindSampleType(recorder.GetType());
                    if (sampleType == typeof(float) || sampleType == typeof(short))
                    {
                        push = recorder.GetType().GetMethod(
                            "PushDataAsync",
                            System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.NonPublic |
                            System.Reflection.BindingFlags.Public,
                            null,
                            new[] { sampleType.MakeArrayType() },
                            null);
                        ready = AccessTools.Property(recorder.GetType(), "PushDataAsyncReady");
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.LogSource?.LogDebug("Primary voice refresh failed: " + ex.Message);
            }

            // FrameSize must hold a whole number of samples per channel: 960 values with 2
            // channels passes, 961 does not.
            bool valid = recorder != null
                && sampleRate > 0
                && channels > 0
                && frameSize >= channels
                && frameSize % channels == 0
                && frameDurationUs > 0;

            bool changed = false;

            lock (Sync)
            {
                // Returning here keeps the earlier primary voice when the lookup failed or the
                // format is incomplete.
                if (!valid)
                    return;

                changed = _primaryVoice != recorder ||
                          _sampleRate != sampleRate ||
                          _channels != channels ||
                          _frameSize != frameSize ||
                          _frameDurationUs != frameDurationUs;

                bool newPrimary = !ReferenceEquals(_primaryVoice, recorder);

                _primaryVoice = recorder;
                _sampleRate = sampleRate;
                _channels = channels;
                _frameSize = frameSize;
                _frameDurationUs = frameDurationUs;
                _sampleType = sampleType;
                _pushDataAsync = push;
                _pushDataAsyncReady = ready;

                // Timing and logging state resets only when the voice instance changes; a format
                // change on the same voice keeps it.
                if (newPrimary)
                {
                    _lastRealPush = 0;
                    _queueSeenAt = 0;
                    _loggedSyntheticPump = false;
                    _loggedEffectiveRate = false;
                    _retryPumpAt = 0;
                }
            }

            if (changed)
            {
                Plugin.LogSource?.LogInfo(
                    "Primary encoder format: " + sampleRate + " Hz, " +
                    channels + " channels, " + frameSize + " values per frame, " +
                    (frameDurationUs / 1000.0).ToString("0.###") + " ms");
            }
        }

        /// <summary>
        /// A real push means microphone frames are flowing, so the warning is cleared, the worker
        /// stopped and the transmit override reverted. A voice not yet known is captured first, and
        /// becomes primary only if its format passes the checks.
        /// </summary>
        public static void ObservePush(object voice)
        {
            // The worker's own pushes come back through here; returning keeps them from stopping
            // the worker that made them.
            if (_insideSyntheticPush)
                return;

            Plugin.ClearVoiceTransportWarning();
            StopFallbackWorker();
            StopSyntheticTransmit();

            bool known = false;

            lock (Sync)
            {
                if (ReferenceEquals(_primaryVoice, voice))
                {
                    _lastRealPush = System.Diagnostics.Stopwatch.GetTimestamp();
                    known = true;
                }
            }

            if (!known)
            {
                RefreshFromObservedVoice(voice);
                lock (Sync)
                {
                    if (ReferenceEquals(_primaryVoice, voice))
                        _lastRealPush = System.Diagnostics.Stopwatch.GetTimestamp();
                }
            }
        }

        public static void ServiceQueuedSpeech()
        {
            // With nothing queued, or without the patches, everything is stopped and the queue
            // timestamp cleared so the next queue gets a fresh grace period.
            if (!TtsMixer.HasAudio || !PhotonVoicePatches.IsInstalled)
            {
                StopFallbackWorker();
                StopSyntheticTransmit();
                lock (Sync)
                {
                    _queueSeenAt = 0;
                    _loggedSyntheticPump = false;
                }
                return;
            }

            FallbackSession fallback = null;
            bool speakerActive = false;
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            // One tenth of a second, the grace period in ticks.
            long graceTicks = System.Diagnostics.Stopwatch.Frequency / 10;

            lock (Sync)
            {
                if (_primaryVoice == null || _pushDataAsync == null || _sampleType == null)
                    return;

                if (_queueSeenAt == 0)
                    _queueSeenAt = now;

                // Waits while audio was queued under 100 ms ago or a real push happened in the
                // last 100 ms. Example: queue first seen at 0 ms, a real push at 90 ms; calls
                // before 190 ms keep waiting, a later call starts the worker.
                if (now - _queueSeenAt < graceTicks ||
                    (_lastRealPush != 0 && now - _lastRealPush < graceTicks))
                {
                    speakerActive = true;
                }
                else if (now >= _retryPumpAt && (_fallbackThread == null || !_fallbackThread.IsAlive))
                {
                    fallback = new FallbackSession
                    {
                        Voice = _primaryVoice,
                        PushDataAsync = _pushDataAsync,
                        PushDataAsyncReady = _pushDataAsyncReady,
                        SampleType = _sampleType,
                        FrameSize = _frameSize,
                        FrameDurationUs = _frameDurationUs
                    };
                }
            }

            // Stopping and starting happen after the lock is released.
            if (speakerActive)
                StopFallbackWorker();

            if (fallback != null)
                StartFallbackWorker(fallback);
        }

        /// <summary>
        /// Checks the slot again under the lock because another caller may have started a worker
        /// since the snapshot. The thread is registered in _fallbackThread before it runs, so
        /// concurrent callers see the slot as taken.
        /// </summary>
        private static void StartFallbackWorker(FallbackSession session)
        {
            if (session == null ||
                session.Voice == null ||
                session.PushDataAsync == null ||
                session.SampleType == null ||
                session.FrameSize <= 0 ||
                session.FrameDurationUs <= 0)
            {
                return;
            }

            Thread worker;

            lock (Sync)
            {
                if (_fallbackThread != null && _fallbackThread.IsAlive)
                    return;

                _fallbackStopRequested = false;
                worker = new Thread(() => RunFallbackWorker(session));
                worker.IsBackground = true;
                worker.Name = "PeakTTS Photon fallback";
                _fallbackThread = worker;
            }

            try
            {
                // TransmitEnabled is forced on before the thread starts; if either step throws,
                // the slot is freed, retries wait two seconds and the override is reverted.
                EnableSyntheticTransmit(session.Voice);
                worker.Start();
            }
            catch (Exception ex)
            {
                lock (Sync)
                {
                    if (ReferenceEquals(_fallbackThread, worker))
                        _fallbackThread = null;
                    _retryPumpAt = System.Diagnostics.Stopwatch.GetTimestamp() +
                                   System.Diagnostics.Stopwatch.Frequency * 2;
                }
                StopSyntheticTransmit();
                Plugin.LogSource?.LogError("Could not start recorder fallback: " + ex);
            }
        }

        /// <summary>
        /// Pushes one new frame per frame period, keeping the deadline as a fractional tick count
        /// so rounding does not drift. Example: Stopwatch frequency 10,000,000 and 20000 µs frames
        /// give 200,000 ticks per frame.
        /// </summary>
        private static void RunFallbackWorker(FallbackSession session)
        {
            Thread currentThread = Thread.CurrentThread;
            double ticksPerFrame = System.Diagnostics.Stopwatch.Frequency *
                                   (session.FrameDurationUs / 1000000.0);
            double deadline = System.Diagnostics.Stopwatch.GetTimestamp();

            try
            {
                // A running worker clears the retry delay; the start message and notification
                // appear once until the voice changes or the queue empties.
                lock (Sync)
                {
                    _retryPumpAt = 0;
                    if (!_loggedSyntheticPump)
                    {
                        _loggedSyntheticPump = true;
                        Plugin.LogSource?.LogInfo(
                            "Started paced recorder fallback because no microphone frames were arriving");
                        Plugin.NotifyVoiceFallback(PhotonVoicePatches.IsMiclessModeActive);
                    }
                }

                // The loop ends when the queue empties, a stop is requested, the primary voice
                // changes or the wait is aborted.
                while (TtsMixer.HasAudio)
                {
                    lock (Sync)
                    {
                        if (_fallbackStopRequested || !ReferenceEquals(_primaryVoice, session.Voice))
                            break;
                    }

                    if (!WaitForFallbackDeadline(deadline))
                        break;

                    // While the voice reports not ready, it waits 1 ms and resets the deadline to
                    // now, so frames missed while blocked are not pushed in a burst afterwards.
                    if (session.PushDataAsyncReady != null &&
                        !Convert.ToBoolean(session.PushDataAsyncReady.GetValue(session.Voice, null)))
                    {
                        FallbackWake.WaitOne(1);
                        deadline = System.Diagnostics.Stopwatch.GetTimestamp();
                        continue;
                    }

                    try
                    {
                        _insideSyntheticPush = true;
                        // Array.CreateInstance returns a zero-filled array of the voice's sample
                        // type.
                        Array frame = Array.CreateInstance(session.SampleType, session.FrameSize);
                        session.PushDataAsync.Invoke(session.Voice, new object[] { frame });
                    }
                    finally
                    {
                        _insideSyntheticPush = false;
                    }

                    // Falling more than a frame behind drops the backlog. Example: deadline
                    // 1,000,000 becomes 1,200,000; with now at 1,500,000 that is below 1,300,000,
                    // so the deadline jumps to 1,700,000.
                    deadline += ticksPerFrame;
                    long now = System.Diagnostics.Stopwatch.GetTimestamp();
                    if (deadline < now - ticksPerFrame)
                        deadline = now + ticksPerFrame;
                }
            }
            catch (Exception ex)
            {
                // Failures inside PushDataAsync arrive wrapped by MethodInfo.Invoke, so the inner
                // exception is logged.
                Exception actual = ex is System.Reflection.TargetInvocationException && ex.InnerException != null
                    ? ex.InnerException
                    : ex;
                lock (Sync)
                {
                    _retryPumpAt = System.Diagnostics.Stopwatch.GetTimestamp() +
                                   System.Diagnostics.Stopwatch.Frequency * 2;
                }
                Plugin.LogSource?.LogError("Recorder fallback failed: " + actual);
            }
            finally
            {
                _insideSyntheticPush = false;
                // Frees the slot only if this thread still owns it, leaving any newer worker's
                // registration alone.
                lock (Sync)
                {
                    if (ReferenceEquals(_fallbackThread, currentThread))
                    {
                        _fallbackThread = null;
                        _fallbackStopRequested = false;
                    }
                }
                // Turns transmission back off only if EnableSyntheticTransmit was the one that
                // turned it on, and only while no newer worker holds the slot.
                StopSyntheticTransmit(currentThread);
            }
        }

        /// <summary>
        /// Returns true once the deadline passes and false when a stop is requested. It sleeps in
        /// slices of at most 10 ms so the stop flag is rechecked; with 3.7 ms left it waits 3 ms,
        /// then yields until the remaining 0.7 ms pass.
        /// </summary>
        private static bool WaitForFallbackDeadline(double deadline)
        {
            while (true)
            {
                lock (Sync)
                {
                    if (_fallbackStopRequested)
                        return false;
                }

                double ticks = deadline - System.Diagnostics.Stopwatch.GetTimestamp();
                if (ticks <= 0)
                    return true;

                int delayMs = (int)(ticks * 1000 / System.Diagnostics.Stopwatch.Frequency);
                if (delayMs <= 0)
                    Thread.Yield();
                else
                    FallbackWake.WaitOne(Math.Min(delayMs, 10));
            }
        }

        /// <summary>
        /// Only sets the flag and signals; it does not join, and the worker clears its own slot on
        /// exit.
        /// </summary>
        private static void StopFallbackWorker()
        {
            bool signal = false;

            lock (Sync)
            {
                if (_fallbackThread != null)
                {
                    _fallbackStopRequested = true;
                    signal = true;
                }
            }

            if (signal)
                FallbackWake.Set();
        }

        /// <summary>
        /// Same format checks as RefreshPrimaryVoice, but applied to the voice seen pushing, and a
        /// push method is also required. Any change of voice or format makes this voice primary and
        /// resets the retry, queue and logging state.
        /// </summary>
        private static void RefreshFromObservedVoice(object voice)
        {
            if (voice == null)
                return;

            try
            {
                object info = AccessTools.Property(voice.GetType(), "Info")?.GetValue(voice, null);
                if (info == null)
                    return;

                int sampleRate = ReadIntProperty(info, "SamplingRate");
                int channels = ReadIntProperty(info, "Channels");
                int frameSize = ReadIntProperty(info, "FrameSize");
                int frameDurationUs = ReadIntProperty(info, "FrameDurationUs");

                if (frameDurationUs <= 0)
                    frameDurationUs = CalculateFrameDurationUs(sampleRate, channels, frameSize);

                Type sampleType = FindSampleType(voice.GetType());
                if ((sampleType != typeof(float) && sampleType != typeof(short)) ||
                    sampleRate <= 0 || channels <= 0 || frameSize < channels || frameSize % channels != 0 ||
                    frameDurationUs <= 0)
                {
                    return;
                }

                System.Reflection.MethodInfo push = voice.GetType().GetMethod(
                    "PushDataAsync",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Public,
                    null,
                    new[] { sampleType.MakeArrayType() },
                    null);

                if (push == null)
                    return;

                bool changed;
                lock (Sync)
                {
                    changed = _primaryVoice != voice ||
                              _sampleRate != sampleRate ||
                              _channels != channels ||
                              _frameSize != frameSize ||
                              _frameDurationUs != frameDurationUs;

                    _primaryVoice = voice;
                    _sampleRate = sampleRate;
                    _channels = channels;
                    _frameSize = frameSize;
                    _frameDurationUs = frameDurationUs;
                    _sampleType = sampleType;
                    _pushDataAsync = push;
                    // May be null, in which case the worker pushes without a readiness check.
                    _pushDataAsyncReady = AccessTools.Property(voice.GetType(), "PushDataAsyncReady");

                    if (changed)
                    {
                        _queueSeenAt = 0;
                        _loggedSyntheticPump = false;
                        _loggedEffectiveRate = false;
                        _retryPumpAt = 0;
                    }
                }

                if (changed)
                {
                    Plugin.LogSource?.LogInfo(
                        "Captured active Photon voice: " + sampleRate + " Hz, " +
                        channels + " channels, " + frameSize + " values per frame, " +
                        (frameDurationUs / 1000.0).ToString("0.###") + " ms");
                }
            }
            catch (Exception ex)
            {
                Plugin.LogSource?.LogDebug("Observed Photon voice capture failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the static m_LocalRecorder of VoiceClientHandler, falling back to PrimaryRecorder
        /// on its static m_VoiceConnection; returns null when the type or both values are missing.
        /// </summary>
        private static object FindExistingRecorder()
        {
            Type handlerType = AccessTools.TypeByName("VoiceClientHandler");
            if (handlerType == null)
                return null;

            object recorder = AccessTools.Field(handlerType, "m_LocalRecorder")?.GetValue(null);
            if (recorder != null)
                return recorder;

            object connection = AccessTools.Field(handlerType, "m_VoiceConnection")?.GetValue(null);
            return connection == null
                ? null
                : AccessTools.Property(connection.GetType(), "PrimaryRecorder")?.GetValue(connection, null);
        }

        /// <summary>
        /// Does nothing if this voice is already overridden; otherwise any earlier override is
        /// reverted first. If TransmitEnabled was already on, changed stays false and stopping
        /// later leaves it on.
        /// </summary>
        private static void EnableSyntheticTransmit(object voice)
        {
            if (voice == null)
                return;

            lock (Sync)
            {
                if (ReferenceEquals(_syntheticTransmitVoice, voice))
                    return;
            }

            StopSyntheticTransmit();

            try
            {
                System.Reflection.PropertyInfo property = AccessTools.Property(voice.GetType(), "TransmitEnabled");
                // Without a readable and writable property nothing is recorded, and the worker
                // still runs.
                if (property == null || !property.CanRead || !property.CanWrite)
                    return;

                bool changed = !Convert.ToBoolean(property.GetValue(voice, null));
                if (changed)
                    property.SetValue(voice, true, null);

                lock (Sync)
                {
                    _syntheticTransmitVoice = voice;
                    _syntheticTransmitProperty = property;
                    _syntheticTransmitChanged = changed;
                }
            }
            catch (Exception ex)
            {
                Plugin.LogSource?.LogDebug("Synthetic transmit override failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Takes and clears the record under the lock, then writes the property outside it; errors
        /// while switching transmission off are ignored.
        /// </summary>
        private static void StopSyntheticTransmit(Thread endingWorker = null)
        {
            object voice;
            System.Reflection.PropertyInfo property;
            bool changed;

            lock (Sync)
            {
                // An ending worker leaves the override to a newer worker that already took over.
                if (endingWorker != null && _fallbackThread != null && !ReferenceEquals(_fallbackThread, endingWorker))
                    return;

                voice = _syntheticTransmitVoice;
                property = _syntheticTransmitProperty;
                changed = _syntheticTransmitChanged;
                _syntheticTransmitVoice = null;
                _syntheticTransmitProperty = null;
                _syntheticTransmitChanged = false;
            }

            if (!changed || voice == null || property == null)
                return;

            try
            {
                if (Convert.ToBoolean(property.GetValue(voice, null)))
                    property.SetValue(voice, false, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks up the base types to a generic Photon.Voice type whose name starts with
        /// LocalVoiceFramed and has one type argument, and returns that argument. StartsWith is
        /// used because generic type names carry an arity suffix.
        /// </summary>
        private static Type FindSampleType(Type type)
        {
            for (; type != null; type = type.BaseType)
            {
                if (!type.IsGenericType)
                    continue;

                Type definition = type.GetGenericTypeDefinition();
                if (definition.Namespace == "Photon.Voice" &&
                    definition.Name.StartsWith("LocalVoiceFramed", StringComparison.Ordinal) &&
                    definition.GetGenericArguments().Length == 1)
                {
                    return type.GetGenericArguments()[0];
                }
            }

            return null;
        }

        public static bool IsPrimaryVoice(object voice)
        {
            lock (Sync)
                return _primaryVoice != null && ReferenceEquals(_primaryVoice, voice);
        }

        /// <summary>
        /// Returns whether the voice is primary; the out values hold the stored format either way,
        /// zeros if none was captured. For the primary voice the rate is derived from the buffer
        /// length: 480 mono values over 20000 µs give 24000 Hz, replacing a stored 48000.
        /// </summary>
        public static bool TryGetFormat(object voice, int bufferLength,
            out int sampleRate, out int channels, out int frameSize)
        {
            bool corrected = false;
            int configuredSampleRate = 0;
            int sourceFrameDurationUs = 0;
            bool primary = false;

            lock (Sync)
            {
                configuredSampleRate = _sampleRate;
                sampleRate = configuredSampleRate;
                channels = _channels;
                frameSize = _frameSize;
                sourceFrameDurationUs = _frameDurationUs;

                primary = _primaryVoice != null && ReferenceEquals(_primaryVoice, voice);
                if (primary && bufferLength > 0 && channels > 0 && sourceFrameDurationUs > 0)
                {
                    int exact = (int)Math.Round(
                        bufferLength * 1000000.0 / ((double)channels * sourceFrameDurationUs));
                    int snapped = SnapToVoiceRate(exact);
                    if (snapped > 0)
                        sampleRate = snapped;
                    // The correction is logged once per voice.
                    if (!_loggedEffectiveRate && sampleRate != configuredSampleRate)
                    {
                        _loggedEffectiveRate = true;
                        corrected = true;
                    }
                }
            }

            if (corrected)
            {
                Plugin.LogSource?.LogInfo(
                    "Outgoing PCM rate corrected: " +
                    bufferLength + " values over " +
                    (sourceFrameDurationUs / 1000.0).ToString("0.###") + " ms to " +
                    sampleRate + " Hz (VoiceInfo " + configuredSampleRate + " Hz)");
            }

            return primary;
        }

        /// <summary>
        /// Example: 1920 values, 2 channels at 48000 Hz give 20000 µs; any non-positive input gives
        /// 0, which the callers reject.
        /// </summary>
        private static int CalculateFrameDurationUs(int sampleRate, int channels, int frameSize)
        {
            if (sampleRate <= 0 || channels <= 0 || frameSize <= 0)
                return 0;

            return (int)Math.Round(frameSize * 1000000.0 / ((double)sampleRate * channels));
        }

        /// <summary>
        /// Picks the nearest common rate and accepts it within max(500, 5% of it): 47100 snaps to
        /// 48000. 20000 is 4000 from both 16000 and 24000, the first nearest, 16000, wins, and 4000
        /// exceeds its 800 tolerance, so 20000 is returned as is. Results outside 4000–96000 give
        /// 0, and the caller keeps the stored rate.
        /// </summary>
        private static int SnapToVoiceRate(int value)
        {
            int[] common = { 8000, 12000, 16000, 24000, 48000 };
            int best = 0;
            int distance = int.MaxValue;

            foreach (int candidate in common)
            {
                int delta = Math.Abs(value - candidate);
                if (delta < distance)
                {
                    best = candidate;
                    distance = delta;
                }
            }

            if (distance <= Math.Max(500, best / 20))
                return best;
            if (value < 4000 || value > 96000)
                return 0;
            return value;
        }

        /// <summary>
        /// A missing property reads as 0, which the format checks then reject.
        /// </summary>
        private static int ReadIntProperty(object value, string name)
        {
            System.Reflection.PropertyInfo property = AccessTools.Property(value.GetType(), name);
            return property == null ? 0 : Convert.ToInt32(property.GetValue(value, null));
        }
    }
}
