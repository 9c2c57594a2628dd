using System.Collections.Generic;
using System.Linq;

namespace ControllerChords
{
    /// <summary>A parsed "A+B" combination: the last button you press, plus what else is held.</summary>
    internal struct ButtonCombo
    {
        /// <summary>Held (mod) buttons as a bit mask.</summary>
        public uint ModMask;
        /// <summary>
        /// Number of held buttons before the trigger. When several combos match one press, the one
        /// with more held buttons wins.
        /// </summary>
        public int ModCount;

        /// <summary>The button that has to be pressed to fire it.</summary>
        public PadButton Trigger;

        /// <summary>All buttons, in the order written ("LT + A"; the last one is the trigger).</summary>
        public PadButton[] Buttons;

        public bool IsValid { get { return Trigger != PadButton.None; } }

        /// <summary>Everything that has to be held at once (mods + trigger).</summary>
        public uint AllMask { get { return ModMask | Pad.Bit(Trigger); } }

        public static ButtonCombo Parse(string text)
        {
            ButtonCombo combo = default(ButtonCombo);
            // Null or empty text gives the default value: Trigger None, so IsValid is false and
            // Buttons is null.
            if (string.IsNullOrEmpty(text)) return combo;

            var buttons = new List<PadButton>();
            foreach (string part in text.Split('+'))
            {
                PadButton b = Pad.Parse(part);
                // Unknown names and repeats are dropped. "A+A" parses as a bare A with no held
                // buttons.
                if (b != PadButton.None && !buttons.Contains(b)) buttons.Add(b);
            }
            if (buttons.Count == 0) return combo;

            combo.Buttons = buttons.ToArray();
            // The last distinct button is the trigger. For example, "LT + RB + A" gives ModMask
            // LT|RB, ModCount 2 and Trigger A.
            combo.Trigger = buttons[buttons.Count - 1];
            for (int i = 0; i < buttons.Count - 1; i++)
            {
                combo.ModMask |= Pad.Bit(buttons[i]);
                combo.ModCount++;
            }
            return combo;
        }

        public static string Format(IList<PadButton> buttons)
        {
            if (buttons == null || buttons.Count == 0) return string.Empty;
            return string.Join(" + ", buttons.Select(Pad.Name).ToArray());
        }
    }
}
