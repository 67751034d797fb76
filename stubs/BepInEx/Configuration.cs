// Stand-in for BepInEx's BepInEx.Configuration (not the real BepInEx): a .cfg file of [Section] / Key = value lines.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string Section, string Key), string> values = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string Section, string Key), string> descriptions = new Dictionary<(string, string), string>();

        // Values already in the file are read once; each Bind takes its own and writes the bound keys back, each under its description.
        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                    values[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description, null));

        // The value in the file, else the default, clamped to the acceptable values.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
            T value = values.TryGetValue((section, key), out string stored) ? (T)converter.ConvertFromInvariantString(stored) : defaultValue;
            if (configDescription.AcceptableValues != null) value = (T)configDescription.AcceptableValues.Clamp(value);
            values[(section, key)] = converter.ConvertToInvariantString(value);
            descriptions[(section, key)] = configDescription.Description;
            // Only a "## description" line is written above each key here; BepInEx also writes the
            // setting's type and default value under the description.
            File.WriteAllLines(path, descriptions.Keys.GroupBy(id => id.Section).OrderBy(g => g.Key, StringComparer.Ordinal).SelectMany(g =>
                g.OrderBy(id => id.Key, StringComparer.Ordinal).SelectMany(id => new[] { "", "## " + descriptions[id], id.Key + " = " + values[id] }).Prepend("[" + g.Key + "]").Append("")));
            return new ConfigEntry<T>(value);
        }
    }

    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Value can only be read in this stub, unlike BepInEx, where setting it stores the new
        /// value and raises SettingChanged.
        /// </summary>
        public T Value { get; }

        internal ConfigEntry(T value) => Value = value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T minValue, maxValue;

        /// <summary>
        /// This stub does not check that minValue is not above maxValue; BepInEx throws an
        /// ArgumentException for that.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        public override object Clamp(object value) => minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }
}
