// Stand-in for the BepInEx mod loader: plug-in base class and attributes, settings in a .cfg file,
// and logging to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }

        public DependencyFlags Flags { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogDebug(object data) => Log("Debug", data);

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Settings in a file of [Section] headers and "Key = value" lines; each change is
    /// written back at once.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        /// <summary>Values read from the file, kept for settings not bound (yet).</summary>
        private readonly Dictionary<(string, string), string> _stored = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Reload();
        }

        public string ConfigFilePath { get; }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>
        /// A setting that was never bound gives null in this stub, unlike BepInEx, whose indexer
        /// throws KeyNotFoundException. Program.Set relies on that null.
        /// </summary>
        public ConfigEntryBase this[string section, string key] => _entries.TryGetValue((section, key), out ConfigEntryBase e) ? e : null;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_stored.TryGetValue((section, key), out string text)) entry.SetSerializedValue(text);
            _entries[(section, key)] = entry;
            Save();
            return entry;
        }

        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    string key = line.Substring(0, line.IndexOf('=')).Trim();
                    string value = line.Substring(line.IndexOf('=') + 1).Trim();
                    _stored[(section, key)] = value;
                    this[section, key]?.SetSerializedValue(value);
                }
            }
        }

        public void Save()
        {
            foreach (ConfigEntryBase e in _entries.Values) _stored[(e.Definition.Section, e.Definition.Key)] = e.GetSerializedValue();
            var text = new StringBuilder();
            foreach (var section in _stored.Keys.GroupBy(k => k.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach ((string, string) id in section)
                {
                    if (_entries.TryGetValue(id, out ConfigEntryBase e))
                    {
                        text.Append("## ").Append(e.Description.Description).Append('\n');
                        text.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                        text.Append("# Default value: ").Append(ConfigEntryBase.Serialize(e.DefaultValue)).Append('\n');
                        if (e.Description.AcceptableValues != null) text.Append("# ").Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                    text.Append(id.Item2).Append(" = ").Append(_stored[id]).Append("\n\n");
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }

    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check that minValue is below maxValue here, unlike BepInEx, which throws
        /// ArgumentException for such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() =>
            $"Acceptable value range: From {ConfigEntryBase.Serialize(MinValue)} to {ConfigEntryBase.Serialize(MaxValue)}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = new ConfigDefinition(section, key);
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription(string.Empty);
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public ConfigDescription Description { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Serialize(BoxedValue);

        /// <summary>Takes a value as text; text that is not of the setting's type is ignored.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = SettingType.IsEnum
                    ? Enum.Parse(SettingType, value.Trim(), true)
                    : Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException || ex is InvalidCastException)
            {
                Console.WriteLine($"[Warning:   BepInEx] {Definition.Section}.{Definition.Key}: '{value}' is not a {SettingType.Name}; kept {GetSerializedValue()}");
            }
        }

        internal static string Serialize(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        /// <summary>Held inside the acceptable range; a change is saved and announced.</summary>
        public T Value
        {
            get => _value;
            set
            {
                T clamped = Clamp(value);
                if (Equals(clamped, _value)) return;
                _value = clamped;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }
}
