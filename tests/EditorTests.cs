/*
 * Drives the combo editor, its action picker, the button recorder, the built-in shortcuts and the
 * configuration manager's drawers the way a player would. Each test types pad, mouse and key
 * commands through Run, then reads the plugin's settings and the texts the last frame drew.
 * Settings a test sets directly go through Set. Settings that the editor itself will write are
 * first passed to Keep, so Dispose puts them back. Most steps end with frames, so that the screen
 * under test has been drawn before OnScreen or Click reads it.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

/// <summary>Jobs J8 to J12: the built-in shortcuts, the combo editor, its picker, the recorder and the drawers.</summary>
public class EditorTests : PluginTest
{
    /// <summary>
    /// Reads the static IsOpen of the plugin's ComboEditor type through reflection.
    /// </summary>
    private static bool EditorOpen => (bool)Plugin.Get("ComboEditor", "IsOpen");
    /// <summary>
    /// Settings compare as text, so booleans read as "True" or "False" and modes as their names.
    /// </summary>
    private static string Value(string section, string key) => Entry(section, key).BoxedValue.ToString();

    /// <summary>Marks a setting that the test changes through the editor, so it is put back.</summary>
    private void Keep(string section, params string[] keys)
    {
        foreach (string key in keys)
        {
            // Setting the entry to its own current value changes nothing but records the pair in
            // the changed list, so Dispose writes this value back after the editor has overwritten
            // it.
            Set(section, key, Entry(section, key).BoxedValue);
        }
    }

    [Fact]
    public void BuiltInShortcutsOpenTheirScreens()
    {
        // LB + Menu is a toggle: the same chord first opens the configuration manager window and
        // then closes it.
        Run("hold LB", "hold Menu", "release", "frames 2");
        Assert.True(ConfigManager.DisplayingWindow);
        Assert.True(OnScreen("Configuration Manager"));
        Run("hold LB", "hold Menu", "release", "frames 2");
        Assert.False(ConfigManager.DisplayingWindow);

        Set("3 - Shortcuts", "Open combo editor", "LB + X");
        Run("hold LB", "hold X", "release");
        Assert.True(EditorOpen);
        // While the editor is open, the game's player controller takes no input.
        Assert.False(Game.Controller.TakeInput());
        // LB + RB is Combo 01's chord from the loaded config. With the editor open it must not
        // press LeftAlt, and B then closes the editor.
        Assert.DoesNotContain("key LeftAlt down", Run("hold LB", "hold RB", "frames 2", "release", "hold B", "release"));
        Assert.False(EditorOpen);

        Set("3 - Shortcuts", "Controller cursor on/off", "LB + LS");
        Run("hold LB", "hold LS", "release", "frames 2");
        Assert.True(OnScreen("Controller cursor on"));
        Assert.True(Cursor.visible);
        // The second press of the same chord turns the controller cursor back off.
        Run("hold LB", "hold LS", "release", "frames 2");
        Assert.True(OnScreen("Controller cursor off"));

        // A keyboard key toggles the editor in the same way as the pad shortcut.
        Set("1 - General", "Combo editor keyboard key", new KeyboardShortcut(KeyCode.F8));
        Run("key F8", "keyup F8");
        Assert.True(EditorOpen);
        Run("key F8", "keyup F8");
        Assert.False(EditorOpen);
    }

    [Fact]
    public void WithoutAConfigurationManagerTheMenuShortcutOpensTheEditor()
    {
        // Runs a separate host with an empty config and no configuration manager. LB + Menu then
        // has no window to open, and the printed screen must show the editor's list heading
        // instead.
        string output = Host("no-config-manager", "", "hold LB\nhold Menu\nframes 2\nscreen\n", "--no-config-manager");
        Assert.Contains("YOUR COMBOS", output);
    }

    [Fact]
    public void YAddsAComboThatIsRecordedThenPickedOnTheKeyGrid()
    {
        Keep("Combo 02", "Buttons", "Presses", "Enabled", "Mode");
        Plugin.Call("ComboEditor", "Open");
        // Y on the list starts adding a combo. After the short wait, LB + Y is recorded as its
        // buttons and the picker asks what it should press.
        Run("hold Y", "release", "wait 0.2", "hold LB", "hold Y", "release", "frames 2");
        Assert.True(OnScreen("What should Combo 02 press?"));
        // Down to "Choose a keyboard key…", then Shift (on the left of the Z row) and E.
        Run("hold Down", "release", "hold Down", "release", "hold A", "release", "frames 2");
        Assert.True(OnScreen("Choose a key"));
        Run("hold Down", "release", "hold Left", "release", "hold A", "release",
            "hold Up", "release", "hold Up", "release", "hold Right", "release", "hold Right", "release", "hold Right", "release", "frames 2");
        // The chosen keys are shown with short names in the order they were picked, but stored
        // with full key names.
        Assert.True(OnScreen("Will press:  LShift + E"));
        Run("hold A", "release", "frames 2");
        Assert.Equal("LB + Y", Value("Combo 02", "Buttons"));
        Assert.Equal("keys:LeftShift+E", Value("Combo 02", "Presses"));

        // Back on the list, on the new combo: A on the On column turns it off and on; LB / RB cycle its mode.
        Run("hold Left", "release", "hold A", "release");
        // Left moves the selection to the On column, so this A turns the new combo off.
        Assert.Equal("False", Value("Combo 02", "Enabled"));
        // The second A turns it on again, and RB moves its mode from Hold to Tap, which also shows
        // the mode's description. LB then moves back to Hold.
        Run("hold A", "release", "hold RB", "release", "frames 2");
        Assert.Equal("True", Value("Combo 02", "Enabled"));
        Assert.Equal("Tap", Value("Combo 02", "Mode"));
        Assert.True(OnScreen("Tap: a quick key press, however long you hold the combo"));
        Run("hold LB", "release");
        Assert.Equal("Hold", Value("Combo 02", "Mode"));
        Run("hold B", "release");
        Assert.False(EditorOpen);
    }

    [Fact]
    public void ARecordedClashIsShownAndXTwiceDeletes()
    {
        Keep("Combo 02", "Buttons", "Presses");
        Keep("Combo 03", "Buttons", "Presses");
        // Combo 02 gets LB + Y first, so the new combo, which goes into Combo 03, clashes with it.
        Set("Combo 02", "Buttons", "LB + Y");
        Set("Combo 02", "Presses", "keys:F6");
        Plugin.Call("ComboEditor", "Open");
        Run("hold Y", "release", "wait 0.2", "hold LB", "hold Y", "release", "frames 2");
        Assert.True(OnScreen("LB + Y is also used by Combo 02"));
        Run("hold B", "release", "frames 2");
        // Back on the list, the clash is marked on both rows involved, so exactly two texts read
        // "clash".
        Assert.Equal(2, PlayerLoop.Screen.Count(t => t.Text == "clash"));

        // The first X only asks for confirmation and leaves the buttons as they are. The second X
        // deletes the combo by emptying its Buttons.
        Run("hold X", "release", "frames 2");
        Assert.True(OnScreen("Press X again to delete Combo 03"));
        Assert.Equal("LB + Y", Value("Combo 03", "Buttons"));
        Run("hold X", "release", "frames 2");
        Assert.True(OnScreen("Combo 03 deleted"));
        Assert.Equal("", Value("Combo 03", "Buttons"));
    }

    [Fact]
    public void MouseClicksOnCellsDoWhatADoes()
    {
        Keep("3 - Shortcuts", "Open combo editor");
        Keep("Combo 01", "Enabled");
        Plugin.Call("ComboEditor", "Open");
        Run("frames 1");
        // Click matches the exact drawn text, here Combo 01's On cell.
        Click("ON");
        Assert.Equal("False", Value("Combo 01", "Enabled"));

        // "+ Add a combo" records into a new row while the list is still being drawn.
        Assert.DoesNotContain("Drawing failed", Click("+  Add a combo"));
        // The new combo goes into Combo 02, the first empty slot. B then cancels its recording.
        Assert.True(OnScreen("Combo 02: press the combo"));
        Run("wait 0.2", "hold B", "release");

        // A shortcut row records a new shortcut; X removes it.
        Click("Open combo editor");
        // Clicking the shortcut's row records RB + X into it and shows the new value. X, with that
        // row still selected, clears the value again.
        Run("wait 0.2", "hold RB", "hold X", "release", "frames 2");
        Assert.Equal("RB + X", Value("3 - Shortcuts", "Open combo editor"));
        Assert.True(OnScreen("Open combo editor: RB + X"));
        Run("hold X", "release");
        Assert.Equal("", Value("3 - Shortcuts", "Open combo editor"));
    }

    [Fact]
    public void PickerListsTheModsHotkeysAndChoosesOrClears()
    {
        Keep("Combo 01", "Presses");
        Plugin.Call("ComboEditor", "Open");
        Run("frames 1");
        // Clicking Combo 01's press cell opens the picker. The picker lists other plugins' hotkeys
        // as "mod › key" and marks the current choice.
        Click("Valheim Climbing Mod › ClimbKey  [LAlt]");
        string[] items = PlayerLoop.Screen.Select(t => t.Text).ToArray();
        Assert.Contains("Valheim Climbing Mod › ClimbKey   ✓ current", items);
        // The configuration manager's own hotkey must be listed above the current choice.
        Assert.True(System.Array.IndexOf(items, "Configuration Manager › Show config manager") < System.Array.IndexOf(items, "Valheim Climbing Mod › ClimbKey   ✓ current"));

        // Nothing empties Presses. The cell then reads "(press A to choose)", which the next click
        // reopens.
        Click("Nothing");
        Assert.Equal("", Value("Combo 01", "Presses"));
        Click("(press A to choose)");
        Run("hold Down", "release", "hold A", "release");
        // Mod hotkeys are stored as mod:, followed by the plugin id, the section and the key,
        // separated by bars.
        Assert.Equal("mod:com.rotceh.valheimclimbingmod|General|ClimbKey", Value("Combo 01", "Presses"));

        Click("Valheim Climbing Mod › ClimbKey  [LAlt]");
        // B in the picker returns to the editor's list rather than closing the editor.
        Run("hold B", "release", "frames 2");
        Assert.True(EditorOpen);
        Assert.True(OnScreen("YOUR COMBOS"));
    }

    [Fact]
    public void RecorderWaitsForReleaseKeepsTheLastTwoHeldAndCancelsOrTimesOut()
    {
        Keep("Combo 01", "Buttons");
        Plugin.Call("ComboEditor", "Open");
        // RS is already held when recording starts, so the recorder waits for every button to be
        // let go. LB and Y pressed and released meanwhile are not recorded, and the old value
        // stays.
        Run("hold RS", "frames 1");
        Click("RB");
        Run("wait 0.2", "hold LB", "hold Y", "release LB", "release Y", "frames 2");
        Assert.True(OnScreen("Let go of all buttons…"));
        Assert.Equal("LB + RB", Value("Combo 01", "Buttons"));
        // Once all buttons are let go, a fresh LB + Y is recorded.
        Run("release", "wait 0.2", "hold LB", "hold Y", "release", "frames 1");
        Assert.Equal("LB + Y", Value("Combo 01", "Buttons"));

        Click("Y");
        // Of four buttons held in turn, the first, LB, is dropped, and RB, LT and Y are kept.
        Run("wait 0.2", "hold LB", "hold RB", "hold LT", "hold Y", "release");
        Assert.Equal("RB + LT + Y", Value("Combo 01", "Buttons"));

        Click("Y");
        // B cancels the recording. Later, a recording with no press for 10.2 s times out. Neither
        // changes the buttons.
        Run("wait 0.2", "hold B", "release", "frames 1");
        Assert.True(OnScreen("Recording cancelled"));
        Click("Y");
        Run("wait 10.2");
        Assert.True(OnScreen("Recording timed out"));
        Assert.Equal("RB + LT + Y", Value("Combo 01", "Buttons"));
    }

    [Fact]
    public void ButtonsPressedInOneFramePickTheTriggerByPreference()
    {
        Keep("Combo 01", "Buttons");
        // Each press is a single hold command, so both buttons arrive in the same frame. LB and Y
        // record as LB + Y, but LS and RB record as RB + LS.
        foreach (var (press, recorded) in new[] { ("LB Y", "LB + Y"), ("LS RB", "RB + LS") })
        {
            // Reset on each round so that an RB text exists for Click to find: after the first
            // round, Buttons is LB + Y.
            Set("Combo 01", "Buttons", "LB + RB");
            Plugin.Call("ComboEditor", "Open");
            Run("frames 1");
            Click("RB");
            Run("wait 0.2", "hold " + press, "release", "frames 1");
            // The editor is closed before the stored value is read.
            Plugin.Call("ComboEditor", "Close");
            Assert.Equal(recorded, Value("Combo 01", "Buttons"));
        }
    }

    [Fact]
    public void AddingFindsTheFirstEmptySlotOrSaysAllAreUsed()
    {
        // Combos 02 to 16 get buttons, and Combo 01 keeps its LB + RB from the config, so all 16
        // slots are used.
        for (int i = 2; i <= 16; i++)
        {
            Set("Combo " + i.ToString("00"), "Buttons", "RB + X");
        }
        Plugin.Call("ComboEditor", "Open");
        Run("hold Y", "release", "frames 1");
        Assert.True(OnScreen("All 16 combo slots are in use — delete one first"));

        // Emptying Combo 09 makes it the first free slot. Set already records Buttons for
        // restoring, so Keep only adds Presses, which the editor may write.
        Set("Combo 09", "Buttons", "");
        Keep("Combo 09", "Presses");
        Run("hold Y", "release", "wait 0.2", "hold LB", "hold Menu", "release", "frames 2");
        Assert.True(OnScreen("What should Combo 09 press?"));
        // The recorded chord clashes with a built-in shortcut, which is named in quotes.
        Assert.True(OnScreen("LB + Menu is also used by \"Open mod config menu\""));
        Set("Combo 10", "Buttons", "");
        Keep("Combo 10", "Presses");
        // B leaves Combo 09's picker with its buttons kept, so the next add goes into Combo 10. A
        // held alone brings up the single-button warning.
        Run("hold B", "release", "hold Y", "release", "wait 0.2", "hold A", "release", "frames 1");
        Assert.True(OnScreen("Single button: it will stop doing its normal game action"));
    }

    [Fact]
    public void ConfigManagerDrawersRecordClearChooseAndOpenTheEditor()
    {
        Keep("Combo 01", "Buttons", "Presses");
        Keep("Combo 02", "Buttons");
        // The drawers show combo sections up to the first empty one. With only Combo 01 used,
        // Combo 02 is shown and Combo 03 is not.
        ConfigManager.DisplayingWindow = true;
        Run("frames 2");
        Assert.True(OnScreen("Controller Chords › Combo 02"));
        Assert.False(OnScreen("Controller Chords › Combo 03"));

        // Clicks the Record button on the row whose value reads LB + RB.
        Click("Record", "LB + RB");
        Assert.True(OnScreen("Record Combo 01 Buttons"));
        // Cancel sits on the line of the recording prompt, and clicking it stops the plugin's
        // recorder.
        Click("Cancel", "Hold the buttons on your controller, then let go…");
        Assert.False((bool)Plugin.Get("Recorder", "Active"));
        Click("Clear", "LB + RB");
        Assert.Equal("", Value("Combo 01", "Buttons"));

        // Choose… opens the picker for Combo 01's presses. Nothing clears them and returns to the
        // window without opening the editor.
        Click("Choose…", "Valheim Climbing Mod › ClimbKey  [LAlt]");
        Assert.True(OnScreen("What should Combo 01 press?"));
        Click("Nothing");
        Assert.False(EditorOpen);
        Assert.Equal("", Value("Combo 01", "Presses"));

        Set("Combo 01", "Buttons", "LB + RB");
        Set("Combo 02", "Buttons", "LB + Y");
        // Once Combo 02 is used, the drawers extend by one section to Combo 03.
        Run("frames 1");
        Assert.True(OnScreen("Controller Chords › Combo 03"));
        Assert.False(OnScreen("Controller Chords › Combo 04"));
        Click("Open the controller combo editor");
        Assert.True(EditorOpen);
    }
}
