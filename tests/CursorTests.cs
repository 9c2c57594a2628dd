using UnityEngine;
using Xunit;

/// <summary>Job J16: the controller cursor, in the configuration manager and in manual mode.</summary>
public class CursorTests : PluginTest
{
    /// <summary>
    /// The pointer's position in GUI coordinates, which the stick moves upward as y falls.
    /// </summary>
    private static Vector2 Pointer => Devices.GuiPointer;
    private static bool CursorActive => (bool)Plugin.Get("ControllerCursor", "Active");

    [Fact]
    public void InTheConfigMenuItMovesClicksScrollsAndBClosesIt()
    {
        Set("Combo 01", "Buttons", "LB + RB");
        Run("mouse 960 700", "hold LB", "hold Menu", "release", "frames 2");
        Assert.True(ConfigManager.DisplayingWindow);
        Assert.True(OnScreen("Right-click") && OnScreen("Close menu"));

        Run("stick left 0 1", "frames 19");
        // The pointer starts at y 700, so this is how far 19 frames at full tilt moved it up.
        float full = 700 - Pointer.y;
        Run("stick left 0 0.5", "frames 19", "stick left 0 0");
        // Subtracting the first move leaves only the half-tilt run. It must move less than half of
        // the full run, not simply half of it.
        float half = 700 - full - Pointer.y;
        Assert.InRange(full, 420f, 450f);       // "Speed" 1300 pixels a second at 1080p, for a third of a second
        Assert.InRange(half, 1f, full / 2);
        // Only the vertical axis was tilted, so the pointer must not drift sideways.
        Assert.Equal(960f, Pointer.x);

        // A and X click where the pointer is: here, Combo 01's Clear.
        var (x, y) = Point("Clear", row: "LB + RB");
        Run("mouse " + x + " " + y);
        string seen = Run(Tap("A"));
        Assert.Contains($"mouse_event left down at {x},{y}", seen);
        Assert.Contains($"mouse_event left up at {x},{y}", seen);
        Assert.Equal("", Entry("Combo 01", "Buttons").BoxedValue);
        seen = Run(Tap("X"));
        Assert.Contains($"mouse_event right down at {x},{y}", seen);
        Assert.Contains($"mouse_event right up at {x},{y}", seen);

        Assert.Contains("mouse_event wheel 120 ", Run(Tap("Up")));
        Assert.Contains("mouse_event wheel -120 ", Run(Tap("Down")));
        Assert.Matches("mouse_event wheel [1-9]", Run("stick right 0 1", "frames 4"));
        Assert.Matches("mouse_event wheel -[1-9]", Run("stick right 0 -1", "frames 4", "stick right 0 0"));

        Run(Tap("B"));
        // Closing the menu takes effect a frame later.
        Run("frames 1");
        Assert.False(ConfigManager.DisplayingWindow);
        Assert.False(CursorActive);
        Assert.False(OnScreen("Right-click"));

        // With the menu open again, Y opens the combo editor from it.
        Run("hold LB", "hold Menu", "release", "hold Y", "release");
        Assert.True((bool)Plugin.Get("ComboEditor", "IsOpen"));
    }

    [Fact]
    public void ItsShortcutStartsManualModeUntilB()
    {
        Set("3 - Shortcuts", "Controller cursor on/off", "LB + RS");
        Run("hold LB", "hold RS", "release", "frames 2");
        Assert.True(OnScreen("Controller cursor on") && OnScreen("Exit cursor"));
        Assert.True(Cursor.visible);
        Cursor.lockState = CursorLockMode.Locked;   // the game locks it again
        Run("frames 1");
        Assert.Equal(CursorLockMode.None, Cursor.lockState);

        Run(Tap("B"));
        Run("frames 1");
        Assert.False((bool)Plugin.Get("ControllerCursor", "ManualMode"));
        Assert.False(CursorActive);
    }

    [Fact]
    public void AButtonHeldAsItStartsWaitsToBeLetGoAndLosingFocusLetsGoOfA()
    {
        Run("mouse 200 540");                  // beside the configuration manager's window: clicks land on nothing
        // A is already held when the cursor starts, so neither holding nor letting go of it may
        // click.
        Assert.DoesNotContain("mouse_event", Run("hold A", "key F1", "keyup F1", "frames 2", "release", "frames 2"));
        Assert.True(CursorActive);
        // A fresh press clicks as usual.
        Assert.Contains("mouse_event left down", Run("hold A"));

        // Focus goes and comes back with A still held: A is let go of, so letting go of it sends nothing.
        Assert.Contains("mouse_event left up", Run("focus off", "frames 2"));
        Assert.DoesNotContain("mouse_event", Run("focus on", "frames 2", "release", "frames 2"));
        string seen = Run(Tap("A"));
        Assert.Contains("mouse_event left down", seen);
        Assert.Contains("mouse_event left up", seen);
    }
}
