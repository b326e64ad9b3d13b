// Stand-in for ServerSync's ConfigSync: it only keeps what it is given (version settings, the
// locking entry, the entries marked for synchronization). There is no server here, so nothing is
// sent or received and every entry keeps its local value.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        private readonly List<SyncedConfigEntryBase> _entries = new List<SyncedConfigEntryBase>();

        public ConfigSync(string name)
        {
        }

        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool ModRequired { get; set; }

        public ConfigEntryBase LockingConfigEntry { get; private set; }
        public IReadOnlyList<SyncedConfigEntryBase> ConfigEntries => _entries;

        public ConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
        {
            LockingConfigEntry = lockingConfig;
            return lockingConfig;
        }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            _entries.Add(synced);
            return synced;
        }
    }

    public abstract class SyncedConfigEntryBase
    {
        protected SyncedConfigEntryBase(ConfigEntryBase baseConfig)
        {
            BaseConfig = baseConfig;
        }

        public ConfigEntryBase BaseConfig { get; }

        /// <summary>True when the entry should follow the server while the locking entry is on.</summary>
        public bool SynchronizedConfig { get; set; } = true;
    }

    public sealed class SyncedConfigEntry<T> : SyncedConfigEntryBase
    {
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) : base(sourceConfig)
        {
        }
    }
}
