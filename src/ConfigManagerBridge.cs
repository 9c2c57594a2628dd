/*
 * Finds the first loaded plugin whose instance has a public, readable and writable bool property
 * named DisplayingWindow, and reads or writes that property through reflection. Scan runs lazily
 * from every public member, retries at most once every five seconds of unscaled time while nothing
 * is found, and keeps the first match for the rest of the session. IsOpen caches its answer for
 * the current frame, and SetOpen clears that cache so a read after a write sees the new value.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace ControllerChords
{
    // Optional bridge to a loaded configuration manager plugin's own window, found through its public
    // DisplayingWindow property. If no such plugin is loaded, Found is false.
    internal static class ConfigManagerBridge
    {
        private static object instance;
        private static PropertyInfo displayingWindow;
        private static float nextScan;
        private static int cachedFrame = -1;
        private static bool cachedOpen;

        public static bool Found { get { Scan(); return instance != null; } }
        public static string Name { get; private set; }
        public static bool IsOpen
        {
            get
            {
                if (cachedFrame == Time.frameCount) return cachedOpen;
                cachedFrame = Time.frameCount;
                cachedOpen = false;
                Scan();
                if (instance == null) return false;
                // A getter that throws is reported as closed, and that result stays cached for the
                // rest of the frame.
                try { cachedOpen = (bool)displayingWindow.GetValue(instance, null); }
                catch { cachedOpen = false; }
                return cachedOpen;
            }
        }

        public static void SetOpen(bool open)
        {
            Scan();
            if (instance == null) return;
            try { displayingWindow.SetValue(instance, open, null); cachedFrame = -1; }
            catch (Exception e) { ControllerChordsPlugin.Log.LogWarning("Could not toggle " + Name + ": " + e.Message); }
        }

        private static void Scan()
        {
            if (instance != null || Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 5f;
            foreach (var pair in Chainloader.PluginInfos)
            {
                BaseUnityPlugin p = pair.Value != null ? pair.Value.Instance : null;
                if (p == null) continue;
                var prop = p.GetType().GetProperty("DisplayingWindow", BindingFlags.Public | BindingFlags.Instance);
                if (prop == null || prop.PropertyType != typeof(bool) || !prop.CanRead || !prop.CanWrite) continue;
                instance = p; displayingWindow = prop; Name = pair.Value.Metadata.Name; return;
            }
        }
    }
}
