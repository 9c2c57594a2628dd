/*
 * Turns a combo's Action string into keyboard keys and readable text. A target is either "mod:"
 * followed by guid|section|key, naming another loaded plugin's KeyCode or KeyboardShortcut config
 * entry, or a '+'-separated key list, optionally prefixed with "keys:". Mod entries are read at
 * call time, so later rebinds in that plugin take effect on the next press. Resolve fills a
 * caller's list, Describe and EntryValueText build labels, and ScanModHotkeys lists other plugins'
 * key-typed entries with Target strings that FindModEntry and Resolve accept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace ControllerChords
{
    /// <summary>
    /// One key-typed setting found by ScanModHotkeys; CurrentValue reads the entry fresh on each
    /// access.
    /// </summary>
    internal sealed class ModHotkey
    {
        public string Guid;
        public string ModName;
        public string Section;
        public string Key;
        public ConfigEntryBase Entry;

        /// <summary>
        /// Example: Guid "a.b", Section "Hotkeys", Key "Open" give "mod:a.b|Hotkeys|Open".
        /// </summary>
        public string Target { get { return ComboTargets.ModPrefix + Guid + "|" + Section + "|" + Key; } }
        public string CurrentValue { get { return ComboTargets.EntryValueText(Entry); } }
    }

    internal static class ComboTargets
    {
        public const string ModPrefix = "mod:";
        public const string KeysPrefix = "keys:"; // optional, for legacy/hand-written "keys:F5"

        /// <summary>
        /// Fills <paramref name="keys"/> with what the target is bound to right now. "None"/"Disabled"
        /// leaves it empty.
        /// </summary>
        public static bool Resolve(string target, List<KeyCode> keys)
        {
            // The list is cleared first, so a false return always leaves it empty.
            keys.Clear();
            if (string.IsNullOrEmpty(target)) return false;

            // Returns false when the plugin or entry is missing, or when the entry is bound to
            // None.
            if (target.StartsWith(ModPrefix, StringComparison.OrdinalIgnoreCase))
            {
                ConfigEntryBase entry = FindModEntry(target);
                if (entry == null) return false;
                AddEntryKeys(entry, keys);
                return keys.Count > 0;
            }

            // Stripping the prefix makes "F5+LeftShift" and "keys:F5+LeftShift" parse the same
            // way.
            string body = target.StartsWith(KeysPrefix, StringComparison.OrdinalIgnoreCase)
                ? target.Substring(KeysPrefix.Length)
                : target;

            // Parts that fail to parse or parse to None are dropped silently, and duplicates keep
            // their first position. Example: "LeftControl+s+1+Bogus" gives LeftControl, S, Alpha1.
            foreach (string part in body.Split('+'))
            {
                KeyCode key;
                if (TryParseKey(part, out key) && key != KeyCode.None && !keys.Contains(key))
                    keys.Add(key);
            }
            return keys.Count > 0;
        }

        /// <summary>
        /// Writes enum names joined by '+', which Resolve and TryParseKey read back.
        /// </summary>
        public static string KeysTarget(IList<KeyCode> keys)
        {
            return KeysPrefix + string.Join("+", keys.Select(k => k.ToString()).ToArray());
        }

        public static string Describe(string target)
        {
            if (string.IsNullOrEmpty(target)) return "(nothing chosen)";

            if (target.StartsWith(ModPrefix, StringComparison.OrdinalIgnoreCase))
            {
                string guid, section, key;
                // A malformed mod target is shown as its raw text.
                if (!SplitModTarget(target, out guid, out section, out key)) return target;

                PluginInfo info;
                // A plugin that is not installed still shows the stored key name, plus the GUID.
                if (!Chainloader.PluginInfos.TryGetValue(guid, out info) || info == null)
                    return key + "  (mod not installed: " + guid + ")";

                ConfigEntryBase entry = FindModEntry(target);
                string current = entry != null ? EntryValueText(entry) : "setting missing";
                return info.Metadata.Name + " › " + key + "  [" + current + "]";
            }

            List<KeyCode> keys = new List<KeyCode>();
            Resolve(target, keys);
            // When no key can be parsed, the raw text is shown.
            if (keys.Count == 0) return target;
            return "Key " + string.Join(" + ", keys.Select(KeyName).ToArray());
        }

        public static string EntryValueText(ConfigEntryBase entry)
        {
            if (entry == null) return string.Empty;

            object value = entry.BoxedValue;
            if (value is KeyCode)
                return KeyName((KeyCode)value);

            if (value is KeyboardShortcut)
            {
                KeyboardShortcut shortcut = (KeyboardShortcut)value;
                // A shortcut whose main key is None reads "none", whatever its modifiers are.
                if (shortcut.MainKey == KeyCode.None) return "none";
                var parts = shortcut.Modifiers.Select(KeyName).ToList();
                parts.Add(KeyName(shortcut.MainKey));
                return string.Join(" + ", parts.ToArray());
            }

            // Any other setting type falls back to an invariant-culture string.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static string KeyName(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftShift: return "LShift";
                case KeyCode.RightShift: return "RShift";
                case KeyCode.LeftControl: return "LCtrl";
                case KeyCode.RightControl: return "RCtrl";
                case KeyCode.LeftAlt: return "LAlt";
                case KeyCode.RightAlt: return "RAlt";
                case KeyCode.Return: return "Enter";
                case KeyCode.Escape: return "Esc";
                case KeyCode.BackQuote: return "`";
                case KeyCode.Mouse0: return "Left click";
                case KeyCode.Mouse1: return "Right click";
                case KeyCode.Mouse2: return "Middle click";
            }

            string name = key.ToString();
            // Only "Alpha" plus one character is shortened, so Alpha1 becomes "1".
            if (name.StartsWith("Alpha", StringComparison.Ordinal) && name.Length == 6)
                return name.Substring(5);
            return name;
        }

        /// <summary>Reads "F5", "h", "1", "LeftControl", "None"... Case-insensitive.</summary>
        public static bool TryParseKey(string text, out KeyCode key)
        {
            key = KeyCode.None;
            if (string.IsNullOrEmpty(text)) return false;

            string name = text.Trim();
            // Without this, Enum.Parse would read "5" as the numeric enum value 5 rather than the
            // 5 key.
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Alpha" + name;

            try
            {
                // Case-insensitive, so "leftcontrol" works. If parsing throws, key keeps the None
                // set above and the method returns false.
                key = (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>A bare modifier key.</summary>
        public static bool IsModifierKey(KeyCode key)
        {
            return key == KeyCode.LeftShift || key == KeyCode.RightShift
                || key == KeyCode.LeftControl || key == KeyCode.RightControl
                || key == KeyCode.LeftAlt || key == KeyCode.RightAlt
                || key == KeyCode.AltGr;
        }

        public static ConfigEntryBase FindModEntry(string target)
        {
            string guid, section, key;
            // Needs the plugin's instance to be loaded and an exact section/key match; each failed
            // step returns null.
            if (!SplitModTarget(target, out guid, out section, out key)) return null;

            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(guid, out info) || info == null || info.Instance == null)
                return null;

            ConfigEntryBase entry;
            // The ConfigFile is read through its IDictionary interface for a TryGetValue lookup.
            if (!((IDictionary<ConfigDefinition, ConfigEntryBase>)info.Instance.Config).TryGetValue(new ConfigDefinition(section, key), out entry))
                return null;

            return entry;
        }

        private static bool SplitModTarget(string target, out string guid, out string section, out string key)
        {
            guid = section = key = null;
            if (target == null || !target.StartsWith(ModPrefix, StringComparison.OrdinalIgnoreCase)) return false;
            // Parts after the section are joined back, so a key containing '|' survives:
            // "mod:g|s|a|b" gives guid g, section s and key "a|b". Guid and section cannot contain
            // '|'.
            string[] parts = target.Substring(ModPrefix.Length).Split('|');
            if (parts.Length < 3) return false;
            guid = parts[0];
            section = parts[1];
            key = string.Join("|", parts, 2, parts.Length - 2);
            return true;
        }

        private static void AddEntryKeys(ConfigEntryBase entry, List<KeyCode> keys)
        {
            object value = entry.BoxedValue;

            if (value is KeyCode)
            {
                KeyCode key = (KeyCode)value;
                // A KeyCode entry set to None adds nothing, so Resolve returns false for it.
                if (key != KeyCode.None) keys.Add(key);
                return;
            }

            if (value is KeyboardShortcut)
            {
                KeyboardShortcut shortcut = (KeyboardShortcut)value;
                if (shortcut.MainKey == KeyCode.None) return;
                // Modifiers come before the main key, in the same order EntryValueText uses.
                foreach (KeyCode mod in shortcut.Modifiers)
                    if (mod != KeyCode.None && !keys.Contains(mod)) keys.Add(mod);
                keys.Add(shortcut.MainKey);
            }
        }

        public static List<ModHotkey> ScanModHotkeys()
        {
            List<ModHotkey> found = new List<ModHotkey>();

            foreach (KeyValuePair<string, PluginInfo> item in Chainloader.PluginInfos)
            {
                PluginInfo info = item.Value;
                if (info == null || info.Instance == null) continue;
                // Skips this plugin's own entries.
                if (item.Key == ControllerChordsPlugin.PluginGuid) continue;

                ConfigFile config;
                // A plugin whose Config getter throws is skipped.
                try { config = info.Instance.Config; }
                catch { continue; }
                if (config == null) continue;

                // Iterates over a copy of the keys.
                foreach (ConfigDefinition definition in config.Keys.ToList())
                {
                    ConfigEntryBase entry = config[definition];
                    if (entry == null) continue;
                    // Only KeyCode and KeyboardShortcut settings are offered.
                    if (entry.SettingType != typeof(KeyCode) && entry.SettingType != typeof(KeyboardShortcut)) continue;

                    found.Add(new ModHotkey
                    {
                        Guid = item.Key,
                        ModName = info.Metadata.Name,
                        Section = definition.Section,
                        Key = definition.Key,
                        Entry = entry
                    });
                }
            }

            // Sorts by mod name, then section, then key, all case-insensitive.
            found.Sort((a, b) =>
            {
                int c = string.Compare(a.ModName, b.ModName, StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c;
                c = string.Compare(a.Section, b.Section, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase);
            });
            return found;
        }
    }
}
