/*
 * Mod entry point: the constructor publishes itself and its loaded settings through static fields,
 * then logs the assembly's path and its file write time in UTC, or "(unknown)" if that cannot be
 * read. The settings category name and window contents come from here, with the drawing itself
 * done by the settings object.
 */
using UnityEngine;
using Verse;

namespace FictionPrimer
{
    public class FictionPrimerMod : Mod
    {
        public static FictionPrimerSettings Settings;
        public static FictionPrimerMod Instance;

        public FictionPrimerMod(ModContentPack content) : base(content)
        {
            Instance = this;
            Settings = GetSettings<FictionPrimerSettings>();
            // Build stamp: tells us at a glance which assembly the game actually loaded
            // (the dist may lag the source tree if the user hasn't synced recently).
            var asm = typeof(FictionPrimerMod).Assembly;
            string stamp;
            try
            {
                stamp = System.IO.File.GetLastWriteTimeUtc(asm.Location).ToString("yyyy-MM-dd HH:mm:ss") + "Z";
            }
            catch
            {
                stamp = "(unknown)";
            }
            Log.Message("[Fiction Primer] loaded assembly built " + stamp + " from " + asm.Location);
        }

        public override string SettingsCategory() => "Fiction Primer";
        public override void DoSettingsWindowContents(Rect inRect) => Settings.DoWindowContents(inRect);
    }
}
