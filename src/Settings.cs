/*
 * Holds BepInEx configuration entries as static fields that the rest of the plugin reads. Nothing
 * here binds them, so every field stays null until some code assigns it a bound entry.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ControllerChords
{
    /// <summary>
    /// Being static, each entry is shared process-wide. Reading Value from a field that has not
    /// been assigned throws NullReferenceException.
    /// </summary>
    internal static class Settings
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> LogEvents;
        public static ConfigEntry<string> EditorButton;
        public static ConfigEntry<KeyboardShortcut> EditorKey;
        public static ConfigEntry<bool> CombosInMenus;
        public static ConfigEntry<bool> BlockGameButtons;
        public static ConfigEntry<bool> BlockHeldButtonsAfterCombo;
        public static ConfigEntry<float> TapSeconds;
        public static ConfigEntry<bool> ShowToasts;
        public static ConfigEntry<string> ShortcutConfigMenu;
        public static ConfigEntry<string> ShortcutEditor;
        public static ConfigEntry<string> ShortcutCursor;
        public static ConfigEntry<bool> KeyboardEnabled;
        public static ConfigEntry<bool> KeyboardForModMenus;
        public static ConfigEntry<float> UiScale;
        public static ConfigEntry<bool> CursorForConfigManager;
        public static ConfigEntry<float> CursorSpeed;
        public static ConfigEntry<float> ScrollSpeed;
    }
}
