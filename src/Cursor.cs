using System;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ControllerChords
{
    // A virtual-mouse layer driven by the gamepad. Clicks and scrolling are injected with mouse_event,
    // so menus receive them as ordinary mouse input.
    //
    // · ConfigManager plugin list — shown while ConfigManager's overlay is open and the setting allows it.
    // · Manual mode — kept on until B is pressed. The cursor is made visible and unlocked every frame.
    //
    // The right stick and the d-pad scroll with wheel events.
    internal static class ControllerCursor
    {
        /// <summary>
        /// Flag values of the Win32 mouse_event call.
        /// </summary>
        const uint LeftDown = 0x0002, LeftUp = 0x0004, RightDown = 0x0008, RightUp = 0x0010, Wheel = 0x0800;

        public static bool Active, ManualMode;

        static Vector2 position, lastWarp;
        static bool positionValid;
        static bool leftDown, rightDown;
        static float wheelRemainder;
        // Buttons held as the cursor begins don't count until each is read as released once, so B must
        // not quit the instant the cursor wakes.
        static uint ignoreMask;
        static readonly Repeater ScrollRepeat = new Repeater();

        public static bool Wanted =>
            Settings.Enabled.Value && Pad.Connected && Application.isFocused
            && (ManualMode || (Settings.CursorForConfigManager.Value && ConfigManagerBridge.IsOpen));

        public static void Update()
        {
            bool want = Wanted;
            if (want != Active)
            {
                if (want) Enter(); else Exit();
            }
            if (!Active) return;

            // Bits drop out as soon as a button reads as released, so each ignored button counts
            // again from its next press.
            ignoreMask &= Pad.Held;

            if (Pressed(PadButton.B))
            {
                // Any injected button still down is released before leaving, and the held B is
                // re-masked.
                ReleaseButtons();
                if (ConfigManagerBridge.IsOpen) ConfigManagerBridge.SetOpen(false);
                ManualMode = false;
                return;
            }
            if (Pressed(PadButton.Y))
            {
                ReleaseButtons();
                ComboEditor.Open();
                return;
            }

            if (ManualMode)
            {
                // Re-applied every frame in case the game locks or hides the cursor again.
                Cursor.visible = true;
                if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            }

            Mouse mouse = Mouse.current;
            if (mouse == null) return;
            // Adopt the real pointer position when it has moved away from where it was last warped,
            // e.g. by a physical mouse.
            Vector2 now = mouse.position.ReadValue();
            // Compared squared, so the real pointer is adopted once it is more than 8 pixels from
            // the last warp.
            if (!positionValid || (now - lastWarp).sqrMagnitude > 64f) { position = now; lastWarp = now; positionValid = true; }

            Vector2 move = Pad.LeftStick;
            float magnitude = move.magnitude;
            if (magnitude > Pad.StickDeadzone)
            {
                // Maps the stick from the deadzone edge to full tilt onto 0..1, and the squared
                // curve has a 10% floor. With a deadzone of 0.2, a magnitude of 0.6 gives 0.5 and
                // a speed factor of 0.1 + 0.9 × 0.25 = 0.325.
                float normalized = Mathf.Clamp01((magnitude - Pad.StickDeadzone) / (1f - Pad.StickDeadzone));
                // Scaled to 1080p and irrespective of refresh rate, so the speed feels the same anywhere.
                float speed = Settings.CursorSpeed.Value * (Screen.height / 1080f) * (0.10f + 0.90f * normalized * normalized);
                position += (move / magnitude) * speed * Time.unscaledDeltaTime;
                position.x = Mathf.Clamp(position.x, 0f, Screen.width - 1f);
                position.y = Mathf.Clamp(position.y, 0f, Screen.height - 1f);
                mouse.WarpCursorPosition(position);
                lastWarp = position;
            }

            SetButton(ref leftDown, Held(PadButton.A), LeftDown, LeftUp);
            SetButton(ref rightDown, Held(PadButton.X), RightDown, RightUp);

            float stick = Pad.RightStick.y;
            // 120 is one wheel notch, so ScrollSpeed is in notches per second at full tilt.
            if (Mathf.Abs(stick) > Pad.StickDeadzone) wheelRemainder += stick * Settings.ScrollSpeed.Value * 120f * Time.unscaledDeltaTime;
            // Up wins when both directions are held.
            int d = Held(PadButton.DPadUp) ? 1 : Held(PadButton.DPadDown) ? 2 : 0;
            if (ScrollRepeat.Fire(d, 0.35f, 0.08f)) wheelRemainder += d == 1 ? 120f : -120f;

            // Tiny wheel events are held back until a quarter notch builds up. The fraction is
            // kept, and the int cast truncates toward zero: 45.7 sends 45 and keeps 0.7, and -45.7
            // sends -45 and keeps -0.7.
            if (Mathf.Abs(wheelRemainder) >= 30f)
            {
                int clicks = (int)wheelRemainder;
                wheelRemainder -= clicks;
                Send(Wheel, clicks);
            }
        }

        static bool Pressed(PadButton button) => Pad.WasPressed(button) && (ignoreMask & Pad.Bit(button)) == 0;
        static bool Held(PadButton button) => Pad.IsHeld(button) && (ignoreMask & Pad.Bit(button)) == 0;

        static void SetButton(ref bool down, bool want, uint downFlag, uint upFlag)
        {
            // Events are sent only on changes, so a held A gives one down and later one up.
            if (want == down) return;
            down = want;
            Send(want ? downFlag : upFlag, 0);
        }

        // If mouse emulation fails, the features that depend on it are switched off.
        static void Send(uint flags, int data)
        {
            if (!Application.isFocused && (flags & (LeftUp | RightUp)) == 0) return;   // an injected click while tabbed out would land on the desktop
            try { mouse_event(flags, 0, 0, data, UIntPtr.Zero); }
            catch (Exception e)
            {
                ControllerChordsPlugin.Log.LogWarning("Mouse emulation failed: " + e.Message);
                // Clearing both makes Wanted false, so the next Update exits the cursor.
                Settings.CursorForConfigManager.Value = false;
                ManualMode = false;
            }
        }

        static void Enter()
        {
            Active = true;
            // Forces the first active frame to adopt the real pointer position.
            positionValid = false;
            wheelRemainder = 0;
            ignoreMask = Pad.Held;
            ScrollRepeat.Reset();
            GamepadCapture.Set("cursor", true);
        }

        public static void Exit()
        {
            // Does nothing when inactive, so it can be called at any time.
            if (!Active) return;
            ReleaseButtons();
            Active = false;
            GamepadCapture.Set("cursor", false);
        }

        public static void ReleaseButtons()
        {
            if (leftDown) { leftDown = false; Send(LeftUp, 0); }
            if (rightDown) { rightDown = false; Send(RightUp, 0); }
            ignoreMask = Pad.Held;
        }

        public static void Draw()
        {
            if (!Active) return;
            Event e = Event.current;
            if (e != null)
            {
                Vector2 mouse = e.mousePosition;
                // Alpha swings between 0.4 and 0.7.
                float pulse = 0.55f + 0.15f * Mathf.Sin(Time.unscaledTime * 6f);
                Ui.Outline(new Rect(mouse.x - 15f, mouse.y - 15f, 30f, 30f),
                           new Color(Ui.Amber.r, Ui.Amber.g, Ui.Amber.b, pulse), 3f, 15f);
            }
            var legends = new[]
            {
                (PadButton.LeftStick, "Move"), (PadButton.A, "Click"), (PadButton.X, "Right-click"),
                (PadButton.RightStick, "Scroll"), (PadButton.Y, "Combo editor"),
                (PadButton.B, ConfigManagerBridge.IsOpen ? "Close menu" : "Exit cursor"),
            };
            const float size = 30f;
            float width = 24f;
            foreach (var (button, label) in legends) width += Ui.LegendWidth(size, label, button);
            var panel = new Rect((Ui.VW - width) * 0.5f, Ui.VH - 64f, width, 50f);
            Ui.Fill(panel, new Color(0.06f, 0.055f, 0.05f, 0.9f), 25f);
            Ui.Outline(panel, Ui.PanelEdge, 1.5f, 25f);
            float x = panel.x + 22f, y = panel.y + 10f;
            foreach (var (button, label) in legends) x = Ui.Legend(x, y, size, label, button);
        }

        [DllImport("user32.dll")]
        static extern void mouse_event(uint flags, uint dx, uint dy, int data, nuint extraInfo);
    }
}
