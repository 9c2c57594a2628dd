using ControllerChords;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

/// <summary>Jobs J2 to J7: combos pressing keys, as the game sees them.</summary>
public class ComboTests : PluginTest
{
    private const string ClimbMod = "com.rotceh.valheimclimbingmod";

    private static int Count(string text, string line) => Regex.Matches(text, Regex.Escape(line)).Count;

    [Fact]
    public void HoldComboHoldsTheKeyUntilAButtonLetsGo()
    {
        string seen = Run("hold LB", "hold RB", "frames 3");
        Assert.Contains("key LeftAlt down", seen);
        Assert.True(Held(KeyCode.LeftAlt));
        Assert.True(ZInput.GetKey(KeyCode.LeftAlt));
        seen = Run("release LB", "frames 2");
        Assert.Contains("key LeftAlt up", seen);
        Assert.False(Held(KeyCode.LeftAlt));
    }

    [Fact]
    public void TapComboPressesTheKeyForTheTapLength()
    {
        Set("Combo 01", "Mode", ComboMode.Tap);
        Run("hold LB", "hold RB");
        int frames = 0;
        for (int i = 0; i < 60 && (frames == 0 || Held(KeyCode.LeftAlt)); i++)
        {
            Run("frames 1");
            if (Held(KeyCode.LeftAlt)) frames++;
        }
        Assert.InRange(frames, 6, 9);
        string seen = Run("frames 30");
        Assert.DoesNotContain("key LeftAlt down", seen);
    }

    [Fact]
    public void ToggleComboHoldsUntilPressedAgain()
    {
        Set("Combo 01", "Mode", ComboMode.Toggle);
        Run("hold LB", "hold RB", "release", "frames 30");
        Assert.True(Held(KeyCode.LeftAlt));
        Assert.True(OnScreen("ClimbKey: held"));
        Run("hold LB", "hold RB", "release", "frames 2");
        Assert.False(Held(KeyCode.LeftAlt));
        Assert.True(OnScreen("ClimbKey: released"));
    }

    [Fact]
    public void TargetsPressWhatTheyNameAtPressTime()
    {
        Set("General", "ClimbKey", KeyCode.E, ClimbMod);
        Assert.Contains("key E down", Run("hold LB", "hold RB", "frames 2", "release", "frames 2"));

        Set("Combo 02", "Buttons", "LB + Y");
        Set("Combo 02", "Presses", "keys:LeftShift+E");
        string seen = Run("hold LB", "hold Y", "frames 2");
        Assert.True(Held(KeyCode.LeftShift) && Held(KeyCode.E));
        Run("release", "frames 2");

        // A KeyboardShortcut setting: its modifiers are pressed with it (the configuration manager opens).
        Set("General", "Show config manager", new BepInEx.Configuration.KeyboardShortcut(KeyCode.F1, KeyCode.LeftControl), "com.bepis.bepinex.configurationmanager");
        Set("Combo 02", "Presses", "mod:com.bepis.bepinex.configurationmanager|General|Show config manager");
        seen = Run("hold LB", "hold Y", "frames 2");
        Assert.True(Held(KeyCode.LeftControl) && Held(KeyCode.F1));
        Assert.True(ConfigManager.DisplayingWindow);
    }

    [Fact]
    public void MissingModWarnsOnceAndPressesNothing()
    {
        Set("Combo 02", "Buttons", "LB + X");
        Set("Combo 02", "Presses", "mod:no.such.mod|General|Key");
        string seen = Run("hold LB", "hold X", "frames 2", "release", "hold LB", "hold X", "frames 2");
        Assert.Equal(1, Count(seen, "Combo 02: nothing to press for 'mod:no.such.mod|General|Key'"));
        Assert.DoesNotMatch("(?m)^key ", seen);
        Assert.True(OnScreen("LB + X: Key  (mod not installed: no.such.mod)"));
    }

    [Fact]
    public void ComboButtonsAreHiddenFromTheGame()
    {
        string seen = Run("hold LB", "hold RB", "frames 2");
        Assert.DoesNotContain("button SecondaryAttack", seen);
        Assert.False(ZInput.GetButton("SecondaryAttack"));
        // After the combo, the held LB stops running until it is let go.
        Run("release RB", "frames 2");
        Assert.False(ZInput.GetButton("Run"));
        Assert.Contains("button Run", Run("release", "hold LB"));

        // While the combo editor owns the pad, the player takes no input.
        Plugin.Call("ComboEditor", "Open");
        Assert.False(Game.Controller.TakeInput());
    }

    [Fact]
    public void TheGuardFollowsAGameActionThatIsBoundAgain()
    {
        Assert.Contains("button Inventory", Run("hold LB", "hold Y", "release", "frames 2"));
        ZInput.instance.Rebind("Inventory", "rightShoulder");
        try
        {
            Assert.DoesNotContain("button Inventory", Run("hold LB", "hold RB", "frames 2"));
        }
        finally
        {
            ZInput.instance.Rebind("Inventory", "buttonNorth");
        }
    }

    [Fact]
    public void WithTheGuardOffTheGameSeesBoth()
    {
        Set("2 - Combos", "Hide combo buttons from the game", false);
        string seen = Run("hold LB", "hold RB", "frames 2");
        Assert.Contains("button SecondaryAttack", seen);
        Assert.Contains("key LeftAlt down", seen);
        Run("release");

        Set("2 - Combos", "Hide combo buttons from the game", true);
        Set("2 - Combos", "Hide held buttons after a combo", false);
        Run("hold LB", "hold RB", "release RB", "frames 2");
        Assert.True(ZInput.GetButton("Run"));
    }

    [Fact]
    public void NoCombosInMenusOutOfTheWorldOrWithoutAPad()
    {
        Set("4 - On-screen keyboard", "Enabled", false);
        foreach (string context in new[] { "menu inventory", "menu map", "menu pause", "menu console", "menu store", "menu build", "menu chat", "world" })
        {
            bool world = context == "world";
            string seen = Run(context + (world ? " off" : " on"), "hold LB", "hold RB", "frames 2", "release", context + (world ? " on" : " off"), "frames 2");
            Assert.DoesNotContain("key LeftAlt down", seen);
        }
        Assert.DoesNotContain("key LeftAlt down", Run("pad off", "hold LB", "hold RB", "frames 2", "release", "pad on"));

        Set("2 - Combos", "Work in menus", true);
        Assert.Contains("key LeftAlt down", Run("menu inventory on", "hold LB", "hold RB", "frames 2", "release", "menu inventory off"));
    }

    [Fact]
    public void LosingFocusReleasesHoldCombosAndKeepsToggles()
    {
        Set("Combo 02", "Buttons", "LB + Y");
        Set("Combo 02", "Presses", "keys:F6");
        Set("Combo 02", "Mode", ComboMode.Toggle);
        Run("hold LB", "hold Y", "release Y", "hold RB", "frames 2");
        Assert.True(Held(KeyCode.LeftAlt) && Held(KeyCode.F6));
        Assert.Contains("key LeftAlt up", Run("focus off", "frames 2"));
        Assert.True(Held(KeyCode.F6));
        Assert.DoesNotContain("key LeftAlt down", Run("release", "hold LB", "hold RB", "frames 2"));
    }

    [Fact]
    public void DisabledAndEmptySlotsNeverFire()
    {
        Set("Combo 01", "Enabled", false);
        Set("Combo 02", "Presses", "keys:F6");
        Assert.DoesNotMatch("(?m)^key ", Run("hold LB", "hold RB", "frames 2"));
    }

    [Fact]
    public void TheComboWithMoreHeldButtonsWinsAndATieGoesToTheBuiltIn()
    {
        Set("Combo 02", "Buttons", "LB + LT + RB");
        Set("Combo 02", "Presses", "keys:F6");
        string seen = Run("hold LB", "hold LT", "hold RB", "frames 2");
        Assert.Contains("key F6 down", seen);
        Assert.DoesNotContain("key LeftAlt down", seen);
        Run("release", "frames 2");

        Set("Combo 03", "Buttons", "LB + Menu");
        Set("Combo 03", "Presses", "keys:F7");
        seen = Run("hold LB", "hold Menu", "frames 2");
        Assert.DoesNotContain("key F7 down", seen);
        Assert.True(ConfigManager.DisplayingWindow);
    }

    [Fact]
    public void LogComboPressesWritesEachPressToTheLog()
    {
        Set("1 - General", "Log combo presses", true);
        Run("hold LB", "hold RB", "frames 2");
        Assert.Contains("[Info   :Controller Chords] Combo 01 LB + RB -> LeftAlt (Hold)", File.ReadAllText(Path.Combine(Folder, "BepInEx", "LogOutput.log")));
    }

    [Fact]
    public void ButtonNamesParseByAliasCaseAndSpacingAndSkipRepeatsAndUnknowns()
    {
        foreach (var (buttons, press) in new[] { ("l1+ r1", "RB"), ("LeftBumper + Nonsense + RightShoulder", "RB"), ("LB + LB + B", "B"), ("lb+circle", "B") })
        {
            Set("Combo 01", "Buttons", buttons);
            Assert.Contains("key LeftAlt down", Run("hold LB", "hold " + press, "frames 2", "release", "frames 2"));
        }
        Set("Combo 01", "Buttons", "Nonsense");
        Assert.DoesNotContain("key LeftAlt down", Run("hold LB", "hold RB", "frames 2"));
    }
}

/// <summary>The rule under every combo: a virtual key's edges, as Update and FixedUpdate pollers see them.</summary>
public class VirtualKeyEdgeTests : PluginTest
{
    private sealed class Poller : MonoBehaviour
    {
        public int FixedDowns, Downs, Ups;

        private void FixedUpdate() { if (Input.GetKeyDown(KeyCode.LeftAlt)) FixedDowns++; }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.LeftAlt)) Downs++;
            if (ZInput.GetKeyUp(KeyCode.LeftAlt)) Ups++;
        }
    }

    [Fact]
    public void AHeldKeyGoesDownOnceForEachKindOfPollerAndUpOnce()
    {
        var poller = new GameObject("poller").AddComponent<Poller>();
        Run("hold LB", "hold RB");
        Assert.False(Held(KeyCode.LeftAlt)); // visible from the frame after the press
        Run("frames 40", "release", "frames 5");
        poller.enabled = false;
        Assert.Equal((1, 1, 1), (poller.FixedDowns, poller.Downs, poller.Ups));
    }
}
