/*
 * Runs a ten-second modal that turns a controller button combo into a string for a callback. Start
 * resets all state and claims gamepad capture. Update, called each frame, waits for a clean
 * release, then tracks presses until every button is up again and builds the combo from the last
 * snapshot. Finish ends the modal on success, timeout or cancel, passing null for the last two.
 * Draw shows the prompt, the held buttons and a countdown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ControllerChords
{
    // Modal that records a controller button combo. Evaluation is deferred until every button is released.
    internal static class Recorder
    {
        public static bool Active;
        public static object Owner;
        private static string prompt;
        private static Action<string> onDone;
        /// <summary>
        /// Stage 0 waits until every button is up, 1 waits for the first press, and 2 records until
        /// every button is up again.
        /// </summary>
        private static int stage;
        private static float startTime;
        private const float Timeout = 10f;
        private static uint snapshotMask;
        private static PadButton snapshotTrigger = PadButton.None;
        /// <summary>
        /// Buttons in order of their latest press; a re-press moves a button to the end.
        /// </summary>
        private static readonly List<PadButton> PressOrder = new List<PadButton>();

        public static void Start(object owner, string title, Action<string> done)
        {
            // An unfinished recording ends with null, so its callback sees it as abandoned.
            if (Active) Finish(null);
            Active = true; Owner = owner; prompt = title; onDone = done;
            stage = 0; startTime = Time.unscaledTime;
            snapshotMask = 0; snapshotTrigger = PadButton.None; PressOrder.Clear();
            ControllerCursor.ReleaseButtons();
            GamepadCapture.Set("recorder", true);
        }
        public static void Cancel() { Finish(null); }

        public static void Update()
        {
            if (!Active) return;
            float now = Time.unscaledTime;
            if (now - startTime > Timeout) { Ui.Toast("Recording timed out"); Finish(null); return; }
            uint held = Pad.Held;
            // Besides no buttons being held, 0.1 seconds must pass, so a button still down from
            // opening the modal has to be let go before recording starts.
            if (stage == 0) { if (held == 0 && now - startTime > 0.1f) stage = 1; return; }
            // The switch to stage 2 falls through, so the first press is handled in this same
            // frame.
            if (stage == 1) { if (held == 0) return; stage = 2; }

            // Snapshot the held buttons on every new press; when several buttons land in the same frame,
            // the one with the highest trigger preference becomes the trigger.
            uint pressed = held & ~Pad.Previous;
            if (pressed != 0)
            {
                PadButton bestTrigger = PadButton.None; int bestRank = -1;
                for (int k = Pad.FirstButton; k <= Pad.LastButton; k++)
                {
                    PadButton b = (PadButton)k;
                    if ((pressed & Pad.Bit(b)) == 0) continue;
                    PressOrder.Remove(b); PressOrder.Add(b);
                    int rank = Pad.TriggerPreference(b);
                    if (rank > bestRank) { bestRank = rank; bestTrigger = b; }
                }
                // The snapshot changes only on a new press, so releasing buttons one by one keeps
                // what was held at the last press, and a button let go before that press drops
                // out. Example: hold LB, tap X, hold RB, press Y gives LB|RB|Y, without X.
                snapshotMask = held; snapshotTrigger = bestTrigger;
            }
            if (held != 0) return;

            // All buttons are now released. The other snapshot buttons, in press order, become the hold
            // buttons (at most two, keeping the latest), followed by the trigger.
            List<PadButton> buttons = new List<PadButton>();
            for (int i = 0; i < PressOrder.Count; i++)
            {
                PadButton b = PressOrder[i];
                if (b != snapshotTrigger && (snapshotMask & Pad.Bit(b)) != 0) buttons.Add(b);
            }
            while (buttons.Count > 2) buttons.RemoveAt(0);
            buttons.Add(snapshotTrigger);
            if (buttons.Count == 1 && buttons[0] == PadButton.B)
            {
                // Pressing B on its own is the cancel affordance everywhere in the modal, so keep the
                // existing "B cancels" promise instead of creating an unusable B-only hold.
                Ui.Toast("Recording cancelled"); Finish(null); return;
            }
            Finish(ButtonCombo.Format(buttons));
        }

        private static void Finish(string combo)
        {
            Active = false; Owner = null;
            // The callback is detached before it runs and capture is released first, so a callback
            // that starts a new recording is not undone.
            var cb = onDone; onDone = null;
            GamepadCapture.Set("recorder", false);
            if (cb != null)
            {
                try { cb(combo); }
                catch (Exception e) { ControllerChordsPlugin.Log.LogWarning("Saving the recorded combo failed: " + e.Message); }
            }
        }

        public static void Draw()
        {
            if (!Active) return;
            Ui.Fill(new Rect(0, 0, Ui.VW, Ui.VH), new Color(0, 0, 0, 0.5f), 0);
            var r = new Rect((Ui.VW - 700) * 0.5f, (Ui.VH - 330) * 0.5f, 700, 330);
            Ui.Panel(r);
            Ui.Text(new Rect(r.x + 30, r.y + 22, r.width - 60, 40), prompt, 28, Ui.Amber, TextAnchor.MiddleLeft, true);
            Ui.Text(new Rect(r.x + 30, r.y + 66, r.width - 60, 30),
                stage == 0 ? "Let go of all buttons…" : "Hold the button(s), press the last one, then let go.", 22, Ui.TextLight, TextAnchor.MiddleLeft, false);
            Ui.Text(new Rect(r.x + 30, r.y + 96, r.width - 60, 28), "Example: hold LB, press Y.  Up to 3 buttons.", 19, Ui.TextDim, TextAnchor.MiddleLeft, false);
            List<PadButton> pressed = new List<PadButton>();
            // Held buttons are listed in press order, then any other held ones in button order.
            for (int i = 0; i < PressOrder.Count; i++) if (Pad.IsHeld(PressOrder[i])) pressed.Add(PressOrder[i]);
            for (int k = Pad.FirstButton; k <= Pad.LastButton; k++) { PadButton b = (PadButton)k; if (Pad.IsHeld(b) && !pressed.Contains(b)) pressed.Add(b); }
            var box = new Rect(r.x + 30, r.y + 140, r.width - 60, 90);
            Ui.Fill(box, new Color(0.02f, 0.02f, 0.02f, 1), 12);
            if (pressed.Count > 0 && stage > 0)
            {
                PadButton[] arr = pressed.ToArray();
                float w = Ui.ComboWidth(arr, 56);
                Ui.Combo(box.x + (box.width - w) * 0.5f, box.y + 17, 56, arr);
            }
            else Ui.Text(box, stage == 0 ? "…" : "Waiting for buttons", 24, Ui.TextDim, TextAnchor.MiddleCenter, false);
            float frac = Mathf.Clamp01((Time.unscaledTime - startTime) / Timeout);
            var bar = new Rect(r.x + 30, r.y + 250, r.width - 60, 8);
            Ui.Fill(bar, new Color(1, 1, 1, 0.1f), 4);
            // The amber bar shrinks from full width to nothing over the ten-second timeout; after
            // 2.5 seconds frac is 0.25 and it fills three quarters.
            Ui.Fill(new Rect(bar.x, bar.y, bar.width * (1 - frac), bar.height), Ui.Amber, 4);
            Ui.Legend(r.x + 30, r.y + 276, 30, "on its own cancels", new PadButton[] { PadButton.B });
        }
    }
}
