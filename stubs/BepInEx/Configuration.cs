// Stand-in for BepInEx's BepInEx.Configuration (not the real BepInEx): a .cfg file of [Section] / Key = value lines.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private readonly BepInPlugin owner;
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Values read from the file whose key is not bound (yet): kept, and written back on Save.
        private readonly Dictionary<(string Section, string Key), string> orphans = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals <= 0) continue;
                orphans[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
            => Bind(section, key, defaultValue, new ConfigDescription(description ?? "", null));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var id = (section, key);
            if (entries.TryGetValue(id, out var existing))
                return existing as ConfigEntry<T> ?? throw new ArgumentException($"[{section}] {key} is already bound as {existing.SettingType.Name}");
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription("", null));
            if (orphans.TryGetValue(id, out string stored))
            {
                orphans.Remove(id);
                try { entry.SetSerializedValue(stored); }
                catch (Exception e) { Log.LogWarning($"Config value of [{section}] {key} in {ConfigFilePath} is invalid ({e.Message}); using {entry.GetSerializedValue()}"); }
            }
            entries[id] = entry;
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null)
                text.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version)
                    .AppendLine().Append("## Plugin GUID: ").AppendLine(owner.GUID).AppendLine();
            var sections = entries.Keys.Select(k => k.Section).Concat(orphans.Keys.Select(k => k.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var entry in entries.Values.Where(e => e.Section == section).OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    foreach (string line in entry.Description.Description.Split('\n'))
                        text.Append("## ").AppendLine(line.TrimEnd('\r'));
                    text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                    text.Append("# Default value: ").AppendLine(ConfigEntryBase.Serialize(entry.DefaultValue, entry.SettingType));
                    if (entry.Description.AcceptableValues != null)
                        text.Append("# ").AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.Append(entry.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
                }
                foreach (var orphan in orphans.Where(o => o.Key.Section == section).OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                    text.Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue() => Serialize(BoxedValue, SettingType);

        public void SetSerializedValue(string value) => BoxedValue = TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(value);

        internal static string Serialize(object value, Type type)
        {
            string text = TypeDescriptor.GetConverter(type).ConvertToInvariantString(value) ?? "";
            return type == typeof(bool) ? text.ToLowerInvariant() : text;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        public override Type SettingType => typeof(T);

        // Setting clamps to the acceptable values and saves the file when the value changes.
        public T Value
        {
            get => value;
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(clamped, this.value)) return;
                this.value = clamped;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T candidate) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(candidate) : candidate;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString()
            => "Acceptable value range: From " + Convert.ToString(MinValue, CultureInfo.InvariantCulture) + " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
    }
}
