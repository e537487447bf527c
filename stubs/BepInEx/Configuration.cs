// Stand-in for the plug-in loader's (BepInEx's) configuration: ConfigFile, which really reads and writes a
// .cfg file, ConfigEntry<T>, the descriptions and acceptable-value ranges, KeyboardShortcut and the
// converter between setting values and their text in the file. Written from how src/ uses these types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        static void Check(string text, string what)
        {
            if (text == null) throw new ArgumentNullException(what);
            if (text.Trim() != text) throw new ArgumentException("Leading or trailing blanks are not allowed", what);
            if (text.IndexOfAny(new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' }) >= 0)
                throw new ArgumentException("Characters = \\n \\t \\ \" ' [ ] are not allowed", what);
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// Takes no tags, unlike BepInEx, whose constructor also takes params object[] tags after
        /// the acceptable values.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) +
            " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        // Set while a value is held from elsewhere (a server's, through ServerSync): the file keeps this text.
        internal string HeldFileText;

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = description ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values are for " + Description.AcceptableValues.ValueType.Name +
                                            ", the setting is " + SettingType.Name);
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                new Logging.ManualLogSource("BepInEx").LogWarning(
                    $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender);

        // The lines written into the file above "key = value".
        public void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Replace("\r\n", "\n").Split('\n'))
                    writer.WriteLine("## " + line);
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. " +
                                     string.Join(", ", Enum.GetNames(SettingType).Take(2)) + ")");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>
    /// Carries nothing in this stub, unlike BepInEx, whose arguments name the changed setting
    /// through ChangedSetting, so a handler here cannot tell which setting changed.
    /// </summary>
    public class SettingChangedEventArgs : EventArgs
    {
    }

    public class ConfigFile
    {
        readonly object _gate = new object();
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values in the file whose setting has not been bound (yet); kept and written back.
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin _owner;
        bool _loading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? ""));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            lock (_gate)
            {
                ConfigEntryBase existing = _entries.FirstOrDefault(e => e.Definition.Equals(configDefinition));
                if (existing != null)
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                        $"Setting {configDefinition} is already bound as {existing.SettingType.Name}, not {typeof(T).Name}");
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries.Add(entry);
                if (_orphans.TryGetValue(configDefinition, out string text))
                {
                    _orphans.Remove(configDefinition);
                    _loading = true;
                    try { entry.SetSerializedValue(text); }
                    finally { _loading = false; }
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        // Reads the file: a bound setting takes the value found, others are kept for a later Bind.
        public void Reload()
        {
            lock (_gate)
            {
                _orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                    ConfigDefinition def;
                    try { def = new ConfigDefinition(section, key); }
                    catch (ArgumentException) { continue; }
                    _orphans[def] = value;
                }
                _loading = true;
                try
                {
                    foreach (ConfigEntryBase entry in _entries)
                        if (_orphans.TryGetValue(entry.Definition, out string text))
                        {
                            _orphans.Remove(entry.Definition);
                            entry.SetSerializedValue(text);
                        }
                }
                finally { _loading = false; }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        // Writes every bound setting (with its description) and every unbound value read from the file.
        public void Save()
        {
            lock (_gate)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var sb = new StringBuilder();
                using (var w = new StringWriter(sb, CultureInfo.InvariantCulture) { NewLine = "\n" })
                {
                    if (_owner != null)
                    {
                        w.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                        w.WriteLine($"## Plugin GUID: {_owner.GUID}");
                        w.WriteLine();
                    }
                    var rows = _entries.Select(e => (e.Definition, Entry: e, Text: (string)null))
                        .Concat(_orphans.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
                    foreach (var group in rows.GroupBy(r => r.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        w.WriteLine("[" + group.Key + "]");
                        foreach (var row in group)
                        {
                            w.WriteLine();
                            row.Entry?.WriteDescription(w);
                            // A bound setting whose HeldFileText is set is written with that text
                            // rather than its current value, which BepInEx never does, since it
                            // has no such field.
                            w.WriteLine(row.Definition.Key + " = " + (row.Entry != null ? row.Entry.HeldFileText ?? row.Entry.GetSerializedValue() : row.Text));
                        }
                        w.WriteLine();
                    }
                }
                File.WriteAllText(ConfigFilePath, sb.ToString().TrimEnd('\n') + "\n", new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(object sender)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs());
            if (!_loading && SaveOnConfigSet) Save();
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        readonly KeyCode[] _modifiers;

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = (modifiers ?? new KeyCode[0]).Where(m => !m.Equals(mainKey)).Distinct().ToArray();
        }

        bool IsSet => !MainKey.Equals(default(KeyCode));

        // Pressed this frame, with its modifiers held.
        public bool IsDown() => IsSet && ZInput.GetKeyDown(MainKey) && Modifiers.All(ZInput.GetKey);

        public override string ToString() =>
            IsSet ? string.Join(" + ", Modifiers.Concat(new[] { MainKey }).Select(k => k.ToString())) : "Not set";

        public string Serialize() => IsSet ? ToString() : "";

        // "Home", "LeftControl + Home": the last key is the main one, the others its modifiers.
        public static KeyboardShortcut Deserialize(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Trim() == "Not set") return Empty;
            KeyCode[] keys = text.Split(new[] { '+', ' ', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }

        public override bool Equals(object obj) =>
            obj is KeyboardShortcut o && MainKey.Equals(o.MainKey) && Modifiers.SequenceEqual(o.Modifiers);
        public override int GetHashCode() => Modifiers.Aggregate(MainKey.GetHashCode(), (h, k) => h * 31 + k.GetHashCode());
    }

    // Converts setting values to and from their text in the .cfg file.
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Fewer types pass here than in BepInEx: only strings, bools, enums, KeyboardShortcut,
        /// decimal and the primitive numbers. BepInEx also converts Unity's colours, vectors and
        /// quaternions and accepts added converters.
        /// </summary>
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(KeyboardShortcut) ||
            type.IsPrimitive && type != typeof(IntPtr) && type != typeof(UIntPtr) || type == typeof(decimal);

        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (type.IsEnum) return value.ToString();
            if (value is float f) return f.ToString("R", CultureInfo.InvariantCulture);
            if (value is double d) return d.ToString("R", CultureInfo.InvariantCulture);
            if (CanConvert(type)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("No converter for " + type);
        }

        public static object ConvertToValue(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text ?? "");
            text = (text ?? "").Trim();
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (CanConvert(type)) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("No converter for " + type);
        }

        static string Escape(string s) =>
            s.Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t").Replace("\"", "\\\"");

        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
