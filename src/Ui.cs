/*
 * Draws immediate-mode GUI in a virtual space that is 1080 units tall, with panels, text,
 * controller button glyphs, combos, legends and toasts. Begin derives Scale from the screen height
 * and user scale, sets GUI.matrix so callers draw in virtual units bounded by VW and VH, and looks
 * for the custom font. End must follow to restore the matrix. Every colour passes through Fade, so
 * Alpha dims whatever is drawn. Text styles are cached per size, anchor and bold, and the cache is
 * cleared once the font turns up.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ControllerChords
{
    /// <summary>
    /// Immediate-mode GUI drawing in virtual (1080-line) space.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Pixels per virtual unit, set by Begin.
        /// </summary>
        public static float Scale = 1f;
        /// <summary>
        /// VW and VH are the screen size in virtual units. For example, 2560×1440 at user scale 1
        /// gives Scale 1.333, so VW is 1920 and VH is 1080.
        /// </summary>
        public static float VW = 1920f;
        public static float VH = 1080f;
        /// <summary>
        /// Multiplier applied by Fade to every drawn colour's alpha. Begin and End reset it to 1,
        /// and DrawToasts changes it temporarily.
        /// </summary>
        public static float Alpha = 1f;

        public static readonly Color Amber = new Color(0.96f, 0.68f, 0.24f, 1f);
        public static readonly Color AmberDark = new Color(0.55f, 0.38f, 0.12f, 1f);
        public static readonly Color PanelFill = new Color(0.075f, 0.068f, 0.06f, 0.97f);
        public static readonly Color PanelEdge = new Color(0.58f, 0.44f, 0.22f, 0.85f);
        public static readonly Color KeyFill = new Color(0.20f, 0.185f, 0.165f, 1f);
        public static readonly Color KeySpecial = new Color(0.14f, 0.13f, 0.12f, 1f);
        public static readonly Color KeyGreen = new Color(0.17f, 0.42f, 0.20f, 1f);
        public static readonly Color TextLight = new Color(0.94f, 0.91f, 0.86f, 1f);
        public static readonly Color TextDim = new Color(0.66f, 0.62f, 0.56f, 1f);
        public static readonly Color TextDark = new Color(0.10f, 0.075f, 0.04f, 1f);
        public static readonly Color Warn = new Color(0.95f, 0.42f, 0.32f, 1f);
        public static readonly Color Good = new Color(0.45f, 0.82f, 0.40f, 1f);

        // Xbox face buttons, as on official icons.
        private static readonly Color GlyphA = new Color(0.33f, 0.72f, 0.22f, 1f);
        private static readonly Color GlyphB = new Color(0.86f, 0.24f, 0.20f, 1f);
        private static readonly Color GlyphX = new Color(0.20f, 0.48f, 0.92f, 1f);
        private static readonly Color GlyphY = new Color(0.96f, 0.76f, 0.14f, 1f);
        private static readonly Color GlyphGrey = new Color(0.30f, 0.30f, 0.32f, 1f);

        /// <summary>
        /// Custom font, null until FindFont locates one.
        /// </summary>
        private static Font font;
        /// <summary>
        /// Unscaled time before which FindFont will not scan again.
        /// </summary>
        private static float nextFontSearch;
        private static readonly Dictionary<int, GUIStyle> Styles = new Dictionary<int, GUIStyle>();
        /// <summary>
        /// A single GUIContent shared by Text, WrappedText and Measure, which overwrite its text on
        /// each call.
        /// </summary>
        private static readonly GUIContent Content = new GUIContent();

        /// <summary>
        /// This count can include expired toasts until DrawToasts removes them.
        /// </summary>
        public static bool HasToasts => Toasts.Count > 0;

        public static void Begin(float userScale)
        {
            // User scale is clamped to 0.5–2 and the result never drops below 0.4. For example, a
            // 360-pixel-high screen at user scale 0.5 gives 0.167, which becomes 0.4.
            Scale = Mathf.Max(0.4f, Screen.height / 1080f * Mathf.Clamp(userScale, 0.5f, 2f));
            VW = Screen.width / Scale;
            VH = Screen.height / Scale;
            // Scales all later GUI coordinates, so callers work in virtual units until End resets
            // the matrix.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(Scale, Scale, 1f));
            Alpha = 1f;
            FindFont();
        }

        public static void End()
        {
            // Restores identity so other OnGUI code is not scaled or tinted.
            GUI.matrix = Matrix4x4.identity;
            GUI.color = Color.white;
            Alpha = 1f;
        }

        private static void FindFont()
        {
            // Once a font is found no further scans happen. Until then a scan runs at most once
            // every 10 seconds of unscaled time.
            if (font != null || Time.unscaledTime < nextFontSearch) return;
            nextFontSearch = Time.unscaledTime + 10f;
            Font[] all = Resources.FindObjectsOfTypeAll<Font>();
            Font fallback = null;
            for (int i = 0; i < all.Length; i++)
            {
                string name = all[i].name;
                // A bold match wins at once. A regular match is only kept as a fallback.
                if (name == "AveriaSerifLibre-Bold") { font = all[i]; break; }
                if (name == "AveriaSerifLibre-Regular") fallback = all[i];
            }
            if (font == null) font = fallback;
            // Styles built before the font was found lack it, because Style assigns the font only
            // at creation, so they are dropped and rebuilt.
            if (font != null) Styles.Clear();
        }

        public static Color Fade(Color color)
        {
            // For example, PanelFill's alpha of 0.97 at Alpha 0.5 becomes 0.485.
            color.a *= Alpha;
            return color;
        }

        public static void Fill(Rect rect, Color color, float radius = 0f)
        {
            // Drawing happens only on Repaint, so calling this during layout or input passes is
            // harmless.
            if (Event.current.type != EventType.Repaint) return;
            // A border width of 0 fills the whole rect, and radius rounds the corners.
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f,
                Fade(color), 0f, radius);
        }

        public static void Outline(Rect rect, Color color, float width, float radius = 0f)
        {
            if (Event.current.type != EventType.Repaint) return;
            // A nonzero border width draws only a ring of that thickness.
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f,
                Fade(color), width, radius);
        }

        public static void Panel(Rect rect)
        {
            // Drop shadow offset 4 right and 6 down, drawn first so the panel covers all but its
            // edge.
            Fill(new Rect(rect.x + 4f, rect.y + 6f, rect.width, rect.height),
                new Color(0f, 0f, 0f, 0.45f), 16f);
            Fill(rect, PanelFill, 14f);
            Outline(rect, PanelEdge, 2f, 14f);
        }

        public static GUIStyle Style(int size, TextAnchor anchor, bool bold = false)
        {
            // Packs size above bit 8, anchor in bits 1 and up, and bold in bit 0. For example,
            // size 24, MiddleCenter (4), bold gives 6144 | 8 | 1 = 6153.
            int key = (size << 8) | ((int)anchor << 1) | (bold ? 1 : 0);
            if (Styles.TryGetValue(key, out GUIStyle style))
                return style;
            style = new GUIStyle(GUI.skin.label)
            {
                fontSize = size, alignment = anchor,
                fontStyle = bold && font == null ? FontStyle.Bold : FontStyle.Normal,
                richText = false, wordWrap = false, clipping = TextClipping.Overflow,
                padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0)
            };
            if (font != null) style.font = font;
            Styles[key] = style;
            return style;
        }

        public static void Text(Rect rect, string text, int size, Color color,
            TextAnchor anchor = TextAnchor.MiddleLeft, bool bold = false)
        {
            GUIStyle style = Style(size, anchor, bold);
            // The cached style is shared, so its colour is set again on every call.
            style.normal.textColor = Fade(color);
            Content.text = text;
            GUI.Label(rect, Content, style);
        }

        public static void WrappedText(Rect rect, string text, int size, Color color)
        {
            GUIStyle style = Style(size, TextAnchor.UpperLeft);
            // Word wrap is switched on only for this label and then turned off, because the same
            // cached style serves unwrapped Text calls.
            style.wordWrap = true;
            style.normal.textColor = Fade(color);
            Content.text = text;
            GUI.Label(rect, Content, style);
            style.wordWrap = false;
        }

        public static float Measure(string text, int size)
        {
            Content.text = text ?? string.Empty;
            // Width in virtual units, using the non-bold MiddleLeft style at that size.
            return Style(size, TextAnchor.MiddleLeft).CalcSize(Content).x;
        }

        public static bool Clicked(Rect rect)
        {
            // An invisible button over the rect, true on the event in which it is clicked.
            return GUI.Button(rect, GUIContent.none, GUIStyle.none);
        }

        /// <summary>Width of a glyph: A, B, X, Y or a D-pad arrow, drawn on a round chip.</summary>
        public static float GlyphWidth(PadButton button, float height)
        {
            // For example, at height 40 a face button is 40 wide, a D-pad arrow 62 and any other
            // button 70.
            switch (button)
            {
                case PadButton.A:
                case PadButton.B:
                case PadButton.X:
                case PadButton.Y:
                    return height;
                case PadButton.DPadUp:
                case PadButton.DPadDown:
                case PadButton.DPadLeft:
                case PadButton.DPadRight:
                    return height * 1.55f;
                default:
                    return height * 1.75f;
            }
        }

        public static float Glyph(float x, float y, float height, PadButton button)
        {
            float width = GlyphWidth(button, height);
            Rect rect = new Rect(x, y, width, height);
            Color fill;
            switch (button)
            {
                case PadButton.A: fill = GlyphA; break;
                case PadButton.B: fill = GlyphB; break;
                case PadButton.X: fill = GlyphX; break;
                case PadButton.Y: fill = GlyphY; break;
                default: fill = GlyphGrey; break;
            }
            // A radius of half the height fully rounds the ends, giving a circle for square chips
            // and a pill for wider ones.
            Fill(rect, fill, height * 0.5f);
            Outline(rect, new Color(1f, 1f, 1f, 0.18f), 1.5f, height * 0.5f);
            // Dark text keeps the label readable on the yellow Y fill.
            Color textColor = button == PadButton.Y ? TextDark : Color.white;
            // At height 40, wide chips get size 18 (0.46×40 rounded) and round chips size 23.
            Text(rect, GlyphLabel(button), Mathf.RoundToInt(height * (width > height ? 0.46f : 0.58f)),
                textColor, TextAnchor.MiddleCenter, true);
            return width;
        }

        private static string GlyphLabel(PadButton button)
        {
            switch (button)
            {
                case PadButton.DPadUp: return "▲";
                case PadButton.DPadDown: return "▼";
                case PadButton.DPadLeft: return "◄";
                case PadButton.DPadRight: return "►";
                // Other buttons take their label from Pad.Name.
                default: return Pad.Name(button);
            }
        }

        /// <summary>A combo: glyphs joined with + signs. Returns the width drawn.</summary>
        public static float Combo(float x, float y, float height, PadButton[] buttons)
        {
            float start = x;
            if (buttons == null || buttons.Length == 0)
                return 0f;
            for (int i = 0; i < buttons.Length; i++)
            {
                // Each plus sign takes a 0.7×height slot before every glyph but the first.
                if (i > 0)
                {
                    Text(new Rect(x, y, height * 0.7f, height), "+",
                        Mathf.RoundToInt(height * 0.6f), TextDim, TextAnchor.MiddleCenter);
                    x += height * 0.7f;
                }
                x += Glyph(x, y, height, buttons[i]);
            }
            // Total advance. For example, A + DPadUp at height 40 is 40 + 28 + 62 = 130, which is
            // what ComboWidth returns.
            return x - start;
        }

        public static float ComboWidth(PadButton[] buttons, float height)
        {
            if (buttons == null || buttons.Length == 0)
                return 0f;
            float width = 0f;
            for (int i = 0; i < buttons.Length; i++)
                width += GlyphWidth(buttons[i], height) + (i > 0 ? height * 0.7f : 0f);
            return width;
        }

        /// <summary>A legend entry: the combo's glyphs followed by its meaning.
        /// Returns the x position after the entry.</summary>
        public static float Legend(float x, float y, float height, string label, params PadButton[] buttons)
        {
            for (int i = 0; i < buttons.Length; i++)
                x += Glyph(x, y, height, buttons[i]) + 4f;
            x += 4f;
            int size = Mathf.RoundToInt(height * 0.62f);
            float width = Measure(label, size);
            Text(new Rect(x, y, width + 4f, height), label, size, TextLight);
            // The trailing 22 units let callers chain entries by passing the return value back in
            // as x.
            return x + width + 22f;
        }

        public static float LegendWidth(float height, string label, params PadButton[] buttons)
        {
            float width = 0f;
            for (int i = 0; i < buttons.Length; i++)
                width += GlyphWidth(buttons[i], height) + 4f;
            // Equals Legend's return minus its starting x. For example, one A glyph at height 30
            // gives 30 + 4 + 4 + label width + 22.
            return width + 4f + Measure(label, Mathf.RoundToInt(height * 0.62f)) + 22f;
        }

        // Toasts ------------------------------------------------------------

        private struct ToastItem
        {
            public string Text;
            /// <summary>
            /// Unscaled time at which the toast expires.
            /// </summary>
            public float Until;
        }

        private static readonly List<ToastItem> Toasts = new List<ToastItem>();

        public static void Toast(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Re-toasting the same text restarts its timer and moves it to the bottom instead of
            // duplicating it.
            for (int i = Toasts.Count - 1; i >= 0; i--)
                if (Toasts[i].Text == text) Toasts.RemoveAt(i);
            Toasts.Add(new ToastItem { Text = text, Until = Time.unscaledTime + 2.6f });
            // At most four toasts are kept, and the oldest is dropped first.
            if (Toasts.Count > 4) Toasts.RemoveAt(0);
        }

        public static void DrawToasts()
        {
            float now = Time.unscaledTime;
            // Expiry is applied only here, at draw time.
            Toasts.RemoveAll(t => t.Until < now);
            // Toasts stack downward from y 70 every 54 units, each 46 high with an 8-unit gap.
            float y = 70f;
            for (int i = 0; i < Toasts.Count; i++)
            {
                ToastItem toast = Toasts[i];
                // Opaque until the last 0.35 seconds, then it fades linearly. With 0.175 seconds
                // left, alpha is 0.5.
                float a = Mathf.Clamp01((toast.Until - now) / 0.35f);
                float width = Measure(toast.Text, 24) + 48f;
                // Centred with VW, so this is only correct after Begin.
                Rect rect = new Rect((VW - width) * 0.5f, y, width, 46f);
                // Alpha is saved and restored so the toast fade does not leak into later drawing.
                float saved = Alpha;
                Alpha = a;
                Fill(rect, new Color(0.06f, 0.055f, 0.05f, 0.92f), 23f);
                Outline(rect, PanelEdge, 1.5f, 23f);
                Text(rect, toast.Text, 24, TextLight, TextAnchor.MiddleCenter);
                Alpha = saved;
                y += 54f;
            }
        }
    }
}
