// Stand-in for BepInEx's config file: Bind returns live entries; the whole .cfg file is rewritten
// on every Bind and every real value change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public string ConfigFilePath { get; }

        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file, by "section\nkey"; unbound ones are written back unchanged.
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Each call adds a new entry, even for a section and key that are already bound. Real
            // BepInEx returns the existing entry for a repeated key and throws when its type
            // differs.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_saved.TryGetValue(section + "\n" + key, out var text) && ConfigEntry<T>.TryParse(text, out var value))
                entry.SetSilently(value);
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            var bound = new HashSet<string>(_entries.Select(e => e.Section + "\n" + e.Key));
            var sections = _entries.Select(e => e.Section)
                .Concat(_saved.Keys.Select(k => k.Split('\n')[0])).Distinct().ToList();
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var e in _entries.Where(e => e.Section == section))
                {
                    foreach (var line in (e.Description ?? "").Split('\n'))
                        sb.Append("## ").Append(line).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Format(e.DefaultValue)).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(ConfigEntryBase.Format(e.BoxedValue)).Append("\n\n");
                }
                foreach (var kv in _saved.Where(kv => kv.Key.StartsWith(section + "\n") && !bound.Contains(kv.Key)))
                    sb.Append(kv.Key.Substring(section.Length + 1)).Append(" = ").Append(kv.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal static string Format(object value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString(CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, defaultValue, description)
        {
            _value = defaultValue;
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue => _value;

        public T Value
        {
            get => _value;
            set
            {
                // Unlike BepInEx, the new value is not clamped to any acceptable values and no
                // SettingChanged event is raised; the only effect is that the file is saved.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.Save();
            }
        }

        internal void SetSilently(T value) => _value = value;

        /// <summary>Reads a saved value; enums by name, floats in invariant culture.</summary>
        internal static bool TryParse(string text, out T value)
        {
            // Only enum, string, bool and float values are read here, so any other type keeps its
            // default. BepInEx's converter also reads types such as int and double.
            value = default;
            object parsed = null;
            if (typeof(T).IsEnum)
            {
                if (Enum.TryParse(typeof(T), text, true, out var e) && Enum.IsDefined(typeof(T), e)) parsed = e;
            }
            else if (typeof(T) == typeof(string)) parsed = text;
            else if (typeof(T) == typeof(bool))
            {
                if (bool.TryParse(text, out var b)) parsed = b;
            }
            else if (typeof(T) == typeof(float))
            {
                if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) parsed = f;
            }
            if (parsed == null) return false;
            value = (T)parsed;
            return true;
        }
    }
}
