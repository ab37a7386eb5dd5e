// Stand-in for the game's core (Verse): defs, things, maps, the game object, letters, windows,
// mods and logging. Only members that the mod calls are here, each doing the plain thing its name
// says, so a host program or a test can play the game's part. It is not the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute { }

    public static class Log
    {
        /// <summary>Every logged line, in order, with its level prefixed ("Message: ", "Warning: ", "Error: ").</summary>
        public static readonly List<string> Lines = new List<string>();
        private static void Add(string level, string text) { lock (Lines) Lines.Add(level + ": " + text); }
        public static void Message(string text) => Add("Message", text);
        public static void Warning(string text) => Add("Warning", text);
        public static void Error(string text) => Add("Error", text);
    }

    public class Def
    {
        public string defName;
        public string label;
        public string description;
        public string LabelCap => string.IsNullOrEmpty(label) ? defName : char.ToUpper(label[0]) + label.Substring(1);
        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();
        public static IEnumerable<T> AllDefs => defs;
        public static List<T> AllDefsListForReading => defs;
        public static void Add(T def) { defs.RemoveAll(d => d.defName == def.defName); defs.Add(def); }
        public static T GetNamedSilentFail(string defName) => defs.FirstOrDefault(d => d.defName == defName);
        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            var d = GetNamedSilentFail(defName);
            if (d == null && errorOnFail) Log.Error("Failed to find " + typeof(T).Name + " named " + defName);
            return d;
        }
    }

    public struct TaggedString
    {
        private readonly string text;
        public TaggedString(string text) { this.text = text; }
        public string RawText => text;
        public string Resolve() => text;
        public bool NullOrEmpty() => string.IsNullOrEmpty(text);
        public static implicit operator string(TaggedString s) => s.text;
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public override string ToString() => text;
    }

    public static class Translator
    {
        /// <summary>Keyed strings loaded from each mod's Languages/English/Keyed files.</summary>
        public static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();
        public static TaggedString Translate(this string key) => Keyed.TryGetValue(key, out var s) ? s : key;
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string s) => string.IsNullOrEmpty(s);
        public static bool NullOrEmpty<T>(this ICollection<T> c) => c == null || c.Count == 0;
        public static string CapitalizeFirst(this string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);
    }

    public struct IntVec3
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public float DistanceTo(IntVec3 o) => (float)Math.Sqrt((x - o.x) * (x - o.x) + (z - o.z) * (z - o.z));
        public bool InBounds(Map map) => map != null && x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public override bool Equals(object o) => o is IntVec3 v && v == this;
        public override int GetHashCode() => x * 1000 + z;
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public struct Rot4
    {
        public int AsInt;
        public static Rot4 South => new Rot4 { AsInt = 2 };
    }

    public enum Gender { None, Male, Female }

    public class Thing : IExposable
    {
        private static int nextId = 1;
        public int thingIDNumber = nextId++;
        public ThingDef def;
        public IntVec3 Position;
        public Map Map;
        public Faction factionInt;
        public string labelOverride;
        public virtual Faction Faction => factionInt;
        public bool Destroyed;
        public ThingDef Stuff;
        public bool Spawned => Map != null && !Destroyed;
        public virtual Map MapHeld => Map;
        public virtual string Label => labelOverride ?? def?.label ?? def?.defName ?? "thing";
        public virtual string LabelShort => Label;
        public string LabelCap => Label.CapitalizeFirst();
        public string LabelShortCap => LabelShort.CapitalizeFirst();
        public virtual void ExposeData() => Scribe_Values.Look(ref thingIDNumber, "id");
        public override string ToString() => LabelShort;
    }

    public class ThingComp { }
    public class ThingWithComps : Thing
    {
        public List<ThingComp> comps = new List<ThingComp>();
        public T TryGetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();
    }
    public class Building : ThingWithComps { }

    public class Corpse : ThingWithComps
    {
        public Pawn InnerPawn;
        public override Map MapHeld => Map ?? InnerPawn?.Map;
        public override string Label => "corpse of " + InnerPawn?.LabelShort;
    }

    public enum RegionType { Set_All }
    public class RoomRoleDef : Def { }

    public class Room
    {
        public RoomRoleDef Role;
        public bool PsychologicallyOutdoors;
        public Map Map;
        /// <summary>The room's floor as an axis-aligned area of cells.</summary>
        public Rect Area;
        public bool Contains(IntVec3 c) => c.x >= Area.x && c.x < Area.xMax && c.z >= Area.y && c.z < Area.yMax;
        public int CellCount => (int)(Area.width * Area.height);
        /// <summary>The ring of cells just outside the floor, where the walls stand.</summary>
        public IEnumerable<IntVec3> BorderCells
        {
            get
            {
                for (int x = (int)Area.x - 1; x <= (int)Area.xMax; x++)
                    for (int z = (int)Area.y - 1; z <= (int)Area.yMax; z++)
                        if (!Contains(new IntVec3(x, 0, z))) yield return new IntVec3(x, 0, z);
            }
        }
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect r, float m) => new Rect(r.x + m, r.y + m, r.width - 2 * m, r.height - 2 * m);
    }

    public static class ModsConfig
    {
        public static bool IdeologyActive;
    }

    public static class GenCollection
    {
        /// <summary>
        /// Picks come from an unseeded System.Random, not the game's own Rand, so they do not
        /// follow the game's random seeding.
        /// </summary>
        private static readonly Random rand = new Random();
        public static T RandomElementWithFallback<T>(this IList<T> list, T fallback = default) =>
            list == null || list.Count == 0 ? fallback : list[rand.Next(list.Count)];
    }

    public static class GenSight
    {
        /// <summary>True when no impassable building stands on a cell between the two ends.</summary>
        public static bool LineOfSight(IntVec3 a, IntVec3 b, Map map)
        {
            int steps = Math.Max(Math.Abs(b.x - a.x), Math.Abs(b.z - a.z));
            for (int i = 1; i < steps; i++)
            {
                var c = new IntVec3((int)Math.Round(a.x + (b.x - a.x) * (double)i / steps), 0, (int)Math.Round(a.z + (b.z - a.z) * (double)i / steps));
                if (c.GetEdifice(map)?.def?.passability == Traversability.Impassable) return false;
            }
            return true;
        }
    }

    public static class GridsUtility
    {
        public static Building GetEdifice(this IntVec3 c, Map map) => map?.edifices.FirstOrDefault(b => b.Position.x == c.x && b.Position.z == c.z && !b.Destroyed);
    }

    public static class RegionAndRoomQuery
    {
        public static Room GetRoom(this Thing thing, RegionType types = RegionType.Set_All) => thing?.MapHeld?.RoomAt(thing.Position);
        public static Room GetRoom(this IntVec3 c, Map map) => map?.RoomAt(c);
    }

    public class Map
    {
        public int uniqueID;
        public IntVec3 Size = new IntVec3(250, 1, 250);
        public int Tile;
        public BiomeDef Biome;
        public WeatherManager weatherManager = new WeatherManager();
        public MapPawns mapPawns;
        public readonly List<Building> edifices = new List<Building>();
        /// <summary>Rooms as axis-aligned areas; a cell outside every room is outdoors.</summary>
        public readonly List<Room> rooms = new List<Room>();
        public MapTemperature mapTemperature = new MapTemperature();
        public TerrainGrid terrainGrid = new TerrainGrid();
        public ListerBuildings listerBuildings;
        public ThingGrid thingGrid;
        public Map() { mapPawns = new MapPawns(this); listerBuildings = new ListerBuildings(this); thingGrid = new ThingGrid(this); }
        public bool IsPlayerHome = true;

        public Room RoomAt(IntVec3 c)
        {
            foreach (var r in rooms)
                if (r.Contains(c)) { r.Map = this; return r; }
            // Each call for a cell outside every room builds a fresh Room, so two outdoor cells
            // never give the same Room object, unlike the game, where the cells of one outdoor
            // area share one.
            return new Room { PsychologicallyOutdoors = true, Map = this };
        }
    }

    /// <summary>
    /// A fixed 15 degrees unless the host sets it; the game works the outdoor temperature out from
    /// the map's climate and season.
    /// </summary>
    public class MapTemperature { public float OutdoorTemp = 15f; }
    public class TerrainDef : Def { }
    public class TerrainGrid
    {
        public TerrainDef defaultTerrain;
        /// <summary>
        /// Every cell gives the same defaultTerrain, which stays null until the host sets it; the
        /// game keeps a terrain for each cell.
        /// </summary>
        public TerrainDef TerrainAt(IntVec3 c) => defaultTerrain;
    }

    public class ListerBuildings
    {
        private readonly Map map;
        public ListerBuildings(Map map) { this.map = map; }
        public List<Building> allBuildingsColonist => map.edifices.Where(b => !b.Destroyed && b.Faction != null && b.Faction == Faction.OfPlayer).ToList();
    }

    public class ThingGrid
    {
        private readonly Map map;
        public ThingGrid(Map map) { this.map = map; }
        public List<Thing> ThingsListAt(IntVec3 c) =>
            map.edifices.Cast<Thing>().Concat(map.mapPawns.pawns).Where(t => t.Spawned && t.Position.x == c.x && t.Position.z == c.z).ToList();
    }

    public class WeatherManager
    {
        public WeatherDef curWeather;
    }

    public class WeatherDef : Def { }
    public class BiomeDef : Def { }

    public class MapPawns
    {
        private readonly Map map;
        public readonly List<Pawn> pawns = new List<Pawn>();
        public MapPawns(Map map) { this.map = map; }
        public IEnumerable<Pawn> AllPawnsSpawned => pawns.Where(p => p.Spawned && p.Map == map).ToList();
        public List<Pawn> AllPawns => pawns.ToList();
        public List<Pawn> FreeColonists => pawns.Where(p => p.IsColonist && !p.Dead && !p.IsSlave).ToList();
        public List<Pawn> FreeColonistsSpawned => FreeColonists.Where(p => p.Spawned).ToList();
        public List<Pawn> SlavesOfColonySpawned => pawns.Where(p => p.Spawned && p.IsSlave && p.Faction == Faction.OfPlayer).ToList();
        public List<Pawn> PrisonersOfColonySpawned => pawns.Where(p => p.Spawned && p.IsPrisoner).ToList();
        public IEnumerable<Pawn> PawnsInFaction(Faction f) => pawns.Where(p => p.Faction == f).ToList();
    }

    public class TickManager
    {
        public int TicksGame;
        public bool Paused;
    }

    public enum ProgramState { Entry, MapInitializing, Playing }

    public static class Current
    {
        public static Game Game;
        public static ProgramState ProgramState = ProgramState.Entry;
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void GameComponentTick() { }
        public virtual void GameComponentUpdate() { }
        public virtual void FinalizeInit() { }
        public virtual void StartedNewGame() { }
        public virtual void LoadedGame() { }
        public virtual void ExposeData() { }
    }

    /// <summary>The running game: its components, maps, letters, archive and clock.</summary>
    public class Game : IExposable
    {
        public List<GameComponent> components = new List<GameComponent>();
        public List<Map> Maps = new List<Map>();
        public TickManager tickManager = new TickManager();
        public LetterStack letterStack = new LetterStack();
        public Archive archive = new Archive();
        public World World = new World();
        public Scenario Scenario = new Scenario();
        public Selector selector = new Selector();
        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>Creates one of each GameComponent subclass in the loaded mod assemblies, as the game does.</summary>
        public void FillComponents(IEnumerable<System.Reflection.Assembly> assemblies)
        {
            foreach (var t in assemblies.SelectMany(a => a.GetTypes()))
                if (typeof(GameComponent).IsAssignableFrom(t) && !t.IsAbstract && components.All(c => c.GetType() != t))
                    components.Add((GameComponent)Activator.CreateInstance(t, this));
        }

        /// <summary>Saves the parts the game keeps in a save: clock, letters, archive and components.</summary>
        public void ExposeData()
        {
            Scribe_Values.Look(ref tickManager.TicksGame, "ticksGame");
            Scribe_Collections.Look(ref letterStack.letters, "letters", LookMode.Deep);
            Scribe_Collections.Look(ref archive.archivables, "archive", LookMode.Deep);
            // Components are made with the game and load into the same instances, as in the game.
            foreach (var c in components) Scribe.ExposeInPlace(c.GetType().Name, c);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                if (letterStack.letters == null) letterStack.letters = new List<Letter>();
                if (archive.archivables == null) archive.archivables = new List<IArchivable>();
            }
        }

        public void Tick()
        {
            tickManager.TicksGame++;
            foreach (var c in components.ToList()) c.GameComponentTick();
        }

        /// <summary>One frame on the main thread, paused or not.</summary>
        public void UpdatePlay()
        {
            foreach (var c in components.ToList()) c.GameComponentUpdate();
        }
    }

    public class Selector
    {
        public readonly List<object> selected = new List<object>();
        public List<Pawn> SelectedPawns => selected.OfType<Pawn>().ToList();
        public void Select(object o) { if (!selected.Contains(o)) selected.Add(o); }
        public void ClearSelection() => selected.Clear();
    }

    public static class Find
    {
        public static WindowStack WindowStack = new WindowStack();
        public static LetterStack LetterStack => Current.Game?.letterStack;
        public static Archive Archive => Current.Game?.archive;
        public static TickManager TickManager => Current.Game?.tickManager;
        public static List<Map> Maps => Current.Game?.Maps;
        /// <summary>
        /// The first map in the list, where the game returns the map the player is viewing.
        /// </summary>
        public static Map CurrentMap => Current.Game?.Maps.FirstOrDefault();
        public static Map AnyPlayerHomeMap => Current.Game?.Maps.FirstOrDefault(m => m.IsPlayerHome);
        public static Selector Selector => Current.Game?.selector;
        public static World World => Current.Game?.World;
        public static WorldGrid WorldGrid => Current.Game?.World.grid;
        public static WorldObjectsHolder WorldObjects => Current.Game?.World.worldObjects;
        public static FactionManager FactionManager => Current.Game?.World.factionManager;
        public static Scenario Scenario => Current.Game?.Scenario;
        /// <summary>
        /// One static QuestManager shared by every game, where the game's belongs to the Game
        /// object; it is null only while no game is running.
        /// </summary>
        public static QuestManager QuestManager => Current.Game == null ? null : questManager;
        private static readonly QuestManager questManager = new QuestManager();
        public static ColonistBar ColonistBar => colonistBar;
        private static readonly ColonistBar colonistBar = new ColonistBar();
        public static BattleLog BattleLog => battleLog;
        private static readonly BattleLog battleLog = new BattleLog();
    }

    public static class LongEventHandler
    {
        private static readonly Queue<Action> queue = new Queue<Action>();
        /// <summary>
        /// Actions wait until the host calls RunQueued; the game runs them itself once the current
        /// long event is finished.
        /// </summary>
        public static void ExecuteWhenFinished(Action action) { lock (queue) queue.Enqueue(action); }

        /// <summary>Runs every queued action, including ones queued while running; the host calls this between frames.</summary>
        public static int RunQueued()
        {
            int n = 0;
            while (true)
            {
                Action a;
                lock (queue) { if (queue.Count == 0) return n; a = queue.Dequeue(); }
                a(); n++;
            }
        }
    }

    public class ModContentPack
    {
        public string RootDir;
        public string PackageId;
        public ModContentPack(string rootDir, string packageId) { RootDir = rootDir; PackageId = packageId; }
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;
        public virtual void ExposeData() { }
        public void Write() => Mod?.WriteSettings();
    }

    public abstract class Mod
    {
        /// <summary>Folder where each mod's settings file is written; the host sets it.</summary>
        public static string ConfigFolder = Path.Combine(Path.GetTempPath(), "FictionPrimerConfig");
        private ModSettings settings;
        public ModContentPack Content { get; }
        protected Mod(ModContentPack content) { Content = content; }

        private string SettingsFile => Path.Combine(ConfigFolder, "Mod_" + (Content?.PackageId ?? GetType().Name) + "_" + settings.GetType().Name + ".xml");

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (settings == null)
            {
                settings = new T { Mod = this };
                if (File.Exists(SettingsFile)) Scribe.LoadFrom(SettingsFile, settings);
            }
            return (T)settings;
        }

        public void WriteSettings()
        {
            if (settings == null) return;
            Directory.CreateDirectory(ConfigFolder);
            Scribe.SaveTo(SettingsFile, "SettingsBlock", settings);
        }

        public virtual string SettingsCategory() => "";
        public virtual void DoSettingsWindowContents(Rect inRect) { }
    }

    public class LetterDef : Def
    {
        public Type letterClass = typeof(StandardLetter);
    }

    /// <summary>Anything the archive keeps.</summary>
    public interface IArchivable : IExposable
    {
        string ArchivedLabel { get; }
    }

    public class Archive
    {
        public List<IArchivable> archivables = new List<IArchivable>();
        public List<IArchivable> ArchivablesListForReading => archivables;
        public void Add(IArchivable a) { if (!archivables.Contains(a)) archivables.Add(a); }
        public void Remove(IArchivable a) => archivables.Remove(a);
        public bool Contains(IArchivable a) => archivables.Contains(a);
    }

    public abstract class Letter : IArchivable
    {
        public LetterDef def;
        public TaggedString label;
        public LookTargets lookTargets;
        public Faction relatedFaction;
        public float arrivalTime;
        public int arrivalTick;
        public int ID;
        public TaggedString Label { get => label; set => label = value; }
        public string ArchivedLabel => label;

        public virtual void ExposeData()
        {
            // Only def, label, arrivalTick and ID are saved here; lookTargets and relatedFaction
            // are lost on load, though the game saves them.
            string defName = def?.defName, lbl = label;
            Scribe_Values.Look(ref defName, "def");
            Scribe_Values.Look(ref lbl, "label");
            Scribe_Values.Look(ref arrivalTick, "arrivalTick");
            Scribe_Values.Look(ref ID, "ID");
            if (Scribe.mode == LoadSaveMode.LoadingVars) { def = DefDatabase<LetterDef>.GetNamedSilentFail(defName); label = lbl; }
        }

        /// <summary>What the letter shows when opened; the host opens it from the letter stack.</summary>
        public abstract void OpenLetter();
    }

    public class LetterStack
    {
        public List<Letter> letters = new List<Letter>();
        private static int nextId = 1;
        public List<Letter> LettersListForReading => letters;

        public void ReceiveLetter(Letter let, string debugInfo = null, int delayTicks = 0, bool playSound = true)
        {
            // delayTicks, playSound and debugInfo are ignored, so the letter arrives at once and
            // silently; the game holds a delayed letter back until its tick comes.
            let.arrivalTime = Time.time;
            let.arrivalTick = Find.TickManager?.TicksGame ?? 0;
            // The counter is static and not saved, where the game takes letter IDs from its unique
            // ID manager, which is saved with the game.
            let.ID = nextId++;
            letters.Add(let);
            Find.Archive?.Add(let);
        }

        public void ReceiveLetter(TaggedString label, TaggedString text, LetterDef textLetterDef, LookTargets lookTargets = null)
        {
            var l = LetterMaker.MakeLetter(label, text, textLetterDef);
            if (l is ChoiceLetter c) c.lookTargets = lookTargets;
            ReceiveLetter(l);
        }

        public void RemoveLetter(Letter let) => letters.Remove(let);
    }

    public class DiaOption
    {
        public string text;
        public Action action;
        public bool resolveTree;
        public bool disabled;
        public DiaOption(string text) { this.text = text; }
    }

    public enum WindowLayer { GameUI, Dialog, Super }

    public static class UI
    {
        public static int screenWidth = 1920;
        public static int screenHeight = 1080;
    }

    public abstract class Window
    {
        public Rect windowRect;
        public bool doCloseX, forcePause, absorbInputAroundWindow, closeOnAccept = true, closeOnCancel = true,
            doCloseButton, draggable, preventCameraMotion = true, closeOnClickedOutside, onlyOneOfTypeAllowed = true;
        public WindowLayer layer = WindowLayer.Dialog;
        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        public abstract void DoWindowContents(Rect inRect);
        public virtual void PreOpen() { SetInitialSizeAndPosition(); }
        public virtual void PostOpen() { }
        public virtual void PreClose() { }
        public virtual void PostClose() { }
        protected virtual void SetInitialSizeAndPosition()
        {
            windowRect = new Rect((UI.screenWidth - InitialSize.x) / 2f, (UI.screenHeight - InitialSize.y) / 2f, InitialSize.x, InitialSize.y);
        }
        public bool IsOpen => Find.WindowStack.IsOpen(this);
        public virtual void Close(bool doCloseSound = true) => Find.WindowStack.TryRemove(this, doCloseSound);
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();
        public int Count => Windows.Count;

        public void Add(Window window)
        {
            // onlyOneOfTypeAllowed is not honoured and windows are not ordered by layer here; the
            // game first closes an open window of the same type.
            window.PreOpen();
            Windows.Add(window);
            window.PostOpen();
        }

        public bool TryRemove(Window window, bool doCloseSound = true)
        {
            if (!Windows.Contains(window)) return false;
            window.PreClose();
            Windows.Remove(window);
            window.PostClose();
            return true;
        }

        public bool TryRemove(Type windowType, bool doCloseSound = true)
        {
            var w = Windows.FirstOrDefault(x => windowType.IsInstanceOfType(x));
            return w != null && TryRemove(w, doCloseSound);
        }

        public bool IsOpen(Window window) => Windows.Contains(window);
        public bool IsOpen(Type type) => Windows.Any(type.IsInstanceOfType);
        public bool IsOpen<T>() => Windows.OfType<T>().Any();
        public T WindowOfType<T>() where T : class => Windows.OfType<T>().FirstOrDefault();

        /// <summary>One frame: each open window draws its contents into the GUI transcript, topmost last.</summary>
        public void Draw()
        {
            foreach (var w in Windows.ToList())
            {
                if (!Windows.Contains(w)) continue;
                Widgets.Record("== " + w.GetType().Name + " ==");
                Widgets.invisibleButtons = 0;
                w.DoWindowContents(new Rect(0f, 0f, w.windowRect.width - 36f, w.windowRect.height - 36f));
            }
        }
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;
        public FloatMenuOption(string label, Action action) { Label = label; this.action = action; }
    }

    public class FloatMenu : Window
    {
        public readonly List<FloatMenuOption> options;
        public FloatMenu(List<FloatMenuOption> options) { this.options = options; }
        public override void DoWindowContents(Rect inRect)
        {
            foreach (var o in options)
                if (Widgets.ButtonText(inRect, o.Label)) { Close(); o.action?.Invoke(); return; }
        }
    }

    public class Dialog_MessageBox : Window
    {
        public TaggedString text;
        public string buttonAText, buttonBText;
        public Action buttonAAction, buttonBAction;
        public string title;

        public Dialog_MessageBox(TaggedString text, string buttonAText = null, Action buttonAAction = null, string buttonBText = null,
            Action buttonBAction = null, string title = null, bool buttonADestructive = false, Action acceptAction = null, Action cancelAction = null)
        {
            // buttonADestructive, acceptAction and cancelAction are dropped here, so the accept
            // and cancel keys run nothing; the game runs those actions on the keys.
            this.text = text; this.buttonAText = buttonAText ?? "OK"; this.buttonAAction = buttonAAction;
            this.buttonBText = buttonBText; this.buttonBAction = buttonBAction; this.title = title;
        }

        public static Dialog_MessageBox CreateConfirmation(TaggedString text, Action confirmedAct, bool destructive = false, string title = null) =>
            new Dialog_MessageBox(text, "Confirm", confirmedAct, "GoBack", null, title, destructive);

        public override void DoWindowContents(Rect inRect)
        {
            if (title != null) Widgets.Label(inRect, title);
            Widgets.Label(inRect, text);
            if (Widgets.ButtonText(inRect, buttonAText)) { buttonAAction?.Invoke(); Close(); return; }
            if (buttonBText != null && Widgets.ButtonText(inRect, buttonBText)) { buttonBAction?.Invoke(); Close(); }
        }
    }
}
