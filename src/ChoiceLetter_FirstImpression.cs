/*
 * An arrival notice letter that holds a headline, an arrival class, generated prose and a ledger
 * summary, the observer's name, the original message, and two lists of newcomer names and portrait
 * data, all saved with the game. Its dialog offers a generate or re-roll button, which hands the
 * letter to FirstImpressionService.GenerateForLetter and closes, and then a close button.
 * ExposeData restores both lists to empty when a save has none, so code reading them after a load
 * needs no null check.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

// First-impression letter whose body can be replaced by generated prose.

namespace FictionPrimer
{
    public class ChoiceLetter_FirstImpression : ChoiceLetter
    {
        public string brief;               // short headline quote
        public string arrivalClass;
        public string prose;               // generated prose
        public string circumstanceSummary; // generated one-sentence ledger entry
        /// <summary>
        /// The list starts empty so a freshly made letter is usable at once; the two lists are
        /// saved separately, so this class does not tie their lengths together.
        /// </summary>
        public List<string> newcomerNames = new List<string>();  // named newcomers, in arrival order
        public string observerName;
        public List<string> portraitPngs = new List<string>();   // generated portraits, index = arrival order
        public string originalText;
        public bool   generated;           // whether generation already ran for this letter

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref brief,               "brief", null, false);
            Scribe_Values.Look(ref arrivalClass,        "arrivalClass", null, false);
            Scribe_Values.Look(ref prose,               "prose", null, false);
            Scribe_Values.Look(ref circumstanceSummary, "circumstanceSummary", null, false);
            // LookMode.Value writes each string directly as a list entry.
            Scribe_Collections.Look(ref newcomerNames,  "newcomerNames", LookMode.Value);
            Scribe_Values.Look(ref observerName,        "observerName", null, false);
            Scribe_Collections.Look(ref portraitPngs,   "portraitPngs", LookMode.Value);
            Scribe_Values.Look(ref originalText,        "originalText", null, false);
            Scribe_Values.Look(ref generated,           "generated", false, false);
            // Lists missing from a save load as null; keep them usable.
            if (newcomerNames == null) newcomerNames = new List<string>();
            if (portraitPngs == null) portraitPngs = new List<string>();
        }

        /// <summary>
        /// Loading a save creates the letter through this parameterless constructor before
        /// ExposeData runs.
        /// </summary>
        public ChoiceLetter_FirstImpression() { }

        private void GeneratePressed() => FirstImpressionService.GenerateForLetter(this);

        public override IEnumerable<DiaOption> Choices
        {
            get
            {
                // The label switches from Generate prose to Re-roll prose once generated is true;
                // resolveTree closes the dialog after the service call.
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
