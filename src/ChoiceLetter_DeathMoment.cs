/*
 * A death notice letter that carries a headline, a cause class, the original message, and
 * generated prose, epitaph, ledger line and portrait data, alongside the base letter's own state,
 * and saves all of it with the game. Its dialog offers a generate or re-roll button, which hands
 * the whole letter to DeathMomentService.GenerateForLetter, and then a close button. The generated
 * flag alone decides which label the first button shows.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

// Death letter whose body can be replaced by generated prose.

namespace FictionPrimer
{
    public class ChoiceLetter_DeathMoment : ChoiceLetter
    {
        public string brief;        // short headline quote, e.g. "Fell off a rocky ridge."
        public string deathClass;   // general cause (combat / disease / natural / accident ...)
        public string originalText; // original death message, kept alongside the prose
        public string prose;        // generated prose
        public string epitaph;      // generated epitaph
        public string causeSummary; // generated one-sentence ledger entry
        public string deceasedName;
        public bool   generated;    // whether generation already ran for this letter
        public string portraitPng;  // generated portrait data

        public override void ExposeData()
        {
            // The base letter's own saved state has to be handled here too, or it would be lost on
            // reload.
            base.ExposeData();
            // With forceSave false, a field still at its default (null, or false for the flag) is
            // left out of the save, and a missing key loads back as that default.
            Scribe_Values.Look(ref brief,        "brief", null, false);
            Scribe_Values.Look(ref deathClass,   "deathClass", null, false);
            Scribe_Values.Look(ref originalText, "originalText", null, false);
            Scribe_Values.Look(ref prose,        "prose", null, false);
            Scribe_Values.Look(ref epitaph,      "epitaph", null, false);
            Scribe_Values.Look(ref causeSummary, "causeSummary", null, false);
            Scribe_Values.Look(ref deceasedName, "deceasedName", null, false);
            Scribe_Values.Look(ref generated,    "generated", false, false);
            Scribe_Values.Look(ref portraitPng,  "portraitPng", null, false);
        }

        /// <summary>
        /// Loading a save creates the letter through this parameterless constructor before
        /// ExposeData fills its fields.
        /// </summary>
        public ChoiceLetter_DeathMoment() { }

        private void GeneratePressed() => DeathMomentService.GenerateForLetter(this);

        public override IEnumerable<DiaOption> Choices
        {
            get
            {
                // When generated is false the button reads Generate prose, and when true it reads
                // Re-roll prose; resolveTree closes the dialog after the action runs.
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
