/*
 * Msg forwards text to Log.Message only while the static Verbose flag is set, and the flag starts
 * false.
 */
using Verse;

namespace FictionPrimer
{
    // Logging gate. Silent in success path; warnings/errors and error-recovery stack dumps
    // still surface independently with "[Fiction Primer]" prefixes.
    public static class FictionPrimerLog
    {
        public static bool Verbose = false;

        public static void Msg(string text)
        {
            if (Verbose) Log.Message(text);
        }
    }
}
