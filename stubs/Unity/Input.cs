// Stand-in for Unity's input: the legacy Input class and KeyCode, and the Input System's
// Gamepad, Keyboard and Mouse. Devices is the stand-in's own side: the host (a user) presses
// keys and pad buttons, moves and clicks the mouse there, and each frame latches that state, so
// a change shows as down or up in the frame after it happens. mouse_event calls arriving through
// the user32.dll stand-in land here as a real mouse's would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum KeyCode
    {
        None,
        Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, LeftArrow, RightArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        BackQuote, Minus, Equals, LeftBracket, RightBracket, Backslash, Semicolon, Quote, Comma, Period, Slash,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock, CapsLock, ScrollLock, Pause, Print,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, AltGr, LeftWindows, RightWindows, Menu,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Input
    {
        /// <summary>
        /// Mouse codes count here only when they are set through Devices.SetKey. Clicks from
        /// MouseButton or mouse_event never reach Held, so GetKey(KeyCode.Mouse0) stays false for
        /// them, whereas Unity's GetKey with a mouse code follows the mouse button.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetKey(KeyCode key) { return Devices.Held.Contains(key); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetKeyDown(KeyCode key) { return Devices.Down.Contains(key); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetKeyUp(KeyCode key) { return Devices.Up.Contains(key); }
    }

    public static class Devices
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();
        /// <summary>The characters typed this frame.</summary>
        internal static string Typed = string.Empty;
        private static readonly HashSet<KeyCode> Physical = new HashSet<KeyCode>();
        private static string pendingTyped = string.Empty;
        private static readonly List<Event> GuiEvents = new List<Event>();

        internal static readonly Gamepad Pad = new Gamepad();
        internal static readonly Mouse PointerDevice = new Mouse();
        public static bool PadConnected = true;

        /// <summary>Each mouse_event call that reached the stand-in, said as "left down at X,Y".</summary>
        public static event Action<string> MouseEventSent;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void MouseHandler(uint flags, int data);
        private static readonly MouseHandler Handler = OnMouseEvent;

        [DllImport("user32.dll")]
        private static extern void set_mouse_event_handler(MouseHandler handler);

        static Devices()
        {
            try { set_mouse_event_handler(Handler); }
            catch (Exception e) { System.Console.WriteLine("[Unity] user32.dll stand-in not loaded: " + e.Message); }
        }

        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed ? Physical.Add(key) : !Physical.Remove(key))
            {
                return;
            }
            if (key >= KeyCode.Mouse0)
            {
                return;
            }
            GuiEvents.Add(new Event { type = pressed ? EventType.KeyDown : EventType.KeyUp, keyCode = key, screenPosition = GuiPointer });
        }

        /// <summary>A character typed on the keyboard: for IMGUI's key event and the text fields.</summary>
        public static void Type(char character)
        {
            pendingTyped += character;
            GuiEvents.Add(new Event { type = EventType.KeyDown, character = character, keyCode = KeyFor(character), screenPosition = GuiPointer });
        }

        public static KeyCode KeyFor(char c)
        {
            c = char.ToUpperInvariant(c);
            if (c >= 'A' && c <= 'Z') return KeyCode.A + (c - 'A');
            if (c >= '0' && c <= '9') return KeyCode.Alpha0 + (c - '0');
            const string symbols = " -=,./;'[]\\`\b\n";
            var keys = new[] { KeyCode.Space, KeyCode.Minus, KeyCode.Equals, KeyCode.Comma, KeyCode.Period, KeyCode.Slash, KeyCode.Semicolon, KeyCode.Quote, KeyCode.LeftBracket, KeyCode.RightBracket, KeyCode.Backslash, KeyCode.BackQuote, KeyCode.Backspace, KeyCode.Return };
            int i = symbols.IndexOf(c);
            return i >= 0 ? keys[i] : KeyCode.None;
        }

        /// <summary>A pad control by its Input System name (buttonSouth, leftTrigger, dpad/up …), 0..1.</summary>
        public static void SetPadControl(string control, float value)
        {
            Pad.Controls[control].raw = value;
        }

        public static void SetStick(bool left, float x, float y)
        {
            (left ? Pad.leftStick : Pad.rightStick).raw = new Vector2(Mathf.Clamp(x, -1f, 1f), Mathf.Clamp(y, -1f, 1f));
        }

        /// <summary>Moves the physical mouse to a screen point, origin top-left as a user reads the screen.</summary>
        public static void MoveMouse(float x, float y)
        {
            var target = new Vector2(x, UnityEngine.Screen.height - y);
            PointerDevice.delta.raw += target - PointerDevice.position.raw;
            PointerDevice.position.raw = target;
        }

        public static void MouseButton(int button, bool pressed)
        {
            (button == 0 ? PointerDevice.leftButton : PointerDevice.rightButton).raw = pressed ? 1f : 0f;
            GuiEvents.Add(new Event { type = pressed ? EventType.MouseDown : EventType.MouseUp, button = button, screenPosition = GuiPointer });
        }

        /// <summary>Wheel turned by notches (positive: away from the user, up).</summary>
        public static void Scroll(float notches)
        {
            GuiEvents.Add(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, -3f * notches), screenPosition = GuiPointer });
        }

        /// <summary>The pointer in IMGUI's screen space, origin top-left.</summary>
        public static Vector2 GuiPointer
        {
            get { return new Vector2(PointerDevice.position.raw.x, UnityEngine.Screen.height - PointerDevice.position.raw.y); }
        }

        internal static List<Event> TakeGuiEvents()
        {
            var events = GuiEvents.ToList();
            GuiEvents.Clear();
            return events;
        }

        internal static void BeginFrame()
        {
            Down.Clear();
            Up.Clear();
            Down.UnionWith(Physical.Except(Held));
            Up.UnionWith(Held.Except(Physical));
            Held.Clear();
            Held.UnionWith(Physical);
            Typed = pendingTyped;
            pendingTyped = string.Empty;
            foreach (InputControl control in Pad.Controls.Values)
            {
                control.Latch();
            }
            Pad.leftStick.Latch();
            Pad.rightStick.Latch();
            PointerDevice.leftButton.Latch();
            PointerDevice.rightButton.Latch();
            PointerDevice.position.Latch();
            PointerDevice.delta.Latch();
            PointerDevice.delta.raw = Vector2.zero;
        }

        private static void OnMouseEvent(uint flags, int data)
        {
            Vector2 at = GuiPointer;
            string where = " at " + Mathf.RoundToInt(at.x) + "," + Mathf.RoundToInt(at.y);
            if ((flags & 0x2) != 0) { MouseButton(0, true); MouseEventSent?.Invoke("left down" + where); }
            if ((flags & 0x4) != 0) { MouseButton(0, false); MouseEventSent?.Invoke("left up" + where); }
            if ((flags & 0x8) != 0) { MouseButton(1, true); MouseEventSent?.Invoke("right down" + where); }
            if ((flags & 0x10) != 0) { MouseButton(1, false); MouseEventSent?.Invoke("right up" + where); }
            if ((flags & 0x800) != 0) { Scroll(data / 120f); MouseEventSent?.Invoke("wheel " + data + where); }
        }
    }
}

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        internal float raw;
        internal float value;
        internal float previous;

        internal void Latch()
        {
            previous = value;
            value = raw;
        }
    }

    public class AxisControl : InputControl
    {
        public float ReadValue() { return value; }
    }

    public class ButtonControl : AxisControl
    {
        public bool isPressed { get { return value >= 0.5f; } }
        public bool wasPressedThisFrame { get { return value >= 0.5f && previous < 0.5f; } }
    }

    public class Vector2Control
    {
        internal Vector2 raw;
        private Vector2 value;

        public Vector2 ReadValue() { return value; }
        internal void Latch() { value = raw; }
    }

    public class DpadControl
    {
        public ButtonControl up = new ButtonControl(), down = new ButtonControl(), left = new ButtonControl(), right = new ButtonControl();
    }

    public class Gamepad
    {
        public static Gamepad current { get { return Devices.PadConnected ? Devices.Pad : null; } }

        public ButtonControl buttonSouth = new ButtonControl(), buttonEast = new ButtonControl(), buttonWest = new ButtonControl(), buttonNorth = new ButtonControl();
        public ButtonControl leftShoulder = new ButtonControl(), rightShoulder = new ButtonControl();
        public ButtonControl leftTrigger = new ButtonControl(), rightTrigger = new ButtonControl();
        public ButtonControl selectButton = new ButtonControl(), startButton = new ButtonControl();
        public ButtonControl leftStickButton = new ButtonControl(), rightStickButton = new ButtonControl();
        public DpadControl dpad = new DpadControl();
        /// <summary>
        /// The sticks read back exactly what SetStick stored, clamped but with no dead zone. The
        /// Input System runs gamepad sticks through a stick dead-zone processor by default.
        /// </summary>
        public Vector2Control leftStick = new Vector2Control(), rightStick = new Vector2Control();

        internal readonly Dictionary<string, ButtonControl> Controls;

        internal Gamepad()
        {
            Controls = new Dictionary<string, ButtonControl>(StringComparer.OrdinalIgnoreCase)
            {
                { "buttonSouth", buttonSouth }, { "buttonEast", buttonEast }, { "buttonWest", buttonWest }, { "buttonNorth", buttonNorth },
                { "leftShoulder", leftShoulder }, { "rightShoulder", rightShoulder }, { "leftTrigger", leftTrigger }, { "rightTrigger", rightTrigger },
                { "select", selectButton }, { "start", startButton }, { "leftStickPress", leftStickButton }, { "rightStickPress", rightStickButton },
                { "dpad/up", dpad.up }, { "dpad/down", dpad.down }, { "dpad/left", dpad.left }, { "dpad/right", dpad.right },
            };
        }
    }

    public class KeyControl
    {
        private readonly Func<bool> pressed;

        internal KeyControl(Func<bool> pressed) { this.pressed = pressed; }

        public bool wasPressedThisFrame { get { return pressed(); } }
    }

    public class Keyboard
    {
        /// <summary>
        /// Always a keyboard in this stub, whereas the Input System's Keyboard.current is null when
        /// no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl anyKey = new KeyControl(() => Devices.Down.Any(k => k < KeyCode.Mouse0));
        public KeyControl escapeKey = new KeyControl(() => Devices.Down.Contains(KeyCode.Escape));
        public KeyControl enterKey = new KeyControl(() => Devices.Down.Contains(KeyCode.Return));
        public KeyControl numpadEnterKey = new KeyControl(() => Devices.Down.Contains(KeyCode.KeypadEnter));
    }

    public class Mouse
    {
        public static Mouse current { get { return Devices.PointerDevice; } }

        /// <summary>Screen pixels, origin bottom-left.</summary>
        public Vector2Control position = new Vector2Control();
        public Vector2Control delta = new Vector2Control();
        public ButtonControl leftButton = new ButtonControl(), rightButton = new ButtonControl();

        /// <summary>
        /// Sets and latches at once, so position reads the new point in this same frame and delta
        /// is left alone. Unity moves the system cursor, and the position control follows only on a
        /// later input update.
        /// </summary>
        public void WarpCursorPosition(Vector2 position)
        {
            this.position.raw = position;
            this.position.Latch();
        }
    }

    public class InputAction
    {
        public List<InputBinding> bindings = new List<InputBinding>();
    }

    public struct InputBinding
    {
        public string path;
        /// <summary>
        /// Always the plain path, whereas in the Input System an override path, when one is set, is
        /// returned instead.
        /// </summary>
        public string effectivePath { get { return path; } }
    }
}
