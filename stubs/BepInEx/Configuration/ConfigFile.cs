// Small working replacement of BepInEx (written from the mod's callers).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>A .cfg settings file: Bind creates (or returns) an entry, reading a value already in the file; Save writes them all.</summary>
    public partial class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        /// <summary>Bound entries, in the order they were bound.</summary>
        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> _order = new List<ConfigDefinition>();

        /// <summary>Values read from the file that no entry was bound to yet.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        private readonly BepInPlugin _ownerMetadata;
        private readonly object _ioLock = new object();
        private bool _disableSaving;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description, null));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            lock (_ioLock)
            {
                ConfigEntryBase existing;
                if (Entries.TryGetValue(configDefinition, out existing))
                    return (ConfigEntry<T>)existing;

                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                _order.Add(configDefinition);

                string homeless;
                if (OrphanedEntries.TryGetValue(configDefinition, out homeless))
                {
                    _disableSaving = true;
                    try { entry.SetSerializedValue(homeless); }
                    finally { _disableSaving = false; }
                    OrphanedEntries.Remove(configDefinition);
                }

                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Reads the file again: bound entries take its values, others wait as orphans.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                _disableSaving = true;
                try { ReadFile(); }
                finally { _disableSaving = false; }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        private void ReadFile()
        {
            OrphanedEntries.Clear();
            string section = string.Empty;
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
                if (eq <= 0 || section.Length == 0) continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                var def = new ConfigDefinition(section, key);
                ConfigEntryBase entry;
                if (Entries.TryGetValue(def, out entry)) entry.SetSerializedValue(value);
                else OrphanedEntries[def] = value;
            }
        }

        /// <summary>Writes every bound entry (and values nobody bound yet) to the file, by section.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                if (_disableSaving) return;
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                var sb = new StringBuilder();
                var w = new StringWriter(sb) { NewLine = "\n" };
                if (_ownerMetadata != null)
                {
                    w.WriteLine("## Settings file was created by plugin " + _ownerMetadata.Name + " v" + _ownerMetadata.Version);
                    w.WriteLine("## Plugin GUID: " + _ownerMetadata.GUID);
                    w.WriteLine();
                }

                var all = _order.Select(d => new { Def = d, Entry = Entries[d], Value = (string)null })
                    .Concat(OrphanedEntries.Select(o => new { Def = o.Key, Entry = (ConfigEntryBase)null, Value = o.Value }));
                // Sections are written in ordinal order of their names, so upper-case names sort
                // before lower-case ones; BepInEx orders them with the default, culture-aware
                // string comparer.
                foreach (var group in all.GroupBy(x => x.Def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    w.WriteLine("[" + group.Key + "]");
                    foreach (var item in group)
                    {
                        w.WriteLine();
                        if (item.Entry != null)
                        {
                            item.Entry.WriteDescription(w);
                            w.WriteLine(item.Def.Key + " = " + item.Entry.GetSerializedValue());
                        }
                        else
                        {
                            w.WriteLine(item.Def.Key + " = " + item.Value);
                        }
                    }
                    w.WriteLine();
                }
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            changedEntry.RaiseTypedSettingChanged(sender);
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet) Save();
        }

        // IDictionary over the bound entries (enumerates in bind order).

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_ioLock) return Entries[key]; }
            set => throw new InvalidOperationException("Directly setting a config entry is not supported");
        }

        public int Count { get { lock (_ioLock) return Entries.Count; } }
        public bool IsReadOnly => false;
        public ICollection<ConfigDefinition> Keys { get { lock (_ioLock) return _order.ToList(); } }
        public ICollection<ConfigEntryBase> Values { get { lock (_ioLock) return _order.Select(d => Entries[d]).ToList(); } }

        public bool ContainsKey(ConfigDefinition key) { lock (_ioLock) return Entries.ContainsKey(key); }
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item)
        {
            lock (_ioLock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).Contains(item);
        }

        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) { lock (_ioLock) return Entries.TryGetValue(key, out value); }

        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new InvalidOperationException("Use Bind to add entries");
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Add(item.Key, item.Value);

        public bool Remove(ConfigDefinition key)
        {
            lock (_ioLock)
            {
                _order.Remove(key);
                return Entries.Remove(key);
            }
        }

        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Contains(item) && Remove(item.Key);

        public void Clear()
        {
            lock (_ioLock)
            {
                Entries.Clear();
                _order.Clear();
            }
        }

        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex)
        {
            lock (_ioLock)
                foreach (var d in _order) array[arrayIndex++] = new KeyValuePair<ConfigDefinition, ConfigEntryBase>(d, Entries[d]);
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> snapshot;
            lock (_ioLock) snapshot = _order.Select(d => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(d, Entries[d])).ToList();
            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
