/*
 * Stores the add-on's options as public fields, saves and loads them through RimWorld's Scribe
 * system, and draws a three-tab settings window that edits those fields in place on every GUI
 * pass. DoWindowContents pads the window, draws the tab row and the two revert buttons, and hands
 * a trimmed rect to one tab drawer. Each tab drawer puts a Listing_Standard inside a scroll view
 * whose content height grows to fit what was drawn. The same default values are written in three
 * places: the field initializers, ExposeData and ResetToDefaults. The connection test runs on a
 * background task and reports back through testStatus and testInFlight, which the API tab reads on
 * later passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace FictionPrimer
{
    /// <summary>
    /// Combines persisted options with window-only state; only the fields named in ExposeData
    /// survive a save, while the tab, scroll, test and reveal fields reset whenever a new instance
    /// is created.
    /// </summary>
    public class FictionPrimerSettings : ModSettings
    {
        // Saved keys are camelCase and match the field names. LLMClient reads
        // directly from `settings.<field>`.

        public string apiBaseUrl = "https://api.openai.com/v1";
        /// <summary>
        /// Saved and loaded like any other field; the settings window only masks it on screen
        /// through DrawApiKeyField.
        /// </summary>
        public string apiKey = "";
        public string model = "gpt-4o-mini";
        /// <summary>
        /// The UI slider limits it to 200–8000.
        /// </summary>
        public int maxTokens = 8000;                       // hard cap on output length
        public float temperature = 0.85f;
        /// <summary>
        /// The UI slider limits it to 30–600 seconds.
        /// </summary>
        public int httpTimeoutSeconds = 120;

        public bool autoGenerate = true;

        public bool enableDeathMoments = true;
        /// <summary>
        /// The UI slider limits it to 0–15; at 0 the label reads "always".
        /// </summary>
        public int deathMomentMinDays = 1;                  // colonist must be in colony at least this long
        public bool enableDeathBurstSkip = true;
        /// <summary>
        /// The UI slider limits it to 2–10, and it is only shown while enableDeathBurstSkip is on.
        /// </summary>
        public int deathBurstThreshold = 3;                 // >= deaths within burst window

        public bool enableFirstImpressions = true;

        public bool enableMentalBreakMoments = true;
        public int mentalBreakMinDays = 1;

        // Master kill switch - no LLM generation at all while true. UI stays available.
        public bool pauseAllGeneration = false;

        // Toast notifications for "writing prose..." / "generating impression..." status.
        // Failure toasts show even if this is off.
        public bool showGenerationToasts = true;

        // Maximum LLM calls per real-world UTC day. 0 = unlimited. Protects against
        // runaway loops or pathological event spam (e.g. infinite raid waves) on
        // pay-per-request providers.
        public int dailyCallCap = 0;

        // Per-event prose toggles. Disable a single trigger while keeping the others running.
        public bool enableArrivalStranger = true;
        public bool enableArrivalRescuedBedside = true;
        public bool enableArrivalRescued = true;
        public bool enableArrivalRefugeeGroup = true;
        public bool enableArrivalDelivered = true;
        public bool enableArrivalEarned = true;
        public bool enableArrivalReunion = true;
        public bool enableArrivalChased = true;

        // Custom prompt template (advanced).
        public string systemPrompt = DefaultSystemPrompt;

        // Tone preset: default | grimdark | hopeful | pulpy | wry.
        // Appended to the system prompt.
        public string tonePreset = ToneDefault;

        // Free-form text appended to every prompt as user-written steering.
        // E.g. "emphasize one colonist's POV" or "no profanity".
        public string extraNotes = "";

        /// <summary>
        /// These key strings are what tonePreset stores and what TonePresets matches against, so
        /// renaming one changes which saved value it recognizes.
        /// </summary>
        public const string ToneDefault = "default";
        public const string ToneGrimdark = "grimdark";
        public const string ToneHopeful = "hopeful";
        public const string TonePulpy = "pulpy";
        public const string ToneWry = "wry";

        /// <summary>
        /// Used in four places: the field initializer, the ExposeData fallback, ResetToDefaults and
        /// the "Reset system prompt" button. Being const, the text is fixed at compile time.
        /// </summary>
        public const string DefaultSystemPrompt =
            "You are a writer crafting the opening passage of a Rimworld colony chronicle. " +
            "Given a scenario summary, world details, and structured information about each colonist " +
            "(name, age, gender, xenotype, traits, top skills, and backstories), write a single " +
            "character-driven prose passage of 300-450 words that dramatizes the events leading up " +
            "to the moment they begin this colony. Show their traits, skills, and backstories through " +
            "specific action, sensory detail, and small moments of dialogue or interior thought - " +
            "never list stats. Honor the scenario's premise faithfully. If colonists have unusual " +
            "xenotypes, weave that physiology into the scene naturally. Use third-person past tense. " +
            "Do not use headers, lists, or markdown - return plain prose paragraphs only. End at the " +
            "moment the colony begins.";

        // Active tab in the settings window (runtime only; not persisted).
        private SettingsTab currentTab = SettingsTab.API;

        // Scroll positions per tab, plus tracked content heights so the scroll
        // window stretches to fit the listing instead of being a fixed-height box.
        private Vector2 apiScroll;
        private Vector2 gameplayScroll;
        private Vector2 promptsTabScroll;
        private Vector2 promptScroll;
        private Vector2 notesScroll;
        /// <summary>
        /// Starting guesses for each tab's scroll content height; each draw raises them to the
        /// height actually laid out.
        /// </summary>
        private float apiContentHeight = 900f;
        private float gameplayContentHeight = 1000f;
        private float promptsContentHeight = 700f;

        // Last test-connection result, surfaced under the button.
        private string testStatus = "";
        /// <summary>
        /// volatile because the background test task clears it while the GUI thread reads it on
        /// every pass.
        /// </summary>
        private volatile bool testInFlight = false;
        /// <summary>
        /// Not saved, so every new instance starts with the key masked.
        /// </summary>
        private bool revealApiKey = false;

        /// <summary>
        /// The first entry doubles as the fallback label when tonePreset matches no key.
        /// </summary>
        private static readonly (string key, string label)[] TonePresets = new[]
        {
            (ToneDefault, "Default (let the system prompt decide)"),
            (ToneGrimdark, "Grimdark - bleak, weighty"),
            (ToneHopeful, "Hopeful - warmth amid hardship"),
            (TonePulpy, "Pulpy - cinematic adventure"),
            (ToneWry, "Wry - dryly comedic")
        };

        /// <summary>
        /// Selects which drawer DoWindowContents calls; kept in currentTab, which ExposeData does
        /// not save.
        /// </summary>
        private enum SettingsTab { API, Gameplay, Prompts }

        /// <summary>
        /// Each Look call writes the field on save and reads it on load; the third argument is the
        /// value used when the key is missing from the config file, so it must match the field
        /// initializer.
        /// </summary>
        public override void ExposeData()
        {
            // Lets the ModSettings base class run its own scribing before this class's keys.
            base.ExposeData();
            Scribe_Values.Look(ref apiBaseUrl, "apiBaseUrl", "https://api.openai.com/v1");
            Scribe_Values.Look(ref apiKey, "apiKey", "");
            Scribe_Values.Look(ref model, "model", "gpt-4o-mini");
            Scribe_Values.Look(ref maxTokens, "maxTokens", 8000);
            Scribe_Values.Look(ref temperature, "temperature", 0.85f);
            Scribe_Values.Look(ref httpTimeoutSeconds, "httpTimeoutSeconds", 120);

            Scribe_Values.Look(ref autoGenerate, "autoGenerate", true);

            Scribe_Values.Look(ref enableDeathMoments, "enableDeathMoments", true);
            Scribe_Values.Look(ref deathMomentMinDays, "deathMomentMinDays", 1);
            Scribe_Values.Look(ref enableDeathBurstSkip, "enableDeathBurstSkip", true);
            Scribe_Values.Look(ref deathBurstThreshold, "deathBurstThreshold", 3);

            Scribe_Values.Look(ref enableFirstImpressions, "enableFirstImpressions", true);
            Scribe_Values.Look(ref enableMentalBreakMoments, "enableMentalBreakMoments", true);
            Scribe_Values.Look(ref mentalBreakMinDays, "mentalBreakMinDays", 1);

            Scribe_Values.Look(ref pauseAllGeneration, "pauseAllGeneration", false);
            Scribe_Values.Look(ref showGenerationToasts, "showGenerationToasts", true);
            Scribe_Values.Look(ref dailyCallCap, "dailyCallCap", 0);

            Scribe_Values.Look(ref enableArrivalStranger, "enableArrivalStranger", true);
            Scribe_Values.Look(ref enableArrivalRescuedBedside, "enableArrivalRescuedBedside", true);
            Scribe_Values.Look(ref enableArrivalRescued, "enableArrivalRescued", true);
            Scribe_Values.Look(ref enableArrivalRefugeeGroup, "enableArrivalRefugeeGroup", true);
            Scribe_Values.Look(ref enableArrivalDelivered, "enableArrivalDelivered", true);
            Scribe_Values.Look(ref enableArrivalEarned, "enableArrivalEarned", true);
            Scribe_Values.Look(ref enableArrivalReunion, "enableArrivalReunion", true);
            Scribe_Values.Look(ref enableArrivalChased, "enableArrivalChased", true);

            Scribe_Values.Look(ref systemPrompt, "systemPrompt", DefaultSystemPrompt);
            Scribe_Values.Look(ref tonePreset, "tonePreset", ToneDefault);
            Scribe_Values.Look(ref extraNotes, "extraNotes", "");
        }

        /// <summary>
        /// Reset every field to its factory default. Pass keepApiConfig=true to preserve
        /// the LLM-config fields (baseUrl, key, model) so the user doesn't lose their API
        /// connection just because they want to fix a gameplay toggle.
        /// </summary>
        public void ResetToDefaults(bool keepApiConfig = false)
        {
            // keepApiConfig protects only these three fields; maxTokens, temperature and the HTTP
            // timeout still reset below.
            if (!keepApiConfig)
            {
                apiBaseUrl = "https://api.openai.com/v1";
                apiKey = "";
                model = "gpt-4o-mini";
            }

            // Everything from here on resets in both modes. Window-only state (tab, scroll
            // positions, test status, key reveal) is left untouched.
            maxTokens = 8000;
            temperature = 0.85f;
            httpTimeoutSeconds = 120;

            autoGenerate = true;

            enableDeathMoments = true;
            deathMomentMinDays = 1;
            enableDeathBurstSkip = true;
            deathBurstThreshold = 3;

            enableFirstImpressions = true;
            enableMentalBreakMoments = true;
            mentalBreakMinDays = 1;

            pauseAllGeneration = false;
            showGenerationToasts = true;
            dailyCallCap = 0;

            enableArrivalStranger = true;
            enableArrivalRescuedBedside = true;
            enableArrivalRescued = true;
            enableArrivalRefugeeGroup = true;
            enableArrivalDelivered = true;
            enableArrivalEarned = true;
            enableArrivalReunion = true;
            enableArrivalChased = true;

            systemPrompt = DefaultSystemPrompt;
            tonePreset = ToneDefault;
            extraNotes = "";
        }

        public void DoWindowContents(Rect inRect)
        {
            // 8 px of padding on the top, left and right; the bottom edge stays where it is.
            inRect.yMin += 8f;
            inRect.xMin += 8f;
            inRect.xMax -= 8f;

            // Tab row pinned at top.
            var tabRect = inRect;
            // Lowers the section's top edge by 32 px, leaving that strip above the menu section
            // for the tab buttons.
            tabRect.yMin += 32f;
            // Rebuilt on every pass so each tab's selected flag follows currentTab; clicking a tab
            // runs its lambda, and the new tab is drawn on the next pass.
            var tabs = new List<TabRecord>
            {
                new TabRecord("API", () => currentTab = SettingsTab.API, currentTab == SettingsTab.API),
                new TabRecord("Gameplay", () => currentTab = SettingsTab.Gameplay, currentTab == SettingsTab.Gameplay),
                new TabRecord("Prompts", () => currentTab = SettingsTab.Prompts, currentTab == SettingsTab.Prompts)
            };
            TabDrawer.DrawTabs(tabRect, tabs);
            // Draws the framed panel that the active tab's content sits inside.
            Widgets.DrawMenuSection(tabRect);

            // Content rect for the active tab (inside the menu section, with padding for the section border).
            var contentRect = tabRect.ContractedBy(12f);

            // Reserve space at the very bottom for the global revert button(s).
            var contentRectTrim = contentRect;
            // Keeps 36 px at the bottom out of the tab's area: 28 px for the revert buttons plus
            // an 8 px gap.
            contentRectTrim.yMax -= 36f;

            // Exactly one tab drawer runs per pass, each with its own scroll position and height
            // field.
            switch (currentTab)
            {
                case SettingsTab.API:
                    DrawAPITab(contentRectTrim);
                    break;
                case SettingsTab.Gameplay:
                    DrawGameplayTab(contentRectTrim);
                    break;
                case SettingsTab.Prompts:
                    DrawPromptsTab(contentRectTrim);
                    break;
            }

            // Primary revert: wipe everything, including LLM config.
            var revertAllRect = new Rect(contentRect.xMax - 200f, contentRect.yMax - 28f, 200f, 28f);
            // Sits flush with the bottom-right corner of contentRect. ButtonText is true only on
            // the click pass, and the reset waits until the confirmation dialog's callback runs.
            if (Widgets.ButtonText(revertAllRect, "Revert all to default"))
            {
                // destructive: true marks the confirm button as destructive; nothing changes if
                // the player cancels.
                Find.WindowStack.Add(Dialog_MessageBox.CreateConfirmation(
                    "Revert ALL Fiction Primer settings to their defaults?\n\n" +
                    "This wipes the API key, base URL, model, prompts, tone, gameplay toggles, " +
                    "and the daily call cap. You will need to re-enter your API key (and any other " +
                    "LLM configuration) before the mod can generate prose again.\n\n" +
                    "This does not affect already-generated prose in your save.",
                    () => ResetToDefaults(keepApiConfig: false),
                    destructive: true));
            }

            // Secondary revert: keeps API config.
            var revertGameplayRect = new Rect(revertAllRect.xMin - 8f - 200f, contentRect.yMax - 28f, 200f, 28f);
            // Placed 8 px left of the first button: its left edge is revertAllRect.xMin minus 208.
            if (Widgets.ButtonText(revertGameplayRect, "Revert (keep API key & model)"))
            {
                // Same deferred flow as above, but the callback passes keepApiConfig: true.
                Find.WindowStack.Add(Dialog_MessageBox.CreateConfirmation(
                    "Revert Fiction Primer settings to defaults, EXCEPT API config?\n\n" +
                    "Preserved: API base URL, API key, and model name.\n\n" +
                    "Reset: max tokens, temperature, HTTP timeout, all gameplay toggles, " +
                    "the daily call cap, the custom system prompt, tone preset, and extra notes.\n\n" +
                    "This does not affect already-generated prose in your save.",
                    () => ResetToDefaults(keepApiConfig: true),
                    destructive: true));
            }
        }

        // ---------------------------------------------------------------------
        // API Tab
        // ---------------------------------------------------------------------
        private void DrawAPITab(Rect inRect)
        {
            // The content is 20 px narrower than the viewport, leaving room for the vertical
            // scrollbar; its height comes from the previous pass's measurement.
            var contentRect = new Rect(0f, 0f, inRect.width - 20f, apiContentHeight);
            // Must be paired with EndScrollView at the end of the method, after listing.End().
            Widgets.BeginScrollView(inRect, ref apiScroll, contentRect);

            var listing = new Listing_Standard();
            listing.Begin(contentRect);

            listing.Label(
                "API base URL  (e.g. https://api.openai.com/v1, https://api.anthropic.com/v1, " +
                "https://openrouter.ai/api/v1, https://generativelanguage.googleapis.com/v1beta/openai)",
                tooltip: "The endpoint root. The mod appends /chat/completions. Works with any " +
                         "OpenAI-compatible chat completions provider, including Anthropic's " +
                         "OpenAI-compat endpoint at https://api.anthropic.com/v1. Trailing slashes are stripped automatically.");
            // TextEntry returns the edited text on each pass, so the assignment writes keystrokes
            // straight into the field.
            apiBaseUrl = listing.TextEntry(apiBaseUrl);

            listing.Gap(6f);
            listing.Label(
                "API key  (leave blank for local endpoints that don't require one)",
                tooltip: "Your provider's API key. Stored in the mod's config file in plain text. " +
                         "Leave blank for local endpoints (Ollama, LM Studio, vLLM) that don't require authentication.");
            // Takes the listing so the masked label or text box and its toggle button flow in the
            // same column.
            DrawApiKeyField(listing);

            listing.Gap(6f);
            listing.Label(
                "Model",
                tooltip: "Exact model identifier as your provider recognizes it. " +
                         "Examples: gpt-4o-mini (OpenAI), claude-sonnet-4-5 (Anthropic via its OpenAI-compat endpoint), " +
                         "anthropic/claude-sonnet-4.5 (OpenRouter), gemini-2.5-flash (Google), llama3.1:8b (Ollama).");
            model = listing.TextEntry(model);

            listing.Gap(6f);
            // Placed right after the URL, key and model entries, so a test can be run on what was
            // just typed.
            DrawTestConnection(listing);

            listing.Gap(8f);
            listing.Label($"Max tokens: {maxTokens}",
                tooltip: "Upper bound on output length, measured in tokens (~0.75 words each). " +
                         "The model may stop earlier. Higher = longer prose, slower, more expensive per call. " +
                         "8000 is roughly 6000 words.");
            // Slider returns a float; the cast truncates, so 4999.8 becomes 4999.
            maxTokens = (int)listing.Slider(maxTokens, 200, 8000);

            listing.Label($"Temperature: {temperature:F2}",
                tooltip: "Output randomness. 0 = deterministic (same input -> same output). " +
                         "0.7-1.0 = varied, expressive prose (recommended). >1.3 risks incoherent or off-topic text.");
            // Stored as a float with no cast; the label shows two decimals.
            temperature = listing.Slider(temperature, 0f, 2f);

            listing.Label($"HTTP timeout: {httpTimeoutSeconds} s",
                tooltip: "How long to wait for the LLM to respond before cancelling the request. " +
                         "Raise if you're hitting a slow local endpoint (Ollama on CPU, large models) or a free-tier hosted endpoint with cold starts. " +
                         "Default 120s suits most hosted providers.");
            // The same truncating cast as maxTokens, within 30–600.
            httpTimeoutSeconds = (int)listing.Slider(httpTimeoutSeconds, 30, 600);

            // 0 is the "unlimited" sentinel, so the label swaps wording rather than showing "0
            // generations".
            string capLabel = dailyCallCap == 0
                ? "Daily call cap: unlimited"
                : $"Daily call cap: {dailyCallCap} generations per UTC day";
            listing.Label(capLabel,
                tooltip: "Maximum LLM generations per real-world UTC day (resets at midnight UTC). " +
                         "Once the cap is hit, the mod silently falls back to vanilla letters until the next reset. " +
                         "Set to 0 to disable the cap. Protects against runaway costs on paid providers.");
            // With the slider starting at 0, the UI can always set the cap back to unlimited;
            // values above 200 can only come from the config file.
            dailyCallCap = (int)listing.Slider(dailyCallCap, 0, 200);

            // Track real content height so the scroll window matches what was drawn.
            apiContentHeight = Mathf.Max(apiContentHeight, listing.CurHeight + 12f);

            // The listing must end before the scroll view it was begun inside.
            listing.End();
            Widgets.EndScrollView();
        }

        // ---------------------------------------------------------------------
        // Gameplay Tab
        // ---------------------------------------------------------------------
        private void DrawGameplayTab(Rect inRect)
        {
            // Same scrollbar allowance and measured-height scheme as the API tab, with its own
            // height field.
            var contentRect = new Rect(0f, 0f, inRect.width - 20f, gameplayContentHeight);
            Widgets.BeginScrollView(inRect, ref gameplayScroll, contentRect);

            var listing = new Listing_Standard();
            listing.Begin(contentRect);

            // ----- Generation control (top of Gameplay because it overrides every other toggle) -----
            listing.CheckboxLabeled("Pause all generation  (master kill switch)", ref pauseAllGeneration,
                "Halt every LLM-driven event - colony primer, death moments, first impressions, mental breaks. " +
                "Use to play vanilla temporarily without losing any other settings. Re-rolls from letters are also blocked while this is on.");

            // The checkbox writes straight into the field by ref.
            listing.CheckboxLabeled("Show generation status toasts", ref showGenerationToasts,
                "Show the 'Fiction Primer: writing the opening passage...' / 'generating first impression...' " +
                "status messages as they fire. Failure and user-action toasts always show regardless of this setting.");

            listing.Gap(8f);

            // ----- Triggers -----
            listing.CheckboxLabeled("Auto-generate primer when starting a new game", ref autoGenerate,
                "When a new colony starts, fire the start-of-colony primer automatically. " +
                "Disable if you'd rather trigger it manually via the dev console.");

            listing.Gap(8f);

            listing.CheckboxLabeled("Enable death moments  (prepend a split-second prose passage to colonist death letters)",
                ref enableDeathMoments,
                "When a colonist dies, generate a short prose passage and prepend it to the vanilla death letter. " +
                "The cause and circumstances of the death color the prose.");

            listing.Label($"Minimum days as colonist before death moments fire: {deathMomentMinDays}  (" +
                          (deathMomentMinDays == 0 ? "always" : "skip prose for new arrivals") + ")",
                          tooltip: "Skip prose for colonists who haven't been around long enough to anchor a meaningful scene. 0 = always generate, even for someone who joined hours ago.");
            // Truncates to a whole number from 0 to 15. The label above is built before this line,
            // so it shows the value from before this pass's drag.
            deathMomentMinDays = (int)listing.Slider(deathMomentMinDays, 0f, 15f);

            listing.CheckboxLabeled("Skip death prose during burst events  (avoid spamming LLM calls during raid wipes)",
                ref enableDeathBurstSkip,
                "If too many colonists die in rapid succession, fall back to vanilla death letters for the rest. " +
                "Prevents flooding the LLM (and your wallet) during catastrophic events.");
            // Hiding the slider does not clear deathBurstThreshold; the old value is kept and
            // still saved.
            if (enableDeathBurstSkip)
            {
                listing.Label($"Burst threshold: {deathBurstThreshold} deaths within 2 game hours  (deaths after this point use vanilla letters)",
                              tooltip: "Once this many colonist deaths happen within a roughly 2-hour in-game window, subsequent deaths in that window use vanilla letters.");
                // Truncates to a whole number from 2 to 10.
                deathBurstThreshold = (int)listing.Slider(deathBurstThreshold, 2f, 10f);
            }

            listing.Gap(8f);

            listing.CheckboxLabeled("Enable first-impression vignettes  (prose passage when colonists join via wanderer, refugee, recruit, quest, or rescue)",
                ref enableFirstImpressions,
                "When a colonist joins, generate a vignette dramatizing how they arrived - the moment they go from " +
                "outsider to colonist. Recognizes most join routes (wanderer, refugee, recruit, quest, drop pod, " +
                "ritual, etc.).");

            // When first impressions are off, the eight arrival toggles are hidden but keep their
            // values and are still saved by ExposeData.
            if (enableFirstImpressions)
            {
                listing.Gap(2f);
                // The leading spaces in these labels create the visual indent under the parent
                // checkbox.
                listing.Label("  Arrival types  (uncheck to fall back to vanilla letters for that route):");
                listing.CheckboxLabeled("    Wanderers / strangers", ref enableArrivalStranger,
                    "Wanderer joins, vanilla 'wanderer joins' incident, simple-wanderer quests, generic outsiders.");
                listing.CheckboxLabeled("    Pod-crash & bedside joins", ref enableArrivalRescuedBedside,
                    "Pawns found downed on your map (transport-pod crashes, wilderness incidents) who recover in a bed and consent to stay.");
                listing.CheckboxLabeled("    Rescues (freed prisoners, immediate rescue)", ref enableArrivalRescued,
                    "Prisoner rescues from enemy outposts and other immediate-rescue moments.");
                listing.CheckboxLabeled("    Refugee groups", ref enableArrivalRefugeeGroup,
                    "Small groups of refugees walking in together (refugee-chase, walk-in, etc.).");
                listing.CheckboxLabeled("    Quest-delivered arrivals", ref enableArrivalDelivered,
                    "Pawns delivered as part of a quest reward, negotiated transfer, or arrangement.");
                listing.CheckboxLabeled("    Recruited prisoners (slow conversion)", ref enableArrivalEarned,
                    "Captured prisoners who eventually agreed to join after warden persuasion.");
                listing.CheckboxLabeled("    Reunions (former colonists returning)", ref enableArrivalReunion,
                    "Pawns who were once colonists of yours (captured, exiled, lost in a caravan, escaped slaves, etc.) and have now come back.");
                listing.CheckboxLabeled("    Chased / fled here", ref enableArrivalChased,
                    "Pawns arriving in flight from a specific threat (manhunter pack, raiders, mechs).");
            }

            listing.Gap(8f);

            listing.CheckboxLabeled("Enable mental break vignettes  (prose passage when a colonist suffers a major or extreme mental break)",
                ref enableMentalBreakMoments,
                "When a colonist suffers a major or extreme mental break, generate a prose snapshot of the moment " +
                "they snap. Minor breaks are skipped to keep the spam down.");

            // Same scheme as the death-moment minimum: 0 gives "always", anything else skips new
            // arrivals.
            listing.Label($"Minimum days as colonist before mental break vignettes fire: {mentalBreakMinDays}  (" +
                          (mentalBreakMinDays == 0 ? "always" : "skip prose for new arrivals") + ")",
                          tooltip: "Skip prose for colonists who arrived too recently to anchor a meaningful scene. 0 = always generate.");
            // Truncates to a whole number from 0 to 15.
            mentalBreakMinDays = (int)listing.Slider(mentalBreakMinDays, 0f, 15f);

            listing.Gap(8f);

            // Because the height never shrinks, collapsing the arrival or burst sections leaves
            // the scroll range at its largest measured size.
            gameplayContentHeight = Mathf.Max(gameplayContentHeight, listing.CurHeight + 12f);

            listing.End();
            Widgets.EndScrollView();
        }

        // ---------------------------------------------------------------------
        // Prompts Tab
        // ---------------------------------------------------------------------
        private void DrawPromptsTab(Rect inRect)
        {
            // Same scrollbar allowance and measured-height scheme as the other tabs.
            var contentRect = new Rect(0f, 0f, inRect.width - 20f, promptsContentHeight);
            Widgets.BeginScrollView(inRect, ref promptsTabScroll, contentRect);
            var listing = new Listing_Standard();
            listing.Begin(contentRect);

            // ------------------------------------------------------------------
            // Tone preset
            // ------------------------------------------------------------------
            listing.Label("Tone preset:",
                          tooltip: "Appends short steering instructions to the system prompt to bias the prose in a particular direction. 'Default' leaves the prompt as-is.");
            // FirstOrDefault on a tuple array returns a tuple with a null label when nothing
            // matches, so ?? falls back to the first label. A saved tonePreset of "noir" shows the
            // Default label, but the field stays "noir" until an option is picked.
            var presetLabel = TonePresets.FirstOrDefault(t => t.key == tonePreset).label
                              ?? TonePresets[0].label;
            // The button shows the current preset's label; clicking it opens a pop-up menu instead
            // of cycling through the presets.
            if (listing.ButtonText(presetLabel))
            {
                var opts = new List<FloatMenuOption>();
                foreach (var tone in TonePresets)
                {
                    // The lambda assigns this preset's key when its menu entry is chosen; the
                    // choice is written to tonePreset after the menu closes.
                    var captured = tone.key;
                    opts.Add(new FloatMenuOption(tone.label, () => tonePreset = captured));
                }
                Find.WindowStack.Add(new FloatMenu(opts));
            }

            listing.Gap(8f);

            // ------------------------------------------------------------------
            // Extra notes
            // ------------------------------------------------------------------
            listing.Label("Extra notes  (free-form steering, e.g. \"emphasize one colonist's POV\")",
                          tooltip: "Free-form text appended to every prompt. Use it to steer the LLM: 'avoid first-person', 'no profanity', 'emphasize the doctor's POV', etc.");
            // Reserves a fixed 80 px box in the listing; longer text scrolls inside it instead of
            // growing the listing.
            var notesRect = listing.GetRect(80f);
            // Vertical-scroll viewRect whose height tracks the actual text, so the
            // note box stretches to fit instead of being a fixed-height inner
            // scroll.
            var notesViewRect = new Rect(0f, 0f, notesRect.width - 20f,
                                         Mathf.Max(notesRect.height,
                                                   Text.CalcHeight(extraNotes ?? "", notesRect.width - 20f) + 20f));
            // The notes box is a scroll view nested inside the tab's scroll view, with its own
            // notesScroll position.
            Widgets.BeginScrollView(notesRect, ref notesScroll, notesViewRect);
            // A null extraNotes is treated as empty, so the field holds "" after the first edit
            // pass.
            extraNotes = Widgets.TextArea(notesViewRect, extraNotes ?? "");
            Widgets.EndScrollView();

            listing.Gap(8f);

            // ------------------------------------------------------------------
            // Custom system prompt
            // ------------------------------------------------------------------
            listing.Label("System prompt:",
                          tooltip: "The base instructions sent to the LLM for the start-of-colony primer. " +
                                   "Other triggers (deaths, breaks, joiners) use their own internal prompts.");
            // A 160 px box, sized the same way as the notes box, for the longer prompt text.
            var sysRect = listing.GetRect(160f);
            var sysViewRect = new Rect(0f, 0f, sysRect.width - 20f,
                                       Mathf.Max(sysRect.height,
                                                 Text.CalcHeight(systemPrompt ?? "", sysRect.width - 20f) + 20f));
            // Uses promptScroll, which is separate from promptsTabScroll (the tab's outer scroll).
            Widgets.BeginScrollView(sysRect, ref promptScroll, sysViewRect);
            // A null systemPrompt is treated as empty here as well.
            systemPrompt = Widgets.TextArea(sysViewRect, systemPrompt ?? "");
            Widgets.EndScrollView();

            listing.Gap(4f);
            // Restores only the prompt text; tone and notes are left as they are.
            if (listing.ButtonText("Reset system prompt to default"))
                systemPrompt = DefaultSystemPrompt;

            // Measured after both nested boxes, so the tab's scroll height includes their fixed 80
            // and 160 px heights plus the gaps.
            promptsContentHeight = Mathf.Max(promptsContentHeight, listing.CurHeight + 12f);

            listing.End();
            Widgets.EndScrollView();
        }

        // ---------------------------------------------------------------------
        // API helpers
        // ---------------------------------------------------------------------

        private void DrawApiKeyField(Listing_Standard listing)
        {
            // Default to masked rendering; a "Show/Hide" toggle gives the user the raw field
            // when they need to paste a key in or inspect what's stored.
            if (revealApiKey)
            {
                // A null key is shown and stored as an empty string once the field is edited.
                apiKey = listing.TextEntry(apiKey ?? "");
                // Clicking it switches back to the masked label on the next pass; the key itself
                // is unchanged.
                if (listing.ButtonText("Hide key"))
                    revealApiKey = false;
            }
            else
            {
                // Shows one asterisk per character, up to 32: a 10-character key shows 10 stars, a
                // 50-character key shows 32. An empty or null key shows "(not set)".
                var masked = string.IsNullOrEmpty(apiKey) ? "(not set)" : new string('*', Math.Min(apiKey.Length, 32));
                listing.Label(masked);
                // The button wording follows whether a key exists; either way it only sets
                // revealApiKey.
                if (listing.ButtonText(string.IsNullOrEmpty(apiKey) ? "Set key" : "Show / edit key"))
                    revealApiKey = true;
            }
        }

        private void DrawTestConnection(Listing_Standard listing)
        {
            // The label flips while a test runs, because testInFlight is set on the GUI thread and
            // cleared by the worker.
            var label = testInFlight ? "Test connection (waiting...)" : "Test connection";
            // ButtonText is evaluated first, so the button is still drawn during a test, but a
            // click then does nothing.
            if (listing.ButtonText(label) && !testInFlight)
            {
                RunConnectionTest();
            }

            // Nothing is drawn before the first test, because testStatus starts empty.
            if (!string.IsNullOrEmpty(testStatus))
            {
                // GUI.color is saved and restored so the tint does not carry over to the sliders
                // drawn after this label.
                var prevColor = GUI.color;
                // The prefixes match the strings RunConnectionTest writes: a reddish tint for
                // "FAIL", a greenish one for "OK". The in-progress message keeps the default
                // color.
                if (testStatus.StartsWith("FAIL"))      GUI.color = new Color(1f, 0.55f, 0.55f);
                else if (testStatus.StartsWith("OK"))   GUI.color = new Color(0.55f, 1f, 0.55f);
                // The status is read on each pass, so a result written by the worker thread shows
                // up on the next redraw.
                listing.Label(testStatus);
                GUI.color = prevColor;
            }
        }

        private void RunConnectionTest()
        {
            // Both fields are set on the GUI thread before the task starts, so the button is
            // already blocked and a status already shows when the worker runs.
            testInFlight = true;
            testStatus = "Sending small test request...";
            // The request uses this settings object itself, so the test reflects unsaved field
            // edits.
            // Runs off the GUI thread, so the window keeps drawing while the request waits; the
            // result comes back only through the two fields.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    // Sends a fixed short instruction and message with this settings object and no
                    // cancellation token.
                    var content = await LLMClient.GenerateAsync(
                        "Reply with only the single word: ok.",
                        "Connection test from Rimworld Fiction Primer mod.",
                        this,
                        default(System.Threading.CancellationToken)).ConfigureAwait(false);
                    // A null reply becomes empty, so "OK - reply: " is still written.
                    var trimmed = (content ?? "").Trim();
                    // Replies longer than 200 characters are cut: a 250-character reply shows its
                    // first 200 followed by "...".
                    testStatus = "OK - reply: " + (trimmed.Length > 200 ? trimmed.Substring(0, 200) + "..." : trimmed);
                }
                catch (Exception ex)
                {
                    // Any exception becomes a "FAIL" status instead of escaping the task.
                    var msg = ex.Message ?? "(no message)";
                    // Error text longer than 400 characters is cut to 400 plus "...".
                    testStatus = "FAIL: " + (msg.Length > 400 ? msg.Substring(0, 400) + "..." : msg);
                }
                finally
                {
                    // Cleared in finally, so the button works again after either outcome.
                    testInFlight = false;
                }
            });
        }
    }
}
