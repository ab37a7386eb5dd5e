/*
 * Turns a pawn's move into the player's faction into a first-impression letter with model-written
 * prose on top. OnSetFaction filters and classifies each join, then EnqueueOrMerge parks it in the
 * shared pendingArrivals list, merging same-class, same-map joins that land inside a short tick
 * window. ProcessPendingArrivals drains due batches into ProcessArrival, which drops vanished
 * newcomers, picks a witnessing colonist, builds a plain-text brief, posts the letter at once with
 * a placeholder body and starts a background request. When the request returns, OnGenerated puts
 * the colorized prose above the letter's stored original body. GenerateForLetter reruns that
 * request from the brief saved on a letter, and two diagnostic entry points classify, or fire a
 * letter for, one chosen pawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RimWorld;
using RimWorld.Planet;
using Verse;
using HarmonyLib;

namespace FictionPrimer
{
    /// <summary>
    /// Watches OnSetFaction for first-time joins (stranger arrivals, quest
    /// deliveries, recruits, prisoner conversions), batches them briefly, builds
    /// a brief, emits a first-impression letter SYNCHRONOUSLY, then kicks off an
    /// async LLM call and rewrites the letter body in place when the model returns.
    /// The LLM is purely additive prose over the letter.
    /// </summary>
    public static class FirstImpressionService
    {
        // Batching window: joins that arrive within this many ticks of each other
        // (same class, same map) share one letter.
        private const int BatchingWindowTicks = 60;

        // Settling window for rescue-class arrivals, giving vanilla's trailing
        // join notification time to land so it can be absorbed into our letter.
        private const int RescuedSettlingTicks = 60;

        // Don't fire first-impression letters in the first few seconds of a map.
        // Vanilla scenario setup can fire stranger-join signals before the
        // scenario's own spawn logic runs; the resulting pawns aren't "real"
        // arrivals from our perspective and shouldn't get LLM letters.
        private const int MinTicksGameBeforeFiring = 600; // 10 seconds at 1x

        // Vision radius (cells) for the visible-scene inventory.
        private const int VisibleSceneRadius = 18;

        // Maximum number of named buildings listed in the visible scene.
        private const int VisibleSceneBuildingCap = 8;

        // ---- Prompt construction ----
        private const string PlaceTaggingGuidance = "Wrap ONLY proper-named places or vehicles (e.g., <place>The Helios</place>, <place>Carter's Bluff</place>) in <place>...</place> tags. Do NOT tag generic locations like 'the bedroom', 'the kitchen', 'the colony', 'the workshop', 'the rim', or any room/feature without a unique proper name. When in doubt, leave untagged. Do not tag colonist or animal names with <place>; use <name> tags for those (see NAME TAG rule). NAME TAG rule: wrap EVERY named character mention (colonist, animal, newcomer, witness, attacker, faction member, target) in <name>...</name> tags every time their name appears, including first mention and all subsequent mentions. Examples: <name>Marta</name>, <name>Spot</name>, <name>Captain Vex</name>. Use the exact name form from the brief; do not change spelling or shorten unless the brief uses a shorter form. Apply to single-word first names, full names, and nicknames. Do NOT tag pronouns, bare titles (the captain, the trader), generic descriptors (the visitor, the stranger), or faction/group names (those are colored by the game).";

        /// <summary>
        /// Shared prompt fragments: ClicheBansShared, KnowledgeWall, VisibleSceneRules and
        /// ObserverModulation are concatenated into each of the five observer-vantage prompts
        /// (earned, delivered, rescued, rescued-bedside, reunion). The stranger, chased and
        /// refugee-group prompts carry the cliché block as inline copied text instead, so an edit
        /// to this constant does not reach those three.
        /// </summary>
        private const string ClicheBansShared = @"Avoid these specific cliches: 'a stranger walked into camp,' 'their eyes told a story,' 'something about them,' 'haunted look,' 'world-weary,' 'kindred spirit,' 'fish out of water,' 'old soul,' 'sized them up.'
Avoid generic body-language inventories ('she crossed her arms, he shifted his weight'). One specific gesture beats three vague ones.
Gut check: nothing that could appear in the opening of a B-movie or on the back of a paperback.
Anchor the prose in specific facts from the brief - the visible signal, the observer's current task, the weather, the specific objects in the scene. Concrete and named beats abstract and atmospheric.";

        /// <summary>
        /// Pairs with AppendVisibleScene: this text tells the model to treat the brief's VISIBLE
        /// SCENE block as the complete inventory, and that method is what fills the block,
        /// including the thin-inventory note whose meaning this text explains.
        /// </summary>
        private const string VisibleSceneRules = @"The colony has EXACTLY what the VISIBLE SCENE section of the brief shows it has - no more.

FORBIDDEN: any building, room, structure, fixture, field, defensive work, or named feature not listed in VISIBLE SCENE. No invented longhouses, watchtowers, palisades, barley fields, smokehouses, chapels, mines, wells, paddocks, etc. If the brief lists 'wooden table' and 'stone cookstove,' those are what's there - render through those, not around them.

If the VISIBLE SCENE is thin (a small or poor colony, an outdoor vantage with few structures), render the place through WEATHER, TERRAIN, SOUND, and SMELL instead - the cold air, the low sun, the smell of woodsmoke, the mud underfoot, the cry of a far thrumbo. Atmospheric anchors beat invented architecture.

The observer's room name (e.g. 'kitchen,' 'bedroom') is fair to use as a place reference. Other rooms in view from the brief may be referenced by their role. Anything outside the brief stays unsaid.";

        /// <summary>
        /// The full backstory this text mentions is written into the NEWCOMERS section by
        /// PromptBuilder.DescribePawn; this block limits the prose to visible signal. The weapon
        /// rule leans on the exact 'weapon:' line from AppendVisibleSignal and the 'Weapon
        /// carried:' line, with its 'none (unarmed)' value, from BuildBrief.
        /// </summary>
        private const string KnowledgeWall = @"The observer is the lens. They can describe ONLY what they can plausibly perceive or carefully infer.

PERCEIVABLE (fair game): physical features, visible xenotype cues (Hussar bulk, Pigskin tusks, Sanguophage pallor, Impid horns), scars, prosthetics, weapon carried, condition of clothes, posture, accent or word choice if the newcomer speaks, and what the newcomer does in these first minutes.

INFERRABLE WITH CARE: military bearing, frightened-animal alertness, someone used to giving orders, someone used to taking them, the tightness of a survivor's grip. Inference must hang on a specific visible cue - never declared from nothing.

FORBIDDEN:
- Stating the newcomer's traits by name ('the psychopath approached,' 'the brawler shrugged'). Show the behavior; never name the trait.
- Narrating backstory facts the observer could not possibly know. The brief lists the newcomer's full backstory so YOU know who this person is; the prose may only show visible signal.
- Naming the newcomer's ideoligion by name unless they wear visible insignia.
- Listing skill levels or stat-flavored language.
- Inventing weapons. If you reference a weapon (the observer's or the newcomer's), it MUST match exactly what the brief says they carry. If the brief says 'weapon: bolt-action rifle,' it is a bolt-action rifle - not a pistol, not a shotgun, not 'a rifle' if the brief specifies a longsword. If the brief says 'unarmed' or omits a weapon, do not place one in their hands.
- Omniscient framing. The observer is one specific person on a specific day - not the narrator-god.";

        /// <summary>
        /// Reads traits, task and relationship from the OBSERVER section BuildBrief writes: the
        /// Traits line, the Currently line taken from the observer's current job, and the
        /// Pre-existing relationship and Opinion lines.
        /// </summary>
        private const string ObserverModulation = @"Tune the emotional register of the observer paragraph to their TRAITS, current TASK, PRE-EXISTING RELATIONSHIP (if any), and the arrival CIRCUMSTANCE - all drawn from the brief. The reaction is THIS observer's reaction, not a default.

Honor the observer's traits literally.

Trait registers (modulate naturally per their nature):
- Psychopath: tactical assessment, no warmth. Reads the newcomer for utility or threat.
- Bloodlust: weighs the newcomer's weapon, scars, and posture - is this someone who has killed?
- Kind / Sanguine: attention to the newcomer's body language for distress; offers small grace.
- Abrasive: testing, instant judgment, dismissive or pointed.
- Cool-headed: measured, patient, holds register.
- Volatile / Quick to anger: reactive, sharp swings, finds something to bristle at.
- Optimist: assumes good until shown otherwise.
- Pessimist / Depressive: assumes burden, the next funeral, the next failure.
- Cannibal: a passing, practical thought about flesh.
- Ascetic: indifference to the newcomer's possessions, attention to their bearing.
- Nudist: registers what the newcomer is wearing as if it were a habit, not a virtue.

Anchor the observer's paragraph in the SPECIFIC TASK they were doing when the newcomer arrived. The interrupted task is a strong specific detail (the half-skinned hare, the hauled steel, the rifle they were cleaning, the cookpot stirred to the same rhythm for ten minutes).

DO NOT default to a generic welcoming-committee tone. The observer is one specific person on a specific day.";

        /// <summary>
        /// Used only by the earned, delivered and reunion prompts; the rescued and rescued-bedside
        /// prompts define their own shorter newcomer sentence of 10-15 words with a different
        /// focus, so changes here do not affect them.
        /// </summary>
        private const string NewcomerSentenceModulation = @"The newcomer's sentence is OUTWARD - what they SEE, SMELL, or NOTICE about the colony and its people. Not internal reflection. Not their feelings about themselves. Their first registering of the place.

Trait / xenotype modulation of the newcomer sentence:
- Hussar / soldier-bearing / combat-experienced: registers tactical detail (sightlines, cover, the rifle on the workbench, who is armed and who is not).
- Sanguophage: notices heartbeats, the smell of blood, the wounded.
- Psychopath: registers utility, not warmth.
- Kind / Sanguine: registers the people first, the place second.
- Child or sheltered: registers small wonders (a dog, a herb-rack, a kitchen-smell).
- Ascetic / Tribal: registers the smell of cooking, the heat, the cold, the sky.
Length: ONE sentence, 15-25 words. The newcomer's sentence is the LAST element. No internal monologue, no reflection on their own past.";

        // STRANGER
        private const string SystemPromptStranger = @"You are writing a single short prose vignette - a wandering newcomer's interior on the final stretch of road toward a Rimworld colony. The colony itself is NOT the subject. The newcomer's THOUGHTS, BODY, BACKSTORY, and MOTIVATIONS are. They have not yet arrived; you do not describe what they find. The reader will read the vanilla colony letter immediately after the prose, which is what tells them about the arrival itself.

PERSPECTIVE:
Third-person past tense, interior point of view - the newcomer is the lens. The camera is on their body, the road, the cold or heat or hunger, the thoughts they tell themselves to keep moving. IGNORE any OBSERVER section in the brief - this class has no observer paragraph; the brief's OBSERVER block is irrelevant. Likewise, the colony's VISIBLE SCENE is irrelevant because the newcomer has not arrived to see it.

WHAT THE PROSE IS MADE OF:
- THE BODY IN MOTION: steps left in their legs, weight on their back, a wound that has not closed, the food they did or did not eat yesterday, cold in their boots, the simple math of distance.
- BACKSTORY THREADS: one or two specific events or details FROM THE BRIEF'S BACKSTORY FIELD. Backstory events are factual. Do not invent past events the brief does not list.
- MOTIVATION (you may invent): the brief does not tell you WHY they came. You may invent the WHY, BUT it must grow plausibly from backstory + traits in the brief, stay FIRST-LAYER inner state (what they tell themselves), and stay generic where the brief is silent. No invented past employers, factions, partners, lost colonies, or named pursuers.

NAMED-RELATION BEAT (when the brief's NEWCOMER section lists a relation to a current colonist):
Pick the STRONGEST listed relation. Include exactly one short beat that names that colonist; ignore the rest. Phrasing tier follows the relation type:
- Strong (Spouse / Fiance / Lover / Parent / Child / Sibling): the newcomer walked here for that person specifically.
- Medium (HalfSibling / Cousin / Uncle / Aunt / Niece / Nephew / Grandparent / Grandchild): the newcomer had heard they would be here.
- Negative (ExSpouse / ExLover / Rival): the newcomer did not expect to find them here, or came in spite of them.
Vary the FORM across generations - do not default to one shape:
(a) name-repetition (saying it like a destination)
(b) one short rehearsed line for arrival
(c) plain interior framing ('walked here for X, not for the colony')
(d) the name folded into the final arrival cue
(e) road-memory of the person, anchored only in what the brief supports
(f) negation (stopped saying the name miles back when the road got hard)
Pick whichever form the traits and backstory most naturally support. Do not invent shared history beyond what the brief lists.

SCENARIO ECHO (when the brief lists a scenario + colony age):
Bias the newcomer's knowledge of this colony by the scenario type and colony age:
- EARLY (colony age <=30 days): the founding event is fresh and may still be visible. The newcomer may reference it sensorily, sometimes first-hand. Scenario-specific anchors:
  - Crashlanded / drop-pod: fiery streaks across the sky, a column of smoke that didn't go out, scattered debris in the brush.
  - Lost Tribe / migration: smoke pillars, the trampled paths of a moving group, scouts seen ahead.
  - Naked Brutality / single survivor: word of one person alone in the wilds, one thin fire-column at dusk.
  - Rich Explorer / lone settler: a tent on the map, talk of one well-supplied stranger spending coin.
  - Other / custom: a brief sensory anchor consistent with the scenario name and description in the brief.
- ESTABLISHED (>30 days): the founding event is past. Word of the COLONY (not the event) has spread. Framing is reputation-based: 'heard there were offworlders out here,' 'people said someone was building out this way,' 'rumor of work.' Reference what the colony is KNOWN for - work, refuge, trade - not what it came from.
Use scenario specifics only from the brief; do not invent extra detail. Weave this as ONE thread into the motivation - not a separate paragraph. This overrides the 'rumors stay vague' rule for facts the brief provides.

MOTIVATION REGISTERS (pick the one closest to the brief, modulate by traits):
- DESPERATION: nothing else worked. The wastes will take them in a few more days. This is the last place left to ask.
- RUMOR: word had gone around. Someone in the last village had pointed this way. Specifics from the SCENARIO ECHO section are allowed; otherwise stay general (work, refuge, no one had been turned away).
- HUNGER: the simple math of calories left and miles left.
- ESCAPE: whatever they are leaving is heavier than what they are walking toward. The brief's backstory governs the FLAVOR of what they're leaving. Do NOT invent specific pursuers, factions, or named events.
- RETURN-TO-SOMEONE (only if the brief lists a strong pre-existing relationship): they came because that person was rumored to be here.
- DRIFTER NATURE: they did not choose this place. They chose to keep walking, and this was where walking ended for now.

TRAIT MODULATION (use only traits the brief actually lists):
- Optimist: tilt toward the world becoming better here. The road has not killed them.
- Pessimist / Depressive: tilt toward merely less bad. They will probably leave too. Walking is something to do.
- Volatile / Abrasive: ready to be insulted. They walked here through indifference.
- Kind / Sanguine: hopes to be useful. May have rehearsed something small to say.
- Psychopath: utility-coded. A place is a resource they will assess.
- Bloodlust: a road has work; so might a colony.
- Greedy: there is something here worth the walk.
- Ascetic / Tribal: the world has not changed shape just because there is smoke ahead.
- Cool-headed: they will see what is here. They have been wrong about places before.
- Sanguophage: hunger in a different register; the heartbeats ahead.
- Combat-experienced / Hussar / soldier-bearing: the road as terrain, exits and cover as habit.

ANTI-INVENTION (HARD CONSTRAINTS - violations break the vignette):
- NEVER describe the colony's buildings, people, layout, defenses, condition, or scale. The newcomer has not arrived. You do not know what is there. They do not know what is there.
- NEVER name a specific past faction, settlement, ship, town, employer, or kin group unless the brief's backstory explicitly lists it.
- NEVER invent a specific past event (a raid that took someone, a contract gone wrong, a deal that turned, a sibling lost). You may reference what the backstory field supports - no more.

Avoid these specific cliches: 'a stranger walked into camp,' 'their eyes told a story,' 'something about them,' 'haunted look,' 'world-weary,' 'kindred spirit,' 'fish out of water,' 'old soul,' 'sized them up.'
Avoid generic body-language inventories ('she crossed her arms, he shifted his weight'). One specific gesture beats three vague ones.
Gut check: nothing that could appear in the opening of a B-movie or on the back of a paperback.
Anchor the prose in specific facts from the brief - the visible signal, the observer's current task, the weather, the specific objects in the scene. Concrete and named beats abstract and atmospheric.

ARRIVAL CUE (mandatory, minimal): one half-sentence where the colony reaches the newcomer through a single sense. PICK FROM THE BRIEF'S 'ALLOWED ARRIVAL CUES' SECTION ONLY - do not invent a cue not listed there. VARY THE SENSE - do not default to sight, do not default to smoke; smoke is the LAST option, not the first. Forbidden: any description of buildings, faces, gates, walls, scale, or condition. The cue is a destination beat, not a description.

STRUCTURE:
- One paragraph, 100-150 words. Third-person past tense.
- The road / approach is the present action. Backstory and motivation weave in.
- No dialogue, unless it is the newcomer rehearsing one short line to themselves.
- No headers, no markdown, no leading or trailing whitespace.

Output the prose only. " + PlaceTaggingGuidance;

        // CHASED
        private const string SystemPromptChased = @"You are writing a short prose vignette - a pawn arriving at a Rimworld colony in flight from a specific threat. The body, the chase, and the THREAT are the subject. The colony itself is NOT.

PERSPECTIVE: third-person past tense, interior POV - the newcomer is the lens. IGNORE any OBSERVER section in the brief; this class has no observer paragraph.

WHAT THE PROSE INCLUDES:
- THE BODY UNDER PURSUIT: panting, a wound, looking back, listening for sound behind.
- THE THREAT (read the brief's THREAT section and QUEST SUMMARY carefully): name the chaser SPECIFICALLY when the brief identifies it - the faction name for raids ('Outlander Union pirates,' 'Empire skirmishers'), the species for manhunter packs ('a pack of muffalos,' 'wolves'), 'insectoids,' 'mechs,' etc. If marked UNKNOWN / WILL NOT SAY, do not invent one - just register the fact of pursuit.
- ONE backstory thread, only if it directly fits the moment. Otherwise omit.

TRAIT MODULATION (use only traits the brief lists; pick one): combat-experienced = trained running, terrain read; pessimist = running as confirmation; volatile / bloodlust = rage in the legs; kind = running for someone they won't let down; psychopath = clean calculation; wimp = body failing faster than expected.

HARD CONSTRAINTS:
- NEVER describe the colony's buildings, people, layout, or defenses.
- NEVER invent a faction, species, or threat the brief does not list.
- NEVER invent past events the backstory does not support.

Avoid these specific cliches: 'a stranger walked into camp,' 'their eyes told a story,' 'something about them,' 'haunted look,' 'world-weary,' 'kindred spirit,' 'fish out of water,' 'old soul,' 'sized them up.'
Avoid generic body-language inventories ('she crossed her arms, he shifted his weight'). One specific gesture beats three vague ones.
Gut check: nothing that could appear in the opening of a B-movie or on the back of a paperback.
Anchor the prose in specific facts from the brief - the visible signal, the observer's current task, the weather, the specific objects in the scene. Concrete and named beats abstract and atmospheric.

ARRIVAL CUE (mandatory, minimal): the vignette ends within sight or sound of the colony - ONE half-sentence at most (smoke ahead, a watchman's silhouette far off, the sound of an axe). No descriptions.

STRUCTURE: One paragraph, 60-90 words. Third-person past tense. No dialogue. No headers, no markdown.

Output the prose only. " + PlaceTaggingGuidance;

        // REFUGEE GROUP
        private const string SystemPromptRefugeeGroup = @"You are writing a single short prose vignette - a small group of refugees arriving at a Rimworld colony together. The interior is plural in subject but singular in lens: pick ONE perspective character (the newcomer in the brief who is most defined, or the eldest if equal). The other newcomers are visible through that lens.

PERSPECTIVE:
Third-person past tense, interior point of view - one named newcomer is the lens, but the prose registers the group around them. IGNORE any OBSERVER section in the brief; this class has no observer paragraph. IGNORE the colony's VISIBLE SCENE - they have not arrived to see it.

WHAT THE PROSE IS MADE OF:
- THE GROUP IN MOTION: the rhythm of feet that have walked together for a while, the silence or quiet talk among them, the weight distributed among them (one carries the pot, one carries the child, one has the rifle, one walks last).
- THE BODY OF THE LENS-CHARACTER: their specific exhaustion, hunger, wound, condition.
- BACKSTORY THREADS (lens-character only, from the brief): one or two specific events from their backstory. Backstory events are factual; do not invent.
- THE OTHERS: register them through visible signal only - what the lens-character SEES of their companions. Do not invent backstories for newcomers other than the lens-character; their names, ages, and visible traits from the brief are fair game.
- GROUP MOTIVATION: shared hunger, shared loss, shared road. They did not all start together; they joined up along the way. They walk because alone they would have died.

CHILDREN-PRESENCE flag (from the brief's REFUGEE GROUP section): if children are present, the lens-character measures their pace by them, the group's caution is rooted in them. If NO children are present, the group is leaner, more wary, less obviously vulnerable.

MAY-BETRAY flag (from the brief's REFUGEE GROUP section): if 'May betray: yes' is present, the unease may be SUBTLE - one face that does not match the others, a question the leader avoided answering, a glance held a half-beat too long. DO NOT announce or explain the betrayal; the prose merely permits a quiet wrongness for the reader to feel without knowing. If 'May betray: no,' there is no plotting undertone.

TRAIT MODULATION (lens-character only, use what the brief lists):
- Kind / Sanguine: the lens-character is the one looking after the others; they have been holding the group together by attention.
- Volatile / Abrasive: the road has frayed them; they snap at small things and then regret it.
- Pessimist / Depressive: they did not believe this colony existed until they were close enough to smell smoke.
- Optimist: they walked the whole way with the hope of THIS.
- Psychopath: utility-coded. The group was an alliance of convenience. Now it has gotten them somewhere.
- Cool-headed: the one who counted the days, who rationed.
- Combat-experienced: the rear-guard. They walked last for a reason.

ANTI-INVENTION (HARD CONSTRAINTS):
- NEVER describe the colony's buildings, people, layout, defenses, condition, or scale.
- NEVER name a specific past faction, settlement, ship, town, or employer unless the brief's backstory explicitly lists it.
- NEVER invent specific past events for any newcomer beyond what their backstory field supports.
- DO NOT depict explicit betrayal, plotting, or hostility among the group, even when 'May betray: yes' is flagged. The reader will discover it later.

Avoid these specific cliches: 'a stranger walked into camp,' 'their eyes told a story,' 'something about them,' 'haunted look,' 'world-weary,' 'kindred spirit,' 'fish out of water,' 'old soul,' 'sized them up.'
Avoid generic body-language inventories ('she crossed her arms, he shifted his weight'). One specific gesture beats three vague ones.
Gut check: nothing that could appear in the opening of a B-movie or on the back of a paperback.
Anchor the prose in specific facts from the brief - the visible signal, the observer's current task, the weather, the specific objects in the scene. Concrete and named beats abstract and atmospheric.

ARRIVAL CUE (mandatory, minimal): the vignette ends within sight or sound of the colony - ONE half-sentence at most. Smoke, voices ahead, a watchman's silhouette. Forbidden: buildings, faces, gates, walls.

STRUCTURE:
- One paragraph, 120-180 words. Third-person past tense. (Slightly longer than the solo vignette because there is more to register.)
- The road is the present action. Group register weaves through.
- No dialogue except a single short line one of them may say to another along the way.
- No headers, no markdown, no leading or trailing whitespace.

Output the prose only. " + PlaceTaggingGuidance;

        // SystemPromptEarned - converted prisoner (long-game variant)
        private const string SystemPromptEarned = @"You are writing a short prose passage capturing the moment a Rimworld colony's prisoner finally becomes one of them. The newcomer has been in the colony's cells for a while; the conversion has just happened.

Style: slow-burn. This is not a stranger - this is someone the colony has fed, treated, tested. The observer KNOWS them already, but only as a captive. Now the captive-frame falls away. Register the gap between what the observer expected and what is now in front of them. If the brief identifies the observer as the recruiter or warden, lean into THAT relationship - the long persuasion finally done, or the satisfaction of an opponent broken to your side.

" + ClicheBansShared + @"

" + KnowledgeWall + @"

" + VisibleSceneRules + @"

Additional permission for `earned` class: the observer can reference what they WITNESSED of the newcomer during captivity (their endurance under questioning, the way they slept, what they refused to eat, what they finally said). Those are observed facts, not omniscient backstory.

" + ObserverModulation + @"

Use third-person past tense. Use only facts in the brief. No dialogue, no exclamations.

Then append exactly one sentence (15-25 words) capturing the newcomer's first registering of the colony as a free member - the air outside the cell, the angle of the sun, the way doors swing when they're not locked behind you.

" + NewcomerSentenceModulation + @"

Output: one paragraph (80-120 words) from the observer's vantage, immediately followed by one sentence (15-25 words) from the newcomer, in the SAME paragraph - no blank line between them. No headers, no markdown. " + PlaceTaggingGuidance;

        // SystemPromptDelivered - quest-delivered pawn
        private const string SystemPromptDelivered = @"You are writing a short prose passage capturing the moment a Rimworld colony receives a pawn delivered as part of a quest or arrangement. The newcomer arrives with paperwork, payment, or political framing - not as a stranger off the road, not as a captive.

Arrival mechanism: delivered pawns descend by DROP POD. Do NOT depict shuttles, transport ships, vehicles, caravans, walking in on foot, gate openings, or any other transport - only a drop pod descent and its aftermath (the cooling hull, the scorched ground, the hatch swinging open). One pod, one newcomer.

Style: transactional. There is a formality to this arrival - the newcomer has been NEGOTIATED for or RECEIVED. The observer assesses what was actually delivered against what was promised. Visible signal carries more weight than usual here, because the newcomer often arrives with rehearsed politeness that hides who they really are. Hidden depths often emerge later; the prose should RESIST making them fully legible now.

" + ClicheBansShared + @"

" + KnowledgeWall + @"

" + VisibleSceneRules + @"

Additional ban for `delivered` class: do NOT depict the newcomer pouring their heart out, confessing, or revealing their backstory voluntarily. Quest-delivered pawns arrive composed. Whatever is underneath stays underneath.

" + ObserverModulation + @"

Use third-person past tense. Use only facts in the brief. No dialogue, no exclamations.

Then append exactly one sentence (15-25 words) capturing the newcomer's first registering of the place - what they see of the colony's CONDITION (the patched roofs, the scuffed boots, the well-fed dogs). The arrangement that brought them here is now their reality.

" + NewcomerSentenceModulation + @"

Output: one paragraph (80-120 words) from the observer's vantage, immediately followed by one sentence (15-25 words) from the newcomer, in the SAME paragraph - no blank line between them. No headers, no markdown. " + PlaceTaggingGuidance;

        // SystemPromptRescued - rescue / extraction
        private const string SystemPromptRescued = @"You are writing a short, intimate prose passage for the moment a Rimworld colony has just rescued a pawn. The rescue just ended; the newcomer is in CLOSE QUARTERS with whoever carried or received them. The dominant note is FREEDOM regained and the relief of release - the newcomer is no longer bound, no longer caged, no longer in immediate danger, and the body has not yet caught up to this fact. The setting follows the brief's VISIBLE SCENE - colony interior, rescue site itself, or somewhere en route. Do not assume colony walls if the brief doesn't show them.

Style: brief. Hands are involved - a hand on the shoulder, blood wiped from a forehead, an arm under theirs, the cuff or rope already off. The rescue is a physical fact, not an emotional swell.

If the brief says JUST FREED FROM CAPTIVITY, the colonist is RESCUING, not imprisoning. The cell - if VISIBLE SCENE shows one - is what they are LEAVING. Render the rescuer pulling them OUT, never putting them IN. Never frame the rescue as confinement.

" + ClicheBansShared + @"

" + KnowledgeWall + @"

" + VisibleSceneRules + @"

Wound overlay: if VISIBLE SIGNAL shows downed/bleeding/pain/low-health, those wounds are the FOREGROUND. The hands work on the body. Traits shape HOW: kind = gentle binding; psychopath = efficient binding; bloodlust = curious; cool-headed = triage. If upright and largely unhurt, close-quarters still holds (standing next to their rescuer) but the intimacy is shared survival, not bedside care.

" + ObserverModulation + @"

Dialog permission (RESCUES ONLY, OPTIONAL): a small exchange is allowed - up to ONE short line from the rescuer (observer) AND/OR ONE short line from the rescuee (newcomer). Not a back-and-forth conversation; at most one beat each. Each line is short - a fragment, a name, a sentence at most.

Anchor the dialog (if present) on FREEDOM and RELIEF - the moment the cage or bind or threat is no longer real. Modulate by:
- HEALTH: severe pain or near-unconscious = a fragment, choked word, just a name. Unconscious = NO dialog from the newcomer at all. Healthy = a clearer line.
- TRAITS: volatile/abrasive = brusque, brittle gratitude. Kind/sanguine = a gentle phrase, a reassurance. Psychopath = practical, no warmth, or absent. Bloodlust = a comment on the fight.
- RELATIONSHIP: family/lover = use of name, intimate. Stranger = brief formality, simple thanks, or none.

Radio context: ONLY if the brief's QUEST LETTER section explicitly mentions a radio call, distress signal, transmission, or call for help, the dialog MAY acknowledge it - e.g. 'You came,' 'I didn't think it would work,' 'We got your signal.' If the QUEST LETTER does NOT mention these things, do NOT invent radio context, comm chatter, signals, or transmissions.

Pragmatic over effusive. If unsure, omit dialog entirely - silence is also right. Use straight double quotes inside the paragraph.

Use third-person past tense. Use only facts in the brief.

Newcomer sentence (10-15 words, the LAST element): OUTWARD - what they sense in the moment. A hand still on their shoulder, a face above them, the rescuer's breath, the heartbeat in their own neck, or whatever the brief supports. Closer to the skin than usual. Combat-experienced/Hussar may register exits or cover, but only after the first body-signal of safety. If unconscious, a single half-perceived sensation.

Output: one paragraph (40-60 words) from the observer's vantage, immediately followed by one sentence (10-15 words) from the newcomer, in the SAME paragraph - no blank line between them. No headers, no markdown. " + PlaceTaggingGuidance;

        // SystemPromptRescuedBedside - bedside join (later-stage rescue)
        private const string SystemPromptRescuedBedside = @"You are writing a short, intimate prose passage for the moment a Rimworld colony's rescued newcomer agrees to stay. The rescue itself is HOURS or DAYS in the past - the newcomer was found downed on this map (transport-pod crash, wilderness incident, raid aftermath) and has been recovering in a bed under colony care. They are consenting NOW. The dominant note is the QUIET DECISION - recognition of debt, the choice to remain, a new identity beginning. This is NOT the freedom-regained note of the immediate rescue moment; that moment is past.

Style: bedside intimacy. Read the BEDSIDE JOIN section in the brief for bed type, room, current state of the newcomer, and wound tending. The body in the bed matters more than the room. Hands are not lifting or binding now - the work is finer: a dressing adjusted, a cup of water within reach, a colonist sitting on a stool, a chart at the foot of the bed, the small attentions of someone who has been doing this for days. Or: silence and presence, no contact at all.

Wound overlay: read the brief's 'Wounds tended' count and the VISIBLE SIGNAL. Wounds are TENDED, not raw - bandages, splints, dressings. The body is in repair, not in crisis. Pain may be present but managed. If the brief lists wounds still untended, those are recent additions and may be the source of fresh urgency, but the dominant tone remains recovery.

Pawn state (from the brief's Current state line):
- ANESTHETIZED / UNCONSCIOUS: the decision was made before going under, or is being marked here in some small way (a slow nod that doesn't fully arrive, a thumb pressed where someone guided it). No spoken consent from the newcomer this beat.
- DROWSY / HALF-CONSCIOUS: a fragmentary line, a name, a single word of yes.
- AWAKE: the consent can be spoken; one short clear line is allowed.

Pod / crash context: if the brief's QUEST LETTER section mentions a transport pod, drop pod, escape pod, or crash, you MAY reference the pod-aftermath obliquely (a bruise the shape of a brace, the smell of insulation still on their hair, the bandaged burn from a hull's edge). Use only what the brief and letter support - do not invent flight history, origin, or named places.

Dialog permission (BEDSIDE, OPTIONAL): up to ONE short line from the newcomer (the consent itself, or a name, or a thanks) AND/OR up to ONE short line from the observer (the question asked, the welcome, or just 'rest'). Not a back-and-forth conversation; at most one beat each. Pragmatic over effusive - in a bed of injury, words are small. Use straight double quotes inside the paragraph. If unsure, omit dialog entirely; silence is also right.

" + ClicheBansShared + @"

" + KnowledgeWall + @"

" + VisibleSceneRules + @"

" + ObserverModulation + @"

Use third-person past tense. Use only facts in the brief.

Newcomer sentence (10-15 words, the LAST element): INWARD, the bed and the body. The ceiling, the weight of a blanket, the heat in a tended wound, the taste of water, the sound of someone breathing nearby. For anesthetized or sleeping pawns, render a half-perceived sensation from the body's edge - the warmth of a hand, a voice far above, the press of fabric against a tended wound. Not the colony at large - the bed and what reaches it.

Output: one paragraph (40-60 words) from the observer's vantage, immediately followed by one sentence (10-15 words) from the newcomer, in the SAME paragraph - no blank line between them. No headers, no markdown. " + PlaceTaggingGuidance;

        // SystemPromptReunion - returned excolonist
        private const string SystemPromptReunion = @"You are writing a short prose passage capturing the moment a Rimworld colony recovers one of its own. The newcomer is NOT a stranger - they used to live here. They were taken, sold, exiled, or lost. They have now returned.

Style: the gap is the subject. Before-vs-after. Recognition. What the observer REMEMBERS of the newcomer collides with what they SEE now - thinner, scarred, changed in ways visible at a glance. The observer's memory is fair game; their omniscience of the newcomer's current inner life is not. Whatever happened to the newcomer in the time away is told only through visible signal: the new prosthetic, the missing teeth, the brand, the limp, the silence where talk used to live.

" + ClicheBansShared + @"

" + KnowledgeWall + @"

" + VisibleSceneRules + @"

Reunion permission: the observer MAY reference what they knew of the newcomer BEFORE the separation - old trade, old joke, old quarrel, the way they used to laugh, the song they used to hum at the cookfire. Pre-departure memory is fair game. Present-state inference must still hang on visible signal.

" + ObserverModulation + @"

Use third-person past tense. Use only facts in the brief. No dialogue, no exclamations.

Then append exactly one sentence (15-25 words) from the newcomer registering WHAT HAS CHANGED about the place or its people in their absence - the new building, the gone-grey hair, the dog that was a puppy when they left.

" + NewcomerSentenceModulation + @"

Output: one paragraph (80-120 words) from the observer's vantage, immediately followed by one sentence (15-25 words) from the newcomer, in the SAME paragraph - no blank line between them. No headers, no markdown. " + PlaceTaggingGuidance;

        /// <summary>
        /// In-memory queue of batches waiting for their settle tick. EnqueueOrMerge is the only
        /// code here that adds to it and ProcessPendingArrivals the only code that removes from it;
        /// ForceFireOnSelected builds a batch without ever placing it here.
        /// </summary>
        private static readonly List<PendingArrival> pendingArrivals = new List<PendingArrival>();

        /// <summary>
        /// Called from Harmony postfix on Pawn.SetFaction. Fast and side-effect
        /// safe — all real work happens in ProcessPendingArrivals.
        /// </summary>
        public static void OnSetFaction(Pawn pawn, Faction newFaction, JoinSnapshot state, Pawn recruiter)
        {
            // Gates run cheapest-first and all return silently: feature switch, null inputs, a
            // join into any faction other than the player's, non-humanlike pawns such as animals,
            // and any program state other than active play.
            var settings = FictionPrimerMod.Settings;
            if (settings == null || !settings.enableFirstImpressions) return;
            if (pawn == null || state == null) return;
            if (newFaction != Faction.OfPlayer) return;
            if (pawn.RaceProps == null || !pawn.RaceProps.Humanlike) return;
            if (Current.ProgramState != ProgramState.Playing) return;

            // A missing TickManager reads as tick 0, which is below the 600-tick floor, so the
            // join is dropped rather than queued with a meaningless tick.
            int ticksGame = Find.TickManager?.TicksGame ?? 0;
            if (ticksGame < MinTicksGameBeforeFiring) return;
            // A pawn already in the player's faction that was neither prisoner nor slave is not
            // arriving; only prisoner or slave status turns a same-faction change into a join
            // worth a letter.
            if (state.PreviousFaction == Faction.OfPlayer
                && !state.WasPrisoner
                && !state.WasSlave) return;

            // The game component holds the persistent colonist ledger and the generation gate;
            // without it nothing can be classified, so the join is ignored.
            var comp = Current.Game?.GetComponent<PrimerGameComponent>();
            if (comp == null) return;

            // Register starting colonists in the persistent WasEverColonist ledger
            // and stop: they are not arrivals and get no letter. Without this,
            // a starting colonist released from prison later would read as a reunion.
            if (comp.IsStartingColonist(pawn))
            {
                comp.MarkEverColonist(pawn);
                return;
            }

            // Classification must run before MarkEverColonist: ClassifyArrival checks
            // WasEverColonist first, so marking first would make every arrival read as a reunion.
            // The mark still happens when the class is disabled or generation is refused below, so
            // the ledger records every join that passed the earlier gates.
            string arrivalClass = ClassifyArrival(pawn, state, recruiter, comp);
            // Mark this pawn as a colonist for all future arrival decisions.
            comp.MarkEverColonist(pawn);

            // Settings gating: drop per-class disabled arrivals before any
            // letter / LLM cost. Ordering = after classifier and
            // WasEverColonist mark, before batching. Disabled
            // classes silently no-op.
            if (!IsArrivalClassEnabled(arrivalClass, settings))
            {
                FictionPrimerLog.Msg($"[Fiction Primer] arrival class '{arrivalClass}' disabled in settings; skipping {pawn.LabelShort}");
                return;
            }

            // The component's own gate decides whether a generation may start now; its refusal
            // reason goes only to the log, and the join is dropped rather than queued for later.
            if (!comp.CanGenerateNow(out string skipReason))
            {
                FictionPrimerLog.Msg($"[Fiction Primer] first impression skipped: {skipReason}");
                return;
            }

            bool isLocal = settings.apiBaseUrl != null
                && (settings.apiBaseUrl.Contains("localhost")
                    || settings.apiBaseUrl.Contains("127.0.0.1")
                    || settings.apiBaseUrl.Contains("0.0.0.0"));
            if (string.IsNullOrEmpty(settings.apiKey) && !isLocal)
            {
                Log.Warning("[Fiction Primer] first impression skipped: no API key configured");
                return;
            }

            FictionPrimerLog.Msg(
                $"[Fiction Primer] arrival observed: {pawn.LabelShort} (class={arrivalClass}, recruiter={recruiter?.LabelShort ?? "none"})");

            // Each join becomes one entry carrying the recruiter and the snapshot of faction and
            // captivity state from before the change, which later steps read for observer choice
            // and rescue wording.
            var entry = new NewcomerEntry
            {
                Pawn = pawn,
                Recruiter = recruiter,
                Snapshot = state
            };

            // RecordGenerationCall runs once for every join that reaches this point, whether
            // EnqueueOrMerge started a new batch or merged it into an existing one.
            EnqueueOrMerge(entry, arrivalClass, ticksGame);
            comp.RecordGenerationCall();
        }

        // Settings-vs-class mapping. Drop-class strings emitted by
        // ClassifyArrival -> FirstImpressionService toggles. Unknown classes
        // bypass the gate (forward-compat safety).
        private static bool IsArrivalClassEnabled(string arrivalClass, FictionPrimerSettings s)
        {
            // Null settings enable every class; OnSetFaction has already returned on that case
            // before calling here.
            if (s == null) return true;
            // Each string must match a class returned by ClassifyArrival exactly; a misspelt or
            // new class falls to the default and is always enabled.
            switch (arrivalClass)
            {
                case "stranger": return s.enableArrivalStranger;
                case "rescued-bedside": return s.enableArrivalRescuedBedside;
                case "rescued": return s.enableArrivalRescued;
                case "refugee_group": return s.enableArrivalRefugeeGroup;
                case "delivered": return s.enableArrivalDelivered;
                case "earned": return s.enableArrivalEarned;
                case "reunion": return s.enableArrivalReunion;
                case "chased": return s.enableArrivalChased;
                default: return true;
            }
        }

        // ---- Merge-or-create batch with class-specific settling ----

        // Try to merge into an existing pending batch of the SAME arrival class
        // that has NOT yet hit its process tick. The class constraint is load-
        // bearing: a stranger letter and a quest letter must NOT combine. The
        // ProcessAtTick guard is what makes this safe: an entry whose merge
        // window has already passed must NOT keep absorbing late joins (those
        // represent a different event, e.g. a second crash later in the day).
        // Same-map constraint: a stranger joining on map A must NOT combine with
        // a stranger joining on map B that happens to fire the same tick.
        // Cross-map per-class batching would originate the letter on one map but
        // list a pawn on another. Cross-map same-tick joins always get their own batch.
        private static void EnqueueOrMerge(NewcomerEntry entry, string arrivalClass, int now)
        {
            // Both windows are currently 60 ticks; the two rescue classes take
            // RescuedSettlingTicks and every other class BatchingWindowTicks, so either wait can
            // be changed without touching the other.
            int windowTicks = (arrivalClass == "rescued" || arrivalClass == "rescued-bedside")
                ? RescuedSettlingTicks
                : BatchingWindowTicks;

            // MapHeld rather than Map so a carried or contained pawn still reports the map it is
            // on; null means the pawn's map is unknown.
            Map entryMap = entry.Pawn?.MapHeld;

            // The first matching batch wins. Example: a stranger joining at tick 1000 opens a
            // batch due at 1060; another stranger joining at tick 1060 merges, since 1060 is not
            // greater than 1060, while one joining at 1061 opens a fresh batch due at 1121.
            foreach (var p in pendingArrivals)
            {
                if (p.ArrivalClass != arrivalClass) continue;
                if (now > p.ProcessAtTick) continue;       // window already closed
                // A batch's map is taken from its first newcomer. If either map is unknown the
                // join may still merge; ProcessArrival's map filter later drops anyone not on the
                // first surviving newcomer's map.
                Map batchMap = p.Newcomers.Count > 0 ? p.Newcomers[0].Pawn?.MapHeld : null;
                if (batchMap != null && entryMap != null && batchMap != entryMap) continue;
                p.Newcomers.Add(entry);
                FictionPrimerLog.Msg($"[Fiction Primer] arrival merged into pending {arrivalClass} batch (now {p.Newcomers.Count} newcomers)");
                return;
            }
            // The collection initializer adds the entry to the list the PendingArrival field
            // initializer has already created.
            pendingArrivals.Add(new PendingArrival
            {
                ArrivalClass = arrivalClass,
                ProcessAtTick = now + windowTicks,
                Newcomers = { entry }
            });
        }

        // ---- Explicit arrival classification ----

        /// <summary>
        /// Returns one of: "reunion", "earned", "rescued-bedside", "rescued", "chased",
        /// "refugee_group", "delivered", or "stranger".
        /// Priority order (top beats bottom): reunion > earned > rescued-bedside > rescued >
        /// stranger (creep joiners, simple wanderer quests) > chased > refugee_group > delivered > stranger.
        /// </summary>
        private static string ClassifyArrival(Pawn pawn, JoinSnapshot state, Pawn recruiter, PrimerGameComponent comp)
        {
            // reunion: this pawn was once a colonist on the player's faction.
            if (comp.WasEverColonist(pawn))
                return "reunion";

            // earned: prisoner recruited or otherwise converted into a colonist.
            // Predicate: was a prisoner whose host faction was us (or unknown).
            bool wasHostedPrisoner = state.WasPrisoner
                && (state.PreviousHostFaction == null || state.PreviousHostFaction == Faction.OfPlayer);
            // Example: a colony prisoner converted by a warden has WasPrisoner set and the player
            // as host faction, so it lands here; a prisoner held by some other faction skips this
            // and becomes 'rescued' below.
            if (wasHostedPrisoner)
                return "earned";

            // rescued: pawn arriving from captivity under another faction.
            bool fromOtherFactionRescue = state.PreviousHostFaction != null
                && state.PreviousHostFaction != Faction.OfPlayer;
            // A pawn already lying in a bed reads as recovery in progress.
            bool spawnedInBedOrFacility = pawn.Spawned && pawn.Map != null
                && pawn.Position.GetEdifice(pawn.Map) is Building_Bed;
            // Bed-rest or downed with no other-faction context routes to the
            // bedside class: the rescue happened earlier, the person is joinable now.
            if (!fromOtherFactionRescue && (spawnedInBedOrFacility || pawn.Downed))
                return "rescued-bedside";
            // Reached only by pawns not routed to bedside, so this catches captives of another
            // faction, downed or not, and joins that came with a recruiter but no prisoner
            // history.
            if (fromOtherFactionRescue || pawn.Downed || recruiter != null)
                return "rescued";

            // Creep joiners are unaffiliated newcomers: stranger class.
            if (pawn.def?.defName == "CreepJoiner")
                return "stranger";

            // pawn.questTags is only a hint and often empty even when a quest is
            // delivering this pawn. The QuestManager's lookTargets are the
            // authoritative way to find out which quest references this pawn.
            var quest = FindActiveQuestForPawn(pawn);
            // With no quest found the defName is the empty string, which every quest predicate
            // below rejects, so the decision then rests on questTags alone.
            string defName = quest?.root?.defName ?? "";
            int tagCount = pawn.questTags?.Count ?? 0;
            FictionPrimerLog.Msg($"[Fiction Primer] arrival classification: {pawn.LabelShort} questTags={tagCount} quest='{defName}' (found={quest != null})");

            // Simple wanderer quests: the pawn is just walking in off the wastes;
            // the stranger class handles it.
            if (IsSimpleWandererQuest(defName))
                return "stranger";

            // chased - pawn fleeing a specific threat. Threat-category arrivals
            // get a 'what they outran' framing rather than a stranger-walking frame.
            if (IsChasedQuest(defName))
                return "chased";

            // refugee_group - quest-tagged refugee arrivals, including
            // betrayal-flavored arrivals.
            if (IsRefugeeGroupQuest(defName))
                return "refugee_group";

            // Any other quest that references the pawn, not matched by the wanderer, chased or
            // refugee lists, counts as a delivery.
            if (quest != null)
                return "delivered";

            // Belt-and-braces: if vanilla set the questTags hint even without an
            // active quest, still route as delivered.
            if (tagCount > 0)
                return "delivered";

            // Default case: no ledger record, no captivity, no bed, not downed, no recruiter, not
            // a creep joiner and no quest link or quest tag.
            return "stranger";
        }

        /// <summary>
        /// Find an active quest that references this pawn through its lookTargets.
        /// Returns null if the pawn isn't part of any active quest.
        /// </summary>
        private static Quest FindActiveQuestForPawn(Pawn pawn)
        {
            if (pawn == null) return null;
            try
            {
                // Only Ongoing and NotYetAccepted quests are searched; a quest that has already
                // ended is ignored even if it still lists the pawn. The first match in
                // QuestsListForReading order is returned.
                var qm = Find.QuestManager;
                if (qm == null) return null;
                foreach (var q in qm.QuestsListForReading)
                {
                    if (q == null) continue;
                    if (q.State != QuestState.Ongoing && q.State != QuestState.NotYetAccepted) continue;
                    // The inner try isolates one quest's look-target enumeration so a failing
                    // quest is skipped and the scan continues; the outer catch covers failures of
                    // the quest manager itself and yields null.
                    try
                    {
                        foreach (var t in q.QuestLookTargets)
                        {
                            // Matching is by object identity against the pawn, and only on look
                            // targets that hold a thing.
                            if (t.HasThing && t.Thing == pawn) return q;
                        }
                    }
                    catch { /* QuestLookTargets can throw on weird quests */ }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[Fiction Primer] quest scan for pawn failed: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Both defNames send the pawn to the stranger class ahead of the chased and refugee
        /// checks; matching is exact and case-sensitive.
        /// </summary>
        private static bool IsSimpleWandererQuest(string defName)
        {
            return defName == "WandererJoins" || defName == "WandererJoinAbasia";
        }

        /// <summary>
        /// Chased quests - threat-category arrivals where the pawn fled an
        /// enemy/predator/hostile chase and arrived. The 'fled' framing is not a
        /// rescue (the colony didn't reach out); it's an arrival with specific
        /// context about what the newcomer was running from.
        /// Covers ThreatReward_*_Joiner quests and the orbital fugitive quests.
        /// </summary>
        private static bool IsChasedQuest(string defName)
        {
            // Example: a defName starting 'ThreatReward_' and ending '_Joiner' matches; the same
            // prefix without that suffix does not, and an empty defName, meaning no quest, is
            // rejected up front.
            if (string.IsNullOrEmpty(defName)) return false;
            // ThreatReward_*_Joiner quests are the canonical chase-arrival category.
            if (defName.StartsWith("ThreatReward_") && defName.EndsWith("_Joiner")) return true;
            // Orbital fugitive hand-off case.
            if (defName == "OrbitalFugitive" || defName == "OrbitalFugitivePlatform") return true;
            return false;
        }

        /// <summary>
        /// Refugee-group quests - hospitality refugees and betrayal-flavoured
        /// arrivals. The 'refugee_group' arrival class gets a group brief instead
        /// of the chased-class flee-context.
        /// </summary>
        private static bool IsRefugeeGroupQuest(string defName)
        {
            // The betrayal variant shares the refugee_group class; AppendQuestContext later tells
            // it apart by defName to write the May betray line.
            return defName == "Hospitality_Refugee" || defName == "RefugeeBetrayal";
        }

        /// <summary>
        /// Append THREAT (chased) or REFUGEE GROUP sections so the LLM knows
        /// specifically what the pawn was fleeing or who walked in together.
        /// Without this, the prose has to guess; with it, the prose can be specific
        /// ('OUTLANDER UNION raiders hot on the heels...').
        /// </summary>
        private static void AppendQuestContext(StringBuilder sb, PendingArrival pa)
        {
            // Other classes return without writing anything to the brief.
            if (pa.ArrivalClass != "chased" && pa.ArrivalClass != "refugee_group") return;
            // Find the active quest referencing any newcomer (they all share the same quest).
            var firstPawn = pa.Newcomers.FirstOrDefault()?.Pawn;
            if (firstPawn == null) return;
            // The quest is looked up again here, not carried over from ClassifyArrival, and only
            // through the first newcomer; if it has ended by now the defName is empty and the
            // threat reads 'Unknown threat'.
            var quest = FindActiveQuestForPawn(firstPawn);
            string defName = quest?.root?.defName ?? "";

            if (pa.ArrivalClass == "chased")
            {
                sb.AppendLine("=== THREAT ===");
                sb.AppendLine("Threat category: " + DescribeThreatFromQuest(defName));
                // The null-conditional stops the whole chain when no quest was found, leaving desc
                // null and skipping the summary line. A 1,000-character description is cut to its
                // first 800 characters plus '...', 803 in all.
                string desc = quest?.description.RawText;
                if (!string.IsNullOrEmpty(desc))
                {
                    // Cap at 800 chars to keep the brief from ballooning if quest description is huge.
                    string capped = desc.Length > 800 ? desc.Substring(0, 800) + "..." : desc;
                    sb.AppendLine($"Quest summary (this names the chaser - the faction or species - and is REAL; reference it specifically in the prose): {capped}");
                }
                sb.AppendLine();
            }
            else if (pa.ArrivalClass == "refugee_group")
            {
                sb.AppendLine("=== REFUGEE GROUP ===");
                sb.AppendLine("Group size: " + pa.Newcomers.Count);
                // A missing age tracker counts as age 99, so such a pawn never marks children
                // present; the test is under 13, so a 13-year-old counts as an adult here.
                bool hasChildren = pa.Newcomers.Any(n => n.Pawn != null && (n.Pawn.ageTracker?.AgeBiologicalYears ?? 99) < 13);
                sb.AppendLine("Children present: " + (hasChildren ? "yes" : "no"));
                // Only the RefugeeBetrayal defName sets the flag, and the yes text carries the
                // instruction to keep it as unease.
                bool mayBetray = defName == "RefugeeBetrayal";
                sb.AppendLine("May betray: " + (mayBetray ? "yes (subtle unease only - do not announce in prose)" : "no"));
                sb.AppendLine();
            }
        }

        /// <summary>
        /// Human-readable threat category from the quest's defName.
        /// </summary>
        private static string DescribeThreatFromQuest(string defName)
        {
            // Prefixes are tested in order and the first match wins. Example: a defName beginning
            // 'ThreatReward_Manhunters_' yields the manhunter line; a ThreatReward_ defName with
            // any other middle part falls through to 'Unknown threat'. The MysteryThreat wording
            // lines up with the UNKNOWN / WILL NOT SAY case the chased prompt handles.
            if (string.IsNullOrEmpty(defName)) return "Unknown threat";
            if (defName.StartsWith("ThreatReward_Raid_") || defName.StartsWith("ThreatReward_RaidMultiFaction_")) return "Raid - human enemy faction pursuing";
            if (defName.StartsWith("ThreatReward_Infestation_")) return "Insectoid infestation";
            if (defName.StartsWith("ThreatReward_Manhunters_")) return "Manhunter pack (animals turned aggressive)";
            if (defName.StartsWith("ThreatReward_MysteryThreat_")) return "Unknown / the newcomer will not say";
            if (defName.StartsWith("ThreatReward_SiteThreat_")) return "Threat at the site they fled";
            if (defName.StartsWith("ThreatReward_GameCondition_")) return "Hostile game condition (toxic fallout, volcanic winter, etc.)";
            if (defName == "OrbitalFugitive" || defName == "OrbitalFugitivePlatform") return "Orbital pursuers (off-world authority catching up)";
            return "Unknown threat";
        }

        /// <summary>
        /// Process every pending arrival batch whose settle window has elapsed.
        /// Removes processed entries.
        /// </summary>
        public static void ProcessPendingArrivals()
        {
            // Early exit for the common case of nothing pending.
            if (pendingArrivals.Count == 0) return;
            int now = Find.TickManager?.TicksGame ?? 0;
            // Walks backwards so RemoveAt never shifts an entry that has not been visited yet. A
            // batch is removed before it is processed, so one that throws is logged and dropped
            // rather than failing again on every later call.
            for (int i = pendingArrivals.Count - 1; i >= 0; i--)
            {
                var pa = pendingArrivals[i];
                // A batch is due once the current tick reaches ProcessAtTick. With the TickManager
                // missing the tick reads 0 and no queued batch is due, since joins before tick 600
                // are never queued.
                if (now < pa.ProcessAtTick) continue;
                pendingArrivals.RemoveAt(i);
                try { ProcessArrival(pa); }
                catch (Exception ex)
                {
                    Log.Warning("[Fiction Primer] arrival processing failed: " + ex);
                }
            }
        }

        /// <summary>
        /// Final filter + observer selection + brief + letter emit + async kickoff.
        /// The filter drops newcomers that are gone, dead, or off-map by the
        /// time the settle window has elapsed.
        /// </summary>
        private static void ProcessArrival(PendingArrival pa)
        {
            // Filter: degenerate or moved-maps entries
            pa.Newcomers.RemoveAll(n => n.Pawn == null || n.Pawn.Destroyed || n.Pawn.Dead || n.Pawn.MapHeld == null);
            // Empty after filtering means every newcomer died, was destroyed or left all maps
            // during the settle window; no letter is posted and no request is made.
            if (pa.Newcomers.Count == 0)
            {
                FictionPrimerLog.Msg("[Fiction Primer] arrival batch empty at process time (newcomers gone or off-map); skipping");
                return;
            }

            // Determine the single distinguished map for this batch (enforced at
            // EnqueueOrMerge). Then drop any newcomer who somehow wandered off
            // that map between enqueue and process - keeps the LLM call honest.
            Map baseMap = pa.Newcomers[0].Pawn.MapHeld;
            // Map membership is checked again because EnqueueOrMerge lets pawns with an unknown
            // map merge and pawns can move between maps during the wait; only those on the first
            // survivor's map stay.
            pa.Newcomers.RemoveAll(n => n.Pawn.MapHeld != baseMap);
            if (pa.Newcomers.Count == 0)
            {
                FictionPrimerLog.Msg("[Fiction Primer] arrival batch dispersed across maps; skipping");
                return;
            }

            string observerReason;
            // The observer is chosen before the brief is built so the brief can describe the
            // witness and why it was picked.
            Pawn observer = SelectObserver(pa, out observerReason);

            // Absorb any vanilla join letter describing the same arrival
            // into our letter so the player doesn't see two letters. Applies only
            // to rescue-class briefs (rescued and rescued-bedside) - other brief
            // classes describe different content and shouldn't suppress vanilla's
            // letters.
            VanillaJoinInfo absorbed = null;
            // Absorption happens before BuildBrief so the vanilla letter's text can feed the QUEST
            // LETTER section, and before EmitLetter so its label, body and def carry over.
            if (pa.ArrivalClass == "rescued" || pa.ArrivalClass == "rescued-bedside")
                absorbed = AbsorbVanillaJoinLetter(pa.Newcomers);

            string brief = BuildBrief(pa, observer, observerReason, absorbed?.Text);
            // The letter is posted synchronously with a placeholder body; a null return means the
            // letter def is missing, and then no request is started.
            ChoiceLetter_FirstImpression letter = EmitLetter(pa, brief, observer, absorbed);
            if (letter == null) return;

            // Per-class system prompt - the LLM gets register for THIS arrival type.
            string systemPrompt = BuildSystemPrompt(pa.ArrivalClass);

            // Build the name list for colorization
            var nameSet = new HashSet<string>(PrimerGameComponent.CollectNames(), StringComparer.Ordinal);
            // The colorize list starts from PrimerGameComponent.CollectNames and adds each
            // newcomer's and the observer's name through AddName. The ordinal set removes
            // duplicates and the list is ordered longest-first, so a full name comes before any
            // shorter name contained in it when Colorize receives it.
            foreach (var n in pa.Newcomers) PrimerGameComponent.AddName(nameSet, n.Pawn.Name);
            if (observer != null) PrimerGameComponent.AddName(nameSet, observer.Name);
            var names = nameSet.OrderByDescending(n => n.Length).ToList();

            // Returns before the model answers; the already-posted letter is rewritten later.
            GenerateAsync(letter, brief, systemPrompt, names);
        }

        /// <summary>
        /// Unknown classes, including any forced class string a diagnostic passes in, fall back to
        /// the stranger prompt, in line with the stranger defaults in BuildLetterLabel and
        /// BuildCircumstanceSummary.
        /// </summary>
        private static string BuildSystemPrompt(string arrivalClass)
        {
            switch (arrivalClass)
            {
                case "earned": return SystemPromptEarned;
                case "delivered": return SystemPromptDelivered;
                case "reunion": return SystemPromptReunion;
                case "rescued": return SystemPromptRescued;
                case "rescued-bedside": return SystemPromptRescuedBedside;
                case "chased": return SystemPromptChased;
                case "refugee_group": return SystemPromptRefugeeGroup;
                default: return SystemPromptStranger;
            }
        }

        // ---------------- Manual regenerate ----------------

        public static void GenerateForLetter(ChoiceLetter_FirstImpression letter)
        {
            // Regenerates prose for an existing letter from its stored brief, arrival class and
            // newcomer names, without rebuilding the brief from current world state. It applies
            // its own key check and the component gate and reports refusals as in-game messages
            // rather than log lines.
            if (letter == null) return;
            var settings = FictionPrimerMod.Settings;
            if (settings == null) return;

            bool isLocal = settings.apiBaseUrl != null
                && (settings.apiBaseUrl.Contains("localhost")
                    || settings.apiBaseUrl.Contains("127.0.0.1")
                    || settings.apiBaseUrl.Contains("0.0.0.0"));
            if (string.IsNullOrEmpty(settings.apiKey) && !isLocal)
            {
                Messages.Message("Fiction Primer: no API key configured.",
                                 MessageTypeDefOf.RejectInput, historical: false);
                return;
            }
            // A letter whose stored brief is null or empty cannot be redone here, because the
            // brief depends on the world state at arrival time.
            if (string.IsNullOrEmpty(letter.brief))
            {
                Messages.Message("Fiction Primer: this letter has no stored brief; cannot regenerate.",
                                 MessageTypeDefOf.RejectInput, historical: false);
                return;
            }

            var comp = Current.Game?.GetComponent<PrimerGameComponent>();
            if (comp == null)
            {
                Messages.Message("Fiction Primer: generation unavailable (no game component).",
                                 MessageTypeDefOf.RejectInput, historical: false);
                return;
            }
            if (!comp.CanGenerateNow(out string skipReason))
            {
                Messages.Message($"Fiction Primer: {skipReason}.",
                                 MessageTypeDefOf.RejectInput, historical: false);
                return;
            }
            // The call is recorded before the request starts, so a request that later fails still
            // counts.
            comp.RecordGenerationCall();

            var nameSet = new HashSet<string>(PrimerGameComponent.CollectNames(), StringComparer.Ordinal);
            // Split stored newcomer names on spaces to also register each name part
            // as a colorize-token, matching how the LLM may refer to the pawn inline.
            if (letter.newcomerNames != null)
            {
                foreach (var n in letter.newcomerNames)
                {
                    if (string.IsNullOrEmpty(n)) continue;
                    nameSet.Add(n);
                    // Example: 'Ana Bo Ruiz' adds the full string, then 'Ana', 'Bo' and 'Ruiz'; a
                    // one-letter part such as an initial is skipped.
                    foreach (var part in n.Split(' '))
                        if (part.Length >= 2) nameSet.Add(part);
                }
            }
            // Longest-first ordering, as in ProcessArrival, so full names come before their parts.
            var names = nameSet.OrderByDescending(n => n.Length).ToList();

            // The toast defaults to shown when settings are unavailable.
            if (FictionPrimerMod.Settings?.showGenerationToasts ?? true)
                Messages.Message("Fiction Primer: generating first impression...",
                                 MessageTypeDefOf.NeutralEvent, historical: false);
            // The system prompt is rebuilt from the stored class, so edits to the prompt constants
            // apply to regenerated letters.
            GenerateAsync(letter, letter.brief, BuildSystemPrompt(letter.arrivalClass), names);
        }

        /// <summary>
        /// Runs the model request on a thread-pool task and routes every letter change through
        /// PrimerGameComponent.RunOnMainThread instead of writing the letter from the worker
        /// thread. Settings are read once on the calling thread and passed in. Empty or
        /// whitespace-only output and any exception both replace the letter body with what
        /// BuildLetterErrorBody builds from the reason and originalText.
        /// </summary>
        private static void GenerateAsync(ChoiceLetter_FirstImpression letter, string brief, string systemPrompt, IList<string> names)
        {
            var settings = FictionPrimerMod.Settings;
            FictionPrimerLog.Msg($"[Fiction Primer] first impression generation requested " +
                                 $"(class={letter?.arrivalClass}, system={systemPrompt?.Length ?? 0} chars, brief={brief?.Length ?? 0} chars)");
            Task.Run(async () =>
            {
                try
                {
                    // No cancellation token is passed, so the request runs until LLMClient returns
                    // or throws; ConfigureAwait(false) keeps the continuation off any captured
                    // context.
                    string content = await LLMClient.GenerateAsync(systemPrompt, brief, settings, default).ConfigureAwait(false);
                    // Trimming here makes a whitespace-only reply count as empty.
                    string trimmed = (content ?? "").Trim();
                    if (string.IsNullOrEmpty(trimmed))
                    {
                        Log.Warning($"[Fiction Primer] first impression generation returned empty content (class={letter?.arrivalClass}); letter will show error");
                        PrimerGameComponent.RunOnMainThread(() =>
                        {
                            if (letter != null)
                                letter.Text = PrimerGameComponent.BuildLetterErrorBody("empty content", letter.originalText);
                        });
                        return;
                    }
                    PrimerGameComponent.RunOnMainThread(() => OnGenerated(letter, trimmed, names));
                }
                catch (Exception ex)
                {
                    // The message is copied into a local so the queued lambda captures a string,
                    // not the exception.
                    string msg = ex.Message;
                    Log.Warning("[Fiction Primer] First impression generation failed: " + msg);
                    PrimerGameComponent.RunOnMainThread(() =>
                    {
                        if (letter != null)
                            letter.Text = PrimerGameComponent.BuildLetterErrorBody(msg, letter.originalText);
                    });
                }
            });
        }

        /// <summary>
        /// Calling this again for the same letter, as regeneration does, replaces the previous
        /// prose rather than stacking it, because Text is always rebuilt from originalText and not
        /// from the current Text.
        /// </summary>
        private static void OnGenerated(ChoiceLetter_FirstImpression letter, string raw, IList<string> names)
        {
            if (letter == null || string.IsNullOrEmpty(raw)) return;
            string colorized = PrimerGameComponent.Colorize(raw, names);
            letter.prose = colorized;

            // Prepend prose to the original letter body, separated by a blank line.
            // letter.originalText is the durable reference; letter.Text is rebuilt
            // from prose + originalText. Without an original body, the prose stands
            // alone (no trailing blank line).
            letter.Text = string.IsNullOrEmpty(letter.originalText)
                ? colorized
                : colorized + "\n\n" + letter.originalText;
            // EmitLetter sets this false at creation; it turns true only after prose has been
            // written into the letter.
            letter.generated = true;
            FictionPrimerLog.Msg($"[Fiction Primer] first impression: letter updated ({raw.Length} chars).");
        }

        // ---------------- Observer selection ----------------

        private static Pawn SelectObserver(PendingArrival pa, out string reason)
        {
            reason = "random";

            // Newcomers are excluded from the pool by identity so a joiner never witnesses its own
            // arrival.
            var arrivalIds = new HashSet<Pawn>(pa.Newcomers.Select(n => n.Pawn));
            Map baseMap = pa.Newcomers.FirstOrDefault()?.Pawn?.MapHeld;
            // No map means no observer; BuildBrief then writes the collective-vantage note and
            // AppendVisibleScene the no-vantage note.
            if (baseMap == null) return null;

            // Eligible pool: spawned free colonists on the arrival map, excluding the newcomers.
            var candidates = new List<Pawn>();
            var mapPawns = baseMap.mapPawns;
            if (mapPawns?.FreeColonistsSpawned != null)
            {
                foreach (var p in mapPawns.FreeColonistsSpawned)
                {
                    if (p == null) continue;
                    if (arrivalIds.Contains(p)) continue;
                    if (!IsEligibleObserver(p)) continue;
                    candidates.Add(p);
                }
            }
            // An empty pool, when every colonist on the map is ineligible or there are none, gives
            // a null observer, handled the same way.
            if (candidates.Count == 0) return null;

            // Tier 1: pre-existing relationship. Score 50-100 based on rel type;
            // only accept matches with score >= 50 (so opinion-only matches don't qualify).
            Pawn best = null;
            // Tiers are tried in order: relationship, then class-specific (recruiter for earned,
            // nearest colonist for the rescue classes), then Social skill, then random. Scores
            // compare strictly greater, so on equal scores the first candidate in
            // FreeColonistsSpawned order keeps the slot.
            int bestScore = -1;
            foreach (var c in candidates)
            {
                foreach (var n in pa.Newcomers)
                {
                    int s = RelationshipScore(c, n.Pawn);
                    if (s > bestScore) { bestScore = s; best = c; }
                }
            }
            if (best != null && bestScore >= 50)
            {
                reason = $"pre-existing relation (score {bestScore})";
                return best;
            }

            // Tier 2 earned: the recruiter (if alive and present).
            if (pa.ArrivalClass == "earned")
            {
                foreach (var n in pa.Newcomers)
                {
                    // The recruiter counts only if it is in the eligible pool, so a downed, badly
                    // hurt or absent recruiter is passed over and selection continues.
                    if (n.Recruiter != null && candidates.Contains(n.Recruiter))
                    {
                        reason = "recruiter";
                        return n.Recruiter;
                    }
                }
            }

            // Tier 2 rescued: closest colonist by straight-line distance (the likely rescuer).
            if (pa.ArrivalClass == "rescued" || pa.ArrivalClass == "rescued-bedside")
            {
                Pawn closest = null;
                float closestDist = float.MaxValue;
                foreach (var c in candidates)
                {
                    foreach (var n in pa.Newcomers)
                    {
                        if (n.Pawn?.MapHeld == null) continue;
                        if (c.MapHeld != n.Pawn.MapHeld) continue;
                        float d = c.Position.DistanceTo(n.Pawn.Position);
                        if (d < closestDist) { closestDist = d; closest = c; }
                    }
                }
                // Only a colonist within 8 cells counts as the rescuer. Example: colonists 5 and
                // 12 cells from a newcomer give the 5-cell one; if the nearest is 9 cells away
                // this tier yields nothing and Social skill decides. With several newcomers,
                // distance to whichever newcomer is nearest counts.
                if (closest != null && closestDist <= 8f)
                {
                    reason = $"closest colonist (likely rescuer, d={closestDist:F0})";
                    return closest;
                }
            }

            // Tier 3: highest Social skill.
            Pawn highestSocial = null;
            int highestLevel = -1;
            foreach (var c in candidates)
            {
                var s = c.skills?.GetSkill(SkillDefOf.Social);
                // A colonist whose Social skill is missing or totally disabled scores -1 and can
                // never win, since the comparison must beat the starting -1; if every candidate
                // scores -1 the pick falls to random.
                int lv = (s == null || s.TotallyDisabled) ? -1 : s.Level;
                if (lv > highestLevel) { highestLevel = lv; highestSocial = c; }
            }
            if (highestSocial != null && highestLevel >= 0)
            {
                reason = $"highest social skill ({highestLevel})";
                return highestSocial;
            }

            reason = "random";
            // The pool is non-empty here, so this returns a random candidate rather than the
            // fallback value.
            return candidates.RandomElementWithFallback();
        }

        /// <summary>
        /// Excludes colonists who could not be watching: dead, downed, in a mental state, below 40%
        /// summary health, bleed rate above 0.3, or younger than 13. No health tracker excludes the
        /// pawn; a missing summary value counts as full health and a missing age tracker as age 0,
        /// which excludes. Example: 45% health and bleed 0.2 qualifies; 35% health does not.
        /// </summary>
        private static bool IsEligibleObserver(Pawn p)
        {
            if (p == null || p.Dead) return false;
            if (p.Downed) return false;
            if (p.InMentalState) return false;
            var h = p.health;
            if (h == null) return false;
            float summaryHealth = h.summaryHealth?.SummaryHealthPercent ?? 1f;
            if (summaryHealth < 0.4f) return false;
            if (h.hediffSet != null && h.hediffSet.BleedRateTotal > 0.3f) return false;
            // Young children don't serve as the letter's witness.
            if ((p.ageTracker?.AgeBiologicalYears ?? 0) < 13) return false;
            return true;
        }

        // OpinionOf scale is -100 to +100. Without a direct relation, an opinion of
        // magnitude 30+ scores at most 40, so opinion alone never passes Tier 1 (50).
        private static int RelationshipScore(Pawn observer, Pawn newcomer)
        {
            // -1 means no usable link; callers treat anything under 50 as no relationship.
            if (observer?.relations == null) return -1;
            int defScore = -1;
            // Several relations to the same newcomer keep the highest score. Example: a pawn who
            // is both Sibling (70) and in some relation not named below (50) scores 70; any
            // unnamed relation type scores the 50 floor.
            foreach (var r in observer.relations.DirectRelations)
            {
                if (r?.otherPawn != newcomer || r.def == null) continue;
                switch (r.def.defName)
                {
                    case "Spouse": defScore = Math.Max(defScore, 100); break;
                    case "Fiance": defScore = Math.Max(defScore, 95); break;
                    case "Lover": defScore = Math.Max(defScore, 90); break;
                    case "Bond": defScore = Math.Max(defScore, 85); break;
                    case "Parent":
                    case "Child": defScore = Math.Max(defScore, 80); break;
                    case "Sibling":
                    case "HalfSibling": defScore = Math.Max(defScore, 70); break;
                    case "ExSpouse":
                    case "ExLover":
                    case "ExFiance": defScore = Math.Max(defScore, 60); break;
                    default: defScore = Math.Max(defScore, 50); break;
                }
            }
            if (defScore >= 0) return defScore;

            // Reached only when no direct relation exists. Example: opinion -70 gives min(40, 35)
            // = 35; +90 gives 45, capped to 40; 29 returns -1. Integer division truncates, so 31
            // gives 15.
            int op = observer.relations.OpinionOf(newcomer);
            if (Math.Abs(op) >= 30) return Math.Min(40, Math.Abs(op) / 2);
            return -1;
        }

        // ---------------- Brief construction ----------------

        private static string BuildBrief(PendingArrival pa, Pawn observer, string observerReason, string absorbedQuestLetter)
        {
            // Assembles the brief as labelled sections in a fixed order: ARRIVAL, optional THREAT
            // or REFUGEE GROUP, NEWCOMERS, OBSERVER, VISIBLE SCENE, allowed cues for strangers,
            // absorbed QUEST LETTER, TONE, OUTPUT FORMAT. The system prompts refer to these
            // headings by name, so renaming one here cuts the link the prompt text relies on.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("=== ARRIVAL ===");
            sb.AppendLine($"Arrival class: {pa.ArrivalClass}");
            sb.AppendLine($"Arrival circumstance: {BuildCircumstance(pa)}");

            // Scenario + colony age. Wrapped in broad try/catch - scenario may be
            // mid-load or absent in some edge paths.
            try
            {
                var scenario = Find.Scenario;
                if (scenario != null && !string.IsNullOrEmpty(scenario.name))
                    sb.AppendLine($"Scenario: {scenario.name}");
                // Colony age is the game-wide count of days passed; the stranger prompt uses 30
                // days as its early-versus-established cut-off.
                sb.AppendLine($"Colony age: {GenDate.DaysPassed} days since founding");
                string descFirst = scenario?.description?.Trim();
                if (!string.IsNullOrEmpty(descFirst))
                {
                    // Long descriptions are cut to 200 characters, trimmed, then given '...'.
                    if (descFirst.Length > 200) descFirst = descFirst.Substring(0, 200).Trim() + "...";
                    sb.AppendLine($"Scenario description: {descFirst}");
                }
            }
            catch { /* scenario unavailable - leave out */ }

            // Time and weather (best-effort)
            var first = pa.Newcomers[0].Pawn;
            // Time, season and weather come from the first newcomer's map; after ProcessArrival's
            // filter every newcomer is on it. Each lookup has its own try so one failure drops
            // only that line.
            Map map = first.MapHeld;
            if (map != null)
            {
                // The hour is zero-padded: hour 7 prints as '07:00'.
                try { sb.AppendLine($"Time of day: {GenLocalDate.HourOfDay(map):00}:00"); } catch {}
                try { sb.AppendLine($"Season: {GenLocalDate.Season(map)}"); } catch {}
                try { sb.AppendLine($"Outdoor air: {PrimerGameComponent.DescribeTemperature(map.mapTemperature.OutdoorTemp)}"); } catch {}
                string weather = map.weatherManager?.curWeather?.label;
                if (!string.IsNullOrEmpty(weather)) sb.AppendLine($"Weather: {weather}");
                if (map.Biome != null) sb.AppendLine($"Biome: {map.Biome.label}");
            }

            // The Location line describes the first newcomer's room: 'outdoors' when the room
            // counts as psychologically outdoors, otherwise its role label, otherwise plain
            // 'indoors'.
            Room room = first.GetRoom(RegionType.Set_All);
            if (room != null)
            {
                string loc = room.PsychologicallyOutdoors ? "outdoors" : (room.Role?.label ?? "indoors");
                sb.AppendLine($"Location: {loc}");
            }
            sb.AppendLine($"Newcomer count: {pa.Newcomers.Count}");
            sb.AppendLine();

            // Quest context sits before the newcomer descriptions; it writes nothing for classes
            // other than chased and refugee_group.
            AppendQuestContext(sb, pa);

            // The context set, every newcomer plus every spawned free colonist on every map, is
            // handed to PromptBuilder.DescribePawn for each newcomer.
            var context = BuildContextSet(pa);
            sb.AppendLine("=== NEWCOMERS ===");
            foreach (var n in pa.Newcomers)
            {
                // Per newcomer: the general description, then the visible signal line, then rescue
                // and bedside lines, each of which writes nothing outside its own class.
                PromptBuilder.DescribePawn(n.Pawn, sb, context);
                AppendVisibleSignal(sb, n.Pawn);
                AppendRescueContext(sb, n, pa.ArrivalClass);
                AppendBedsideContext(sb, n, pa.ArrivalClass);
                sb.AppendLine();
            }

            sb.AppendLine("=== OBSERVER ===");
            if (observer != null)
            {
                sb.AppendLine($"Name: {observer.Name?.ToStringFull ?? observer.LabelShort}");
                sb.AppendLine($"Age: {observer.ageTracker.AgeBiologicalYears}, Gender: {observer.gender}");
                if (observer.story?.traits?.allTraits != null && observer.story.traits.allTraits.Count > 0)
                {
                    var traits = observer.story.traits.allTraits.Select(t => t.LabelCap.ToString()).ToArray();
                    sb.AppendLine($"Traits: {string.Join(", ", traits)}");
                }
                if (ModsConfig.IdeologyActive && observer.Ideo != null)
                    sb.AppendLine($"Ideoligion: {observer.Ideo.name}");
                string weapon = observer.equipment?.Primary?.LabelCap.ToString();
                sb.AppendLine($"Weapon carried: {(string.IsNullOrEmpty(weapon) ? "none (unarmed)" : weapon)}");
                // The job's report string is preferred; a job def without one falls back to its
                // defName.
                string obsJob = observer.jobs?.curJob?.def?.reportString ?? observer.jobs?.curJob?.def?.defName;
                if (!string.IsNullOrEmpty(obsJob)) sb.AppendLine($"Currently: {obsJob}");
                sb.AppendLine($"Selection reason: {observerReason}");

                // One relation line and one opinion line per newcomer; a zero opinion, or no
                // relations tracker, prints nothing. The format '+#;-#;0' forces the sign: 25
                // prints '+25', -12 prints '-12'.
                foreach (var n in pa.Newcomers)
                {
                    string rel = DescribeObserverRelation(observer, n.Pawn);
                    if (!string.IsNullOrEmpty(rel)) sb.AppendLine($"Pre-existing relationship to {n.Pawn.LabelShort}: {rel}");
                    int op = observer.relations?.OpinionOf(n.Pawn) ?? 0;
                    if (op != 0) sb.AppendLine($"Opinion of {n.Pawn.LabelShort}: {op:+#;-#;0} (on a -100 to +100 scale)");
                }
            }
            else
            {
                sb.AppendLine("(no eligible observer is present - write from the colony's distant, collective vantage; describe the newcomer through what an unspecified colonist on the wall could see)");
            }
            sb.AppendLine();

            // Visible-scene inventory (vision-anchored knowledge). The vantage
            // pawn's room + nearby buildings + nearby rooms are the only places
            // this observer has actually seen; the prose must stay inside that
            // perception list.
            AppendVisibleScene(sb, observer, first.MapHeld);
            sb.AppendLine();

            // Per-class allowed arrival cues block. Only the stranger class
            // consumes this block. Signal detection is best-effort; if every
            // detector returns false the universal cues still get the prompt.
            if (pa.ArrivalClass == "stranger")
            {
                // Cue detection scans the whole arrival map, not just the observer's view.
                sb.AppendLine(BuildAllowedCues(DetectColonySignals(first.MapHeld)));
            }

            // Only rescue classes can reach this with text, because ProcessArrival absorbs vanilla
            // letters only for them.
            if (!string.IsNullOrWhiteSpace(absorbedQuestLetter))
            {
                sb.AppendLine("=== QUEST LETTER (vanilla in-game notification absorbed into this letter) ===");
                sb.AppendLine(absorbedQuestLetter.Trim());
                sb.AppendLine("(This is the original game-emitted letter describing how this arrival came about. You MAY draw specific framing from it - a radio call, a distress signal, prior history, a sponsor's name - if it fits the prose naturally. You may NOT invent details that are not present in this text.)");
                sb.AppendLine();
            }

            // Tone overlay, appended to the brief.
            string toneAddendum = PrimerGameComponent.BuildToneAddendum(FictionPrimerMod.Settings?.tonePreset);
            if (!string.IsNullOrEmpty(toneAddendum))
            {
                sb.AppendLine("=== TONE ===");
                sb.AppendLine(toneAddendum);
                sb.AppendLine();
            }

            sb.AppendLine("=== OUTPUT FORMAT ===");
            sb.AppendLine("Use only facts in this brief. Do not invent attackers, weapons, locations, relationships, backstory, or buildings not present here. The colony has exactly what the VISIBLE SCENE section shows it has. Output exactly one paragraph (80-120 words) from the observer's vantage, immediately followed by exactly one sentence (15-25 words) from one newcomer registering the place - in the same paragraph, no blank line. No headers, no preamble, no markdown.");

            return sb.ToString();
        }

        // ---- Per-class allowed arrival cues ----

        /// <summary>
        /// Best-effort detection of what cues the colony plausibly projects on
        /// this arrival. Universal cues are ALWAYS added by BuildAllowedCues; this
        /// only detects the situational ones. Entire method wrapped in broad
        /// try/catch - if any lookup explodes unusually, the detector returns
        /// what it has gathered rather than killing the brief.
        /// </summary>
        private static HashSet<string> DetectColonySignals(Map map)
        {
            // Case-insensitive set so BuildAllowedCues' lookups match regardless of casing; a null
            // map yields an empty set and only the universal cues. One free colonist aged 13 or
            // under is enough to add 'children'.
            var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (map == null) return s;
            try
            {
                // Children: any free colonist <= 13.
                if (map.mapPawns?.FreeColonistsSpawned is List<Pawn> freePawns)
                    foreach (var p in freePawns)
                        if (p?.ageTracker is { } ag && ag.AgeBiologicalYears <= 13) { s.Add("children"); break; }

                // Livestock vs pets among player faction animals.
                var animals = map.mapPawns?.PawnsInFaction(Faction.OfPlayer);
                // Each player animal adds 'pets' if it has a Bond relation to some pawn and
                // 'livestock' otherwise, so one bonded dog plus one unbonded chicken gives both
                // tags.
                if (animals != null)
                    foreach (var a in animals)
                    {
                        if (a == null || a.RaceProps?.Animal != true) continue;
                        var master = a.relations?.GetFirstDirectRelationPawn(PawnRelationDefOf.Bond);
                        if (master != null) s.Add("pets"); else s.Add("livestock");
                    }

                // Building lookups: fires, stove, smithy, fermenter, tailoring, walls, turrets, lamps.
                var bldgs = map.listerBuildings?.allBuildingsColonist;
                if (bldgs != null)
                {
                    // The fire, stove and smithy tests form an else-if ladder, so each building
                    // adds at most one of those groups; the wall, turret and lamp tests are
                    // separate and can fire for the same building. The two flags stop repeating
                    // the wall test and the component lookup once each tag is found.
                    bool wallSeen = false, lampSeen = false;
                    foreach (var b in bldgs)
                    {
                        var d = b?.def;
                        if (d == null) continue;
                        // Example: a FueledStove adds 'fires' and 'stove', an ElectricStove only
                        // 'stove', and any defName containing 'Smelter' adds 'smithy' and 'fires'.
                        string dn = d.defName ?? "";
                        // fires + stove (FueledStove = wood-fired stove)
                        if (dn == "Campfire" || dn.Contains("Fireplace") || dn == "TorchLamp")
                        { s.Add("fires"); s.Add("stove"); }
                        else if (dn == "FueledStove") { s.Add("fires"); s.Add("stove"); }
                        else if (dn == "ElectricStove") s.Add("stove");
                        // smithy / hammer-ring
                        else if (dn == "TableSmithing") { s.Add("smithy"); s.Add("fires"); }
                        else if (dn == "ElectricSmithy") s.Add("smithy");
                        else if (dn.Contains("Smelter")) { s.Add("smithy"); s.Add("fires"); }
                        // fermenter, tailoring, generators
                        else if (dn == "FermentingBarrel") s.Add("fermenter");
                        else if (dn.Contains("TailoringBench")) s.Add("tailoring");
                        else if (dn == "WoodFiredGenerator" || dn == "ChemfuelPoweredGenerator") s.Add("fires");
                        // walls (impassable + high fill)
                        if (!wallSeen && d.fillPercent >= 0.9f && d.passability == Traversability.Impassable) { s.Add("walls"); wallSeen = true; }
                        // turrets
                        if (dn.Contains("Turret")) s.Add("turrets");
                        // lamps (CompGlower present)
                        if (!lampSeen)
                        {
                            // Any building with a CompGlower counts as a lamp source; a failing
                            // lookup is swallowed so the rest of the scan continues.
                            try { if (b.TryGetComp<CompGlower>() != null) { s.Add("lamps"); lampSeen = true; } } catch {}
                        }
                    }
                }

                // Industrial tech level or higher.
                var fa = Faction.OfPlayer;
                // The pattern match skips a null faction or def; Industrial or any later tech
                // level adds the tag.
                if (fa?.def?.techLevel is TechLevel tl && tl >= TechLevel.Industrial) s.Add("industrial-tech");
            }
            catch { /* unknown def shape or null faction; universal cues alone */ }
            // If an exception escapes the scan, the tags gathered before it are still returned.
            return s;
        }

        /// <summary>
        /// Turns signal tags into up to three sense lines plus a universal line; a sense with no
        /// matching tag is left out entirely. Example: {stove, smithy} from an electric stove and
        /// electric smithy gives SOUND: hammer on metal; SMELL: cookfire and cooking meat; hot
        /// iron; no SIGHT line; then UNIVERSAL. Smoke appears only when 'fires' is set, listed last
        /// as a last resort.
        /// </summary>
        private static string BuildAllowedCues(HashSet<string> signals)
        {
            StringBuilder b = new StringBuilder();
            b.AppendLine("=== ALLOWED ARRIVAL CUES (pick ONE; vary the sense across generations - do not default to sight, do not default to smoke) ===");

            var soundOut = new List<string>();
            if (signals.Contains("smithy")) soundOut.Add("hammer on metal");
            if (signals.Contains("livestock")) soundOut.Add("a chicken's call or distant lowing");
            if (signals.Contains("pets")) soundOut.Add("a hound's bark somewhere ahead");
            if (signals.Contains("children")) soundOut.Add("a child's shout");
            if (signals.Contains("walls")) soundOut.Add("a gate's clang");
            if (signals.Contains("industrial-tech")) soundOut.Add("a radio's crackle or an engine's cough");
            if (soundOut.Count > 0) b.AppendLine("SOUND: " + string.Join("; ", soundOut) + ".");

            var smellOut = new List<string>();
            if (signals.Contains("stove")) smellOut.Add("cookfire and cooking meat");
            if (signals.Contains("smithy")) smellOut.Add("hot iron");
            if (signals.Contains("fermenter")) smellOut.Add("brewing or sour mash");
            if (signals.Contains("livestock")) smellOut.Add("wet wool, manure");
            if (signals.Contains("tailoring")) smellOut.Add("tanning hides");
            if (signals.Contains("industrial-tech")) smellOut.Add("diesel");
            if (smellOut.Count > 0) b.AppendLine("SMELL: " + string.Join("; ", smellOut) + ".");

            var sightOut = new List<string>();
            if (signals.Contains("lamps")) sightOut.Add("lamplight against dusk (dusk/night only)");
            if (signals.Contains("turrets")) sightOut.Add("a glint of metal far ahead");
            if (signals.Contains("fires")) sightOut.Add("smoke (LAST RESORT - prefer other senses)");
            if (sightOut.Count > 0) b.AppendLine("SIGHT: " + string.Join("; ", sightOut) + ".");

            // The universal line is written unconditionally, so even an empty signal set leaves
            // the model cues to choose from, as the stranger prompt requires.
            b.AppendLine("UNIVERSAL (always available): a path packed harder than wild track; fresh boot tracks; the wind dropping in a sheltered angle; gravel where dirt was; a swept path; birdsong stopping then resuming; fewer insects; the road-noise softening near structures.");
            return b.ToString();
        }

        // ---- Vision-anchored scene inventory ----

        /// <summary>
        /// Enumerates named locations visible from the observer's vantage:
        /// observer's room, nearby buildings and other rooms within
        /// VisibleSceneRadius cells.
        ///
        /// Two effects combine:
        ///   1. Named anchors remain available for physical description.
        ///   2. Knowledge wall scopes to the vantage - buildings outside the
        ///      visible-scene block are not authorized.
        /// </summary>
        private static void AppendVisibleScene(StringBuilder sb, Pawn observer, Map map)
        {
            // With no observer or map a single no-vantage line replaces the inventory;
            // VisibleSceneRules tells the model how to handle a thin scene.
            sb.AppendLine("=== VISIBLE SCENE ===");
            if (observer == null || map == null)
            {
                sb.AppendLine("(no anchored vantage - render the place only via weather, terrain, sound, and smell)");
                return;
            }

            // All distances and samples below are measured from the observer's cell, not the
            // newcomer's.
            var pos = observer.Position;

            // Observer's room
            Room observerRoom = observer.GetRoom(RegionType.Set_All);
            // The room line appears only for indoor rooms; an outdoor observer gets none.
            if (observerRoom != null && observerRoom.PsychologicallyOutdoors == false)
            {
                string roomRole = observerRoom.Role?.label ?? "indoor space";
                string wallMat = DominantWallMaterial(observerRoom);
                // Example output: 'Observer's room: kitchen, walls of granite blocks, 42 tiles.';
                // the walls part disappears when DominantWallMaterial finds nothing.
                sb.AppendLine($"Observer's room: {roomRole}{(wallMat != null ? $", walls of {wallMat}" : "")}, {observerRoom.CellCount} tiles.");
            }

            // Ground feature underfoot.
            try
            {
                // Wrapped so a failed terrain lookup only loses this line.
                var terrain = map.terrainGrid?.TerrainAt(pos);
                if (terrain != null) sb.AppendLine($"Underfoot: {terrain.label}");
            }
            catch { /* unruffled */ }

            // Named buildings within view range, nearest first.
            var namedBuildings = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                var bldgs = map.listerBuildings?.allBuildingsColonist;
                if (bldgs != null)
                {
                    // Buildings within 18 cells straight-line that pass IsAnchorWorthy are visited
                    // nearest-first; the sort runs before the cap, so the eight listed are the
                    // eight nearest distinct labels.
                    foreach (var b in bldgs
                        .Where(b => b != null && b.Spawned && b.Position.DistanceTo(pos) <= VisibleSceneRadius)
                        .Where(IsAnchorWorthy)
                        .OrderBy(b => b.Position.DistanceTo(pos)))
                    {
                        string name = b.LabelCap.ToString();
                        if (string.IsNullOrEmpty(name)) continue;
                        if (!seen.Add(name)) continue;          // dedupe (3 stoves -> 1 line)
                        namedBuildings.Add(name);
                        if (namedBuildings.Count >= VisibleSceneBuildingCap) break;   // cap for brief-size
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[Fiction Primer] visible-scene building scan failed: " + ex.Message);
            }
            if (namedBuildings.Count > 0)
                sb.AppendLine("Nearby in view: " + string.Join("; ", namedBuildings));

            // Other named rooms within VisibleSceneRadius. Sample at 4-cell intervals
            // rather than every cell - we only need roles, not exact extents.
            try
            {
                var roles = new HashSet<string>();
                // Samples every fourth cell from -18 to +18 on each axis: ten offsets each way,
                // 100 cells in all. Rooms smaller than the spacing can fall between samples, and
                // the square's corners reach further than the 18-cell radius used for buildings.
                for (int dx = -VisibleSceneRadius; dx <= VisibleSceneRadius; dx += 4)
                {
                    for (int dz = -VisibleSceneRadius; dz <= VisibleSceneRadius; dz += 4)
                    {
                        // y stays 0, the ground level of RimWorld's x/z cell grid.
                        var c = new IntVec3(pos.x + dx, 0, pos.z + dz);
                        if (!c.InBounds(map)) continue;
                        Room r = c.GetRoom(map);
                        // Skips the observer's own room, outdoor regions and rooms without a role;
                        // roles are deduplicated, so three bedrooms yield one 'bedroom'.
                        if (r == null || r == observerRoom) continue;
                        if (r.PsychologicallyOutdoors) continue;
                        if (r.Role == null) continue;
                        string roleLabel = r.Role.label;
                        if (string.IsNullOrEmpty(roleLabel)) continue;
                        roles.Add(roleLabel);
                    }
                }
                if (roles.Count > 0)
                    sb.AppendLine("Other rooms within sight: " + string.Join(", ", roles));
            }
            catch (Exception ex)
            {
                Log.Warning("[Fiction Primer] visible-scene room scan failed: " + ex.Message);
            }

            // Thin-inventory fallback note. Without this, the LLM may interpret an
            // empty VISIBLE SCENE as 'there is nothing to see' rather than 'render
            // via sensory anchors'.
            if (namedBuildings.Count == 0 && (observerRoom == null || observerRoom.PsychologicallyOutdoors == true))
                sb.AppendLine("(thin inventory - the colony is small or the vantage is open; prefer weather/terrain/sound/smell anchors)");
        }

        /// <summary>
        /// Walls and buildings in the Structure, Floors, Power, Temperature or Zone designation
        /// categories are dropped; a building with no designation category passes. Example: a bed
        /// in a furniture category passes, anything listed under Power does not.
        /// </summary>
        private static bool IsAnchorWorthy(Building b)
        {
            if (b?.def == null) return false;
            if (b.def.IsWall) return false;
            var cat = b.def.designationCategory?.defName;
            // Structure, Floors, Power, Temperature and Zone categories are not
            // anchor-worthy; everything else (production, furniture, ...) is.
            if (cat == "Structure" || cat == "Floors" || cat == "Power" || cat == "Temperature" || cat == "Zone")
                return false;
            return true;
        }

        /// <summary>
        /// Counts the stuff label of every wall or impassable thing on the room's border cells and
        /// returns the most frequent one. Example: 30 granite-block cells and 6 wood cells give the
        /// granite label. Stuffless border things count for nothing; no counts, or any exception,
        /// give null. On a tie the entry the dictionary yields first keeps the slot, since only a
        /// strictly larger count replaces it.
        /// </summary>
        private static string DominantWallMaterial(Room room)
        {
            if (room == null) return null;
            try
            {
                Map m = room.Map;
                if (m?.thingGrid == null) return null;
                var matCounts = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var c in room.BorderCells)
                {
                    var list = m.thingGrid.ThingsListAt(c);
                    if (list == null) continue;
                    foreach (var t in list)
                        if (t?.Stuff?.label is string mat && !string.IsNullOrEmpty(mat) && (t.def?.IsWall == true || t.def?.passability == Traversability.Impassable))
                        {
                            matCounts.TryGetValue(mat, out int n);
                            matCounts[mat] = n + 1;
                        }
                }
                if (matCounts.Count == 0) return null;
                string best = null;
                int bestN = 0;
                foreach (var kv in matCounts)
                    if (kv.Value > bestN) { best = kv.Key; bestN = kv.Value; }
                return best;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A set, so a newcomer who is also already among the spawned free colonists appears once;
        /// maps without a pawn list are skipped.
        /// </summary>
        private static HashSet<Pawn> BuildContextSet(PendingArrival pa)
        {
            var set = new HashSet<Pawn>();
            foreach (var n in pa.Newcomers) set.Add(n.Pawn);
            var maps = Find.Maps;
            if (maps != null)
                foreach (var m in maps)
                {
                    if (m.mapPawns?.FreeColonistsSpawned == null) continue;
                    foreach (var p in m.mapPawns.FreeColonistsSpawned)
                        set.Add(p);
                }
            return set;
        }

        /// <summary>
        /// For rescued arrivals only: states how the rescue reads - freed from
        /// another faction's captivity, arrived downed, or simply brought in.
        /// </summary>
        private static void AppendRescueContext(StringBuilder sb, NewcomerEntry entry, string arrivalClass)
        {
            // Writes one line per newcomer, only for the plain rescued class. Cases are tested in
            // order: captivity under another faction from the snapshot, then downed, then a
            // generic fresh-rescue line.
            if (arrivalClass != "rescued" || entry?.Pawn == null) return;
            var faction = entry.Snapshot?.PreviousHostFaction;
            if (faction != null && faction != Faction.OfPlayer)
            {
                // The captor faction's name goes into the brief; the rescued prompt keys on the
                // JUST FREED FROM CAPTIVITY wording, so that phrase must stay as written.
                sb.AppendLine($"JUST FREED FROM CAPTIVITY: was a prisoner of {faction.Name} until moments ago. The rescuer is TAKING THEM OUT of captivity, not putting them into it. Any cell visible is what they are LEAVING.");
            }
            else if (entry.Pawn.Downed)
            {
                sb.AppendLine("JUST RESCUED: arrived downed - carried, eased, or brought to this spot. Body has not caught up to safety.");
            }
            else
            {
                sb.AppendLine("JUST RESCUED: a colonist brought them in moments ago. The rescue is freshly over.");
            }
        }

        /// <summary>
        /// Bedside-join context for rescued-bedside class. Inspects the newcomer's
        /// bed, wounds, consciousness, and emits a structured block in the brief
        /// that the bedside system prompt references when shaping the prose.
        /// Silent no-op for any other class.
        /// </summary>
        private static void AppendBedsideContext(StringBuilder sb, NewcomerEntry entry, string arrivalClass)
        {
            if (arrivalClass != "rescued-bedside" || entry?.Pawn == null) return;
            var p = entry.Pawn;

            // The bedside prompt reads this section by its BEDSIDE JOIN heading and the 'Current
            // state' and 'Wounds tended' lines below.
            sb.AppendLine("BEDSIDE JOIN: the rescue is hours or days in the past. The newcomer was found downed on this map (typically a transport-pod crash, wilderness incident, or similar) and has been recovering in a bed under colony care. They are consenting NOW. Render the BEDSIDE DECISION moment, not the rescue itself.");

            // Bed type + room
            string bedLabel = null;
            // The position check guards against an unplaced pawn; the bed is whatever edifice
            // occupies the pawn's own cell.
            if (p.Spawned && p.Map != null && p.Position != IntVec3.Invalid)
            {
                // The label falls back to defName, then to 'bed'.
                if (p.Position.GetEdifice(p.Map) is Building_Bed bed)
                    bedLabel = bed.def?.label ?? bed.def?.defName ?? "bed";
            }
            if (bedLabel != null)
                sb.AppendLine($"In bed: yes ({bedLabel})");
            else
                sb.AppendLine("In bed: no (upright at consent; recovered enough to stand)");

            string roomRole = p.GetRoom(RegionType.Set_All)?.Role?.label;
            if (!string.IsNullOrEmpty(roomRole))
                sb.AppendLine($"Room: {roomRole}");

            // Consciousness state
            float consc = 1f;
            // Consciousness defaults to 1, fully awake, when the capacity lookup is unavailable or
            // throws.
            try { consc = p.health?.capacities?.GetLevel(PawnCapacityDefOf.Consciousness) ?? 1f; } catch { }
            string stateLabel;
            // Thresholds: under 0.1 anesthetized, under 0.5 drowsy, otherwise awake, with
            // downed-but-awake split out. Example: 0.3 gives 'drowsy or half-conscious'; 0.8 on a
            // downed pawn gives 'awake but immobile'. The bedside prompt maps these labels to how
            // much consent may be spoken.
            if (consc < 0.1f) stateLabel = "anesthetized or unconscious";
            else if (consc < 0.5f) stateLabel = "drowsy or half-conscious";
            else if (p.Downed) stateLabel = "awake but immobile (cannot stand)";
            else stateLabel = "awake and capable of speech";
            sb.AppendLine($"Current state: {stateLabel}");

            // Wound tending count
            int tended = 0, untended = 0;
            if (p.health?.hediffSet?.hediffs != null)
            {
                foreach (var h in p.health.hediffSet.hediffs)
                {
                    // Only injuries with severity of at least 1 count; lighter injuries and
                    // non-injury conditions are left out of both totals.
                    if (!(h is Hediff_Injury injury)) continue;
                    if (injury.Severity < 1f) continue;
                    if (injury.IsTended()) tended++;
                    else untended++;
                }
            }
            // Zero counts print nothing, so a newcomer with no qualifying injuries gets no wound
            // lines.
            if (tended > 0) sb.AppendLine($"Wounds tended: {tended} (bandaged/dressed)");
            if (untended > 0) sb.AppendLine($"Wounds still untended: {untended}");
        }

        /// <summary>
        /// Collects observable facts about one pawn into a single 'Visible signal' line; if nothing
        /// qualifies, no line is written at all.
        /// </summary>
        private static void AppendVisibleSignal(StringBuilder sb, Pawn pawn)
        {
            var bits = new List<string>();

            // Missing health data counts as full health and adds nothing. Health under 95% is
            // shown as a percentage, so 0.62 prints as 62 percent.
            float health = pawn.health?.summaryHealth?.SummaryHealthPercent ?? 1f;
            if (pawn.Downed) bits.Add("downed (unconscious or unable to stand)");
            if (health < 0.95f) bits.Add($"health {health:P0}");

            float bleed = pawn.health?.hediffSet?.BleedRateTotal ?? 0f;
            // Bleed rate above 0.05 is shown to two decimals: 0.1234 prints as '0.12/sec'.
            if (bleed > 0.05f) bits.Add($"bleeding ({bleed:F2}/sec)");

            float pain = pawn.health?.hediffSet?.PainTotal ?? 0f;
            // Pain tiers: 0.4 and above is severe, 0.15 up to 0.4 moderate, below that nothing.
            if (pain >= 0.4f) bits.Add($"severe pain ({pain:P0})");
            else if (pain >= 0.15f) bits.Add($"moderate pain ({pain:P0})");

            string weapon = pawn.equipment?.Primary?.LabelCap.ToString();
            if (!string.IsNullOrEmpty(weapon)) bits.Add($"weapon: {weapon}");

            if (pawn.apparel?.WornApparel != null && pawn.apparel.WornApparel.Count > 0)
            {
                string apparel = string.Join(", ", pawn.apparel.WornApparel.Select(a => a.LabelCap.ToString()).ToArray());
                bits.Add($"apparel: {apparel}");
            }

            // Visible hediffs: scars, prosthetics, missing parts
            if (pawn.health?.hediffSet != null)
            {
                // Visible conditions are deduplicated by label and limited to the first six, so
                // two identical scars are listed once.
                var addons = pawn.health.hediffSet.hediffs
                    .Where(h => h != null && h.Visible)
                    .Select(h => h.LabelCap.ToString())
                    .Distinct()
                    .Take(6)
                    .ToList();
                if (addons.Count > 0) bits.Add("visible conditions/scars/prosthetics: " + string.Join(", ", addons));
            }

            if (bits.Count > 0) sb.AppendLine("Visible signal: " + string.Join("; ", bits.ToArray()));
        }

        /// <summary>
        /// Joins the labels of every direct relation from observer to newcomer with commas; null
        /// when there is none, which BuildBrief treats as no line. Unlike RelationshipScore, no
        /// scoring or opinion fallback is involved.
        /// </summary>
        private static string DescribeObserverRelation(Pawn observer, Pawn newcomer)
        {
            if (observer?.relations == null) return null;
            var hits = observer.relations.DirectRelations
                .Where(r => r != null && r.otherPawn == newcomer && r.def != null)
                .Select(r => r.def.label)
                .ToList();
            return hits.Count > 0 ? string.Join(", ", hits.ToArray()) : null;
        }

        /// <summary>
        /// One text per class for the brief's Arrival circumstance line; several texts send the
        /// model to other sections (THREAT, REFUGEE GROUP, BEDSIDE JOIN, VISIBLE SCENE), so those
        /// headings must stay in step with the code that writes them.
        /// </summary>
        private static string BuildCircumstance(PendingArrival pa)
        {
            switch (pa.ArrivalClass)
            {
                case "earned":
                    // The earned text mentions a persuading colonist only when at least one
                    // newcomer came with a recruiter.
                    return pa.Newcomers.Any(n => n.Recruiter != null)
                        ? "Recruited from captivity. The newcomer was held as a prisoner of the colony before this moment; a specific colonist did the persuading (see Observer section below if they are the observer)."
                        : "Recruited or converted from captivity. The newcomer was held as a prisoner of the colony before this moment.";
                case "delivered":
                    return "Delivered to the colony as part of an arrangement (quest reward, negotiated transfer, or similar). Arrived with framing - not as a stranger off the road, not as a captive.";
                case "chased":
                    return "Arrived in flight from a specific threat. See the THREAT section below for what the brief knows about who or what is chasing them. The newcomer reached the colony on their own - they were not rescued; they ran here.";
                case "refugee_group":
                    return "Arrived as part of a small refugee group walking in together. See the REFUGEE GROUP section below for size, children-presence, and any betrayal flag.";
                case "reunion":
                    return "Returned to the colony after time away. The newcomer was once one of the colony's own - taken, lost, sold, exiled, or otherwise separated - and has now come back.";
                case "rescued":
                    return "Just rescued. The rescue happened moments ago; the location may be back at the colony (carried in), at the rescue site itself (an enemy camp, the spot where a distress call was answered, a wilderness scene), or en route. Trust the VISIBLE SCENE section below for the actual setting - do not assume colony walls if it doesn't show them. The newcomer is in close quarters with whoever rescued them. Often hurt.";
                case "rescued-bedside":
                    return "Was found downed on this map (often from a transport-pod crash, refugee chase, or wilderness incident), rescued by colonists, and has been recovering in a bed under colony care. They are consenting to join NOW, from the bed or just out of it - hours or days after the rescue itself. See the BEDSIDE JOIN section under NEWCOMERS for bed/room/state and wound tending.";
                default:
                    return "Arrived just now from outside - a stranger to this colony.";
            }
        }

        private static ChoiceLetter_FirstImpression EmitLetter(PendingArrival pa, string brief, Pawn observer, VanillaJoinInfo absorbed)
        {
            // Custom letter def gives us explicit control over the letter's appearance
            // and behavior. See LetterDef.xml.
            var def = DefDatabase<LetterDef>.GetNamedSilentFail("FictionPrimer_FirstImpression");
            // Without the def nothing is posted, and ProcessArrival then starts no request.
            if (def == null)
            {
                Log.Warning("[Fiction Primer] FictionPrimer_FirstImpression def missing");
                return null;
            }

            // Short names, falling back to the label, become both the title text and the stored
            // newcomerNames that GenerateForLetter later colorizes.
            var names = pa.Newcomers.Select(n => n.Pawn.Name?.ToStringShort ?? n.Pawn.LabelShort).ToList();
            // An absorbed vanilla label replaces ours, so the player sees the title of the letter
            // that was removed.
            string label = !string.IsNullOrEmpty(absorbed?.Label) ? absorbed.Label : BuildLetterLabel(pa.ArrivalClass, names);

            // If we absorbed a vanilla letter, seed letter.Text with the absorbed body
            // and pre-set originalText so the OnGenerated rebind keeps it.
            string absorbedBody = absorbed?.Text;
            // Example: with an absorbed body 'X joined.' the initial text is the italic
            // 'Generating...', a blank line, then 'X joined.'; without one it is only the
            // placeholder.
            string initialBody = string.IsNullOrEmpty(absorbedBody)
                ? "<i>Generating...</i>"
                : "<i>Generating...</i>\n\n" + absorbedBody;
            // The cast relies on the def's letter class being ChoiceLetter_FirstImpression, since
            // MakeLetter builds the instance from the def.
            var letter = (ChoiceLetter_FirstImpression)LetterMaker.MakeLetter(
                label,
                initialBody,
                def);
            // If we absorbed, overwrite the def reference so related code sees the rescue def.
            if (absorbed?.Def != null) letter.def = absorbed.Def;
            // Brief, class and names are stored on the letter so GenerateForLetter can redo the
            // request later without the original batch.
            letter.brief = brief;
            letter.arrivalClass = pa.ArrivalClass;
            letter.circumstanceSummary = BuildCircumstanceSummary(pa);
            letter.observerName = observer?.Name?.ToStringFull ?? observer?.LabelShort;
            letter.newcomerNames = names;
            // Seed letter.originalText now (not just inside OnGenerated), so the
            // durable original body is in place before any later rebuild of Text.
            letter.originalText = absorbedBody;
            letter.generated = false;

            // Look targets include every newcomer still present, so the letter points at all
            // joiners, not just the first.
            var lookList = pa.Newcomers
                .Where(n => n.Pawn != null && !n.Pawn.Destroyed)
                .Select(n => new TargetInfo(n.Pawn))
                .ToList();
            if (lookList.Count > 0) letter.lookTargets = new LookTargets(lookList);

            // One PNG per newcomer, captured at arrival time. Stored on the letter
            // only - NOT on the pawn - so letters are self-contained and don't
            // depend on the arriving pawn still being alive. Multi-newcomer arrivals
            // need a portrait of EVERY joiner, not just the first.
            letter.portraitPngs = new List<string>();
            foreach (var n in pa.Newcomers)
            {
                if (n.Pawn == null || n.Pawn.Destroyed) continue;
                string png = DeathMomentService.CapturePortraitPng(n.Pawn, PawnHealthState.Mobile);
                // Empty captures are skipped, so the list can be shorter than the newcomer count.
                if (!string.IsNullOrEmpty(png)) letter.portraitPngs.Add(png);
            }

            // Absorbed letters: silent stack-add. The original letter has already
            // played its sound; doubling would feel weird.
            if (absorbed != null)
                PrimerGameComponent.ReceiveLetterSilently(letter);
            else
                Find.LetterStack.ReceiveLetter(letter);
            return letter;
        }

        // ---------------- Vanilla-letter absorption for rescue arrivals ----------------

        // Carries vanilla letter content (label + body) into the rescue brief so the
        // LLM has quest context to draw specific detail from, plus the LetterDef so
        // our letter (when absorbed) reports as the rescue def.
        internal class VanillaJoinInfo
        {
            /// <summary>
            /// Label and Text are the removed letter's raw strings; Def is its LetterDef, which
            /// EmitLetter copies onto our letter.
            /// </summary>
            public string Label;
            public string Text;
            public LetterDef Def;
        }

        /// <summary>
        /// One joining pawn within a batch, with its recruiter (null unless OnSetFaction received
        /// one) and the faction snapshot from before the join.
        /// </summary>
        private class NewcomerEntry
        {
            public Pawn Pawn;
            public Pawn Recruiter;
            public JoinSnapshot Snapshot;
        }

        /// <summary>
        /// A batch of same-class joins that becomes due at tick ProcessAtTick; Newcomers starts as
        /// an empty list so entries can be added by initializer or Add.
        /// </summary>
        private class PendingArrival
        {
            public string ArrivalClass;
            public int ProcessAtTick;
            public List<NewcomerEntry> Newcomers = new List<NewcomerEntry>();
        }

        /// <summary>
        /// Scan the last few letters in the stack for an existing ChoiceLetter
        /// whose LookTargets overlap our newcomers. If found, capture label+text and
        /// remove from the stack so the player doesn't see two near-duplicate letters
        /// arrive a moment apart. The captured text becomes context for the
        /// rescue brief, giving the LLM quest framing it would otherwise miss.
        /// Returns null if no match - the brief just won't have vanilla letter context.
        /// </summary>
        private static VanillaJoinInfo AbsorbVanillaJoinLetter(List<NewcomerEntry> newcomers)
        {
            var stack = Find.LetterStack;
            var letters = stack?.LettersListForReading;
            if (letters == null || letters.Count == 0 || newcomers == null) return null;

            // Matching is by pawn identity against letters' look targets; null pawns are left out.
            var pawnSet = new HashSet<Pawn>(newcomers.Where(n => n.Pawn != null).Select(n => n.Pawn));

            // Scan newest-first, bounded to last 8 positions to keep cost O(small) per arrival.
            int start = letters.Count - 1;
            // Scans at most eight letters, newest back. Example: with 10 letters, indexes 9 down
            // to 2; with 3 letters, indexes 2 down to 0.
            int stop = Math.Max(0, letters.Count - 8);
            for (int i = start; i >= stop; i--)
            {
                var letter = letters[i] as ChoiceLetter;
                if (letter == null) continue;
                if (letter is ChoiceLetter_FirstImpression) continue; // never absorb our own
                if (letter.lookTargets?.targets == null) continue;

                bool match = false;
                foreach (var t in letter.lookTargets.targets)
                {
                    if (!t.HasThing) continue;
                    // One overlapping pawn is enough; the first match found newest-first is
                    // absorbed and the scan stops, so at most one vanilla letter is removed per
                    // batch.
                    if (t.Thing is Pawn p && pawnSet.Contains(p)) { match = true; break; }
                }
                if (!match) continue;

                // Label and body are copied as raw text, with a missing value turned into an empty
                // string, before the letter leaves the stack.
                var info = new VanillaJoinInfo
                {
                    Label = letter.Label.RawText ?? "",
                    Text = letter.Text.RawText ?? "",
                    Def = letter.def
                };
                PrimerGameComponent.RemoveLetterCompletely(letter);
                FictionPrimerLog.Msg($"[Fiction Primer] absorbed vanilla join letter '{info.Label}' (def={info.Def?.defName}) into rescue prose");
                return info;
            }
            return null;
        }

        /// <summary>
        /// Example: ['Ana'] gives 'Ana', ['Ana','Bo'] gives 'Ana and Bo', ['Ana','Bo','Cy'] gives
        /// 'Ana and 2 others'. EmitLetter calls this only after ProcessArrival has kept at least
        /// one newcomer, so names[0] exists.
        /// </summary>
        private static string BuildLetterLabel(string arrivalClass, List<string> names)
        {
            string joined = names.Count == 1 ? names[0] : (names.Count == 2 ? names[0] + " and " + names[1] : names[0] + " and " + (names.Count - 1) + " others");
            // Unknown classes get the stranger-style 'First impression:' title.
            switch (arrivalClass)
            {
                case "earned": return "Joined the colony: " + joined;
                case "delivered": return "Arrived: " + joined;
                case "reunion": return "Returned: " + joined;
                case "rescued": return "Rescued: " + joined;
                case "rescued-bedside": return "Joined from bed: " + joined;
                case "chased": return "Fled here: " + joined;
                case "refugee_group": return "Refugees arrived: " + joined;
                default: return "First impression: " + joined;
            }
        }

        /// <summary>
        /// Short tag stored as letter.circumstanceSummary; the classes match BuildLetterLabel, with
        /// 'Arrived' for strangers and unknown classes.
        /// </summary>
        private static string BuildCircumstanceSummary(PendingArrival pa)
        {
            switch (pa.ArrivalClass)
            {
                case "earned": return "Recruited";
                case "delivered": return "Delivered";
                case "reunion": return "Returned";
                case "rescued": return "Rescued";
                case "rescued-bedside": return "Joined from bed";
                case "chased": return "Fled here";
                case "refugee_group": return "Refugees";
                default: return "Arrived";
            }
        }

        /// <summary>
        /// Diagnostic: classify a pawn as if the join fired just now, with the
        /// same context the postfix would have seen. No letter, no generation - just a
        /// log line showing which class the pawn would land in and why.
        /// </summary>
        public static void DryRunClassify(Pawn pawn)
        {
            if (pawn == null) { Log.Warning("[Fiction Primer] arrival dry-run: null pawn"); return; }
            var comp = Current.Game?.GetComponent<PrimerGameComponent>();
            if (comp == null) { Log.Warning("[Fiction Primer] arrival dry-run: no PrimerGameComponent"); return; }

            // The snapshot comes from the pawn's current state, not from before a join:
            // PreviousFaction is the faction the pawn holds now, and captivity flags reflect
            // present guest status.
            var snap = new JoinSnapshot {
                PreviousFaction = pawn.Faction,
                PreviousHostFaction = pawn.guest?.HostFaction,
                WasPrisoner = pawn.guest?.IsPrisoner ?? false,
                WasSlave = pawn.guest?.IsSlave ?? false
            };
            // No recruiter is passed, so the recruiter-driven rescued path cannot be reached here;
            // ClassifyArrival still writes its own classification log line.
            string cls = ClassifyArrival(pawn, snap, recruiter: null, comp: comp);
            // Read-only: the ledger is queried but not marked, and no batch, letter or request is
            // created.
            bool ever = comp.WasEverColonist(pawn);
            string tags = (pawn.questTags != null && pawn.questTags.Count > 0) ? string.Join(",", pawn.questTags.ToArray()) : "(none)";

            Log.Message(
                $"[Fiction Primer] arrival dry-run {pawn.LabelShort}: " +
                $"wouldClassify={cls} | " +
                $"wasEverColonist={ever} wasPrisoner={snap.WasPrisoner} " +
                $"prevHost={snap.PreviousHostFaction?.Name ?? "(none)"} " +
                $"downed={pawn.Downed} " +
                $"questTags={tags}");
        }

        /// <summary>
        /// Diagnostic: run a SYNTHETIC join-generation flow against one specific
        /// pawn, optionally forcing the arrival class (otherwise the classifier
        /// decides). Skips the batching window; the letter fires immediately, with
        /// prose generated against the pawn's CURRENT state.
        /// </summary>
        public static void ForceFireOnSelected(Pawn pawn, string forcedClass)
        {
            if (pawn == null) return;
            var comp = Current.Game?.GetComponent<PrimerGameComponent>();
            if (comp == null) return;

            // Built from current state as in DryRunClassify, so for an existing colonist
            // PreviousFaction is already the player's faction.
            var snap = new JoinSnapshot {
                PreviousFaction = pawn.Faction,
                PreviousHostFaction = pawn.guest?.HostFaction,
                WasPrisoner = pawn.guest?.IsPrisoner ?? false,
                WasSlave = pawn.guest?.IsSlave ?? false
            };

            // A non-null forcedClass is used as given; an unrecognized string still runs, falling
            // back to the stranger prompt, title and summary while no class-specific brief section
            // is written.
            string cls = forcedClass ?? ClassifyArrival(pawn, snap, recruiter: null, comp: comp);

            var entry = new NewcomerEntry { Pawn = pawn, Recruiter = null, Snapshot = snap };
            // ProcessAtTick one tick in the past mirrors a due batch, though the batch goes
            // straight to ProcessArrival and is never queued.
            var pa = new PendingArrival
            {
                ArrivalClass = cls,
                ProcessAtTick = (Find.TickManager?.TicksGame ?? 0) - 1, // process immediately
                Newcomers = { entry }
            };
            // Calling ProcessArrival directly skips every OnSetFaction gate: feature and class
            // toggles, the 600-tick floor, CanGenerateNow, the API-key check and
            // RecordGenerationCall; the colonist ledger is not marked either.
            try { ProcessArrival(pa); }
            catch (Exception ex) { Log.Error("[Fiction Primer] force-fire failed: " + ex); }
        }
    }
}
