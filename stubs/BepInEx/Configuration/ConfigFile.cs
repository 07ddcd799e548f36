// Stand-in for BepInEx.Configuration.ConfigFile (BepInEx): reads and writes a real .cfg file; values without a bound entry are kept as orphans.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// This stub implements only IEnumerable, while BepInEx's ConfigFile is an
    /// IDictionary&lt;ConfigDefinition, ConfigEntryBase&gt;, so the dictionary members it has
    /// beyond those shown here are absent.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private static readonly Encoding UTF8NoBom = new UTF8Encoding(false);

        private readonly object _ioLock = new object();
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            OwnerMetadata = ownerMetadata;
            if (configPath == null)
            {
                throw new ArgumentNullException(nameof(configPath));
            }
            ConfigFilePath = Path.GetFullPath(configPath);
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

        public BepInPlugin OwnerMetadata { get; }

        /// <summary>Save the file each time a setting changes (true by default).</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Write the description comment lines above each setting (true by default).</summary>
        public bool GenerateSettingDescriptions { get; set; } = true;

        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Values read from the file that no entry is bound to yet; written back on save.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler ConfigReloaded;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public int Count
        {
            get
            {
                lock (_ioLock)
                {
                    return Entries.Count;
                }
            }
        }

        public ICollection<ConfigDefinition> Keys
        {
            get
            {
                lock (_ioLock)
                {
                    return Entries.Keys.ToArray();
                }
            }
        }

        public ICollection<ConfigEntryBase> Values
        {
            get
            {
                lock (_ioLock)
                {
                    return Entries.Values.ToArray();
                }
            }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get
            {
                lock (_ioLock)
                {
                    return Entries[key];
                }
            }
        }

        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (_ioLock)
            {
                return Entries.ContainsKey(key);
            }
        }

        public bool Remove(ConfigDefinition key)
        {
            lock (_ioLock)
            {
                return Entries.Remove(key);
            }
        }

        public void Clear()
        {
            lock (_ioLock)
            {
                Entries.Clear();
            }
        }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (_ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out ConfigEntryBase rawEntry))
                {
                    entry = (ConfigEntry<T>)rawEntry;
                    return true;
                }
                entry = null;
                return false;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            return TryGetEntry(new ConfigDefinition(section, key), out entry);
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system. Supported types: string, bool, enums and the numeric types");
            }

            lock (_ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out ConfigEntryBase rawEntry))
                {
                    return (ConfigEntry<T>)rawEntry;
                }

                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;

                if (OrphanedEntries.TryGetValue(configDefinition, out string homelessValue))
                {
                    entry.SetSerializedValue(homelessValue);
                    OrphanedEntries.Remove(configDefinition);
                }

                if (SaveOnConfigSet)
                {
                    Save();
                }

                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description, null));
        }

        /// <summary>Reads the file again: bound entries take the file's values, the rest become orphans.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                _reloading = true;
                try
                {
                    string currentSection = string.Empty;
                    foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = rawLine.Trim();
                        if (line.StartsWith("#", StringComparison.Ordinal))
                        {
                            continue;
                        }
                        if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                        {
                            currentSection = line.Substring(1, line.Length - 2);
                            continue;
                        }
                        string[] split = line.Split(new[] { '=' }, 2);
                        if (split.Length != 2)
                        {
                            continue;
                        }
                        string currentKey = split[0].Trim();
                        string currentValue = split[1].Trim();
                        ConfigDefinition definition;
                        try
                        {
                            definition = new ConfigDefinition(currentSection, currentKey);
                        }
                        catch (ArgumentException)
                        {
                            continue;
                        }
                        if (Entries.TryGetValue(definition, out ConfigEntryBase entry))
                        {
                            entry.SetSerializedValue(currentValue);
                        }
                        else
                        {
                            OrphanedEntries[definition] = currentValue;
                        }
                    }
                }
                finally
                {
                    _reloading = false;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every bound entry and every orphan, grouped by section, to the file.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string directoryName = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }

                var sb = new StringBuilder();
                if (OwnerMetadata != null)
                {
                    sb.Append("## Settings file was created by plugin ").Append(OwnerMetadata.Name)
                        .Append(" v").Append(OwnerMetadata.Version).Append('\n');
                    sb.Append("## Plugin GUID: ").Append(OwnerMetadata.GUID).Append('\n');
                    sb.Append('\n');
                }

                var all = Entries.Select(x => (Key: x.Key, Entry: x.Value, Value: x.Value.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(x => (Key: x.Key, Entry: (ConfigEntryBase)null, Value: x.Value)));

                foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(section.Key).Append("]\n");
                    foreach (var item in section)
                    {
                        sb.Append('\n');
                        if (GenerateSettingDescriptions && item.Entry != null)
                        {
                            sb.Append(item.Entry.DescriptionText());
                        }
                        sb.Append(item.Key.Key).Append(" = ").Append(item.Value).Append('\n');
                    }
                    sb.Append('\n');
                }

                File.WriteAllText(ConfigFilePath, sb.ToString(), UTF8NoBom);
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntryBase)
        {
            if (changedEntryBase == null)
            {
                throw new ArgumentNullException(nameof(changedEntryBase));
            }
            if (SaveOnConfigSet && !_reloading)
            {
                Save();
            }
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntryBase));
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            KeyValuePair<ConfigDefinition, ConfigEntryBase>[] snapshot;
            lock (_ioLock)
            {
                snapshot = Entries.ToArray();
            }
            return ((IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)snapshot).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
