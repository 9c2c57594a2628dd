// Stand-ins for two other mods that Controller Chords works with, loaded beside it by the host:
// the climbing mod whose ClimbKey Combo 01 presses by default, and the configuration manager,
// whose window lists every loaded plugin's settings and calls the custom drawers.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

[BepInPlugin("com.rotceh.valheimclimbingmod", "Valheim Climbing Mod", "1.0.0")]
public class ClimbingMod : BaseUnityPlugin
{
    public ConfigEntry<KeyCode> ClimbKey;

    private void Awake()
    {
        ClimbKey = Config.Bind("General", "ClimbKey", KeyCode.LeftAlt, new ConfigDescription("Hold to climb."));
    }
}

[BepInPlugin("com.bepis.bepinex.configurationmanager", "Configuration Manager", "18.0.0")]
public class ConfigurationManager : BaseUnityPlugin
{
    private ConfigEntry<KeyboardShortcut> showKey;

    public bool DisplayingWindow { get; set; }

    private void Awake()
    {
        showKey = Config.Bind("General", "Show config manager", new KeyboardShortcut(KeyCode.F1), new ConfigDescription("Opens and closes this window."));
    }

    private void Update()
    {
        if (showKey.Value.IsDown())
        {
            DisplayingWindow = !DisplayingWindow;
        }
    }

    /// <summary>Every plugin's settings by section, highest Order first, the hidden ones left out.</summary>
    private void OnGUI()
    {
        if (!DisplayingWindow)
        {
            return;
        }
        GUILayout.BeginArea(new Rect(460f, 30f, 1000f, 1040f));
        GUILayout.Label("Configuration Manager");
        foreach (PluginInfo plugin in Chainloader.PluginInfos.Values.OrderBy(p => p.Metadata.Name))
        {
            var sections = plugin.Instance.Config.Values.Where(e => Tag(e, "Browsable") as bool? != false)
                .GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                GUILayout.Label(plugin.Metadata.Name + " › " + section.Key);
                foreach (ConfigEntryBase entry in section.OrderByDescending(e => Tag(e, "Order") as int? ?? 0))
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(entry.Definition.Key);
                    if (Tag(entry, "CustomDrawer") is Action<ConfigEntryBase> drawer)
                    {
                        drawer(entry);
                    }
                    else
                    {
                        string text = entry.GetSerializedValue();
                        string edited = GUILayout.TextField(text);
                        if (edited != text)
                        {
                            try { entry.SetSerializedValue(edited); }
                            catch (Exception) { }
                        }
                    }
                    GUILayout.EndHorizontal();
                }
            }
        }
        GUILayout.EndArea();
    }

    /// <summary>A field of the setting's tag objects, read by name.</summary>
    private static object Tag(ConfigEntryBase entry, string field)
    {
        return entry.Description.Tags.Select(t => t?.GetType().GetField(field)?.GetValue(t)).FirstOrDefault(v => v != null);
    }
}
