// Stand-in for BepInEx's configuration API: ConfigFile, ConfigEntry<T>, ConfigDescription,
// AcceptableValueRange<T> and KeyboardShortcut. A ConfigFile reads its .cfg once when created, each
// Bind takes the value saved there (clamped to the entry's range) or the default, and every bind or
// change writes the whole file back: [Section] headers, a "## " description line, then Key = Value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        /// <summary>Values read from the file whose keys are not bound yet; they are kept on save.</summary>
        private readonly Dictionary<(string Section, string Key), string> _unbound =
            new Dictionary<(string Section, string Key), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int split = line.IndexOf('=');
                    if (split > 0)
                        _unbound[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntryBase existing = _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (_unbound.TryGetValue((section, key), out string text))
            {
                _unbound.Remove((section, key));
                try { entry.Load(ValueText.Read(text, typeof(T))); }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
                {
                    Debug.LogWarning($"Config value \"{text}\" for [{section}] {key} could not be read; using the default.");
                }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>For the host: finds a bound entry by key, ignoring case.</summary>
        public bool TryGetEntry(string key, out ConfigEntryBase entry)
        {
            entry = _entries.FirstOrDefault(e => string.Equals(e.Definition.Key, key, StringComparison.OrdinalIgnoreCase));
            return entry != null;
        }

        public void Save()
        {
            var text = new StringBuilder();
            IEnumerable<string> sections = _entries.Select(e => e.Definition.Section)
                .Concat(_unbound.Keys.Select(k => k.Section))
                .Distinct()
                .OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append(']').AppendLine().AppendLine();
                foreach (ConfigEntryBase entry in _entries.Where(e => e.Definition.Section == section))
                {
                    // BepInEx also writes a file header and, for each entry, comment lines for the
                    // setting type, default value and acceptable range; this stub writes only the
                    // ## description.
                    string description = entry.Description.Description;
                    if (!string.IsNullOrEmpty(description))
                        text.Append("## ").AppendLine(description.Replace("\n", "\n## "));
                    text.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
                }
                foreach (KeyValuePair<(string Section, string Key), string> pair in _unbound.Where(p => p.Key.Section == section))
                    text.Append(pair.Key.Key).Append(" = ").AppendLine(pair.Value).AppendLine();
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public sealed class ConfigDefinition
    {
        /// <summary>
        /// BepInEx throws for a section or key with leading or trailing whitespace or with
        /// characters such as '=', brackets or quotes; this stub takes any text.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? new ConfigDescription(string.Empty, null);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public ConfigDescription Description { get; }

        /// <summary>Setting it clamps to the acceptable values, saves the file and, on a change, raises SettingChanged.</summary>
        public abstract object BoxedValue { get; set; }

        public event EventHandler SettingChanged;

        public string GetSerializedValue() => ValueText.Write(BoxedValue);

        /// <summary>For the host, as a configuration manager does: parses the text and sets BoxedValue.</summary>
        public void SetSerializedValue(string value) => BoxedValue = ValueText.Read(value, SettingType);

        /// <summary>Sets the value read from the file: clamped, without saving or raising SettingChanged.</summary>
        internal abstract void Load(object value);

        protected void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), description)
        {
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                T clamped = Clamp(value);
                // Text forms are compared so that, e.g., two equal shortcuts count as unchanged.
                if (ValueText.Write(clamped) == ValueText.Write(_value)) return;
                _value = clamped;
                ConfigFile.Save();
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void Load(object value) => _value = Clamp((T)value);

        private T Clamp(T value) =>
            Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags argument is dropped here, while BepInEx keeps it in ConfigDescription.Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx throws when a bound is null or the minimum is not below the maximum; this stub
        /// accepts any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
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
    }

    /// <summary>
    /// IsPressed here checks only the listed keys, while BepInEx also requires that no other
    /// modifier key be held.
    /// </summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? Array.Empty<KeyCode>();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        /// <summary>True while the main key and every modifier are held.</summary>
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);

        /// <summary>Text form: the main key, then each modifier, joined by " + " (e.g. "Tab + LeftShift").</summary>
        public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>
        /// An unknown key name makes Enum.Parse throw here, whereas BepInEx logs an error and
        /// returns an empty shortcut.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+')
                .Select(part => part.Trim())
                .Where(part => part.Length > 0)
                .Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part, true))
                .ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    /// <summary>Text form of config values, in the invariant culture.</summary>
    internal static class ValueText
    {
        public static string Write(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case KeyboardShortcut shortcut: return shortcut.Serialize();
                case IFormattable formattable: return formattable.ToString(null, CultureInfo.InvariantCulture);
                default: return value?.ToString() ?? string.Empty;
            }
        }

        public static object Read(string text, Type type)
        {
            text = (text ?? string.Empty).Trim();
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
