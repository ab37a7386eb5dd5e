// Stand-in for the game's immediate-mode GUI: nothing is drawn. Each label, button and field
// is written as a line to Widgets.Transcript, and a button reports a click when the host has
// named its label through Widgets.Click, so a host or a test can read and press a window.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Verse
{
    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
        public static float LineHeight => Font == GameFont.Tiny ? 16f : Font == GameFont.Small ? 22f : 28f;

        /// <summary>Height of wrapped text, at a fixed width of 7 pixels a character.</summary>
        public static float CalcHeight(string text, float width)
        {
            // Assumes 7 pixels a character for every font, unlike the game, which measures the
            // text with the current font.
            int perLine = Math.Max(1, (int)(width / 7f));
            int lines = 0;
            foreach (var para in (text ?? "").Split('\n')) lines += Math.Max(1, (para.Length + perLine - 1) / perLine);
            return lines * LineHeight;
        }
    }

    public static class Widgets
    {
        public static readonly List<string> Transcript = new List<string>();
        private static readonly HashSet<string> pendingClicks = new HashSet<string>();
        private static readonly Dictionary<string, string> pendingTyping = new Dictionary<string, string>();
        public static readonly Color WindowBGFillColor = new Color(0.13f, 0.14f, 0.16f);

        /// <summary>The next button drawn with this label reports a click.</summary>
        public static void Click(string label) => pendingClicks.Add(label);
        /// <summary>The next text field drawn holding oldText returns newText instead.</summary>
        public static void Type(string oldText, string newText) => pendingTyping[oldText ?? ""] = newText;
        public static void Record(string line) => Transcript.Add(line);

        internal static bool Pressed(string label)
        {
            Record("[" + label + "]");
            return pendingClicks.Remove(label);
        }

        internal static string Typed(string text)
        {
            Record("<" + text + ">");
            if (!pendingTyping.TryGetValue(text ?? "", out var typed)) return text;
            pendingTyping.Remove(text ?? "");
            return typed;
        }

        public static void Label(Rect rect, string label) => Record(label);
        /// <summary>
        /// Reports a click only when the host has queued this label with Widgets.Click; the game's
        /// button reports a mouse press inside rect instead.
        /// </summary>
        public static bool ButtonText(Rect rect, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true) => Pressed(label);
        /// <summary>Numbered in drawing order within a window, so the host can click "area N".</summary>
        public static bool ButtonInvisible(Rect butRect, bool doMouseoverSound = true) => Pressed("area " + invisibleButtons++);
        internal static int invisibleButtons;
        public static string TextArea(Rect rect, string text, bool readOnly = false) => Typed(text);
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true) { }
        public static void EndScrollView() { }
        public static void DrawHighlight(Rect rect) { }
        public static void DrawMenuSection(Rect rect) { }
    }

    public static class TooltipHandler
    {
        /// <summary>
        /// Does nothing, unlike the game, which shows the tip while the mouse is over rect.
        /// </summary>
        public static void TipRegion(Rect rect, string tip) { }
    }

    public static class Mouse
    {
        /// <summary>
        /// Always false, unlike the game, where this is true while the mouse is over rect.
        /// </summary>
        public static bool IsOver(Rect rect) => false;
    }

    public class TabRecord
    {
        public string label;
        public Action clickedAction;
        public bool selected;
        public TabRecord(string label, Action clickedAction, bool selected) { this.label = label; this.clickedAction = clickedAction; this.selected = selected; }
    }

    public static class TabDrawer
    {
        public static TabRecord DrawTabs(Rect baseRect, List<TabRecord> tabs)
        {
            foreach (var t in tabs)
                if (Widgets.Pressed((t.selected ? "*" : "") + t.label)) { t.clickedAction?.Invoke(); return t; }
            return null;
        }
    }

    public class Listing_Standard
    {
        private Rect rect;
        public float CurHeight;
        public float ColumnWidth => rect.width;
        public void Begin(Rect rect) { this.rect = rect; CurHeight = 0f; }
        public void End() { }
        public void Gap(float gapHeight = 12f) => CurHeight += gapHeight;
        public Rect GetRect(float height, float widthPct = 1f) { var r = new Rect(rect.x, rect.y + CurHeight, rect.width * widthPct, height); CurHeight += height; return r; }
        public Rect Label(string label, float maxHeight = -1f, string tooltip = null) { Widgets.Record(label); return GetRect(Text.CalcHeight(label, rect.width)); }
        public bool ButtonText(string label, string highlightTag = null, float widthPct = 1f) { GetRect(30f); return Widgets.Pressed(label); }
        public string TextEntry(string text, int lineCount = 1) { GetRect(Text.LineHeight * lineCount); return Widgets.Typed(text); }
        /// <summary>The host sets a slider by typing a number over its transcript line.</summary>
        public float Slider(float val, float min, float max)
        {
            GetRect(22f);
            string line = "slider " + val + " [" + min + ".." + max + "]";
            Widgets.Record(line);
            return float.TryParse(Widgets.Typed(line), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v)
                ? Mathf.Clamp(v, min, max) : val;
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null, float height = 0f, float labelPct = 1f)
        {
            GetRect(Text.LineHeight);
            if (Widgets.Pressed((checkOn ? "[x] " : "[ ] ") + label)) checkOn = !checkOn;
        }
    }

    public static class ColoredText
    {
        public static readonly Color NameColor = new Color(0.52f, 0.82f, 0.93f);
    }
}
