/*
 * Checks the plugin as the shared host loaded it: the config file it wrote, the line it logged on
 * load, and its Harmony patches on the input getters, the player controller and the IMGUI text
 * field. A second host whose config says Enabled = false must patch nothing.
 */
using System.Linq;
using System.IO;
using HarmonyLib;
using Xunit;

public class LoadTests : PluginTest
{
    [Fact]
    public void LoadsWritesItsConfigAndPatchesTheGame()
    {
        // Reads the config file from the shared host's folder. Every section must be written,
        // including the first and last combo slots.
        string cfg = File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", Guid + ".cfg"));
        foreach (string section in new[] { "[1 - General]", "[2 - Combos]", "[3 - Shortcuts]", "[4 - On-screen keyboard]", "[5 - Controller cursor]", "[Combo 01]", "[Combo 16]" })
        {
            Assert.Contains(section, cfg);
        }
        Assert.Contains("Buttons = LB + RB", cfg);
        Assert.Contains("Presses = mod:com.rotceh.valheimclimbingmod|General|ClimbKey", cfg);
        Assert.Contains("Mode = Hold", cfg);
        Assert.Contains("Controller Chords 0.2.0 loaded: ", File.ReadAllText(Path.Combine(Folder, "BepInEx", "LogOutput.log")));

        // Names are built as type.method, so Input's getters and ZInput's getters are told apart.
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        foreach (string method in new[] { "Input.GetKey", "Input.GetKeyDown", "Input.GetKeyUp", "ZInput.GetKey", "ZInput.GetKeyDown", "ZInput.GetKeyUp",
                     "ZInput.GetButton", "ZInput.GetButtonDown", "ZInput.GetButtonUp", "PlayerController.TakeInput", "GUI.DoTextField" })
        {
            Assert.Contains(method, patched);
        }
    }

    [Fact]
    public void DisabledInItsConfigItPatchesNothing()
    {
        // With the plugin disabled, holding LB + RB, Combo 01's chord, must not press LeftAlt.
        string output = Host("disabled", "[1 - General]\nEnabled = false\n", "hold LB\nhold RB\nframes 3\nquit\n");
        Assert.Contains("Controller Chords is disabled in its config; nothing was patched.", output);
        Assert.DoesNotContain("key LeftAlt down", output);
    }
}
