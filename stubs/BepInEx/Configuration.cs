// Stand-in for BepInEx.Configuration, written from Controller Chords' calls: a plugin's settings in
// BepInEx/config/<GUID>.cfg. Values found in the file are what Bind returns; every change is
// written back. The file holds sections and keys as the plugin names them, one "Key = Value" a
// line, values as text (strings, bool, int, float, enums, KeyboardShortcut).
using System;
using System.Collections;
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
        public ConfigDefinition(string section, string key)
        {
            // No check of the names is made here; BepInEx's ConfigDefinition throws
            // ArgumentException for a section or key that has leading or trailing whitespace or
            // characters such as =, brackets, quotes or line breaks.
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) { return other != null && other.Section == Section && other.Key == Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// The range is kept as given; BepInEx's constructor throws ArgumentException when minValue
        /// is not lower than maxValue.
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
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? new ConfigDescription(string.Empty);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() { return ConfigText.Write(BoxedValue); }
        /// <summary>
        /// Text that the setting's type can't take throws here, and Bind catches it; BepInEx's
        /// SetSerializedValue catches the failure itself, logs a warning and keeps the current
        /// value.
        /// </summary>
        public void SetSerializedValue(string text) { BoxedValue = ConfigText.Read(text, SettingType); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), description)
        {
            value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return value; }
            set
            {
                T next = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(this.value, next))
                {
                    return;
                }
                this.value = next;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    /// <summary>A key with modifiers, written "LeftShift + E" (the last is the main key).</summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers ?? new KeyCode[0];
        }

        public static KeyboardShortcut Empty { get { return new KeyboardShortcut(KeyCode.None); } }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get { return modifiers ?? new KeyCode[0]; } }

        /// <summary>True in the frame its main key goes down while its modifiers are held.</summary>
        public bool IsDown()
        {
            // Other keys held at the same time don't matter here; BepInEx's IsDown is also false
            // while a key that is not part of the shortcut is held.
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        }

        public override string ToString()
        {
            return MainKey == KeyCode.None ? "None" : string.Join(" + ", Modifiers.Concat(new[] { MainKey }));
        }

        public static KeyboardShortcut Parse(string text)
        {
            var keys = text.Split('+').Select(k => k.Trim()).Where(k => k.Length > 0)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }

        public bool Equals(KeyboardShortcut other) { return ToString() == other.ToString(); }
        public override bool Equals(object obj) { return obj is KeyboardShortcut other && Equals(other); }
        public override int GetHashCode() { return ToString().GetHashCode(); }
    }

    internal static class ConfigText
    {
        public static string Write(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case IFormattable f when !(value is Enum): return f.ToString(null, CultureInfo.InvariantCulture);
                default: return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }

        public static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read from the file for settings not bound yet.</summary>
        private readonly Dictionary<ConfigDefinition, string> unbound = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    unbound[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (unbound.TryGetValue(definition, out string text))
            {
                unbound.Remove(definition);
                try { entry.SetSerializedValue(text); }
                catch (Exception) { System.Console.WriteLine("[BepInEx] " + definition + ": \"" + text + "\" is not a " + typeof(T).Name + "; the default stays"); }
            }
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            var lines = entries.Values.Select(e => (e.Definition, Value: e.GetSerializedValue(), e.Description.Description))
                .Concat(unbound.Select(u => (Definition: u.Key, u.Value, Description: (string)null)));
            foreach (var section in lines.GroupBy(l => l.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append("]\n");
                foreach (var line in section)
                {
                    // Each setting gets only its description and its "Key = Value" line; BepInEx's
                    // file also opens with a header that names the plugin, and gives each setting
                    // # lines for its type, default value and acceptable values.
                    if (!string.IsNullOrEmpty(line.Description))
                    {
                        text.Append("\n## ").Append(line.Description.Replace("\n", " ")).Append('\n');
                    }
                    text.Append(line.Definition.Key).Append(" = ").Append(line.Value).Append('\n');
                }
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { return entries[key]; }
            set { throw new NotSupportedException(); }
        }

        public ICollection<ConfigDefinition> Keys { get { return entries.Keys; } }
        public ICollection<ConfigEntryBase> Values { get { return entries.Values; } }
        public int Count { get { return entries.Count; } }
        public bool IsReadOnly { get { return true; } }
        public bool ContainsKey(ConfigDefinition key) { return entries.ContainsKey(key); }
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) { return entries.TryGetValue(key, out value); }
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { return entries.Contains(item); }
        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex) { ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)entries).CopyTo(array, arrayIndex); }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { return entries.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Add(ConfigDefinition key, ConfigEntryBase value) { throw new NotSupportedException(); }
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { throw new NotSupportedException(); }
        public bool Remove(ConfigDefinition key) { throw new NotSupportedException(); }
        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { throw new NotSupportedException(); }
        public void Clear() { throw new NotSupportedException(); }
    }
}
