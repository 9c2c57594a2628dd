using System;
using BepInEx.Configuration;
using UnityEngine;

namespace ControllerChords
{
    /// <summary>One editable combo row: its own config entries and its state.</summary>
    internal sealed class ComboSlot
    {
        public int Index;
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<string> Buttons;
        public ConfigEntry<string> Action;
        public ConfigEntry<ComboMode> Mode;

        public ConfigurationManagerAttributes[] Attributes;
        public ButtonCombo Combo;
        public bool Active;                  // held press / toggle currently on
        public KeyCode[] ActiveKeys;         // keys held while Active (chosen at press time)

        /// <summary>
        /// A slot with only one of the two fields filled is not empty, so it is still checked in
        /// FindConflict.
        /// </summary>
        public bool IsEmpty { get { return string.IsNullOrEmpty(Buttons.Value) && string.IsNullOrEmpty(Action.Value); } }
        /// <summary>
        /// This does not check that the action resolves to any key. Fire warns about that instead.
        /// </summary>
        public bool IsLive { get { return Enabled.Value && Combo.IsValid && !string.IsNullOrEmpty(Action.Value); } }

        /// <summary>"Combo 07" — the section name in the cfg.</summary>
        public string Label { get { return "Combo " + Index.ToString("00"); } }

        /// <summary>
        /// Combo is a cached parse. It must be re-run after Buttons changes, or the engine keeps
        /// matching the old buttons.
        /// </summary>
        public void Reparse() { Combo = ButtonCombo.Parse(Buttons.Value); }
    }

    /// <summary>One of the fixed built-in combos.</summary>
    internal sealed class BuiltinCombo
    {
        public string Name;
        public ConfigEntry<string> Buttons;
        public ButtonCombo Combo;
        public Action Run;                   // does the work when the combo fires

        public void Reparse() { Combo = ButtonCombo.Parse(Buttons.Value); }
    }
}
