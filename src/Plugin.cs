/*
 * BepInEx plugin entry point that binds every config entry, installs the Harmony patches and
 * drives the other subsystems from Unity callbacks. Awake always binds the settings, but patches
 * only when the master switch is on. Each Update samples the pad once, records which input device
 * was used last, decides whether built-in shortcuts and user combos may fire, and gives input to
 * at most one of the recorder, on-screen keyboard or combo editor, in that priority. It then runs
 * the combo engine, text-focus watching and the controller cursor, and finally, outside the error
 * guard, the capture and virtual-key upkeep. OnGUI draws the overlays, and focus loss and
 * OnDestroy release anything still held.
 */
using System;
using BepInEx;
using BepInEx.Configuration;

namespace ControllerChords
{
    /// <summary>
    /// The GUID also names the Harmony instance. BepInProcess limits loading to the game
    /// executable.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("valheim.exe")]
    public sealed class ControllerChordsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "bradatro.valheim.controllerchords";
        public const string PluginName = "Controller Chords";
        public const string PluginVersion = "0.2.0";

        /// <summary>
        /// Sets how many "Combo NN" config sections are bound. Changing it changes which sections
        /// exist in the config file.
        /// </summary>
        private const int SlotCount = 16;

        /// <summary>
        /// Set in Awake, and cleared in OnDestroy only when it still points to this instance.
        /// </summary>
        internal static ControllerChordsPlugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        private HarmonyLib.Harmony harmony;
        /// <summary>
        /// This starts at 0 while lastPadTime starts at -1, so PadPreferred stays false until the
        /// pad has shown activity.
        /// </summary>
        private float lastKeyboardMouseTime;
        private float lastPadTime = -1f;
        /// <summary>
        /// Holds the focus state from the previous Update, so that losing focus is handled on the
        /// frame it changes.
        /// </summary>
        private bool hadFocus = true;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Binding has to happen before the check, because Settings.Enabled is itself created
            // here. The slots and built-ins are therefore bound even when the plugin is disabled.
            BindConfig();
            if (!Settings.Enabled.Value)
            {
                Logger.LogInfo("Controller Chords is disabled in its config; nothing was patched.");
                return;
            }

            // Only created when enabled, which is why OnDestroy checks it for null before
            // unpatching.
            harmony = new HarmonyLib.Harmony(PluginGuid);
            Patches.Install(harmony);
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded: on-screen keyboard, controller cursor and " + SlotCount + " combo slots.");
        }

        private void OnDestroy()
        {
            // Held combo keys, virtual keys, the cursor and the capture are all released before
            // the patches are removed.
            ComboEngine.ReleaseHeld(true);
            VirtualKeys.ReleaseAll();
            ControllerCursor.Exit();
            GamepadCapture.ReleaseAll();
            if (harmony != null)
            {
                harmony.UnpatchSelf();
                harmony = null;
            }
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void BindConfig()
        {
            // Awake reads this switch once to decide on patching. Update and OnGUI read it again
            // every frame and do nothing while it is off.
            Settings.Enabled = Config.Bind("1 - General", "Enabled", true, Describe("Master switch (needs a restart).", 100));
            Settings.EditorButton = Config.Bind(
                "1 - General",
                "Combo editor",
                "",
                new ConfigDescription(
                    "Opens the controller-friendly combo editor. With the controller: open this menu with the 'Open mod config menu' shortcut, then press Y.",
                    null,
                    new ConfigurationManagerAttributes { CustomDrawer = ConfigDrawers.EditorButtonDrawer, HideDefaultButton = true, Order = 99 }));
            // Empty by default. Update ignores it while its MainKey is None.
            Settings.EditorKey = Config.Bind("1 - General", "Combo editor keyboard key", KeyboardShortcut.Empty, Describe("Optional keyboard key that opens the combo editor.", 98));
            // Off by default, so combo presses go to the log only when this is turned on.
            Settings.LogEvents = Config.Bind("1 - General", "Log combo presses", false, Describe("Write every combo press to BepInEx/LogOutput.log.", 0));

            Settings.CombosInMenus = Config.Bind("2 - Combos", "Work in menus", false, Describe("Let combos fire while the inventory, map, pause menu, chat or a text box is open.", 50));
            Settings.BlockGameButtons = Config.Bind("2 - Combos", "Hide combo buttons from the game", true, Describe("While a combo's first button(s) are held, its last button doesn't also do its normal game action (LB + Y won't open the inventory). Turn off to let both happen.", 40));
            Settings.BlockHeldButtonsAfterCombo = Config.Bind("2 - Combos", "Hide held buttons after a combo", true, Describe("After a combo fires, the button(s) you were holding stop doing their game action until you let go (holding LB for a combo won't keep you sprinting).", 30));
            // AcceptableValueRange keeps the tap length between 0.03 and 0.5 seconds.
            Settings.TapSeconds = Config.Bind("2 - Combos", "Tap length (seconds)", 0.1f, new ConfigDescription("How long a Tap-mode combo holds its key down.", new AcceptableValueRange<float>(0.03f, 0.5f), new ConfigurationManagerAttributes { Order = 20 }));
            Settings.ShowToasts = Config.Bind("2 - Combos", "Show messages", true, Describe("Small on-screen messages when a Toggle combo switches, and in the editor.", 10));

            // The three shortcut strings use the same "LB + Menu" button syntax as the combo rows.
            // AddBuiltin reparses them whenever they change.
            Settings.ShortcutConfigMenu = Config.Bind("3 - Shortcuts", "Open mod config menu", "LB + Menu", ShortcutDescription("Controller shortcut that opens/closes the Configuration Manager (F1 menu). Without one installed it opens the combo editor.", 30));
            Settings.ShortcutEditor = Config.Bind("3 - Shortcuts", "Open combo editor", "", ShortcutDescription("Controller shortcut straight to the combo editor (empty = none; you can also press Y in the config menu).", 20));
            Settings.ShortcutCursor = Config.Bind("3 - Shortcuts", "Controller cursor on/off", "", ShortcutDescription("Controller shortcut that turns the controller mouse cursor on/off anywhere (for other mouse-only mod windows).", 10));

            Settings.KeyboardEnabled = Config.Bind("4 - On-screen keyboard", "Enabled", true, Describe("Pop up the on-screen keyboard when a text box gets focus while you're using the controller (signs, map markers, chat, names, passwords, mod settings).", 30));
            Settings.KeyboardForModMenus = Config.Bind("4 - On-screen keyboard", "Use in mod menus", true, Describe("Also pop up for text boxes in OnGUI mod windows such as the Configuration Manager.", 20));
            Settings.UiScale = Config.Bind("4 - On-screen keyboard", "Size", 1.0f, new ConfigDescription("Size of the keyboard, editor and controller cursor hints.", new AcceptableValueRange<float>(0.6f, 1.6f), new ConfigurationManagerAttributes { Order = 10 }));

            Settings.CursorForConfigManager = Config.Bind("5 - Controller cursor", "In the config menu", true, Describe("While the Configuration Manager is open, the left stick moves the mouse, A clicks, right stick scrolls, B closes it.", 30));
            Settings.CursorSpeed = Config.Bind("5 - Controller cursor", "Speed", 1300f, new ConfigDescription("Fastest cursor speed in pixels per second (at 1080p).", new AcceptableValueRange<float>(300f, 4000f), new ConfigurationManagerAttributes { Order = 20 }));
            Settings.ScrollSpeed = Config.Bind("5 - Controller cursor", "Scroll speed", 12f, new ConfigDescription("Mouse-wheel notches per second at full right-stick tilt.", new AcceptableValueRange<float>(2f, 40f), new ConfigurationManagerAttributes { Order = 10 }));

            // Slots 1 to SlotCount are appended to ComboEngine.Slots in index order.
            for (int index = 1; index <= SlotCount; index++)
            {
                ComboEngine.Slots.Add(BindSlot(index));
            }

            // The built-in shortcuts are registered after the slots, into their own ComboEngine
            // list.
            AddBuiltin("Open mod config menu", Settings.ShortcutConfigMenu, delegate
                {
                    ToggleConfigMenu();
                });
            AddBuiltin("Open combo editor", Settings.ShortcutEditor, ComboEditor.Open);
            AddBuiltin("Controller cursor on/off", Settings.ShortcutCursor, delegate
                {
                    ControllerCursor.ManualMode = !ControllerCursor.ManualMode;
                    Ui.Toast(ControllerCursor.ManualMode ? "Controller cursor on" : "Controller cursor off");
                });

            // Runs once every slot exists, so the hidden-row state is right from the first time
            // the menu opens.
            RefreshConfigManagerVisibility();
        }

        private ComboSlot BindSlot(int index)
        {
            // The "00" format pads the number: slot 1 becomes section "Combo 01", and slot 12
            // becomes "Combo 12".
            string section = "Combo " + index.ToString("00");
            bool defaultFilled = index == 1; // an example that works out of the box

            // All four attribute objects are kept in slot.Attributes, so
            // RefreshConfigManagerVisibility can later flip their Browsable flags together.
            var enabledAttributes = new ConfigurationManagerAttributes { Order = 4 };
            var buttonsAttributes = new ConfigurationManagerAttributes { Order = 3, CustomDrawer = ConfigDrawers.ButtonsDrawer, HideDefaultButton = true };
            var actionAttributes = new ConfigurationManagerAttributes { Order = 2, CustomDrawer = ConfigDrawers.ActionDrawer, HideDefaultButton = true };
            var modeAttributes = new ConfigurationManagerAttributes { Order = 1 };

            var slot = new ComboSlot
            {
                Index = index,
                Enabled = Config.Bind(section, "Enabled", true, new ConfigDescription("Turn this combo on or off.", null, enabledAttributes)),
                Buttons = Config.Bind(section, "Buttons", defaultFilled ? "LB + RB" : "", new ConfigDescription("Controller buttons, e.g. \"LB + Y\" or \"LT + RB + Up\". Hold all but the last, then press the last. Names: A B X Y LB RB LT RT View Menu LS RS Up Down Left Right.", null, buttonsAttributes)),
                Action = Config.Bind(section, "Presses", defaultFilled ? "mod:com.rotceh.valheimclimbingmod|General|ClimbKey" : "", new ConfigDescription("What the combo presses. \"mod:<guid>|<section>|<setting>\" follows another mod's hotkey setting; \"keys:LeftShift+E\" presses fixed keys (last one is the main key). Easiest: use Choose… or the combo editor.", null, actionAttributes)),
                Mode = Config.Bind(section, "Mode", ComboMode.Hold, new ConfigDescription("Hold = key held while you hold the combo (works for most hotkeys, and for hold-to-use keys like climbing). Tap = short press. Toggle = press once to hold the key, again to let go.", null, modeAttributes)),
                Attributes = new[] { enabledAttributes, buttonsAttributes, actionAttributes, modeAttributes },
            };
            // Parses the stored button string once, right after binding, so the slot matches the
            // saved config before the first Update.
            slot.Reparse();

            // The slot is deactivated before reparsing, so a key held by the old combo is let go.
            // Visibility is then refreshed, since the row may now be empty or filled.
            slot.Buttons.SettingChanged += delegate
            {
                ComboEngine.Deactivate(slot);
                slot.Reparse();
                RefreshConfigManagerVisibility();
            };
            // A new action also deactivates the slot and refreshes row visibility. The button
            // string is unchanged, so it is not reparsed.
            slot.Action.SettingChanged += delegate
            {
                ComboEngine.Deactivate(slot);
                RefreshConfigManagerVisibility();
            };
            // Changing the mode only deactivates the slot, so a Toggle or Hold that is active
            // under the old mode ends.
            slot.Mode.SettingChanged += delegate
            {
                ComboEngine.Deactivate(slot);
            };
            // Turning the slot on or off also deactivates it first.
            slot.Enabled.SettingChanged += delegate
            {
                ComboEngine.Deactivate(slot);
            };
            return slot;
        }

        /// <summary>
        /// Parses the shortcut now and again on every change, so the engine always holds the
        /// current chord.
        /// </summary>
        private void AddBuiltin(string name, ConfigEntry<string> entry, Action run)
        {
            var builtin = new BuiltinCombo { Name = name, Buttons = entry, Run = run };
            builtin.Reparse();
            entry.SettingChanged += delegate
            {
                builtin.Reparse();
            };
            ComboEngine.Builtins.Add(builtin);
        }

        private static ConfigDescription Describe(string text, int order)
        {
            return new ConfigDescription(text, null, new ConfigurationManagerAttributes { Order = order });
        }

        private static ConfigDescription ShortcutDescription(string text, int order)
        {
            // Appends the format hint. Unlike the combo rows, these entries keep the default-reset
            // button.
            return new ConfigDescription(
                text + " Write it like \"LB + Menu\".",
                null,
                new ConfigurationManagerAttributes { Order = order, CustomDrawer = ConfigDrawers.ButtonsDrawer, HideDefaultButton = false });
        }

        /// <summary>Hide unused empty combo rows (the first empty one stays as a handy "new row").</summary>
        internal void RefreshConfigManagerVisibility()
        {
            // Although named lastEmptyKept, the flag marks that the first empty slot has been
            // shown. With slot 1 filled and the rest empty, slots 1 and 2 are visible and 3 to 16
            // are hidden. If slot 3 is also filled, slots 1, 2 and 3 are visible.
            bool lastEmptyKept = false;
            for (int i = 0; i < ComboEngine.Slots.Count; i++)
            {
                var slot = ComboEngine.Slots[i];
                bool visible = !slot.IsEmpty;
                if (!visible && !lastEmptyKept)
                {
                    visible = true;                   // keep one empty row to fill in
                    lastEmptyKept = true;
                }
                foreach (var attributes in slot.Attributes)
                {
                    attributes.Browsable = visible;
                }
            }
        }

        private static void ToggleConfigMenu()
        {
            // With the external config menu present, the shortcut toggles it. Otherwise the combo
            // editor opens, and is never closed from here.
            if (ConfigManagerBridge.Found)
            {
                ConfigManagerBridge.SetOpen(!ConfigManagerBridge.IsOpen);
                return;
            }
            ComboEditor.Open();
        }

        private void Update()
        {
            // Checked every frame, so nothing below runs while the plugin is disabled.
            if (!Settings.Enabled.Value)
            {
                return;
            }

            // Sampled first, so every subsystem this frame sees the same button snapshot and the
            // same press edges.
            Pad.Sample();
            bool focused = UnityEngine.Application.isFocused;
            TrackActivity();

            // Runs once on the frame focus drops. OnApplicationFocus releases the same things too,
            // so a release may happen twice.
            if (!focused && hadFocus)
            {
                ComboEngine.ReleaseHeld(false);
                ControllerCursor.ReleaseButtons();
            }
            hadFocus = focused;

            // Measured before the modes update. A mode that opens or closes during this frame does
            // not change these flags until the next frame.
            bool interactiveModeBusy = Recorder.Active || OnScreenKeyboard.IsOpen || ComboEditor.IsOpen;
            // Built-in shortcuts stay live in menus and while the cursor is active. User combos
            // are also blocked by the cursor, and by menus unless CombosInMenus allows them.
            ComboEngine.BuiltinsLive = focused && Pad.Connected && !interactiveModeBusy;
            ComboEngine.CombosLive = focused && Pad.Connected && !interactiveModeBusy
                && !ControllerCursor.Active && (Settings.CombosInMenus.Value || !IsMenuContext());

            try
            {
                // The else-if chain gives input to exactly one interactive mode, with the recorder
                // taking precedence over the keyboard and the keyboard over the editor.
                if (Recorder.Active)
                {
                    Recorder.Update();
                }
                else if (OnScreenKeyboard.IsOpen)
                {
                    OnScreenKeyboard.Update();
                }
                else if (ComboEditor.IsOpen)
                {
                    ComboEditor.Update();
                }

                // Runs every frame. Whether it fires anything depends on the live flags set above.
                ComboEngine.Update();

                // The MainKey check skips an unset shortcut before IsDown is called.
                if (Settings.EditorKey.Value.MainKey != UnityEngine.KeyCode.None
                    && Settings.EditorKey.Value.IsDown())
                {
                    if (ComboEditor.IsOpen)
                    {
                        ComboEditor.Close();
                    }
                    else
                    {
                        ComboEditor.Open();
                    }
                }

                // Open states are checked again because the combo engine or the editor key may
                // have opened a mode during this frame, after interactiveModeBusy was computed.
                if (!interactiveModeBusy && !Recorder.Active && !OnScreenKeyboard.IsOpen && !ComboEditor.IsOpen)
                {
                    TextFocusWatcher.Update(PadPreferred);
                    // TextFocusWatcher may just have opened the keyboard, and in that case the
                    // cursor is skipped this frame.
                    if (!OnScreenKeyboard.IsOpen)
                    {
                        ControllerCursor.Update();
                    }
                }
                else if (ControllerCursor.Active && !ControllerCursor.Wanted)
                {
                    // Shuts the cursor down while a mode is busy, unless it is wanted.
                    ControllerCursor.Exit();
                }
            }
            catch (Exception error)
            {
                // The exception is logged and execution continues, so capture and virtual-key
                // upkeep below still run.
                Logger.LogError("Update failed: " + error);
            }

            // These calls sit outside the try, so a failure above cannot stop them from running.
            GamepadCapture.Maintain();
            VirtualKeys.Tick();
        }

        private void FixedUpdate()
        {
            // Virtual keys also get a hook on the physics step, alongside the Tick call in Update.
            VirtualKeys.OnFixedUpdate();
        }

        private void OnGUI()
        {
            // Also guards against a null entry, since Settings.Enabled is only assigned inside
            // BindConfig.
            if (Settings.Enabled == null || !Settings.Enabled.Value)
            {
                return;
            }

            // A lower depth puts these windows in front of OnGUI windows that use a higher depth.
            UnityEngine.GUI.depth = -2000;
            bool drawing = OnScreenKeyboard.IsOpen || ComboEditor.IsOpen || Recorder.Active
                || ControllerCursor.Active;
            // When nothing is drawn and no toast is queued, Ui.Begin and Ui.End are skipped
            // entirely.
            if (!drawing && !Ui.HasToasts)
            {
                return;
            }

            Ui.Begin(Settings.UiScale.Value);
            try
            {
                // Items drawn later sit on top, so the keyboard and then the toasts end up above
                // the editor and cursor.
                ControllerCursor.Draw();
                ComboEditor.Draw();
                Recorder.Draw();
                OnScreenKeyboard.Draw();
                Ui.DrawToasts();

                var current = UnityEngine.Event.current;
                if (current != null && current.isMouse && (OnScreenKeyboard.IsOpen || ComboEditor.IsOpen))
                {
                    // Keep stray clicks from falling through our own windows to the game.
                    current.Use();
                }
            }
            catch (Exception error)
            {
                // Errors are logged only while an overlay is open. Failures while only toasts are
                // showing are not logged.
                if (drawing)
                {
                    Logger.LogError("Drawing failed: " + error);
                }
            }
            finally
            {
                // The finally block pairs every Ui.Begin with Ui.End, even after an exception.
                Ui.End();
            }
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            // Releases held keys and cursor buttons as soon as focus is lost, without waiting for
            // the next Update.
            if (!hasFocus)
            {
                ComboEngine.ReleaseHeld(false);
                ControllerCursor.ReleaseButtons();
            }
        }

        /// <summary>True while the controller is the most recently used input device.</summary>
        internal bool PadPreferred
        {
            // Ties go to the pad: with both times at 5.0, this returns true.
            get { return lastPadTime >= 0f && lastPadTime >= lastKeyboardMouseTime; }
        }

        private void TrackActivity()
        {
            float now = UnityEngine.Time.unscaledTime;
            if (Pad.AnyActivity)
            {
                lastPadTime = now;
            }
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            // Any key press, not just a held key, counts as keyboard use.
            if (keyboard != null && keyboard.anyKey.wasPressedThisFrame)
            {
                lastKeyboardMouseTime = now;
            }
            var mouse = UnityEngine.InputSystem.Mouse.current;
            // Mouse input is ignored while the controller cursor is active. Movement counts only
            // when the squared delta is over 25, which is more than 5 pixels in one frame, so
            // small jitter is ignored.
            if (mouse != null && !ControllerCursor.Active &&
                (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame
                 || mouse.delta.ReadValue().sqrMagnitude > 25f))
            {
                lastKeyboardMouseTime = now;
            }
        }

        /// <summary>True while a menu/inventory/text box is open, or no player is in the world.</summary>
        private static bool IsMenuContext()
        {
            // Any exception from these game checks returns false, which treats the situation as
            // gameplay.
            try
            {
                if (ConfigManagerBridge.IsOpen)
                {
                    return true;
                }
                // No local player, for example on the main menu, counts as a menu.
                if (Player.m_localPlayer == null)
                {
                    return true;
                }
                if (global::Menu.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible()
                    || TextInput.IsVisible() || global::Console.IsVisible()
                    || (Chat.instance != null && Chat.instance.HasFocus())
                    || Minimap.IsOpen() || Hud.IsPieceSelectionVisible() || ZInput.VirtualKeyboardOpen)
                {
                    return true;
                }
                // Also counts as a menu when the UI's selected object has a TextMeshPro input
                // field that has focus.
                var selected = UnityEngine.EventSystems.EventSystem.current != null
                    ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject
                    : null;
                if (selected != null)
                {
                    var field = selected.GetComponent<TMPro.TMP_InputField>();
                    if (field != null && field.isFocused)
                    {
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
            return false;
        }
    }
}
