/*
 * Reacts to a player colonist's major or extreme mental break by replacing the game's letter for
 * it with a custom letter and filling that letter with model-written prose. OnMentalBreakStart
 * runs a chain of gates (settings, faction, intensity, eligibility, API key, rate limit), finds
 * the vanilla letter, builds a text brief from the pawn's state, swaps the letter, then starts
 * GenerateAsync. The brief, break class, violence flag and original text are stored on the custom
 * letter. That stored state lets GenerateForLetter regenerate later from the same brief without
 * rereading the pawn. GenerateAsync calls the model off the main thread and queues the letter
 * update back through PrimerGameComponent.RunOnMainThread, either Prepend with colored prose or
 * an error body. The system prompt is assembled from fixed text blocks chosen by break class and
 * violence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RimWorld;
using Verse;
using Verse.AI;

namespace FictionPrimer
{
    public static class MentalBreakService
    {
        /// <summary>
        /// Game ticks in one in-game day, used to convert the minimum-days setting into a tick
        /// count.
        /// </summary>
        private const int TicksPerDay = 60000;

        // Brief-assembly anchors. Structure block is picked by the break's violence
        // classification; tonal block adapts to the break's intensity (major/extreme).
        private const string ThresholdFocus =
            "FOCUS: the snap. The mental break threshold has just been crossed - this prose " +
            "is about THAT moment, the instant the line stopped holding. Not the aftermath. Not " +
            "what they do next. The threshold itself.";

        private const string ViolentStructure =
            "Structure (violent break): this prose ARCS toward the climax. Begin in " +
            "the pressure - the trait already hot, the thought already simmering, today's small slight " +
            "layered on yesterday's weight. Let the resentment surface and rise. The CLIMAX is the snap " +
            "itself, landing as the threshold gives - the bulk of the paragraph is the build and the " +
            "snap. Do not jump to the snap; let the anger build first. Immediately after the snap, ONE " +
            "closing sentence (per the CLOSING SENTENCE rule below) gestures at direction, not " +
            "resolution.";

        private const string QuietStructure =
            "Structure (non-violent break): this prose CENTERS on the slip - the half-second " +
            "the line stopped holding. Begin at or just before the threshold; the moment is the subject. " +
            "The self folds inward, sideways, away. No arc, no buildup - hold on the giving. Then ONE " +
            "closing sentence (per the CLOSING SENTENCE rule below) gestures at direction, not resolution.";

        private const string MajorTonal =
            "Intensity: major. The line crossed, but the self is still recognizably itself - the " +
            "crack, not the collapse. They will probably come back from this.";

        private const string ExtremeTonal =
            "Intensity: extreme. The deeper rupture. The self has been worn through, not snapped. They " +
            "go further than yesterday's self would have, farther than tomorrow's may recognize. Coming " +
            "back is uncertain.";

        /// <summary>
        /// The traits the model weighs here are matched against the brief's Traits line, which
        /// lists the LabelCap of every trait the pawn has.
        /// </summary>
        private const string TraitGuidance =
            "TRAITS shape the SHAPE of the snap, not just decoration. Volatile/Abrasive: short fuse, " +
            "frayed wick. Depressive/Pessimist: weight settling for weeks; today it outpaced them. " +
            "Psychopath: they watch their own break without distress, only inevitability. Bloodlust: a " +
            "hunger that has been waiting; the excuse is almost a relief. Kind/Sanguine: the contradiction " +
            "- the steady one finding they aren't, now. Cool-headed: discovering cool-headedness was a " +
            "resource, and it has run out. Use any applicable trait literally; otherwise write a person, " +
            "not a type.";

        private const string ClicheBans =
            "Avoid these cliches: 'something broke inside them,' 'they couldn't take it anymore,' " +
            "'the breaking point,' 'lost control,' 'saw red,' 'went over the edge,' 'the dam " +
            "burst,' 'a switch flipped.' Avoid religious or afterlife language unless the pawn's " +
            "ideoligion explicitly calls for it. Anchor in specific facts from the brief - specific " +
            "trait, specific weighing thought, specific task being interrupted, specific place.";

        /// <summary>
        /// The uppercase direction names listed here correspond to the lowercase labels
        /// ClassifyDirection writes into the brief's 'Break direction' line, so a new direction
        /// label needs a matching entry in both places.
        /// </summary>
        private const string ClosingSentenceRule =
            "CLOSING SENTENCE (mandatory): After the snap, append ONE sentence (15-25 words) gesturing " +
            "at the DIRECTION of what comes next - the specific shape of THIS break. Do NOT name the break " +
            "type, mental state, or action by clinical/diagnostic term; the vanilla letter naming the break " +
            "appears directly below your prose, so do not duplicate it.\n\n" +

            "Direction guidance (use the brief's 'Break direction' field):\n" +
            "- GIVING-UP: a specific thread that finally thinned - hope for a better life here, a meal " +
            "eaten alone, the small kindnesses no longer registering, the future already absent before " +
            "the body moved.\n" +
            "- SEEKING-COMFORT (binging on food, drugs, alcohol): the hand reaching for what would dull " +
            "this. If the brief names a 'Substance being binged on' field, the closing sentence MUST " +
            "reference that specific substance (by its name or an unambiguous sensory shorthand for it - " +
            "the bottle's burn, the leaf's smoke, the tea's warmth) - not a generic 'drug' or 'something " +
            "to dull it.' Anchor in the particular warmth or numbness it would briefly buy, the small " +
            "relief that was always going to be too small.\n" +
            "- TARGETED-INSULT (target named in brief): one specific grievance about that target - the " +
            "way they tied a knot, the laugh that grated, the slop on a plate three days ago, the brain " +
            "finally giving it weight.\n" +
            "- TARGETED-FIGHT (target named in brief; physical, not lethal): the friction with that " +
            "specific target - the way they tied a knot, yesterday's half-finished argument, the laugh " +
            "that grated wrong - resolving with hands rather than reasoning.\n" +
            "- TARGETED-RAGE (target named in brief): rage narrowed to one face. No reasoning, no " +
            "justification - the system has stopped asking why.\n" +
            "- LASHING-OUT: the world reduced to obstacles. No specific target, just resistance.\n" +
            "- WANDERING: the room receding, the task losing meaning, the body taking over a choice " +
            "the mind had already made.\n" +
            "- HORROR-FIXATION (corpse-obsession and similar horror-induced compulsions): the impulse " +
            "settled into purpose - the specific thing they will dig up, find, or carry; the lines of " +
            "normal decency the rational mind has already crossed without protest.\n" +
            "- INHUMANIZATION (humanity break, becoming inhumanized): the recoil has gone quiet - what " +
            "yesterday's self would have refused now requires no permission, the line of empathy no longer " +
            "holding its shape.\n\n" +

            "Use ONLY what's in the brief. If a target is listed, the sentence MAY reference that target " +
            "by name; if no target is listed, do not invent one.";

        /// <summary>
        /// Last block of the system prompt; the &lt;name&gt; and &lt;place&gt; tags it asks for
        /// come from the model, while Prepend separately runs the returned prose through
        /// PrimerGameComponent.Colorize with the collected name list.
        /// </summary>
        private const string OutputFormat =
            "Output: one paragraph total. ~30-50 words for the snap, plus the ~15-25 word closing " +
            "sentence per the rule above (50-75 words total). Plain prose, single paragraph - no line " +
            "break between the snap and the closer. Third-person past tense. Interior point of view - " +
            "the breaking pawn's perception. No dialogue, no exclamations, no headers, no markdown. Use " +
            "only facts in the brief; do not invent attackers, weapons, locations, past events, or " +
            "relationships not listed. Wrap ONLY proper-named places or vehicles (e.g., " +
            "<place>The Helios</place>, <place>Carter's Bluff</place>) in <place>...</place> tags. Do NOT " +
            "tag generic locations like 'the bedroom', 'the kitchen', 'the colony', 'the workshop', " +
            "'the rim', or any room/feature without a unique proper name. When in doubt, leave untagged. " +
            "Do not tag colonist or animal names with <place>; use <name> tags for those (see NAME TAG rule). " +
            "NAME TAG rule: wrap EVERY named character mention (colonist, animal, newcomer, witness, " +
            "attacker, faction member, target) in <name>...</name> tags every time their name appears, " +
            "including first mention and all subsequent mentions. Examples: <name>Marta</name>, " +
            "<name>Spot</name>, <name>Captain Vex</name>. Use the exact name form from the brief; do " +
            "not change spelling or shorten unless the brief uses a shorter form. Apply to single-word " +
            "first names, full names, and nicknames. Do NOT tag pronouns, bare titles (the captain, the " +
            "trader), generic descriptors (the visitor, the stranger), or faction/group names (those are " +
            "colored by the game).";

        /// <summary>
        /// Entry point for a newly started mental break. Each early return leaves the vanilla
        /// letter in place; a generation call is recorded and the request started only after every
        /// gate passes and the swap succeeds.
        /// </summary>
        public static void OnMentalBreakStart(Pawn pawn, MentalBreakDef breakDef)
        {
            var settings = FictionPrimerMod.Settings;
            if (settings is null) { Log.Warning("[Fiction Primer] mental break hook fired but settings null"); return; }
            if (!settings.enableMentalBreakMoments) return;
            if (pawn is null || breakDef is null) return;
            // Only pawns of the player's faction go on; IsEligible checks this again along with
            // the narrower colonist checks.
            if (!ReferenceEquals(pawn.Faction, Faction.OfPlayer)) return;

            // Qualifying intensities.
            if (breakDef.intensity != MentalBreakIntensity.Major
                && breakDef.intensity != MentalBreakIntensity.Extreme)
            {
                return;
            }

            FictionPrimerLog.Msg(
                $"[Fiction Primer] mental break observed: {pawn.LabelShort} " +
                $"({breakDef.defName}, intensity={breakDef.intensity})");

            // A pawn with no held map is skipped, since the brief reads biome and weather from
            // that map.
            if (pawn.MapHeld is null) { FictionPrimerLog.Msg("[Fiction Primer] mental break skipped: no MapHeld"); return; }
            if (!IsEligible(pawn))
            {
                FictionPrimerLog.Msg($"[Fiction Primer] mental break skipped: {pawn.LabelShort} not eligible (slave, prisoner, too new, etc.)");
                return;
            }

            string baseUrl = settings.apiBaseUrl ?? "";
            // A base URL containing a loopback or any-address host counts as a local server, which
            // lifts the API key requirement; the test is a plain substring match on the whole URL.
            bool isLocal = baseUrl.Contains("localhost") || baseUrl.Contains("127.0.0.1") || baseUrl.Contains("0.0.0.0");
            if (string.IsNullOrEmpty(settings.apiKey) && !isLocal)
            {
                Log.Warning("[Fiction Primer] mental break skipped: no API key configured");
                return;
            }

            var comp = Current.Game?.GetComponent<PrimerGameComponent>();
            if (comp is null) { FictionPrimerLog.Msg("[Fiction Primer] mental break skipped: no PrimerGameComponent"); return; }

            // Gate-check FIRST, before touching Find.LetterStack.
            if (!comp.CanGenerateNow(out string gateReason))
            {
                FictionPrimerLog.Msg("[Fiction Primer] mental break skipped: " + gateReason);
                return;
            }

            // Find the just-fired vanilla letter.
            var vanillaLetter = FindLetterForPawn(pawn);
            // A null here means no ChoiceLetter targeting this pawn was among the five newest
            // letters; nothing is replaced then.
            if (vanillaLetter is null)
            {
                Log.Warning("[Fiction Primer] mental break: could not find vanilla letter for " + pawn.LabelShort);
                return;
            }

            // Every break reaching this point is Major or Extreme, so anything not Extreme is
            // labeled 'major'; this string picks the tonal block and is stored on the letter for
            // regeneration.
            string classTag = breakDef.intensity == MentalBreakIntensity.Extreme ? "extreme" : "major";
            bool isViolent = IsViolentBreak(breakDef);
            string brief = BuildBrief(pawn, breakDef, classTag, isViolent);
            // The vanilla text is kept so the custom letter can show the prose above it and fall
            // back to it in error bodies.
            string originalText = vanillaLetter.Text.RawText ?? "";
            string breakSummary = breakDef.LabelCap;
            // The full name goes into the stored pawnName, falling back to the short label and
            // then to 'Unknown'.
            string pawnName = pawn.Name?.ToStringFull ?? pawn.LabelShort ?? "Unknown";

            // Null means the custom letter defs could not be found, and in that case the vanilla
            // letter has not been removed.
            var customLetter = SwapLetterToCustom(vanillaLetter, brief, classTag, isViolent, originalText, breakSummary, pawnName);
            if (customLetter is null) return; // vanilla kept; no error letter spam

            // The name set for coloring holds the game-wide names plus this pawn's, compared
            // ordinally so case variants stay distinct. It is then sorted longest first, so a full
            // name comes before the shorter first name it contains.
            var names = new HashSet<string>(PrimerGameComponent.CollectNames(), StringComparer.Ordinal);
            PrimerGameComponent.AddName(names, pawn.Name);
            var namesSortedLongestFirst = names.OrderByDescending(n => n.Length).ToList();

            // This is counted only after the swap succeeded, so a break that falls back to the
            // vanilla letter does not use up the rate limit.
            comp.RecordGenerationCall();

            string systemPrompt = BuildSystemPrompt(classTag, isViolent);

            GenerateAsync(customLetter, brief, systemPrompt, namesSortedLongestFirst);
        }

        /// <summary>
        /// A break counts as violent when its mental state category is Malicious or Aggro; a
        /// missing def or mental state counts as Undefined and so as non-violent.
        /// </summary>
        private static bool IsViolentBreak(MentalBreakDef breakDef)
        {
            var category = breakDef?.mentalState?.category ?? MentalStateCategory.Undefined;
            return category == MentalStateCategory.Malicious
                || category == MentalStateCategory.Aggro;
        }

        /// <summary>
        /// ThreatSmall and ThreatBig vanilla letters map to the Threat variant, and every other
        /// def, a null one included, maps to the Negative variant; GetNamedSilentFail returns null
        /// when the def is absent.
        /// </summary>
        private static LetterDef PickLetterDef(ChoiceLetter vanilla)
        {
            string src = vanilla?.def?.defName;
            string defName = (src == "ThreatSmall" || src == "ThreatBig")
                ? "FictionPrimer_MentalBreak_Threat"
                : "FictionPrimer_MentalBreak_Negative";
            return DefDatabase<LetterDef>.GetNamedSilentFail(defName);
        }

        // Regenerates prose for an existing mental break letter.
        //
        // Same gates as the original flow: API key, brief non-empty, rate limit.
        // Reads the brief that was stored on the letter at original generation time; does
        // NOT re-issue BuildBrief.
        public static void GenerateForLetter(ChoiceLetter_MentalBreak letter)
        {
            if (letter is null) return;
            var settings = FictionPrimerMod.Settings;
            if (settings is null) return;

            // This is the same local-host exemption as in OnMentalBreakStart, but failures here
            // are shown to the player as rejected-input messages instead of being logged.
            string baseUrl = settings.apiBaseUrl ?? "";
            bool isLocal = baseUrl.Contains("localhost") || baseUrl.Contains("127.0.0.1") || baseUrl.Contains("0.0.0.0");
            if (string.IsNullOrEmpty(settings.apiKey) && !isLocal)
            {
                Messages.Message("Fiction Primer: no API key configured.", MessageTypeDefOf.RejectInput, historical: false);
                return;
            }
            if (string.IsNullOrEmpty(letter.brief))
            {
                Messages.Message("Fiction Primer: this letter has no stored brief; cannot regenerate.", MessageTypeDefOf.RejectInput, historical: false);
                return;
            }

            var comp = Current.Game?.GetComponent<PrimerGameComponent>();
            if (comp is null)
            {
                Messages.Message("Fiction Primer: generation unavailable (no game component).", MessageTypeDefOf.RejectInput, historical: false);
                return;
            }
            if (!comp.CanGenerateNow(out string gateReason))
            {
                Messages.Message($"Fiction Primer: {gateReason}.", MessageTypeDefOf.RejectInput, historical: false);
                return;
            }

            // This is counted before the request starts, so a regeneration that later fails still
            // uses one slot.
            comp.RecordGenerationCall();

            // Names come from the stored pawnName rather than the live pawn: 'Marta Vex' adds
            // 'Marta Vex', 'Marta' and 'Vex', while single-character pieces are dropped.
            var names = new HashSet<string>(PrimerGameComponent.CollectNames(), StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(letter.pawnName))
            {
                names.Add(letter.pawnName);
                foreach (var part in letter.pawnName.Split(' '))
                    if (part.Length >= 2) names.Add(part);
            }
            var namesSortedLongestFirst = names.OrderByDescending(n => n.Length).ToList();

            // The toast is shown unless the setting turns it off; missing settings count as on.
            if (FictionPrimerMod.Settings?.showGenerationToasts ?? true)
                Messages.Message("Fiction Primer: generating mental break moment...", MessageTypeDefOf.NeutralEvent, historical: false);

            // Rebuilt from the stored class and flag, so a regenerated letter gets the same
            // structure and tonal blocks as its first generation.
            string systemPrompt = BuildSystemPrompt(letter.breakClass, letter.isViolent);

            // The new prose is prepended to the letter's stored originalText, so it replaces the
            // previous prose rather than stacking on top of it.
            GenerateAsync(letter, letter.brief, systemPrompt, namesSortedLongestFirst);
        }

        /// <summary>
        /// Builds a ChoiceLetter_MentalBreak with a 'Generating...' placeholder above the original
        /// text, carrying every field regeneration needs, and puts it in the vanilla letter's
        /// place.
        /// </summary>
        private static ChoiceLetter_MentalBreak SwapLetterToCustom(
            ChoiceLetter vanilla, string brief, string breakClass, bool isViolent,
            string originalText, string breakSummary, string pawnName)
        {
            var def = PickLetterDef(vanilla);
            if (def is null)
            {
                Log.Warning("[Fiction Primer] FictionPrimer_MentalBreak_* defs missing - keeping vanilla letter");
                return null;
            }
            string initialText = "<i>Generating...</i>\n\n" + originalText;
            // The cast requires both FictionPrimer_MentalBreak defs to create
            // ChoiceLetter_MentalBreak letters; with any other letter class it throws.
            var custom = (ChoiceLetter_MentalBreak)LetterMaker.MakeLetter(
                vanilla.Label,
                initialText,
                def,
                (Faction)null,
                (Quest)null);
            // Copying the look targets keeps the letter pointing at the breaking pawn.
            custom.lookTargets = vanilla.lookTargets;
            custom.relatedFaction = vanilla.relatedFaction;
            custom.brief = brief;
            custom.breakClass = breakClass;
            custom.isViolent = isViolent;
            custom.originalText = originalText;
            custom.breakSummary = breakSummary;
            custom.pawnName = pawnName;
            // This stays false until Prepend succeeds; error bodies leave it false.
            custom.generated = false;
            // The vanilla letter is removed before the custom one is added, so the stack never
            // holds both.
            PrimerGameComponent.RemoveLetterCompletely(vanilla);
            PrimerGameComponent.ReceiveLetterSilently(custom);
            return custom;
        }

        /// <summary>
        /// Runs the model request on a thread-pool task and hands every outcome back through
        /// PrimerGameComponent.RunOnMainThread, so the letter's text is assigned only from queued
        /// actions and not from the worker thread.
        /// </summary>
        private static void GenerateAsync(
            ChoiceLetter_MentalBreak letter, string brief, string systemPrompt,
            IList<string> names)
        {
            var settings = FictionPrimerMod.Settings;
            // Read before the task starts; both the success path and the error paths build on this
            // copy.
            string originalText = letter.originalText ?? "";
            Task.Run(async () =>
            {
                try
                {
                    // With CancellationToken.None nothing cancels the request once it has started.
                    string content = await LLMClient.GenerateAsync(systemPrompt, brief, settings, CancellationToken.None).ConfigureAwait(false);
                    string trimmed = (content ?? "").Trim();
                    // A whitespace-only reply trims to empty and is treated like a failure,
                    // showing the 'empty content' error body.
                    if (string.IsNullOrEmpty(trimmed))
                    {
                        Log.Warning("[Fiction Primer] mental break generation returned empty content; letter will show error");
                        PrimerGameComponent.RunOnMainThread(() =>
                        {
                            if (letter is not null)
                                letter.Text = PrimerGameComponent.BuildLetterErrorBody("empty content", originalText);
                        });
                        return;
                    }
                    PrimerGameComponent.RunOnMainThread(() => Prepend(letter, originalText, trimmed, names));
                }
                catch (Exception ex)
                {
                    // The message is captured as a string, so the queued action holds only the
                    // text and not the exception.
                    string msg = ex.Message;
                    Log.Warning("[Fiction Primer] Mental break generation failed: " + msg);
                    PrimerGameComponent.RunOnMainThread(() =>
                    {
                        if (letter is not null)
                            letter.Text = PrimerGameComponent.BuildLetterErrorBody(msg, originalText);
                    });
                }
            });
        }

        /// <summary>
        /// Writes the colored prose, a blank line and then the original text into the letter, and
        /// stores the colored prose alone in letter.prose. Empty prose leaves the letter unchanged.
        /// </summary>
        private static void Prepend(ChoiceLetter_MentalBreak letter, string original, string prose, IList<string> names)
        {
            if (letter is null || string.IsNullOrEmpty(prose)) return;
            string colored = PrimerGameComponent.Colorize(prose, names);
            letter.Text = colored + "\n\n" + original;
            letter.prose = colored;
            letter.generated = true;
            FictionPrimerLog.Msg($"[Fiction Primer] mental break: letter updated ({prose.Length} chars).");
        }

        /// <summary>
        /// Maps the break def name to one of the direction labels that ClosingSentenceRule
        /// explains. Def names not listed, and a null def (read as an empty string), fall to
        /// lashing-out.
        /// </summary>
        private static string ClassifyDirection(MentalBreakDef breakDef)
        {
            switch (breakDef?.defName ?? "")
            {
                case "MurderousRage":
                case "SadisticRage":
                    return "targeted-rage";
                case "TargetedTantrum":
                    return "targeted-fight";
                case "TargetedInsultingSpree":
                    return "targeted-insult";
                // The prefix match covers every def name beginning with 'Binging' without listing
                // each one.
                case string s when s.StartsWith("Binging"):
                    return "seeking-comfort";
                case "CorpseObsession":
                case "EntityLiberator":
                    return "horror-fixation";
                case "HumanityBreak":
                    return "inhumanization";
                case "GiveUpExit":
                case "Wander_Sad":
                case "RunWild":
                    return "giving-up";
                case "Catatonic":
                case "Wander_Psychotic":
                case "Wander_OwnRoom":
                case "InsaneRamblings":
                case "TerrifyingHallucinations":
                    return "wandering";
                default:
                    return "lashing-out";
            }
        }

        // Targeted mental breaks expose a `Pawn target` field; everything else returns null.
        // Read via reflection since MentalState has no public accessor for it.
        private static Pawn ExtractTarget(Pawn pawn)
        {
            var ms = pawn?.MentalState;
            if (ms is null) return null;
            try
            {
                // The lookup uses the exact field name on the mental state's runtime type, public
                // or non-public instance; a missing field, a non-Pawn value or any reflection
                // exception gives null.
                var f = ms.GetType().GetField("target",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return f?.GetValue(ms) as Pawn;
            }
            catch { return null; }
        }

        // Substance the pawn is binging on. Same reflection pattern as ExtractTarget,
        // reading the mental state's `drug` field. Returns null if the mental state
        // has no such field.
        private static ThingDef ExtractBingeDrug(Pawn pawn)
        {
            var ms = pawn?.MentalState;
            if (ms is null) return null;
            try
            {
                var f = ms.GetType().GetField("drug",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // A value that is not a ThingDef also gives null.
                return f?.GetValue(ms) as ThingDef;
            }
            catch { return null; }
        }

        /// <summary>
        /// Joins seven blocks with blank lines in a fixed order; only the structure and tonal
        /// blocks vary. A non-violent extreme break, for example, gets QuietStructure and
        /// ExtremeTonal, and any class other than 'extreme', null included, gets MajorTonal.
        /// </summary>
        private static string BuildSystemPrompt(string breakClass, bool isViolent)
        {
            string structure = isViolent ? ViolentStructure : QuietStructure;
            string tonal = breakClass == "extreme" ? ExtremeTonal : MajorTonal;
            return
                ThresholdFocus + "\n\n" +
                structure + "\n\n" +
                tonal + "\n\n" +
                TraitGuidance + "\n\n" +
                ClicheBans + "\n\n" +
                ClosingSentenceRule + "\n\n" +
                OutputFormat;
        }

        /// <summary>
        /// Requires a humanlike colonist of the player's faction who is neither a slave nor a
        /// prisoner and, unless a starting colonist, has spent enough time as a colonist.
        /// </summary>
        private static bool IsEligible(Pawn pawn)
        {
            if (!ReferenceEquals(pawn.Faction, Faction.OfPlayer)) return false;
            if (pawn.RaceProps is null || !pawn.RaceProps.Humanlike) return false;
            if (!pawn.IsColonist) return false;
            if (pawn.IsSlave) return false;
            if (pawn.IsPrisoner) return false;

            // Defaults to one day when settings are missing; zero or a negative value turns the
            // tenure check off.
            int minDays = FictionPrimerMod.Settings?.mentalBreakMinDays ?? 1;
            if (minDays > 0)
            {
                var comp = Current.Game?.GetComponent<PrimerGameComponent>();
                bool isStartingColonist = comp?.IsStartingColonist(pawn) ?? false;
                if (!isStartingColonist)
                {
                    // Tenure comes from the time-as-colonist record in ticks. With minDays 2 the
                    // floor is 2 × 60000 = 120000, so a pawn with 90000 ticks is rejected; a pawn
                    // with no records counts as 0.
                    float colonistTicks = pawn.records?.GetValue(RecordDefOf.TimeAsColonistOrColonyAnimal) ?? 0f;
                    if (colonistTicks < minDays * TicksPerDay) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the user message as labeled sections (break, pawn, state, thoughts, optional
        /// tone, output reminder), and writes each line only when its data exists. Field names such
        /// as 'Break direction' and 'Substance being binged on' are the ones ClosingSentenceRule
        /// tells the model to look for.
        /// </summary>
        private static string BuildBrief(Pawn pawn, MentalBreakDef breakDef, string breakClass, bool isViolent)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== MENTAL BREAK ===");
            sb.AppendLine($"Break class: {breakClass}");
            sb.AppendLine($"Break type: {breakDef.LabelCap}");
            sb.AppendLine($"Break shape: {(isViolent ? "violent (lashing-out behavior)" : "non-violent (inward/sideways behavior)")}");
            sb.AppendLine($"Break direction: {ClassifyDirection(breakDef)}");

            // Surface the target of targeted breaks so the closing sentence can reference it.
            // Skipped silently for non-targeted breaks.
            var target = ExtractTarget(pawn);
            if (target is not null)
            {
                // Prefers the target's short name and falls back to its label.
                sb.AppendLine($"Target (may be named in the closing sentence): {target.Name?.ToStringShort ?? target.LabelShort}");
            }

            // Drug being binged on, so the closing sentence references the specific substance.
            if (breakDef.defName?.StartsWith("Binging") == true)
            {
                var bingeDrug = ExtractBingeDrug(pawn);
                if (bingeDrug is not null)
                {
                    sb.AppendLine($"Substance being binged on (MUST appear in the closing sentence): {bingeDrug.label}");
                }
            }

            if (!string.IsNullOrEmpty(breakDef.description))
            {
                sb.AppendLine($"Break description: {breakDef.description}");
            }
            sb.AppendLine();

            sb.AppendLine("=== PAWN ===");
            // The brief uses the short name, while the stored pawnName uses the full name.
            sb.AppendLine($"Name (use in prose): {pawn.Name?.ToStringShort ?? pawn.LabelShort}");
            sb.AppendLine($"Age: {pawn.ageTracker.AgeBiologicalYears}, Gender: {pawn.gender}");
            if (pawn.story?.traits?.allTraits is { Count: > 0 })
            {
                var traitNames = pawn.story.traits.allTraits.Select(t => t.LabelCap.ToString());
                sb.AppendLine($"Traits: {string.Join(", ", traitNames.ToArray())}");
            }
            // The Ideoligion line appears only when the Ideology expansion is active and the pawn
            // has an ideoligion.
            if (ModsConfig.IdeologyActive && pawn.Ideo is not null)
            {
                sb.AppendLine($"Ideoligion: {pawn.Ideo.name}");
            }

            sb.AppendLine();
            sb.AppendLine("=== STATE ===");
            AppendMoodAndNeeds(sb, pawn);

            // Prefers the job def's report string and falls back to its def name.
            string activity = pawn.jobs?.curJob?.def?.reportString ?? pawn.jobs?.curJob?.def?.defName;
            if (!string.IsNullOrEmpty(activity))
            {
                sb.AppendLine($"Last activity (the task they were on when the line gave): {activity}");
            }

            // Writes no location line when the pawn has no room; psychologically outdoor rooms
            // report the map's biome, and indoor rooms report their role label or 'indoors'.
            var room = pawn.GetRoom();
            if (room is not null)
            {
                if (room.PsychologicallyOutdoors)
                    sb.AppendLine($"Location: outdoors, {pawn.MapHeld?.Biome?.label ?? "unknown biome"}");
                else
                {
                    string roomLabel = room.Role?.label ?? "indoors";
                    sb.AppendLine($"Location: {roomLabel}");
                }
            }

            string weather = pawn.MapHeld?.weatherManager?.curWeather?.label;
            if (!string.IsNullOrEmpty(weather)) sb.AppendLine($"Weather: {weather}");

            try
            {
                // This uses pawn.Map rather than MapHeld; any exception from the time lookup just
                // leaves out the line.
                int hour = GenLocalDate.HourOfDay(pawn.Map);
                sb.AppendLine($"Time of day: {hour:00}:00");
            }
            catch { }

            sb.AppendLine();
            sb.AppendLine("=== WHAT'S WEIGHING ON THEM ===");
            AppendMoodThoughts(sb, pawn);

            sb.AppendLine();
            // The tone section is left out entirely when the preset yields no text.
            var tone = PrimerGameComponent.BuildToneAddendum(FictionPrimerMod.Settings?.tonePreset);
            if (!string.IsNullOrEmpty(tone))
            {
                sb.AppendLine("=== TONE ===");
                sb.AppendLine(tone);
                sb.AppendLine();
            }

            sb.AppendLine("=== OUTPUT FORMAT ===");
            sb.AppendLine("Use only facts in this brief. Do not invent. Output exactly one paragraph as specified by the system prompt. No headers, no preamble, no markdown.");
            return sb.ToString();
        }

        /// <summary>
        /// Prints mood and break thresholds side by side as whole percentages, so the model sees
        /// how far below each threshold the pawn sits; needs the pawn lacks are skipped.
        /// </summary>
        private static void AppendMoodAndNeeds(StringBuilder sb, Pawn pawn)
        {
            var needs = pawn.needs;
            if (needs?.mood is not null)
            {
                float moodPct = needs.mood.CurLevelPercentage;
                var breaker = pawn.mindState?.mentalBreaker;
                if (breaker is not null)
                {
                    sb.AppendLine($"Mood: {moodPct:P0}  (break thresholds: minor {breaker.BreakThresholdMinor:P0}, major {breaker.BreakThresholdMajor:P0}, extreme {breaker.BreakThresholdExtreme:P0})");
                }
                else
                {
                    sb.AppendLine($"Mood: {moodPct:P0}");
                }
            }

            var needLines = new List<string>();
            if (needs?.food is not null)    needLines.Add($"food {needs.food.CurLevelPercentage:P0}");
            if (needs?.rest is not null)    needLines.Add($"rest {needs.rest.CurLevelPercentage:P0}");
            if (needs?.joy is not null)     needLines.Add($"recreation {needs.joy.CurLevelPercentage:P0}");
            if (needs?.comfort is not null) needLines.Add($"comfort {needs.comfort.CurLevelPercentage:P0}");
            // No 'Other needs' line is written when none of the four needs exists.
            if (needLines.Count > 0) sb.AppendLine("Other needs: " + string.Join(", ", needLines.ToArray()));
        }

        /// <summary>
        /// Lists up to ten distinct mood thoughts, most negative first, skipping thoughts with an
        /// offset magnitude under 0.5 or an empty label.
        /// </summary>
        private static void AppendMoodThoughts(StringBuilder sb, Pawn pawn)
        {
            var handler = pawn?.needs?.mood?.thoughts;
            if (handler is null)
            {
                sb.AppendLine("(no mood thoughts available)");
                return;
            }
            var collected = new List<(string label, float offset)>();
            try
            {
                var moodThoughts = new List<Thought>();
                handler.GetAllMoodThoughts(moodThoughts);
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var th in moodThoughts)
                {
                    if (th is null) continue;
                    float offset = th.MoodOffset();
                    if (Math.Abs(offset) < 0.5f) continue;
                    string label = th.LabelCap.ToString();
                    if (string.IsNullOrEmpty(label)) continue;
                    // For duplicate labels, only the first thought seen and its offset are kept.
                    if (!seen.Add(label)) continue;
                    collected.Add((label, offset));
                }
            }
            catch (Exception ex)
            {
                // A failed scan is logged, and whatever was collected before the exception is
                // still written.
                Log.Warning("[Fiction Primer] mood thought scan failed: " + ex.Message);
            }
            if (collected.Count == 0)
            {
                sb.AppendLine("(no notable mood thoughts at this moment)");
                return;
            }
            // The ascending sort puts the heaviest negatives first: offsets +4.5, -12 and -3 come
            // out as -12, -3, +4.5, and the format prints them as '(-12)', '(-3)', '(+4.5)'.
            collected.Sort((a, b) => a.offset.CompareTo(b.offset));
            foreach (var (label, offset) in collected.Take(10))
                sb.AppendLine($"- {label} ({offset:+#.#;-#.#;0})");
        }

        /// <summary>
        /// Scans only the five newest letters, newest first, skips this mod's own letters, and
        /// returns the first ChoiceLetter whose look targets include this pawn. With eight letters
        /// it checks indices 7 down to 3.
        /// </summary>
        private static ChoiceLetter FindLetterForPawn(Pawn pawn)
        {
            var ls = Find.LetterStack;
            if (ls is null) return null;
            var letters = ls.LettersListForReading;
            if (letters is null || letters.Count == 0) return null;

            int last = letters.Count - 1;
            int firstScan = Math.Max(0, letters.Count - 5);
            for (int i = last; i >= firstScan; i--)
            {
                if (letters[i] is not ChoiceLetter cl) continue;
                if (cl is ChoiceLetter_MentalBreak) continue;
                if (cl.lookTargets?.targets is null) continue;
                foreach (var target in cl.lookTargets.targets)
                {
                    if (!target.HasThing) continue;
                    if (ReferenceEquals(target.Thing, pawn))
                        return cl;
                }
            }
            return null;
        }

        // Debug entry point: log everything OnMentalBreakStart would evaluate, no actual fire.
        public static void DryRun(Pawn pawn)
        {
            if (pawn is null) { Log.Warning("[Fiction Primer] mental break dry-run: null pawn"); return; }
            var breaker = pawn.mindState?.mentalBreaker;
            if (breaker is null)
            {
                Log.Warning($"[Fiction Primer] mental break dry-run {pawn.LabelShort}: no mentalBreaker");
                return;
            }
            // Mood is -1 when the pawn has no mood need. Only eligibility and thresholds are
            // reported; the settings, intensity, API key and rate gates are not evaluated.
            float mood = pawn.needs?.mood?.CurLevelPercentage ?? -1f;
            bool eligible = IsEligible(pawn);
            Log.Message(
                $"[Fiction Primer] dry-run {pawn.LabelShort}: " +
                $"mood={mood:P0} thresholds minor={breaker.BreakThresholdMinor:P0} " +
                $"major={breaker.BreakThresholdMajor:P0} extreme={breaker.BreakThresholdExtreme:P0} " +
                $"eligible={eligible}");
        }
    }
}
