using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ControllerChords
{
    // THE CHORD / NATIVE COEXISTENCE SYSTEM.
    //
    // Ordinary inputs are suppressed while a chord from the mod owns them, and the chord's virtual keys
    // are added to the game's key queries:
    //
    //   - A postfix on Input.GetKey / GetKeyDown / GetKeyUp and on ZInput's GetKey / GetKeyDown / GetKeyUp
    //     ADDS any held virtual key to their result.
    //
    //   - A postfix on ZInput.GetButton / GetButtonDown / GetButtonUp clears the result of a native action
    //     whose bits the mod is currently suppressing.
    //
    //   - A postfix on PlayerController.TakeInput turns player input off while the gamepad is captured.

    internal static class Patches
    {
        /// <summary>
        /// Each hook is installed on its own. A missing method or a failed patch is logged and
        /// skipped, so the rest of the mod still loads.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            // Patches Input's stateful key APIs.
            Postfix(harmony, typeof(UnityEngine.Input).GetMethod("GetKey", new[] { typeof(KeyCode) }),
                "KeyHeld", "Input.GetKey");
            Postfix(harmony, typeof(UnityEngine.Input).GetMethod("GetKeyDown", new[] { typeof(KeyCode) }),
                "KeyDown", "Input.GetKeyDown");
            Postfix(harmony, typeof(UnityEngine.Input).GetMethod("GetKeyUp", new[] { typeof(KeyCode) }),
                "KeyUp", "Input.GetKeyUp");

            // Valheim's own ZInput wrapper, for the same reasons.
            Postfix(harmony, AccessTools.Method(typeof(ZInput), "GetKey", new[] { typeof(KeyCode), typeof(bool) }),
                "KeyHeld", "ZInput.GetKey");
            Postfix(harmony, AccessTools.Method(typeof(ZInput), "GetKeyDown", new[] { typeof(KeyCode), typeof(bool) }),
                "KeyDown", "ZInput.GetKeyDown");
            Postfix(harmony, AccessTools.Method(typeof(ZInput), "GetKeyUp", new[] { typeof(KeyCode), typeof(bool) }),
                "KeyUp", "ZInput.GetKeyUp");
            // All three button queries share the one Button postfix, so a suppressed action reads
            // as not held, not pressed and not released.
            Postfix(harmony, AccessTools.Method(typeof(ZInput), "GetButton", new[] { typeof(string) }),
                "Button", "ZInput.GetButton");
            Postfix(harmony, AccessTools.Method(typeof(ZInput), "GetButtonDown", new[] { typeof(string) }),
                "Button", "ZInput.GetButtonDown");
            Postfix(harmony, AccessTools.Method(typeof(ZInput), "GetButtonUp", new[] { typeof(string) }),
                "Button", "ZInput.GetButtonUp");

            // While the gamepad is captured, the player character takes no input.
            Postfix(harmony, AccessTools.Method(typeof(PlayerController), "TakeInput"),
                "TakeInput", "PlayerController.TakeInput");

            // The IMGUI mod menus: note clicks on and focus of every text field, and insert text that
            // IMGUI itself will never see.
            MethodInfo doTextField = AccessTools.Method(typeof(GUI), "DoTextField",
                new[] { typeof(Rect), typeof(int), typeof(GUIContent), typeof(bool), typeof(int), typeof(GUIStyle), typeof(string), typeof(char) });
            if (doTextField == null)
            {
                ControllerChordsPlugin.Log.LogWarning(
                    "GUI.DoTextField not found: the on-screen keyboard won't work in mod menus.");
            }
            else
            {
                try
                {
                    harmony.Patch(doTextField, prefix: new HarmonyMethod(
                        AccessTools.Method(typeof(ImguiHook), "DoTextFieldPrefix")));
                }
                catch (Exception e)
                {
                    ControllerChordsPlugin.Log.LogWarning("Could not hook IMGUI text fields: " + e.Message);
                }
            }

            // A handler is added on every call to Install. Installing twice would run
            // InvalidateActionMasks twice per layout change.
            ZInput.OnInputLayoutChanged += ComboEngine.InvalidateActionMasks;
        }

        /// <summary>Postfix with the mod's __0 layout: button code as argument, result in __result.</summary>
        private static void Postfix(Harmony harmony, MethodInfo target, string postfix, string label)
        {
            if (target == null)
            {
                ControllerChordsPlugin.Log.LogWarning("Could not find " + label + "; that part of Controller Chords is off.");
                return;
            }
            try
            {
                harmony.Patch(target, postfix: new HarmonyMethod(AccessTools.Method(typeof(Patches), postfix)));
            }
            catch (Exception e)
            {
                ControllerChordsPlugin.Log.LogWarning("Could not patch " + label + ": " + e.Message);
            }
        }

        /// <summary>
        /// This only ever turns false into true. A real key the game already sees is never hidden.
        /// The Count check skips the lookup while no virtual key is held.
        /// </summary>
        private static void KeyHeld(KeyCode __0, ref bool __result)
        {
            if (!__result && VirtualKeys.Count != 0 && VirtualKeys.Held(__0))
            {
                __result = true;
            }
        }

        private static void KeyDown(KeyCode __0, ref bool __result)
        {
            if (!__result && VirtualKeys.Count != 0 && VirtualKeys.Down(__0))
            {
                __result = true;
            }
        }

        private static void KeyUp(KeyCode __0, ref bool __result)
        {
            if (!__result && VirtualKeys.Count != 0 && VirtualKeys.Up(__0))
            {
                __result = true;
            }
        }

        /// <summary>
        /// This only ever turns true into false, so it cannot invent a button press. A zero mask
        /// skips the per-action lookup.
        /// </summary>
        private static void Button(string __0, ref bool __result)
        {
            if (!__result)
            {
                return;
            }

            uint suppress = ComboEngine.SuppressMask();
            if (suppress != 0 && (ComboEngine.ActionMask(__0) & suppress) != 0)
            {
                __result = false;
            }
        }

        /// <summary>
        /// This only clears input the game would otherwise take, and only while GamepadCapture
        /// reports active.
        /// </summary>
        private static void TakeInput(ref bool __result)
        {
            if (__result && GamepadCapture.Active)
            {
                __result = false;
            }
        }
    }

}
