/*
 * Runs a gamepad-driven text entry panel for one field at a time. Open copies the field's text
 * into a private buffer, places the caret at its end, snapshots held pad buttons and captures the
 * gamepad. Each frame, Update reads pad presses, mouse clicks arrive through Draw, and physical
 * keys are checked first; all of them edit the buffer, caret, page and shift state, and pass edits
 * to the field through Live. The board closes in one of three ways. Done commits the buffer,
 * Cancel returns the opening text, and Handoff passes text and caret on. Each of them grabs the
 * target before Close clears it, then briefly stops the focus watcher from reopening on that
 * field.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ControllerChords
{
    /// <summary>
    /// A controller-driven on-screen keyboard for text fields.
    ///
    /// While one is open it owns the D-pad and the face buttons outright. It keeps
    /// its own copy of the text, mirrors every change to the field, and commits on
    /// Done, restores the original on Cancel, or hands off to a real keyboard.
    /// </summary>
    internal static class OnScreenKeyboard
    {
        /// <summary>
        /// What a key does when activated: Activate switches on it to edit or navigate, and DrawKey
        /// uses it to pick the key's fill colour.
        /// </summary>
        private enum KeyKind
        {
            Char,
            Backspace,
            Space,
            Shift,
            ToPage,
            Left,
            Right,
            Done
        }

        /// <summary>
        /// Selects which of the four layouts Rows returns; anything not Symbols, Accents or Numbers
        /// falls back to Letters.
        /// </summary>
        private enum Page
        {
            Letters,
            Symbols,
            Accents,
            Numbers
        }

        // Every row is laid out in a fixed grid of units so an eight-column row and a
        // ten-column row keep their keys the same size and line up on the left edge.
        private const float Units = 12f;

        /// <summary>
        /// X and Width are in grid units, with X filled in by Row, and Center is what Nearest
        /// compares when moving between rows or pages. Lower and Upper are set only on Char keys,
        /// Target only on ToPage keys; Label is what other keys show.
        /// </summary>
        private sealed class Key
        {
            public KeyKind Kind;
            public string Lower;
            public string Upper;
            public string Label;
            public Page Target;
            public float X;
            /// <summary>
            /// For a key at X 10 with width 2, Center is 11.
            /// </summary>
            public float Center => X + Width * 0.5f;
            public float Width = 1f;
        }

        // Four pages: letters, symbols, accented letters and a number pad.
        private static readonly Key[][] Letters = new Key[][]
        {
            Row(
                Chars("1234567890"),
                Special(KeyKind.Backspace, "Backspace", 2f)),
            Row(
                Chars("qwertyuiop", "QWERTYUIOP"),
                Chars("-_")),
            Row(
                Chars("asdfghjkl'", "ASDFGHJKL'"),
                Special(KeyKind.Done, "Done", 2f)),
            Row(
                new[] { Special(KeyKind.Shift, "Shift", 1.5f) },
                Chars("zxcvbnm,.", "ZXCVBNM,."),
                new[] { Char("?", "?", 1.5f) }),
            Row(
                ToPage("&?!", 2f, Page.Symbols),
                Special(KeyKind.Space, "Space", 6f),
                Special(KeyKind.Left, "◄", 1f),
                Special(KeyKind.Right, "►", 1f),
                ToPage("123", 2f, Page.Numbers))
        };

        /// <summary>
        /// Every symbol is built without an upper string, so Upper equals Lower and shift or caps
        /// has no visible effect on this page; each row still sums to 12 units.
        /// </summary>
        private static readonly Key[][] Symbols = new Key[][]
        {
            Row(
                Chars("1234567890"),
                Special(KeyKind.Backspace, "Backspace", 2f)),
            Row(Chars("!@#$%^&*()+=")),
            Row(
                Chars("~`|\\/:;\"'<"),
                Special(KeyKind.Done, "Done", 2f)),
            Row(Chars(">{}[]_-,.?€£")),
            Row(
                ToPage("ABC", 2f, Page.Letters),
                Special(KeyKind.Space, "Space", 6f),
                Special(KeyKind.Left, "◄", 1f),
                Special(KeyKind.Right, "►", 1f),
                ToPage("áé", 2f, Page.Accents))
        };

        /// <summary>
        /// Same five-row shape as Letters, with Shift and a 1.5-unit key framing the fourth row so
        /// it also totals 1.5 + 9 + 1.5 = 12 units.
        /// </summary>
        private static readonly Key[][] Accents = new Key[][]
        {
            Row(
                Chars("1234567890"),
                Special(KeyKind.Backspace, "Backspace", 2f)),
            Row(Chars("áéíóúàèìòùñç", "ÁÉÍÓÚÀÈÌÒÙÑÇ")),
            Row(
                Chars("âêîôûäëïöü", "ÂÊÎÔÛÄËÏÖÜ"),
                Special(KeyKind.Done, "Done", 2f)),
            Row(
                new[] { Special(KeyKind.Shift, "Shift", 1.5f) },
                Chars("ßøåæœýÿãõ", "ßØÅÆŒÝŸÃÕ"),
                new[] { Char("¿", "¿", 1.5f) }),
            Row(
                ToPage("ABC", 2f, Page.Letters),
                Special(KeyKind.Space, "Space", 6f),
                Special(KeyKind.Left, "◄", 1f),
                Special(KeyKind.Right, "►", 1f),
                ToPage("&?!", 2f, Page.Symbols))
        };

        /// <summary>
        /// Four keys of width 3 per row, so each row fills the 12-unit grid with only four columns
        /// and one fewer row than the other pages.
        /// </summary>
        private static readonly Key[][] Numbers = new Key[][]
        {
            Row(
                Char("7", "7", 3f), Char("8", "8", 3f), Char("9", "9", 3f),
                Special(KeyKind.Backspace, "Backspace", 3f)),
            Row(Char("4", "4", 3f), Char("5", "5", 3f), Char("6", "6", 3f), Char("-", "-", 3f)),
            Row(Char("1", "1", 3f), Char("2", "2", 3f), Char("3", "3", 3f), Char(".", ".", 3f)),
            Row(
                ToPage("ABC", 3f, Page.Letters),
                Char("0", "0", 3f),
                Char(",", ",", 3f),
                Special(KeyKind.Done, "Done", 3f))
        };

        // -------- state --------

        public static bool IsOpen;

        /// <summary>
        /// The field being edited; null whenever the board is closed, because Close clears it.
        /// </summary>
        private static TextTarget target;
        /// <summary>
        /// The field's text as it was on Open, handed back unchanged by Cancel.
        /// </summary>
        private static string original = string.Empty;

        /// <summary>
        /// Working copy of the text; caret is an insertion index kept within 0..Buffer.Length by
        /// every caret move.
        /// </summary>
        private static readonly StringBuilder Buffer = new StringBuilder();
        private static int caret;

        /// <summary>
        /// Selection state. After a page switch, row and column can exceed the new page's size,
        /// which is why Current and SetPage clamp them.
        /// </summary>
        private static Page page;
        private static int row;
        private static int column;
        /// <summary>
        /// shift is one-shot and caps is a lock. No shown transition turns one on while the other
        /// is set, so at most one of them is true at a time.
        /// </summary>
        private static bool shift;
        private static bool caps;
        /// <summary>
        /// Starts far in the past so the first shift press can never count as a quick second tap.
        /// </summary>
        private static float lastShiftTime = -10f;

        /// <summary>
        /// Drives the opening animation, the caret blink phase and the 0.2 s guard against physical
        /// keys.
        /// </summary>
        private static float openTime;
        /// <summary>
        /// Starts in the past so nothing flashes until Flash sets it 0.25 s ahead.
        /// </summary>
        private static float flashUntil = -10f;

        // Buttons already held when the board opens, so the tail end of the press
        // that launched it is not read as a first keystroke.
        private static uint ignoreMask;

        // Repeat clocks. Separate ones, so backspacing does not cancel nav slide.
        private static readonly Repeater NavRepeat = new Repeater();
        private static readonly Repeater ARepeat = new Repeater();
        private static readonly Repeater XRepeat = new Repeater();
        private static readonly Repeater LbRepeat = new Repeater();
        private static readonly Repeater RbRepeat = new Repeater();

        private static Key[][] Rows
        {
            get
            {
                switch (page)
                {
                    case Page.Symbols: return Symbols;
                    case Page.Accents: return Accents;
                    case Page.Numbers: return Numbers;
                    default: return Letters;
                }
            }
        }

        /// <summary>
        /// Clamps row and column into the current page and writes the clamped values back, so
        /// reading this property also repairs stale selection indices. For example, a selection on
        /// row 4 of Letters becomes row 3 once the page is Numbers.
        /// </summary>
        private static Key Current
        {
            get
            {
                Key[][] rows = Rows;
                row = Mathf.Clamp(row, 0, rows.Length - 1);
                column = Mathf.Clamp(column, 0, rows[row].Length - 1);
                return rows[row][column];
            }
        }

        // -------- construction helpers --------

        private static Key Char(string lower, string upper, float width)
        {
            // Label is set to the lower string, but DrawKey shows Lower or Upper for Char keys,
            // not Label.
            return new Key { Kind = KeyKind.Char, Lower = lower, Upper = upper, Label = lower, Width = width };
        }

        /// <summary>
        /// Builds one 1-unit Char key per character of lower, pairing each with the same index in
        /// upper.
        /// </summary>
        private static Key[] Chars(string lower, string upper = null)
        {
            var keys = new Key[lower.Length];
            for (int i = 0; i < lower.Length; i++)
            {
                string lo = lower[i].ToString();
                // With no upper string, or one shorter than lower, the key's Upper is the same as
                // its Lower; Chars("-_") yields keys whose case never changes.
                string hi = upper != null && i < upper.Length ? upper[i].ToString() : lo;
                keys[i] = Char(lo, hi, 1f);
            }
            return keys;
        }

        private static Key Special(KeyKind kind, string label, float width)
        {
            // Lower and Upper stay null here, so only Char keys may be read through them.
            return new Key { Kind = kind, Label = label, Width = width };
        }

        private static Key ToPage(string label, float width, Page target)
        {
            return new Key { Kind = KeyKind.ToPage, Label = label, Width = width, Target = target };
        }

        /// <summary>
        /// Flattens single keys and key arrays, in order, into one row; arguments of any other type
        /// are skipped without error. It then assigns each key's X as the running sum of the widths
        /// before it.
        /// </summary>
        private static Key[] Row(params object[] parts)
        {
            var list = new List<Key>();
            foreach (object part in parts)
            {
                if (part is Key single) { list.Add(single); }
                else if (part is Key[] many) { list.AddRange(many); }
            }

            float x = 0f;
            foreach (Key key in list)
            {
                // For the bottom Letters row the keys get X 0, 2, 8, 9 and 10, giving 12 units in
                // total.
                key.X = x;
                x += key.Width;
            }
            return list.ToArray();
        }

        // -------- open / close --------

        public static void Open(TextTarget newTarget)
        {
            // A second Open while one is already open is ignored, so the first field keeps the
            // board.
            if (IsOpen || newTarget == null)
            {
                return;
            }

            target = newTarget;
            original = newTarget.InitialText ?? string.Empty;

            Buffer.Length = 0;
            Buffer.Append(original);
            // The caret starts at the end of the existing text.
            caret = Buffer.Length;

            // A numeric field opens on the digit pad.
            page = newTarget.PreferNumbers ? Page.Numbers : Page.Letters;
            // Row 2 on Numbers is the 1-2-3 row and row 1 on Letters is the qwerty row; column 0
            // is the leftmost key.
            row = page == Page.Numbers ? 2 : 1;  // start on a middle row, not the top one
            column = 0;
            shift = false;
            caps = false;

            // Every button held at this moment is masked out of Pressed and Held until it is
            // released.
            ignoreMask = Pad.Held;
            openTime = Time.unscaledTime;
            NavRepeat.Reset();
            ARepeat.Reset();
            XRepeat.Reset();
            LbRepeat.Reset();
            RbRepeat.Reset();

            // Set only after all state is ready, so Update and Draw never see a half-initialised
            // board.
            IsOpen = true;
            // Nothing else in the mod should act on these while typing.
            GamepadCapture.Set("keyboard", true);
        }

        /// <summary>
        /// Does not touch the field; callers that need the target must read it before calling this,
        /// since it is cleared here.
        /// </summary>
        private static void Close()
        {
            IsOpen = false;
            target = null;
            GamepadCapture.Set("keyboard", false);
        }

        /// <summary>Drop the board without touching its field. Focus has already moved on.</summary>
        public static void CloseQuiet()
        {
            if (IsOpen)
            {
                Close();
            }
        }

        private static void Done()
        {
            // Taken before Close nulls the target and releases the capture, so Commit runs with
            // the board already shut.
            TextTarget committed = target;
            string text = Buffer.ToString();
            Close();
            // Keep the watcher from reopening the board on the field it just left.
            TextFocusWatcher.Suppress(committed.Identity, 0.75f);
            committed.Commit(text);
        }

        private static void Cancel()
        {
            TextTarget cancelled = target;
            Close();
            // Keep the watcher from reopening the board on the field it just left.
            TextFocusWatcher.Suppress(cancelled.Identity, 0.75f);
            // The field receives its opening text, not the edited buffer.
            cancelled.Cancel(original);
        }

        /// <summary>A real key arrived. Commit it, then hand the event back to the game.</summary>
        private static void Handoff()
        {
            TextTarget handed = target;
            string text = Buffer.ToString();
            int at = caret;
            Close();
            // The suppression window here is 2 s, longer than the 0.75 s used by Done and Cancel.
            TextFocusWatcher.Suppress(handed.Identity, 2f);
            // The caret is passed along so the field can continue where the pad left off.
            handed.Handoff(text, at);
        }

        // -------- input --------

        /// <summary>
        /// A fresh press of a button that was not already held when the board opened.
        /// </summary>
        private static bool Pressed(PadButton button)
        {
            // A button masked by ignoreMask reports no press even if the pad reports one.
            return Pad.WasPressed(button) && (ignoreMask & Pad.Bit(button)) == 0;
        }

        private static bool Held(PadButton button)
        {
            return Pad.IsHeld(button) && (ignoreMask & Pad.Bit(button)) == 0;
        }

        public static void Update()
        {
            if (!IsOpen)
            {
                return;
            }

            // If the field has gone away, the board closes without committing or cancelling
            // anything.
            if (target == null || !target.IsAlive)
            {
                Close();
                return;
            }

            // A real key means a real keyboard, and it must be allowed to type into
            // the field. Close the board, commit, and let the native press land.
            Keyboard board = Keyboard.current;
            // Physical keys are ignored for the first 0.2 s after opening. After that, Escape
            // cancels, Enter or keypad Enter commits, and any other key hands off. Escape is
            // checked first, so it wins when pressed on the same frame as Enter.
            if (board != null && board.anyKey.wasPressedThisFrame && Time.unscaledTime - openTime > 0.2f)
            {
                if (board.escapeKey.wasPressedThisFrame)
                {
                    Cancel();
                    return;
                }
                if (board.enterKey.wasPressedThisFrame || board.numpadEnterKey.wasPressedThisFrame)
                {
                    Done();
                    return;
                }
                Handoff();
                return;
            }

            // Drops each masked bit once its button is released. A button held at Open therefore
            // becomes usable only after it is let go and pressed again.
            ignoreMask &= Pad.Held;

            // Done and Cancel are plain edge-detected presses.
            if (Pressed(PadButton.Start))
            {
                Done();
                return;
            }
            if (Pressed(PadButton.B))
            {
                Cancel();
                return;
            }

            // Navigation repeats while the D-pad or stick is held.
            if (NavRepeat.Fire(Pad.NavDirection(ignoreMask), 0.36f, 0.075f))
            {
                // Move reads 1 as up, 2 as down, 3 as left and 4 as right, and ignores any other
                // value.
                Move(Pad.NavDirection(ignoreMask));
            }

            // A types; holding it repeats only on Backspace and the arrow keys.
            if (ARepeat.Fire(Held(PadButton.A) ? 1 : 0, 0.45f, 0.06f))
            {
                Key key = Current;
                // The key acts when the A repeater fires on a fresh press, or on any fire if the
                // key is Backspace, Left or Right. Holding A on a letter therefore types it once.
                if (Pressed(PadButton.A) || IsRepeatable(key))
                {
                    Activate(key);
                    // The key (Done) can close us as a side effect.
                    if (!IsOpen)
                    {
                        return;
                    }
                }
            }

            if (XRepeat.Fire(Held(PadButton.X) ? 1 : 0, 0.4f, 0.05f))
            {
                // X deletes regardless of which key is selected, on its own repeat timer.
                Backspace();
            }

            // Y types a space.
            if (Pressed(PadButton.Y))
            {
                // The space still goes through Insert, so MaxLength and the field's Validate can
                // refuse it.
                Insert(" ");
            }

            // LB and RB move the caret, repeating while held.
            if (LbRepeat.Fire(Held(PadButton.LB) ? 1 : 0, 0.4f, 0.05f))
            {
                // Clamped at 0, so holding LB at the start of the text does nothing further.
                caret = Mathf.Max(0, caret - 1);
                Sync();
            }
            if (RbRepeat.Fire(Held(PadButton.RB) ? 1 : 0, 0.4f, 0.05f))
            {
                caret = Mathf.Min(Buffer.Length, caret + 1);
                Sync();
            }

            if (Pressed(PadButton.LT))
            {
                ToggleShift();
            }
            if (Pressed(PadButton.LeftStick))
            {
                // Left stick toggles caps directly, bypassing the double-tap timer, and always
                // clears the one-shot shift.
                caps = !caps;
                shift = false;
            }
            if (Pressed(PadButton.RT))
            {
                // Cycles Letters, Symbols, Accents, Letters; from Numbers it goes to Letters
                // because Numbers matches neither test.
                SetPage(page == Page.Letters ? Page.Symbols : page == Page.Symbols ? Page.Accents : Page.Letters);
            }
            if (Pressed(PadButton.Back))
            {
                // Toggles between Numbers and Letters; from Symbols or Accents it jumps to
                // Numbers.
                SetPage(page == Page.Numbers ? Page.Letters : Page.Numbers);
            }
        }

        private static bool IsRepeatable(Key key)
        {
            return key.Kind == KeyKind.Backspace || key.Kind == KeyKind.Left || key.Kind == KeyKind.Right;
        }

        /// <summary>
        /// Up and down stop at the first and last rows, while left and right wrap around within the
        /// row.
        /// </summary>
        private static void Move(int direction)
        {
            Key[][] rows = Rows;
            // Read before the row changes, so the new column is matched against the old key's
            // centre.
            Key from = Current;

            switch (direction)
            {
                case 1: // up
                case 2: // down
                    int next = row + (direction == 1 ? -1 : 1);
                    if (next < 0 || next >= rows.Length)
                    {
                        return;
                    }
                    row = next;
                    // From Backspace on Letters row 0 (centre 11), moving down lands on '-'
                    // (centre 10.5) rather than '_' (centre 11.5), because a tie keeps the earlier
                    // key.
                    column = Nearest(rows[row], from.Center);
                    break;
                case 3: // left
                    // Adding the row length before the modulo keeps the index non-negative: column
                    // 0 in an 11-key row becomes 10.
                    column = (column - 1 + rows[row].Length) % rows[row].Length;
                    break;
                case 4: // right
                    column = (column + 1) % rows[row].Length;
                    break;
            }
        }

        /// <summary>The key whose centre is closest, so moving between rows keeps the same column.</summary>
        private static int Nearest(Key[] keys, float center)
        {
            int best = 0;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < keys.Length; i++)
            {
                float distance = Mathf.Abs(keys[i].Center - center);
                // A key must be closer by more than 0.01 to replace the current best, so equal
                // distances resolve to the leftmost key.
                if (distance < bestDistance - 0.01f)
                {
                    best = i;
                    bestDistance = distance;
                }
            }
            return best;
        }

        private static void SetPage(Page next)
        {
            // Taken from the old page before switching, since Current reads whichever page is
            // active.
            float keep = Current.Center;
            page = next;
            Key[][] rows = Rows;
            // The row index is kept and only clamped, because Numbers has one row fewer. Space on
            // Letters (row 4, centre 5) maps to row 3 on Numbers and picks '0' (centre 4.5).
            row = Mathf.Clamp(row, 0, rows.Length - 1);
            column = Nearest(rows[row], keep);
        }

        /// <summary>
        /// Shared by LT and the Shift key, which use the same timer. Tapping again within 0.4 s
        /// while shift is on locks caps, and any tap while caps is on clears both. For example,
        /// taps at 1.0 s and 1.3 s give caps, while taps at 1.0 s and 1.5 s turn shift on then off.
        /// </summary>
        private static void ToggleShift()
        {
            float now = Time.unscaledTime;

            if (caps)
            {
                caps = false;
                shift = false;
            }
            else if (shift && now - lastShiftTime < 0.4f)
            {
                caps = true;
                shift = false;
            }
            else
            {
                shift = !shift;
            }

            lastShiftTime = now;
        }

        private static void Activate(Key key)
        {
            switch (key.Kind)
            {
                case KeyKind.Char:
                    // Because shift and caps are never both set, this XOR chooses Upper whenever
                    // either one is on.
                    Insert(shift ^ caps ? key.Upper : key.Lower);
                    // Only a letter uses up the one-shot shift, so typing a digit or punctuation
                    // leaves it armed for the next letter.
                    if (shift && char.IsLetter(key.Lower[0]))
                    {
                        shift = false; // caps lock, if on, keeps it
                    }
                    break;
                case KeyKind.Backspace:
                    Backspace();
                    break;
                case KeyKind.Space:
                    Insert(" ");
                    break;
                case KeyKind.Shift:
                    ToggleShift();
                    break;
                case KeyKind.ToPage:
                    SetPage(key.Target);
                    break;
                case KeyKind.Left:
                    caret = Mathf.Max(0, caret - 1);
                    Sync();
                    break;
                case KeyKind.Right:
                    caret = Mathf.Min(Buffer.Length, caret + 1);
                    Sync();
                    break;
                case KeyKind.Done:
                    Done();
                    break;
            }
        }

        /// <summary>
        /// Inserts character by character at the caret. Reaching a positive MaxLength flashes and
        /// stops the rest of the string. A '\0' from Validate flashes and skips only that
        /// character, and any other returned character is inserted in place of the raw one. Sync
        /// runs once at the end, and only if something was added.
        /// </summary>
        private static void Insert(string text)
        {
            bool changed = false;

            foreach (char raw in text)
            {
                int max = target.MaxLength;
                if (max > 0 && Buffer.Length >= max)
                {
                    Flash();
                    break;
                }

                // Validate sees the text and caret as they are before this character is placed.
                char allowed = target.Validate(Buffer.ToString(), caret, raw);
                if (allowed == '\0')
                {
                    Flash();
                    continue;
                }

                Buffer.Insert(caret, allowed);
                caret += 1;
                changed = true;
            }

            if (changed)
            {
                Sync();
            }
        }

        private static void Backspace()
        {
            // At the start of the text, or with nothing typed, Backspace does nothing and gives no
            // flash.
            if (caret <= 0 || Buffer.Length == 0)
            {
                return;
            }

            Buffer.Remove(caret - 1, 1);
            caret -= 1;
            Sync();
        }

        /// <summary>
        /// Draw shows the counter and the text outline in the warning colour while the time is
        /// before flashUntil.
        /// </summary>
        private static void Flash()
        {
            flashUntil = Time.unscaledTime + 0.25f;
        }

        /// <summary>
        /// Passes the whole buffer and caret to the field on each edit or caret move, so the field
        /// shows the work in progress.
        /// </summary>
        private static void Sync()
        {
            if (target != null)
            {
                target.Live(Buffer.ToString(), caret);
            }
        }

        // -------- drawing --------

        public static void Draw()
        {
            if (!IsOpen || target == null)
            {
                return;
            }

            float now = Time.unscaledTime;
            // Cubic ease-out over 0.14 s: at 0.07 s, appear is 0.5 and eased is 0.875, so the
            // panel sits 7.5 px below its resting place and fades in with it.
            float appear = Mathf.Clamp01((now - openTime) / 0.14f);
            float eased = 1f - (1f - appear) * (1f - appear) * (1f - appear);
            float snap = 1f - eased;

            // Every exit after this point restores Alpha to 1 so later drawing is not faded.
            Ui.Alpha = eased;

            Ui.Fill(new Rect(0f, 0f, Ui.VW, Ui.VH), new Color(0f, 0f, 0f, 0.38f), 0f);

            Key[][] rows = Rows;

            // Title and text line above the pad, the legend below it.
            float panelW = Mathf.Min(Ui.VW - 60f, 1240f);
            float headerH = 118f;
            float legendH = 52f;
            float keyHeight = 72f;
            // Five rows give 22 + 118 + 360 + 52 + 22 = 574 px, while the four-row Numbers page
            // gives 502 px, so the panel changes height with the page.
            float panelH = 22f + headerH + rows.Length * keyHeight + legendH + 22f;

            float x = (Ui.VW - panelW) * 0.5f;
            float y = Ui.VH - panelH - 28f + snap * 60f;

            Ui.Panel(new Rect(x, y, panelW, panelH));

            float left = x + 22f;
            float width = panelW - 44f;
            float cursorY = y + 22f;

            string title = target.Title;
            Ui.Text(new Rect(left + 4f, cursorY - 2f, width - 160f, 30f), title, 22, Ui.Amber, TextAnchor.MiddleLeft, true);

            int max = target.MaxLength;
            // Shows "12 / 20" when a limit exists, or just "12" when MaxLength is zero or less.
            string count = max > 0 ? Buffer.Length + " / " + max : Buffer.Length.ToString();
            bool flashing = now < flashUntil;
            Ui.Text(new Rect(x + panelW - 22f - 160f, cursorY - 2f, 156f, 30f), count, 20, flashing ? Ui.Warn : Ui.TextDim, TextAnchor.MiddleRight, false);

            var display = new Rect(left, cursorY + 34f, width, 66f);
            Ui.Fill(display, new Color(0.02f, 0.02f, 0.02f, 1f), 10f);
            Ui.Outline(display, flashing ? Ui.Warn : Ui.Amber, 2f, 10f);

            DrawTextLine(display);

            // ----- the pad -----

            float unit = width / Units;
            float padY = cursorY + headerH;
            Key current = Current;

            for (int r = 0; r < rows.Length; r++)
            {
                Key[] keys = rows[r];
                float ry = padY + r * keyHeight;

                for (int c = 0; c < keys.Length; c++)
                {
                    Key key = keys[c];
                    // Each key is inset 4 px on each side and 8 px shorter than its row, leaving
                    // gaps between keys.
                    var rect = new Rect(left + key.X * unit + 4f, ry, key.Width * unit - 8f, keyHeight - 8f);
                    // Every Key instance sits in exactly one slot, so identity comparison marks
                    // only the selected key.
                    bool selected = ReferenceEquals(key, current);

                    DrawKey(rect, key, selected);

                    // Keys can be clicked with the mouse too.
                    if (Ui.Clicked(rect))
                    {
                        // The click moves the selection to the clicked key before activating it,
                        // so the next frame highlights that key.
                        row = r;
                        column = c;
                        Activate(key);

                        // Done, clicked with the mouse, closes the board mid-loop, so drawing
                        // stops here.
                        if (!IsOpen)
                        {
                            Ui.Alpha = 1f;
                            return;     // Done closed the board
                        }
                    }
                }
            }

            // ----- legend -----

            // Actions on the left, Done and Cancel on the right.
            float rule = y + panelH - 22f - 36f;

            // Each Legend call returns the x where the next item starts, chaining the hints left
            // to right.
            float cx = Ui.Legend(left + 4f, rule, 28f, "Type", PadButton.A);
            cx = Ui.Legend(cx, rule, 28f, "Delete", PadButton.X);
            cx = Ui.Legend(cx, rule, 28f, "Space", PadButton.Y);
            cx = Ui.Legend(cx, rule, 28f, "Cursor", PadButton.LB, PadButton.RB);
            cx = Ui.Legend(cx, rule, 28f, caps ? "Caps on" : "Shift", PadButton.LT);
            cx = Ui.Legend(cx, rule, 28f, "Symbols", PadButton.RT);
            Ui.Legend(cx, rule, 28f, "123", PadButton.Back);

            float right = x + panelW - 22f;
            float cancelWidth = Ui.LegendWidth(28f, "Cancel", PadButton.B);
            float doneWidth = Ui.LegendWidth(28f, "Done", PadButton.Start);
            // Widths are measured first so that Done and Cancel are laid out from the panel's
            // right edge.
            Ui.Legend(right - cancelWidth - doneWidth + 18f, rule, 28f, "Done", PadButton.Start);
            Ui.Legend(right - cancelWidth + 18f, rule, 28f, "Cancel", PadButton.B);

            Ui.Alpha = 1f;
        }

        /// <summary>
        /// Password fields show one bullet per character, so caret measurement and scrolling work
        /// on the masked string.
        /// </summary>
        private static void DrawTextLine(Rect box)
        {
            string text = Buffer.ToString();
            if (target.Password)
            {
                text = new string('•', text.Length);
            }

            const int padding = 16;
            float inner = box.width - padding * 2f;

            // Scroll the line so the caret stays in view.
            float before = Ui.Measure(text.Substring(0, Mathf.Clamp(caret, 0, text.Length)).Replace(' ', '\u00A0'), 32);
            // This local shift shadows the static field. Scrolling starts only once the text
            // before the caret is longer than inner minus 12. With inner 1000 and before 1100,
            // shift is 112 and the caret is drawn at 988.
            float shift = Mathf.Max(0f, before - inner + Units);

            // The group clips drawing to the inner box and makes coordinates relative to it.
            GUI.BeginGroup(new Rect(box.x + padding, box.y, inner, box.height));

            if (text.Length == 0)
            {
                Ui.Text(new Rect(0f, 0f, inner, box.height), "Start typing…", 28, new Color(1f, 1f, 1f, 0.25f), TextAnchor.MiddleLeft, false);
            }
            else
            {
                // The rect is made far wider than the text and slid left by shift, so the line
                // scrolls instead of wrapping.
                Ui.Text(
                    new Rect(-shift, 0f, Mathf.Max(inner, before + 4000f), box.height),
                    text.Replace(' ', '\u00A0'),
                    32,
                    Ui.TextLight,
                    TextAnchor.MiddleLeft,
                    false);
            }

            // The caret blinks on a one-second cycle.
            bool caretOn = (Time.unscaledTime - openTime) % 1f < 0.6f;
            if (caretOn)
            {
                Ui.Fill(new Rect(before - shift, 14f, 3f, box.height - 28f), Ui.Amber, 0f);
            }

            GUI.EndGroup();
        }

        /// <summary>
        /// Colour is chosen by key kind, then caps lock darkens the Shift key, and selection
        /// overrides both with amber and a 3 px enlargement. A pending one-shot shift is shown as
        /// an amber outline on the Shift key only when it is not selected.
        /// </summary>
        private static void DrawKey(Rect rect, Key key, bool selected)
        {
            Color fill;
            switch (key.Kind)
            {
                case KeyKind.Char:
                case KeyKind.Space:
                    fill = Ui.KeyFill;
                    break;
                case KeyKind.Done:
                    fill = Ui.KeyGreen;
                    break;
                default:
                    fill = Ui.KeySpecial;
                    break;
            }

            if (key.Kind == KeyKind.Shift && caps)
            {
                fill = Ui.AmberDark;
            }

            // The selected key is drawn slightly larger, in amber.
            Rect lift = rect;
            if (selected)
            {
                lift = new Rect(rect.x - 3f, rect.y - 3f, rect.width + 6f, rect.height + 6f);
                fill = Ui.Amber;
            }

            Ui.Fill(lift, fill, 9f);
            if (!selected)
            {
                Ui.Outline(lift, new Color(1f, 1f, 1f, 0.07f), 1f, 9f);
            }

            if (key.Kind == KeyKind.Shift && shift && !selected)
            {
                Ui.Outline(lift, Ui.Amber, 2f, 9f);
            }

            string label;
            int fontSize;
            if (key.Kind == KeyKind.Char)
            {
                // Char labels follow shift and caps, so the pad shows the case the next key press
                // will type.
                label = shift ^ caps ? key.Upper : key.Lower;
                fontSize = 30;
            }
            else
            {
                label = key.Label;
                // Longer labels such as Backspace, Space, Shift and Done use 21 pt; short ones
                // such as "123" or "◄" use 26 pt.
                fontSize = key.Label.Length > 3 ? 21 : 26;
            }

            Ui.Text(lift, label, fontSize, selected ? Ui.TextDark : Ui.TextLight, TextAnchor.MiddleCenter, true);
        }
    }
}
