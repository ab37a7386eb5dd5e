/*
 * Runs the colony-wide side of the mod as a saved game component. Generate builds a prompt, sends
 * one request at a time to LLMClient on a background task, and the result comes back through
 * OnGenerated, OnCanceled or OnFailed, which colour the text, cache it, show Dialog_Primer and
 * file a letter. CanGenerateNow and RecordGenerationCall share a counter keyed by the UTC date,
 * and Generate calls them in that order. Each tick hands queued deaths and arrivals to their
 * services, and every 60000 ticks it snapshots clean portraits into a cache that
 * TakeSnapshotPortrait drains. After a load it also restores letters left showing the placeholder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using RimWorld;
using UnityEngine;
using Verse;

namespace FictionPrimer
{
    public class PrimerGameComponent : GameComponent
    {
        /// <summary>
        /// RestoreIfStale finds unfinished letters only by looking for this exact substring inside
        /// their text, so the letters that display it and that check must use the same value.
        /// </summary>
        public const string GeneratingPlaceholder = "<i>Generating...</i>";

        /// <summary>The InspectableNames rule appended to the prompt when the
        /// user toggled it on in settings. Single source of truth so a wording
        /// tweak here doesn't drift across paths.</summary>
        public const string PlaceTagRule =
            "Wrap ONLY proper-named places or vehicles (e.g., <place>The Helios</place>, "
            + "<place>Carter's Bluff</place>) in <place>...</place> tags. Do NOT tag generic "
            + "locations like 'the bedroom', 'the kitchen', 'the colony', 'the workshop', "
            + "'the rim', or any room/feature without a unique proper name. When in doubt, "
            + "leave untagged. Do not tag colonist or animal names with <place>; "
            + "use <name> tags for those (see NAME TAG rule).";

        /// <summary>Mandatory <name> tagging instruction shared by the prompt
        /// paths. Single source of truth so the wording stays in lockstep.</summary>
        public const string NameTagRule =
            "NAME TAG rule: wrap EVERY named character mention (colonist, animal, newcomer, "
            + "witness, attacker, faction member, target) in <name>...</name> tags every time "
            + "their name appears, including first mention and all subsequent mentions. "
            + "Examples: <name>Marta</name>, <name>Spot</name>, <name>Captain Vex</name>. "
            + "Use the exact name form from the brief; do not change spelling or shorten "
            + "unless the brief uses a shorter form. Apply to single-word first names, full "
            + "names, and nicknames. Do NOT tag pronouns, bare titles (the captain, the trader), "
            + "generic descriptors (the visitor, the stranger), or faction/group names "
            + "(those are colored by the game).";

        /// <summary>Put a letter into the stack without playing a sound and
        /// back-date its arrival time by five seconds so it isn't treated as
        /// freshly arrived.</summary>
        public static void ReceiveLetterSilently(Letter letter)
        {
            // A null letter or a missing LetterStack, as outside a running game, makes this a
            // no-op.
            if (letter == null) return;
            var stack = Find.LetterStack;
            if (stack == null) return;
            stack.ReceiveLetter(letter, null, 0, false);
            // Written after ReceiveLetter, so this timestamp is the one left on the letter.
            // Time.time counts real seconds, so the letter looks five seconds old at once.
            letter.arrivalTime = Time.time - 5f;
        }

        /// <summary>Drop the letter from both the LetterStack and the Archive,
        /// for throwaway entries that should leave no residue.</summary>
        public static void RemoveLetterCompletely(Letter letter)
        {
            if (letter == null) return;
            // Each store is null-checked on its own, so the letter still leaves the archive when
            // there is no LetterStack, and the reverse.
            Find.LetterStack?.RemoveLetter(letter);
            Find.Archive?.Remove(letter);
        }

        /// <summary>
        /// Set once a passage has been stored and saved with the game. FinalizeInit reads it to
        /// skip auto-generation on a save that already has a primer.
        /// </summary>
        private bool generated;
        /// <summary>
        /// Guards Generate against a second request while one is running. OnGenerated, OnCanceled
        /// and OnFailed each clear it. It is not saved, so a loaded game always starts with no
        /// request running.
        /// </summary>
        private bool inFlight;
        /// <summary>
        /// Copied from the client result and saved, so ShowDialog can still pass the truncation
        /// flag to the dialog after a reload.
        /// </summary>
        private bool wasTruncated;
        private string cachedTitle;
        private string cachedBody;
        private string cachedPrompt;
        /// <summary>
        /// The worker task and its token source are not saved. CancelGeneration reaches the running
        /// request only through cts.
        /// </summary>
        private Task currentTask;
        private CancellationTokenSource cts;

        // Death burst detection: timestamps of recent deaths.
        private List<int> recentDeathTicks = new List<int>();
        private const int DeathBurstWindowTicks = 5000; // 2 in-game hours

        // Starting colonists captured at NewGame, used to exempt them from the
        // Generating-placeholder timeout. They may have died before the player
        // hits the Generate Primer button.
        private HashSet<int> startingColonistIds = new HashSet<int>();

        // Every pawn that has ever been a free colonist this session. Populated
        // by SnapshotEligibleColonists each scan tick, so a colonist who died
        // before the first scan (common) is still recognized by the load-time
        // RestoreStaleLetters and not deleted as if they'd never joined.
        private HashSet<int> everColonistIds = new HashSet<int>();

        // Call counter for the daily cap. Resets when the UTC date changes.
        private string callTrackingDay = "";
        /// <summary>
        /// Only meaningful while callTrackingDay equals today's key. A stale day is treated as zero
        /// calls by CanGenerateNow, RecordGenerationCall and CallsTodayCount.
        /// </summary>
        private int callsToday;

        // Portrait cache of clean, pre-death snapshots. Populated from
        // FinalizeInit when the game finishes loading, refreshed every
        // SnapshotScanInterval ticks, read when building a death letter.
        // Keyed by pawn.thingIDNumber. Capacity capped at MaxPortraitCacheSize;
        // orphaned entries are pruned so the cap reflects live-pawn count
        // rather than lifetime colonist count.
        private Dictionary<int, string> colonistPortraits = new Dictionary<int, string>();
        /// <summary>
        /// Saved, so the once-per-interval scan timing carries over a save and reload. On a new
        /// game it starts at 0.
        /// </summary>
        private int lastSnapshotScanTick;
        /// <summary>
        /// 60000 ticks is one in-game day, so GameComponentTick rescans at most once a day, on top
        /// of the scans run at load and at new-game start.
        /// </summary>
        private const int SnapshotScanInterval = 60000;
        /// <summary>
        /// Checked only when a new snapshot is about to be added. TryCaptureSnapshot prunes first
        /// and drops the new snapshot if the cache is still at this size.
        /// </summary>
        private const int MaxPortraitCacheSize = 75;

        // Injuries at or above this severity mean the pawn is not clean
        // enough for a snapshot; they are retried on a later scan tick.
        private const float SignificantInjurySeverity = 3f;

        /// <summary>
        /// The Game argument is what the game passes when it creates components. Nothing is kept
        /// from it, and all state starts in the field initializers.
        /// </summary>
        public PrimerGameComponent(Game game)
        {
        }

        /// <summary>
        /// True if <paramref name="pawn"/> was a free colonist at NewGame.
        /// Used to exempt starting members from the forfeit timeout — a
        /// pawn that died before the player opened the dialog deserves
        /// their portrait.
        /// </summary>
        public bool IsStartingColonist(Pawn pawn)
        {
            if (pawn == null) return false;
            // The captured-ID set wins whenever it holds the pawn. The record-based check below is
            // only reached for pawns not in it.
            if (startingColonistIds != null && startingColonistIds.Contains(pawn.thingIDNumber)) return true;

            // Fallback heuristic when the captured-ID set wasn't populated
            // (e.g. mid-session add of the mod, or save of an older version):
            // a pawn whose time as colonist covers all but the first in-game
            // hour has been with the colony since the start.
            if (pawn.records != null)
            {
                float timeAsColony = pawn.records.GetValue(RecordDefOf.TimeAsColonistOrColonyAnimal);
                int currentTick = Find.TickManager?.TicksGame ?? 0;
                // Worked example: at tick 100000, a pawn with 98000 ticks as colonist gives 100000
                // − 98000 = 2000, which is ≤ 2500, so true. One who joined at tick 5000 has 95000
                // ticks, giving 5000, so false. Before tick 2500 this branch never returns true.
                if (currentTick > 2500f && timeAsColony > 0f
                    && currentTick - timeAsColony <= 2500f)
                {
                    return true;
                }
            }
            return false;
        }

        private void CaptureStartingColonists()
        {
            if (startingColonistIds == null) startingColonistIds = new HashSet<int>();
            // Cleared rather than added to, so a repeat capture reflects only the pawns spawned at
            // that moment.
            startingColonistIds.Clear();

            var allMaps = Find.Maps;
            if (allMaps == null) return;
            foreach (var map in allMaps)
            {
                var pawns = map.mapPawns;
                if (pawns?.FreeColonistsSpawned == null) continue;
                foreach (var p in pawns.FreeColonistsSpawned)
                {
                    if (p == null) continue;
                    // Animals never count as starting colonists here, even when the player faction
                    // owns them.
                    if (p.RaceProps?.Animal ?? false) continue;
                    startingColonistIds.Add(p.thingIDNumber);
                    // Also seed everColonistIds so a colonist who dies before
                    // the first scan tick still appears in WasEverColonist.
                    everColonistIds.Add(p.thingIDNumber);
                }
            }
            Log.Message($"[Fiction Primer] captured {startingColonistIds.Count} starting colonist(s) for death-prose timeout exception.");
        }

        /// <summary>
        /// Record a colony death at the current tick. Returns true if the count
        /// within the trailing window crosses the burst threshold and the
        /// carrier should default into its compact mode (for letter generation)
        /// or skip LLM entirely (death moment). Old entries past the window are dropped on each call so
        /// the list stays bounded.
        /// </summary>
        internal bool RecordDeathAndCheckBurst()
        {
            int now = Find.TickManager?.TicksGame ?? 0;
            // Worked example with a threshold of 3: deaths at ticks 1000, 3000 and 5500 all stay,
            // because 5500 − 1000 = 4500 ≤ 5000, so the third death returns true. A death at 7000
            // drops tick 1000 (6000 old) and still counts 3.
            recentDeathTicks.RemoveAll(t => now - t > DeathBurstWindowTicks);
            recentDeathTicks.Add(now);
            var s = FictionPrimerMod.Settings;
            // The death is recorded before the setting is read, so the window stays current even
            // while the burst skip is off. Turning the setting on later uses the deaths already
            // recorded.
            if (s == null || !s.enableDeathBurstSkip) return false;
            return recentDeathTicks.Count >= s.deathBurstThreshold;
        }

        public override void FinalizeInit()
        {
            base.FinalizeInit();
            // Kick off auto-generation early so it overlaps with save-load.
            // Skip if prose already cached or generation already in flight.
            if (!generated && !inFlight && FictionPrimerMod.Settings?.autoGenerate == true)
            {
                // Auto-generation still passes through Generate's key and daily-cap checks, so it
                // can be refused here with a RejectInput message.
                Generate();
            }
            // Portrait snapshot once loading has finished, so a pawn that
            // dies right after a save is loaded still has one.
            LongEventHandler.ExecuteWhenFinished(() => SnapshotEligibleColonists());
            // Letters left showing the "Generating..." placeholder by a prior
            // session get their original text back.
            LongEventHandler.ExecuteWhenFinished(RestoreStaleLetters);
        }

        /// <summary>
        /// On save load, walk every active letter and archive entry looking
        /// for 'Generating...' placeholders left by the prior session and
        /// swap them back to the saved originalText.
        /// </summary>
        private static void RestoreStaleLetters()
        {
            try
            {
                int restored = 0;
                var stack = Find.LetterStack?.LettersListForReading;
                if (stack != null)
                {
                    foreach (var l in stack)
                    {
                        // A letter held in both the stack and the archive is seen twice. The first
                        // visit replaces the placeholder text, so the second visit no longer
                        // matches and the restore counts once.
                        if (RestoreIfStale(l)) restored++;
                    }
                }

                var archive = Find.Archive?.ArchivablesListForReading;
                if (archive != null)
                {
                    foreach (var a in archive)
                    {
                        if (a is Letter l2 && RestoreIfStale(l2)) restored++;
                    }
                }

                if (restored > 0)
                {
                    Log.Message($"[Fiction Primer] restored {restored} stale 'Generating...' letter(s) from a previous session.");
                }
            }
            catch (Exception ex)
            {
                // An exception stops the walk partway. Letters already restored keep their
                // restored text, and the rest stay as they are until the next load.
                Log.Warning($"[Fiction Primer] stale-letter restoration failed: {ex.Message}");
            }
        }

        private static bool RestoreIfStale(Letter letter)
        {
            if (letter == null) return false;

            // A letter that was never generated and still shows the
            // placeholder gets its saved original text back, provided one
            // was saved.

            if (letter is ChoiceLetter_DeathMoment dm)
            {
                string currentText = dm.Text.RawText;
                // All three letter types are tested the same way: the text is replaced only when
                // the letter is not marked generated and its current text contains the
                // placeholder. Other letter types always return false.
                if (!dm.generated && !string.IsNullOrEmpty(currentText)
                    && currentText.Contains(GeneratingPlaceholder))
                {
                    // Without a saved original there is nothing to put back, so the placeholder
                    // stays visible and the letter is not counted.
                    if (string.IsNullOrEmpty(dm.originalText)) return false;
                    dm.Text = dm.originalText;
                    return true;
                }
                return false;
            }

            if (letter is ChoiceLetter_MentalBreak mb)
            {
                string currentText = mb.Text.RawText;
                if (!mb.generated && !string.IsNullOrEmpty(currentText)
                    && currentText.Contains(GeneratingPlaceholder))
                {
                    if (string.IsNullOrEmpty(mb.originalText)) return false;
                    mb.Text = mb.originalText;
                    return true;
                }
                return false;
            }

            if (letter is ChoiceLetter_FirstImpression fi)
            {
                string currentText = fi.Text.RawText;
                if (!fi.generated && !string.IsNullOrEmpty(currentText)
                    && currentText.Contains(GeneratingPlaceholder))
                {
                    if (string.IsNullOrEmpty(fi.originalText)) return false;
                    fi.Text = fi.originalText;
                    return true;
                }
                return false;
            }

            return false;
        }

        public bool WasEverColonist(Pawn pawn)
        {
            if (pawn == null || everColonistIds == null) return false;
            // Membership is by thingIDNumber, so the answer holds after the pawn dies or despawns.
            // The set is saved with the game.
            return everColonistIds.Contains(pawn.thingIDNumber);
        }

        public void MarkEverColonist(Pawn pawn)
        {
            if (pawn == null) return;
            // Lazily recreated in case the set is null, so callers can mark a pawn before any load
            // has run ExposeData.
            if (everColonistIds == null) everColonistIds = new HashSet<int>();
            everColonistIds.Add(pawn.thingIDNumber);
        }

        /// <summary>Results of background requests, waiting for the next frame on the main thread.</summary>
        private static readonly ConcurrentQueue<Action> mainThreadActions = new ConcurrentQueue<Action>();

        /// <summary>Hands an action from a worker thread to the main thread; GameComponentUpdate runs it.</summary>
        public static void RunOnMainThread(Action action) => mainThreadActions.Enqueue(action);

        public override void GameComponentUpdate()
        {
            base.GameComponentUpdate();
            while (mainThreadActions.TryDequeue(out var action)) action();
        }

        public override void GameComponentTick()
        {
            base.GameComponentTick();
            // Both services are driven from here on every tick, before the portrait scan.
            DeathMomentService.ProcessPendingDeaths();
            FirstImpressionService.ProcessPendingArrivals();

            int now = Find.TickManager?.TicksGame ?? 0;
            // Worked example: with lastSnapshotScanTick 0, the first scheduled scan runs at tick
            // 60000 and the next at 120000.
            if (now - lastSnapshotScanTick >= SnapshotScanInterval)
            {
                lastSnapshotScanTick = now;
                SnapshotEligibleColonists();
            }
        }

        public override void StartedNewGame()
        {
            base.StartedNewGame();
            LongEventHandler.ExecuteWhenFinished(() =>
            {
                // Runs before the snapshot so the starting set and everColonistIds are filled even
                // for a colonist whose portrait capture fails.
                CaptureStartingColonists();
                SnapshotEligibleColonists();
                // Generation started during world setup gets its progress
                // dialog once the game is playable.
                if (inFlight) Find.WindowStack.Add(new Dialog_PrimerProgress(this));
            });
        }

        /// <summary>
        /// Walk every map's free colonists and player-faction animals,
        /// capturing a clean portrait snapshot for any pawn not already
        /// cached. The cache is keyed by thingIDNumber so subsequent scans
        /// short-circuit. Pawns dying between scans won't have a snapshot.
        /// </summary>
        private void SnapshotEligibleColonists()
        {
            var maps = Find.Maps;
            if (maps == null) return;
            if (colonistPortraits == null) colonistPortraits = new Dictionary<int, string>();
            // Counts only snapshots taken on this pass, for the log line. Already-cached pawns
            // return false and add nothing.
            int newEntriesBeforeCap = 0;
            foreach (var map in maps)
            {
                // Free colonists.
                var pawns = map.mapPawns;
                if (pawns == null) continue;  // map may be mid-disposal
                if (pawns.FreeColonistsSpawned != null)
                {
                    foreach (var p in pawns.FreeColonistsSpawned)
                    {
                        // Every spawned free colonist is marked here on each scan, whether or not
                        // a portrait is taken. Colonists away from every map are not marked on
                        // this pass.
                        MarkEverColonist(p);
                        if (TryCaptureSnapshot(p)) newEntriesBeforeCap++;
                    }
                }
                // Map animals (faction == player).
                var factionPawns = pawns.PawnsInFaction(Faction.OfPlayer);
                if (factionPawns != null)
                {
                    foreach (var p in factionPawns)
                    {
                        // Player-faction pawns also include humans who were just handled above, so
                        // the Animal test keeps them from being visited twice.
                        if (p?.RaceProps?.Animal == true && TryCaptureSnapshot(p)) newEntriesBeforeCap++;
                    }
                }
            }
            if (newEntriesBeforeCap > 0)
            {
                FictionPrimerLog.Msg($"[Fiction Primer] captured {newEntriesBeforeCap} clean portrait snapshot(s); {colonistPortraits.Count} stored total.");
            }
            // Pruning keeps entries for pawns that died or left from
            // accumulating in the cache.
            PruneOrphanedPortraits();
        }

        /// <summary>
        /// Remove snapshots for pawns that are neither living player-faction
        /// colonists nor active bonded animals. Bounds the dict size at the
        /// live pawn count rather than every colonist who has ever lived.
        /// </summary>
        private void PruneOrphanedPortraits()
        {
            if (colonistPortraits == null || colonistPortraits.Count == 0) return;
            // Collect alive-pawn IDs. Order doesn't matter — we only test
            // membership.
            var aliveIds = new HashSet<int>();
            var col = Find.ColonistBar;
            if (col != null)
            {
                foreach (var p in col.GetColonistsInOrder())
                {
                    // Colonist-bar entries supply the living human colonists. Bonded animals are
                    // gathered from maps and caravans below.
                    if (p != null && !p.Dead && p.Faction == Faction.OfPlayer) aliveIds.Add(p.thingIDNumber);
                }
            }
            var maps = Find.Maps;
            if (maps != null)
            {
                foreach (var map in maps)
                {
                    var pawns = map.mapPawns?.PawnsInFaction(Faction.OfPlayer);
                    if (pawns == null) continue;
                    foreach (var p in pawns)
                    {
                        if (IsActiveBondedAnimal(p)) aliveIds.Add(p.thingIDNumber);
                    }
                }
            }
            var caravans = Find.WorldObjects?.Caravans;
            if (caravans != null)
            {
                foreach (var caravan in caravans)
                {
                    if (caravan?.Faction != Faction.OfPlayer) continue;
                    var caravanPawns = caravan.pawns?.InnerListForReading;
                    if (caravanPawns == null) continue;
                    foreach (var p in caravanPawns)
                    {
                        if (IsActiveBondedAnimal(p)) aliveIds.Add(p.thingIDNumber);
                    }
                }
            }
            // An empty alive set ends the prune without touching the cache. Without this check, a
            // moment with no visible colonists would wipe every stored portrait.
            if (aliveIds.Count == 0) return;

            // Collect the keys first so the dictionary isn't mutated under
            // the enumerator.
            List<int> toRemove = null;
            foreach (int id in colonistPortraits.Keys)
            {
                if (!aliveIds.Contains(id))
                {
                    if (toRemove == null) toRemove = new List<int>();
                    toRemove.Add(id);
                }
            }
            if (toRemove == null) return;
            // Worked example: cached IDs {10, 11, 12} with living IDs {10, 12} remove only 11,
            // logging "pruned 1 … 2 remain".
            foreach (int id in toRemove) colonistPortraits.Remove(id);
            FictionPrimerLog.Msg($"[Fiction Primer] pruned {toRemove.Count} orphaned portrait snapshot(s); {colonistPortraits.Count} remain.");
        }

        /// <summary>
        /// True if <paramref name="p"/> is a living animal that is currently
        /// player-faction AND has a bonded pawn also in the player faction.
        /// </summary>
        private static bool IsActiveBondedAnimal(Pawn p)
        {
            if (p == null || p.Dead) return false;
            if (p.Faction != Faction.OfPlayer) return false;
            if (p.RaceProps?.Animal != true) return false;
            // Only the first direct Bond relation is checked. An animal whose first bonded pawn is
            // outside the player faction is not kept.
            Pawn owner = p.relations?.GetFirstDirectRelationPawn(PawnRelationDefOf.Bond);
            return owner != null && owner.Faction == Faction.OfPlayer;
        }

        /// <summary>
        /// Attempt to capture a clean portrait for <paramref name="pawn"/>.
        /// Returns true if a new snapshot was taken; false if the pawn was
        /// already cached, ineligible, or the capture failed. Idempotent —
        /// safe to call on every scan tick for every eligible pawn.
        /// </summary>
        private bool TryCaptureSnapshot(Pawn pawn)
        {
            if (pawn == null) return false;
            // The cache lookup comes first, so pawns already held cost one dictionary probe per
            // scan and are never re-captured, even after they heal or change.
            if (colonistPortraits.ContainsKey(pawn.thingIDNumber)) return false;
            if (!IsEligibleForSnapshot(pawn)) return false;
            // A pawn that fails the clean check is not cached, so the next scan tries it again.
            if (!IsCleanForSnapshot(pawn)) return false;
            // Defensive cap: try pruning first, and skip the snapshot if the
            // cache is still full.
            if (colonistPortraits.Count >= MaxPortraitCacheSize)
            {
                PruneOrphanedPortraits();
                if (colonistPortraits.Count >= MaxPortraitCacheSize)
                {
                    Log.Warning($"[Fiction Primer] portrait cache at capacity " +
                        $"({MaxPortraitCacheSize}); skipping snapshot for {pawn.LabelShortCap}.");
                    return false;
                }
            }
            // Called with the living, standing state, so the stored portrait shows the pawn
            // healthy rather than as it looks when it dies.
            string png = DeathMomentService.CapturePortraitPng(pawn,
                PawnHealthState.Mobile);  // alive, on-their-feet state
            if (string.IsNullOrEmpty(png)) return false;
            // The returned string is stored as is and later written into the save by ExposeData.
            colonistPortraits[pawn.thingIDNumber] = png;
            return true;
        }

        /// <summary>
        /// Eligibility for the snapshot. Alive and player-faction; animals
        /// must be bonded to a player-faction pawn, humans must be colonists
        /// and not slaves.
        /// </summary>
        private static bool IsEligibleForSnapshot(Pawn pawn)
        {
            if (pawn.Dead) return false;
            if (pawn.Faction != Faction.OfPlayer) return false;
            // Animal: must be bonded to a player-faction pawn (pet rule).
            // Non-pet animals intentionally do NOT produce portraits.
            if (pawn.RaceProps?.Animal == true)
            {
                // Animals return from this branch without reaching the colonist and slave checks.
                // A bond to a player-faction pawn is the only test they get.
                Pawn owner = pawn.relations?.GetFirstDirectRelationPawn(PawnRelationDefOf.Bond);
                return owner != null && owner.Faction == Faction.OfPlayer;
            }
            // Humans & humanlikes: must be a colonist and not a slave.
            if (!pawn.IsColonist) return false;
            if (pawn.IsSlave) return false;
            return true;
        }

        /// <summary>
        /// "Clean" = not downed and carrying no injury at or above
        /// SignificantInjurySeverity.
        /// </summary>
        private static bool IsCleanForSnapshot(Pawn pawn)
        {
            if (pawn.Downed) return false;
            var hediffs = pawn.health?.hediffSet;
            if (hediffs != null)
            {
                foreach (var h in hediffs.hediffs)
                {
                    // Only injuries count. Worked example: a cut at severity 2.9 passes, one at
                    // 3.0 blocks the snapshot, and diseases or other non-injury hediffs never
                    // block it.
                    if (h is Hediff_Injury inj && inj.Severity >= SignificantInjurySeverity) return false;
                }
            }
            return true;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref generated, "generated", false);
            Scribe_Values.Look(ref wasTruncated, "wasTruncated", false);
            Scribe_Values.Look(ref cachedTitle, "cachedTitle");
            Scribe_Values.Look(ref cachedBody, "cachedBody");
            Scribe_Values.Look(ref cachedPrompt, "cachedPrompt");
            Scribe_Collections.Look(ref recentDeathTicks, "recentDeathTicks", LookMode.Value);
            // Each collection is rebuilt when loading leaves it null, as with a save that lacks
            // that key, so later code can use the sets without null checks.
            if (recentDeathTicks == null) recentDeathTicks = new List<int>();
            Scribe_Collections.Look(ref startingColonistIds, "startingColonistIds", LookMode.Value);
            if (startingColonistIds == null) startingColonistIds = new HashSet<int>();
            Scribe_Collections.Look(ref everColonistIds, "everColonistIds", LookMode.Value);
            if (everColonistIds == null) everColonistIds = new HashSet<int>();
            // Portrait strings are written into the save under this key, so the cache outlives
            // reloads until pruned or taken.
            Scribe_Collections.Look(ref colonistPortraits, "colonistPortraits", LookMode.Value, LookMode.Value);
            if (colonistPortraits == null) colonistPortraits = new Dictionary<int, string>();
            Scribe_Values.Look(ref lastSnapshotScanTick, "lastSnapshotScanTick", 0);
            Scribe_Values.Look(ref callTrackingDay, "callTrackingDay", "");
            Scribe_Values.Look(ref callsToday, "callsToday", 0);
        }

        private static string TodayKey()
        {
            var d = DateTime.UtcNow.Date;
            // The key is the UTC date, not game time, so the daily cap follows real-world days and
            // ignores pausing or fast-forwarding.
            return d.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Gates generation. Returns false (with reason) if:
        /// pause-all-generation is on, or daily cap is reached.
        /// </summary>
        public bool CanGenerateNow(out string reason)
        {
            reason = null;
            var s = FictionPrimerMod.Settings;
            // With no settings loaded, generation is allowed and no counter is touched.
            if (s == null) return true;
            if (s.pauseAllGeneration)
            {
                reason = "all generation is paused in Mod Settings";
                return false;
            }
            // A cap of zero or less means unlimited, and then the counter is neither reset nor
            // compared here.
            if (s.dailyCallCap > 0)
            {
                string today = TodayKey();
                if (callTrackingDay != today)
                {
                    callTrackingDay = today;
                    // A date change is handled by resetting the counter here, as well as in
                    // RecordGenerationCall.
                    callsToday = 0;
                }
                if (callsToday >= s.dailyCallCap)
                {
                    // Worked example: with a cap of 5 and five calls recorded today, the reason
                    // reads "daily call cap reached (5/5)".
                    reason = $"daily call cap reached ({callsToday}/{s.dailyCallCap}); resets at UTC midnight";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Increments the daily-cap counter. Called by every generation entry
        /// point, so a Generate-Primer click counts toward the cap. The count
        /// rolls over at UTC midnight.
        /// </summary>
        public void RecordGenerationCall()
        {
            string today = TodayKey();
            if (callTrackingDay != today)
            {
                callTrackingDay = today;
                callsToday = 0;
            }
            // Counts without checking the cap, so callers must check CanGenerateNow first, as
            // Generate does.
            callsToday++;
        }

        public int CallsTodayCount
        {
            get
            {
                // A stale day reads as zero without changing the stored fields. They reset on the
                // next check or record.
                if (callTrackingDay != TodayKey()) return 0;
                return callsToday;
            }
        }

        /// <summary>
        /// Pull (and drop) a cached clean portrait for <paramref name="pawn"/>.
        /// Called at death-moment compose time. Returns null if nobody was
        /// snapshotted — pawn never crossed the eligibility filter, FinalizeInit
        /// hadn't fired yet (death happened during very early load), or the
        /// per-pawn capture failed.
        /// </summary>
        public string TakeSnapshotPortrait(Pawn pawn)
        {
            if (pawn == null || colonistPortraits == null) return null;
            if (!colonistPortraits.TryGetValue(pawn.thingIDNumber, out string png)) return null;
            // Removed on read, so each portrait is handed out once. A second request for the same
            // pawn gets null unless a later scan captured them again.
            colonistPortraits.Remove(pawn.thingIDNumber);
            return png;
        }

        public void Generate()
        {
            if (inFlight) return;
            var settings = FictionPrimerMod.Settings;
            if (settings == null) { Log.Error("[Fiction Primer] Settings not initialized."); return; }

            // Local proxy addresses are explicitly allowed without a key — Ollama,
            // LM Studio, Jan, etc. all run unauthenticated on localhost.
            string baseUrl = settings.apiBaseUrl ?? "";
            bool isLocal = baseUrl.Contains("localhost") || baseUrl.Contains("127.0.0.1") || baseUrl.Contains("0.0.0.0");
            if (string.IsNullOrEmpty(settings.apiKey) && !isLocal)
            {
                Messages.Message("Fiction Primer: no API key set. Configure it in Mod Settings.", MessageTypeDefOf.RejectInput, false);
                return;
            }

            if (!CanGenerateNow(out string reason))
            {
                Messages.Message("Fiction Primer: " + reason + ".", MessageTypeDefOf.RejectInput, false);
                return;
            }
            // The call is counted before the prompt is built, so a prompt-building exception below
            // still uses one of today's calls.
            RecordGenerationCall();

            string userPrompt;
            try
            {
                userPrompt = PromptBuilder.Build(settings);
            }
            catch (Exception ex)
            {
                Log.Error("[Fiction Primer] Failed to build prompt: " + ex);
                return;
            }
            string title = "The Primer: " + (Find.World?.info?.name ?? "Rim");
            // Set only after every refusal path has returned, so a refused request never leaves
            // inFlight stuck on.
            inFlight = true;
            // Fresh CTS per generation so canceling one doesn't poison the next.
            cts = new CancellationTokenSource();
            var token = cts.Token;
            // Names are gathered now, when the request is sent, so colouring uses the pawns
            // present at request time rather than when the reply arrives.
            var nameSnapshot = CollectNames();
            if (settings.showGenerationToasts)
                Messages.Message("Fiction Primer: writing the opening passage...", MessageTypeDefOf.NeutralEvent, false);

            // Auto-open a non-blocking progress dialog so the player sees that
            // generation has started and has a visible Cancel control. Only if
            // we're in actual gameplay.
            if (Current.ProgramState == ProgramState.Playing)
            {
                Find.WindowStack.Add(new Dialog_PrimerProgress(this));
            }

            // The worker ends in exactly one of three callbacks, each handed to
            // RunOnMainThread: success, cancellation through the token, or
            // any other exception as OnFailed with its message.
            currentTask = Task.Run(async () =>
            {
                try
                {
                    var result = await LLMClient.GenerateWithMetadataAsync(
                        settings.systemPrompt, userPrompt, settings, token).ConfigureAwait(false);
                    RunOnMainThread(
                        () => OnGenerated(title, result.Content, result.Truncated, userPrompt, nameSnapshot));
                }
                catch (OperationCanceledException)
                {
                    RunOnMainThread(OnCanceled);
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                    RunOnMainThread(() => OnFailed(msg));
                }
            });
        }

        public void CancelGeneration()
        {
            if (!inFlight) return;
            // Only signals the token. inFlight stays set until the task's OnCanceled, or another
            // callback, runs.
            cts?.Cancel();
        }

        public bool IsInFlight => inFlight;

        private void OnGenerated(string title, string content, bool truncated, string prompt, List<string> names)
        {
            inFlight = false;
            generated = true;
            wasTruncated = truncated;
            cachedTitle = title;
            // The body is trimmed and coloured once here, and cachedBody holds the coloured text,
            // so ShowDialog and ArchiveLetter reuse it without colouring again.
            cachedBody = Colorize((content ?? "").Trim(), names);
            cachedPrompt = prompt;

            // Archive the prose as a letter so it stays in the player's Archive
            // for later re-reading.
            var archiveLetter = ArchiveLetter();

            Find.WindowStack.Add(new Dialog_Primer(cachedTitle ?? "Primer", cachedBody,
                () => Generate(), archiveLetter, wasTruncated));
        }

        private void OnCanceled()
        {
            inFlight = false;
            if (FictionPrimerMod.Settings?.showGenerationToasts ?? true)
                Messages.Message("Fiction Primer: generation canceled.", MessageTypeDefOf.NeutralEvent, false);
        }

        private void OnFailed(string error)
        {
            inFlight = false;
            Log.Error("[Fiction Primer] Generation failed: " + error);
            string friendly = CategorizeError(error);
            // Worked example: error "HTTP 429 Too Many Requests" gives "Rate limited (HTTP 429).
            // Wait a moment and retry." followed by the settings hint and the raw message under
            // "Details:".
            string body = friendly + "\n\nCheck Mod Settings (URL, key, model), then retry.\n\nDetails: " + (error ?? "(no message)");
            var letter = LetterMaker.MakeLetter(
                "Primer generation failed",
                body,
                LetterDefOf.NegativeEvent);
            // A failure is reported twice, as a negative letter and a modal box whose Retry calls
            // Generate again.
            Find.LetterStack.ReceiveLetter(letter);
            Find.WindowStack.Add(new Dialog_MessageBox(
                body,
                "Retry", () => Generate(),
                "Close", null,
                "Primer generation failed"));
        }

        // Map raw exception text to a friendlier message. Best-effort string-match
        // since the LLM client throws InvalidOperationException with the HTTP
        // status code embedded in its message.
        public static string CategorizeError(string raw)
        {
            // Checks run in order and the first match wins. Worked example: "HTTP 504 Gateway
            // Timeout" reaches "HTTP 5" before the timeout test, so it reports a provider error.
            // Null or empty input gives the unknown-error text.
            if (string.IsNullOrEmpty(raw)) return "Generation failed (unknown error).";
            if (raw.IndexOf("empty content", StringComparison.OrdinalIgnoreCase) >= 0
                || raw.IndexOf("empty response", StringComparison.OrdinalIgnoreCase) >= 0)
                return "The model returned an empty response. Retry, or try raising Max tokens in Mod Settings.";
            if (raw.IndexOf("HTTP 401", StringComparison.OrdinalIgnoreCase) >= 0
                || raw.IndexOf("Unauthorized", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Authentication failed (HTTP 401). Your API key is missing, invalid, or doesn't have access to the requested model.";
            if (raw.IndexOf("HTTP 403", StringComparison.OrdinalIgnoreCase) >= 0
                || raw.IndexOf("Forbidden", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Forbidden (HTTP 403). Your API key doesn't have permission for this endpoint or model.";
            if (raw.IndexOf("HTTP 404", StringComparison.OrdinalIgnoreCase) >= 0
                || raw.IndexOf("Not Found", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Endpoint or model not found (HTTP 404). Check the base URL and model name.";
            if (raw.IndexOf("HTTP 429", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Rate limited (HTTP 429). Wait a moment and retry.";
            if (raw.IndexOf("HTTP 5", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Provider error (HTTP 5xx). Likely temporary - retry shortly.";
            if (raw.IndexOf("ConnectFailure", StringComparison.OrdinalIgnoreCase) >= 0
                || raw.IndexOf("connection refused", StringComparison.OrdinalIgnoreCase) >= 0
                || raw.IndexOf("Name or service not known", StringComparison.OrdinalIgnoreCase) >= 0
                || raw.IndexOf("No such host", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Endpoint unreachable. Check the base URL, your network, and (for local models) that the server is running.";
            if (raw.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0
                || raw.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Request timed out. The model may be too slow or the endpoint unresponsive.";
            return "Generation failed.";
        }

        // Body text written into a placeholder letter when generation fails.
        // Replaces the typewriter text so the player isn't left staring at a
        // literal "this will replace when generation completes" message.
        public static string BuildLetterErrorBody(string error, string originalText)
        {
            string friendly = CategorizeError(error);
            string errorBlock = $"<i>Fiction Primer: {friendly} Click \"Generate prose\" below to retry.</i>";
            // Worked example: error "HTTP 404" with original "Ana fell." gives the italic 404 line
            // and the retry hint, a blank line, then "Ana fell.". An empty original leaves only
            // the italic block.
            return string.IsNullOrEmpty(originalText) ? errorBlock : errorBlock + "\n\n" + originalText;
        }

        public void ShowDialog()
        {
            // Does nothing until a passage has been generated or loaded from the save.
            if (string.IsNullOrEmpty(cachedBody)) return;
            Find.WindowStack.Add(new Dialog_Primer(cachedTitle ?? "Primer", cachedBody,
                () => Generate(), null, wasTruncated));
        }

        public bool WasTruncated => wasTruncated;

        public void ShowLastPrompt()
        {
            if (string.IsNullOrEmpty(cachedPrompt))
            {
                Messages.Message("Fiction Primer: no prompt cached on this save.", MessageTypeDefOf.RejectInput, false);
                return;
            }
            // Shows the raw prompt with no regenerate action and no letter, reusing the primer
            // dialog as a viewer.
            Find.WindowStack.Add(new Dialog_Primer("Last prompt", cachedPrompt, null, null, false));
        }

        private Letter ArchiveLetter()
        {
            if (string.IsNullOrEmpty(cachedBody)) return null;
            // Uses the mod's own letter def when it exists and falls back to the game's
            // neutral-event def otherwise.
            var archiveDef = DefDatabase<LetterDef>.GetNamedSilentFail("FictionPrimer_PrimerArchive")
                ?? LetterDefOf.NeutralEvent;
            var letter = LetterMaker.MakeLetter(
                cachedTitle ?? "Primer",
                cachedBody,
                archiveDef);
            // Received through the normal path with its default sound, unlike
            // ReceiveLetterSilently.
            Find.LetterStack.ReceiveLetter(letter);
            return letter;
        }

        public bool HasPrimer => !string.IsNullOrEmpty(cachedBody);

        public bool HasPrompt => !string.IsNullOrEmpty(cachedPrompt);

        // Gathers the names of colonists, slaves, prisoners and tamed animals,
        // longest first, so Colorize can tint every mention in the prose.
        internal static List<string> CollectNames()
        {
            NameSet set;
            set.names = new HashSet<string>(StringComparer.Ordinal);
            set.seen = new HashSet<Pawn>();
            var maps = Find.Maps;
            // Without maps there are no pawns to read, so the result is empty and Colorize then
            // acts only on tags.
            if (maps == null) return new List<string>();
            foreach (var map in maps)
            {
                var pawns = map.mapPawns;
                if (pawns == null) continue;
                if (pawns.FreeColonistsSpawned != null)
                {
                    foreach (var p in pawns.FreeColonistsSpawned) AddPawn(p, ref set);
                }
                if (pawns.SlavesOfColonySpawned != null)
                {
                    foreach (var p in pawns.SlavesOfColonySpawned) AddPawn(p, ref set);
                }
                if (pawns.PrisonersOfColonySpawned != null)
                {
                    foreach (var p in pawns.PrisonersOfColonySpawned) AddPawn(p, ref set);
                }
                // Tamed animals belong to the player faction too and so sit
                // outside FreeColonistsSpawned; pull them in alongside humans
                // so animal mentions get tinted as well.
                var factionPawns = pawns.PawnsInFaction(Faction.OfPlayer);
                if (factionPawns != null)
                {
                    foreach (var p in factionPawns)
                    {
                        if (p?.RaceProps != null && p.RaceProps.Animal) AddPawn(p, ref set);
                    }
                }
            }
            // Length-descending order is what Colorize relies on. Worked example: {"Jo",
            // "Josephine"} becomes ["Josephine", "Jo"]. Only spawned pawns are read, so pawns away
            // in caravans are not listed.
            return set.names.OrderByDescending(n => n.Length).ToList();
        }

        internal static void AddName(HashSet<string> names, Name name)
        {
            if (name is NameTriple tri)
            {
                // Single-character parts are skipped. Worked example: First "Marta", Last
                // "Okafor", Nick "Mo" adds all three, while a Nick equal to "Marta" adds nothing
                // more.
                if (!string.IsNullOrEmpty(tri.First) && tri.First.Length >= 2) names.Add(tri.First);
                if (!string.IsNullOrEmpty(tri.Last) && tri.Last.Length >= 2) names.Add(tri.Last);
                if (!string.IsNullOrEmpty(tri.Nick) && tri.Nick.Length >= 2 && tri.Nick != tri.First && tri.Nick != tri.Last) names.Add(tri.Nick);
            }
            else if (name is NameSingle single)
            {
                if (!string.IsNullOrEmpty(single.Name) && single.Name.Length >= 2) names.Add(single.Name);
            }
        }

        private struct NameSet { public HashSet<Pawn> seen; public HashSet<string> names; }
        private static void AddPawn(Pawn p, ref NameSet set)
        {
            // The seen set keeps a pawn returned by more than one of the map queries from being
            // read twice.
            if (p == null || !set.seen.Add(p)) return;
            AddName(set.names, p.Name);
        }

        /// <summary>
        /// One-line tone nudge prepended to the user prompt when the player's
        /// tonePreset is set to something other than "off". Doesn't override
        /// continuity, word limit, or structural rules - just colors them.
        /// </summary>
        public static string BuildToneAddendum(string tonePreset)
        {
            // Any value not listed, including "off" and null, falls to the default and yields no
            // addendum.
            switch (tonePreset)
            {
                case "grimdark":
                    return "TONE: grimdark. Tilt toward starker, sparser register; the body's facts "
                        + "win over consolation; small mercies feel hard-won. Do not override the "
                        + "system prompt's structural rules - just color them.";
                case "hopeful":
                    return "TONE: hopeful. Find the small grace, the warmth, the dignity even in "
                        + "hardship. Does NOT mean the events become happy; means the prose's lens "
                        + "admits light. Do not override the system prompt's structural rules - "
                        + "just color them.";
                case "pulpy":
                    return "TONE: pulpy adventure. Cinematic, dramatic, lean into the moment as if "
                        + "seen on screen - but do not lose specific physical truth. Do not "
                        + "override the system prompt's structural rules - just color them.";
                case "wry":
                    return "TONE: wry. Dry chronicler tone, observational, lightly ironic where "
                        + "it fits the moment. Never cruel, never punch down at grief or fear. "
                        + "Do not override the system prompt's structural rules - just color them.";
                default:
                    return null;
            }
        }

        public static string DescribeTemperature(float celsius)
        {
            // Each bound is exclusive and the first match wins. Worked example: 4.9 °C is
            // "freezing", 5 °C is "cold", and exactly −20 °C is "deep cold".
            if (celsius < -20f) return "extreme cold";
            if (celsius < -5f) return "deep cold";
            if (celsius < 5f) return "freezing";
            if (celsius < 13f) return "cold";
            if (celsius < 22f) return "mild";
            if (celsius < 30f) return "warm";
            if (celsius < 38f) return "hot";
            return "sweltering";
        }

        internal static string Colorize(string body, IList<string> names)
        {
            if (string.IsNullOrEmpty(body)) return body;
            // Use Verse.ColoredText's name color instead of our own hex
            // constant so the mod follows the game's palette.
            string accent = ColorUtility.ToHtmlStringRGB(ColoredText.NameColor);
            string openColor = "<color=#" + accent + ">";
            string closeColor = "</color>";
            // Longer names sorted first by CollectNames, so a full name matches
            // before its shorter part would on the same offset.
            if (names != null)
            {
                foreach (var rawName in names)
                {
                    if (string.IsNullOrEmpty(rawName)) continue;
                    if (rawName.Length < 2) continue;
                    string escaped = Regex.Escape(rawName);
                    string pattern = "\\b" + escaped + "\\b";
                    // Regex.Escape makes punctuation in a name match literally, and \b stops
                    // partial matches. Worked example: with name "Spot", the text "Spot chased
                    // Spotty" colours only the first word.
                    body = Regex.Replace(body, pattern, openColor + rawName + closeColor);
                }
            }
            // Recolor names the model explicitly tagged. Where the inner
            // content is already a color block from the pass above, strip the
            // outer <name> tags and keep the inner block rather than
            // double-wrapping.
            body = Regex.Replace(body,
                "<name>\\s*(<color[^>]*>.*?</color>)\\s*</name>",
                "$1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Tagged text that no name pass has coloured, such as <name>Captain Vex</name>, is
            // wrapped here. The lazy match keeps two tags in one sentence from merging into a
            // single span.
            body = Regex.Replace(body,
                "<name>(.*?)</name>",
                openColor + "$1" + closeColor,
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Final safety net: strip any stray <name> tags (mismatched
            // closers, or truncation mid-tag) so the raw tag text never
            // reaches the RichText surface.
            body = Regex.Replace(body, "</?name>", "", RegexOptions.IgnoreCase);

            // <place>...</place> — proper-named locations, accented in the
            // same shade as names so they read as proper nouns in the prose.
            body = Regex.Replace(body,
                "<place>(.*?)</place>",
                openColor + "$1" + closeColor,
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Stray place tags are removed after the paired ones are coloured, so an unclosed tag
            // from a cut-off reply never shows as literal text.
            body = Regex.Replace(body, "</?place>", "", RegexOptions.IgnoreCase);

            // <entity>...</entity> — legacy tag, handled the same way as
            // <place>.
            body = Regex.Replace(body,
                "<entity>(.*?)</entity>",
                openColor + "$1" + closeColor,
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // All three tag kinds end in the same name colour, so names, places and entity text
            // look alike in the dialog and the letter.
            body = Regex.Replace(body, "</?entity>", "", RegexOptions.IgnoreCase);
            return body;
        }
    }
}
