/*
 * Holds optional per-setting display choices; the nullable and reference fields start as null,
 * which leaves each choice unset, so a caller fills in only the ones it needs.
 */
using System;
using BepInEx.Configuration;

namespace ControllerChords
{
    // Display hints read by the configuration manager window for each setting.
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? ShowRangeAsPercent;
        public Action<ConfigEntryBase> CustomDrawer;
        public bool? Browsable;
        public string Category;
        public object DefaultValue;
        public bool? HideDefaultButton;
        public bool? HideSettingName;
        public string Description;
        public string DispName;
        public int? Order;
        public bool? ReadOnly;
        public bool? IsAdvanced;
        /// <summary>
        /// A paired text conversion for a setting's value, one in each direction.
        /// </summary>
        public Func<object, string> ObjToStr;
        public Func<string, object> StrToObj;
    }
}
