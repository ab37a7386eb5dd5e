/*
 * A mental-break notice letter that stores a headline, a break class, a one-line summary, the
 * original message, generated prose, the pawn's name and whether the break is violent, all saved
 * with the game. Its dialog shows a generate or re-roll button, which passes the letter to
 * MentalBreakService.GenerateForLetter and closes, followed by a close button.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

// Mental-break letter whose body can be replaced by generated prose.

namespace FictionPrimer
{
    public class ChoiceLetter_MentalBreak : ChoiceLetter
    {
        public string brief;            // short headline quote
        public string breakClass;       // general shape (panic / wander / tantrum / ...)
        public string breakSummary;     // one-sentence ledger re-cap
        public string originalText;     // original break message
        public string prose;
        public string pawnName;
        public bool   isViolent;
        public bool   generated;

        public override void ExposeData()
        {
            // Without this call the base letter's own saved state would be lost on reload.
            base.ExposeData();
            Scribe_Values.Look(ref brief,        "brief", null, false);
            Scribe_Values.Look(ref breakClass,   "breakClass", null, false);
            Scribe_Values.Look(ref breakSummary, "breakSummary", null, false);
            Scribe_Values.Look(ref originalText, "originalText", null, false);
            Scribe_Values.Look(ref prose,        "prose", null, false);
            Scribe_Values.Look(ref pawnName,     "pawnName", null, false);
            // Both flags default to false, so a false value is not written, and a missing key
            // loads back as false.
            Scribe_Values.Look(ref isViolent,    "isViolent", false, false);
            Scribe_Values.Look(ref generated,    "generated", false, false);
        }

        public ChoiceLetter_MentalBreak() { }

        private void GeneratePressed() => MentalBreakService.GenerateForLetter(this);

        public override IEnumerable<DiaOption> Choices
        {
            get
            {
                // The label reads Re-roll prose once generated is true, and Generate prose before
                // that.
                yield return new DiaOption(generated ? "Re-roll prose" : "Generate prose")
                {
                    action = GeneratePressed,
                    resolveTree = true
                };
                yield return Option_Close;
            }
        }
    }
}
