// Stand-in for BepInEx.Configuration.ConfigFile (the mod loader can't be had here): reads and writes the .cfg text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        // Bound entries in bind order.
        readonly List<ConfigEntryBase> order = new List<ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly object io = new object();
        bool loading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public BepInPlugin OwnerMetadata { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        // The file's "Key = value" lines no entry is bound to (yet). Non-public: callers reach it by reflection.
        protected internal Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys => entries.Keys;
        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase e);
            // An entry bound with a different type gives false here, while BepInEx casts the entry
            // it finds and throws InvalidCastException.
            entry = e as ConfigEntry<T>;
            return entry != null;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " can't be stored in a config file");
            lock (io)
            {
                if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                order.Add(entry);
                // A value the file already held for this key is taken over, quietly: the entry is only being made.
                if (OrphanedEntries.TryGetValue(configDefinition, out string raw))
                {
                    entry.Load(raw, false);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        // Called by an entry whose value really changed.
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !loading) Save();
        }

        /// <summary>
        /// BepInEx raises its ConfigReloaded event after reading the file, but this Reload raises
        /// no reload event.
        /// </summary>
        public void Reload()
        {
            lock (io)
            {
                loading = true;
                try
                {
                    OrphanedEntries.Clear();
                    string section = "";
                    foreach (string line in File.ReadAllLines(ConfigFilePath))
                    {
                        string t = line.Trim();
                        if (t.Length == 0 || t.StartsWith("#")) continue;
                        if (t.StartsWith("[") && t.EndsWith("]")) { section = t.Substring(1, t.Length - 2).Trim(); continue; }
                        int eq = t.IndexOf('=');
                        if (eq < 0) continue;
                        var def = new ConfigDefinition(section, t.Substring(0, eq).Trim());
                        string value = t.Substring(eq + 1).Trim();
                        if (entries.TryGetValue(def, out ConfigEntryBase entry)) entry.Load(value, true);
                        else OrphanedEntries[def] = value;
                    }
                }
                finally { loading = false; }
            }
        }

        public void Save()
        {
            lock (io)
            {
                var sb = new StringBuilder();
                if (OwnerMetadata != null)
                {
                    sb.AppendLine($"## Settings file was created by plugin {OwnerMetadata.Name} v{OwnerMetadata.Version}");
                    sb.AppendLine($"## Plugin GUID: {OwnerMetadata.GUID}");
                    sb.AppendLine();
                }
                var sections = order.Select(e => e.Definition.Section).Concat(OrphanedEntries.Keys.Select(d => d.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    sb.AppendLine("[" + section + "]");
                    foreach (ConfigEntryBase e in order.Where(e => e.Definition.Section == section))
                    {
                        sb.AppendLine();
                        e.WriteDescription(sb);
                        sb.AppendLine(e.Definition.Key + " = " + e.GetSerializedValue());
                    }
                    foreach (var kv in OrphanedEntries.Where(kv => kv.Key.Section == section))
                    {
                        sb.AppendLine();
                        sb.AppendLine(kv.Key.Key + " = " + kv.Value);
                    }
                    sb.AppendLine();
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString().TrimEnd() + Environment.NewLine);
            }
        }
    }
}
