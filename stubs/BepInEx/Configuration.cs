// Stand-in for BepInEx's configuration: a real .cfg text file with sections, descriptions, defaults and ranges.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("maxValue has to be higher than minValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigFile.Format(MinValue) + " to " + ConfigFile.Format(MaxValue);
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // BepInEx throws ArgumentNullException for a null description; this stub stores an
            // empty string instead.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        internal void SetSerializedValue(string text)
        {
            // BepInEx catches every exception here and logs a warning naming the setting; this
            // stub catches only format, argument and overflow errors and logs nothing.
            try
            {
                BoxedValue = ConfigFile.Parse(text, SettingType);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                // An unreadable value keeps the current one, as the loader does.
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get { return value; }
            set
            {
                // BepInEx returns early when the clamped value equals the current one, and
                // otherwise raises SettingChanged, whose handler saves; this stub raises no event
                // and saves on every set.
                this.value = Clamp(value);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            // In BepInEx this setter goes through Value, so it also saves; here it only clamps and
            // stores.
            set { this.value = Clamp((T)value); }
        }

        T Clamp(T v)
        {
            var range = Description.AcceptableValues;
            return range == null ? v : (T)range.Clamp(v);
        }
    }

    public class ConfigFile
    {
        readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
        readonly List<ConfigEntryBase> order = new List<ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet (the loader calls them orphaned).
        readonly Dictionary<string, string> orphaned = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // BepInEx rejects section and key names holding characters such as newlines or square
            // brackets; this stub joins them unchecked.
            string id = section + "\n" + key;
            if (entries.TryGetValue(id, out var existing))
            {
                return (ConfigEntry<T>)existing;
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            entries[id] = entry;
            order.Add(entry);
            if (orphaned.TryGetValue(id, out var text))
            {
                entry.SetSerializedValue(text);
                orphaned.Remove(id);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Re-reads the file into the entries already bound; values are clamped to their ranges.</summary>
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string id = section + "\n" + line.Substring(0, eq).Trim();
                string text = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(id, out var entry)) entry.SetSerializedValue(text);
                else orphaned[id] = text;
            }
        }

        public void Save()
        {
            // BepInEx also writes the still orphaned values back into the file; this stub drops
            // them, so a value that was read but not yet bound is lost on Save.
            var text = new StringBuilder();
            text.Append("## Settings file was created by plugin ").Append(Path.GetFileNameWithoutExtension(ConfigFilePath)).AppendLine();
            var sections = new List<string>();
            foreach (var entry in order)
            {
                if (!sections.Contains(entry.Section)) sections.Add(entry.Section);
            }
            sections.Sort(StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.AppendLine().Append('[').Append(section).Append(']').AppendLine();
                foreach (var entry in order)
                {
                    if (entry.Section != section) continue;
                    text.AppendLine();
                    foreach (string line in entry.Description.Description.Split('\n'))
                    {
                        text.Append("## ").Append(line.TrimEnd('\r')).AppendLine();
                    }
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).AppendLine();
                    text.Append("# Default value: ").Append(Format(entry.DefaultValue)).AppendLine();
                    if (entry.Description.AcceptableValues != null)
                    {
                        text.Append(entry.Description.AcceptableValues.ToDescriptionString()).AppendLine();
                    }
                    text.Append(entry.Key).Append(" = ").Append(Format(entry.BoxedValue)).AppendLine();
                }
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Format(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
