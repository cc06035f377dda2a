/*
 * Makes the game treat its UI as blocking input while the TTS text box is open, reaching a
 * GUIManager type only through reflection. InstallPatch looks up the type, its static instance and
 * its windowBlockingInput property. It then adds a Harmony postfix to UpdateWindowStatus that
 * forces that property to true whenever Plugin.Instance.IsInputOpen. IsBlockedByGame reads the
 * same property. The reflected members are shared static fields, filled by InstallPatch or lazily
 * by EnsureReflection, and failures end in a warning or a false result instead of an exception.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace PeakTTS
{
    internal static class GameInputBridge
    {
        private static Type _guiManagerType;
        private static PropertyInfo _instanceProperty;
        private static FieldInfo _instanceField;
        private static PropertyInfo _windowBlockingInputProperty;

        /// <summary>
        /// Returns true only when the postfix was attached. False means the text box still works
        /// but game input is not suppressed while typing.
        /// </summary>
        public static bool InstallPatch(Harmony harmony)
        {
            try
            {
                _guiManagerType = AccessTools.TypeByName("GUIManager");
                if (_guiManagerType == null)
                {
                    Plugin.LogSource?.LogWarning("GUIManager not found; the TTS box will still work, but PEAK input may not be blocked while typing");
                    return false;
                }

                _instanceProperty = AccessTools.Property(_guiManagerType, "instance");
                _instanceField = AccessTools.Field(_guiManagerType, "instance");
                _windowBlockingInputProperty = AccessTools.Property(_guiManagerType, "windowBlockingInput");
                MethodInfo target = AccessTools.Method(_guiManagerType, "UpdateWindowStatus", null, null);
                if (target == null)
                {
                    Plugin.LogSource?.LogWarning("GUIManager.UpdateWindowStatus not found; inputblock disabled");
                    return false;
                }

                HarmonyMethod postfix = new HarmonyMethod(typeof(GameInputBridge), nameof(UpdateWindowStatusPostfix));
                harmony.Patch(target, postfix: postfix);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.LogSource?.LogWarning("Could not install PEAK inputblock: " + ex.Message);
                return false;
            }
        }

        public static bool IsBlockedByGame()
        {
            try
            {
                EnsureReflection();
                object instance = GetInstance();
                if (instance == null || _windowBlockingInputProperty == null)
                    return false;
                return Convert.ToBoolean(_windowBlockingInputProperty.GetValue(instance, null));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs after each UpdateWindowStatus call, so it overwrites whatever value the game just
        /// computed, but only while the TTS input is open. Otherwise the game's own value stands.
        /// </summary>
        private static void UpdateWindowStatusPostfix()
        {
            if (Plugin.Instance == null || !Plugin.Instance.IsInputOpen)
                return;

            try
            {
                EnsureReflection();
                object instance = GetInstance();
                // A missing or read-only property makes this a no-op rather than an exception.
                if (instance == null || _windowBlockingInputProperty == null || !_windowBlockingInputProperty.CanWrite)
                    return;

                _windowBlockingInputProperty.SetValue(instance, true, null);
            }
            catch
            {
                // Never let this helper affect the game's per-frame input handling.
            }
        }

        /// <summary>
        /// Tries a static property named instance first, then a static field of that name.
        /// </summary>
        private static object GetInstance()
        {
            object value = _instanceProperty?.GetValue(null, null);
            if (value == null)
                value = _instanceField?.GetValue(null);
            return value;
        }

        /// <summary>
        /// Retries only while the type itself is unknown. Once the type is found, members that were
        /// missing are not looked up again.
        /// </summary>
        private static void EnsureReflection()
        {
            if (_guiManagerType != null)
                return;
            _guiManagerType = AccessTools.TypeByName("GUIManager");
            if (_guiManagerType == null)
                return;
            _instanceProperty = AccessTools.Property(_guiManagerType, "instance");
            _instanceField = AccessTools.Field(_guiManagerType, "instance");
            _windowBlockingInputProperty = AccessTools.Property(_guiManagerType, "windowBlockingInput");
        }
    }
}
