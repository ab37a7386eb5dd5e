/*
 * Registers the mod's developer-menu actions under the "Fiction Primer" category, and every one is
 * allowed only while playing on a map. The primer actions look up PrimerGameComponent on the
 * current game and hand the work to it, warning or posting a reject message when it is absent or
 * has nothing to act on. The two logging toggles flip static flags on LLMClient and
 * FictionPrimerLog and report the new state. The pawn actions take the current selection, pass
 * each selected pawn to a dry-run or forced-fire method, and then report how many pawns were
 * handed over.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using LudeonTK;

namespace FictionPrimer
{
    /// <summary>
    /// The class holds no state; the DebugAction attribute on each method is what puts it in the
    /// debug menu.
    /// </summary>
    public static class FictionPrimerDebugActions
    {
        [DebugAction("Fiction Primer", "Regenerate primer", actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        public static void RegeneratePrimer()
        {
            // The null-conditional makes comp null both when there is no game and when the game
            // lacks the component, so one check covers both cases.
            var comp = Current.Game?.GetComponent<PrimerGameComponent>();
            if (comp == null)
            {
                // A missing component is reported only to the log here, while the other primer
                // actions report on screen or stay silent.
                Log.Warning("[Fiction Primer] No PrimerGameComponent on current game.");
                return;
            }
            // HasPrimer is not checked, so this also works on a save with no cached primer.
            comp.Generate();
        }

        [DebugAction("Fiction Primer", "Show last primer", actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        public static void ShowLastPrimer()
        {
            var comp = Current.Game?.GetComponent<PrimerGameComponent>();
            // The check short-circuits, so HasPrimer is read only when comp is non-null.
            if (comp == null || !comp.HasPrimer)
            {
                Messages.Message("Fiction Primer: no primer cached on this save.", MessageTypeDefOf.RejectInput, historical: false);
                return;
            }
            comp.ShowDialog();
        }

        [DebugAction("Fiction Primer", "Show last prompt", actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        public static void ShowLastPromptAction()
        {
            var comp = Current.Game?.GetComponent<PrimerGameComponent>();
            // Returns silently with no message, and whether a last prompt exists is left for
            // ShowLastPrompt to handle.
            if (comp == null) return;
            comp.ShowLastPrompt();
        }

        [DebugAction("Fiction Primer", "Cancel in-flight generation", actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        public static void CancelGeneration()
        {
            var comp = Current.Game?.GetComponent<PrimerGameComponent>();
            // Cancellation is requested only while IsInFlight is true; otherwise the player gets a
            // reject message instead.
            if (comp == null || !comp.IsInFlight)
            {
                Messages.Message("Fiction Primer: nothing in flight.", MessageTypeDefOf.RejectInput, false);
                return;
            }
            comp.CancelGeneration();
        }

        [DebugAction("Fiction Primer", "Open memorial wall", actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        public static void OpenMemorialWall()
        {
            // This needs no game component, and each use pushes a new dialog instance onto the
            // window stack.
            Find.WindowStack.Add(new Dialog_MemorialWall());
        }

        [DebugAction("Fiction Primer", "Dump prompt to log", actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        public static void DumpPrompt()
        {
            // Builds a fresh prompt from the current mod settings rather than reading the last one
            // sent, and any exception from the builder is logged as an error instead of escaping
            // the menu action.
            try
            {
                var s = PromptBuilder.Build(FictionPrimerMod.Settings);
                Log.Message("[Fiction Primer] Prompt:\n" + s);
            }
            catch (System.Exception e)
            {
                Log.Error("[Fiction Primer] Failed to build prompt: " + e);
            }
        }

        [DebugAction("Fiction Primer", "Toggle verbose HTTP logging", actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        public static void ToggleVerboseLogging()
        {
            // The message reads the flag after it is flipped, so it shows the state now in effect.
            LLMClient.VerboseLogging = !LLMClient.VerboseLogging;
            Messages.Message(
                "Fiction Primer: verbose HTTP logging " + (LLMClient.VerboseLogging ? "ON" : "OFF"),
                MessageTypeDefOf.NeutralEvent,
                false);
        }

        [DebugAction("Fiction Primer", "Toggle verbose status logging", actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        public static void ToggleVerboseStatusLogging()
        {
            // This is a separate flag from the HTTP one, so either kind of logging can be on
            // alone.
            FictionPrimerLog.Verbose = !FictionPrimerLog.Verbose;
            Messages.Message(
                "Fiction Primer: verbose status logging " + (FictionPrimerLog.Verbose ? "ON" : "OFF"),
                MessageTypeDefOf.NeutralEvent,
                false);
        }

        [DebugAction("Fiction Primer", "Classify selected pawn (dry run)", actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        public static void ClassifySelectedPawn()
        {
            // An empty selection is rejected the same way as a missing selector, so the loop below
            // always has at least one pawn.
            List<Pawn> selPawns = Find.Selector?.SelectedPawns;
            if (selPawns == null || selPawns.Count == 0)
            {
                Messages.Message(
                    "Fiction Primer: select one or more pawns first.",
                    MessageTypeDefOf.RejectInput,
                    false);
                return;
            }

            // Each pawn is classified on its own; for example, selecting three pawns gives three
            // calls and a message reading "3 pawn(s)".
            foreach (var pawn in selPawns)
            {
                DeathMomentService.DryRunClassify(pawn);
            }

            // The count is the size of the selection list, not a tally of classifications that
            // produced output.
            Messages.Message(
                $"Fiction Primer: dry-run classification logged for {selPawns.Count} pawn(s). "
                + "Open the dev log (Ctrl+F12 or ~).",
                MessageTypeDefOf.NeutralEvent,
                false);
        }

        [DebugAction("Fiction Primer", "Classify arrival for selected pawn (dry run)", actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        public static void ClassifyArrivalForSelected()
        {
            List<Pawn> selPawns = Find.Selector?.SelectedPawns;
            if (selPawns == null || selPawns.Count == 0)
            {
                Messages.Message("Fiction Primer: select one or more pawns first.", MessageTypeDefOf.RejectInput, false);
                return;
            }

            foreach (var pawn in selPawns)
                FirstImpressionService.DryRunClassify(pawn);

            Messages.Message(
                $"Fiction Primer: arrival dry-run logged for {selPawns.Count} pawn(s).",
                MessageTypeDefOf.NeutralEvent,
                false);
        }

        [DebugAction("Fiction Primer", "Force first-impression vignette on selected", actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        public static void ForceFirstImpression()
        {
            List<Pawn> selPawns = Find.Selector?.SelectedPawns;
            if (selPawns == null || selPawns.Count == 0)
            {
                Messages.Message("Fiction Primer: select one or more pawns first.", MessageTypeDefOf.RejectInput, false);
                return;
            }

            foreach (var pawn in selPawns)
                FirstImpressionService.ForceFireOnSelected(pawn, null);

            Messages.Message(
                $"Fiction Primer: forced first-impression vignette for {selPawns.Count} pawn(s).",
                MessageTypeDefOf.NeutralEvent,
                false);
        }

        [DebugAction("Fiction Primer", "Mental break dry-run on selected", actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        public static void MentalBreakDryRun()
        {
            List<Pawn> selPawns = Find.Selector?.SelectedPawns;
            if (selPawns == null || selPawns.Count == 0)
            {
                Messages.Message("Fiction Primer: select one or more pawns first.", MessageTypeDefOf.RejectInput, false);
                return;
            }

            foreach (var pawn in selPawns)
                MentalBreakService.DryRun(pawn);

            Messages.Message(
                $"Fiction Primer: mental break dry-run logged for {selPawns.Count} pawn(s).",
                MessageTypeDefOf.NeutralEvent,
                false);
        }
    }
}
