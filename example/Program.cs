/*
 * Example host: plays the game's part for the mod, through the game/Unity stand-in in
 * stubs/RimWorld. It loads the mod folder, starts a small colony and reads one command per line:
 *   tick N | kill <pawn> [sudden|violent|lingering] | break <pawn> <Berserk|Tantrum|SadWander|HideInRoom> | join <pawn> [rescued|refugee]
 *   select <pawn> | letters | open N | windows | close | click <label> | type <old> => <new> | settings | history
 *   debug <action label> | save <file> | load <file> | quit
 * Open windows are drawn after the window commands. Usage: mono Example.exe <llm-port>   (start stubs/LlmServer on that port first)
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using LudeonTK;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

public static class Program
{
    /// <summary>
    /// Four folders above the executable's directory; LoadMod reads the mod folder from here, and
    /// the settings folder is example/config under it.
    /// </summary>
    static string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    /// <summary>
    /// Assemblies that LoadMod returned, kept across Start calls; SetSetting and the debug command
    /// search their types.
    /// </summary>
    static System.Collections.Generic.List<Assembly> mod;

    public static void Main(string[] args)
    {
        // With no argument the port is 5005, the same default LlmServer listens on when started
        // without one.
        Start(args.Length > 0 ? args[0] : "5005");
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            // Splits at the first space only, so cmd[1] keeps any later spaces: "type old note =>
            // new note" gives ["type", "old note => new note"]. An empty line gives [""], which
            // Run reports as an unknown command.
            var cmd = line.Trim().Split(new[] { ' ' }, 2);
            // A failing command is printed and the loop goes on; for example, an unknown pawn name
            // makes First in Find_ throw.
            try { Run(cmd); }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            // Settle runs after every command, but only the window commands listed here redraw the
            // open windows into the printed transcript; other commands print just the log lines
            // and messages.
            Settle(new[] { "open", "click", "type", "windows", "close", "settings", "history", "debug" }.Contains(cmd[0]));
        }
    }

    /// <summary>Loads the mod once, then starts a new colony as the game does.</summary>
    public static void Start(string llmPort)
    {
        // Set before LoadMod, which constructs each Mod subclass, so the folder is already in
        // place during construction.
        Mod.ConfigFolder = Path.Combine(root, "example", "config");
        // The mod is loaded only on the first call; a later Start reuses the assemblies, so Mod
        // subclasses are not constructed again and ModHandles gets no second entry.
        mod = mod ?? LoadedModManager.LoadMod(root);
        // The mod's settings point at the language-model stand-in on this machine.
        SetSetting("apiBaseUrl", "http://127.0.0.1:" + llmPort + "/v1");
        // Start order: build the world and its components, tell each component a new game began,
        // run the queued long events, then FinalizeInit on each; the load command follows the same
        // order with LoadedGame in place of StartedNewGame.
        NewGame();
        Current.Game.components.ForEach(c => c.StartedNewGame());
        LongEventHandler.RunQueued();
        Current.Game.components.ForEach(c => c.FinalizeInit());
        // Waits for any requests the components started during startup, then prints what they
        // logged.
        Settle();
    }

    static void SetSetting(string field, object value)
    {
        var settings = mod.SelectMany(a => a.GetTypes()).First(t => t.Name == "FictionPrimerMod").GetField("Settings").GetValue(null);
        settings.GetType().GetField(field).SetValue(settings, value);
    }

    /// <summary>
    /// Builds a humanlike female colonist-style pawn at (x, 0, 10) with fixed backstories, the
    /// trait "kind", the given skills and five days as a colonist, and adds it to the map. Deriving
    /// the backstory defNames from the first name keeps them distinct for each pawn.
    /// </summary>
    static Pawn P(string first, string nick, string last, Map map, Faction f, int x, params (string skill, int level)[] skills)
    {
        var p = new Pawn { Name = new NameTriple(first, nick, last), factionInt = f, Map = map, Position = new IntVec3(x, 0, 10), gender = Gender.Female };
        p.raceProps.Humanlike = true;
        p.story.Childhood = new BackstoryDef { defName = first + "Child", title = "vatgrown child" };
        p.story.Adulthood = new BackstoryDef { defName = first + "Adult", title = "ship's medic" };
        p.story.traits.allTraits.Add(new Trait { label = "kind" });
        foreach (var s in skills) p.skills.skills.Add(new SkillRecord { def = new SkillDef { defName = s.skill, label = s.skill }, Level = s.level });
        // 5 * 60000 = 300000 ticks, which is five in-game days at 60000 ticks a day.
        p.records.values[RecordDefOf.TimeAsColonistOrColonyAnimal] = 5 * 60000;
        map.mapPawns.pawns.Add(p);
        return p;
    }

    static void NewGame()
    {
        // Registers the four letter defs by defName before the game is built.
        foreach (var n in new[] { "Death", "NeutralEvent", "NegativeEvent", "ThreatBig" }) DefDatabase<LetterDef>.Add(new LetterDef { defName = n });
        var game = Current.Game = new Game();
        // A fresh WindowStack for each game, so the load command, which calls NewGame, drops any
        // windows that were open.
        Find.WindowStack = new WindowStack();
        Current.ProgramState = ProgramState.Playing;
        var player = new Faction { Name = "New Arrivals", isPlayer = true, def = new FactionDef { techLevel = TechLevel.Industrial } };
        var pirates = new Faction { Name = "Red Knives", def = new FactionDef() };
        // Order matters: the player faction is AllFactions[0], and the kill command takes
        // AllFactions[1], the pirates, as the killer's faction.
        game.World.factionManager.AllFactions.AddRange(new[] { player, pirates });
        var map = new Map { Biome = new BiomeDef { label = "boreal forest" } };
        map.weatherManager.curWeather = new WeatherDef { label = "fog" };
        game.Maps.Add(map);
        P("Marta", "Mo", "Okafor", map, player, 10, ("Medicine", 12), ("Cooking", 6));
        P("Jun", "Jun", "Park", map, player, 12, ("Shooting", 9));
        P("Ada", "Ada", "Reyes", map, player, 14, ("Construction", 11));
        // An animal of the player faction, not humanlike, so it is not built by P and has no
        // skills or backstory.
        var spot = new Pawn { Name = new NameSingle("Spot"), factionInt = player, Map = map, Position = new IntVec3(11, 0, 10), kindDef = new PawnKindDef { label = "husky" } };
        spot.raceProps.Humanlike = false;
        map.mapPawns.pawns.Add(spot);
        // Kira and Tam have no faction, so they are the pawns the join command can bring into the
        // colony.
        var kira = P("Kira", "Kira", "Vale", map, null, 40, ("Melee", 7));
        P("Tam", "Tam", "Oduya", map, null, 41, ("Plants", 8));
        // Bo belongs to the pirates but is held as a prisoner of the player.
        var bo = P("Bo", "Bo", "Lind", map, pirates, 42); bo.guest.HostFaction = player; bo.guest.IsPrisoner = true;
        // Filled only after the factions, map and pawns exist.
        game.FillComponents(mod);
    }

    /// <summary>
    /// Searches every map and compares LabelShort without regard to case; First throws when no pawn
    /// matches, and Main prints that as an error.
    /// </summary>
    public static Pawn Find_(string name) => Current.Game.Maps.SelectMany(m => m.mapPawns.pawns).First(p => p.LabelShort.Equals(name, StringComparison.OrdinalIgnoreCase));

    public static void Run(string[] cmd)
    {
        // Empty when the command has no argument; "tick" with none then fails in int.Parse, and a
        // zero or negative count runs no ticks.
        string arg = cmd.Length > 1 ? cmd[1] : "";
        switch (cmd[0])
        {
            case "tick": for (int i = 0, n = int.Parse(arg); i < n; i++) Current.Game.Tick(); break;
            case "kill":
                var a = arg.Split(' ');
                var victim = Find_(a[0]);
                string how = a.Length > 1 ? a[1] : "lingering";
                // violent: three hits logged over two seconds before a light killing cut; sudden: one heavy cut; lingering: no damage.
                if (how == "violent") Find.BattleLog.Battles.Add(new Battle { Entries = Enumerable.Range(1, 3).Select(k => new LogEntry { Tick = Find.TickManager.TicksGame - 40 * k, ConcernsThings = { victim } }).ToList() });
                // Only "lingering" gives no damage; any other word, a misspelling included, counts
                // as sudden: a 40-point cut, against 10 for "violent". The killer is a new pawn of
                // AllFactions[1] that stands on no map.
                DamageInfo? dinfo = how == "lingering" ? (DamageInfo?)null
                    : new DamageInfo { Def = new DamageDef { defName = "Cut", label = "cut" }, Amount = how == "violent" ? 10 : 40, Instigator = new Pawn { Name = new NameSingle("Raider"), factionInt = Find.FactionManager.AllFactions[1] } };
                victim.Kill(dinfo);
                break;
            case "break":
                var b = arg.Split(' ');
                // Berserk maps to Aggro, Tantrum to Malicious, and every other name to Sad.
                // Intensity is Minor for SadWander, Major for the other Sad breaks and Extreme for
                // Aggro and Malicious; an unlisted name such as "Panic" therefore gives Sad and
                // Major.
                var cat = b[1] == "Berserk" ? MentalStateCategory.Aggro : b[1] == "Tantrum" ? MentalStateCategory.Malicious : MentalStateCategory.Sad;
                var def = new MentalBreakDef { defName = b[1], label = b[1].ToLower(), intensity = b[1] == "SadWander" ? MentalBreakIntensity.Minor : cat == MentalStateCategory.Sad ? MentalBreakIntensity.Major : MentalBreakIntensity.Extreme,
                    mentalState = new MentalStateDef { defName = b[1], category = cat } };
                // The def is built fresh for each command and is not added to DefDatabase.
                def.Worker.TryStart(Find_(b[0]), "mood", true);
                break;
            case "join":
                var j = arg.Split(' ');
                var joiner = Find_(j[0]);
                string route = j.Length > 1 ? j[1] : "";
                // Both route markers are set before SetFaction, so they are already in place when
                // the pawn changes faction.
                if (route == "rescued") joiner.health.Downed = true;
                // A refugee comes through the game's refugee quest, which lists the pawn among its targets.
                if (route == "refugee") Find.QuestManager.QuestsListForReading.Add(new Quest { State = QuestState.Ongoing, root = new QuestScriptDef { defName = "Hospitality_Refugee" }, lookTargets = { joiner } });
                joiner.SetFaction(Faction.OfPlayer);
                break;
            // Replaces the whole selection with the one named pawn.
            case "select": Find.Selector.ClearSelection(); Find.Selector.Select(Find_(arg)); break;
            case "letters":
                var ls = Find.LetterStack.LettersListForReading;
                // The printed index is the number that "open N" takes; a letter with no def prints
                // an empty defName.
                for (int i = 0; i < ls.Count; i++) Console.WriteLine($"[{i}] {ls[i].GetType().Name} {ls[i].def?.defName}: {ls[i].Label}");
                break;
            case "open": Find.LetterStack.LettersListForReading[int.Parse(arg)].OpenLetter(); break;
            // Click only queues the label; the Draw here is what presses the button. Settle then
            // draws again, so the printed transcript shows the windows after the click.
            case "click": Widgets.Click(arg); Find.WindowStack.Draw(); break;
            // The separator needs a space on each side; without " => " t[1] is missing and the
            // command fails.
            case "type": var t = arg.Split(new[] { " => " }, StringSplitOptions.None); Widgets.Type(t[0], t[1]); Find.WindowStack.Draw(); break;
            // Does nothing itself; it is listed in Main so that Settle draws and prints the open
            // windows.
            case "windows": break;
            // Closes the most recently added window; on an empty stack Last throws.
            case "close": Find.WindowStack.Windows.Last().Close(); break;
            // Uses the first Mod that LoadMod constructed.
            case "settings": Find.WindowStack.Add(new SettingsWindow(LoadedModManager.ModHandles[0])); break;
            case "history": Find.WindowStack.Add(new MainTabWindow_History()); break;
            case "debug":
                // Takes the first public static method in the mod's assemblies whose DebugAction
                // name equals the argument and calls it with no arguments. A label that matches
                // nothing makes First throw.
                mod.SelectMany(x => x.GetTypes()).SelectMany(x => x.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    .First(m => m.GetCustomAttribute<DebugActionAttribute>()?.name == arg).Invoke(null, null);
                break;
            case "save": Scribe.SaveTo(arg, "savegame", Current.Game); break;
            case "load":
                // A new game with the sample pawns and the mod's components is built first, then
                // LoadFrom fills it from the file. The components then get LoadedGame and
                // FinalizeInit, but not StartedNewGame.
                NewGame();
                Scribe.LoadFrom(arg, Current.Game);
                Current.Game.components.ForEach(c => c.LoadedGame());
                Current.Game.components.ForEach(c => c.FinalizeInit());
                break;
            default: Console.WriteLine("unknown command"); return;
        }
    }

    /// <summary>Waits for the mod's background requests and runs their main-thread callbacks, then prints what happened.</summary>
    public static void Settle(bool showWindows = true)
    {
        // Polls every 100 ms and stops after 8 passes in a row with no queued callback; any pass
        // that runs one resets the count. For example, if a reply lands 0.5 s in, Settle returns
        // about 0.8 s after it.
        for (int idle = 0; idle < 8; )
        {
            Thread.Sleep(100);
            idle = LongEventHandler.RunQueued() > 0 ? 0 : idle + 1;
            Current.Game.UpdatePlay();   // a frame: the mod's background results land here
        }
        // Log lines and messages are cleared once printed, so each command prints only its own.
        foreach (var l in Log.Lines) Console.WriteLine("log: " + l);
        Log.Lines.Clear();
        foreach (var m in Messages.Shown) Console.WriteLine("message: " + m);
        Messages.Shown.Clear();
        // Clears anything drawn during the command, such as the Draw in click or type, so only
        // this final draw is printed.
        Widgets.Transcript.Clear();
        if (showWindows) Find.WindowStack.Draw();
        // A line over 300 characters is cut to its first 300 followed by "...".
        foreach (var w in Widgets.Transcript) Console.WriteLine("  " + (w.Length > 300 ? w.Substring(0, 300) + "..." : w));
        Widgets.Transcript.Clear();
    }

    /// <summary>
    /// Draws the mod's own settings through the Mod's DoSettingsWindowContents in a 900 by 700
    /// window. PreClose writes the settings, so closing the window with "close" saves any changes.
    /// </summary>
    class SettingsWindow : Window
    {
        readonly Mod owner;
        public SettingsWindow(Mod owner) { this.owner = owner; }
        public override Vector2 InitialSize => new Vector2(900f, 700f);
        public override void DoWindowContents(Rect inRect) => owner.DoSettingsWindowContents(inRect);
        public override void PreClose() { base.PreClose(); owner.WriteSettings(); }
    }
}
