// Stand-in for the game's pawns and what hangs off them (health, story, relations, guests, mental
// breaks, damage). Plain fields that a host fills in; Kill and SetFaction do the game's visible
// part (death letter, faction change). It is not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public abstract class Name
    {
        public abstract string ToStringShort { get; }
        public abstract string ToStringFull { get; }
    }

    public class NameSingle : Name
    {
        public string Name;
        public NameSingle(string name) { Name = name; }
        public override string ToStringShort => Name;
        public override string ToStringFull => Name;
    }

    public class NameTriple : Name
    {
        public string First, Nick, Last;
        public NameTriple(string first, string nick, string last) { First = first; Nick = nick; Last = last; }
        public override string ToStringShort => Nick ?? First;
        public override string ToStringFull => First + " '" + ToStringShort + "' " + Last;
    }

    public class Hediff
    {
        public HediffDef def;
        public Pawn pawn;
        public float Severity;
        public float BleedRate;
        public float PainOffset;
        public int ageTicks;
        public bool Visible = true;
        public bool tended;
        public HediffStage CurStage;
        public bool IsTended() => tended;
        public string Label => def?.label;
        public string LabelCap => Label.CapitalizeFirst();
    }

    public class HediffDef : Def { }
    public class HediffStage { public bool lifeThreatening; }
    public class Hediff_Injury : Hediff { }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();
        public float BleedRateTotal => hediffs.Sum(h => h.BleedRate);
        public float PainTotal => Math.Min(1f, hediffs.Sum(h => h.PainOffset));
    }

    public class SummaryHealthHandler { public float SummaryHealthPercent = 1f; }
    public class PawnCapacityDef : Def { }
    public class PawnCapacitiesHandler
    {
        public Dictionary<PawnCapacityDef, float> levels = new Dictionary<PawnCapacityDef, float>();
        public float GetLevel(PawnCapacityDef def) => def != null && levels.TryGetValue(def, out var v) ? v : 1f;
    }

    public class Pawn_HealthTracker
    {
        public HediffSet hediffSet = new HediffSet();
        public SummaryHealthHandler summaryHealth = new SummaryHealthHandler();
        public PawnCapacitiesHandler capacities = new PawnCapacitiesHandler();
        public bool Downed, Dead;
    }

    public struct DamageInfo
    {
        public DamageDef Def;
        public float Amount;
        public Thing Instigator;
        public ThingDef Weapon;
        public DamageInfo(DamageDef def, float amount, Thing instigator = null, ThingDef weapon = null) { Def = def; Amount = amount; Instigator = instigator; Weapon = weapon; }
    }

    public class DamageDef : Def { public bool isExplosive; public bool hediffDeath; }

    public enum PawnHealthState { Down, Mobile, Dead }

    public class RaceProperties
    {
        public bool Humanlike = true;
        /// <summary>
        /// Every race that is not humanlike counts as an animal here. In the game, Animal means
        /// animal intelligence, so mechanoids are neither.
        /// </summary>
        public bool Animal => !Humanlike;
    }

    public class PawnKindDef : Def { }

    public class Pawn_AgeTracker { public int AgeBiologicalYears = 30; }

    public class Pawn : ThingWithComps
    {
        public Name Name;
        public PawnKindDef kindDef;
        public RaceProperties raceProps = new RaceProperties();
        public Gender gender;
        public Pawn_HealthTracker health = new Pawn_HealthTracker();
        public Pawn_StoryTracker story = new Pawn_StoryTracker();
        public Pawn_RelationsTracker relations;
        public Pawn_RecordsTracker records = new Pawn_RecordsTracker();
        public Pawn_AgeTracker ageTracker = new Pawn_AgeTracker();
        public Pawn_MindState mindState;
        public Pawn_GuestTracker guest = new Pawn_GuestTracker();
        public Pawn_SkillTracker skills = new Pawn_SkillTracker();
        public Pawn_NeedsTracker needs = new Pawn_NeedsTracker();
        public Pawn_JobTracker jobs = new Pawn_JobTracker();
        public Pawn_EquipmentTracker equipment = new Pawn_EquipmentTracker();
        public Pawn_ApparelTracker apparel = new Pawn_ApparelTracker();
        public List<string> questTags;
        public Ideo Ideo;
        public MentalState MentalState;
        public Corpse Corpse;

        public Pawn() { relations = new Pawn_RelationsTracker(this); mindState = new Pawn_MindState(this); }

        public RaceProperties RaceProps => raceProps;
        public bool Dead => health.Dead;
        public bool Downed => health.Downed;
        public bool InMentalState => MentalState != null;
        public bool IsSlave => guest?.IsSlave ?? false;
        public bool IsPrisoner => guest?.IsPrisoner ?? false;
        public bool IsColonist => Faction != null && Faction == Faction.OfPlayer && raceProps.Humanlike;
        public bool IsFreeColonist => IsColonist && !IsSlave;
        public override string LabelShort => Name?.ToStringShort ?? base.LabelShort;
        public override Map MapHeld => Map ?? Corpse?.Map;

        /// <summary>Marks the pawn dead and posts the game's death letter for colonists, then leaves a corpse on the map.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kill(DamageInfo? dinfo, Hediff exactCulprit = null)
        {
            // Unlike the game's Kill, this ignores dinfo and exactCulprit, and none of the game's
            // other death handling runs. A pawn with no map is only flagged dead and gets no
            // corpse or letter.
            if (Dead) return;
            health.Dead = true;
            var map = Map;
            if (map != null)
            {
                map.mapPawns.pawns.Remove(this);
                Map = null;
                var corpse = Corpse = new Corpse { InnerPawn = this, Position = Position, Map = map };
                if (Faction == Faction.OfPlayer)
                {
                    Find.LetterStack?.ReceiveLetter("Death: " + LabelShort, LabelShort + " has died.",
                        LetterDefOf.Death, new LookTargets(corpse));
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetFaction(Faction newFaction, Pawn recruiter = null)
        {
            // This only swaps the faction field and clears guest status, and recruiter is ignored.
            // The game's SetFaction also updates faction bookkeeping.
            factionInt = newFaction;
            if (guest != null) { guest.IsPrisoner = false; guest.IsSlave = false; guest.HostFaction = null; }
        }
    }
}

namespace Verse.AI
{
    public class MentalState { public MentalStateDef def; }
    public enum MentalStateCategory { Undefined, Sad, Aggro, Malicious, Misc }
    public class MentalStateDef : Def { public MentalStateCategory category; }

    public class MentalBreaker
    {
        private readonly Pawn pawn;
        public float BreakThresholdMinor = 0.35f, BreakThresholdMajor = 0.2f, BreakThresholdExtreme = 0.05f;
        public MentalBreaker(Pawn pawn) { this.pawn = pawn; }
    }

    public class Pawn_MindState
    {
        public MentalBreaker mentalBreaker;
        public Pawn_MindState(Pawn pawn) { mentalBreaker = new MentalBreaker(pawn); }
    }

    public class Job { public JobDef def; public LocalTargetInfo targetA, targetB, targetC; }
    public class JobDef : Def { public string reportString; }
    public class Pawn_JobTracker { public Job curJob; }

    public class MentalBreakWorker
    {
        public MentalBreakDef def;

        /// <summary>Starts the break by putting the pawn in the def's mental state.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool TryStart(Pawn pawn, string reason, bool causedByMood)
        {
            // Unlike the game, which goes through the pawn's mental state handler, this sets
            // MentalState directly. The reason and causedByMood arguments are ignored.
            if (pawn == null || pawn.Dead || pawn.InMentalState) return false;
            pawn.MentalState = new MentalState { def = def?.mentalState };
            // The game's own break letter, which the mod may replace.
            var cat = def?.mentalState?.category;
            Find.LetterStack?.ReceiveLetter(def?.LabelCap + ": " + pawn.LabelShort, pawn.LabelShort + " is having a mental break: " + def?.label + ".",
                cat == MentalStateCategory.Aggro || cat == MentalStateCategory.Malicious ? LetterDefOf.ThreatBig : LetterDefOf.NegativeEvent, new LookTargets(pawn));
            return true;
        }
    }
}
