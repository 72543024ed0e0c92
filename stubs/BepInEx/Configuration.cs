// Stand-in for BepInEx's settings (BepInEx.Configuration): a ConfigFile that writes its entries to a
// .cfg file ([Section], "## description" lines, "Key = value") on Bind and on every change, keeps a
// value already in the file, and reads the file back into its entries on Reload.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        /// <summary>
        /// A null description becomes an empty string in this stub, whereas BepInEx's
        /// ConfigDescription throws ArgumentNullException for it.
        /// </summary>
        public ConfigDescription(string description) => Description = description ?? "";

        public string Description { get; }
    }

    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public event EventHandler SettingChanged;

        public string GetSerializedValue() => BoxedValue switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            object o => o.ToString(),
            _ => "",
        };

        public void SetSerializedValue(string value)
        {
            object parsed;
            try
            {
                parsed = SettingType == typeof(string) ? value
                    : SettingType.IsEnum ? Enum.Parse(SettingType, value, true)
                    : SettingType == typeof(bool) ? bool.Parse(value)
                    : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                UnityEngine.Debug.LogWarning($"Config {Definition}: \"{value}\" is not a {SettingType.Name}, keeping {GetSerializedValue()}");
                return;
            }
            BoxedValue = parsed;
        }

        protected void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.Save();
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) => m_value = defaultValue;

        public T Value
        {
            get => m_value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_value, value)) return;
                m_value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        // Values as last read from the file; those of keys nobody bound are written back as they were.
        private Dictionary<(string, string), string> m_fileValues;
        private bool m_loading;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            m_fileValues = Read();
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Any T is accepted here, with no check that the type can be written to and read back from
        /// the file; BepInEx's Bind throws for types its converter does not support.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase bound = m_entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (bound != null)
                return bound as ConfigEntry<T> ?? throw new ArgumentException($"{bound.Definition} is already bound as {bound.SettingType.Name}");
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription ?? new ConfigDescription(""));
            m_entries.Add(entry);
            if (m_fileValues.TryGetValue((section, key), out string stored))
                Load(() => entry.SetSerializedValue(stored));
            Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // Sets every bound entry found in the file to the file's value; changed entries raise SettingChanged.
        public void Reload()
        {
            m_fileValues = Read();
            Load(() =>
            {
                foreach (ConfigEntryBase entry in m_entries.ToList())
                    if (m_fileValues.TryGetValue((entry.Definition.Section, entry.Definition.Key), out string value))
                        entry.SetSerializedValue(value);
            });
        }

        /// <summary>
        /// Writes only section headers, description lines and key-value rows; a file saved by
        /// BepInEx also has a header naming the plug-in and "# Setting type" and "# Default value"
        /// lines above each entry.
        /// </summary>
        public void Save()
        {
            if (m_loading) return;
            var rows = m_entries.Select(e => (e.Definition.Section, e.Definition.Key, e.Description.Description, Value: e.GetSerializedValue()))
                .Concat(m_fileValues.Where(p => !m_entries.Any(e => (e.Definition.Section, e.Definition.Key) == p.Key))
                    .Select(p => (Section: p.Key.Item1, Key: p.Key.Item2, Description: "", p.Value)));
            var text = new StringBuilder();
            foreach (var section in rows.GroupBy(r => r.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var row in section)
                {
                    foreach (string line in row.Description.Split('\n').Where(l => l.Trim().Length > 0))
                        text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                    text.Append(row.Key).Append(" = ").Append(row.Value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0)
                    values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        // Applies values from the file without writing it back meanwhile.
        private void Load(Action apply)
        {
            m_loading = true;
            try
            {
                apply();
            }
            finally
            {
                m_loading = false;
            }
        }
    }
}
