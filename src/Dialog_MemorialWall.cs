/*
 * Collects letters from the game archive and the live letter stack, turns the four letter types it
 * recognizes into MemorialEntry cards, and keeps only the kinds whose filter chip is on, newest
 * first. Each frame, DoWindowContents first sums every card's MeasureEntry height to size the
 * scroll view, then draws each card with DrawEntry. Both paths get the header height from
 * MeasureHeader and read the shared expanded set, so their sizes stay in step. The expanded set
 * holds list indices, so the filter row and the delete confirmation clear it and reset scrolling
 * before they rebuild the list. Portrait textures are decoded lazily from base64 PNG text, cached
 * per entry, and destroyed in PreClose.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using RimWorld;
using UnityEngine;
using Verse;

namespace FictionPrimer
{
    /// <summary>
    /// Window showing every narrative moment the primer has recorded: colony start,
    /// pawn deaths, notable arrivals, and mental breaks. Filterable by category;
    /// expandable cards show the full LLM-generated prose.
    ///
    /// Bookkeeping sources:
    ///   - Archive: letters held in Find.Archive.
    ///   - LetterStack: still-open letters the player hasn't dismissed yet.
    /// Combined and deduped by reference.
    /// </summary>
    public class Dialog_MemorialWall : Window
    {
        /// <summary>
        /// BuildEntry maps each kind to one letter subclass, and IsKindEnabled maps it to one
        /// filter flag.
        /// </summary>
        private enum EntryKind { Death, Arrival, Break, Primer }

        /// <summary>
        /// Flattened snapshot of one letter, copied at refresh time, so later changes to the letter
        /// appear only after RefreshEntries builds new entries.
        /// </summary>
        private class MemorialEntry
        {
            public EntryKind Kind;
            public Letter SourceLetter;     // letters are the delete target
            public string Name;
            public string TypeLabel;
            public string Cause;
            public string Epitaph;
            /// <summary>
            /// Generated prose, else the letter's own text, else null; ResolveBodyText turns null
            /// into a placeholder prompt.
            /// </summary>
            public string Body;
            /// <summary>
            /// Base64 PNG text decoded by GetPortrait. Non-empty text makes MeasureHeader and
            /// MeasureEntry reserve thumbnail and large-portrait space.
            /// </summary>
            public string PortraitPng;
            /// <summary>
            /// Sort key for the list and the tick ResolveDate turns into a calendar date.
            /// </summary>
            public int ArrivalTick;
            /// <summary>
            /// Picks the "Re-roll prose" or "Generate prose" label. For the primer entry it is true
            /// whenever the letter has body text.
            /// </summary>
            public bool Generated;
            /// <summary>
            /// The jump button appears only when one of these targets holds a Thing.
            /// </summary>
            public LookTargets LookTargets;

            // Generate/Re-roll trigger for the expanded card. null when not applicable
            // (the primer entry).
            public Action GenerateAction;

            // Custom action for the "View in full" button. null on entries that display
            // their full body inline; non-null on the primer entry, where clicking defers
            // to PrimerGameComponent.ShowDialog.
            public Action OpenAction;
        }

        /// <summary>
        /// Rebuilt wholesale by RefreshEntries; the indices in expanded refer to positions in this
        /// list.
        /// </summary>
        private List<MemorialEntry> entries;
        /// <summary>
        /// Indices of open cards. They are only meaningful for the current list order.
        /// </summary>
        private HashSet<int> expanded = new HashSet<int>();
        private Vector2 scrollPos = Vector2.zero;
        /// <summary>
        /// Keyed by entry reference, so entries built by a later refresh decode their portrait
        /// again. A null value records a failed decode so it is not retried every frame.
        /// </summary>
        private Dictionary<MemorialEntry, Texture2D> portraitCache = new Dictionary<MemorialEntry, Texture2D>();

        // Filter state
        private bool showDeaths = true;
        private bool showArrivals = true;
        private bool showBreaks = true;
        private bool showPrimer = true;

        // Header / chrome constants.
        private const float TitleHeight = 42f;
        private const float FilterRowHeight = 32f;
        /// <summary>
        /// Height of the name/date row. It is also used as a width: the chevron column and the body
        /// text inset are both 24 wide.
        /// </summary>
        private const float HeaderTitleRow = 24f;
        private const float HeaderBottomPadding = 10f;
        private const float HeaderHorizontalPadding = 8f;
        /// <summary>
        /// Width kept clear at the right of the header text so the chevron does not overlap it.
        /// </summary>
        private const float ChevronGutter = 32f;
        private const float Padding = 12f;
        private const float ThumbnailSize = 40f;
        private const float ThumbnailGap = 8f;
        /// <summary>
        /// The expanded block is at least this tall when a portrait is present.
        /// </summary>
        private const float LargePortraitSize = 192f;
        /// <summary>
        /// Applied through a size rich-text tag in WrapForBodyFont rather than through GameFont, so
        /// the body keeps the Small font metrics at a larger size.
        /// </summary>
        private const int BodyFontSize = 14;

        /// <summary>
        /// Opens without pausing the game and can be dragged; the list is built here so the first
        /// frame already has entries.
        /// </summary>
        public Dialog_MemorialWall()
        {
            forcePause = false;
            absorbInputAroundWindow = true;
            closeOnAccept = false;
            closeOnCancel = true;
            doCloseX = true;
            doCloseButton = false;
            preventCameraMotion = false;
            draggable = true;
            // The list is a snapshot: letters that arrive while the window is open appear only
            // after a filter change or a deletion rebuilds it.
            RefreshEntries();
        }

        public override Vector2 InitialSize => new Vector2(820f, 720f);

        /// <summary>
        /// Rebuilds entries from scratch, archive first and then the letter stack. The seen set
        /// makes a letter present in both sources produce one entry.
        /// </summary>
        private void RefreshEntries()
        {
            entries = new List<MemorialEntry>();
            var seen = new HashSet<Letter>();

            // Rejects null letters, letters already taken, types BuildEntry does not recognize,
            // and kinds whose filter is off. A letter is marked seen only once accepted.
            void Add(Letter l)
            {
                if (l == null || seen.Contains(l)) return;
                var entry = BuildEntry(l);
                if (entry == null) return;
                if (!IsKindEnabled(entry.Kind)) return;
                seen.Add(l);
                entries.Add(entry);
            }

            // Archived letters.
            if (Find.Archive != null)
            {
                foreach (var archivable in Find.Archive.ArchivablesListForReading)
                {
                    // Non-letter archivables are skipped.
                    if (archivable is Letter archivedLetter)
                        Add(archivedLetter);
                }
            }

            // Still-open letters not yet dismissed by the player.
            if (Find.LetterStack?.LettersListForReading != null)
            {
                foreach (var l in Find.LetterStack.LettersListForReading)
                    Add(l);
            }

            // Sorts newest first: ticks 120, 500 and 300 come out as 500, 300, 120. List.Sort is
            // unstable, so entries with equal ticks may swap order between rebuilds.
            entries.Sort((a, b) => b.ArrivalTick.CompareTo(a.ArrivalTick));
        }

        /// <summary>
        /// Reads the chip flags; disabled kinds are left out of entries altogether rather than
        /// hidden at draw time.
        /// </summary>
        private bool IsKindEnabled(EntryKind k)
        {
            switch (k)
            {
                case EntryKind.Death: return showDeaths;
                case EntryKind.Arrival: return showArrivals;
                case EntryKind.Break: return showBreaks;
                case EntryKind.Primer: return showPrimer;
            }
            // Reached only for a value outside the four named kinds.
            return false;
        }

        /// <summary>
        /// Chooses by runtime letter type, in the order death, arrival, mental break, primer, and
        /// returns null for any other letter. Names fall back from the letter's stored name to its
        /// label to a fixed word.
        /// </summary>
        private static MemorialEntry BuildEntry(Letter l)
        {
            // Cause falls back to "Death" when no summary was stored. GenerateAction calls the
            // death service on this same letter.
            if (l is ChoiceLetter_DeathMoment dm)
            {
                return new MemorialEntry
                {
                    Kind = EntryKind.Death,
                    SourceLetter = dm,
                    Name = string.IsNullOrEmpty(dm.deceasedName)
                            ? (l.Label.NullOrEmpty() ? "Unknown" : l.Label.RawText)
                            : dm.deceasedName,
                    TypeLabel = "Death",
                    Cause = string.IsNullOrEmpty(dm.causeSummary) ? "Death" : dm.causeSummary,
                    Epitaph = dm.epitaph,
                    Body = !string.IsNullOrEmpty(dm.prose) ? dm.prose : (dm.Text.NullOrEmpty() ? null : dm.Text.RawText),
                    PortraitPng = dm.portraitPng,
                    ArrivalTick = l.arrivalTick,
                    Generated = dm.generated,
                    LookTargets = l.lookTargets,
                    GenerateAction = () => DeathMomentService.GenerateForLetter(dm)
                };
            }

            // Three newcomers named A, B and C give "A and others"; one gives "A"; none gives the
            // letter label, or "Newcomer" when that is empty. Only the first portrait is shown.
            if (l is ChoiceLetter_FirstImpression fi)
            {
                string name = (fi.newcomerNames != null && fi.newcomerNames.Count > 0)
                    ? (fi.newcomerNames.Count == 1
                        ? fi.newcomerNames[0]
                        : fi.newcomerNames[0] + " and others")
                    : (l.Label.NullOrEmpty() ? "Newcomer" : l.Label.RawText);
                return new MemorialEntry
                {
                    Kind = EntryKind.Arrival,
                    SourceLetter = fi,
                    Name = name,
                    TypeLabel = "Arrival",
                    Cause = "Arrival - " + (string.IsNullOrEmpty(fi.arrivalClass) ? "unknown" : fi.arrivalClass),
                    Epitaph = null,
                    Body = !string.IsNullOrEmpty(fi.prose) ? fi.prose : (fi.Text.NullOrEmpty() ? null : fi.Text.RawText),
                    PortraitPng = (fi.portraitPngs != null && fi.portraitPngs.Count > 0) ? fi.portraitPngs[0] : null,
                    ArrivalTick = l.arrivalTick,
                    Generated = fi.generated,
                    LookTargets = l.lookTargets,
                    GenerateAction = () => FirstImpressionService.GenerateForLetter(fi)
                };
            }

            // Cause uses breakSummary, else breakClass, else "unknown". Mental-break entries never
            // get a portrait.
            if (l is ChoiceLetter_MentalBreak mb)
            {
                return new MemorialEntry
                {
                    Kind = EntryKind.Break,
                    SourceLetter = mb,
                    Name = string.IsNullOrEmpty(mb.pawnName)
                            ? (l.Label.NullOrEmpty() ? "Unknown" : l.Label.RawText)
                            : mb.pawnName,
                    TypeLabel = "Mental break",
                    Cause = "Mental break - " + (!string.IsNullOrEmpty(mb.breakSummary) ? mb.breakSummary : (mb.breakClass ?? "unknown")),
                    Epitaph = null,
                    Body = !string.IsNullOrEmpty(mb.prose) ? mb.prose : (mb.Text.NullOrEmpty() ? null : mb.Text.RawText),
                    PortraitPng = null,
                    ArrivalTick = l.arrivalTick,
                    Generated = mb.generated,
                    LookTargets = l.lookTargets,
                    GenerateAction = () => MentalBreakService.GenerateForLetter(mb)
                };
            }

            // The body comes from the letter text only. GenerateAction is null, so no generate
            // button is drawn, and OpenAction opens the game component's own dialog instead.
            if (l is ChoiceLetter_PrimerArchive pa)
            {
                string body = pa.Text.NullOrEmpty() ? null : pa.Text.RawText;
                var primerComp = Current.Game?.GetComponent<PrimerGameComponent>();
                // Read from the game component when the entry is built, not from the letter; false
                // when no component exists.
                bool truncated = primerComp != null && primerComp.WasTruncated;
                return new MemorialEntry
                {
                    Kind = EntryKind.Primer,
                    SourceLetter = pa,
                    Name = "The opening passage",
                    TypeLabel = "Primer",
                    Cause = truncated
                        ? "Colony start  -  cut off at token limit"
                        : "Colony start",
                    Epitaph = null,
                    Body = body,
                    PortraitPng = null,
                    ArrivalTick = l.arrivalTick,
                    Generated = !string.IsNullOrEmpty(body),
                    LookTargets = l.lookTargets,
                    GenerateAction = null,
                    // "View in full" routes through PrimerGameComponent.
                    OpenAction = () =>
                    {
                        // Looked up again at click time; if the game or component is missing, the
                        // click does nothing.
                        Current.Game?.GetComponent<PrimerGameComponent>()?.ShowDialog();
                    }
                };
            }

            // Any unrecognized letter type produces no entry.
            return null;
        }

        /// <summary>
        /// Saves the font and anchor, draws the title and filter row, then either an empty-state
        /// message or the scrolling card list, and restores the saved state at the end.
        /// </summary>
        public override void DoWindowContents(Rect inRect)
        {
            // -------- Title --------
            var prevFont = Text.Font;
            var prevAnchor = Text.Anchor;

            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;
            var titleRect = new Rect(0f, 0f, inRect.width, TitleHeight);
            Text.Font = GameFont.Medium;
            // Falls back to "the rim" when the world or its info is unavailable.
            string header = "Colony chronicle - " + (Find.World?.info?.name ?? "the rim");
            int total = entries?.Count ?? 0;
            Widgets.Label(titleRect, $"{header}  ({total} entries)");
            // The title alone is Medium; everything below it is measured and drawn at Small.
            Text.Font = GameFont.Small;

            // -------- Filter row --------
            var filterRect = new Rect(0f, TitleHeight, inRect.width, FilterRowHeight);
            DrawFilterRow(filterRect);

            // -------- Body --------
            float bodyTop = TitleHeight + FilterRowHeight;
            // With an inRect height of 700, the body area starts at y 86 and is 700 - 42 - 32 - 12
            // = 614 tall.
            var outer = new Rect(0f, bodyTop + Padding, inRect.width, inRect.height - TitleHeight - FilterRowHeight - Padding);

            // Also shown when every filter chip is off, because then RefreshEntries adds nothing.
            if (entries == null || entries.Count == 0)
            {
                Text.Anchor = TextAnchor.MiddleCenter;
                Widgets.Label(outer, "No entries match the active filters yet.");
                Text.Font = prevFont;
                Text.Anchor = prevAnchor;
            }
            else
            {
                // The scroll view needs its full height before drawing, so every card is measured
                // first. outer.width - HeaderTitleRow equals view.width - 4f below, since both are
                // outer.width - 24, so measured and drawn widths agree.
                float totalHeight = 0f;
                for (int i = 0; i < entries.Count; i++)
                    totalHeight += MeasureEntry(entries[i], i, outer.width - HeaderTitleRow);

                Rect view = new Rect(0f, 0f, outer.width - 20f, totalHeight);
                Widgets.BeginScrollView(outer, ref scrollPos, view);

                // Cards are stacked at their measured heights, re-measured at the same width as in
                // the summing pass.
                float y = 0f;
                for (int i = 0; i < entries.Count; i++)
                {
                    float h = MeasureEntry(entries[i], i, view.width - 4f);
                    var r = new Rect(0f, y, view.width - 4f, h);
                    DrawEntry(r, entries[i], i);
                    y += h;
                }
                Widgets.EndScrollView();
                Text.Font = prevFont;
                Text.Anchor = prevAnchor;
            }
        }

        /// <summary>
        /// Four chips 110 wide, stepped 116 apart, at x offsets 0, 116, 232 and 348. Any toggle
        /// rebuilds the list, so open-card indices and scroll position are reset first.
        /// </summary>
        private void DrawFilterRow(Rect rect)
        {
            // Four toggle chips, left-to-right.
            float x = rect.x;
            bool changed = false;
            changed |= DrawFilterChip(new Rect(x, rect.y + 2f, 110f, rect.height - 4f), "Deaths", ref showDeaths);
            x += 116f;
            changed |= DrawFilterChip(new Rect(x, rect.y + 2f, 110f, rect.height - 4f), "Arrivals", ref showArrivals);
            x += 116f;
            changed |= DrawFilterChip(new Rect(x, rect.y + 2f, 110f, rect.height - 4f), "Breaks", ref showBreaks);
            x += 116f;
            changed |= DrawFilterChip(new Rect(x, rect.y + 2f, 110f, rect.height - 4f), "Primer", ref showPrimer);

            // The |= operator does not short-circuit, so all four chips are still drawn after one
            // reports a click.
            if (changed)
            {
                expanded.Clear();
                scrollPos = Vector2.zero;
                RefreshEntries();
            }
        }

        /// <summary>
        /// Dims the chip when it is off and restores GUI.color afterwards. It flips the flag
        /// through ref and returns true only on the frame it is clicked.
        /// </summary>
        private static bool DrawFilterChip(Rect rect, string label, ref bool state)
        {
            var prev = GUI.color;
            GUI.color = state ? Color.white : new Color(0.55f, 0.55f, 0.55f);
            bool clicked = Widgets.ButtonText(rect, (state ? "[x] " : "[ ] ") + label);
            GUI.color = prev;
            if (clicked)
            {
                state = !state;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Destroys every decoded texture; null cache values from failed decodes are skipped.
        /// </summary>
        public override void PreClose()
        {
            base.PreClose();
            foreach (var t in portraitCache.Values)
                if (t != null) UnityEngine.Object.Destroy(t);
            portraitCache.Clear();
        }

        /// <summary>
        /// Returns the cached texture, or null for a cached failure. Otherwise it decodes the
        /// base64 text and lets LoadImage resize the 2x2 starter texture to the PNG's size.
        /// Malformed base64 throws inside the try and is caught.
        /// </summary>
        private Texture2D GetPortrait(MemorialEntry e)
        {
            if (e == null || string.IsNullOrEmpty(e.PortraitPng)) return null;
            if (portraitCache.TryGetValue(e, out var cached)) return cached;

            try
            {
                byte[] bytes = Convert.FromBase64String(e.PortraitPng);
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // On a PNG LoadImage cannot read, the starter texture is destroyed and null is
                // cached.
                if (!ImageConversion.LoadImage(tex, bytes))
                {
                    UnityEngine.Object.Destroy(tex);
                    portraitCache[e] = null;
                    return null;
                }
                portraitCache[e] = tex;
                return tex;
            }
            catch (Exception ex)
            {
                Log.Warning($"[Fiction Primer] portrait decode failed: {ex.Message}");
                // Caching null stops the same bad portrait from logging a warning every frame.
                portraitCache[e] = null;
                return null;
            }
        }

        /// <summary>
        /// A collapsed card is its header plus 4. An expanded one adds the taller of portrait and
        /// text, plus 48 for gaps and the footer buttons. A 58-high header with a portrait and 120
        /// of text gives 58 + 192 + 48 = 298.
        /// </summary>
        private float MeasureEntry(MemorialEntry e, int idx, float width)
        {
            float headerH = MeasureHeader(e, width);
            if (!expanded.Contains(idx)) return headerH + 4f;

            bool hasPortrait = !string.IsNullOrEmpty(e.PortraitPng);
            // Matches the width DrawEntry gives the body: with a portrait both come to width - 228
            // (24 + 192 + 12 here; 12 + 192 + 12 + 12 there), and without one both are width - 24.
            float textW = hasPortrait
                ? width - HeaderTitleRow - LargePortraitSize - Padding
                : width - HeaderTitleRow;
            // Measures the same wrapped string DrawEntry draws, placeholder included, so the size
            // tag affects the height here too.
            string body = WrapForBodyFont(ResolveBodyText(e));
            var prev = Text.Font;
            Text.Font = GameFont.Small;
            float textH = Text.CalcHeight(body, textW);
            Text.Font = prev;

            // A short body beside a portrait still takes the full 192.
            float portraitBlockH = hasPortrait ? Mathf.Max(LargePortraitSize, textH) : textH;
            // header + gap + exp block + gap + footer button row (44 = yMax gap + button height + bottom gap).
            return headerH + portraitBlockH + 44f + 4f;
        }

        // Bodies routinely contain multi-paragraph prose; draw them at a larger size
        // than the rest of the card.
        private static string WrapForBodyFont(string text)
        {
            // Empty or null text passes through unchanged; "Hello" becomes
            // "<size=14>Hello</size>".
            if (string.IsNullOrEmpty(text)) return text;
            return $"<size={BodyFontSize}>{text}</size>";
        }

        /// <summary>
        /// Header height is the title row, plus the wrapped subtitle, plus bottom padding. With a
        /// portrait it is at least 40 + 10 = 50 so the thumbnail fits.
        /// </summary>
        private float MeasureHeader(MemorialEntry e, float width)
        {
            bool hasPortrait = !string.IsNullOrEmpty(e.PortraitPng);
            float textX = HeaderHorizontalPadding + (hasPortrait ? ThumbnailSize + HeaderHorizontalPadding : 0f);
            // At width 776 with a portrait, textX is 8 + 40 + 8 = 56 and the subtitle wraps at 776
            // - 56 - 32 = 688, the same width DrawEntry labels it with.
            float subW = width - textX - ChevronGutter;

            string sub = BuildSubtitle(e);
            var prev = Text.Font;
            Text.Font = GameFont.Small;
            float subH = Text.CalcHeight(sub, subW);
            Text.Font = prev;

            float textBlockH = HeaderTitleRow + subH + HeaderBottomPadding;
            // If the portrait is taller than the text block, give the portrait its full size.
            return hasPortrait ? Mathf.Max(textBlockH, ThumbnailSize + HeaderBottomPadding) : textBlockH;
        }

        /// <summary>
        /// Uses Cause, or TypeLabel when Cause is empty, and appends any epitaph in italics: Cause
        /// "Shot" with epitaph "Rest" gives "Shot  -  &lt;i&gt;Rest&lt;/i&gt;".
        /// </summary>
        private static string BuildSubtitle(MemorialEntry e)
        {
            string cause = string.IsNullOrEmpty(e.Cause) ? e.TypeLabel : e.Cause;
            return cause + (string.IsNullOrEmpty(e.Epitaph) ? "" : "  -  <i>" + e.Epitaph + "</i>");
        }

        /// <summary>
        /// Draws a clickable header that toggles the card's index in expanded. For open cards it
        /// also draws the prose block and a footer row of actions. The header height comes from
        /// MeasureHeader, as in MeasureEntry.
        /// </summary>
        private void DrawEntry(Rect rect, MemorialEntry e, int idx)
        {
            float headerH = MeasureHeader(e, rect.width);
            var header = new Rect(rect.x, rect.y, rect.width, headerH);

            if (Mouse.IsOver(header))
                Widgets.DrawHighlight(header);

            if (Widgets.ButtonInvisible(header))
            {
                if (expanded.Contains(idx)) expanded.Remove(idx);
                else expanded.Add(idx);
            }

            Texture2D tex = GetPortrait(e);
            // Here the layout depends on whether a texture actually decoded, not on whether
            // PortraitPng text exists.
            bool hasPortrait = tex != null;

            // Inset from the left edge when there's a portrait so the thumbnail doesn't sit
            // flush against the window border. Without a portrait the text starts at the
            // existing HeaderHorizontalPadding floor.
            float textX = header.x + HeaderHorizontalPadding
                          + (hasPortrait ? ThumbnailSize + HeaderHorizontalPadding : 0f);
            float textW = header.xMax - textX - ChevronGutter;

            if (hasPortrait)
            {
                // Center the thumbnail vertically on the header row.
                float thumbY = header.y + (headerH - ThumbnailSize) / 2f;
                // Vertically centered: a 58-high header puts the 40-pixel thumbnail 9 below the
                // header top.
                GUI.DrawTexture(
                    new Rect(header.x + HeaderHorizontalPadding, thumbY, ThumbnailSize, ThumbnailSize),
                    tex);
            }

            // Title in ColoredText.NameColor, followed by the date
            var anchor = Text.Anchor;
            // The name colour is written as a hex rich-text tag so one label can mix the coloured
            // name and the italic date.
            string nameHex = ColorUtility.ToHtmlStringRGB(ColoredText.NameColor);
            string date = ResolveDate(e);

            Text.Anchor = TextAnchor.MiddleLeft;
            Widgets.Label(new Rect(textX, header.y, textW, HeaderTitleRow),
                $"<color=#{nameHex}>{e.Name}</color>  <i>{date}</i>");

            // Cause / epitaph subtitle
            float subH = headerH - HeaderTitleRow - HeaderBottomPadding;
            // The subtitle gets whatever header height remains after the title row and bottom
            // padding.
            var subColor = GUI.color;
            GUI.color = new Color(0.75f, 0.75f, 0.75f);
            Text.Anchor = TextAnchor.UpperLeft;
            Widgets.Label(new Rect(textX, header.y + HeaderTitleRow, textW, subH),
                BuildSubtitle(e));
            GUI.color = subColor;
            Text.Anchor = anchor;

            // Expand chevron at the right
            string chevron = expanded.Contains(idx) ? "v" : ">";
            // Sits in the rightmost 24 pixels, centered vertically; "v" marks an open card and ">"
            // a closed one.
            Widgets.Label(new Rect(header.xMax - HeaderTitleRow, header.y + (headerH - HeaderTitleRow) / 2f, 16f, HeaderTitleRow), chevron);

            // Closed cards draw nothing below the header.
            if (!expanded.Contains(idx)) return;

            // Expanded prose block
            float exY = header.yMax + 4f;
            // Uses the placeholder text when the entry has no body, and Copy copies that same
            // text.
            string body = ResolveBodyText(e);

            float exTextX;
            float exTextW;
            if (hasPortrait)
            {
                GUI.DrawTexture(
                    new Rect(rect.x + Padding, exY, LargePortraitSize, LargePortraitSize),
                    tex);
                // Body text starts 12 right of the 192-pixel portrait and stops 12 short of the
                // card edge.
                exTextX = rect.x + Padding + LargePortraitSize + Padding;
                exTextW = rect.xMax - exTextX - Padding;
            }
            else
            {
                exTextX = rect.x + Padding;
                // Without a portrait the body is 24 narrower than the card, the width MeasureEntry
                // assumed.
                exTextW = rect.width - HeaderTitleRow;
            }

            string bodyDraw = WrapForBodyFont(body);
            var prev = Text.Font;
            Text.Font = GameFont.Small;
            // Recomputed with the same string, font and width as MeasureEntry, so the footer lands
            // where the card's measured height allows.
            float bodyH = Text.CalcHeight(bodyDraw, exTextW);
            var bodyRect = new Rect(exTextX, exY, exTextW, bodyH);
            Text.Anchor = TextAnchor.UpperLeft;
            Widgets.Label(bodyRect, bodyDraw);
            Text.Font = prev;
            Text.Anchor = anchor;

            // Footer buttons row. Both branches below derive their top coordinate from the
            // resolved body height (portrait or text) so the buttons land under the bigger
            // of the two blocks.
            float exBlockBottom = hasPortrait
                ? exY + Mathf.Max(LargePortraitSize, bodyH)
                : bodyRect.yMax;
            const float FooterButtonHeight = 28f;
            // Buttons are 140 wide and stepped 148 apart; each optional button advances footerX
            // only when drawn.
            float footerY = exBlockBottom + 8f;
            float footerX = rect.x + Padding;

            // Generate / Re-roll (shown only when the entry supports LLM generation).
            if (e.GenerateAction != null)
            {
                // The action runs on the letter. This entry's Body and Generated are copies and do
                // not change until the list is rebuilt.
                string label = e.Generated ? "Re-roll prose" : "Generate prose";
                if (Widgets.ButtonText(new Rect(footerX, footerY, 140f, FooterButtonHeight), label))
                    e.GenerateAction();
                footerX += 148f;
            }

            // Copy to clipboard (always available).
            if (Widgets.ButtonText(new Rect(footerX, footerY, 140f, FooterButtonHeight), "Copy"))
            {
                // Rich-text tags are stripped before copying, so "<i>Rest</i>" is copied as
                // "Rest".
                GUIUtility.systemCopyBuffer = StripRichText(body);
                Messages.Message("Entry copied to clipboard.", MessageTypeDefOf.NeutralEvent, false);
            }
            footerX += 148f;

            // View in full - for entries with a dedicated viewer window
            // (currently only the primer entry).
            if (e.OpenAction != null)
            {
                if (Widgets.ButtonText(new Rect(footerX, footerY, 140f, FooterButtonHeight), "View in full"))
                    e.OpenAction();
                footerX += 148f;
            }

            // Jump to target (only when we actually have a usable target).
            if (HasJumpTarget(e))
            {
                // The label depends only on the kind; JumpToTarget still goes to the first target
                // that holds a Thing.
                string jumpLabel = e.Kind == EntryKind.Death ? "Jump to grave" : "Jump to pawn";
                if (Widgets.ButtonText(new Rect(footerX, footerY, 140f, FooterButtonHeight), jumpLabel))
                {
                    JumpToTarget(e);
                    // The wall closes after jumping.
                    Close();
                }
                footerX += 148f;
            }

            // Delete (only for entries backed by a letter).
            if (e.SourceLetter != null && Widgets.ButtonText(new Rect(footerX, footerY, 140f, FooterButtonHeight), "Delete"))
            {
                // Copied to a local so the confirmation callback keeps the letter that was
                // clicked. Nothing is removed unless the player confirms.
                Letter letterToRemove = e.SourceLetter;
                Find.WindowStack.Add(Dialog_MessageBox.CreateConfirmation(
                    "Delete this entry from the Memorial Wall? The underlying letter will also be removed from the letter history.",
                    delegate ()
                    {
                        PrimerGameComponent.RemoveLetterCompletely(letterToRemove);
                        // Removing a letter shifts the list indices, so open cards and scroll
                        // position are reset before rebuilding.
                        expanded.Clear();
                        scrollPos = Vector2.zero;
                        RefreshEntries();
                    },
                    destructive: true));
            }
        }

        /// <summary>
        /// Body text, or the prompt to generate when the entry has none.
        /// </summary>
        private static string ResolveBodyText(MemorialEntry e)
        {
            if (!string.IsNullOrEmpty(e.Body)) return e.Body;
            return "(prose not yet generated - click Generate prose below)";
        }

        private static string StripRichText(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Deletes every run between < and >: "<color=#fff>Ann</color>" becomes "Ann".
            return Regex.Replace(s, "<[^>]+>", "");
        }

        /// <summary>
        /// Formats the arrival tick as a full date for the longitude and latitude of the first
        /// player home map, or for (0, 0) when there is none. Any exception gives "tick N" instead;
        /// tick 12345 becomes "tick 12345".
        /// </summary>
        private static string ResolveDate(MemorialEntry e)
        {
            try
            {
                Vector2 longLat = Vector2.zero;
                var map = Find.AnyPlayerHomeMap;
                if (map != null && Find.WorldGrid != null)
                    longLat = Find.WorldGrid.LongLatOf(map.Tile);

                return GenDate.DateFullStringAt(GenDate.TickGameToAbs(e.ArrivalTick), longLat);
            }
            catch
            {
                return $"tick {e.ArrivalTick}";
            }
        }

        private static bool HasJumpTarget(MemorialEntry e)
        {
            // Only targets that hold a Thing count; entries whose targets are all non-Thing show
            // no jump button.
            if (e.LookTargets?.targets == null) return false;
            foreach (var gti in e.LookTargets.targets)
                if (gti.HasThing) return true;
            return false;
        }

        /// <summary>
        /// Jumps to and selects the first Thing target only, in the same order HasJumpTarget
        /// checks.
        /// </summary>
        private static void JumpToTarget(MemorialEntry e)
        {
            if (e.LookTargets?.targets == null) return;
            foreach (var gti in e.LookTargets.targets)
            {
                if (!gti.HasThing) continue;
                CameraJumper.TryJumpAndSelect(gti);
                return;
            }
        }
    }
}
