/*
 * Stand-in for the game's mod loading (not the game itself): reads a mod folder the way the game
 * lays it out (About/About.xml, Defs/**.xml, Languages/English/Keyed/*.xml, Assemblies/*.dll),
 * fills DefDatabase and the keyed strings, constructs each Mod subclass and runs the
 * [StaticConstructorOnStartup] classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace Verse
{
    public static class LoadedModManager
    {
        public static readonly List<Mod> ModHandles = new List<Mod>();

        public static Type GetTypeByName(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null)
            ?? AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes()).FirstOrDefault(t => t.Name == name);

        /// <summary>Loads data only: defs and keyed strings. Returns the mod's content pack.</summary>
        public static ModContentPack LoadData(string rootDir)
        {
            var about = XDocument.Load(Path.Combine(rootDir, "About", "About.xml"));
            var pack = new ModContentPack(rootDir, about.Root.Element("packageId")?.Value);
            string defsDir = Path.Combine(rootDir, "Defs");
            if (Directory.Exists(defsDir))
                foreach (var file in Directory.GetFiles(defsDir, "*.xml", SearchOption.AllDirectories))
                    foreach (var e in XDocument.Load(file).Root.Elements())
                        LoadDef(e);
            string keyedDir = Path.Combine(rootDir, "Languages", "English", "Keyed");
            if (Directory.Exists(keyedDir))
                foreach (var file in Directory.GetFiles(keyedDir, "*.xml"))
                    foreach (var e in XDocument.Load(file).Root.Elements())
                        Translator.Keyed[e.Name.LocalName] = e.Value;
            return pack;
        }

        private static void LoadDef(XElement e)
        {
            var type = GetTypeByName(e.Name.LocalName);
            if (type == null || !typeof(Def).IsAssignableFrom(type)) { Log.Error("Unknown def type " + e.Name.LocalName); return; }
            var def = (Def)Activator.CreateInstance(type);
            foreach (var field in e.Elements())
            {
                var f = type.GetField(field.Name.LocalName);
                if (f == null) continue;   // fields the stand-in does not model (colours, sounds)
                object value = f.FieldType == typeof(Type) ? GetTypeByName(field.Value)
                    : f.FieldType.IsEnum ? Enum.Parse(f.FieldType, field.Value)
                    : Convert.ChangeType(field.Value, f.FieldType, System.Globalization.CultureInfo.InvariantCulture);
                f.SetValue(def, value);
            }
            typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new object[] { def });
        }

        /// <summary>Loads the mod as the game does at startup; returns its assemblies.</summary>
        public static List<Assembly> LoadMod(string rootDir)
        {
            var assemblies = new List<Assembly>();
            string asmDir = Path.Combine(rootDir, "Assemblies");
            foreach (var file in Directory.GetFiles(asmDir, "*.dll"))
            {
                var name = AssemblyName.GetAssemblyName(file).Name;
                assemblies.Add(AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(file));
            }
            var pack = LoadData(rootDir);   // after the assemblies, so def classes resolve
            var types = assemblies.SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null).ToArray(); } }).ToList();
            foreach (var t in types.Where(t => typeof(Mod).IsAssignableFrom(t) && !t.IsAbstract))
                ModHandles.Add((Mod)Activator.CreateInstance(t, pack));
            foreach (var t in types.Where(t => t.GetCustomAttributes(typeof(StaticConstructorOnStartupAttribute), false).Length > 0))
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
            return assemblies;
        }
    }
}
