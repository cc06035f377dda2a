// Stand-in for the BepInEx mod loader (assembly BepInEx): the plugin base class, its attribute,
// its log and its .cfg settings file, with only the members PeakTTS and its example host use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>The folder of the plugins' .cfg files; the host sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class without BepInPlugin fails here with a NullReferenceException, where BepInEx
            // rejects such a plugin with its own error.
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Goes straight to the console; BepInEx hands the message to its log listeners instead.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A .cfg file of "key = value" lines under "[section]" headers.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<string> _order = new List<string>();
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _descriptions = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0)
                    Set(section, line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim());
            }
        }

        /// <summary>
        /// Each call builds a new entry, so two binds of one key keep separate values; BepInEx
        /// returns the entry already bound for that key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            _descriptions[section + "\n" + key] = description;
            T value = _values.TryGetValue(section + "\n" + key, out string text) ? Parse<T>(text) : defaultValue;
            var entry = new ConfigEntry<T>(this, section, key, value);
            Write(section, key, value);
            return entry;
        }

        internal void Write<T>(string section, string key, T value)
        {
            Set(section, key, Convert.ToString(value, CultureInfo.InvariantCulture));
            var text = new StringBuilder();
            string current = null;
            foreach (string id in _order)
            {
                string[] parts = id.Split('\n');
                if (parts[0] != current)
                    text.Append(current == null ? "" : "\n").Append('[').Append(current = parts[0]).Append("]\n");
                if (_descriptions.TryGetValue(id, out string description))
                    text.Append("# ").Append(description).Append('\n');
                text.Append(parts[1]).Append(" = ").Append(_values[id]).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, text.ToString());
        }

        private void Set(string section, string key, string value)
        {
            string id = section + "\n" + key;
            if (!_values.ContainsKey(id)) _order.Add(id);
            _values[id] = value;
        }

        private static T Parse<T>(string text)
        {
            if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text, true);
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value)
        {
            _file = file;
            Section = section;
            Key = key;
            _value = value;
        }

        public string Section { get; }
        public string Key { get; }

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                // Rewrites the whole file on every set, even to an unchanged value, and raises no
                // SettingChanged event, unlike the BepInEx entry.
                _file.Write(Section, Key, value);
            }
        }
    }
}
