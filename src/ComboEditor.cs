/*
 * Runs a full-screen, controller-driven editor over ComboEngine's slots and built-in shortcuts,
 * with three views that share static state: a row list, a pick list of things a combo can press,
 * and an on-screen key grid. Update reads the pad once per frame and passes the repeated direction
 * and button presses to the current view's handler. Draw renders that same view with IMGUI and
 * turns mouse clicks into the same actions. The list edits a slot's enabled flag, combo and mode
 * in place, and recording goes through Recorder callbacks. Choosing an action moves from List to
 * Pick and optionally to KeyGrid, then EndPick returns to the list or closes. Open must run first,
 * since Update and Draw return early while IsOpen is false.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ControllerChords;

/// <summary>
/// The full-screen controller combo list.
/// </summary>
internal static class ComboEditor
{
    /// <summary>
    /// Gates Update and Draw; only Open and Close change it.
    /// </summary>
    public static bool IsOpen;

    /// <summary>
    /// Shared by all three views; Open resets it so repeat timing starts fresh each time the editor
    /// opens.
    /// </summary>
    private static readonly Repeater NavRepeat = new();

    /// <summary>
    /// Chooses which screen Update and Draw route to; Open always starts at List.
    /// </summary>
    private enum View
    {
        List,
        Pick,
        KeyGrid
    }

    /// <summary>
    /// One line of the list. RebuildRows sets exactly one of Header, Slot, Builtin or IsAdd on each
    /// row, and header rows are labels the cursor skips over.
    /// </summary>
    private sealed class Row
    {
        public string? Header;
        public ComboSlot? Slot;
        public BuiltinCombo? Builtin;
        public bool IsAdd;
        public bool Selectable => Header == null;
    }

    /// <summary>
    /// One entry in the pick view. Headers are labels; other entries either carry a Target string
    /// that is stored into the slot's Action, open the key grid, or clear the action.
    /// </summary>
    private sealed class PickItem
    {
        public string? Header;
        public string? Title;
        public string? Detail;
        public string? Target;
        public bool OpensKeyGrid;
        public bool Clears;
    }

    private static View view = View.List;
    private static readonly List<Row> Rows = new();
    /// <summary>
    /// Kept across rows and views; UpdateList clamps it to 0..3, and only slot rows use it, since
    /// other rows always act as column 1.
    /// </summary>
    private static int column = 1; // 0 On, 1 Combo, 2 Key/Mod, 3 Mode
    /// <summary>
    /// Set by OpenPicker so EndPick closes the whole editor instead of returning to the list; Open
    /// clears it.
    /// </summary>
    private static bool closeAfterPick;
    /// <summary>
    /// Bits of pad buttons that were already held when the editor opened. Update clears each bit
    /// once that button is released, so a press that opened the editor is not read as a press
    /// inside it. Example: opening while A is held keeps A's bit until A is let go, and the next
    /// press of A then counts.
    /// </summary>
    private static uint ignoreMask;

    // --- list scrolling --------------------------------------------------------------

    private static int selected;
    /// <summary>
    /// Pixel offset of the list viewport. DrawList moves it only as far as needed to keep the
    /// selected row visible, and it persists across opens.
    /// </summary>
    private static float listScroll;

    // --- pick/key views --------------------------------------------------------------

    private static readonly List<PickItem> PickItems = new();
    /// <summary>
    /// Slot waiting for a second X press to confirm deletion. The arm lasts until deleteArmedUntil,
    /// measured in unscaled seconds.
    /// </summary>
    private static ComboSlot? deleteArmed;
    private static float deleteArmedUntil;
    /// <summary>
    /// A freshly claimed empty slot that RebuildRows must still show even though it is empty;
    /// cleared once a combo is recorded or recording is given up.
    /// </summary>
    private static ComboSlot? newSlot;

    /// <summary>
    /// Index into PickItems; BeginPick and NextPick keep it on a non-header item.
    /// </summary>
    private static int pickSelected;
    private static float pickScroll;
    /// <summary>
    /// Slot that the pick and key-grid views write their result into. It is set by BeginPick and
    /// read with ! afterwards, so those views must only be entered through BeginPick.
    /// </summary>
    private static ComboSlot? pickSlot;

    // --- custom key grid -------------------------------------------------------------

    private static readonly KeyCode[][] Grid =
    {
        new[] { KeyCode.Escape, KeyCode.F1, KeyCode.F2, KeyCode.F3, KeyCode.F4, KeyCode.F5, KeyCode.F6, KeyCode.F7, KeyCode.F8, KeyCode.F9, KeyCode.F10, KeyCode.F11, KeyCode.F12 },
        new[] { KeyCode.BackQuote, KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9, KeyCode.Alpha0, KeyCode.Minus, KeyCode.Equals, KeyCode.Backspace },
        new[] { KeyCode.Tab, KeyCode.Q, KeyCode.W, KeyCode.E, KeyCode.R, KeyCode.T, KeyCode.Y, KeyCode.U, KeyCode.I, KeyCode.O, KeyCode.P, KeyCode.LeftBracket, KeyCode.RightBracket, KeyCode.Backslash },
        new[] { KeyCode.CapsLock, KeyCode.A, KeyCode.S, KeyCode.D, KeyCode.F, KeyCode.G, KeyCode.H, KeyCode.J, KeyCode.K, KeyCode.L, KeyCode.Semicolon, KeyCode.Quote, KeyCode.Return },
        new[] { KeyCode.LeftShift, KeyCode.Z, KeyCode.X, KeyCode.C, KeyCode.V, KeyCode.B, KeyCode.N, KeyCode.M, KeyCode.Comma, KeyCode.Period, KeyCode.Slash, KeyCode.RightShift },
        new[] { KeyCode.LeftControl, KeyCode.LeftAlt, KeyCode.Space, KeyCode.RightAlt, KeyCode.RightControl, KeyCode.Insert, KeyCode.Delete, KeyCode.Home, KeyCode.End, KeyCode.PageUp, KeyCode.PageDown },
        new[] { KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.RightArrow, KeyCode.Keypad0, KeyCode.Keypad1, KeyCode.Keypad2, KeyCode.Keypad3, KeyCode.Keypad4, KeyCode.Keypad5, KeyCode.Keypad6, KeyCode.Keypad7, KeyCode.Keypad8, KeyCode.Keypad9 },
        new[] { KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.Mouse2, KeyCode.Mouse3, KeyCode.Mouse4, KeyCode.KeypadPlus, KeyCode.KeypadMinus, KeyCode.KeypadMultiply, KeyCode.KeypadDivide, KeyCode.KeypadPeriod, KeyCode.KeypadEnter },
    };

    /// <summary>
    /// The grid cursor starts on row 3, column 1, which is the A key in the table above; Choose
    /// resets it there each time the grid opens.
    /// </summary>
    private static int gridRow = 3;
    private static int gridColumn = 1;
    /// <summary>
    /// Modifier keys toggled on in the grid; FinishGrid puts them before the main key in the stored
    /// target.
    /// </summary>
    private static readonly List<KeyCode> GridModifiers = new();

    // --- lifecycle -------------------------------------------------------------------

    /// <summary>
    /// Opens the combo list.
    /// </summary>
    public static void Open()
    {
        // A second Open while already open is ignored, so the current view and the ignore mask are
        // not reset mid-edit.
        if (IsOpen)
        {
            return;
        }

        IsOpen = true;
        view = View.List;
        closeAfterPick = false;
        newSlot = null;
        // Snapshot of the buttons held right now, which stay ignored until released (see
        // ignoreMask).
        ignoreMask = Pad.Held;
        NavRepeat.Reset();
        // Rows are rebuilt from ComboEngine on every open, so slots changed elsewhere show up.
        RebuildRows();

        // Restore the last row that was selected. If it no longer makes sense, fall back
        // to the first real row.
        if (selected <= 0 || selected >= Rows.Count || !Rows[selected].Selectable)
        {
            // Row 0 is always the YOUR COMBOS header, so a selected value of 0 is never kept. The
            // fallback lands on the first slot or, with no slots, on the Add row.
            selected = FirstSelectable();
        }

        // Release whatever the controller cursor holds, so every button reads from scratch.
        ControllerCursor.ReleaseButtons();
        // Close sets the same "editor" key back to false.
        GamepadCapture.Set("editor", true);
    }

    /// <summary>
    /// Opens the list and goes straight to choosing what a combo presses. Backing out
    /// closes the list.
    /// </summary>
    public static void OpenPicker(ComboSlot slot)
    {
        Open();
        BeginPick(slot);
        // Must be set after Open, because Open clears it.
        closeAfterPick = true;
    }

    public static void Close()
    {
        if (!IsOpen)
        {
            return;
        }

        // The view and selection are left as they are; Open resets the view and restores the
        // selection on the next open.
        IsOpen = false;
        GamepadCapture.Set("editor", false);
        ControllerChordsPlugin.Instance.RefreshConfigManagerVisibility();
    }

    // --- input -----------------------------------------------------------------------

    private static bool Pressed(PadButton button) =>
        Pad.WasPressed(button) && (ignoreMask & Pad.Bit(button)) == 0;

    public static void Update()
    {
        if (!IsOpen)
        {
            return;
        }

        // Drops the bits of buttons that are now released, so a button stays ignored only while it
        // remains held since the open.
        ignoreMask &= Pad.Held;
        // Held ignored buttons are also kept out of navigation; the repeater then decides whether
        // this frame produces a step.
        var direction = Pad.NavDirection(ignoreMask);
        var moved = NavRepeat.Fire(direction, 0.36f, 0.08f);

        switch (view)
        {
            case View.List:
                // Handlers read 1 as up, 2 as down, 3 as left and 4 as right; they receive 0 on
                // frames where the repeater does not fire.
                UpdateList(moved ? direction : 0);
                break;
            case View.Pick:
                UpdatePick(moved ? direction : 0);
                break;
            case View.KeyGrid:
                UpdateGrid(moved ? direction : 0);
                break;
        }
    }

    private static void RebuildRows()
    {
        // The layout is fixed: the YOUR COMBOS header, every non-empty slot in engine order, the
        // Add row, the SYSTEM SHORTCUTS header, then every built-in shortcut.
        Rows.Clear();
        Rows.Add(new Row { Header = "YOUR COMBOS" });
        for (var i = 0; i < ComboEngine.Slots.Count; i++)
        {
            var slot = ComboEngine.Slots[i];
            // newSlot is listed even while empty, so a combo being recorded for the first time has
            // a row to show "recording…" in.
            if (!slot.IsEmpty || slot == newSlot)
            {
                Rows.Add(new Row { Slot = slot });
            }
        }

        Rows.Add(new Row { IsAdd = true });

        Rows.Add(new Row { Header = "SYSTEM SHORTCUTS" });
        for (var i = 0; i < ComboEngine.Builtins.Count; i++)
        {
            Rows.Add(new Row { Builtin = ComboEngine.Builtins[i] });
        }

        // The clamp keeps selected a valid index after rows shrink, but it may land on a header;
        // callers that care check Selectable afterwards.
        selected = Mathf.Clamp(selected, 0, Rows.Count - 1);
    }

    private static int FirstSelectable()
    {
        for (var i = 0; i < Rows.Count; i++)
        {
            if (Rows[i].Selectable)
            {
                return i;
            }
        }

        // Only reached for a list with no selectable row; after RebuildRows the Add row is always
        // present, so a real row is found.
        return 0;
    }

    private static void UpdateList(int direction)
    {
        // B or Start closes the editor from the list; in the other views B steps back one level
        // instead.
        if (Pressed(PadButton.B) || Pressed(PadButton.Start))
        {
            Close();
            return;
        }

        if (direction is 1 or 2)
        {
            // Walks past header rows in the chosen direction, and if the walk runs off either end
            // the selection stays put. Example: on the first slot (index 1), moving up reaches the
            // header at 0 and then -1, so nothing changes.
            var step = direction == 1 ? -1 : 1;
            var next = selected + step;
            while (next >= 0 && next < Rows.Count && !Rows[next].Selectable)
            {
                next += step;
            }

            if (next >= 0 && next < Rows.Count)
            {
                selected = next;
            }
        }
        else if (direction == 3)
        {
            // The column only clamps at 0 and 3, with no wrap, unlike the key grid.
            column = Mathf.Max(0, column - 1);
        }
        else if (direction == 4)
        {
            column = Mathf.Min(3, column + 1);
        }

        // Read after moving, so a button pressed on the same frame as a step acts on the newly
        // selected row.
        var row = Rows[selected];

        if (Pressed(PadButton.A))
        {
            // Only slot rows have separate cells; Add and built-in rows behave as if the combo
            // column were chosen.
            ActivateCell(row, row.Slot != null ? column : 1);
        }
        else if (Pressed(PadButton.X))
        {
            DeleteRow(row);
        }
        else if (Pressed(PadButton.Y))
        {
            AddCombo();
        }
        else if (Pressed(PadButton.LB) && row.Slot != null)
        {
            CycleMode(row.Slot, -1);
        }
        else if (Pressed(PadButton.RB) && row.Slot != null)
        {
            CycleMode(row.Slot, 1);
        }
    }

    private static void ActivateCell(Row row, int cell)
    {
        if (row.IsAdd)
        {
            AddCombo();
            return;
        }

        if (row.Builtin != null)
        {
            // System shortcuts only take the trigger.
            var builtin = row.Builtin;
            // The callback runs when Recorder finishes; a null combo leaves the built-in's buttons
            // untouched.
            Recorder.Start(builtin, $"Shortcut: {builtin.Name}", combo =>
            {
                if (combo == null)
                {
                    return;
                }

                // The conflict is looked up before saving and excludes this built-in, so
                // re-recording the same combo does not report itself. The combo is saved even when
                // it conflicts; only the toast differs.
                var conflict = FindConflictExcept(combo, null, builtin);
                builtin.Buttons.Value = combo;
                Ui.Toast(conflict != null ? $"Saved — also used by {conflict}" : $"{builtin.Name}: {combo}");
            });
            return;
        }

        var slot = row.Slot;
        if (slot == null)
        {
            return;
        }

        // Cell 0 toggles enabled, 1 records the trigger, 2 opens the pick view, and 3 or any other
        // value steps the mode forward.
        switch (cell)
        {
            case 0:
                slot.Enabled.Value = !slot.Enabled.Value;
                break;
            case 1:
                RecordFor(slot, thenPick: false);
                break;
            case 2:
                BeginPick(slot);
                break;
            default:
                CycleMode(slot, 1);
                break;
        }
    }

    private static void CycleMode(ComboSlot slot, int step)
    {
        var count = System.Enum.GetValues(typeof(ComboMode)).Length;
        // Adding count before the modulo keeps a step of -1 from going negative. Example with
        // three modes: value 0 and step -1 give (0 - 1 + 3) % 3 = 2, wrapping to the last mode.
        slot.Mode.Value = (ComboMode)(((int)slot.Mode.Value + step + count) % count);
        Ui.Toast(ModeHelp(slot.Mode.Value));
    }

    /// <summary>
    /// Any mode other than Tap and Toggle falls through to the Hold text.
    /// </summary>
    private static string ModeHelp(ComboMode mode) => mode switch
    {
        ComboMode.Tap => "Tap: a quick key press, however long you hold the combo",
        ComboMode.Toggle => "Toggle: press once to hold the key down, again to let go",
        _ => "Hold: the key stays down while you hold the combo",
    };

    private static void RecordFor(ComboSlot slot, bool thenPick)
    {
        // Emptiness is captured before recording, because the callback must know whether this slot
        // held nothing at the start.
        var wasEmpty = slot.IsEmpty;
        Recorder.Start(slot, $"{slot.Label}: press the combo", combo =>
        {
            if (combo == null)
            {
                // Giving up on a slot that started empty and still has no action undoes the add.
                // The buttons are cleared, newSlot is dropped and the rows are rebuilt, so the
                // empty slot vanishes from the list.
                if (wasEmpty && string.IsNullOrEmpty(slot.Action.Value))
                {
                    slot.Buttons.Value = string.Empty;
                    if (newSlot == slot)
                    {
                        newSlot = null;
                    }

                    RebuildRows();
                    // The vanished row can shift indexes, so the selection is clamped and moved
                    // off any header it lands on.
                    selected = Mathf.Clamp(selected, 0, Rows.Count - 1);
                    if (!Rows[selected].Selectable)
                    {
                        selected = FirstSelectable();
                    }
                }

                return;
            }

            // The conflict check excludes this slot itself, so recording the same combo again is
            // not reported as a clash.
            var conflict = FindConflictExcept(combo, slot, null);
            slot.Buttons.Value = combo;
            // Once a combo is stored the slot is no longer empty, so it no longer needs the
            // newSlot exception to stay listed.
            if (newSlot == slot)
            {
                newSlot = null;
            }

            var parsed = ButtonCombo.Parse(combo);
            // Only one warning is shown: a clash takes priority over the single-button note, which
            // applies when the combo has no modifier buttons.
            if (conflict != null)
            {
                Ui.Toast($"{combo} is also used by {conflict}");
            }
            else if (parsed.ModCount == 0)
            {
                Ui.Toast("Single button: it will stop doing its normal game action");
            }

            // The follow-up pick is skipped if the editor was closed while recording.
            if (thenPick && IsOpen)
            {
                BeginPick(slot);
            }
        });
    }

    /// <summary>
    /// Returns a display name for the first slot, then the first built-in, whose trigger and
    /// modifier mask both equal the parsed combo, or null when none match. Empty slots, invalid
    /// combos and the given self entries are skipped, so either self argument may be null to check
    /// against everything of that kind. Slot labels are returned as they are, while built-in names
    /// are wrapped in quotes.
    /// </summary>
    private static string? FindConflictExcept(string combo, ComboSlot? slotSelf, BuiltinCombo? builtinSelf)
    {
        var parsed = ButtonCombo.Parse(combo);
        for (var i = 0; i < ComboEngine.Slots.Count; i++)
        {
            var other = ComboEngine.Slots[i];
            if (other == slotSelf || other.IsEmpty || !other.Combo.IsValid)
            {
                continue;
            }

            if (other.Combo.Trigger == parsed.Trigger && other.Combo.ModMask == parsed.ModMask)
            {
                return other.Label;
            }
        }

        for (var i = 0; i < ComboEngine.Builtins.Count; i++)
        {
            var other = ComboEngine.Builtins[i];
            if (other == builtinSelf || !other.Combo.IsValid)
            {
                continue;
            }

            if (other.Combo.Trigger == parsed.Trigger && other.Combo.ModMask == parsed.ModMask)
            {
                return $"\"{other.Name}\"";
            }
        }

        return null;
    }

    private static void AddCombo()
    {
        ComboSlot? slot = null;
        // Claims the first empty slot in engine order; when none is empty the add stops here with
        // a toast naming the slot count.
        for (var i = 0; i < ComboEngine.Slots.Count; i++)
        {
            if (ComboEngine.Slots[i].IsEmpty)
            {
                slot = ComboEngine.Slots[i];
                break;
            }
        }

        if (slot == null)
        {
            Ui.Toast($"All {ComboEngine.Slots.Count} combo slots are in use — delete one first");
            return;
        }

        // Enabled and Hold match the values that a delete resets a slot to.
        slot.Enabled.Value = true;
        slot.Mode.Value = ComboMode.Hold;
        column = 1;
        // Must be set before rebuilding, or the still-empty slot would be left out of the rows and
        // could not be selected.
        newSlot = slot;
        RebuildRowsKeeping(slot);
        // thenPick chains straight into choosing what the combo presses once recording succeeds.
        RecordFor(slot, thenPick: true);
    }

    private static void RebuildRowsKeeping(ComboSlot slot)
    {
        RebuildRows();
        // If the slot has no row, for example an empty slot that is not newSlot, the selection
        // RebuildRows clamped is kept.
        for (var i = 0; i < Rows.Count; i++)
        {
            if (Rows[i].Slot == slot)
            {
                selected = i;
                return;
            }
        }
    }

    private static void DeleteRow(Row row)
    {
        // Built-in shortcuts are cleared on the first X with no confirmation, and their row stays
        // listed.
        if (row.Builtin != null)
        {
            row.Builtin.Buttons.Value = string.Empty;
            Ui.Toast($"{row.Builtin.Name}: no controller shortcut");
            return;
        }

        var slot = row.Slot;
        if (slot == null)
        {
            return;
        }

        // Unscaled time keeps the confirm window running even when game time is paused or slowed.
        var now = Time.unscaledTime;
        // A second X on the same slot within 2.5 seconds deletes it. X on a different slot, or
        // after the window has passed, arms that slot instead.
        if (deleteArmed == slot && now < deleteArmedUntil)
        {
            // The slot is deactivated before its fields are wiped, then reset to the empty
            // defaults, which makes RebuildRows drop its row.
            ComboEngine.Deactivate(slot);
            slot.Buttons.Value = string.Empty;
            slot.Action.Value = string.Empty;
            slot.Mode.Value = ComboMode.Hold;
            slot.Enabled.Value = true;
            deleteArmed = null;
            RebuildRows();
            // RebuildRows clamps selected into range, but the row under it may now be a header.
            if (!Rows[selected].Selectable)
            {
                selected = FirstSelectable();
            }

            Ui.Toast($"{slot.Label} deleted");
        }
        else
        {
            deleteArmed = slot;
            deleteArmedUntil = now + 2.5f;
            Ui.Toast($"Press X again to delete {slot.Label}");
        }
    }

    private static void BeginPick(ComboSlot slot)
    {
        pickSlot = slot;
        view = View.Pick;

        PickItems.Clear();
        // Hotkeys are rescanned on every entry, so the list reflects the mods' current settings.
        var scanned = ComboTargets.ScanModHotkeys();
        PickItems.Add(new PickItem { Header = scanned.Count > 0 ? "KEYS YOUR MODS USE" : "NO MOD HOTKEYS FOUND" });
        foreach (var hotkey in scanned)
        {
            PickItems.Add(new PickItem
            {
                Title = $"{hotkey.ModName} › {hotkey.Key}",
                Detail = $"{hotkey.Section}  ·  currently {hotkey.CurrentValue}",
                Target = hotkey.Target,
            });
        }

        PickItems.Add(new PickItem { Header = "OTHER" });
        PickItems.Add(new PickItem
        {
            Title = "Choose a keyboard key…",
            Detail = "Any key, with Shift / Ctrl / Alt if you like",
            OpensKeyGrid = true,
        });
        PickItems.Add(new PickItem { Title = "Nothing", Detail = "Clear what this combo presses", Clears = true });

        // Index 1 is the first entry after the top header: the first mod hotkey, or the OTHER
        // header when none were found.
        pickSelected = 1;
        for (var i = 0; i < PickItems.Count; i++)
        {
            // Prefers the entry whose target equals the slot's current action; the key-grid and
            // Nothing entries have no target and are never matched here.
            if (PickItems[i].Header == null && PickItems[i].Target != null && PickItems[i].Target == slot.Action.Value)
            {
                pickSelected = i;
                break;
            }
        }

        if (PickItems[pickSelected].Header != null)
        {
            // Example with no hotkeys: the items are [header, OTHER, key grid, Nothing], index 1
            // is a header, and NextPick moves to 2.
            pickSelected = NextPick(pickSelected, 1);
        }

        pickScroll = 0;
    }

    private static int NextPick(int from, int step)
    {
        var i = from + step;
        while (i >= 0 && i < PickItems.Count && PickItems[i].Header != null)
        {
            i += step;
        }

        // Skips headers in the given direction. If no non-header item lies that way, it returns
        // the starting index unchanged, so paging stops at the ends.
        return i < 0 || i >= PickItems.Count ? from : i;
    }

    private static void UpdatePick(int direction)
    {
        // B leaves the pick view without changing the slot's action.
        if (Pressed(PadButton.B))
        {
            EndPick();
            return;
        }

        if (direction == 1)
        {
            pickSelected = NextPick(pickSelected, -1);
        }
        else if (direction == 2)
        {
            pickSelected = NextPick(pickSelected, 1);
        }

        if (Pressed(PadButton.LB))
        {
            // LB and RB page eight items at a time; each step stops at the ends, because NextPick
            // then returns its input.
            for (var i = 0; i < 8; i++)
            {
                pickSelected = NextPick(pickSelected, -1);
            }
        }

        if (Pressed(PadButton.RB))
        {
            for (var i = 0; i < 8; i++)
            {
                pickSelected = NextPick(pickSelected, 1);
            }
        }

        if (Pressed(PadButton.A))
        {
            // Chooses after any movement this frame, so it acts on the item just moved to.
            Choose(PickItems[pickSelected]);
        }
    }

    private static void Choose(PickItem item)
    {
        // Header items carry nothing to store, so they are ignored.
        if (item.Header != null)
        {
            return;
        }

        if (item.OpensKeyGrid)
        {
            // The grid starts clean each time: modifiers are cleared and the cursor goes back to
            // its starting key.
            view = View.KeyGrid;
            GridModifiers.Clear();
            gridRow = 3;
            gridColumn = 1;
            return;
        }

        // Nothing stores an empty string and other entries store their Target; only the
        // non-clearing case gets a toast.
        pickSlot!.Action.Value = item.Clears ? string.Empty : item.Target!;
        if (!item.Clears)
        {
            Ui.Toast($"{pickSlot.Label} now presses {item.Title}");
        }

        EndPick();
    }

    private static void EndPick()
    {
        // When entered through OpenPicker, the editor closes outright without ever showing the
        // list.
        if (closeAfterPick)
        {
            Close();
            return;
        }

        view = View.List;
        // Returning to the list reselects the edited slot, so the cursor lands back on its row.
        RebuildRowsKeeping(pickSlot!);
    }

    private static void UpdateGrid(int direction)
    {
        if (Pressed(PadButton.B))
        {
            // B returns to the pick view with the slot unchanged. Toggled modifiers stay until the
            // grid is entered again, where Choose clears them.
            view = View.Pick;
            return;
        }

        if (direction is 1 or 2)
        {
            // Rows past the top or bottom are ignored, so vertical moves do not wrap.
            var next = gridRow + (direction == 1 ? -1 : 1);
            if (next >= 0 && next < Grid.Length)
            {
                // Keep roughly the same horizontal place, since rows have differing widths.
                var proportion = (gridColumn + 0.5f) / Grid[gridRow].Length;
                // Example: from row 3 (13 keys), column 1, the proportion is 1.5 / 13 ≈ 0.115, and
                // moving to row 2 (14 keys) gives floor(0.115 × 14) = 1. From column 12 of row 3
                // the proportion is 12.5 / 13 ≈ 0.96, which maps to column 11 of the 12-key row 4.
                gridRow = next;
                gridColumn = Mathf.Clamp(Mathf.FloorToInt(proportion * Grid[gridRow].Length), 0, Grid[gridRow].Length - 1);
            }
        }
        else if (direction == 3)
        {
            // Horizontal moves wrap within the row; adding the row length first keeps column 0
            // minus one from going negative.
            gridColumn = (gridColumn - 1 + Grid[gridRow].Length) % Grid[gridRow].Length;
        }
        else if (direction == 4)
        {
            gridColumn = (gridColumn + 1) % Grid[gridRow].Length;
        }

        if (Pressed(PadButton.A))
        {
            PickGridKey(Grid[gridRow][gridColumn]);
            return;
        }

        // Start commits only the toggled modifiers, and only when at least one is on.
        if (Pressed(PadButton.Start) && GridModifiers.Count > 0)
        {
            FinishGrid(KeyCode.None);
        }
    }

    private static void PickGridKey(KeyCode key)
    {
        // Modifier keys toggle in and out of GridModifiers and keep the grid open; any other key
        // finishes the choice.
        if (ComboTargets.IsModifierKey(key))
        {
            if (!GridModifiers.Remove(key))
            {
                GridModifiers.Add(key);
            }

            return;
        }

        FinishGrid(key);
    }

    private static void FinishGrid(KeyCode main)
    {
        // Builds a new list from the modifiers and appends the main key after them; KeyCode.None,
        // passed from Start, means modifiers only.
        var keys = new List<KeyCode>(GridModifiers);
        if (main != KeyCode.None)
        {
            keys.Add(main);
        }

        // Guards an empty key list, which can only arise from a None call with no modifiers
        // toggled.
        if (keys.Count == 0)
        {
            return;
        }

        // The chosen keys are encoded by ComboTargets into the same Action field that mod hotkey
        // targets use, then described back for the toast.
        pickSlot!.Action.Value = ComboTargets.KeysTarget(keys);
        Ui.Toast($"{pickSlot.Label} now presses {ComboTargets.Describe(pickSlot.Action.Value)}");
        EndPick();
    }

    // --- drawing ---------------------------------------------------------------------

    public static void Draw()
    {
        if (!IsOpen)
        {
            return;
        }

        // Dims the whole screen behind the panel.
        Ui.Fill(new Rect(0, 0, Ui.VW, Ui.VH), new Color(0, 0, 0, 0.55f));

        // The panel keeps a margin of 40 on every side, is capped at 1320 × 860 and is centered.
        // Example: a 1920 × 1080 view gives a 1320 × 860 panel at (300, 110).
        var width = Mathf.Min(Ui.VW - 80, 1320);
        var height = Mathf.Min(Ui.VH - 80, 860);
        var panel = new Rect((Ui.VW - width) * 0.5f, (Ui.VH - height) * 0.5f, width, height);
        Ui.Panel(panel);

        switch (view)
        {
            case View.List:
                DrawList(panel);
                break;
            case View.Pick:
                DrawPick(panel);
                break;
            case View.KeyGrid:
                DrawGrid(panel);
                break;
        }

        // Nothing behind the panel may receive mouse events while it is up.
        var current = Event.current;
        // Consumed only after the current view has drawn and handled its clicks; while Recorder is
        // active they are left alone.
        if (current != null && current.isMouse && !Recorder.Active)
        {
            current.Use();
        }
    }

    private static void DrawTitle(Rect panel, string title, string subtitle)
    {
        Ui.Text(new Rect(panel.x + 36, panel.y + 24, panel.width - 72, 44), title, 34, Ui.Amber, TextAnchor.MiddleLeft, bold: true);
        Ui.Text(new Rect(panel.x + 36, panel.y + 70, panel.width - 72, 28), subtitle, 20, Ui.TextDim);
    }

    private static void DrawList(Rect panel)
    {
        DrawTitle(panel, "Controller Chords",
            "Hold the first button(s) and press the last one: your combo presses a keyboard key for your mods.");

        // Column x positions are in screen space here. DrawRow receives them minus left, because
        // it draws inside the viewport group, whose origin is the viewport corner.
        var left = panel.x + 30;
        var right = panel.xMax - 30;
        var onX = left + 12;
        var comboX = left + 110;
        var actionX = left + 430;
        var modeX = right - 180;

        var headerY = panel.y + 112;
        Ui.Text(new Rect(onX, headerY, 90, 26), "On", 18, Ui.TextDim);
        Ui.Text(new Rect(comboX, headerY, 300, 26), "Combo", 18, Ui.TextDim);
        Ui.Text(new Rect(actionX, headerY, modeX - actionX, 26), "Presses", 18, Ui.TextDim);
        Ui.Text(new Rect(modeX, headerY, 170, 26), "Mode", 18, Ui.TextDim);

        // The viewport starts under the column headings and leaves 120 at the bottom for the help
        // line and legend.
        var viewport = new Rect(left, headerY + 34, right - left, panel.yMax - (headerY + 34) - 120);

        // Work out where every row sits, so we can keep the selection on screen.
        var heights = new float[Rows.Count];
        var runningY = 0f;
        var selectedTop = 0f;
        var selectedBottom = 0f;
        for (var i = 0; i < Rows.Count; i++)
        {
            // Headers are 46 high and every other row is 60; the same heights are passed to
            // DrawRow, and scrolling and culling rely on them.
            heights[i] = Rows[i].Header != null ? 46f : 60f;
            if (i == selected)
            {
                selectedTop = runningY;
                selectedBottom = runningY + heights[i];
            }

            runningY += heights[i];
        }

        var totalHeight = runningY;

        // Scroll just far enough that the selection is inside the viewport. Moving the
        // cursor should never drag the whole page along with it.
        if (selectedTop - listScroll < 0)
        {
            // Scrolling up also reveals a header directly above the selection. Example: selecting
            // the first slot (index 1, top 46) scrolls to 46 - 46 = 0, so YOUR COMBOS stays
            // visible.
            listScroll = Mathf.Max(0f, selectedTop - (selected > 0 && Rows[selected - 1].Header != null ? 46f : 0f));
        }
        else if (selectedBottom - listScroll > viewport.height)
        {
            // Scrolling down aligns the selection's bottom with the viewport's bottom.
            listScroll = selectedBottom - viewport.height;
        }

        // Clamped so the list never scrolls past its end; a list shorter than the viewport always
        // sits at 0.
        listScroll = Mathf.Clamp(listScroll, 0f, Mathf.Max(0f, totalHeight - viewport.height));

        GUI.BeginGroup(viewport);
        runningY = -listScroll;
        // Rows is checked as well as heights because a click inside DrawRow can run ActivateCell,
        // and through AddCombo that rebuilds Rows mid-loop.
        for (var i = 0; i < heights.Length && i < Rows.Count; i++)
        {
            var row = Rows[i];
            var rowHeight = heights[i];
            // Rows wholly above or below the viewport are skipped, though their height still
            // advances runningY.
            if (runningY + rowHeight > 0 && runningY < viewport.height)
            {
                DrawRow(row, i == selected, new Rect(0, runningY, viewport.width, rowHeight),
                    onX - left, comboX - left, actionX - left, modeX - left, i);
            }

            runningY += rowHeight;
        }

        GUI.EndGroup();

        if (totalHeight > viewport.height)
        {
            // The scrollbar's length is the visible fraction of the list, and its position is the
            // scroll fraction. Example: a viewport of 400 and a total of 800 give a bar of 200; at
            // scroll 200 out of a possible 400 the bar sits 100 below the viewport top.
            var barHeight = viewport.height * viewport.height / totalHeight;
            var barY = viewport.y + (viewport.height - barHeight) * (listScroll / (totalHeight - viewport.height));
            Ui.Fill(new Rect(right + 8, barY, 5, barHeight), new Color(1, 1, 1, 0.25f), 2.5f);
        }

        // Rows[selected] is read again after drawing, since a click may have changed both the rows
        // and the selection.
        var current = Rows[selected];
        string help;
        if (current.IsAdd)
        {
            help = "Add a combo: record the buttons, then pick the key it should press.";
        }
        else if (current.Builtin != null)
        {
            help = $"Press A to record a new controller shortcut for \"{current.Builtin.Name}\". X removes it.";
        }
        else
        {
            // Slot rows explain the focused column; column 2 shows the current target's
            // description instead of fixed text.
            help = column switch
            {
                0 => "Turn this combo on or off without deleting it.",
                1 => "Press A, then hold your buttons and let go to record the combo.",
                2 => ComboTargets.Describe(current.Slot!.Action.Value),
                _ => $"{ModeHelp(current.Slot!.Mode.Value)}.  LB / RB also change it."
            };
        }

        Ui.Text(new Rect(left + 6, panel.yMax - 110, right - left, 30), help, 20, Ui.TextLight);

        var legendY = panel.yMax - 62;
        var legendX = Ui.Legend(left + 6, legendY, 32, "Edit", PadButton.A);
        legendX = Ui.Legend(legendX, legendY, 32, "Delete", PadButton.X);
        legendX = Ui.Legend(legendX, legendY, 32, "Add combo", PadButton.Y);
        legendX = Ui.Legend(legendX, legendY, 32, "Mode", PadButton.LB, PadButton.RB);
        Ui.Legend(legendX, legendY, 32, "Column", PadButton.DPadLeft, PadButton.DPadRight);
        Ui.Legend(right - Ui.LegendWidth(32, "Close", PadButton.B) + 16, legendY, 32, "Close", PadButton.B);
    }

    private static void DrawRow(Row row, bool isSelected, Rect rect, float onX, float comboX, float actionX, float modeX, int index)
    {
        // Header rows draw a label and underline and take no clicks.
        if (row.Header != null)
        {
            Ui.Text(new Rect(rect.x + 8, rect.y + 12, rect.width, 30), row.Header, 18, Ui.Amber, bold: true);
            Ui.Fill(new Rect(rect.x + 8, rect.yMax - 4, rect.width - 16, 1.5f), new Color(Ui.Amber.r, Ui.Amber.g, Ui.Amber.b, 0.3f));
            return;
        }

        var body = new Rect(rect.x, rect.y + 4, rect.width, rect.height - 8);
        // A row shows the red armed tint only while its delete window is open; the tint disappears
        // by itself once the window passes, with no state change.
        var armed = row.Slot != null && row.Slot == deleteArmed && Time.unscaledTime < deleteArmedUntil;
        if (isSelected || armed)
        {
            Ui.Fill(body, armed ? new Color(0.6f, 0.15f, 0.12f, 0.35f) : new Color(Ui.Amber.r, Ui.Amber.g, Ui.Amber.b, 0.1f), 10f);
        }

        // The click position picks the column, with each boundary 10 to the left of the column's
        // start. The x values are group-relative, matching the mouse position inside the viewport
        // group, and non-slot rows still act as column 1.
        if (Ui.Clicked(body))
        {
            selected = index;
            var x = Event.current.mousePosition.x;
            var clickedCell = x < comboX - 10 ? 0 : x < actionX - 10 ? 1 : x < modeX - 10 ? 2 : 3;
            column = clickedCell;
            ActivateCell(row, row.Slot != null ? clickedCell : 1);
        }

        // The Add row's button is highlighted only when selected; the row has no cells.
        if (row.IsAdd)
        {
            var addBg = new Rect(comboX - 6, body.y + 6, 330, body.height - 12);
            if (isSelected)
            {
                Ui.Fill(addBg, Ui.Amber, 8f);
            }

            Ui.Text(addBg, "+  Add a combo", 22, isSelected ? Ui.TextDark : Ui.TextLight,
                TextAnchor.MiddleCenter, bold: true);
            return;
        }

        const float bubble = 36f;
        var bubbleY = body.y + (body.height - bubble) * 0.5f;

        if (row.Builtin != null)
        {
            var builtinCombo = new Rect(comboX - 8, body.y + 3, actionX - comboX - 12, body.height - 6);
            if (isSelected)
            {
                Ui.Outline(builtinCombo, Ui.Amber, 2.5f, 8f);
            }

            // A built-in with no valid combo, including one cleared with X, shows (none).
            if (row.Builtin.Combo.IsValid)
            {
                Ui.Combo(comboX, bubbleY, bubble, row.Builtin.Combo.Buttons);
            }
            else
            {
                Ui.Text(new Rect(comboX, body.y, 280, body.height), "(none)", 21, Ui.TextDim);
            }

            Ui.Text(new Rect(actionX, body.y, modeX - actionX + 170, body.height), row.Builtin.Name, 22, Ui.TextLight);
            return;
        }

        var slot = row.Slot!;
        var enabledRect = new Rect(onX - 4, body.y + 9, 74, body.height - 18);
        Ui.Fill(enabledRect, slot.Enabled.Value ? new Color(0.2f, 0.5f, 0.22f, 1f) : new Color(0.25f, 0.24f, 0.23f, 1f), 8f);
        Ui.Text(enabledRect, slot.Enabled.Value ? "ON" : "OFF", 19, Ui.TextLight, TextAnchor.MiddleCenter, bold: true);
        // Cells are outlined only on the selected row, for the column the cursor is on.
        var cell = isSelected ? column : -1;
        if (cell == 0)
        {
            Ui.Outline(new Rect(enabledRect.x - 3, enabledRect.y - 3, enabledRect.width + 6, enabledRect.height + 6), Ui.Amber, 2.5f, 10f);
        }

        var comboRect = new Rect(comboX - 8, body.y + 3, actionX - comboX - 12, body.height - 6);
        if (cell == 1)
        {
            Ui.Outline(comboRect, Ui.Amber, 2.5f, 8f);
        }

        if (slot.Combo.IsValid)
        {
            var width = Ui.Combo(comboX, bubbleY, bubble, slot.Combo.Buttons);
            // The clash is rechecked on every draw against all other slots and built-ins.
            if (FindConflictExcept(slot.Buttons.Value, slot, null) != null)
            {
                Ui.Text(new Rect(comboX + width + 10, body.y, actionX - comboX - width - 20, body.height), "clash", 17, Ui.Warn);
            }
        }
        else
        {
            // A slot without a valid combo, such as a newly added one, shows "recording…" only
            // while Recorder is recording for this slot.
            Ui.Text(new Rect(comboX, body.y, 300, body.height), Recorder.Active && Recorder.Owner == slot ? "recording…" : "(press A to record)", 20, Ui.TextDim);
        }

        var pickRect = new Rect(actionX - 8, body.y + 3, modeX - actionX - 8, body.height - 6);
        if (cell == 2)
        {
            Ui.Outline(pickRect, Ui.Amber, 2.5f, 8f);
        }

        // Empty actions show a prompt; set actions are dimmed when the slot is off.
        var action = string.IsNullOrEmpty(slot.Action.Value) ? "(press A to choose)" : ComboTargets.Describe(slot.Action.Value);
        Ui.Text(new Rect(actionX, body.y, pickRect.width - 12, body.height), action, 21,
            string.IsNullOrEmpty(slot.Action.Value) ? Ui.TextDim : slot.Enabled.Value ? Ui.TextLight : Ui.TextDim);

        var modeRect = new Rect(modeX, body.y + 9, 150, body.height - 18);
        Ui.Fill(modeRect, Ui.KeySpecial, 8f);
        Ui.Text(modeRect, slot.Mode.Value.ToString(), 20, Ui.TextLight, TextAnchor.MiddleCenter, bold: true);
        if (cell == 3)
        {
            Ui.Outline(new Rect(modeRect.x - 3, modeRect.y - 3, modeRect.width + 6, modeRect.height + 6), Ui.Amber, 2.5f, 10f);
        }

        // The green dot appears only while the slot's Active flag is true.
        if (slot.Active)
        {
            Ui.Fill(new Rect(body.xMax - 12, body.y + body.height * 0.5f - 5, 10, 10), Ui.Good, 5f);
        }
    }

    private static void DrawPick(Rect panel)
    {
        DrawTitle(panel, $"What should {pickSlot?.Label ?? "this combo"} press?",
            "Picking a mod's setting follows it — if you change that mod's key later, the combo follows.");

        var left = panel.x + 30;
        var right = panel.xMax - 30;
        // The viewport leaves 116 above for the title and 90 below for the legend.
        var viewport = new Rect(left, panel.y + 116, right - left, panel.height - 116 - 90);

        // Work out where every row sits, so we can keep the selection on screen.
        var rowHeights = new float[PickItems.Count];
        var runningY = 0f;
        var selectedTop = 0f;
        var selectedBottom = 0f;
        for (var i = 0; i < PickItems.Count; i++)
        {
            // Headers are 46 high and items 64, taller than list rows so they fit a detail line.
            rowHeights[i] = PickItems[i].Header != null ? 46f : 64f;
            if (i == pickSelected)
            {
                selectedTop = runningY;
                selectedBottom = runningY + rowHeights[i];
            }

            runningY += rowHeights[i];
        }

        var totalHeight = runningY;

        // Scroll just far enough that the selection is inside the viewport. Moving the
        // cursor should never drag the whole page along with it.
        if (selectedTop - pickScroll < 0)
        {
            // Scrolling up always backs off one header height, so a header above the selection
            // stays in view; the result is clamped at 0.
            pickScroll = Mathf.Max(0f, selectedTop - 46f);
        }
        else if (selectedBottom - pickScroll > viewport.height)
        {
            pickScroll = selectedBottom - viewport.height;
        }

        pickScroll = Mathf.Clamp(pickScroll, 0f, Mathf.Max(0f, totalHeight - viewport.height));

        GUI.BeginGroup(viewport);
        runningY = -pickScroll;
        for (var i = 0; i < PickItems.Count; i++)
        {
            var item = PickItems[i];
            var itemHeight = rowHeights[i];
            // Offscreen items still advance runningY, so later items keep their positions.
            var visible = runningY + itemHeight > 0 && runningY < viewport.height;
            if (!visible)
            {
                runningY += itemHeight;
                continue;
            }

            if (item.Header != null)
            {
                Ui.Text(new Rect(8, runningY + 12, viewport.width, 30), item.Header, 18, Ui.Amber, bold: true);
            }
            else
            {
                var rect = new Rect(0, runningY + 3, viewport.width, itemHeight - 6);
                var isSelected = i == pickSelected;
                // Marks the entry whose target is the slot's current action.
                var current = pickSlot != null && item.Target != null && item.Target == pickSlot.Action.Value;
                Ui.Fill(rect, isSelected ? Ui.Amber : new Color(1, 1, 1, 0.04f), 10f);
                var mainColor = isSelected ? Ui.TextDark : Ui.TextLight;
                var detailColor = isSelected ? new Color(0.2f, 0.14f, 0.05f, 1f) : Ui.TextDim;
                Ui.Text(new Rect(18, rect.y + 4, rect.width - 36, 30), item.Title + (current ? "   ✓ current" : string.Empty), 23, mainColor, bold: true);
                Ui.Text(new Rect(18, rect.y + 32, rect.width - 36, 24), item.Detail ?? string.Empty, 18, detailColor);

                // A click chooses immediately, the same as A, and may leave this view or close the
                // editor.
                if (Ui.Clicked(rect))
                {
                    pickSelected = i;
                    Choose(item);
                }
            }

            runningY += itemHeight;
        }

        GUI.EndGroup();

        var legendY = panel.yMax - 62;
        var legendX = Ui.Legend(left + 6, legendY, 32, "Choose", PadButton.A);
        Ui.Legend(legendX, legendY, 32, "Page", PadButton.LB, PadButton.RB);
        Ui.Legend(right - Ui.LegendWidth(32, "Back", PadButton.B) + 16, legendY, 32, "Back", PadButton.B);
    }

    private static void DrawGrid(Rect panel)
    {
        DrawTitle(panel, "Choose a key", "Shift / Ctrl / Alt toggle on and off; picking any other key finishes. Menu uses just the modifiers.");

        var left = panel.x + 30;
        var right = panel.xMax - 30;

        // What pressing now would give, so it is obvious before committing.
        var preview = new List<KeyCode>(GridModifiers);
        // The preview adds the highlighted key unless it is a modifier, because choosing a
        // modifier toggles it instead of finishing.
        var highlighted = Grid[gridRow][gridColumn];
        if (!ComboTargets.IsModifierKey(highlighted))
        {
            preview.Add(highlighted);
        }

        var summary = string.Join(" + ", preview.Select(ComboTargets.KeyName).ToArray());
        Ui.Text(new Rect(left + 6, panel.y + 108, right - left, 34), $"Will press:  {summary}", 24, Ui.TextLight, bold: true);

        var gridTop = panel.y + 158;
        // Key height is at most 70 and shrinks so all eight rows fit above the legend.
        var keyHeight = Mathf.Min(70f, (panel.yMax - 100 - gridTop) / Grid.Length);
        for (var r = 0; r < Grid.Length; r++)
        {
            var keys = Grid[r];
            // Every row spans the full width, so rows with fewer keys get wider keys.
            var keyWidth = (right - left) / keys.Length;
            for (var c = 0; c < keys.Length; c++)
            {
                var rect = new Rect(left + c * keyWidth + 3, gridTop + r * keyHeight + 3, keyWidth - 6, keyHeight - 6);
                var isHighlighted = r == gridRow && c == gridColumn;
                var isActive = GridModifiers.Contains(keys[c]);
                // The highlight takes precedence over an active modifier, which takes precedence
                // over plain modifier styling.
                var fill = isHighlighted ? Ui.Amber : isActive ? Ui.AmberDark :
                    ComboTargets.IsModifierKey(keys[c]) ? Ui.KeySpecial : Ui.KeyFill;
                Ui.Fill(rect, fill, 8f);
                // Shortens names for the keycap: "Keypad" becomes "Num " and "Arrow" is dropped.
                // Labels longer than four characters get the smaller font.
                var label = ComboTargets.KeyName(keys[c]).Replace("Keypad", "Num ").Replace("Arrow", "");
                Ui.Text(rect, label, label.Length > 4 ? 17 : 21, isHighlighted ? Ui.TextDark : Ui.TextLight,
                    TextAnchor.MiddleCenter, bold: true);

                if (Ui.Clicked(rect))
                {
                    gridRow = r;
                    gridColumn = c;
                    PickGridKey(keys[c]);
                    // A modifier click keeps the grid open, so drawing continues with the toggled
                    // state.
                    if (view != View.KeyGrid)
                    {
                        return; // FinishGrid leaves the grid
                    }
                }
            }
        }

        var legendY = panel.yMax - 62;
        var legendX = Ui.Legend(left + 6, legendY, 32, "Pick", PadButton.A);
        Ui.Legend(legendX, legendY, 32, "Use modifiers only", PadButton.Start);
        Ui.Legend(right - Ui.LegendWidth(32, "Back", PadButton.B) + 16, legendY, 32, "Back", PadButton.B);
    }
}
