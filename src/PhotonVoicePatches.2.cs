/*
 * Installs Harmony hooks on Photon's LocalVoiceFramed generic for float and short samples, so
 * queued TTS audio is mixed into outgoing frames after the voice's own processFrame step. The
 * PushData prefix and finalizer wrap each push in a per-thread scope, report the push to
 * PhotonVoiceBridge and, while speech is queued for the primary voice, keep TransmitEnabled on for
 * that call. The processFrame postfix checks the frame against the bridge's format and mixes at
 * most once per push scope for that voice. Install can be called repeatedly until both sample
 * types are patched, which is what IsInstalled reports.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using HarmonyLib;

namespace PeakTTS
{
    internal static class PhotonVoicePatches
    {
        /// <summary>
        /// Guards PatchedSampleTypes and the one-time waiting log.
        /// </summary>
        private static readonly object InstallSync = new object();
        private static readonly HashSet<Type> PatchedSampleTypes = new HashSet<Type>();
        /// <summary>
        /// Ints used with Interlocked.Exchange so each warning is written once across threads.
        /// </summary>
        private static int _loggedFormatMismatch;
        private static int _loggedDuplicateProcessingPass;
        private static bool _loggedWaitingForPhoton;
        /// <summary>
        /// Per-thread push scope: the voice of the outermost PushData call, the nesting depth, and
        /// whether this scope has already been mixed.
        /// </summary>
        [ThreadStatic] private static object _activePushVoice;
        [ThreadStatic] private static int _activePushDepth;
        [ThreadStatic] private static bool _mixedInActivePush;

        public static bool IsInstalled
        {
            get
            {
                lock (InstallSync) return PatchedSampleTypes.Count == 2;
            }
        }

        /// <summary>
        /// Returns how many sample types were newly patched by this call, from 0 to 2; returns 0
        /// while Photon is not loaded and logs that only once.
        /// </summary>
        public static int Install(HarmonyLib.Harmony harmony, BepInEx.Logging.ManualLogSource log)
        {
            lock (InstallSync)
            {
                var openType = FindOpenVoiceType();
                if (openType == null)
                {
                    if (!_loggedWaitingForPhoton)
                    {
                        _loggedWaitingForPhoton = true;
                        log.LogInfo("Photon Voice is not loaded yet; will retry");
                    }

                    return 0;
                }

                return PatchSampleType(harmony, openType, typeof(float), log) +
                       PatchSampleType(harmony, openType, typeof(short), log);
            }
        }

        private static Type FindOpenVoiceType()
        {
            var typeName = "Photon.Voice.LocalVoiceFramed" + '`' + "1";
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // Assemblies that throw while being queried are skipped.
                    var type = assembly.GetType(typeName, false);
                    if (type != null && type.IsGenericTypeDefinition && type.GetGenericArguments().Length == 1)
                        return type;
                }
                catch
                {
                }
            }

            return null;
        }

        private static int PatchSampleType(HarmonyLib.Harmony harmony, Type openType, Type sampleType,
            BepInEx.Logging.ManualLogSource log)
        {
            // Already patched types add nothing, so repeated Install calls are harmless.
            if (PatchedSampleTypes.Contains(sampleType)) return 0;
            try
            {
                var closedType = openType.MakeGenericType(sampleType);
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var pushMethod = closedType.GetMethod(
                    "PushData",
                    flags,
                    null,
                    new[] { sampleType.MakeArrayType() },
                    null);
                MethodInfo backend = null;
                foreach (var method in closedType.GetMethods(flags))
                {
                    // Accepts processFrame returning T[] and taking either T[] alone or T[], int,
                    // int.
                    if (method.Name != "processFrame" || method.ReturnType != sampleType.MakeArrayType()) continue;
                    var parameters = method.GetParameters();
                    if (parameters.Length != 1 && !(parameters.Length == 3 &&
                                                   parameters[1].ParameterType == typeof(int) &&
                                                   parameters[2].ParameterType == typeof(int))) continue;
                    if (parameters[0].ParameterType != sampleType.MakeArrayType()) continue;

                    // Prefer the three-argument overload when both overloads
                    // are present.
                    if (backend == null || parameters.Length == 3) backend = method;
                }

                // The type is not recorded as patched here, so a later Install tries it again.
                if (pushMethod == null || backend == null)
                {
                    log.LogWarning("No compatible PushData/processFrame method found on " + closedType.FullName);
                    return 0;
                }

                harmony.Patch(pushMethod,
                    prefix: new HarmonyLib.HarmonyMethod(PatchMethod(nameof(PushPrefix))),
                    finalizer: new HarmonyLib.HarmonyMethod(PatchMethod(nameof(PushFinalizer))));
                harmony.Patch(backend,
                    postfix: new HarmonyLib.HarmonyMethod(PatchMethod(sampleType == typeof(float)
                        ? nameof(ProcessFramePostfixFloat)
                        : nameof(ProcessFramePostfixShort))));
                log.LogInfo("Patched " + closedType.FullName + ": TTS after final PCM processing");
                // Recorded only after both patches succeed; an exception leaves the type
                // unrecorded and returns 0.
                PatchedSampleTypes.Add(sampleType);
                return 1;
            }
            catch (Exception ex)
            {
                log.LogError(
                    $"Could not install safe Photon TTS hook for {sampleType.Name}: {ex}");
                return 0;
            }
        }

        private static MethodInfo PatchMethod(string name)
        {
            return typeof(PhotonVoicePatches).GetMethod(name,
                BindingFlags.NonPublic | BindingFlags.Static);
        }

        /// <summary>
        /// Harmony passes this value from the prefix to the finalizer of the same call.
        /// </summary>
        private struct TransmitPatchState
        {
            public bool Changed;
            public PropertyInfo Property;
            public bool PushScopeEntered;
        }

        private static void PushPrefix(object __instance, ref TransmitPatchState __state)
        {
            __state = default;
            // The scope opens first, and PushScopeEntered tells the finalizer to close it even if
            // later steps fail.
            EnterPushScope(__instance);
            __state.PushScopeEntered = true;
            // Lets the bridge record this as a real push and possibly adopt the voice.
            PhotonVoiceBridge.ObservePush(__instance);
            if (!TtsMixer.HasAudio || !PhotonVoiceBridge.IsPrimaryVoice(__instance)) return;
            try
            {
                var transmit = AccessTools.Property(__instance.GetType(), "TransmitEnabled");
                if (transmit == null || !transmit.CanRead || !transmit.CanWrite) return;
                // Already on: Changed stays false, so the finalizer leaves the setting alone.
                if (Convert.ToBoolean(transmit.GetValue(__instance, null))) return;
                __state.Property = transmit;
                __state.Changed = true;
                transmit.SetValue(__instance, true, null);
            }
            catch (Exception ex)
            {
                Plugin.LogSource?.LogDebug("Transmit override failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs whether or not PushData throws; it restores TransmitEnabled only if the prefix
        /// turned it on and always closes the scope the prefix opened.
        /// </summary>
        private static void PushFinalizer(object __instance, TransmitPatchState __state)
        {
            try
            {
                if (__state.Changed) __state.Property.SetValue(__instance, false, null);
            }
            catch
            {
            }
            finally
            {
                if (__state.PushScopeEntered) ExitPushScope();
            }
        }

        private static void ProcessFramePostfixFloat(object __instance, ref float[] __result)
        {
            if (!TryGetEncoderFormat(__instance, __result, out var sampleRate, out var channels, out var size)) return;
            // A null result with a matching format becomes a zero frame of the encoder's size, so
            // speech can still be mixed in.
            if (__result == null) __result = new float[size];
            TtsMixer.Mix(__result, sampleRate, channels);
        }

        private static void ProcessFramePostfixShort(object __instance, ref short[] __result)
        {
            if (!TryGetEncoderFormat(__instance, __result, out var sampleRate, out var channels, out var size)) return;
            if (__result == null) __result = new short[size];
            TtsMixer.Mix(__result, sampleRate, channels);
        }

        /// <summary>
        /// rate may be the corrected rate from TryGetFormat; a null frame skips the length check.
        /// </summary>
        private static bool TryGetEncoderFormat(object voice, Array frame, out int rate, out int channels, out int size)
        {
            rate = channels = size = 0;
            var length = frame == null ? 0 : frame.Length;
            if (!TtsMixer.HasAudio || !PhotonVoiceBridge.TryGetFormat(voice, length, out rate, out channels, out size))
                return false;
            // A frame whose length differs from the encoder frame size is not mixed; the warning
            // is logged once.
            if (frame != null && frame.Length != size)
            {
                if (Interlocked.Exchange(ref _loggedFormatMismatch, 1) == 0)
                {
                    Plugin.LogSource?.LogWarning("Skipped an unexpected final Photon frame: " +
                                          $"{frame.Length} values; encoder expects {size} at {rate} Hz / {channels} channels");
                }

                return false;
            }

            return TryClaimMixForCurrentPush(voice);
        }

        private static void EnterPushScope(object voice)
        {
            // Only the outermost push records the voice and clears the mixed flag; nested pushes
            // just deepen the scope.
            if (_activePushDepth == 0)
            {
                _activePushVoice = voice;
                _mixedInActivePush = false;
            }

            _activePushDepth++;
        }

        private static void ExitPushScope()
        {
            // Extra exits cannot push the depth below zero.
            if (_activePushDepth > 0) _activePushDepth--;
            if (_activePushDepth != 0) return;
            _activePushVoice = null;
            _mixedInActivePush = false;
        }

        /// <summary>
        /// Mixing is always allowed outside a push scope on this thread or for a different voice;
        /// inside a scope, only the first processFrame pass for the scope's voice claims the mix.
        /// </summary>
        private static bool TryClaimMixForCurrentPush(object voice)
        {
            // Mix only the first processing pass for an outgoing push.
            if (_activePushDepth <= 0 || _activePushVoice != voice) return true;
            if (!_mixedInActivePush)
            {
                _mixedInActivePush = true;
                return true;
            }

            // Any later pass in the same scope is refused, which keeps speech from being mixed
            // twice into one push; this is logged once.
            if (Interlocked.Exchange(ref _loggedDuplicateProcessingPass, 1) == 0)
                Plugin.LogSource?.LogInfo("Suppressed duplicated Photon processing pass for outgoing frame");
            return false;
        }
    }
}
