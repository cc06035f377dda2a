/*
 * Tracks one Photon voice object as the primary outgoing voice and reads its sample rate, channel
 * count, frame size, frame duration and PushDataAsync method by reflection. RefreshPrimaryVoice
 * finds that voice through the recorder, while ObservePush, called from the push hooks, can adopt
 * whichever voice is actually pushing. When TTS audio is queued but no real push has arrived for a
 * tenth of a second, ServiceQueuedSpeech pushes zero-filled frames at the frame interval and
 * temporarily forces TransmitEnabled on. Every shared field is read and written under Sync, except
 * the thread-static flag that marks the bridge's own pushes.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace PeakTTS
{
    internal static class PhotonVoiceBridge
    {
        /// <summary>
        /// Guards all the static fields below except the thread-static flag; reflection calls are
        /// made outside it wherever possible.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Together with the four format fields, the sample type and the push members, this is
        /// written in one lock block, so readers never see a voice paired with another voice's
        /// format.
        /// </summary>
        private static object _primaryVoice;
        private static int _sampleRate;
        private static int _channels;
        private static int _frameSize;
        private static int _frameDurationUs;
        private static Type _sampleType;
        private static MethodInfo _pushDataAsync;
        private static PropertyInfo _pushDataAsyncReady;
        private static object _syntheticTransmitVoice;
        private static PropertyInfo _syntheticTransmitProperty;
        /// <summary>
        /// True only when EnableSyntheticTransmit itself switched TransmitEnabled from false to
        /// true, so StopSyntheticTransmit only turns off what the bridge turned on.
        /// </summary>
        private static bool _syntheticTransmitChanged;
        /// <summary>
        /// Stopwatch timestamps, where zero means not yet set.
        /// </summary>
        private static long _lastRealPush;
        private static long _queueSeenAt;
        /// <summary>
        /// Kept as a double because the frame interval can be a fractional number of ticks; zero or
        /// below restarts the schedule at the current time.
        /// </summary>
        private static double _nextSyntheticFrameAt;
        private static bool _loggedSyntheticPump;
        private static bool _loggedEffectiveRate;
        /// <summary>
        /// After a failed synthetic push, pumping is held off until this timestamp, two seconds
        /// later.
        /// </summary>
        private static long _retryPumpAt;
        /// <summary>
        /// Set only while ServiceQueuedSpeech is pushing on this thread, so ObservePush ignores
        /// hook calls caused by the bridge's own frames.
        /// </summary>
        [ThreadStatic] private static bool _insideSyntheticPush;

        public static void RefreshPrimaryVoice()
        {
            // Results are collected in locals without holding Sync; shared state is replaced only
            // after the whole set passes validation.
            object voice = null;
            var log = false;
            var rate = 0;
            var channels = 0;
            var frameSize = 0;
            var frameUs = 0;
            MethodInfo push = null;
            PropertyInfo ready = null;
            Type sampleType = null;

            try
            {
                var recorder = FindExistingRecorder();
                voice = recorder == null ? null : AccessTools.Field(recorder.GetType(), "voice")?.GetValue(recorder);
                var info = voice == null ? null : AccessTools.Property(voice.GetType(), "Info")?.GetValue(voice, null);
                if (info != null)
                {
                    rate = ReadIntProperty(info, "SamplingRate");
                    channels = ReadIntProperty(info, "Channels");
                    frameSize = ReadIntProperty(info, "FrameSize");
                    frameUs = ReadIntProperty(info, "FrameDurationUs");
                    // Falls back to a computed duration, for example 960 values at 48000 Hz mono
                    // gives 20000 us.
                    if (frameUs <= 0) frameUs = CalculateFrameDurationUs(rate, channels, frameSize);
                }

                if (voice != null)
                {
                    sampleType = FindSampleType(voice.GetType());
                    // Only float and short voices get push members; any other sample type leaves
                    // push null, and ServiceQueuedSpeech then never pumps that voice.
                    if (sampleType == typeof(float) || sampleType == typeof(short))
                    {
                        push = voice.GetType().GetMethod(
                            "PushDataAsync",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                            null,
                            new[] { sampleType.MakeArrayType() },
                            null);
                        ready = AccessTools.Property(voice.GetType(), "PushDataAsyncReady");
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.LogSource?.LogDebug("Primary voice refresh failed: " + ex.Message);
            }

            // frameSize must be a whole number of channel groups, for example 960 with 2 channels
            // passes and 961 fails; a failed lookup leaves the previous primary voice in place.
            var valid = voice != null && rate > 0 && channels > 0 && frameSize >= channels &&
                        frameSize % channels == 0 && frameUs > 0;
            if (!valid) return;

            lock (Sync)
            {
                var replaced = _primaryVoice != voice ||
                               _sampleRate != rate ||
                               _channels != channels ||
                               _frameSize != frameSize ||
                               _frameDurationUs != frameUs;
                // Timing and one-time log flags reset only when the voice object changes, so a
                // format change on the same voice keeps its schedule.
                var voiceChanged = _primaryVoice != voice;
                _primaryVoice = voice;
                _sampleRate = rate;
                _channels = channels;
                _frameSize = frameSize;
                _frameDurationUs = frameUs;
                _sampleType = sampleType;
                _pushDataAsync = push;
                _pushDataAsyncReady = ready;
                if (voiceChanged)
                {
                    _lastRealPush = 0;
                    _queueSeenAt = 0;
                    _nextSyntheticFrameAt = 0;
                    _loggedSyntheticPump = false;
                    _loggedEffectiveRate = false;
                    _retryPumpAt = 0;
                }

                // The decision to log is made inside the lock, but the log is written after it is
                // released.
                log = replaced;
            }

            if (log)
            {
                Plugin.LogSource?.LogInfo(
                    $"Primary encoder format: {rate} Hz, " +
                    $"{channels} channels, {frameSize} values per frame, " +
                    $"{frameUs / 1000.0:0.###} ms");
            }
        }

        public static void ObservePush(object voice)
        {
            // Frames pushed by ServiceQueuedSpeech on this thread are not real input and must not
            // delay pumping.
            if (_insideSyntheticPush) return;
            // Any real push ends the synthetic transmit override and restores TransmitEnabled if
            // the bridge had turned it on.
            StopSyntheticTransmit();
            var primary = false;
            lock (Sync)
            {
                // A real push on the primary voice stamps its time, which keeps synthetic pumping
                // off for the debounce window, and resets the pump schedule.
                if (_primaryVoice == voice)
                {
                    _lastRealPush = System.Diagnostics.Stopwatch.GetTimestamp();
                    _nextSyntheticFrameAt = 0;
                    primary = true;
                }
            }

            if (!primary)
            {
                // A push from another voice may replace the primary voice; the check is repeated
                // because the refresh returns early on invalid formats and leaves the old primary.
                RefreshFromObservedVoice(voice);
                lock (Sync)
                {
                    if (_primaryVoice == voice)
                    {
                        _lastRealPush = System.Diagnostics.Stopwatch.GetTimestamp();
                        _nextSyntheticFrameAt = 0;
                    }
                }
            }
        }

        public static void ServiceQueuedSpeech()
        {
            // With no queued audio or incomplete hooks, any override ends and the queue timer
            // clears, so the next speech starts a fresh debounce.
            if (!TtsMixer.HasAudio || !PhotonVoicePatches.IsInstalled)
            {
                StopSyntheticTransmit();
                lock (Sync)
                {
                    _queueSeenAt = 0;
                    _nextSyntheticFrameAt = 0;
                    _loggedSyntheticPump = false;
                }

                return;
            }

            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            // One tenth of a second in Stopwatch ticks.
            var debounce = System.Diagnostics.Stopwatch.Frequency / 10;
            object voice;
            MethodInfo push;
            PropertyInfo ready;
            Type sampleType;
            int rate;
            int channels;
            int frameSize;
            int frameUs;
            lock (Sync)
            {
                if (_primaryVoice == null || _pushDataAsync == null || _sampleType == null) return;
                // Pumping needs audio queued for at least the debounce and no real push within it;
                // for example, a real push 0.05 s ago blocks pumping for another 0.05 s.
                if (_queueSeenAt == 0) _queueSeenAt = now;
                if (now - _queueSeenAt < debounce || _lastRealPush != 0 && now - _lastRealPush < debounce)
                {
                    // Clearing the schedule makes pumping start fresh instead of catching up on
                    // the frames skipped while real input was flowing.
                    _nextSyntheticFrameAt = 0;
                    return;
                }

                if (now < _retryPumpAt) return;

                // A snapshot is taken so reflection calls below run without holding Sync.
                voice = _primaryVoice;
                push = _pushDataAsync;
                ready = _pushDataAsyncReady;
                sampleType = _sampleType;
                rate = _sampleRate;
                channels = _channels;
                frameSize = _frameSize;
                frameUs = _frameDurationUs;
            }

            if (voice == null || rate <= 0 || channels <= 0 || frameSize <= 0) return;
            // Interval in ticks, for example 20000 us with a 10,000,000 Hz Stopwatch gives 200000
            // ticks; if that is under one tick, it is recomputed from frameSize / (rate *
            // channels).
            var interval = System.Diagnostics.Stopwatch.Frequency * (frameUs / 1000000.0);
            if (interval < 1) interval = System.Diagnostics.Stopwatch.Frequency * ((double)frameSize / (rate * channels));
            if (interval < 1) return;

            lock (Sync)
            {
                // The first synthetic frame is due immediately.
                if (_nextSyntheticFrameAt <= 0) _nextSyntheticFrameAt = now;
                if (now < _nextSyntheticFrameAt) return;
            }

            try
            {
                _insideSyntheticPush = true;
                // When PushDataAsyncReady reports false, this call pushes nothing and sets no
                // backoff; finally still clears the flag.
                if (ready != null && !Convert.ToBoolean(ready.GetValue(voice, null))) return;
                // Returns at once if the override is already held for this voice.
                EnableSyntheticTransmit(voice);
                // Caps catch-up at two frames per call when the service runs late.
                const int maxFramesPerService = 2;
                var frames = 0;
                while (frames < maxFramesPerService && TtsMixer.HasAudio)
                {
                    lock (Sync)
                    {
                        now = System.Diagnostics.Stopwatch.GetTimestamp();
                        // Stops if another thread replaced the primary voice or the next frame is
                        // not yet due.
                        if (_primaryVoice != voice || now < _nextSyntheticFrameAt) break;
                    }

                    // A new array of frameSize zero values in the voice's own sample type, so it
                    // matches the PushDataAsync overload found earlier.
                    var pcm = Array.CreateInstance(sampleType, frameSize);
                    push.Invoke(voice, new object[] { pcm });
                    frames++;
                    // Advancing by one interval instead of to now keeps a steady frame cadence
                    // between calls.
                    lock (Sync) _nextSyntheticFrameAt += interval;
                }

                if (frames > 0)
                {
                    lock (Sync)
                    {
                        now = System.Diagnostics.Stopwatch.GetTimestamp();
                        // If the schedule lags by more than one interval, it jumps to one interval
                        // from now instead of bursting the backlog.
                        if (_nextSyntheticFrameAt < now - interval) _nextSyntheticFrameAt = now + interval;
                        _retryPumpAt = 0;
                        if (!_loggedSyntheticPump)
                        {
                            _loggedSyntheticPump = true;
                            Plugin.LogSource?.LogInfo("Started recorder fallback because no microphone frames were arriving");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure blocks pumping for two seconds.
                lock (Sync)
                    _retryPumpAt = System.Diagnostics.Stopwatch.GetTimestamp() +
                                   System.Diagnostics.Stopwatch.Frequency * 2;
                // Reflection wraps exceptions thrown by PushDataAsync in
                // TargetInvocationException, so the inner one is logged.
                var inner = ex is TargetInvocationException && ex.InnerException != null
                    ? ex.InnerException
                    : ex;
                Plugin.LogSource?.LogError($"Recorder fallback failed: {inner}");
            }
            finally
            {
                _insideSyntheticPush = false;
            }
        }

        /// <summary>
        /// Adopts a voice seen pushing; it also requires PushDataAsync to exist and resets timing
        /// on any voice or format change, not only a voice change.
        /// </summary>
        private static void RefreshFromObservedVoice(object voice)
        {
            if (voice == null) return;
            try
            {
                var info = AccessTools.Property(voice.GetType(), "Info")?.GetValue(voice, null);
                if (info == null) return;
                var rate = ReadIntProperty(info, "SamplingRate");
                var channels = ReadIntProperty(info, "Channels");
                var frameSize = ReadIntProperty(info, "FrameSize");
                var frameUs = ReadIntProperty(info, "FrameDurationUs");
                if (frameUs <= 0) frameUs = CalculateFrameDurationUs(rate, channels, frameSize);
                var sampleType = FindSampleType(voice.GetType());
                // Same validity rules as RefreshPrimaryVoice, plus a supported sample type.
                if (sampleType != typeof(float) && sampleType != typeof(short) ||
                    rate <= 0 || channels <= 0 || frameSize < channels || frameSize % channels != 0 || frameUs <= 0)
                {
                    return;
                }

                var push = voice.GetType().GetMethod(
                    "PushDataAsync",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new[] { sampleType.MakeArrayType() },
                    null);
                if (push == null) return;
                bool replaced;
                lock (Sync)
                {
                    replaced = _primaryVoice != voice ||
                               _sampleRate != rate ||
                               _channels != channels ||
                               _frameSize != frameSize ||
                               _frameDurationUs != frameUs;
                    _primaryVoice = voice;
                    _sampleRate = rate;
                    _channels = channels;
                    _frameSize = frameSize;
                    _frameDurationUs = frameUs;
                    _sampleType = sampleType;
                    _pushDataAsync = push;
                    _pushDataAsyncReady = AccessTools.Property(voice.GetType(), "PushDataAsyncReady");
                    // _lastRealPush is left alone here because ObservePush stamps it right after a
                    // successful adoption.
                    if (replaced)
                    {
                        _queueSeenAt = 0;
                        _nextSyntheticFrameAt = 0;
                        _loggedSyntheticPump = false;
                        _loggedEffectiveRate = false;
                        _retryPumpAt = 0;
                    }
                }

                if (replaced)
                {
                    Plugin.LogSource?.LogInfo(
                        $"Captured active Photon voice: {rate} Hz, " +
                        $"{channels} channel(s), {frameSize} values per frame, " +
                        $"{frameUs / 1000.0:0.###} ms");
                }
            }
            catch (Exception ex)
            {
                Plugin.LogSource?.LogDebug("Observed Photon voice capture failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads VoiceClientHandler's static m_LocalRecorder first, then the PrimaryRecorder of its
        /// static m_VoiceConnection; returns null when the type or both values are missing.
        /// </summary>
        private static object FindExistingRecorder()
        {
            var handler = AccessTools.TypeByName("VoiceClientHandler");
            if (handler == null) return null;
            var recorder = AccessTools.Field(handler, "m_LocalRecorder")?.GetValue(null);
            if (recorder != null) return recorder;
            var connection = AccessTools.Field(handler, "m_VoiceConnection")?.GetValue(null);
            return connection == null
                ? null
                : AccessTools.Property(connection.GetType(), "PrimaryRecorder")?.GetValue(connection, null);
        }

        private static void EnableSyntheticTransmit(object voice)
        {
            if (voice == null) return;
            lock (Sync)
            {
                // Already holding the override for this voice.
                if (_syntheticTransmitVoice == voice) return;
            }

            // An override held for a different voice is undone before this one is taken.
            StopSyntheticTransmit();

            try
            {
                var transmit = AccessTools.Property(voice.GetType(), "TransmitEnabled");
                if (transmit == null || !transmit.CanRead || !transmit.CanWrite) return;
                // If TransmitEnabled was already on, the voice is still recorded so later calls
                // return early, but StopSyntheticTransmit will leave the setting unchanged.
                var changed = !Convert.ToBoolean(transmit.GetValue(voice, null));
                if (changed) transmit.SetValue(voice, true, null);
                lock (Sync)
                {
                    _syntheticTransmitVoice = voice;
                    _syntheticTransmitProperty = transmit;
                    _syntheticTransmitChanged = changed;
                }
            }
            catch (Exception ex)
            {
                Plugin.LogSource?.LogDebug("Transmit override failed: " + ex.Message);
            }
        }

        private static void StopSyntheticTransmit()
        {
            object voice;
            PropertyInfo transmit;
            bool changed;
            // State is cleared under the lock before the property is restored, so only one caller
            // can perform the restore.
            lock (Sync)
            {
                voice = _syntheticTransmitVoice;
                transmit = _syntheticTransmitProperty;
                changed = _syntheticTransmitChanged;
                _syntheticTransmitVoice = null;
                _syntheticTransmitProperty = null;
                _syntheticTransmitChanged = false;
            }

            if (!changed || voice == null || transmit == null) return;
            try
            {
                // Turns transmit off only if it is still on; errors during the restore are
                // ignored.
                if (Convert.ToBoolean(transmit.GetValue(voice, null))) transmit.SetValue(voice, false, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks the base types to find a closed Photon.Voice LocalVoiceFramed generic with one
        /// argument and returns that argument, for example float for a subclass of
        /// LocalVoiceFramed&lt;float&gt;; returns null if none is found.
        /// </summary>
        private static Type FindSampleType(Type type)
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                if (!current.IsGenericType) continue;
                var definition = current.GetGenericTypeDefinition();
                if (definition.Namespace == "Photon.Voice" &&
                    definition.Name.StartsWith("LocalVoiceFramed", StringComparison.Ordinal) &&
                    definition.GetGenericArguments().Length == 1)
                {
                    return current.GetGenericArguments()[0];
                }
            }

            return null;
        }

        public static bool IsPrimaryVoice(object voice)
        {
            lock (Sync) return _primaryVoice != null && _primaryVoice == voice;
        }

        /// <summary>
        /// Returns whether voice is the primary voice and outputs the stored format, with
        /// sampleRate replaced by the rate the actual buffer length implies; channels and frameSize
        /// are never corrected.
        /// </summary>
        public static bool TryGetFormat(object voice, int bufferLength, out int sampleRate, out int channels,
            out int frameSize)
        {
            var correctedLog = false;
            int configured;
            int frameUs;
            bool primary;
            lock (Sync)
            {
                configured = _sampleRate;
                sampleRate = configured;
                channels = _channels;
                frameSize = _frameSize;
                frameUs = _frameDurationUs;
                primary = _primaryVoice != null && _primaryVoice == voice;
                if (primary && bufferLength > 0 && channels > 0 && frameUs > 0)
                {
                    // For example, 1920 values over 2 channels and 20000 us give 48000; 640 mono
                    // values over 20000 us give 32000, which is kept as it is.
                    var effective = SnapToVoiceRate(
                        (int)Math.Round(bufferLength * 1000000.0 / (channels * (double)frameUs)));
                    if (effective > 0) sampleRate = effective;
                    // A correction is logged only once per voice, because the flag resets only
                    // when the voice or format is replaced.
                    if (!_loggedEffectiveRate && sampleRate != configured)
                    {
                        _loggedEffectiveRate = true;
                        correctedLog = true;
                    }
                }
            }

            if (correctedLog)
            {
                Plugin.LogSource?.LogInfo(
                    "Outgoing PCM rate corrected: " +
                    $"{bufferLength} values over {frameUs / 1000.0:0.###} ms to " +
                    $"{sampleRate} Hz (VoiceInfo {configured} Hz)");
            }

            return primary;
        }

        /// <summary>
        /// Rounds to whole microseconds and returns 0 on any non-positive input, which the validity
        /// checks then reject.
        /// </summary>
        private static int CalculateFrameDurationUs(int sampleRate, int channels, int frameSize)
        {
            if (sampleRate <= 0 || channels <= 0 || frameSize <= 0) return 0;
            return (int)Math.Round(frameSize * 1000000.0 / (sampleRate * (double)channels));
        }

        /// <summary>
        /// Snaps to the nearest standard rate when within 5% of it, but at least 500 Hz, for
        /// example 47900 becomes 48000, while 22050 stays 22050 because it is 1950 from 24000;
        /// values outside 4000 to 96000 return 0, so TryGetFormat keeps the configured rate. Ties
        /// go to the lower candidate.
        /// </summary>
        private static int SnapToVoiceRate(int value)
        {
            var candidates = new[] { 8000, 12000, 16000, 24000, 48000 };
            var best = 0;
            var distance = int.MaxValue;
            foreach (var candidate in candidates)
            {
                var delta = Math.Abs(value - candidate);
                if (delta < distance)
                {
                    best = candidate;
                    distance = delta;
                }
            }

            if (distance <= Math.Max(500, best / 20)) return best;
            return value >= 4000 && value <= 96000 ? value : 0;
        }

        /// <summary>
        /// A missing property reads as 0, which fails every validity check above.
        /// </summary>
        private static int ReadIntProperty(object value, string name)
        {
            var property = AccessTools.Property(value.GetType(), name);
            return property == null ? 0 : Convert.ToInt32(property.GetValue(value, null));
        }
    }
}
