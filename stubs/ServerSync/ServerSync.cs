// Stand-in for ServerSync, the config-sync library the game's mods share: a ConfigSync keeps a mod's synced
// settings and its lock switch. The server's values go to each client (Snapshot on the server, Apply on the
// client, called by the game's network stand-in) and hold there while locked, admins excepted; a client
// whose mod version is below MinimumRequiredVersion is refused while ModRequired. Written from how src/ uses it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;

namespace ServerSync
{
    public abstract class OwnConfigEntryBase
    {
        public abstract ConfigEntryBase BaseConfig { get; }
        public bool SynchronizedConfig = true;
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;
        public override ConfigEntryBase BaseConfig => SourceConfig;
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) { SourceConfig = sourceConfig; }
    }

    public class ConfigSync
    {
        public static readonly List<ConfigSync> ConfigSyncs = new List<ConfigSync>();
        // Raised on the source of truth when one of its synced values changes, so the network can resend.
        public static event Action<ConfigSync> SourceChanged;

        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;

        // True on a server, and on a client until it has received the server's values.
        public bool IsSourceOfTruth { get; private set; } = true;
        // The server's version as received with the last snapshot.
        public string ServerVersion { get; private set; }

        readonly List<OwnConfigEntryBase> _entries = new List<OwnConfigEntryBase>();
        OwnConfigEntryBase _lockEntry;
        bool? _forceLock;
        bool _applying;
        // Client side: the server's values (serialized) and the local values they replaced.
        readonly Dictionary<ConfigEntryBase, string> _serverValues = new Dictionary<ConfigEntryBase, string>();
        readonly Dictionary<ConfigEntryBase, object> _localValues = new Dictionary<ConfigEntryBase, object>();
        bool _serverLocked, _holding;

        public ConfigSync(string name)
        {
            Name = name;
            lock (ConfigSyncs) ConfigSyncs.Add(this);
        }

        public static ConfigSync Find(string name) { lock (ConfigSyncs) return ConfigSyncs.FirstOrDefault(c => c.Name == name); }

        public IEnumerable<OwnConfigEntryBase> AllConfigs => _entries;

        // Client side: whether the server's values are in force here, which Apply decides.
        public bool StandInHoldsServerValues => _holding;

        // Locked: on a client, the lock received from the server; otherwise the lock entry's own value.
        public bool IsLocked
        {
            get => _forceLock ?? (IsSourceOfTruth ? LockValue() : _serverLocked);
            set => _forceLock = value;
        }

        bool LockValue() =>
            _lockEntry != null && Convert.ToBoolean(_lockEntry.BaseConfig.BoxedValue, CultureInfo.InvariantCulture);

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            SyncedConfigEntry<T> synced = AddConfigEntry(lockingConfig);
            _lockEntry = synced;
            return synced;
        }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            if (_entries.FirstOrDefault(e => e.BaseConfig == configEntry) is SyncedConfigEntry<T> known) return known;
            // A plug-in loaded again in the same process (a test) binds a new entry under the same key.
            _entries.RemoveAll(e => e.BaseConfig.Definition.Equals(configEntry.Definition));
            var synced = new SyncedConfigEntry<T>(configEntry);
            _entries.Add(synced);
            configEntry.SettingChanged += (s, e) => OnEntryChanged(configEntry);
            return synced;
        }

        void OnEntryChanged(ConfigEntryBase entry)
        {
            if (_applying) return;
            if (IsSourceOfTruth) { SourceChanged?.Invoke(this); return; }
            // A client changed a value the server holds: while held, the server's value comes back.
            if (_holding && _serverValues.TryGetValue(entry, out string server))
            {
                Hold(entry);
                Set(entry, server);
            }
        }

        IEnumerable<ConfigEntryBase> Synced() => _entries.Where(e => e.SynchronizedConfig).Select(e => e.BaseConfig);

        // Server side: the versions, the lock and every synced value, one "section\tkey\tvalue" line each.
        public string Snapshot()
        {
            var sb = new StringBuilder();
            sb.Append("version\t").Append(CurrentVersion ?? "").Append('\n');
            sb.Append("minimum\t").Append(MinimumRequiredVersion ?? "").Append('\n');
            sb.Append("required\t").Append(ModRequired ? "true" : "false").Append('\n');
            sb.Append("locked\t").Append(IsLocked ? "true" : "false").Append('\n');
            foreach (ConfigEntryBase e in Synced())
                sb.Append(e.Definition.Section).Append('\t').Append(e.Definition.Key).Append('\t')
                  .Append(e.GetSerializedValue()).Append('\n');
            return sb.ToString();
        }

        // Client side: takes the server's snapshot. While the server is locked and this player is no admin,
        // the synced settings take the server's values (not written to the local file) and keep them.
        public void Apply(string snapshot, bool isAdmin)
        {
            var values = new Dictionary<(string, string), string>();
            _serverLocked = false;
            foreach (string line in (snapshot ?? "").Split('\n'))
            {
                string[] f = line.Split('\t');
                if (f.Length == 2)
                {
                    if (f[0] == "version") ServerVersion = f[1];
                    else if (f[0] == "locked") _serverLocked = f[1] == "true";
                }
                else if (f.Length == 3) values[(f[0], f[1])] = f[2];
            }
            IsSourceOfTruth = false;
            _serverValues.Clear();
            foreach (ConfigEntryBase e in Synced())
                if (values.TryGetValue((e.Definition.Section, e.Definition.Key), out string v))
                    _serverValues[e] = v;
            _holding = _serverLocked && !isAdmin;
            if (_holding)
                foreach (var kv in _serverValues)
                {
                    if (!_localValues.ContainsKey(kv.Key)) Hold(kv.Key);
                    Set(kv.Key, kv.Value);
                }
            else Restore(false);
        }

        // Remembers the local value; the config file keeps it while the server's value is in force.
        void Hold(ConfigEntryBase entry)
        {
            _localValues[entry] = entry.BoxedValue;
            entry.HeldFileText = entry.GetSerializedValue();
        }

        // On leaving the server: the local values come back and this side is its own source of truth again.
        public void Release() => Restore(true);

        void Restore(bool leave)
        {
            foreach (var kv in _localValues)
            {
                kv.Key.HeldFileText = null;
                SetBoxed(kv.Key, kv.Value);
            }
            _localValues.Clear();
            _holding = false;
            if (!leave) return;
            _serverValues.Clear();
            _serverLocked = false;
            ServerVersion = null;
            IsSourceOfTruth = true;
        }

        void Set(ConfigEntryBase entry, string serialized) =>
            WithoutSaving(entry, () => entry.SetSerializedValue(serialized));

        void SetBoxed(ConfigEntryBase entry, object value) => WithoutSaving(entry, () => entry.BoxedValue = value);

        void WithoutSaving(ConfigEntryBase entry, Action set)
        {
            bool save = entry.ConfigFile.SaveOnConfigSet;
            entry.ConfigFile.SaveOnConfigSet = false;
            _applying = true;
            try { set(); }
            finally { _applying = false; entry.ConfigFile.SaveOnConfigSet = save; }
        }

        // Server side: whether a client reporting this mod version (null: no mod) may join.
        public bool Accepts(string clientVersion)
        {
            if (!ModRequired) return true;
            if (string.IsNullOrEmpty(clientVersion)) return false;
            return string.IsNullOrEmpty(MinimumRequiredVersion) || CompareVersions(clientVersion, MinimumRequiredVersion) >= 0;
        }

        // The "name\tversion" lines a client reports on connecting.
        public static string Versions()
        {
            lock (ConfigSyncs) return string.Concat(ConfigSyncs.Select(c => c.Name + "\t" + (c.CurrentVersion ?? "") + "\n"));
        }

        // Server side: null if a client reporting these versions may join, else why not.
        public static string Refusal(string clientVersions)
        {
            var reported = new Dictionary<string, string>();
            foreach (string line in (clientVersions ?? "").Split('\n'))
            {
                string[] f = line.Split('\t');
                if (f.Length == 2) reported[f[0]] = f[1];
            }
            List<ConfigSync> all;
            lock (ConfigSyncs) all = ConfigSyncs.ToList();
            var reasons = new List<string>();
            foreach (ConfigSync c in all)
            {
                reported.TryGetValue(c.Name, out string v);
                if (c.Accepts(v)) continue;
                string name = c.DisplayName ?? c.Name;
                reasons.Add(string.IsNullOrEmpty(v)
                    ? $"{name} is not installed; version {c.MinimumRequiredVersion ?? c.CurrentVersion} or later is required."
                    : $"{name} {v} is too old; version {c.MinimumRequiredVersion} or later is required.");
            }
            return reasons.Count == 0 ? null : string.Join("\n", reasons);
        }

        static int CompareVersions(string a, string b)
        {
            Version va = BepInEx.BepInPlugin.ParseVersion(a), vb = BepInEx.BepInPlugin.ParseVersion(b);
            return va != null && vb != null ? va.CompareTo(vb) : string.CompareOrdinal(a, b);
        }
    }
}
