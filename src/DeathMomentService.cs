/*
 * Turns the death of a player-faction pawn into language-model prose and an epitaph that appear in
 * its death letter. OnPawnKilled filters the death and finds the game's matching death letter. It
 * classifies the death as sudden, violent, lingering or pet from the killing hit, the wounds and
 * the battle log, builds a text brief, and swaps the game letter for a ChoiceLetter_DeathMoment
 * that carries that brief. The death then waits in pendingDeaths until ProcessPendingDeaths runs
 * on or after its stored tick; that pass picks a witness, splices a witness section into the
 * stored brief and starts generation. GenerateAsync calls the model off the main thread and routes
 * every letter update back through PrimerGameComponent.RunOnMainThread, where Prepend colours
 * names and writes the prose ahead of the original text. GenerateForLetter reruns generation from
 * a letter's stored brief.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;
using Verse;
using Verse.AI;
using RimWorld;
using RimWorld.Planet;

namespace FictionPrimer
{
    /// <summary>
    /// Death moment feature. On any player-faction pawn death, queue a narrative
    /// generation that is prepended to the vanilla death letter. Covers humanlike
    /// colonists and bonded animals; slaves, prisoners, very new colonists and
    /// non-bonded animals are excluded.
    ///
    /// Inside the chosen vanilla ChoiceLetter the live Pawn reference is still resolvable
    /// via the letter's look targets or the Corpse's InnerPawn -
    /// we leverage the parent letter to extract identity instead of duplicating the vanilla
    /// death-classification logic.
    /// </summary>
    public static class DeathMomentService
    {
        /// <summary>
        /// Used twice. IsEligible multiplies it by the minimum-days setting: a setting of 2
        /// requires 120000 ticks as a colonist. GatherDamageLogStats uses it as the battle-log
        /// look-back window, so only entries from the last 60000 ticks count.
        /// </summary>
        private const int TicksPerDay = 60000;    // matches GenDate.TicksPerDay
        /// <summary>
        /// ApplyClassificationRules uses it as a wound-age yardstick: 2500 ticks for a bleeding old
        /// wound and 7500 ticks (three times this value) for any old wound.
        /// </summary>
        private const int TicksPerHour = 2500;

        /// <summary>
        /// Distance in cells from the death spot to the candidate. It applies only when the death
        /// spot counts as outdoors; indoors the candidate must be in the same room instead.
        /// </summary>
        private const float OutdoorWitnessRadius = 10f;
        /// <summary>
        /// Injuries with severity below this are ignored when finding the oldest wound. A small old
        /// scratch therefore cannot turn a fresh killing into a lingering death.
        /// </summary>
        private const float SignificantWoundSeverity = 4f;

        // Classification thresholds (calibrated for Rimworld 1.6's kill-instant
        // hediff logging - a pawn hit by a rifle gets one DamageTaken entry
        // for the whole exchange, so sudden vs lingering differentiates by
        // single-event magnitude rather than log span).
        private const float SuddenDamageThreshold = 25f;    // single hit at or above this -> sudden
        /// <summary>
        /// Compared against the span of every battle-log entry about the pawn in the last day. It
        /// is the last rule checked before the default of "sudden".
        /// </summary>
        private const int LingeringSpanTicks = 5000;        // log span above this -> lingering
        /// <summary>
        /// Added to the current tick to form PendingDeath.ProcessAtTick, so the witness pass runs
        /// on the first ProcessPendingDeaths call at least 60 ticks after the death.
        /// </summary>
        private const int WitnessSelectionDelayTicks = 60;  // ~1 second after vanilla death letter
        /// <summary>
        /// Battle-log entries at or after (now - 900) count toward RecentEventCount and
        /// RecentEventSpan.
        /// </summary>
        private const int RecentEventWindowTicks = 900;     // 15 sec window for "recent cluster" detection
        /// <summary>
        /// Three or more recent entries lead to one of two classes. Packed within BurstSpanTicks
        /// they give "sudden". Spread wider, and with no earlier lingering rule matching, they give
        /// "violent". Example: four hits 40 ticks apart end up violent, and four hits within 40
        /// ticks end up sudden.
        /// </summary>
        private const int ViolentEventThreshold = 3;        // log events within window -> violent
        /// <summary>
        /// Inclusive bound. Three recent entries spanning exactly 60 ticks still count as a burst.
        /// </summary>
        private const int BurstSpanTicks = 60;              // cluster packed within this span -> sudden

        /// <summary>
        /// Shared fragment concatenated into all four death-class system prompts, so editing it
        /// changes the register for every class at once.
        /// </summary>
        private const string ClicheBans =
            "Avoid these specific cliches: 'life flashed before their eyes,' 'time "
            + "slowed,' 'everything went black,' 'at peace now,' 'called home,' 'gone "
            + "too soon,' 'rest in peace.'\n"
            + "Avoid religious or afterlife language unless the deceased's "
            + "ideoligion explicitly calls for it.\n"
            + "Gut check: nothing that could appear in a film voiceover, on a war "
            + "memorial, or in a romance novel.\n"
            + "Anchor the prose in specific facts from the brief - traits, wounds, "
            + "location, weather, last activity, the witness's relationship. "
            + "Concrete and named beats abstract and atmospheric.";

        /// <summary>
        /// Shared fragment in every system prompt. It pairs with the Weather, Season and Outdoor
        /// air lines that BuildBrief writes into the brief.
        /// </summary>
        private const string WeatherIsBodyNotMetaphor =
            "Weather, season, and temperature are BODY-LEVEL FACTS, not metaphor. "
            + "If the brief lists snow, the snow can be on the wound, in the boots, "
            + "on the witness's hair. It is NOT the silence after, the cold of "
            + "grief, the falling of innocence, or any reflection of the death. Do "
            + "not write weather as a mirror of the moment. Same for heat - sweat "
            + "on a brow is a body fact; the sun 'beating like a heart' is not.";

        /// <summary>
        /// Written against the exact field labels that BuildWitnessSection emits. "Tending the
        /// deceased: yes", "Witness emotional weight: high" and the signed opinion format must stay
        /// in step with that method, or the model never sees the flags this text tells it to
        /// honour.
        /// </summary>
        private const string WitnessModulation =
            "Tune the emotional register of the witness sentence to their TRAITS, "
            + "RELATIONSHIP, OPINION number, AGE, GENDER, and what they were "
            + "CURRENTLY doing - all drawn from the brief. The reaction is THEIR "
            + "reaction, not a default.\n\n"
            + "Honor the witness's traits literally.\n\n"
            + "DAMPENING traits override default grief - the witness does NOT mourn:\n"
            + "- Psychopath: clinical acknowledgment, no emotional charge.\n"
            + "- Bloodlust: satisfaction, hunger for more.\n"
            + "- Cannibal: perhaps a practical thought about the body.\n\n"
            + "Other relevant traits (modulate naturally per their nature): Depressive, "
            + "Volatile, Abrasive, Kind, Sanguine, Optimist, Cool-headed, Ascetic.\n\n"
            + "Relationship register:\n"
            + "- Spouse, lover, fiance, parent, child (absent dampening traits): tears, "
            + "folding, the dropped tool, the unfinished motion arrested mid-air.\n"
            + "- Sibling, family: family grief, often complex.\n"
            + "- Rival, ex-spouse, hostile acquaintance: relief, contempt, "
            + "indifference, even satisfaction.\n"
            + "- Acquaintance: warmth or distance scaling with the opinion number "
            + "(the brief shows it as +N or -N on a -100 to +100 scale).\n\n"
            + "Physical contact rule: pawns in this world are spread apart. The "
            + "witness is NOT touching the deceased UNLESS the brief contains "
            + "'Tending the deceased: yes' (meaning they were actively treating "
            + "wounds, performing surgery, or otherwise hands-on at the moment of "
            + "death). Default to distance-aware grief: the dropped bowl, the "
            + "abandoned task, the stopped step, tears that fall, the body folding "
            + "forward, the hand half-raised to the witness's own face. No "
            + "holding, cradling, or touching the deceased's body unless the "
            + "tending flag is set.\n\n"
            + "Anchor the witness sentence in what they were CURRENTLY doing - the "
            + "task interrupted is a strong specific detail (the bandage "
            + "half-unwound, the bowl set down, the rifle still raised at empty air).\n\n"
            + "Length:\n"
            + "- DEFAULT: one sentence (15-25 words). Most witnesses get this.\n"
            + "- EXTENDED (only when the brief shows 'Witness emotional weight: high'): "
            + "the witness response MAY grow to 2-3 sentences (35-65 words). The "
            + "extension is PERMISSION, not instruction. Use it when the trait "
            + "collision, the long history, or the tending hands genuinely demand "
            + "the room.\n"
            + "- Brevity beats inflation. A psychopath spouse can still be ONE cold "
            + "sentence even with high weight.\n"
            + "- Never more than 3 sentences for the witness.\n\n"
            + "DO NOT default to generic grief regardless of who the witness is. "
            + "If the brief says 'Psychopath,' do not write tears.";

        /// <summary>
        /// Appended last to every system prompt. The names the model tags here are the same names
        /// later passed as a longest-first list to PrimerGameComponent.Colorize in Prepend.
        /// </summary>
        private const string NameTagRule =
            "NAME TAG rule: wrap EVERY named character mention (colonist, animal, newcomer, "
            + "witness, attacker, faction member, target) in <name>...</name> tags every time "
            + "their name appears, including first mention and all subsequent mentions. "
            + "Examples: <name>Marta</name>, <name>Spot</name>, <name>Captain Vex</name>. "
            + "Use the exact name form from the brief; do not change spelling or shorten "
            + "unless the brief uses a shorter form. Apply to single-word first names, full "
            + "names, and nicknames. Do NOT tag pronouns, bare titles (the captain, the "
            + "trader), generic descriptors (the visitor, the stranger), or faction/group "
            + "names (those are colored by the game).";

        // Short, instantaneous-death register.
        private const string SystemPromptSudden =
            "You are writing a single short paragraph (60-100 words) capturing a Rimworld "
            + "colonist's split-second before death. The death is SUDDEN.\n\n"
            + "Style: cover at most three seconds of real time. The half-second between "
            + "alive and gone. Short, fragmentary sentences are welcome. The body knows "
            + "before the mind. Outward, impact-direction energy. Use verbs like snapped, "
            + "struck, cut, slammed, jolted - never drifted, slipped, faded, eased.\n\n"
            + ClicheBans + "\n\n"
            + WeatherIsBodyNotMetaphor + "\n\n"
            + "Use third-person past tense. Use only facts in the brief. Do not invent "
            + "attackers, weapons, locations, past events, or relationships not listed. "
            + "Do not put words in any character's mouth - no dialogue, no exclamations.\n\n"
            + "If the brief lists a witness, append exactly one sentence (15-25 words) to "
            + "the same paragraph capturing the witness's frozen instant of reaction - the "
            + "body's lag before the mind catches up, an unfinished gesture, comprehension "
            + "not yet arrived. The witness is still in the world that existed half a "
            + "second ago. No dialogue, no exclamations.\n\n"
            + WitnessModulation + "\n\n"
            + "Output plain prose. No headers, no markdown, no leading or trailing "
            + "whitespace. Wrap ONLY proper-named places or vehicles (e.g., <place>The "
            + "Helios</place>, <place>Carter's Bluff</place>) in <place>...</place> tags. "
            + "Do NOT tag generic locations like 'the bedroom', 'the kitchen', 'the "
            + "colony', 'the workshop', 'the rim', or any room/feature without a unique "
            + "proper name. When in doubt, leave untagged. Do not tag colonist or "
            + "animal names with <place>; use <name> tags for those (see NAME TAG rule). "
            + NameTagRule;

        // Slow-fade register for illness and long bleeding.
        private const string SystemPromptLingering =
            "You are writing a single short paragraph (60-100 words) capturing a Rimworld "
            + "colonist's final moments as their life fades. The death is LINGERING.\n\n"
            + "Style: the moment stretches across minutes, hours, or longer - not a "
            + "single instant. Longer flowing clauses, breath-paced rhythm. Inward "
            + "retreat - awareness narrowing rather than the world impacting them. The "
            + "lingering register includes verbs like dimmed, settled, eased, narrowed, "
            + "thinned, rattled, slackened, glazed, loosened. Avoid impact verbs (snapped, "
            + "struck, slammed, jolted); those belong to sudden deaths.\n\n"
            + ClicheBans + "\n\n"
            + WeatherIsBodyNotMetaphor + "\n\n"
            + "Use third-person past tense. Use only facts in the brief. Do not invent "
            + "attackers, weapons, locations, past events, or relationships not listed. "
            + "Do not put words in any character's mouth - no dialogue, no exclamations.\n\n"
            + "If the brief lists a witness, append exactly one sentence (15-25 words) to "
            + "the same paragraph capturing the witness in the long after - the breath "
            + "finally let out, the relief shadowed by guilt, the long-anticipated moment "
            + "finally arriving. The death is not a surprise to them. No dialogue, no "
            + "exclamations.\n\n"
            + WitnessModulation + "\n\n"
            + "Output plain prose. No headers, no markdown, no leading or trailing "
            + "whitespace. Wrap ONLY proper-named places or vehicles (e.g., <place>The "
            + "Helios</place>, <place>Carter's Bluff</place>) in <place>...</place> tags. "
            + "Do NOT tag generic locations like 'the bedroom', 'the kitchen', 'the "
            + "colony', 'the workshop', 'the rim', or any room/feature without a unique "
            + "proper name. When in doubt, leave untagged. Do not tag colonist or "
            + "animal names with <place>; use <name> tags for those (see NAME TAG rule). "
            + NameTagRule;

        // Multi-impact register: the body fails in waves over a few seconds.
        private const string SystemPromptViolent =
            "You are writing a single short paragraph (60-100 words) capturing a Rimworld "
            + "colonist's death over a few seconds. The death is VIOLENT - multi-impact, "
            + "sequential, not instantaneous.\n\n"
            + "Style: cover 2 to 15 seconds of real time. The body fails in waves, not a "
            + "single instant. Compound clauses and short sentence fragments together - the "
            + "mind is half-catching up while the body is already failing. Sequential, not "
            + "simultaneous: one thing, then another, then another. The dying person is "
            + "aware but overwhelmed, fragmentary thoughts only. Both impact verbs (snapped, "
            + "struck, jolted) and failing verbs (buckled, faltered, blurred, stuttered, "
            + "kept, tried, couldn't) can appear, mixed and in quick succession.\n\n"
            + ClicheBans + "\n\n"
            + WeatherIsBodyNotMetaphor + "\n\n"
            + "Use third-person past tense. Use only facts in the brief. Do not invent "
            + "attackers, weapons, locations, past events, or relationships not listed. "
            + "Do not put words in any character's mouth - no dialogue, no exclamations.\n\n"
            + "If the brief lists a witness, append exactly one sentence (15-25 words) to "
            + "the same paragraph capturing the witness catching up to what just happened - "
            + "recognition arriving in waves, an unfinished motion the body cannot complete, "
            + "the half-raised hand. The witness is a step behind the events. No dialogue, "
            + "no exclamations.\n\n"
            + WitnessModulation + "\n\n"
            + "Output plain prose. No headers, no markdown, no leading or trailing "
            + "whitespace. Wrap ONLY proper-named places or vehicles (e.g., <place>The "
            + "Helios</place>, <place>Carter's Bluff</place>) in <place>...</place> tags. "
            + "Do NOT tag generic locations like 'the bedroom', 'the kitchen', 'the "
            + "colony', 'the workshop', 'the rim', or any room/feature without a unique "
            + "proper name. When in doubt, leave untagged. Do not tag colonist or "
            + "animal names with <place>; use <name> tags for those (see NAME TAG rule). "
            + NameTagRule;

        /// <summary>
        /// Chosen by BuildSystemPrompt for the "pet" class, which ClassifyDeath gives to any
        /// animal. Its witness wording speaks of the bond-holder. SelectWitness does not target
        /// that pawn directly, but a Bond relation scores 85 in RelationshipScore, so a bond-holder
        /// in range ranks near the top.
        /// </summary>
        private const string SystemPromptPet =
            "You are writing a single short paragraph (60-100 words) capturing a bonded "
            + "Rimworld animal's final sensory moment.\n\n"
            + "Style: primal, sensory, present-physical. Smell, warmth, the pack, the "
            + "hand. NO human-style inner monologue, no reasoning, no narrative "
            + "reflection - the animal does not think in human language and does not "
            + "'know it is dying.'\n\n"
            + ClicheBans + "\n\n"
            + WeatherIsBodyNotMetaphor + "\n\n"
            + "Additional ban for pets: no anthropomorphic projection. The animal does "
            + "not contemplate, mourn, or comprehend.\n\n"
            + "Use third-person past tense. Use only facts in the brief. Do not invent "
            + "attackers, weapons, locations, past events, or relationships not listed.\n\n"
            + "If the brief lists a witness (the bond-holder), append exactly one "
            + "sentence (15-25 words) to the same paragraph capturing the human's "
            + "internal reaction - thoughts and expressions only, no dialogue.\n\n"
            + WitnessModulation + "\n\n"
            + "Output plain prose. No headers, no markdown, no leading or trailing "
            + "whitespace. Wrap ONLY proper-named places or vehicles (e.g., <place>The "
            + "Helios</place>, <place>Carter's Bluff</place>) in <place>...</place> tags. "
            + "Do NOT tag generic locations like 'the bedroom', 'the kitchen', 'the "
            + "colony', 'the workshop', 'the rim', or any room/feature without a unique "
            + "proper name. When in doubt, leave untagged. Do not tag colonist or "
            + "animal names with <place>; use <name> tags for those (see NAME TAG rule). "
            + NameTagRule;

        /// <summary>
        /// Width and height of the portrait render. ReadPixels in CapturePortraitPng reads a
        /// rectangle of this same size, so the render size and the read size must match.
        /// </summary>
        public const int PortraitSize = 192;
        /// <summary>
        /// Passed to Texture2D.EncodeToJPG, whose quality scale runs from 1 to 100.
        /// </summary>
        public const int PortraitJpegQuality = 80;

        /// <summary>
        /// Deaths waiting for the deferred witness pass. OnPawnKilled appends entries and
        /// ProcessPendingDeaths removes each one when its tick arrives, so the order of entries
        /// carries no meaning.
        /// </summary>
        private static readonly List<PendingDeath> pendingDeaths = new List<PendingDeath>();

        #region Hook

        /// <summary>
        /// Entry point, called with the game's kill arguments. The guards run in a fixed order:
        /// settings, feature flag, null pawn, faction, map, eligibility, API key, game component,
        /// rate gate and letter lookup. Any early return leaves the game's letter untouched. Once
        /// the letter swap has happened, a burst still keeps the custom letter, with its brief but
        /// no prose.
        /// </summary>
        public static void OnPawnKilled(Pawn deceased, DamageInfo? dinfo, Hediff hediff)
        {
            var settings = FictionPrimerMod.Settings;
            if (settings == null) { Log.Warning("[Fiction Primer] death hook fired but settings null"); return; }
            if (!settings.enableDeathMoments) return;
            if (deceased == null) return;
            // Cheap faction filter placed before the log line, so deaths outside the player
            // faction leave no trace. IsEligible repeats the check later.
            if (deceased.Faction != Faction.OfPlayer) return;

            FictionPrimerLog.Msg($"[Fiction Primer] death observed: {deceased.LabelShort} (kind={deceased.kindDef?.defName ?? "?"}, animal={deceased.RaceProps?.Animal ?? false})");

            // Without a held map there is nothing to choose a witness from, no room, and no
            // weather for the brief.
            if (deceased.MapHeld == null)
            {
                FictionPrimerLog.Msg("[Fiction Primer] death moment skipped: no MapHeld (caravan or world-level death)");
                return;
            }
            if (!IsEligible(deceased))
            {
                FictionPrimerLog.Msg($"[Fiction Primer] death moment skipped: {deceased.LabelShort} not eligible (slave, prisoner, too new as colonist, non-bonded animal, etc.)");
                return;
            }

            string apiBase = settings.apiBaseUrl ?? "";
            bool isLocal = apiBase.Contains("localhost") || apiBase.Contains("127.0.0.1") || apiBase.Contains("0.0.0.0");
            if (string.IsNullOrEmpty(settings.apiKey) && !isLocal)
            {
                Log.Warning("[Fiction Primer] death moment skipped: no API key configured");
                return;
            }

            // The component supplies the rate gate, the snapshot portrait and the burst counter
            // used below, so the hook cannot proceed without it.
            var comp = Current.Game?.GetComponent<PrimerGameComponent>();
            if (comp == null)
            {
                Log.Warning("[Fiction Primer] death moment skipped: PrimerGameComponent missing");
                return;
            }
            // When CanGenerateNow refuses, it puts its reason in blocked, and that reason is only
            // logged here.
            if (!comp.CanGenerateNow(out string blocked))
            {
                FictionPrimerLog.Msg($"[Fiction Primer] death moment skipped: {blocked}");
                return;
            }

            // The letter has to be found before anything is built or changed, because the whole
            // feature works by replacing it.
            var vanilla = FindLetterForPawn(deceased);
            if (vanilla == null)
            {
                Log.Warning($"[Fiction Primer] death moment: could not find vanilla death letter for {deceased.LabelShort} - dumping last 3 letters for diagnosis");
                DumpRecentLetters();
                return;
            }

            // Classification runs now, on the death tick, while the hediffs and the battle log
            // still describe the moment of death.
            var deathClass = ClassifyDeath(deceased, dinfo, hediff);
            // Witness selection is deferred ~1 second so adjacent colonists can
            // finish reacting in-world; the brief is built without a witness now.
            var brief = BuildBrief(deceased, dinfo, hediff, deathClass, null);
            // The game's own text is kept separately so that Prepend and the error bodies can
            // always rebuild the letter around it.
            var originalText = vanilla.Text.RawText ?? "";
            var causeSummary = BuildCauseSummary(deathClass, dinfo, hediff);
            // The full name goes to the letter header and to name colouring during regeneration;
            // the brief itself uses the short name.
            var deceasedName = deceased.Name?.ToStringFull ?? deceased.LabelShort ?? "Unknown";

            // Null only when the letter def is missing; the game letter then stays in place and
            // nothing is queued.
            var replacement = SwapLetterToCustom(vanilla, brief, deathClass, originalText, causeSummary, deceasedName);
            if (replacement == null) return;

            // Prefer the component's snapshot portrait; fall back to a fresh render.
            string initialPortrait = comp.TakeSnapshotPortrait(deceased);
            replacement.portraitPng = !string.IsNullOrEmpty(initialPortrait)
                ? initialPortrait
                : CapturePortraitPng(deceased);

            // Checked only after the swap and the portrait, so a death that trips the burst cap
            // still leaves a complete custom letter that can be generated by hand later.
            if (comp.RecordDeathAndCheckBurst())
            {
                // Burst cap hit - skip the deferred witness pass and the
                // generation entirely. The letter still lands so the player
                // sees someone died; prose can be triggered manually from the letter.
                FictionPrimerLog.Msg("[Fiction Primer] death moment skipped: burst threshold reached - prose can be triggered manually from the letter button");
                return;
            }

            // Queue for deferred witness selection and LLM generation.
            pendingDeaths.Add(new PendingDeath
            {
                Deceased = deceased,
                Dinfo = dinfo,
                DeathClass = deathClass,
                Letter = replacement,
                ProcessAtTick = (Find.TickManager?.TicksGame ?? 0) + WitnessSelectionDelayTicks,
            });
            // The generation is counted here, at queue time. The deferred pass starts the call
            // later without consulting the component again.
            comp.RecordGenerationCall();
            FictionPrimerLog.Msg($"[Fiction Primer] death moment: enqueued for {deceased.LabelShort} ({deathClass}); witness selection deferred {WitnessSelectionDelayTicks} ticks");
        }

        /// <summary>
        /// Processes queued deaths whose witness-selection delay has elapsed.
        /// </summary>
        public static void ProcessPendingDeaths()
        {
            // The tick lookup and the loop run only when something is queued.
            if (pendingDeaths.Count == 0) return;
            // Falls back to tick 0 when there is no tick manager. Every entry's ProcessAtTick is
            // then still in the future, so nothing is processed.
            int current = Find.TickManager?.TicksGame ?? 0;
            // Walks backwards so that RemoveAt(i) shifts only entries that have already been
            // visited.
            for (int i = pendingDeaths.Count - 1; i >= 0; i--)
            {
                var pd = pendingDeaths[i];
                if (current < pd.ProcessAtTick) continue;
                // The entry is removed before it is processed, so an exception during processing
                // does not leave it to fail again on every later call.
                pendingDeaths.RemoveAt(i);
                // Each entry has its own try, so one failing death does not stop the others that
                // are due on the same call.
                try { ProcessPendingDeath(pd); }
                catch (Exception e) { Log.Warning("[Fiction Primer] deferred death processing failed: " + e); }
            }
        }

        /// <summary>
        /// Runs once per queued death. If prose already exists, for example because the player
        /// generated it from the letter before the delay ran out, it does nothing. Otherwise it
        /// adds a witness to the stored brief and starts generation with the tone preset current at
        /// this moment.
        /// </summary>
        private static void ProcessPendingDeath(PendingDeath pd)
        {
            var settings = FictionPrimerMod.Settings;
            if (settings == null) return;
            if (pd.Letter == null) return;
            if (pd.Letter.generated)
            {
                FictionPrimerLog.Msg($"[Fiction Primer] deferred witness pass skipped for {pd.Letter.deceasedName}: prose already generated");
                return;
            }
            // Witness selection happens now, after the delay, using where living pawns are
            // standing at this tick.
            var witness = SelectWitness(pd.Deceased, pd.Dinfo);
            if (witness != null)
            {
                // The new brief is written back onto the letter, so a later manual regeneration
                // reuses it with the witness included.
                pd.Letter.brief = InsertWitnessSection(pd.Letter.brief, pd.Deceased, witness);
                FictionPrimerLog.Msg($"[Fiction Primer] deferred witness for {pd.Letter.deceasedName}: {witness.LabelShort}");
            }
            else
            {
                FictionPrimerLog.Msg($"[Fiction Primer] deferred witness for {pd.Letter.deceasedName}: none alive in range");
            }
            // Ordinal set: adding the deceased's and the witness's names twice, or a name
            // CollectNames already returned, leaves a single copy.
            var names = new HashSet<string>(PrimerGameComponent.CollectNames(), StringComparer.Ordinal);
            PrimerGameComponent.AddName(names, pd.Deceased.Name);
            if (witness != null) PrimerGameComponent.AddName(names, witness.Name);
            // Longest first, so a full name such as "Ann Rees" comes ahead of a shorter name
            // contained in it, such as "Ann", in the list given to Colorize.
            var nameList = names.OrderByDescending(n => n.Length).ToList();
            string sys   = BuildSystemPrompt(pd.DeathClass, settings.tonePreset);
            GenerateAsync(pd.Letter, pd.Letter.brief, sys, nameList);
        }

        /// <summary>
        /// Splices the witness section just before the "=== OUTPUT FORMAT ===" marker, so the
        /// format instructions stay at the end of the brief. Without the marker, the section is
        /// appended at the end.
        /// </summary>
        private static string InsertWitnessSection(string brief, Pawn deceased, Pawn witness)
        {
            // An empty or null brief is returned unchanged, with no witness added.
            if (string.IsNullOrEmpty(brief)) return brief;
            var section = BuildWitnessSection(deceased, witness);
            const string fmtMarker = "=== OUTPUT FORMAT ===";
            int idx = brief.IndexOf(fmtMarker, StringComparison.Ordinal);
            if (idx < 0)
            {
                Log.Warning("[Fiction Primer] OUTPUT FORMAT marker missing - appending witness section");
                return brief + "\n" + section;
            }
            // Example: "...=== CAUSE ===\nDamage: cut\n=== OUTPUT FORMAT ===\nUse only..." becomes
            // the text before the marker, then the witness section, a newline, and the marker with
            // everything after it.
            return brief.Substring(0, idx) + section + "\n" + brief.Substring(idx);
        }

        /// <summary>
        /// Generates prose for a letter that already has its brief but no prose yet -
        /// typically because the auto-fired generation was skipped. Rebuilds the
        /// system prompt from the stored deathClass + current tone, reuses the
        /// existing brief, and runs LLMClient.GenerateAsync.
        /// </summary>
        public static void GenerateForLetter(ChoiceLetter_DeathMoment letter)
        {
            // Manual path, started from the letter. Every refusal is shown to the player as an
            // on-screen message rather than only logged. The letter's stored deathClass picks the
            // register, and the current tone preset picks the epitaph style.
            if (letter == null) return;
            var settings = FictionPrimerMod.Settings;
            if (settings == null) return;

            string apiBase = settings.apiBaseUrl ?? "";
            // The same local-endpoint test as in OnPawnKilled: a key is needed only when the base
            // URL contains none of the local host strings.
            bool isLocal = apiBase.Contains("localhost") || apiBase.Contains("127.0.0.1") || apiBase.Contains("0.0.0.0");
            if (string.IsNullOrEmpty(settings.apiKey) && !isLocal)
            {
                Messages.Message("Fiction Primer: no API key configured.", MessageTypeDefOf.RejectInput, false);
                return;
            }
            // Without a stored brief there are no facts to send, so generation cannot be rebuilt
            // here.
            if (string.IsNullOrEmpty(letter.brief))
            {
                Messages.Message("Fiction Primer: this letter has no stored brief; cannot regenerate.", MessageTypeDefOf.RejectInput, false);
                return;
            }
            var comp = Current.Game?.GetComponent<PrimerGameComponent>();
            if (comp == null)
            {
                Messages.Message("Fiction Primer: generation unavailable (no game component).", MessageTypeDefOf.RejectInput, false);
                return;
            }
            if (!comp.CanGenerateNow(out string blocked))
            {
                Messages.Message("Fiction Primer: " + blocked + ".", MessageTypeDefOf.RejectInput, false);
                return;
            }

            // Counted before the call starts, the same as the automatic path does at queue time.
            comp.RecordGenerationCall();
            // Include the deceased's full name and its longer tokens so they get colorized.
            var names = new HashSet<string>(PrimerGameComponent.CollectNames(), StringComparer.Ordinal);
            // Only the deceased's name is added explicitly. A witness named in the stored brief
            // gets colour only if CollectNames already returns that name.
            if (!string.IsNullOrEmpty(letter.deceasedName))
            {
                names.Add(letter.deceasedName);
                // Space-split tokens of two or more characters are added as well. Example: "Ann
                // Rees" adds "Ann Rees", "Ann" and "Rees"; a one-letter token such as an initial
                // is skipped.
                foreach (var tok in letter.deceasedName.Split(' '))
                    if (tok.Length >= 2) names.Add(tok);
            }
            var nameListForRegen = names.OrderByDescending(n => n.Length).ToList();

            // Toasts default to on when settings are missing.
            if (FictionPrimerMod.Settings?.showGenerationToasts ?? true) Messages.Message("Fiction Primer: generating death moment...", MessageTypeDefOf.NeutralEvent, false);
            // The death class comes from the letter, while the tone comes from the current
            // settings, so the epitaph style follows the present preset rather than the one active
            // at death.
            string sys = BuildSystemPrompt(letter.deathClass, settings.tonePreset);
            GenerateAsync(letter, letter.brief, sys, nameListForRegen);
        }

        #endregion

        // ----------------------------------------------------------------------
        // Letter replacement
        // ----------------------------------------------------------------------

        /// <summary>
        /// Build a custom ChoiceLetter_DeathMoment that carries the captured
        /// brief, remove the vanilla letter and register the replacement.
        ///
        /// Returns null only if the letter def is missing; the caller then
        /// leaves the original letter intact.
        /// </summary>
        private static ChoiceLetter_DeathMoment SwapLetterToCustom(
            ChoiceLetter vanilla,
            string brief,
            string deathClass,
            string originalText,
            string causeSummary,
            string deceasedName)
        {
            // The lookup is silent: a missing def returns null, and the method then gives up
            // instead of throwing.
            var def = DefDatabase<LetterDef>.GetNamedSilentFail("FictionPrimer_DeathMoment");
            if (def == null)
            {
                Log.Warning("[Fiction Primer] FictionPrimer_DeathMoment def missing - keeping vanilla letter");
                return null;
            }

            // Placeholder text shown until GenerateAsync replaces it with its own placeholder,
            // then with prose or an error.
            string initialText = "<i>Generating...</i>\n\n" + originalText;
            // The cast throws unless the def's letter class produces a ChoiceLetter_DeathMoment.
            var replacement = (ChoiceLetter_DeathMoment)LetterMaker.MakeLetter(
                vanilla.Label, initialText, def, (Faction)null, (Quest)null);

            // Copying the look targets keeps the letter's jump-to button pointing at the pawn or
            // corpse, and FindLetterForPawn depends on those targets.
            replacement.lookTargets = vanilla.lookTargets;
            replacement.relatedFaction = vanilla.relatedFaction;
            replacement.brief = brief;
            replacement.deathClass = deathClass;
            replacement.originalText = originalText;
            replacement.causeSummary = causeSummary;
            replacement.deceasedName = deceasedName;
            // Stays false until the prose has been prepended.
            replacement.generated = false;

            // The game letter is removed before the replacement arrives, so the stack never shows
            // both.
            PrimerGameComponent.RemoveLetterCompletely(vanilla);
            PrimerGameComponent.ReceiveLetterSilently(replacement);

            return replacement;
        }

        /// <summary>
        /// Best-effort single-line cause extraction for the letter header.
        /// Uses the same sources the brief does but compresses to "weapon, faction"
        /// or "hediff label" - one short phrase, no LLM call.
        /// </summary>
        private static string BuildCauseSummary(string deathClass, DamageInfo? dinfo, Hediff hediff)
        {
            // An unrecognised class falls through to the plain head "Death".
            string head = (deathClass == "sudden")   ? "Sudden"
                        : (deathClass == "violent")  ? "Violent"
                        : (deathClass == "lingering") ? "Lingering"
                        : (deathClass == "pet")      ? "Bonded animal"
                        : "Death";
            string detail = null;
            if (dinfo.HasValue)
            {
                var info = dinfo.Value;
                // A pawn killer is described by weapon plus faction when it holds a weapon, and
                // otherwise by its kind label or short label. Example: a pawn with a revolver and
                // no faction gives "Sudden - revolver".
                if (info.Instigator is Pawn atk)
                {
                    string fac = atk.Faction?.Name;
                    string wpn = atk.equipment?.Primary?.def?.label;
                    detail = !string.IsNullOrEmpty(wpn)
                        ? wpn + (fac != null ? ", " + fac : "")
                        : (atk.kindDef?.label ?? atk.LabelShort);
                }
                else if (info.Def != null)
                {
                    detail = info.Def.label;
                }
            }
            else if (hediff != null)
            {
                detail = hediff.LabelCap;
            }
            // With no detail found, the header is just the class word, such as "Lingering".
            return string.IsNullOrEmpty(detail) ? head : $"{head} - {detail}";
        }

        // ----------------------------------------------------------------------
        // Async LLM round trip
        // ----------------------------------------------------------------------

        private static void GenerateAsync(ChoiceLetter_DeathMoment letter, string brief, string systemPrompt, IList<string> names)
        {
            // Settings and the original text are read here on the calling thread, and the
            // background task uses these captured values.
            var settings = FictionPrimerMod.Settings;
            string originalText = letter.originalText ?? "";

            // Run on a background thread; only touch RimWorld state from the main
            // thread via PrimerGameComponent.RunOnMainThread.
            letter.Text = "<i>(Generating prose...)</i>\n\n" + originalText;

            // Task.Run moves the network wait off the game thread. Every write to the letter
            // inside it goes through PrimerGameComponent.RunOnMainThread.
            Task.Run(async () =>
            {
                try
                {
                    // ConfigureAwait(false) lets the continuation run on a pool thread, which is
                    // why the results below are handed back to the main thread instead of being
                    // applied directly. default passes no cancellation token.
                    string content = await LLMClient.GenerateAsync(systemPrompt, brief, settings, default).ConfigureAwait(false);
                    // A null reply is treated the same as an empty one.
                    string trimmed = (content ?? "").Trim();
                    if (string.IsNullOrEmpty(trimmed))
                    {
                        Log.Warning("[Fiction Primer] death moment generation returned empty content; letter will show error");
                        PrimerGameComponent.RunOnMainThread(() =>
                        {
                            if (letter != null)
                                letter.Text = PrimerGameComponent.BuildLetterErrorBody("empty content", originalText);
                        });
                        return;
                    }
                    // A reply that starts with the epitaph marker has empty prose and takes the
                    // error branch below.
                    var (prose, epitaph) = ParseProseAndEpitaph(trimmed);
                    if (string.IsNullOrEmpty(prose))
                    {
                        Log.Warning("[Fiction Primer] death moment generation produced no usable prose; letter will show error");
                        PrimerGameComponent.RunOnMainThread(() =>
                        {
                            if (letter != null)
                                letter.Text = PrimerGameComponent.BuildLetterErrorBody("empty content", originalText);
                        });
                        return;
                    }
                    // On success, Prepend runs on the main thread with the names list captured by
                    // the caller.
                    PrimerGameComponent.RunOnMainThread(() => Prepend(letter, originalText, prose, epitaph, names));
                }
                catch (Exception e)
                {
                    // The message is copied into a local before the lambda, so the queued error
                    // body uses this text.
                    string msg = e.Message;
                    Log.Warning("[Fiction Primer] Death moment generation failed: " + msg);
                    PrimerGameComponent.RunOnMainThread(() =>
                    {
                        if (letter != null)
                            letter.Text = PrimerGameComponent.BuildLetterErrorBody(msg, originalText);
                        // Only the exception path shows this toast; the two empty-content paths
                        // above update the letter text alone.
                        Messages.Message("Fiction Primer: prose generation failed. You can retry from the letter.", MessageTypeDefOf.CautionInput, false);
                    });
                }
            });
        }

        /// <summary>
        /// Parse the LLM response into (prose, epitaph). The system prompt asks the
        /// model to separate them with a paragraph break followed by "EPITAPH: ".
        /// Tolerant of mixed case and trailing whitespace.
        /// </summary>
        private static (string prose, string epitaph) ParseProseAndEpitaph(string content)
        {
            // Null or empty input is returned as prose with no epitaph.
            if (string.IsNullOrEmpty(content)) return (content, null);
            const string marker = "EPITAPH:";
            // Case-insensitive search for the first occurrence, so "Epitaph:" or "epitaph:" also
            // split the reply.
            int idx = content.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            // Without a marker, the whole trimmed reply is prose and the epitaph is null.
            if (idx < 0) return (content.Trim(), null);

            // Example: "She fell.\n\nEPITAPH: Kept the stove lit.\nextra" gives the prose "She
            // fell." and the epitaph "Kept the stove lit."; the trailing "extra" line is dropped.
            string prose = content.Substring(0, idx).TrimEnd();
            string epitaph = content.Substring(idx + marker.Length).Trim();
            // Epitaph is the first line after the marker.
            int nl = epitaph.IndexOf('\n');
            string epLine = nl >= 0 ? epitaph.Substring(0, nl).Trim() : epitaph;
            // A marker followed by nothing but whitespace yields a null epitaph instead of an
            // empty string.
            return (prose, string.IsNullOrEmpty(epLine) ? null : epLine);
        }

        /// <summary>
        /// Render the pawn's portrait via PortraitsCache and return it as a
        /// base64-encoded JPG, or null on failure.
        /// </summary>
        public static string CapturePortraitPng(Pawn pawn, PawnHealthState healthOverride = PawnHealthState.Mobile)
        {
            // Returns base64 text of JPEG bytes, or null on a null pawn, a missing render, an
            // empty encoding or any exception.
            if (pawn == null) return null;
            try
            {
                var size = new Vector2(PortraitSize, PortraitSize);
                // Renders a square PortraitSize image facing south, with the pawn's health state
                // replaced by healthOverride for the render.
                RenderTexture tempRT = PortraitsCache.Get(
                    pawn, size, Rot4.South, new Vector3(0f, 0f, 0.30f),
                    1.4f, true, false,
                    true, true,
                    null, null,
                    false, healthOverride);
                // A missing render gives null rather than an exception.
                if (tempRT == null) return null;

                // Save and restore RenderTexture.active around the pixel read.
                var prevActive = RenderTexture.active;
                RenderTexture.active = tempRT;
                // RGBA32 without mipmaps, sized exactly to the read rectangle.
                var tmpTex = new Texture2D(PortraitSize, PortraitSize, TextureFormat.RGBA32, false);
                tmpTex.ReadPixels(new Rect(0, 0, PortraitSize, PortraitSize), 0, 0);
                tmpTex.Apply();
                RenderTexture.active = prevActive;

                // Composite translucent pixels against the window background color
                // so the encoded image has no transparency.
                var bg = Widgets.WindowBGFillColor;
                Color[] pixels = tmpTex.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    float a = pixels[i].a;
                    // Pixels that are effectively opaque are left as they are.
                    if (a >= 0.999f) continue;
                    float ia = 1f - a;
                    pixels[i] = new Color(
                        pixels[i].r * a + bg.r * ia,
                        pixels[i].g * a + bg.g * ia,
                        pixels[i].b * a + bg.b * ia,
                        1f);
                }
                tmpTex.SetPixels(pixels);
                tmpTex.Apply();

                byte[] png = tmpTex.EncodeToJPG(PortraitJpegQuality);
                // Only the temporary Texture2D is destroyed here; the RenderTexture came from
                // PortraitsCache and is left alone.
                UnityEngine.Object.Destroy(tmpTex);

                // An empty encoding counts as a failure.
                if (png == null || png.Length == 0) return null;
                return Convert.ToBase64String(png);
            }
            catch (Exception e)
            {
                Log.Warning("[Fiction Primer] portrait capture failed: " + e.Message);
                return null;
            }
        }

        #region Prompt + Brief

        /// <summary>
        /// Builds the system prompt from the classified death class's base prompt
        /// followed by the epitaph instruction for the chosen tone preset.
        /// </summary>
        private static string BuildSystemPrompt(string deathClass, string tonePreset)
        {
            // Any class other than pet, lingering or violent, including null, gets the sudden
            // prompt.
            string basePrompt;
            switch (deathClass)
            {
                case "pet":     basePrompt = SystemPromptPet; break;
                case "lingering": basePrompt = SystemPromptLingering; break;
                case "violent":  basePrompt = SystemPromptViolent; break;
                default:        basePrompt = SystemPromptSudden; break;
            }
            // The epitaph instruction always comes last, after the class prompt, so it is the
            // final instruction the model reads.
            return basePrompt
                + "\n\n"
                + BuildEpitaphInstruction(tonePreset);
        }

        /// <summary>
        /// Closing instruction asking for a single-line epitaph after the prose,
        /// with its style line chosen by the tone preset.
        /// </summary>
        private static string BuildEpitaphInstruction(string tonePreset)
        {
            // A null or unrecognised preset gets the dry-chronicler style line.
            string toneLine;
            switch (tonePreset)
            {
                case "grimdark":
                    toneLine = "Style: sparse, elemental fragments. Stripped imagery, no abstractions, no consolation.";
                    break;
                case "hopeful":
                    toneLine = "Style: solemn third-person. Brief, dignified, warm. No religious language unless the deceased's ideoligion calls for it.";
                    break;
                case "pulpy":
                    toneLine = "Style: a single line that distills the pawn's defining trait or skill into a short aphorism.";
                    break;
                default:
                    toneLine = "Style: dry, observational, the colony's chronicler making a small note. Wry but never cruel; never punch down at grief.";
                    break;
            }
            // The literal "EPITAPH: " token requested here is the marker ParseProseAndEpitaph
            // searches for; changing one without the other loses every epitaph.
            return "After the paragraph above, write a blank line, then 'EPITAPH: ' (literally that token in capitals "
                + "followed by a colon and a space) followed by a single line of at most 20 words. "
                + toneLine
                + " Forbidden categories - avoid all of these: metaphors of light/dark/sleep/journey/transition; "
                + "abstract nouns about death (peace, fate, soul, eternity, beyond, finality); religious or afterlife "
                + "language unless the deceased's ideoligion calls for it; anything that could appear on a tombstone, "
                + "in a war memorial, or in a film voiceover. Stay in concrete, specific detail anchored to a fact in "
                + "the brief. Use only facts in the brief. The epitaph is the LAST thing in your output - do not write "
                + "anything after it.";
        }

        /// <summary>
        /// Animals qualify only when they have a Bond relation whose pawn is in the player faction.
        /// Humanlike pawns must be colonists who are not slaves, and, unless the game component
        /// marks them as starting colonists, they must have been colonists for at least the
        /// configured number of days.
        /// </summary>
        private static bool IsEligible(Pawn pawn)
        {
            if (pawn.Faction != Faction.OfPlayer) return false;

            if (pawn.RaceProps != null && pawn.RaceProps.Animal)
            {
                var bonded = pawn.relations?.GetFirstDirectRelationPawn(PawnRelationDefOf.Bond);
                return bonded != null && bonded.Faction == Faction.OfPlayer;
            }
            if (!pawn.IsColonist) return false;
            if (pawn.IsSlave) return false;

            // Defaults to 1 day when settings are missing; a value of 0 or below switches the age
            // check off.
            int minDays = FictionPrimerMod.Settings?.deathMomentMinDays ?? 1;
            if (minDays > 0)
            {
                var comp = Current.Game?.GetComponent<PrimerGameComponent>();
                if (comp == null || !comp.IsStartingColonist(pawn))
                {
                    // The record is treated as ticks. Example: with minDays 1, a colonist recorded
                    // at 45000 is rejected, because 45000 is less than 60000.
                    float timeAsColonist = pawn.records?.GetValue(RecordDefOf.TimeAsColonistOrColonyAnimal) ?? 0f;
                    if (timeAsColonist < minDays * TicksPerDay) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the dead pawn's current hediffs and the battle log into one DeathSignals value:
        /// total bleed rate, the age of the oldest significant injury, whether any non-injury
        /// hediff is at a life-threatening stage, and the battle-log spans and counts.
        /// </summary>
        private static DeathSignals GatherDeathSignals(Pawn pawn)
        {
            var signals = default(DeathSignals);
            var hediffSet = pawn.health?.hediffSet;
            if (hediffSet != null)
            {
                signals.BleedRate = hediffSet.BleedRateTotal;
                foreach (var h in hediffSet.hediffs)
                {
                    if (h == null) continue;
                    if (h is Hediff_Injury injury)
                    {
                        // Keeps the maximum ageTicks among injuries at or above severity 4.
                        if (injury.Severity >= SignificantWoundSeverity && injury.ageTicks > signals.OldestWoundAge)
                            signals.OldestWoundAge = injury.ageTicks;
                    }
                    else if (h.CurStage?.lifeThreatening ?? false)
                    {
                        signals.LifeThreateningHediff = true;
                    }
                }
            }
            GatherDamageLogStats(pawn, out int logSpan, out int recentCount, out int recentSpan);
            signals.LogSpan = logSpan;
            signals.RecentEventCount = recentCount;
            signals.RecentEventSpan = recentSpan;
            return signals;
        }

        /// <summary>
        /// The first matching rule wins, so the order matters. Example traces: kill 30 gives
        /// sudden. Kill 10 with 3 entries inside 40 ticks gives sudden. Kill 10 with a 3000-tick
        /// wound and bleed 0.5 gives lingering. Kill 10 with 3 entries spread over 500 ticks and
        /// fresh wounds gives violent. Anything unmatched is sudden.
        /// </summary>
        private static string ApplyClassificationRules(DeathSignals s, float killAmount)
        {
            // Inclusive: a killing hit of exactly 25 damage is sudden.
            if (killAmount >= SuddenDamageThreshold) return "sudden";
            if (s.RecentEventCount >= ViolentEventThreshold && s.RecentEventSpan <= BurstSpanTicks) return "sudden";
            if (s.LifeThreateningHediff) return "lingering";
            // A wound older than one hour that is still bleeding above 0.3 in total.
            if (s.OldestWoundAge > TicksPerHour && s.BleedRate > 0.3f) return "lingering";
            // Any significant wound older than 7500 ticks, whatever the bleed rate.
            if (s.OldestWoundAge > TicksPerHour * 3) return "lingering";
            if (s.RecentEventCount >= ViolentEventThreshold) return "violent";
            // Reached only when there are fewer than three recent entries and no lingering signal,
            // so a long but sparse log tips the death to lingering.
            if (s.LogSpan > LingeringSpanTicks) return "lingering";
            return "sudden";
        }

        private static string ClassifyDeath(Pawn pawn, DamageInfo? dinfo, Hediff hediff)
        {
            // Any animal is a pet here, whatever the damage; IsEligible has already limited
            // animals to bonded ones.
            if (pawn.RaceProps != null && pawn.RaceProps.Animal) return "pet";

            // When damage info exists, its Amount is treated as the killing hit and passed to the
            // rules.
            if (dinfo.HasValue)
            {
                var signals = GatherDeathSignals(pawn);
                float amount = dinfo.Value.Amount;
                string result = ApplyClassificationRules(signals, amount);
                string culprit = hediff != null ? " exactCulprit=" + hediff.LabelCap : "";
                FictionPrimerLog.Msg($"[Fiction Primer] {pawn.LabelShort} classified={result} | kill={amount:0.0} bleed={signals.BleedRate:0.00} oldestWound={signals.OldestWoundAge}t logSpan={signals.LogSpan}t recent={signals.RecentEventCount} recentSpan={signals.RecentEventSpan}t lifeThreat={signals.LifeThreateningHediff}{culprit}");
                return result;
            }
            // A hediff without damage info is always lingering.
            if (hediff != null)
            {
                FictionPrimerLog.Msg("[Fiction Primer] " + pawn.LabelShort + " classified=lingering (hediff-only path: " + hediff.LabelCap + ")");
                return "lingering";
            }
            // With neither damage nor hediff, the default is still lingering, unlike the rule set,
            // whose default is sudden.
            FictionPrimerLog.Msg("[Fiction Primer] " + pawn.LabelShort + " classified=lingering (no damage info, no hediff)");
            return "lingering";
        }

        /// <summary>
        /// Diagnostic for a living pawn: it gathers the same signals and applies the rules at 10
        /// and 30 damage, touching no letters. Because 30 is at least SuddenDamageThreshold, the
        /// 30-damage result is always "sudden"; only the 10-damage result reflects the wound and
        /// log signals.
        /// </summary>
        public static void DryRunClassify(Pawn pawn)
        {
            if (pawn == null)
            {
                Log.Warning("[Fiction Primer] dry-run: null pawn");
                return;
            }
            if (pawn.RaceProps?.Animal ?? false)
            {
                Log.Message("[Fiction Primer] dry-run " + pawn.LabelShort + ": animal -> would classify as pet");
                return;
            }
            var signals = GatherDeathSignals(pawn);
            string at10 = ApplyClassificationRules(signals, 10f);
            string at30 = ApplyClassificationRules(signals, 30f);
            Log.Message($"[Fiction Primer] dry-run {pawn.LabelShort}: bleed={signals.BleedRate:0.00} oldestWound={signals.OldestWoundAge}t logSpan={signals.LogSpan}t recent={signals.RecentEventCount} lifeThreat={signals.LifeThreateningHediff} -> at10dmg={at10}, at30dmg={at30}");
        }

        /// <summary>
        /// All three outputs start at zero and stay zero when there is no log, no battles or an
        /// exception. Example: entries about the pawn at now-3000, now-800, now-790 and now-770
        /// give totalSpan 2230, recentCount 3 and recentSpan 30.
        /// </summary>
        private static void GatherDamageLogStats(Pawn pawn, out int totalSpan, out int recentCount, out int recentSpan)
        {
            totalSpan = 0;
            recentCount = 0;
            recentSpan = 0;
            try
            {
                var battleLog = Find.BattleLog;
                if (battleLog == null) return;
                var battles = battleLog.Battles;
                if (battles == null || battles.Count == 0) return;

                int now = Find.TickManager?.TicksGame ?? 0;
                int windowStart = now - TicksPerDay;
                int recentStart = now - RecentEventWindowTicks;
                // int.MaxValue marks "no entry seen yet"; if it is still there after the scan, the
                // matching span stays 0.
                int firstTick = int.MaxValue;
                int lastTick = 0;
                int recentFirst = int.MaxValue;
                int recentLast = 0;

                for (int b = battles.Count - 1; b >= 0; b--)
                {
                    var battle = battles[b];
                    if (battle == null) continue;
                    var entries = battle.Entries;
                    if (entries == null) continue;
                    for (int i = entries.Count - 1; i >= 0; i--)
                    {
                        var entry = entries[i];
                        if (entry == null) continue;
                        // An old entry is skipped, not treated as a reason to stop, so the scan
                        // does not rely on entries being stored in tick order.
                        if (entry.Tick < windowStart) continue;
                        // Only entries that concern this pawn are counted.
                        if (!entry.Concerns(pawn)) continue;
                        if (entry.Tick < firstTick) firstTick = entry.Tick;
                        if (entry.Tick > lastTick) lastTick = entry.Tick;
                        if (entry.Tick >= recentStart)
                        {
                            recentCount++;
                            if (entry.Tick < recentFirst) recentFirst = entry.Tick;
                            if (entry.Tick > recentLast) recentLast = entry.Tick;
                        }
                    }
                }
                // A single matching entry gives a span of 0.
                if (firstTick != int.MaxValue) totalSpan = lastTick - firstTick;
                if (recentFirst != int.MaxValue) recentSpan = recentLast - recentFirst;
            }
            catch (Exception e)
            {
                Log.Warning("[Fiction Primer] battle log scan failed: " + e.Message);
            }
        }

        /// <summary>
        /// Candidates are spawned, humanlike player pawns other than the deceased or a pawn killer,
        /// not prisoners, and passing IsValidWitness. Outdoors they must be within 10 cells and in
        /// line of sight; indoors they must share the death room and have line of sight. The
        /// highest RelationshipScore wins, and ties go to the nearest candidate.
        /// </summary>
        private static Pawn SelectWitness(Pawn deceased, DamageInfo? dinfo)
        {
            var map = deceased.MapHeld;
            if (map?.mapPawns == null) return null;

            var instigator = dinfo?.Instigator as Pawn;
            var deathRoom = deceased.GetRoom(RegionType.Set_All);
            // A death spot with no room is handled as outdoors.
            bool outdoors = deathRoom == null || deathRoom.PsychologicallyOutdoors;
            var candidates = new List<Pawn>();

            foreach (var p in map.mapPawns.AllPawnsSpawned)
            {
                // Only a pawn instigator is excluded, so a killer from the colony itself cannot be
                // chosen as the witness.
                if (p == null || p == deceased || p == instigator) continue;
                if (p.Faction != Faction.OfPlayer) continue;
                if (p.RaceProps?.Humanlike != true) continue;
                if (p.IsPrisoner) continue;
                if (!IsValidWitness(p)) continue;
                if (outdoors)
                {
                    if (p.Position.DistanceTo(deceased.Position) > OutdoorWitnessRadius) continue;
                    if (!GenSight.LineOfSight(p.Position, deceased.Position, map)) continue;
                }
                else
                {
                    if (p.GetRoom(RegionType.Set_All) != deathRoom) continue;
                    if (!GenSight.LineOfSight(p.Position, deceased.Position, map)) continue;
                }
                candidates.Add(p);
            }

            if (candidates.Count == 0) return null;
            return candidates
                .OrderByDescending(p => RelationshipScore(p, deceased))
                .ThenBy(p => p.Position.DistanceTo(deceased.Position))
                .First();
        }

        /// <summary>
        /// Rejects dead pawns, pawns below 20% summary health, pawns with total bleeding above 0.8,
        /// and pawns with a non-injury hediff at a life-threatening stage. A missing summary health
        /// counts as full health.
        /// </summary>
        private static bool IsValidWitness(Pawn p)
        {
            if (p == null || p.Dead) return false;
            var health = p.health;
            if (health == null) return false;
            float healthPct = health.summaryHealth?.SummaryHealthPercent ?? 1f;
            if (healthPct < 0.2f) return false;
            var hediffSet = health.hediffSet;
            if (hediffSet != null)
            {
                if (hediffSet.BleedRateTotal > 0.8f) return false;
                foreach (var h in hediffSet.hediffs)
                {
                    if (h == null || h is Hediff_Injury) continue;
                    if (h.CurStage?.lifeThreatening ?? false) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Takes the highest score among the observer's direct relations with the deceased, and any
        /// relation not listed scores 50. With no relation at all, the raw opinion (−100 to +100)
        /// is used instead. Example: a pawn with no relation and opinion +60 scores 60, above an
        /// unlisted relation at 50 and below a sibling at 70.
        /// </summary>
        private static int RelationshipScore(Pawn observer, Pawn deceased)
        {
            if (observer?.relations == null) return 0;
            int score = 0;
            foreach (var rel in observer.relations.DirectRelations)
            {
                if (rel?.otherPawn != deceased || rel.def == null) continue;
                switch (rel.def.defName)
                {
                    case "Spouse": score = Math.Max(score, 100); break;
                    case "Fiance": score = Math.Max(score, 95); break;
                    case "Lover": score = Math.Max(score, 90); break;
                    case "Bond": score = Math.Max(score, 85); break;
                    case "Parent":
                    case "Child": score = Math.Max(score, 80); break;
                    case "Sibling":
                    case "HalfSibling": score = Math.Max(score, 70); break;
                    default: score = Math.Max(score, 50); break;
                }
            }
            // The opinion is used only when no relation matched, so a negative opinion can rank a
            // pawn below others who have no relation at all.
            return score > 0 ? score : observer.relations.OpinionOf(deceased);
        }

        /// <summary>
        /// Sections come in a fixed order: death moment, deceased, cause, optional witness,
        /// optional tone, and output format last. InsertWitnessSection relies on that final marker,
        /// and the environment lines are filled in from the map as it stands at this call.
        /// </summary>
        private static string BuildBrief(Pawn deceased, DamageInfo? dinfo, Hediff hediff, string deathClass, Pawn witness)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== DEATH MOMENT ===");
            sb.AppendLine("Death class: " + deathClass);
            sb.AppendLine();
            sb.AppendLine("=== DECEASED ===");
            // The short name is what the prose should use; the letter header uses the full name.
            sb.AppendLine("Name (use in prose): " + (deceased.Name?.ToStringShort ?? deceased.LabelShort));
            sb.AppendLine($"Age: {deceased.ageTracker.AgeBiologicalYears}, Gender: {deceased.gender}");

            // Animals get species and bond-holder state in place of traits and ideoligion.
            if (deceased.RaceProps?.Animal ?? false)
            {
                sb.AppendLine("Species: " + (deceased.kindDef?.label ?? deceased.def?.label ?? "animal"));
                var bonded = deceased.relations?.GetFirstDirectRelationPawn(PawnRelationDefOf.Bond);
                if (bonded != null)
                {
                    string state = bonded.Dead ? " (deceased)"
                                 : bonded.Downed ? " (alive, incapacitated)"
                                 : " (alive)";
                    sb.AppendLine("Bonded to: " + bonded.LabelShort + state);
                }
            }
            else
            {
                // Traits are listed only when the pawn has at least one.
                if (deceased.story?.traits?.allTraits != null && deceased.story.traits.allTraits.Count > 0)
                {
                    var traits = deceased.story.traits.allTraits.Select(t => t.LabelCap.ToString());
                    sb.AppendLine("Traits: " + string.Join(", ", traits.ToArray()));
                }
                // The ideoligion line appears only with the Ideology expansion active, which is
                // the one case the system prompts allow religious language for.
                if (ModsConfig.IdeologyActive && deceased.Ideo != null)
                    sb.AppendLine("Ideoligion: " + deceased.Ideo.name);
            }

            // Falls back to the job def's name when it has no report string.
            string activity = deceased.jobs?.curJob?.def?.reportString ?? deceased.jobs?.curJob?.def?.defName;
            if (!string.IsNullOrEmpty(activity))
                sb.AppendLine("Last activity: " + activity);

            // With no room, no location line is written.
            var room = deceased.GetRoom(RegionType.Set_All);
            if (room != null)
            {
                if (room.PsychologicallyOutdoors)
                    sb.AppendLine("Location: outdoors, " + (deceased.MapHeld?.Biome?.label ?? "unknown biome"));
                else
                    sb.AppendLine("Location: " + (room.Role?.label ?? "indoors"));
            }

            string weather = deceased.MapHeld?.weatherManager?.curWeather?.label;
            if (!string.IsNullOrEmpty(weather))
                sb.AppendLine("Weather: " + weather);

            // Each environment line sits in its own try, so one failing lookup drops only that
            // line and the rest of the brief is still built.
            try { sb.AppendLine($"Season: {GenLocalDate.Season(deceased.MapHeld)}"); } catch { }
            try { sb.AppendLine("Outdoor air: " + PrimerGameComponent.DescribeTemperature(deceased.MapHeld.mapTemperature.OutdoorTemp)); } catch { }
            try
            {
                int hour = GenLocalDate.HourOfDay(deceased.MapHeld);
                sb.AppendLine($"Time of day: {hour:00}:00");
            }
            catch { }

            if (deceased.health?.hediffSet != null)
            {
                // Up to five distinct labels of visible injuries; hidden hediffs and non-injuries
                // are left out.
                var wounds = deceased.health.hediffSet.hediffs
                    .Where(h => h != null && h.Visible && h is Hediff_Injury)
                    .Select(h => h.LabelCap.ToString())
                    .Distinct()
                    .Take(5)
                    .ToList();
                if (wounds.Count > 0)
                    sb.AppendLine("Wounds at moment of death: " + string.Join(", ", wounds.ToArray()));
            }

            sb.AppendLine();
            sb.AppendLine("=== CAUSE ===");
            // The cause section can end up with only its header when there is neither damage info
            // nor a hediff.
            if (dinfo.HasValue)
            {
                var info = dinfo.Value;
                if (info.Def != null)
                    sb.AppendLine("Damage: " + info.Def.label);
                if (info.Instigator is Pawn attacker)
                {
                    string weapon = attacker.equipment?.Primary?.def?.label;
                    string faction = attacker.Faction?.Name;
                    sb.AppendLine("Attacker: " + (attacker.Name?.ToStringShort ?? attacker.LabelShort)
                        + (!string.IsNullOrEmpty(faction) ? " (" + faction + ")" : ""));
                    if (!string.IsNullOrEmpty(weapon))
                        sb.AppendLine("Weapon: " + weapon);
                }
                else if (info.Instigator != null)
                {
                    sb.AppendLine("Source: " + info.Instigator.LabelShort);
                }
            }
            // Can appear alongside the damage lines when the hook supplies both.
            if (hediff != null)
                sb.AppendLine("Lingering condition: " + hediff.LabelCap);

            // OnPawnKilled, the only caller here, passes a null witness, so this branch stays
            // unused there; the witness arrives later through InsertWitnessSection.
            if (witness != null)
            {
                sb.AppendLine();
                sb.Append(BuildWitnessSection(deceased, witness));
            }

            sb.AppendLine();
            // The tone addendum uses the preset current when the brief is built; the system
            // prompt's epitaph tone is read again at generation time.
            string tone = PrimerGameComponent.BuildToneAddendum(FictionPrimerMod.Settings?.tonePreset);
            if (!string.IsNullOrEmpty(tone))
            {
                sb.AppendLine("=== TONE ===");
                sb.AppendLine(tone);
                sb.AppendLine();
            }
            // This exact text is the fmtMarker that InsertWitnessSection searches for.
            sb.AppendLine("=== OUTPUT FORMAT ===");
            sb.AppendLine("Use only facts in this brief. Do not invent. Output exactly one paragraph as specified by the system prompt. No headers, no preamble, no markdown.");
            return sb.ToString();
        }

        /// <summary>
        /// Produces the "=== WITNESS ===" block. Its field labels, especially the tending and
        /// emotional-weight lines, must match the phrases WitnessModulation tells the model to look
        /// for.
        /// </summary>
        private static string BuildWitnessSection(Pawn deceased, Pawn witness)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== WITNESS ===");
            sb.AppendLine("Name (use in prose): " + (witness.Name?.ToStringShort ?? witness.LabelShort));
            sb.AppendLine($"Age: {witness.ageTracker.AgeBiologicalYears}, Gender: {witness.gender}");
            if (witness.story?.traits?.allTraits != null && witness.story.traits.allTraits.Count > 0)
            {
                var traits = witness.story.traits.allTraits.Select(t => t.LabelCap.ToString());
                sb.AppendLine("Traits: " + string.Join(", ", traits.ToArray()));
            }
            string relation = DescribeRelation(witness, deceased);
            if (!string.IsNullOrEmpty(relation))
                sb.AppendLine("Relationship to deceased: " + relation);
            if (witness.relations != null)
            {
                int opinion = witness.relations.OpinionOf(deceased);
                // The format "+#;-#;0" writes 35 as "+35", −12 as "-12" and 0 as "0", matching the
                // ±N form the system prompt describes.
                sb.AppendLine($"Opinion of deceased: {opinion:+#;-#;0} (on a -100 to +100 scale)");
            }
            // Unlike BuildBrief's activity line, there is no def-name fallback here; a job without
            // a report string gives no "Currently" line.
            string current = witness.jobs?.curJob?.def?.reportString;
            if (!string.IsNullOrEmpty(current))
                sb.AppendLine("Currently: " + current);
            // This line is what permits physical contact in the prose under WitnessModulation's
            // contact rule.
            if (IsTendingDeceased(witness, deceased))
                sb.AppendLine("Tending the deceased: yes");
            // This line permits the longer two-to-three-sentence witness response.
            if (IsDramaticWitness(witness, deceased))
                sb.AppendLine("Witness emotional weight: high");
            return sb.ToString();
        }

        /// <summary>
        /// True when any of the witness's current job targets A, B or C is the deceased. Any job
        /// aimed at the deceased counts, not only medical ones.
        /// </summary>
        private static bool IsTendingDeceased(Pawn witness, Pawn deceased)
        {
            var job = witness?.jobs?.curJob;
            if (job == null) return false;
            return job.targetA.Thing == deceased
                || job.targetB.Thing == deceased
                || job.targetC.Thing == deceased;
        }

        /// <summary>
        /// High weight means any direct relation to the deceased, or an opinion of at least 50 in
        /// either direction (+50 and −50 both count), or tending.
        /// </summary>
        private static bool IsDramaticWitness(Pawn witness, Pawn deceased)
        {
            if (witness?.relations == null) return false;
            foreach (var rel in witness.relations.DirectRelations)
            {
                if (rel?.otherPawn == deceased && rel.def != null) return true;
            }
            if (Math.Abs(witness.relations.OpinionOf(deceased)) >= 50) return true;
            return IsTendingDeceased(witness, deceased);
        }

        /// <summary>
        /// Joins the labels of every direct relation to the deceased, for example "spouse, rival".
        /// With none it returns "acquaintance", so the relationship line always appears when the
        /// observer has relations.
        /// </summary>
        private static string DescribeRelation(Pawn observer, Pawn deceased)
        {
            if (observer?.relations == null) return null;
            var labels = observer.relations.DirectRelations
                .Where(r => r?.otherPawn == deceased && r.def != null)
                .Select(r => r.def.label)
                .ToList();
            return labels.Count > 0 ? string.Join(", ", labels.ToArray()) : "acquaintance";
        }

        #endregion

        // ----------------------------------------------------------------------
        // Letter lookup
        // ----------------------------------------------------------------------

        private static ChoiceLetter FindLetterForPawn(Pawn pawn)
        {
            // Checks at most the newest five letters, newest first, for a ChoiceLetter whose look
            // targets hold the pawn or a corpse containing it. Example: with 8 letters it checks
            // indexes 7 down to 3.
            var stack = Find.LetterStack;
            if (stack == null) return null;
            var letters = stack.LettersListForReading;
            if (letters == null || letters.Count == 0) return null;

            int newest = letters.Count - 1;
            int oldest = Math.Max(0, letters.Count - 5);
            for (int i = newest; i >= oldest; i--)
            {
                if (!(letters[i] is ChoiceLetter choice)) continue;
                if (choice.lookTargets?.targets == null) continue;
                foreach (GlobalTargetInfo target in choice.lookTargets.targets)
                {
                    if (!target.HasThing) continue;
                    if (target.Thing == pawn) return choice;
                    if (target.Thing is Corpse corpse && corpse.InnerPawn == pawn) return choice;
                }
            }

            // If no target matches, the newest letter is used only when it is a game Death letter.
            var last = letters[newest] as ChoiceLetter;
            return last != null && last.def == LetterDefOf.Death ? last : null;
        }

        /// <summary>
        /// Diagnostic output only: it logs type, def, label and target kinds for the newest three
        /// letters and changes nothing.
        /// </summary>
        private static void DumpRecentLetters()
        {
            var stack = Find.LetterStack;
            if (stack == null)
            {
                Log.Warning("[Fiction Primer]   (no letter stack)");
                return;
            }
            var letters = stack.LettersListForReading;
            if (letters == null || letters.Count == 0)
            {
                Log.Warning("[Fiction Primer]   (letter stack empty)");
                return;
            }
            int newest = letters.Count - 1;
            int oldest = Math.Max(0, letters.Count - 3);
            for (int i = newest; i >= oldest; i--)
            {
                var letter = letters[i];
                string type = letter.GetType().Name;
                string defName = letter.def?.defName ?? "(no def)";
                string label = letter.Label.NullOrEmpty() ? "(no label)" : letter.Label.RawText;
                string targets = "(no targets)";
                if (letter is ChoiceLetter choice && choice.lookTargets?.targets != null && choice.lookTargets.targets.Count > 0)
                {
                    targets = string.Join("; ", choice.lookTargets.targets
                        .Select(t => t.HasThing
                            ? "thing=" + t.Thing.GetType().Name + "(" + t.Thing.LabelShort + ")"
                            : t.Cell.IsValid ? "cell" : "world")
                        .ToArray());
                }
                Log.Warning($"[Fiction Primer]   letter[{i}] type={type} def={defName} label='{label}' targets={targets}");
            }
        }

        /// <summary>
        /// Runs on the main thread. The coloured prose goes ahead of the original text in the
        /// letter body. The epitaph is kept only on the letter's epitaph field, not in Text.
        /// Setting generated last marks the letter as finished for ProcessPendingDeath.
        /// </summary>
        private static void Prepend(ChoiceLetter_DeathMoment letter, string original, string prose, string epitaph, IList<string> names)
        {
            if (letter == null || string.IsNullOrEmpty(prose)) return;
            string coloredProse = PrimerGameComponent.Colorize(prose, names);
            string coloredEpitaph = string.IsNullOrEmpty(epitaph) ? null : PrimerGameComponent.Colorize(epitaph, names);
            letter.Text = coloredProse + "\n\n" + original;
            letter.prose = coloredProse;
            letter.epitaph = coloredEpitaph;
            letter.generated = true;
            FictionPrimerLog.Msg($"[Fiction Primer] death moment: letter updated (prose {prose.Length} chars, epitaph {epitaph?.Length ?? 0} chars).");
        }

        /// <summary>
        /// One queued death: what the deferred pass needs to pick a witness and start generation
        /// for an already swapped letter.
        /// </summary>
        private class PendingDeath
        {
            public Pawn Deceased;
            /// <summary>
            /// Kept so the witness pass can exclude a pawn killer.
            /// </summary>
            public DamageInfo? Dinfo;
            public string DeathClass;
            public ChoiceLetter_DeathMoment Letter;
            /// <summary>
            /// Game tick at or after which ProcessPendingDeaths handles this entry.
            /// </summary>
            public int ProcessAtTick;
        }

        /// <summary>
        /// Inputs to ApplyClassificationRules, collected by GatherDeathSignals; a default value
        /// means no bleeding, no significant wounds, no threat flag and an empty log.
        /// </summary>
        private struct DeathSignals
        {
            public float BleedRate;
            /// <summary>
            /// Ticks since the oldest injury of at least SignificantWoundSeverity was received; 0
            /// when there is none.
            /// </summary>
            public int OldestWoundAge;
            public bool LifeThreateningHediff;
            public int LogSpan;
            public int RecentEventCount;
            public int RecentEventSpan;
        }
    }
}
