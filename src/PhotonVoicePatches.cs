/*
 * Installs Harmony patches so that text-to-speech PCM from TtsMixer is mixed into Photon Voice's
 * outgoing frames, drives the local character's mouth animation, and can run the recorder from a
 * silent looping clip through an extra microphone choice. Install can be called again and again:
 * each part checks its own flag or the patched-type set, so a later call installs only what is
 * still missing. During a send, the PushData prefix and finalizer open and close a per-thread push
 * scope. The processFrame postfix mixes TTS into one complete frame per scope. Mic-less recorder
 * state is shared under MiclessSync between the device-setter prefix and shutdown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PeakTTS;

internal static class PhotonVoicePatches
{
    /// <summary>
    /// Held for the whole of Install, so the install flags and PatchedSampleTypes are not changed
    /// by two callers at once.
    /// </summary>
    private static readonly object InstallSync = new();
    /// <summary>
    /// Sample element types whose LocalVoiceFramed&lt;T&gt; was patched. A type is added only after
    /// both of its patches succeed, so a failed type is tried again on the next Install.
    /// </summary>
    private static readonly HashSet<Type> PatchedSampleTypes = new();
    /// <summary>
    /// A fixed all-zero buffer of 128 samples, the size Update pops per frame. It is stored as
    /// outgoingAudio when TTS stops, so no stale microphone frame follows.
    /// </summary>
    private static readonly float[] MouthSilence = new float[128];

    /// <summary>
    /// Snapshot of the recorder's source settings taken before mic-less mode overwrote them, so
    /// RestoreMiclessRecorder can write them back to the same recorder.
    /// </summary>
    private sealed class MiclessRecorderState
    {
        public object Recorder;
        public PropertyInfo SourceTypeProperty;
        public object PreviousSourceType;
        public PropertyInfo AudioClipProperty;
        public object PreviousAudioClip;
        public PropertyInfo LoopAudioClipProperty;
        public bool PreviousLoopAudioClip;
    }

    public static bool IsInstalled
    {
        // True only after both the float and the short variant have been patched.
        get { lock (InstallSync) return PatchedSampleTypes.Count == 2; }
    }

    /// <summary>
    /// Returns how many sample types this call newly patched (0 to 2). It returns 0 when Photon
    /// Voice is not loaded yet or both are already done. The mic-less and mouth patches are
    /// attempted first on every call, whether or not Photon's voice type exists.
    /// </summary>
    public static int Install(Harmony harmony, ManualLogSource log)
    {
        lock (InstallSync)
        {
            InstallMiclessInputPatches(harmony, log);
            InstallMouthAnimationPatch(harmony, log);

            Type open = FindOpenVoiceType();
            if (open == null)
            {
                // Logged only once, so repeated retries do not flood the log.
                if (!_loggedWaitingForPhoton)
                {
                    _loggedWaitingForPhoton = true;
                    log.LogInfo("Photon Voice is not loaded yet; will retry safely");
                }
                return 0;
            }

            // Voice can be sent as float PCM, but other Photon implementations can use short.
            // Both are LocalVoiceFramed<T>, so one strictly typed closed-generic patch covers each
            // variant.
            return PatchSampleType(harmony, open, typeof(float), log) +
                   PatchSampleType(harmony, open, typeof(short), log);
        }
    }

    /// <summary>
    /// Written as both the id and the name of the injected device, and matched exactly by
    /// IsMiclessDevice.
    /// </summary>
    private const string MiclessDeviceName = "PeakTTS Mic-less mode";

    public static bool IsMiclessModeActive
    {
        // Non-null only between a successful EnableMiclessRecorder and the next
        // RestoreMiclessRecorder.
        get { lock (MiclessSync) return _miclessRecorder != null; }
    }

    /// <summary>
    /// Restores whichever recorder is in mic-less mode (null means any), then destroys the shared
    /// silence clip so the next enable builds a fresh one. Errors from Destroy are ignored.
    /// </summary>
    public static void ShutdownMiclessInput()
    {
        RestoreMiclessRecorder(null);

        lock (MiclessSync)
        {
            if (_miclessSilenceClip != null)
            {
                try { UnityEngine.Object.Destroy(_miclessSilenceClip); } catch { }
                _miclessSilenceClip = null;
            }
        }
    }

    private static void InstallMiclessInputPatches(Harmony harmony, ManualLogSource log)
    {
        try
        {
            // Each of the two patches has its own flag, so a retry installs only the one that
            // failed before.
            if (!_microphoneChoicesPatched)
            {
                // This is on Photon's authoritative device list, so it appears in both the
                // main-menu mic selector and Pause → Settings → Audio → Microphone.
                Type microphoneSetting = AccessTools.TypeByName("MicrophoneSetting");
                MethodInfo getChoices = microphoneSetting == null ? null : AccessTools.Method(microphoneSetting, "GetChoices");
                if (getChoices != null)
                {
                    harmony.Patch(getChoices, postfix: new HarmonyMethod(PatchMethod(nameof(MicrophoneChoicesPostfix))));
                    _microphoneChoicesPatched = true;
                }
            }

            if (!_recorderDevicePatched)
            {
                // Every microphone selection eventually reaches this setter. Intercepting it
                // covers saved settings at startup and immediate selections while in-game.
                Type recorder = AccessTools.TypeByName("Photon.Voice.Unity.Recorder");
                // GetSetMethod(true) also accepts a non-public setter. Only the setter is patched,
                // not the getter.
                MethodInfo setter = recorder == null ? null : AccessTools.Property(recorder, "MicrophoneDevice")?.GetSetMethod(true);
                if (setter != null)
                {
                    harmony.Patch(setter, prefix: new HarmonyMethod(PatchMethod(nameof(RecorderMicrophoneDevicePrefix))));
                    _recorderDevicePatched = true;
                }
            }

            // The warning repeats on each call while either patch is still missing.
            if (_microphoneChoicesPatched && _recorderDevicePatched)
                log.LogInfo($"Added microphone option: {MiclessDeviceName}");
            else
                log.LogWarning("Could not install the mic-less input selector yet; will retry");
        }
        catch (Exception e)
        {
            log.LogWarning($"Mic-less inputpatch failed: {e}");
        }
    }

    private static void InstallMouthAnimationPatch(Harmony harmony, ManualLogSource log)
    {
        // Returns without setting the flag when the type or any member is missing, so a later
        // Install tries again.
        if (_mouthAnimationPatched) return;
        try
        {
            Type animatedMouth = AccessTools.TypeByName("AnimatedMouth");
            if (animatedMouth == null) return;

            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            MethodInfo update = animatedMouth.GetMethod("Update", flags, null, Type.EmptyTypes, null);
            _mouthCharacterField = animatedMouth.GetField("character", flags);
            _mouthLocalBufferField = animatedMouth.GetField("m_lastSentLocalBuffer", flags);
            _mouthOutgoingAudioField = animatedMouth.GetField("outgoingAudio", flags);
            // IsLocal is looked up on the declared type of the character field, not on the runtime
            // type of the value.
            _characterIsLocalProperty = _mouthCharacterField?.FieldType.GetProperty("IsLocal", flags);
            if (update == null || _mouthCharacterField == null || _mouthLocalBufferField == null ||
                _mouthOutgoingAudioField == null || _characterIsLocalProperty == null) return;

            // Photon converts outgoingAudio and m_lastSentLocalBuffer into the character's
            // time-shifted runtime queue, then Update pops one 128-sample buffer per frame.
            // Supplying the TTS PCM before that pop drives the normal voice/mouth pitch and
            // volume path without creating another jaw controller.
            harmony.Patch(update, prefix: new HarmonyMethod(PatchMethod(nameof(AnimatedMouthUpdatePrefix))));
            _mouthAnimationPatched = true;
            log.LogInfo("Patched local mouth animation for TTS");
        }
        catch (Exception e)
        {
            log.LogWarning("Could not install the local mouth animation hook: " + e.Message);
        }
    }

    /// <summary>
    /// Runs before every AnimatedMouth.Update and only touches the local character. When TtsMixer
    /// has a mouth buffer, it overwrites m_lastSentLocalBuffer and remembers the instance and the
    /// buffer. When there is none, it clears the field only if it still holds the exact buffer
    /// injected last. If Photon has already put its own buffer there, the reference check fails and
    /// that buffer is left alone.
    /// </summary>
    private static void AnimatedMouthUpdatePrefix(object __instance)
    {
        try
        {
            if (__instance == null) return;
            object character = _mouthCharacterField.GetValue(__instance);
            if (character == null || !Convert.ToBoolean(_characterIsLocalProperty.GetValue(character, null))) return;

            if (TtsMixer.TryGetLatestMouthBuffer(out float[] buffer))
            {
                _mouthLocalBufferField.SetValue(__instance, buffer);
                _localMouthInstance = __instance;
                _lastInjectedMouthBuffer = buffer;
            }
            else if (_localMouthInstance == __instance &&
                     _mouthLocalBufferField.GetValue(__instance) == _lastInjectedMouthBuffer)
            {
                // Clear only our own buffer: Photon uses null as its "not speaking" marker.
                // Persist a local silent source too, so it doesn't pop another old mic frame
                // after clearing ours. Remote players continue through Photon's normal path.
                _mouthLocalBufferField.SetValue(__instance, null);
                _mouthOutgoingAudioField.SetValue(__instance, MouthSilence);
                _localMouthInstance = null;
                _lastInjectedMouthBuffer = null;
            }
        }
        catch (Exception e)
        {
            // Exchange returns the old value, which is 0 only on the first failure, so only that
            // failure is logged.
            if (Interlocked.Exchange(ref _loggedMouthAnimationError, 1) == 0)
                Plugin.LogSource?.LogWarning("Local TTS mouth animation failed: " + e.Message);
        }
    }

    private static void MicrophoneChoicesPostfix(object __result)
    {
        try
        {
            // Ignores results that are not IList. The existing-entry check keeps repeated
            // GetChoices calls from adding the option twice.
            if (!(__result is IList choices)) return;
            foreach (object existing in choices) if (IsMiclessDevice(existing)) return;

            Type resultType = __result.GetType();
            // Requires exactly one generic argument, as in List<T>. The new device is built with
            // T's default constructor. For a value type, the fields are written into the boxed
            // instance that is then added, so the values are kept.
            Type[] arguments = resultType.IsGenericType ? resultType.GetGenericArguments() : Type.EmptyTypes;
            if (arguments.Length != 1) return;

            // Photon's enum is the exact type used in the returned list, without depending
            // on the public enum name across supported Photon Voice versions.
            Type deviceType = arguments[0];
            object miclessDevice = Activator.CreateInstance(deviceType);
            FieldInfo id = AccessTools.Field(deviceType, "id");
            FieldInfo name = AccessTools.Field(deviceType, "name");
            if (id == null || name == null) return;

            id.SetValue(miclessDevice, MiclessDeviceName);
            name.SetValue(miclessDevice, MiclessDeviceName);
            choices.Add(miclessDevice);
        }
        catch (Exception e)
        {
            Plugin.LogSource?.LogWarning("Could not add the mic-less choice: " + e.Message);
        }
    }

    /// <summary>
    /// Returning false skips Photon's setter, so the mic-less pseudo-device never reaches Photon as
    /// a real device. Any other device first restores this recorder's earlier source and then lets
    /// the setter run. On an exception it restores as well and runs the original.
    /// </summary>
    private static bool RecorderMicrophoneDevicePrefix(object __instance, object __0)
    {
        if (__instance == null) return true;
        try
        {
            if (IsMiclessDevice(__0))
            {
                EnableMiclessRecorder(__instance);
                return false;
            }
            RestoreMiclessRecorder(__instance);
            return true;
        }
        catch (Exception e)
        {
            Plugin.LogSource?.LogError($"Could not switch mic-less input: {e}");
            RestoreMiclessRecorder(__instance);
            return true;
        }
    }

    /// <summary>
    /// Checks the IDString and Name properties, the id and name fields, and a plain string, because
    /// the setter argument and the list element can differ in type. Matching is ordinal and exact,
    /// and null gives false.
    /// </summary>
    private static bool IsMiclessDevice(object value)
    {
        if (value == null) return false;
        Type type = value.GetType();
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        var idProperty = type.GetProperty("IDString", flags)?.GetValue(value, null) as string;
        var nameProperty = type.GetProperty("Name", flags)?.GetValue(value, null) as string;
        var idField = type.GetField("id", flags)?.GetValue(value) as string;
        var nameField = type.GetField("name", flags)?.GetValue(value) as string;
        return string.Equals(idProperty, MiclessDeviceName, StringComparison.Ordinal) ||
               string.Equals(nameProperty, MiclessDeviceName, StringComparison.Ordinal) ||
               string.Equals(idField, MiclessDeviceName, StringComparison.Ordinal) ||
               string.Equals(nameField, MiclessDeviceName, StringComparison.Ordinal) ||
               string.Equals(value as string, MiclessDeviceName, StringComparison.Ordinal);
    }

    /// <summary>
    /// If this same recorder is already mic-less, only the warning is cleared. Otherwise any other
    /// mic-less recorder is restored first, so at most one snapshot is held. A
    /// MissingMemberException reaches RecorderMicrophoneDevicePrefix, which then lets Photon's
    /// setter run.
    /// </summary>
    private static void EnableMiclessRecorder(object recorder)
    {
        lock (MiclessSync)
        {
            if (_miclessRecorder != null && _miclessRecorder.Recorder == recorder)
            {
                Plugin.ClearVoiceTransportWarning();
                return;
            }
        }
        RestoreMiclessRecorder(null);

        Type recorderType = recorder.GetType();
        PropertyInfo sourceType = AccessTools.Property(recorderType, "SourceType");
        PropertyInfo audioClip = AccessTools.Property(recorderType, "AudioClip");
        PropertyInfo loopAudioClip = AccessTools.Property(recorderType, "LoopAudioClip");
        if (sourceType == null || !sourceType.CanRead || !sourceType.CanWrite ||
            audioClip == null || !audioClip.CanRead || !audioClip.CanWrite ||
            loopAudioClip == null || !loopAudioClip.CanRead || !loopAudioClip.CanWrite)
        {
            throw new MissingMemberException(recorderType.FullName, "SourceType/AudioClip/LoopAudioClip");
        }

        int samplingRate = ReadRecorderSamplingRate(recorder);
        AudioClip silence;
        lock (MiclessSync)
        {
            // The clip is reused unless its frequency differs from the recorder's rate. Its length
            // equals the rate in mono samples, so it lasts one second: at 24000 Hz it is 24000
            // samples.
            if (_miclessSilenceClip == null || _miclessSilenceClip.frequency != samplingRate)
            {
                if (_miclessSilenceClip != null) UnityEngine.Object.Destroy(_miclessSilenceClip);
                _miclessSilenceClip = AudioClip.Create("PeakTTS Mic-less input", samplingRate, 1, samplingRate, false);
            }
            silence = _miclessSilenceClip;
        }

        // Previous values are read before anything is overwritten, so restoring returns the
        // recorder's real prior setup.
        var state = new MiclessRecorderState
        {
            Recorder = recorder,
            SourceTypeProperty = sourceType,
            PreviousSourceType = sourceType.GetValue(recorder, null),
            AudioClipProperty = audioClip,
            PreviousAudioClip = audioClip.GetValue(recorder, null),
            LoopAudioClipProperty = loopAudioClip,
            PreviousLoopAudioClip = Convert.ToBoolean(loopAudioClip.GetValue(recorder, null))
        };

        // The silent looping clip keeps the recorder running while TTS supplies
        // every uplink frame without any microphone hardware.
        audioClip.SetValue(recorder, silence, null);
        loopAudioClip.SetValue(recorder, true, null);
        // Parses the member named AudioClip, ignoring case, on whatever enum type the property
        // uses, so no compile-time reference to Photon's enum is needed.
        sourceType.SetValue(recorder, Enum.Parse(sourceType.PropertyType, "AudioClip", true), null);

        // The snapshot is published only after all three sets have returned.
        lock (MiclessSync) _miclessRecorder = state;
        Plugin.ClearVoiceTransportWarning();
        Plugin.LogSource?.LogInfo($"Mic-less mode selected; Photon is using a {samplingRate} Hz silent clock source");
    }

    /// <summary>
    /// The state is taken and cleared inside the lock, so two callers cannot both restore it. The
    /// reflection writes then run outside the lock. A non-null onlyIfRecorder leaves a different
    /// recorder's mic-less mode untouched.
    /// </summary>
    private static void RestoreMiclessRecorder(object onlyIfRecorder)
    {
        MiclessRecorderState state;
        lock (MiclessSync)
        {
            state = _miclessRecorder;
            if (state == null || (onlyIfRecorder != null && state.Recorder != onlyIfRecorder)) return;
            _miclessRecorder = null;
        }

        try
        {
            // Writes the source type first, the reverse of the order used when enabling.
            state.SourceTypeProperty.SetValue(state.Recorder, state.PreviousSourceType, null);
            state.AudioClipProperty.SetValue(state.Recorder, state.PreviousAudioClip, null);
            state.LoopAudioClipProperty.SetValue(state.Recorder, state.PreviousLoopAudioClip, null);
            Plugin.LogSource?.LogInfo("Mic-less mode disabled; restored microphone input");
        }
        catch (Exception e)
        {
            Plugin.LogSource?.LogDebug("Could not fully restore the previous recorder source: " + e.Message);
        }
    }

    /// <summary>
    /// Accepts 8000 to 48000 Hz. For example, 16000 is returned as is, while 0, 96000, a missing
    /// property or a read error all give 24000.
    /// </summary>
    private static int ReadRecorderSamplingRate(object recorder)
    {
        try
        {
            object value = AccessTools.Property(recorder.GetType(), "SamplingRate")?.GetValue(recorder, null);
            int rate = value == null ? 0 : Convert.ToInt32(value);
            if (rate >= 8000 && rate <= 48000) return rate;
        }
        catch { }
        return 24000;
    }

    /// <summary>
    /// Returns null until an assembly containing the open one-parameter generic is loaded. Lookup
    /// errors from any one assembly are ignored so the scan goes on.
    /// </summary>
    private static Type FindOpenVoiceType()
    {
        string fullName = "Photon.Voice.LocalVoiceFramed`1";
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                Type type = assembly.GetType(fullName, false);
                if (type != null && type.IsGenericTypeDefinition && type.GetGenericArguments().Length == 1) return type;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Closes LocalVoiceFramed over the sample type, finds PushData(T[]) and a processFrame
    /// returning T[], and patches both.
    /// </summary>
    private static int PatchSampleType(Harmony harmony, Type openType, Type sampleType, ManualLogSource log)
    {
        if (PatchedSampleTypes.Contains(sampleType)) return 0;
        try
        {
            Type closed = openType.MakeGenericType(sampleType);
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            Type array = sampleType.MakeArrayType();
            MethodInfo push = closed.GetMethod("PushData", flags, null, new[] { array }, null);
            MethodInfo process = null;

            // Photon processors expose either processFrame(T[]) or
            // processFrame(T[], int offset, int length), returning the PCM array.
            // The three-argument form is preferred when both exist.
            MethodInfo[] methods = closed.GetMethods(flags);
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (method.Name != "processFrame") continue;
                if (method.ReturnType != array) continue;
                ParameterInfo[] parameters = method.GetParameters();
                bool simpleProcessor = parameters.Length == 1;
                bool bufferProcessor = parameters.Length == 3 && parameters[1].ParameterType == typeof(int) && parameters[2].ParameterType == typeof(int);
                if ((!simpleProcessor && !bufferProcessor) || parameters[0].ParameterType != array) continue;
                // The three-argument form replaces any earlier pick, and the one-argument form is
                // taken only if nothing is picked yet. So if both exist, the three-argument one
                // wins whatever order reflection lists them in.
                if (process == null || parameters.Length == 3) process = method;
            }

            if (push == null || process == null)
            {
                log.LogWarning("No compatible PushData/processFrame method found on " + closed.FullName);
                return 0;
            }

            // The finalizer runs even when PushData throws, so TransmitEnabled and the push scope
            // are always put back.
            harmony.Patch(push,
                prefix: new HarmonyMethod(PatchMethod(nameof(PushPrefix))),
                finalizer: new HarmonyMethod(PatchMethod(nameof(PushFinalizer))));

            // The postfix is chosen by sample type, because __result must match T[] exactly.
            harmony.Patch(process,
                postfix: new HarmonyMethod(PatchMethod(sampleType == typeof(float) ? nameof(ProcessFramePostfixFloat) : nameof(ProcessFramePostfixShort))));

            log.LogInfo("Patched " + closed.FullName + ": TTS after final PCM processing");
            PatchedSampleTypes.Add(sampleType);
            return 1;
        }
        catch (Exception e)
        {
            log.LogError($"Could not install safe Photon TTS hook for {sampleType.Name}: {e}");
            return 0;
        }
    }

    /// <summary>
    /// Resolves this class's private static patch methods by name for HarmonyMethod.
    /// </summary>
    private static MethodInfo PatchMethod(string name) =>
        typeof(PhotonVoicePatches).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>
    /// Thread-static, so each thread tracks its own push. The depth counts nested PushData calls,
    /// and only the outermost call sets or clears the active voice.
    /// </summary>
    [ThreadStatic] private static object _activePushVoice;
    [ThreadStatic] private static int _activePushDepth;
    [ThreadStatic] private static bool _mixedInActivePush;

    /// <summary>
    /// Harmony passes this value from the PushData prefix to its finalizer.
    /// </summary>
    private struct TransmitPatchState
    {
        public bool Changed;
        public PropertyInfo Property;
        public bool PushScopeEntered;
    }
    private static int _loggedFormatMismatch;
    private static int _loggedDuplicateProcessingPass;

    private static bool _loggedWaitingForPhoton;
    private static bool _microphoneChoicesPatched;
    private static bool _recorderDevicePatched;
    private static readonly object MiclessSync = new();
    private static bool _mouthAnimationPatched;
    private static FieldInfo _mouthCharacterField;
    private static FieldInfo _mouthLocalBufferField;
    private static FieldInfo _mouthOutgoingAudioField;
    private static PropertyInfo _characterIsLocalProperty;
    private static object _localMouthInstance;
    private static float[] _lastInjectedMouthBuffer;
    private static int _loggedMouthAnimationError;
    private static MiclessRecorderState _miclessRecorder;
    private static AudioClip _miclessSilenceClip;

    /// <summary>
    /// The scope is entered before any check can return early, and PushScopeEntered tells the
    /// finalizer to leave it. For the primary voice with TTS queued, a false TransmitEnabled is set
    /// to true for this push and marked Changed, so the finalizer sets it back to false.
    /// </summary>
    private static void PushPrefix(object __instance, ref TransmitPatchState __state)
    {
        __state = default;
        EnterPushScope(__instance);
        __state.PushScopeEntered = true;
        PhotonVoiceBridge.ObservePush(__instance);
        if (!TtsMixer.HasAudio || !PhotonVoiceBridge.IsPrimaryVoice(__instance)) return;
        try
        {
            PropertyInfo property = AccessTools.Property(__instance.GetType(), "TransmitEnabled");
            if (property == null || !property.CanRead || !property.CanWrite) return;
            if (Convert.ToBoolean(property.GetValue(__instance, null))) return;
            __state.Property = property;
            __state.Changed = true;
            property.SetValue(__instance, true, null);
        }
        catch (Exception e)
        {
            Plugin.LogSource?.LogDebug("Transmit override failed: " + e.Message);
        }
    }

    /// <summary>
    /// Reverts only a transmit flag that the prefix itself changed, then leaves the scope even if
    /// the revert throws.
    /// </summary>
    private static void PushFinalizer(object __instance, TransmitPatchState __state)
    {
        try
        {
            if (__state.Changed) __state.Property.SetValue(__instance, false, null);
        }
        catch { }
        finally
        {
            if (__state.PushScopeEntered) ExitPushScope();
        }
    }

    /// <summary>
    /// A null result becomes a frame of the encoder's size, so TTS can still be sent when
    /// processing returned nothing. The mix is written into the array in place.
    /// </summary>
    private static void ProcessFramePostfixFloat(object __instance, ref float[] __result)
    {
        if (!TryGetEncoderFormat(__instance, __result, out int rate, out int channels, out int size)) return;
        if (__result == null) __result = new float[size];
        TtsMixer.Mix(__result, rate, channels);
    }

    private static void ProcessFramePostfixShort(object __instance, ref short[] __result)
    {
        if (!TryGetEncoderFormat(__instance, __result, out int rate, out int channels, out int size)) return;
        if (__result == null) __result = new short[size];
        TtsMixer.Mix(__result, rate, channels);
    }

    /// <summary>
    /// The encoder's rate, channels and frame size come from PhotonVoiceBridge, given the frame's
    /// length. A null frame or an exact-size frame goes on to the per-push claim. A whole multiple
    /// of the size is skipped. Any other length is skipped with a one-time warning: with size 480,
    /// a 960-value frame is skipped silently, while a 500-value frame logs the warning.
    /// </summary>
    private static bool TryGetEncoderFormat(object voice, Array frame, out int rate, out int channels, out int size)
    {
        rate = channels = size = 0;
        if (!TtsMixer.HasAudio || !PhotonVoiceBridge.TryGetFormat(voice, frame?.Length ?? 0, out rate, out channels, out size)) return false;

        // Only add to a complete outgoing encoder frame. If another processor has already
        // changed the shape, leave Photon's frame untouched instead of making bad audio.
        if (frame == null || frame.Length == size) return TryClaimMixForCurrentPush(voice);
        if (size > 0 && frame.Length > size && frame.Length % size == 0)
        {
            // A buffer holding several whole encoder frames is left untouched so TTS
            // is not added into it repeatedly.
            return false;
        }
        if (Interlocked.Exchange(ref _loggedFormatMismatch, 1) == 0)
            Plugin.LogSource?.LogWarning($"Skipped an unexpected final Photon frame: {frame.Length} values; encoder expects {size} at {rate} Hz / {channels} channels");
        return false;
    }

    /// <summary>
    /// Only the outermost entry records the voice and resets the mixed flag. Nested entries just
    /// increase the depth.
    /// </summary>
    private static void EnterPushScope(object voice)
    {
        if (_activePushDepth == 0)
        {
            _activePushVoice = voice;
            _mixedInActivePush = false;
        }
        _activePushDepth++;
    }

    private static void ExitPushScope()
    {
        // The guard keeps the depth from going below zero if an exit is unmatched.
        if (_activePushDepth > 0) _activePushDepth--;
        if (_activePushDepth != 0) return;
        _activePushVoice = null;
        _mixedInActivePush = false;
    }

    /// <summary>
    /// Outside any push scope, or for a different voice than the active one, mixing is always
    /// allowed. Inside the same voice's push, the first claim returns true and every later one
    /// returns false.
    /// </summary>
    private static bool TryClaimMixForCurrentPush(object voice)
    {
        // A nested/internal processor call from the same data value may receive another
        // framed or resized buffer. Claim only the first complete frame; later passes pass
        // through unchanged instead of mixing a second time or becoming a format mismatch.
        if (_activePushDepth <= 0 || _activePushVoice != voice) return true;
        if (!_mixedInActivePush)
        {
            _mixedInActivePush = true;
            return true;
        }
        if (Interlocked.Exchange(ref _loggedDuplicateProcessingPass, 1) == 0)
            Plugin.LogSource?.LogInfo("Suppressed a duplicate Photon processing pass for one outgoing frame");
        return false;
    }
}
