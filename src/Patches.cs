/*
 * Hooks three game events with Harmony and forwards each one to a storytelling service, and draws
 * a toggle button for the memorial wall on the history window. HarmonyBootstrap applies the patch
 * classes once at startup. The kill and mental-break postfixes pass the pawn straight on, and the
 * break hook skips attempts the game refused. Faction changes use a prefix that records the pawn's
 * old faction and guest status in a JoinSnapshot, which Harmony hands to the postfix after the
 * change. Every hook catches and logs its own exceptions, so a failure in the story code does not
 * propagate into the game method it wraps.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;
using UnityEngine;
using System;

namespace FictionPrimer
{
    /// <summary>
    /// Snapshot of a pawn's pre-join state, captured in the Prefix of SetFaction
    /// and consumed in the Postfix once the new faction is live.
    /// </summary>
    public class JoinSnapshot
    {
        /// <summary>
        /// Read before SetFaction runs, so these hold the pawn's old faction and guest status, not
        /// the new ones.
        /// </summary>
        public Faction PreviousFaction;
        public Faction PreviousHostFaction;
        public bool WasPrisoner;
        public bool WasSlave;
    }

    /// <summary>
    /// One-shot Harmony installer. Runs at game start, after all defs and
    /// assemblies are loaded. Patches are static classes below this one.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class HarmonyBootstrap
    {
        /// <summary>
        /// The exception is caught and logged so it does not escape the static constructor as a
        /// TypeInitializationException.
        /// </summary>
        static HarmonyBootstrap()
        {
            try
            {
                var harmony = new Harmony("evraro.fictionprimer");
                // PatchAll finds every class in this assembly marked with HarmonyPatch, including
                // the four below.
                harmony.PatchAll();
                Log.Message("[Fiction Primer] Harmony patches applied.");
            }
            catch (Exception ex)
            {
                Log.Error("[Fiction Primer] Harmony patch failed: " + ex);
            }
        }
    }

    /// <summary>
    /// Death moment detection. Harmony intercepts every kill and forwards it
    /// to the death moment service.
    /// </summary>
    [HarmonyPatch(typeof(Pawn), nameof(Pawn.Kill))]
    public static class Patch_PawnKill
    {
        /// <summary>
        /// Runs after Kill returns; the original's arguments arrive under the same parameter names.
        /// </summary>
        public static void Postfix(Pawn __instance, DamageInfo? dinfo, Hediff exactCulprit)
        {
            try
            {
                DeathMomentService.OnPawnKilled(__instance, dinfo, exactCulprit);
            }
            catch (Exception ex)
            {
                Log.Error("[Fiction Primer] Death moment hook failed: " + ex);
            }
        }
    }

    /// <summary>
    /// Mental break detection. Postfix on TryStart fires only when the game
    /// confirms the break is underway (returns true).
    /// </summary>
    [HarmonyPatch(typeof(MentalBreakWorker), nameof(MentalBreakWorker.TryStart))]
    public static class Patch_MentalBreakWorker_TryStart
    {
        public static void Postfix(MentalBreakWorker __instance, Pawn pawn, bool __result)
        {
            try
            {
                // __result is TryStart's return value; false means the break never began, so
                // nothing is reported.
                if (!__result) return;
                if (__instance?.def == null || pawn == null) return;
                MentalBreakService.OnMentalBreakStart(pawn, __instance.def);
            }
            catch (Exception ex)
            {
                Log.Error("[Fiction Primer] Mental break hook failed: " + ex);
            }
        }
    }

    /// <summary>
    /// First-impression detection: Prefix captures pre-join state, Postfix
    /// fires the worker. Every call to SetFaction is forwarded.
    /// </summary>
    [HarmonyPatch(typeof(Pawn), nameof(Pawn.SetFaction))]
    public static class Patch_PawnSetFaction
    {
        /// <summary>
        /// Runs before SetFaction changes anything, so __instance.Faction is still the old faction.
        /// A missing guest tracker makes both flags false rather than throwing.
        /// </summary>
        public static void Prefix(Pawn __instance, out JoinSnapshot __state)
        {
            // Assigned first so the out parameter is set even if the block below throws; a null
            // state tells the Postfix to skip.
            __state = null;
            try
            {
                if (__instance == null) return;
                __state = new JoinSnapshot
                {
                    PreviousFaction = __instance.Faction,
                    PreviousHostFaction = __instance.guest?.HostFaction,
                    WasPrisoner = __instance.guest?.IsPrisoner ?? false,
                    WasSlave = __instance.guest?.IsSlave ?? false
                };
            }
            catch (Exception ex)
            {
                Log.Warning("[Fiction Primer] First impression prefix failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Harmony passes back the JoinSnapshot the Prefix produced for this same call.
        /// </summary>
        public static void Postfix(Pawn __instance, Faction newFaction, Pawn recruiter, JoinSnapshot __state)
        {
            try
            {
                if (__state == null) return;
                FirstImpressionService.OnSetFaction(__instance, newFaction, __state, recruiter);
            }
            catch (Exception ex)
            {
                Log.Error("[Fiction Primer] First impression hook failed: " + ex);
            }
        }
    }

    /// <summary>
    /// Memorial Wall button injected at the top-right corner of the History
    /// tab. We Postfix DoWindowContents and draw an absolute-positioned button
    /// in the rect.
    ///
    /// Tab gating: MainTabWindow_History renders several sub-tabs that all share
    /// the same DoWindowContents path. Without a gate the button leaks onto every
    /// one of them. We do a one-time reflection probe on first call and fall back
    /// to "always show" if anything looks wrong, so the button never disappears
    /// on the tab where it should be showing.
    /// </summary>
    [HarmonyPatch(typeof(MainTabWindow_History), nameof(MainTabWindow_History.DoWindowContents))]
    public static class Patch_MainTabWindow_History_DoWindowContents
    {
        private const float ButtonWidth = 150f;
        private const float ButtonHeight = 28f;

        /// <summary>
        /// These are cached across calls and frames, so the reflection lookup happens at most once
        /// per session.
        /// </summary>
        private static System.Reflection.FieldInfo curTabField;
        private static object statisticsValue;
        private static bool tabProbeTried;
        private static bool tabProbeOk;

        private static bool IsStatisticsTabActive()
        {
            if (!tabProbeTried)
            {
                // Set before the probe so that a failed probe is not retried every frame.
                tabProbeTried = true;
                try
                {
                    // curTab is a private static enum field on MainTabWindow_History.
                    curTabField = AccessTools.Field(typeof(MainTabWindow_History), "curTab");
                    var enumType = curTabField?.FieldType;
                    if (enumType != null && enumType.IsEnum)
                    {
                        // Enum.Parse throws if the enum has no Statistics member; the catch then
                        // leaves tabProbeOk false.
                        statisticsValue = Enum.Parse(enumType, "Statistics");
                        tabProbeOk = true;
                    }
                    else
                    {
                        Log.Warning("[Fiction Primer] MainTabWindow_History.curTab not found - Memorial Wall button will show on all History sub-tabs.");
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning("[Fiction Primer] MainTabWindow_History.curTab probe failed (" + ex.Message + ") - Memorial Wall button will show on all History sub-tabs.");
                }
            }

            // If the probe failed, the method reports the tab as active, so the button shows on
            // every sub-tab instead of vanishing.
            if (!tabProbeOk) return true;
            // GetValue(null) reads a static field and returns a boxed enum. Static Equals compares
            // boxed values by value, where == would compare references and always be false.
            return Equals(curTabField.GetValue(null), statisticsValue);
        }

        public static void Postfix(Rect rect)
        {
            try
            {
                if (!IsStatisticsTabActive()) return;

                // Anchors the button to the top-right corner. For example, with rect.xMax 1000 and
                // yMin 0, the button spans x 850 to 1000 and y 0 to 28.
                var btnRect = new Rect(
                    rect.xMax - ButtonWidth,
                    rect.yMin,
                    ButtonWidth,
                    ButtonHeight
                );

                if (Widgets.ButtonText(btnRect, "Memorial Wall"))
                {
                    // Toggles the dialog: a click while it is open closes it instead of stacking a
                    // second copy.
                    if (Find.WindowStack.IsOpen<Dialog_MemorialWall>())
                        Find.WindowStack.TryRemove(typeof(Dialog_MemorialWall), doCloseSound: true);
                    else
                        Find.WindowStack.Add(new Dialog_MemorialWall());
                }

                // Registered on each frame the button is drawn, so the tooltip covers exactly the
                // button's current rect.
                TooltipHandler.TipRegion(btnRect, "Fiction Primer: open the chronological wall of generated prose.");
            }
            catch (Exception ex)
            {
                Log.Error("[Fiction Primer] History tab button failed: " + ex);
            }
        }
    }
}
