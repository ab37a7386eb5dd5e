// Stand-in for the game's RimWorld layer: factions, letters and their makers, messages, defs
// referenced through DefOf classes, pawn trackers, the world and the history tab. Plain data
// and the plain behaviour their names say; it is not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;
using RimWorld;

namespace Verse
{
    public class ThingDef : Def
    {
        public RaceProperties race;
        public TechLevel techLevel;
        public Traversability passability;
        public bool IsWall;
        public float fillPercent;
        public DesignationCategoryDef designationCategory;
    }

    public class DesignationCategoryDef : Def { }
    public enum Traversability { Standable, PassThroughOnly, Impassable }

    public class MentalBreakDef : Def
    {
        public MentalBreakIntensity intensity;
        public MentalStateDef mentalState;
        public Type workerClass = typeof(MentalBreakWorker);
        private MentalBreakWorker workerInt;
        public MentalBreakWorker Worker => workerInt ?? (workerInt = NewWorker());
        private MentalBreakWorker NewWorker() { var w = (MentalBreakWorker)Activator.CreateInstance(workerClass); w.def = this; return w; }
    }

    public enum MentalBreakIntensity { None, Minor, Major, Extreme }

    public struct LocalTargetInfo
    {
        public Thing Thing;
        public bool HasThing => Thing != null;
        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo { Thing = t };
    }

    public struct GlobalTargetInfo
    {
        public Thing Thing;
        public bool HasThing => Thing != null;
        public IntVec3 Cell => Thing?.Position ?? IntVec3.Invalid;
        public GlobalTargetInfo(Thing thing) { Thing = thing; }
        public static implicit operator GlobalTargetInfo(Thing t) => new GlobalTargetInfo(t);
    }

    public struct TargetInfo
    {
        public Thing Thing;
        public bool HasThing => Thing != null;
        public TargetInfo(Thing thing) { Thing = thing; }
        public static implicit operator GlobalTargetInfo(TargetInfo t) => new GlobalTargetInfo(t.Thing);
    }

    public class LookTargets
    {
        public List<GlobalTargetInfo> targets = new List<GlobalTargetInfo>();
        public LookTargets() { }
        public LookTargets(Thing t) { targets.Add(t); }
        public LookTargets(IEnumerable<Thing> things) { targets.AddRange(things.Select(t => new GlobalTargetInfo(t))); }
        public LookTargets(TargetInfo t) { targets.Add(t); }
        public LookTargets(IEnumerable<TargetInfo> ts) { targets.AddRange(ts.Select(t => (GlobalTargetInfo)t)); }
        public bool Any => targets.Count > 0;
        public GlobalTargetInfo PrimaryTarget => targets.FirstOrDefault();
        public static implicit operator LookTargets(Thing t) => new LookTargets(t);
        public void TryJumpAndSelect() { if (PrimaryTarget.HasThing) { Find.Selector?.ClearSelection(); Find.Selector?.Select(PrimaryTarget.Thing); } }
    }

    public class StandardLetter : ChoiceLetter { }

    /// <summary>A letter that opens into text with a row of options; the host presses them by label.</summary>
    public abstract class ChoiceLetter : Letter
    {
        public TaggedString text;
        public TaggedString Text { get => text; set => text = value; }
        public virtual IEnumerable<DiaOption> Choices { get { yield return Option_Close; } }
        protected DiaOption Option_Close => new DiaOption("Close") { resolveTree = true };

        public override void ExposeData()
        {
            base.ExposeData();
            string t = text;
            Scribe_Values.Look(ref t, "text");
            if (Scribe.mode == LoadSaveMode.LoadingVars) text = t;
        }

        public override void OpenLetter() => Find.WindowStack.Add(new Dialog_NodeTree(this));
    }

    /// <summary>The window an opened letter shows: its text, then one button per option.</summary>
    public class Dialog_NodeTree : Window
    {
        public readonly ChoiceLetter letter;
        public Dialog_NodeTree(ChoiceLetter letter) { this.letter = letter; }
        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(inRect, letter.Label);
            Widgets.Label(inRect, letter.Text);
            foreach (var o in letter.Choices.ToList())
            {
                if (!Widgets.ButtonText(inRect, o.text)) continue;
                if (o.resolveTree) Close();
                o.action?.Invoke();
                return;
            }
        }
    }

    public static class LetterMaker
    {
        public static Letter MakeLetter(LetterDef def)
        {
            var l = (Letter)Activator.CreateInstance(def.letterClass);
            l.def = def;
            return l;
        }

        /// <summary>
        /// The quest and hyperlinkThingDefs arguments are ignored. The game's LetterMaker keeps
        /// them on the letter.
        /// </summary>
        public static ChoiceLetter MakeLetter(TaggedString label, TaggedString text, LetterDef def, LookTargets lookTargets, Faction relatedFaction = null, Quest quest = null, List<ThingDef> hyperlinkThingDefs = null)
        {
            var l = (ChoiceLetter)MakeLetter(def);
            l.Label = label; l.Text = text; l.lookTargets = lookTargets; l.relatedFaction = relatedFaction;
            return l;
        }

        public static ChoiceLetter MakeLetter(TaggedString label, TaggedString text, LetterDef def, Faction relatedFaction = null, Quest quest = null) =>
            MakeLetter(label, text, def, (LookTargets)null, relatedFaction, quest);
    }

    public class MessageTypeDef : Def { }

    public static class Messages
    {
        /// <summary>Every message shown, oldest first.</summary>
        public static readonly List<string> Shown = new List<string>();
        /// <summary>
        /// Messages are only recorded in Shown, and def and historical are ignored. The overload
        /// with look targets drops them, so nothing is selectable from a message.
        /// </summary>
        public static void Message(string text, MessageTypeDef def, bool historical = true) { lock (Shown) Shown.Add(text); }
        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true) => Message(text, def, historical);
    }
}

namespace RimWorld
{
    public enum TechLevel { Undefined, Animal, Neolithic, Medieval, Industrial, Spacer, Ultra, Archotech }

    public class FactionDef : Def { public TechLevel techLevel; }
    public class Building_Bed : Building { }
    public class CompGlower : ThingComp { }
    public enum Season { Spring, Summer, Fall, Winter }

    public static class GenLocalDate
    {
        public static int HourOfDay(Map map) => (Find.TickManager.TicksGame + (map?.Tile ?? 0) % 360 / 15 * 2500) / 2500 % 24;
        /// <summary>
        /// The map is ignored, so every map gets the same season. In the game, the season depends
        /// on the map's latitude.
        /// </summary>
        public static Season Season(Map map) => (Season)(Find.TickManager.TicksGame / GenDate.TicksPerDay / 15 % 4);
    }

    public static class PawnCapacityDefOf
    {
        private static PawnCapacityDef consciousness;
        public static PawnCapacityDef Consciousness => DefOfHelper.Get(ref consciousness, "Consciousness");
    }

    public static class CameraJumper
    {
        /// <summary>
        /// The target is only selected here. The game's CameraJumper also moves the camera to it.
        /// </summary>
        public static void TryJumpAndSelect(GlobalTargetInfo target)
        {
            Find.Selector.ClearSelection();
            if (target.HasThing) Find.Selector.Select(target.Thing);
        }
    }

    public class Thought
    {
        public string label;
        public float moodOffset;
        public float MoodOffset() => moodOffset;
        public string LabelCap => label.CapitalizeFirst();
    }

    public class ThoughtHandler
    {
        public List<Thought> memories = new List<Thought>();
        /// <summary>
        /// Only memories are copied. The game's handler also adds situational thoughts.
        /// </summary>
        public void GetAllMoodThoughts(List<Thought> outThoughts) { outThoughts.Clear(); outThoughts.AddRange(memories); }
    }

    public class Faction
    {
        public FactionDef def;
        public string Name;
        public bool isPlayer;
        public static Faction OfPlayer => Find.FactionManager?.OfPlayer;
        public override string ToString() => Name;
    }

    public class FactionManager
    {
        public readonly List<Faction> AllFactions = new List<Faction>();
        public Faction OfPlayer => AllFactions.FirstOrDefault(f => f.isPlayer);
    }

    public enum QuestState { NotYetAccepted, Ongoing, EndedSuccess, EndedFailed }

    public class Quest
    {
        public QuestState State;
        public List<GlobalTargetInfo> lookTargets = new List<GlobalTargetInfo>();
        public IEnumerable<GlobalTargetInfo> QuestLookTargets => lookTargets;
        public QuestScriptDef root;
        public TaggedString description;
    }

    public class QuestScriptDef : Def { }

    public class QuestManager
    {
        public readonly List<Quest> QuestsListForReading = new List<Quest>();
    }

    public class Scenario
    {
        public string name = "Crashlanded";
        public string summary = "";
        public string description = "";
    }

    public class ColonistBar
    {
        /// <summary>
        /// This body is empty, while the game marks its cached colonist list for rebuilding.
        /// GetColonistsInOrder below rebuilds the list on every call anyway.
        /// </summary>
        public void MarkColonistsDirty() { }
        public List<Pawn> GetColonistsInOrder() => Find.Maps.SelectMany(m => m.mapPawns.FreeColonists).ToList();
    }

    public class BattleLog
    {
        public readonly List<Battle> Battles = new List<Battle>();
    }

    public class Battle { public List<LogEntry> Entries = new List<LogEntry>(); }

    public class LogEntry
    {
        public int Tick;
        public List<Thing> ConcernsThings = new List<Thing>();
        public bool Concerns(Thing t) => ConcernsThings.Contains(t);
    }

    public class Ideo { public string name; }

    public class Trait
    {
        public TraitDef def;
        public string label;
        public string LabelCap => (label ?? def?.label).CapitalizeFirst();
    }

    public class TraitDef : Def { }

    public class TraitSet
    {
        public List<Trait> allTraits = new List<Trait>();
    }

    public class BackstoryDef : Def { public string title; }

    public class Pawn_StoryTracker
    {
        public TraitSet traits = new TraitSet();
        public BackstoryDef Childhood, Adulthood;
        public string title;
    }

    public class PawnRelationDef : Def { }

    public class DirectPawnRelation
    {
        public PawnRelationDef def;
        public Pawn otherPawn;
        public DirectPawnRelation(PawnRelationDef def, Pawn otherPawn) { this.def = def; this.otherPawn = otherPawn; }
    }

    public class Pawn_RelationsTracker
    {
        private readonly Pawn pawn;
        public List<DirectPawnRelation> DirectRelations = new List<DirectPawnRelation>();
        public Dictionary<Pawn, int> opinions = new Dictionary<Pawn, int>();
        public Pawn_RelationsTracker(Pawn pawn) { this.pawn = pawn; }
        public Pawn GetFirstDirectRelationPawn(PawnRelationDef def, Predicate<Pawn> predicate = null) =>
            DirectRelations.FirstOrDefault(r => r.def == def && (predicate == null || predicate(r.otherPawn)))?.otherPawn;
        /// <summary>
        /// An opinion is whatever a host stored in opinions, or 0 when none is stored. The game
        /// computes opinions from thoughts and relations.
        /// </summary>
        public int OpinionOf(Pawn other) => opinions.TryGetValue(other, out var o) ? o : 0;
        public void AddDirectRelation(PawnRelationDef def, Pawn other) => DirectRelations.Add(new DirectPawnRelation(def, other));
    }

    public class RecordDef : Def { }

    public class Pawn_RecordsTracker
    {
        public Dictionary<RecordDef, float> values = new Dictionary<RecordDef, float>();
        public float GetValue(RecordDef def) => def != null && values.TryGetValue(def, out var v) ? v : 0f;
    }

    public class Pawn_GuestTracker
    {
        public Faction HostFaction;
        public bool IsPrisoner, IsSlave;
    }

    public class SkillDef : Def { }

    public class SkillRecord
    {
        public SkillDef def;
        public int Level;
        public bool TotallyDisabled;
    }

    public class Pawn_SkillTracker
    {
        public List<SkillRecord> skills = new List<SkillRecord>();
        public SkillRecord GetSkill(SkillDef def) => skills.FirstOrDefault(s => s.def == def);
    }

    /// <summary>
    /// CurLevelPercentage is CurLevel itself. The game divides by the need's maximum level, so the
    /// two agree only when that maximum is 1.
    /// </summary>
    public class Need { public float CurLevel = 0.5f; public float CurLevelPercentage => CurLevel; }
    public class Need_Mood : Need { public ThoughtHandler thoughts = new ThoughtHandler(); }

    public class Pawn_NeedsTracker
    {
        public Need_Mood mood = new Need_Mood();
        public Need rest, joy, food, comfort;
    }

    public class Pawn_EquipmentTracker { public ThingWithComps Primary; }
    public class Apparel : ThingWithComps { }
    public class Pawn_ApparelTracker { public List<Apparel> WornApparel = new List<Apparel>(); }

    /// <summary>Looks up each named def in the def database the first time it is used.</summary>
    public static class DefOfHelper
    {
        /// <summary>
        /// A def that is not in the database is made up, with its name as the label, and added
        /// here. The game leaves such a DefOf field null and reports an error.
        /// </summary>
        public static T Get<T>(ref T field, string defName) where T : Def, new()
        {
            if (field != null) return field;
            field = DefDatabase<T>.GetNamedSilentFail(defName);
            if (field == null) { field = new T { defName = defName, label = defName.ToLowerInvariant() }; DefDatabase<T>.Add(field); }
            return field;
        }
    }

    public static class LetterDefOf
    {
        private static LetterDef death, neutral, negative, threatBig;
        public static LetterDef ThreatBig => DefOfHelper.Get(ref threatBig, "ThreatBig");
        public static LetterDef Death => DefOfHelper.Get(ref death, "Death");
        public static LetterDef NeutralEvent => DefOfHelper.Get(ref neutral, "NeutralEvent");
        public static LetterDef NegativeEvent => DefOfHelper.Get(ref negative, "NegativeEvent");
    }

    public static class MessageTypeDefOf
    {
        private static MessageTypeDef reject, neutral, caution;
        public static MessageTypeDef RejectInput => DefOfHelper.Get(ref reject, "RejectInput");
        public static MessageTypeDef NeutralEvent => DefOfHelper.Get(ref neutral, "NeutralEvent");
        public static MessageTypeDef CautionInput => DefOfHelper.Get(ref caution, "CautionInput");
    }

    public static class SkillDefOf
    {
        private static SkillDef social;
        public static SkillDef Social => DefOfHelper.Get(ref social, "Social");
    }

    public static class PawnRelationDefOf
    {
        private static PawnRelationDef bond;
        public static PawnRelationDef Bond => DefOfHelper.Get(ref bond, "Bond");
    }

    public static class RecordDefOf
    {
        private static RecordDef timeAsColonist;
        public static RecordDef TimeAsColonistOrColonyAnimal => DefOfHelper.Get(ref timeAsColonist, "TimeAsColonistOrColonyAnimal");
    }

    public static class GenDate
    {
        /// <summary>
        /// TickGameToAbs returns the game tick unchanged. The game adds the tick at which the game
        /// started.
        /// </summary>
        public const int TicksPerDay = 60000;
        public static int DaysPassed => (Find.TickManager?.TicksGame ?? 0) / TicksPerDay;
        public static long TickGameToAbs(int gameTick) => gameTick;
        /// <summary>
        /// The quadrum is always Aprimay and the location is ignored. The game names the quadrum
        /// for the date and shifts the date by longitude.
        /// </summary>
        public static string DateFullStringAt(long absTicks, Vector2 location) =>
            "Day " + (absTicks / TicksPerDay % 15 + 1) + " of Aprimay, " + (5500 + absTicks / (TicksPerDay * 60L));
    }

    public static class PortraitsCache
    {
        /// <summary>A flat portrait: a background disc coloured from the pawn's id, with the health state darkening it.</summary>
        public static RenderTexture Get(Pawn pawn, Vector2 size, Rot4 rotation, Vector3 cameraOffset = default, float cameraZoom = 1f,
            bool supersample = true, bool compensateForUIScale = true, bool renderHeadgear = true, bool renderClothes = true,
            Dictionary<Apparel, Color> overrideApparelColors = null, Color? overrideHairColor = null, bool stylingStation = false,
            PawnHealthState? healthStateOverride = null)
        {
            int w = (int)size.x, h = (int)size.y;
            var rt = new RenderTexture(w, h);
            float shade = healthStateOverride == PawnHealthState.Dead ? 0.4f : 1f;
            var c = new Color((pawn.thingIDNumber * 37 % 255) / 255f * shade, (pawn.thingIDNumber * 91 % 255) / 255f * shade, 0.6f * shade);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float dx = x - w / 2f, dy = y - h / 2f;
                    rt.pixels[y * w + x] = dx * dx + dy * dy < w * w / 5f ? c : new Color(0f, 0f, 0f, 0f);
                }
            return rt;
        }
    }

    public abstract class MainTabWindow : Window { }

    public class MainTabWindow_History : MainTabWindow
    {
        private enum HistoryTab { Graph, Messages, Statistics }
        private static HistoryTab curTab = HistoryTab.Graph;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoWindowContents(Rect rect)
        {
            foreach (HistoryTab tab in Enum.GetValues(typeof(HistoryTab)))
                if (Widgets.ButtonText(rect, tab.ToString())) curTab = tab;
            Widgets.Label(rect, "History: " + curTab);
        }
    }
}

namespace RimWorld.Planet
{
    public class World
    {
        public WorldInfo info = new WorldInfo();
        public WorldGrid grid = new WorldGrid();
        public WorldObjectsHolder worldObjects = new WorldObjectsHolder();
        public FactionManager factionManager = new FactionManager();
    }

    public class WorldInfo { public string name = "Terra Nova"; }

    public class WorldGrid
    {
        public Vector2 LongLatOf(int tile) => new Vector2(tile % 360 - 180f, tile / 360 % 180 - 90f);
    }

    public class Caravan
    {
        public Faction Faction;
        public ThingOwner<Pawn> pawns = new ThingOwner<Pawn>();
    }

    public class ThingOwner<T> where T : Thing
    {
        public List<T> InnerListForReading = new List<T>();
    }

    public class WorldObjectsHolder
    {
        public List<Caravan> Caravans = new List<Caravan>();
    }
}

namespace LudeonTK
{
    public enum DebugActionType { Action, ToolMap }
    [Flags] public enum AllowedGameStates { Invalid = 0, Entry = 1, Playing = 2, WorldRenderedNow = 4, IsCurrentlyOnMap = 8, HasGameCondition = 16, PlayingOnMap = 10 }

    [AttributeUsage(AttributeTargets.Method)]
    public class DebugActionAttribute : Attribute
    {
        public string category, name;
        public DebugActionType actionType;
        public AllowedGameStates allowedGameStates;
        public DebugActionAttribute(string category = null, string name = null) { this.category = category; this.name = name; }
    }
}
