// Stand-in for BepInEx's configuration (BepInEx.Configuration), not the real BepInEx: a .cfg file
// of [Section] and "Key = value" lines with its entries, with only the members NorriDor calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>The values a setting accepts. No kind is used here; the type is kept so descriptions are built as usual.</summary>
    public abstract class AcceptableValueBase
    {
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>Whatever the mod attaches (e.g. an object with IsAdminOnly).</summary>
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        /// <summary>Raised after Value changed (and the file was saved).</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                // New values are not clamped here, since AcceptableValueBase has no members,
                // whereas BepInEx first clamps a new value through the entry's AcceptableValues.
                // This stub always saves the file on a change, while BepInEx saves only while the
                // file's SaveOnConfigSet is true.
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        /// <summary>Sets the value read from the file when the entry is bound, with no event and no save.</summary>
        internal void Load(string text)
        {
            // A value that fails to parse is dropped silently here and the default stays; BepInEx
            // also keeps the default but logs a warning about the value.
            try { value = (T)ConfigFile.Deserialize(text, typeof(T)); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException) { }
        }
    }

    /// <summary>
    /// One .cfg file: read when it is opened, written again whenever an entry is bound or set.
    /// Values in the file that no entry has claimed yet ("orphaned") are kept and written back.
    /// </summary>
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys => entries.Keys;

        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The entry, with the file's saved value when it has one, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            ConfigEntry<T> entry;
            lock (entries)
            {
                if (entries.TryGetValue(def, out var old)) return (ConfigEntry<T>)old;
                entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
                if (orphans.TryGetValue(def, out var saved))
                {
                    entry.Load(saved);
                    orphans.Remove(def);
                }
                entries[def] = entry;
            }
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            lock (entries)
            {
                entries.TryGetValue(new ConfigDefinition(section, key), out var e);
                entry = e as ConfigEntry<T>;
                return entry != null;
            }
        }

        void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>Sections sorted; each entry with its description, type and default as comments.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            lock (entries)
            {
                var all = entries.Keys.Concat(orphans.Keys);
                foreach (var section in all.Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
                {
                    text.Append('[').Append(section).Append("]\n\n");
                    foreach (var def in all.Where(d => d.Section == section).OrderBy(d => d.Key, StringComparer.Ordinal))
                    {
                        if (entries.TryGetValue(def, out var e))
                        {
                            foreach (var l in e.Description.Description.Split('\n'))
                                if (l.Trim().Length > 0) text.Append("## ").Append(l.TrimEnd()).Append('\n');
                            text.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                            text.Append("# Default value: ").Append(Serialize(e.DefaultValue)).Append('\n');
                            if (e.SettingType.IsEnum)
                                text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                            text.Append(def.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                        }
                        else text.Append(def.Key).Append(" = ").Append(orphans[def]).Append("\n\n");
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        internal static string Serialize(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        internal static object Deserialize(string text, Type type)
        {
            // Strings are read back exactly as written, and Serialize writes them unchanged,
            // whereas BepInEx escapes and unescapes backslashes and control characters such as
            // line breaks in string values.
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A key with optional modifier keys, written like "F5 + LeftShift" ("None" when empty).</summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? new KeyCode[0];

        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name or empty text throws here, and the entry's Load then keeps the
            // default, whereas BepInEx's Deserialize catches the error, logs it and returns an
            // empty shortcut.
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        /// <summary>
        /// With MainKey None this gives "None", whereas BepInEx's ToString returns "Not set" for an
        /// empty shortcut.
        /// </summary>
        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => (int)MainKey;
    }
}
