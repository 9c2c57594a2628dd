// Stand-in for Unity's UI: the EventSystem's selection, uGUI's InputField, TextMeshPro's
// TMP_InputField and UnityEvent, written from what Controller Chords' text targets and focus
// watcher call. A plain stand-in: a field keeps what is set and read, takes focus when it is
// selected, and while focused takes the characters typed on the keyboard (in LateUpdate, as the
// real ones do after the scripts' Update); it lays out no text.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T>(T arg);

    public class UnityEvent<T>
    {
        private readonly List<UnityAction<T>> listeners = new List<UnityAction<T>>();

        public void AddListener(UnityAction<T> call) { listeners.Add(call); }

        public void Invoke(T arg)
        {
            foreach (UnityAction<T> listener in listeners.ToArray())
            {
                listener(arg);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }

        public bool sendNavigationEvents = true;
        public GameObject currentSelectedGameObject { get; private set; }

        private void Awake()
        {
            current = this;
        }

        /// <summary>As the game does when a text box is to be typed in: the old one lets go, the new one takes focus.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            currentSelectedGameObject?.GetComponent<ITextField>()?.Focus(false);
            currentSelectedGameObject = selected;
            selected?.GetComponent<ITextField>()?.Focus(true);
        }
    }

    /// <summary>The stand-in's own: what selection does to a text field.</summary>
    internal interface ITextField
    {
        void Focus(bool on);
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Graphic : MonoBehaviour
    {
    }

    public class Text : Graphic
    {
        public string text;
    }

    /// <summary>The editing both kinds of field share: a text, a caret, a limit and the field's own validator.</summary>
    internal sealed class FieldText
    {
        public string Text = string.Empty;
        public int Caret;
        public bool Focused;

        public void Set(string value)
        {
            Text = value ?? string.Empty;
            Caret = Mathf.Clamp(Caret, 0, Text.Length);
        }

        public void TypeIn(string typed, int limit, Func<string, int, char, char> validate)
        {
            foreach (char c in typed)
            {
                if (c == '\b')
                {
                    if (Caret > 0) { Text = Text.Remove(Caret - 1, 1); Caret--; }
                    continue;
                }
                char added = validate != null ? validate(Text, Caret, c) : c;
                if (char.IsControl(c) || added == '\0' || (limit > 0 && Text.Length >= limit))
                {
                    continue;
                }
                Text = Text.Insert(Caret, added.ToString());
                Caret++;
            }
        }
    }

    public class InputField : Selectable, ITextField
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum CharacterValidation { None, Integer, Decimal, Alphanumeric, Name, EmailAddress }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        private readonly FieldText edit = new FieldText();

        public int characterLimit;
        public ContentType contentType;
        /// <summary>
        /// Neither contentType nor characterValidation filters anything here; only onValidateInput
        /// is consulted. Unity's field rejects characters that the chosen validation forbids.
        /// </summary>
        public CharacterValidation characterValidation;
        public OnValidateInput onValidateInput;
        public Events.UnityEvent<string> onSubmit = new Events.UnityEvent<string>();
        /// <summary>
        /// Nothing in this stub invokes onSubmit or onEndEdit: Enter is dropped as a control
        /// character and losing focus raises no event. Unity's field raises onEndEdit when editing
        /// ends.
        /// </summary>
        public Events.UnityEvent<string> onEndEdit = new Events.UnityEvent<string>();
        public bool readOnly;
        public Graphic placeholder;

        public string text { get { return edit.Text; } set { edit.Set(value); } }
        public int caretPosition { get { return edit.Caret; } set { edit.Caret = Mathf.Clamp(value, 0, edit.Text.Length); } }
        public bool isFocused { get { return edit.Focused; } }

        public void ActivateInputField() { edit.Focused = true; }
        public void DeactivateInputField() { edit.Focused = false; }
        void ITextField.Focus(bool on) { edit.Focused = on; }

        private void LateUpdate()
        {
            if (isFocused && !readOnly)
            {
                edit.TypeIn(Devices.Typed, characterLimit,
                    onValidateInput != null ? new Func<string, int, char, char>(onValidateInput.Invoke) : null);
            }
        }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public class TMP_Text : Graphic
    {
        public string text;
    }

    public class TMP_InputField : Selectable, ITextField
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        private readonly FieldText edit = new FieldText();

        public int characterLimit;
        public ContentType contentType;
        public InputType inputType;
        /// <summary>
        /// As in the uGUI stub, this validation setting is ignored, and onSubmit is never raised on
        /// Enter, unlike TextMeshPro's field.
        /// </summary>
        public CharacterValidation characterValidation;
        public OnValidateInput onValidateInput;
        public UnityEngine.Events.UnityEvent<string> onSubmit = new UnityEngine.Events.UnityEvent<string>();
        public bool readOnly;
        public Graphic placeholder;

        public string text { get { return edit.Text; } set { edit.Set(value); } }
        public int stringPosition { get { return edit.Caret; } set { edit.Caret = Mathf.Clamp(value, 0, edit.Text.Length); } }
        public bool isFocused { get { return edit.Focused; } }

        public void ActivateInputField() { edit.Focused = true; }
        public void DeactivateInputField(bool clearSelection = false) { edit.Focused = false; }
        void ITextField.Focus(bool on) { edit.Focused = on; }

        private void LateUpdate()
        {
            if (isFocused && !readOnly)
            {
                edit.TypeIn(Devices.Typed, characterLimit,
                    onValidateInput != null ? new Func<string, int, char, char>(onValidateInput.Invoke) : null);
            }
        }
    }
}
