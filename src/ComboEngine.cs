/*
 * Maps controller button presses to keyboard key presses or built-in actions, and works out which
 * controller buttons to hide from the game. Each Update first releases Hold and Toggle slots whose
 * conditions have lapsed. Then, for each newly pressed button, it picks the matching built-in or
 * slot that needs the most held buttons, runs or fires it, and adds its buttons to the latched
 * mask. Fire resolves a slot's target into the shared KeyScratch list, which Activate copies into
 * the slot so Deactivate later releases the same keys. SuppressMask combines latched with the live
 * pad state, cached per frame, while ActionMask maps game input actions to controller bits through
 * ZInput bindings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ControllerChords
{
    /// <summary>
    /// Turns gamepad presses into keyboard presses through <see cref="VirtualKeys"/>.
    /// </summary>
    internal static class ComboEngine
    {
        /// <summary>
        /// Both flags are set outside this class. When CombosLive is false, Update releases every
        /// active Hold slot and fires no slot, and SuppressMask ignores slots; when both are false,
        /// SuppressMask returns 0.
        /// </summary>
        public static bool CombosLive;
        public static bool BuiltinsLive;

        public static readonly List<ComboSlot> Slots = new List<ComboSlot>();
        public static readonly List<BuiltinCombo> Builtins = new List<BuiltinCombo>();

        /// <summary>
        /// ComboTargets.Resolve fills this on each Fire and Fire reads it right after; Activate
        /// copies it because the next Fire overwrites it.
        /// </summary>
        private static readonly List<KeyCode> KeyScratch = new List<KeyCode>();
        /// <summary>
        /// Each unresolved target text is logged only once; a null target is stored as an empty
        /// string, so null and empty share one entry.
        /// </summary>
        private static readonly HashSet<string> WarnedTargets = new HashSet<string>();

        // Frame cache for SuppressMask: read the pad once per frame (and once per fixed step).
        private static int maskFrame = -1;
        /// <summary>
        /// Tells a fixed-step call apart from a regular call within the same frame, so each of the
        /// two gets its own pad read.
        /// </summary>
        private static bool maskFixed;
        private static uint maskCache;
        /// <summary>
        /// Buttons that fired a combo and are still held; SuppressMask keeps hiding them from the
        /// game until they are let go.
        /// </summary>
        private static uint latched;

        // Which controller buttons each game action is bound to, from ZInput's action maps.
        private static readonly Dictionary<string, uint> ActionMasks =
            new Dictionary<string, uint>(StringComparer.Ordinal);
        /// <summary>
        /// Starting at -100 forces the first ActionMask call to reset the cache: at unscaledTime 0,
        /// 0 - (-100) = 100, which is more than 10.
        /// </summary>
        private static float actionMasksBuiltAt = -100f;

        // --- per-frame: releases + combo detection -------------------------------------

        /// <summary>Releases held combos that let go, then fires newly pressed ones.</summary>
        public static void Update()
        {
            uint held = Pad.Held;
            uint pressed = Pad.PressedMask;

            // Drops released buttons from latched, so a button stays hidden only while it is held.
            // Example: latched 0b0110 and held 0b0010 give latched 0b0010.
            latched &= held;

            // Hold-combos release as soon as a chord button lets go.
            for (int i = 0; i < Slots.Count; i++)
            {
                ComboSlot slot = Slots[i];
                if (!slot.Active) continue;

                bool live = slot.IsLive && CombosLive;
                // A Hold slot releases when it stops being live, when combos are switched off, or
                // when any of its buttons (mods plus trigger) is up. Example: for LT+A, letting go
                // of LT leaves held & all equal to just A, so the slot is deactivated.
                if (slot.Mode.Value == ComboMode.Hold)
                {
                    uint all = slot.Combo.AllMask;
                    if (!live || (held & all) != all) Deactivate(slot);
                }
                else if (slot.Mode.Value == ComboMode.Toggle && !slot.IsLive)
                {
                    Deactivate(slot);
                }
            }

            // The release pass above runs every frame; only combo detection needs a new press.
            if (pressed == 0) return;

            // Each newly pressed button is handled separately, so two buttons pressed in the same
            // frame can each fire a combo.
            for (int b = Pad.FirstButton; b <= Pad.LastButton; b++)
            {
                PadButton button = (PadButton)b;
                if ((pressed & Pad.Bit(button)) == 0) continue;

                BuiltinCombo builtin = BuiltinsLive ? BestBuiltin(button, held) : null;
                ComboSlot slot = CombosLive ? BestSlot(button, held) : null;

                // Whichever combo needs more held buttons wins; a tie goes to the built-in.
                if (builtin != null && (slot == null || builtin.Combo.ModCount >= slot.Combo.ModCount))
                {
                    // A built-in latches all of its buttons, mods included; a slot latches its
                    // mods only when BlockHeldButtonsAfterCombo is on.
                    latched |= builtin.Combo.AllMask;
                    // Catching the exception lets the loop go on to the remaining pressed buttons
                    // after a built-in throws.
                    try { builtin.Run(); }
                    catch (Exception e)
                    {
                        ControllerChordsPlugin.Log.LogWarning("Shortcut '" + builtin.Name + "' failed: " + e.Message);
                    }
                    continue;
                }

                if (slot == null) continue;

                latched |= Pad.Bit(button);
                // With this setting off, only the trigger is latched, so SuppressMask does not
                // hide the mod buttons while they stay held.
                if (Settings.BlockHeldButtonsAfterCombo.Value)
                    latched |= slot.Combo.ModMask; // don't read the bare held button later

                Fire(slot);
            }
        }

        /// <summary>
        /// Among live slots with this trigger whose mods are all held, picks the one with the most
        /// mods; extra held buttons do not disqualify a slot. Because the comparison is strict, a
        /// tie keeps the earlier slot. Example: with LT and LB held and A pressed, slots "A",
        /// "LT+A" and "LB+LT+A" all match, and the last one wins.
        /// </summary>
        private static ComboSlot BestSlot(PadButton trigger, uint held)
        {
            ComboSlot best = null;
            for (int i = 0; i < Slots.Count; i++)
            {
                ComboSlot slot = Slots[i];
                if (!slot.IsLive) continue;
                if (slot.Combo.Trigger != trigger) continue;
                if ((held & slot.Combo.ModMask) != slot.Combo.ModMask) continue;
                if (best == null || slot.Combo.ModCount > best.Combo.ModCount) best = slot;
            }
            return best;
        }

        /// <summary>
        /// Works like BestSlot, but checks only Combo.IsValid, because built-ins have no Enabled or
        /// Action entries.
        /// </summary>
        private static BuiltinCombo BestBuiltin(PadButton trigger, uint held)
        {
            BuiltinCombo best = null;
            for (int i = 0; i < Builtins.Count; i++)
            {
                BuiltinCombo b = Builtins[i];
                if (!b.Combo.IsValid) continue;
                if (b.Combo.Trigger != trigger) continue;
                if ((held & b.Combo.ModMask) != b.Combo.ModMask) continue;
                if (best == null || b.Combo.ModCount > best.Combo.ModCount) best = b;
            }
            return best;
        }

        private static void Fire(ComboSlot slot)
        {
            // On failure, the warning is logged once per target, Ui.Toast is called on every
            // press, no key is pressed and the slot's state is unchanged.
            if (!ComboTargets.Resolve(slot.Action.Value, KeyScratch))
            {
                if (WarnedTargets.Add(slot.Action.Value ?? string.Empty))
                    ControllerChordsPlugin.Log.LogWarning(slot.Label + ": nothing to press for '"
                                                          + slot.Action.Value + "' (mod missing or key set to None).");
                Ui.Toast(slot.Buttons.Value + ": " + ComboTargets.Describe(slot.Action.Value));
                return;
            }

            switch (slot.Mode.Value)
            {
                // Tap sends each resolved key through VirtualKeys.Tap for the configured time and
                // never sets Active, so the release pass skips these slots.
                case ComboMode.Tap:
                    for (int i = 0; i < KeyScratch.Count; i++)
                        VirtualKeys.Tap(KeyScratch[i], Settings.TapSeconds.Value);
                    break;

                // Each press flips the toggle; a toggle that is on releases the keys it recorded,
                // not the ones just resolved.
                case ComboMode.Toggle:
                    if (slot.Active)
                    {
                        Deactivate(slot);
                        if (Settings.ShowToasts.Value) Ui.Toast(ShortName(slot) + ": released");
                    }
                    else
                    {
                        Activate(slot);
                        if (Settings.ShowToasts.Value) Ui.Toast(ShortName(slot) + ": held");
                    }
                    break;

                // Covers Hold. Activate is skipped while the slot is already Active, so the keys
                // recorded for release are not replaced.
                default:
                    if (!slot.Active) Activate(slot);
                    break;
            }

            // Example log line: "Combo 03 LT + A -> LeftControl+S (Tap)"; the key list is
            // KeyScratch as resolved for this press.
            if (Settings.LogEvents.Value)
                ControllerChordsPlugin.Log.LogInfo(slot.Label + " " + slot.Buttons.Value + " -> "
                                          + string.Join("+", KeyScratch.Select(k => k.ToString()).ToArray())
                                          + " (" + slot.Mode.Value + ")");
        }

        /// <summary>
        /// Uses the other plugin's config key name when the target is a mod entry that exists;
        /// otherwise it falls back to the full Describe text.
        /// </summary>
        private static string ShortName(ComboSlot slot)
        {
            ConfigEntryBase entry = ComboTargets.FindModEntry(slot.Action.Value);
            return entry != null ? entry.Definition.Key : ComboTargets.Describe(slot.Action.Value);
        }

        /// <summary>
        /// Callers must fill KeyScratch first: the snapshot is taken before pressing so Deactivate
        /// can release exactly these keys even if the binding changes.
        /// </summary>
        private static void Activate(ComboSlot slot)
        {
            slot.ActiveKeys = KeyScratch.ToArray(); // last resolved set — what to release later
            for (int i = 0; i < slot.ActiveKeys.Length; i++) VirtualKeys.Press(slot.ActiveKeys[i]);
            slot.Active = true;
        }

        /// <summary>
        /// Resets the fields even when ActiveKeys is null, so calling it on an inactive slot does
        /// no harm.
        /// </summary>
        public static void Deactivate(ComboSlot slot)
        {
            if (slot.ActiveKeys != null)
                for (int i = 0; i < slot.ActiveKeys.Length; i++) VirtualKeys.Release(slot.ActiveKeys[i]);
            slot.ActiveKeys = null;
            slot.Active = false;
        }

        /// <summary>
        /// With includeToggles false, active Toggle slots stay on and every other active slot is
        /// released.
        /// </summary>
        public static void ReleaseHeld(bool includeToggles)
        {
            for (int i = 0; i < Slots.Count; i++)
            {
                ComboSlot slot = Slots[i];
                if (!slot.Active) continue;
                if (!includeToggles && slot.Mode.Value == ComboMode.Toggle) continue;
                Deactivate(slot);
            }
        }

        // --- the gameplay guard: which buttons to hide from the game this frame --------

        /// <summary>
        /// The controller buttons to hide from the game this frame: latched buttons still held, plus
        /// the trigger of every live combo whose held buttons are down. 0 when the option is off or
        /// nothing is live.
        /// </summary>
        public static uint SuppressMask()
        {
            if (!Settings.BlockGameButtons.Value || (!CombosLive && !BuiltinsLive)) return 0;

            // The cache is keyed on frame number plus the fixed-step flag. Example: in frame 120,
            // an Update call and a FixedUpdate call each read the pad once, and any later call in
            // the same context returns maskCache.
            int frame = Time.frameCount;
            bool fixedStep = Time.inFixedTimeStep;
            if (frame == maskFrame && fixedStep == maskFixed) return maskCache;
            maskFrame = frame;
            maskFixed = fixedStep;

            // Reads the pad through Pad.ReadLive, not through the Held value that Update uses.
            uint live = Pad.ReadLive();

            uint mask = latched & live;
            if (CombosLive)
                for (int i = 0; i < Slots.Count; i++)
                {
                    ComboSlot slot = Slots[i];
                    // A slot's trigger is hidden as soon as its mods are down, before it fires. A
                    // slot with no mods has ModMask 0, so its trigger is hidden the whole time the
                    // slot is live.
                    if (slot.IsLive && (live & slot.Combo.ModMask) == slot.Combo.ModMask)
                        mask |= Pad.Bit(slot.Combo.Trigger);
                }
            if (BuiltinsLive)
                for (int i = 0; i < Builtins.Count; i++)
                {
                    BuiltinCombo b = Builtins[i];
                    // Built-ins with no mods are skipped, so their trigger is hidden only through
                    // latched after they fire.
                    if (b.Combo.IsValid && b.Combo.ModCount > 0
                        && (live & b.Combo.ModMask) == b.Combo.ModMask)
                        mask |= Pad.Bit(b.Combo.Trigger);
                }

            // The assignment stores the cache and returns it in one step.
            return maskCache = mask;
        }

        /// <summary>The controller buttons an input-action is bound to.</summary>
        public static uint ActionMask(string actionName)
        {
            if (string.IsNullOrEmpty(actionName)) return 0;

            float now = Time.unscaledTime;
            // Every 10 seconds of unscaled time the whole cache is cleared, so rebinding shows up
            // within that window; InvalidateActionMasks clears it at once.
            if (now - actionMasksBuiltAt > 10f) { ActionMasks.Clear(); actionMasksBuiltAt = now; }

            uint mask;
            // A cached 0 counts as a hit too, so unknown actions are not queried again until the
            // next reset.
            if (ActionMasks.TryGetValue(actionName, out mask)) return mask;

            mask = 0;
            try
            {
                ZInput zinput = ZInput.instance;
                ZInput.ButtonDef def = zinput != null ? zinput.GetButtonDef(actionName) : null;
                if (def != null && def.ButtonAction != null)
                {
                    // Every gamepad binding of the action adds its bit; keyboard and mouse
                    // bindings add 0.
                    foreach (UnityEngine.InputSystem.InputBinding binding in def.ButtonAction.bindings)
                        mask |= PathToMask(binding.effectivePath);
                }
            }
            catch { mask = 0; }

            // Results from the catch path are cached like real ones, as 0.
            ActionMasks[actionName] = mask;
            return mask;
        }

        public static void InvalidateActionMasks() { ActionMasks.Clear(); }

        private static uint PathToMask(string path)
        {
            // Only paths that contain "<Gamepad>" (any case) are mapped.
            if (string.IsNullOrEmpty(path) || path.IndexOf("<Gamepad>", StringComparison.OrdinalIgnoreCase) < 0)
                return 0;

            // The control name is everything after the first slash, lowercased:
            // "<Gamepad>/dpad/up" gives "dpad/up" and "<Gamepad>/buttonSouth" gives "buttonsouth".
            // Without a slash, IndexOf returns -1, so the whole path is used and nothing matches.
            string control = path.Substring(path.IndexOf('/') + 1).ToLowerInvariant();
            switch (control)
            {
                case "buttonsouth": return Pad.Bit(PadButton.A);
                case "buttoneast": return Pad.Bit(PadButton.B);
                case "buttonwest": return Pad.Bit(PadButton.X);
                case "buttonnorth": return Pad.Bit(PadButton.Y);
                case "leftshoulder": return Pad.Bit(PadButton.LB);
                case "rightshoulder": return Pad.Bit(PadButton.RB);
                case "lefttrigger": return Pad.Bit(PadButton.LT);
                case "righttrigger": return Pad.Bit(PadButton.RT);
                case "select": return Pad.Bit(PadButton.Back);
                case "start": return Pad.Bit(PadButton.Start);
                case "leftstickpress": return Pad.Bit(PadButton.LeftStick);
                case "rightstickpress": return Pad.Bit(PadButton.RightStick);
                case "dpad/up": return Pad.Bit(PadButton.DPadUp);
                case "dpad/down": return Pad.Bit(PadButton.DPadDown);
                case "dpad/left": return Pad.Bit(PadButton.DPadLeft);
                case "dpad/right": return Pad.Bit(PadButton.DPadRight);
            }
            // Sticks and any other controls that are not listed contribute nothing.
            return 0;
        }

        // --- conflict checks (used by the editor and the picker) ----------------------

        /// <summary>Another combo (by label) or built-in that already uses these buttons, if any.</summary>
        public static string FindConflict(ComboSlot self, string buttons)
        {
            ButtonCombo combo = ButtonCombo.Parse(buttons);
            if (!combo.IsValid) return null;

            for (int i = 0; i < Slots.Count; i++)
            {
                ComboSlot other = Slots[i];
                // Skips self, empty rows and unparsable combos but not disabled slots, so a
                // disabled slot still reports a conflict.
                if (other == self || other.IsEmpty || !other.Combo.IsValid) continue;
                // A match needs the same trigger and the same mod set; because mods are a mask,
                // order does not matter. "LT+LB+A" conflicts with "LB+LT+A", while "LT+A" and "A"
                // do not conflict.
                if (other.Combo.Trigger == combo.Trigger && other.Combo.ModMask == combo.ModMask)
                    return other.Label;
            }
            // Slots are checked first, so when both a slot and a built-in match, the slot's label
            // is returned.
            for (int i = 0; i < Builtins.Count; i++)
            {
                BuiltinCombo b = Builtins[i];
                if (b.Combo.IsValid && b.Combo.Trigger == combo.Trigger && b.Combo.ModMask == combo.ModMask)
                    return b.Name;
            }
            return null;
        }
    }
}
