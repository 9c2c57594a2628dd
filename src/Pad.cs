/*
 * Turns the current gamepad into a per-frame bitmask of held buttons plus two stick vectors, and
 * answers questions about that snapshot. Sample reads the hardware at most once per rendered frame
 * into shared static fields, moving the old mask into Previous first so that WasPressed and
 * PressedMask can find buttons that have just gone down. ReadLive gives a separate read that
 * bypasses the latch and leaves the shared state alone. Name and Parse translate between buttons
 * and text, with Parse accepting many aliases. NavDirection turns the D-pad or left stick into a
 * direction code, and Repeater turns such a code into one immediate fire followed by timed
 * repeats.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ControllerChords
{
    /// <summary>
    /// The bits a Xbox / PlayStation / generic gamepad offers:
    /// A B X Y LB RB LT RT View Menu LS RS DPadUp DPadDown DPadLeft DPadRight.
    /// </summary>
    internal enum PadButton
    {
        /// <summary>
        /// None maps to an empty mask in Bit, and Parse returns it for any token it does not know.
        /// </summary>
        None = 0,
        /// <summary>
        /// Each value is also a bit position in the masks: A = 1 is mask 2 and LB = 5 is mask 32.
        /// Bit 0 is never set, and the highest value, 16, still fits in a uint.
        /// </summary>
        A = 1, B = 2, X = 3, Y = 4,
        LB = 5, RB = 6, LT = 7, RT = 8,
        Back = 9,          // View / Select / Share
        Start = 10,        // Menu / Options
        LeftStick = 11,
        RightStick = 12,
        DPadUp = 13, DPadDown = 14, DPadLeft = 15, DPadRight = 16,
    }

    /// <summary>Controller state from the new Input System (UnityEngine.InputSystem).</summary>
    internal static class Pad
    {
        /// <summary>
        /// FirstButton and LastButton bound the contiguous range 1..16, which covers every real
        /// button.
        /// </summary>
        public const int FirstButton = (int)PadButton.A;
        public const int LastButton = (int)PadButton.DPadRight;

        /// <summary>
        /// Triggers are analogue, so they count as held at half pull or more: a reading of 0.5 sets
        /// the bit and 0.49 does not.
        /// </summary>
        private const float TriggerPressPoint = 0.5f;
        /// <summary>
        /// AnyActivity compares squared lengths, so this 0.2 becomes a threshold of 0.04.
        /// </summary>
        public const float StickDeadzone = 0.2f;

        /// <summary>
        /// Starts at -1 so the first Sample call cannot match Time.frameCount and always reads the
        /// hardware.
        /// </summary>
        private static int sampledFrame = -1;

        /// <summary>Buttons held this frame (bit per PadButton).</summary>
        public static uint Held;
        /// <summary>Buttons held last time <see cref="Sample"/> actually read the hardware.</summary>
        public static uint Previous;
        /// <summary>Left stick, -1..1.</summary>
        public static Vector2 LeftStick;
        /// <summary>
        /// Read from the right stick each sample, and reset to zero while no gamepad is attached.
        /// </summary>
        public static Vector2 RightStick;
        /// <summary>False when no gamepad is attached.</summary>
        public static bool Connected;

        /// <summary>Same token names the config uses, so input and config share one vocabulary.</summary>
        private static readonly Dictionary<string, PadButton> Aliases = new Dictionary<string, PadButton>(StringComparer.OrdinalIgnoreCase)
        {
            { "A", PadButton.A }, { "Cross", PadButton.A },
            { "B", PadButton.B }, { "Circle", PadButton.B },
            { "X", PadButton.X }, { "Square", PadButton.X },
            { "Y", PadButton.Y }, { "Triangle", PadButton.Y },
            { "LB", PadButton.LB }, { "L1", PadButton.LB }, { "LeftBumper", PadButton.LB }, { "LeftShoulder", PadButton.LB },
            { "RB", PadButton.RB }, { "R1", PadButton.RB }, { "RightBumper", PadButton.RB }, { "RightShoulder", PadButton.RB },
            { "LT", PadButton.LT }, { "L2", PadButton.LT }, { "LeftTrigger", PadButton.LT },
            { "RT", PadButton.RT }, { "R2", PadButton.RT }, { "RightTrigger", PadButton.RT },
            { "View", PadButton.Back }, { "Back", PadButton.Back }, { "Select", PadButton.Back }, { "Share", PadButton.Back },
            { "Menu", PadButton.Start }, { "Start", PadButton.Start }, { "Options", PadButton.Start },
            { "LS", PadButton.LeftStick }, { "L3", PadButton.LeftStick }, { "LeftStick", PadButton.LeftStick }, { "LeftStickClick", PadButton.LeftStick },
            { "RS", PadButton.RightStick }, { "R3", PadButton.RightStick }, { "RightStick", PadButton.RightStick }, { "RightStickClick", PadButton.RightStick },
            { "Up", PadButton.DPadUp }, { "DPadUp", PadButton.DPadUp }, { "D-Up", PadButton.DPadUp },
            { "Down", PadButton.DPadDown }, { "DPadDown", PadButton.DPadDown }, { "D-Down", PadButton.DPadDown },
            { "Left", PadButton.DPadLeft }, { "DPadLeft", PadButton.DPadLeft }, { "D-Left", PadButton.DPadLeft },
            { "Right", PadButton.DPadRight }, { "DPadRight", PadButton.DPadRight }, { "D-Right", PadButton.DPadRight },
        };

        /// <summary>
        /// Shifts 1 left by the enum value, for example DPadUp (13) gives 8192. None gives 0, so
        /// any test against None is false.
        /// </summary>
        public static uint Bit(PadButton button)
        {
            return button == PadButton.None ? 0u : (1u << (int)button);
        }

        /// <summary>Read the controller once per rendered frame.</summary>
        public static void Sample()
        {
            // A second call in the same frame returns early. Without this, Previous would be
            // overwritten with this frame's Held and every press edge would be lost.
            if (sampledFrame == Time.frameCount)
            {
                return;
            }
            sampledFrame = Time.frameCount;
            // Saved before the new read, so Held & ~Previous is the set of buttons pressed since
            // the last real sample.
            Previous = Held;

            var pad = Gamepad.current;
            Connected = pad != null;
            // With no gamepad, everything is cleared so that nothing stays held. Previous keeps
            // the last mask, so no button shows up as newly pressed on this sample.
            if (pad == null)
            {
                Held = 0;
                LeftStick = Vector2.zero;
                RightStick = Vector2.zero;
                return;
            }

            Held = ReadMask(pad);
            LeftStick = pad.leftStick.ReadValue();
            RightStick = pad.rightStick.ReadValue();
        }

        /// <summary>A fresh read regardless of the frame latch, for places polled outside Update.</summary>
        public static uint ReadLive()
        {
            // Returns the mask only, and does not touch Held, Previous, Connected or the frame
            // latch.
            var pad = Gamepad.current;
            return pad == null ? 0u : ReadMask(pad);
        }

        /// <summary>
        /// Maps by face position rather than label: south is A, east is B, west is X and north is
        /// Y, on every pad layout the Input System reports.
        /// </summary>
        private static uint ReadMask(Gamepad pad)
        {
            uint mask = 0;
            if (pad.buttonSouth.isPressed)
            {
                mask |= Bit(PadButton.A);
            }
            if (pad.buttonEast.isPressed)
            {
                mask |= Bit(PadButton.B);
            }
            if (pad.buttonWest.isPressed)
            {
                mask |= Bit(PadButton.X);
            }
            if (pad.buttonNorth.isPressed)
            {
                mask |= Bit(PadButton.Y);
            }
            if (pad.leftShoulder.isPressed)
            {
                mask |= Bit(PadButton.LB);
            }
            if (pad.rightShoulder.isPressed)
            {
                mask |= Bit(PadButton.RB);
            }
            // Both triggers use the same 0.5 threshold as the other digital bits.
            if (pad.leftTrigger.ReadValue() >= TriggerPressPoint)
            {
                mask |= Bit(PadButton.LT);
            }
            if (pad.rightTrigger.ReadValue() >= TriggerPressPoint)
            {
                mask |= Bit(PadButton.RT);
            }
            // The select and start controls fill the Back and Start bits.
            if (pad.selectButton.isPressed)
            {
                mask |= Bit(PadButton.Back);
            }
            if (pad.startButton.isPressed)
            {
                mask |= Bit(PadButton.Start);
            }
            if (pad.leftStickButton.isPressed)
            {
                mask |= Bit(PadButton.LeftStick);
            }
            if (pad.rightStickButton.isPressed)
            {
                mask |= Bit(PadButton.RightStick);
            }
            if (pad.dpad.up.isPressed)
            {
                mask |= Bit(PadButton.DPadUp);
            }
            if (pad.dpad.down.isPressed)
            {
                mask |= Bit(PadButton.DPadDown);
            }
            if (pad.dpad.left.isPressed)
            {
                mask |= Bit(PadButton.DPadLeft);
            }
            if (pad.dpad.right.isPressed)
            {
                mask |= Bit(PadButton.DPadRight);
            }
            return mask;
        }

        public static bool IsHeld(PadButton button)
        {
            // Reads the latched mask, so it reflects the last Sample call and not the live
            // hardware.
            return (Held & Bit(button)) != 0;
        }

        public static bool WasPressed(PadButton button)
        {
            // A button is true only if it is set now and was clear at the previous sample. For
            // example, with Previous = 32 (LB) and Held = 48 (LB + Y), 48 & ~32 = 16, so Y counts
            // as pressed and LB does not.
            return (Held & ~Previous & Bit(button)) != 0;
        }

        public static uint PressedMask
        {
            // Gives the whole set of newly pressed buttons at once, using the same rule as
            // WasPressed.
            get { return Held & ~Previous; }
        }

        public static bool AnyActivity
        {
            get
            {
                // Squared lengths avoid a square root. A stick at (0.15, 0.15) gives 0.045, which
                // is above 0.04 and so counts as activity.
                return Held != 0 || LeftStick.sqrMagnitude > (StickDeadzone * StickDeadzone)
                    || RightStick.sqrMagnitude > (StickDeadzone * StickDeadzone);
            }
        }

        /// <summary>
        /// Menu navigation: the D-pad moves, and so does the left stick.
        /// D-pad buttons in <paramref name="ignoreMask"/> are skipped.
        /// Direction codes: 0 none, 1 up, 2 down, 3 left, 4 right.
        /// </summary>
        public static int NavDirection(uint ignoreMask)
        {
            // The caller's ignoreMask removes D-pad bits before the checks, so those buttons
            // cannot move the selection.
            uint mask = Held & ~ignoreMask;
            // When several D-pad buttons are held, priority runs up, down, left, then right, so up
            // plus right returns 1.
            if ((mask & Bit(PadButton.DPadUp)) != 0)
            {
                return 1;
            }
            if ((mask & Bit(PadButton.DPadDown)) != 0)
            {
                return 2;
            }
            if ((mask & Bit(PadButton.DPadLeft)) != 0)
            {
                return 3;
            }
            if ((mask & Bit(PadButton.DPadRight)) != 0)
            {
                return 4;
            }

            var stick = LeftStick;
            // The stick needs a length of 0.55, well above StickDeadzone, before it navigates, so
            // small drifts do not move menus.
            if (stick.magnitude < 0.55f)
            {
                return 0;
            }
            // The dominant axis wins, and a tie goes to the vertical axis: (0.5, 0.5) has length
            // about 0.71 and returns 1 (up).
            if (Mathf.Abs(stick.y) >= Mathf.Abs(stick.x))
            {
                return stick.y > 0 ? 1 : 2;
            }
            // Only reached when the horizontal axis dominates, so x is nonzero here.
            return stick.x < 0 ? 3 : 4;
        }

        /// <summary>
        /// Every name returned is also a key in Aliases, including the ToString names of A through
        /// RT, so Parse(Name(b)) gives b back for each button. None gives "", which Parse maps back
        /// to None.
        /// </summary>
        public static string Name(PadButton button)
        {
            switch (button)
            {
                case PadButton.Back: return "View";
                case PadButton.Start: return "Menu";
                case PadButton.LeftStick: return "LS";
                case PadButton.RightStick: return "RS";
                case PadButton.DPadUp: return "Up";
                case PadButton.DPadDown: return "Down";
                case PadButton.DPadLeft: return "Left";
                case PadButton.DPadRight: return "Right";
                case PadButton.None: return "";
                default: return button.ToString();
            }
        }

        public static PadButton Parse(string token)
        {
            PadButton button;
            // Trims the token and removes inner spaces before a case-insensitive lookup, so " left
            // stick " becomes "leftstick" and matches LeftStick. Hyphens stay, so "D-Up" still
            // matches. Null, empty or unknown tokens give None.
            return !string.IsNullOrEmpty(token) && Aliases.TryGetValue(token.Trim().Replace(" ", ""), out button)
                ? button
                : PadButton.None;
        }

        /// <summary>
        /// Lower = nicer as a record/suppress trigger.
        /// </summary>
        public static int TriggerPreference(PadButton button)
        {
            // The bumpers and triggers rank 0, View and the stick clicks rank 1, and everything
            // else ranks 2, including the face buttons, the D-pad and None.
            switch (button)
            {
                case PadButton.LB:
                case PadButton.RB:
                case PadButton.LT:
                case PadButton.RT:
                    return 0;
                case PadButton.Back:
                case PadButton.LeftStick:
                case PadButton.RightStick:
                    return 1;
                default:
                    return 2;
            }
        }
    }

    /// <summary>
    /// Small helper for repeated navigation: fires once when the key changes, then
    /// again after a delay while held — so the menu can follow the analogue stick.
    /// </summary>
    internal sealed class Repeater
    {
        /// <summary>
        /// The key that last fired. Zero means nothing is held, so the next nonzero key fires at
        /// once.
        /// </summary>
        private int lastKey;
        /// <summary>
        /// The unscaled time at or after which a held key fires again.
        /// </summary>
        private float next;

        /// <summary>True when the action should happen this frame (key == 0 resets).</summary>
        public bool Fire(int key, float delay = 0.38f, float rate = 0.07f)
        {
            // Unscaled time keeps repeats running while Time.timeScale is 0.
            float now = Time.unscaledTime;
            // Passing 0 clears the key, so pressing the same direction again fires at once instead
            // of waiting for the timer.
            if (key == 0)
            {
                lastKey = 0;
                return false;
            }
            // A new key fires immediately and schedules its first repeat. Holding up from t = 0
            // fires at 0, then on the first frame at or after 0.38, and then roughly every 0.07 s
            // after that.
            if (key != lastKey)
            {
                lastKey = key;
                next = now + delay;
                return true;
            }
            if (now >= next)
            {
                // The next time is counted from the frame that fired, so at low frame rates the
                // repeats drift later.
                next = now + rate;
                return true;
            }
            return false;
        }

        public void Reset()
        {
            // Only the key is cleared. The stale next value is overwritten the next time a key
            // fires.
            lastKey = 0;
        }
    }
}
