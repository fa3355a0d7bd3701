// Stand-in for the BepInEx mod loader: plug-in attributes, BaseUnityPlugin with its config file
// and Info, the loader's list of loaded plug-ins, logging, and config files that are read from
// and written to disk as "Key = value" lines under "[Section]" headings; the lines of entries
// that are not bound yet are kept.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// The GUID and flags are dropped here, whereas BepInEx keeps them on the attribute as its
        /// DependencyGUID and Flags.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public string Location;
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    /// <summary>The loader's part: made on a game object, with its config file and Info.</summary>
    public class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Chainloader.PluginInfos[metadata.GUID] = Info;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new();
    }
}

namespace BepInEx.Logging
{
    /// <summary>The loader hears a log source only while it is in Sources.</summary>
    public static class Logger
    {
        public static readonly List<ManualLogSource> Sources = new();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }
    }

    public class ManualLogSource
    {
        public string SourceName;
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);

        void Log(string level, object data)
        {
            if (Logger.Sources.Contains(this)) Debug.Log($"[{level}:{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public KeyCode MainKey;
        public KeyCode[] Modifiers;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers; }
        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]));
        /// <summary>
        /// Only '+' separates keys here, and an unknown key name throws; BepInEx also accepts other
        /// separators and gives an empty shortcut instead.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// Any pair is accepted here, whereas BepInEx throws when the minimum is not below the
        /// maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// Vectors are written as comma-separated numbers here, whereas BepInEx's type converter
        /// writes them as JSON objects.
        /// </summary>
        public string GetSerializedValue() => BoxedValue switch
        {
            float f => f.ToString(CultureInfo.InvariantCulture),
            Vector2 v => FormattableString.Invariant($"{v.x}, {v.y}"),
            Vector3 v => FormattableString.Invariant($"{v.x}, {v.y}, {v.z}"),
            var o => o.ToString(),
        };

        public void SetSerializedValue(string text)
        {
            var type = BoxedValue.GetType();
            float[] f = type == typeof(Vector2) || type == typeof(Vector3) ? text.Split(',').Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray() : null;
            BoxedValue = type == typeof(Vector2) ? new Vector2(f[0], f[1])
                : type == typeof(Vector3) ? new Vector3(f[0], f[1], f[2])
                : type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                : type.IsEnum ? Enum.Parse(type, text)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        public event EventHandler SettingChanged;

        /// <summary>A new value is kept within the acceptable range, raises SettingChanged and
        /// is saved.</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (Description?.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal void Init(T value) => _value = value;
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new();
        Dictionary<(string, string), string> fileValues = new();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public int Count => entries.Count;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Read();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Binds the entry, taking the file's value where it has one.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            // Rebinding a key with another type adds a second entry here, whereas BepInEx fails
            // casting the existing one.
            var existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T> { ConfigFile = this, Definition = new(section, key), Description = description, DefaultValue = defaultValue };
            entry.Init(defaultValue);
            entries.Add(entry);
            if (fileValues.TryGetValue((section, key), out var text)) Load(entry, text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        static void Load(ConfigEntryBase entry, string text)
        {
            // A value that cannot be parsed is dropped silently here, and the default stays;
            // BepInEx also logs a warning.
            try { entry.SetSerializedValue(text); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException) { }
        }

        void Read()
        {
            fileValues = new();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.Contains('='))
                    fileValues[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
            }
        }

        /// <summary>Reads the file again; entries whose value changed raise SettingChanged.</summary>
        public void Reload()
        {
            Read();
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            foreach (var entry in entries)
                if (fileValues.TryGetValue((entry.Definition.Section, entry.Definition.Key), out var text))
                    Load(entry, text);
            SaveOnConfigSet = save;
        }

        /// <summary>
        /// Writes only section headings, a "##" description line and each "Key = value"; BepInEx
        /// also writes a file header and each setting's type, default and acceptable values.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var rows = entries.Select(e => (e.Definition.Section, e.Definition.Key, e.Description?.Description, Value: e.GetSerializedValue()))
                .Concat(fileValues.Where(p => !entries.Any(e => (e.Definition.Section, e.Definition.Key) == p.Key))
                    .Select(p => (Section: p.Key.Item1, Key: p.Key.Item2, Description: (string)null, p.Value)));
            var lines = new List<string>();
            foreach (var group in rows.GroupBy(r => r.Section).OrderBy(g => g.Key))
            {
                lines.Add($"[{group.Key}]");
                foreach (var row in group)
                {
                    if (!string.IsNullOrEmpty(row.Description)) lines.Add("## " + row.Description);
                    lines.Add($"{row.Key} = {row.Value}");
                }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
