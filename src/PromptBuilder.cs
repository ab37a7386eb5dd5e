/*
 * Writes the user prompt for the primer: the scenario, the world and the starting colonists, then
 * the player's tone and notes and the name tag rule. DescribePawn is shared with the
 * first-impression brief; relations are listed only to pawns in the given context set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RimWorld;
using Verse;

namespace FictionPrimer
{
    public static class PromptBuilder
    {
        /// <summary>
        /// Assembles the sections in a fixed order: tone, scenario, world, colonists, player notes,
        /// then the name tag rule. A null settings object is allowed; the tone then gets a null
        /// preset and the notes section is left out.
        /// </summary>
        public static string Build(FictionPrimerSettings settings)
        {
            var sb = new StringBuilder();
            // The tone nudge leads the prompt, as BuildToneAddendum's summary says.
            string tone = PrimerGameComponent.BuildToneAddendum(settings?.tonePreset);
            // The blank line separates the tone from the scenario header; both are left out when
            // the tone text is empty.
            if (!string.IsNullOrEmpty(tone)) { sb.AppendLine(tone); sb.AppendLine(); }

            var scenario = Find.Scenario;
            sb.AppendLine("=== SCENARIO ===");
            sb.AppendLine("Name: " + (scenario?.name ?? "unknown"));
            if (!string.IsNullOrEmpty(scenario?.summary)) sb.AppendLine("Summary: " + scenario.summary);
            if (!string.IsNullOrEmpty(scenario?.description)) sb.AppendLine("Description: " + scenario.description);
            sb.AppendLine();

            sb.AppendLine("=== WORLD ===");
            sb.AppendLine("World: " + (Find.World?.info?.name ?? "unknown"));
            if (Faction.OfPlayer != null) sb.AppendLine("Colony faction: " + Faction.OfPlayer.Name);
            var map = Find.AnyPlayerHomeMap;
            if (map != null)
            {
                if (map.Biome != null) sb.AppendLine("Biome: " + map.Biome.label);
                // Any failure while working out the season drops only this line, not the prompt.
                try { sb.AppendLine($"Season: {GenLocalDate.Season(map)}"); } catch { }
                string weather = map.weatherManager?.curWeather?.label;
                if (!string.IsNullOrEmpty(weather)) sb.AppendLine("Weather: " + weather);
            }
            sb.AppendLine();

            var colonists = new List<Pawn>();
            // A null map list gives no colonists, but the COLONISTS header is still written.
            foreach (var m in Find.Maps ?? new List<Map>())
                if (m.mapPawns?.FreeColonists != null) colonists.AddRange(m.mapPawns.FreeColonists);
            // The colonists also form the context set, so each pawn's relations name only other
            // colonists in this prompt.
            var context = new HashSet<Pawn>(colonists);
            sb.AppendLine("=== COLONISTS ===");
            foreach (var p in colonists)
            {
                DescribePawn(p, sb, context);
                sb.AppendLine();
            }

            if (!string.IsNullOrWhiteSpace(settings?.extraNotes))
            {
                sb.AppendLine("=== PLAYER NOTES ===");
                sb.AppendLine(settings.extraNotes.Trim());
                sb.AppendLine();
            }
            sb.AppendLine(PrimerGameComponent.NameTagRule);
            return sb.ToString();
        }

        /// <summary>
        /// Writes nothing for a null pawn. The name falls back to LabelShort when the pawn has no
        /// Name.
        /// </summary>
        public static void DescribePawn(Pawn pawn, StringBuilder sb, ICollection<Pawn> context)
        {
            if (pawn == null) return;
            sb.AppendLine("Name: " + (pawn.Name?.ToStringFull ?? pawn.LabelShort));
            // This line is always written; with no age tracker the age is left blank.
            sb.AppendLine($"Age: {pawn.ageTracker?.AgeBiologicalYears}, Gender: {pawn.gender}");
            if (!string.IsNullOrEmpty(pawn.story?.title)) sb.AppendLine("Title: " + pawn.story.title);
            var traits = pawn.story?.traits?.allTraits;
            if (traits != null && traits.Count > 0)
                sb.AppendLine("Traits: " + string.Join(", ", traits.Select(t => t.LabelCap.ToString()).ToArray()));
            // Takes the three highest skills, skipping disabled ones and those with no def.
            // OrderByDescending is stable, so ties keep list order: Medicine 12 and Cooking 6 give
            // "Medicine 12, Cooking 6".
            var skills = pawn.skills?.skills?.Where(s => s.def != null && !s.TotallyDisabled)
                .OrderByDescending(s => s.Level).Take(3).Select(s => $"{s.def.LabelCap} {s.Level}").ToArray();
            if (skills != null && skills.Length > 0) sb.AppendLine("Top skills: " + string.Join(", ", skills));
            // The backstory title is preferred, with the label used when the title is null.
            if (pawn.story?.Childhood != null) sb.AppendLine("Childhood: " + (pawn.story.Childhood.title ?? pawn.story.Childhood.label));
            if (pawn.story?.Adulthood != null) sb.AppendLine("Adulthood: " + (pawn.story.Adulthood.title ?? pawn.story.Adulthood.label));
            var relations = pawn.relations?.DirectRelations?
                .Where(r => r.otherPawn != null && context != null && context.Contains(r.otherPawn))
                .Select(r => $"{r.def?.label ?? "related"} of {r.otherPawn.LabelShort}").ToArray();
            if (relations != null && relations.Length > 0) sb.AppendLine("Relations: " + string.Join(", ", relations));
        }
    }
}
