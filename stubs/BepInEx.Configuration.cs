/*
 * Stand-in for the BepInEx mod loader's config file types, written from how the plug-in uses them:
 * a .cfg file of [Section] headers, '#' comments and 'Key = Value' lines, read when it exists and
 * written again with every bound setting explained.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key, ConfigDescription Description, string Default, string Value)> bound =
            new List<(string, string, ConfigDescription, string, string)>();

        /// <summary>Reads the file when it exists; with saveOnInit, creates its folder and writes it.</summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (File.Exists(path))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq > 0) read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>The file's value for section and key, read as T, else defaultValue; then the file is written again.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            string text;
            T value = read.TryGetValue((section, key), out text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            if (configDescription.AcceptableValues != null) value = (T)configDescription.AcceptableValues.Clamp(value);

            bound.Add((section, key, configDescription, ToText(defaultValue), ToText(value)));
            Save();
            return new ConfigEntry<T> { Value = value };
        }

        /// <summary>Writes every bound setting, explained, and keeps the file's other settings as they were read.</summary>
        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var kept = read.Where(r => !bound.Any(b => (b.Section, b.Key) == r.Key))
                .Select(r => (Section: r.Key.Item1, Key: r.Key.Item2, Description: (ConfigDescription)null, Default: (string)null, r.Value));
            var lines = new List<string>();
            foreach (var group in bound.Concat(kept).GroupBy(b => b.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var setting in group)
                {
                    lines.Add("");
                    if (setting.Description != null)
                    {
                        lines.Add("# " + setting.Description.Description);
                        lines.Add("# Default: " + setting.Default);
                    }
                    lines.Add(setting.Key + " = " + setting.Value);
                }
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }

        private static string ToText(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; internal set; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>The value itself when it is acceptable, else the nearest acceptable one.</summary>
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (min.CompareTo(value) > 0) return min;
            if (max.CompareTo(value) < 0) return max;
            return value;
        }
    }
}
