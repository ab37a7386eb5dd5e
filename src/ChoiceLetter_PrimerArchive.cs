/*
 * Letter whose dialog offers a View in full button, which opens the Primer game component's
 * dialog, and then a close button.
 */
using System.Collections.Generic;
using Verse;

// Letter that opens the Primer archive dialog.

namespace FictionPrimer
{
    public class ChoiceLetter_PrimerArchive : ChoiceLetter
    {
        public override IEnumerable<DiaOption> Choices
        {
            get
            {
                yield return new DiaOption("View in full")
                {
                    action = delegate
                    {
                        // With no running game or no such component, the chain yields null and the
                        // button only closes the letter.
                        PrimerGameComponent component = Current.Game?.GetComponent<PrimerGameComponent>();
                        component?.ShowDialog();
                    },
                    resolveTree = true
                };
                yield return Option_Close;
            }
        }
    }
}
