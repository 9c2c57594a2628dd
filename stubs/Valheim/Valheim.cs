// Stand-in for Valheim's own types that Controller Chords calls (global namespace and
// GUIFramework): ZInput's keys and button definitions, the player, the menus' visibility, and the
// text boxes of signs (TextInput), chat and map markers. A plain stand-in: menus are open or shut
// as the game (the host) sets them; the text boxes do what the game does with their text, which
// it prints, as a player would see it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

public class ZInput
{
    public class ButtonDef
    {
        public InputAction ButtonAction = new InputAction();
    }

    public static ZInput instance { get; private set; }
    public static bool VirtualKeyboardOpen { get; set; }
    public static event Action OnInputLayoutChanged;

    private readonly Dictionary<string, ButtonDef> buttons = new Dictionary<string, ButtonDef>();

    /// <summary>The game's actions and the pad control each is bound to.</summary>
    public static void Initialize()
    {
        instance = new ZInput();
        var bindings = new Dictionary<string, string>
        {
            { "Jump", "buttonSouth" }, { "Dodge", "buttonEast" }, { "Use", "buttonWest" }, { "Inventory", "buttonNorth" },
            { "Run", "leftShoulder" }, { "SecondaryAttack", "rightShoulder" }, { "Block", "leftTrigger" }, { "Attack", "rightTrigger" },
            { "Map", "select" }, { "Menu", "start" }, { "Crouch", "leftStickPress" }, { "Hide", "rightStickPress" },
            { "HotbarUp", "dpad/up" }, { "HotbarDown", "dpad/down" }, { "HotbarLeft", "dpad/left" }, { "HotbarRight", "dpad/right" },
        };
        foreach (var binding in bindings)
        {
            instance.Rebind(binding.Key, binding.Value);
        }
    }

    public static IEnumerable<string> ButtonNames { get { return instance.buttons.Keys; } }

    /// <summary>Binds an action to a pad control, as the game's controls menu does.</summary>
    public void Rebind(string name, string control)
    {
        var def = new ButtonDef();
        def.ButtonAction.bindings.Add(new InputBinding { path = "<Gamepad>/" + control });
        buttons[name] = def;
        OnInputLayoutChanged?.Invoke();
    }

    public ButtonDef GetButtonDef(string name)
    {
        return buttons.TryGetValue(name, out ButtonDef def) ? def : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key, bool logWarning = true) { return Devices.Held.Contains(key); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return Devices.Down.Contains(key); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) { return Devices.Up.Contains(key); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) { return Controls(name).Any(c => c.isPressed); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) { return Controls(name).Any(c => c.wasPressedThisFrame); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) { return Controls(name).Any(c => !c.isPressed && c.previous >= 0.5f); }

    private static IEnumerable<ButtonControl> Controls(string name)
    {
        ButtonDef def = instance?.GetButtonDef(name);
        Gamepad pad = Gamepad.current;
        if (def == null || pad == null)
        {
            return Enumerable.Empty<ButtonControl>();
        }
        return def.ButtonAction.bindings.Select(b => pad.Controls[b.effectivePath.Substring(b.effectivePath.IndexOf('/') + 1)]);
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
}

public class PlayerController : MonoBehaviour
{
    /// <summary>What the player asks before it reads buttons: no menu or text box in the way.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        return (Chat.instance == null || !Chat.instance.HasFocus()) && !Menu.IsVisible() && !global::Console.IsVisible()
            && !TextInput.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen();
    }
}

public class Menu
{
    public static bool Visible;
    public static bool IsVisible() { return Visible; }
}

public class InventoryGui
{
    public static bool Visible;
    public static bool IsVisible() { return Visible; }
}

public class StoreGui
{
    public static bool Visible;
    public static bool IsVisible() { return Visible; }
}

public class Console
{
    public static bool Visible;
    public static bool IsVisible() { return Visible; }
}

public class Hud
{
    public static bool PieceSelectionVisible;
    public static bool IsPieceSelectionVisible() { return PieceSelectionVisible; }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    private readonly Dictionary<string, string> words = new Dictionary<string, string>
    {
        { "$piece_sign_input", "Write on the sign" },
    };

    /// <summary>Each $word becomes its text; a word it doesn't know comes back in brackets.</summary>
    public string Localize(string text)
    {
        return string.Join(" ", text.Split(' ').Select(w => !w.StartsWith("$") ? w : words.TryGetValue(w, out string t) ? t : "[" + w + "]"));
    }
}

/// <summary>What asks TextInput for a text, such as a sign.</summary>
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public GameObject m_panel;
    public TMP_Text m_topic = new TMP_Text();
    public GuiInputField m_inputField;
    private TextReceiver queued;

    private void Awake()
    {
        instance = this;
        m_panel = new GameObject("TextInput panel");
        m_panel.SetActive(false);
        m_inputField = new GameObject("TextInput field", m_panel).AddComponent<GuiInputField>();
    }

    public static bool IsVisible() { return instance != null && instance.m_panel.activeSelf; }

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        queued = sign;
        m_panel.SetActive(true);
        m_topic.text = Localization.instance.Localize(topic);
        m_inputField.VirtualKeyboardTitle = topic;
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sign.GetText();
        EventSystem.current.SetSelectedGameObject(m_inputField.gameObject);
    }

    public void OnEnter()
    {
        queued?.SetText(m_inputField.text);
        Hide();
    }

    public void Hide()
    {
        m_panel.SetActive(false);
        EventSystem.current.SetSelectedGameObject(null);
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public GuiInputField m_input;

    private void Awake()
    {
        instance = this;
        m_input = new GameObject("Chat input").AddComponent<GuiInputField>();
        m_input.characterLimit = 256;
        m_input.onSubmit.AddListener(text =>
        {
            if (text.Length > 0)
            {
                System.Console.WriteLine("chat \"" + text + "\"");
            }
            m_input.text = string.Empty;
            EventSystem.current.SetSelectedGameObject(null);
        });
    }

    /// <summary>The chat window opens with its text box focused.</summary>
    public void Open()
    {
        EventSystem.current.SetSelectedGameObject(m_input.gameObject);
    }

    public bool HasFocus() { return m_input.isFocused; }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public static bool Open;
    public GuiInputField m_nameInput;

    private void Awake()
    {
        instance = this;
        m_nameInput = new GameObject("Marker name").AddComponent<GuiInputField>();
        m_nameInput.characterLimit = 30;
        m_nameInput.gameObject.SetActive(false);
    }

    public static bool IsOpen() { return Open; }

    /// <summary>A new map marker: its name box opens with focus.</summary>
    public void NameMarker()
    {
        Open = true;
        m_nameInput.text = string.Empty;
        m_nameInput.gameObject.SetActive(true);
        EventSystem.current.SetSelectedGameObject(m_nameInput.gameObject);
    }

    public void OnPinTextEntered(string t)
    {
        System.Console.WriteLine("marker \"" + t + "\"");
        m_nameInput.gameObject.SetActive(false);
        EventSystem.current.SetSelectedGameObject(null);
    }
}

namespace GUIFramework
{
    public enum VirtualKeyboardState { Done, Escaped, Hidden }

    public class GuiInputField : TMP_InputField
    {
        public static bool VirtualKeyboardOpen;

        public string VirtualKeyboardTitle;
        public Action<VirtualKeyboardState> VirtualKeyboardStateChange;
    }
}
