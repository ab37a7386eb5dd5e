/*
 * Shows a title, a scrolling body and a centered row of Copy, Continue and optional Re-roll
 * buttons, and pauses the game while open. However the window closes, PreClose removes
 * linkedLetter from the letter stack when one was given. When truncated is set, a coloured note
 * sits between the body and the buttons, and the body area shrinks to make room.
 */
using System;
using RimWorld;
using UnityEngine;
using Verse;

namespace FictionPrimer
{
    // Scrollable rich-text viewer for a generated passage.
    public class Dialog_Primer : Window
    {
        private readonly string title;
        private readonly string body;
        private readonly Action onRegenerate;
        private readonly Letter linkedLetter;    // when set, dismissing this window removes the paired letter from the stack
        private readonly bool truncated;         // when true, render a footer note
        private Vector2 scrollPos;

        private const float TitleHeight = 42f;
        private const float ButtonHeight = 36f;
        private const float ButtonWidth = 160f;
        private const float ButtonGap = 12f;
        private const float Padding = 12f;
        private const float TruncationFooterHeight = 22f;

        public Dialog_Primer(string title, string body, Action onRegenerate = null, Letter linkedLetter = null, bool truncated = false)
        {
            // Null title and body are replaced here, so later drawing and measuring need no null
            // checks.
            this.title = title ?? "Primer";
            this.body = body ?? "";
            this.onRegenerate = onRegenerate;
            this.linkedLetter = linkedLetter;
            this.truncated = truncated;
            forcePause = true;
            absorbInputAroundWindow = true;
            closeOnAccept = false;        // Continue button handles closing
            closeOnCancel = true;         // Esc/X also dismiss the linked letter via PreClose below
            doCloseX = true;
            doCloseButton = false;
            preventCameraMotion = true;
            draggable = false;
        }

        /// <summary>
        /// Runs for Continue, Re-roll, Esc and the close X alike, since all of them close the
        /// window.
        /// </summary>
        public override void PreClose()
        {
            base.PreClose();
            if (linkedLetter != null)
            {
                Find.LetterStack?.RemoveLetter(linkedLetter);
            }
        }

        public override Vector2 InitialSize => new Vector2(820f, 660f);

        public override void DoWindowContents(Rect inRect)
        {
            // Store original text state
            GameFont originalFont = Text.Font;
            TextAnchor originalAnchor = Text.Anchor;

            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;
            Rect titleRect = new Rect(0f, 0f, inRect.width, TitleHeight);
            Text.Font = GameFont.Medium;
            Widgets.Label(titleRect, title);
            Text.Font = GameFont.Small;

            // Leaves the 42-pixel title plus 12 pixels of gap above the body.
            float bodyTop = TitleHeight + Padding;
            float bodyBottomReserve = truncated ? TruncationFooterHeight + Padding : 0f;
            // With an inRect height of 620 and a truncated passage, the body area is 620 - 54 - 36
            // - 34 - 12 = 484 tall.
            Rect outer = new Rect(0f, bodyTop, inRect.width, inRect.height - bodyTop - ButtonHeight - bodyBottomReserve - Padding);

            float bodyMeasureWidth = outer.width - 20f;
            // Measured at Small, the font the body is drawn in; the view is 20 narrower than the
            // outer rect.
            float bodyHeight = Text.CalcHeight(body, bodyMeasureWidth);
            Rect view = new Rect(0f, 0f, bodyMeasureWidth, bodyHeight);

            Widgets.BeginScrollView(outer, ref scrollPos, view);
            Widgets.Label(view, body);
            Widgets.EndScrollView();

            if (truncated)
            {
                DrawTruncationFooter(inRect);
            }

            DrawButtons(inRect);

            // Restore original text state
            Text.Font = originalFont;
            Text.Anchor = originalAnchor;
        }

        private void DrawTruncationFooter(Rect inRect)
        {
            // The note sits 6 above the buttons: at height 620 its top is 620 - 36 - 22 - 6 = 556.
            float footerTop = inRect.height - ButtonHeight - TruncationFooterHeight - 6f;
            Rect footer = new Rect(0f, footerTop, inRect.width, TruncationFooterHeight);

            Color prevColor = GUI.color;
            TextAnchor prevAnchor = Text.Anchor;
            GUI.color = new Color(0.85f, 0.65f, 0.45f);
            Text.Anchor = TextAnchor.MiddleCenter;
            Widgets.Label(footer, "Generation hit the token limit. Raise Max tokens in Mod Settings and re-roll for the full passage.");
            GUI.color = prevColor;
            Text.Anchor = prevAnchor;
        }

        private void DrawButtons(Rect inRect)
        {
            bool hasRegen = (onRegenerate != null);
            // Three buttons take 3 * 160 + 2 * 12 = 504; at a width of 788 the row starts at x =
            // 142.
            int count = hasRegen ? 3 : 2;
            float totalW = ButtonWidth * count + ButtonGap * (count - 1);
            float x = (inRect.width - totalW) / 2f;
            float y = inRect.height - ButtonHeight;

            // Clipboard copy for anyone who wants to share the passage.
            if (Widgets.ButtonText(new Rect(x, y, ButtonWidth, ButtonHeight), "Copy"))
            {
                // Copies the body as given, including any rich-text tags.
                GUIUtility.systemCopyBuffer = body;
                Messages.Message("Fiction Primer: copied to clipboard.",
                                  MessageTypeDefOf.NeutralEvent, historical: false);
            }
            x += ButtonWidth + ButtonGap;

            if (Widgets.ButtonText(new Rect(x, y, ButtonWidth, ButtonHeight), "Continue"))
            {
                Close();
            }
            x += ButtonWidth + ButtonGap;

            if (hasRegen && Widgets.ButtonText(new Rect(x, y, ButtonWidth, ButtonHeight), "Re-roll"))
            {
                // Close is requested before the callback runs, so linkedLetter is removed before
                // the regeneration starts.
                Close();
                onRegenerate();
            }
        }
    }
}
