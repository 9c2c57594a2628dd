// The plugin as the host loads it, once per test process (its state lives in statics, as in the
// game): each test types commands as a user would and reads what the game printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Tests share one loaded plugin and game, so they run one at a time, as the assembly attribute
/// sets. Each test's changed settings are put back in Dispose.
/// </summary>
public abstract class PluginTest : IDisposable
{
    public const string Guid = "bradatro.valheim.controllerchords";
    private static readonly StringWriter Output = new StringWriter();
    private readonly List<(ConfigEntryBase, object)> changed = new List<(ConfigEntryBase, object)>();

    static PluginTest()
    {
        // The process id keeps concurrent test runs from sharing a game folder.
        Folder = Path.Combine(Path.GetTempPath(), "controllerchords-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(Folder);
        // Console output is captured from before the game starts, so all that it prints lands in
        // Output.
        System.Console.SetOut(Output);
        Game.Start(Folder);
        Game.Execute("frames 2");
    }

    public static string Folder { get; }

    /// <summary>Runs the commands, one a line, and returns what the game printed meanwhile.</summary>
    protected static string Run(params string[] lines)
    {
        // Clearing first makes Run return only what these commands printed.
        Output.GetStringBuilder().Clear();
        foreach (string line in lines)
        {
            Game.Execute(line);
        }
        return Output.ToString();
    }

    protected static ConfigEntryBase Entry(string section, string key, string guid = Guid)
    {
        return Chainloader.PluginInfos[guid].Instance.Config[new ConfigDefinition(section, key)];
    }

    /// <summary>Sets a setting for this test; it is put back afterwards.</summary>
    protected void Set(string section, string key, object value, string guid = Guid)
    {
        ConfigEntryBase entry = Entry(section, key, guid);
        // The old value is kept before the change, so Dispose can restore it.
        changed.Add((entry, entry.BoxedValue));
        entry.BoxedValue = value;
    }

    protected static bool Held(KeyCode key) => Input.GetKey(key);

    /// <summary>Clicks the mouse on the middle of a text the last frame drew (the nth such, from the top).</summary>
    protected static string Click(string text, int nth = 0)
    {
        Rect r = PlayerLoop.Screen.Where(t => t.Text == text).ElementAt(nth).Rect;
        return Run($"mouse {r.x + r.width / 2} {r.y + r.height / 2}", "click", "frames 1");
    }

    /// <summary>Clicks a text (such as a button) on the same line as another.</summary>
    protected static string Click(string text, string onLineOf)
    {
        return Run(MouseTo(text, onLineOf), "click", "frames 1");
    }

    /// <summary>Starts the host in its own process on another game folder, types the input, returns what it printed.</summary>
    protected static string Host(string folder, string cfg, string input, params string[] options)
    {
        folder = Path.Combine(Folder, folder);
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", Guid + ".cfg"), cfg);
        // Runs "dotnet ValheimHost.dll --dir <folder>", followed by any options.
        var start = new System.Diagnostics.ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "ValheimHost.dll"), "--dir", folder }.Concat(options))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var host = System.Diagnostics.Process.Start(start);
        host.StandardInput.Write(input);
        // Closing stdin lets the host reach the end of its input and quit.
        host.StandardInput.Close();
        // Reading to the end before WaitForExit keeps a full output pipe from blocking the host.
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return output;
    }

    protected static ConfigurationManager ConfigManager => (ConfigurationManager)Chainloader.PluginInfos["com.bepis.bepinex.configurationmanager"].Instance;

    /// <summary>Whether the last frame drew this text.</summary>
    protected static bool OnScreen(string text) => PlayerLoop.Screen.Any(t => t.Text.Contains(text));

    /// <summary>Whether the last frame drew exactly this text.</summary>
    protected static bool Drawn(string text) => PlayerLoop.Screen.Any(t => t.Text == text);

    /// <summary>The screen point at the middle of a drawn text, on the same row as another if given.</summary>
    protected static (int X, int Y) Point(string text, string row = null)
    {
        // A text counts as on the row when its top is within 1 pixel of the row text's top.
        float? y = row == null ? null : PlayerLoop.Screen.First(t => t.Text == row).Rect.y;
        Rect r = PlayerLoop.Screen.First(t => t.Text == text && (y == null || Math.Abs(t.Rect.y - y.Value) < 1f)).Rect;
        return ((int)Math.Round(r.x + r.width / 2), (int)Math.Round(r.y + r.height / 2));
    }

    /// <summary>The command that moves the mouse onto a drawn text.</summary>
    protected static string MouseTo(string text, string row = null)
    {
        var (x, y) = Point(text, row);
        return "mouse " + x + " " + y;
    }

    /// <summary>Presses and lets go of each pad button in turn.</summary>
    protected static string[] Tap(params string[] buttons) => buttons.SelectMany(b => new[] { "hold " + b, "release" }).ToArray();

    public void Dispose()
    {
        // Plugin screens close first, then game state is reset and all input let go. Settings are
        // restored last, in that order.
        Plugin.Call("Recorder", "Cancel");
        Plugin.Call("OnScreenKeyboard", "CloseQuiet");
        Plugin.Call("ComboEditor", "Close");
        ConfigManager.DisplayingWindow = false;
        Plugin.Set("ControllerCursor", "ManualMode", false);
        // The text boxes close and empty; the manual cursor stops and the game hides and locks the pointer again.
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
        TextInput.instance.m_panel.SetActive(false);
        Minimap.Open = false;
        Minimap.instance.m_nameInput.gameObject.SetActive(false);
        Chat.instance.m_input.text = string.Empty;
        Game.LegacyField.text = string.Empty;
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Locked;
        Run("release", "stick left 0 0", "stick right 0 0", "pad on", "focus on", "world on", "frames 2");
        // In reverse, so a setting changed twice in one test ends at its value from before the
        // test.
        for (int i = changed.Count - 1; i >= 0; i--)
        {
            changed[i].Item1.BoxedValue = changed[i].Item2;
        }
        Run("frames 200");
    }
}

/// <summary>Reads and resets the plugin's own state, which lives in internal statics.</summary>
public static class Plugin
{
    /// <summary>
    /// Types are looked up by name under the ControllerChords namespace of the loaded plugin's
    /// assembly.
    /// </summary>
    private static readonly System.Reflection.Assembly Assembly = Chainloader.PluginInfos[PluginTest.Guid].Instance.GetType().Assembly;

    public static object Get(string type, string member)
    {
        var t = Assembly.GetType("ControllerChords." + type);
        const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
        // A field is tried first, then a property of that name. GetValue on a missing property
        // throws.
        return (object)t.GetField(member, flags)?.GetValue(null) ?? t.GetProperty(member, flags).GetValue(null);
    }

    public static void Set(string type, string field, object value)
    {
        Assembly.GetType("ControllerChords." + type).GetField(field, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).SetValue(null, value);
    }

    public static object Call(string type, string method, params object[] args)
    {
        return Assembly.GetType("ControllerChords." + type).GetMethod(method, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Invoke(null, args);
    }

    /// <summary>A new instance of one of the plugin's internal types.</summary>
    public static object New(string type, params object[] args)
    {
        return System.Activator.CreateInstance(Assembly.GetType("ControllerChords." + type), args);
    }
}
