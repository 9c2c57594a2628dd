/*
 * Adapts three kinds of text control to one contract so the on-screen keyboard can edit any of
 * them. TMP and legacy uGUI input fields are written directly. An IMGUI field's string lives in
 * the caller's GUIContent, so ImguiHook, a prefix on GUI.DoTextField, records which field was
 * clicked and which is focused, and applies a queued result the next time that field is drawn.
 * TextFocusWatcher.Update reads the EventSystem selection and ImguiHook's records, and opens the
 * keyboard with a new target when a field gains focus or A is pressed on it. Suppress keeps one
 * field from reopening it for a while, and at most one keyboard opens per frame.
 */
using System;
using System.Globalization;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ControllerChords
{
    /// <summary>
    /// The uniform text-target contract the on-screen keyboard drives. A target wraps one kind of text
    /// control (a TMP or UGUI input field inside the game, or an IMGUI string the mod's menu is drawing),
    /// hiding its API behind Live / Commit / Cancel / Handoff.
    /// </summary>
    internal abstract class TextTarget
    {
        /// <summary>
        /// In the subclasses shown, this is the wrapped control itself or the boxed IMGUI control
        /// id, so two targets built for the same field share an identity.
        /// </summary>
        public abstract object Identity { get; }
        /// <summary>
        /// In the subclasses shown, this is false once the control is destroyed, hidden or
        /// non-interactable, or, for IMGUI, no longer recently focused.
        /// </summary>
        public abstract bool IsAlive { get; }
        public abstract string Title { get; }
        public abstract string InitialText { get; }

        /// <summary>0 = no limit.</summary>
        public virtual int MaxLength { get { return 0; } }
        /// <summary>
        /// True makes the keyboard treat the text as hidden; the subclasses derive it from the
        /// control's content or input type.
        /// </summary>
        public virtual bool Password { get { return false; } }

        /// <summary>Seeds the keyboard's initial mode.</summary>
        public virtual bool PreferNumbers { get { return false; } }

        /// <summary>Called on every edit while the keyboard is open.</summary>
        public virtual void Live(string text, int caret) { }

        /// <summary>The target widget's own character filter: the keys greyed out when it says no.</summary>
        public virtual char Validate(string text, int index, char added)
        {
            // Returning the character unchanged accepts it; the overrides return '\0' to reject a
            // character, as Unity's onValidateInput delegates do.
            return added;
        }

        /// <summary>Owner commit, fired when Done is chosen.</summary>
        public abstract void Commit(string text);

        /// <summary>Owner cancel, fired when Cancel is chosen; restores the original value.</summary>
        public abstract void Cancel(string original);

        /// <summary>Continue the same edit as a native keyboard: put the caret at the given position.</summary>
        public abstract void Handoff(string text, int caret);

        /// <summary>
        /// Used to choose the number layout for fields that declare no type. Surrounding spaces are
        /// trimmed, exponents are accepted and the invariant culture is used, so " 12.5 " and "1e3"
        /// count as numeric, while "1,5" and an empty string do not.
        /// </summary>
        protected static bool LooksNumeric(string text)
        {
            double d;
            return !string.IsNullOrEmpty(text) &&
                   double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }
    }

    /// <summary>TextMeshPro input fields: chat, world, marker names, and the mods that use TMP.</summary>
    internal sealed class TmpTarget : TextTarget
    {
        /// <summary>
        /// The wrapped field is captured at construction; the target does not follow the selection
        /// to another field.
        /// </summary>
        private readonly TMP_InputField field;
        private readonly string initial;

        public TmpTarget(TMP_InputField field)
        {
            this.field = field;
            // Captured once, so a later Cancel can restore the value from before the keyboard
            // opened.
            initial = field.text ?? string.Empty;
        }

        public override object Identity { get { return field; } }

        public override bool IsAlive
        {
            // A destroyed Unity object compares equal to null, so the first test also catches a
            // field torn down while the keyboard is open.
            get { return field != null && field.isActiveAndEnabled && field.gameObject.activeInHierarchy && field.interactable; }
        }

        public override string InitialText { get { return initial; } }
        public override int MaxLength { get { return field.characterLimit; } }

        public override bool Password
        {
            get
            {
                // Pin and Password content types, and a Password input type, all hide the text.
                return field.contentType == TMP_InputField.ContentType.Pin ||
                       field.contentType == TMP_InputField.ContentType.Password ||
                       field.inputType == TMP_InputField.InputType.Password;
            }
        }

        public override bool PreferNumbers
        {
            get
            {
                TMP_InputField.CharacterValidation v = field.characterValidation;
                // Digit, Integer and Decimal validation, and the Pin content type, all prefer the
                // number layout.
                return v == TMP_InputField.CharacterValidation.Digit ||
                       v == TMP_InputField.CharacterValidation.Integer ||
                       v == TMP_InputField.CharacterValidation.Decimal ||
                       field.contentType == TMP_InputField.ContentType.Pin;
            }
        }

        public override string Title
        {
            get
            {
                // Steps are tried in order: the game's TextInput topic, fixed captions for the map
                // marker and chat inputs, the placeholder text, the GuiInputField caption, and
                // finally "Enter text". An exception from the game checks is swallowed, so the
                // placeholder step still runs.
                try
                {
                    // Valheim's own fields say what they are; a reskinned placeholder may be deliberately
                    // blank, so ask the game.
                    if (TextInput.instance != null && TextInput.instance.m_inputField == field && TextInput.instance.m_topic != null)
                    {
                        return TextInput.instance.m_topic.text;
                    }
                    if (Minimap.instance != null && Minimap.instance.m_nameInput == field)
                    {
                        return "Name this map marker";
                    }
                    if (Chat.instance != null && Chat.instance.m_input == field)
                    {
                        return "Chat";
                    }
                }
                catch { }

                TMP_Text ph = field.placeholder as TMP_Text;
                if (ph != null && !string.IsNullOrEmpty(ph.text))
                {
                    return ph.text;
                }

                // A Valheim GuiInputField may carry its own keyboard caption.
                GuiInputField gui = field as GuiInputField;
                // The caption goes through Localization when it exists. A result that is empty or
                // begins with '[' is skipped and falls through to "Enter text".
                if (gui != null && !string.IsNullOrEmpty(gui.VirtualKeyboardTitle))
                {
                    string localized = Localization.instance != null ? Localization.instance.Localize(gui.VirtualKeyboardTitle) : gui.VirtualKeyboardTitle;
                    if (!string.IsNullOrEmpty(localized) && !localized.StartsWith("[", StringComparison.Ordinal))
                    {
                        return localized;
                    }
                }
                return "Enter text";
            }
        }

        public override void Live(string text, int caret)
        {
            if (field == null)
            {
                return;
            }
            // Writes through on every edit, so the game sees the text as it is typed.
            field.text = text;
            try
            {
                // Clamped to the text, so a caret of 10 on "abc" becomes 3. A failure to place the
                // caret is ignored, leaving the text update in place.
                field.stringPosition = Mathf.Clamp(caret, 0, text.Length);
            }
            catch { }
        }

        public override char Validate(string text, int index, char added)
        {
            // A validation delegate on the field replaces the built-in rules entirely.
            if (field.onValidateInput != null)
            {
                return field.onValidateInput(text, index, added);
            }
            switch (field.characterValidation)
            {
                case TMP_InputField.CharacterValidation.Digit:
                    return char.IsDigit(added) ? added : '\0';
                case TMP_InputField.CharacterValidation.Integer:
                    // A minus sign is allowed only as the first character and only once: '-' at
                    // index 0 of "12" passes, but at index 1 it is rejected.
                    return char.IsDigit(added) ? added : (added == '-' && index == 0 && text.IndexOf('-') < 0 ? added : '\0');
                case TMP_InputField.CharacterValidation.Decimal:
                    if (char.IsDigit(added))
                    {
                        return added;
                    }
                    // A decimal field takes one separator, either '.' or ',': adding ',' to "3.5"
                    // is rejected because a '.' is already there.
                    return added == '-' && index == 0 && text.IndexOf('-') < 0 ? added :
                        ((added == '.' || added == ',') && text.IndexOf('.') < 0 && text.IndexOf(',') < 0 ? added : '\0');
                case TMP_InputField.CharacterValidation.Alphanumeric:
                    return char.IsLetterOrDigit(added) ? added : '\0';
                default:
                    return added;
            }
        }

        public override void Commit(string text)
        {
            if (field == null)
            {
                return;
            }
            // The text is set before any hook runs, so onSubmit and the game dialogs see the
            // committed value.
            field.text = text;

            // Each hook is independently guarded: none of them can abort the others.
            Safe(delegate { field.onSubmit.Invoke(field.text); });

            GuiInputField gui = field as GuiInputField;
            // The virtual keyboard callback gets Done and then Hidden, in that order.
            if (gui != null && gui.VirtualKeyboardStateChange != null)
            {
                Safe(delegate { gui.VirtualKeyboardStateChange(VirtualKeyboardState.Done); });
                Safe(delegate { gui.VirtualKeyboardStateChange(VirtualKeyboardState.Hidden); });
            }

            // Unfocusing the field ends the native edit before the game's dialog confirms.
            if (field != null && field.isFocused)
            {
                Safe(delegate { field.DeactivateInputField(false); });
            }

            // The game's own dialogs are only poked when they own the field and are visible.
            Safe(delegate
            {
                // OnEnter runs only when TextInput owns this field and its panel is showing, so a
                // closed dialog is never confirmed.
                if (TextInput.instance != null && TextInput.instance.m_inputField == field &&
                    TextInput.instance.m_panel != null && TextInput.instance.m_panel.activeSelf)
                {
                    TextInput.instance.OnEnter();
                }
            });
            Safe(delegate
            {
                // The marker is named from the committed text only while the field's object is
                // active.
                if (Minimap.instance != null && Minimap.instance.m_nameInput == field && field.gameObject.activeSelf)
                {
                    Minimap.instance.OnPinTextEntered(text);
                }
            });
        }

        public override void Cancel(string original)
        {
            if (field == null)
            {
                return;
            }
            // Valheim has no Escape-rejection path (the map's own OnPinTextEntered would rename the
            // marker), so cancel restores the original text instead of invoking the confirm path.
            field.text = original;
            GuiInputField gui = field as GuiInputField;
            if (gui != null && gui.VirtualKeyboardStateChange != null)
            {
                // Mirrors Commit with Escaped instead of Done, followed by Hidden.
                Safe(delegate { gui.VirtualKeyboardStateChange(VirtualKeyboardState.Escaped); });
                Safe(delegate { gui.VirtualKeyboardStateChange(VirtualKeyboardState.Hidden); });
            }
            if (field != null && field.isFocused)
            {
                Safe(delegate { field.DeactivateInputField(false); });
            }
            Safe(delegate
            {
                if (TextInput.instance != null && TextInput.instance.m_inputField == field &&
                    TextInput.instance.m_panel != null && TextInput.instance.m_panel.activeSelf)
                {
                    // The dialog is hidden rather than confirmed, so the sign or other receiver
                    // keeps its old text.
                    TextInput.instance.Hide();
                }
            });
        }

        public override void Handoff(string text, int caret)
        {
            if (field == null)
            {
                return;
            }
            // Refocuses the field only when needed, then places the caret after activation so the
            // native editor keeps the position.
            field.text = text;
            if (!field.isFocused)
            {
                field.ActivateInputField();
            }
            Safe(delegate { field.stringPosition = Mathf.Clamp(caret, 0, text.Length); });
        }

        /// <summary>
        /// Runs the callback and logs the exception message as a warning instead of letting it
        /// propagate; UguiTarget uses it too.
        /// </summary>
        internal static void Safe(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                ControllerChordsPlugin.Log.LogWarning("Text field callback failed: " + e.Message);
            }
        }
    }

    /// <summary>uGUI input fields, for the rare mod that still uses the legacy one.</summary>
    internal sealed class UguiTarget : TextTarget
    {
        private readonly InputField field;
        private readonly string initial;

        public UguiTarget(InputField field)
        {
            this.field = field;
            // Same role as in TmpTarget: the pre-edit value that Cancel restores.
            initial = field.text ?? string.Empty;
        }

        public override object Identity { get { return field; } }

        public override bool IsAlive
        {
            get { return field != null && field.isActiveAndEnabled && field.gameObject.activeInHierarchy && field.interactable; }
        }

        public override string InitialText { get { return initial; } }
        public override int MaxLength { get { return field.characterLimit; } }

        public override bool Password
        {
            // Password and Pin content types hide the text.
            get { return field.contentType == InputField.ContentType.Password || field.contentType == InputField.ContentType.Pin; }
        }

        public override bool PreferNumbers
        {
            get
            {
                // Integer, decimal and Pin content types prefer the number layout.
                return field.contentType == InputField.ContentType.IntegerNumber ||
                       field.contentType == InputField.ContentType.DecimalNumber ||
                       field.contentType == InputField.ContentType.Pin;
            }
        }

        public override string Title
        {
            get
            {
                Text t = field.placeholder as Text;
                // The placeholder text serves as the title when it is non-empty; otherwise "Enter
                // text" is used.
                return t != null && !string.IsNullOrEmpty(t.text) ? t.text : "Enter text";
            }
        }

        public override void Live(string text, int caret)
        {
            if (field == null)
            {
                return;
            }
            field.text = text;
            // The caret is clamped to the new text, and a failure to place it is logged and
            // skipped.
            TmpTarget.Safe(delegate { field.caretPosition = Mathf.Clamp(caret, 0, text.Length); });
        }

        public override char Validate(string text, int index, char added)
        {
            if (field.onValidateInput != null)
            {
                return field.onValidateInput(text, index, added);
            }
            switch (field.characterValidation)
            {
                case InputField.CharacterValidation.Integer:
                    // Same minus rule as the TMP Integer case. This switch has no Digit case, so
                    // other validations accept any character.
                    return char.IsDigit(added) ? added : (added == '-' && index == 0 && text.IndexOf('-') < 0 ? added : '\0');
                case InputField.CharacterValidation.Decimal:
                    // Unlike the TMP Decimal case, only '.' counts as a separator, and only once.
                    return char.IsDigit(added) ? added : (added == '-' && index == 0 && text.IndexOf('-') < 0 ? added :
                        (added == '.' && text.IndexOf('.') < 0 ? added : '\0'));
                case InputField.CharacterValidation.Alphanumeric:
                    return char.IsLetterOrDigit(added) ? added : '\0';
                default:
                    return added;
            }
        }

        public override void Commit(string text)
        {
            if (field == null)
            {
                return;
            }
            // Order matters here: the text, then onSubmit, then unfocus, then onEndEdit, so both
            // listeners see the final text.
            field.text = text;
            TmpTarget.Safe(delegate { field.onSubmit.Invoke(field.text); });
            if (field.isFocused)
            {
                TmpTarget.Safe(delegate { field.DeactivateInputField(); });
            }
            TmpTarget.Safe(delegate { field.onEndEdit.Invoke(field.text); });
        }

        public override void Cancel(string original)
        {
            if (field == null)
            {
                return;
            }
            // Cancel fires neither onSubmit nor onEndEdit; it only restores the text and unfocuses
            // the field.
            field.text = original;
            if (field.isFocused)
            {
                TmpTarget.Safe(delegate { field.DeactivateInputField(); });
            }
        }

        public override void Handoff(string text, int caret)
        {
            if (field == null)
            {
                return;
            }
            field.text = text;
            if (!field.isFocused)
            {
                // Focus comes first, and the caret is placed afterwards, as in TmpTarget.Handoff.
                field.ActivateInputField();
            }
            TmpTarget.Safe(delegate { field.caretPosition = Mathf.Clamp(caret, 0, text.Length); });
        }
    }

    /// <summary>
    /// IMGUI string fields, as drawn by config-menu mods.
    ///
    /// <para>
    /// IMGUI keeps a text field's string in the GUIContent the caller owns, so the hook is a prefix on
    /// GUI.DoTextField: it notes which field was clicked and which one has keyboard control.
    /// </para>
    /// <para>
    /// Commits, cancels and handoffs are queued and applied to the caller's GUIContent the next time the
    /// same field is drawn. A field stays alive for a few frames after it was last seen focused.
    /// </para>
    /// </summary>
    internal sealed class ImguiTarget : TextTarget
    {
        /// <summary>
        /// The IMGUI control id captured by ImguiHook; it identifies the field across frames.
        /// </summary>
        private readonly int id;
        private readonly string initial;
        private readonly int maxLength;
        private readonly bool password;

        public ImguiTarget(int id, string text, int maxLength, bool password)
        {
            this.id = id;
            initial = text ?? string.Empty;
            this.maxLength = maxLength;
            this.password = password;
        }

        public override object Identity { get { return id; } }

        public override bool IsAlive
        {
            // The field stays alive if it was seen focused within the last three frames. For
            // example, if it was last seen focused at frame 100, it is alive through frame 103.
            get { return ImguiHook.FocusedId == id && ImguiHook.FocusedFrame >= Time.frameCount - 3; }
        }

        public override string Title
        {
            // ConfigManagerBridge.IsOpen selects the caption; the field itself carries no title.
            get { return ConfigManagerBridge.IsOpen ? "Mod setting" : "Enter text"; }
        }

        public override string InitialText { get { return initial; } }
        /// <summary>
        /// Values of zero or below become 0, which means no limit.
        /// </summary>
        public override int MaxLength { get { return maxLength > 0 ? maxLength : 0; } }
        public override bool Password { get { return password; } }
        /// <summary>
        /// IMGUI gives no content type, so the number layout is chosen when the starting text
        /// parses as a number.
        /// </summary>
        public override bool PreferNumbers { get { return LooksNumeric(initial); } }

        public override void Commit(string text)
        {
            // The text and the unfocus are applied on the field's next draw.
            ImguiHook.Queue(id, text, true);
        }

        public override void Cancel(string original)
        {
            // Queues null text, so the next draw only drops keyboard control and leaves the
            // caller's string as it was. Live writes nothing for IMGUI, so that string still holds
            // the original.
            ImguiHook.Queue(id, null, true);
        }

        public override void Handoff(string text, int caret)
        {
            // Queues the text without unfocusing, so the field keeps keyboard control for native
            // editing. The caret position is not carried over.
            ImguiHook.Queue(id, text, false);
        }
    }

    /// <summary>The IMGUI prefix and its queues.</summary>
    internal static class ImguiHook
    {
        /// <summary>The text field that owns keyboard control, if any, with its live strings.</summary>
        public static int FocusedId;
        /// <summary>
        /// Starts at -100 so the recent-frame checks fail before any field has been seen; at frame
        /// 0, -100 is not at least -3.
        /// </summary>
        public static int FocusedFrame = -100;
        public static string FocusedText;
        public static int FocusedMaxLength;
        public static bool FocusedPassword;

        /// <summary>The last left click captured over a field.</summary>
        public static int ClickedId;
        public static int ClickedFrame = -100;

        /// <summary>
        /// A single pending slot: a new Queue call replaces any result not yet applied.
        /// </summary>
        private static int pendingId;
        private static string pendingText; // null = defocus without touching the text
        private static bool pendingDefocus;
        private static float pendingTime;

        public static void Queue(int id, string text, bool defocus)
        {
            pendingId = id;
            pendingText = text;
            pendingDefocus = defocus;
            pendingTime = Time.unscaledTime;
        }

        internal static void DoTextFieldPrefix(Rect position, int id, GUIContent content,
            int maxLength, string secureText)
        {
            // Id 0 is the unset control id and a null GUIContent has nothing to write, so neither
            // is tracked.
            if (id == 0 || content == null)
            {
                return;
            }

            if (pendingId != 0)
            {
                if (pendingId == id)
                {
                    if (pendingText != null)
                    {
                        content.text = pendingText;
                        // Setting GUI.changed lets the caller's change check pick up the new text
                        // this draw.
                        GUI.changed = true;
                    }
                    // Keyboard control is cleared only if this field still holds it, so another
                    // field that took focus meanwhile keeps it.
                    if (pendingDefocus && GUIUtility.keyboardControl == id)
                    {
                        GUIUtility.keyboardControl = 0;
                    }
                    pendingId = 0;
                    pendingText = null;
                }
                else if (Time.unscaledTime - pendingTime > 1.5f)
                {
                    pendingId = 0;
                    pendingText = null;
                }
            }

            Event e = Event.current;
            // Only a left-button press inside the field's rectangle counts as a click.
            if (e != null && e.type == EventType.MouseDown && e.button == 0 && position.Contains(e.mousePosition))
            {
                ClickedId = id;
                ClickedFrame = Time.frameCount;
            }

            if (GUIUtility.keyboardControl == id)
            {
                FocusedId = id;
                FocusedFrame = Time.frameCount;
                FocusedText = content.text;
                FocusedMaxLength = maxLength;
                // DoTextField receives a non-null secureText only for password fields, so that
                // marks the field as masked.
                FocusedPassword = secureText != null;
            }
        }
    }

    /// <summary>
    /// The detector: each frame, find the focused text field and open the keyboard on it when the focus
    /// is new or the A button is pressed.
    /// </summary>
    internal static class TextFocusWatcher
    {
        private static TMP_InputField lastTmp;
        private static InputField lastUgui;

        /// <summary>A field that must not reopen the keyboard until the given time.</summary>
        private static object suppressed;
        /// <summary>
        /// Unscaled time, so pausing or slowing game time does not stretch the suppression.
        /// </summary>
        private static float suppressedUntil;

        /// <summary>
        /// Only one identity is held: suppressing a second field releases the first.
        /// </summary>
        public static void Suppress(object identity, float seconds)
        {
            suppressed = identity;
            suppressedUntil = Time.unscaledTime + seconds;
        }

        public static void Update(bool padPreferred)
        {
            // Once false, nothing opens for the rest of the call. Each open below clears it, which
            // is how only one keyboard opens per frame.
            bool openNow = Settings.KeyboardEnabled.Value && padPreferred && !OnScreenKeyboard.IsOpen;

            GameObject go = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            TMP_InputField tmp = go != null ? go.GetComponent<TMP_InputField>() : null;
            // The uGUI lookup runs only when the selection has no TMP field, so at most one of the
            // two paths can fire.
            InputField ugui = go != null && tmp == null ? go.GetComponent<InputField>() : null;

            bool tmpReady = tmp != null && tmp.isFocused && !tmp.readOnly && tmp.interactable;
            bool ugReady = ugui != null && ugui.isFocused && !ugui.readOnly && ugui.interactable;
            bool confirm = Pad.WasPressed(PadButton.A);

            if (tmpReady)
            {
                // A field is fresh when it differs from last frame's field. A suppressed field is
                // not fresh, but it still becomes lastTmp, so it reopens only on A even after the
                // suppression ends.
                bool fresh = tmp != lastTmp;
                if (fresh && IsSuppressed(tmp))
                {
                    fresh = false;
                }
                if (openNow && (fresh || confirm))
                {
                    OnScreenKeyboard.Open(new TmpTarget(tmp));
                    openNow = false; // only one keyboard per frame
                }
                lastTmp = tmp;
            }
            else
            {
                lastTmp = null;
            }

            if (ugReady)
            {
                // Same rule as the TMP branch: a suppressed field is recorded as seen, so later it
                // opens only on A.
                bool fresh = ugui != lastUgui && !IsSuppressed(ugui);
                if (openNow && (fresh || confirm))
                {
                    OnScreenKeyboard.Open(new UguiTarget(ugui));
                    openNow = false;
                }
                lastUgui = ugui;
            }
            else
            {
                lastUgui = null;
            }

            // IMGUI mod menus need a recent click AND a recent focus on the same field, so a field that
            // merely keeps its focus does not open the keyboard again.
            int frame = Time.frameCount;
            if (ImguiHook.ClickedId != 0)
            {
                // The click must be within three frames and the focus within two. At frame 200, a
                // click at 197 and a focus at 198 both qualify.
                bool clickedRecent = ImguiHook.ClickedFrame >= frame - 3;
                bool focusedThen = ImguiHook.FocusedId == ImguiHook.ClickedId && ImguiHook.FocusedFrame >= frame - 2;
                if (openNow && clickedRecent && focusedThen && Settings.KeyboardForModMenus.Value)
                {
                    OnScreenKeyboard.Open(new ImguiTarget(ImguiHook.FocusedId, ImguiHook.FocusedText,
                        ImguiHook.FocusedMaxLength, ImguiHook.FocusedPassword));
                    // The click is consumed so the same click cannot open a second keyboard.
                    ImguiHook.ClickedId = 0;
                }
                else if (!clickedRecent)
                {
                    // A click that is still recent but has no focus yet is kept, so the keyboard
                    // can open a frame or two later once IMGUI hands over focus.
                    ImguiHook.ClickedId = 0;
                }
            }
        }

        private static bool IsSuppressed(object identity)
        {
            // object.Equals compares boxed IMGUI ids by value and Unity objects by reference.
            // Suppression also ends once unscaled time reaches the deadline.
            return identity != null && Equals(identity, suppressed) && Time.unscaledTime < suppressedUntil;
        }
    }
}
