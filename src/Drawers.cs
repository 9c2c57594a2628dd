/*
 * Draws custom settings rows for a combo slot's Buttons and Action entries and a button that opens
 * the combo editor, using GUILayout calls that run each time the settings window draws. The
 * Buttons row starts or cancels Recorder for its own entry and writes the recorded text back into
 * the entry. The Action row shows ComboTargets.Describe and opens the picker for the slot whose
 * Action entry it draws.
 */
using System;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace ControllerChords
{
    /// <summary>
    /// Custom ConfigurationManager drawers for this plugin.
    /// </summary>
    internal static class ConfigDrawers
    {
        // --- the Buttons entry: record + a readable label ---------------------------

        public static void ButtonsDrawer(ConfigEntryBase entry)
        {
            // Only the row that owns the active recording shows the prompt; other rows keep their
            // normal label.
            bool recording = Recorder.Active && Recorder.Owner == entry;

            string text = entry.BoxedValue as string;
            GUILayout.Label(
                recording ? "Hold the buttons on your controller, then let go…"
                          : (string.IsNullOrEmpty(text) ? "(none)" : text),
                GUILayout.ExpandWidth(true));

            if (GUILayout.Button(recording ? "Cancel" : "Record", GUILayout.ExpandWidth(false)))
            {
                if (recording) Recorder.Cancel();
                else Recorder.Start(entry, "Record " + entry.Definition.Section + " " + entry.Definition.Key,
                                    combo =>
                                    {
                                        // A null result leaves the stored value unchanged.
                                        if (combo != null) entry.BoxedValue = combo;
                                    });
            }

            // An empty string parses to an invalid combo, so the slot stops firing.
            if (GUILayout.Button("Clear", GUILayout.ExpandWidth(false)))
                entry.BoxedValue = string.Empty;
        }

        // --- the Action entry: a picker ---------------------------------------------

        public static void ActionDrawer(ConfigEntryBase entry)
        {
            GUILayout.Label(ComboTargets.Describe(entry.BoxedValue as string), GUILayout.ExpandWidth(true));

            // The slot is found by reference equality on its Action entry; if no slot matches, the
            // click does nothing.
            if (GUILayout.Button("Choose…", GUILayout.ExpandWidth(false)))
                for (int i = 0; i < ComboEngine.Slots.Count; i++)
                    if (ComboEngine.Slots[i].Action == entry)
                    { ComboEditor.OpenPicker(ComboEngine.Slots[i]); return; }
        }

        public static void EditorButtonDrawer(ConfigEntryBase entry)
        {
            if (GUILayout.Button("Open the controller combo editor", GUILayout.ExpandWidth(true)))
                ComboEditor.Open();
        }
    }
}
