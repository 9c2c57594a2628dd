// The host's stand-in for Valheim with BepInEx: it sets up the game's world (input, a player,
// the text boxes of signs, chat and map markers, and a mod's legacy uGUI field), loads the
// plugins through the chainloader, and carries out a user's typed commands, printing what the
// game sees. Program.cs reads the commands; the tests drive the same class.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Game
{
    private static readonly Dictionary<string, string> PadControls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "A", "buttonSouth" }, { "B", "buttonEast" }, { "X", "buttonWest" }, { "Y", "buttonNorth" },
        { "LB", "leftShoulder" }, { "RB", "rightShoulder" }, { "LT", "leftTrigger" }, { "RT", "rightTrigger" },
        { "View", "select" }, { "Menu", "start" }, { "LS", "leftStickPress" }, { "RS", "rightStickPress" },
        { "Up", "dpad/up" }, { "Down", "dpad/down" }, { "Left", "dpad/left" }, { "Right", "dpad/right" },
    };

    private static Player player;
    private static Sign sign;

    public static PlayerController Controller { get; private set; }
    public static InputField LegacyField { get; private set; }

    /// <summary>The game starts in the given folder, with or without the configuration manager.</summary>
    public static void Start(string gameFolder, bool configManager = true)
    {
        Paths.GameRootPath = Path.GetFullPath(gameFolder);
        Devices.MouseEventSent += what => System.Console.WriteLine("mouse_event " + what);
        Devices.MoveMouse(960f, 540f);

        new GameObject("EventSystem").AddComponent<EventSystem>();
        ZInput.Initialize();
        new GameObject("TextInput").AddComponent<TextInput>();
        new GameObject("Chat").AddComponent<Chat>();
        new GameObject("Minimap").AddComponent<Minimap>();
        foreach (var field in new[] { TextInput.instance.m_inputField, Chat.instance.m_input, Minimap.instance.m_nameInput })
        {
            field.VirtualKeyboardStateChange = state => System.Console.WriteLine("keyboard " + state);
        }
        sign = new Sign();
        LegacyField = ModWindowField();

        var playerObject = new GameObject("Player");
        player = playerObject.AddComponent<Player>();
        Controller = playerObject.AddComponent<PlayerController>();
        Player.m_localPlayer = player;

        // As BepInEx does from BepInEx/plugins: Controller Chords and the other mods installed beside it.
        Assembly plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ControllerChords.dll"));
        var mods = configManager ? new[] { typeof(ClimbingMod), typeof(ConfigurationManager) } : new[] { typeof(ClimbingMod) };
        Chainloader.Start(plugin.GetTypes().Concat(mods));

        new GameObject("Game view").AddComponent<GameView>();
    }

    /// <summary>A mod's window with a legacy uGUI field that takes digits only.</summary>
    private static InputField ModWindowField()
    {
        var field = new GameObject("Mod stack size").AddComponent<InputField>();
        field.contentType = InputField.ContentType.IntegerNumber;
        field.characterValidation = InputField.CharacterValidation.Integer;
        field.characterLimit = 5;
        field.placeholder = new Text { text = "Stack size" };
        field.onSubmit.AddListener(text => System.Console.WriteLine("field \"" + text + "\" submitted"));
        field.onEndEdit.AddListener(text => System.Console.WriteLine("field \"" + text + "\" end edit"));
        return field;
    }

    /// <summary>Carries out one command line; false once the game has quit.</summary>
    public static bool Execute(string line)
    {
        string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith("#"))
        {
            return true;
        }
        string[] args = words.Skip(1).ToArray();
        switch (words[0].ToLowerInvariant())
        {
            case "hold":
                Pad(args, 1f);
                break;
            case "release":
                Pad(args.Length > 0 ? args : PadControls.Keys.ToArray(), 0f);
                break;
            case "stick":
                Devices.SetStick(args[0] == "left", Number(args[1]), Number(args[2]));
                break;
            case "pad":
                Devices.PadConnected = args[0] == "on";
                break;
            case "key":
            case "keyup":
                Devices.SetKey((KeyCode)Enum.Parse(typeof(KeyCode), args[0], true), words[0] == "key");
                break;
            case "type":
                foreach (char c in line.Trim().Substring(4).TrimStart())
                {
                    Devices.SetKey(Devices.KeyFor(c), true);
                    Devices.Type(c);
                    PlayerLoop.RunFrame();
                    Devices.SetKey(Devices.KeyFor(c), false);
                    PlayerLoop.RunFrame();
                }
                return true;
            case "frames":
                PlayerLoop.RunFrames(args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 1);
                return true;
            case "wait":
                PlayerLoop.RunFrames((int)Math.Ceiling(Number(args[0]) * 60f));
                return true;
            case "focus":
                PlayerLoop.SetFocus(args[0] == "on");
                break;
            case "world":
                Player.m_localPlayer = args[0] == "on" ? player : null;
                break;
            case "menu":
                Menu(args[0], args[1] == "on");
                break;
            case "open":
                Open(args[0]);
                break;
            case "mouse":
                Devices.MoveMouse(Number(args[0]), Number(args[1]));
                break;
            case "click":
                int button = args.Length > 0 && args[0] == "right" ? 1 : 0;
                Devices.MouseButton(button, true);
                PlayerLoop.RunFrame();
                Devices.MouseButton(button, false);
                break;
            case "scroll":
                Devices.Scroll(Number(args[0]));
                break;
            case "screen":
                foreach (DrawnText text in PlayerLoop.Screen)
                {
                    var r = text.Rect;
                    System.Console.WriteLine($"  {Math.Round(r.x + r.width / 2),4},{Math.Round(r.y + r.height / 2),-4}  {text.Text}");
                }
                return true;
            case "quit":
                PlayerLoop.Quit();
                return false;
            default:
                System.Console.WriteLine("unknown command: " + words[0]);
                return true;
        }
        PlayerLoop.RunFrame();
        return true;
    }

    private static float Number(string text)
    {
        return float.Parse(text, CultureInfo.InvariantCulture);
    }

    private static void Pad(IEnumerable<string> buttons, float value)
    {
        foreach (string name in buttons)
        {
            Devices.SetPadControl(PadControls[name], value);
        }
    }

    private static void Menu(string which, bool on)
    {
        switch (which)
        {
            case "inventory": InventoryGui.Visible = on; break;
            case "map": Minimap.Open = on; break;
            case "pause": global::Menu.Visible = on; break;
            case "console": global::Console.Visible = on; break;
            case "store": StoreGui.Visible = on; break;
            case "build": Hud.PieceSelectionVisible = on; break;
            case "chat":
                if (on) Chat.instance.Open();
                else EventSystem.current.SetSelectedGameObject(null);
                break;
        }
    }

    /// <summary>A text box takes focus, as the game gives it.</summary>
    private static void Open(string which)
    {
        switch (which)
        {
            case "sign": TextInput.instance.RequestText(sign, "$piece_sign_input", 50); break;
            case "chat": Chat.instance.Open(); break;
            case "marker": Minimap.instance.NameMarker(); break;
            case "legacy": EventSystem.current.SetSelectedGameObject(LegacyField.gameObject); break;
        }
    }

    /// <summary>A sign in the world: its text is what TextInput gives it.</summary>
    private sealed class Sign : TextReceiver
    {
        private string text = "Welcome";

        public string GetText() { return text; }

        public void SetText(string value)
        {
            text = value;
            System.Console.WriteLine("sign \"" + value + "\"");
        }
    }

    /// <summary>What the game sees each frame: key edges, and the player's buttons while it takes input.</summary>
    private sealed class GameView : MonoBehaviour
    {
        private static readonly KeyCode[] Keys = (KeyCode[])Enum.GetValues(typeof(KeyCode));

        private void Update()
        {
            foreach (KeyCode key in Keys)
            {
                if (Input.GetKeyDown(key)) System.Console.WriteLine("key " + key + " down");
                if (Input.GetKeyUp(key)) System.Console.WriteLine("key " + key + " up");
            }
            if (Player.m_localPlayer != null && Controller.TakeInput())
            {
                foreach (string button in ZInput.ButtonNames)
                {
                    if (ZInput.GetButtonDown(button)) System.Console.WriteLine("button " + button);
                }
            }
        }
    }
}
