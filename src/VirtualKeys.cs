using System.Collections.Generic;
using UnityEngine;

namespace ControllerChords
{
    /// <summary>
    /// Virtual keyboard keys, held or tapped. A key's edges become visible from the frame
    /// after it changes, and a fixed step may claim a key-down once. VirtualKeys answers
    /// both questions — being held, and being pressed this frame — whether the poller is
    /// in Update or FixedUpdate.
    /// </summary>
    internal static class VirtualKeys
    {
        private sealed class Entry
        {
            public int Holders;
            public bool Tap;
            public float TapUntil;
            public bool TapSawFixedStep;
            public bool IsDown;
            /// <summary>
            /// With these defaults Held and Down stay false until a first press becomes visible.
            /// </summary>
            public int DownFrame = int.MaxValue;
            public int UpFrame = -1;
            public float FixedClaim = -1f;
            public float ClaimDeadline;
        }

        private static readonly Dictionary<KeyCode, Entry> Entries = new Dictionary<KeyCode, Entry>();
        /// <summary>Number of tracked keys; zero when none are in play. Lets callers skip
        /// work in the common, keyless case.</summary>
        public static int Count;

        public static void Press(KeyCode key)
        {
            if (key == KeyCode.None) return;
            // Presses are counted, so the key stays held until every presser has released it.
            GetOrAdd(key).Holders++;
        }

        public static void Release(KeyCode key)
        {
            // Releasing an untracked key, or one already at zero holders, is ignored, so the count
            // never goes negative.
            if (Entries.TryGetValue(key, out Entry entry) && entry.Holders > 0)
                entry.Holders--;
        }

        public static void Tap(KeyCode key, float seconds)
        {
            if (key == KeyCode.None) return;
            Entry entry = GetOrAdd(key);
            entry.Tap = true;
            // A tap lasts at least 0.05 s.
            entry.TapUntil = Time.unscaledTime + Mathf.Max(0.05f, seconds);
            // A new tap needs a fresh fixed step to see it, even if an earlier tap was seen.
            entry.TapSawFixedStep = false;
        }

        public static void ReleaseAll()
        {
            foreach (Entry entry in Entries.Values)
            {
                entry.Holders = 0;
                entry.Tap = false;
            }
        }

        /// <summary>
        /// Once per Update: apply the tap timing rules, work out edges, and drop keys
        /// that are no longer anything.
        /// </summary>
        public static void Tick()
        {
            if (Entries.Count == 0) return;
            int frame = Time.frameCount;
            float now = Time.unscaledTime;
            // Keys to drop are collected first, since the dictionary cannot change while it is
            // being enumerated.
            Scratch.Clear();
            foreach (KeyValuePair<KeyCode, Entry> pair in Entries)
            {
                Entry entry = pair.Value;
                // A tap cannot end before its down has been visible for at least one frame.
                if (entry.Tap && now >= entry.TapUntil && frame > entry.DownFrame)
                {
                    // A tap lasts its duration and then has to be seen by a fixed step.
                    // If a game's fixed step is unusually delayed, stop waiting eventually.
                    if (entry.TapSawFixedStep || now >= entry.TapUntil + 0.25f)
                        entry.Tap = false;
                }
                bool down = entry.Holders > 0 || entry.Tap;
                if (down && !entry.IsDown)
                {
                    entry.IsDown = true;
                    entry.DownFrame = frame + 1; // become visible from the next frame
                    entry.FixedClaim = -1f;
                    // Fixed steps may claim this key-down only within 0.5 s of it.
                    entry.ClaimDeadline = now + 0.5f;
                }
                else if (!down && entry.IsDown)
                {
                    entry.IsDown = false;
                    entry.UpFrame = frame + 1;
                }
                else if (!down && frame > entry.UpFrame + 1)
                {
                    Scratch.Add(pair.Key);
                }
            }
            for (int i = 0; i < Scratch.Count; i++)
                Entries.Remove(Scratch[i]);
            Count = Entries.Count;
        }

        /// <summary>Called from FixedUpdate. Marks keys that are down and visible as seen
        /// by a fixed step.</summary>
        public static void OnFixedUpdate()
        {
            if (Entries.Count == 0) return;
            int frame = Time.frameCount;
            foreach (Entry entry in Entries.Values)
                if (entry.IsDown && frame >= entry.DownFrame)
                    entry.TapSawFixedStep = true;
        }

        /// <summary>The key is being held as far as we know, whatever method asks.</summary>
        public static bool Held(KeyCode key)
        {
            if (!Entries.TryGetValue(key, out Entry entry)) return false;
            int frame = Time.frameCount;
            // Between a change and its visible frame, the old state is reported.
            if (entry.IsDown) return frame >= entry.DownFrame;
            return frame >= entry.DownFrame && frame < entry.UpFrame;
        }

        public static bool Down(KeyCode key)
        {
            if (!Entries.TryGetValue(key, out Entry entry) || !entry.IsDown) return false;
            int frame = Time.frameCount;
            if (frame < entry.DownFrame) return false;
            if (Time.inFixedTimeStep)
            {
                // Only one fixed step may answer yes within a Time.fixedTime window.
                if (entry.FixedClaim < 0f)
                {
                    if (Time.unscaledTime > entry.ClaimDeadline) return false;
                    entry.FixedClaim = Time.fixedTime;
                }
                // Every caller within the claiming step gets true. Later steps have a different
                // fixedTime and get false.
                return entry.FixedClaim == Time.fixedTime;
            }
            // In Update a key-down is reported on exactly one frame.
            return frame == entry.DownFrame;
        }

        public static bool Up(KeyCode key)
        {
            return Entries.TryGetValue(key, out Entry entry) && !entry.IsDown
                && Time.frameCount == entry.UpFrame;
        }

        private static Entry GetOrAdd(KeyCode key)
        {
            if (!Entries.TryGetValue(key, out Entry entry))
            {
                entry = new Entry();
                Entries[key] = entry;
                // Keep Count current on add, so callers skipping work on zero notice the key
                // before the next Tick.
                Count = Entries.Count;
            }
            return entry;
        }

        private static readonly List<KeyCode> Scratch = new List<KeyCode>();
    }
}
