using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ControllerChords
{
    // Switches Valheim's shared input source from keyboard/mouse to the controller and keeps them
    // mutually exclusive while controller UI (an in-game Canvas or an IMGUI panel) is interactive.
    internal static class GamepadCapture
    {
        /// <summary>
        /// Each caller registers under its own name. Capture stays on while any name remains, so
        /// one owner letting go does not end another owner's capture.
        /// </summary>
        private static readonly HashSet<string> Owners = new HashSet<string>();
        private static bool applied;
        private static int restoreNavigationFrame = -1;
        public static bool Active { get { return Owners.Count > 0; } }

        public static void Set(string owner, bool on)
        {
            // Add and Remove return false for a repeated or unknown owner, so Apply runs only when
            // the set really changed.
            if (on ? Owners.Add(owner) : Owners.Remove(owner)) Apply();
        }

        public static void Maintain()
        {
            if (!applied)
            {
                // Navigation is handed back once, on the frame scheduled by Apply. Until then the
                // controller UI still keeps it.
                if (restoreNavigationFrame >= 0 && Time.frameCount >= restoreNavigationFrame)
                {
                    restoreNavigationFrame = -1;
                    if (EventSystem.current != null) EventSystem.current.sendNavigationEvents = true;
                }
                return;
            }
            // While captured, the flag is set again every frame if anything cleared it. Errors are
            // ignored so Maintain never throws.
            try { if (!ZInput.VirtualKeyboardOpen) ZInput.VirtualKeyboardOpen = true; } catch { }
            EventSystem s = EventSystem.current;
            if (s != null && s.sendNavigationEvents) s.sendNavigationEvents = false;
        }

        private static void Apply()
        {
            bool on = Owners.Count > 0;
            if (on == applied) return;
            applied = on;
            // On release, the flag stays on if a native game text field still has its own virtual
            // keyboard open.
            try { ZInput.VirtualKeyboardOpen = on || GUIFramework.GuiInputField.VirtualKeyboardOpen; }
            catch (Exception e) { ControllerChordsPlugin.Log.LogWarning("Could not switch Valheim gamepad input: " + e.Message); }

            if (on)
            {
                // A new capture cancels a navigation restore still pending from an earlier
                // release.
                restoreNavigationFrame = -1;
                EventSystem s = EventSystem.current;
                if (s != null) s.sendNavigationEvents = false;
                // Release held buttons so a button still physically held when capture opens cannot fire a combo.
                ComboEngine.ReleaseHeld(false);
            }
            else
            {
                // Valheim and several UI frameworks touch Unity's single EventSystem after a panel or
                // text box closes. Give that native cleanup a couple of frames to finish, then return
                // navigation ownership while the controller remains the active Valheim input source.
                restoreNavigationFrame = Time.frameCount + 2;
            }
        }

        /// <summary>
        /// Clears every owner at once. Apply does nothing if capture was already off.
        /// </summary>
        public static void ReleaseAll()
        {
            Owners.Clear();
            Apply();
        }
    }
}
