/*
 * Drives the on-screen keyboard on the game's sign, chat and map marker fields, a legacy field and
 * IMGUI fields in mod windows and the configuration manager. Input comes from pad taps, mouse
 * clicks and real keys. Asserts read the target field's text, its caret, and the lines the game
 * prints when the board reports Done, Escaped or Hidden or a field is committed. The validation
 * cases call Validate on the plugin's TmpTarget and UguiTarget wrappers through reflection, where
 * '\0' means the key was refused.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>Jobs J13 to J15: the on-screen keyboard on the game's, a legacy mod's and the mod menus' text boxes.</summary>
public class TextBoxTests : PluginTest
{
    private static TMP_InputField SignField => TextInput.instance.m_inputField;
    private static TMP_InputField ChatField => Chat.instance.m_input;
    /// <summary>
    /// A drawn text exactly equal to "Backspace" is taken to mean the board is up.
    /// </summary>
    private static bool KeyboardShown => Drawn("Backspace");

    private static void AssertLines(string seen, params string[] lines)
    {
        // Each line only has to occur somewhere in the printed output, in any order.
        foreach (string line in lines) Assert.Contains(line, seen);
    }

    [Fact]
    public void TheSignKeyboardTypesCommitsAndCancels()
    {
        // A is tapped first so that the last input came from the pad, and the board opens with the
        // sign.
        Run("hold A", "release", "open sign", "frames 2");
        Assert.True(OnScreen("Write on the sign"));
        Run("hold X", "wait 1", "release");                                         // deletes the old text
        Run(Tap("LT", "Down", "Right", "Right", "Right", "Right", "Right", "A"));  // Shift, H
        Run(Tap("Up", "Right", "Right", "A", "View", "Left", "A"));               // i, the number pad's 5
        Run(Tap("LB", "Y", "RB"));                                                 // a space before the 5
        // The four characters are typed with the caret left at the end.
        Assert.Equal(("Hi 5", 4), (SignField.text, SignField.stringPosition));
        // Menu is Done: the board reports Done and then Hidden, and the sign receives the text.
        AssertLines(Run(Tap("Menu")), "keyboard Done", "keyboard Hidden", "sign \"Hi 5\"");

        // After a wait the sign is reopened, and Y adds a space at the caret.
        Run("wait 1", "open sign", "frames 2", "hold Y", "release");
        Assert.Equal("Hi 5 ", SignField.text);
        // B escapes: no sign line is printed, the field returns to its text from before the edit,
        // and the sign dialog closes.
        string seen = Run(Tap("B"));
        AssertLines(seen, "keyboard Escaped", "keyboard Hidden");
        Assert.DoesNotContain("sign \"", seen);
        Assert.Equal("Hi 5", SignField.text);
        Assert.False(TextInput.IsVisible());
    }

    [Fact]
    public void FocusPopsItUpOnlyAfterPadInputAndWhileEnabled()
    {
        Run("key E", "keyup E", "open chat", "frames 2");               // the keyboard was used last
        Assert.False(KeyboardShown);
        Run("menu chat off", "hold A", "release", "mouse 200 200", "mouse 300 300", "open chat", "frames 2"); // the mouse
        Assert.False(KeyboardShown);
        Run(Tap("A"));                         // A in the focused field
        Assert.True(KeyboardShown);

        Run(Tap("B"));
        // Set turns the board off for this test only, and Dispose turns it back on.
        Set("4 - On-screen keyboard", "Enabled", false);
        Run("wait 1", "menu chat off", "hold A", "release", "open chat", "frames 2", "hold A", "release"); // past B's short stay-away
        Assert.False(KeyboardShown);
    }

    [Fact]
    public void ARealKeyHandsTheEditToTheFieldAndEnterCommits()
    {
        // The A types the board's starting key, q. The real key e then goes straight to the chat
        // field, which keeps focus, and the board goes away.
        Run("hold A", "release", "open chat", "frames 15", "hold A", "release", "type e");
        Assert.False(KeyboardShown);
        Assert.Equal("qe", ChatField.text);    // the key typed after the handed-over q
        Assert.True(ChatField.isFocused);

        // The board stays away from that field for 2 s.
        Run("menu chat off", "hold Down", "release", "open chat", "frames 2");
        Assert.False(KeyboardShown);
        // After 2 s the board opens on focus again. Return, a real key, submits the chat, and the
        // board reports Done.
        Run("wait 2", "menu chat off", "open chat", "frames 15");
        Assert.True(KeyboardShown);
        AssertLines(Run("key Return", "keyup Return"), "chat \"qe\"", "keyboard Done");
        Assert.False(KeyboardShown);
    }

    [Fact]
    public void ClickedKeysTypeEscCancelsAndDoneNamesTheMarker()
    {
        Run("hold A", "release", "open marker", "frames 15");
        Assert.True(OnScreen("Name this map marker"));
        // Clicking the drawn w key types it into the marker's name.
        Run(MouseTo("w"), "click");
        Assert.Equal("w", Minimap.instance.m_nameInput.text);
        // Escape cancels: no marker line is printed, and the name goes back to empty.
        string seen = Run("key Escape", "keyup Escape");
        AssertLines(seen, "keyboard Escaped", "keyboard Hidden");
        Assert.DoesNotContain("marker \"", seen);
        Assert.Equal("", Minimap.instance.m_nameInput.text);

        // Down is pad input, so the board opens again when the marker dialog reopens.
        Run("wait 1", "hold Down", "release", "open marker", "frames 15");
        Run(MouseTo("w"), "click");
        AssertLines(Run(Tap("Menu")), "keyboard Done", "keyboard Hidden", "marker \"w\"");
    }

    [Fact]
    public void ADigitsOnlyFieldOpensOnTheNumberPadRefusesLettersAndStopsAtItsLimit()
    {
        // The chat field is made digits-only with room for two. The finally block sets it back to
        // no validation and a limit of 256.
        ChatField.characterValidation = TMP_InputField.CharacterValidation.Digit;
        ChatField.characterLimit = 2;
        try
        {
            Run("hold A", "release", "open chat", "frames 2");
            // The board opens on the number pad: ABC is drawn and the letter q is not.
            Assert.True(Drawn("ABC") && !Drawn("q"));
            Run(Tap("A", "View", "A"));        // 1, then the letter s on the letters page
            Assert.Equal("1", ChatField.text);
            Run(Tap("View", "A", "A"));        // back on the 1, twice
            Assert.Equal("11", ChatField.text);
            // The board shows the character count against the limit.
            Assert.True(Drawn("2 / 2"));
        }
        finally
        {
            ChatField.characterValidation = TMP_InputField.CharacterValidation.None;
            ChatField.characterLimit = 256;
        }
    }

    [Fact]
    public void ShiftTypesOneCapitalTwiceQuicklyLocksCapsAndLSTogglesCaps()
    {
        Run("hold A", "release", "open chat", "frames 2");
        // Trace: LT then A, A types Q then q. Two quick LTs lock caps for QQ, and a third LT
        // unlocks it for q. LS toggles caps for Q, then q. A slow second LT cancels Shift for q.
        // Shift carries over the digit 1 to give Q, which yields QqQQqQqq1Q.
        Run(Tap("LT", "A", "A"));
        Run(Tap("LT", "LT", "A", "A", "LT", "A"));
        Run(Tap("LS", "A", "LS", "A"));
        Run(Tap("LT"));
        Run("wait 0.5");
        Run(Tap("LT", "A"));                   // too slow for caps: the second press turns Shift off
        Run(Tap("LT", "Up", "A", "Down", "A")); // Shift outlasts a digit
        Assert.Equal("QqQQqQqq1Q", ChatField.text);
    }

    [Fact]
    public void PagesAndRowsKeepTheNearestKey()
    {
        Run("hold A", "release", "open chat", "frames 2");
        // The board starts on q, and five steps right reach y.
        Run(Tap("Right", "Right", "Right", "Right", "Right", "A")); // y
        Run(Tap("RT", "A", "RT", "A", "RT"));                     // symbols ^, accents à, back to letters
        Run(Tap("View", "A", "RT", "A"));                         // the number pad's 5; RT goes back to the letters' t
        Run(Tap("Down", "Down", "A", "Down", "A"));               // c (the first of two as near), Space
        // Trace: y, ^, à, 5, t, c and Space, typed in that order.
        Assert.Equal("y^à5tc ", ChatField.text);
    }

    [Fact]
    public void FieldsRefuseWhatTheirValidationRefuses()
    {
        var tmp = new TMP_InputField();
        object tmpTarget = Plugin.New("TmpTarget", tmp);
        // Each case sets the validation, then asks whether the key may go at that caret index in
        // that text. In the TMP cases an Integer minus is allowed only at the start of empty text,
        // and a Decimal takes a comma once.
        foreach (var (validation, text, index, key, expected) in new[]
                 {
                     (TMP_InputField.CharacterValidation.Digit, "1", 1, '-', '\0'),
                     (TMP_InputField.CharacterValidation.Integer, "", 0, '-', '-'),
                     (TMP_InputField.CharacterValidation.Integer, "1", 1, '-', '\0'),
                     (TMP_InputField.CharacterValidation.Integer, "-1", 0, '-', '\0'),
                     (TMP_InputField.CharacterValidation.Decimal, "1", 1, ',', ','),
                     (TMP_InputField.CharacterValidation.Decimal, "1,5", 3, '.', '\0'),
                     (TMP_InputField.CharacterValidation.Alphanumeric, "a", 1, ' ', '\0'),
                     (TMP_InputField.CharacterValidation.None, "a", 1, ' ', ' '),
                 })
        {
            tmp.characterValidation = validation;
            Assert.Equal(expected, Validate(tmpTarget, text, index, key));
        }

        var ugui = new InputField();
        object uguiTarget = Plugin.New("UguiTarget", ugui);
        // The same check on a UGUI field: here Decimal accepts a point but refuses a comma, and a
        // second point.
        foreach (var (validation, text, index, key, expected) in new[]
                 {
                     (InputField.CharacterValidation.Integer, "", 0, '-', '-'),
                     (InputField.CharacterValidation.Integer, "1", 1, 'a', '\0'),
                     (InputField.CharacterValidation.Decimal, "1", 1, '.', '.'),
                     (InputField.CharacterValidation.Decimal, "1", 1, ',', '\0'),
                     (InputField.CharacterValidation.Decimal, "1.5", 3, '.', '\0'),
                     (InputField.CharacterValidation.Alphanumeric, "", 0, '_', '\0'),
                 })
        {
            ugui.characterValidation = validation;
            Assert.Equal(expected, Validate(uguiTarget, text, index, key));
        }

        // The field's own validator overrides its validation.
        tmp.onValidateInput = (text, index, c) => char.ToUpperInvariant(c);
        ugui.onValidateInput = (text, index, c) => char.ToUpperInvariant(c);
        // With the upper-casing delegate set, 'a' comes back as 'A' on both fields, whatever
        // validation the last case left.
        Assert.Equal(('A', 'A'), (Validate(tmpTarget, "", 0, 'a'), Validate(uguiTarget, "", 0, 'a')));
    }

    private static char Validate(object target, string text, int index, char key)
    {
        // Validate is found by name on the target's runtime type, since the test only holds it as
        // an object.
        return (char)target.GetType().GetMethod("Validate").Invoke(target, new object[] { text, index, key });
    }

    [Fact]
    public void TheLegacyFieldOpensOnTheNumberPadCommitsAndCancels()
    {
        // The legacy field opens on the number pad. Two As type 11, and Menu both submits the
        // field and ends its edit.
        Run("hold A", "release", "open legacy", "frames 2");
        Assert.True(OnScreen("Stack size") && Drawn("ABC"));
        AssertLines(Run(Tap("A", "A", "Menu")), "field \"11\" submitted", "field \"11\" end edit");

        // Reopened, A adds a third 1. B then cancels without printing any field line and puts back
        // 11.
        Run("wait 1", "open legacy", "frames 2", "hold A", "release");
        Assert.Equal("111", Game.LegacyField.text);
        Assert.DoesNotContain("field", Run(Tap("B")));
        Assert.Equal("11", Game.LegacyField.text);
    }

    [Fact]
    public void ModSettingFieldsOpenItWhenClicked()
    {
        // The other mod's key setting is set to LeftAlt, so its drawer shows [LeftAlt] to click.
        Set("General", "ClimbKey", KeyCode.LeftAlt, "com.rotceh.valheimclimbingmod");
        Set("4 - On-screen keyboard", "Use in mod menus", false);
        Run("hold LB", "hold Menu", "release", "frames 2");
        Run(MouseTo("[LeftAlt]"), "click", "frames 5");
        Assert.False(KeyboardShown);

        // Assigned directly rather than through Set, because Set already recorded the original
        // value for Dispose.
        Entry("4 - On-screen keyboard", "Use in mod menus").BoxedValue = true;
        // The click lands at the same spot, on the field.
        Run("click", "frames 2");
        Assert.True(OnScreen("Mod setting") && Drawn("LeftAlt"));
        // Holding X for a second clears the field before the new key is typed.
        Run("hold X", "wait 1", "release");
        Run(Tap("Right", "Right", "A", "Menu"));   // e, Done
        Run("frames 2");
        // The typed text E becomes the key setting's value, and the drawer redraws it.
        Assert.Equal(KeyCode.E, Entry("General", "ClimbKey", "com.rotceh.valheimclimbingmod").BoxedValue);
        Assert.True(Drawn("[E]"));

        // The controller cursor's A clicks it too; B leaves the setting.
        Run(Tap("A", "Y"));
        Assert.True(OnScreen("Mod setting") && Drawn("E\u00A0")); // spaces show as no-break spaces
        Run(Tap("B"));
        Run("frames 2");
        Assert.Equal(KeyCode.E, Entry("General", "ClimbKey", "com.rotceh.valheimclimbingmod").BoxedValue);
        Assert.True(ConfigManager.DisplayingWindow);   // the B was the keyboard's, not the cursor's
    }

    private sealed class ModWindow : MonoBehaviour
    {
        /// <summary>
        /// Two IMGUI text fields at fixed rectangles, 30 pixels apart. Each keeps whatever
        /// GUI.TextField returns, and Hidden stops both from being drawn.
        /// </summary>
        public string First = "one", Second = "two";
        public bool Hidden;

        private void OnGUI()
        {
            if (Hidden) return;
            First = GUI.TextField(new Rect(100, 100, 200, 20), First);
            Second = GUI.TextField(new Rect(100, 130, 200, 20), Second);
        }
    }

    [Fact]
    public void QueuedTextsLandInTheirFieldTheNextTimeItIsDrawn()
    {
        var window = new GameObject("mod window").AddComponent<ModWindow>();
        try
        {
            // The point 150,140 lies inside the second field, which spans 100 to 300 across and
            // 130 to 150 down. The hook's focused id must match IMGUI's keyboard focus.
            Run("mouse 150 140", "click");
            int second = (int)Plugin.Get("ImguiHook", "FocusedId");
            Assert.Equal(second, GUIUtility.keyboardControl);

            // Done: the text goes into that field, not the one drawn before it, and its focus goes.
            Plugin.Call("ImguiHook", "Queue", second, "typed", true);
            // The last argument true ends the edit: the queued text lands only in the second
            // field, and keyboard focus goes to 0.
            Run("frames 1");
            Assert.Equal(("one", "typed", 0), (window.First, window.Second, GUIUtility.keyboardControl));

            // A handoff keeps the focus; a cancel only lets go of it.
            Run("click");
            // With false the text lands and focus stays. A null text with true then leaves the
            // text alone and only drops the focus.
            Plugin.Call("ImguiHook", "Queue", second, "handed", false);
            Run("frames 1");
            Assert.Equal(("handed", second), (window.Second, GUIUtility.keyboardControl));
            Plugin.Call("ImguiHook", "Queue", second, null, true);
            Run("frames 1");
            Assert.Equal(("handed", 0), (window.Second, GUIUtility.keyboardControl));

            // A text whose field is not drawn for 1.5 s is dropped.
            window.Hidden = true;
            // The window is hidden for 2 s, longer than 1.5 s, so the queued text is dropped
            // before the field is drawn again.
            Plugin.Call("ImguiHook", "Queue", second, "late", true);
            Run("wait 2");
            window.Hidden = false;
            Run("frames 2");
            Assert.Equal("handed", window.Second);
        }
        finally
        {
            // Disabling the window and clearing keyboard focus keeps these fields out of later
            // tests.
            window.enabled = false;
            GUIUtility.keyboardControl = 0;
        }
    }
}
