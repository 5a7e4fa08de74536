// Stand-in for BepInEx.Configuration's ConfigFile: a plugin's settings kept in a .cfg file of the form
// "[Section]" / "Key = Value". Values found in the file are held until bound, so Bind reads a value already stored
// there; binding and setting a value save the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for settings not bound yet, kept as text and written back on save.
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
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

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { return entries[key]; }
        }

        // True for settings that have been bound (as in BepInEx, a value only in the file does not count).
        public bool ContainsKey(ConfigDefinition key)
        {
            return entries.ContainsKey(key);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        // Returns the entry already bound under this definition, or binds a new one whose value is the one stored in
        // the file when there is one (else the default); then saves.
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            }
            ConfigEntryBase existing;
            if (entries.TryGetValue(configDefinition, out existing))
            {
                ConfigEntry<T> same = existing as ConfigEntry<T>;
                if (same == null)
                {
                    throw new InvalidOperationException("The setting " + configDefinition + " is already bound with another type.");
                }
                return same;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            string stored;
            if (orphans.TryGetValue(configDefinition, out stored))
            {
                entry.SetSerializedValue(stored);
                orphans.Remove(configDefinition);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        // Reads the file again: bound settings take the stored values, the rest are kept until bound.
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                ConfigEntryBase entry;
                if (entries.TryGetValue(definition, out entry))
                {
                    entry.SetSerializedValue(value);
                }
                else
                {
                    orphans[definition] = value;
                }
            }
        }

        // Writes every bound setting (with its description and default as comments) and every unbound stored value.
        public void Save()
        {
            SortedDictionary<string, List<string>> sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in entries)
            {
                StringBuilder block = new StringBuilder();
                ConfigEntryBase entry = pair.Value;
                if (entry.Description != null && !string.IsNullOrEmpty(entry.Description.Description))
                {
                    foreach (string line in entry.Description.Description.Split('\n'))
                    {
                        block.AppendLine("## " + line.TrimEnd('\r'));
                    }
                }
                block.AppendLine("# Setting type: " + entry.SettingType.Name);
                block.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
                block.Append(pair.Key.Key + " = " + entry.GetSerializedValue());
                Section(sections, pair.Key.Section).Add(block.ToString());
            }
            foreach (KeyValuePair<ConfigDefinition, string> pair in orphans)
            {
                Section(sections, pair.Key.Section).Add(pair.Key.Key + " = " + pair.Value);
            }
            StringBuilder text = new StringBuilder();
            if (owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                text.AppendLine("## Plugin GUID: " + owner.GUID);
                text.AppendLine();
            }
            foreach (KeyValuePair<string, List<string>> section in sections)
            {
                text.AppendLine("[" + section.Key + "]");
                text.AppendLine();
                foreach (string block in section.Value)
                {
                    text.AppendLine(block);
                    text.AppendLine();
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        static List<string> Section(SortedDictionary<string, List<string>> sections, string name)
        {
            List<string> list;
            if (!sections.TryGetValue(name, out list))
            {
                list = new List<string>();
                sections[name] = list;
            }
            return list;
        }

        // Called by an entry whose value changed: the entry's event, then the file's, then a save.
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            entry.RaiseSettingChanged(entry);
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet)
            {
                Save();
            }
        }
    }
}
