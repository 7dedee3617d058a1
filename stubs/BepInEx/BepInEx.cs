// Small working replacement for the BepInEx loader, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null) throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute");
            // This stub always makes a new PluginInfo and never registers it in
            // Chainloader.PluginInfos, whereas BepInEx reuses the entry its chainloader created
            // for the plug-in.
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            // The path resolves against the process's working directory here; BepInEx places the
            // file in its own config folder under the game root.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = System.Version.TryParse(version, out System.Version parsed) ? parsed : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object obj) { return obj is ConfigDefinition other && other.Section == Section && other.Key == Key; }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            T v = (T)value;
            if (MinValue.CompareTo(v) > 0) return MinValue;
            if (MaxValue.CompareTo(v) < 0) return MaxValue;
            return v;
        }

        public override bool IsValid(object value) { return Equals(Clamp(value), value); }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected object ClampValue(object value)
        {
            return Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return value; }
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public class ConfigFile
    {
        private readonly object gate = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            SaveOnConfigSet = true;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// There is no check that T can be converted to and from text: BepInEx rejects unsupported
        /// types with an ArgumentException, while here such an entry is accepted and its saved
        /// value is silently lost on reading.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            lock (gate)
            {
                if (entries.TryGetValue(definition, out ConfigEntryBase existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new ArgumentException("The setting " + definition + " is already bound with type " + existing.SettingType.Name);
                }
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                entries.Add(definition, entry);
                if (orphans.TryGetValue(definition, out string text))
                {
                    orphans.Remove(definition);
                    try { entry.BoxedValue = Read(text, typeof(T)); } catch (Exception) { }
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            lock (gate)
            {
                entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase found);
                entry = found as ConfigEntry<T>;
                return entry != null;
            }
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        public void Reload()
        {
            lock (gate)
            {
                orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                    string text = line.Substring(split + 1).Trim();
                    if (entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        // A value that cannot be parsed is dropped silently here; BepInEx logs a
                        // warning for it.
                        try { entry.BoxedValue = Read(text, entry.SettingType); } catch (Exception) { }
                    }
                    else orphans[definition] = text;
                }
            }
        }

        public void Save()
        {
            lock (gate)
            {
                var sections = new SortedDictionary<string, List<KeyValuePair<string, string>>>(StringComparer.Ordinal);
                var text = new StringBuilder();
                if (owner != null)
                {
                    text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                    text.AppendLine("## Plugin GUID: " + owner.GUID);
                    text.AppendLine();
                }
                foreach (ConfigEntryBase entry in entries.Values) Add(sections, entry.Definition, Describe(entry));
                foreach (KeyValuePair<ConfigDefinition, string> orphan in orphans) Add(sections, orphan.Key, orphan.Key.Key + " = " + orphan.Value);
                foreach (KeyValuePair<string, List<KeyValuePair<string, string>>> section in sections)
                {
                    text.AppendLine("[" + section.Key + "]");
                    section.Value.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
                    foreach (KeyValuePair<string, string> item in section.Value)
                    {
                        text.AppendLine();
                        text.AppendLine(item.Value);
                    }
                    text.AppendLine();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        private static void Add(SortedDictionary<string, List<KeyValuePair<string, string>>> sections, ConfigDefinition definition, string text)
        {
            if (!sections.TryGetValue(definition.Section, out List<KeyValuePair<string, string>> items))
                sections.Add(definition.Section, items = new List<KeyValuePair<string, string>>());
            items.Add(new KeyValuePair<string, string>(definition.Key, text));
        }

        private static string Describe(ConfigEntryBase entry)
        {
            var text = new StringBuilder();
            if (entry.Description.Description.Length > 0)
                text.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
            text.AppendLine("# Setting type: " + entry.SettingType.Name);
            text.AppendLine("# Default value: " + Write(entry.DefaultValue));
            if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
            text.Append(entry.Definition.Key + " = " + Write(entry.BoxedValue));
            return text.ToString();
        }

        internal static string Write(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable formattable: return formattable.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object gate = new object();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogError(object data) { Write("Error  ", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogInfo(object data) { Write("Info   ", data); }

        private void Write(string level, object data)
        {
            // Written straight to the console; a BepInEx log source raises a log event that its
            // registered listeners, such as the console and disk logs, handle.
            lock (gate) Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Always empty in this stub, since nothing adds to it; BepInEx's chainloader fills it with
        /// every loaded plug-in, keyed by GUID.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
